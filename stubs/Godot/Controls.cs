// Stands in for Godot's CanvasItem/Control family: visibility, focus, and the controls that hold program state
// (buttons, labels, LineEdit, TextEdit/CodeEdit, OptionButton, Range, TabBar/TabContainer, Tree/TreeItem, GraphEdit,
// FileDialog, scroll containers), with Godot 4's rules for which setters emit signals.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot;

public partial class CanvasItem : Node
{
    public new class MethodName : Node.MethodName { }
    public bool Visible { get; set; } = true;
    public void Show() => Visible = true;
    public void Hide() => Visible = false;
    /// <summary>Visible, inside the tree, and no hidden CanvasItem or CanvasLayer above it.</summary>
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node n = this; n != null && n is not Window; n = n._parent)
            if (n is CanvasItem { Visible: false } || n is CanvasLayer { Visible: false }) return false;
        return true;
    }
}

public partial class CanvasLayer : Node
{
    public bool Visible { get; set; } = true;
    public void Show() => Visible = true;
    public void Hide() => Visible = false;
}

public partial class Control : CanvasItem
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName GuiInput = "GuiInput", FocusEntered = "FocusEntered", FocusExited = "FocusExited",
            MouseEntered = "MouseEntered", MouseExited = "MouseExited";
    }
    public new class MethodName : CanvasItem.MethodName { public static readonly StringName GrabFocus = "GrabFocus"; }
    public delegate void GuiInputEventHandler(InputEvent @event);
    public event GuiInputEventHandler GuiInput;
    public event Action FocusEntered, FocusExited, MouseEntered, MouseExited;

    /// <summary>
    /// Unlike Godot, which refuses focus to a control whose FocusMode is None and to one outside
    /// the tree, any control with a viewport takes focus here, whatever its focus mode or
    /// visibility.
    /// </summary>
    public void GrabFocus()
    {
        var vp = GetViewport();
        if (vp == null || vp._focus == this) return;
        var old = vp._focus;
        vp._focus = this;
        if (IsInstanceValid(old)) old.EmitSignal(SignalName.FocusExited);
        EmitSignal(SignalName.FocusEntered);
    }
    public bool HasFocus() => GetViewport()?._focus == this;
    internal void ReleaseFocusOnExit() { var vp = GetViewport(); if (vp?._focus == this) vp.GuiReleaseFocus(); }
    /// <summary>
    /// This is an empty body in this stub, unlike Godot, where it marks the current input event as
    /// handled so it stops going to other nodes.
    /// </summary>
    public void AcceptEvent() { }
    public virtual void _GuiInput(InputEvent @event) { }
}

public partial class BaseButton : Control
{
    public new class SignalName : Control.SignalName { public static readonly StringName Pressed = "Pressed", Toggled = "Toggled"; }
    public delegate void ToggledEventHandler(bool toggledOn);
    public event Action Pressed;
    public event ToggledEventHandler Toggled;
    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    private bool _pressed;
    /// <summary>As Godot: only a toggle button keeps a pressed state; a change emits Toggled.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set { if (!ToggleMode || _pressed == value) return; _pressed = value; EmitSignal(SignalName.Toggled, value); }
    }
    public void SetPressedNoSignal(bool pressed) { if (ToggleMode) _pressed = pressed; }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
}

public partial class CheckButton : Button
{
    public CheckButton() { ToggleMode = true; }
}

public partial class Label : Control
{
    public string Text { get; set; } = "";
}

public partial class LineEdit : Control
{
    public new class SignalName : Control.SignalName { public static readonly StringName TextChanged = "TextChanged"; }
    public delegate void TextChangedEventHandler(string newText);
    public event TextChangedEventHandler TextChanged;
    private string _text = "";
    private int _caret, _selFrom, _selTo;
    private bool _hasSel;
    public bool Editable { get; set; } = true;
    public int MaxLength { get; set; }
    /// <summary>Setting it does not emit TextChanged (Godot 4); the caret goes to the start, the selection is cleared.</summary>
    public string Text
    {
        get => _text;
        set { _text = Limit(value ?? ""); _caret = 0; _hasSel = false; }
    }
    private string Limit(string s) => MaxLength > 0 && s.Length > MaxLength ? s[..MaxLength] : s;
    public int CaretColumn { get => _caret; set => _caret = Math.Clamp(value, 0, _text.Length); }
    public void Select(int from = 0, int to = -1)
    {
        if (to < 0) to = _text.Length;
        from = Math.Clamp(from, 0, _text.Length); to = Math.Clamp(to, 0, _text.Length);
        if (from > to) (from, to) = (to, from);
        _selFrom = from; _selTo = to; _hasSel = from != to;
    }
    public void SelectAll() => Select();
    public void Deselect() => _hasSel = false;
    public string GetSelectedText() => _hasSel ? _text[_selFrom.._selTo] : "";
    public int GetSelectionFromColumn() => _selFrom;
    public int GetSelectionToColumn() => _selTo;
    public void InsertTextAtCaret(string text)
    {
        string s = Limit(_text[.._caret] + text + _text[_caret..]);
        int added = s.Length - _text.Length;
        _text = s;
        _caret += added;
    }
}

public partial class TextEdit : Control
{
    private struct Caret { public int Line, Col, FromLine, FromCol; public bool Sel; }
    private List<string> _lines = new() { "" };
    private List<Caret> _carets = new() { new Caret() };
    private HScrollBar _h;
    private VScrollBar _v;
    public bool Editable { get; set; } = true;
    /// <summary>Setting it moves the caret to (0, 0), clears selections and secondary carets; no text_changed.</summary>
    public string Text
    {
        get => string.Join("\n", _lines);
        set { _lines = (value ?? "").Split('\n').ToList(); _carets = new() { new Caret() }; }
    }
    public int GetLineCount() => _lines.Count;
    public string GetLine(int line) => line >= 0 && line < _lines.Count ? _lines[line] : "";
    /// <summary>
    /// This is a fresh scroll bar that nothing updates, unlike Godot, where the TextEdit's own bars
    /// follow the text's size and scroll position.
    /// </summary>
    public HScrollBar GetHScrollBar() => _h ??= new HScrollBar();
    public VScrollBar GetVScrollBar() => _v ??= new VScrollBar();
    private bool Ok(int i) => i >= 0 && i < _carets.Count;
    private IEnumerable<int> Which(int caretIndex) => caretIndex < 0 ? Enumerable.Range(0, _carets.Count) : Ok(caretIndex) ? new[] { caretIndex } : System.Array.Empty<int>();
    private (int L, int C) Clamp(int line, int col) { line = Math.Clamp(line, 0, _lines.Count - 1); return (line, Math.Clamp(col, 0, _lines[line].Length)); }

    public int AddCaret(int line, int column)
    {
        var (l, c) = Clamp(line, column);
        if (_carets.Any(k => k.Line == l && k.Col == c)) return -1;
        _carets.Add(new Caret { Line = l, Col = c });
        return _carets.Count - 1;
    }
    public void RemoveSecondaryCarets() => _carets.RemoveRange(1, _carets.Count - 1);
    public int GetCaretLine(int caretIndex = 0) => Ok(caretIndex) ? _carets[caretIndex].Line : 0;
    public int GetCaretColumn(int caretIndex = 0) => Ok(caretIndex) ? _carets[caretIndex].Col : 0;
    public void SetCaretLine(int line, bool adjustViewport = true, bool canBeHidden = true, int wrapIndex = 0, int caretIndex = 0)
    {
        if (!Ok(caretIndex)) return;
        var k = _carets[caretIndex]; (k.Line, k.Col) = Clamp(line, k.Col); _carets[caretIndex] = k;
    }
    public void SetCaretColumn(int column, bool adjustViewport = true, int caretIndex = 0)
    {
        if (!Ok(caretIndex)) return;
        var k = _carets[caretIndex]; (k.Line, k.Col) = Clamp(k.Line, column); _carets[caretIndex] = k;
    }
    public void Select(int originLine, int originColumn, int caretLine, int caretColumn, int caretIndex = 0)
    {
        if (!Ok(caretIndex)) return;
        var (ol, oc) = Clamp(originLine, originColumn);
        var (cl, cc) = Clamp(caretLine, caretColumn);
        _carets[caretIndex] = new Caret { FromLine = ol, FromCol = oc, Line = cl, Col = cc, Sel = ol != cl || oc != cc };
    }
    public void SelectAll()
    {
        if (Text.Length == 0) return;
        RemoveSecondaryCarets();
        Select(0, 0, _lines.Count - 1, _lines[^1].Length);
    }
    public void Deselect(int caretIndex = -1) { foreach (int i in Which(caretIndex)) { var k = _carets[i]; k.Sel = false; _carets[i] = k; } }
    public bool HasSelection(int caretIndex = -1) => Which(caretIndex).Any(i => _carets[i].Sel);
    private (int L, int C, int EL, int EC) Span(int i)
    {
        var k = _carets[i];
        return (k.FromLine, k.FromCol).CompareTo((k.Line, k.Col)) <= 0 ? (k.FromLine, k.FromCol, k.Line, k.Col) : (k.Line, k.Col, k.FromLine, k.FromCol);
    }
    public int GetSelectionFromLine(int caretIndex = 0) => Ok(caretIndex) && _carets[caretIndex].Sel ? Span(caretIndex).L : GetCaretLine(caretIndex);
    public int GetSelectionFromColumn(int caretIndex = 0) => Ok(caretIndex) && _carets[caretIndex].Sel ? Span(caretIndex).C : GetCaretColumn(caretIndex);
    public int GetSelectionToLine(int caretIndex = 0) => Ok(caretIndex) && _carets[caretIndex].Sel ? Span(caretIndex).EL : GetCaretLine(caretIndex);
    public int GetSelectionToColumn(int caretIndex = 0) => Ok(caretIndex) && _carets[caretIndex].Sel ? Span(caretIndex).EC : GetCaretColumn(caretIndex);
    private string Slice(int l, int c, int el, int ec)
    {
        if (l == el) return _lines[l][c..ec];
        return string.Join("\n", new[] { _lines[l][c..] }.Concat(_lines.Skip(l + 1).Take(el - l - 1)).Append(_lines[el][..ec]));
    }
    public string GetSelectedText(int caretIndex = -1) =>
        string.Join("\n", Which(caretIndex).Where(i => _carets[i].Sel).Select(i => { var r = Span(i); return Slice(r.L, r.C, r.EL, r.EC); }));

    /// <summary>As Godot 4: each caret's selection is replaced by the text; carets are handled from the last in the text.</summary>
    public void InsertTextAtCaret(string text, int caretIndex = -1)
    {
        foreach (int i in Which(caretIndex).OrderByDescending(i => (_carets[i].Line, _carets[i].Col)))
        {
            (int L, int C, int EL, int EC) r = _carets[i].Sel ? Span(i) : (_carets[i].Line, _carets[i].Col, _carets[i].Line, _carets[i].Col);
            string before = _lines[r.L][..r.C], after = _lines[r.EL][r.EC..];
            var ins = (before + text + after).Split('\n');
            _lines.RemoveRange(r.L, r.EL - r.L + 1);
            _lines.InsertRange(r.L, ins);
            int line = r.L + ins.Length - 1, col = ins[^1].Length - after.Length;
            _carets[i] = new Caret { Line = line, Col = col };
        }
    }

    private string _searchText = "";
    public void SetSearchText(string searchText) => _searchText = searchText ?? "";

    /// <summary>As Godot: x is the column, y the line, (-1, -1) when absent; wraps around the text; no MatchCase flag = any case.</summary>
    public Vector2I Search(string text, uint flags, int fromLine, int fromColumn)
    {
        if (string.IsNullOrEmpty(text) || _lines.Count == 0) return new(-1, -1);
        var cmp = (flags & 1) != 0 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        bool whole = (flags & 2) != 0, back = (flags & 4) != 0;
        int n = _lines.Count;
        fromLine = Math.Clamp(fromLine, 0, n - 1);
        for (int i = 0; i <= n; i++)
        {
            int line = ((fromLine + (back ? -i : i)) % n + n) % n;
            string s = _lines[line];
            int pos;
            if (!back)
            {
                int from = i == 0 ? Math.Clamp(fromColumn, 0, s.Length) : 0;
                for (pos = s.IndexOf(text, from, cmp); pos >= 0 && whole && !Whole(s, pos, text.Length); pos = pos + 1 <= s.Length ? s.IndexOf(text, pos + 1, cmp) : -1) { }
                if (i == n && pos >= fromColumn) pos = -1;
            }
            else
            {
                int end = i == 0 ? Math.Clamp(fromColumn, 0, s.Length) : s.Length;
                pos = -1;
                for (int p = end - text.Length; p >= 0; p--)
                    if (string.Compare(s, p, text, 0, text.Length, cmp) == 0 && (!whole || Whole(s, p, text.Length))) { pos = p; break; }
            }
            if (pos >= 0) return new(pos, line);
        }
        return new(-1, -1);
    }
    private static bool Whole(string s, int pos, int len) =>
        (pos == 0 || !(char.IsLetterOrDigit(s[pos - 1]) || s[pos - 1] == '_')) && (pos + len >= s.Length || !(char.IsLetterOrDigit(s[pos + len]) || s[pos + len] == '_'));
}

public partial class CodeEdit : TextEdit { }

public partial class OptionButton : Button
{
    public new class SignalName : BaseButton.SignalName { public static readonly StringName ItemSelected = "ItemSelected"; }
    public delegate void ItemSelectedEventHandler(long index);
    public event ItemSelectedEventHandler ItemSelected;
    private class Item { public string Text; public int Id; public Variant Meta; public bool Disabled; }
    private readonly List<Item> _items = new();
    private int _selected = -1;
    private PopupMenu _popup;
    /// <summary>
    /// The setter ignores its value here, unlike Godot, where setting item_count adds or removes
    /// items.
    /// </summary>
    public int ItemCount { get => _items.Count; set { } }
    /// <summary>As Godot 4: the first item added becomes selected; the button shows the selected item's text.</summary>
    public void AddItem(string label, int id = -1)
    {
        _items.Add(new Item { Text = label ?? "", Id = id < 0 ? _items.Count : id });
        if (_items.Count == 1) Select(0);
    }
    public void Clear() { _items.Clear(); _selected = -1; Text = ""; }
    /// <summary>Does not emit ItemSelected (Godot 4).</summary>
    public void Select(int idx)
    {
        if (idx < -1 || idx >= _items.Count) { GD.PrintErr($"OptionButton.Select: index {idx} out of range"); return; }
        _selected = idx;
        Text = idx >= 0 ? _items[idx].Text : "";
    }
    public int Selected { get => _selected; set => Select(value); }
    public int GetSelectedId() => _selected >= 0 ? _items[_selected].Id : -1;
    private Item At(int idx) => idx >= 0 && idx < _items.Count ? _items[idx] : new Item { Text = "", Id = -1 };
    public string GetItemText(int idx) => At(idx).Text;
    public Variant GetItemMetadata(int idx) => At(idx).Meta;
    public void SetItemMetadata(int idx, Variant metadata) => At(idx).Meta = metadata;
    public void SetItemDisabled(int idx, bool disabled) => At(idx).Disabled = disabled;
    /// <summary>
    /// This is a separate, empty menu that the items never reach, unlike Godot, where the
    /// OptionButton's items live in its own PopupMenu.
    /// </summary>
    public PopupMenu GetPopup() => _popup ??= new PopupMenu();
}

public partial class Range : Control
{
    public new class SignalName : Control.SignalName { public static readonly StringName ValueChanged = "ValueChanged"; }
    public delegate void ValueChangedEventHandler(double value);
    public event ValueChangedEventHandler ValueChanged;
    private double _min, _max = 100, _value;
    public double MinValue { get => _min; set { _min = value; _max = Math.Max(_max, _min); Value = _value; } }
    public double MaxValue { get => _max; set { _max = Math.Max(value, _min); Value = _value; } }
    /// <summary>Clamped to [MinValue, MaxValue - Page]; a change emits ValueChanged (Godot 4).</summary>
    public double Value
    {
        get => _value;
        set
        {
            double v = Math.Max(Math.Min(value, _max - Page), _min);
            if (v == _value) return;
            _value = v;
            EmitSignal(SignalName.ValueChanged, v);
        }
    }
}

public partial class TabBar : Control
{
    public new class SignalName : Control.SignalName { public static readonly StringName TabChanged = "TabChanged"; }
    public delegate void TabChangedEventHandler(long tab);
    public event TabChangedEventHandler TabChanged;
    private readonly List<string> _tabs = new();
    private int _current = -1;
    public void AddTab(string title = "", Texture2D icon = null) { _tabs.Add(title ?? ""); if (_current < 0) _current = 0; }
    public void ClearTabs() { _tabs.Clear(); _current = -1; }
    public int GetTabCount() => _tabs.Count;
    /// <summary>A change emits TabChanged (Godot 4).</summary>
    public int CurrentTab
    {
        get => _current;
        set
        {
            if (value < 0 || value >= _tabs.Count) { GD.PrintErr($"TabBar.CurrentTab: index {value} out of range"); return; }
            if (value == _current) return;
            _current = value;
            EmitSignal(SignalName.TabChanged, value);
        }
    }
}

public partial class TabContainer : Container
{
    public new class SignalName : Control.SignalName { public static readonly StringName TabChanged = "TabChanged"; }
    public delegate void TabChangedEventHandler(long tab);
    public event TabChangedEventHandler TabChanged;
    private readonly Dictionary<Control, string> _titles = new();
    private int _current;
    private List<Control> Tabs => _children.OfType<Control>().ToList();
    public int GetTabCount() => Tabs.Count;
    public void SetTabTitle(int tabIdx, string title) { var t = Tabs; if (tabIdx >= 0 && tabIdx < t.Count) _titles[t[tabIdx]] = title; }
    /// <summary>Only the current tab's control is visible; a change emits TabChanged (Godot 4).</summary>
    public int CurrentTab
    {
        get => Tabs.Count == 0 ? -1 : Math.Min(_current, Tabs.Count - 1);
        set
        {
            var t = Tabs;
            if (value < 0 || value >= t.Count) { GD.PrintErr($"TabContainer.CurrentTab: index {value} out of range"); return; }
            bool changed = value != CurrentTab;
            _current = value;
            for (int i = 0; i < t.Count; i++) t[i].Visible = i == value;
            if (changed) EmitSignal(SignalName.TabChanged, value);
        }
    }
}

public partial class Tree : Control
{
    public new class SignalName : Control.SignalName { public static readonly StringName ItemActivated = "ItemActivated"; }
    public event Action ItemActivated;
    private TreeItem _root;
    internal TreeItem _selected;
    internal int _selectedColumn = -1;
    private readonly Dictionary<int, string> _titles = new();
    public int Columns { get; set; } = 1;
    public SelectModeEnum SelectMode { get; set; }
    /// <summary>With no parent: the root if the tree is empty, else a child of the root (Godot).</summary>
    public TreeItem CreateItem(TreeItem parent = null, int index = -1)
    {
        if (parent == null && _root == null) return _root = new TreeItem(this, null);
        parent ??= _root;
        var item = new TreeItem(this, parent);
        if (index < 0 || index > parent._children.Count) parent._children.Add(item); else parent._children.Insert(index, item);
        return item;
    }
    public TreeItem GetRoot() => _root;
    public void Clear() { _root = null; _selected = null; _selectedColumn = -1; }
    public void DeselectAll() { _selected = null; _selectedColumn = -1; }
    public TreeItem GetSelected() => _selected;
    public int GetSelectedColumn() => _selectedColumn;
    public void SetColumnTitle(int column, string title) => _titles[column] = title;
    /// <summary>
    /// This always gives -1 and GetItemAtPosition always gives null, unlike Godot, which looks up
    /// the column or item under that point from the tree's layout.
    /// </summary>
    public int GetColumnAtPosition(Vector2 position) => -1;
    public TreeItem GetItemAtPosition(Vector2 position) => null;
}

public partial class TreeItem : GodotObject
{
    private readonly Tree _tree;
    private readonly TreeItem _parent;
    internal readonly List<TreeItem> _children = new();
    private readonly Dictionary<int, string> _text = new();
    internal TreeItem(Tree tree, TreeItem parent) { _tree = tree; _parent = parent; }
    public void SetText(int column, string text) => _text[column] = text ?? "";
    public string GetText(int column) => _text.TryGetValue(column, out var t) ? t : "";
    public TreeItem GetParent() => _parent;
    public Array<TreeItem> GetChildren() => new(_children);
    public void Select(int column) { _tree._selected = this; _tree._selectedColumn = column; }
}

public partial class GraphEdit : Control
{
    public new class SignalName : Control.SignalName { public static readonly StringName ConnectionRequest = "ConnectionRequest", DisconnectionRequest = "DisconnectionRequest"; }
    public delegate void ConnectionRequestEventHandler(StringName fromNode, long fromPort, StringName toNode, long toPort);
    public delegate void DisconnectionRequestEventHandler(StringName fromNode, long fromPort, StringName toNode, long toPort);
    public event ConnectionRequestEventHandler ConnectionRequest;
    public event DisconnectionRequestEventHandler DisconnectionRequest;
    private readonly List<(string From, int FromPort, string To, int ToPort)> _links = new();
    public Error ConnectNode(StringName fromNode, int fromPort, StringName toNode, int toPort)
    {
        if (!IsNodeConnected(fromNode, fromPort, toNode, toPort)) _links.Add((fromNode, fromPort, toNode, toPort));
        return Error.Ok;
    }
    public void DisconnectNode(StringName fromNode, int fromPort, StringName toNode, int toPort) => _links.Remove((fromNode, fromPort, toNode, toPort));
    public bool IsNodeConnected(StringName fromNode, int fromPort, StringName toNode, int toPort) => _links.Contains((fromNode, fromPort, toNode, toPort));
    /// <summary>Dictionaries with from_node, from_port, to_node, to_port, as Godot gives them.</summary>
    public Array<Collections.Dictionary> GetConnectionList() => new(_links.Select(l => new Collections.Dictionary
    {
        ["from_node"] = (StringName)l.From, ["from_port"] = l.FromPort, ["to_node"] = (StringName)l.To, ["to_port"] = l.ToPort,
    }));
}

public partial class GraphNode : GraphElement
{
    public string Title { get; set; } = "";
}

public partial class FileDialog : ConfirmationDialog
{
    public new class SignalName : Viewport.SignalName { public static readonly StringName FileSelected = "FileSelected"; }
    public delegate void FileSelectedEventHandler(string path);
    /// <summary>Nothing is shown headless: a test raises it with EmitSignal(FileDialog.SignalName.FileSelected, path).</summary>
    public event FileSelectedEventHandler FileSelected;
    public AccessEnum Access { get; set; }
    public string CurrentFile { get; set; } = "";
    public FileModeEnum FileMode { get; set; }
    public string[] Filters { get; set; } = System.Array.Empty<string>();
    public bool UseNativeDialog { get; set; }
}

public partial class ScrollContainer : Container
{
    private HScrollBar _h;
    private VScrollBar _v;
    /// <summary>
    /// These bars are new objects that nothing updates, unlike Godot, where the container's own
    /// bars track its content and scroll offset.
    /// </summary>
    public HScrollBar GetHScrollBar() => _h ??= new HScrollBar();
    public VScrollBar GetVScrollBar() => _v ??= new VScrollBar();
}
