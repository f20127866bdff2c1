/*
 * A modal popup that shows one input per table column, gathers what the user enters and passes it
 * to a callback as a map from column name to text. Initialize can run before _Ready has resolved
 * the node references; in that case its arguments wait in the pending fields and _Ready builds the
 * inputs from them. BuildInputs creates a searchable foreign-key selector or a LineEdit for each
 * column and records it in the maps keyed by column name. OnExecute reads those maps, stops with a
 * warning if a required foreign key is empty, and otherwise invokes the callback and frees the
 * popup. The panel size is recomputed when the viewport is resized and after inputs are built.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public partial class TableInsertRowPopup : ColorRect
{
	private VBoxContainer _inputsContainer;
	private Label _lblTitle;
	private PanelContainer _panel;
	private ScrollContainer _scroll;
	private Button _btnCancel;
	private Button _btnAdd;
	/// <summary>
	/// Receives only the columns that have an editable non-blank text or a chosen foreign-key
	/// value; every other column is left out of the dictionary.
	/// </summary>
	private Action<Dictionary<string, string>> _onConfirm;
	private List<TableInsertColumnInfo> _columns = new();
	/// <summary>
	/// Input maps are keyed by column name and emptied by ClearInputs on every rebuild, so a
	/// duplicate column name keeps only its last control.
	/// </summary>
	private Dictionary<string, LineEdit> _inputs = new();
	private Dictionary<string, OptionButton> _fkInputs = new();
	private Dictionary<string, SearchableFkSelector> _fkSearchInputs = new();
	/// <summary>
	/// Hold Initialize's arguments when it is called before _Ready; _Ready consumes them and then
	/// resets them to null.
	/// </summary>
	private string _pendingTableName;
	private List<TableInsertColumnInfo> _pendingColumns;
	private Action<Dictionary<string, string>> _pendingOnConfirm;

	public override void _Ready()
	{
		_panel = GetNode<PanelContainer>("CenterContainer/PanelContainer");
		_scroll = GetNode<ScrollContainer>("CenterContainer/PanelContainer/VBoxContainer/ScrollContainer");
		_inputsContainer = GetNode<VBoxContainer>("CenterContainer/PanelContainer/VBoxContainer/ScrollContainer/InputsContainer");
		_lblTitle = GetNode<Label>("CenterContainer/PanelContainer/VBoxContainer/LblTitle");
		_btnCancel = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/BtnCancel");
		_btnAdd = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/BtnAdd");

		_btnCancel.Text = Tr("KEY_CANCEL");
		_btnAdd.Text = Tr("KEY_ADD_ROW");
		// Cancel frees the popup without invoking the callback.
		_btnCancel.Pressed += () => QueueFree();
		_btnAdd.Pressed += OnExecute;
		_inputsContainer.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

		// Keeps the panel width in step with the window.
		GetViewport().SizeChanged += RecalculatePopupSize;

		// Initialize was called before this node was ready, so the inputs are built now that the
		// labels and containers exist.
		if (_pendingColumns != null)
		{
			BuildInputs(_pendingTableName, _pendingColumns, _pendingOnConfirm);
			_pendingTableName = null;
			_pendingColumns = null;
			_pendingOnConfirm = null;
		}

		// Deferred so the size is computed after the current frame's layout.
		CallDeferred(nameof(RecalculatePopupSize));
	}

	public void Initialize(string tableName, List<TableInsertColumnInfo> columns, Action<Dictionary<string, string>> onConfirm)
	{
		// These references stay null until _Ready runs, so building now would fail.
		if (_inputsContainer == null || _lblTitle == null)
		{
			_pendingTableName = tableName;
			_pendingColumns = columns;
			_pendingOnConfirm = onConfirm;
			return;
		}

		BuildInputs(tableName, columns, onConfirm);
	}

	public override void _Notification(int what)
	{
		// A go-back request from the window manager closes the popup like Cancel, and marking the
		// input handled stops other nodes from also reacting to it.
		if (what == NotificationWMGoBackRequest)
		{
			QueueFree();
			GetViewport().SetInputAsHandled();
		}
	}

	private void BuildInputs(string tableName, List<TableInsertColumnInfo> columns, Action<Dictionary<string, string>> onConfirm)
	{
		_lblTitle.Text = $"{Tr("KEY_ADD_ROW")}: {tableName}";
		// A null column list becomes empty, so the loop and the size estimate both work with zero
		// fields.
		_columns = columns ?? new List<TableInsertColumnInfo>();
		_onConfirm = onConfirm;
		// Removing earlier fields first makes a repeated Initialize replace the form instead of
		// appending to it.
		ClearInputs();

		foreach (var c in _columns)
		{
			var fieldWrap = new VBoxContainer();
			fieldWrap.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
			_inputsContainer.AddChild(fieldWrap);

			var lbl = new Label();
			lbl.Text = $"{c.Name} ({c.DataType})";
			lbl.AddThemeFontSizeOverride("font_size", 13);
			lbl.AddThemeColorOverride("font_color", new Color("#1F2937"));
			fieldWrap.AddChild(lbl);

			// The selector is used only for a non-identity foreign key with at least one option;
			// otherwise the column falls back to a plain text box.
			if (c.IsForeignKey && c.ForeignKeyOptions != null && c.ForeignKeyOptions.Count > 0 && !c.IsIdentity)
			{
				var fkSelector = new SearchableFkSelector();
				fkSelector.Name = $"Fk_{c.Name}";
				// Nullable columns get a hint that the field may stay empty.
				fkSelector.Setup(this, c.IsNullable ? Tr("KEY_LEAVE_EMPTY_FOR_DEFAULT") : Tr("KEY_SELECT_FK_VALUE"), c.ForeignKeyOptions, c.IsNullable);
				fieldWrap.AddChild(fkSelector);
				_fkSearchInputs[c.Name] = fkSelector;
			}
			else
			{
				var txt = new LineEdit();
				txt.Name = $"Txt_{c.Name}";
				txt.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
				txt.CustomMinimumSize = new Vector2(0, 38);
				txt.PlaceholderText = GetPlaceholderForType(c.DataType);
				ApplyInputStyle(txt);

				// Identity columns show a read-only marker text; OnExecute skips non-editable
				// boxes, so this text is never sent.
				if (c.IsIdentity)
				{
					txt.Text = Tr("KEY_AUTOINCREMENT_VALUE");
					txt.Editable = false;
				}
				else
				{
					ApplyInputRestriction(txt, c.DataType);
				}

				fieldWrap.AddChild(txt);
				_inputs[c.Name] = txt;
			}
		}

		CallDeferred(nameof(RecalculatePopupSize));
	}

	private void RecalculatePopupSize()
	{
		if (_panel == null || _scroll == null)
		{
			return;
		}

		var viewportSize = GetViewport().GetVisibleRect().Size;
		// Example: a 400-wide viewport gives availableWidth 376, and because it is under 720 the
		// width is 376, clamped to [300, 376]. A 1280-wide viewport gives 1280 × 0.34 = 435.2,
		// which lies inside [300, 460].
		var availableWidth = Mathf.Max(280, viewportSize.X - 24);
		var width = viewportSize.X < 720 ? availableWidth : viewportSize.X * 0.34f;
		var maxWidth = Mathf.Min(460, availableWidth);
		var minWidth = Mathf.Min(300, availableWidth);
		width = Mathf.Clamp(width, minWidth, maxWidth);

		// Each field is estimated at 68 px, plus 24 px padding. With five columns and a viewport
		// 800 high, the estimate is 364, maxHeight is 688 clamped to 680, and the scroll height is
		// min(680 − 132, max(180, 364)) = 364.
		var estimatedContentHeight = (_columns?.Count ?? 0) * 68 + 24;
		var maxHeight = Mathf.Clamp(viewportSize.Y * 0.86f, 360, 680);
		var buttonAndTitleHeight = 132;
		var scrollHeight = Mathf.Min(maxHeight - buttonAndTitleHeight, Mathf.Max(180, estimatedContentHeight));

		_panel.CustomMinimumSize = new Vector2(width, 0);
		// The scroll area is 36 px narrower than the panel but never below 240.
		_scroll.CustomMinimumSize = new Vector2(Mathf.Max(240, width - 36), scrollHeight);
	}

	private void ApplyInputStyle(LineEdit txt)
	{
		txt.AddThemeFontSizeOverride("font_size", 14);
		txt.AddThemeColorOverride("font_color", new Color("#1F2937"));
		txt.AddThemeColorOverride("font_placeholder_color", new Color("#94A3B8"));
		txt.AddThemeColorOverride("font_uneditable_color", new Color("#64748B"));
		txt.AddThemeColorOverride("caret_color", new Color("#94A3B8"));
		txt.AddThemeColorOverride("selection_color", new Color("#DBEAFE"));
		txt.AddThemeStyleboxOverride("normal", CreateInputStyle("#FFFFFF", "#DDE3EA"));
		txt.AddThemeStyleboxOverride("hover", CreateInputStyle("#FFFFFF", "#BFD7FF"));
		txt.AddThemeStyleboxOverride("focus", CreateInputStyle("#FFFFFF", "#2348B8"));
		txt.AddThemeStyleboxOverride("read_only", CreateInputStyle("#F8FAFC", "#E2E8F0"));
	}

	private void ApplyOptionStyle(OptionButton optionButton)
	{
		optionButton.AddThemeFontSizeOverride("font_size", 14);
		optionButton.AddThemeColorOverride("font_color", new Color("#1F2937"));
		optionButton.AddThemeColorOverride("font_hover_color", new Color("#1F2937"));
		optionButton.AddThemeColorOverride("font_pressed_color", new Color("#1F2937"));
		optionButton.AddThemeColorOverride("font_focus_color", new Color("#1F2937"));
		optionButton.AddThemeColorOverride("font_hover_pressed_color", new Color("#1F2937"));
		optionButton.AddThemeColorOverride("font_selected_color", new Color("#1F2937"));
		optionButton.AddThemeColorOverride("font_disabled_color", new Color("#94A3B8"));
		optionButton.AddThemeStyleboxOverride("normal", CreateInputStyle("#FFFFFF", "#DDE3EA"));
		optionButton.AddThemeStyleboxOverride("hover", CreateInputStyle("#FFFFFF", "#BFD7FF"));
		optionButton.AddThemeStyleboxOverride("pressed", CreateInputStyle("#EFF6FF", "#2348B8"));
		optionButton.AddThemeStyleboxOverride("focus", CreateInputStyle("#FFFFFF", "#2348B8"));
		optionButton.AddThemeStyleboxOverride("disabled", CreateInputStyle("#F1F5F9", "#E2E8F0"));
		OptionButtonPopupStyler.Attach(optionButton);
	}

	private void AddOptionItem(OptionButton optionButton, string text, string value)
	{
		optionButton.AddItem(text);
		var idx = optionButton.ItemCount - 1;
		optionButton.SetItemMetadata(idx, value);
		var popup = optionButton.GetPopup();
		popup.SetItemAsCheckable(idx, false);
		popup.SetItemAsRadioCheckable(idx, false);
		popup.SetItemChecked(idx, false);
		popup.SetItemIcon(idx, null);
	}

	private string ShortenOptionText(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return "";
		}

		// Without a viewport a width of 480 is assumed, which gives the 36-character limit.
		// Example: a 60-character text at width 600 becomes its first 51 characters plus "...", 54
		// in total.
		var viewportWidth = GetViewport()?.GetVisibleRect().Size.X ?? 480;
		var maxLength = viewportWidth < 500 ? 36 : 54;
		return text.Length <= maxLength ? text : text.Substring(0, maxLength - 3) + "...";
	}

	private StyleBoxFlat CreateInputStyle(string bgColor, string borderColor)
	{
		var style = new StyleBoxFlat
		{
			BgColor = new Color(bgColor),
			BorderColor = new Color(borderColor)
		};
		style.SetBorderWidthAll(1);
		style.SetCornerRadiusAll(8);
		style.SetContentMargin(Side.Left, 10);
		style.SetContentMargin(Side.Right, 10);
		style.SetContentMargin(Side.Top, 8);
		style.SetContentMargin(Side.Bottom, 8);
		return style;
	}

	private void ClearInputs()
	{
		if (_inputsContainer == null)
		{
			return;
		}

		// RemoveChild detaches each field at once, so old fields never sit beside the new ones
		// while QueueFree waits until the end of the frame.
		foreach (var child in _inputsContainer.GetChildren(false))
		{
			_inputsContainer.RemoveChild(child);
			child.QueueFree();
		}

		_inputs.Clear();
		_fkInputs.Clear();
		_fkSearchInputs.Clear();
	}

	private string GetPlaceholderForType(string dataType)
	{
		// Lower-casing lets names such as "INT" or "DateTime" match the lowercase lists below;
		// types not listed, such as text types, get the translated leave-empty hint.
		dataType = dataType.ToLower();

		if (IsDateTimeType(dataType)) return "yyyy-MM-dd HH:mm:ss";
		if (IsDateType(dataType)) return "yyyy-MM-dd";
		if (IsTimeType(dataType)) return "HH:mm:ss";
		if (IsBooleanType(dataType)) return "true / false";
		if (IsIntegerType(dataType)) return "0";
		if (IsDecimalType(dataType)) return "0.00";

		return Tr("KEY_LEAVE_EMPTY_FOR_DEFAULT");
	}

	private void ApplyInputRestriction(LineEdit txt, string dataType)
	{
		dataType = dataType.ToLower();

		if (IsIntegerType(dataType))
		{
			txt.TextChanged += (value) =>
			{
				// Every character except digits and minus signs is stripped, so "12a-3" becomes
				// "12-3". The caret is then moved to the end of the shortened text.
				string cleaned = Regex.Replace(value, @"[^0-9\-]", "");
				if (cleaned != value)
				{
					txt.Text = cleaned;
					txt.CaretColumn = txt.Text.Length;
				}
			};
		}
		else if (IsDecimalType(dataType))
		{
			txt.TextChanged += (value) =>
			{
				// Dots, commas and minus signs are kept as typed; the text is passed on unchanged,
				// with no conversion between comma and dot.
				string cleaned = Regex.Replace(value, @"[^0-9\.\,\-]", "");
				if (cleaned != value)
				{
					txt.Text = cleaned;
					txt.CaretColumn = txt.Text.Length;
				}
			};
		}
	}

	private bool IsIntegerType(string dataType)
	{
		return dataType == "int" || dataType == "bigint" ||
			   dataType == "smallint" || dataType == "tinyint" ||
			   dataType == "mediumint";
	}

	private bool IsDecimalType(string dataType)
	{
		return dataType == "decimal" || dataType == "numeric" ||
			   dataType == "float" || dataType == "real" ||
			   dataType == "double" || dataType == "money" ||
			   dataType == "smallmoney";
	}

	private bool IsBooleanType(string dataType)
	{
		return dataType == "bit" || dataType == "boolean" || dataType == "bool";
	}

	private bool IsDateType(string dataType)
	{
		return dataType == "date";
	}

	private bool IsDateTimeType(string dataType)
	{
		return dataType == "datetime" || dataType == "datetime2" ||
			   dataType == "smalldatetime" || dataType == "timestamp";
	}

	private bool IsTimeType(string dataType)
	{
		return dataType == "time";
	}

	private void OnExecute()
	{
		var result = new Dictionary<string, string>();

		foreach (var pair in _inputs)
		{
			// Skips controls that have already been freed.
			if (pair.Value == null || !GodotObject.IsInstanceValid(pair.Value))
			{
				continue;
			}

			if (!pair.Value.Editable)
			{
				continue;
			}

			var text = pair.Value.Text;
			// A blank field leaves the column out of the result instead of sending an empty
			// string.
			if (string.IsNullOrWhiteSpace(text))
			{
				continue;
			}

			result[pair.Key] = text;
		}

		foreach (var pair in _fkInputs)
		{
			if (pair.Value == null || !GodotObject.IsInstanceValid(pair.Value) || pair.Value.Selected < 0)
			{
				continue;
			}

			var metadata = pair.Value.GetItemMetadata(pair.Value.Selected);
			// Nil metadata counts as an empty choice.
			var value = metadata.VariantType == Variant.Type.Nil ? "" : metadata.ToString();

			if (string.IsNullOrWhiteSpace(value))
			{
				// An empty choice is allowed when the column is nullable or has no matching column
				// record. For a required column the method warns and returns, so the callback is
				// not invoked and the popup stays open for another try.
				var fkCol = _columns.Find((c) => c.Name == pair.Key);
				if (fkCol == null || fkCol.IsNullable)
				{
					continue;
				}

				var alertLayer = GetNode<AlertLayer>("/root/AlertLayer");
				// If the alert layer is missing, the method still returns without confirming.
				if (alertLayer == null) return;
				alertLayer.ShowAlert(Tr("KEY_SELECT_FK_VALUE"), "warning");
				return;
			}

			result[pair.Key] = value;
		}

		// Searchable selectors follow the same rules, reading the chosen value straight from
		// SelectedValue.
		foreach (var pair in _fkSearchInputs)
		{
			if (pair.Value == null || !GodotObject.IsInstanceValid(pair.Value))
			{
				continue;
			}

			var value = pair.Value.SelectedValue;
			if (string.IsNullOrWhiteSpace(value))
			{
				var fkCol = _columns.Find((c) => c.Name == pair.Key);
				if (fkCol == null || fkCol.IsNullable)
				{
					continue;
				}

				var alertLayer = GetNode<AlertLayer>("/root/AlertLayer");
				if (alertLayer == null) return;
				alertLayer.ShowAlert(Tr("KEY_SELECT_FK_VALUE"), "warning");
				return;
			}

			result[pair.Key] = value;
		}

		// The callback runs before the popup is queued for freeing, and the popup closes even when
		// no callback was given.
		_onConfirm?.Invoke(result);
		QueueFree();
	}
}
