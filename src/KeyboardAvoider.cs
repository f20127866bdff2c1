/*
 * Moves the current scene upward on Android and iOS so that a focused LineEdit or TextEdit stays
 * above the on-screen keyboard. Each frame, _Process works out a target shift and eases the
 * applied shift toward it. _Input and TryHandleTextInputOverflowDrag add a separate manual shift
 * from finger or mouse drags. Both shifts are subtracted from the scene's recorded original Y and
 * clamped so the scene never drops below its original top or lifts its bottom more than a small
 * margin above the keyboard. Losing focus, closing the keyboard or changing scenes restores the
 * original position.
 */
using Godot;

public partial class KeyboardAvoider : Node
{
	private const float ExtraPadding = 0f;
	private const float CodeEditTopLimit = 10f;
	private const float SmoothFactor = 0.35f;
	private const float ManualDragSpeed = 1f;
	private const float GlobalDragThreshold = 6f;
	private const float SceneBottomKeyboardPadding = 15f;

	/// <summary>
	/// Record which pointer kind began a scene drag, so a release or motion from the other kind is
	/// ignored.
	/// </summary>
	private const int GlobalSceneDragSourceNone = 0;
	private const int GlobalSceneDragSourceTouch = 1;
	private const int GlobalSceneDragSourceMouse = 2;

	private Control _currentSceneControl;
	private Vector2 _currentSceneOriginalPosition;
	private bool _hasSceneOriginalPosition;
	private Control _lastFocusedControl;
	private int _lastKeyboardHeightPx;
	/// <summary>
	/// The applied scene shift is _currentOffset (eased automatic part) plus _manualOffset (drag
	/// part); ApplyScenePosition draws the scene at original Y minus both.
	/// </summary>
	private float _currentOffset;
	private float _targetOffset;
	private float _manualOffset;
	private bool _keyboardActive;
	private bool _manualMoveActive;
	private bool _textInputDragActive;
	private ulong _textInputDragActiveUntilMs;
	private bool _globalSceneDragPressing;
	private bool _globalSceneDragActive;
	private int _globalSceneDragPointerSource;
	private Vector2 _globalSceneDragPressPosition = Vector2.Zero;
	private Vector2 _globalSceneDragLastPosition = Vector2.Zero;

	/// <summary>
	/// A grace window follows each call: 350 ms after enabling and 260 ms after disabling.
	/// IsTextInputDragActive stays true until it expires, so easing does not snap the scene back
	/// right after a drag.
	/// </summary>
	public void SetTextInputDragActive(bool active)
	{
		_textInputDragActive = active;

		if (active)
		{
			_textInputDragActiveUntilMs = Time.GetTicksMsec() + 350;
		}
		else
		{
			_textInputDragActiveUntilMs = Time.GetTicksMsec() + 260;
		}
	}

	private bool IsTextInputDragActive()
	{
		return _textInputDragActive || Time.GetTicksMsec() <= _textInputDragActiveUntilMs;
	}

	public override void _Process(double delta)
	{
		// Only mobile platforms are handled; on every other OS the scene is never moved.
		if (OS.GetName() != "Android" && OS.GetName() != "iOS")
		{
			return;
		}

		if (!EnsureSceneTracking())
		{
			return;
		}

		Control focused = GetViewport().GuiGetFocusOwner();

		// Losing text focus or closing the keyboard restores the scene and clears the tracking
		// state, so the next keyboard opening starts from zero.
		if (!IsTextInput(focused))
		{
			ResetScenePosition();
			_lastFocusedControl = null;
			_lastKeyboardHeightPx = 0;
			ResetGlobalSceneDrag();
			return;
		}

		int keyboardHeight = DisplayServer.VirtualKeyboardGetHeight();

		if (keyboardHeight <= 0)
		{
			ResetScenePosition();
			_lastFocusedControl = null;
			_lastKeyboardHeightPx = 0;
			ResetGlobalSceneDrag();
			return;
		}

		var focusChanged = !ReferenceEquals(_lastFocusedControl, focused);
		// Height jitter of 2 px or less is ignored, so it does not trigger a recalculation.
		var keyboardHeightChanged = Mathf.Abs(_lastKeyboardHeightPx - keyboardHeight) > 2;

		// The target is recalculated only on keyboard open, focus change or height change;
		// recalculating clears manual-move mode so smoothing resumes. The target is a whole
		// shift, so a manual drag is folded into the smoothed offset and the scene moves on from
		// where it stands.
		if (!_keyboardActive || focusChanged || keyboardHeightChanged)
		{
			_targetOffset = CalculateRequiredOffset(focused, keyboardHeight);
			_currentOffset += _manualOffset;
			_manualOffset = 0;
			_lastFocusedControl = focused;
			_lastKeyboardHeightPx = keyboardHeight;
			_keyboardActive = true;
			_manualMoveActive = false;
		}

		// During any drag, easing pauses, but the position is still applied so the clamp keeps
		// acting on the manual offset.
		if (_manualMoveActive || IsTextInputDragActive() || _globalSceneDragPressing || _globalSceneDragActive)
		{
			ApplyScenePosition();
			return;
		}

		_currentOffset = MoveTowardsSmooth(_currentOffset, _targetOffset);
		ApplyScenePosition();
	}

	public override void _Input(InputEvent ev)
	{
		if (!CanHandleGlobalSceneDrag(out Control focusedControl))
		{
			return;
		}

		if (TryGetSceneDragPressEvent(ev, out bool pressed, out Vector2 globalPosition, out int source))
		{
			if (pressed)
			{
				// Toolbar, text inputs, and scroll panels must keep ownership of their own drags.
				if (IsPointInsideNodeNamed(GetTree().Root, globalPosition, "TextInputToolbar") ||
					IsPointInsideTextInput(GetTree().Root, globalPosition) ||
					IsPointInsideScrollableContainer(GetTree().Root, globalPosition))
				{
					ResetGlobalSceneDrag();
					return;
				}

				_globalSceneDragPressing = true;
				_globalSceneDragActive = false;
				_globalSceneDragPointerSource = source;
				_globalSceneDragPressPosition = globalPosition;
				_globalSceneDragLastPosition = globalPosition;
				// The press is marked handled, so the GUI never sees it. Grabbing focus again
				// keeps the text input as focus owner, which every check here requires.
				focusedControl.GrabFocus();
				GetViewport().SetInputAsHandled();
				return;
			}

			// A release from a different pointer kind than the one that began the drag leaves the
			// drag running.
			if (_globalSceneDragPointerSource != source)
			{
				return;
			}

			if (_globalSceneDragPressing || _globalSceneDragActive)
			{
				focusedControl.GrabFocus();
				ResetGlobalSceneDrag();
				GetViewport().SetInputAsHandled();
			}

			return;
		}

		if (TryGetSceneDragMotionEvent(ev, out Vector2 motionGlobalPosition, out Vector2 relative, out int motionSource))
		{
			if (!_globalSceneDragPressing || _globalSceneDragPointerSource != motionSource)
			{
				return;
			}

			// Motion under 6 px from the press point does not start a drag. A small jitter during
			// a tap therefore does not move the scene.
			if (!_globalSceneDragActive && motionGlobalPosition.DistanceTo(_globalSceneDragPressPosition) < GlobalDragThreshold)
			{
				focusedControl.GrabFocus();
				GetViewport().SetInputAsHandled();
				return;
			}

			_globalSceneDragActive = true;
			SetTextInputDragActive(true);
			_keyboardActive = true;
			_manualMoveActive = true;

			MoveSceneOnly(-relative.Y * ManualDragSpeed);
			_globalSceneDragLastPosition = motionGlobalPosition;
			focusedControl.GrabFocus();
			GetViewport().SetInputAsHandled();
		}
	}

	/// <summary>
	/// Called with the finger delta a text input could not use itself. Returns true only if the
	/// clamped manual offset actually changed, so the caller can tell whether the scene absorbed
	/// the motion.
	/// </summary>
	public bool TryHandleTextInputOverflowDrag(Control focusedControl, float remainingFingerDeltaY)
	{
		if (!IsTextInput(focusedControl))
		{
			return false;
		}

		if (OS.GetName() != "Android" && OS.GetName() != "iOS")
		{
			return false;
		}

		if (DisplayServer.VirtualKeyboardGetHeight() <= 0)
		{
			return false;
		}

		if (!EnsureSceneTracking())
		{
			return false;
		}

		_keyboardActive = true;
		_manualMoveActive = true;
		_textInputDragActive = true;
		_textInputDragActiveUntilMs = Time.GetTicksMsec() + 350;

		// The sign is inverted: dragging up (negative delta Y) raises the offset, which lifts the
		// scene.
		return MoveSceneOnly(-remainingFingerDeltaY * ManualDragSpeed);
	}

	public bool IsKeyboardOpen()
	{
		if (OS.GetName() != "Android" && OS.GetName() != "iOS")
		{
			return false;
		}

		return DisplayServer.VirtualKeyboardGetHeight() > 0;
	}

	private bool CanHandleGlobalSceneDrag(out Control focusedControl)
	{
		focusedControl = GetViewport().GuiGetFocusOwner();

		if (!IsTextInput(focusedControl))
		{
			return false;
		}

		if (OS.GetName() != "Android" && OS.GetName() != "iOS")
		{
			return false;
		}

		if (DisplayServer.VirtualKeyboardGetHeight() <= 0)
		{
			return false;
		}

		if (!EnsureSceneTracking())
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Only touch and left mouse button events count as presses; other buttons return false, so
	/// _Input goes on to check for motion.
	/// </summary>
	private bool TryGetSceneDragPressEvent(InputEvent ev, out bool pressed, out Vector2 globalPosition, out int source)
	{
		pressed = false;
		globalPosition = Vector2.Zero;
		source = GlobalSceneDragSourceNone;

		if (ev is InputEventScreenTouch touch)
		{
			pressed = touch.Pressed;
			globalPosition = touch.Position;
			source = GlobalSceneDragSourceTouch;
			return true;
		}

		if (ev is InputEventMouseButton mouseButton && mouseButton.ButtonIndex == MouseButton.Left)
		{
			pressed = mouseButton.Pressed;
			globalPosition = mouseButton.Position;
			source = GlobalSceneDragSourceMouse;
			return true;
		}

		return false;
	}

	private bool TryGetSceneDragMotionEvent(InputEvent ev, out Vector2 globalPosition, out Vector2 relative, out int source)
	{
		globalPosition = Vector2.Zero;
		relative = Vector2.Zero;
		source = GlobalSceneDragSourceNone;

		if (ev is InputEventScreenDrag drag)
		{
			globalPosition = drag.Position;
			relative = drag.Relative;
			source = GlobalSceneDragSourceTouch;
			return true;
		}

		// Mouse motion counts only while some button is held, which mirrors a touch drag.
		if (ev is InputEventMouseMotion mouseMotion && mouseMotion.ButtonMask != 0)
		{
			globalPosition = mouseMotion.Position;
			relative = mouseMotion.Relative;
			source = GlobalSceneDragSourceMouse;
			return true;
		}

		return false;
	}

	private void ResetGlobalSceneDrag()
	{
		_globalSceneDragPressing = false;
		_globalSceneDragActive = false;
		_globalSceneDragPressPosition = Vector2.Zero;
		_globalSceneDragLastPosition = Vector2.Zero;
		_globalSceneDragPointerSource = GlobalSceneDragSourceNone;
	}

	/// <summary>
	/// Returns the total shift needed, not an increment. Example: a visible height of 720 in a
	/// window 1440 high gives a scale of 0.5, so a 600 px keyboard becomes 300 and keyboardTop =
	/// 420. A control spanning 400 to 440 needs 20.
	/// </summary>
	private float CalculateRequiredOffset(Control focusedControl, int keyboardHeightPx)
	{
		Vector2 virtualSize = GetViewport().GetVisibleRect().Size;
		Vector2I actualSize = DisplayServer.WindowGetSize();

		if (virtualSize.Y <= 0 || actualSize.Y <= 0)
		{
			return 0;
		}

		float scale = virtualSize.Y / actualSize.Y;

		float keyboardTop = virtualSize.Y - (keyboardHeightPx * scale);

		Rect2 rect = focusedControl.GetGlobalRect();
		// Adding back the applied offsets recovers the control's unshifted position when the
		// control lies inside the tracked scene, because the scene is drawn at original Y minus
		// both offsets.
		float displayedControlTop = rect.Position.Y + _currentOffset + _manualOffset;
		float displayedControlBottom = displayedControlTop + rect.Size.Y;

		if (displayedControlBottom <= keyboardTop)
		{
			return 0;
		}

		float required = displayedControlBottom + ExtraPadding - keyboardTop;

		if (required < 0)
		{
			required = 0;
		}

		// For a TextEdit, the shift is capped so its top stays at least CodeEditTopLimit below the
		// view top. Example: top 400 caps at 390, so 20 is kept.
		if (focusedControl is TextEdit)
		{
			float maxOffsetKeepingTop = Mathf.Max(0, displayedControlTop - CodeEditTopLimit);
			return Mathf.Min(required, maxOffsetKeepingTop);
		}

		return required;
	}

	/// <summary>
	/// Closes 35% of the gap per call, not scaled by frame time. From 0 toward 20: 7, then 11.55,
	/// and so on. It snaps to the target once within 0.5, so it ends exactly on it.
	/// </summary>
	private float MoveTowardsSmooth(float current, float target)
	{
		if (Mathf.Abs(current - target) < 0.5f)
		{
			return target;
		}

		return Mathf.Lerp(current, target, SmoothFactor);
	}

	private bool MoveSceneOnly(float amount)
	{
		if (Mathf.IsZeroApprox(amount))
		{
			return false;
		}

		_manualMoveActive = true;
		float previousManualOffset = _manualOffset;
		_manualOffset += amount;
		// The clamp can cut the new amount back, so the return value compares the offset before
		// and after clamping.
		ClampSceneOffsetsToKeyboardBounds();
		bool changed = !Mathf.IsEqualApprox(previousManualOffset, _manualOffset);
		ApplyScenePosition();
		return changed;
	}

	private void ApplyScenePosition()
	{
		if (_currentSceneControl == null || !_hasSceneOriginalPosition || !GodotObject.IsInstanceValid(_currentSceneControl))
		{
			return;
		}

		ClampSceneOffsetsToKeyboardBounds();

		_currentSceneControl.Position = new Vector2(
			_currentSceneOriginalPosition.X,
			_currentSceneOriginalPosition.Y - _currentOffset - _manualOffset
		);
	}

	/// <summary>
	/// Clamping is done only through _manualOffset, which can turn negative to cancel an oversized
	/// eased offset. Example: original Y 0, scene height 720, keyboardTop 420. Then maxY = 420 + 15
	/// - 720 = -285. A total offset of 300 clamps to 285, and the manual offset becomes 285 minus
	/// the eased part.
	/// </summary>
	private void ClampSceneOffsetsToKeyboardBounds()
	{
		if (_currentSceneControl == null || !_hasSceneOriginalPosition || !GodotObject.IsInstanceValid(_currentSceneControl))
		{
			return;
		}

		if (!TryGetKeyboardTop(out float keyboardTop))
		{
			return;
		}

		// The height falls back from the control's Size to its global rect and then to the
		// viewport. If all are zero, no clamping is done.
		float sceneHeight = _currentSceneControl.Size.Y;

		if (sceneHeight <= 0)
		{
			sceneHeight = _currentSceneControl.GetGlobalRect().Size.Y;
		}

		if (sceneHeight <= 0)
		{
			sceneHeight = GetViewport().GetVisibleRect().Size.Y;
		}

		if (sceneHeight <= 0)
		{
			return;
		}

		float minVisibleTop = _currentSceneOriginalPosition.Y;
		float maxY = keyboardTop + SceneBottomKeyboardPadding - sceneHeight;

		// A scene short enough to fit above the keyboard gets maxY equal to its original top,
		// which pins it in place.
		if (maxY > minVisibleTop)
		{
			maxY = minVisibleTop;
		}

		float currentSceneY = _currentOffset + _manualOffset;
		float clampedSceneY = Mathf.Clamp(_currentSceneOriginalPosition.Y - currentSceneY, maxY, minVisibleTop);
		float clampedTotalOffset = _currentSceneOriginalPosition.Y - clampedSceneY;
		_manualOffset = clampedTotalOffset - _currentOffset;
	}

	/// <summary>
	/// Uses the same pixel-to-virtual scaling as CalculateRequiredOffset. Returns false when the
	/// keyboard is closed or either size is zero, and the clamp is then skipped.
	/// </summary>
	private bool TryGetKeyboardTop(out float keyboardTop)
	{
		keyboardTop = 0;

		int keyboardHeight = DisplayServer.VirtualKeyboardGetHeight();

		if (keyboardHeight <= 0)
		{
			return false;
		}

		Vector2 virtualSize = GetViewport().GetVisibleRect().Size;
		Vector2I actualSize = DisplayServer.WindowGetSize();

		if (virtualSize.Y <= 0 || actualSize.Y <= 0)
		{
			return false;
		}

		float scale = virtualSize.Y / actualSize.Y;
		float scaledKeyboardHeight = keyboardHeight * scale;
		keyboardTop = virtualSize.Y - scaledKeyboardHeight;
		return true;
	}

	/// <summary>
	/// Returns false when the current scene is not a Control, which disables all shifting. On a
	/// scene change, the old scene is restored before the new one's position is recorded as its
	/// original.
	/// </summary>
	private bool EnsureSceneTracking()
	{
		if (GetTree().CurrentScene is not Control currentScene)
		{
			return false;
		}

		if (!ReferenceEquals(_currentSceneControl, currentScene))
		{
			ResetScenePosition();
			_currentSceneControl = currentScene;
			_currentSceneOriginalPosition = currentScene.Position;
			_hasSceneOriginalPosition = true;
			_currentOffset = 0;
			_targetOffset = 0;
			_manualOffset = 0;
			_keyboardActive = false;
			_manualMoveActive = false;
			_lastFocusedControl = null;
			_lastKeyboardHeightPx = 0;
			ResetGlobalSceneDrag();
		}

		return _hasSceneOriginalPosition;
	}

	/// <summary>
	/// If no valid scene is tracked, nothing is cleared here, including the drag flags.
	/// </summary>
	private void ResetScenePosition()
	{
		if (_currentSceneControl == null || !_hasSceneOriginalPosition || !GodotObject.IsInstanceValid(_currentSceneControl))
		{
			return;
		}

		_currentOffset = 0;
		_targetOffset = 0;
		_manualOffset = 0;
		_keyboardActive = false;
		_manualMoveActive = false;
		_textInputDragActive = false;
		_textInputDragActiveUntilMs = 0;
		ResetGlobalSceneDrag();
		_currentSceneControl.Position = _currentSceneOriginalPosition;
	}

	private bool IsTextInput(Control control)
	{
		return control is LineEdit || control is TextEdit;
	}

	private bool IsPointInsideTextInput(Node node, Vector2 globalPosition)
	{
		if (node == null)
		{
			return false;
		}

		if (node is Control control && control.Visible && IsTextInput(control))
		{
			if (control.GetGlobalRect().HasPoint(globalPosition))
			{
				return true;
			}
		}

		foreach (Node child in node.GetChildren())
		{
			if (IsPointInsideTextInput(child, globalPosition))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Only containers whose content exceeds their view block a scene drag; containers with nothing
	/// to scroll let it through.
	/// </summary>
	private bool IsPointInsideScrollableContainer(Node node, Vector2 globalPosition)
	{
		if (node == null)
		{
			return false;
		}

		if (node is ScrollContainer scroll && scroll.Visible)
		{
			if (scroll.GetGlobalRect().HasPoint(globalPosition) && CanScroll(scroll))
			{
				return true;
			}
		}

		foreach (Node child in node.GetChildren())
		{
			if (IsPointInsideScrollableContainer(child, globalPosition))
			{
				return true;
			}
		}

		return false;
	}

	private bool CanScroll(ScrollContainer scroll)
	{
		if (scroll == null)
		{
			return false;
		}

		HScrollBar h = scroll.GetHScrollBar();
		VScrollBar v = scroll.GetVScrollBar();

		// A bar can scroll only when its range exceeds its page, meaning the content is larger
		// than the view.
		bool canV = v != null && v.MaxValue > v.Page;
		bool canH = h != null && h.MaxValue > h.Page;

		return canV || canH;
	}

	/// <summary>
	/// Depth-first search from the given node. It returns on the first visible Control with that
	/// exact name whose global rect contains the point.
	/// </summary>
	private bool IsPointInsideNodeNamed(Node node, Vector2 globalPosition, string nodeName)
	{
		if (node == null)
		{
			return false;
		}

		if (node is Control control && control.Visible && node.Name == nodeName)
		{
			if (control.GetGlobalRect().HasPoint(globalPosition))
			{
				return true;
			}
		}

		foreach (Node child in node.GetChildren())
		{
			if (IsPointInsideNodeNamed(child, globalPosition, nodeName))
			{
				return true;
			}
		}

		return false;
	}
}
