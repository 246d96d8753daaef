using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace EnvoysOfOdin.Tests;

/// One process of the stand-in game, started as the README says, driven through its console.
internal sealed class GameRun : IDisposable
{
    private readonly Process process;
    private readonly List<string> lines = new List<string>();
    private int cursor;
    internal readonly string Data;

    private static string Root()
    {
        // Climbs from the test binaries' folder up to the first folder that holds the solution
        // file, so the game's build output can be found from any test output depth.
        string dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "EnvoysOfOdin.slnx"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    internal static string NewData() => Directory.CreateTempSubdirectory("eoo").FullName;

    internal static int FreePort()
    {
        // Port 0 lets the system pick a free port; stopping the listener releases it for the game
        // to bind.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    internal GameRun(string args, string data = null)
    {
        Data = data ?? NewData();
        // Takes the same build configuration as the running tests, so a Release test run starts
        // the Release build of the game.
        string config = AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug";
        string dll = Path.Combine(Root(), "stubs", "Valheim", "bin", config, "net10.0", "Valheim.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {args} --data \"{Data}\"")
        { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false });
        // The reader thread appends while Wait and Output read, so every access to lines is
        // locked.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    internal static GameRun Alone(string name, string more = "", string data = null) =>
        new GameRun($"--server --world W --port {FreePort()} --name {name} {more}", data);

    internal void Do(params string[] commands)
    {
        foreach (string c in commands) process.StandardInput.WriteLine(c);
        process.StandardInput.Flush();
    }

    /// The next line after the last one waited for that matches; fails after the time is up.
    internal Match Wait(string pattern, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            lock (lines)
                for (int i = cursor; i < lines.Count; i++)
                {
                    Match m = Regex.Match(lines[i], pattern);
                    // Moving the cursor past the match means later waits skip it: with lines "a",
                    // "b", "a", two calls of Wait("a") return the first and then the third line.
                    if (m.Success) { cursor = i + 1; return m; }
                }
            if (DateTime.UtcNow > deadline) Assert.Fail($"no line /{pattern}/ in:\n{Output}");
            Thread.Sleep(50);
        }
    }

    internal string Output { get { lock (lines) return string.Join("\n", lines); } }

    /// Quits, and gives back everything it printed.
    internal string Quit()
    {
        Do("quit");
        Wait("\\] bye");
        process.WaitForExit(10000);
        return Output;
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, for runs that never reached Quit or hung in it.
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}
