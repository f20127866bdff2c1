/*
 * Drives the account and contact screens opened from the hub, with each test starting logged in as
 * a fresh backend user. OpenAccount waits until the account data has filled the email label and
 * the loader is gone, so no field is read before then. Send presses a button under the account
 * screen, and LogOut uses it to return to the login screen. Results are checked on screen and in
 * alerts; for 2FA they are also checked through the backend's test route, which exposes the
 * account's secret and enabled flag.
 */
using Godot;
using GodotHost;
using Xunit;

public class AccountTests : ProgramTest
{
    /// <summary>
    /// Info and Security are tabs of the account screen, and Passwords and TwoFactor are panels
    /// inside Security. Contact belongs to the contact screen instead.
    /// </summary>
    private const string Info = "VBoxContainer/TabContainer/AccountInfoCard/ScrollContainer/MarginContainer/VBoxContainer/";
    private const string Security = "VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/";
    private const string Passwords = Security + "PanelContainer/VBoxContainer/";
    private const string TwoFactor = Security + "PanelContainer2/VBoxContainer/";
    private const string Contact = "ScrollContainer/MarginContainer/ContactCard/MarginContainer/ContactStack/";

    private static AccountScreen OpenAccount(MainScreen hub)
    {
        var account = App.OpenFromHub<AccountScreen>(hub, "KEY_ACCOUNT");
        // An empty email label means the account has not loaded yet. Without this wait, the label
        // assertions could read blank text.
        Assert.True(Host.RunUntil(() => account.GetNode<Label>(Info + "VBoxContainer3/LblEmail").Text != "" && !App.LoaderShown));
        return account;
    }

    private static void Send(AccountScreen account, string button)
    {
        App.Press(account.GetNode<Button>(button));
    }

    private static void LogOut(AccountScreen account)
    {
        Send(account, Info + "BtnLogout");
        Assert.True(App.WaitScene("LoginScreen"));
        Host.Frame();
    }

    [Fact]
    public void AccountShowsNameEmailFreePlanAndLimitsAndGoBackReturns()
    {
        var user = Backend.NewUser();
        var hub = App.StartLoggedIn(user);
        var account = OpenAccount(hub);

        // This is the name expected for a user made by Backend.NewUser, and the avatar's initial
        // is its first letter.
        Assert.Equal("Test User", account.GetNode<Label>(Info + "VBoxContainer3/LblName").Text);
        Assert.Equal(user.Email, account.GetNode<Label>(Info + "VBoxContainer3/LblEmail").Text);
        Assert.Equal("T", account.GetNode<Label>(Info + "AvatarCircle/LblInitial").Text);
        Assert.Equal(App.Tr("KEY_PLAN_FREE"), account.GetNode<Label>(Info + "VBoxContainer3/LblCurrentPlan").Text);
        // A fresh free account has used none of its 3 connections and none of its 5 queries.
        Assert.Equal("0 / 3", account.GetNode<Label>(Info + "VBoxContainer/HBoxContainer/LblConnectionsUsage").Text);
        Assert.Equal("0 / 5", account.GetNode<Label>(Info + "VBoxContainer2/HBoxContainer/LblQueriesUsage").Text);

        // Going back and running one frame removes the account screen and shows the hub's cards
        // again.
        Host.GoBack();
        Host.Frame();
        Assert.Null(Host.Find<AccountScreen>());
        Assert.True(hub.GetNode<VBoxContainer>("VBoxContainer/ScrollContainer/VBoxContainer/CardsContainer").Visible);
    }

    [Fact]
    public void ChangePasswordNeedsTheCurrentOneAndTheNewOneLogsIn()
    {
        var user = Backend.NewUser();
        var account = OpenAccount(App.StartLoggedIn(user));

        App.Type(account.GetNode<LineEdit>(Passwords + "VBoxContainer/CurrentPassword/TxtCurrentPassword"), "Wrong#123");
        App.Type(account.GetNode<LineEdit>(Passwords + "VBoxContainer2/NewPasswordContainer/TxtNewPassword"), "Newer#456");
        App.Type(account.GetNode<LineEdit>(Passwords + "VBoxContainer3/ConfirmPasswordContainer/TxtConfirmPassword"), "Newer#456");
        Send(account, Passwords + "BtnChangePassword");
        Assert.Equal("The current password is incorrect.", App.WaitAlert());
        App.CloseAlert();

        // Only the current password is typed again. The new and confirm fields are not retyped and
        // keep what was entered for the first attempt.
        App.Type(account.GetNode<LineEdit>(Passwords + "VBoxContainer/CurrentPassword/TxtCurrentPassword"), user.Password);
        Send(account, Passwords + "BtnChangePassword");
        Assert.Equal(App.Tr("KEY_PASSWORD_UPDATED"), App.WaitAlert());

        LogOut(account);
        App.LogIn(user.Email, "Newer#456");
        // The current alert text becomes the failure message, so a refused login shows why.
        Assert.True(App.WaitScene("MainScreen"), App.Alert());
    }

    [Fact]
    public void TwoFactorIsEnabledWithTheRightCodeAndDisabled()
    {
        var user = Backend.NewUser();
        var account = OpenAccount(App.StartLoggedIn(user));
        var toggle = account.GetNode<CheckButton>(TwoFactor + "HBoxContainer3/HBoxContainer/Control/TwoFactor");
        var secretField = account.GetNode<LineEdit>(TwoFactor + "TxtTwoFactorSecret");
        var code = account.GetNode<LineEdit>(TwoFactor + "VBoxContainer4/VBoxContainer/TxtTwoFactorCode");

        // Switching the toggle on starts setup. The secret shown must equal the pending secret the
        // backend holds, and a QR texture must be shown with it.
        toggle.ButtonPressed = true;
        Assert.True(Host.RunUntil(() => secretField.Text != "" && !App.LoaderShown));
        string secret = Backend.Get("2fa-secret?email=" + user.Email).GetProperty("pending_secret").GetString();
        Assert.Equal(secret, secretField.Text);
        var qr = account.GetNode<TextureRect>(TwoFactor + "QrTwoFactorImage");
        Assert.True(qr.Visible && qr.Texture != null);

        // Adding 500000, taking the result modulo 1000000 and padding to six digits always gives a
        // different code: 123456 becomes 623456, and 654321 becomes 154321.
        App.Type(code, ((int.Parse(Backend.Totp(secret)) + 500_000) % 1_000_000).ToString("D6"));
        Send(account, TwoFactor + "VBoxContainer4/BtnConfirmTwoFactor");
        Assert.Equal("The verification code is invalid.", App.WaitAlert());
        App.CloseAlert();
        App.Type(code, Backend.Totp(secret));
        Send(account, TwoFactor + "VBoxContainer4/BtnConfirmTwoFactor");
        Assert.Equal(App.Tr("KEY_TWO_FACTOR_ENABLED_SUCCESS"), App.WaitAlert());
        Assert.True(toggle.ButtonPressed);
        Assert.Equal(1, Backend.Get("2fa-secret?email=" + user.Email).GetProperty("two_factor_enabled").GetInt32());
        App.CloseAlert();

        // Switching off needs no code: the disabled alert follows at once, and the backend flag
        // returns to 0.
        toggle.ButtonPressed = false;
        Assert.Equal(App.Tr("KEY_TWO_FACTOR_DISABLED_SUCCESS"), App.WaitAlert());
        Assert.False(toggle.ButtonPressed);
        Assert.Equal(0, Backend.Get("2fa-secret?email=" + user.Email).GetProperty("two_factor_enabled").GetInt32());
    }

    [Fact]
    public void LogOutDeletesTheSessionAndReturnsToLogin()
    {
        var account = OpenAccount(App.StartLoggedIn(Backend.NewUser()));
        Assert.True(FileAccess.FileExists("user://session.dat"));

        LogOut(account);

        Assert.False(FileAccess.FileExists("user://session.dat"));
        Assert.Equal("", SessionManager.Instance.CurrentToken);
        Assert.False(App.LoaderShown);
    }

    [Fact]
    public void ContactCopiesTelegramAndTheEmailAfterItsDodges()
    {
        var contact = App.OpenFromHub<ContactScreen>(App.StartLoggedIn(Backend.NewUser()), "KEY_CONTACT");
        // A synthetic left-button press sent through GuiInput stands in for a click on a field.
        var click = new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true };

        contact.GetNode<LineEdit>(Contact + "TelegramBox/TxtTelegram").EmitSignal(Control.SignalName.GuiInput, click);
        Assert.Equal("@ExampleSupportUser", DisplayServer.ClipboardGet());
        Assert.Equal(App.Tr("KEY_COPIED"), App.Alert());
        App.CloseAlert();

        var email = contact.GetNode<LineEdit>(Contact + "EmailBox/TxtEmail");
        var emailBox = contact.GetNode<VBoxContainer>(Contact + "EmailBox");
        int dodges = 0;
        // Each hover in and out, followed by a frame, may move the email box to another position
        // among its siblings. The loop stops at the first hover that leaves the index unchanged,
        // after at most 10 tries, and expects 2 to 5 moves before that.
        for (int hover = 0; hover < 10; hover++)
        {
            int before = emailBox.GetIndex();
            email.EmitSignal(Control.SignalName.MouseEntered);
            email.EmitSignal(Control.SignalName.MouseExited);
            Host.Frame();
            if (emailBox.GetIndex() == before) break;
            dodges++;
        }
        Assert.InRange(dodges, 2, 5);
        Assert.True(contact.GetNode<Label>(Contact + "LblTelegram").Visible);

        // Once the box has stopped moving, a click copies the email, just as it did the Telegram
        // handle.
        email.EmitSignal(Control.SignalName.GuiInput, click);
        Assert.Equal("help@contactdesk.example", DisplayServer.ClipboardGet());
        Assert.Equal(App.Tr("KEY_COPIED"), App.Alert());
    }
}
