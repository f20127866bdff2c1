/*
 * Shows one named item as a card with an icon chosen by its type, and either behaves as a tappable
 * navigation entry or shows edit, action and delete buttons. SetChildName may be called before or
 * after _Ready: values are stored in fields and applied by ApplyData once the child nodes are
 * resolved. Button presses and qualifying taps emit the stored name through signals. A tap is a
 * press and release that stays within a small distance, unless
 * ScrollTouchAssistant.ShouldSuppressClick returns true.
 */
using Godot;

public partial class ChildCard : PanelContainer
{
	private Label _nameLabel;
	private TextureRect _icon;
	private HBoxContainer _btnContainer;
	private Button _btnEdit;
	private Button _btnAction;
	private Button _btnDelete;
	private string _currentName;
	private string _currentType;
	private bool _isNavigable;
	/// <summary>
	/// Set at the end of _Ready, so ApplyData never runs while the node fields are still null.
	/// </summary>
	private bool _isInitialized = false;
	private bool _isPressCandidate = false;
	/// <summary>
	/// Press-to-release distance limit. For example, a press at (10,10) and release at (15,14) are
	/// about 6.4 apart and select the item, while a release at (20,10) is 10 apart and does
	/// nothing.
	/// </summary>
	private const float TapDragThreshold = 8f;
	private Vector2 _pressPosition = Vector2.Zero;

	[Signal] public delegate void ChildSelectedEventHandler(string itemName);
	[Signal] public delegate void EditRequestedEventHandler(string itemName);
	[Signal] public delegate void ActionRequestedEventHandler(string itemName);
	[Signal] public delegate void DeleteRequestedEventHandler(string itemName);

	public override void _Ready()
	{
		_icon = GetNode<TextureRect>("MarginContainer/VBoxContainer/HBoxContainer/Icon");
		_nameLabel = GetNode<Label>("MarginContainer/VBoxContainer/HBoxContainer/Name");
		_btnContainer = GetNode<HBoxContainer>("MarginContainer/VBoxContainer/HBoxContainer2");
		_btnEdit = GetNode<Button>("MarginContainer/VBoxContainer/HBoxContainer2/BtnEdit");
		_btnAction = GetNode<Button>("MarginContainer/VBoxContainer/HBoxContainer2/BtnAction");
		_btnDelete = GetNode<Button>("MarginContainer/VBoxContainer/HBoxContainer2/BtnDelete");
		
		_btnEdit.Text = "\uf303";
		_btnDelete.Text = "\uf1f8";
		_btnEdit.TooltipText = Tr("KEY_EDIT");
		_btnDelete.TooltipText = Tr("KEY_DELETE");

		_btnEdit.Pressed += OnBtnEditPressed;
		_btnAction.Pressed += OnBtnActionPressed;
		_btnDelete.Pressed += OnBtnDeletePressed;

		// Data passed to SetChildName before the card entered the tree is applied here, and later
		// calls apply it immediately.
		_isInitialized = true;
		ApplyData();
	}

	private void OnBtnEditPressed() => EmitSignal(SignalName.EditRequested, _currentName);
	private void OnBtnActionPressed() => EmitSignal(SignalName.ActionRequested, _currentName);
	private void OnBtnDeletePressed() => EmitSignal(SignalName.DeleteRequested, _currentName);

	public void SetChildName(string name, string type = "", bool isNavigable = false)
	{
		_currentName = name;
		_currentType = type;
		_isNavigable = isNavigable;
		
		if (_isInitialized) ApplyData();
	}

	private void ApplyData()
	{
		// Only the displayed text is translated; signals still carry the raw name.
		_nameLabel.Text = _currentName == "Export" ? Tr("KEY_EXPORT") : _currentName;

		switch (_currentType)
		{
			case "Schema": _icon.Texture = GD.Load<Texture2D>("res://icons/schema.png"); break;
			case "Table": _icon.Texture = GD.Load<Texture2D>("res://icons/table.png"); break;
			case "Function": _icon.Texture = GD.Load<Texture2D>("res://icons/function.png"); break;
			case "Procedure": _icon.Texture = GD.Load<Texture2D>("res://icons/procedure.png"); break;
			case "View": _icon.Texture = GD.Load<Texture2D>("res://icons/view.png"); break;
			case "Query": _icon.Texture = GD.Load<Texture2D>("res://icons/query.png"); break;
			case "Performance": _icon.Texture = GD.Load<Texture2D>("res://icons/performance.png"); break;
			case "ERDiagram": _icon.Texture = GD.Load<Texture2D>("res://icons/erdiagram.png"); break;
			case "Export": _icon.Texture = GD.Load<Texture2D>("res://icons/export.png"); break;
			// Database, empty, null and unrecognized types all get the generic icon.
			case "Database": 
			default: _icon.Texture = GD.Load<Texture2D>("res://icons/generic.png"); break;
		}

		// Navigable cards rely on taps and hide their buttons; non-navigable cards ignore input in
		// _GuiInput.
		if (_isNavigable)
		{
			_btnContainer.Visible = false;
			MouseDefaultCursorShape = CursorShape.PointingHand;
		}
		else
		{
			_btnContainer.Visible = true;
			MouseDefaultCursorShape = CursorShape.Arrow;
			
			// Labels and tooltips are reassigned on every call so a card reused with another type
			// does not keep stale text.
			if (_currentType == "Table")
			{
				_btnAction.Text = Tr("KEY_VIEW");
				_btnEdit.TooltipText = Tr("KEY_DESIGN");
			}
			else
			{
				_btnAction.Text = Tr("KEY_EXECUTE");
				_btnEdit.TooltipText = Tr("KEY_EDIT");
			}
			
			_btnDelete.TooltipText = Tr("KEY_DELETE");
		}
	}

	public override void _GuiInput(InputEvent @event)
	{
		if (!_isNavigable) return;

		if (@event is InputEventMouseButton mouseBtn)
		{
			// Only the left button counts for mouse input; touch events have no button filter.
			if (mouseBtn.ButtonIndex != MouseButton.Left) return;
			if (mouseBtn.Pressed)
			{
				_isPressCandidate = true;
				_pressPosition = mouseBtn.Position;
				return;
			}
			// A release whose candidate was cleared by earlier movement, or with no matching
			// press, selects nothing.
			if (!_isPressCandidate) return;
			_isPressCandidate = false;
			if (ScrollTouchAssistant.ShouldSuppressClick())
			{
				// The release is consumed so it does not propagate further, and no selection is
				// emitted.
				AcceptEvent();
				return;
			}
			if (_pressPosition.DistanceTo(mouseBtn.Position) > TapDragThreshold) return;
			EmitSignal(SignalName.ChildSelected, _currentName);
			return;
		}

		if (@event is InputEventScreenTouch touch)
		{
			if (touch.Pressed)
			{
				_isPressCandidate = true;
				_pressPosition = touch.Position;
				return;
			}
			if (!_isPressCandidate) return;
			_isPressCandidate = false;
			if (ScrollTouchAssistant.ShouldSuppressClick())
			{
				AcceptEvent();
				return;
			}
			if (_pressPosition.DistanceTo(touch.Position) > TapDragThreshold) return;
			EmitSignal(SignalName.ChildSelected, _currentName);
			return;
		}

		if (@event is InputEventMouseMotion motion)
		{
			// Moving past the threshold cancels the tap even if the pointer later returns near the
			// start point.
			if (_isPressCandidate && _pressPosition.DistanceTo(motion.Position) > TapDragThreshold)
				_isPressCandidate = false;
			return;
		}

		if (@event is InputEventScreenDrag drag)
		{
			if (_isPressCandidate && _pressPosition.DistanceTo(drag.Position) > TapDragThreshold)
				_isPressCandidate = false;
		}
	}
}
