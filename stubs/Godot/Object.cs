// Stands in for Godot's GodotObject: metadata, signals (C# events raised by name), Call/CallDeferred by method name, Tr.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Godot;

public partial class GodotObject : IDisposable
{
    public class SignalName { }
    public class MethodName { }

    internal bool _freed;
    private Dictionary<string, Variant> _meta;
    private Dictionary<string, List<Callable>> _connections;
    private List<(string Signal, SignalAwaiter Awaiter)> _awaiters;

    public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance._freed;

    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    /// <summary>
    /// This does nothing and does not mark the object freed, while Godot's Dispose releases the
    /// engine object behind it.
    /// </summary>
    protected virtual void Dispose(bool disposing) { }

    public virtual void _Notification(int what) { }
    /// <summary>Sends a notification to this object (e.g. a test sending Node.NotificationWMGoBackRequest).</summary>
    public void Notification(int what, bool reversed = false) => StandInEngine.Safe(() => _Notification(what));

    public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;
    public Variant GetMeta(StringName name, Variant @default = default) => _meta != null && _meta.TryGetValue(name, out var v) ? v : @default;
    public bool HasMeta(StringName name) => _meta != null && _meta.ContainsKey(name);

    public string Tr(StringName message, StringName context = null) => TranslationServer.Translate(message, context);

    public bool HasMethod(StringName method) => FindMethod(GetType(), method, -1) != null;

    public Variant Call(StringName method, params Variant[] args)
    {
        var m = FindMethod(GetType(), method, args.Length);
        if (m == null) { GD.PrintErr($"Call: method '{method}' not found on {GetType().Name}"); return default; }
        var ps = m.GetParameters();
        var a = new object[ps.Length];
        for (int i = 0; i < ps.Length; i++)
            a[i] = i < args.Length ? args[i].ToObject(ps[i].ParameterType) : ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
        try { return Variant.From(m.Invoke(this, a)); }
        catch (TargetInvocationException e) { StandInEngine.Report(e.InnerException); return default; }
    }

    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        StandInEngine.Defer(() => { if (IsInstanceValid(this)) Call(method, args); });
        return default;
    }

    /// <summary>Finds a C# method by name (or by Godot's snake_case name of it) that takes argc arguments (-1: any).</summary>
    private static MethodInfo FindMethod(Type t, string name, int argc)
    {
        string pascal = string.Concat(name.Split('_').Where(s => s.Length > 0).Select(s => char.ToUpperInvariant(s[0]) + s[1..]));
        return t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => (m.Name == name || m.Name == pascal) && !m.IsGenericMethodDefinition)
            .Where(m => argc < 0 || m.GetParameters().Length >= argc && m.GetParameters().Count(p => !p.HasDefaultValue && !p.IsDefined(typeof(ParamArrayAttribute))) <= argc)
            .OrderBy(m => Math.Abs(m.GetParameters().Length - Math.Max(argc, 0))).FirstOrDefault();
    }

    /// <summary>
    /// The flags, such as one-shot or deferred, are ignored, and a repeated connection is added
    /// again, whereas Godot rejects an existing connection with an error.
    /// </summary>
    public Error Connect(StringName signal, Callable callable, uint flags = 0)
    {
        _connections ??= new();
        if (!_connections.TryGetValue(signal, out var list)) _connections[signal] = list = new();
        list.Add(callable);
        return Error.Ok;
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);
    internal void AddAwaiter(string signal, SignalAwaiter a) => (_awaiters ??= new()).Add((signal, a));

    /// <summary>Raises the C# event named like the signal (built-in or [Signal]), then Connect()ed callables and ToSignal awaiters.
    /// An exception in a handler is printed and does not stop the emission, as in Godot.</summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        string name = signal;
        if (FindEvent(this, name) is Delegate d)
            foreach (var h in d.GetInvocationList())
            {
                var ps = h.Method.GetParameters();
                var a = new object[ps.Length];
                for (int i = 0; i < ps.Length; i++) a[i] = i < args.Length ? args[i].ToObject(ps[i].ParameterType) : null;
                try { h.DynamicInvoke(a); }
                catch (TargetInvocationException e) { StandInEngine.Report(e.InnerException); }
            }
        if (_connections != null && _connections.TryGetValue(name, out var list))
            foreach (var c in list.ToList())
                StandInEngine.Safe(() => c.Call(args));
        if (_awaiters != null)
            foreach (var w in _awaiters.Where(w => w.Signal == name).ToList())
            {
                _awaiters.Remove(w);
                StandInEngine.Safe(() => w.Awaiter.Complete(args));
            }
        return Error.Ok;
    }

    private static Delegate FindEvent(object obj, string name)
    {
        var t = obj.GetType();
        string pascal = string.Concat(name.Split('_').Where(s => s.Length > 0).Select(s => char.ToUpperInvariant(s[0]) + s[1..]));
        for (; t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                 ?? t.GetField(pascal, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            if (f != null && typeof(Delegate).IsAssignableFrom(f.FieldType)) return (Delegate)f.GetValue(obj);
        }
        return null;
    }
}
