// Stands in for Godot's engine services: GD, OS, Time, DisplayServer (in-memory clipboard), Engine (no singletons),
// FileAccess/DirAccess (user:// and res:// mapped to real directories), TranslationServer (gettext .po),
// resources (GD.Load placeholders, PackedScene by class name, the billing addon's script), RandomNumberGenerator and input-event data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Godot;

public static partial class GD
{
    public static void Print(string what) => Console.WriteLine(what);
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    /// <summary>Textures, fonts and scripts are placeholder objects; a PackedScene instantiates the class its file is named after.</summary>
    public static T Load<T>(string path) where T : class
    {
        var r = Activator.CreateInstance(typeof(T) == typeof(Font) ? typeof(FontFile) : typeof(T)) as T;
        if (r is Resource res) res.ResourcePath = path;
        return r;
    }
}

public partial class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";
    /// <summary>
    /// The subresources argument is ignored: the copy is a shallow field copy, so nested resources
    /// stay shared where Godot would duplicate them.
    /// </summary>
    public Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
}

public partial class PackedScene : Resource
{
    public enum GenEditState { Disabled = 0 }
    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)StandInEngine.Instantiate(ResourcePath);
}

public partial class GDScript : Script
{
    /// <summary>The Play billing addon's script makes the billing stand-in (BillingClient.cs); other scripts make nothing.</summary>
    public Variant New(params Variant[] args) => ResourcePath == BillingClient.ScriptPath ? new BillingClient() : default;
}

public static partial class ResourceLoader
{
    public static bool Exists(string path, string typeHint = "") => File.Exists(FileAccess.Globalize(path)) || path == BillingClient.ScriptPath;
}

public static partial class OS
{
    /// <summary>"Linux", or the platform named by the GODOT_STANDIN_OS environment variable (e.g. "Android" in a test).</summary>
    public static string GetName() => Environment.GetEnvironmentVariable("GODOT_STANDIN_OS") is { Length: > 0 } s ? s : "Linux";
    public static string GetModelName() => "GenericDevice";
    /// <summary>An exported release build.</summary>
    public static bool IsDebugBuild() => false;
}

public static partial class Time
{
    public static ulong GetTicksMsec() => (ulong)StandInEngine.Clock.ElapsedMilliseconds;
    public static string GetDatetimeStringFromSystem(bool utc = false, bool useSpace = false) =>
        (utc ? DateTime.UtcNow : DateTime.Now).ToString(useSpace ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-ddTHH:mm:ss");
}

public static partial class DisplayServer
{
    private static string _clipboard = "";
    public static string ClipboardGet() => _clipboard;
    public static void ClipboardSet(string clipboard) => _clipboard = clipboard ?? "";
}

public static partial class Engine
{
    public static MainLoop GetMainLoop() => StandInEngine.Tree;
    public static bool HasSingleton(StringName name) => false;
    public static GodotObject GetSingleton(StringName name) { GD.PrintErr($"Failed to retrieve non-existent singleton '{name}'."); return null; }
    public static string[] GetSingletonList() => new[] { "Engine", "OS", "Time", "DisplayServer", "TranslationServer", "ResourceLoader" };
}

public partial class FileAccess : RefCounted
{
    private string _path, _content;
    private int _pos;
    private bool _eof;
    private StringBuilder _out;

    /// <summary>user:// → StandInEngine.UserDir, res:// → StandInEngine.ProjectDir.</summary>
    internal static string Globalize(string path) =>
        path.StartsWith("user://") ? Path.Combine(StandInEngine.UserDir, path[7..]) :
        path.StartsWith("res://") ? Path.Combine(StandInEngine.ProjectDir, path[6..]) : path;

    public static bool FileExists(string path) => File.Exists(Globalize(path));

    /// <summary>null when a file to read is missing; Write truncates.</summary>
    public static FileAccess Open(string path, ModeFlags flags)
    {
        string p = Globalize(path);
        try
        {
            var f = new FileAccess { _path = p };
            // Any mode other than Read, ReadWrite included, is handled as Write and empties the
            // file, whereas Godot's ReadWrite opens an existing file without truncating it.
            if (flags == ModeFlags.Read) f._content = File.ReadAllText(p);
            else { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(p))); File.WriteAllText(p, ""); f._out = new StringBuilder(); }
            return f;
        }
        catch (Exception) { return null; }
    }

    /// <summary>As Godot: EofReached turns true once a read went past the end (so a final newline yields one empty last line).</summary>
    public string GetLine()
    {
        var sb = new StringBuilder();
        while (true)
        {
            if (_content == null || _pos >= _content.Length) { _eof = true; break; }
            char c = _content[_pos++];
            if (c == '\n') break;
            if (c != '\r') sb.Append(c);
        }
        return sb.ToString();
    }
    public bool EofReached() => _eof;
    public string GetAsText(bool skipCr = false) => skipCr ? _content?.Replace("\r", "") : _content;
    public bool StoreLine(string line) => StoreString(line + "\n");
    public bool StoreString(string @string)
    {
        if (_out == null) return false;
        _out.Append(@string);
        File.WriteAllText(_path, _out.ToString());
        return true;
    }
}

public partial class DirAccess : RefCounted
{
    private string _dir;
    public static DirAccess Open(string path) { string p = FileAccess.Globalize(path); return Directory.Exists(p) ? new DirAccess { _dir = p } : null; }
    public Error Remove(string path)
    {
        string p = path.Contains("://") ? FileAccess.Globalize(path) : Path.Combine(_dir, path);
        try
        {
            if (File.Exists(p)) File.Delete(p); else if (Directory.Exists(p)) Directory.Delete(p); else return Error.Failed;
            return Error.Ok;
        }
        catch (Exception) { return Error.Failed; }
    }
}

public static partial class TranslationServer
{
    /// <summary>
    /// There is one table for all languages: every loaded .po file is merged into it, whatever its
    /// locale, whereas Godot uses the translation that matches the current locale.
    /// </summary>
    private static readonly Dictionary<string, string> _messages = new();
    internal static void Clear() => _messages.Clear();

    /// <summary>The machine's locale from LANG (e.g. "en_US"), "en" when none is set.</summary>
    public static string GetLocale()
    {
        string lang = Environment.GetEnvironmentVariable("LC_ALL") is { Length: > 0 } a ? a : Environment.GetEnvironmentVariable("LANG") ?? "";
        lang = lang.Split('.')[0];
        return lang.Length == 0 || lang == "C" || lang == "POSIX" ? "en" : lang;
    }

    /// <summary>The translated text, or the message itself when no loaded translation has it.</summary>
    public static StringName Translate(StringName message, StringName context = null)
    {
        string m = message;
        return m != null && _messages.TryGetValue(((string)context ?? "") + "\u0004" + m, out var t) && t.Length > 0 ? t : message;
    }

    /// <summary>Loads a gettext .po file (res:// path) into the table; used for the project's translation list.</summary>
    public static void LoadPo(string path)
    {
        string ctx = "", id = null, str = null, field = null;
        void Flush() { if (id != null && id.Length > 0 && str != null) _messages[ctx + "\u0004" + id] = str; ctx = ""; id = str = null; }
        foreach (var raw in File.ReadAllLines(FileAccess.Globalize(path)))
        {
            string l = raw.Trim();
            // All lines that start with # are skipped, including "#, fuzzy" flags, so fuzzy
            // entries are loaded; Godot's .po loader leaves them out.
            if (l.Length == 0 || l.StartsWith('#')) continue;
            if (l.StartsWith('"')) { string v = Unquote(l); if (field == "msgid") id += v; else if (field == "msgstr") str += v; else if (field == "msgctxt") ctx += v; continue; }
            int sp = l.IndexOf(' ');
            if (sp < 0) continue;
            // Lines such as msgid_plural and msgstr[0] match no handled field. A plural entry
            // therefore keeps no translation, while Godot loads plural forms.
            field = l[..sp];
            if (field == "msgctxt" || (field == "msgid" && str != null)) Flush();
            if (field == "msgid") id = Unquote(l[sp..].Trim());
            else if (field == "msgstr") str = Unquote(l[sp..].Trim());
            else if (field == "msgctxt") ctx = Unquote(l[sp..].Trim());
        }
        Flush();
    }

    private static string Unquote(string q)
    {
        q = q.Length >= 2 && q[0] == '"' && q[^1] == '"' ? q[1..^1] : q;
        var sb = new StringBuilder();
        for (int i = 0; i < q.Length; i++)
        {
            if (q[i] != '\\' || i + 1 >= q.Length) { sb.Append(q[i]); continue; }
            char c = q[++i];
            sb.Append(c switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => c });
        }
        return sb.ToString();
    }
}

public partial class RandomNumberGenerator : RefCounted
{
    private Random _rng = new();
    public void Randomize() => _rng = new Random();
    public int RandiRange(int from, int to) => from <= to ? _rng.Next(from, to + 1) : _rng.Next(to, from + 1);
}

public partial class InputEventKey { public Key Keycode { get; set; } public bool Pressed { get; set; } }
public partial class InputEventWithModifiers { public KeyModifierMask GetModifiersMask() => default; }
public partial class InputEventMouse { public MouseButtonMask ButtonMask { get; set; } public Vector2 Position { get; set; } }
public partial class InputEventMouseButton { public MouseButton ButtonIndex { get; set; } public bool Pressed { get; set; } }
public partial class InputEventMouseMotion { public Vector2 Relative { get; set; } }
public partial class InputEventScreenDrag { public int Index { get; set; } public Vector2 Position { get; set; } public Vector2 Relative { get; set; } }
public partial class InputEventScreenTouch { public int Index { get; set; } public Vector2 Position { get; set; } public bool Pressed { get; set; } }
