/*
 * Shows tabular query results in a Godot Tree and lets the user view, copy, edit or delete cells,
 * raising signals so the host can apply the changes. SetData fills the tree and sizes its columns,
 * and the sizing runs again on every resize. The tree is moved into a ScrollContainer whose scroll
 * bars are made invisible, so the table is scrolled by dragging a pointer over it. A press records
 * the item and column under the pointer and starts a long-press timer that copies the cell; a drag
 * pans and blocks the next activation; a release resets this shared state. Editing and deleting
 * need the screen not to be read-only and at least one key column; only then is visual column 0 an
 * action column, which shifts every data column index by one.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;

public partial class TableViewerScreen : Control
{
    /// <summary>
    /// Raised from the Save button with the column name, the edited text and the row's key as a
    /// JSON object built by BuildPrimaryKeyJson; the tree text is overwritten right after emitting,
    /// before any reply arrives.
    /// </summary>
    [Signal]
    public delegate void UpdateDataRequestedEventHandler(string columnName, string newValue, string primaryKeyJson);
    
    /// <summary>
    /// Raised with the same key JSON when a tap or activation lands on the action column of a row.
    /// </summary>
    [Signal]
    public delegate void DeleteRowRequestedEventHandler(string primaryKeyJson);

    // Estado para saber si lo abrimos desde los comandos SELECT (Read-Only)
    public bool IsReadOnly { get; set; } = false;

    /// <summary>
    /// The data grid; after _Ready it is a child of _tableScrollContainer rather than of its scene
    /// parent.
    /// </summary>
    private Tree _tableTree;
    /// <summary>
    /// Created by WrapTableTreeInScrollContainer; a non-null value also marks that the wrap has
    /// already been done.
    /// </summary>
    private ScrollContainer _tableScrollContainer;
    /// <summary>
    /// Column names in data order; a data column at index i is shown at tree column i +
    /// GetVisualOffset().
    /// </summary>
    private List<string> _columns = new();
    /// <summary>
    /// Names of columns shown in grey and refused for editing when the screen is editable.
    /// </summary>
    private List<string> _identityColumns = new();
    /// <summary>
    /// Names of the columns whose cell texts identify a row for update and delete; an empty list
    /// turns editing off through CanModifyRows.
    /// </summary>
    private List<string> _keyColumns = new();
    /// <summary>
    /// Row count of the last SetData, used to estimate the tree's content height for the outer
    /// scroll area.
    /// </summary>
    private int _currentRowCount = 0;
    // The rows of the last SetData, kept so that resizes size columns from them too.
    private List<List<string>> _rows;
    
    /// <summary>
    /// Modal panel that shows one cell's text for viewing or editing; hidden until a cell is
    /// activated.
    /// </summary>
    private ColorRect _editOverlay;
    private Label _lblColumnName;
    private Label _lblTableStatus;
    private TextEdit _txtEditValue;
    private Button _btnSave;
    /// <summary>
    /// Width in tree columns taken by the delete action column when rows can be modified.
    /// </summary>
    private const int ActionColumnOffset = 1;

    /// <summary>
    /// Cell chosen for the edit overlay; the column index is a tree (visual) index, so the data
    /// index is it minus the visual offset, and -1 means none.
    /// </summary>
    private TreeItem _selectedItem;
    private int _selectedColumnIndex = -1;

    // Variables para Copiar (Esperar pulsación y mostrar tooltip)
    private Timer _longPressTimer;
    /// <summary>
    /// Pointer position at press time in tree-local coordinates; the tooltip is placed from it and
    /// pans measure their distance from it.
    /// </summary>
    private Vector2 _touchDownPos;
    private TreeItem _pressedItem;
    /// <summary>
    /// Tree column under the last press, or -1 when nothing is pressed; it is cleared on every
    /// release.
    /// </summary>
    private int _pressedColumn = -1;
    /// <summary>
    /// Top-level label that follows the press point with hints about editing and copying.
    /// </summary>
    private Label _floatingTooltip;
    private Tween _tooltipTween;
    /// <summary>
    /// Scroll bars of the outer container, looked up by CacheTableScrollBars and moved directly by
    /// the pan code.
    /// </summary>
    private HScrollBar _tableHScroll;
    private VScrollBar _tableVScroll;
    private TableScrollbarOverlay _scrollbarOverlay;
    /// <summary>
    /// Sum of the action column width and every data column width computed by
    /// AdjustColumnWidthsToFill.
    /// </summary>
    private float _tableContentWidth;
    /// <summary>
    /// True once the pointer moved during the current press; a release then ends a pan instead of
    /// acting on a cell.
    /// </summary>
    private bool _isTableDragging = false;
    /// <summary>
    /// While true, OnCellSelected ignores activations, so a drag that ends over a cell does not
    /// open the editor; it is cleared one deferred call after release.
    /// </summary>
    private bool _suppressNextCellActivation = false;
    /// <summary>
    /// True between a press and its release on the tree; mouse motion pans while it is set even
    /// when the motion event carries no button mask.
    /// </summary>
    private bool _tableTouchActive = false;
    private int _tablePointerSource = 0; // 0 = ninguno, 1 = emulado desde touch, 2 = mouse real
    /// <summary>
    /// Scroll values when the press started, so a pan can be measured against the start rather than
    /// added up step by step.
    /// </summary>
    private double _tablePanStartH;
    private double _tablePanStartV;
    private const float DragPanThreshold = 10f;
    /// <summary>
    /// Fraction of finger movement turned into scroll movement in TryScrollTableRange.
    /// </summary>
    private const float TablePanSpeed = 0.72f;
    /// <summary>
    /// Set by ExecuteCopy so that a release after a long-press copy can be told apart from a plain
    /// tap.
    /// </summary>
    private bool _tableLongPressConsumed = false;
    private TreeItem _lastTapItem;
    private int _lastTapColumn = -1;
    private ulong _lastTapMs;
    private Vector2 _lastTapPosition = Vector2.Zero;
    private const ulong TableDoubleTapMs = 360;
    private const float TableDoubleTapDistance = 28f;
    
    /// <summary>
    /// Icon font for the action column glyph; when it fails to load the glyph is drawn with the
    /// tree's normal font.
    /// </summary>
    private Font _fontAwesomeSolid;

    /// <summary>
    /// All node paths below must exist in the scene; GetNode throws otherwise.
    /// </summary>
    public override void _Ready()
    {
        _tableTree = GetNode<Tree>("MarginContainer/VBoxContainer/TableTree");
        _lblTableStatus = GetNode<Label>("MarginContainer/VBoxContainer/PanelContainer/LblTableStatus");
        _editOverlay = GetNode<ColorRect>("EditOverlay");
        _lblColumnName = GetNode<Label>("EditOverlay/CenterContainer/PanelContainer/VBoxContainer/LblColumnName");
        _txtEditValue = GetNode<TextEdit>("EditOverlay/CenterContainer/PanelContainer/VBoxContainer/TxtEditValue");
        var btnCancel = GetNode<Button>("EditOverlay/CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/BtnCancel");
        _btnSave = GetNode<Button>("EditOverlay/CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/BtnSave");
        // The overlay starts hidden so the table is visible and takes input first.
        _editOverlay.Visible = false;
        _tableTree.ColumnTitlesVisible = true;
        _tableTree.HideRoot = true;
        
        _btnSave.Pressed += OnBtnSaveEditPressed;
        
        // Loaded once and reused for every row's action cell in SetData.
        _fontAwesomeSolid = GD.Load<Font>("res://fonts/Font Awesome 7 Free-Solid-900.otf");
        
        // Reparenting runs before the input handlers are connected and before styling, so those
        // calls act on the tree in its final place.
        WrapTableTreeInScrollContainer();

        // ItemActivated fires on double click or Enter over a selected cell and routes into the
        // view/edit/delete logic.
        _tableTree.ItemActivated += OnCellSelected;
        // Raw input on the tree feeds the press, pan, long-press and Ctrl+C handling.
        _tableTree.GuiInput += OnTableTreeGuiInput;
        _tableTree.SelectMode = Tree.SelectModeEnum.Single;
        
        ApplyTableTreeStyle();
        CreateScrollbarOverlay();
        // Deferred so the ScrollContainer has created its internal scroll bars by the time they
        // are looked up.
        CallDeferred(nameof(CacheTableScrollBars));

        // Top level places the label in global space, outside the container's clipping, which
        // ShowFloatingTooltip relies on.
        _floatingTooltip = new Label();
        _floatingTooltip.TopLevel = true;
        _floatingTooltip.Visible = false;
        _floatingTooltip.ZIndex = 100;
        var tooltipStyle = new StyleBoxFlat { BgColor = new Color(0.15f, 0.15f, 0.15f, 0.95f) };
        tooltipStyle.SetCornerRadiusAll(6);
        tooltipStyle.ContentMarginLeft = 10; tooltipStyle.ContentMarginRight = 10;
        tooltipStyle.ContentMarginTop = 6; tooltipStyle.ContentMarginBottom = 6;
        _floatingTooltip.AddThemeStyleboxOverride("normal", tooltipStyle);
        AddChild(_floatingTooltip);

        // A one-shot timer: if the pointer is held 0.6 s without moving, ExecuteCopy runs; a pan
        // or release stops it first.
        _longPressTimer = new Timer();
        _longPressTimer.WaitTime = 0.6f;
        _longPressTimer.OneShot = true;
        _longPressTimer.Timeout += ExecuteCopy;
        AddChild(_longPressTimer);

        // Closing without saving also clears the tree selection, so the same cell can be activated
        // again.
        btnCancel.Pressed += () => {
            _editOverlay.Visible = false;
            _tableTree.DeselectAll(); 
        };
    }

    /// <summary>
    /// Swaps the tree out of its parent for a ScrollContainer at the same child index and puts the
    /// tree inside it, so the layout around it keeps its order.
    /// </summary>
    private void WrapTableTreeInScrollContainer()
    {
        // A second call does nothing, so the tree is never wrapped twice.
        if (_tableTree == null || _tableScrollContainer != null)
        {
            return;
        }

        var parent = _tableTree.GetParent();
        if (parent == null)
        {
            return;
        }

        var index = _tableTree.GetIndex();
        _tableScrollContainer = new ScrollContainer
        {
            Name = "TableTreeScrollContainer",
            MouseFilter = Control.MouseFilterEnum.Pass,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Auto,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            ClipContents = true
        };

        // The tree must be removed before it is added to the new container, because a node can
        // have only one parent.
        parent.RemoveChild(_tableTree);
        parent.AddChild(_tableScrollContainer);
        parent.MoveChild(_tableScrollContainer, index);
        _tableScrollContainer.AddChild(_tableTree);

        // Fill without expand lets the custom minimum size set later decide the tree's size, which
        // the container then scrolls.
        _tableTree.SizeFlagsHorizontal = Control.SizeFlags.Fill;
        _tableTree.SizeFlagsVertical = Control.SizeFlags.Fill;
        // The tree's own scrolling is turned off by property name so only the outer container
        // scrolls.
        _tableTree.Set("scroll_horizontal_enabled", false);
        _tableTree.Set("scroll_vertical_enabled", false);
    }

    /// <summary>
    /// On every resize the widths are recomputed one deferred call later, after the new Size has
    /// been applied.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            if (_tableTree != null)
            {
                ApplyTableTreeStyle();
            }

            CallDeferred(nameof(AdjustColumnWidthsToFill));
            CallDeferred(nameof(UpdateScrollbarOverlayLayout));
        }
    }

    public override void _Process(double delta)
    {
        UpdateScrollbarOverlayLayout();
    }
    
    /// <summary>
    /// Replaces the tree's theme colours, font sizes, spacing and header boxes; calling it again
    /// just overwrites the same overrides.
    /// </summary>
    private void ApplyTableTreeStyle()
    {
        if (_tableTree == null)
        {
            return;
        }

        _tableTree.AddThemeColorOverride("title_button_color", new Color("#1F2937"));
        _tableTree.AddThemeColorOverride("font_color", new Color("#1F2937"));
        _tableTree.AddThemeColorOverride("font_selected_color", new Color("#111827"));
        _tableTree.AddThemeColorOverride("guide_color", new Color("#E5E7EB"));
        _tableTree.AddThemeColorOverride("drop_position_color", new Color("#2348B8"));
        // These sizes also feed the row height estimate in UpdateTableTreeOuterScrollMinimumSize,
        // which reads them back from the theme.
        _tableTree.AddThemeFontSizeOverride("font_size", 14);
        _tableTree.AddThemeFontSizeOverride("title_button_font_size", 14);
        _tableTree.AddThemeConstantOverride("h_separation", 10);
        _tableTree.AddThemeConstantOverride("v_separation", 7);

        var headerStyle = CreateTreeHeaderStyle("#DBEAFE", "#BFD7FF");
        var headerHoverStyle = CreateTreeHeaderStyle("#EEF6FF", "#93C5FD");
        var headerPressedStyle = CreateTreeHeaderStyle("#BFD7FF", "#2348B8");

        _tableTree.AddThemeStyleboxOverride("title_button_normal", headerStyle);
        _tableTree.AddThemeStyleboxOverride("title_button_hover", headerHoverStyle);
        _tableTree.AddThemeStyleboxOverride("title_button_pressed", headerPressedStyle);
        _tableTree.AddThemeStyleboxOverride("title_button", headerStyle);
    }

    /// <summary>
    /// Builds one header state: a 1 px border, rounded corners and padding; hover and pressed
    /// differ only in the two colours passed in.
    /// </summary>
    private StyleBoxFlat CreateTreeHeaderStyle(string bgColor, string borderColor)
    {
        var style = new StyleBoxFlat
        {
            BgColor = new Color(bgColor),
            BorderColor = new Color(borderColor)
        };
        style.SetBorderWidthAll(1);
        style.SetCornerRadiusAll(7);
        style.SetContentMargin(Side.Left, 10);
        style.SetContentMargin(Side.Right, 10);
        style.SetContentMargin(Side.Top, 8);
        style.SetContentMargin(Side.Bottom, 8);
        return style;
    }

    /// <summary>
    /// Uses the ScrollContainer's bars when the wrap took place; otherwise it looks for scroll bars
    /// anywhere under the tree. Either way both bars end up styled or null.
    /// </summary>
    private void CacheTableScrollBars()
    {
        if (_tableScrollContainer != null && GodotObject.IsInstanceValid(_tableScrollContainer))
        {
            _tableHScroll = _tableScrollContainer.GetHScrollBar();
            _tableVScroll = _tableScrollContainer.GetVScrollBar();
        }
        else
        {
            _tableHScroll = FindChildOfType<HScrollBar>(_tableTree);
            _tableVScroll = FindChildOfType<VScrollBar>(_tableTree);
        }

        ApplyTableScrollbarStyle(_tableHScroll);
        ApplyTableScrollbarStyle(_tableVScroll);
        CallDeferred(nameof(UpdateScrollbarOverlayLayout));
    }

    private void CreateScrollbarOverlay()
    {
        _scrollbarOverlay = null;
    }

    private void UpdateScrollbarOverlayLayout()
    {
        if (_scrollbarOverlay == null || _tableTree == null)
        {
            return;
        }

        _scrollbarOverlay.GlobalPosition = _tableTree.GlobalPosition;
        _scrollbarOverlay.Size = _tableTree.Size;
        _scrollbarOverlay.SetHorizontalMetrics(_tableContentWidth, _tableTree.Size.X);
        _scrollbarOverlay.QueueRedraw();
    }

    /// <summary>
    /// Makes a scroll bar thin and fully transparent while it still passes mouse events, so the
    /// table scrolls by panning with no visible bar.
    /// </summary>
    private void ApplyTableScrollbarStyle(Godot.Range scrollBar)
    {
        if (scrollBar == null)
        {
            return;
        }

        scrollBar.CustomMinimumSize = scrollBar is HScrollBar
            ? new Vector2(0, 8)
            : new Vector2(8, 0);
        scrollBar.MouseFilter = Control.MouseFilterEnum.Pass;
        // Alpha 0 on both modulates hides the bar and anything drawn by its children.
        scrollBar.Modulate = new Color(1, 1, 1, 0);
        scrollBar.SelfModulate = new Color(1, 1, 1, 0);
        scrollBar.AddThemeStyleboxOverride("scroll", CreateScrollTrackStyle());
        scrollBar.AddThemeStyleboxOverride("scroll_focus", CreateScrollTrackStyle());
        scrollBar.AddThemeStyleboxOverride("grabber", CreateScrollTrackStyle());
        scrollBar.AddThemeStyleboxOverride("grabber_highlight", CreateScrollTrackStyle());
        scrollBar.AddThemeStyleboxOverride("grabber_pressed", CreateScrollTrackStyle());
    }

    /// <summary>
    /// A transparent box with zero border; every part of the hidden scroll bar uses a new instance
    /// of it.
    /// </summary>
    private StyleBoxFlat CreateScrollTrackStyle()
    {
        var style = new StyleBoxFlat
        {
            BgColor = new Color("#00000000"),
            BorderColor = new Color("#00000000")
        };
        style.SetBorderWidthAll(0);
        style.SetCornerRadiusAll(8);
        return style;
    }

    private StyleBoxFlat CreateScrollGrabberStyle(string color)
    {
        var style = new StyleBoxFlat
        {
            BgColor = new Color(color),
            BorderColor = new Color("#00000000")
        };
        style.SetBorderWidthAll(0);
        style.SetCornerRadiusAll(8);
        return style;
    }
    
    /// <summary>
    /// Depth-first search that checks each child and then that child's own subtree before moving to
    /// the next sibling, returning the first match or null.
    /// </summary>
    private T FindChildOfType<T>(Node parent) where T : Node
    {
        if (parent == null) return null;
        foreach (var child in parent.GetChildren())
        {
            if (child is T t) return t;
            var result = FindChildOfType<T>(child);
            if (result != null) return result;
        }
        return null;
    }

    // Ahora recibimos las filas con sus IDs reales, e identificamos las primary key.
    public void SetData(List<string> columns, List<string> identityCols, List<List<string>> rows, List<string> keyColumns)
    {
        // Keeps the caller's list instances, not copies; columns must not be null because its
        // Count is read below.
        _columns = columns;
        _identityColumns = identityCols;
        // A null key list becomes empty, which makes the screen non-editable through
        // CanModifyRows.
        _keyColumns = keyColumns ?? new List<string>();
        _currentRowCount = rows?.Count ?? 0;
        // Stored so AdjustColumnWidthsToFill can sample the same rows on later resizes.
        _rows = rows;
        _tableTree.Clear();
        
        // With no columns the tree stays cleared and the column count keeps its previous value.
        if (columns.Count == 0) return;
        
        // Computed once from IsReadOnly and the key columns just stored, so IsReadOnly must
        // already hold its final value when this runs.
        var visualOffset = GetVisualOffset();
        _tableTree.Columns = columns.Count + visualOffset;
        
        // The action column is narrow and fixed: 54 units scaled the same way as the data columns.
        if (CanModifyRows())
        {
            _tableTree.SetColumnTitle(0, "");
            _tableTree.SetColumnExpand(0, false);
            _tableTree.SetColumnCustomMinimumWidth(0, GetScaledWidth(54));
        }

        for (int i = 0; i < columns.Count; i++)
        {
            var visualIndex = i + visualOffset;
            _tableTree.SetColumnTitle(visualIndex, columns[i]);
            _tableTree.SetColumnExpand(visualIndex, false);
            // A first width from the header and sampled rows; the deferred
            // AdjustColumnWidthsToFill then shares any spare space once the tree has its real
            // size.
            _tableTree.SetColumnCustomMinimumWidth(visualIndex, GetMinimumColumnWidth(columns[i], rows));
        }

        CallDeferred(nameof(AdjustColumnWidthsToFill));
        CallDeferred(nameof(CacheTableScrollBars));

        // The hidden root exists only to hold the rows as its children.
        var root = _tableTree.CreateItem();
        
        foreach (var rowData in rows)
        {
            var item = _tableTree.CreateItem(root);
            
            if (CanModifyRows())
            {
                // One delete glyph per row in column 0, drawn with the icon font; a tap or
                // activation on it deletes that row.
                item.SetText(0, "\uF2ED");
                item.SetTextAlignment(0, HorizontalAlignment.Center);
                item.SetTooltipText(0, Tr("KEY_DELETE_ROW"));
                item.SetCustomColor(0, new Color(1f, 0.35f, 0.35f, 1f)); // Rojo brillante
                if (_fontAwesomeSolid != null)
                    item.SetCustomFont(0, _fontAwesomeSolid);
            }

            // Cells are placed by position, so a row with fewer cells than columns leaves the last
            // columns blank.
            for (int i = 0; i < rowData.Count; i++)
            {
                var visualIndex = i + visualOffset;
                item.SetText(visualIndex, rowData[i]);
                
                if (_identityColumns.Contains(columns[i]))
                {
                    item.SetCustomColor(visualIndex, new Color(0.5f, 0.5f, 0.5f, 1f)); // Gris para el ID
                }
            }
        }

        // Deferred so the content size is computed after the width pass queued above.
        CallDeferred(nameof(UpdateTableTreeOuterScrollMinimumSize));
    }

    /// <summary>
    /// Gives each data column its sampled minimum width and, if all minimums fit, shares the spare
    /// width equally. Example: tree width 1000, action column 54, so 922 available; minimums 150,
    /// 150 and 200 total 500 and fit, each gains floor(422 / 3) = 140, giving 290, 290 and 340, and
    /// the content width becomes 974.
    /// </summary>
    private void AdjustColumnWidthsToFill()
    {
        if (_tableTree == null || _columns == null || _columns.Count == 0)
        {
            return;
        }

        var visualOffset = GetVisualOffset();
        var actionColumnWidth = CanModifyRows() ? GetScaledWidth(54) : 0;
        // The 24 units are kept free for the tree's own margins; the width is never negative.
        var availableWidth = Mathf.Max(0, _tableTree.Size.X - 24 - actionColumnWidth);
        var minimumWidths = new List<int>();
        var totalMinimumWidth = 0;

        for (var i = 0; i < _columns.Count; i++)
        {
            // The rows of the last SetData are sampled again, so a width wider than the header
            // survives every resize.
            var minimumWidth = GetMinimumColumnWidth(_columns[i], _rows);
            minimumWidths.Add(minimumWidth);
            totalMinimumWidth += minimumWidth;
        }

        if (CanModifyRows())
        {
            _tableTree.SetColumnExpand(0, false);
            _tableTree.SetColumnCustomMinimumWidth(0, actionColumnWidth);
        }

        // Two units of tolerance let a total that overshoots by a rounding error still count as
        // fitting.
        var fits = totalMinimumWidth <= availableWidth + 2;
        var extraWidthPerColumn = fits && _columns.Count > 0
            ? Mathf.Floor((availableWidth - totalMinimumWidth) / _columns.Count)
            : 0;
        _tableContentWidth = actionColumnWidth;

        for (var i = 0; i < _columns.Count; i++)
        {
            var visualIndex = i + visualOffset;
            var columnWidth = minimumWidths[i] + Mathf.Max(0, Mathf.FloorToInt(extraWidthPerColumn));

            _tableTree.SetColumnCustomMinimumWidth(visualIndex, columnWidth);
            // When the columns do not fit they keep their minimum widths, do not expand, and the
            // table is scrolled sideways.
            _tableTree.SetColumnExpand(visualIndex, fits);
            _tableContentWidth += columnWidth;
        }

        CallDeferred(nameof(CacheTableScrollBars));
        CallDeferred(nameof(UpdateScrollbarOverlayLayout));
        // Called directly, not deferred, because _tableContentWidth has just been updated.
        UpdateTableTreeOuterScrollMinimumSize();
    }

    /// <summary>
    /// Sets the tree's minimum size to at least the visible area, and larger when the columns or
    /// rows need more, so the outer ScrollContainer shows everything by scrolling.
    /// </summary>
    private void UpdateTableTreeOuterScrollMinimumSize()
    {
        if (_tableTree == null)
        {
            return;
        }

        var viewportWidth = _tableScrollContainer != null && GodotObject.IsInstanceValid(_tableScrollContainer)
            ? _tableScrollContainer.Size.X
            : _tableTree.Size.X;
        var viewportHeight = _tableScrollContainer != null && GodotObject.IsInstanceValid(_tableScrollContainer)
            ? _tableScrollContainer.Size.Y
            : _tableTree.Size.Y;
        // Row height is estimated from the theme: font 14 + separation 7 + 12 = 33, above the
        // floor of 30. With 100 rows the height is 46 + 3300 + 24 = 3370.
        var rowHeight = Mathf.Max(30, _tableTree.GetThemeFontSize("font_size") + _tableTree.GetThemeConstant("v_separation") + 12);
        var headerHeight = 46;
        // An extra 32 units past the summed column widths leaves room at the right edge.
        var contentWidth = Mathf.Max(viewportWidth, _tableContentWidth + 32);
        var contentHeight = Mathf.Max(viewportHeight, headerHeight + (_currentRowCount * rowHeight) + 24);
        _tableTree.CustomMinimumSize = new Vector2(contentWidth, contentHeight);
    }

    /// <summary>
    /// Estimates a column width from its header and up to the first 12 rows, clamped to a range. At
    /// scale 1, header "name" gives 4 * 8 + 12 + 38 = 82, raised to the 150 floor; a 30-character
    /// cell gives 28 * 8 + 12 + 38 = 274, cut to the 260 ceiling.
    /// </summary>
    private int GetMinimumColumnWidth(string columnName, List<List<string>> rows)
    {
        var scale = GetDesktopViewportShrinkScale();
        // A column named "id" in any letter case gets a smaller floor of 96 scaled units instead
        // of 150.
        var headerMinimumWidth = columnName.Equals("id", StringComparison.OrdinalIgnoreCase) ? Mathf.RoundToInt(96 * scale) : Mathf.RoundToInt(150 * scale);
        var maximumWidth = Mathf.RoundToInt(260 * scale);
        var columnWidth = EstimateTextWidth(columnName, scale) + Mathf.RoundToInt(38 * scale);

        if (rows != null)
        {
            // The column is found by name in _columns, so with duplicate names every duplicate
            // samples the first one's cells.
            var index = _columns.IndexOf(columnName);
            if (index >= 0)
            {
                var sampleCount = Mathf.Min(rows.Count, 12);
                for (var i = 0; i < sampleCount; i++)
                {
                    // Short rows are skipped rather than read past their end.
                    if (index < rows[i].Count)
                    {
                        columnWidth = Mathf.Max(columnWidth, EstimateTextWidth(rows[i][index], scale) + Mathf.RoundToInt(38 * scale));
                    }
                }
            }
        }

        return Mathf.Clamp(columnWidth, headerMinimumWidth, maximumWidth);
    }

    /// <summary>
    /// A rough width of 8 units per character plus 12, capped at 28 characters, with a fixed 24 for
    /// empty or null text; all values are scaled.
    /// </summary>
    private int EstimateTextWidth(string text, float scale)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Mathf.RoundToInt(24 * scale);
        }

        return Mathf.RoundToInt((Mathf.Min(text.Length, 28) * 8 + 12) * scale);
    }

    /// <summary>
    /// Rounds a design width after scaling, e.g. 54 at scale 2 gives 108.
    /// </summary>
    private int GetScaledWidth(float width)
    {
        return Mathf.RoundToInt(width * GetDesktopViewportShrinkScale());
    }

    /// <summary>
    /// On Windows, macOS and Linux this returns the viewport width divided by the window width,
    /// clamped to 1–2.6, so a 1920-wide viewport in a 960-wide window gives 2; every other platform
    /// gets 1.
    /// </summary>
    private float GetDesktopViewportShrinkScale()
    {
        var osName = OS.GetName();
        var isDesktop = osName == "Windows" || osName == "macOS" || osName == "Linux";
        if (!isDesktop)
        {
            return 1f;
        }

        var windowSize = DisplayServer.WindowGetSize();
        var viewportSize = GetViewportRect().Size;
        // A zero width, as for a minimised window, would break the division, so it falls back to
        // 1.
        if (windowSize.X <= 0 || viewportSize.X <= 0)
        {
            return 1f;
        }

        return Mathf.Clamp(viewportSize.X / windowSize.X, 1f, 2.6f);
    }

    // Guardar en Servidor
    private void OnBtnSaveEditPressed()
    {
        string newValue = _txtEditValue.Text;
        var visualOffset = GetVisualOffset();
        // Turns the stored visual column back into a data index; with the action column present,
        // tree column 3 is data column 2.
        var columnIndex = _selectedColumnIndex - visualOffset;

        if (_selectedItem == null || columnIndex < 0 || columnIndex >= _columns.Count) 
            return;

        string columnName = _columns[columnIndex];
        
        var primaryKeyJson = BuildPrimaryKeyJson(_selectedItem);
        // BuildPrimaryKeyJson returns "" when a key column is not among the result columns. With
        // no key columns it returns an empty JSON object, which is not blank and so passes this
        // check; OnCellSelected offers no Save then.
        if (string.IsNullOrWhiteSpace(primaryKeyJson))
        {
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_PRIMARY_KEY_NOT_FOUND"), "error");
            return;
        }
        
        // Disabled until the next edit opens, so repeated clicks emit no further signals for this
        // edit.
        _btnSave.Disabled = true;
        _editOverlay.Visible = false;
        
        EmitSignal(SignalName.UpdateDataRequested, columnName, newValue, primaryKeyJson);
        
        // Optimistic UI Update: Actualizamos visualmente antes de confirmar con el servidor
        _selectedItem.SetText(_selectedColumnIndex, newValue);
        _tableTree.DeselectAll();
    }

    // Evento cuando se hace doble-click
    private void OnCellSelected()
    {
        // Set during a pan, so an activation that comes from the end of a drag is ignored.
        if (_suppressNextCellActivation)
        {
            return;
        }

        _selectedItem = _tableTree.GetSelected();
        _selectedColumnIndex = _tableTree.GetSelectedColumn();

        if (_selectedItem == null || _selectedColumnIndex < 0) return;

        if (CanModifyRows() && _selectedColumnIndex == 0)
        {
            EmitDeleteForItem(_selectedItem);
            return;
        }

        var visualOffset = GetVisualOffset();
        var columnIndex = _selectedColumnIndex - visualOffset;
        if (columnIndex < 0 || columnIndex >= _columns.Count)
        {
            return;
        }

        var selectedColName = _columns[columnIndex];

        // Las columnas identity no se editan; en modo Solo-Lectura se muestra el modal sin permitir guardar.
        
        if (!IsReadOnly && _identityColumns.Contains(selectedColName))
        {
             // The localised message gets the column name as its format argument.
             GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(string.Format(Tr("KEY_AUTOINCREMENT_ERROR"), selectedColName), "info");
             return;
        }

        // A table without key columns is read-only too: a save would have no row to name.
        if (IsReadOnly || !CanModifyRows())
        {
            // Viewing mode: the text box is read-only and Save is hidden, so OnBtnSaveEditPressed
            // cannot run from this overlay.
            _lblColumnName.Text = Tr("KEY_VIEW") + $": {selectedColName}";
            _txtEditValue.Editable = false;
            _btnSave.Visible = false;
        }
        else
        {
            _lblColumnName.Text = string.Format(Tr("KEY_EDITING_COLUMN"), selectedColName);
            _txtEditValue.Editable = true;
            _btnSave.Visible = true;
            _btnSave.Disabled = false;
        }
        
        // The cell's current tree text is shown, including any earlier edit made in the overlay.
        _txtEditValue.Text = _selectedItem.GetText(_selectedColumnIndex);
        _editOverlay.Visible = true;
        
        // Deferred so the focus request happens after the overlay is visible.
        _txtEditValue.CallDeferred(Control.MethodName.GrabFocus);
    }

    // === MANEJO DE LONG PRESS (PARA MOSTRAR TOOLTIP) ===
    private void OnTableTreeGuiInput(InputEvent @event)
    {
        if (@event is InputEventScreenDrag dragEvent)
        {
            HandleTablePan(dragEvent.Position, dragEvent.Relative);
            return;
        }

        if (@event is InputEventMouseMotion mouseMotionEvent)
        {
            // Mouse motion with no button held and no active press is hover and is left to the
            // tree.
            if (_tableTouchActive || mouseMotionEvent.ButtonMask != 0)
            {
                HandleTablePan(mouseMotionEvent.Position, mouseMotionEvent.Relative);
                return;
            }
        }

        if (@event is InputEventKey evKey)
        {
            // MaskCmdOrCtrl matches Cmd on macOS and Ctrl elsewhere.
            if (evKey.Pressed && evKey.Keycode == Key.C && evKey.GetModifiersMask().HasFlag(KeyModifierMask.MaskCmdOrCtrl))
            {
                ExecuteCopy();
                // Accepting the key stops it from reaching other controls as well.
                _tableTree.AcceptEvent();
                return;
            }
        }

        if (@event is InputEventScreenTouch touchEvent)
        {
            if (touchEvent.Pressed)
            {
                _tablePointerSource = 1;
                _tableTouchActive = true;
                HandleTouchDown(touchEvent.Position);
            }
            else
            {
                // A release with no matching press, for example one that began outside the tree,
                // is ignored.
                if (!_tableTouchActive)
                {
                    return;
                }

                HandlePointerUp();
                _tableTouchActive = false;
                _tablePointerSource = 0;
            }
        }
        else if (@event is InputEventMouseButton mbEvent && mbEvent.ButtonIndex == MouseButton.Left)
        {
            if (mbEvent.Pressed)
            {
                _tablePointerSource = 2;
                _tableTouchActive = true;
                HandleTouchDown(mbEvent.Position);
            }
            else
            {
                if (!_tableTouchActive)
                {
                    return;
                }

                HandlePointerUp();
                _tableTouchActive = false;
                _tablePointerSource = 0;
            }
        }
    }

    private void OnTableSurfaceGuiInput(InputEvent @event)
    {
        if (_tableTree == null || !GodotObject.IsInstanceValid(_tableTree))
        {
            return;
        }

        if (_editOverlay != null && _editOverlay.Visible)
        {
            return;
        }

        if (@event is InputEventScreenTouch touchEvent)
        {
            if (touchEvent.Pressed)
            {
                _tableTouchActive = true;
                _tablePointerSource = 1;
                _tableLongPressConsumed = false;
                HandleTouchDown(touchEvent.Position);
                _scrollbarOverlay.AcceptEvent();
            }
            else
            {
                HandleTableSurfaceRelease(touchEvent.Position);
                _scrollbarOverlay.AcceptEvent();
            }

            return;
        }

        if (@event is InputEventScreenDrag dragEvent)
        {
            HandleTableSurfaceDrag(dragEvent.Position);
            _scrollbarOverlay.AcceptEvent();
            return;
        }

        if (@event is InputEventMouseButton mouseButtonEvent && mouseButtonEvent.ButtonIndex == MouseButton.Left)
        {
            if (mouseButtonEvent.Pressed)
            {
                _tableTouchActive = true;
                _tablePointerSource = 2;
                _tableLongPressConsumed = false;
                HandleTouchDown(mouseButtonEvent.Position);
                _scrollbarOverlay.AcceptEvent();
            }
            else
            {
                HandleTableSurfaceRelease(mouseButtonEvent.Position);
                _scrollbarOverlay.AcceptEvent();
            }

            return;
        }

        if (@event is InputEventMouseMotion mouseMotionEvent)
        {
            if (_tableTouchActive || mouseMotionEvent.ButtonMask != 0)
            {
                HandleTableSurfaceDrag(mouseMotionEvent.Position);
                _scrollbarOverlay.AcceptEvent();
            }
        }
    }

    private void HandleTableSurfaceDrag(Vector2 currentPosition)
    {
        if (!_tableTouchActive)
        {
            return;
        }

        // Measures from the press point and applies the result to the scroll values saved at press
        // time, so the content follows the pointer one to one.
        var delta = currentPosition - _touchDownPos;
        _isTableDragging = true;
        _suppressNextCellActivation = true;
        _longPressTimer.Stop();
        HideFloatingTooltip();

        if (_tableHScroll == null || _tableVScroll == null)
        {
            CacheTableScrollBars();
        }

        if (_tableHScroll != null && GodotObject.IsInstanceValid(_tableHScroll))
        {
            ScrollTableRangeTo(_tableHScroll, _tablePanStartH - delta.X);
        }

        if (_tableVScroll != null && GodotObject.IsInstanceValid(_tableVScroll))
        {
            ScrollTableRangeTo(_tableVScroll, _tablePanStartV - delta.Y);
        }

        _scrollbarOverlay?.QueueRedraw();
    }

    private void HandleTableSurfaceRelease(Vector2 releasePosition)
    {
        _longPressTimer.Stop();

        if (!_tableTouchActive)
        {
            ResetTableTouchState();
            return;
        }

        if (_isTableDragging)
        {
            CallDeferred(nameof(ClearTableActivationSuppression));
            ResetTableTouchState();
            return;
        }

        if (_tableLongPressConsumed)
        {
            ResetTableTouchState();
            return;
        }

        if (_pressedItem == null || _pressedColumn < 0)
        {
            ResetTableTouchState();
            return;
        }

        if (CanModifyRows() && _pressedColumn == 0)
        {
            EmitDeleteForItem(_pressedItem);
            ResetTableTouchState();
            return;
        }

        var now = Time.GetTicksMsec();
        var hasValidTap = _lastTapItem == _pressedItem
            && _lastTapColumn == _pressedColumn
            && now - _lastTapMs <= TableDoubleTapMs
            && releasePosition.DistanceTo(_lastTapPosition) <= TableDoubleTapDistance;

        _pressedItem.Select(_pressedColumn);

        if (hasValidTap)
        {
            _selectedItem = _pressedItem;
            _selectedColumnIndex = _pressedColumn;
            OnCellSelected();
            _lastTapItem = null;
            _lastTapColumn = -1;
            _lastTapMs = 0;
            _lastTapPosition = Vector2.Zero;
        }
        else
        {
            _lastTapItem = _pressedItem;
            _lastTapColumn = _pressedColumn;
            _lastTapMs = now;
            _lastTapPosition = releasePosition;
        }

        ResetTableTouchState();
    }

    private void ResetTableTouchState()
    {
        _isTableDragging = false;
        _tableTouchActive = false;
        _tablePointerSource = 0;
        _tableLongPressConsumed = false;
        _pressedItem = null;
        _pressedColumn = -1;
    }

    /// <summary>
    /// Starts a press: makes sure the tree has focus so Ctrl+C reaches it, records the cell and the
    /// start scroll values, and for a data cell starts the long-press copy timer and shows the hint
    /// tooltip.
    /// </summary>
    private void HandleTouchDown(Vector2 localPos)
    {
        if (!_tableTree.HasFocus())
        {
            _tableTree.GrabFocus();
        }

        if (_tableHScroll == null || _tableVScroll == null)
        {
            CacheTableScrollBars();
        }

        // Both lookups use tree-local coordinates; outside any cell they give null and -1 and the
        // timer is not started.
        _pressedItem = _tableTree.GetItemAtPosition(localPos);
        _pressedColumn = _tableTree.GetColumnAtPosition(localPos);
        _touchDownPos = localPos;
        _isTableDragging = false;
        _tablePanStartH = _tableHScroll != null && GodotObject.IsInstanceValid(_tableHScroll) ? _tableHScroll.Value : 0;
        _tablePanStartV = _tableVScroll != null && GodotObject.IsInstanceValid(_tableVScroll) ? _tableVScroll.Value : 0;
        
        if (_pressedItem != null && _pressedColumn != -1)
        {
            // Pressing the action column starts no copy timer, since that column is for deleting.
            if (CanModifyRows() && _pressedColumn == 0)
            {
                _longPressTimer.Stop();
                return;
            }

            _longPressTimer.Start();
            ShowFloatingTooltip(); // <--- Tooltip inmediato al presionar
        }
    }

    /// <summary>
    /// Scrolls by the pointer's movement since the last event. Any non-zero movement counts as a
    /// drag: the copy timer stops, the tooltip hides and the next activation is blocked.
    /// </summary>
    private void HandleTablePan(Vector2 currentPosition, Vector2 relative)
    {
        if (relative == Vector2.Zero)
        {
            return;
        }

        _isTableDragging = true;
        _suppressNextCellActivation = true;

        _longPressTimer.Stop();
        HideFloatingTooltip();

        if (_tableHScroll == null || _tableVScroll == null)
        {
            CacheTableScrollBars();
        }

        if (_tableHScroll != null && GodotObject.IsInstanceValid(_tableHScroll))
        {
            TryScrollTableRange(_tableHScroll, relative.X);
        }

        if (_tableVScroll != null && GodotObject.IsInstanceValid(_tableVScroll))
        {
            TryScrollTableRange(_tableVScroll, relative.Y);
        }

        // Accepting the event keeps the tree from also treating the motion as a selection drag.
        _tableTree.AcceptEvent();
    }

    /// <summary>
    /// Moves a scroll bar against the finger at 0.72 speed and reports whether it moved. Example:
    /// value 100 and a finger movement of +20 give 100 − 14.4 = 85.6, clamped into the bar's range;
    /// an empty range or no change returns false.
    /// </summary>
    private bool TryScrollTableRange(Godot.Range range, float fingerDelta)
    {
        if (range == null || !GodotObject.IsInstanceValid(range) || Mathf.IsZeroApprox(fingerDelta))
        {
            return false;
        }

        var min = (float)range.MinValue;
        var max = (float)range.MaxValue;
        if (max <= min)
        {
            return false;
        }

        var oldValue = (float)range.Value;
        var newValue = Mathf.Clamp(oldValue - fingerDelta * TablePanSpeed, min, max);
        if (Mathf.IsEqualApprox(oldValue, newValue))
        {
            return false;
        }

        range.Value = newValue;
        return true;
    }

    /// <summary>
    /// Sets an absolute scroll value and reports whether it changed; the range itself limits the
    /// value.
    /// </summary>
    private bool ScrollTableRangeTo(Godot.Range range, double requestedValue)
    {
        if (range == null || !GodotObject.IsInstanceValid(range))
        {
            return false;
        }

        var oldValue = range.Value;
        range.Value = requestedValue;
        return !Mathf.IsEqualApprox((float)oldValue, (float)range.Value);
    }

    /// <summary>
    /// Ends a press. After a drag, the release is swallowed and the activation block is lifted one
    /// deferred call later, so any activation in this same frame is still ignored. Without a drag,
    /// a press on the action column deletes that row.
    /// </summary>
    private void HandlePointerUp()
    {
        _longPressTimer.Stop();

        if (_isTableDragging)
        {
            _tableTree.AcceptEvent();
            CallDeferred(nameof(ClearTableActivationSuppression));
        }
        else if (_pressedItem != null && CanModifyRows() && _pressedColumn == 0)
        {
            EmitDeleteForItem(_pressedItem);
        }

        // The press fields are cleared in every case, so a later Ctrl+C falls back to the tree
        // selection.
        _isTableDragging = false;
        _tableTouchActive = false;
        _tablePointerSource = 0;
        _pressedItem = null;
        _pressedColumn = -1;
    }

    /// <summary>
    /// Lets other code that pans this table report a drag, so cell activation, the copy timer and
    /// the tooltip behave as they do for a drag on the tree.
    /// </summary>
    public void NotifyExternalTableDragStarted()
    {
        _isTableDragging = true;
        _suppressNextCellActivation = true;
        // The null-conditional lets this run before _Ready has created the timer.
        _longPressTimer?.Stop();
        HideFloatingTooltip();
    }

    /// <summary>
    /// The end-of-drag counterpart: it clears the press fields and lifts the activation block one
    /// deferred call later, as HandlePointerUp does.
    /// </summary>
    public void NotifyExternalTableDragEnded()
    {
        _longPressTimer?.Stop();

        if (_isTableDragging)
        {
            CallDeferred(nameof(ClearTableActivationSuppression));
        }

        _isTableDragging = false;
        _tableTouchActive = false;
        _tablePointerSource = 0;
        _pressedItem = null;
        _pressedColumn = -1;
    }

    /// <summary>
    /// Only called deferred, so the block lasts until after the current input has been handled.
    /// </summary>
    private void ClearTableActivationSuppression()
    {
        _suppressNextCellActivation = false;
    }

    private void HideFloatingTooltip()
    {
        // Killing the tween also stops a pending hide callback from running later.
        _tooltipTween?.Kill();
        if (_floatingTooltip != null && GodotObject.IsInstanceValid(_floatingTooltip))
        {
            _floatingTooltip.Visible = false;
        }
    }

    /// <summary>
    /// Shows a hint at the press point saying whether the cell can be edited or only viewed and how
    /// to copy it, then fades it out. It needs a pressed cell.
    /// </summary>
    private void ShowFloatingTooltip()
    {
        if (_pressedItem == null || _pressedColumn == -1) return;
        if (CanModifyRows() && _pressedColumn == 0)
        {
            _floatingTooltip.Text = Tr("KEY_DELETE_ROW");
            return;
        }

        var visualOffset = GetVisualOffset();
        var columnIndex = _pressedColumn - visualOffset;
        if (columnIndex < 0 || columnIndex >= _columns.Count)
        {
            return;
        }

        var colName = _columns[columnIndex];
        var isId = _identityColumns.Contains(colName);
        
        string mainText = "";
        // Identity columns show a not-editable note in both modes; other cells get a view or edit
        // hint.
        if (IsReadOnly)
        {
             mainText = isId ? Tr("KEY_NOT_EDITABLE") : Tr("KEY_DOUBLE_CLICK_TO_VIEW");
             mainText += "\n";
        }
        else
        {
            mainText = isId ? Tr("KEY_NOT_EDITABLE") : Tr("KEY_DOUBLE_CLICK_TO_EDIT");
            mainText += "\n";
        }

        var os = OS.GetName();
        // Android and iOS get the long-press hint; every other platform gets the keyboard hint.
        var copyHint = (os == "Android" || os == "iOS") ? Tr("KEY_LONG_PRESS_TO_COPY") : Tr("KEY_CTRL_C_TO_COPY");

        _floatingTooltip.Text = mainText + copyHint;
        
        // _touchDownPos is in tree-local coordinates, so the tree's global position is added. The
        // tooltip is top level and placed in global space.
        var globalPos = _tableTree.GlobalPosition + _touchDownPos;
        _floatingTooltip.GlobalPosition = globalPos + new Vector2(15, 15);
        _floatingTooltip.Visible = true;

        // A previous fade is stopped before the opacity is reset, so an older tween cannot hide
        // the new tooltip.
        _tooltipTween?.Kill();
        _tooltipTween = CreateTween();
        _floatingTooltip.Modulate = new Color(1f, 1f, 1f, 1f);
        // Espera 1.5s y desvanece por 2 segundos lentamente
        _tooltipTween.TweenProperty(_floatingTooltip, "modulate", new Color(1f, 1f, 1f, 0f), 2.0f).SetDelay(1.5f);
        // Runs after the fade, about 3.5 s after showing, and hides the fully transparent label.
        _tooltipTween.TweenCallback(Callable.From(() => _floatingTooltip.Visible = false));
    }

    /// <summary>
    /// Copies a cell's text to the clipboard and confirms with an alert. It is called by the
    /// long-press timer with the pressed cell, or by Ctrl+C, which uses the tree selection once the
    /// press fields have been cleared.
    /// </summary>
    private void ExecuteCopy()
    {
        // Set before any check, so even a copy that finds nothing still marks the long press as
        // handled.
        _tableLongPressConsumed = true;
        var item = _pressedItem ?? _tableTree.GetSelected(); 
        int col = _pressedColumn != -1 ? _pressedColumn : _tableTree.GetSelectedColumn();
        if (item != null && col >= 0)
        {
            // The action column holds only the delete glyph, so it is never copied.
            if (CanModifyRows() && col == 0)
            {
                return;
            }

            string text = item.GetText(col) ?? "";
            // Empty cells copy nothing and show no alert, but the tooltip and selection are still
            // cleared below.
            if (!string.IsNullOrEmpty(text))
            {
                DisplayServer.ClipboardSet(text);
                GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_COPIED"), "success");
            }
            // Oculta popup tooltip si aún lo estaba mostrando manualmente
            _floatingTooltip.Visible = false; 
            _tableTree.DeselectAll(); // Limpia selección después de copiar
        }
    }
    
    /// <summary>
    /// Shows the row count and execution time, and adds a read-only notice only when the screen is
    /// editable but no key columns are known.
    /// </summary>
    public void SetStatus(int totalRows, string executionTime)
    {
        if (_lblTableStatus != null)
        {
            var statusText = $"{totalRows} {Tr("KEY_ROWS")}  |  {executionTime}";
            if (!IsReadOnly && _keyColumns.Count == 0)
            {
                statusText += $"  |  {Tr("KEY_TABLE_NO_KEY_READONLY")}";
            }

            _lblTableStatus.Text = statusText;
        }
    }

    /// <summary>
    /// Both conditions must hold: the screen is not read-only and at least one key column is known.
    /// The action column, deleting and saving all depend on this.
    /// </summary>
    private bool CanModifyRows()
    {
        return !IsReadOnly && _keyColumns.Count > 0;
    }

    /// <summary>
    /// Every conversion between tree and data columns calls this at that moment, so it matches the
    /// tree only while IsReadOnly and the key list are as they were at the last SetData.
    /// </summary>
    private int GetVisualOffset()
    {
        return CanModifyRows() ? ActionColumnOffset : 0;
    }

    /// <summary>
    /// Builds a JSON object of key column name to cell text from the row's tree cells, e.g.
    /// {"id":"7"}. It returns an empty string if any key column is missing from _columns; with no
    /// key columns the object is empty.
    /// </summary>
    private string BuildPrimaryKeyJson(TreeItem item)
    {
        var primaryKey = new Dictionary<string, string>();
        var visualOffset = GetVisualOffset();

        foreach (var keyColumn in _keyColumns)
        {
            var columnIndex = _columns.IndexOf(keyColumn);
            if (columnIndex < 0)
            {
                return "";
            }

            var visualIndex = columnIndex + visualOffset;
            // The value comes from the tree text, not from the data passed to SetData, so it
            // includes any edit already saved in the overlay.
            primaryKey[keyColumn] = item.GetText(visualIndex) ?? "";
        }

        return JsonSerializer.Serialize(primaryKey);
    }

    /// <summary>
    /// Emits a delete request for one row with no confirmation step; the row stays in the tree
    /// until the host reloads the data.
    /// </summary>
    private void EmitDeleteForItem(TreeItem item)
    {
        // Repeated here because callers check the column but may reach this after the key list has
        // changed.
        if (!CanModifyRows())
        {
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_TABLE_NO_KEY_READONLY"), "warning");
            return;
        }

        var primaryKeyJson = BuildPrimaryKeyJson(item);
        if (string.IsNullOrWhiteSpace(primaryKeyJson))
        {
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_PRIMARY_KEY_NOT_FOUND"), "error");
            return;
        }

        EmitSignal(SignalName.DeleteRowRequested, primaryKeyJson);
        _tableTree.DeselectAll();
    }
}
