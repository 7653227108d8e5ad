using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The demo jobs and the demo rules they rest on, played through the server stand-in
    /// and one host process per player, read from what `show` prints.
    /// </summary>
    public class DemoTests
    {
        private const string Red = "RGBA(1.000, 0.000, 0.000, 1.000)";
        private const string Green = "RGBA(0.000, 1.000, 0.000, 1.000)";
        private const string Blue = "RGBA(0.000, 0.000, 1.000, 1.000)";
        private const string ReadyOn = "RGBA(255.000, 255.000, 255.000, 255.000)";
        private const string ReadyOff = "RGBA(0.000, 0.000, 0.000, 255.000)";

        /// <summary>The menu, with MenuControl's field checks and their order.</summary>
        [Fact]
        public void MenuChecksUrlAppKeyIdAndDemoInOrderThenJoinsThePickedDemo()
        {
            using var server = new Server();
            using var host = new Host();
            host.Send("click Connect");
            Until(host, "^  text: URL를 입력하지 않으셨습니다.$");
            host.Send("set url " + server.Url, "click Connect");
            Until(host, "^  text: APPKEY를 입력하지 않으셨습니다.$");
            host.Send("set appkey " + Server.AppKey, "click Connect");
            Until(host, "^  text: ID를 입력하지 않으셨습니다.$");
            host.Send("set id ann", "click Connect");
            string screen = Until(host, "^  text: 버튼을 선택하지 않으셨습니다.$");
            Assert.DoesNotContain("(disabled)", screen);

            // Picking a demo disables its button only; TCProduct locks the app key and ID.
            host.Send("click TCProduct");
            screen = Until(host, s => Block(s, "TCProduct").Contains("(disabled)"));
            Assert.Contains("input: " + Server.AppKey + " (locked)", Block(screen, "appkey"));
            Assert.Contains("input: ann (locked)", Block(screen, "id"));
            host.Send("click Boxes", "click Pingpong");
            screen = Until(host, s => Block(s, "Pingpong").Contains("(disabled)"));
            Assert.Single(Regex.Matches(screen, @"\(disabled\)"));
            Assert.DoesNotContain("(locked)", screen);

            // The last pick sets room type, player count and scene.
            host.Send("click Connect");
            server.WaitFor(@"\[lobby\] user ann: room room-\d+ \(Pingpong\)");
            server.WaitFor(@"JoinRandomGame: room room-\d+ \(Pingpong\) as player 1 \(master\), 1/2 players");
            Until(host, "^=== show: scene pingpong$");
        }

        [Fact]
        public void SettingsDialogShowsTheManagersValuesAndAppliesOnlyNumbers()
        {
            using var host = new Host();
            host.Send("click Setting");
            Until(host, "^SettingDialog ");
            host.Send("set channelCount abc", "click Apply");
            host.WaitFor(@"^\[Exception\] FormatException: .*abc");
            Assert.Contains("input: abc", Block(Until(host, "^SettingDialog "), "channelCount"));

            host.Send("set channelCount 4", "set mtuSize 1000", "set pingInterval 500", "set disconnectTimeout 7000", "click Apply");
            Until(host, s => !s.Contains("\nSettingDialog "));
            // Typed but not applied: Close drops it, and the dialog opens on the manager's values.
            host.Send("click Setting", "set mtuSize 1", "click Close");
            Until(host, s => !s.Contains("\nSettingDialog "));
            host.Send("click Setting");
            string screen = Until(host, "^SettingDialog ");
            Assert.Equal("4", Input(screen, "channelCount"));
            Assert.Equal("1000", Input(screen, "mtuSize"));
            Assert.Equal("500", Input(screen, "pingInterval"));
            Assert.Equal("7000", Input(screen, "disconnectTimeout"));
            host.Send("click Close");
            Until(host, s => !s.Contains("\nSettingDialog "));
        }

        [Fact]
        public void MasterMovesEveryBoxUpToTheBoundAndTheOtherSeesThem()
        {
            using var server = new Server();
            using Host master = Player(server, "Boxes", "ann", 1), other = Player(server, "Boxes", "ben", 2);
            Until(other, "^Box3 ");
            other.Send("axis Horizontal -1", "wait 0.5", "axis Horizontal 0");
            Assert.Equal(-2f, Host.Pos(Block(Until(other, "^Box1 "), "Box1"))[0]);

            master.Send("axis Horizontal 1");
            Until(master, s => Host.Pos(Block(s, "Box1"))[0] == 10f);
            master.Send("axis Horizontal 0");
            Until(other, s => new[] { "Box1", "Box2", "Box3" }.All(b => Host.Pos(Block(s, b))[0] == 10f));
        }

        [Fact]
        public void MovementObjectsOfEveryModeFollowTheMaster()
        {
            using var server = new Server();
            using Host master = Player(server, "Movement", "ann", 1), other = Player(server, "Movement", "ben", 2);
            Until(other, "^CharacterBox ");
            master.Send("axis Horizontal 1", "wait 1", "axis Horizontal 0");
            string[] names = { "TransformBox", "Rigidbody3DBox", "Rigidbody2DBox", "CharacterBox" };
            string moved = Until(master, s => Host.Pos(Block(s, "TransformBox"))[0] > 2f);
            Until(other, s => names.All(n => Math.Abs(Host.Pos(Block(s, n))[0] - Host.Pos(Block(moved, n))[0]) < 0.05f));
            // Gravity pulls the CharacterController one down once the boxes stop.
            Until(master, s => Host.Pos(Block(s, "CharacterBox"))[1] < 0f);
            Until(other, s => Host.Pos(Block(s, "CharacterBox"))[1] < 0f);
        }

        [Fact]
        public void RpgPlayersMoveAndTheEnemyChasesAttacksDiesAndSinksEverywhere()
        {
            using var server = new Server();
            using Host ann = Player(server, "RPGMovement", "ann", 1), ben = Player(server, "RPGMovement", "ben", 2);
            string screen = Until(ben, s => Blocks(s, "Player(Clone)").Count == 2 && Blocks(s, "Enemy(Clone)").Count == 1, 20);
            Assert.Contains(" owner=1 ", Blocks(screen, "Player(Clone)")[0]);
            Assert.Contains(" owner=2 ", Blocks(screen, "Player(Clone)")[1]);

            // Ann turns toward the mouse on the spot; ben sees her player turn as well.
            ann.Send("mouse 0 6 0", "release 0");
            Func<string, float> annTurn = s => Host.Pos(Blocks(s, "Player(Clone)")[0], "rot")[1];
            float turn = annTurn(Until(ann, s => annTurn(s) > 1f));
            Until(ben, s => Math.Abs(annTurn(s) - turn) < 1f);

            // Ben walks toward the enemy, so it chases him: only his client, told the target by
            // RPC, sees the attack, and only his screen flashes.
            float[] enemy = Host.Pos(Block(screen, "Enemy(Clone)"));
            ben.Send("axis Horizontal " + Toward(enemy[0]), "axis Vertical " + Toward(enemy[2]), "wait 1", "axis Horizontal 0", "axis Vertical 0");
            screen = ben.Show();
            float[] player = Host.Pos(Blocks(screen, "Player(Clone)").Single(b => b.Contains(" owner=2 ")));
            Assert.True(Math.Abs(player[0]) + Math.Abs(player[2]) > 2f, screen);
            Until(ben, s => Flash(s) > 0.05f, 20);
            Assert.Equal(0f, Flash(ann.Show()));
            Until(ann, s => Math.Abs(Host.Pos(Blocks(s, "Player(Clone)").Single(b => b.Contains(" owner=2 ")))[0] - player[0]) < 0.1f);
            // The camera follows ben's player at its offset.
            Until(ben, s =>
            {
                float[] camera = Host.Pos(Block(s, "Main Camera"));
                return Math.Abs(camera[0] - player[0]) < 0.1f && Math.Abs(camera[2] - (player[2] - 10)) < 0.1f;
            });

            // Five hits from ben kill it on both screens.
            for (int i = 0; i < 5; i++)
            {
                ben.Send("send Enemy(Clone) TakeDamage 1,0,1");
            }
            Func<string, bool> dead = s => Block(s, "Enemy(Clone)").Contains("Dead=True") && Block(s, "Enemy(Clone)").Contains("clip=Death plays=1");
            string id = Regex.Match(Block(Until(ann, dead), "Enemy(Clone)"), @" id=\d+").Value;
            Until(ben, dead);

            // Its death clip ends on both: it sinks and is gone everywhere.
            Until(ann, s => Blocks(s, "Enemy(Clone)").Any(b => b.Contains(id + "\n") && Host.Pos(b)[1] < -0.5f));
            Until(ann, s => !s.Contains(id + "\n"));
            Until(ben, s => !s.Contains(id + "\n"));
        }

        [Fact]
        public void OwnershipCubesTakeTheOwnersColourMoveToTheRequesterAndDrag()
        {
            using var server = new Server();
            using Host ann = Player(server, "Ownership", "ann", 1), ben = Player(server, "Ownership", "ben", 2);
            string screen = Until(ann, s => Blocks(s, "Cube(Clone)").Count == 2);
            Assert.Equal("1", Text(screen, "PlayerNumber"));
            Assert.Matches(@"owner=1 .*\n  color: " + Regex.Escape(Red) + @"\nOwnerText .*\n  textmesh: Owner : 1\n", screen);
            Assert.Matches(@"owner=2 .*\n  color: " + Regex.Escape(Green) + @"\nOwnerText .*\n  textmesh: Owner : 2\n", screen);
            screen = Until(ben, s => Blocks(s, "Cube(Clone)").Count == 2);
            Assert.Equal("2", Text(screen, "PlayerNumber"));

            // Ben clicks the zone: a cube of his spawns above it, green on both screens.
            const string zoneCube = @"Cube\(Clone\) pos=\(5\.00, 3\.50, 5\.00\) .* owner=";
            ben.Send("mouse 0 5 5", "wait 0.1", "release 0");
            screen = Until(ann, zoneCube + "2 ");
            Assert.Matches(zoneCube + @"2 .*\n  color: " + Regex.Escape(Green) + @"\nOwnerText .*\n  textmesh: Owner : 2", screen);

            // Ann right-clicks it: hers now, red, on both screens.
            ann.Send("mouse 1 5 5", "wait 0.1", "release 1");
            screen = Until(ben, zoneCube + "1 ");
            Assert.Matches(zoneCube + @"1 .*\n  color: " + Regex.Escape(Red) + @"\nOwnerText .*\n  textmesh: Owner : 1", screen);

            // Ann drags it to (-3, -3); ben sees it there. Ben can't drag it back.
            ann.Send("mouse 0 5 5", "wait 0.1", "mouse 0 -3 -3", "wait 0.1", "release 0");
            const string dragged = @"Cube\(Clone\) pos=\(-3\.00, 3\.50, -3\.00\) .* owner=1 ";
            Until(ben, dragged);
            ben.Send("mouse 0 -3 -3", "wait 0.1", "mouse 0 4 4", "wait 0.3", "release 0");
            Assert.Matches(dragged, ben.Show());
        }

        /// <summary>Ping-pong, with ScoreController's win at 5 and the regame that needs both players.</summary>
        [Fact]
        public void PingpongPlaysToFiveWithTheLoserServingRegamesWithBothAndEndsWhenOneLeaves()
        {
            using var server = new Server();
            using Host first = Player(server, "Pingpong", "ann", 1);
            Until(first, s => Text(s, "State") == "Online");
            using Host second = Player(server, "Pingpong", "ben", 2);
            string screen = Until(second, s => Text(s, "State") == "PreStart" && Blocks(s, "Paddle(Clone)").Count == 2);
            Assert.Matches(@"owner=1 .*\n  color: " + Regex.Escape(Red), Blocks(screen, "Paddle(Clone)")[0]);
            Assert.Matches(@"owner=2 .*\n  color: " + Regex.Escape(Blue), Blocks(screen, "Paddle(Clone)")[1]);

            // First serves: the ball flies into the far judge and scores for First on both screens.
            // The serve holds until Gaming comes back: till then PreStart pins the ball again.
            first.Send("axis Jump 1");
            Until(first, s => Text(s, "State") == "Gaming");
            first.Send("axis Jump 0");
            Until(second, s => Text(s, "FirstScore") == "1" && Text(s, "SecondScore") == "0");
            Until(first, s => Text(s, "FirstScore") == "1" && Text(s, "State") == "PreStart");

            // Both hold Jump; only the loser of a point can serve, so the match ends 5 to 4.
            first.Send("axis Jump 1");
            second.Send("axis Jump 1");
            string won = Until(first, s => Text(s, "Result") != null, 90);
            first.Send("axis Jump 0");
            second.Send("axis Jump 0");
            string lost = Until(second, s => Text(s, "Result") != null);
            Assert.Equal("You win!", Text(won, "Result"));
            Assert.Equal("You lose...", Text(lost, "Result"));
            Assert.Equal("4", Text(won, "SecondScore"));
            Thread.Sleep(1500); // room for a stray point after the end, checked last
            string end = first.Show();

            // One regame waits for the other player.
            second.Send("click Regame");
            first.WaitFor(@"RPC: ProcessRegame");
            screen = Until(second, s => Block(s, "Regame").Contains("(disabled)") && Text(s, "RegameText") == "Waiting");
            Assert.Contains("\nEndGamePanel ", screen);
            Assert.Contains("\nEndGamePanel ", first.Show());
            first.Send("click Regame");
            Func<string, bool> restarted = s => !s.Contains("\nEndGamePanel ") && Text(s, "FirstScore") == "0"
                && Text(s, "SecondScore") == "0" && Text(s, "State") == "PreStart";
            Until(first, restarted);
            Until(second, restarted);

            // Exit (the end panel's button, now hidden, calls OnExit) shows the leave panel and
            // leaves after 0.5 s; the other sees the leave panel, then leaves too.
            first.Send("send PingpongController OnExit");
            screen = first.Show();
            Assert.Contains("\nDisconnectPanel ", screen);
            Assert.StartsWith("=== show: scene pingpong\n", screen);
            Until(second, "^DisconnectText .*\n  text: The other player has left.$");
            Until(first, "^=== show: scene menu$");
            Until(second, "^=== show: scene menu$");

            // The match ended at 5: no point may come after it.
            Assert.True(Text(end, "FirstScore") == "5" && Text(end, "SecondScore") == "4", "Score after the end:\n" + end);
        }

        /// <summary>The chat lobby, with Lobby's Start only with four ready.</summary>
        [Fact]
        public void LobbyListsPlayersAndReadinessAndStartsTheRoomOnlyWithFourReady()
        {
            using var server = new Server();
            using Host ann = Player(server, "GameRoom", "ann", 1), ben = Player(server, "GameRoom", "ben", 2),
                cat = Player(server, "GameRoom", "cat", 3), dan = Player(server, "GameRoom", "dan", 4);
            Host[] all = { ann, ben, cat, dan };
            string screen = Until(ann, s => Text(s, "Player4") == "dan" && s.Contains("\nReady pos="));
            Assert.Equal("ann ben cat", string.Join(" ", Text(screen, "Player1"), Text(screen, "Player2"), Text(screen, "Player3")));
            screen = Until(dan, s => Text(s, "Player4") == "cat" && s.Contains("\nReady pos="));
            Assert.Equal("dan ann ben", string.Join(" ", Text(screen, "Player1"), Text(screen, "Player2"), Text(screen, "Player3")));
            Until(ben, "^Ready pos=");
            Until(cat, "^Ready pos=");

            ann.Send("click Ready");
            ben.Send("click Ready");
            cat.Send("click Ready");
            screen = Until(ann, s => Image(s, "Ready3") == ReadyOn);
            Assert.Equal(ReadyOff, Image(screen, "Ready4"));
            Assert.DoesNotContain("\nStart pos=", screen);
            dan.Send("click Ready");
            Until(ann, "^Start pos=");
            screen = Until(dan, s => Image(s, "Ready4") == ReadyOn && Image(s, "Ready1") == ReadyOn);
            Assert.DoesNotContain("\nStart pos=", screen);
            ben.Send("click Ready");
            Until(ann, s => !s.Contains("\nStart pos=") && Image(s, "Ready2") == ReadyOff);
            ben.Send("click Ready");
            Until(ann, "^Start pos=");

            // Start: game_room loads on every client at the server's time + 3 s.
            var clock = Stopwatch.StartNew();
            ann.Send("click Start");
            foreach (Host host in all)
            {
                Until(host, "^=== show: scene game_room$");
            }
            Assert.True(clock.Elapsed.TotalSeconds > 2.5, "game_room came after " + clock.Elapsed);
        }

        /// <summary>The game room, with GameRoom's /w, /s and /who.</summary>
        [Fact]
        public void GameRoomChatsWhispersListsScoresPickupsAndAnnouncesLeavers()
        {
            using var server = new Server();
            using Host ann = Player(server, "GameRoom", "ann", 1), ben = Player(server, "GameRoom", "ben", 2),
                cat = Player(server, "GameRoom", "cat", 3), dan = Player(server, "GameRoom", "dan", 4);
            Host[] all = { ann, ben, cat, dan };
            foreach (Host host in all)
            {
                Until(host, "^Ready pos=");
                host.Send("click Ready");
            }
            Until(ann, "^Start pos=");
            ann.Send("click Start");
            foreach (Host host in all)
            {
                Until(host, "^=== show: scene game_room$");
            }

            foreach (string line in new[] { "hello all", "/w ben", "psst", "/s", "back", "/who" })
            {
                ann.Send("set Chat " + line, "key Return", "wait 0.1");
            }
            string screen = Until(ann, s => Text(s, "ChatBox").Contains("[알림]"));
            Assert.Equal("<color=white>[ann] hello all</color> | <color=magenta>[ann] psst</color> | <color=white>[ann] back</color> | "
                + "<color=white>[알림]  ann ben cat dan</color> | ", Text(screen, "ChatBox"));
            Assert.Contains("input:  (focused)", Block(screen, "Chat"));
            screen = Until(ben, s => Text(s, "ChatBox").Contains("back"));
            Assert.Equal("<color=white>[ann] hello all</color> | <color=magenta>[ann] psst</color> | <color=white>[ann] back</color> | ", Text(screen, "ChatBox"));
            screen = Until(cat, s => Text(s, "ChatBox").Contains("back"));
            Assert.Equal("<color=white>[ann] hello all</color> | <color=white>[ann] back</color> | ", Text(screen, "ChatBox"));

            // The chat field keeps the focus, so the axes don't move the ball; a click frees them.
            ann.Send("axis Horizontal 1", "wait 0.5");
            Assert.Equal(0f, Host.Pos(Block(Until(ann, "^PlayerBall "), "PlayerBall"))[0]);
            ann.Send("mouse 0 0 0", "release 0");
            screen = Until(ann, s => Text(s, "Score1") == "ann: 1");
            Assert.Equal(Host.Pos(Block(screen, "PlayerBall"))[0], Host.Pos(Block(screen, "Main Camera"))[0]);
            Assert.DoesNotContain("\nPickUp1 ", screen);
            Assert.DoesNotContain("rot=(0.00, 0.00, 0.00)", Block(screen, "PickUp2"));
            Until(dan, s => Text(s, "Score2") == "ann: 1");

            dan.Send("quit");
            screen = Until(ann, s => Text(s, "ChatBox").Contains("[알림] dan님께서 떠났습니다."));
            Assert.Equal("", Text(screen, "Score4"));
        }

        [Fact]
        public void MenuButtonDisconnectsBackToTheMenuOrLoadsTheOfflineScene()
        {
            using var server = new Server();
            using Host host = Player(server, "Boxes", "ann", 1);
            Until(host, "^=== show: scene boxes$");
            host.Send("click Menu");
            server.WaitFor(@"#\d+ disconnected");
            string screen = Until(host, "^=== show: scene menu$");
            Assert.Contains("gui label: Status: Disconnected", screen);
            // The URL and app key come back (HubInfo); the player can connect again.
            Assert.Equal(server.Url, Input(screen, "url"));
            Assert.Equal(Server.AppKey, Input(screen, "appkey"));
            host.Send("set id ann", "click Boxes", "click Connect");
            server.WaitFor(@"as player 1\b");
            Until(host, "^=== show: scene boxes$");

            // Not connected in a demo scene (its offline scene is the demo's): Menu loads the offline scene.
            host.Send("field NetworkManager NetworkManager _offlineScene boxes", "click Disconnect");
            server.WaitFor(@"#\d+ disconnected");
            Assert.StartsWith("=== show: scene boxes\n", Until(host, "^gui label: Status: Disconnected$"));
            host.Send("field NetworkManager NetworkManager _offlineScene menu", "click Menu");
            Until(host, "^=== show: scene menu$");
        }

        [Fact]
        public void TcProductConnectLoadsItsEmptySceneWithoutConnecting()
        {
            using var server = new Server();
            using var host = new Host();
            host.Send("set url " + server.Url, "click TCProduct", "click Connect");
            string screen = Until(host, "^=== show: scene flappy_setting$");
            Assert.Contains("gui label: Status: Disconnected", screen);
            Assert.Contains("[Error] Scene 'flappy_setting' couldn't be loaded", host.Output);
            Assert.DoesNotContain("[lobby]", server.Output);
        }

        /// <summary>
        /// A host that joined the demo as that player number.
        /// </summary>
        private static Host Player(Server server, string demo, string id, int number)
        {
            var host = new Host();
            try
            {
                host.Join(server, demo, id);
                server.WaitFor(@"JoinRandomGame: .* as player " + number + @"\b", 20);
                return host;
            }
            catch
            {
                host.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Shows the screen again and again until it is as awaited; returns it.
        /// </summary>
        private static string Until(Proc host, Func<string, bool> done, double seconds = 15)
        {
            var clock = Stopwatch.StartNew();
            string screen = host.Show();
            while (!done(screen))
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "The awaited screen never came. Last:\n" + screen);
                Thread.Sleep(200);
                screen = host.Show();
            }
            return screen;
        }

        private static string Until(Proc host, string pattern, double seconds = 15)
        {
            return Until(host, s => Regex.IsMatch(s, pattern, RegexOptions.Multiline), seconds);
        }

        /// <summary>
        /// The screen's objects of that name, each with its indented lines.
        /// </summary>
        private static List<string> Blocks(string screen, string name)
        {
            return Regex.Matches(screen, "^" + Regex.Escape(name) + @" pos=.*(\n  .*)*", RegexOptions.Multiline).Select(m => m.Value).ToList();
        }

        private static string Block(string screen, string name)
        {
            return Blocks(screen, name).FirstOrDefault() ?? string.Empty;
        }

        private static string Line(string screen, string name, string kind)
        {
            Match match = Regex.Match(Block(screen, name), @"\n  " + kind + ": (.*)");
            return match.Success ? match.Groups[1].Value : null;
        }

        private static string Text(string screen, string name) => Line(screen, name, "text");

        private static string Input(string screen, string name) => Line(screen, name, "input");

        private static string Image(string screen, string name) => Line(screen, name, "image");

        /// <summary>
        /// The red of the RPG damage image.
        /// </summary>
        private static float Flash(string screen)
        {
            return float.Parse(Regex.Match(Image(screen, "DamageImage") ?? "RGBA(0,", @"RGBA\(([\d.]+),").Groups[1].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The axis value that walks toward a coordinate from the origin.
        /// </summary>
        private static string Toward(float coordinate)
        {
            return coordinate > 1 ? "1" : coordinate < -1 ? "-1" : "0";
        }
    }
}
