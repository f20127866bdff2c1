/*
 * Turns left-button or touch press-and-drag gestures into scrolling, and briefly blocks clicks
 * afterwards so a scroll gesture does not also press a button. _Ready marks and restyles every
 * ScrollContainer already in the scene and each one added later. _Input works as a small state
 * machine over the shared fields. A press picks a target: a scrollable container under the point,
 * or a Tree's own scroll bars when no such container is there. Drags then move scroll values, and
 * the release decides whether to swallow the event. The suppression window is a static tick
 * deadline that any caller can read through ShouldSuppressClick.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class ScrollTouchAssistant : Node
{
	/// <summary>
	/// Container chosen at press time; only container drags move it, and it is null whenever no
	/// container gesture is running.
	/// </summary>
	private ScrollContainer _activeScroll;
	/// <summary>
	/// Tree under the press point. It is the direct scroll target when _isPressingTree is set;
	/// otherwise it is only told when a container drag starts or ends.
	/// </summary>
	private Tree _activeTree;
	private bool _isPressingTree;
	private bool _isDraggingTree;
	/// <summary>
	/// Press point; the total distance from it is tested against DragThreshold, while
	/// _lastGlobalPosition gives the per-event step used for scrolling.
	/// </summary>
	private Vector2 _pressGlobalPosition = Vector2.Zero;
	private Vector2 _lastGlobalPosition = Vector2.Zero;
	private bool _isPressing;
	private bool _isDraggingScroll;
	/// <summary>
	/// Set by a drag or a hold; either one makes the release be swallowed and extends click
	/// suppression.
	/// </summary>
	private bool _suppressNextRelease;
	private bool _holdCaptured;
	private Timer _holdTimer;

	/// <summary>
	/// Pixels. For example, a press at (100,100) and motion to (103,104) gives a length of 5, which
	/// is not below 5, so the drag starts.
	/// </summary>
	private const float DragThreshold = 5.0f;
	/// <summary>
	/// Seconds a container press must last without becoming a drag before its release is swallowed
	/// as a hold.
	/// </summary>
	private const float HoldSuppressSeconds = 0.22f;
	private const ulong SuppressClickMs = 900;
	/// <summary>
	/// Static, so every instance and every ShouldSuppressClick caller shares one deadline, measured
	/// in engine ticks.
	/// </summary>
	private static ulong _suppressClickUntilMs = 0;
	/// <summary>
	/// Meta key that marks a registered container. The root walk and NodeAdded can reach the same
	/// node twice, and this key keeps the second visit from doing anything.
	/// </summary>
	private const string RegisteredMeta = "DBMasterScrollTouchAssistantRegistered";

	public override void _Ready()
	{
		// One-shot timer added as a child so it ticks with this node; each press restarts it and
		// each release stops it.
		_holdTimer = new Timer();
		_holdTimer.OneShot = true;
		_holdTimer.WaitTime = HoldSuppressSeconds;
		_holdTimer.Timeout += OnHoldTimerTimeout;
		AddChild(_holdTimer);

		// Existing nodes are registered first, then later additions; NodeAdded fires per node, and
		// the recursive walk also visits children, so duplicates rely on the meta guard.
		RegisterScrollContainers(GetTree().Root);
		GetTree().NodeAdded += OnNodeAdded;
	}

	/// <summary>
	/// True while the current tick is at or before the deadline; a drag ending at 10000 ms keeps
	/// this true through 10900 ms.
	/// </summary>
	public static bool ShouldSuppressClick()
	{
		return Time.GetTicksMsec() <= _suppressClickUntilMs;
	}

	private static void SuppressClickForMoment()
	{
		// Each call moves the deadline forward from now, so continuous dragging keeps the window
		// open until 900 ms after the last step.
		_suppressClickUntilMs = Time.GetTicksMsec() + SuppressClickMs;
	}

	private void OnHoldTimerTimeout()
	{
		// A release or reset stops the timer, but this still guards against a timeout arriving
		// after the press has ended or the container was freed.
		if (!_isPressing)
		{
			return;
		}

		if (_activeScroll == null || !GodotObject.IsInstanceValid(_activeScroll))
		{
			return;
		}

		_holdCaptured = true;
		_suppressNextRelease = true;
		SuppressClickForMoment();
	}

	private void OnNodeAdded(Node node)
	{
		RegisterScrollContainers(node);
	}

	private void RegisterScrollContainers(Node node)
	{
		// Depth-first walk over the node and all its descendants.
		if (node == null)
		{
			return;
		}

		if (node is ScrollContainer scrollContainer)
		{
			RegisterScrollContainer(scrollContainer);
		}

		foreach (Node child in node.GetChildren())
		{
			RegisterScrollContainers(child);
		}
	}

	private void RegisterScrollContainer(ScrollContainer scrollContainer)
	{
		if (scrollContainer == null)
		{
			return;
		}

		if (scrollContainer.HasMeta(RegisteredMeta))
		{
			return;
		}

		scrollContainer.SetMeta(RegisteredMeta, true);
		// Pass lets the container receive GUI events and still forward them to its parents.
		scrollContainer.MouseFilter = Control.MouseFilterEnum.Pass;
		ApplyScrollStyle(scrollContainer);
		// Style is applied now and again at idle time, so later changes to the bars are
		// overwritten; the validity check covers a container freed before then.
		Callable.From(() =>
		{
			if (GodotObject.IsInstanceValid(scrollContainer))
			{
				ApplyScrollStyle(scrollContainer);
			}
		}).CallDeferred();
	}

	/// <summary>
	/// _Input runs before GUI handling, so SetInputAsHandled here keeps controls from ever seeing a
	/// swallowed event.
	/// </summary>
	public override void _Input(InputEvent inputEvent)
	{
		if (TryGetPressEvent(inputEvent, out bool pressed, out Vector2 globalPosition))
		{
			if (pressed)
			{
				_activeTree = FindTreeAtPoint(GetTree().Root, globalPosition);
				ScrollContainer found = FindScrollContainerAtPoint(globalPosition);
				if (found == null)
				{
					// ResetState clears _activeTree, so the tree found above is saved and restored
					// into tree-only mode.
					Tree pressedTree = _activeTree;
					ResetState();
					// A table outside any scrollable container is scrolled through its own bars by
					// the table branches below.
					_activeTree = pressedTree;
					_isPressingTree = pressedTree != null;
					_lastGlobalPosition = globalPosition;
					return;
				}

				// If pressing inside TextInputToolbar or a text input, let it handle the drag
				if (ShouldLetTextInputHandle(globalPosition))
				{
					ResetState();
					return;
				}

				_activeScroll = found;
				_pressGlobalPosition = globalPosition;
				_lastGlobalPosition = globalPosition;
				_isPressing = true;
				_isDraggingScroll = false;
				_suppressNextRelease = false;
				_holdCaptured = false;
				// Stopped before starting so the hold is measured from this press, not an earlier
				// one.
				_holdTimer?.Stop();
				// The hold timer runs only when no Tree is under the press, so a long press on
				// table rows inside a container is never swallowed as a hold.
				if (_activeTree == null)
				{
					_holdTimer?.Start();
				}
				return;
			}

			// Release of a tree-only gesture; it is swallowed only if the finger actually moved
			// the tree.
			if (_isPressingTree)
			{
				if (_isDraggingTree)
				{
					NotifyTableViewerExternalDragEnded(_activeTree);
					SuppressClickForMoment();
					GetViewport().SetInputAsHandled();
				}

				ResetTreeState();
				return;
			}

			_holdTimer?.Stop();
			// A hold, a drag, or both swallow the release and extend suppression; a plain tap
			// resets without handling, so the click goes through.
			if (_holdCaptured || _suppressNextRelease || _isDraggingScroll)
			{
				if (_activeTree != null && _isDraggingScroll)
				{
					NotifyTableViewerExternalDragEnded(_activeTree);
				}
				SuppressClickForMoment();
				GetViewport().SetInputAsHandled();
				ResetState();
			}
			else
			{
				ResetState();
			}
			return;
		}

		if (TryGetDragEvent(inputEvent, out Vector2 currentGlobalPosition))
		{
			// Tree scrolling has no threshold: every motion event moves the bars by its own step
			// and keeps suppression alive.
			if (_isPressingTree && _activeTree != null && GodotObject.IsInstanceValid(_activeTree))
			{
				Vector2 treeStep = currentGlobalPosition - _lastGlobalPosition;
				_lastGlobalPosition = currentGlobalPosition;
				if (!_isDraggingTree)
				{
					_isDraggingTree = true;
					NotifyTableViewerExternalDragStarted(_activeTree);
				}

				MoveTreeScrollByFingerDelta(_activeTree, treeStep);
				SuppressClickForMoment();
				GetViewport().SetInputAsHandled();
				return;
			}

			if (!_isPressing || _activeScroll == null || !GodotObject.IsInstanceValid(_activeScroll))
			{
				return;
			}

			// Threshold is measured from the press point, not the previous event, so slow drift
			// accumulates until it reaches 5 pixels.
			Vector2 totalDelta = currentGlobalPosition - _pressGlobalPosition;
			if (!_isDraggingScroll && totalDelta.Length() < DragThreshold)
			{
				return;
			}

			// First crossing of the threshold: the release is armed to be swallowed and the
			// pending hold is cancelled.
			if (!_isDraggingScroll)
			{
				_isDraggingScroll = true;
				_suppressNextRelease = true;
				SuppressClickForMoment();
				_holdTimer?.Stop();
				if (_activeTree != null)
				{
					NotifyTableViewerExternalDragStarted(_activeTree);
				}
			}

			// Per-event step; last Y 300 and current Y 280 give -20, which raises the scroll value
			// by 20 so content follows the finger upward.
			Vector2 previousGlobalPosition = _lastGlobalPosition;
			_lastGlobalPosition = currentGlobalPosition;

			bool scrolledContainer = TryScrollContainerExclusive(_activeScroll, currentGlobalPosition - previousGlobalPosition);
			bool movedSceneWithKeyboardAvoider = false;
			// When the container cannot move any further and the keyboard is up over a focused
			// text input, the vertical step goes to KeyboardAvoider instead.
			if (!scrolledContainer && IsKeyboardAvoiderActive())
			{
				movedSceneWithKeyboardAvoider = TryMoveSceneWithKeyboardAvoider(currentGlobalPosition.Y - previousGlobalPosition.Y);
			}

			// While the keyboard is active the event is swallowed even if nothing moved, and focus
			// is reclaimed by the text input.
			if (scrolledContainer || movedSceneWithKeyboardAvoider || IsKeyboardAvoiderActive())
			{
				KeepFocusedTextInputFocus();
				GetViewport().SetInputAsHandled();
			}
			return;
		}

		// Between gestures, pointer events inside the suppression window are swallowed.
		if (ShouldConsumeSuppressedInput(inputEvent))
		{
			GetViewport().SetInputAsHandled();
			return;
		}
	}

	private bool TryGetPressEvent(InputEvent inputEvent, out bool pressed, out Vector2 globalPosition)
	{
		pressed = false;
		globalPosition = Vector2.Zero;

		// Any touch index counts, so a second finger's press or release also drives this state.
		if (inputEvent is InputEventMouseButton mouseButton && mouseButton.ButtonIndex == MouseButton.Left)
		{
			pressed = mouseButton.Pressed;
			globalPosition = mouseButton.Position;
			return true;
		}

		if (inputEvent is InputEventScreenTouch screenTouch)
		{
			pressed = screenTouch.Pressed;
			globalPosition = screenTouch.Position;
			return true;
		}

		return false;
	}

	private bool TryGetDragEvent(InputEvent inputEvent, out Vector2 globalPosition)
	{
		globalPosition = Vector2.Zero;

		if (inputEvent is InputEventMouseMotion mouseMotion)
		{
			// 只有按住鼠标按键拖动时才触发滚动，防止鼠标悬停时的微小移动导致的滚动干扰
			if (mouseMotion.ButtonMask == 0)
			{
				return false;
			}
			
			globalPosition = mouseMotion.Position;
			return true;
		}

		// Screen drags always count, unlike mouse motion, which needs a held button.
		if (inputEvent is InputEventScreenDrag screenDrag)
		{
			globalPosition = screenDrag.Position;
			return true;
		}

		return false;
	}

	private bool ShouldConsumeSuppressedInput(InputEvent inputEvent)
	{
		// Nothing is swallowed during a press, so drag handling above stays in control.
		if (_isPressing || _isDraggingScroll)
		{
			return false;
		}

		if (!ShouldSuppressClick())
		{
			return false;
		}

		if (inputEvent is InputEventScreenTouch || inputEvent is InputEventScreenDrag)
		{
			return true;
		}

		if (inputEvent is InputEventMouseButton mouseButton && mouseButton.ButtonIndex == MouseButton.Left)
		{
			return true;
		}

		if (inputEvent is InputEventMouseMotion mouseMotion && mouseMotion.ButtonMask != 0)
		{
			return true;
		}

		return false;
	}

	private void ResetState()
	{
		_holdTimer?.Stop();
		_activeScroll = null;
		_activeTree = null;
		_pressGlobalPosition = Vector2.Zero;
		_lastGlobalPosition = Vector2.Zero;
		_isPressing = false;
		_isDraggingScroll = false;
		_suppressNextRelease = false;
		_holdCaptured = false;
	}

	private ScrollContainer FindScrollContainerAtPoint(Vector2 globalPosition)
	{
		// The walk is preorder, so the last match is the latest-visited container, such as an
		// inner container nested in an outer one; only containers with room to scroll qualify.
		List<ScrollContainer> matches = new List<ScrollContainer>();
		CollectScrollContainersAtPoint(GetTree().Root, globalPosition, matches);
		if (matches.Count == 0)
		{
			return null;
		}

		return matches[matches.Count - 1];
	}

	private void CollectScrollContainersAtPoint(Node node, Vector2 globalPosition, List<ScrollContainer> matches)
	{
		if (node == null)
		{
			return;
		}

		if (node is ScrollContainer scrollContainer && scrollContainer.IsVisibleInTree())
		{
			Rect2 rect = scrollContainer.GetGlobalRect();
			if (rect.HasPoint(globalPosition) && CanScroll(scrollContainer))
			{
				matches.Add(scrollContainer);
			}
		}

		foreach (Node child in node.GetChildren())
		{
			CollectScrollContainersAtPoint(child, globalPosition, matches);
		}
	}

	private bool CanScroll(ScrollContainer scroll)
	{
		if (scroll == null)
		{
			return false;
		}

		HScrollBar hScroll = scroll.GetHScrollBar();
		VScrollBar vScroll = scroll.GetVScrollBar();

		// Scrollable when the content exceeds the page; MaxValue 1200 with Page 400 scrolls, 400
		// with 400 does not.
		bool verticalCanScroll = vScroll != null && vScroll.MaxValue > vScroll.Page;
		bool horizontalCanScroll = hScroll != null && hScroll.MaxValue > hScroll.Page;

		return verticalCanScroll || horizontalCanScroll;
	}

	private bool CanScrollVertical(ScrollContainer scroll)
	{
		if (scroll == null)
		{
			return false;
		}

		VScrollBar vScroll = scroll.GetVScrollBar();
		return vScroll != null && vScroll.MaxValue > vScroll.Page;
	}

	private bool CanScrollHorizontal(ScrollContainer scroll)
	{
		if (scroll == null)
		{
			return false;
		}

		HScrollBar hScroll = scroll.GetHScrollBar();
		return hScroll != null && hScroll.MaxValue > hScroll.Page;
	}

	private bool TryScrollContainerExclusive(ScrollContainer scroll, Vector2 fingerDelta)
	{
		if (scroll == null || !GodotObject.IsInstanceValid(scroll))
		{
			return false;
		}

		// Prefer the axis with the larger delta, fall back to the other one
		if (Mathf.Abs(fingerDelta.Y) >= Mathf.Abs(fingerDelta.X))
		{
			if (TryScrollRangeExclusive(scroll.GetVScrollBar(), fingerDelta.Y))
				return true;
			if (TryScrollRangeExclusive(scroll.GetHScrollBar(), fingerDelta.X))
				return true;
		}
		else
		{
			if (TryScrollRangeExclusive(scroll.GetHScrollBar(), fingerDelta.X))
				return true;
			if (TryScrollRangeExclusive(scroll.GetVScrollBar(), fingerDelta.Y))
				return true;
		}
		return false;
	}

	private bool TryScrollRangeExclusive(Godot.Range range, float fingerDelta)
	{
		if (range == null || !GodotObject.IsInstanceValid(range) || Mathf.IsZeroApprox(fingerDelta))
		{
			return false;
		}

		float minValue = (float)range.MinValue;
		// The highest reachable value is MaxValue minus Page, floored at MinValue; MinValue 0,
		// MaxValue 1000, Page 300 gives 700.
		float maxValue = (float)Mathf.Max(range.MinValue, range.MaxValue - range.Page);
		if (maxValue <= minValue)
		{
			return false;
		}

		float currentValue = (float)range.Value;
		// With the range above, value 690 and delta -20 give 710, clamped to 700, so it moves; a
		// second try at 700 returns false.
		float nextValue = Mathf.Clamp(currentValue - fingerDelta, minValue, maxValue);
		if (Mathf.IsEqualApprox(currentValue, nextValue))
		{
			return false;
		}

		range.Value = nextValue;
		return true;
	}

	private bool TryMoveSceneWithKeyboardAvoider(float fingerDeltaY)
	{
		if (Mathf.IsZeroApprox(fingerDeltaY))
		{
			return false;
		}

		// Only a focused text input, or a node inside one, hands the step to the KeyboardAvoider
		// autoload.
		Control focused = GetViewport().GuiGetFocusOwner();
		if (!IsInsideTextInput(focused))
		{
			return false;
		}

		KeyboardAvoider keyboardAvoider = GetNodeOrNull<KeyboardAvoider>("/root/KeyboardAvoider");
		if (keyboardAvoider == null)
		{
			return false;
		}

		return keyboardAvoider.TryHandleTextInputOverflowDrag(focused, fingerDeltaY);
	}

	private void KeepFocusedTextInputFocus()
	{
		Control focused = GetViewport().GuiGetFocusOwner();
		if (IsInsideTextInput(focused))
		{
			focused.GrabFocus();
		}
	}

	private bool ShouldLetTextInputHandle(Vector2 globalPosition)
	{
		// Presses on any visible node named TextInputToolbar, or on a text input, are left for
		// those controls to handle.
		if (IsPointInsideNodeNamed(GetTree().Root, globalPosition, "TextInputToolbar"))
		{
			return true;
		}

		return FindTextInputAtPoint(GetTree().Root, globalPosition) != null;
	}

	private bool IsKeyboardAvoiderActive()
	{
		Control focused = GetViewport().GuiGetFocusOwner();
		if (!IsInsideTextInput(focused))
		{
			return false;
		}

		// A height above zero means the virtual keyboard is shown; this is checked only while a
		// text input holds focus.
		int keyboardHeight = DisplayServer.VirtualKeyboardGetHeight();
		return keyboardHeight > 0;
	}

	private Control FindTopControlAtPoint(Node node, Vector2 globalPosition)
	{
		Control found = null;
		FindTopControlAtPointRecursive(node, globalPosition, ref found);
		return found;
	}

	private void FindTopControlAtPointRecursive(Node node, Vector2 globalPosition, ref Control found)
	{
		if (node == null)
		{
			return;
		}

		if (node is Control control && control.Visible)
		{
			Rect2 rect = control.GetGlobalRect();
			if (rect.HasPoint(globalPosition))
			{
				found = control;
			}
		}

		foreach (Node child in node.GetChildren())
		{
			FindTopControlAtPointRecursive(child, globalPosition, ref found);
		}
	}

	private bool IsInsideNodeNamed(Node node, string nodeName)
	{
		Node current = node;
		while (current != null)
		{
			if (current.Name == nodeName)
			{
				return true;
			}
			current = current.GetParent();
		}

		return false;
	}

	private bool IsPointInsideNodeNamed(Node node, Vector2 globalPosition, string nodeName)
	{
		if (node == null)
		{
			return false;
		}

		// The name must match exactly and the control must be visible itself; the first hit ends
		// the search.
		if (node is Control control && control.Visible && node.Name == nodeName)
		{
			Rect2 rect = control.GetGlobalRect();
			if (rect.HasPoint(globalPosition))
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

	private Control FindTextInputAtPoint(Node node, Vector2 globalPosition)
	{
		if (node == null)
		{
			return null;
		}

		// Later children overwrite earlier finds, so the deepest, last-visited text input under
		// the point wins.
		Control found = null;
		if (node is Control control && control.Visible)
		{
			Rect2 rect = control.GetGlobalRect();
			if (rect.HasPoint(globalPosition))
			{
				if (control is LineEdit || control is TextEdit)
				{
					found = control;
				}
			}
		}

		foreach (Node child in node.GetChildren())
		{
			Control childFound = FindTextInputAtPoint(child, globalPosition);
			if (childFound != null)
			{
				found = childFound;
			}
		}

		return found;
	}

	private Tree FindTreeAtPoint(Node node, Vector2 globalPosition)
	{
		if (node == null)
		{
			return null;
		}

		Tree found = null;
		// Same last-wins walk as for text inputs, but it checks visibility in the tree rather than
		// the node's own flag.
		if (node is Tree tree && tree.IsVisibleInTree())
		{
			Rect2 rect = tree.GetGlobalRect();
			if (rect.HasPoint(globalPosition))
			{
				found = tree;
			}
		}

		foreach (Node child in node.GetChildren())
		{
			Tree childFound = FindTreeAtPoint(child, globalPosition);
			if (childFound != null)
			{
				found = childFound;
			}
		}

		return found;
	}

	private bool IsInsideTextInput(Node node)
	{
		Node current = node;
		while (current != null)
		{
			if (current is LineEdit || current is TextEdit)
			{
				return true;
			}
			current = current.GetParent();
		}
		return false;
	}

	private void ResetTreeState()
	{
		_activeTree = null;
		_isPressingTree = false;
		_isDraggingTree = false;
	}

	/// <summary>
	/// Both axes move together here, unlike the container path, which moves one. The Range's own
	/// limits bound the value, and the comparison reports whether anything changed.
	/// </summary>
	private bool MoveTreeScrollByFingerDelta(Tree tree, Vector2 fingerDelta)
	{
		if (tree == null || !GodotObject.IsInstanceValid(tree))
		{
			return false;
		}

		bool moved = false;
		HScrollBar hScrollBar = FindChildOfType<HScrollBar>(tree);
		VScrollBar vScrollBar = FindChildOfType<VScrollBar>(tree);

		if (hScrollBar != null && GodotObject.IsInstanceValid(hScrollBar))
		{
			moved |= MoveRangeByFingerDelta(hScrollBar, fingerDelta.X);
		}

		if (vScrollBar != null && GodotObject.IsInstanceValid(vScrollBar))
		{
			moved |= MoveRangeByFingerDelta(vScrollBar, fingerDelta.Y);
		}

		return moved;
	}

	private bool MoveRangeByFingerDelta(Godot.Range range, float fingerDelta)
	{
		if (range == null || !GodotObject.IsInstanceValid(range) || Mathf.IsZeroApprox(fingerDelta))
		{
			return false;
		}

		// No clamping here; whether the value moved is decided by comparing before and after.
		double previousValue = range.Value;
		range.Value = range.Value - fingerDelta;
		return !Mathf.IsEqualApprox((float)previousValue, (float)range.Value);
	}

	/// <summary>
	/// Depth-first preorder search that returns the first descendant of type T, so a nested match
	/// is found before a later sibling.
	/// </summary>
	private T FindChildOfType<T>(Node parent) where T : Node
	{
		if (parent == null)
		{
			return null;
		}

		foreach (Node child in parent.GetChildren())
		{
			if (child is T match)
			{
				return match;
			}

			T nested = FindChildOfType<T>(child);
			if (nested != null)
			{
				return nested;
			}
		}

		return null;
	}

	private void NotifyTableViewerExternalDragStarted(Tree tree)
	{
		// Walks up from the tree and notifies only the nearest ancestor exposing the method, at
		// most once.
		Node current = tree;
		while (current != null)
		{
			if (current.HasMethod("NotifyExternalTableDragStarted"))
			{
				current.Call("NotifyExternalTableDragStarted");
				return;
			}

			current = current.GetParent();
		}
	}

	private void NotifyTableViewerExternalDragEnded(Tree tree)
	{
		// Mirrors the start notification, so a drag that was announced is closed on the same
		// ancestor.
		Node current = tree;
		while (current != null)
		{
			if (current.HasMethod("NotifyExternalTableDragEnded"))
			{
				current.Call("NotifyExternalTableDragEnded");
				return;
			}

			current = current.GetParent();
		}
	}

	private void ApplyScrollStyle(ScrollContainer scrollContainer)
	{
		if (scrollContainer == null)
		{
			return;
		}

		// Each bar is styled only if present; either may be missing.
		VScrollBar vScrollBar = scrollContainer.GetVScrollBar();
		HScrollBar hScrollBar = scrollContainer.GetHScrollBar();
		if (vScrollBar != null)
		{
			ApplyVScrollbarStyle(vScrollBar);
		}

		if (hScrollBar != null)
		{
			ApplyHScrollbarStyle(hScrollBar);
		}
	}

	private void ApplyVScrollbarStyle(VScrollBar scrollBar)
	{
		if (scrollBar == null)
		{
			return;
		}

		// Seven pixels wide; the height is left to the layout.
		scrollBar.CustomMinimumSize = new Vector2(7.0f, 0.0f);
		scrollBar.AddThemeStyleboxOverride("scroll", CreateScrollTrackStyle());
		scrollBar.AddThemeStyleboxOverride("scroll_focus", CreateScrollTrackStyle());
		scrollBar.AddThemeStyleboxOverride("grabber", CreateScrollGrabberStyle("#CBD5E1"));
		scrollBar.AddThemeStyleboxOverride("grabber_highlight", CreateScrollGrabberStyle("#94A3B8"));
		scrollBar.AddThemeStyleboxOverride("grabber_pressed", CreateScrollGrabberStyle("#64748B"));
	}

	private void ApplyHScrollbarStyle(HScrollBar scrollBar)
	{
		if (scrollBar == null)
		{
			return;
		}

		// Seven pixels tall; the width is left to the layout.
		scrollBar.CustomMinimumSize = new Vector2(0.0f, 7.0f);
		scrollBar.AddThemeStyleboxOverride("scroll", CreateScrollTrackStyle());
		scrollBar.AddThemeStyleboxOverride("scroll_focus", CreateScrollTrackStyle());
		scrollBar.AddThemeStyleboxOverride("grabber", CreateScrollGrabberStyle("#CBD5E1"));
		scrollBar.AddThemeStyleboxOverride("grabber_highlight", CreateScrollGrabberStyle("#94A3B8"));
		scrollBar.AddThemeStyleboxOverride("grabber_pressed", CreateScrollGrabberStyle("#64748B"));
	}

	private StyleBoxFlat CreateScrollTrackStyle()
	{
		// Fully transparent track with no border, so only the rounded grabber is visible.
		var style = new StyleBoxFlat();
		style.BgColor = new Color("#00000000");
		style.BorderColor = new Color("#00000000");
		style.SetBorderWidthAll(0);
		style.SetCornerRadiusAll(8);
		return style;
	}

	private StyleBoxFlat CreateScrollGrabberStyle(string color)
	{
		// Grabber color comes from the caller; idle, highlighted and pressed states each get a
		// fresh StyleBoxFlat.
		var style = new StyleBoxFlat();
		style.BgColor = new Color(color);
		style.BorderColor = new Color("#00000000");
		style.SetBorderWidthAll(0);
		style.SetCornerRadiusAll(8);
		return style;
	}
}
