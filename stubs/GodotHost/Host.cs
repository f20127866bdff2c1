// Stands in for the Godot runtime's start-up and main loop (what the engine does before and around the program's code):
// reads project.godot, adds the autoloads under /root, loads the main scene and runs frames. Main is the start command;
// Host is the same engine for tests.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Godot;

namespace GodotHost;

public static class Host
{
    private static readonly Stopwatch _frameClock = new();

    /// <summary>A fresh engine like Main: new tree, autoloads, main scene. user:// is userDir (a fresh temp dir when null).</summary>
    public static SceneTree Start(string userDir = null)
    {
        Stop();
        string project = FindProject(AppContext.BaseDirectory) ?? FindProject(Environment.CurrentDirectory) ?? throw new FileNotFoundException("project.godot not found above " + AppContext.BaseDirectory);
        return Boot(project, userDir ?? Directory.CreateTempSubdirectory("godot-user-").FullName);
    }

    /// <summary>Runs frames: await continuations, process, timers, deferred calls, queued frees, scene change.</summary>
    public static void Frame(int count = 1)
    {
        for (int i = 0; i < count && StandInEngine.Tree != null; i++)
        {
            double wait = 1000.0 / 60 - _frameClock.Elapsed.TotalMilliseconds;
            if (wait > 0) Thread.Sleep(TimeSpan.FromMilliseconds(wait));
            double delta = _frameClock.Elapsed.TotalSeconds;
            _frameClock.Restart();
            StandInEngine.Frame(delta);
        }
    }

    /// <summary>Frames (~16 ms each, real time passing) until condition holds; false on timeout.</summary>
    public static bool RunUntil(Func<bool> condition, double timeoutSeconds = 20)
    {
        var sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.Elapsed.TotalSeconds > timeoutSeconds || StandInEngine.Tree == null) return false;
            Frame();
        }
        return true;
    }

    /// <summary>Frees the tree and everything in it (each node's _ExitTree runs); ready for the next Start.</summary>
    public static void Stop() => StandInEngine.DestroyTree();

    /// <summary>The platform back request (Android back button or gesture). As Godot's root window does, sends
    /// NotificationWMGoBackRequest to every node, parents before children, skipping child windows (they get their own);
    /// SetInputAsHandled does not stop it.</summary>
    public static void GoBack()
    {
        if (StandInEngine.Tree?.Root is Node root) SendToWindow(root, (int)Node.NotificationWMGoBackRequest);
    }

    private static void SendToWindow(Node n, int what)
    {
        n.Notification(what);
        for (int i = 0; i < n.GetChildCount(); i++) if (n.GetChild(i) is not Window) SendToWindow(n.GetChild(i), what);
    }

    /// <summary>First node of type T (with that Name, when given) anywhere under the root, in tree order; null if none.</summary>
    public static T Find<T>(string name = null) where T : Node
    {
        var root = StandInEngine.Tree?.Root;
        return root == null ? null : Walk(root).OfType<T>().FirstOrDefault(n => name == null || n.Name == name);
    }

    private static IEnumerable<Node> Walk(Node n)
    {
        yield return n;
        foreach (var c in n.GetChildren()) foreach (var d in Walk(c)) yield return d;
    }

    internal static string FindProject(string from)
    {
        for (var d = new DirectoryInfo(from); d != null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "project.godot"))) return Path.Combine(d.FullName, "project.godot");
        return null;
    }

    /// <summary>What the engine does from project.godot: translations, the tree, autoloads ("*res://X.cs" or
    /// "*res://X.tscn" → a node of class X named X under /root, in file order) and the main scene; then the root
    /// enters the tree, so every _EnterTree runs before the first _Ready, as in Godot.</summary>
    internal static SceneTree Boot(string projectFile, string userDir)
    {
        var cfg = ReadConfig(projectFile);
        StandInEngine.ProjectDir = Path.GetDirectoryName(Path.GetFullPath(projectFile));
        StandInEngine.UserDir = userDir;
        Directory.CreateDirectory(userDir);
        var tree = StandInEngine.CreateTree();
        if (cfg.TryGetValue("internationalization/locale/translations", out var tr))
            foreach (var po in ParseList(tr)) TranslationServer.LoadPo(po);
        foreach (var (key, value) in cfg.Where(kv => kv.Key.StartsWith("autoload/")))
        {
            string path = Unquote(value).TrimStart('*');
            var node = StandInEngine.Instantiate(path);
            if (node == null) continue;
            node.Name = key["autoload/".Length..];
            tree.Root.AddChild(node);
        }
        if (cfg.TryGetValue("application/run/main_scene", out var main) && StandInEngine.Instantiate(Unquote(main)) is Node scene)
        {
            tree.Root.AddChild(scene);
            tree.CurrentScene = scene;
        }
        StandInEngine.Initialize();
        _frameClock.Restart();
        return tree;
    }

    /// <summary>project.godot as "section/key" → raw value, in file order.</summary>
    internal static Dictionary<string, string> ReadConfig(string file)
    {
        var d = new Dictionary<string, string>();
        string section = "";
        foreach (var raw in File.ReadAllLines(file))
        {
            string l = raw.Trim();
            if (l.Length == 0 || l.StartsWith(';')) continue;
            if (l.StartsWith('[') && l.EndsWith(']')) { section = l[1..^1]; continue; }
            int eq = l.IndexOf('=');
            if (eq > 0) d[(section.Length > 0 ? section + "/" : "") + l[..eq].Trim()] = l[(eq + 1)..].Trim();
        }
        return d;
    }

    internal static string Unquote(string v) => v.Length >= 2 && v[0] == '"' && v[^1] == '"' ? v[1..^1] : v;

    private static IEnumerable<string> ParseList(string v) =>
        v.Replace("PackedStringArray(", "").TrimEnd(')').Split(',').Select(s => Unquote(s.Trim())).Where(s => s.Length > 0);
}

public static class Program
{
    /// <summary>The start command: runs the program until it quits, or for N frames with --quit-after N.</summary>
    public static int Main(string[] args)
    {
        int quitAfter = -1;
        int i = Array.IndexOf(args, "--quit-after");
        if (i >= 0 && i + 1 < args.Length) quitAfter = int.Parse(args[i + 1]);
        string project = Host.FindProject(Environment.CurrentDirectory) ?? Host.FindProject(AppContext.BaseDirectory);
        if (project == null) { Console.Error.WriteLine("project.godot not found"); return 1; }
        Host.ReadConfig(project).TryGetValue("application/config/name", out var name);
        string userDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", Host.Unquote(name ?? "\"Program\""));
        var tree = Host.Boot(project, userDir);
        for (int frame = 0; !StandInEngine.QuitRequested && (quitAfter < 0 || frame < quitAfter); frame++) Host.Frame();
        Console.WriteLine("Current scene: " + (tree.CurrentScene?.Name ?? "(none)"));
        Console.WriteLine("/root: " + string.Join(", ", tree.Root.GetChildren().Select(n => n.Name.ToString())));
        int code = StandInEngine.ExitCode;
        Host.Stop();
        return code;
    }
}
