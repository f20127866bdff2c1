/*
 * A modal overlay that asks the user to type an item's exact name before a delete runs, or shows a
 * plain confirm/cancel prompt. The caller creates it and calls Initialize or
 * InitializeConfirmation, which store the callback and fill in the UI now or after _Ready has
 * fetched the nodes. The callback runs only from the delete button, while cancel and back
 * navigation clear it before freeing the popup.
 */
using Godot;
using System;

public partial class SafeDeletePopup : ColorRect
{
    private Label _lblMessage;
    private Label _lblTitle;
    private LineEdit _txtConfirm;
    private Button _btnDelete;
    private Button _btnCancel;

    /// <summary>
    /// The name the typed text must match; empty in generic confirmation mode, where the text box
    /// is hidden.
    /// </summary>
    private string _expectedName;
    private Action _onConfirmCallback;

    public override void _Ready()
    {
        _lblTitle = GetNode<Label>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/LblTitle");
        _lblMessage = GetNode<Label>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/LblMessage");
        _txtConfirm = GetNode<LineEdit>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/TxtConfirm");
        _btnDelete = GetNode<Button>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/HBoxContainer/BtnDelete");
        _btnCancel = GetNode<Button>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/HBoxContainer/BtnCancel");

        // Starts disabled so delete cannot fire until OnConfirmTextChanged sees a matching name.
        _btnDelete.Disabled = true;

        _txtConfirm.TextChanged += OnConfirmTextChanged;
        _btnCancel.Pressed += () =>
        {
            // Clear the callback so nothing is deleted
            _onConfirmCallback = null;
            QueueFree();
        };
        _btnDelete.Pressed += OnDeleteConfirmed;
    }

    // Data setup
    public void Initialize(string itemName, Action onConfirmAction)
    {
        _expectedName = itemName;
        _onConfirmCallback = onConfirmAction;

        // Wait until the nodes are fully instantiated and added to the scene tree
        if (_lblMessage == null || _txtConfirm == null)
        {
            // Deferred because the node references are fetched in _Ready; applied too early,
            // ApplyInitialData would find null labels and return without filling anything in.
            CallDeferred(MethodName.ApplyInitialData);
        }
        else
        {
            ApplyInitialData();
        }
    }

    // --- Generic Confirmation Initializer ---
    // Initializer for simple prompts like "Unsaved Changes" or "Close App"
    public void InitializeConfirmation(string title, string message, string confirmText, Action onConfirmAction)
    {
        _expectedName = ""; // Empty means we don't need them to type anything
        _onConfirmCallback = onConfirmAction;

        if (_lblMessage == null || _txtConfirm == null || _btnDelete == null)
        {
            CallDeferred(MethodName.ApplyConfirmationData, title, message, confirmText);
        }
        else
        {
            ApplyConfirmationData(title, message, confirmText);
        }
    }

    public override void _Notification(int what)
    {
        if (what == NotificationWMGoBackRequest)
        {
            // Treat back navigation as cancel
            _onConfirmCallback = null;
            QueueFree();
            // Marks the back request as handled so it does not go on to other nodes.
            GetViewport().SetInputAsHandled();
        }
    }

    private void ApplyInitialData()
    {
        if (_lblMessage == null || _txtConfirm == null) return;
        // The translated text gets the expected name in its {0} placeholder, which is also shown
        // as the placeholder hint below.
        _lblMessage.Text = string.Format(Tr("KEY_DELETE_CONFIRM_TYPE"), _expectedName);
        _txtConfirm.PlaceholderText = _expectedName;
        _txtConfirm.Text = "";

        if (_btnDelete != null)
        {
            _btnDelete.Disabled = true;
        }

        // Focus is requested deferred, once current processing has finished.
        _txtConfirm.CallDeferred(Control.MethodName.GrabFocus);
    }

    private void ApplyConfirmationData(string title, string message, string confirmText)
    {
        if (_lblTitle != null) _lblTitle.Text = title;
        if (_lblMessage != null) _lblMessage.Text = message;

        if (_txtConfirm != null)
        {
            _txtConfirm.Text = "";
            _txtConfirm.Visible = false; // Hide text box entirely for simple Yes/No prompts
        }

        if (_btnDelete != null)
        {
            _btnDelete.Text = confirmText;
            _btnDelete.Disabled = false; // No typing required, button is active immediately
            _btnDelete.CallDeferred(Control.MethodName.GrabFocus);
        }
    }

    /// <summary>
    /// For example, with an expected name of Report, typing report keeps delete disabled and only
    /// Report enables it.
    /// </summary>
    private void OnConfirmTextChanged(string newText)
    {
        // Case-sensitive string matching
        _btnDelete.Disabled = (newText != _expectedName);
    }

    private void OnDeleteConfirmed()
    {
        // Copying the callback and clearing the field before invoking means a second press cannot
        // run it again.
        Action callback = _onConfirmCallback;
        _onConfirmCallback = null; // Clear to prevent double call on cleanup

        callback?.Invoke();
        QueueFree();
    }
}
