// Stands in for the rest of Godot's C# API that src names: type declarations, enums, and drawing/layout/theme members,
// which keep their values or do nothing headless. (Behaviour lives in the other files of this project.)
namespace Godot;

public partial class AcceptDialog : Window { }
public partial class BaseButton : Control { }
public partial class BoxContainer : Container { }
public partial class Button : BaseButton
{
    public HorizontalAlignment Alignment { get; set; }
    public bool ClipText { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
}
public partial class CallbackTweener : Tweener { }
public partial class CanvasItem : Node
{
    public Color Modulate { get; set; }
    public Color SelfModulate { get; set; }
    public bool TopLevel { get; set; }
    public int ZIndex { get; set; }
    /// <summary>
    /// These draw calls record nothing, while Godot queues them as canvas commands when called from
    /// _Draw.
    /// </summary>
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1, bool antialiased = false) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void ForceUpdateTransform() { }
    /// <summary>
    /// Returns the all-zero default, not the identity and not the node's real global transform as
    /// in Godot, so multiplying any point by it yields (0, 0).
    /// </summary>
    public Transform2D GetGlobalTransform() => default;
    public Transform2D GetGlobalTransformWithCanvas() => default;
    /// <summary>
    /// Returns an empty rect at the origin, where Godot returns the viewport's visible rect.
    /// </summary>
    public Rect2 GetViewportRect() => default;
    /// <summary>
    /// Does nothing, so no _Draw call follows; in Godot this schedules _Draw for the next frame.
    /// </summary>
    public void QueueRedraw() { }
    public virtual void _Draw() { }
}
public partial class CanvasLayer : Node
{
    public int Layer { get; set; }
}
public partial class CenterContainer : Container { }
public partial class CheckButton : Button { }
public partial class CodeEdit : TextEdit { }
public partial class CodeHighlighter : SyntaxHighlighter
{
    public Color FunctionColor { get; set; }
    public Color MemberVariableColor { get; set; }
    public Color NumberColor { get; set; }
    public Color SymbolColor { get; set; }
    public void AddColorRegion(string startKey, string endKey, Color color, bool lineOnly = false) { }
    public void AddKeywordColor(string keyword, Color color) { }
}
public partial class ColorRect : Control
{
    public Color Color { get; set; }
}
public partial class ConfirmationDialog : AcceptDialog { }
public partial class Container : Control { }
public partial class Control : CanvasItem
{
    public const long NotificationResized = 40;
    public bool ClipContents { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public Control.FocusModeEnum FocusMode { get; set; }
    public Vector2 GlobalPosition { get; set; }
    public Control.CursorShape MouseDefaultCursorShape { get; set; }
    public Control.MouseFilterEnum MouseFilter { get; set; }
    public Vector2 PivotOffset { get; set; }
    public Vector2 Position { get; set; }
    public float Rotation { get; set; }
    public Vector2 Size { get; set; }
    public Control.SizeFlags SizeFlagsHorizontal { get; set; }
    public float SizeFlagsStretchRatio { get; set; }
    public Control.SizeFlags SizeFlagsVertical { get; set; }
    public string TooltipText { get; set; }
    /// <summary>
    /// Colour, constant, font and font size overrides are dropped, so the getters below never
    /// return them; Godot stores them and prefers them over theme values.
    /// </summary>
    public void AddThemeColorOverride(StringName name, Color color) { }
    public void AddThemeConstantOverride(StringName name, int constant) { }
    public void AddThemeFontOverride(StringName name, Font font) { }
    public void AddThemeFontSizeOverride(StringName name, int fontSize) { }
    private System.Collections.Generic.Dictionary<string, StyleBox> _styleboxOverrides;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => (_styleboxOverrides ??= new())[name] = stylebox;
    /// <summary>
    /// Always zero, whereas Godot combines the custom minimum size with the control's own minimum
    /// size.
    /// </summary>
    public Vector2 GetCombinedMinimumSize() => default;
    public Rect2 GetGlobalRect() => default;
    public int GetThemeConstant(StringName name, StringName themeType = null) => default;
    public Font GetThemeFont(StringName name, StringName themeType = null) => new Font();
    public int GetThemeFontSize(StringName name, StringName themeType = null) => default;
    /// <summary>
    /// Without an override, each call returns a new blank StyleBox, where Godot would look up the
    /// theme's stylebox.
    /// </summary>
    public StyleBox GetThemeStylebox(StringName name, StringName themeType = null) => _styleboxOverrides != null && _styleboxOverrides.TryGetValue(name, out var s) ? s : new StyleBox();
    public enum CursorShape { Arrow = 0, PointingHand = 2 }
    public enum FocusModeEnum { All = 2, Click = 1, None = 0 }
    public enum MouseFilterEnum { Ignore = 2, Pass = 1, Stop = 0 }
    [System.Flags] public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3 }
}
public enum Corner { BottomLeft = 3, BottomRight = 2, TopLeft = 0, TopRight = 1 }
public partial class DirAccess : RefCounted { }
public static partial class DisplayServer
{
    /// <summary>
    /// Fixed values regardless of the screen argument, where Godot queries the actual display.
    /// </summary>
    public static Rect2I GetDisplaySafeArea() => new(0, 0, 1280, 720);
    public static int ScreenGetDpi(int screen = -1) => 96;
    public static Vector2I ScreenGetSize(int screen = -1) => new(1280, 720);
    public static int VirtualKeyboardGetHeight() => default;
    public static void VirtualKeyboardHide() { }
    public static void VirtualKeyboardShow(string existingText, Rect2? position = null, DisplayServer.VirtualKeyboardType type = DisplayServer.VirtualKeyboardType.Default, int maxLength = -1, int cursorStart = -1, int cursorEnd = -1) { }
    public static Vector2I WindowGetSize(int windowId = 0) => new(1280, 720);
    public enum VirtualKeyboardType { Default = 0, Multiline = 1, Password = 6 }
}
public static partial class Engine { }
public enum Error { Ok = 0, Failed = 1, CantOpen = 19 }
public partial class FileAccess : RefCounted
{
    public enum ModeFlags { Read = 1, Write = 2 }
}
public partial class FileDialog : ConfirmationDialog
{
    public enum AccessEnum { Filesystem = 2 }
    public enum FileModeEnum { OpenFile = 0, SaveFile = 4 }
}
public partial class FlowContainer : Container
{
    public FlowContainer.AlignmentMode Alignment { get; set; }
    public enum AlignmentMode { Begin = 0, End = 2 }
}
public partial class Font : Resource
{
    /// <summary>
    /// Gives a zero size for any text, whereas Godot measures the string in this font.
    /// </summary>
    public Vector2 GetStringSize(string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1, int fontSize = 16, TextServer.JustificationFlag justificationFlags = TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound, TextServer.Direction direction = TextServer.Direction.Auto, TextServer.Orientation orientation = TextServer.Orientation.Horizontal) => default;
}
public partial class FontFile : Font { }
public static partial class GD { }
public partial class GDScript : Script { }
public partial class GodotObject
{
    /// <summary>
    /// Drops the value, where Godot assigns the named property.
    /// </summary>
    public void Set(StringName property, Variant value) { }
}
public partial class GraphEdit : Control
{
    public bool MinimapEnabled { get; set; }
    public float MinimapOpacity { get; set; }
    public Vector2 MinimapSize { get; set; }
    public bool RightDisconnects { get; set; }
    public Vector2 ScrollOffset { get; set; }
    public bool ShowArrangeButton { get; set; }
    public bool ShowGridButtons { get; set; }
    public bool ShowMenu { get; set; }
    public bool ShowMinimapButton { get; set; }
    public bool ShowZoomButtons { get; set; }
    public bool ShowZoomLabel { get; set; }
    public float Zoom { get; set; } = 1f;
    public float ZoomMax { get; set; }
    public float ZoomMin { get; set; }
    public void ArrangeNodes() { }
}
public partial class GraphElement : Container
{
    public Vector2 PositionOffset { get; set; }
    public bool Resizable { get; set; }
}
public partial class GraphNode : GraphElement
{
    public void SetSlotEnabledRight(int slotIndex, bool enable) { }
    public void SetSlot(int slotIndex, bool enableLeftPort, int typeLeft, Color colorLeft, bool enableRightPort, int typeRight, Color colorRight, Texture2D customIconLeft = null, Texture2D customIconRight = null, bool drawStylebox = true) { }
}
public partial class HBoxContainer : BoxContainer { }
public partial class HFlowContainer : FlowContainer { }
public partial class HScrollBar : ScrollBar { }
public enum HorizontalAlignment { Center = 1, Left = 0 }
public partial class Image : Resource
{
    /// <summary>
    /// Parses nothing and returns Error.Ok, while Godot decodes the SVG into the image and reports
    /// a failure with another code.
    /// </summary>
    public Error LoadSvgFromString(string svgStr, float scale = 1) => default;
}
public partial class ImageTexture : Texture2D
{
    /// <summary>
    /// Ignores the image and returns an empty texture, where Godot builds the texture from the
    /// image's pixels.
    /// </summary>
    public static ImageTexture CreateFromImage(Image image) => new ImageTexture();
}
public partial class InputEvent : Resource { }
public partial class InputEventFromWindow : InputEvent { }
public partial class InputEventKey : InputEventWithModifiers { }
public partial class InputEventMouse : InputEventWithModifiers { }
public partial class InputEventMouseButton : InputEventMouse { }
public partial class InputEventMouseMotion : InputEventMouse { }
public partial class InputEventScreenDrag : InputEventFromWindow { }
public partial class InputEventScreenTouch : InputEventFromWindow { }
public partial class InputEventWithModifiers : InputEventFromWindow { }
public enum Key { C = 67 }
[System.Flags] public enum KeyModifierMask { MaskCmdOrCtrl = 16777216 }
public partial class Label : Control
{
    public TextServer.AutowrapMode AutowrapMode { get; set; }
    public bool ClipText { get; set; }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public TextServer.OverrunBehavior TextOverrunBehavior { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
}
public partial class LineEdit : Control
{
    public bool ContextMenuEnabled { get; set; }
    public string PlaceholderText { get; set; }
    public bool Secret { get; set; }
    public bool SelectingEnabled { get; set; }
    public LineEdit.VirtualKeyboardTypeEnum VirtualKeyboardType { get; set; }
    public enum VirtualKeyboardTypeEnum { EmailAddress = 5, Password = 6 }
}
public partial class LinkButton : BaseButton { }
public partial class MainLoop : GodotObject { }
public partial class MarginContainer : Container { }
public enum MouseButton { Left = 1, WheelDown = 5, WheelUp = 4 }
[System.Flags] public enum MouseButtonMask { Left = 1 }
public partial class Node : GodotObject
{
    public const long NotificationWMGoBackRequest = 1007;
}
public static partial class OS { }
public partial class OptionButton : Button
{
    public bool FitToLongestItem { get; set; }
}
public partial class PackedScene : Resource { }
public partial class Panel : Control { }
public partial class PanelContainer : Container { }
public partial class Popup : Window { }
public partial class PopupMenu : Popup
{
    public void SetItemAsCheckable(int index, bool enable) { }
    public void SetItemAsRadioCheckable(int index, bool enable) { }
    public void SetItemChecked(int index, bool @checked) { }
    public void SetItemIcon(int index, Texture2D icon) { }
}
public partial class PopupPanel : Popup { }
public partial class ProgressBar : Range
{
    public bool ShowPercentage { get; set; }
}
public partial class PropertyTweener : Tweener { }
public partial class RandomNumberGenerator : RefCounted { }
public partial class Range : Control
{
    public double Page { get; set; }
}
public partial class RefCounted : GodotObject { }
public partial class Resource : RefCounted { }
public static partial class ResourceLoader { }
public partial class SceneTree : MainLoop { }
public partial class SceneTreeTimer : RefCounted { }
public partial class Script : Resource { }
public partial class ScrollBar : Range { }
public partial class ScrollContainer : Container
{
    public ScrollContainer.ScrollMode HorizontalScrollMode { get; set; }
    public ScrollContainer.ScrollMode VerticalScrollMode { get; set; }
    public enum ScrollMode { Auto = 1, Disabled = 0 }
}
public enum Side { Bottom = 3, Left = 0, Right = 2, Top = 1 }
public partial class SpinBox : Range { }
public partial class StyleBox : Resource
{
    public float ContentMarginBottom { get; set; }
    public float ContentMarginLeft { get; set; }
    public float ContentMarginRight { get; set; }
    public float ContentMarginTop { get; set; }
    public void SetContentMargin(Side margin, float offset) { }
}
public partial class StyleBoxFlat : StyleBox
{
    public Color BgColor { get; set; }
    public Color BorderColor { get; set; }
    public int BorderWidthBottom { get; set; }
    public int BorderWidthLeft { get; set; }
    public int BorderWidthRight { get; set; }
    public int BorderWidthTop { get; set; }
    public int CornerRadiusBottomLeft { get; set; }
    public int CornerRadiusBottomRight { get; set; }
    public int CornerRadiusTopLeft { get; set; }
    public int CornerRadiusTopRight { get; set; }
    public Color ShadowColor { get; set; }
    public Vector2 ShadowOffset { get; set; }
    public int ShadowSize { get; set; }
    public void SetBorderWidthAll(int width) { }
    public void SetCornerRadius(Corner corner, int radius) { }
    public void SetCornerRadiusAll(int radius) { }
}
public partial class SyntaxHighlighter : Resource { }
public partial class TabBar : Control { }
public partial class TabContainer : Container { }
public partial class TextEdit : Control
{
    public string PlaceholderText { get; set; }
    public SyntaxHighlighter SyntaxHighlighter { get; set; }
    public void CenterViewportToCaret(int caretIndex = 0) { }
    /// <summary>
    /// These queries return zero here, where Godot computes them from the editor's text and scroll
    /// state.
    /// </summary>
    public int GetFirstVisibleLine() => default;
    public int GetLineHeight() => default;
    public int GetTotalGutterWidth() => default;
    public Vector2I GetLineColumnAtPos(Vector2I position, bool allowOutOfBounds = true) => default;
    public Vector2I GetPosAtLineColumn(int line, int column) => default;
    public enum LineWrappingMode { Boundary = 1 }
    public enum SearchFlags { MatchCase = 1, WholeWords = 2, Backwards = 4 }
}
public partial class TextServer : RefCounted
{
    public enum AutowrapMode { Off = 0, Word = 2, WordSmart = 3 }
    public enum OverrunBehavior { TrimEllipsis = 3 }
    public enum Direction { Auto = 0 }
    [System.Flags] public enum JustificationFlag { Kashida = 1, WordBound = 2 }
    public enum Orientation { Horizontal = 0 }
}
public partial class Texture : Resource { }
public partial class Texture2D : Texture { }
public partial class TextureRect : Control
{
    public Texture2D Texture { get; set; }
}
public static partial class Time { }
public partial class Timer : Node { }
public static partial class TranslationServer { }
public partial class Tree : Control
{
    public void SetColumnCustomMinimumWidth(int column, int minWidth) { }
    public void SetColumnExpand(int column, bool expand) { }
    public bool ColumnTitlesVisible { get; set; }
    public bool HideRoot { get; set; }
    public enum SelectModeEnum { Single = 0 }
}
public partial class TreeItem : GodotObject
{
    public void SetCustomColor(int column, Color color) { }
    public void SetCustomFont(int column, Font font) { }
    public void SetTextAlignment(int column, HorizontalAlignment textAlignment) { }
    public void SetTooltipText(int column, string tooltip) { }
}
public partial class Tween : RefCounted { }
public partial class Tweener : RefCounted { }
public partial class VBoxContainer : BoxContainer { }
public partial class VScrollBar : ScrollBar { }
public enum VerticalAlignment { Center = 1, Top = 0 }
public partial class Viewport : Node
{
    public bool TransparentBg { get; set; }
}
public partial class Window : Viewport
{
    public float ContentScaleFactor { get; set; }
    public bool Exclusive { get; set; }
    public Window.ModeEnum Mode { get; set; }
    public Vector2I Position { get; set; }
    public Vector2I Size { get; set; } = new(1280, 720);
    /// <summary>
    /// Unlike the Control version above, this discards the stylebox; Godot's Window stores theme
    /// overrides.
    /// </summary>
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) { }
    public void AddThemeColorOverride(StringName name, Color color) { }
    public enum ModeEnum { Windowed = 0 }
}

