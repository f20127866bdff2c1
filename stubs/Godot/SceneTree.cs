// Stands in for Godot's SceneTree, Viewport/Window, Timer, SceneTreeTimer and Tween, and for the engine's main loop
// (StandInEngine: frames, deferred calls, delete queue, scene change, the SynchronizationContext that await resumes on).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Godot;

public partial class MainLoop : GodotObject
{
    public new class SignalName : GodotObject.SignalName { }
}

public partial class SceneTree : MainLoop
{
    public new class SignalName : MainLoop.SignalName
    {
        public static readonly StringName ProcessFrame = "ProcessFrame";
        public static readonly StringName NodeAdded = "NodeAdded";
    }
    public delegate void NodeAddedEventHandler(Node node);
    public event NodeAddedEventHandler NodeAdded;
    public event Action ProcessFrame;

    public Window Root { get; }
    public Node CurrentScene { get; set; }
    internal Node _pendingScene, _prevScene;
    internal readonly List<SceneTreeTimer> _timers = new();
    internal bool _quit;

    public SceneTree() { Root = new Window { Name = "root" }; }

    /// <summary>As Godot 4.4: the current scene leaves the tree now; at the end of the frame it is freed and the new one added.</summary>
    public Error ChangeSceneToFile(string path)
    {
        var scene = StandInEngine.Instantiate(path);
        if (scene == null) return Error.CantOpen;
        _pendingScene?.Free();
        _pendingScene = scene;
        if (CurrentScene != null) { _prevScene = CurrentScene; Root.RemoveChild(CurrentScene); CurrentScene = null; }
        return Error.Ok;
    }

    internal void FlushSceneChange()
    {
        if (_pendingScene == null) return;
        _prevScene?.Free();
        _prevScene = null;
        var s = _pendingScene;
        _pendingScene = null;
        CurrentScene = s;
        Root.AddChild(s);
    }

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var t = new SceneTreeTimer { TimeLeft = timeSec };
        _timers.Add(t);
        return t;
    }

    public void Quit(int exitCode = 0) { _quit = true; StandInEngine.ExitCode = exitCode; }
}

public partial class SceneTreeTimer : RefCounted
{
    public new class SignalName : RefCounted.SignalName { public static readonly StringName Timeout = "Timeout"; }
    public event Action Timeout;
    public double TimeLeft { get; set; }
}

public partial class RefCounted : GodotObject
{
    public new class SignalName : GodotObject.SignalName { }
}

public partial class Viewport : Node
{
    public new class SignalName : Node.SignalName { public static readonly StringName SizeChanged = "SizeChanged"; }
    public event Action SizeChanged;
    internal Control _focus;
    public Rect2 GetVisibleRect() => new(0, 0, 1280, 720);
    public Control GuiGetFocusOwner() => IsInstanceValid(_focus) ? _focus : null;
    public void GuiReleaseFocus() { var f = _focus; _focus = null; if (IsInstanceValid(f)) f.EmitSignal(Control.SignalName.FocusExited); }
    public void SetInputAsHandled() { }
}

public partial class Window : Viewport
{
    public string Title { get; set; } = "";
    public void Popup(Rect2I? rect = null) { }
    public void PopupCentered(Vector2I? minsize = null) { }
}

public partial class Timer : Node
{
    public new class SignalName : Node.SignalName { public static readonly StringName Timeout = "Timeout"; }
    public event Action Timeout;
    public bool OneShot { get; set; }
    public double WaitTime { get; set; } = 1.0;
    public double TimeLeft { get; private set; }

    /// <summary>As Godot: a timer that is not inside the tree does not start.</summary>
    public void Start(double timeSec = -1)
    {
        if (timeSec > 0) WaitTime = timeSec;
        if (!IsInsideTree()) { GD.PrintErr("Timer was not added to the SceneTree. Either add it or set autostart to true."); return; }
        TimeLeft = WaitTime;
    }
    public void Stop() => TimeLeft = 0;

    internal void Advance(double delta)
    {
        if (TimeLeft <= 0) return;
        TimeLeft -= delta;
        if (TimeLeft > 0) return;
        TimeLeft = OneShot ? 0 : Math.Max(TimeLeft + WaitTime, 1e-9);
        EmitSignal(SignalName.Timeout);
    }
}

public partial class Tween : RefCounted
{
    private readonly Node _owner;
    private readonly List<(double At, Action Run)> _steps = new();
    private double _end, _elapsed;
    internal bool _killed;
    internal Tween(Node owner) { _owner = owner; }
    /// <summary>Property steps only take time (drawing is not modelled); callbacks run when their turn comes.</summary>
    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        var p = new PropertyTweener(this, _end);
        _end += duration;
        return p;
    }
    internal void Delay(double d) => _end += d;
    public CallbackTweener TweenCallback(Callable callback) { _steps.Add((_end, () => callback.Call())); return new CallbackTweener(); }
    public void Kill() => _killed = true;
    internal bool Step(double delta)
    {
        if (_killed || !IsInstanceValid(_owner)) return false;
        _elapsed += delta;
        foreach (var s in _steps.Where(s => s.At <= _elapsed).ToList()) { _steps.Remove(s); StandInEngine.Safe(s.Run); }
        return _steps.Count > 0 || _elapsed < _end;
    }
}

public partial class PropertyTweener : Tweener
{
    private readonly Tween _tween;
    internal PropertyTweener(Tween tween, double at) { _tween = tween; }
    public PropertyTweener() { }
    public PropertyTweener SetDelay(double delay) { _tween?.Delay(delay); return this; }
}

/// <summary>Single-threaded context pumped once per frame, so that await resumes on the main loop as in Godot.</summary>
public sealed class MainLoopContext : SynchronizationContext
{
    private readonly Queue<(SendOrPostCallback Cb, object State)> _queue = new();
    internal Thread MainThread = Thread.CurrentThread;
    public override void Post(SendOrPostCallback d, object state) { lock (_queue) _queue.Enqueue((d, state)); }
    public override void Send(SendOrPostCallback d, object state)
    {
        if (Thread.CurrentThread == MainThread) { d(state); return; }
        using var done = new ManualResetEventSlim();
        Post(_ => { try { d(state); } finally { done.Set(); } }, null);
        done.Wait();
    }
    public override SynchronizationContext CreateCopy() => this;
    internal void Pump()
    {
        for (int n = 0; n < 100000; n++)
        {
            (SendOrPostCallback Cb, object State) item;
            lock (_queue) { if (_queue.Count == 0) return; item = _queue.Dequeue(); }
            StandInEngine.Safe(() => item.Cb(item.State));
        }
    }
}

/// <summary>The engine's side, driven by GodotHost (not part of Godot's API): one SceneTree, the frame loop and its queues.</summary>
public static class StandInEngine
{
    public static SceneTree Tree { get; private set; }
    public static string ProjectDir { get; set; } = ".";
    public static string UserDir { get; set; } = ".";
    public static int ExitCode { get; internal set; }
    public static bool QuitRequested => Tree?._quit ?? false;
    public static MainLoopContext Context { get; private set; }
    internal static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    private static readonly List<(int Gen, Action Run)> _deferred = new();
    private static int _generation;
    private static readonly List<Node> _deleteQueue = new();
    private static readonly List<Tween> _tweens = new();

    /// <summary>A fresh tree whose root is not yet inside it (nodes added now enter at Initialize, as autoloads and
    /// the main scene do in Godot); this thread's SynchronizationContext becomes the main loop's.</summary>
    public static SceneTree CreateTree()
    {
        lock (_deferred) { _deferred.Clear(); _generation++; }
        _deleteQueue.Clear();
        _tweens.Clear();
        DisplayServer.ClipboardSet("");
        ExitCode = 0;
        Context = new MainLoopContext();
        SynchronizationContext.SetSynchronizationContext(Context);
        Tree = new SceneTree();
        return Tree;
    }

    /// <summary>The root enters the tree: every node under it gets _EnterTree (in tree order), then _Ready (children first).</summary>
    public static void Initialize()
    {
        Tree.Root.PropagateEnterTree(Tree);
        Tree.Root.PropagateReady();
    }

    /// <summary>Frees everything in the tree (each node leaves it, _ExitTree) and forgets the tree.</summary>
    public static void DestroyTree()
    {
        if (Tree == null) return;
        var root = Tree.Root;
        for (int i = root._children.Count - 1; i >= 0; i--) if (i < root._children.Count) root._children[i].Free();
        Tree._prevScene?.Free();
        Tree._pendingScene?.Free();
        root.PropagateExitTree();
        root.PropagateAfterExitTree();
        root.Free();
        Tree = null;
        TranslationServer.Clear();
    }

    /// <summary>"res://X.tscn" or "res://X.cs": a new node of the C# class named X (found in the loaded assemblies), named X.</summary>
    public static Node Instantiate(string path)
    {
        string name = System.IO.Path.GetFileNameWithoutExtension(path);
        var t = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
            .SelectMany(a => { try { return a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(x => x != null).ToArray(); } })
            .Where(x => x.Name == name && typeof(Node).IsAssignableFrom(x) && !x.IsAbstract)
            .OrderBy(x => x.Assembly == typeof(Node).Assembly ? 1 : 0).FirstOrDefault();
        if (t == null) { GD.PrintErr($"Cannot load scene '{path}': no class {name}"); return null; }
        var n = (Node)Activator.CreateInstance(t);
        n.Name = name;
        return n;
    }

    /// <summary>Runs at the end of this frame's processing; calls queued for an earlier tree (before a restart) are dropped.</summary>
    public static void Defer(Action a) { lock (_deferred) _deferred.Add((_generation, a)); }
    internal static void QueueDelete(Node n) => _deleteQueue.Add(n);
    internal static Tween AddTween(Tween t) { _tweens.Add(t); return t; }

    internal static void Safe(Action a)
    {
        try { a(); } catch (Exception e) { Report(e); }
    }
    internal static void Report(Exception e) => GD.PrintErr("Unhandled exception: " + e);

    private static void FlushDeferred()
    {
        for (int round = 0; round < 1000; round++)
        {
            List<(int Gen, Action Run)> batch;
            lock (_deferred) { if (_deferred.Count == 0) return; batch = _deferred.ToList(); _deferred.Clear(); }
            foreach (var a in batch) if (a.Gen == _generation) Safe(a.Run);
        }
    }

    /// <summary>One main-loop iteration, in Godot's order: process_frame, deferred calls, _Process (and Timer nodes),
    /// tweens, deferred calls, delete queue, scene change, SceneTree timers; await continuations run before and after.</summary>
    public static void Frame(double delta)
    {
        var tree = Tree;
        if (tree == null) return;
        SynchronizationContext.SetSynchronizationContext(Context);
        Context.MainThread = Thread.CurrentThread;
        Context.Pump();
        tree.EmitSignal(SceneTree.SignalName.ProcessFrame);
        FlushDeferred();
        var nodes = new List<Node>();
        Collect(tree.Root, nodes);
        foreach (var n in nodes)
        {
            if (n._tree != tree || n._freed) continue;
            if (n is Timer t) t.Advance(delta);
            if (n.IsProcessing()) Safe(() => n._Process(delta));
        }
        foreach (var tw in _tweens.ToList()) if (!tw.Step(delta)) _tweens.Remove(tw);
        FlushDeferred();
        var del = _deleteQueue.ToList();
        _deleteQueue.Clear();
        foreach (var n in del) n.Free();
        tree.FlushSceneChange();
        foreach (var st in tree._timers.ToList())
        {
            st.TimeLeft -= delta;
            if (st.TimeLeft > 0) continue;
            tree._timers.Remove(st);
            st.EmitSignal(SceneTreeTimer.SignalName.Timeout);
        }
        Context.Pump();
    }

    private static void Collect(Node n, List<Node> into)
    {
        into.Add(n);
        foreach (var c in n._children) Collect(c, into);
    }
}
