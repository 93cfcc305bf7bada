/*
 * Support shared by every test class. InProcess prepares the plug-in's settings, log and game
 * content once inside the test process, and looks up hulls and entity codes from that content.
 * Host starts the host program as a child process on a game folder, sends it one command line at a
 * time and returns the output printed before the next ">" prompt. Its static helpers write config
 * files, pick free loopback ports and match printed lines in order. Test parallelism is off for
 * the assembly, because InProcess state and its folder are static and shared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using VoidCrew.Level.Data.Entities;
using VoidCrewShipCustomizer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoidCrewShipCustomizer.Tests
{
    /// <summary>The plug-in's rules in this process: the stand-in game's content loaded, settings at their defaults.</summary>
    internal static class InProcess
    {
        /// <summary>
        /// This is set by the first Ready call, so the setup runs once per test process and later
        /// calls return at once.
        /// </summary>
        private static bool _ready;

        /// <summary>
        /// A single temp folder per test run holds the game path, the save data and tests.cfg.
        /// </summary>
        public static string Folder { get; } = Path.Combine(Path.GetTempPath(), "vcsc-tests-" + Guid.NewGuid().ToString("N"));

        public static void Ready()
        {
            if (_ready) return;
            _ready = true;
            Directory.CreateDirectory(Folder);
            // The game path and the persistent data path both point into Folder, so the BepInEx
            // log and saves land there.
            BepInEx.Paths.SetGamePath(Folder);
            UnityEngine.Application.persistentDataPath = Path.Combine(Folder, "save");
            Log.Init(new ManualLogSource("tests"));
            Settings.Bind(new ConfigFile(Path.Combine(Folder, "tests.cfg")));
            GameContent.Load(GameContent.DefaultPath);
        }

        public static HullInfo Hull(string name)
        {
            Ready();
            // First throws if no ship has that name, and the assert then checks that the catalog
            // also resolves its Guid to a hull.
            var ship = GameContent.File.Ships.First(s => s.Name == name);
            Assert.True(Catalog.TryGetHull(new GUIDUnion(ship.Guid), out var hull));
            return hull;
        }

        /// <summary>
        /// Returns the prefix joined to the Guid of the first item, module, weapon, ship or loadout
        /// whose Path (or Name when Path is null) or Name equals name. This is the text form
        /// StoreTests looks for in custom-loadouts.json, and First throws when nothing matches.
        /// </summary>
        public static string Code(string prefix, string name)
        {
            Ready();
            var entities = GameContent.File.Items.Cast<Entity>().Concat(GameContent.File.Modules).Concat(GameContent.File.Weapons)
                .Concat(GameContent.File.Ships).Concat(GameContent.File.Loadouts);
            var entity = entities.First(e => (e.Path ?? e.Name) == name || e.Name == name);
            return prefix + entity.Guid;
        }
    }

    /// <summary>
    /// The start (host/) as a child process, driven by commands: each Send returns what the command
    /// printed. A fresh process keeps the plug-in's static state apart from other tests.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// _all keeps every output line, with stderr lines prefixed, for All and timeout messages.
        /// _lines keeps only stdout lines, which UntilPrompt consumes from index _read onward.
        /// </summary>
        private readonly StringBuilder _all = new StringBuilder();
        /// <summary>
        /// Guards _all, _lines and _read, because the output events arrive on other threads than
        /// Send.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<string> _lines = new List<string>();
        private int _read;

        public string Game { get; }
        public string Startup { get; }

        private static string HostDll
        {
            get
            {
                // tests/VoidCrewShipCustomizer.Tests/bin/<config>/net10.0 -> host/bin/<config>/net10.0
                var here = new DirectoryInfo(AppContext.BaseDirectory);
                // here is the net10.0 folder, so its parent's name is the build configuration.
                // Five steps up lead through config, bin, the project and tests to the repository
                // root.
                string config = here.Parent.Name;
                return Path.GetFullPath(Path.Combine(here.FullName, "..", "..", "..", "..", "..", "host", "bin", config, "net10.0", "VoidCrewHost.dll"));
            }
        }

        public static string NewGameFolder() => Path.Combine(Path.GetTempPath(), "vcsc-game-" + Guid.NewGuid().ToString("N"));

        public Host(string game = null, params string[] args)
        {
            // Without a folder, each host gets a new empty one.
            Game = game ?? NewGameFolder();
            var info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath()
            };
            // Runs the host dll through dotnet with --game and any extra arguments.
            info.ArgumentList.Add(HostDll);
            info.ArgumentList.Add("--game");
            info.ArgumentList.Add(Game);
            foreach (var arg in args) info.ArgumentList.Add(arg);
            _process = Process.Start(info);
            // The handlers are attached before reading begins, so no early line is missed.
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lock) { _lines.Add(e.Data); _all.AppendLine(e.Data); } };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lock) _all.AppendLine("stderr: " + e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Startup is all the output printed before the first prompt.
            Startup = UntilPrompt();
        }

        /// <summary>Everything the process printed so far.</summary>
        public string All { get { lock (_lock) return _all.ToString(); } }

        private string UntilPrompt()
        {
            var text = new StringBuilder();
            // Collects stdout lines from _read until a line that is exactly ">", and returns them
            // without the prompt. It also returns once the process has exited and every line has
            // been consumed, and after 120 seconds it throws with all output so far.
            var deadline = DateTime.UtcNow.AddSeconds(120);
            while (DateTime.UtcNow < deadline)
            {
                lock (_lock)
                {
                    while (_read < _lines.Count)
                    {
                        string line = _lines[_read++];
                        if (line == ">") return text.ToString();
                        text.AppendLine(line);
                    }
                }
                if (_process.HasExited && _read >= _lines.Count) return text.ToString();
                System.Threading.Thread.Sleep(5);
            }
            throw new TimeoutException("the start did not answer:\n" + All);
        }

        public string Send(string command)
        {
            // Flush sends the line at once, and the answer is the stdout printed up to the next
            // prompt.
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
            return UntilPrompt();
        }

        /// <summary>Sends each line and returns all they printed.</summary>
        public string Script(params string[] commands) => string.Concat(commands.Select(Send));

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    // Sending quit lets the host do its quit work, such as the final save that
                    // StoreTests relies on. If the host hasn't exited after 20 seconds, the whole
                    // process tree is killed. InvalidOperationException from these calls is
                    // ignored, so the handle is still disposed.
                    _process.StandardInput.WriteLine("quit");
                    _process.StandardInput.Flush();
                    if (!_process.WaitForExit(20000)) _process.Kill(true);
                }
            }
            catch (InvalidOperationException) { }
            _process.Dispose();
        }

        /// <summary>A relay address on a free loopback port, for processes sharing a room.</summary>
        public static string Relay()
        {
            // Port 0 lets the system pick a free port, which is read back and released before
            // returning.
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "127.0.0.1:" + port;
        }

        /// <summary>Writes a plug-in's config file in a game folder (read at the start; Fleet reads it again when it changes).</summary>
        public static string WriteConfig(string game, string plugin, params string[] lines)
        {
            // The file is named after the plug-in's Guid inside BepInEx/config, and its folder is
            // created first. The game folder is returned, so the call can feed straight into a new
            // Host.
            string path = Path.Combine(game, "BepInEx", "config", plugin + ".cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return game;
        }

        /// <summary>Starts with these lines in the customizer's config file (e.g. "[Rules]", "AllowAnySize = true").</summary>
        public static Host WithConfig(params string[] lines) => new Host(WriteConfig(NewGameFolder(), Plugin.Guid, lines));

        /// <summary>The printed lines, trimmed, without the log's.</summary>
        public static List<string> Lines(string text) =>
            text.Replace("\r", "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("[")).ToList();

        /// <summary>Asserts that these lines appear in this order (other lines may come between).</summary>
        public static void InOrder(string text, params string[] expected)
        {
            // Matching compares whole trimmed lines from Lines, so blank lines and lines starting
            // with "[" never match.
            var lines = Lines(text);
            int at = -1;
            foreach (var line in expected)
            {
                // Each search starts after the previous match, so a repeated expected line needs a
                // second, later occurrence. A missing line gives -1 and fails found > at. For
                // example, expecting A then B in the lines [B, A] finds A at 1 and then no B after
                // it.
                int found = lines.FindIndex(at + 1, l => l == line);
                Assert.True(found > at, "'" + line + "' not found in order in:\n" + string.Join("\n", lines));
                at = found;
            }
        }

        /// <summary>
        /// This is the same path that WriteConfig produces for Plugin.Guid.
        /// </summary>
        public string Config => Path.Combine(Game, "BepInEx", "config", Plugin.Guid + ".cfg");
        public string SaveFolder => Path.Combine(Game, "save", "ShipCustomizer");
    }
}
