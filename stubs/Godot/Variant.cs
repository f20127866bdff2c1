// Stands in for Godot's Variant, StringName, NodePath, Callable, Godot.Collections and the signal awaiter types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Godot
{
    /// <summary>Tagged value as Godot's Variant: ints are kept as long, floats as double.</summary>
    public readonly struct Variant : IEquatable<Variant>
    {
        /// <summary>
        /// Only part of Godot's Variant.Type is declared here; the numbers of the members kept are
        /// the same as the engine's.
        /// </summary>
        public enum Type { Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vector2 = 5, Vector2I = 6, Color = 20, StringName = 21, NodePath = 22, Object = 24, Callable = 25, Dictionary = 27, Array = 28, PackedStringArray = 34 }

        private readonly object _o;
        public Type VariantType { get; }
        private Variant(object o, Type t) { _o = o; VariantType = o == null ? Type.Nil : t; }

        /// <summary>Wraps any CLR value the way the C# bindings marshal it.</summary>
        public static Variant From(object o) => o switch
        {
            null => default,
            Variant v => v,
            bool b => new(b, Type.Bool),
            Enum e => new(Convert.ToInt64(e, CultureInfo.InvariantCulture), Type.Int),
            sbyte or byte or short or ushort or int or uint or long or ulong => new(Convert.ToInt64(o, CultureInfo.InvariantCulture), Type.Int),
            float or double or decimal => new(Convert.ToDouble(o, CultureInfo.InvariantCulture), Type.Float),
            string s => new(s, Type.String),
            StringName s => new(s, Type.StringName),
            NodePath p => new(p, Type.NodePath),
            Vector2 v => new(v, Type.Vector2),
            Vector2I v => new(v, Type.Vector2I),
            Color c => new(c, Type.Color),
            GodotObject g => new(g, Type.Object),
            Callable c => new(c, Type.Callable),
            Collections.Dictionary d => new(d, Type.Dictionary),
            Collections.Array a => new(a, Type.Array),
            string[] a => new(a, Type.PackedStringArray),
            IEnumerable e => new(new Collections.Array(e.Cast<object>().Select(From)), Type.Array),
            _ => new(o, Type.Object),
        };

        /// <summary>Converts to a CLR parameter type (used by Call, EmitSignal and Callable).</summary>
        public object ToObject(System.Type t)
        {
            if (t == typeof(Variant)) return this;
            if (t == typeof(object)) return _o;
            if (_o == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(_o)) return _o;
            if (t == typeof(string)) return AsString();
            if (t == typeof(StringName)) return new StringName(AsString());
            if (t == typeof(NodePath)) return new NodePath(AsString());
            if (t.IsEnum) return Enum.ToObject(t, AsInt64());
            if (t == typeof(bool)) return AsBool();
            if (t.IsPrimitive || t == typeof(decimal))
                return _o is string s ? Convert.ChangeType(double.Parse(s, CultureInfo.InvariantCulture), t, CultureInfo.InvariantCulture) : Convert.ChangeType(_o, t, CultureInfo.InvariantCulture);
            if (_o is Collections.Array a && typeof(Collections.IGenericArray).IsAssignableFrom(t))
            {
                var g = (Collections.IGenericArray)Activator.CreateInstance(t);
                foreach (var item in a) g.AddVariant(item);
                return g;
            }
            return _o;
        }

        public bool AsBool() => _o switch { bool b => b, long l => l != 0, double d => d != 0, string s => s.Length > 0, null => false, _ => true };
        public long AsInt64() => _o switch { long l => l, double d => (long)d, bool b => b ? 1 : 0, string s => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : (long)AsDouble(), _ => 0 };
        public int AsInt32() => (int)AsInt64();
        public double AsDouble() => _o switch { double d => d, long l => l, bool b => b ? 1 : 0, string s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0, _ => 0 };
        public StringName AsStringName() => new(AsString());
        public string AsString() => _o switch { null => "<null>", string s => s, _ => ToString() };
        public Vector2 AsVector2() => _o switch { Vector2 v => v, Vector2I v => new(v.X, v.Y), _ => default };
        public Vector2I AsVector2I() => _o switch { Vector2I v => v, Vector2 v => new((int)v.X, (int)v.Y), _ => default };
        public GodotObject AsGodotObject() => _o as GodotObject;
        public Collections.Array AsGodotArray() => _o as Collections.Array ?? new Collections.Array();
        public Collections.Dictionary AsGodotDictionary() => _o as Collections.Dictionary ?? new Collections.Dictionary();

        internal static string Num(double d) => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture);
        public override string ToString() => _o switch
        {
            null => "<null>",
            bool b => b ? "true" : "false",
            double d => Num(d),
            long l => l.ToString(CultureInfo.InvariantCulture),
            string[] a => "[" + string.Join(", ", a.Select(s => "\"" + s + "\"")) + "]",
            _ => _o.ToString(),
        };

        public bool Equals(Variant o) => Equals(_o, o._o) || (_o is StringName || _o is string) && (o._o is StringName || o._o is string) && _o.ToString() == o._o.ToString();
        public override bool Equals(object o) => o is Variant v && Equals(v);
        public override int GetHashCode() => _o is StringName s ? s.ToString().GetHashCode() : _o?.GetHashCode() ?? 0;

        public static implicit operator Variant(bool v) => From(v);
        public static implicit operator Variant(int v) => From(v);
        public static implicit operator Variant(long v) => From(v);
        public static implicit operator Variant(float v) => From(v);
        public static implicit operator Variant(double v) => From(v);
        public static implicit operator Variant(string v) => From(v);
        public static implicit operator Variant(StringName v) => From(v);
        public static implicit operator Variant(Vector2 v) => From(v);
        public static implicit operator Variant(Vector2I v) => From(v);
        public static implicit operator Variant(Color v) => From(v);
        public static implicit operator Variant(GodotObject v) => From(v);
        public static implicit operator Variant(Collections.Array v) => From(v);
        public static implicit operator Variant(Collections.Dictionary v) => From(v);
        public static explicit operator Collections.Array(Variant v) => v._o as Collections.Array;
        public static explicit operator Collections.Dictionary(Variant v) => v._o as Collections.Dictionary;
        public static explicit operator GodotObject(Variant v) => v._o as GodotObject;
    }

    public sealed class StringName : IEquatable<StringName>
    {
        private readonly string _s;
        public StringName(string s) { _s = s ?? ""; }
        public static implicit operator StringName(string s) => s == null ? null : new StringName(s);
        public static implicit operator string(StringName s) => s?._s;
        public static bool operator ==(StringName a, StringName b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(StringName a, StringName b) => !(a == b);
        public bool Equals(StringName o) => o is not null && o._s == _s;
        public override bool Equals(object o) => o is StringName s && Equals(s);
        public override int GetHashCode() => _s.GetHashCode();
        public override string ToString() => _s;
    }

    public sealed class NodePath
    {
        private readonly string _s;
        public NodePath(string s) { _s = s ?? ""; }
        public static implicit operator NodePath(string s) => s == null ? null : new NodePath(s);
        public override string ToString() => _s;
    }

    /// <summary>A delegate, called now or at the end of the frame.</summary>
    public readonly struct Callable
    {
        private readonly Delegate _d;
        private Callable(Delegate d) { _d = d; }
        public static Callable From(Action action) => new(action);
        public static Callable From<T0>(Action<T0> action) => new(action);
        public static Callable From<T0, T1>(Action<T0, T1> action) => new(action);
        public static Callable From<TResult>(Func<TResult> func) => new(func);
        public Variant Call(params Variant[] args)
        {
            if (_d == null) return default;
            var ps = _d.Method.GetParameters();
            var a = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++) a[i] = i < args.Length ? args[i].ToObject(ps[i].ParameterType) : null;
            return Variant.From(_d.DynamicInvoke(a));
        }
        public void CallDeferred(params Variant[] args) { var self = this; StandInEngine.Defer(() => self.Call(args)); }
    }

    [AttributeUsage(AttributeTargets.Delegate)]
    public sealed class SignalAttribute : Attribute { }

    public interface IAwaiter<out TResult> : INotifyCompletion
    {
        bool IsCompleted { get; }
        TResult GetResult();
    }

    /// <summary>Completes when the source object emits the signal; the continuation runs inside the emission, as in Godot.</summary>
    public sealed class SignalAwaiter : IAwaiter<Variant[]>
    {
        private Action _continuation;
        private Variant[] _result;
        public bool IsCompleted { get; private set; }
        internal SignalAwaiter(GodotObject source, StringName signal) => source?.AddAwaiter(signal, this);
        public SignalAwaiter GetAwaiter() => this;
        public Variant[] GetResult() => _result;
        public void OnCompleted(Action continuation) => _continuation = continuation;
        internal void Complete(Variant[] args) { _result = args; IsCompleted = true; var c = _continuation; _continuation = null; c?.Invoke(); }
    }
}

namespace Godot.Collections
{
    public class Array : IEnumerable<Variant>
    {
        private readonly List<Variant> _items;
        public Array() { _items = new(); }
        internal Array(IEnumerable<Variant> items) { _items = new(items); }
        public int Count => _items.Count;
        public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(Variant item) => _items.Add(item);
        public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Items are joined through Variant.ToString, which gives a string with no quotes, so an
        /// array holding "a" and 1 prints as [a, 1]; Godot 4 quotes strings inside an array and
        /// prints ["a", 1].
        /// </summary>
        public override string ToString() => "[" + string.Join(", ", _items) + "]";
    }

    internal interface IGenericArray { void AddVariant(Variant v); }

    public class Array<T> : IEnumerable<T>, IGenericArray
    {
        private readonly List<T> _items = new();
        public Array() { }
        internal Array(IEnumerable<T> items) { _items.AddRange(items); }
        public int Count => _items.Count;
        public T this[int index] { get => _items[index]; set => _items[index] = value; }
        public void Add(T item) => _items.Add(item);
        public void Clear() => _items.Clear();
        public bool Contains(T item) => _items.Contains(item);
        void IGenericArray.AddVariant(Variant v) => _items.Add((T)v.ToObject(typeof(T)));
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
    {
        private readonly Dictionary<Variant, Variant> _d = new();
        public ICollection<Variant> Keys => _d.Keys;
        public Variant this[Variant key]
        {
            get => _d.TryGetValue(key, out var v) ? v : throw new KeyNotFoundException($"The given key '{key}' was not present in the dictionary.");
            set => _d[key] = value;
        }
        public bool ContainsKey(Variant key) => _d.ContainsKey(key);
        public bool TryGetValue(Variant key, out Variant value) => _d.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _d.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        /// <summary>
        /// Every key is quoted and no value is, so a key 1 with the value "b" prints as { "1": b };
        /// Godot 4 quotes only strings, key or value, and prints { 1: "b" }.
        /// </summary>
        public override string ToString() => "{ " + string.Join(", ", _d.Select(kv => $"\"{kv.Key}\": {kv.Value}")) + " }";
    }
}
