/*
 * Draws custom horizontal and vertical scroll indicators over a table, mirroring the range, page
 * and value of attached scroll bars. SetBars hooks each bar's ValueChanged to a redraw, and
 * SetHorizontalMetrics supplies widths for when no usable horizontal bar exists. Each redraw
 * paints, per bar, a white background band, a track and a thumb. Handlers are removed when bars
 * are replaced and when the node leaves the tree.
 */
using Godot;

public partial class TableScrollbarOverlay : Control
{
    private HScrollBar? _hScrollBar;
    private VScrollBar? _vScrollBar;
    private float _contentWidth;
    private float _viewportWidth;

    public void SetBars(HScrollBar? hScrollBar, VScrollBar? vScrollBar)
    {
        // Detach from the previous bars first; otherwise passing the same bar again would attach a
        // second handler, and replaced bars would keep triggering redraws. IsInstanceValid skips
        // bars that have already been freed.
        if (_hScrollBar != null && GodotObject.IsInstanceValid(_hScrollBar))
        {
            _hScrollBar.ValueChanged -= OnScrollChanged;
        }

        if (_vScrollBar != null && GodotObject.IsInstanceValid(_vScrollBar))
        {
            _vScrollBar.ValueChanged -= OnScrollChanged;
        }

        _hScrollBar = hScrollBar;
        _vScrollBar = vScrollBar;

        if (_hScrollBar != null && GodotObject.IsInstanceValid(_hScrollBar))
        {
            _hScrollBar.ValueChanged += OnScrollChanged;
        }

        if (_vScrollBar != null && GodotObject.IsInstanceValid(_vScrollBar))
        {
            _vScrollBar.ValueChanged += OnScrollChanged;
        }

        QueueRedraw();
    }

    /// <summary>
    /// These widths only matter when there is no valid horizontal bar with a non-empty range. In
    /// that case they decide whether a horizontal indicator is drawn and how large its thumb is.
    /// </summary>
    public void SetHorizontalMetrics(float contentWidth, float viewportWidth)
    {
        _contentWidth = contentWidth;
        _viewportWidth = viewportWidth;
        QueueRedraw();
    }

    /// <summary>
    /// Unhooking here stops bars that outlive this overlay from calling into a node that is no
    /// longer in the tree.
    /// </summary>
    public override void _ExitTree()
    {
        if (_hScrollBar != null && GodotObject.IsInstanceValid(_hScrollBar))
        {
            _hScrollBar.ValueChanged -= OnScrollChanged;
        }

        if (_vScrollBar != null && GodotObject.IsInstanceValid(_vScrollBar))
        {
            _vScrollBar.ValueChanged -= OnScrollChanged;
        }
    }

    public override void _Draw()
    {
        DrawHorizontalBar();
        DrawVerticalBar();
    }

    /// <summary>
    /// The new value is ignored because _Draw reads the bars directly, so a redraw is all that is
    /// needed.
    /// </summary>
    private void OnScrollChanged(double value)
    {
        QueueRedraw();
    }

    private void DrawHorizontalBar()
    {
        bool hasHorizontalScrollBar = _hScrollBar != null && GodotObject.IsInstanceValid(_hScrollBar) &&
            _hScrollBar.MaxValue > _hScrollBar.MinValue;
        // The 2-pixel tolerance means content of 502 in a 500-wide viewport shows no bar.
        bool hasHorizontalMetrics = _contentWidth > _viewportWidth + 2;

        if (!hasHorizontalScrollBar && !hasHorizontalMetrics)
        {
            return;
        }

        float barHeight = 8;
        float gap = 7;
        float sideInset = 10;
        float trackWidth = Mathf.Max(0, Size.X - sideInset * 2);
        float top = Size.Y - gap - barHeight;

        // The opaque band hides table content underneath so the thin bar stays readable.
        DrawRect(new Rect2(0, Mathf.Max(0, top - 8), Size.X, barHeight + 18), Colors.White, true);
        DrawRoundedRect(new Rect2(sideInset, top, trackWidth, barHeight), barHeight / 2f, new Color("#F1F5F9"));
        // Without a bar, the thumb size comes from the metrics and the value stays 0, so the thumb
        // sits at the start of the track.
        float viewportPortion = hasHorizontalScrollBar ? Mathf.Max(1, (float)_hScrollBar!.Page) : Mathf.Max(1, _viewportWidth);
        float contentMax = hasHorizontalScrollBar ? (float)(_hScrollBar!.MaxValue - _hScrollBar.Page) : Mathf.Max(1, _contentWidth - _viewportWidth);
        float contentMin = hasHorizontalScrollBar ? (float)_hScrollBar!.MinValue : 0;
        float value = hasHorizontalScrollBar ? (float)_hScrollBar!.Value : 0;
        // A bar's maximum already includes one page (the value stops at max minus page), so
        // contentMax is the furthest value. Content length is the scroll span plus one page. For
        // example, min 0, max 400 and page 100 give 400, so a 200-pixel track gets a 50-pixel
        // thumb before the minimum width applies.
        float contentLength = Mathf.Max(1, contentMax - contentMin + viewportPortion);

        // The background and track are already drawn, so only the thumb is skipped when the
        // control is narrower than both insets.
        if (trackWidth <= 0)
        {
            return;
        }

        // The minimum keeps the thumb grabbable, capped at the track width for narrow tracks.
        float thumbMinWidth = Mathf.Min(44, trackWidth);
        float thumbWidth = Mathf.Clamp(trackWidth * viewportPortion / contentLength, thumbMinWidth, trackWidth);
        float maxOffset = Mathf.Max(0, trackWidth - thumbWidth);
        // With min 0, max 400, page 100 and value 150, the percent is 150/300 = 0.5. On a
        // 200-pixel track with a 50-pixel thumb, that places the thumb 75 pixels in.
        float scrollPercent = Mathf.Clamp((value - contentMin) / Mathf.Max(1, contentMax - contentMin), 0, 1);
        DrawRoundedRect(new Rect2(sideInset + maxOffset * scrollPercent, top, thumbWidth, barHeight), barHeight / 2f, new Color("#94A3B8"));
    }

    private void DrawVerticalBar()
    {
        if (_vScrollBar == null || !GodotObject.IsInstanceValid(_vScrollBar) || _vScrollBar.MaxValue <= _vScrollBar.MinValue)
        {
            return;
        }

        float barWidth = 8;
        float topInset = 10;
        // The larger bottom inset ends the vertical track above the horizontal bar's row.
        float bottomInset = 22;
        float trackHeight = Mathf.Max(0, Size.Y - topInset - bottomInset);
        float left = Size.X - 8 - barWidth;

        DrawRect(new Rect2(left - 4, 0, barWidth + 8, Size.Y), Colors.White, true);
        DrawRoundedRect(new Rect2(left, topInset, barWidth, trackHeight), barWidth / 2f, new Color("#F1F5F9"));
        float viewportPortion = Mathf.Max(1, (float)_vScrollBar.Page);
        // The maximum already includes the page, as on the horizontal bar.
        float contentLength = Mathf.Max(1, (float)(_vScrollBar.MaxValue - _vScrollBar.MinValue));

        if (trackHeight <= 0)
        {
            return;
        }

        float thumbMinHeight = Mathf.Min(36, trackHeight);
        float thumbHeight = Mathf.Clamp(trackHeight * viewportPortion / contentLength, thumbMinHeight, trackHeight);
        float maxOffset = Mathf.Max(0, trackHeight - thumbHeight);
        // The divisor is the furthest reachable value (max minus page minus min), matching the
        // horizontal calculation.
        float scrollPercent = Mathf.Clamp((float)((_vScrollBar.Value - _vScrollBar.MinValue) / Mathf.Max(1, (float)(_vScrollBar.MaxValue - _vScrollBar.Page - _vScrollBar.MinValue))), 0, 1);
        DrawRoundedRect(new Rect2(left, topInset + maxOffset * scrollPercent, barWidth, thumbHeight), barWidth / 2f, new Color("#CBD5E1"));
    }

    private void DrawRoundedRect(Rect2 rect, float radius, Color color)
    {
        DrawStyleBox(CreateRoundedStyle(radius, color), rect);
    }

    /// <summary>
    /// A new style box is built on every call. The radius is truncated to an int, which gives 4 for
    /// the 8-pixel bars.
    /// </summary>
    private StyleBoxFlat CreateRoundedStyle(float radius, Color color)
    {
        var style = new StyleBoxFlat
        {
            BgColor = color,
            BorderColor = new Color("#00000000")
        };
        style.SetBorderWidthAll(0);
        style.SetCornerRadiusAll((int)radius);
        return style;
    }
}
