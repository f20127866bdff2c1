/*
 * Runs a SQL editing screen around a Godot CodeEdit, with a search bar, a replace bar that can be
 * shown or hidden, and a file bar holding a file name field and an execute button. _Ready looks up
 * the scene's child nodes, wires events, styles the controls, and then applies any code or
 * template that arrived earlier through SetCodeData or SetTemplate. Search, select-all and
 * replace-next all go through TextEdit.Search, and FindNext is the shared step that moves the
 * selection to one match. Bar layouts and the minimap width are recomputed on each viewport
 * resize, and the minimap widens while pressed and narrows again on a timer.
 */
using Godot;
using System;
using System.Text.RegularExpressions;

public partial class CodeViewerScreen : Control
{
    private CodeEdit _txtCode;
    private HFlowContainer _searchBar;
    private HFlowContainer _replaceBar;
    private HFlowContainer _fileBar;
    private LineEdit _txtSearch;
    private LineEdit _txtReplace;
    private LineEdit _txtFileName;
    private Button _btnPrev;
    private Button _btnNext;
    private Button _btnSelectAll;
    private Button _btnToggleReplace;
    private Button _btnReplaceNext;
    private Button _btnReplaceAll;
    private Button _btnExecute;

    /// <summary>
    /// One-shot timer created in SetupSqlHighlighting; when it fires it collapses the minimap, so
    /// starting it after a release delays the collapse.
    /// </summary>
    private Timer _minimapCollapseTimer;
    /// <summary>
    /// Translucent overlay placed over the minimap strip. It ignores the mouse, so clicks and drags
    /// still reach the editor underneath.
    /// </summary>
    private ColorRect _minimapVeil;
    /// <summary>
    /// Last state passed to SetCodeMinimapExpanded. The input handler reads it to keep the minimap
    /// wide during a drag that leaves the hit zone, and the layout pass reads it to reapply the
    /// same state.
    /// </summary>
    private bool _minimapExpanded = false;

    /// <summary>
    /// Raised only by the execute button. The screen itself runs nothing; a listener decides what
    /// executing means.
    /// </summary>
    [Signal] public delegate void ExecuteRequestedEventHandler();

    public override void _Ready()
    {
		// Every node path below is relative to this control, so renaming or moving a node in the
		// scene makes GetNode throw here.
		_txtCode = GetNode<CodeEdit>("MarginContainer/VBoxContainer/TxtCode");
        _searchBar = GetNode<HFlowContainer>("MarginContainer/VBoxContainer/SearchBar");
        _replaceBar = GetNode<HFlowContainer>("MarginContainer/VBoxContainer/ReplaceBar");
        _txtSearch = GetNode<LineEdit>("MarginContainer/VBoxContainer/SearchBar/TxtSearch");
        _btnPrev = GetNode<Button>("MarginContainer/VBoxContainer/SearchBar/BtnPrev");
        _btnNext = GetNode<Button>("MarginContainer/VBoxContainer/SearchBar/BtnNext");
        _btnSelectAll = GetNode<Button>("MarginContainer/VBoxContainer/SearchBar/BtnSelectAll");
        _btnToggleReplace = GetNode<Button>("MarginContainer/VBoxContainer/SearchBar/BtnToggleReplace");

        _txtReplace = GetNode<LineEdit>("MarginContainer/VBoxContainer/ReplaceBar/TxtReplace");
        _btnReplaceNext = GetNode<Button>("MarginContainer/VBoxContainer/ReplaceBar/BtnReplaceNext");
        _btnReplaceAll = GetNode<Button>("MarginContainer/VBoxContainer/ReplaceBar/BtnReplaceAll");

        _txtFileName = GetNode<LineEdit>("MarginContainer/VBoxContainer/FileBar/TxtFileName");
        _btnExecute = GetNode<Button>("MarginContainer/VBoxContainer/FileBar/BtnExecute");
        _fileBar = GetNode<HFlowContainer>("MarginContainer/VBoxContainer/FileBar");

        _btnPrev.Text = "\uF137";
        _btnNext.Text = "\uF138";
        _btnToggleReplace.Text = "\uF13A";
        _btnExecute.Text = "\uF04B";
        _btnExecute.TooltipText = Tr("KEY_EXECUTE");

        // Each handler must be attached after the lookups above, because they all read these
        // fields.
        _btnExecute.Pressed += () => EmitSignal(SignalName.ExecuteRequested);
        _txtSearch.TextChanged += OnTxtSearchTextChanged;
        _btnPrev.Pressed += OnBtnPrevPressed;
        _btnNext.Pressed += OnBtnNextPressed;
        _btnSelectAll.Pressed += OnBtnSelectAllPressed;
        _btnToggleReplace.Pressed += OnBtnToggleReplacePressed;
        _btnReplaceNext.Pressed += OnBtnReplaceNextPressed;
        _btnReplaceAll.Pressed += OnBtnReplaceAllPressed;
        ApplyToolbarStyles();
        // A resize recomputes all bar layouts. The deferred call runs the first layout after the
        // containers have a real size; before that, GetUsableWidth falls back to this control's
        // width.
        GetViewport().SizeChanged += UpdateFlowBarsLayout;
        CallDeferred(nameof(UpdateFlowBarsLayout));

        // Must run before any pending code is applied, because it also creates the minimap timer
        // and veil that later input relies on.
        SetupSqlHighlighting();

        // A template wins over plain pending code. Both flags are cleared because SetTemplate
        // stored its code in the same _pendingCode field.
        if (_hasPendingTemplate)
        {
            ApplyTemplate(_pendingCode, _pendingSelectText);
            _hasPendingTemplate = false;
            _hasPendingCode = false;
        }
        else if (_hasPendingCode)
        {
            _txtCode.Text = _pendingCode;
            _hasPendingCode = false;
        }
    }

    /// <summary>
    /// Drops the viewport subscription, so a resize after this node leaves the tree no longer calls
    /// into it.
    /// </summary>
    public override void _ExitTree()
    {
        if (GetViewport() != null)
        {
            GetViewport().SizeChanged -= UpdateFlowBarsLayout;
        }
    }

    /// <summary>
    /// Can be called before _Ready. In that case the code is only stored, and _Ready writes it into
    /// the editor once the node references exist.
    /// </summary>
    public void SetCodeData(string sqlCode)
    {
        if (_txtCode == null)
        {
            _pendingCode = sqlCode;
            _hasPendingCode = true;
            return;
        }
        _txtCode.Text = sqlCode;
    }

    /// <summary>
    /// Reads the editor directly, so it needs _Ready to have run; unlike SetCodeData it has no
    /// pending fallback.
    /// </summary>
    public string GetCodeData()
    {
        return _txtCode.Text;
    }

    /// <summary>
    /// Holding area for calls made before _Ready. _pendingCode is shared by SetCodeData and
    /// SetTemplate, so the later of the two calls decides the text.
    /// </summary>
    private string _pendingCode = "";
    private string _pendingSelectText = "";
    private bool _hasPendingCode = false;
    private bool _hasPendingTemplate = false;

    /// <summary>
    /// Besides colors and keyword highlighting, this sets up the minimap machinery: the collapse
    /// timer, the veil and the input hook. It ends by collapsing the minimap so the veil starts
    /// sized and placed.
    /// </summary>
    private void SetupSqlHighlighting()
    {
        _txtCode.AddThemeColorOverride("font_color", new Color("#111827"));
        _txtCode.AddThemeColorOverride("font_readonly_color", new Color("#111827"));
        _txtCode.AddThemeColorOverride("caret_color", new Color("#94A3B8"));
        _txtCode.AddThemeConstantOverride("caret_width", 1);
        _txtCode.Set("caret_blink", true);
        _txtCode.Set("caret_blink_interval", 0.55f);
        _txtCode.AddThemeColorOverride("selection_color", new Color("#DBEAFE"));
        _txtCode.AddThemeColorOverride("current_line_color", new Color("#F8FAFC"));
        _txtCode.AddThemeColorOverride("line_number_color", new Color("#94A3B8"));
        _txtCode.AddThemeColorOverride("safe_line_number_color", new Color("#64748B"));
        _txtCode.AddThemeColorOverride("word_highlighted_color", new Color("#E0EAFF"));
        _txtCode.AddThemeColorOverride("search_result_color", new Color("#BFDBFE"));
        _txtCode.AddThemeColorOverride("search_result_border_color", new Color("#2348B8"));

        var highlighter = new CodeHighlighter();
        highlighter.NumberColor = new Color("#B45309");
        highlighter.SymbolColor = new Color("#334155");
        highlighter.FunctionColor = new Color("#2563EB");
        highlighter.MemberVariableColor = new Color("#7C3AED");

        // The last argument is line_only. Quoted strings and block comments may span lines, while
        // a region opened by two dashes with an empty end marker runs to the end of its line.
        highlighter.AddColorRegion("'", "'", new Color("#15803D"), false);
        highlighter.AddColorRegion("\"", "\"", new Color("#15803D"), false);
        highlighter.AddColorRegion("--", "", new Color("#64748B"), true);
        highlighter.AddColorRegion("/*", "*/", new Color("#64748B"), false);

        string[] keywords = {
            "SELECT", "DISTINCT", "FROM", "WHERE", "INSERT", "INTO", "VALUES", "UPDATE", "DELETE", "CREATE", "ALTER", "DROP", "TRUNCATE", "TABLE", "DATABASE", "SCHEMA", "VIEW", "PROCEDURE", "FUNCTION", "TRIGGER", "INDEX", "AS", "INNER", "JOIN", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "ON", "AND", "OR", "NOT", "IS", "NULL", "BETWEEN", "EXISTS", "CASE", "WHEN", "THEN", "ELSE", "END", "TOP", "PERCENT", "LIMIT", "OFFSET", "EXEC", "EXECUTE", "GO", "BEGIN", "COMMIT", "ROLLBACK", "TRANSACTION", "IF", "WHILE", "RETURN", "DECLARE", "SET", "ORDER", "BY", "GROUP", "HAVING", "IN", "LIKE", "UNION", "ALL", "ANY", "NOLOCK", "WITH", "PRIMARY", "FOREIGN", "KEY", "REFERENCES", "CONSTRAINT", "DEFAULT", "UNIQUE", "CHECK", "IDENTITY", "AUTO_INCREMENT", "CASCADE", "RESTRICT", "NO", "ACTION"
        };
        var keywordColor = new Color("#2348B8");
        
        string[] dataTypesAndFuncs = {
            "CHAR", "NCHAR", "VARCHAR", "NVARCHAR", "TEXT", "NTEXT", "LONGTEXT",
            "TINYINT", "SMALLINT", "INT", "INTEGER", "BIGINT", "BIT", "BOOL", "BOOLEAN",
            "DECIMAL", "NUMERIC", "MONEY", "SMALLMONEY", "FLOAT", "REAL", "DOUBLE",
            "DATE", "TIME", "DATETIME", "DATETIME2", "SMALLDATETIME", "TIMESTAMP", "YEAR",
            "BINARY", "VARBINARY", "IMAGE", "BLOB", "LONGBLOB", "UNIQUEIDENTIFIER", "UUID",
            "JSON", "XML", "CONVERT", "CAST", "ISNULL", "IFNULL", "NULLIF", "COALESCE",
            "MAX", "MIN", "SUM", "COUNT", "AVG", "ROUND", "ABS", "GETDATE", "GETUTCDATE",
            "NOW", "CURDATE", "CURTIME", "DATEADD", "DATEDIFF", "YEAR", "MONTH", "DAY",
            "LEN", "LENGTH", "LOWER", "UPPER", "LTRIM", "RTRIM", "TRIM", "SUBSTRING",
            "CONCAT", "REPLACE", "COLLATE"
        };
        var dataTypeColor = new Color("#0F766E");

        // Each word is registered both in its listed uppercase form and in lowercase. For example,
        // SELECT and select both get the keyword color.
        foreach (var word in keywords)
        {
            highlighter.AddKeywordColor(word, keywordColor);
            highlighter.AddKeywordColor(word.ToLower(), keywordColor);
        }

        foreach (var word in dataTypesAndFuncs)
        {
            highlighter.AddKeywordColor(word, dataTypeColor);
            highlighter.AddKeywordColor(word.ToLower(), dataTypeColor);
        }

        _txtCode.SyntaxHighlighter = highlighter;
        _txtCode.Set("highlight_all_occurrences", false);
        _txtCode.Set("wrap_mode", 1); // 折り返し有効化
        _txtCode.Set("autowrap_mode", 2);
        _txtCode.Set("indent_wrapped_lines", true);
        _txtCode.Set("scroll_horizontal", 0); // 常に左寄せ
        _txtCode.Set("minimap_draw", true);
        _txtCode.GuiInput += OnCodeEditorGuiInput;
        // A release starts this timer, so the minimap stays wide for 1.2 seconds after the pointer
        // lets go.
        _minimapCollapseTimer = new Timer { OneShot = true, WaitTime = 1.2 };
        _minimapCollapseTimer.Timeout += () => SetCodeMinimapExpanded(false);
        AddChild(_minimapCollapseTimer);
        _minimapVeil = new ColorRect { MouseFilter = Control.MouseFilterEnum.Ignore, ZIndex = 20 };
        _txtCode.AddChild(_minimapVeil);
        SetCodeMinimapExpanded(false);
        // Deferred because the editor's scroll bars are hidden only after the current setup pass
        // has finished.
        CallDeferred(nameof(ConfigureCodeEditorScrollbars));
    }

    private void ConfigureCodeEditorScrollbars()
    {
        // CodeEdit/TextEdit の横スクロールハンドルとミニマップ縦スクロールハンドルは
        // ミニマップ領域を覆い、視認性を悪化させていたため、挙動を残したまま描画を隠す
        var hScrollBar = _txtCode.GetHScrollBar();
        var vScrollBar = _txtCode.GetVScrollBar();

        HideCodeEditorScrollbar(hScrollBar);
        HideCodeEditorScrollbar(vScrollBar);
    }

    /// <summary>
    /// Besides hiding the bar, this makes it ignore the mouse, have no minimum size and draw fully
    /// transparent. The bar is still used internally for scrolling; only its drawing and hit area
    /// are removed.
    /// </summary>
    private void HideCodeEditorScrollbar(Control scrollBar)
    {
        if (scrollBar == null) return;
        scrollBar.Visible = false;
        scrollBar.MouseFilter = Control.MouseFilterEnum.Ignore;
        scrollBar.CustomMinimumSize = Vector2.Zero;
        scrollBar.SelfModulate = new Color(1f, 1f, 1f, 0f);
    }

    /// <summary>
    /// Presses, releases, motion with the left button held, touches and drags are all routed here.
    /// Within each branch the expand call comes before Start, and the order matters:
    /// SetCodeMinimapExpanded stops the timer, so reversing the two would cancel the collapse right
    /// away.
    /// </summary>
    private void OnCodeEditorGuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mouseButtonInput && mouseButtonInput.ButtonIndex == MouseButton.Left)
        {
            if (IsInsideMinimapZone(mouseButtonInput.Position))
            {
                SetCodeMinimapExpanded(true);
                if (!mouseButtonInput.Pressed)
                {
                    _minimapCollapseTimer.Start();
                }
            }
            else if (!mouseButtonInput.Pressed && _minimapExpanded)
            {
                _minimapCollapseTimer.Start();
            }
        }
        else if (@event is InputEventMouseMotion mouseMotionInput &&
                 mouseMotionInput.ButtonMask.HasFlag(MouseButtonMask.Left))
        {
            // Once expanded, a drag keeps it wide even after leaving the zone. Each call also
            // stops a pending collapse timer.
            if (_minimapExpanded || IsInsideMinimapZone(mouseMotionInput.Position))
            {
                SetCodeMinimapExpanded(true);
            }
        }
        else if (@event is InputEventScreenTouch screenTouchInput)
        {
            if (IsInsideMinimapZone(screenTouchInput.Position))
            {
                SetCodeMinimapExpanded(true);
                if (!screenTouchInput.Pressed)
                {
                    _minimapCollapseTimer.Start();
                }
            }
            else if (!screenTouchInput.Pressed && _minimapExpanded)
            {
                _minimapCollapseTimer.Start();
            }
        }
        else if (@event is InputEventScreenDrag screenDragInput)
        {
            if (_minimapExpanded || IsInsideMinimapZone(screenDragInput.Position))
            {
                SetCodeMinimapExpanded(true);
            }
        }
    }

    /// <summary>
    /// The hit zone is a strip along the editor's right edge, and only the X coordinate is tested.
    /// On mobile the strip is 28 wide even while the drawn minimap is 12. For example, with a
    /// 400-wide editor, any X of 372 or more counts.
    /// </summary>
    private bool IsInsideMinimapZone(Vector2 localPosition)
    {
        float minimapHitWidth = IsMobilePlatform() ? 28f : GetDesktopMinimapWidth();
        return localPosition.X >= _txtCode.Size.X - minimapHitWidth;
    }

    private void SetCodeMinimapExpanded(bool expanded)
    {
        if (_txtCode == null) return;
        _minimapExpanded = expanded;
        _minimapCollapseTimer?.Stop();

        // Only mobile changes the width: 56 when expanded and 12 when collapsed. On desktop the
        // width stays the same, and expanding only lightens the veil.
        int minimapWidth = IsMobilePlatform() ? (expanded ? 56 : 12) : GetDesktopMinimapWidth();
        _txtCode.Set("minimap_width", minimapWidth);
        UpdateMinimapVeil(minimapWidth, expanded);
    }

    /// <summary>
    /// Falls back to the viewport width while the editor reference is missing. For example, an
    /// editor 1300 wide gets 96, and one 1000 wide gets 78.
    /// </summary>
    private int GetDesktopMinimapWidth()
    {
        float editorWidth = _txtCode != null ? _txtCode.Size.X : GetViewportRect().Size.X;
        return editorWidth >= 1200f ? 96 : 78;
    }

    private void UpdateMinimapVeil(int minimapWidth, bool active)
    {
        if (_minimapVeil == null || _txtCode == null) return;
        // The veil is anchored to the editor's right edge and covers its full height; Max keeps X
        // at 0 or more when the editor is narrower than the minimap. A lower alpha, used when
        // active, lets more of the minimap show through.
        _minimapVeil.Position = new Vector2(Mathf.Max(0f, _txtCode.Size.X - minimapWidth), 0f);
        _minimapVeil.Size = new Vector2(minimapWidth, _txtCode.Size.Y);
        float alpha = IsMobilePlatform() ? (active ? 0.22f : 0.58f) : (active ? 0.18f : 0.38f);
        _minimapVeil.Color = new Color(1f, 1f, 1f, alpha);
    }

    private bool IsMobilePlatform()
    {
        string os = OS.GetName();
        return os == "Android" || os == "iOS";
    }

    public void OnTxtSearchTextChanged(string newText)
    {
        // The search text is updated even when empty, which lets the editor drop its match marks
        // when the field is cleared.
        _txtCode.SetSearchText(newText);
        if (!string.IsNullOrEmpty(newText))
        {
            // Typing searches again from the start of the selected match, so a text that still
            // matches at that spot keeps it instead of moving on to a later one.
            if (_txtCode.HasSelection())
            {
                // The column is read before the caret moves because moving the caret can change
                // the selection.
                int fromColumn = _txtCode.GetSelectionFromColumn();
                _txtCode.SetCaretLine(_txtCode.GetSelectionFromLine());
                _txtCode.SetCaretColumn(fromColumn);
                _txtCode.Deselect();
            }
            FindNext(newText, true);
        }
    }

    public void OnBtnPrevPressed() => FindNext(_txtSearch.Text, false);
    public void OnBtnNextPressed() => FindNext(_txtSearch.Text, true);

    /// <summary>
    /// Selects every match using multiple carets: the first match uses caret 0 and each further
    /// match gets a new caret. Each search resumes just after the previous match. A result equal to
    /// or before the last match means the search has come back around the text, and that ends the
    /// loop.
    /// </summary>
    public void OnBtnSelectAllPressed()
    {
        string searchText = _txtSearch.Text;
        if (string.IsNullOrEmpty(searchText)) return;

        // Clears carets left from an earlier select-all, so caret 0 is the only one before new
        // carets are added.
        _txtCode.RemoveSecondaryCarets();
        int line = 0;
        int column = 0;
        int caretIndex = 0;
        bool firstFound = true;
        int lastFoundLine = -1;
        int lastFoundColumn = -1;

        while (true)
        {
            var res = _txtCode.Search(searchText, 0, line, column);
            // Flags 0 leave out MatchCase, so matching ignores case, like the replace paths do.
            if (res.X == -1 || res.Y == -1 || (res.Y == lastFoundLine && res.X == lastFoundColumn) || (lastFoundLine != -1 && (res.Y < lastFoundLine || (res.Y == lastFoundLine && res.X < lastFoundColumn))))
            {
                break;
            }

            lastFoundLine = res.Y;
            lastFoundColumn = res.X;

            if (firstFound)
            {
                _txtCode.SetCaretLine(res.Y);
                _txtCode.SetCaretColumn(res.X + searchText.Length);
                _txtCode.Select(res.Y, res.X, res.Y, res.X + searchText.Length, 0);
                firstFound = false;
            }
            else
            {
                caretIndex = _txtCode.AddCaret(res.Y, res.X + searchText.Length);
                _txtCode.Select(res.Y, res.X, res.Y, res.X + searchText.Length, caretIndex);
            }

            line = res.Y;
            column = res.X + searchText.Length;
        }
		
        // Moves focus into the editor so the multi-caret selection can be typed over right away.
        _txtCode.GrabFocus();
    }

    public void OnBtnToggleReplacePressed()
    {
        _replaceBar.Visible = !_replaceBar.Visible;
        // The button caption switches with visibility so it reflects the bar's state; the layout
        // is redone deferred, after the container has reacted to the change.
        _btnToggleReplace.Text = _replaceBar.Visible ? "\uF139" : "\uF13A";
        CallDeferred(nameof(UpdateFlowBarsLayout));
    }

    private void UpdateFlowBarsLayout()
    {
        UpdateSearchBarLayout();
        UpdateReplaceBarLayout();
        UpdateFileBarLayout();
        // Reapplies the current minimap state because the desktop width depends on the editor
        // width, which may have just changed. It also hides the scroll bars again in case a resize
        // brought them back.
        SetCodeMinimapExpanded(_minimapExpanded);
        CallDeferred(nameof(ConfigureCodeEditorScrollbars));
    }

    private void UpdateSearchBarLayout()
    {
        if (_searchBar == null || _txtSearch == null) return;

        float usableWidth = GetUsableWidth(_searchBar);
        float gap = 8f;
        _searchBar.AddThemeConstantOverride("h_separation", (int)gap);
        _searchBar.AddThemeConstantOverride("v_separation", 8);

        SetFlowFill(_txtSearch);
        SetFlowFill(_btnPrev);
        SetFlowFill(_btnNext);
        SetFlowFill(_btnSelectAll);
        SetFlowFill(_btnToggleReplace);
        _txtSearch.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

        // Narrow case: the field takes the full row, and the four buttons share the next row. For
        // example, at width 400, each button gets Floor((400 - 24) / 4) = 94.
        if (usableWidth < 460f)
        {
            _txtSearch.CustomMinimumSize = new Vector2(usableWidth, 52f);
            float width = Mathf.Floor((usableWidth - gap * 3f) / 4f);
            SetMinWidth(_btnPrev, width, 52f);
            SetMinWidth(_btnNext, width, 52f);
            SetMinWidth(_btnSelectAll, width, 52f);
            SetMinWidth(_btnToggleReplace, width, 52f);
            return;
        }

        // Wide case: fixed button widths, with 720 as the step between the medium and large sizes.
        // The field's minimum width is reset to 0 and ExpandFill lets it take what is left on the
        // row.
        float iconWidth = usableWidth < 720f ? 56f : 72f;
        float selectWidth = usableWidth < 720f ? 164f : 230f;
        SetMinWidth(_btnPrev, iconWidth, 52f);
        SetMinWidth(_btnNext, iconWidth, 52f);
        SetMinWidth(_btnSelectAll, selectWidth, 52f);
        SetMinWidth(_btnToggleReplace, iconWidth, 52f);
        _txtSearch.CustomMinimumSize = new Vector2(0f, 52f);
    }

    private void UpdateReplaceBarLayout()
    {
        if (_replaceBar == null || _txtReplace == null) return;

        float usableWidth = GetUsableWidth(_replaceBar);
        float gap = 8f;
        _replaceBar.AddThemeConstantOverride("h_separation", (int)gap);
        _replaceBar.AddThemeConstantOverride("v_separation", 8);

        SetFlowFill(_txtReplace);
        SetFlowFill(_btnReplaceNext);
        SetFlowFill(_btnReplaceAll);

        // Narrow case: the field takes the full row, and the two buttons split the next row. For
        // example, at width 400, each gets Floor((400 - 8) / 2) = 196.
        if (usableWidth < 460f)
        {
            _txtReplace.CustomMinimumSize = new Vector2(usableWidth, 44f);
            float width = Mathf.Floor((usableWidth - gap) / 2f);
            SetMinWidth(_btnReplaceNext, width, 44f);
            SetMinWidth(_btnReplaceAll, width, 44f);
            return;
        }

        SetMinWidth(_btnReplaceNext, 136f, 44f);
        SetMinWidth(_btnReplaceAll, 156f, 44f);
        // Wide case: the field's minimum is what remains beside the two fixed-width buttons and
        // their gaps, but never below 180. For example, at 800: 800 - 136 - 156 - 16 = 492.
        float remainingWidth = usableWidth - 136f - 156f - gap * 2f;
        _txtReplace.CustomMinimumSize = new Vector2(Mathf.Max(180f, remainingWidth), 44f);
    }

    private void UpdateFileBarLayout()
    {
        if (_fileBar == null || _txtFileName == null || _btnExecute == null) return;

        float usableWidth = GetUsableWidth(_fileBar);
        float gap = 8f;
        _fileBar.AddThemeConstantOverride("h_separation", (int)gap);
        _fileBar.AddThemeConstantOverride("v_separation", 8);

        SetFlowFill(_txtFileName);
        SetFlowFill(_btnExecute);
        SetMinWidth(_btnExecute, 52f, 52f);
        // The name field fills the row beside the 52-wide button. For example, at 800 the minimum
        // is 800 - 52 - 8 = 740. The floor of 180 wraps the button to a new row on very narrow
        // widths.
        _txtFileName.CustomMinimumSize = new Vector2(Mathf.Max(180f, usableWidth - 52f - gap), 52f);
    }

    /// <summary>
    /// A container with no size yet falls back to this control's width minus 32, and the result
    /// never drops below 260. For example, with a fallback width of 200, 168 becomes 260.
    /// </summary>
    private float GetUsableWidth(Control control)
    {
        float width = control.Size.X;
        if (width <= 0f)
        {
            width = Size.X - 32f;
        }
        return Mathf.Max(260f, width);
    }

    /// <summary>
    /// Widths are raised to at least 44, so a computed narrow-layout width never shrinks a button
    /// below that.
    /// </summary>
    private void SetMinWidth(Control control, float width, float height = 52f)
    {
        if (control != null)
        {
            control.CustomMinimumSize = new Vector2(Mathf.Max(44f, width), height);
        }
    }

    /// <summary>
    /// Changing to Fill clears Expand, so the controls stop stretching and keep the minimum sizes
    /// set by the layout methods.
    /// </summary>
    private void SetFlowFill(Control control)
    {
        if (control != null)
        {
            control.SizeFlagsHorizontal = Control.SizeFlags.Fill;
        }
    }

    private void ApplyToolbarStyles()
    {
        ApplyLineEditStyle(_txtSearch);
        ApplyLineEditStyle(_txtReplace);
        ApplyLineEditStyle(_txtFileName);
        ApplyIconButtonStyle(_btnPrev, false);
        ApplyIconButtonStyle(_btnNext, false);
        ApplyIconButtonStyle(_btnToggleReplace, true);
        ApplyIconButtonStyle(_btnExecute, true);
        ApplyTextButtonStyle(_btnSelectAll, false);
        ApplyTextButtonStyle(_btnReplaceNext, false);
        ApplyTextButtonStyle(_btnReplaceAll, false);
    }

    private void ApplyLineEditStyle(LineEdit lineEdit)
    {
        if (lineEdit == null) return;
        lineEdit.AddThemeFontSizeOverride("font_size", 15);
        lineEdit.AddThemeColorOverride("font_color", new Color("#1F2937"));
        lineEdit.AddThemeColorOverride("font_uneditable_color", new Color("#64748B"));
        lineEdit.AddThemeColorOverride("font_placeholder_color", new Color("#94A3B8"));
        lineEdit.AddThemeColorOverride("caret_color", new Color("#94A3B8"));
        lineEdit.AddThemeConstantOverride("caret_width", 1);
        lineEdit.Set("caret_blink", true);
        lineEdit.Set("caret_blink_interval", 0.55f);
        lineEdit.AddThemeColorOverride("selection_color", new Color("#DBEAFE"));
        lineEdit.AddThemeStyleboxOverride("normal", CreateControlStyle("#FFFFFF", "#DDE3EA", 10, 12, 10));
        lineEdit.AddThemeStyleboxOverride("hover", CreateControlStyle("#FFFFFF", "#BFD7FF", 10, 12, 10));
        lineEdit.AddThemeStyleboxOverride("focus", CreateControlStyle("#FFFFFF", "#2348B8", 10, 12, 10));
        lineEdit.AddThemeStyleboxOverride("read_only", CreateControlStyle("#F8FAFC", "#E2E8F0", 10, 12, 10));
    }

    private void ApplyIconButtonStyle(Button button, bool primary)
    {
        if (button == null) return;
        // With no focus mode, clicking these buttons leaves focus where it was, for example in the
        // editor, so its caret and selection remain the target of Prev, Next and Execute.
        button.FocusMode = Control.FocusModeEnum.None;
        button.AddThemeFontSizeOverride("font_size", 18);
        button.AddThemeColorOverride("font_color", primary ? Colors.White : new Color("#2348B8"));
        button.AddThemeColorOverride("font_hover_color", primary ? Colors.White : new Color("#1F40A8"));
        button.AddThemeColorOverride("font_pressed_color", primary ? Colors.White : new Color("#19368F"));
        button.AddThemeColorOverride("font_focus_color", primary ? Colors.White : new Color("#2348B8"));
        button.AddThemeColorOverride("font_hover_pressed_color", primary ? Colors.White : new Color("#19368F"));
        button.AddThemeColorOverride("font_disabled_color", new Color("#94A3B8"));
        button.AddThemeStyleboxOverride("normal", primary ? CreateControlStyle("#2348B8", "#2348B8", 10, 0, 0) : CreateControlStyle("#FFFFFF", "#DDE3EA", 10, 0, 0));
        button.AddThemeStyleboxOverride("hover", primary ? CreateControlStyle("#1F40A8", "#1F40A8", 10, 0, 0) : CreateControlStyle("#FFFFFF", "#BFD7FF", 10, 0, 0));
        button.AddThemeStyleboxOverride("pressed", primary ? CreateControlStyle("#19368F", "#19368F", 10, 0, 0) : CreateControlStyle("#EFF6FF", "#2348B8", 10, 0, 0));
        button.AddThemeStyleboxOverride("focus", primary ? CreateControlStyle("#2348B8", "#19368F", 10, 0, 0) : CreateControlStyle("#FFFFFF", "#2348B8", 10, 0, 0));
        button.AddThemeStyleboxOverride("disabled", CreateControlStyle("#F1F5F9", "#E2E8F0", 10, 0, 0));
    }

    private void ApplyTextButtonStyle(Button button, bool primary)
    {
        if (button == null) return;
        button.ClipText = true;
        button.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        button.AddThemeFontSizeOverride("font_size", 15);
        button.AddThemeColorOverride("font_color", primary ? Colors.White : new Color("#2348B8"));
        button.AddThemeColorOverride("font_hover_color", primary ? Colors.White : new Color("#1F40A8"));
        button.AddThemeColorOverride("font_pressed_color", primary ? Colors.White : new Color("#19368F"));
        button.AddThemeColorOverride("font_focus_color", primary ? Colors.White : new Color("#2348B8"));
        button.AddThemeColorOverride("font_hover_pressed_color", primary ? Colors.White : new Color("#19368F"));
        button.AddThemeColorOverride("font_disabled_color", new Color("#94A3B8"));
        button.AddThemeStyleboxOverride("normal", primary ? CreateControlStyle("#2348B8", "#2348B8", 10, 14, 10) : CreateControlStyle("#FFFFFF", "#DDE3EA", 10, 14, 10));
        button.AddThemeStyleboxOverride("hover", primary ? CreateControlStyle("#1F40A8", "#1F40A8", 10, 14, 10) : CreateControlStyle("#FFFFFF", "#BFD7FF", 10, 14, 10));
        button.AddThemeStyleboxOverride("pressed", primary ? CreateControlStyle("#19368F", "#19368F", 10, 14, 10) : CreateControlStyle("#EFF6FF", "#2348B8", 10, 14, 10));
        button.AddThemeStyleboxOverride("focus", primary ? CreateControlStyle("#2348B8", "#19368F", 10, 14, 10) : CreateControlStyle("#FFFFFF", "#2348B8", 10, 14, 10));
        button.AddThemeStyleboxOverride("disabled", CreateControlStyle("#F1F5F9", "#E2E8F0", 10, 14, 10));
    }

    /// <summary>
    /// Produces a flat box with a 1-pixel border of borderColor. The radius rounds every corner,
    /// and the margins pad the content on the left and right and on the top and bottom.
    /// </summary>
    private StyleBoxFlat CreateControlStyle(string bgColor, string borderColor, int radius, int horizontalMargin, int verticalMargin)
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

    /// <summary>
    /// Replaces the current selection only if it equals the search text, ignoring case. The search
    /// then moves on from the caret. So the first press on an unselected match only selects it, and
    /// the next press replaces it.
    /// </summary>
    public void OnBtnReplaceNextPressed()
    {
        string searchText = _txtSearch.Text;
        string replaceText = _txtReplace.Text;
        if (string.IsNullOrEmpty(searchText)) return;

        if (_txtCode.HasSelection())
        {
            string selected = _txtCode.GetSelectedText();
            if (selected.Equals(searchText, StringComparison.OrdinalIgnoreCase))
            {
                // With an active selection, inserting at the caret replaces the selected text,
                // which leaves the caret after the inserted text, where FindNext starts from.
                _txtCode.InsertTextAtCaret(replaceText);
            }
        }
        FindNext(searchText, true);
    }

    public void OnBtnReplaceAllPressed()
    {
        string searchText = _txtSearch.Text;
        string replaceText = _txtReplace.Text;
        if (string.IsNullOrEmpty(searchText)) return;

        string currentText = _txtCode.Text;
        // Regex.Escape makes the search text match literally. Because the evaluator returns
        // replaceText as given, sequences such as $1 in it are inserted as they are rather than
        // read as group references.
        string newText = Regex.Replace(currentText, Regex.Escape(searchText), match => replaceText, RegexOptions.IgnoreCase);
        
        // The editor text is rewritten only if something was replaced, and the search text is then
        // set again so its marks follow the new content.
        if (currentText != newText)
        {
            _txtCode.Text = newText;
            _txtCode.SetSearchText(_txtSearch.Text);
        }
    }

    private void FindNext(string text, bool forward)
    {
        if (string.IsNullOrEmpty(text)) return;
        int line = _txtCode.GetCaretLine();
        int col = _txtCode.GetCaretColumn();
        uint flags = 0;

        if (forward)
        {
            // Starts after the selected match so the same match is not found again. Only the
            // column is taken from the selection; the line stays the caret's.
            if (_txtCode.HasSelection())
            {
                col = _txtCode.GetSelectionToColumn();
            }
        }
        else
        {
            flags |= (uint)TextEdit.SearchFlags.Backwards;
            if (_txtCode.HasSelection())
            {
                col = _txtCode.GetSelectionFromColumn();
            }
            col = col - 1;
            if (col < 0)
            {
                line = line - 1;
                col = 99999;
            }
        }

        Vector2I found = _txtCode.Search(text, flags, line, col);

        if (found.X == -1 || found.Y == -1)
        {
            // The wrap retry starts from the top when going forward and from the last line when
            // going backward, so one press can move from the last match to the first.
            if (forward)
            {
                found = _txtCode.Search(text, flags, 0, 0);
            }
            else
            {
                found = _txtCode.Search(text, flags, _txtCode.GetLineCount() - 1, 99999);
            }
        }

        if (found.X != -1 && found.Y != -1)
        {
            _txtCode.RemoveSecondaryCarets();
            _txtCode.Select(found.Y, found.X, found.Y, found.X + text.Length, 0);
            // The caret goes to the match end, matching what select-all and the template code do;
            // the view is then centered on it.
            _txtCode.SetCaretLine(found.Y, true, true, 0, 0);
            _txtCode.SetCaretColumn(found.X + text.Length, true, 0);
            _txtCode.CenterViewportToCaret(0);
        }
    }

    /// <summary>
    /// Like SetCodeData, this can run before _Ready. It stores the code and the text to select, and
    /// _Ready applies them through ApplyTemplate.
    /// </summary>
    public void SetTemplate(string sqlCode, string selectText)
    {
        if (_txtCode == null)
        {
            _pendingCode = sqlCode;
            _pendingSelectText = selectText;
            _hasPendingTemplate = true;
            return;
        }

        ApplyTemplate(sqlCode, selectText);
    }

    private void ApplyTemplate(string sqlCode, string selectText)
    {
        _txtCode.Text = sqlCode;

        // Only the first match from the top of the code is selected. If selectText does not occur,
        // the caret is left where setting the text put it.
        if (!string.IsNullOrEmpty(selectText))
        {
            var found = _txtCode.Search(selectText, 0, 0, 0);
            if (found.X != -1)
            {
                _txtCode.Select(found.Y, found.X, found.Y, found.X + selectText.Length, 0);
                _txtCode.SetCaretLine(found.Y, true, true, 0, 0);
                _txtCode.SetCaretColumn(found.X + selectText.Length, true, 0);
            }
        }
        // The focus grab is deferred because this may run inside _Ready, before the editor can
        // take focus in the tree.
        _txtCode.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>
    /// Uses the bar fields without null checks, so it must be called after _Ready.
    /// </summary>
    public void EnableFileNameInput(string currentName = "")
    {
        _fileBar.Visible = true;
        _txtFileName.Visible = true;
        _txtFileName.Text = currentName;
        _fileBar.Alignment = FlowContainer.AlignmentMode.Begin;
    }

    public void HideFileNameInput()
    {
        if (_fileBar == null || _txtFileName == null) return;

        // The bar stays visible so the execute button remains, now aligned to the end of the row
        // since the name field is hidden.
        _fileBar.Visible = true;
        _txtFileName.Visible = false;
        _fileBar.Alignment = FlowContainer.AlignmentMode.End;
    }

    public string GetFileName()
    {
        // Leading and trailing whitespace is trimmed, so a name of only spaces comes back empty.
        return _txtFileName.Text.Trim();
    }
}
