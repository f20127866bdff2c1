/*
 * Adds mobile-style text editing to every LineEdit and TextEdit in the scene tree, on Android and
 * iOS. It registers inputs found at startup and any added later, then reads their touch or
 * left-mouse input. A tap places the caret, a double tap selects a word, a third quick tap selects
 * everything, and a long press selects a word that a drag can grow. A double-tap drag selects by
 * character, and other drags scroll the field, its ScrollContainer ancestors or the
 * KeyboardAvoider node. A floating copy/paste/select-all toolbar is placed above the selection
 * from a shared anchor point, and _Process re-checks it every frame against the current selection.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

public partial class TextInputAssistant : CanvasLayer
{
    /// <summary>
    /// The input that last got focus or a press. The long-press timer acts on it, and toolbar
    /// actions fall back to it when _selectionOwner is null.
    /// </summary>
    private Control? _focusedControl;
    /// <summary>
    /// The input the toolbar works on. It is set on focus, on press and whenever the toolbar is
    /// shown, and cleared in CheckFocusAfterExit only if it still points to the control that lost
    /// focus.
    /// </summary>
    private Control? _selectionOwner;

    /// <summary>
    /// Local position of the current press. The drag threshold is measured from it, and a long
    /// press selects the word under it.
    /// </summary>
    private Vector2 _pressPosition = Vector2.Zero;
    private Vector2 _lastDragPosition = Vector2.Zero;
    /// <summary>
    /// Fixed end of a drag selection, read only while _hasSelectionDragAnchor is true; otherwise
    /// drags fall back to _pressPosition.
    /// </summary>
    private Vector2 _selectionDragAnchorPosition = Vector2.Zero;
    /// <summary>
    /// Canvas-space point the toolbar is centred above. While it is Vector2.Zero, PositionToolbar
    /// uses the top centre of the control instead.
    /// </summary>
    private Vector2 _toolbarAnchorGlobal = Vector2.Zero;

    /// <summary>
    /// Root of the floating toolbar, built once in BuildToolbar and shown or hidden in place.
    /// </summary>
    private PanelContainer? _toolbar;
    private HBoxContainer? _toolbarBox;

    private Button? _btnCopy;
    private Button? _btnPaste;
    private Button? _btnSelectAll;
    /// <summary>
    /// One-shot timer started on every single-tap press; if it runs out before release or a
    /// threshold drag, OnLongPressTimeout handles the long press.
    /// </summary>
    private Timer? _longPressTimer;

    /// <summary>
    /// True from a press until its release; drags and the long-press timeout are ignored when it is
    /// false.
    /// </summary>
    private bool _isPressing;
    /// <summary>
    /// Set once a drag after a long press or double tap has started changing the selection, so the
    /// release keeps that selection.
    /// </summary>
    private bool _isDraggingSelection;
    private bool _isCharacterDragSelection;
    /// <summary>
    /// Set when a press-drag actually scrolled something; the release then resets the tap sequence.
    /// </summary>
    private bool _isScrollingTextInput;
    /// <summary>
    /// Toolbar mode with no selection (long press on blank text), so Paste can be offered;
    /// HideToolbar clears it, and _Process drops it once focus leaves the owner.
    /// </summary>
    private bool _toolbarForEmptyPress;
    /// <summary>
    /// Set by OnLongPressTimeout; later drags extend the selection by words instead of scrolling.
    /// </summary>
    private bool _longPressHandled;
    /// <summary>
    /// When true, the release keeps the selection made during the press instead of restoring native
    /// handling.
    /// </summary>
    private bool _keepSelectionOnRelease;
    private bool _hasSelectionDragAnchor;

    /// <summary>
    /// Control, time and position of the previous tap; RegisterTap compares a new press against
    /// them to count double and triple taps.
    /// </summary>
    private Control? _lastTapControl;
    private ulong _lastTapMs;
    private Vector2 _lastTapPosition = Vector2.Zero;
    /// <summary>
    /// Running count of quick taps in one spot; reset to 0 by ResetTapSequence.
    /// </summary>
    private int _tapCount;
    /// <summary>
    /// Tap count taken at the start of the current press, so the release and drags know whether it
    /// was a double tap.
    /// </summary>
    private int _pressTapCount;
    /// <summary>
    /// Which pointer owns the current gesture: 0 none, 1 touch, 2 left mouse. While a press is
    /// held, events from the other source are dropped so the gesture is not handled twice.
    /// </summary>
    private int _activePointerSource;

    /// <summary>
    /// Long-press delay in seconds, given to the timer's WaitTime.
    /// </summary>
    private const float LongPressSeconds = 0.45f;
    /// <summary>
    /// Distance in local pixels a press must move before it counts as a drag; smaller moves are
    /// swallowed and the long press can still fire.
    /// </summary>
    private const float DragThreshold = 8f;
    /// <summary>
    /// Multiplier from finger pixels to scrollbar value inside a TextEdit; for example, a 100-pixel
    /// drag moves the bar by 5.
    /// </summary>
    private const float TextEditInternalScrollSpeed = 0.05f;
    /// <summary>
    /// Multiplier for ScrollContainer ancestors, where one finger pixel moves the bar by one.
    /// </summary>
    private const float ParentScrollSpeed = 1f;
    /// <summary>
    /// Most milliseconds between taps for them to count as one multi-tap.
    /// </summary>
    private const ulong MultiTapMs = 360;
    /// <summary>
    /// Most local-pixel distance between taps for them to count as one multi-tap.
    /// </summary>
    private const float MultiTapDistance = 28f;
    /// <summary>
    /// Meta key set on each registered control so its signals are connected only once.
    /// </summary>
    private const string RegisteredMeta = "DBMasterTextInputAssistantRegistered";
    private Font? _fontAwesome;
    /// <summary>
    /// Increases with every keyboard-show request; a delayed request goes on only if no newer one
    /// was made while it waited.
    /// </summary>
    private ulong _keyboardShowRequestId;
    /// <summary>
    /// LineEdits whose password toggle is in progress; a second toggle on the same field returns
    /// early instead of running alongside the first.
    /// </summary>
    private readonly HashSet<LineEdit> _passwordVisibilityToggles = new();

    /// <summary>
    /// Sets up the timer and toolbar before any input is registered, then hooks NodeAdded so inputs
    /// created later get the same handling.
    /// </summary>
    public override void _Ready()
    {
        // A high layer number draws the toolbar above canvas layers with lower numbers.
        Layer = 1000;
        _fontAwesome = GD.Load<Font>("res://fonts/Font Awesome 7 Free-Solid-900.otf");

        _longPressTimer = new Timer();
        _longPressTimer.OneShot = true;
        _longPressTimer.WaitTime = LongPressSeconds;
        _longPressTimer.Timeout += OnLongPressTimeout;
        // The timer must be in the tree for Start and Timeout to work.
        AddChild(_longPressTimer);

        BuildToolbar();
        // Walks the whole tree from the root once; NodeAdded covers nodes added after this.
        RegisterTextInputs(GetTree().Root);
        GetTree().NodeAdded += OnNodeAdded;
    }

    /// <summary>
    /// Every frame, reconciles toolbar visibility with the selection that actually exists, catching
    /// changes made by the controls themselves or by keyboard shortcuts.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_toolbar == null)
            return;

        // If focus sits inside the toolbar, nothing changes, so the toolbar is not hidden while it
        // is being used.
        Control? focusOwner = GetViewport().GuiGetFocusOwner();
        if (focusOwner != null && IsChildOfToolbar(focusOwner))
            return;

        // In empty-press mode there is no selection to test; the toolbar stays only while focus
        // remains on the control that opened it.
        if (_toolbarForEmptyPress)
        {
            if (focusOwner != _selectionOwner)
                HideToolbar();
            return;
        }

        Control? selectionTarget = GetSelectionTarget(focusOwner);
        if (selectionTarget != null && HasSelection(selectionTarget))
        {
            // On a mobile password field with the keyboard open, a selection that no gesture here
            // made does not get a toolbar.
            if (ShouldIgnoreImplicitPasswordImeSelection(selectionTarget))
            {
                HideToolbar();
                return;
            }

            ShowToolbarForControl(selectionTarget, false);
            return;
        }

        // No selection anywhere, so a visible toolbar is hidden; HideToolbar also clears
        // empty-press mode.
        if (_toolbar.Visible)
            HideToolbar();
    }

    /// <summary>
    /// Called for every node added to the tree; the recursion may revisit nodes already seen, and
    /// RegisterInput skips them by their meta flag.
    /// </summary>
    private void OnNodeAdded(Node node)
    {
        RegisterTextInputs(node);
    }

    /// <summary>
    /// Depth-first walk that registers each LineEdit or TextEdit, including subclasses such as
    /// CodeEdit, and keeps going into the children of inputs too.
    /// </summary>
    private void RegisterTextInputs(Node? node)
    {
        if (node == null)
            return;

        if (node is LineEdit lineEdit)
            RegisterInput(lineEdit);
        else if (node is TextEdit textEdit)
            RegisterInput(textEdit);

        foreach (Node child in node.GetChildren())
            RegisterTextInputs(child);
    }

    /// <summary>
    /// Connects focus and input signals once per control. The lambdas capture the control, so each
    /// handler knows which input raised it without looking it up.
    /// </summary>
    private void RegisterInput(Control? control)
    {
        if (control == null)
            return;

        // Guards against double registration, which would run every handler twice per event.
        if (control.HasMeta(RegisteredMeta))
            return;

        control.SetMeta(RegisteredMeta, true);
        control.FocusEntered += () => OnInputFocusEntered(control);
        control.FocusExited += () => OnInputFocusExited(control);
        control.GuiInput += (inputEvent) => OnInputGuiInput(control, inputEvent);
        // Applies this class's caret colour, width and blink settings when the control is first
        // registered.
        ApplyCaretVisibility(control);
    }

    /// <summary>
    /// Makes the newly focused input both the focus and selection target and leaves empty-press
    /// mode, so an input that gains focus with an existing selection shows the toolbar at once.
    /// </summary>
    private void OnInputFocusEntered(Control? control)
    {
        _focusedControl = control;
        _selectionOwner = control;
        _toolbarForEmptyPress = false;
        RefreshToolbarVisibility();
    }

    /// <summary>
    /// Deferred so the check runs after focus has moved to its new owner; GuiGetFocusOwner would
    /// not yet show the new owner if called here.
    /// </summary>
    private void OnInputFocusExited(Control? control)
    {
        CallDeferred(MethodName.CheckFocusAfterExit, control);
    }

    /// <summary>
    /// Once focus has settled, forgets the control that lost it unless focus went to the toolbar.
    /// References are cleared only if they still point at that control, because another input's
    /// FocusEntered may already have replaced them.
    /// </summary>
    private void CheckFocusAfterExit(Control? previousControl)
    {
        SetNativeSelectionEnabled(previousControl, true);

        Control? focusOwner = GetViewport().GuiGetFocusOwner();
        if (focusOwner != null && IsChildOfToolbar(focusOwner))
            return;

        if (_focusedControl == previousControl)
            _focusedControl = null;

        if (_selectionOwner == previousControl)
            _selectionOwner = null;

        HideToolbar();
    }

    /// <summary>
    /// Walks up the parents of a node and reports whether the toolbar is among them, or is the node
    /// itself.
    /// </summary>
    private bool IsChildOfToolbar(Node? node)
    {
        while (node != null)
        {
            if (node == _toolbar)
                return true;

            node = node.GetParent();
        }

        return false;
    }

    /// <summary>
    /// Gesture state machine for one registered input. A press records state, counts taps and
    /// chooses triple-tap select-all, double-tap word select or a single tap that places the caret.
    /// A release decides whether to keep the selection. A drag grows a word or character selection,
    /// or scrolls. AcceptEvent stops the control's own handler from acting on the same event.
    /// </summary>
    private void OnInputGuiInput(Control? control, InputEvent inputEvent)
    {
        if (control == null)
            return;

        if (TryGetPressEvent(inputEvent, out bool pressed, out Vector2 localPosition))
        {
            if (pressed)
            {
                // Counted before any state is reset, because the branches below depend on the tap
                // count of this press.
                _pressTapCount = RegisterTap(control, localPosition);
                _focusedControl = control;
                _selectionOwner = control;
                _pressPosition = localPosition;
                _lastDragPosition = localPosition;
                _selectionDragAnchorPosition = localPosition;
                _hasSelectionDragAnchor = false;
                _isPressing = true;
                _isDraggingSelection = false;
                _isCharacterDragSelection = false;
                _isScrollingTextInput = false;
                _toolbarForEmptyPress = false;
                _longPressHandled = false;
                _keepSelectionOnRelease = false;

                // Each new press starts with the toolbar hidden; a later branch may show it again.
                HideToolbar();
                SetNativeSelectionEnabled(control, false);

                // Third quick tap or later: select everything, then reset the sequence so the next
                // tap starts again at 1 instead of 4.
                if (_pressTapCount >= 3)
                {
                    // Stopped so the long press cannot fire on top of the select-all.
                    _longPressTimer.Stop();
                    _longPressHandled = false;
                    _keepSelectionOnRelease = true;
                    SelectAllTextInControl(control);
                    ResetTapSequence();
                    control.AcceptEvent();
                    return;
                }

                // Double tap: select the word under the finger and hold the press point as the
                // anchor for a character drag. If there is no word there (whitespace or empty
                // text), the caret is placed instead.
                if (_pressTapCount == 2)
                {
                    _longPressTimer.Stop();
                    _keepSelectionOnRelease = SelectWordAtPosition(control, localPosition);
                    _selectionDragAnchorPosition = localPosition;
                    _hasSelectionDragAnchor = true;

                    if (_keepSelectionOnRelease)
                        ShowToolbarForControl(control, false);
                    else
                        SetCaretAtPosition(control, localPosition);

                    EnsureVirtualKeyboardVisible(control);
                    control.AcceptEvent();
                    return;
                }

                // Stop before Start restarts the long-press countdown for this press even if it
                // was still running from an earlier one.
                _longPressTimer.Stop();
                _longPressTimer.Start();

                if (ShouldUseNativeTapHandling(control))
                {
                    EnsureVirtualKeyboardVisible(control);
                    return;
                }

                // Plain single tap: drop any selection and put the caret under the finger.
                ClearSelection(control);
                SetCaretAtPosition(control, localPosition);
                EnsureVirtualKeyboardVisible(control);
                control.AcceptEvent();
            }
            else
            {
                _longPressTimer.Stop();

                // Worked out before the flags below are reset, since they carry what happened
                // during the press.
                bool shouldKeepSelection =
                    _keepSelectionOnRelease ||
                    _longPressHandled ||
                    _isDraggingSelection;

                bool wasScrolling = _isScrollingTextInput;

                _isPressing = false;
                _isDraggingSelection = false;
                _isCharacterDragSelection = false;
                _isScrollingTextInput = false;
                _activePointerSource = 0;
                SetKeyboardAvoiderTextInputDragActive(false);

                // A scroll ends the tap sequence, so a tap right after scrolling is not taken as a
                // double tap.
                if (wasScrolling)
                    ResetTapSequence();

                // Keeps the selection made by the gesture and refreshes the toolbar deferred,
                // after the current input event has finished.
                if (shouldKeepSelection)
                {
                    control.AcceptEvent();
                    Callable.From(RefreshToolbarVisibility).CallDeferred();
                    return;
                }

                // No gesture selection to keep: native handling is enabled again and the toolbar
                // follows whatever selection exists.
                SetNativeSelectionEnabled(control, true);
                RefreshToolbarVisibility();

                if (wasScrolling || !ShouldUseNativeTapHandling(control))
                    control.AcceptEvent();
            }

            return;
        }

        if (TryGetDragPosition(inputEvent, out Vector2 currentPosition, out Vector2 fingerDelta))
        {
            // Drags matter only during a press; hover motion and drags after release are ignored.
            if (!_isPressing && !_isDraggingSelection)
                return;

            // Total movement from the press point. For example, a move of (5, 5) is about 7.1
            // pixels, under the 8-pixel threshold, so it is swallowed and the long press can still
            // fire.
            Vector2 movement = currentPosition - _pressPosition;
            if (!_isDraggingSelection && movement.Length() < DragThreshold)
            {
                control.AcceptEvent();
                return;
            }

            // Past the threshold the long press is cancelled, so it cannot fire partway through a
            // drag.
            _longPressTimer.Stop();

            // After a long press, a drag selects whole units from the anchor to the finger. If
            // neither end is on a word, the toolbar is still shown without a selection so Paste
            // stays available.
            if (_longPressHandled)
            {
                _isDraggingSelection = true;
                _toolbarForEmptyPress = false;

                Vector2 selectionAnchor = _hasSelectionDragAnchor
                    ? _selectionDragAnchorPosition
                    : _pressPosition;

                if (SelectWordRangeAtPosition(control, selectionAnchor, currentPosition) || HasSelection(control))
                    ShowToolbarForControl(control, false);
                else
                    ShowToolbarForControl(control, true);

                control.AcceptEvent();
                return;
            }

            // A double-tap drag selects by character from the double-tap point to the finger. If
            // the range is empty, the word from the double tap is kept.
            if (_pressTapCount == 2)
            {
                _isDraggingSelection = true;
                _toolbarForEmptyPress = false;

                Vector2 selectionAnchor = _hasSelectionDragAnchor
                    ? _selectionDragAnchorPosition
                    : _pressPosition;

                if (SelectCharacterRangeAtPosition(control, selectionAnchor, currentPosition))
                    ShowToolbarForControl(control, false);
                else if (HasSelection(control))
                    ShowToolbarForControl(control, false);

                control.AcceptEvent();
                return;
            }

            // Any other drag scrolls something; the flag later tells the release to reset the tap
            // sequence.
            if (HandlePressDragScroll(control, fingerDelta))
                _isScrollingTextInput = true;

            _lastDragPosition = currentPosition;
            control.AcceptEvent();
        }
    }

    /// <summary>
    /// True off Android and iOS, where the control is left to handle taps itself.
    /// </summary>
    private bool ShouldUseNativeTapHandling(Control control)
    {
        return !IsMobileDevice();
    }

    /// <summary>
    /// Platform test by OS name; TryGetPressEvent and TryGetDragPosition use it to ignore all input
    /// elsewhere.
    /// </summary>
    private bool IsMobileDevice()
    {
        string platform = OS.GetName();
        return platform == "Android" || platform == "iOS";
    }

    /// <summary>
    /// Counts quick taps on the same control. For example, a tap at (10, 10) at 1000 ms and another
    /// at (20, 15) at 1300 ms: 300 ≤ 360 and the distance of about 11.2 is ≤ 28, so the count
    /// becomes 2. Any other tap restarts at 1.
    /// </summary>
    private int RegisterTap(Control control, Vector2 localPosition)
    {
        ulong now = Time.GetTicksMsec();
        // After ResetTapSequence, _lastTapControl is null, so the next tap cannot match and
        // restarts the count.
        bool isMultiTap =
            _lastTapControl == control &&
            now - _lastTapMs <= MultiTapMs &&
            _lastTapPosition.DistanceTo(localPosition) <= MultiTapDistance;

        _tapCount = isMultiTap ? _tapCount + 1 : 1;
        _lastTapControl = control;
        _lastTapMs = now;
        _lastTapPosition = localPosition;
        return _tapCount;
    }

    /// <summary>
    /// Forgets the previous tap so the next press counts as a first tap.
    /// </summary>
    private void ResetTapSequence()
    {
        _lastTapControl = null;
        _lastTapMs = 0;
        _lastTapPosition = Vector2.Zero;
        _tapCount = 0;
        _pressTapCount = 0;
    }

    /// <summary>
    /// Selects all text in the given input and shows the toolbar centred on the control's top edge
    /// instead of at a text position.
    /// </summary>
    private void SelectAllTextInControl(Control? control)
    {
        _toolbarForEmptyPress = false;

        if (control is LineEdit lineEdit)
        {
            lineEdit.GrabFocus();
            lineEdit.SelectAll();
            SetToolbarAnchorForControlCenter(lineEdit);
            ShowToolbarForControl(lineEdit, false);
            return;
        }

        if (control is TextEdit textEdit)
        {
            textEdit.GrabFocus();
            textEdit.SelectAll();
            SetToolbarAnchorForControlCenter(textEdit);
            ShowToolbarForControl(textEdit, false);
        }
    }

    private void SetNativeSelectionEnabled(Control? control, bool enabled)
    {
    }

    /// <summary>
    /// On Android and iOS, makes sure the keyboard appears for the control. Focus is grabbed
    /// deferred, then after 0.25 s the keyboard is opened explicitly only if this is still the
    /// latest request, the control still exists and has focus, and no keyboard height is reported
    /// yet. async void means callers do not wait for it.
    /// </summary>
    private async void EnsureVirtualKeyboardVisible(Control? control)
    {
        if (control == null)
            return;

        string platform = OS.GetName();
        if (platform != "Android" && platform != "iOS")
            return;

        // Tags this request; a later call bumps the counter and so cancels this one after its
        // wait.
        ulong requestId = ++_keyboardShowRequestId;
        control.CallDeferred(Control.MethodName.GrabFocus);
        await ToSignal(GetTree().CreateTimer(0.25d), SceneTreeTimer.SignalName.Timeout);

        // Any one of these conditions means the keyboard is no longer needed or the request is
        // stale.
        if (requestId != _keyboardShowRequestId
            || control == null
            || !GodotObject.IsInstanceValid(control)
            || !control.HasFocus()
            || DisplayServer.VirtualKeyboardGetHeight() > 0)
            return;

        if (control is TextEdit textEdit)
        {
            // The keyboard takes the caret as an index into the whole text: the lines above it and
            // their line breaks come before its column.
            int caretIndex = textEdit.GetCaretColumn();
            for (int line = 0; line < textEdit.GetCaretLine(); line++)
                caretIndex += textEdit.GetLine(line).Length + 1;
            // Max length -1 and a caret given as both selection start and end open the keyboard
            // with no selection.
            DisplayServer.VirtualKeyboardShow(
                textEdit.Text,
                textEdit.GetGlobalRect(),
                DisplayServer.VirtualKeyboardType.Multiline,
                -1,
                caretIndex,
                caretIndex);
        }
        else if (control is LineEdit lineEdit)
        {
            DisplayServer.VirtualKeyboardShow(
                lineEdit.Text,
                lineEdit.GetGlobalRect(),
                GetLineEditVirtualKeyboardType(lineEdit),
                -1,
                lineEdit.CaretColumn,
                lineEdit.CaretColumn);
        }
    }

    /// <summary>
    /// Secret fields always get the password keyboard; other fields keep their own setting, which
    /// the cast maps across by numeric value.
    /// </summary>
    private DisplayServer.VirtualKeyboardType GetLineEditVirtualKeyboardType(LineEdit lineEdit)
    {
        if (IsPasswordInput(lineEdit))
            return DisplayServer.VirtualKeyboardType.Password;

        return (DisplayServer.VirtualKeyboardType)lineEdit.VirtualKeyboardType;
    }

    /// <summary>
    /// A field counts as a password field if it hides its text or asks for the password keyboard.
    /// </summary>
    private bool IsPasswordInput(LineEdit? lineEdit)
    {
        return lineEdit != null
            && (lineEdit.Secret || lineEdit.VirtualKeyboardType == LineEdit.VirtualKeyboardTypeEnum.Password);
    }

    /// <summary>
    /// True only on a mobile device with the keyboard open, for a password LineEdit, when no long
    /// press, double tap, drag or empty-press toolbar is in play, so its selection did not come
    /// from a gesture here.
    /// </summary>
    private bool ShouldIgnoreImplicitPasswordImeSelection(Control control)
    {
        if (!IsMobileDevice() || !IsKeyboardOpen())
            return false;

        if (control is not LineEdit lineEdit || !IsPasswordInput(lineEdit))
            return false;

        return !_keepSelectionOnRelease
            && !_longPressHandled
            && !_isDraggingSelection
            && !_toolbarForEmptyPress;
    }

    /// <summary>
    /// Flips whether the LineEdit hides its text and returns the resulting Secret value. With the
    /// keyboard open on a focused mobile field, the keyboard is hidden, the flag changed, text and
    /// caret restored, and the keyboard shown again a frame later. A missing or freed field returns
    /// true; a toggle already running on the same field returns its current state unchanged.
    /// </summary>
    public async Task<bool> TogglePasswordVisibilityAsync(LineEdit lineEdit)
    {
        if (lineEdit == null || !GodotObject.IsInstanceValid(lineEdit))
            return true;

        // HashSet.Add returns false when the field is already in the set, which means another
        // toggle on it is still waiting.
        if (!_passwordVisibilityToggles.Add(lineEdit))
            return lineEdit.Secret;

        try
        {
            bool newSecretValue = !lineEdit.Secret;
            bool hasFocus = lineEdit.HasFocus() || _focusedControl == lineEdit;

            // With no keyboard to reopen, the flag is simply flipped.
            if (!IsMobileDevice() || !IsKeyboardOpen() || !hasFocus)
            {
                lineEdit.Secret = newSecretValue;
                return lineEdit.Secret;
            }

            string preservedText = lineEdit.Text;
            // The caret is clamped to the text length so restoring it and passing it to the
            // keyboard stay in range.
            int preservedCaret = Mathf.Clamp(lineEdit.CaretColumn, 0, preservedText.Length);

            DisplayServer.VirtualKeyboardHide();
            // Short wait after hiding the keyboard before the field is changed.
            await ToSignal(GetTree().CreateTimer(0.08d), SceneTreeTimer.SignalName.Timeout);

            // The field may be freed during the await; the intended value is returned without
            // touching it.
            if (!GodotObject.IsInstanceValid(lineEdit))
                return newSecretValue;

            lineEdit.Secret = newSecretValue;
            lineEdit.Text = preservedText;
            lineEdit.CaretColumn = preservedCaret;
            lineEdit.Deselect();
            lineEdit.GrabFocus();

            // Waits one frame after GrabFocus before checking focus and reopening the keyboard.
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

            if (!GodotObject.IsInstanceValid(lineEdit) || !lineEdit.HasFocus())
                return newSecretValue;

            // Reopens the keyboard with the text saved before the change and the caret as an empty
            // selection.
            DisplayServer.VirtualKeyboardShow(
                preservedText,
                lineEdit.GetGlobalRect(),
                GetLineEditVirtualKeyboardType(lineEdit),
                -1,
                preservedCaret,
                preservedCaret);

            return lineEdit.Secret;
        }
        finally
        {
            // Runs on every exit path, including the early returns above, so the field can be
            // toggled again.
            _passwordVisibilityToggles.Remove(lineEdit);
        }
    }

    /// <summary>
    /// Turns a touch or left-mouse button event into a press or release at a local position, on
    /// mobile only. Touch uses source 1 and mouse source 2: a press from the other source during a
    /// held press is dropped, and a release counts only if it comes from the source that started
    /// the press.
    /// </summary>
    private bool TryGetPressEvent(InputEvent inputEvent, out bool pressed, out Vector2 localPosition)
    {
        pressed = false;
        localPosition = Vector2.Zero;

        if (!IsMobileDevice())
            return false;

        if (inputEvent is InputEventScreenTouch touchEvent)
        {
            // Touch events from any finger index share this one source.
            const int source = 1;
            if (touchEvent.Pressed)
            {
                if (_isPressing && _activePointerSource != source)
                    return false;

                _activePointerSource = source;
            }
            else if (_activePointerSource != source)
            {
                return false;
            }

            pressed = touchEvent.Pressed;
            localPosition = touchEvent.Position;
            return true;
        }

        if (inputEvent is InputEventMouseButton mouseButton && mouseButton.ButtonIndex == MouseButton.Left)
        {
            const int source = 2;
            if (mouseButton.Pressed)
            {
                if (_isPressing && _activePointerSource != source)
                    return false;

                _activePointerSource = source;
            }
            else if (_activePointerSource != source)
            {
                return false;
            }

            pressed = mouseButton.Pressed;
            localPosition = mouseButton.Position;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Turns a touch drag, or a mouse motion with any button held, into a drag position and its
    /// relative delta. A drag is rejected only when another source already owns the gesture;
    /// otherwise it claims the source.
    /// </summary>
    private bool TryGetDragPosition(InputEvent inputEvent, out Vector2 localPosition, out Vector2 fingerDelta)
    {
        localPosition = Vector2.Zero;
        fingerDelta = Vector2.Zero;

        if (!IsMobileDevice())
            return false;

        if (inputEvent is InputEventScreenDrag dragEvent)
        {
            if (_activePointerSource != 0 && _activePointerSource != 1)
                return false;

            _activePointerSource = 1;
            localPosition = dragEvent.Position;
            fingerDelta = dragEvent.Relative;
            return true;
        }

        if (inputEvent is InputEventMouseMotion motionEvent && motionEvent.ButtonMask != 0)
        {
            if (_activePointerSource != 0 && _activePointerSource != 2)
                return false;

            _activePointerSource = 2;
            localPosition = motionEvent.Position;
            fingerDelta = motionEvent.Relative;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs when a press lasted LongPressSeconds without release or threshold drag. It marks the
    /// press as a long press, anchors later drags at the press point and selects the word there. On
    /// whitespace or empty text, the toolbar is shown at the press point with no selection.
    /// </summary>
    private void OnLongPressTimeout()
    {
        // A release or an input that is gone since the timer started leaves nothing to do.
        if (!_isPressing || _focusedControl == null)
            return;

        _longPressHandled = true;
        _keepSelectionOnRelease = true;
        _isDraggingSelection = false;
        _isCharacterDragSelection = false;
        _isScrollingTextInput = false;
        _selectionDragAnchorPosition = _pressPosition;
        _hasSelectionDragAnchor = true;

        if (!SelectWordAtPosition(_focusedControl, _pressPosition))
        {
            // With no word to anchor on, the toolbar is placed at the press point itself.
            SetToolbarAnchorFromLocalPosition(_focusedControl, _pressPosition);
            ShowToolbarForControl(_focusedControl, true);
            return;
        }

        ShowToolbarForControl(_focusedControl, false);
    }

    /// <summary>
    /// Builds the toolbar as a panel holding a margin, a row and three buttons, then hides it until
    /// a selection or long press shows it.
    /// </summary>
    private void BuildToolbar()
    {
        _toolbar = new PanelContainer();
        _toolbar.Name = "TextInputToolbar";
        _toolbar.Visible = false;
        // Stop keeps taps on the toolbar from passing through to controls behind it.
        _toolbar.MouseFilter = Control.MouseFilterEnum.Stop;
        _toolbar.AddThemeStyleboxOverride("panel", CreateToolbarPanelStyle());
        AddChild(_toolbar);

        MarginContainer margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 8);
        margin.AddThemeConstantOverride("margin_top", 6);
        margin.AddThemeConstantOverride("margin_right", 8);
        margin.AddThemeConstantOverride("margin_bottom", 6);
        _toolbar.AddChild(margin);

        _toolbarBox = new HBoxContainer();
        _toolbarBox.AddThemeConstantOverride("separation", 6);
        margin.AddChild(_toolbarBox);

        _btnCopy = AddToolbarButton("\uF0C5", "", "KEY_COPY", CopySelection);
        _btnPaste = AddToolbarButton("\uF0EA", "", "KEY_PASTE", PasteClipboard);
        // The select-all button shows a translated label instead of an icon, so it takes the wider
        // text layout.
        _btnSelectAll = AddToolbarButton("", "KEY_SELECT_ALL", "KEY_SELECT_ALL", SelectAllText);
    }

    /// <summary>
    /// Creates one toolbar button that shows an icon in the loaded font if one is given, otherwise
    /// the translated label. Its action runs against the selection owner, and the toolbar is
    /// refreshed afterwards.
    /// </summary>
    private Button AddToolbarButton(string icon, string textKey, string tooltipKey, System.Action action)
    {
        Button button = new Button();
        // A button that takes no focus leaves focus, and with it the selection and keyboard, on
        // the text input when pressed.
        button.FocusMode = Control.FocusModeEnum.None;
        button.TooltipText = Tr(tooltipKey);

        if (!string.IsNullOrWhiteSpace(icon))
        {
            button.Text = icon;
            button.CustomMinimumSize = new Vector2(42, 38);
            // Without the loaded font the icon text is still set, but in the default font.
            if (_fontAwesome != null)
                button.AddThemeFontOverride("font", _fontAwesome);
            button.AddThemeFontSizeOverride("font_size", 17);
        }
        else
        {
            button.Text = Tr(textKey);
            button.CustomMinimumSize = new Vector2(132, 38);
            button.AddThemeFontSizeOverride("font_size", 13);
        }

        button.AddThemeColorOverride("font_color", new Color("#2348B8"));
        button.AddThemeColorOverride("font_hover_color", new Color("#1F40A8"));
        button.AddThemeColorOverride("font_pressed_color", new Color("#19368F"));
        button.AddThemeColorOverride("font_disabled_color", new Color("#94A3B8"));
        button.AddThemeStyleboxOverride("normal", CreateToolbarButtonStyle("#FFFFFF", "#DDE3EA"));
        button.AddThemeStyleboxOverride("hover", CreateToolbarButtonStyle("#EEF6FF", "#BFD7FF"));
        button.AddThemeStyleboxOverride("pressed", CreateToolbarButtonStyle("#E0ECFF", "#2348B8"));
        button.AddThemeStyleboxOverride("disabled", CreateToolbarButtonStyle("#F8FAFC", "#E5E7EB"));
        button.AddThemeStyleboxOverride("focus", CreateToolbarButtonStyle("#FFFFFF", "#2348B8"));
        button.Pressed += () =>
        {
            // Points _focusedControl at the selection owner so actions that fall back to it work
            // on the same input.
            if (_selectionOwner != null)
                _focusedControl = _selectionOwner;

            action();
            RefreshToolbarVisibility();
        };

        // _toolbarBox must already exist, so this is only called from BuildToolbar after the row
        // is created.
        _toolbarBox.AddChild(button);
        return button;
    }

    /// <summary>
    /// Rounded white panel with a thin border and soft drop shadow behind the toolbar buttons.
    /// </summary>
    private StyleBoxFlat CreateToolbarPanelStyle()
    {
        StyleBoxFlat style = new StyleBoxFlat();
        style.BgColor = new Color("#FFFFFF");
        style.BorderColor = new Color("#DDE3EA");
        style.SetBorderWidthAll(1);
        style.SetCornerRadiusAll(14);
        style.ShadowColor = new Color("#00000026");
        style.ShadowSize = 14;
        style.ShadowOffset = new Vector2(0, 5);
        return style;
    }

    /// <summary>
    /// Button background for one state, with the given fill and border colours and fixed content
    /// margins.
    /// </summary>
    private StyleBoxFlat CreateToolbarButtonStyle(string bgColor, string borderColor)
    {
        StyleBoxFlat style = new StyleBoxFlat();
        style.BgColor = new Color(bgColor);
        style.BorderColor = new Color(borderColor);
        style.SetBorderWidthAll(1);
        style.SetCornerRadiusAll(10);
        style.SetContentMargin(Side.Left, 12);
        style.SetContentMargin(Side.Top, 8);
        style.SetContentMargin(Side.Right, 12);
        style.SetContentMargin(Side.Bottom, 8);
        return style;
    }

    /// <summary>
    /// Shows or hides the toolbar from current state: empty-press mode shows it even without a
    /// selection, otherwise it needs a selection on the selection owner or the focused input.
    /// </summary>
    private void RefreshToolbarVisibility()
    {
        Control? control = _selectionOwner ?? _focusedControl;
        if (control == null)
        {
            HideToolbar();
            return;
        }

        if (_toolbarForEmptyPress)
        {
            ShowToolbarForControl(control, true);
            return;
        }

        if (!HasSelection(control))
        {
            HideToolbar();
            return;
        }

        ShowToolbarForControl(control, false);
    }

    /// <summary>
    /// Shows the toolbar for a control and makes it the selection owner. Without a selection it
    /// hides instead unless allowWithoutSelection is set, which turns on empty-press mode. With a
    /// selection, the anchor is recomputed from it; otherwise the anchor set earlier, such as a
    /// long-press point, is kept.
    /// </summary>
    private void ShowToolbarForControl(Control control, bool allowWithoutSelection)
    {
        if (control == null || _toolbar == null)
        {
            HideToolbar();
            return;
        }

        bool hasSelection = HasSelection(control);
        if (!allowWithoutSelection && !hasSelection)
        {
            HideToolbar();
            return;
        }

        _selectionOwner = control;
        // Empty-press mode only when allowed and there really is no selection; a selection always
        // takes the normal path.
        _toolbarForEmptyPress = allowWithoutSelection && !hasSelection;

        if (hasSelection && !_toolbarForEmptyPress)
            SetToolbarAnchorFromCurrentSelection(control);

        UpdateToolbarButtons(control, hasSelection);

        _toolbar.Visible = true;
        // Placed deferred so the panel's size reflects the updated buttons before it is used for
        // layout.
        Callable.From(() => PositionToolbar(control)).CallDeferred();
    }

    /// <summary>
    /// Enables buttons from the control's state: Copy needs a selection, Select all needs any text,
    /// and Paste needs an editable input plus non-empty clipboard text, except in empty-press mode
    /// where being editable is enough.
    /// </summary>
    private void UpdateToolbarButtons(Control control, bool hasSelection)
    {
        if (_btnCopy != null)
            _btnCopy.Disabled = !hasSelection;

        bool canPaste = IsEditableTextInput(control) && !string.IsNullOrEmpty(DisplayServer.ClipboardGet());
        if (_toolbarForEmptyPress)
            canPaste = IsEditableTextInput(control);

        if (_btnPaste != null)
            _btnPaste.Disabled = !canPaste;

        if (_btnSelectAll != null)
            _btnSelectAll.Disabled = !HasAnyText(control);
    }

    /// <summary>
    /// Only LineEdit and TextEdit can be editable here; any other control reports false.
    /// </summary>
    private bool IsEditableTextInput(Control control)
    {
        if (control is LineEdit lineEdit)
            return lineEdit.Editable;

        if (control is TextEdit textEdit)
            return textEdit.Editable;

        return false;
    }

    /// <summary>
    /// True when the control holds any text; other control types report false.
    /// </summary>
    private bool HasAnyText(Control control)
    {
        if (control is LineEdit lineEdit)
            return !string.IsNullOrEmpty(lineEdit.Text);

        if (control is TextEdit textEdit)
            return !string.IsNullOrEmpty(textEdit.Text);

        return false;
    }

    /// <summary>
    /// Centres the toolbar 10 pixels above the anchor and keeps it 8 pixels inside the visible
    /// area. For example, anchor (200, 300) and size (230, 50) give x = 85, y = 240. An anchor at y
    /// = 30 gives y = -30, so the toolbar drops to 40, below the anchor.
    /// </summary>
    private void PositionToolbar(Control control)
    {
        // Runs deferred, so either the control or the toolbar may have been freed in the meantime.
        if (!GodotObject.IsInstanceValid(control) || !GodotObject.IsInstanceValid(_toolbar))
            return;

        // The size can still be zero before layout; the minimum size and then a fixed 230×50 stand
        // in.
        Vector2 toolbarSize = _toolbar.Size;
        if (toolbarSize == Vector2.Zero)
            toolbarSize = _toolbar.GetCombinedMinimumSize();
        if (toolbarSize == Vector2.Zero)
            toolbarSize = new Vector2(230, 50);

        Vector2 anchor = _toolbarAnchorGlobal;
        if (anchor == Vector2.Zero)
        {
            Rect2 globalRect = control.GetGlobalRect();
            anchor = new Vector2(
                globalRect.Position.X + globalRect.Size.X / 2f,
                globalRect.Position.Y);
        }

        Vector2 screenSize = GetViewport().GetVisibleRect().Size;

        float x = anchor.X - toolbarSize.X / 2f;
        float y = anchor.Y - toolbarSize.Y - 10f;

        // The upper bound is kept at least 8 so the clamp range stays valid when the toolbar is
        // wider than the screen.
        x = Mathf.Clamp(x, 8f, Mathf.Max(8f, screenSize.X - toolbarSize.X - 8f));

        if (y < 8f)
            y = anchor.Y + 10f;

        // Pulls the toolbar back up if flipping it below the anchor pushed it off the bottom edge.
        if (y + toolbarSize.Y > screenSize.Y - 8f)
            y = Mathf.Max(8f, screenSize.Y - toolbarSize.Y - 8f);

        _toolbar.GlobalPosition = new Vector2(x, y);
    }

    /// <summary>
    /// Hides the toolbar and leaves empty-press mode, so a hidden toolbar is never left in that
    /// mode.
    /// </summary>
    private void HideToolbar()
    {
        _toolbarForEmptyPress = false;

        if (_toolbar != null)
            _toolbar.Visible = false;
    }

    /// <summary>
    /// A LineEdit counts as selected when its selected text is non-empty; a TextEdit asks itself;
    /// anything else has no selection.
    /// </summary>
    private bool HasSelection(Control? control)
    {
        if (control is LineEdit lineEdit)
            return !string.IsNullOrEmpty(lineEdit.GetSelectedText());

        if (control is TextEdit textEdit)
            return textEdit.HasSelection();

        return false;
    }

    /// <summary>
    /// Picks the input whose selection the toolbar should follow: the selection owner first, then
    /// the focus owner, then the last focused input. Each must still exist, be a text input and
    /// have a selection.
    /// </summary>
    private Control? GetSelectionTarget(Control? focusOwner)
    {
        if (IsValidTextInput(_selectionOwner) && HasSelection(_selectionOwner))
            return _selectionOwner;

        if (IsValidTextInput(focusOwner) && HasSelection(focusOwner))
            return focusOwner;

        if (IsValidTextInput(_focusedControl) && HasSelection(_focusedControl))
            return _focusedControl;

        return null;
    }

    private bool IsValidTextInput(Control? control)
    {
        return control != null
            && GodotObject.IsInstanceValid(control)
            && (control is LineEdit || control is TextEdit);
    }

    /// <summary>
    /// Copies the selected text of the selection owner, or else the focused input, to the system
    /// clipboard; an empty selection leaves the clipboard as it was.
    /// </summary>
    private void CopySelection()
    {
        Control? control = _selectionOwner ?? _focusedControl;
        if (control == null || !HasSelection(control))
            return;

        string selectedText = "";

        if (control is LineEdit lineEdit)
        {
            selectedText = lineEdit.GetSelectedText();
        }
        else if (control is TextEdit textEdit)
        {
            selectedText = textEdit.GetSelectedText();
        }

        if (!string.IsNullOrEmpty(selectedText))
            DisplayServer.ClipboardSet(selectedText);
    }

    /// <summary>
    /// Inserts the clipboard text at the caret of an editable target after giving it focus; an
    /// empty clipboard or a read-only field does nothing.
    /// </summary>
    private void PasteClipboard()
    {
        Control? control = _selectionOwner ?? _focusedControl;
        if (control == null)
            return;

        string clipboardText = DisplayServer.ClipboardGet();
        if (string.IsNullOrEmpty(clipboardText))
            return;

        if (control is LineEdit lineEdit)
        {
            if (!lineEdit.Editable)
                return;

            lineEdit.GrabFocus();
            lineEdit.InsertTextAtCaret(clipboardText);
        }
        else if (control is TextEdit textEdit)
        {
            if (!textEdit.Editable)
                return;

            textEdit.GrabFocus();
            textEdit.InsertTextAtCaret(clipboardText);
        }
    }

    /// <summary>
    /// Selects all text in the selection owner, or else the focused input, and anchors the toolbar
    /// at the control's top centre.
    /// </summary>
    private void SelectAllText()
    {
        Control? control = _selectionOwner ?? _focusedControl;
        if (control == null)
            return;

        _toolbarForEmptyPress = false;

        if (control is LineEdit lineEdit)
        {
            lineEdit.GrabFocus();
            lineEdit.SelectAll();
            SetToolbarAnchorForControlCenter(lineEdit);
            ShowToolbarForControl(lineEdit, false);
            return;
        }

        if (control is TextEdit textEdit)
        {
            textEdit.GrabFocus();
            textEdit.SelectAll();
            SetToolbarAnchorForControlCenter(textEdit);
            ShowToolbarForControl(textEdit, false);
        }
    }

    /// <summary>
    /// Selects the unit under a local position and reports whether a selection resulted. For a
    /// TextEdit, the position is read as X = line and Y = column.
    /// </summary>
    private bool SelectWordAtPosition(Control control, Vector2 localPosition)
    {
        if (control is LineEdit lineEdit)
        {
            int column = GetLineEditColumnFromLocalPosition(lineEdit, localPosition);
            return SelectWordInLineEdit(lineEdit, column);
        }

        if (control is TextEdit textEdit)
        {
            Vector2I lineColumn = GetTextEditLineColumn(textEdit, localPosition);
            return SelectWordInTextEdit(textEdit, lineColumn.X, lineColumn.Y);
        }

        return false;
    }

    /// <summary>
    /// Selects from the unit under the start point to the unit under the end point, whichever comes
    /// first. For example, in "foo bar baz", column 1 gives 0..3 and column 9 gives 8..11, so 0..11
    /// is selected. If either end lands on whitespace, nothing changes and false is returned.
    /// </summary>
    private bool SelectWordRangeAtPosition(Control control, Vector2 startLocalPosition, Vector2 endLocalPosition)
    {
        if (control is LineEdit lineEdit)
        {
            int startColumn = GetLineEditColumnFromLocalPosition(lineEdit, startLocalPosition);
            int endColumn = GetLineEditColumnFromLocalPosition(lineEdit, endLocalPosition);

            Vector2I startRange = GetSelectableUnitBounds(lineEdit.Text, startColumn);
            Vector2I endRange = GetSelectableUnitBounds(lineEdit.Text, endColumn);

            // A zero-width range means the point is on whitespace or empty text, so no range is
            // made.
            if (startRange.X == startRange.Y || endRange.X == endRange.Y)
                return false;

            // Taking the smaller start and larger end selects the whole span whichever way the
            // finger moved.
            int from = Mathf.Min(startRange.X, endRange.X);
            int to = Mathf.Max(startRange.Y, endRange.Y);
            lineEdit.GrabFocus();
            lineEdit.Select(from, to);
            SetToolbarAnchorForLineEditSelection(lineEdit, from, to);
            return HasSelection(lineEdit);
        }

        if (control is TextEdit textEdit)
        {
            Vector2I startLineColumn = GetTextEditLineColumn(textEdit, startLocalPosition);
            Vector2I endLineColumn = GetTextEditLineColumn(textEdit, endLocalPosition);

            Vector2I startRange = GetSelectableUnitBounds(
                textEdit.GetLine(startLineColumn.X),
                startLineColumn.Y);
            Vector2I endRange = GetSelectableUnitBounds(
                textEdit.GetLine(endLineColumn.X),
                endLineColumn.Y);

            if (startRange.X == startRange.Y || endRange.X == endRange.Y)
                return false;

            int fromLine = startLineColumn.X;
            int fromColumn = startRange.X;
            int toLine = endLineColumn.X;
            int toColumn = endRange.Y;

            // The range is swapped when the end point comes before the start, so Select gets its
            // from-position first in both line and column.
            if (IsTextPositionAfter(fromLine, fromColumn, toLine, toColumn))
            {
                fromLine = endLineColumn.X;
                fromColumn = endRange.X;
                toLine = startLineColumn.X;
                toColumn = startRange.Y;
            }

            textEdit.GrabFocus();
            // The last argument selects for the first caret only.
            textEdit.Select(fromLine, fromColumn, toLine, toColumn, 0);
            // The toolbar is anchored at the start of the range, not its centre.
            SetToolbarAnchorForTextEditPosition(textEdit, fromLine, fromColumn);
            return textEdit.HasSelection();
        }

        return false;
    }

    /// <summary>
    /// Selects the characters between two local positions, swapped into order. For example, columns
    /// 6 and 2 select 2..6. Equal positions select nothing and return false.
    /// </summary>
    private bool SelectCharacterRangeAtPosition(Control control, Vector2 startLocalPosition, Vector2 endLocalPosition)
    {
        if (control is LineEdit lineEdit)
        {
            int start = GetLineEditColumnFromLocalPosition(lineEdit, startLocalPosition);
            int end = GetLineEditColumnFromLocalPosition(lineEdit, endLocalPosition);
            if (start == end)
                return false;

            int from = Mathf.Min(start, end);
            int to = Mathf.Max(start, end);
            lineEdit.GrabFocus();
            lineEdit.Select(from, to);
            SetToolbarAnchorForLineEditSelection(lineEdit, from, to);
            return HasSelection(lineEdit);
        }

        if (control is TextEdit textEdit)
        {
            Vector2I start = GetTextEditLineColumn(textEdit, startLocalPosition);
            Vector2I end = GetTextEditLineColumn(textEdit, endLocalPosition);
            if (start == end)
                return false;

            int fromLine = start.X;
            int fromColumn = start.Y;
            int toLine = end.X;
            int toColumn = end.Y;

            if (IsTextPositionAfter(fromLine, fromColumn, toLine, toColumn))
            {
                fromLine = end.X;
                fromColumn = end.Y;
                toLine = start.X;
                toColumn = start.Y;
            }

            textEdit.GrabFocus();
            textEdit.Select(fromLine, fromColumn, toLine, toColumn, 0);
            // Anchored over the range, so a one-line selection gets the toolbar over its middle.
            SetToolbarAnchorForTextEditRange(textEdit, fromLine, fromColumn, toLine, toColumn);
            return textEdit.HasSelection();
        }

        return false;
    }

    /// <summary>
    /// Scrolls something with a press-drag. A LineEdit tries ScrollContainer ancestors, then the
    /// KeyboardAvoider when the keyboard is open. A TextEdit tries its own scrollbars first, then
    /// ancestors, then the avoider. The avoider is told a text-input drag is active before anything
    /// else, and told it ended on release.
    /// </summary>
    private bool HandlePressDragScroll(Control control, Vector2 fingerDelta)
    {
        SetKeyboardAvoiderTextInputDragActive(true);

        // A drag event with no movement scrolls nothing, so it is not counted as scrolling.
        if (IsVectorApproximatelyZero(fingerDelta))
            return false;

        bool keyboardOpen = IsKeyboardOpen();

        if (control is LineEdit)
        {
            if (TryScrollParentContainersExclusive(control, fingerDelta))
                return true;

            // The avoider is asked only while the keyboard is open.
            return keyboardOpen && MoveSceneWithKeyboardAvoider(control, fingerDelta.Y);
        }

        if (control is TextEdit textEdit)
        {
            if (TryScrollTextEditExclusive(textEdit, fingerDelta))
                return true;

            if (TryScrollParentContainersExclusive(control, fingerDelta))
                return true;

            if (keyboardOpen)
                return MoveSceneWithKeyboardAvoider(control, fingerDelta.Y);
        }

        return false;
    }

    /// <summary>
    /// Prefers the KeyboardAvoider node at /root when present, and otherwise treats any reported
    /// keyboard height as open.
    /// </summary>
    private bool IsKeyboardOpen()
    {
        KeyboardAvoider? keyboardAvoider = GetNodeOrNull<KeyboardAvoider>("/root/KeyboardAvoider");
        if (keyboardAvoider != null)
            return keyboardAvoider.IsKeyboardOpen();

        return DisplayServer.VirtualKeyboardGetHeight() > 0;
    }

    /// <summary>
    /// Passes the vertical finger movement to the KeyboardAvoider; with no movement or no avoider
    /// node, nothing is moved.
    /// </summary>
    private bool MoveSceneWithKeyboardAvoider(Control control, float fingerDeltaY)
    {
        if (Mathf.IsZeroApprox(fingerDeltaY))
            return false;

        KeyboardAvoider? keyboardAvoider = GetNodeOrNull<KeyboardAvoider>("/root/KeyboardAvoider");
        if (keyboardAvoider == null)
            return false;

        return keyboardAvoider.TryHandleTextInputOverflowDrag(control, fingerDeltaY);
    }

    /// <summary>
    /// Tells the KeyboardAvoider, if present, whether a text-input drag is under way.
    /// </summary>
    private void SetKeyboardAvoiderTextInputDragActive(bool active)
    {
        KeyboardAvoider? keyboardAvoider = GetNodeOrNull<KeyboardAvoider>("/root/KeyboardAvoider");
        if (keyboardAvoider != null)
            keyboardAvoider.SetTextInputDragActive(active);
    }

    /// <summary>
    /// Scrolls the TextEdit's own bars, trying the dominant axis of the finger movement first and
    /// the other axis if that bar cannot move.
    /// </summary>
    private bool TryScrollTextEditExclusive(TextEdit textEdit, Vector2 fingerDelta)
    {
        if (textEdit == null || !GodotObject.IsInstanceValid(textEdit))
            return false;

        if (Mathf.Abs(fingerDelta.Y) >= Mathf.Abs(fingerDelta.X))
        {
            if (TryScrollRangeExclusive(textEdit.GetVScrollBar(), fingerDelta.Y, TextEditInternalScrollSpeed))
                return true;

            if (TryScrollRangeExclusive(textEdit.GetHScrollBar(), fingerDelta.X, TextEditInternalScrollSpeed))
                return true;
        }
        else
        {
            if (TryScrollRangeExclusive(textEdit.GetHScrollBar(), fingerDelta.X, TextEditInternalScrollSpeed))
                return true;

            if (TryScrollRangeExclusive(textEdit.GetVScrollBar(), fingerDelta.Y, TextEditInternalScrollSpeed))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Walks up from the control's parent and scrolls the nearest ScrollContainer that can move, so
    /// an inner container at its limit passes the drag to an outer one.
    /// </summary>
    private bool TryScrollParentContainersExclusive(Control control, Vector2 fingerDelta)
    {
        Node? node = control?.GetParent();
        while (node != null)
        {
            if (node is ScrollContainer scrollContainer && GodotObject.IsInstanceValid(scrollContainer))
            {
                if (TryScrollContainerExclusive(scrollContainer, fingerDelta))
                    return true;
            }

            node = node.GetParent();
        }

        return false;
    }

    /// <summary>
    /// Same dominant-axis-first order as TryScrollTextEditExclusive, at the parent scroll speed.
    /// </summary>
    private bool TryScrollContainerExclusive(ScrollContainer scrollContainer, Vector2 fingerDelta)
    {
        if (scrollContainer == null || !GodotObject.IsInstanceValid(scrollContainer))
            return false;

        if (Mathf.Abs(fingerDelta.Y) >= Mathf.Abs(fingerDelta.X))
        {
            if (TryScrollRangeExclusive(scrollContainer.GetVScrollBar(), fingerDelta.Y, ParentScrollSpeed))
                return true;

            if (TryScrollRangeExclusive(scrollContainer.GetHScrollBar(), fingerDelta.X, ParentScrollSpeed))
                return true;
        }
        else
        {
            if (TryScrollRangeExclusive(scrollContainer.GetHScrollBar(), fingerDelta.X, ParentScrollSpeed))
                return true;

            if (TryScrollRangeExclusive(scrollContainer.GetVScrollBar(), fingerDelta.Y, ParentScrollSpeed))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Moves a scrollbar against the finger and reports whether the value changed; false lets the
    /// next candidate in the chain try. For example, min 0, max 1000 and page 200 give a limit of
    /// 800; value 790 with delta -40 clamps to 800 and returns true, and another upward drag at 800
    /// returns false.
    /// </summary>
    private bool TryScrollRangeExclusive(Range? range, float fingerDelta, float speed)
    {
        if (range == null || !GodotObject.IsInstanceValid(range) || Mathf.IsZeroApprox(fingerDelta))
            return false;

        float minValue = (float)range.MinValue;
        // The top of the range is MaxValue minus one page, since Value marks the start of the
        // visible page.
        float maxValue = (float)Mathf.Max(range.MinValue, range.MaxValue - range.Page);
        if (maxValue <= minValue)
            return false;

        float oldValue = (float)range.Value;
        // Subtracting the delta makes an upward finger move, with negative Y, raise the value, so
        // content follows the finger.
        float newValue = Mathf.Clamp(oldValue - fingerDelta * speed, minValue, maxValue);
        if (Mathf.IsEqualApprox(oldValue, newValue))
            return false;

        range.Value = newValue;
        return true;
    }

    private bool IsVectorApproximatelyZero(Vector2 value)
    {
        return Mathf.IsZeroApprox(value.X) && Mathf.IsZeroApprox(value.Y);
    }

    private bool IsVectorApproximatelyEqual(Vector2 a, Vector2 b)
    {
        return Mathf.IsEqualApprox(a.X, b.X) && Mathf.IsEqualApprox(a.Y, b.Y);
    }

    /// <summary>
    /// Text-position order: a later line wins, and on the same line a larger column wins.
    /// </summary>
    private bool IsTextPositionAfter(int lineA, int columnA, int lineB, int columnB)
    {
        return lineA > lineB || (lineA == lineB && columnA > columnB);
    }

    /// <summary>
    /// Focuses the input, drops its selection and puts the caret at the text position under the
    /// local point.
    /// </summary>
    private void SetCaretAtPosition(Control control, Vector2 localPosition)
    {
        if (control is LineEdit lineEdit)
        {
            lineEdit.GrabFocus();
            ClearSelection(lineEdit);
            lineEdit.CaretColumn = GetLineEditColumnFromLocalPosition(lineEdit, localPosition);
            return;
        }

        if (control is TextEdit textEdit)
        {
            textEdit.GrabFocus();
            ClearSelection(textEdit);
            Vector2I lineColumn = GetTextEditLineColumn(textEdit, localPosition);
            textEdit.SetCaretLine(lineColumn.X, true, true, 0, 0);
            textEdit.SetCaretColumn(lineColumn.Y, true, 0);
        }
    }

    /// <summary>
    /// Drops the selection. A CodeEdit also loses its extra carets. If the typed calls throw, the
    /// method is called by name instead.
    /// </summary>
    private void ClearSelection(Control control)
    {
        if (control == null)
            return;

        try
        {
            if (control is TextEdit textEdit)
            {
                textEdit.Deselect();
                if (textEdit is CodeEdit codeEdit)
                    codeEdit.RemoveSecondaryCarets();
                return;
            }

            if (control is LineEdit lineEdit)
                lineEdit.Deselect();
        }
        catch
        {
            control.Call("deselect");
        }
    }

    /// <summary>
    /// Sets the caret colour and width through theme overrides and turns on blinking at 0.55 s;
    /// errors from setting the blink properties are ignored.
    /// </summary>
    private void ApplyCaretVisibility(Control control)
    {
        if (control == null)
            return;

        control.AddThemeColorOverride("caret_color", new Color("#94A3B8"));
        control.AddThemeConstantOverride("caret_width", 1);

        try
        {
            control.Set("caret_blink", true);
            control.Set("caret_blink_interval", 0.55f);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Turns a point in the control's local space into canvas space for the toolbar anchor.
    /// </summary>
    private void SetToolbarAnchorFromLocalPosition(Control control, Vector2 localPosition)
    {
        _toolbarAnchorGlobal = control.GetGlobalTransformWithCanvas() * localPosition;
    }

    /// <summary>
    /// Sets the anchor from the control's current selection: TextEdit from its selection range,
    /// LineEdit from its selected columns, any other control from its top centre.
    /// </summary>
    private void SetToolbarAnchorFromCurrentSelection(Control control)
    {
        if (control is TextEdit textEdit && textEdit.HasSelection())
        {
            int fromLine = textEdit.GetSelectionFromLine();
            int fromColumn = textEdit.GetSelectionFromColumn();
            int toLine = textEdit.GetSelectionToLine();
            int toColumn = textEdit.GetSelectionToColumn();
            SetToolbarAnchorForTextEditRange(textEdit, fromLine, fromColumn, toLine, toColumn);
            return;
        }

        if (control is LineEdit lineEdit)
        {
            SetToolbarAnchorForLineEditSelection(lineEdit, lineEdit.GetSelectionFromColumn(), lineEdit.GetSelectionToColumn());
            return;
        }

        SetToolbarAnchorForControlCenter(control);
    }

    /// <summary>
    /// Estimates where a TextEdit range sits on screen by measuring text widths with the control's
    /// font. A one-line selection anchors at its horizontal centre; a multi-line one at its
    /// starting column. The y value is the starting line's top relative to the first visible line;
    /// if the font is unusable, the control centre is used.
    /// </summary>
    private void SetToolbarAnchorForTextEditRange(
        TextEdit textEdit,
        int fromLine,
        int fromColumn,
        int toLine,
        int toColumn)
    {
        Font? font = textEdit.GetThemeFont("font");
        int fontSize = textEdit.GetThemeFontSize("font_size");
        if (font == null || fontSize <= 0)
        {
            SetToolbarAnchorForControlCenter(textEdit);
            return;
        }

        // Lines and columns are clamped so Substring below stays in range.
        fromLine = Mathf.Clamp(fromLine, 0, textEdit.GetLineCount() - 1);
        toLine = Mathf.Clamp(toLine, 0, textEdit.GetLineCount() - 1);
        string fromLineText = textEdit.GetLine(fromLine);
        fromColumn = Mathf.Clamp(fromColumn, 0, fromLineText.Length);
        toColumn = Mathf.Clamp(toColumn, 0, toLine == fromLine ? fromLineText.Length : textEdit.GetLine(toLine).Length);

        int topLine = textEdit.GetFirstVisibleLine();
        int lineHeight = Mathf.Max(1, textEdit.GetLineHeight());
        float xLeft = GetTextEditContentLeft(textEdit);
        float xCenter;

        if (fromLine == toLine && toColumn > fromColumn)
        {
            string beforeSelection = fromColumn > 0 ? fromLineText.Substring(0, fromColumn) : "";
            // For example, columns 4..10 of "hello world!" measure "hell" for the offset and "o
            // worl" for the width, giving an x of left + offset + half width.
            string selectionText = fromLineText.Substring(fromColumn, toColumn - fromColumn);
            float beforeWidth = font.GetStringSize(beforeSelection, HorizontalAlignment.Left, -1, fontSize).X;
            float selectionWidth = font.GetStringSize(selectionText, HorizontalAlignment.Left, -1, fontSize).X;
            xCenter = xLeft + beforeWidth + selectionWidth / 2f;
        }
        else
        {
            string beforeColumn = fromColumn > 0 ? fromLineText.Substring(0, fromColumn) : "";
            xCenter = xLeft + font.GetStringSize(beforeColumn, HorizontalAlignment.Left, -1, fontSize).X;
        }

        float yTop = Mathf.Max(0f, (fromLine - topLine) * lineHeight);
        _toolbarAnchorGlobal = textEdit.GetGlobalTransformWithCanvas() * new Vector2(xCenter, yTop);
    }

    /// <summary>
    /// Left edge of the TextEdit's text in local pixels: the gutter width plus a fixed 8-pixel
    /// inset, minus the horizontal scroll. For example, a gutter of 30 and a scroll of 12 give 26;
    /// a failed lookup counts as 0.
    /// </summary>
    private float GetTextEditContentLeft(TextEdit textEdit)
    {
        float gutterWidth = 0f;
        try
        {
            gutterWidth = (float)textEdit.Call("get_total_gutter_width").AsDouble();
        }
        catch
        {
            gutterWidth = 0f;
        }

        float hScroll = 0f;
        try
        {
            Variant value = textEdit.Call("get_h_scroll_bar");
            if (value.VariantType == Variant.Type.Object)
            {
                HScrollBar? bar = value.AsGodotObject() as HScrollBar;
                if (bar != null)
                    hScroll = (float)bar.Value;
            }
        }
        catch
        {
            hScroll = 0f;
        }

        return gutterWidth + 8f - hScroll;
    }

    /// <summary>
    /// Anchors the toolbar at the middle of the control's top edge in global coordinates.
    /// </summary>
    private void SetToolbarAnchorForControlCenter(Control control)
    {
        Rect2 globalRect = control.GetGlobalRect();
        _toolbarAnchorGlobal = new Vector2(
            globalRect.Position.X + globalRect.Size.X / 2f,
            globalRect.Position.Y);
    }

    private void SetToolbarAnchorForLineEditSelection(LineEdit lineEdit)
    {
        SetToolbarAnchorForControlCenter(lineEdit);
    }

    /// <summary>
    /// Anchors over the middle of columns from..to on the control's top edge, measuring text from a
    /// fixed 8-pixel left inset. Empty text or an unusable font falls back to the control centre.
    /// </summary>
    private void SetToolbarAnchorForLineEditSelection(LineEdit lineEdit, int from, int to)
    {
        Font? font = lineEdit.GetThemeFont("font");
        int fontSize = lineEdit.GetThemeFontSize("font_size");
        if (font == null || fontSize <= 0 || string.IsNullOrEmpty(lineEdit.Text))
        {
            SetToolbarAnchorForControlCenter(lineEdit);
            return;
        }

        from = Mathf.Clamp(from, 0, lineEdit.Text.Length);
        // The end is clamped to at least the start, so the Substring length below cannot be
        // negative.
        to = Mathf.Clamp(to, from, lineEdit.Text.Length);

        string before = from > 0 ? lineEdit.Text.Substring(0, from) : "";
        string selected = lineEdit.Text.Substring(from, to - from);
        float beforeWidth = font.GetStringSize(before, HorizontalAlignment.Left, -1, fontSize).X;
        float selectedWidth = font.GetStringSize(selected, HorizontalAlignment.Left, -1, fontSize).X;

        const float contentLeft = 8f;
        Vector2 localAnchor = new Vector2(contentLeft + beforeWidth + selectedWidth / 2f, 0);
        _toolbarAnchorGlobal = lineEdit.GetGlobalTransformWithCanvas() * localAnchor;
    }

    /// <summary>
    /// Anchors at one TextEdit position: the x of the column and the top of its line, relative to
    /// the first visible line.
    /// </summary>
    private void SetToolbarAnchorForTextEditPosition(TextEdit textEdit, int line, int column)
    {
        Font? font = textEdit.GetThemeFont("font");
        int fontSize = textEdit.GetThemeFontSize("font_size");
        if (font == null || fontSize <= 0)
        {
            SetToolbarAnchorForControlCenter(textEdit);
            return;
        }

        line = Mathf.Clamp(line, 0, textEdit.GetLineCount() - 1);
        string fullLine = textEdit.GetLine(line);
        column = Mathf.Clamp(column, 0, fullLine.Length);

        string beforeColumn = column > 0 ? fullLine.Substring(0, column) : "";

        int topLine = textEdit.GetFirstVisibleLine();
        int lineHeight = Mathf.Max(1, textEdit.GetLineHeight());
        float xLeft = GetTextEditContentLeft(textEdit);
        float xCenter = xLeft + font.GetStringSize(beforeColumn, HorizontalAlignment.Left, -1, fontSize).X;
        float yTop = Mathf.Max(0f, (line - topLine) * lineHeight);

        _toolbarAnchorGlobal = textEdit.GetGlobalTransformWithCanvas() * new Vector2(xCenter, yTop);
    }

    /// <summary>
    /// Maps a local x to the nearest character boundary, after removing the 8-pixel left inset.
    /// Empty text maps to 0, and an unusable font keeps the current caret column.
    /// </summary>
    private int GetLineEditColumnFromLocalPosition(LineEdit lineEdit, Vector2 localPosition)
    {
        if (lineEdit == null || string.IsNullOrEmpty(lineEdit.Text))
            return 0;

        Font? font = lineEdit.GetThemeFont("font");
        int fontSize = lineEdit.GetThemeFontSize("font_size");
        if (font == null || fontSize <= 0)
            return Mathf.Clamp(lineEdit.CaretColumn, 0, lineEdit.Text.Length);

        const float contentLeft = 8f;
        float x = Mathf.Max(0f, localPosition.X - contentLeft);
        return GetColumnFromX(lineEdit.Text, font, fontSize, x);
    }

    /// <summary>
    /// Maps a local point to (line, column) in a TextEdit. The TextEdit is asked by method name
    /// first, with out-of-range points allowed, and its answer goes through
    /// TryNormalizeTextEditLineColumn. If that fails, the line comes from line height and the first
    /// visible line, and the column from font widths.
    /// </summary>
    private Vector2I GetTextEditLineColumn(TextEdit textEdit, Vector2 localPosition)
    {
        if (textEdit == null || textEdit.GetLineCount() <= 0)
            return Vector2I.Zero;

        try
        {
            Vector2I rawPosition = new Vector2I(
                Mathf.RoundToInt(localPosition.X),
                Mathf.RoundToInt(localPosition.Y));
            // The point is rounded to whole pixels for the integer vector argument.
            Variant value = textEdit.Call("get_line_column_at_pos", rawPosition, true);
            if (value.VariantType == Variant.Type.Vector2I)
            {
                Vector2I native = value.AsVector2I();
                if (TryNormalizeTextEditLineColumn(textEdit, native, localPosition, out Vector2I normalized))
                    return normalized;
            }
        }
        catch
        {
        }

        int lineHeight = Mathf.Max(1, textEdit.GetLineHeight());
        int topLine = textEdit.GetFirstVisibleLine();
        int line = topLine + Mathf.FloorToInt(localPosition.Y / lineHeight);
        line = Mathf.Clamp(line, 0, textEdit.GetLineCount() - 1);

        string text = textEdit.GetLine(line);
        Font? font = textEdit.GetThemeFont("font");
        int fontSize = textEdit.GetThemeFontSize("font_size");

        if (font == null || fontSize <= 0)
            return new Vector2I(line, 0);

        float contentLeft = GetTextEditContentLeft(textEdit);
        float x = Mathf.Max(0f, localPosition.X - contentLeft);
        int column = GetColumnFromX(text, font, fontSize, x);
        return new Vector2I(line, column);
    }

    /// <summary>
    /// Works out which way round the (line, column) pair from the TextEdit is. Whichever reading is
    /// valid is taken; when both are valid, the one whose on-screen position is nearer the touch
    /// wins, with ties going to native order. False means neither reading fits, and the caller
    /// computes the position itself.
    /// </summary>
    private bool TryNormalizeTextEditLineColumn(
        TextEdit textEdit,
        Vector2I nativePosition,
        Vector2 localPosition,
        out Vector2I normalized)
    {
        normalized = Vector2I.Zero;

        Vector2I asNative = ClampTextEditLineColumn(textEdit, nativePosition.X, nativePosition.Y);
        // The same pair read the other way round, with Y as the line and X as the column. For
        // example, (12, 1) on a two-line text is line 12 in native order, out of range, but line
        // 1, column 12 in swapped order. Usability is tested on the pairs as read, before
        // clamping, because a clamped pair is always in range.
        Vector2I swapped = ClampTextEditLineColumn(textEdit, nativePosition.Y, nativePosition.X);
        bool nativeUsable = IsTextEditLineColumnUsable(textEdit, nativePosition);
        bool swappedUsable = IsTextEditLineColumnUsable(textEdit, new Vector2I(nativePosition.Y, nativePosition.X));

        if (nativeUsable && !swappedUsable)
        {
            normalized = asNative;
            return true;
        }

        if (!nativeUsable && swappedUsable)
        {
            normalized = swapped;
            return true;
        }

        if (nativeUsable && swappedUsable)
        {
            float nativeDistance = GetTextEditLineColumnDistance(textEdit, asNative.X, asNative.Y, localPosition);
            float swappedDistance = GetTextEditLineColumnDistance(textEdit, swapped.X, swapped.Y, localPosition);
            normalized = nativeDistance <= swappedDistance ? asNative : swapped;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Clamps a line into the text and the column into that line, where the column may equal the
    /// line length (after the last character).
    /// </summary>
    private Vector2I ClampTextEditLineColumn(TextEdit textEdit, int line, int column)
    {
        line = Mathf.Clamp(line, 0, textEdit.GetLineCount() - 1);
        column = Mathf.Clamp(column, 0, textEdit.GetLine(line).Length);
        return new Vector2I(line, column);
    }

    /// <summary>
    /// True when the line exists and the column lies from 0 to that line's length inclusive.
    /// </summary>
    private bool IsTextEditLineColumnUsable(TextEdit textEdit, Vector2I lineColumn)
    {
        return lineColumn.X >= 0
            && lineColumn.X < textEdit.GetLineCount()
            && lineColumn.Y >= 0
            && lineColumn.Y <= textEdit.GetLine(lineColumn.X).Length;
    }

    /// <summary>
    /// Pixel distance from a touch to where the TextEdit draws a line and column, accepting either
    /// an integer or float vector. Any failure returns 0, which makes both readings tie and the
    /// native order win.
    /// </summary>
    private float GetTextEditLineColumnDistance(TextEdit textEdit, int line, int column, Vector2 localPosition)
    {
        try
        {
            Variant value = textEdit.Call("get_pos_at_line_column", line, column);
            if (value.VariantType == Variant.Type.Vector2I)
            {
                Vector2I pos = value.AsVector2I();
                return pos.DistanceTo(new Vector2I(
                    Mathf.RoundToInt(localPosition.X),
                    Mathf.RoundToInt(localPosition.Y)));
            }

            if (value.VariantType == Variant.Type.Vector2)
                return value.AsVector2().DistanceTo(localPosition);
        }
        catch
        {
        }

        return 0f;
    }

    /// <summary>
    /// Finds the character boundary whose prefix width is nearest to x. For example, "abc" with
    /// prefix widths 0, 10, 20 and 30 and x = 14 has distances 14, 4, 6 and 16, so the result is 1.
    /// Equal distances keep the lower column.
    /// </summary>
    private int GetColumnFromX(string text, Font font, int fontSize, float x)
    {
        int bestColumn = 0;
        float bestDistance = float.MaxValue;

        for (int i = 0; i <= text.Length; i++)
        {
            string prefix = i > 0 ? text.Substring(0, i) : "";
            float width = font.GetStringSize(prefix, HorizontalAlignment.Left, -1, fontSize).X;
            float distance = Mathf.Abs(width - x);

            if (distance < bestDistance)
            {
                bestDistance = distance;
                bestColumn = i;
            }
        }

        return Mathf.Clamp(bestColumn, 0, text.Length);
    }

    /// <summary>
    /// Selects the unit under a LineEdit column and anchors the toolbar over it; whitespace or
    /// empty text selects nothing.
    /// </summary>
    private bool SelectWordInLineEdit(LineEdit lineEdit, int column)
    {
        Vector2I bounds = GetSelectableUnitBounds(lineEdit.Text, column);
        if (bounds.X == bounds.Y)
            return false;

        lineEdit.GrabFocus();
        lineEdit.Select(bounds.X, bounds.Y);
        SetToolbarAnchorForLineEditSelection(lineEdit, bounds.X, bounds.Y);
        return HasSelection(lineEdit);
    }

    /// <summary>
    /// Selects the unit under a column on one TextEdit line and anchors the toolbar at its start; a
    /// line out of range is clamped first.
    /// </summary>
    private bool SelectWordInTextEdit(TextEdit textEdit, int line, int column)
    {
        line = Mathf.Clamp(line, 0, textEdit.GetLineCount() - 1);

        string text = textEdit.GetLine(line);
        Vector2I bounds = GetSelectableUnitBounds(text, column);
        if (bounds.X == bounds.Y)
            return false;

        textEdit.GrabFocus();
        textEdit.Select(line, bounds.X, line, bounds.Y);
        SetToolbarAnchorForTextEditPosition(textEdit, line, bounds.X);
        return textEdit.HasSelection();
    }

    private Vector2I GetTextEditWordBounds(TextEdit textEdit, int line, int column)
    {
        string text = textEdit.GetLine(line);
        return GetWordBounds(text, column);
    }

    /// <summary>
    /// Bounds of the unit under a column: a whole word for word characters, zero width on
    /// whitespace, or a single character for anything else. For example, "a+b" at column 1 gives
    /// (1, 2). A column at the end of the text steps back onto the last character.
    /// </summary>
    private Vector2I GetSelectableUnitBounds(string text, int column)
    {
        if (string.IsNullOrEmpty(text))
            return new Vector2I(0, 0);

        column = Mathf.Clamp(column, 0, text.Length);
        if (column == text.Length && column > 0)
            column--;

        char current = text[column];
        if (IsWordChar(current))
            return GetWordBounds(text, column);

        if (char.IsWhiteSpace(current))
            return new Vector2I(column, column);

        return new Vector2I(column, column + 1);
    }

    /// <summary>
    /// Expands from the column to the run of word characters around it. For example, "see foo.bar
    /// now" at column 5 gives (4, 11), because '.' counts as a word character. A non-word character
    /// gives zero width.
    /// </summary>
    private Vector2I GetWordBounds(string text, int column)
    {
        if (string.IsNullOrEmpty(text))
            return new Vector2I(0, 0);

        column = Mathf.Clamp(column, 0, text.Length);
        if (column == text.Length && column > 0)
            column--;

        if (!IsWordChar(text[column]))
            return new Vector2I(column, column);

        int start = column;
        int end = column + 1;

        while (start > 0 && IsWordChar(text[start - 1]))
            start--;

        while (end < text.Length && IsWordChar(text[end]))
            end++;

        return new Vector2I(start, end);
    }

    /// <summary>
    /// Returns a local point over the centre of the word under the given position, with the line
    /// top as y for a TextEdit; without a word or usable font, the position is returned unchanged.
    /// </summary>
    private Vector2 GetSelectionAnchorLocalPosition(Control control, Vector2 fallbackLocalPosition)
    {
        if (control is LineEdit lineEdit)
        {
            int column = GetLineEditColumnFromLocalPosition(lineEdit, fallbackLocalPosition);
            Vector2I bounds = GetWordBounds(lineEdit.Text, column);
            if (bounds.X != bounds.Y)
            {
                Font? font = lineEdit.GetThemeFont("font");
                int fontSize = lineEdit.GetThemeFontSize("font_size");
                if (font != null && fontSize > 0)
                {
                    const float contentLeft = 8f;
                    int center = Mathf.Clamp((bounds.X + bounds.Y) / 2, 0, lineEdit.Text.Length);
                    string before = center > 0 ? lineEdit.Text.Substring(0, center) : "";
                    return new Vector2(contentLeft + font.GetStringSize(before, HorizontalAlignment.Left, -1, fontSize).X, fallbackLocalPosition.Y);
                }
            }
        }
        else if (control is TextEdit textEdit)
        {
            Vector2I lineColumn = GetTextEditLineColumn(textEdit, fallbackLocalPosition);
            Vector2I bounds = GetTextEditWordBounds(textEdit, lineColumn.X, lineColumn.Y);
            if (bounds.X != bounds.Y)
            {
                Font? font = textEdit.GetThemeFont("font");
                int fontSize = textEdit.GetThemeFontSize("font_size");
                if (font != null && fontSize > 0)
                {
                    int line = lineColumn.X;
                    int center = Mathf.Clamp((bounds.X + bounds.Y) / 2, 0, textEdit.GetLine(line).Length);
                    string before = center > 0 ? textEdit.GetLine(line).Substring(0, center) : "";
                    int topLine = textEdit.GetFirstVisibleLine();
                    int lineHeight = Mathf.Max(1, textEdit.GetLineHeight());
                    float xLeft = GetTextEditContentLeft(textEdit);
                    float yTop = Mathf.Max(0f, (line - topLine) * lineHeight);
                    return new Vector2(xLeft + font.GetStringSize(before, HorizontalAlignment.Left, -1, fontSize).X, yTop);
                }
            }
        }

        return fallbackLocalPosition;
    }

    /// <summary>
    /// Letters and digits plus '_', '@', '.' and '-' count as word characters, so a run such as
    /// a.b-c@d selects as a single unit.
    /// </summary>
    private bool IsWordChar(char c)
    {
        return char.IsLetterOrDigit(c)
            || c == '_'
            || c == '@'
            || c == '.'
            || c == '-';
    }
}
