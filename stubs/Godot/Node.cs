// Stands in for Godot's Node: the node tree, names, paths, lifecycle (_EnterTree/_Ready/_ExitTree/_Process), QueueFree.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;
using System.Reflection;

namespace Godot;

public partial class Node : GodotObject
{
    public new class SignalName : GodotObject.SignalName { public static readonly StringName TreeExited = "TreeExited"; }
    public event Action TreeExited;
    public new class MethodName : GodotObject.MethodName { }
    public enum InternalMode { Disabled = 0, Front = 1, Back = 2 }

    private static int _nameCounter;
    private static readonly Dictionary<Type, bool> _overridesProcess = new();
    private StringName _name = "";
    internal Node _parent;
    internal readonly List<Node> _children = new();
    internal SceneTree _tree;
    private bool _readyDone, _queued;
    private bool? _processing;
    /// <summary>Made by GetNode for a node a scene would have held.</summary>
    internal bool _autoCreated;

    public StringName Name
    {
        get => _name;
        set { _name = value ?? ""; if (_parent != null) _name = _parent.UniqueName(this, _name, true); }
    }

    private string UniqueName(Node child, string name, bool readable)
    {
        if (string.IsNullOrEmpty(name)) name = "@" + child.GetType().Name + "@" + ++_nameCounter;
        if (!_children.Any(c => c != child && c._name == name)) return name;
        if (!readable) return "@" + name + "@" + ++_nameCounter;
        string stem = name.TrimEnd("0123456789".ToCharArray());
        for (int i = 2; ; i++) if (!_children.Any(c => c != child && c._name == stem + i)) return stem + i;
    }

    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        if (node == null || !IsInstanceValid(node)) { GD.PrintErr("AddChild: invalid node"); return; }
        if (node._parent != null) { GD.PrintErr($"AddChild: '{node.Name}' already has a parent '{node._parent.Name}'"); return; }
        node._name = UniqueName(node, node._name, forceReadableName);
        node._parent = this;
        _children.Add(node);
        if (_tree != null)
        {
            node.PropagateEnterTree(_tree);
            if (_readyDone) node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        if (node == null || node._parent != this) { GD.PrintErr("RemoveChild: not a child"); return; }
        if (node._tree != null) node.PropagateExitTree();
        _children.Remove(node);
        node._parent = null;
        if (_tree != null) node.PropagateAfterExitTree();
    }

    internal void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        StandInEngine.Safe(_EnterTree);
        tree.EmitSignal(SceneTree.SignalName.NodeAdded, this);
        foreach (var c in _children.ToList()) if (c._parent == this && c._tree == null) c.PropagateEnterTree(tree);
    }

    internal void PropagateReady()
    {
        _readyDone = true;
        foreach (var c in _children.ToList()) if (c._parent == this && c._tree != null) c.PropagateReady();
        if (_readied) return;
        _readied = true;
        StandInEngine.Safe(_Ready);
    }
    private bool _readied;

    /// <summary>Godot's _propagate_exit_tree: _ExitTree (where Godot also emits tree_exiting) children first; TreeExited
    /// comes later, from PropagateAfterExitTree, once the whole branch is out of the tree.</summary>
    internal void PropagateExitTree()
    {
        for (int i = _children.Count - 1; i >= 0; i--) if (i < _children.Count && _children[i]._tree != null) _children[i].PropagateExitTree();
        StandInEngine.Safe(_ExitTree);
        if (_tree != null && _tree.CurrentScene == this) _tree.CurrentScene = null;
        if (this is Control c) c.ReleaseFocusOnExit();
        _tree = null;
        _readyDone = false;
    }

    /// <summary>Godot's _propagate_after_exit_tree: TreeExited, children first, after the branch has left the tree.</summary>
    internal void PropagateAfterExitTree()
    {
        for (int i = _children.Count - 1; i >= 0; i--) if (i < _children.Count) _children[i].PropagateAfterExitTree();
        EmitSignal(SignalName.TreeExited);
    }

    /// <summary>Frees the node and all its children now (Godot's Free); QueueFree calls it at the end of the frame.</summary>
    public void Free()
    {
        // Godot sends NOTIFICATION_PREDELETE before freeing; here _Notification is never called
        // and the node and its branch are only marked freed.
        if (_freed) return;
        _parent?.RemoveChild(this);
        MarkFreed();
    }
    private void MarkFreed() { _freed = true; foreach (var c in _children) c.MarkFreed(); }

    public void QueueFree()
    {
        if (_queued || _freed) return;
        _queued = true;
        StandInEngine.QueueDelete(this);
    }

    public bool IsQueuedForDeletion() => _queued;
    public Node GetParent() => _parent;
    public SceneTree GetTree() => _tree;
    public bool IsInsideTree() => _tree != null;
    public Viewport GetViewport()
    {
        for (Node n = _parent; n != null; n = n._parent) if (n is Viewport v) return v;
        return this as Viewport ?? StandInEngine.Tree?.Root;
    }

    /// <summary>
    /// The includeInternal argument is ignored here and in GetChildren, and AddChild ignores its
    /// InternalMode, so every child is counted and returned; Godot leaves internal children out
    /// unless includeInternal is true.
    /// </summary>
    public int GetChildCount(bool includeInternal = false) => _children.Count;
    public Array<Node> GetChildren(bool includeInternal = false) => new(_children);
    public Node GetChild(int idx, bool includeInternal = false)
    {
        if (idx < 0) idx += _children.Count;
        if (idx < 0 || idx >= _children.Count) { GD.PrintErr($"GetChild: index {idx} out of range ({_children.Count})"); return null; }
        return _children[idx];
    }
    public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);
    public T GetChildOrNull<T>(int idx, bool includeInternal = false) where T : class
    {
        if (idx < 0) idx += _children.Count;
        return idx >= 0 && idx < _children.Count ? _children[idx] as T : null;
    }
    public int GetIndex(bool includeInternal = false) => _parent?._children.IndexOf(this) ?? -1;
    public void MoveChild(Node childNode, int toIndex)
    {
        if (childNode?._parent != this) { GD.PrintErr("MoveChild: not a child"); return; }
        _children.Remove(childNode);
        if (toIndex < 0) toIndex += _children.Count + 1;
        _children.Insert(Math.Clamp(toIndex, 0, _children.Count), childNode);
    }

    public Node GetNode(NodePath path) => Resolve(path?.ToString() ?? "", typeof(Node));
    public T GetNode<T>(NodePath path) where T : class => (T)(object)Resolve(path?.ToString() ?? "", typeof(T));
    public T GetNodeOrNull<T>(NodePath path) where T : class => Resolve(path?.ToString() ?? "", null) as T;

    /// <summary>Walks a relative or "/root/..." path. With a type (GetNode), a missing node on a relative path is made
    /// along it, as the scene would have held it: a segment named like a Godot class becomes that class, others a
    /// Control, the last one the requested type. A missing absolute path gives null, as in Godot.</summary>
    private Node Resolve(string path, Type last)
    {
        var segs = path.Split('/');
        Node n = this;
        int start = 0;
        bool create = last != null && !path.StartsWith('/');
        if (path.StartsWith('/'))
        {
            n = StandInEngine.Tree?.Root;
            if (n == null || segs.Length < 2 || segs[1] != "root") return null;
            start = 2;
        }
        for (int i = start; i < segs.Length; i++)
        {
            string s = segs[i];
            if (s == "" || s == ".") continue;
            if (s == "..") { n = n._parent; if (n == null) return null; continue; }
            var next = n._children.FirstOrDefault(c => c._name == s);
            bool isLast = i == segs.Length - 1;
            Type want = isLast ? last : null;
            if (next != null && isLast && create && next._autoCreated && !want.IsInstanceOfType(next) && want.IsSubclassOf(next.GetType()) && MakeNode(want, s) is Node better)
            {
                int at = next.GetIndex();
                foreach (var c in next._children.ToList()) { next.RemoveChild(c); better.AddChild(c); }
                n.RemoveChild(next);
                next.MarkFreed();
                n.AddChild(better);
                n.MoveChild(better, at);
                next = better;
            }
            if (next == null)
            {
                if (!create) { if (last != null) GD.PrintErr($"Node not found: \"{path}\" (relative to \"{Name}\")."); return null; }
                next = MakeNode(want, s) ?? MakeNode(GodotClass(s), s) ?? MakeNode(typeof(Control), s);
                n.AddChild(next);
            }
            n = next;
        }
        return n;
    }

    private static Node MakeNode(Type t, string name)
    {
        if (t == null || t.IsAbstract || !typeof(Node).IsAssignableFrom(t) || t == typeof(Node) || t.GetConstructor(Type.EmptyTypes) == null) return null;
        var node = (Node)Activator.CreateInstance(t);
        node._name = name;
        node._autoCreated = true;
        return node;
    }

    private static Type GodotClass(string segment)
    {
        string stem = segment.TrimEnd("0123456789".ToCharArray());
        var t = typeof(Node).Assembly.GetType("Godot." + stem);
        return t != null && typeof(Node).IsAssignableFrom(t) ? t : null;
    }

    public void SetProcess(bool enable) => _processing = enable;
    internal bool IsProcessing()
    {
        if (_processing is bool b) return b;
        var t = GetType();
        lock (_overridesProcess)
            if (!_overridesProcess.TryGetValue(t, out b))
                _overridesProcess[t] = b = t.GetMethod(nameof(_Process), BindingFlags.Instance | BindingFlags.Public, new[] { typeof(double) })?.DeclaringType != typeof(Node);
        return b;
    }

    public virtual void _EnterTree() { }
    public virtual void _ExitTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _Input(InputEvent @event) { }

    public Tween CreateTween() => StandInEngine.AddTween(new Tween(this));
}
