// Register, log in (with 2FA) and reset a forgotten password, driven from the login screen.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Godot;
using GodotHost;
using Xunit;

public class AccountEntryTests : ProgramTest
{
    /// <summary>
    /// Shared prefix for nodes on the login, register and forgot-password screens. Edit and Press
    /// resolve it against App.Scene when called, so they reach whichever screen is current and
    /// belong after WaitScene has confirmed a switch.
    /// </summary>
    private const string Form = "ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/";

    private static LineEdit Edit(string path) => App.Node<LineEdit>(App.Scene, Form + path);
    private static void Press(string path) => App.Press(App.Node<BaseButton>(App.Scene, Form + path));

    /// <summary>
    /// Fills all four fields, with the same password in both boxes, and submits. The caller reads
    /// the outcome from the alert.
    /// </summary>
    private static void Register(string name, string email, string password)
    {
        App.Type(Edit("Name"), name);
        App.Type(Edit("Email"), email);
        App.Type(Edit("RegisterNewPassword/Password"), password);
        App.Type(Edit("RegisterConfirmPassword/PasswordRepeat"), password);
        Press("Button");
    }

    [Fact]
    public void RegisterThenTheSameEmailAgainAndAWeakPassword()
    {
        // A new GUID in N format (32 hex digits, no hyphens) gives an address no earlier run has
        // registered. The first attempt therefore succeeds, and only the second hits the duplicate
        // rule.
        string email = $"new{Guid.NewGuid():N}@example.com";
        Host.Start();
        Press("LnkGoToRegister");
        Assert.True(App.WaitScene("RegisterScreen"));

        Register("New User", email, "Strong#123");
        Assert.Equal(App.Tr("KEY_SUCCESS_REGISTER"), App.TakeAlert());
        Assert.True(App.WaitScene("LoginScreen"));

        Press("LnkGoToRegister");
        Assert.True(App.WaitScene("RegisterScreen"));
        Register("New User", email, "Strong#123");
        Assert.Equal("The email has already been taken.", App.TakeAlert());

        // Prefixing "other" keeps the address unused, so this refusal can only come from the
        // password requirements, and the screen must stay put.
        Register("New User", "other" + email, "weakpassword");
        Assert.Equal(App.Tr("KEY_PASSWORD_REQUIREMENTS"), App.TakeAlert());
        Assert.Equal("RegisterScreen", App.Scene.Name.ToString());
    }

    [Fact]
    public void LogInWithAWrongThenTheRightPasswordSavesTheSession()
    {
        var user = Backend.NewUser();
        Host.Start();
        App.LogIn(user.Email, "Wrong#123");
        Assert.Equal("Invalid credentials.", App.TakeAlert());
        Assert.Equal("LoginScreen", App.Scene.Name.ToString());

        App.LogIn(user.Email, user.Password);
        Assert.True(App.WaitScene("MainScreen"));
        Assert.IsType<MainScreen>(App.Scene);
        // The session file under the engine's user directory holds the token on its first line,
        // which must match the live session and not be empty. It holds the email on its sixth
        // line.
        string[] session = File.ReadAllLines(Path.Combine(StandInEngine.UserDir, "session.dat"));
        Assert.Equal(SessionManager.Instance.CurrentToken, session[0]);
        Assert.NotEqual("", session[0]);
        Assert.Equal(user.Email, session[5]);
        Assert.False(App.LoaderShown);
    }

    [Fact]
    public void LogInWithTwoFactorRefusesAWrongCodeThenTakesTheRightOne()
    {
        var user = Backend.NewUser();
        App.StartLoggedIn(user);
        // 2FA turned on through the backend's own account routes, with the token of this login.
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);
        // Setup leaves a pending secret, which is read back through the backend's test route.
        // Confirm then enables 2FA once it is given the current TOTP code for that secret.
        http.PostAsync("https://dbmaster.example/api/account/2fa/setup", null).Result.EnsureSuccessStatusCode();
        string secret = Backend.Get("2fa-secret?email=" + Uri.EscapeDataString(user.Email)).GetProperty("pending_secret").GetString();
        http.PostAsJsonAsync("https://dbmaster.example/api/account/2fa/confirm", new { code = Backend.Totp(secret) }).Result.EnsureSuccessStatusCode();

        // The saved session is dropped and the app restarted, so the next login has to go through
        // the login screen and its 2FA step.
        App.ForgetSession();
        Host.Start();
        App.LogIn(user.Email, user.Password);
        var panel = App.Node<VBoxContainer>(App.Scene, Form + "TwoFactorPanel");
        Assert.True(Host.RunUntil(() => panel.Visible));
        // While the code panel is shown, the login button is hidden.
        Assert.False(App.Node<Button>(App.Scene, Form + "BtnLogin").Visible);

        string right = Backend.Totp(secret);
        // Any six digits other than the current code will do here. 111111 is used only when the
        // right code happens to be 000000.
        App.Type(Edit("TwoFactorPanel/TxtTwoFactorCode"), right == "000000" ? "111111" : "000000");
        Press("TwoFactorPanel/BtnVerifyTwoFactor");
        Assert.Equal("The verification code is invalid.", App.TakeAlert());
        Assert.Equal("LoginScreen", App.Scene.Name.ToString());

        // The code is computed again rather than reusing right, so it is the one valid at this
        // moment.
        App.Type(Edit("TwoFactorPanel/TxtTwoFactorCode"), Backend.Totp(secret));
        Press("TwoFactorPanel/BtnVerifyTwoFactor");
        Assert.True(App.WaitScene("MainScreen"));
    }

    [Fact]
    public void ForgotPasswordRefusesAWrongCodeThenResetsAndTheNewPasswordLogsIn()
    {
        var user = Backend.NewUser();
        Host.Start();
        Press("LnkForgotPassword");
        Assert.True(App.WaitScene("ForgotPasswordScreen"));
        App.Type(Edit("TxtForgotEmail"), user.Email);
        Press("BtnForgotStart");
        // The first request is cancelled at once. Back on the login screen, the loader must also
        // go away.
        Press("BtnForgotCancel");
        Assert.True(App.WaitScene("LoginScreen"));
        Assert.True(Host.RunUntil(() => !App.LoaderShown));

        Press("LnkForgotPassword");
        Assert.True(App.WaitScene("ForgotPasswordScreen"));
        App.Type(Edit("TxtForgotEmail"), user.Email);
        Press("BtnForgotStart");
        // A back request while the code is being requested does not leave this screen: its code
        // field is looked up afterwards and must become visible.
        Host.GoBack();
        var code = Edit("TxtForgotCode");
        Assert.True(Host.RunUntil(() => code.Visible));
        // The real reset code is read from the backend's test route, and the wrong code is chosen
        // the same way as in the 2FA test.
        string right = Backend.Get("reset-code?email=" + Uri.EscapeDataString(user.Email)).GetProperty("code").GetString();

        App.Type(code, right == "000000" ? "111111" : "000000");
        Press("BtnForgotVerifyCode");
        Assert.Equal("The verification code is invalid.", App.TakeAlert());

        App.Type(code, right);
        Press("BtnForgotVerifyCode");
        var newPassword = Edit("ForgotNewPasswordRow/TxtForgotNewPassword");
        // IsVisibleInTree also checks the field's ancestors, so this waits for its row to be
        // shown, not only the field itself.
        Assert.True(Host.RunUntil(() => newPassword.IsVisibleInTree()));
        App.Type(newPassword, "Renewed#456");
        App.Type(Edit("ForgotConfirmPasswordRow/TxtForgotConfirmPassword"), "Renewed#456");
        Press("BtnForgotReset");
        Assert.Equal(App.Tr("KEY_PASSWORD_RESET_SUCCESS"), App.TakeAlert());
        Assert.True(App.WaitScene("LoginScreen"));
        Assert.False(App.LoaderShown);

        App.LogIn(user.Email, "Renewed#456");
        Assert.True(App.WaitScene("MainScreen"));
    }
}
