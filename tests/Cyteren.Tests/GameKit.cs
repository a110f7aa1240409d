using System;
using System.Diagnostics;
using System.IO;

namespace Cyteren.Tests
{
    /// <summary>
    /// Runs the built stand-in player with the game's own command line in a fresh folder (its
    /// HOME too, so prefs, saves and playtests land there), and reads back what it wrote.
    /// </summary>
    public sealed class GameRun
    {
        public string Dir { get; }
        public string Output { get; private set; } = "";
        public int ExitCode { get; private set; }

        public GameRun(string dir = null)
        {
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "cyteren-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(Dir);
        }

        public string PathOf(string name) => Path.Combine(Dir, name);
        public string Read(string name) => File.ReadAllText(PathOf(name));

        /// <summary>Runs the player to its quit, within a minute of wall time.</summary>
        public GameRun Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["HOME"] = Dir;
            psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(Dir, ".config");
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            Output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(60000)) { p.Kill(true); throw new TimeoutException("the player didn't quit: " + Output); }
            Output += err.Result;
            ExitCode = p.ExitCode;
            return this;
        }

        /// <summary>Writes a script of input for -input and runs the player with it.</summary>
        public GameRun Play(string script, params string[] args)
        {
            File.WriteAllText(PathOf("input.txt"), script.Replace("\r", ""));
            var all = new string[args.Length + 2];
            all[0] = "-input";
            all[1] = "input.txt";
            args.CopyTo(all, 2);
            return Run(all);
        }
    }
}
