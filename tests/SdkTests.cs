/*
 * Runs the SDK's jobs end to end against a running Server: hosts are driven by text commands and
 * read back through their screen dump and log, and the nested Bare client joins rooms to raise and
 * read raw game events directly. Tests never assume timing; they block on Server.WaitFor,
 * Host.WaitFor, ShowUntil or Bare.WaitGame until a log line, screen state or event appears, and
 * each of these fails after its limit. Screen lines are matched with multiline regexes through
 * Count, Number and Vec, and every server, host and Bare client is held in a using, so it is
 * disposed when the test ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FENRIVIA.RealTime;
using Haste;
using Haste.Data;
using Haste.Messages;
using LadyBug.Operations;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The SDK's jobs and the rules they rest on, through hosts and the server stand-in.
    /// </summary>
    public class SdkTests
    {
        /// <summary>
        /// Prefix of the host command that sets a member on the scene's NetworkManager component;
        /// the command shape is object, component, member, value, so Field + "_maxPlayer 3" sets
        /// _maxPlayer to 3.
        /// </summary>
        private const string Field = "field NetworkManager NetworkManager ";

        [Fact]
        public void ConnectCreatesOrJoinsARoomAndLoadsTheOnlineScene()
        {
            using var server = new Server();
            using var creator = Enter(new Host(), server, "Boxes", "alice", Field + "_roomOperation Create");
            // Waiting for the creator's CreateGame before starting the joiner keeps the two
            // requests in order; the server log then shows the creator in room-2 and the joiner
            // sent by the lobby to room-1, each as player 1 and master.
            server.WaitFor(@"CreateGame: room room-2 \(DemoBoxes\) as player 1 \(master\)");
            using var joiner = Enter(new Host(), server, "Boxes", "bob", Field + "_roomOperation Join");
            server.WaitFor(@"\[lobby\] user bob: room room-1 \(DemoBoxes\)");
            server.WaitFor(@"JoinGame: room room-1 \(DemoBoxes\) as player 1 \(master\)");
            foreach (Host host in new[] { creator, joiner })
            {
                // Both hosts must reach the online scene while still connected.
                Assert.Contains("Status: Connected", ShowUntil(host, s => s.Contains("scene boxes")));
            }
        }

        [Fact]
        public void ErrorsOfTheLobbyAndTheServerAreLogged()
        {
            using var server = new Server();
            using var host = new Host().Join(server, "Boxes", "eve", "wrong-key");
            // The lobby refuses the wrong app key with code 1, and the SDK logs that as an error
            // instead of connecting.
            host.WaitFor(@"^\[Error\] Failed to get server address : 1:Invalid app key$");

            // The url points at a freshly free port, so the lobby request fails at the HTTP level.
            host.Send("set url http://127.0.0.1:" + Server.FreePort(), "set appkey " + Server.AppKey, "click Connect");
            host.WaitFor(@"^\[Error\] Http Error : ");

            int port = Server.FreePort();
            // A one-shot HttpListener answers as the lobby, reporting success and a room id the
            // game server does not have, so the failure moves on to the game server's JoinGame.
            using var lobby = new HttpListener();
            lobby.Prefixes.Add("http://127.0.0.1:" + port + "/");
            lobby.Start();
            Task.Run(() =>
            {
                // GetContext blocks for a single request; the listener is disposed when the using
                // ends.
                HttpListenerContext context = lobby.GetContext();
                byte[] body = Encoding.UTF8.GetBytes("{\"header\":{\"resultCode\":0,\"resultMessage\":\"Success\",\"successful\":true},"
                    + "\"gameServerInfo\":{\"ip\":\"127.0.0.1\",\"port\":\"" + server.GamePort + "\",\"roomID\":\"no-such-room\"}}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            host.Send("set url http://127.0.0.1:" + port, Field + "_roomOperation Join", "click Connect");
            host.WaitFor(@"^\[Error\] Received Error Response\. Request\[JoinGame\] ErrorCode\[GameNotFound\] :No room no-such-room$");
            // After the failed join, the host stays on the menu scene.
            Assert.Contains("scene menu", host.Show());
        }

        [Fact]
        public void DisconnectLeavesForTheOfflineSceneAndCanConnectAgain()
        {
            using var server = new Server();
            using var host = new Host().Join(server, "RPGMovement", "alice");
            host.WaitFor(@"^\[Log\] Spawn Start$");
            // Menu disconnects; the OnNetworkDestroy log and the menu scene show that the leave
            // completed.
            host.Send("click Menu");
            host.WaitFor(@"^\[Log\] OnNetworkDestroy$");
            Assert.Contains("Status: Disconnected", ShowUntil(host, s => s.Contains("scene menu")));

            // Joining again on the same host shows that a disconnected client can connect again.
            host.Join(server, "RPGMovement", "alice");
            host.WaitFor(@"^\[Log\] Spawn Start$");
            Assert.Contains("scene rpg_movement", host.Show());
            // Disposing the server mid-game drops the connection from the far side, so the client
            // has to notice the loss itself, hence the longer wait of 20.
            server.Dispose();
            host.WaitFor(@"^\[Log\] OnNetworkDestroy$", 20);
            Assert.Contains("Status: Disconnected", ShowUntil(host, s => s.Contains("scene menu")));
        }

        [Fact]
        public void InstantiateMakesExactlyOneCopyOnEveryClient()
        {
            using var server = new Server();
            using var a = new Host().Join(server, "Ownership", "alice");
            // Waiting for player 1 before starting the second host fixes which host is player 1
            // and which is player 2, which the owner and id checks depend on.
            server.WaitFor("as player 1");
            using var b = new Host().Join(server, "Ownership", "bob");
            ShowUntil(b, s => s.Contains("id=1000001"));
            // Clicking at (5, 5) makes player 2 instantiate a second cube, which gets the id after
            // 2000001, that is 2000002, and shows at (5, 3.5, 5).
            b.Send("mouse 0 5 5", "wait 0.2", "release 0");
            foreach (Host host in new[] { a, b })
            {
                string screen = ShowUntil(host, s => s.Contains("id=2000002"));
                // Three cubes in all: one per player at the origin plus the clicked one. Each
                // pattern must match exactly once, so a missing or duplicated copy on either
                // client fails.
                Assert.Equal(3, Count(screen, @"^Cube\(Clone\) "));
                foreach (string cube in new[] { @"0\.00, 0\.50, 0\.00\) .* owner=1 id=1000001", @"0\.00, 0\.50, 0\.00\) .* owner=2 id=2000001", @"5\.00, 3\.50, 5\.00\) .* owner=2 id=2000002" })
                {
                    Assert.Equal(1, Count(screen, @"^Cube\(Clone\) pos=\(" + cube + "$"));
                }
            }
        }

        [Fact]
        public void DestroyRemovesTheObjectEverywhereAfterTheDelay()
        {
            // owner=0 marks an object owned by the room, which the later check on id 3 relies on.
            const string enemy = @"^Enemy\(Clone\) .* owner=0 id=2$";
            using var server = new Server();
            using var a = new Host().Join(server, "RPGMovement", "alice");
            server.WaitFor("as player 1");
            using var b = new Host().Join(server, "RPGMovement", "bob");
            ShowUntil(b, s => Count(s, enemy) == 1);

            // Five hits kill it; its death clip ends in StartSinking, which destroys it after 2 s.
            for (int i = 0; i < 5; i++)
            {
                a.Send("send Enemy(Clone) TakeDamage 0,0,0");
            }
            // The destroy is logged on b at once, yet the enemy must still be there, because it is
            // only removed after the delay.
            b.WaitFor(@"^\[Log\] Destroy GO \[2\]$");
            Assert.Equal(1, Count(b.Show(), enemy));
            ShowUntil(b, s => Count(s, enemy) == 0);
            ShowUntil(a, s => Count(s, enemy) == 0);

            // A client joining now must be sent the other instantiations but not the destroyed
            // enemy's.
            using (var later = new Bare(server, "RPGMovement", 3))
            {
                // Waiting for 2000001 first makes sure the replayed instantiations have arrived
                // before checking that id 2 is absent.
                later.WaitGame(EventCode.Instantiation, c => Id(c) == 2000001);
                Assert.DoesNotContain(later.Game(EventCode.Instantiation), c => Id(c) == 2);
            }

            // The master's next enemy belongs to the room: it still reaches a joiner after the master left.
            ShowUntil(b, s => Count(s, @"^Enemy\(Clone\) .* owner=0 id=3$") == 1);
            // After the master leaves, a fresh joiner must still get the instantiation of the
            // room-owned enemy with id 3.
            a.Send("click Menu");
            server.WaitFor("player 1 left");
            using var last = new Bare(server, "RPGMovement", 3);
            last.WaitGame(EventCode.Instantiation, c => Id(c) == 3);
        }

        [Fact]
        public void RpcsReachAllAndOnlyPersistentOnesReachLaterJoiners()
        {
            using var server = new Server();
            // The bare client joins first, so it is already in the room when the host sends its
            // RPCs.
            using var first = new Bare(server, "Pingpong", 3);
            using var host = new Host().Join(server, "Pingpong", "alice");
            ShowUntil(host, s => s.Contains("text: PreStart"));
            // The bare client receives StartGame with an empty argument object.
            DataObject start = first.WaitGame(EventCode.Rpc, c => Method(c) == "StartGame");
            Assert.Equal(0, Args(start).Count);

            using var later = new Bare(server, "Pingpong", 3);
            // A client joining afterwards gets SetPlayerNum replayed, with argument 2.
            DataObject number = later.WaitGame(EventCode.Rpc, c => Method(c) == "SetPlayerNum");
            Assert.Equal(2, Args(number).GetValue<int>(0));
            // Pumping 0.3 s gives any other replayed RPC time to arrive, so the list can be
            // checked to hold SetPlayerNum alone.
            later.Pump(0.3);
            Assert.Equal(new[] { "SetPlayerNum" }, later.Game(EventCode.Rpc).Select(Method));
        }

        [Fact]
        public void OwnershipMovesOnRequestAndBackToTheMasterOnLeave()
        {
            const string mine = @"^TransformBox .* owner=3 id=1$";
            const string master = @"^TransformBox .* owner=0 id=1$";
            using var server = new Server();
            // _maxPlayer 3 lets a third client, the bare one, join the same room.
            using var a = Enter(new Host(), server, "Movement", "alice", Field + "_maxPlayer 3");
            server.WaitFor("as player 1");
            using var b = new Host().Join(server, "Movement", "bob");
            server.WaitFor("as player 2");
            using var c = new Bare(server, "Movement", 3);
            // The bare client asks the master for box 1 under its own number; the master answers
            // with TransferOwnership naming owner 3, and both hosts then show it.
            c.Raise(EventCode.RequestOwnership, Content(1, (byte)OpGameParams.AppPeerNumber, c.Number), ReceiverGroup.Master);
            Assert.Equal(3, c.WaitGame(EventCode.TransferOwnership, d => Id(d) == 1).GetValue<byte>((byte)DataKey.Owner));
            ShowUntil(a, s => Count(s, mine) == 1);
            ShowUntil(b, s => Count(s, mine) == 1);

            // The master's input moves only the boxes it still owns: the Rigidbody3DBox passes x
            // 9.9 on b, while the TransformBox, now owned by player 3, which sends no input, stays
            // at -3.
            a.Send("axis Horizontal 1");
            string screen = ShowUntil(b, s => Vec(s, "Rigidbody3DBox")[0] > 9.9f);
            Assert.Equal(-3f, Vec(screen, "TransformBox")[0]);
            // When the owner leaves, box 1 goes back to owner 0 and again follows the master's
            // input on b.
            c.Dispose();
            ShowUntil(b, s => Count(s, master) == 1 && Vec(s, "TransformBox")[0] > 9.9f);
            Assert.Equal(1, Count(a.Show(), master));
            using var later = new Bare(server, "Movement", 3);
            // A client joining after that is told owner 0 for id 1.
            Assert.Equal(0, later.WaitGame(EventCode.TransferOwnership, d => Id(d) == 1).GetValue<byte>((byte)DataKey.Owner));
        }

        [Fact]
        public void EveryTransformModeFollowsTheMasterWithItsSpin()
        {
            string[] boxes = { "TransformBox", "Rigidbody3DBox", "Rigidbody2DBox", "CharacterBox" };
            using var server = new Server();
            using var a = new Host().Join(server, "Movement", "alice");
            server.WaitFor("as player 1");
            using var b = new Host().Join(server, "Movement", "bob");
            ShowUntil(b, s => s.Contains("scene movement"));

            // Spinning the Rigidbody2D box checks that rotation, not only position, reaches the
            // other client.
            a.Send("field Rigidbody2DBox Rigidbody2D angularVelocity 90", "axis Horizontal 1");
            // All four boxes, each moved by its own kind of component, must pass x 9.9 on b.
            string screen = ShowUntil(b, s => boxes.All(n => Vec(s, n)[0] > 9.9f));
            float angle = Vec(screen, "Rigidbody2DBox", "rot")[2];
            // The spin must turn the box on b by more than 20 degrees past the reading taken once
            // all boxes had moved.
            ShowUntil(b, s => Turn(angle, Vec(s, "Rigidbody2DBox", "rot")[2]) > 20);
        }

        [Fact]
        public void JoinSendsStateAndLeaveTakesObjectsAndMastership()
        {
            const string cube = @"^Cube\(Clone\) pos=\(-4\.00, 0\.50, 2\.00\) .* owner=1 id=1000001$";
            using var server = new Server();
            using var a = new Host().Join(server, "Ownership", "alice");
            server.WaitFor("as player 1");
            ShowUntil(a, s => s.Contains("id=1000001"));
            // Pressing at (0, 0), dragging to (-4, 2) and releasing moves a's cube to (-4, 0.5,
            // 2).
            a.Send("mouse 0 0 0", "wait 0.2", "mouse 0 -4 2", "wait 0.3", "release 0");
            ShowUntil(a, s => Count(s, cube) == 1);

            using var b = new Host().Join(server, "Ownership", "bob");
            // The joiner must see the moved position, not the spawn one, and must not be master.
            ShowUntil(b, s => Count(s, cube) == 1 && s.Contains("IsMaster: False"));
            a.Send("click Menu");
            // When a leaves, the server makes player 2 master; b then drops a's cube 1000001 and
            // keeps only its own 2000001.
            server.WaitFor(@"player 1 left room room-1, master is 2");
            string screen = ShowUntil(b, s => s.Contains("IsMaster: True"));
            Assert.DoesNotContain("id=1000001", screen);
            Assert.Equal(1, Count(screen, @"^Cube\(Clone\) .* owner=2 id=2000001$"));
            // A number is never given twice in a room, so a joiner's ids never meet a leaver's.
            using var later = new Bare(server, "Ownership", 3);
            Assert.Equal(3, later.Number);
        }

        [Fact]
        public void ServerTimeIsTheServersClock()
        {
            // Group 1 captures the milliseconds that the GameRoom scene shows.
            const string time = @"^  text: ServerTime : (\d+)$";
            using var server = new Server();
            using var clock = new Bare(server, "Clock", 1);
            // Let the server's clock run ahead of any clock the host starts.
            clock.Pump(Math.Max(0, 3000 - clock.ServerTime) / 1000.0);
            using var host = new Host().Join(server, "GameRoom", "alice");
            string screen = ShowUntil(host, s => Count(s, time) == 1);
            Assert.Contains("Ready pos=", screen);
            long shown = -1;
            for (int i = 0; i < 2; i++)
            {
                // Each round waits until the shown time has moved more than 500 ms past the last
                // reading (in the first round, shown is -1, so anything above 499 passes), then
                // brackets a fresh reading between two reads of the server clock, with 100 ms of
                // slack before and 50 after.
                screen = ShowUntil(host, s => Number(s, time) > shown + 500);
                long before = clock.ServerTime;
                shown = Number(host.Show(), time);
                Assert.InRange(shown, before - 100, clock.ServerTime + 50);
            }
        }

        [Fact]
        public void HudShowsBothPanelsAndConnectsAndDisconnects()
        {
            using var server = new Server();
            using var host = new Host();
            // Before url and app key are filled in, Connect leaves the HUD on the settings scene
            // with only status, UserID and Connect.
            host.Send("click TCProduct", "click Connect");
            string screen = ShowUntil(host, s => s.Contains("scene flappy_setting"));
            Assert.Contains("gui label: Status: Disconnected\ngui label: UserID\ngui button: Connect\n", screen);

            // The fields are set on the NetworkManager directly; showNetworkStats turns on the
            // stats rows checked below.
            host.Send(Field + "_url " + server.Url, Field + "_appkey " + Server.AppKey,
                Field + "_onlineScene boxes", Field + "_showNetworkStats true",
                "set UserID hud-user", "wait 0.1", "click Connect");
            server.WaitFor(@"\[lobby\] user hud-user: room room-1");
            screen = ShowUntil(host, s => s.Contains("scene boxes") && s.Contains("Status: Connected"));
            // rows joins the expected label lines and gives every line after the first the prefix
            // "gui label: ". The first line gets its prefix in Matches, and the pattern must run
            // on to the Disconnect button and the end of the screen.
            string rows = string.Join("\n", "Status: Connected", "IP: 127.0.0.1", "Port: " + server.GamePort, "IsMaster: True",
                "Time Of Last Receive: \\d+", "Time Of Last Server Sent: \\d+", "Time Of Last Ack: \\d+", "Round Trip Time: \\d+",
                "CRC Error Count: 0", "Reliable Commands Repeated: \\d+", "Ack Wait Queue Count: \\d+").Replace("\n", "\ngui label: ");
            Assert.Matches("gui label: " + rows + "\ngui button: Disconnect\n=== end$", screen);

            host.Send("click Disconnect");
            server.WaitFor(@"#0 disconnected");
            Assert.Contains("Status: Disconnected", ShowUntil(host, s => s.Contains("scene menu")));
        }

        [Fact]
        public void AShutdownWarningAtZeroMinutesDisconnects()
        {
            using var server = new Server();
            using var host = new Host().Join(server, "Boxes", "alice");
            ShowUntil(host, s => s.Contains("scene boxes"));
            // A warning with minutes left must not disconnect; the 0.5 s wait gives the client
            // time to react before the check.
            server.Send("shutdown 3");
            server.WaitFor(@"shutdown warning: 3 minutes, 1 connections$");
            host.Send("wait 0.5");
            Assert.Contains("Status: Connected", host.Show());

            // A warning at zero minutes makes the client disconnect and return to the menu.
            server.Send("shutdown 0");
            server.WaitFor(@"#0 disconnected");
            Assert.Contains("Status: Disconnected", ShowUntil(host, s => s.Contains("scene menu")));
        }

        [Fact]
        public void TransportLogLinesFromTheLogLevelUpReachTheCallback()
        {
            using var server = new Server();
            using var host = new Host().Join(server, "Boxes", "alice");
            string endPoint = Regex.Escape("127.0.0.1:" + server.GamePort);
            // Info lines of the transport reach the host's log through the callback, prefixed with
            // their level.
            host.WaitFor(@"^\[Log\] \[Info\] Connecting to " + endPoint + " over UDP");
            host.WaitFor(@"^\[Log\] \[Info\] Connected to " + endPoint + "$");
            ShowUntil(host, s => s.Contains("scene boxes"));
            host.Send("click Menu");
            host.WaitFor(@"^\[Log\] \[Info\] Disconnected from " + endPoint + ": closed locally$");
            // Debug lines are below the log level and must not be forwarded.
            Assert.DoesNotContain("[Debug]", host.Output);
        }

        [Fact]
        public void SettingsReachTheConnection()
        {
            using var server = new Server();
            using var host = new Host();
            // A channel count of 40 is out of range, so Apply throws and the settings panel stays
            // open.
            host.Send("click Setting", "set channelCount 40", "click Apply");
            host.WaitFor(@"^\[Exception\] ArgumentException: Channel is Out of range");
            Assert.Contains("Apply pos=", host.Show());

            // The accepted count of 2 must reach the connection: during the join, request 5 goes
            // out on channel 2, which two channels do not include, so the transport logs that it
            // was not sent.
            host.Send("set channelCount 2", "click Apply");
            ShowUntil(host, s => !s.Contains("Apply pos="));
            host.Join(server, "Boxes", "alice");
            host.WaitFor(@"^\[Log\] \[Error\] Request 5 not sent: channel 2 of 2$");
        }

        [Fact]
        public void SceneObjectsGetTheSameIdsAndOnStart()
        {
            const string manager = @"^EnemyManager pos=.* owner=0 id=1$";
            using var server = new Server();
            using var a = new Host().Join(server, "RPGMovement", "alice");
            a.WaitFor(@"^\[Log\] Spawn Start$");
            using var b = new Host().Join(server, "RPGMovement", "bob");
            b.WaitFor(@"^\[Log\] Spawn Start$");
            // Each client, once past Spawn Start, must show the scene's EnemyManager exactly once
            // with id 1 and owner 0.
            Assert.Equal(1, Count(a.Show(), manager));
            Assert.Equal(1, Count(b.Show(), manager));
        }

        [Fact]
        public void OwnershipRequestsToANonOwnerAreRefused()
        {
            using var server = new Server();
            // The bare client joins first and so is master; the host joins after it and is not.
            using var master = new Bare(server, "Movement", 2);
            using var host = new Host().Join(server, "Movement", "alice");
            ShowUntil(host, s => s.Contains("scene movement") && s.Contains("IsMaster: False"));
            // The master hands box 2 to itself directly, so the host shows it as owned by player
            // 1.
            master.Raise(EventCode.TransferOwnership, Content(2, (byte)DataKey.Owner, master.Number), ReceiverGroup.Others);
            ShowUntil(host, s => Count(s, @"^Rigidbody3DBox .* owner=1 id=2$") == 1);

            // Each request goes to the host, which owns neither box 1 (owner 0) nor box 2 (owner
            // 1), so it logs an error for each and changes nothing.
            master.Raise(EventCode.RequestOwnership, Content(1, (byte)OpGameParams.AppPeerNumber, master.Number), ReceiverGroup.Others);
            host.WaitFor(@"^\[Error\] Invalide ownership request$");
            master.Raise(EventCode.RequestOwnership, Content(2, (byte)OpGameParams.AppPeerNumber, master.Number), ReceiverGroup.Others);
            host.WaitFor(@"^\[Error\] Invalide ownership request$");
            string screen = host.Show();
            Assert.Equal(1, Count(screen, @"^TransformBox .* owner=0 id=1$"));
            Assert.Equal(1, Count(screen, @"^Rigidbody3DBox .* owner=1 id=2$"));
            // Pumping 0.3 s gives any transfer reply time to arrive before checking that none
            // came.
            master.Pump(0.3);
            Assert.Empty(master.Game(EventCode.TransferOwnership));
        }

        [Fact]
        public void EventsBeforeTheOnlineSceneRunAfterItLoads()
        {
            using var server = new Server();
            using var a = new Host().Join(server, "Pingpong", "alice");
            ShowUntil(a, s => s.Contains("text: Online") && Count(s, @"^Ball .* owner=1 id=2$") == 1);
            using var b = new Host().Join(server, "Pingpong", "bob");
            const string paddle = @"^Paddle\(Clone\) pos=\(-6\.00, 0\.00, 0\.00\) .* owner=1 id=1000001\n  color: RGBA\(1\.000, 0\.000, 0\.000";
            // The joiner must show the paddle with its set position and colour, and the ball,
            // built from events that arrived before its online scene had loaded.
            ShowUntil(b, s => Count(s, paddle) == 1 && Count(s, @"^Ball .* owner=1 id=2$") == 1);
        }

        /// <summary>
        /// Host.Join with inspector values set after the demo's.
        /// </summary>
        private static Host Enter(Host host, Server server, string demo, string id, params string[] fields)
        {
            host.Send("set url " + server.Url, "set appkey " + Server.AppKey, "set id " + id, "click " + demo);
            // Fields are sent after the demo click so that the demo's own values do not overwrite
            // them.
            host.Send(fields);
            host.Send("click Connect");
            return host;
        }

        /// <summary>
        /// Asks for the screen until it satisfies the check; fails with the last screen.
        /// </summary>
        private static string ShowUntil(Proc host, Func<string, bool> ok, double seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            // Checks once before sleeping, so a screen that is already right returns at once;
            // after that it polls every 200 ms.
            string screen = host.Show();
            while (!ok(screen))
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("The screen never got there:\n" + screen);
                }
                Thread.Sleep(200);
                screen = host.Show();
            }
            return screen;
        }

        private static int Count(string screen, string pattern)
        {
            // Multiline lets ^ and $ match at each screen line, which the anchored patterns rely
            // on.
            return Regex.Matches(screen, pattern, RegexOptions.Multiline).Count;
        }

        private static long Number(string screen, string pattern)
        {
            Match match = Regex.Match(screen, pattern, RegexOptions.Multiline);
            // Returns -1 when the pattern is absent, which callers use as their starting value;
            // group 1 must hold the digits.
            return match.Success ? long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : -1;
        }

        /// <summary>
        /// The position (or rotation) the screen shows for the named object.
        /// </summary>
        private static float[] Vec(string screen, string name, string what = "pos")
        {
            // Takes the first line that begins with the name and a space, so a name does not match
            // a longer one, and fails with the whole screen if there is none.
            Match line = Regex.Match(screen, "^" + Regex.Escape(name) + " .*", RegexOptions.Multiline);
            Assert.True(line.Success, name + " is not on the screen:\n" + screen);
            return Host.Pos(line.Value, what);
        }

        private static float Turn(float from, float to)
        {
            // Gives the shortest angle between two readings, so a turn counts even across the
            // 0/360 wrap: from 350 to 15, |15 - 350| = 335, and min(335, 25) = 25.
            float turn = Math.Abs(to - from) % 360;
            return Math.Min(turn, 360 - turn);
        }

        private static int Id(DataObject content)
        {
            return content.GetValue<int>((byte)DataKey.IdentityID);
        }

        private static string Method(DataObject content)
        {
            return content.GetValue<string>((byte)DataKey.MethodName);
        }

        private static DataObject Content(int identity, byte key, byte value)
        {
            // Event content of an identity id plus one byte field, used here for the peer number
            // of an ownership request and the owner of a transfer.
            var content = new DataObject();
            content.SetInt32((byte)DataKey.IdentityID, identity);
            content.SetByte(key, value);
            return content;
        }

        private static DataObject Args(DataObject content)
        {
            return content.GetValue<DataObject>((byte)DataKey.RpcArgs);
        }

        /// <summary>
        /// A client without the SDK in this process: joins a room, sends and reads game events.
        /// </summary>
        private sealed class Bare : IDisposable
        {
            private readonly NetworkConnection _connection = new NetworkConnection();
            /// <summary>
            /// Every event received is kept, and Game filters this list, so earlier events stay
            /// visible to later waits.
            /// </summary>
            private readonly List<EventMessage> _events = new List<EventMessage>();
            /// <summary>
            /// Holds the last answer; Send clears it before each request.
            /// </summary>
            private ResponseMessage _response;

            public Bare(Server server, string roomType, int maxPlayers)
            {
                _connection.Configure(new ConnectionConfig { ChannelCount = 5 });
                var auth = new DataObject();
                auth.SetString((byte)AppParams.AppKey, Server.AppKey);
                auth.SetString((byte)AppParams.UserId, "bare");
                // A server just started on a busy machine may accept a connection and drop it at
                // once (LiteNetLib PeerNotFound); a dropped connection tries again.
                DataObject answer = null;
                // Only the third attempt must be answered; an earlier attempt that drops returns
                // null, and the loop connects again.
                for (int attempt = 1; answer == null; attempt++)
                {
                    _connection.ResponseReceived += r => _response = r;
                    _connection.EventReceived += e => _events.Add(e);
                    _connection.Connect(new IPEndPoint(IPAddress.Loopback, server.GamePort), new Version(2, 0),
                        Encoding.UTF8.GetBytes(Server.AppKey), ProtocolType.Udp);
                    Pump(() => _connection.NetStatus == NetStates.Connected, "connection");
                    answer = Send(OperationRequestCode.Authenticate, auth, attempt == 3);
                }
                var join = new DataObject();
                join.SetString((byte)OpGameParams.RoomType, roomType);
                join.SetInt32((byte)OpGameParams.MaxPlayers, maxPlayers);
                join.SetDataObject((byte)AppParams.UserInfo, new DataObject());
                // The server's answer to the join carries this client's player number.
                Number = Send(OperationRequestCode.JoinRandomGame, join, true).GetValue<byte>((byte)OpGameParams.AppPeerNumber);
            }

            public byte Number { get; private set; }

            public long ServerTime
            {
                get
                {
                    // Pumps until the connection reports a nonzero server time, so the first read
                    // never returns 0.
                    Pump(() => _connection.ServerTime > 0, "server time");
                    return _connection.ServerTime;
                }
            }

            public void Raise(EventCode code, DataObject content, ReceiverGroup receivers)
            {
                var data = new DataObject();
                data.SetInt32((byte)AppParams.GameEventCode, (int)code);
                data.SetByte((byte)OpGameParams.EventReceiver, (byte)receivers);
                data.SetByte((byte)AppParams.EventCacheOp, (byte)CacheOperation.NoCache);
                data.SetDataObject((byte)AppParams.Content, content);
                // Wraps the content in a RaiseEvent request with its game event code and
                // receivers, and fails at once if the connection does not take it.
                Assert.True(_connection.SendRequestMessage((byte)OperationRequestCode.RaiseEvent, data, new SendOptions()));
            }

            /// <summary>
            /// The contents of the game events of the code received so far.
            /// </summary>
            public List<DataObject> Game(EventCode code)
            {
                // Pumps once so that events already waiting are stored; then only raised game
                // events with the matching code are kept, and their Content is returned.
                _connection.NetworkUpdate();
                return _events.Where(e => e.Code == (byte)OperationEventCode.RaisedGameEvent
                        && e.Data.GetValue<int>((byte)AppParams.GameEventCode) == (int)code)
                    .Select(e => e.Data.GetValue<DataObject>((byte)AppParams.Content)).ToList();
            }

            public DataObject WaitGame(EventCode code, Func<DataObject, bool> match)
            {
                DataObject found = null;
                // The closure keeps the first match, so the caller gets it without searching
                // again.
                Pump(() => (found = Game(code).FirstOrDefault(match)) != null, code + " event");
                return found;
            }

            public void Pump(double seconds)
            {
                DateTime end = DateTime.UtcNow.AddSeconds(seconds);
                // Runs the network loop for the given time, handling events, rather than sleeping.
                Pump(() => DateTime.UtcNow > end, "time");
            }

            /// <summary>
            /// The answer; null if the connection dropped, unless it must succeed.
            /// </summary>
            private DataObject Send(OperationRequestCode code, DataObject data, bool must)
            {
                _response = null;
                if (_connection.SendRequestMessage((byte)code, data, new SendOptions()))
                {
                    // Stops on an answer or on a drop, so a dropped connection returns null
                    // instead of waiting out the 15 s.
                    Pump(() => _response != null || _connection.NetStatus == NetStates.Disconnected, "the " + code + " response");
                }
                Assert.False(must && _response == null, code + " was not answered.");
                // An answer that carries a return code counts as a failure.
                Assert.False(_response != null && _response.Data.ContainsKey((byte)AppParams.AppReturnCode), code + " failed.");
                return _response?.Data;
            }

            private void Pump(Func<bool> done, string what)
            {
                DateTime end = DateTime.UtcNow.AddSeconds(15);
                while (true)
                {
                    // NetworkUpdate is where the handlers run, so done is checked only after it;
                    // rounds repeat every 10 ms until the 15 s limit.
                    _connection.NetworkUpdate();
                    if (done())
                    {
                        return;
                    }
                    if (DateTime.UtcNow > end)
                    {
                        throw new TimeoutException("The bare client got no " + what + ".");
                    }
                    Thread.Sleep(10);
                }
            }

            public void Dispose()
            {
                // Disconnecting lets the server see this player leave, which the ownership test
                // relies on to send box 1 back to owner 0.
                _connection.Disconnect();
            }
        }
    }
}
