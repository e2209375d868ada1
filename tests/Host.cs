using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>One example-host process (server or client) driven through its console.</summary>
public sealed class Host : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new List<string>();
    private int _cursor;
    public readonly string Dir;

    public Host(string dir, params string[] args)
    {
        Dir = dir;
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ResourceWorkers.Example.dll"));
        foreach (var a in args) info.ArgumentList.Add(a);
        _process = Process.Start(info);
        _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
    }

    /// <summary>A server in a new folder; offer slots given here fill its .cfg before it starts, the rest empty.</summary>
    public static Host Server(params string[] slots)
    {
        string dir = Path.Combine(Path.GetTempPath(), "rw-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "run", "server", "config", "IxmeVik"));
        if (slots.Length > 0)
            File.WriteAllText(Path.Combine(dir, "run", "server", "config", "de.telnorex.valheim.resourceworkers.cfg"), "[02 Admin - Rohstoffauftraege]\n"
                + string.Concat(slots.Concat(Enumerable.Repeat("", 10 - slots.Length)).Select((s, i) => "Auftrag " + (i + 1).ToString("00") + " = " + s + "\n")));
        return new Host(dir, "server", "Midgard", "0");
    }
    private string _port;
    public Host Client(string name = "Ragnar", string id = "steam_1")
        => new Host(Dir, "client", _port ??= Expect("listening on port").Split(' ').Last(), name, id).Wait("Connected to server");

    public string Cfg => Path.Combine(Dir, "run", "server", "config", "de.telnorex.valheim.resourceworkers.cfg");
    public string Data(string file, string side = "server") => Path.Combine(Dir, "run", side, "config", "IxmeVik", file);

    public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

    public Host Send(params string[] commands) { foreach (var c in commands) _process.StandardInput.WriteLine(c); return this; }

    /// <summary>Waits for a line holding the text after the last one matched, and moves past it.</summary>
    public string Expect(string text, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            lock (_lines)
                for (int i = _cursor; i < _lines.Count; i++)
                    if (_lines[i].Contains(text)) { _cursor = i + 1; return _lines[i]; }
            Thread.Sleep(50);
        }
        lock (_lines) Assert.Fail("'" + text + "' not seen; output:\n" + string.Join("\n", _lines.Skip(_cursor)));
        return null;
    }

    public Host Wait(string text) { Expect(text); return this; }

    /// <summary>The lines that a command such as screen, look or inv prints up to its end mark.</summary>
    public string Block(string command)
    {
        Send(command);
        Expect("> " + command);
        int start = _cursor;
        Expect("--- end");
        lock (_lines) return string.Join("\n", _lines.Skip(start).Take(_cursor - start));
    }

    /// <summary>The common start: coins and copper ore, the stand built, its window open with the offers.</summary>
    public Host AtOpenStand()
    {
        Send("spawn Coins 600", "spawn CopperOre", "build", "interact").Wait("Built").Wait("Interact: True");
        for (int i = 0; i < 100 && !Block("screen").Contains("Kosten:"); i++) Thread.Sleep(100);
        return this;
    }

    /// <summary>Repeats screen until it shows the text.</summary>
    public string ScreenWith(string text)
    {
        for (int i = 0; i < 150; i++) { var screen = Block("screen"); if (screen.Contains(text)) return screen; Thread.Sleep(200); }
        Assert.Fail("screen never showed '" + text + "'");
        return null;
    }

    public void Dispose() { try { _process.Kill(true); } catch (InvalidOperationException) { } }
}
