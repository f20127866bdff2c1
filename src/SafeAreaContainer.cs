/*
 * Pads its children away from screen cutouts on Android and iOS by turning the display safe area
 * into MarginContainer margins. On other platforms, or when any size is unusable, all margins are
 * zero. Margins are computed on ready and again on every root size change, and the handler is
 * detached on exit.
 */
using Godot;

public partial class SafeAreaContainer : MarginContainer
{
    public override void _Ready()
    {
        ApplySafeArea();
        GetTree().Root.SizeChanged += ApplySafeArea;
    }

    public override void _ExitTree()
    {
        if (GetTree()?.Root != null)
        {
            GetTree().Root.SizeChanged -= ApplySafeArea;
        }
    }

    private void ApplySafeArea()
    {
        string platformName = OS.GetName();
        if (platformName != "Android" && platformName != "iOS")
        {
            ResetMargins();
            return;
        }

        Rect2I safeArea = DisplayServer.GetDisplaySafeArea();
        Vector2I windowSize = DisplayServer.WindowGetSize();
        Vector2 viewportSize = GetViewport().GetVisibleRect().Size;

        // A zero safe area or a non-positive size would make the insets meaningless or the scale
        // divide by zero.
        if (safeArea.Size == Vector2I.Zero || windowSize.X <= 0 || windowSize.Y <= 0 || viewportSize.X <= 0 || viewportSize.Y <= 0)
        {
            ResetMargins();
            return;
        }

        // Each inset is the distance from a window edge to the safe rectangle, clamped so it is
        // never negative.
        int leftInset = Mathf.Max(0, safeArea.Position.X);
        int topInset = Mathf.Max(0, safeArea.Position.Y);
        int rightInset = Mathf.Max(0, windowSize.X - safeArea.End.X);
        int bottomInset = Mathf.Max(0, windowSize.Y - safeArea.End.Y);

        // The scale converts window pixels to viewport units. A 1080-pixel-wide window with a
        // 540-unit viewport gives 0.5, so a 91-pixel inset becomes 45.5, which is rounded up to
        // 46.
        float scaleX = viewportSize.X / windowSize.X;
        float scaleY = viewportSize.Y / windowSize.Y;

        int leftMargin = Mathf.CeilToInt(leftInset * scaleX);
        int topMargin = Mathf.CeilToInt(topInset * scaleY);
        int rightMargin = Mathf.CeilToInt(rightInset * scaleX);
        int bottomMargin = Mathf.CeilToInt(bottomInset * scaleY);

        AddThemeConstantOverride("margin_left", leftMargin);
        AddThemeConstantOverride("margin_top", topMargin);
        AddThemeConstantOverride("margin_right", rightMargin);
        AddThemeConstantOverride("margin_bottom", bottomMargin);
    }

    /// <summary>
    /// Sets explicit zero overrides instead of removing them, which clears margins left by an
    /// earlier mobile pass.
    /// </summary>
    private void ResetMargins()
    {
        AddThemeConstantOverride("margin_left", 0);
        AddThemeConstantOverride("margin_top", 0);
        AddThemeConstantOverride("margin_right", 0);
        AddThemeConstantOverride("margin_bottom", 0);
    }
}
