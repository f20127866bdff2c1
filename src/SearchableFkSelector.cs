/*
 * Turns a button into a searchable picker. When pressed, it builds a fresh PopupPanel under the
 * owner control with a search box and a scrolling list of option buttons, and saves the picked
 * option's value in SelectedValue. Setup must run first, because it supplies the owner,
 * placeholder and options and hooks the press handler. Typing refilters the full list and restarts
 * paging, and scrolling near the bottom appends further pages. Picking an option, or opening the
 * picker again, queues the current popup for freeing.
 */
using System;
using System.Collections.Generic;
using Godot;

/// <summary>
/// 表格插入弹窗内的可搜索外键选择器。
/// 用一个普通按钮作为下拉框主体，点击后弹出独立 PopupPanel，
/// 避免在主 UI 根节点下动态生成复杂控件时出现空白或输入被遮挡。
/// </summary>
public partial class SearchableFkSelector : Button
{
    /// <summary>
    /// Number of option buttons added per AppendNextPage call, so a fresh filter shows at most this
    /// many until the user scrolls down.
    /// </summary>
    private const int PageSize = 20;

    /// <summary>
    /// Parent that receives each new popup; BuildPopup calls AddChild on it without a null check,
    /// so it must be set before the button is pressed.
    /// </summary>
    private Control _owner;
    private PopupPanel _popup;
    private LineEdit _searchBox;
    private ScrollContainer _scroll;
    private VBoxContainer _itemsBox;
    private Label _emptyLabel;
    private List<TableInsertForeignKeyOption> _allOptions = new();
    /// <summary>
    /// Matches for the current query, cleared and refilled in place by FilterOptions; paging
    /// indexes into this list.
    /// </summary>
    private List<TableInsertForeignKeyOption> _filteredOptions = new();
    /// <summary>
    /// How many entries of _filteredOptions already have buttons, which is the index where the next
    /// page starts; the extra empty choice is not counted.
    /// </summary>
    private int _renderedCount;
    private string _placeholder = "";
    /// <summary>
    /// Trimmed, lowercased query; AppendNextPage reads it to decide whether to offer the empty
    /// choice.
    /// </summary>
    private string _currentQuery = "";
    private bool _allowEmpty;

    /// <summary>
    /// 当前选中的实际插入值。
    /// </summary>
    public string SelectedValue { get; private set; } = "";

    /// <summary>
    /// 初始化选择器，并绑定父节点、提示文字、候选项和是否允许空值。
    /// </summary>
    public void Setup(Control owner, string placeholder, List<TableInsertForeignKeyOption> options, bool allowEmpty)
    {
        _owner = owner;
        _placeholder = placeholder ?? "";
        _allowEmpty = allowEmpty;
        // A null options list becomes empty, so filtering and paging never see null.
        _allOptions = options ?? new List<TableInsertForeignKeyOption>();
        _filteredOptions = new List<TableInsertForeignKeyOption>(_allOptions);

        Text = _placeholder;
        ClipText = true;
        TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        Alignment = HorizontalAlignment.Left;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        CustomMinimumSize = new Vector2(0, 38);
        FocusMode = FocusModeEnum.All;

        // Each press goes through OpenSelector, which rebuilds the popup from scratch rather than
        // reusing an old one.
        Pressed += OpenSelector;
        ApplySelectorButtonStyle();
    }

    private void OpenSelector()
    {
        _owner?.GetViewport()?.GuiReleaseFocus();
        GrabFocus();
        // Closing first frees any earlier popup, so only one exists at a time.
        CloseSelector();
        BuildPopup();
        // Filtering with an empty string resets the query and paging and renders the first page
        // into the new list.
        FilterOptions("");
        // Must follow BuildPopup, because it writes the position and size of the freshly created
        // _popup.
        PositionPopup();
        _popup.Popup();
        // Deferred, so the search box takes focus after the current call has finished and the
        // popup is showing.
        _searchBox.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void BuildPopup()
    {
        _popup = new PopupPanel();
        _popup.TransparentBg = true;
        _popup.Exclusive = false;
        // The popup's own panel is fully transparent, so only the inner rounded white box below is
        // visible.
        _popup.AddThemeStyleboxOverride("panel", CreateStyle("#FFFFFF00", "#FFFFFF00", 10, 0, 0));
        _owner.AddChild(_popup);

        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride("panel", CreateStyle("#FFFFFF", "#DDE3EA", 10, 12, 12));
        _popup.AddChild(panel);

        var root = new VBoxContainer();
        root.AddThemeConstantOverride("separation", 8);
        panel.AddChild(root);

        _searchBox = new LineEdit
        {
            PlaceholderText = Tr("KEY_SEARCH"),
            CustomMinimumSize = new Vector2(0, 38),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        ApplyLineEditStyle(_searchBox);
        _searchBox.TextChanged += FilterOptions;
        root.AddChild(_searchBox);

        _scroll = new ScrollContainer
        {
            CustomMinimumSize = new Vector2(0, 260),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto
        };
        root.AddChild(_scroll);

        _itemsBox = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _itemsBox.AddThemeConstantOverride("separation", 4);
        _scroll.AddChild(_itemsBox);

        // Created but not attached here; AppendNextPage adds it only when nothing matches.
        _emptyLabel = new Label
        {
            Text = Tr("KEY_NO_DATA"),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        _emptyLabel.AddThemeColorOverride("font_color", new Color("#64748B"));
        _emptyLabel.AddThemeFontSizeOverride("font_size", 14);

        // Deferred; ConnectScrollBar returns early if the scroll container has been freed by then.
        CallDeferred(nameof(ConnectScrollBar));
    }

    private void PositionPopup()
    {
        var viewportSize = GetViewport().GetVisibleRect().Size;
        // Example: button 200 wide in a 1280x720 viewport gives width clamp(200, 260, 520) = 260
        // and height min(340, 672) = 340.
        var width = Mathf.Clamp(Size.X, 260f, Mathf.Min(520f, viewportSize.X - 24f));
        var height = Mathf.Min(340f, viewportSize.Y - 48f);
        var pos = GlobalPosition + new Vector2(0, Size.Y + 4f);

        if (pos.X + width > viewportSize.X - 12f)
            pos.X = viewportSize.X - width - 12f;
        // Flips the popup above the button when it would run off the bottom. Example: button at
        // y=500, 40 tall, puts pos.Y at 544, and 544+340 > 708, so pos.Y = max(12, 500-340-4) =
        // 156.
        if (pos.Y + height > viewportSize.Y - 12f)
            pos.Y = Mathf.Max(12f, GlobalPosition.Y - height - 4f);

        _popup.Position = new Vector2I((int)pos.X, (int)pos.Y);
        _popup.Size = new Vector2I((int)width, (int)height);
    }

    private void ConnectScrollBar()
    {
        if (_scroll == null || !GodotObject.IsInstanceValid(_scroll))
            return;

        var vscroll = _scroll.GetVScrollBar();
        if (vscroll != null)
            vscroll.ValueChanged += _ => LoadMoreIfNeeded();
    }

    private void FilterOptions(string text)
    {
        var query = (text ?? "").Trim().ToLower();
        _currentQuery = query;
        _filteredOptions.Clear();
        foreach (var option in _allOptions)
        {
            // Matching is case-insensitive on value and display text joined by a space. Example:
            // value "42" with display "Alice" gives "42 alice", which matches "ali" or "2 a".
            var source = (option.Value + " " + option.DisplayText).ToLower();
            if (string.IsNullOrWhiteSpace(query) || source.Contains(query))
                _filteredOptions.Add(option);
        }

        // Paging is reset so AppendNextPage starts again from index 0 of the new matches.
        _renderedCount = 0;
        ClearItems();
        AppendNextPage();
    }

    private void ClearItems()
    {
        // GetChildren returns an array, so removing children inside the loop does not disturb the
        // iteration.
        foreach (Node child in _itemsBox.GetChildren())
        {
            _itemsBox.RemoveChild(child);
            // The empty label is reused by AppendNextPage, so it is only detached.
            if (child != _emptyLabel) child.QueueFree();
        }
    }

    private void AppendNextPage()
    {
        // With no matches, only the empty label shows and _renderedCount stays 0; if the options
        // list itself is empty, the empty choice is not offered either.
        if (_filteredOptions.Count == 0)
        {
            if (_emptyLabel.GetParent() == null)
                _itemsBox.AddChild(_emptyLabel);
            return;
        }

        if (_emptyLabel.GetParent() != null)
            _itemsBox.RemoveChild(_emptyLabel);

        // The empty choice appears only on the first page of an unfiltered list; it inserts "" and
        // shows the placeholder.
        if (_allowEmpty && _renderedCount == 0 && string.IsNullOrWhiteSpace(_currentQuery))
        {
            AddOptionButton(new TableInsertForeignKeyOption
            {
                Value = "",
                DisplayText = _placeholder
            });
        }

        // Example: 45 matches with 40 rendered gives end = min(60, 45) = 45, so the last page adds
        // 5 buttons.
        int end = Mathf.Min(_renderedCount + PageSize, _filteredOptions.Count);
        for (int i = _renderedCount; i < end; i++)
            AddOptionButton(_filteredOptions[i]);
        _renderedCount = end;
    }

    private void LoadMoreIfNeeded()
    {
        if (_scroll == null || _renderedCount >= _filteredOptions.Count)
            return;

        var vscroll = _scroll.GetVScrollBar();
        if (vscroll == null)
            return;

        // Loads when the bottom of the visible window is within 12 units of the end. Example:
        // MaxValue 800, Page 260, Value 530 gives 790 >= 788.
        if (vscroll.Value + vscroll.Page >= vscroll.MaxValue - 12)
            AppendNextPage();
    }

    private void SelectOption(TableInsertForeignKeyOption option)
    {
        SelectedValue = option.Value;
        // An empty value shows the placeholder again, whatever DisplayText the option carries.
        Text = string.IsNullOrWhiteSpace(option.Value) ? _placeholder : option.DisplayText;
        TooltipText = Text;
        CloseSelector();
    }

    private void AddOptionButton(TableInsertForeignKeyOption option)
    {
        var button = new Button
        {
            Text = option.DisplayText,
            TooltipText = option.DisplayText,
            ClipText = true,
            TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
            Alignment = HorizontalAlignment.Left,
            CustomMinimumSize = new Vector2(0, 36),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        ApplyItemButtonStyle(button);
        // The lambda captures this option, so each button selects its own entry.
        button.Pressed += () => SelectOption(option);
        _itemsBox.AddChild(button);
    }

    private void CloseSelector()
    {
        if (_popup != null && GodotObject.IsInstanceValid(_popup))
            _popup.QueueFree();
        // QueueFree only frees at frame end; clearing the field right away makes later calls skip
        // the dying popup.
        _popup = null;
        // The empty label goes with the popup only while attached; a detached one is freed here.
        if (_emptyLabel != null && GodotObject.IsInstanceValid(_emptyLabel) && _emptyLabel.GetParent() == null)
            _emptyLabel.QueueFree();
    }

    /// <summary>
    /// Text color stays the same in every state; only the border and background mark hover, press
    /// and focus.
    /// </summary>
    private void ApplySelectorButtonStyle()
    {
        AddThemeFontSizeOverride("font_size", 14);
        AddThemeColorOverride("font_color", new Color("#1F2937"));
        AddThemeColorOverride("font_hover_color", new Color("#1F2937"));
        AddThemeColorOverride("font_pressed_color", new Color("#1F2937"));
        AddThemeColorOverride("font_focus_color", new Color("#1F2937"));
        AddThemeColorOverride("font_disabled_color", new Color("#94A3B8"));
        AddThemeStyleboxOverride("normal", CreateStyle("#FFFFFF", "#DDE3EA", 8, 10, 8));
        AddThemeStyleboxOverride("hover", CreateStyle("#FFFFFF", "#BFD7FF", 8, 10, 8));
        AddThemeStyleboxOverride("pressed", CreateStyle("#EFF6FF", "#2348B8", 8, 10, 8));
        AddThemeStyleboxOverride("focus", CreateStyle("#FFFFFF", "#2348B8", 8, 10, 8));
        AddThemeStyleboxOverride("disabled", CreateStyle("#F1F5F9", "#E2E8F0", 8, 10, 8));
    }

    private void ApplyLineEditStyle(LineEdit lineEdit)
    {
        lineEdit.AddThemeFontSizeOverride("font_size", 14);
        lineEdit.AddThemeColorOverride("font_color", new Color("#1F2937"));
        lineEdit.AddThemeColorOverride("font_placeholder_color", new Color("#94A3B8"));
        lineEdit.AddThemeColorOverride("caret_color", new Color("#94A3B8"));
        lineEdit.AddThemeColorOverride("selection_color", new Color("#DBEAFE"));
        lineEdit.AddThemeStyleboxOverride("normal", CreateStyle("#FFFFFF", "#DDE3EA", 8, 10, 8));
        lineEdit.AddThemeStyleboxOverride("hover", CreateStyle("#FFFFFF", "#BFD7FF", 8, 10, 8));
        lineEdit.AddThemeStyleboxOverride("focus", CreateStyle("#FFFFFF", "#2348B8", 8, 10, 8));
    }

    private void ApplyItemButtonStyle(Button button)
    {
        // Item buttons take no focus, so clicking one leaves keyboard focus where it was.
        button.FocusMode = FocusModeEnum.None;
        button.AddThemeFontSizeOverride("font_size", 14);
        button.AddThemeColorOverride("font_color", new Color("#1F2937"));
        button.AddThemeColorOverride("font_hover_color", new Color("#2348B8"));
        button.AddThemeColorOverride("font_pressed_color", new Color("#19368F"));
        button.AddThemeStyleboxOverride("normal", CreateStyle("#FFFFFF", "#FFFFFF", 8, 10, 7));
        button.AddThemeStyleboxOverride("hover", CreateStyle("#EFF6FF", "#BFD7FF", 8, 10, 7));
        button.AddThemeStyleboxOverride("pressed", CreateStyle("#DBEAFE", "#2348B8", 8, 10, 7));
    }

    /// <summary>
    /// Builds a flat box with a 1px border and the given corner radius; horizontalMargin pads the
    /// left and right, verticalMargin the top and bottom. Colors are hex strings, and an
    /// eight-digit form such as "#FFFFFF00" carries alpha.
    /// </summary>
    private StyleBoxFlat CreateStyle(
        string bgColor,
        string borderColor,
        int radius,
        int horizontalMargin,
        int verticalMargin)
    {
        var style = new StyleBoxFlat
        {
            BgColor = new Color(bgColor),
            BorderColor = new Color(borderColor)
        };
        style.SetBorderWidthAll(1);
        style.SetCornerRadiusAll(radius);
        style.SetContentMargin(Side.Left, horizontalMargin);
        style.SetContentMargin(Side.Right, horizontalMargin);
        style.SetContentMargin(Side.Top, verticalMargin);
        style.SetContentMargin(Side.Bottom, verticalMargin);
        return style;
    }
}
