/*
 * Shows two read-only contact fields whose values are copied to the clipboard on press, followed
 * by a success alert. The email field dodges instead: hovering it on desktop, or pressing it on
 * Android or iOS, swaps its box with the Telegram box and shows a rotating message. This repeats
 * until a limit drawn once in _Ready is reached. While a swap is pending, _isSwapping stays set,
 * so further events count as dodged without spending another swap.
 */
using Godot;

public partial class ContactScreen : Control
{
    private VBoxContainer _contactStack;
    private VBoxContainer _boxTelegram;
    private VBoxContainer _boxEmail;
    private LineEdit _txtTelegram;
    private LineEdit _txtEmail;
    private Label _lblTelegram;

    private readonly RandomNumberGenerator _rng = new();
    private bool _isSwapping;
    /// <summary>
    /// Cleared when a hover dodge is attempted and set again on mouse exit, so one hover entry
    /// tries at most one dodge.
    /// </summary>
    private bool _emailMouseArmed = true;
    private int _emailSwapCount;
    private int _emailSwapLimit;
    private const string SupportEmail = "help@contactdesk.example";
    private const string TelegramUser = "@ExampleSupportUser";

    private readonly Godot.Collections.Array<int> _usedDodgeMessageIndexes = [];
    private readonly string[] _dodgeMessageKeys =
    {
        "KEY_CONTACT_DODGE_TELEGRAM_1",
        "KEY_CONTACT_DODGE_TELEGRAM_2",
        "KEY_CONTACT_DODGE_TELEGRAM_3",
        "KEY_CONTACT_DODGE_TELEGRAM_4",
        "KEY_CONTACT_DODGE_TELEGRAM_5"
    };

    public override void _Ready()
    {
        _contactStack = GetNode<VBoxContainer>("ScrollContainer/MarginContainer/ContactCard/MarginContainer/ContactStack");
        _boxTelegram = GetNode<VBoxContainer>("ScrollContainer/MarginContainer/ContactCard/MarginContainer/ContactStack/TelegramBox");
        _boxEmail = GetNode<VBoxContainer>("ScrollContainer/MarginContainer/ContactCard/MarginContainer/ContactStack/EmailBox");
        _txtTelegram = GetNode<LineEdit>("ScrollContainer/MarginContainer/ContactCard/MarginContainer/ContactStack/TelegramBox/TxtTelegram");
        _txtEmail = GetNode<LineEdit>("ScrollContainer/MarginContainer/ContactCard/MarginContainer/ContactStack/EmailBox/TxtEmail");
        _lblTelegram = GetNode<Label>("ScrollContainer/MarginContainer/ContactCard/MarginContainer/ContactStack/LblTelegram");

        _rng.Randomize();
        // The range is inclusive, so the email moves two to five times before a press copies it.
        _emailSwapLimit = _rng.RandiRange(2, 5);
        TranslateUi();
        SetupCopyField(_txtTelegram, TelegramUser, false);
        SetupCopyField(_txtEmail, SupportEmail, true);
        _txtEmail.MouseEntered += OnEmailMouseEntered;
        _txtEmail.MouseExited += () => _emailMouseArmed = true;
        _lblTelegram.Visible = false;
    }

	private void TranslateUi()
	{
		_txtTelegram.PlaceholderText = Tr("KEY_TELEGRAM");
		_txtEmail.PlaceholderText = Tr("KEY_EMAIL");
	}

    private void SetupCopyField(LineEdit field, string value, bool isEmail)
    {
        field.Text = value;
        field.Editable = false;
        field.FocusMode = FocusModeEnum.Click;
        field.MouseDefaultCursorShape = CursorShape.PointingHand;
        field.SelectingEnabled = true;
        field.ContextMenuEnabled = true;

        // Handles left mouse presses and screen touches; a successful dodge returns early so
        // nothing is copied on that press.
        field.GuiInput += ev =>
        {
            if (ev is InputEventMouseButton mouseEvent
                && mouseEvent.Pressed
                && mouseEvent.ButtonIndex == MouseButton.Left)
            {
                // On desktop a click always copies, because dodging there is driven by hover.
                if (isEmail
                    && (OS.GetName() == "Android" || OS.GetName() == "iOS")
                    && TryDodgeEmail())
                {
                    return;
                }
                CopyValue(field, value);
            }
            else if (ev is InputEventScreenTouch touchEvent && touchEvent.Pressed)
            {
                if (isEmail && TryDodgeEmail()) return;
                CopyValue(field, value);
            }
        };
    }

    private void OnEmailMouseEntered()
    {
        if (OS.GetName() == "Android" || OS.GetName() == "iOS")
            return;

        if (!_emailMouseArmed)
            return;

        _emailMouseArmed = false;
        TryDodgeEmail();
    }
	
	/// <summary>
	/// Returns true when the press should be swallowed, either during a pending swap or after
	/// starting a new one, and false once the limit is used up, letting the caller copy.
	/// </summary>
	private bool TryDodgeEmail()
	{
		if (_isSwapping)
			return true;

		if (_emailSwapCount >= _emailSwapLimit)
			return false;

		_emailSwapCount++;
		SetRandomTelegramMessage();
		SwapContactBoxesOnce();
		return true;
	}
	
	private void SetRandomTelegramMessage()
	{
		if (_lblTelegram == null || _dodgeMessageKeys.Length == 0) return;
		// Si ya se agotaron todos los mensajes, reiniciar el ciclo
		if (_usedDodgeMessageIndexes.Count >= _dodgeMessageKeys.Length)
		{
			_usedDodgeMessageIndexes.Clear();
		}
		int index = _rng.RandiRange(0, _dodgeMessageKeys.Length - 1);
		// Intentar no repetir un mensaje ya usado
		if (_dodgeMessageKeys.Length > 1)
		{
			// After the reset above, at least one index is unused, so this loop always ends. For
			// example, with five keys and 0, 2 and 3 used, draws repeat until 1 or 4 comes up.
			while (_usedDodgeMessageIndexes.Contains(index))
			{
				index = _rng.RandiRange(0, _dodgeMessageKeys.Length - 1);
			}
		}
		_usedDodgeMessageIndexes.Add(index);
		_lblTelegram.Text = Tr(_dodgeMessageKeys[index]);
		_lblTelegram.Visible = true;
	}

    private void SwapContactBoxesOnce()
    {
        if (_contactStack == null || _boxTelegram == null || _boxEmail == null) return;
        _isSwapping = true;
        // Both indexes are read before either move. With Telegram at 0 and email at 1, moving
        // Telegram to 1 shifts email to 0, and moving email to 0 leaves it there, so the two end
        // up swapped.
        int telegramIndex = _boxTelegram.GetIndex();
        int emailIndex = _boxEmail.GetIndex();
        _contactStack.MoveChild(_boxTelegram, emailIndex);
        _contactStack.MoveChild(_boxEmail, telegramIndex);
        // Deferred so the flag stays set until deferred calls run at the end of the frame.
        CallDeferred(nameof(UnlockSwap));
    }

    private void UnlockSwap() => _isSwapping = false;

    private void CopyValue(LineEdit field, string value)
    {
        // The clipboard receives the value passed in, not the field's current text.
        field.SelectAll();
        DisplayServer.ClipboardSet(value);
        // Expects an AlertLayer node at /root/AlertLayer.
        GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_COPIED"), "success");
    }
}
