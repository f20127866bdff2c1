/*
 * Builds trigger cards for the table designer, fills their SQL body with a template chosen by the
 * connection driver, and reads column, index and foreign-key choices back out of the card
 * controls. The readers locate controls by fixed child positions: PanelContainer, then
 * MarginContainer, then VBoxContainer, then numbered rows. Any change to card layout must keep
 * those positions. After a trigger card is added, card widths in the columns, indexes and triggers
 * flow containers are recomputed in a deferred call, so each row holds as many equal cards as the
 * min and max widths allow. Trigger code editors keep a narrow minimap that widens while the
 * pointer works at their right edge and collapses again through a shared timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

public partial class TableDesignerScreen : Control
{
	#region UI Building - Triggers

	/// <summary>
	/// Builds one trigger card with a name row, a timing and event row and a code editor, appends
	/// it to _triggersContainer and returns it. With no arguments it starts as an unnamed AFTER
	/// INSERT trigger with the template body.
	/// </summary>
	private PanelContainer AddTriggerCard(string name = "", string timing = "AFTER", string eventName = "INSERT", string body = "")
	{
		var card = new PanelContainer();
		card.CustomMinimumSize = new Vector2(0, 0);
		card.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
		ApplyColumnCardStyle(card);

		var margin = CreateCardMargin();
		card.AddChild(margin);

		var vBox = new VBoxContainer();
		vBox.AddThemeConstantOverride("separation", 10);
		margin.AddChild(vBox);

		// Fila del nombre y botón eliminar fila
		var hNameRow = new HBoxContainer();
		hNameRow.AddThemeConstantOverride("separation", 8);

		var txtName = new LineEdit { Text = name, PlaceholderText = Tr("KEY_TRIGGER_NAME"), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		var btnRemove = CreateRemoveButton();
		// Removal only frees the card node. Nothing else is updated here, so the trigger simply
		// drops out of _triggersContainer.
		btnRemove.Pressed += () => card.QueueFree();
		ApplyTextFieldStyle(txtName);
		hNameRow.AddChild(txtName);
		hNameRow.AddChild(btnRemove);
		vBox.AddChild(hNameRow);

		// Momento y evento del trigger
		var hTimingRow = new HBoxContainer();
		hTimingRow.AddThemeConstantOverride("separation", 8);

		var optTiming = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		optTiming.AddItem("BEFORE");
		optTiming.AddItem("AFTER");
		// A loaded SQL Server INSTEAD OF trigger gets its own entry; any other timing than
		// "BEFORE" selects AFTER.
		if (timing == "INSTEAD OF") optTiming.AddItem(timing);
		// Matching is exact and case-sensitive. "BEFORE" selects 0 and "INSTEAD OF" selects the
		// extra item 2. "before", "" or "AFTER" all select 1.
		optTiming.Select(timing == "BEFORE" ? 0 : timing == "INSTEAD OF" ? 2 : 1);

		var optEvent = new OptionButton { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
		optEvent.AddItem("INSERT");
		optEvent.AddItem("UPDATE");
		optEvent.AddItem("DELETE");
		// INSERT and any unrecognised event name make no Select call here.
		if (eventName == "UPDATE") optEvent.Select(1);
		else if (eventName == "DELETE") optEvent.Select(2);

		ApplyOptionButtonStyle(optTiming);
		ApplyOptionButtonStyle(optEvent);

		hTimingRow.AddChild(optTiming);
		hTimingRow.AddChild(optEvent);
		vBox.AddChild(hTimingRow);

		// Script
		var txtBody = new CodeEdit { Text = body, PlaceholderText = Tr("KEY_TRIGGER_BODY") };
		ApplyTriggerCodeEditStyle(txtBody);
		vBox.AddChild(txtBody);
		// Forced only when the given body is blank, so a new card starts with a template. A loaded
		// body is kept, and because it was never stored as template meta, later timing or event
		// changes leave it alone.
		ApplyTriggerTemplateIfUntouched(txtBody, optTiming, optEvent, string.IsNullOrWhiteSpace(body));

		// Changing timing or event swaps the template only while the user has not edited the body.
		optTiming.ItemSelected += _ => ApplyTriggerTemplateIfUntouched(txtBody, optTiming, optEvent);
		optEvent.ItemSelected += _ => ApplyTriggerTemplateIfUntouched(txtBody, optTiming, optEvent);

		_triggersContainer.AddChild(card);
		// Deferred so the new card is in the tree before widths are recalculated for all three
		// flow containers.
		CallDeferred(nameof(AdjustDesignerCardsLayout));
		return card;
	}

	/// <summary>
	/// The last generated template is kept in the editor's "trigger_template" meta. Text is
	/// replaced only when forced, when it is blank, or when it still equals that stored template.
	/// For example, after the INSERT template is shown, choosing UPDATE replaces it; if the user
	/// typed one character first, the text differs and is kept.
	/// </summary>
	private void ApplyTriggerTemplateIfUntouched(CodeEdit codeEdit, OptionButton timingOption, OptionButton eventOption, bool force = false)
	{
		var lastTemplate = codeEdit.HasMeta("trigger_template") ? codeEdit.GetMeta("trigger_template").AsString() : "";
		var currentText = codeEdit.Text;
		if (!force && !string.IsNullOrWhiteSpace(currentText) && currentText != lastTemplate) return;

		var template = BuildTriggerTemplate(
			GetSelectedOptionText(timingOption),
			GetSelectedOptionText(eventOption)
		);

		codeEdit.Text = template;
		codeEdit.SetMeta("trigger_template", template);
	}

	/// <summary>
	/// The driver is matched by case-sensitive substring, MSSQL first. Within a driver, any event
	/// other than INSERT or UPDATE gets the DELETE body. Any other driver gets the same empty
	/// BEGIN/END block for every event.
	/// </summary>
	private string BuildTriggerTemplate(string timing, string eventName)
	{
		// A null _connData or a missing "driver" key yields "", which matches neither branch and
		// falls through to the generic block.
		var driver = _connData?.GetValueOrDefault("driver", "") ?? "";
		eventName = (eventName ?? "").ToUpperInvariant();

		if (driver.Contains("MSSQL"))
		{
			if (eventName == "INSERT") return "BEGIN\n	SET NOCOUNT ON;\n	DECLARE @trigger_event NVARCHAR(10) = 'INSERT';\nEND";
			if (eventName == "UPDATE") return "BEGIN\n	SET NOCOUNT ON;\n	DECLARE @trigger_event NVARCHAR(10) = 'UPDATE';\nEND";
			return "BEGIN\n	SET NOCOUNT ON;\n	DECLARE @trigger_event NVARCHAR(10) = 'DELETE';\nEND";
		}

		if (driver.Contains("MySQL"))
		{
			if (eventName == "INSERT") return "BEGIN\n	SET @trigger_event = 'INSERT';\nEND";
			if (eventName == "UPDATE") return "BEGIN\n	SET @trigger_event = 'UPDATE';\nEND";
			return "BEGIN\n	SET @trigger_event = 'DELETE';\nEND";
		}

		return "BEGIN\n	\nEND";
	}

	#endregion

	#region Column/Index Helpers

	/// <summary>
	/// Rebuilds the list from the column cards: item 0 is the translated placeholder, then each
	/// non-blank, trimmed name from the first LineEdit of a card's first row. itemIndex counts only
	/// added names. For example, cards "id", "" and "name" with selectedColumn "name" give
	/// placeholder, id, name and select index 2. With no exact, case-sensitive match the
	/// placeholder stays selected.
	/// </summary>
	private void PopulateColumnOptionButton(OptionButton optionButton, string selectedColumn)
	{
		optionButton.Clear();
		optionButton.AddItem(Tr("KEY_SELECT_COLUMN"));

		int selectedIndex = 0;
		int itemIndex = 1;
		foreach (var child in _columnsContainer.GetChildren())
		{
			if (child is not PanelContainer card) continue;
			var column = card
				.GetChildOrNull<MarginContainer>(0)?
				.GetChildOrNull<VBoxContainer>(0)?
				.GetChildOrNull<HBoxContainer>(0)?
				.GetChildOrNull<LineEdit>(0)?
				.Text.Trim() ?? "";
			if (string.IsNullOrWhiteSpace(column)) continue;

			optionButton.AddItem(column);
			if (column == selectedColumn) selectedIndex = itemIndex;
			itemIndex++;
		}

		optionButton.Select(selectedIndex);
		// Popup styling is attached again after the items were cleared and rebuilt.
		OptionButtonPopupStyler.Attach(optionButton);
	}

	/// <summary>
	/// Selects the first item whose text matches ignoring case. With no match it falls back to item
	/// 0, and an empty button is left as is.
	/// </summary>
	private void SelectOptionByText(OptionButton optionButton, string text)
	{
		for (int i = 0; i < optionButton.ItemCount; i++)
		{
			if (optionButton.GetItemText(i).Equals(text, StringComparison.OrdinalIgnoreCase))
			{
				optionButton.Select(i);
				return;
			}
		}
		if (optionButton.ItemCount > 0) optionButton.Select(0);
	}

	/// <summary>
	/// Returns the distinct columns chosen in an index card's rows, in row order. Rows that are not
	/// HBoxContainers, blank choices and the placeholder are skipped, and a repeated column keeps
	/// only its first position. The placeholder test uses the same translation key that
	/// PopulateColumnOptionButton puts at item 0.
	/// </summary>
	private List<string> GetSelectedIndexColumns(VBoxContainer columnRows)
	{
		var selectedColumns = new List<string>();
		foreach (var child in columnRows.GetChildren())
		{
			if (child is not HBoxContainer row) continue;
			var option = row.GetChildOrNull<OptionButton>(0);
			var selectedColumn = GetSelectedOptionText(option);
			if (string.IsNullOrWhiteSpace(selectedColumn) || selectedColumn == Tr("KEY_SELECT_COLUMN")) continue;
			if (selectedColumns.Contains(selectedColumn)) continue;
			selectedColumns.Add(selectedColumn);
		}
		return selectedColumns;
	}

	/// <summary>
	/// Maps column name to upper-cased type text, read from the first OptionButton of each card's
	/// second row. Keys ignore case, so a later card with the same name overwrites an earlier one.
	/// A card without a type selection maps to "".
	/// </summary>
	private Dictionary<string, string> GetDesignerColumnTypes()
	{
		var columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var child in _columnsContainer.GetChildren())
		{
			if (child is not PanelContainer card) continue;
			var panelVBox = card.GetChildOrNull<MarginContainer>(0)?.GetChildOrNull<VBoxContainer>(0);
			var nameRow = panelVBox?.GetChildOrNull<HBoxContainer>(0);
			var typeRow = panelVBox?.GetChildOrNull<HBoxContainer>(1);
			var name = nameRow?.GetChildOrNull<LineEdit>(0)?.Text.Trim() ?? "";
			var typeOption = typeRow?.GetChildOrNull<OptionButton>(0);
			var type = GetSelectedOptionText(typeOption).ToUpperInvariant();
			if (!string.IsNullOrWhiteSpace(name)) columns[name] = type;
		}
		return columns;
	}

	/// <summary>
	/// Stops at the first column card whose key selector text is exactly "PK". A card missing that
	/// row counts as no key.
	/// </summary>
	private bool HasDesignerPrimaryKey()
	{
		foreach (var child in _columnsContainer.GetChildren())
		{
			if (child is not PanelContainer card) continue;
			var panelVBox = card.GetChildOrNull<MarginContainer>(0)?.GetChildOrNull<VBoxContainer>(0);
			// The key selector is expected in the fourth row of the column card.
			var keyRow = panelVBox?.GetChildOrNull<HBoxContainer>(3);
			var keyOption = keyRow?.GetChildOrNull<OptionButton>(0);
			if (GetSelectedOptionText(keyOption) == "PK")
				return true;
		}
		return false;
	}

	/// <summary>
	/// Shows the translated warning, moves focus to the offending control when one is given, and
	/// always returns false. A validator can therefore report and fail in a single return
	/// statement.
	/// </summary>
	private bool ShowIndexValidationError(Control focusTarget, string translationKey)
	{
		GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr(translationKey), "warning");
		focusTarget?.GrabFocus();
		return false;
	}

	/// <summary>
	/// Fails as soon as a column has no known type or its type fails the predicate. An empty column
	/// list returns true.
	/// </summary>
	private bool AllColumnsMatchType(List<string> columns, Dictionary<string, string> columnTypes, Func<string, bool> predicate)
	{
		foreach (var column in columns)
		{
			if (!columnTypes.TryGetValue(column, out var columnType)) return false;
			if (!predicate(columnType)) return false;
		}
		return true;
	}

	private bool IsMssqlXmlType(string columnType) => columnType == "XML";

	private bool IsMssqlSpatialType(string columnType) => columnType == "GEOGRAPHY" || columnType == "GEOMETRY";

	private bool IsMySqlSpatialType(string columnType) =>
		columnType == "GEOMETRY"
		|| columnType == "POINT"
		|| columnType == "LINESTRING"
		|| columnType == "POLYGON"
		|| columnType == "MULTIPOINT"
		|| columnType == "MULTILINESTRING"
		|| columnType == "MULTIPOLYGON"
		|| columnType == "GEOMETRYCOLLECTION";

	/// <summary>
	/// Substring test, so VARCHAR, NCHAR, CHAR, TEXT and MEDIUMTEXT all qualify.
	/// </summary>
	private bool IsFullTextType(string columnType) => columnType.Contains("CHAR") || columnType.Contains("TEXT");

	/// <summary>
	/// TEXT is excluded only by exact match, so a type such as NTEXT still counts as regular here.
	/// </summary>
	private bool IsRegularMssqlIndexType(string columnType) =>
		!IsMssqlXmlType(columnType) && columnType != "TEXT" && !IsMssqlSpatialType(columnType);

	/// <summary>
	/// Any type containing TEXT or BLOB is excluded, for example TINYTEXT or LONGBLOB, along with
	/// every MySQL spatial type listed above.
	/// </summary>
	private bool IsRegularMySqlBtreeType(string columnType) =>
		!columnType.Contains("TEXT") && !columnType.Contains("BLOB") && !IsMySqlSpatialType(columnType);

	/// <summary>
	/// True only when the card is flagged as holding an original foreign key, its original column
	/// name equals localColumn, and the stored target table and column both equal the given ones.
	/// Missing table or column meta compares as "".
	/// </summary>
	private bool IsSameOriginalForeignKey(PanelContainer card, string localColumn, string fkTable, string fkColumn)
	{
		if (!card.HasMeta("original_fk") || !card.GetMeta("original_fk").AsBool()) return false;
		if (!card.HasMeta("original_name") || card.GetMeta("original_name").AsString() != localColumn) return false;
		var originalTable = card.HasMeta("original_fk_table") ? card.GetMeta("original_fk_table").AsString() : "";
		var originalColumn = card.HasMeta("original_fk_column") ? card.GetMeta("original_fk_column").AsString() : "";
		return originalTable == fkTable && originalColumn == fkColumn;
	}

	/// <summary>
	/// Returns "" when the card stored no constraint name, which AddDropForeignKeyStatement turns
	/// into no statement.
	/// </summary>
	private string GetOriginalForeignKeyConstraintName(PanelContainer card)
	{
		if (!card.HasMeta("original_fk_constraint")) return "";
		return card.GetMeta("original_fk_constraint").AsString();
	}

	private void AddDropOriginalForeignKeyStatement(List<string> statements, PanelContainer card, string tableName, string driver)
	{
		AddDropForeignKeyStatement(statements, GetOriginalForeignKeyConstraintName(card), tableName, driver);
	}

	/// <summary>
	/// The MSSQL form is a complete ALTER TABLE statement with a semicolon. The MySQL form is a
	/// bare DROP FOREIGN KEY clause with no table and no semicolon. Other drivers add nothing.
	/// </summary>
	private void AddDropForeignKeyStatement(List<string> statements, string constraintName, string tableName, string driver)
	{
		// An empty constraint name (a card without a stored one) produces no statement.
		if (string.IsNullOrWhiteSpace(constraintName)) return;

		var quotedTable = QuoteIdentifier(tableName, driver);
		if (driver.Contains("MSSQL"))
		{
			statements.Add($"ALTER TABLE {quotedTable} DROP CONSTRAINT {QuoteIdentifier(constraintName, driver)};");
			return;
		}
		if (driver.Contains("MySQL"))
		{
			statements.Add($"DROP FOREIGN KEY {QuoteIdentifier(constraintName, driver)}");
		}
	}

	/// <summary>
	/// Returns "" for a null button or when nothing is selected (Selected is -1), so callers can
	/// read optional controls without null checks.
	/// </summary>
	private string GetSelectedOptionText(OptionButton optionButton)
	{
		if (optionButton == null || optionButton.Selected < 0) return "";
		return optionButton.GetItemText(optionButton.Selected);
	}

	/// <summary>
	/// Returns every trigger card's editor to the narrow minimap width. Cards without a CodeEdit
	/// are skipped.
	/// </summary>
	private void CollapseTriggerCodeMinimaps()
	{
		foreach (var child in _triggersContainer.GetChildren())
		{
			var codeEdit = FindTriggerCodeEdit(child);
			if (codeEdit != null) SetTriggerCodeMinimap(codeEdit, false);
		}
	}

	/// <summary>
	/// Depth-first search that returns the first CodeEdit found under the node, or null.
	/// </summary>
	private CodeEdit FindTriggerCodeEdit(Node node)
	{
		if (node is CodeEdit codeEdit) return codeEdit;
		foreach (var child in node.GetChildren())
		{
			var found = FindTriggerCodeEdit(child);
			if (found != null) return found;
		}
		return null;
	}

	/// <summary>
	/// A left press or release inside the minimap zone widens the minimap. Any left release, in or
	/// out of the zone, starts the collapse timer. Left-button drags keep it wide only while inside
	/// the zone. A touch release starts the timer only inside the zone, and screen drags only
	/// widen.
	/// </summary>
	private void OnTriggerCodeGuiInput(CodeEdit codeEdit, InputEvent inputEvent)
	{
		// El botón izquierdo en la zona del minimapa lo expande
		if (inputEvent is InputEventMouseButton mouseButton && mouseButton.ButtonIndex == MouseButton.Left)
		{
			if (IsInsideTriggerMinimapZone(codeEdit, mouseButton.Position))
			{
				SetTriggerCodeMinimap(codeEdit, true);
				if (!mouseButton.Pressed) _triggerMinimapCollapseTimer.Start();
			}
			else if (!mouseButton.Pressed)
			{
				_triggerMinimapCollapseTimer.Start();
			}
			return;
		}

		// Arrastrar con botón izquierdo mantiene el minimapa expandido
		if (inputEvent is InputEventMouseMotion mouseMotion && (mouseMotion.ButtonMask & MouseButtonMask.Left) != 0)
		{
			if (IsInsideTriggerMinimapZone(codeEdit, mouseMotion.Position))
				SetTriggerCodeMinimap(codeEdit, true);
			return;
		}

		if (inputEvent is InputEventScreenTouch touch)
		{
			if (IsInsideTriggerMinimapZone(codeEdit, touch.Position))
			{
				SetTriggerCodeMinimap(codeEdit, true);
				if (!touch.Pressed) _triggerMinimapCollapseTimer.Start();
			}
			return;
		}

		if (inputEvent is InputEventScreenDrag drag && IsInsideTriggerMinimapZone(codeEdit, drag.Position))
			SetTriggerCodeMinimap(codeEdit, true);
	}

	/// <summary>
	/// The zone is the editor's rightmost 28 pixels. An editor 400 wide reacts at X from 372 up.
	/// </summary>
	private bool IsInsideTriggerMinimapZone(CodeEdit codeEdit, Vector2 position)
	{
		return position.X >= codeEdit.Size.X - 28f;
	}

	/// <summary>
	/// Sets the minimap width through its property name: 56 when expanded, 12 when collapsed.
	/// </summary>
	private void SetTriggerCodeMinimap(CodeEdit codeEdit, bool expanded)
	{
		codeEdit.Set("minimap_width", expanded ? 56 : 12);
	}


	#endregion

	#region Styling Functions

	/// <summary>
	/// Target of the deferred call in AddTriggerCard. It resizes the cards of all three flow
	/// containers with their own width limits.
	/// </summary>
	private void AdjustDesignerCardsLayout()
	{
		AdjustFlowCardsWidth(_columnsContainer, DesignerColumnCardMinWidth, DesignerColumnCardMaxWidth);
		AdjustFlowCardsWidth(_indexesContainer, DesignerIndexCardMinWidth, DesignerIndexCardMaxWidth);
		AdjustFlowCardsWidth(_triggersContainer, DesignerTriggerCardMinWidth, DesignerTriggerCardMaxWidth);
	}

	/// <summary>
	/// Gives every PanelContainer child the same computed width and keeps its height. Other
	/// children are neither counted nor resized. It returns early for a null flow or a flow with no
	/// cards, and uses a 12 pixel gap when the theme separation is not positive.
	/// </summary>
	private void AdjustFlowCardsWidth(HFlowContainer flow, float minWidth, float maxWidth)
	{
		if (flow == null) return;
		var availableWidth = GetSafeFlowAvailableWidth(flow);
		if (availableWidth <= 0f) return;

		int cardCount = 0;
		foreach (var child in flow.GetChildren())
			if (child is PanelContainer) cardCount++;
		if (cardCount == 0) return;

		int separation = flow.GetThemeConstant("h_separation");
		if (separation <= 0) separation = 12;

		float desiredWidth = CalculateFlowFillCardWidth(availableWidth, separation, minWidth, maxWidth);

		foreach (var child in flow.GetChildren())
		{
			if (child is not PanelContainer card) continue;
			card.CustomMinimumSize = new Vector2(desiredWidth, card.CustomMinimumSize.Y);
			card.SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin;
		}
	}

	/// <summary>
	/// Starts from the parent's global width, falling back to the flow's global width, then its
	/// Size. The result is capped by the viewport space right of the flow minus 16. For example,
	/// with a viewport 1280 wide, the flow at X 300 and the parent 1200 wide, it returns min(1200,
	/// 964) = 964. The result is never below 220.
	/// </summary>
	private float GetSafeFlowAvailableWidth(HFlowContainer flow)
	{
		if (flow == null) return 0f;
		float availableWidth = 0f;
		if (flow.GetParent() is Control parent) availableWidth = parent.GetGlobalRect().Size.X;
		if (availableWidth <= 0f) availableWidth = flow.GetGlobalRect().Size.X;
		if (availableWidth <= 0f) availableWidth = flow.Size.X;

		var viewport = GetViewport().GetVisibleRect().Size;
		if (viewport.X > 0f)
		{
			var flowX = flow.GetGlobalRect().Position.X;
			var viewportAvailableWidth = viewport.X - Mathf.Max(0f, flowX) - 16f;
			if (viewportAvailableWidth <= 0f) viewportAvailableWidth = viewport.X - 16f;
			availableWidth = availableWidth <= 0f ? viewportAvailableWidth : Mathf.Min(availableWidth, viewportAvailableWidth);
		}

		return Mathf.Max(220f, availableWidth);
	}

	/// <summary>
	/// Picks a column count and returns the floored card width that fills the row. For example,
	/// available 964, separation 12, min 280 and max 420 start at floor(976 / 292) = 3. That gives
	/// (964 - 24) / 3 = 313.3, which lies between min and max, so 313 is returned.
	/// </summary>
	private float CalculateFlowFillCardWidth(float availableWidth, int separation, float minWidth, float maxWidth)
	{
		if (availableWidth <= 0f) return minWidth;

		// When the minimum exceeds the available width, it shrinks to that width so a single card
		// fills the row. The maximum is never below the minimum.
		var safeMinWidth = Mathf.Min(minWidth, availableWidth);
		var safeMaxWidth = Mathf.Max(safeMinWidth, Mathf.Min(maxWidth, availableWidth));
		// The first loop drops columns while cards would fall under the minimum. The second adds
		// columns, up to 12, while cards are wider than the maximum and one more card would still
		// meet the minimum.
		var columns = Mathf.Max(1, Mathf.FloorToInt((availableWidth + separation) / (safeMinWidth + separation)));

		while (columns > 1 && (availableWidth - separation * (columns - 1)) / columns < safeMinWidth)
			columns--;
		while (columns < 12 &&
			(availableWidth - separation * (columns - 1)) / columns > safeMaxWidth &&
			(availableWidth - separation * columns) / (columns + 1) >= safeMinWidth)
			columns++;

		var exactWidth = (availableWidth - separation * (columns - 1)) / columns;
		return Mathf.Floor(exactWidth);
	}

	/// <summary>
	/// Even 10 pixel inner padding shared by the trigger card and the column card layout that the
	/// readers above walk through.
	/// </summary>
	private MarginContainer CreateCardMargin()
	{
		var margin = new MarginContainer();
		margin.AddThemeConstantOverride("margin_top", 10);
		margin.AddThemeConstantOverride("margin_bottom", 10);
		margin.AddThemeConstantOverride("margin_left", 10);
		margin.AddThemeConstantOverride("margin_right", 10);
		return margin;
	}

	private Button CreateRemoveButton()
	{
		// The text is a glyph code point from the icon font loaded below. If the font fails to
		// load, the button keeps its default font.
		var btnRemove = new Button { Text = "\uF00D", CustomMinimumSize = new Vector2(30, 0) };
		var iconFont = GD.Load<FontFile>("res://fonts/Font Awesome 7 Free-Solid-900.otf");
		if (iconFont != null)
		{
			btnRemove.AddThemeFontOverride("font", iconFont);
		}
		ApplyRemoveButtonStyle(btnRemove);
		return btnRemove;
	}

	private void ApplyColumnCardStyle(PanelContainer card)
	{
		// The panel stylebox is shared by column and trigger cards.
		card.AddThemeStyleboxOverride("panel", CreateDesignerStyle("#FFFFFF", "#DDE3EA", 12, 0, 0));
	}

	private void ApplyTextFieldStyle(LineEdit lineEdit)
	{
		const string textColor = "#1F2937";
		const string placeholderColor = "#94A3B8";
		const string borderColor = "#DDE3EA";
		const string normalFill = "#FFFFFF";
		const string focusBorderColor = "#2348B8";

		// Fixed 40 pixel height matching the option buttons, so fields in one row line up.
		lineEdit.CustomMinimumSize = new Vector2(0, 40);
		lineEdit.AddThemeFontSizeOverride("font_size", 14);
		lineEdit.AddThemeColorOverride("font_color", new Color(textColor));
		lineEdit.AddThemeColorOverride("font_placeholder_color", new Color(placeholderColor));
		lineEdit.AddThemeColorOverride("font_uneditable_color", new Color("#64748B"));
		lineEdit.AddThemeColorOverride("caret_color", new Color(placeholderColor));
		lineEdit.AddThemeColorOverride("selection_color", new Color("#DBEAFE"));
		// The normal, hover, focus and read-only states differ only in fill and border colour.
		lineEdit.AddThemeStyleboxOverride("normal", CreateDesignerStyle(normalFill, borderColor, 8, 10, 8));
		lineEdit.AddThemeStyleboxOverride("hover", CreateDesignerStyle(normalFill, "#BFD7FF", 8, 10, 8));
		lineEdit.AddThemeStyleboxOverride("focus", CreateDesignerStyle(normalFill, focusBorderColor, 8, 10, 8));
		lineEdit.AddThemeStyleboxOverride("read_only", CreateDesignerStyle("#F1F5F9", "#E2E8F0", 8, 10, 8));
	}

	private void ApplyOptionButtonStyle(OptionButton optionButton)
	{
		const string textColor = "#1F2937";
		const string placeholderColor = "#94A3B8";
		const string borderColor = "#DDE3EA";
		const string normalFill = "#FFFFFF";
		const string focusBorderColor = "#2348B8";

		// Same 40 pixel height and palette as the text fields. Every font state uses the text
		// colour except disabled.
		optionButton.CustomMinimumSize = new Vector2(0, 40);
		optionButton.AddThemeFontSizeOverride("font_size", 14);
		optionButton.AddThemeColorOverride("font_color", new Color(textColor));
		optionButton.AddThemeColorOverride("font_hover_color", new Color(textColor));
		optionButton.AddThemeColorOverride("font_pressed_color", new Color(textColor));
		optionButton.AddThemeColorOverride("font_focus_color", new Color(textColor));
		optionButton.AddThemeColorOverride("font_hover_pressed_color", new Color(textColor));
		optionButton.AddThemeColorOverride("font_selected_color", new Color(textColor));
		optionButton.AddThemeColorOverride("font_disabled_color", new Color(placeholderColor));
		optionButton.AddThemeStyleboxOverride("normal", CreateDesignerStyle(normalFill, borderColor, 8, 10, 8));
		optionButton.AddThemeStyleboxOverride("hover", CreateDesignerStyle(normalFill, "#BFD7FF", 8, 10, 8));
		optionButton.AddThemeStyleboxOverride("pressed", CreateDesignerStyle("#EFF6FF", focusBorderColor, 8, 10, 8));
		optionButton.AddThemeStyleboxOverride("focus", CreateDesignerStyle(normalFill, focusBorderColor, 8, 10, 8));
		optionButton.AddThemeStyleboxOverride("disabled", CreateDesignerStyle("#F1F5F9", "#E2E8F0", 8, 10, 8));
		// Also styles the dropdown popup, which PopulateColumnOptionButton attaches again after
		// rebuilding the items.
		OptionButtonPopupStyler.Attach(optionButton);
	}

	private void ApplyTextAreaStyle(TextEdit textEdit)
	{
		const string textColor = "#1F2937";
		const string placeholderColor = "#94A3B8";
		const string borderColor = "#DDE3EA";
		const string normalFill = "#FFFFFF";
		const string focusBorderColor = "#2348B8";

		// A taller, horizontally expanding field with only normal and focus styles, and no hover
		// or read-only state.
		textEdit.CustomMinimumSize = new Vector2(0, 120);
		textEdit.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		textEdit.AddThemeFontSizeOverride("font_size", 14);
		textEdit.AddThemeColorOverride("font_color", new Color(textColor));
		textEdit.AddThemeColorOverride("font_placeholder_color", new Color(placeholderColor));
		textEdit.AddThemeColorOverride("caret_color", new Color(placeholderColor));
		textEdit.AddThemeColorOverride("selection_color", new Color("#DBEAFE"));
		textEdit.AddThemeStyleboxOverride("normal", CreateDesignerStyle(normalFill, borderColor, 8, 10, 8));
		textEdit.AddThemeStyleboxOverride("focus", CreateDesignerStyle(normalFill, focusBorderColor, 8, 10, 8));
	}

	#endregion
}
