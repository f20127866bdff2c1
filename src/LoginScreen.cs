/*
 * Drives the login screen: it scales the UI on small phones, posts the email and password as JSON,
 * and then either stores the session and opens the main scene or shows an inline two-factor panel.
 * When the response status is "requires_2fa", a token is kept in _pendingTwoFactorToken, and
 * VerifyLoginTwoFactorAsync later sends it with the typed code. Both paths finish in
 * ApplyLoginSuccess. The loader and alerts are shared autoload nodes under /root. Server error
 * text comes from ExtractApiMessage, with translated fallbacks when it is empty.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using HttpClient = System.Net.Http.HttpClient;

public partial class LoginScreen : Control
{
    private LineEdit _inputEmail;
    private LineEdit _inputPassword;
    private Button _btnLogin;
    private Button _btnOjo;
    private LinkButton _lnkGoToRegister;
    private LinkButton _lnkForgotPassword;
    private VBoxContainer _twoFactorPanel;
    private Label _lblTwoFactorTitle;
    private LineEdit _txtTwoFactorCode;
    private Button _btnVerifyTwoFactor;
    /// <summary>
    /// Set only when the login response asks for a second factor. It is "" if that response had no
    /// two_factor_token, and it is posted unchanged to the 2FA endpoint.
    /// </summary>
    private string _pendingTwoFactorToken = "";
    private VBoxContainer _lostAccessPanel;
    private LineEdit _txtSupportEmail;
    private LineEdit _txtSupportTelegram;
    private Button _btnBackToForgotPassword;
    private string _pendingPasswordResetToken = "";
    private string _pendingPasswordResetMethod = "";

    public override void _Ready()
    {
        var osName = OS.GetName();
        if (osName == "Android" || osName == "iOS")
        {
            float dpi = DisplayServer.ScreenGetDpi(-1);
            Vector2I res = DisplayServer.ScreenGetSize(-1);
            float w = res.X / dpi;
            float h = res.Y / dpi;
            // Diagonal in inches is the pixel size divided by DPI. For example, 1080x2400 at 420
            // DPI gives about 2.57 by 5.71 inches, a diagonal near 6.27.
            double diagonal = Math.Sqrt(w * w + h * h);

            // Below 7 inches gets a larger scale. The 6.27-inch example is portrait because 2400
            // >= 1080, so it gets 1.72; held landscape it would get 1.6.
            if (diagonal < 7.0)
            {
                bool isPortrait = res.Y >= res.X;
                GetTree().Root.ContentScaleFactor = isPortrait ? 1.72f : 1.6f;
            }
            else
            {
                GetTree().Root.ContentScaleFactor = 1.0f;
            }
        }

        _inputEmail = GetNode<LineEdit>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/Email");
        _inputPassword = GetNode<LineEdit>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/PasswordWrap/Password");
        _btnOjo = GetNode<Button>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/PasswordWrap/BtnOjo"); 
        _btnLogin = GetNode<Button>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/BtnLogin");
        _lnkGoToRegister = GetNode<LinkButton>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/LnkGoToRegister");
        _lnkForgotPassword = GetNode<LinkButton>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/LnkForgotPassword");
        _twoFactorPanel = GetNode<VBoxContainer>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/TwoFactorPanel");
        _lblTwoFactorTitle = GetNode<Label>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/TwoFactorPanel/LblTwoFactorTitle");
        _txtTwoFactorCode = GetNode<LineEdit>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/TwoFactorPanel/TxtTwoFactorCode");
        _btnVerifyTwoFactor = GetNode<Button>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/TwoFactorPanel/BtnVerifyTwoFactor");

        // Hidden at start and revealed only by ShowTwoFactorPanel once the server demands a code.
        _twoFactorPanel.Visible = false;
        _lblTwoFactorTitle.Text = Tr("KEY_TWO_FACTOR_AUTH");
        _txtTwoFactorCode.PlaceholderText = Tr("KEY_VERIFICATION_CODE");
        _btnVerifyTwoFactor.Text = Tr("KEY_VERIFY_CODE");

        _lnkGoToRegister.Pressed += OnBtnGoToRegisterPressed;
        _lnkForgotPassword.Pressed += OnForgotPasswordPressed;
        _btnLogin.Pressed += OnBtnLoginPressed;
        _btnOjo.Pressed += OnBtnShowPasswordPressed;
        // The async lambda adapts the Task-returning verify method to the void Pressed handler.
        _btnVerifyTwoFactor.Pressed += async () => { await VerifyLoginTwoFactorAsync(); };

        _btnOjo.Text = "\uF06E";
    }

    private void ShowAppAlert(string message, string type = "error")
    {
        var alertLayer = GetNode<AlertLayer>("/root/AlertLayer");
        alertLayer.ShowAlert(message, type);
    }

    private void ApplyIconFont(Button button)
    {
        if (button == null) return;

        var fontFile = GD.Load<FontFile>("res://fonts/Font Awesome 7 Free-Solid-900.otf");
        if (fontFile != null)
        {
            button.AddThemeFontOverride("font", fontFile);
        }
    }

    private string GetApiLanguage()
    {
        // Any locale starting with "en", such as "en_US", maps to "en". Every other locale, such
        // as "fr", is sent as "es".
        return TranslationServer.GetLocale().ToLower().StartsWith("en") ? "en" : "es";
    }

    /// <summary>
    /// Returns "" on invalid JSON or on a message or errors value of an unexpected type, because
    /// those throw inside the try and the empty catch swallows them.
    /// </summary>
    private string ExtractApiMessage(string responseText)
    {
        try
        {
            using JsonDocument json = JsonDocument.Parse(responseText);
            JsonElement root = json.RootElement;
            // A top-level "message" wins over "errors". For {"errors":{"email":["taken"]}}, the
            // result is "taken", the first entry of the first non-empty array.
            if (root.TryGetProperty("message", out JsonElement message))
            {
                return message.GetString() ?? "";
            }
            if (root.TryGetProperty("errors", out JsonElement errors))
            {
                foreach (JsonProperty prop in errors.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.Array && prop.Value.GetArrayLength() > 0)
                    {
                        return prop.Value[0].GetString() ?? "";
                    }
                }
            }
        }
        catch
        {
        }
        return "";
    }

    public async void OnBtnLoginPressed()
    {
        // Only completely empty fields are rejected; whitespace-only input is still sent.
        if (_inputEmail.Text == "" || _inputPassword.Text == "")
        {
            ShowAppAlert(Tr("KEY_ENTER_DETAILS"), "warning");
            return;
        }

        var loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
        loadingLayer.ShowLoader();

        // Prevents double submits. Each failure path below re-enables it, while the 2FA and
        // success paths leave it disabled.
        _btnLogin.Disabled = true;

        var bodyData = new
        {
            email = _inputEmail.Text,
            password = _inputPassword.Text
        };

        string jsonBody = JsonSerializer.Serialize(bodyData);

        using var client = new System.Net.Http.HttpClient();
        try
        {
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
            var content = new System.Net.Http.StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");

            var response = await client.PostAsync("https://app-backend.example/api/login", content);
            string responseString = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
            {
                using JsonDocument json = JsonDocument.Parse(responseString);
                var root = json.RootElement;
                // A 2xx response is still inspected. Only "requires_2fa" and "success" proceed; a
                // missing or other status is handled like bad credentials.
                string dataStatus = root.TryGetProperty("status", out JsonElement statusElement) ? (statusElement.GetString() ?? "") : "";
                if (dataStatus == "requires_2fa")
                {
                    _pendingTwoFactorToken = root.TryGetProperty("two_factor_token", out JsonElement tokenElement) ? (tokenElement.GetString() ?? "") : "";
                    ShowTwoFactorPanel();
                    // Hidden here so the user can type the code; the finally block hides it again,
                    // which changes nothing.
                    loadingLayer.HideLoader();
                }
                else if (dataStatus == "success")
                {
                    // ApplyLoginSuccess throws if required fields are missing, and that lands in
                    // the catch below as a network-error alert.
                    ApplyLoginSuccess(root);
                }
                else
                {
                    string apiMessage = ExtractApiMessage(responseString);
                    ShowAppAlert(string.IsNullOrWhiteSpace(apiMessage) ? Tr("KEY_INVALID_CREDENTIALS") : apiMessage, "error");
                    _btnLogin.Disabled = false;
                }
            }
            else
            {
                GD.Print($"DBMASTER_LOGIN_FAILED status={(int)response.StatusCode}");
                string apiMessage = ExtractApiMessage(responseString);
                ShowAppAlert(string.IsNullOrWhiteSpace(apiMessage) ? Tr("KEY_INVALID_CREDENTIALS") : apiMessage, "error");
                _btnLogin.Disabled = false;
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr("DBMASTER_LOGIN_ERROR type=" + ex.GetType().Name + " message=" + ex.Message);
            ErrorReporter.ReportExceptionAsync("DBMaster Login Error: " + ex.GetType().Name, ex, new Dictionary<string, object>
            {
                { "screen", "LoginScreen" },
                { "action", "LOGIN" },
                { "email", _inputEmail.Text.Trim() },
                { "os", OS.GetName() },
                { "model", OS.GetModelName() }
            });
            ShowAppAlert(Tr("KEY_NETWORK_ERROR"), "error");
            _btnLogin.Disabled = false;
        }
        finally
        {
            // The awaits can resume after this node has left the scene tree, so the loader is
            // touched only while the node is still inside it.
            if (IsInsideTree())
            {
                loadingLayer.HideLoader();
            }
        }
    }

    public void OnBtnGoToRegisterPressed()
    {
        GetTree().ChangeSceneToFile("res://RegisterScreen.tscn");
    }

    public async void OnBtnShowPasswordPressed()
    {
        var assistant = GetNodeOrNull<TextInputAssistant>("/root/TextInputAssistant");
        // When the TextInputAssistant autoload exists, it toggles the field and returns the new
        // Secret state. Otherwise the flag is flipped locally below.
        bool isSecret = assistant != null
            ? await assistant.TogglePasswordVisibilityAsync(_inputPassword)
            : !_inputPassword.Secret;
        if (assistant == null)
        {
            _inputPassword.Secret = isSecret;
        }
        _btnOjo.Text = isSecret ? "\uF06E" : "\uF070";
    }

    private void ShowTwoFactorPanel()
    {
        _twoFactorPanel.Visible = true;
        _txtTwoFactorCode.Text = "";
        _txtTwoFactorCode.GrabFocus();
        _btnLogin.Visible = false;
        _lnkGoToRegister.Visible = false;
        _lnkForgotPassword.Visible = false;
        // Besides hiding the login controls, this locks both fields so the credentials cannot be
        // edited while a code is pending.
        _btnLogin.Disabled = true;
        _inputEmail.Editable = false;
        _inputPassword.Editable = false;
    }

    private void OnForgotPasswordPressed()
    {
        GetTree().ChangeSceneToFile("res://ForgotPasswordScreen.tscn");
    }

    private void ApplyLoginSuccess(JsonElement root)
    {
        // GetProperty throws if "token" is absent; a JSON null token becomes "".
        string token = root.GetProperty("token").GetString() ?? "";
        if (root.TryGetProperty("account", out JsonElement account))
        {
            // Limits and tier are read back from SessionManager after ApplyAccountJson, so
            // SaveSession gets whatever that call left there, not values parsed here. A missing id
            // or email falls back to 0 or "".
            AccountSyncHelper.ApplyAccountJson(account);
            int max_conn = SessionManager.Instance.MaxConnections;
            int max_queries = SessionManager.Instance.MaxQueries;
            string tier = SessionManager.Instance.PremiumTier;
            int userId = account.TryGetProperty("id", out JsonElement idElement) ? idElement.GetInt32() : 0;
            string email = account.TryGetProperty("email", out JsonElement emailElement) ? (emailElement.GetString() ?? "") : "";
            SessionManager.Instance.SaveSession(token, max_conn, max_queries, tier, userId, email);
        }
        else
        {
            // Without an "account" object, the limits must be top-level fields. Any missing one
            // throws, and a null premium_tier becomes "free".
            int max_conn = root.GetProperty("max_connections").GetInt32();
            int max_queries = root.GetProperty("max_queries").GetInt32();
            string tier = root.GetProperty("premium_tier").GetString() ?? "free";
            SessionManager.Instance.SaveSession(token, max_conn, max_queries, tier, 0, "");
        }
        GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();
        GetTree().ChangeSceneToFile("res://MainScreen.tscn");
    }

    private async Task VerifyLoginTwoFactorAsync()
    {
        // Trimmed before the check and the post, so " 123456 " is sent as "123456".
        string code = _txtTwoFactorCode.Text.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            ShowAppAlert(Tr("KEY_INVALID_VERIFICATION_CODE"), "warning");
            return;
        }

        var loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
        loadingLayer.ShowLoader();
        _btnVerifyTwoFactor.Disabled = true;
        try
        {
            var body = new Dictionary<string, object>
            {
                { "two_factor_token", _pendingTwoFactorToken },
                { "code", code }
            };
            string jsonBody = JsonSerializer.Serialize(body);
            using var client = new System.Net.Http.HttpClient();
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
            var content = new System.Net.Http.StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json");
            var response = await client.PostAsync("https://app-backend.example/api/login/2fa", content);
            string responseString = await response.Content.ReadAsStringAsync();
            GD.Print($"DBMASTER_LOGIN_2FA status={(int)response.StatusCode} success={response.IsSuccessStatusCode}");
            // A rejected code keeps the panel open for another try, and finally still re-enables
            // the verify button.
            if (!response.IsSuccessStatusCode)
            {
                string apiMessage = ExtractApiMessage(responseString);
                ShowAppAlert(string.IsNullOrWhiteSpace(apiMessage) ? Tr("KEY_INVALID_VERIFICATION_CODE") : apiMessage, "warning");
                return;
            }

            using JsonDocument json = JsonDocument.Parse(responseString);
            // No status field is checked here, so this response must carry the same token and
            // account or limit fields as a direct login.
            ApplyLoginSuccess(json.RootElement);
        }
        catch (Exception ex)
        {
            GD.PrintErr("DBMASTER_LOGIN_2FA_ERROR type=" + ex.GetType().Name + " message=" + ex.Message);
            ShowAppAlert(Tr("KEY_NETWORK_ERROR"), "error");
        }
        finally
        {
            // Same tree check as the login handler; it also re-enables verify after a failed or
            // thrown attempt.
            if (IsInsideTree())
            {
                _btnVerifyTwoFactor.Disabled = false;
                loadingLayer.HideLoader();
            }
        }
    }
}
