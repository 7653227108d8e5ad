using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A program of this repository run as its own process: the server stand-in or a host (one
    /// player). Its output lines are kept so a test can wait for one.
    /// </summary>
    public class Proc : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Index of the first line that neither WaitFor nor Show has consumed yet; it changes only
        /// under the lock on _lines.
        /// </summary>
        private int _read;

        public Proc(string project, string arguments = "")
        {
            string name = Path.GetFileName(project);
            string bin = Path.Combine(Root(), project, "bin");
            // For project "stubs/Server" this is stubs/Server/bin/Debug/net10.0/Server.dll under
            // the root; the Debug build is tried before the Release one.
            string dll = Path.Combine(bin, "Debug", "net10.0", name + ".dll");
            if (!File.Exists(dll))
            {
                dll = Path.Combine(bin, "Release", "net10.0", name + ".dll");
            }
            var info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            _process = Process.Start(info);
            // Both streams feed one list, so a pattern can match an error line as well as an
            // output line, in the order the callbacks run.
            _process.OutputDataReceived += (s, e) => Add(e.Data);
            _process.ErrorDataReceived += (s, e) => Add(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// The repository's root: the folder above this file's.
        /// </summary>
        private static string Root([CallerFilePath] string file = "")
        {
            // Two levels up from this source file's path, which CallerFilePath supplies; if the
            // solution file is there, that folder is used as is.
            string root = Path.GetDirectoryName(Path.GetDirectoryName(file));
            if (File.Exists(Path.Combine(root, "Program.slnx")))
            {
                return root;
            }
            // Otherwise climbs from the test binaries folder until a folder holds Program.slnx;
            // trimming '/' keeps GetDirectoryName from returning the same folder again.
            root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "Program.slnx")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            return root;
        }

        private void Add(string line)
        {
            // A null line marks the end of a stream and is not stored.
            if (line == null)
            {
                return;
            }
            lock (_lines)
            {
                _lines.Add(line);
                // Wakes any WaitFor or Show blocked in Monitor.Wait so it rescans the list with
                // the new line.
                Monitor.PulseAll(_lines);
            }
        }

        /// <summary>
        /// Every line printed so far.
        /// </summary>
        public string Output
        {
            get { lock (_lines) { return string.Join("\n", _lines); } }
        }

        public void Send(params string[] commands)
        {
            foreach (string command in commands)
            {
                _process.StandardInput.WriteLine(command);
            }
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits for a line, after those already waited for, that matches the pattern, and
        /// returns its match.
        /// </summary>
        public Match WaitFor(string pattern, double seconds = 15)
        {
            var regex = new Regex(pattern);
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            lock (_lines)
            {
                while (true)
                {
                    // Lines that do not match are consumed too, so a later call never sees them.
                    for (; _read < _lines.Count; _read++)
                    {
                        Match match = regex.Match(_lines[_read]);
                        if (match.Success)
                        {
                            // Returning skips the loop's own increment, so the cursor is moved
                            // past the match here.
                            _read++;
                            return match;
                        }
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException("No line matches '" + pattern + "'. Output:\n" + string.Join("\n", _lines.Skip(Math.Max(0, _lines.Count - 80))));
                    }
                    // Releases the lock while waiting; a new line or the remaining time ends the
                    // wait, and the loop then rechecks both.
                    Monitor.Wait(_lines, left);
                }
            }
        }

        /// <summary>
        /// Asks a host for the screen and returns it, one string a line.
        /// </summary>
        public string Show()
        {
            Send("show");
            WaitFor("^=== show: ");
            lock (_lines)
            {
                // WaitFor left the cursor just after the header line, so stepping back one starts
                // the block at "=== show: ".
                int start = _read - 1;
                while (true)
                {
                    for (int i = start; i < _lines.Count; i++)
                    {
                        if (_lines[i] == "=== end")
                        {
                            _read = i + 1;
                            // Returns the header through "=== end" inclusive; with start 5 and the
                            // end line at 9 that is five lines.
                            return string.Join("\n", _lines.Skip(start).Take(i - start + 1));
                        }
                    }
                    // Here the ten seconds restart after each new line, so a screen printed slowly
                    // can take longer in total.
                    if (!Monitor.Wait(_lines, TimeSpan.FromSeconds(10)))
                    {
                        throw new TimeoutException("The screen has no end.");
                    }
                }
            }
        }

        public void Dispose()
        {
            try
            {
                // Kill(true) also ends child processes; the exception is ignored because the
                // process may exit between the check and the kill.
                if (!_process.HasExited)
                {
                    _process.Kill(true);
                }
            }
            catch (InvalidOperationException)
            {
            }
            _process.Dispose();
        }
    }

    /// <summary>
    /// The server stand-in on free loopback ports, with the app key "test-key".
    /// </summary>
    public class Server : Proc
    {
        public const string AppKey = "test-key";

        public Server() : this(FreePort(), FreePort())
        {
        }

        private Server(int lobbyPort, int gamePort)
            : base("stubs/Server", string.Format("--app-key {0} --lobby-port {1} --game-port {2}", AppKey, lobbyPort, gamePort))
        {
            GamePort = gamePort;
            // Waits up to 30 seconds, so the constructor returns only once the server has printed
            // its URL.
            Url = WaitFor(@"Lobby URL: (\S+)", 30).Groups[1].Value;
        }

        public string Url { get; private set; }
        public int GamePort { get; private set; }

        /// <summary>
        /// Port 0 lets the system choose a free loopback port; the listener is stopped before
        /// returning, so the port is free but not held.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// One player: a host process showing the menu.
    /// </summary>
    public class Host : Proc
    {
        public Host() : base("examples/Host")
        {
        }

        /// <summary>
        /// Fills the menu, picks a demo by its button and presses Connect.
        /// </summary>
        public Host Join(Server server, string demo, string id, string appKey = Server.AppKey)
        {
            // All five menu commands go out with a single flush; Join does not wait for the
            // connection.
            Send("set url " + server.Url, "set appkey " + appKey, "set id " + id, "click " + demo, "click Connect");
            return this;
        }

        /// <summary>
        /// The position (or rotation) that a line or block of the screen shows.
        /// </summary>
        public static float[] Pos(string block, string what = "pos")
        {
            // Matches the first text such as "pos=(1.5, 0, -2)" in the block; the invariant
            // culture makes '.' the decimal point.
            Match match = Regex.Match(block, what + @"=\((\S+), (\S+), (\S+)\)");
            Assert.True(match.Success, "No position in: " + block);
            return Enumerable.Range(1, 3).Select(i => float.Parse(match.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
