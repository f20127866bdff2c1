/*
 * Shows an overlay with one styled text box for each parameter name. When the user executes, it
 * gathers the typed text into a name-to-value dictionary, hands it to a callback and frees itself.
 * Initialize can run before _Ready. In that case the arguments are held in pending fields, and
 * _Ready replays them once the node references exist. The Cancel button and the back request also
 * free the popup.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class TableParamPopup : ColorRect
{
	private VBoxContainer _inputsContainer;
	private List<string> _paramNames = new List<string>();
	private Label _lblTitle;
	private Action<Dictionary<string, string>> _onConfirm;
	/// <summary>
	/// These hold Initialize's arguments until _Ready can build the inputs. A non-null
	/// _pendingParamNames marks that a replay is due.
	/// </summary>
	private string _pendingRoutineName = null;
	private List<string> _pendingParamNames = null;
	private Action<Dictionary<string, string>> _pendingOnConfirm = null;

	public override void _Ready()
	{
		_inputsContainer = GetNode<VBoxContainer>("CenterContainer/PanelContainer/VBoxContainer/ScrollContainer/InputsContainer");
		_lblTitle = GetNode<Label>("CenterContainer/PanelContainer/VBoxContainer/LblTitle");

		GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/BtnCancel").Pressed += () => QueueFree();
		GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/BtnExecute").Pressed += OnExecute;

		_inputsContainer.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;

		// After the replay the pending fields are cleared, so they are used only once.
		if (_pendingParamNames != null)
		{
			BuildInputs(_pendingRoutineName, _pendingParamNames, _pendingOnConfirm);
			_pendingRoutineName = null;
			_pendingParamNames = null;
			_pendingOnConfirm = null;
		}
	}

	public void Initialize(string routineName, List<string> paramNames, Action<Dictionary<string, string>> onConfirm)
	{
		// Before _Ready these references are null, so building the inputs now would fail.
		if (_inputsContainer == null || _lblTitle == null)
		{
			_pendingRoutineName = routineName;
			// A null list is stored as empty, since _Ready replays only a non-null one.
			_pendingParamNames = paramNames ?? new List<string>();
			_pendingOnConfirm = onConfirm;
			return;
		}

		BuildInputs(routineName, paramNames, onConfirm);
	}

	public override void _Notification(int what)
	{
		if (what == NotificationWMGoBackRequest)
		{
			QueueFree();
			GetViewport().SetInputAsHandled();
		}
	}

	private void BuildInputs(string routineName, List<string> paramNames, Action<Dictionary<string, string>> onConfirm)
	{
		_lblTitle.Text = Tr("KEY_PARAMETERS") + ": " + routineName;
		_paramNames = paramNames ?? new List<string>();
		_onConfirm = onConfirm;

		// Removing the old inputs keeps a repeated Initialize from stacking a second set of boxes.
		ClearInputs();
		
		foreach (string pName in _paramNames)
		{
			var txt = new LineEdit
			{
				SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
				CustomMinimumSize = new Vector2(0, 35),
				PlaceholderText = pName
			};
			ApplyInputStyle(txt);
			_inputsContainer.AddChild(txt);
		}
	}

	private void ApplyInputStyle(LineEdit txt)
	{
		txt.AddThemeFontSizeOverride("font_size", 14);
		txt.AddThemeColorOverride("font_color", new Color("#1F2937"));
		txt.AddThemeColorOverride("font_placeholder_color", new Color("#94A3B8"));
		txt.AddThemeColorOverride("font_uneditable_color", new Color("#64748B"));
		txt.AddThemeColorOverride("caret_color", new Color("#94A3B8"));
		txt.AddThemeColorOverride("selection_color", new Color("#DBEAFE"));
		txt.AddThemeStyleboxOverride("normal", CreateInputStyle("#F8FAFC", "#DDE3EA"));
		txt.AddThemeStyleboxOverride("hover", CreateInputStyle("#FFFFFF", "#BFD7FF"));
		txt.AddThemeStyleboxOverride("focus", CreateInputStyle("#FFFFFF", "#2348B8"));
		txt.AddThemeStyleboxOverride("read_only", CreateInputStyle("#F1F5F9", "#E2E8F0"));
	}

	/// <summary>
	/// Each call returns a new box with a 1px border, 8px corner radius and 10/8px
	/// horizontal/vertical padding. The caller supplies only the colors.
	/// </summary>
	private StyleBoxFlat CreateInputStyle(string bgColor, string borderColor)
	{
		var style = new StyleBoxFlat
		{
			BgColor = new Color(bgColor),
			BorderColor = new Color(borderColor)
		};
		style.SetBorderWidthAll(1);
		style.SetCornerRadiusAll(8);
		style.ContentMarginLeft = 10f;
		style.ContentMarginRight = 10f;
		style.ContentMarginTop = 8f;
		style.ContentMarginBottom = 8f;
		return style;
	}

	private void ClearInputs()
	{
		if (_inputsContainer == null) return;

		foreach (Node child in _inputsContainer.GetChildren())
		{
			// Detaching the child first takes it out of the container at once. QueueFree alone
			// would leave it listed until the frame ends, and OnExecute could then count it.
			_inputsContainer.RemoveChild(child);
			child.QueueFree();
		}
	}

	private void OnExecute()
	{
		if (_inputsContainer == null) return;

		var parameterValues = new Dictionary<string, string>();
		int index = 0;
		// Values pair with names by order, so the nth LineEdit fills the nth name. If two names
		// are equal, the later box's text overwrites the earlier one.
		foreach (Node child in _inputsContainer.GetChildren())
		{
			if (child is LineEdit txt)
			{
				// Any boxes beyond the number of names are ignored.
				if (index >= _paramNames.Count) break;
				parameterValues[_paramNames[index]] = txt.Text;
				index++;
			}
		}

		// The popup frees itself even when no callback was given.
		_onConfirm?.Invoke(parameterValues);
		QueueFree();
	}
}
