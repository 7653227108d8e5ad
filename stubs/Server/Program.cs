// Plain stand-in for the realtime game server and its HTTP lobby: one console program on loopback.
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace Server
{
    /// <summary>
    /// Command line: --app-key KEY --lobby-port N --game-port N [--host 127.0.0.1] (port 0: a free
    /// one). Runs the lobby and the game server, takes "shutdown N" lines on standard input and
    /// stops on Ctrl+C or SIGTERM.
    /// </summary>
    public static class Program
    {
        private static GameServer _game;
        private static string _appKey = "app-key";
        private static string _host = "127.0.0.1";
        private static int _gamePort = 5055;

        public static int Main(string[] args)
        {
            int lobbyPort = 8080;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--app-key": _appKey = args[i + 1]; break;
                    case "--host": _host = args[i + 1]; break;
                    case "--lobby-port": lobbyPort = int.Parse(args[i + 1]); break;
                    case "--game-port": _gamePort = int.Parse(args[i + 1]); break;
                    default:
                        Console.Error.WriteLine("Usage: Server --app-key KEY --lobby-port N --game-port N [--host 127.0.0.1]");
                        return 2;
                }
            }
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                stop.Set();
            });

            IPAddress address = IPAddress.Parse(_host);
            _game = new GameServer(_appKey);
            _gamePort = _game.Start(address, _gamePort);
            if (lobbyPort == 0)
            {
                var probe = new TcpListener(address, 0);
                probe.Start();
                lobbyPort = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var lobby = new HttpListener();
            lobby.Prefixes.Add(string.Format("http://{0}:{1}/", _host, lobbyPort));
            lobby.Start();
            new Thread(() => ServeLobby(lobby)) { IsBackground = true }.Start();
            Console.WriteLine("Lobby URL: http://{0}:{1}", _host, lobbyPort);
            Console.WriteLine("Game server listening on udp {0}:{1} (app key {2})", _host, _gamePort, _appKey);

            new Thread(ReadCommands) { IsBackground = true }.Start();
            while (!stop.IsSet)
            {
                _game.Poll();
                stop.Wait(5);
            }
            lobby.Close();
            _game.Stop();
            Console.WriteLine("Server stopped");
            return 0;
        }

        /// <summary>
        /// "shutdown N" lines; at the end of standard input the server keeps running.
        /// </summary>
        private static void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int minutes;
                if (words.Length == 2 && words[0] == "shutdown" && int.TryParse(words[1], out minutes) && minutes >= 0)
                {
                    _game.Shutdown(minutes);
                }
                else if (words.Length > 0)
                {
                    Console.WriteLine("Unknown command '{0}' (try: shutdown N)", line.Trim());
                }
            }
        }

        /// <summary>
        /// GET /lobby/v1/game/room/{appkey}/{userID}?roomType=.. answers the game server's address
        /// and a room id as JSON (HTTP 200 also for a wrong app key); other paths get 404.
        /// </summary>
        private static void ServeLobby(HttpListener lobby)
        {
            while (lobby.IsListening)
            {
                try
                {
                    HttpListenerContext context = lobby.GetContext();
                    HttpListenerRequest request = context.Request;
                    string[] parts = request.Url.AbsolutePath.Trim('/').Split('/');
                    object answer = null;
                    if (request.HttpMethod == "GET" && parts.Length == 6 && string.Join("/", parts, 0, 4) == "lobby/v1/game/room")
                    {
                        string appKey = Uri.UnescapeDataString(parts[4]);
                        string roomType = request.QueryString["roomType"] ?? "default";
                        string roomId = appKey == _appKey ? _game.RoomForLobby(roomType) : null;
                        answer = roomId == null
                            ? new { header = new { resultCode = 1, resultMessage = "Invalid app key", successful = false } }
                            : new
                            {
                                header = new { resultCode = 0, resultMessage = "Success", successful = true },
                                gameServerInfo = new { ip = _host, port = _gamePort.ToString(), roomID = roomId }
                            };
                        Console.WriteLine("[lobby] user {0}: {1}", Uri.UnescapeDataString(parts[5]),
                            roomId == null ? "refused, invalid app key '" + appKey + "'" : "room " + roomId + " (" + roomType + ")");
                    }
                    else
                    {
                        Console.WriteLine("[lobby] {0} {1}: 404", request.HttpMethod, request.Url.AbsolutePath);
                    }
                    byte[] body = Encoding.UTF8.GetBytes(answer == null ? "Not found" : JsonSerializer.Serialize(answer));
                    context.Response.StatusCode = answer == null ? 404 : 200;
                    context.Response.ContentType = answer == null ? "text/plain" : "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception ex) when (lobby.IsListening)
                {
                    Console.WriteLine("[lobby] error: " + ex.Message);
                }
                catch (Exception)
                {
                    return;
                }
            }
        }
    }
}
