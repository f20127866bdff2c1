/*
 * Runs a three-step password recovery flow against a remote auth service. First an email address
 * gets a reset token and an emailed code, then the code is checked with that token, and finally a
 * new password is sent with the same token. The steps share one token field and one set of
 * controls, and changing which controls are visible moves the user forward. Each request shows a
 * global loader and disables its own button, re-enabling it on failure. A missing token sends the
 * screen back to its first step. A successful reset, the cancel button or a back request returns
 * to the login scene.
 */
using Godot;
using System;
using System.Text;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using HttpClient = System.Net.Http.HttpClient;

public partial class ForgotPasswordScreen : Control
{
    private Label _lblTitle;
    private Label _lblInfo;
    private LineEdit _txtForgotEmail;
    private LineEdit _txtForgotCode;
    private Control _forgotNewPasswordRow;
    private Control _forgotConfirmPasswordRow;
    private LineEdit _txtForgotNewPassword;
    private LineEdit _txtForgotConfirmPassword;
    private Button _btnForgotEyeNew;
    private Button _btnForgotEyeConfirm;
    private Button _btnForgotStart;
    private Button _btnForgotVerifyCode;
    private Button _btnForgotReset;
    private Button _btnForgotCancel;

    /// <summary>
    /// Token returned by the start step and sent with both later requests. Empty means there is no
    /// recovery session, which the verify and reset steps treat as expired. It is emptied by
    /// ResetForgotPasswordUi, or by a start response that lacks the token.
    /// </summary>
    private string _pendingPasswordResetToken = "";

    public override void _Ready()
    {
        
        // On mobile platforms the root content scale is chosen from the physical screen diagonal,
        // worked out from pixel size and reported DPI. Other platforms keep their existing scale.
        if (OS.GetName() == "Android" || OS.GetName() == "iOS")
        {
            float dpi = DisplayServer.ScreenGetDpi();
            Vector2I screenSize = DisplayServer.ScreenGetSize();

            float widthInches = screenSize.X / dpi;
            float heightInches = screenSize.Y / dpi;

            // Worked example: a 1080x2400 screen at 400 dpi measures 2.7 by 6.0 inches. Its
            // diagonal is about 6.58 inches, which is under 7. Since height is at least width, the
            // portrait factor 1.72 applies.
            double diagonalInches = Math.Sqrt((widthInches * widthInches) + (heightInches * heightInches));

            if (diagonalInches < 7.0f) 
            {
                // A square screen counts as portrait.
                bool isPortrait = screenSize.Y >= screenSize.X;
                GetTree().Root.ContentScaleFactor = isPortrait ? 1.72f : 1.60f; 
            }
            else 
            {
                // Larger screens, seven inches or more, are reset to an unscaled factor of 1.0.
                GetTree().Root.ContentScaleFactor = 1.0f;
            }
        }

        // SetupUi dereferences every one of these nodes, so all the paths must match the scene
        // layout before it runs.
        _lblTitle = GetNode<Label>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/LblTitle");
        _lblInfo = GetNode<Label>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/LblInfo");
        _txtForgotEmail = GetNode<LineEdit>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/TxtForgotEmail");
        _btnForgotStart = GetNode<Button>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/BtnForgotStart");

        _txtForgotCode = GetNode<LineEdit>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/TxtForgotCode");
        _btnForgotVerifyCode = GetNode<Button>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/BtnForgotVerifyCode");

        _forgotNewPasswordRow = GetNode<Control>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/ForgotNewPasswordRow");
        _txtForgotNewPassword = GetNode<LineEdit>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/ForgotNewPasswordRow/TxtForgotNewPassword");
        _btnForgotEyeNew = GetNode<Button>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/ForgotNewPasswordRow/BtnForgotEyeNew");

        _forgotConfirmPasswordRow = GetNode<Control>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/ForgotConfirmPasswordRow");
        _txtForgotConfirmPassword = GetNode<LineEdit>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/ForgotConfirmPasswordRow/TxtForgotConfirmPassword");
        _btnForgotEyeConfirm = GetNode<Button>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/ForgotConfirmPasswordRow/BtnForgotEyeConfirm");

        _btnForgotReset = GetNode<Button>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/BtnForgotReset");
        _btnForgotCancel = GetNode<Button>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/BtnForgotCancel");

        SetupUi();
    }

    public override void _Notification(int what)
    {
        // Android's back gesture or button returns to login instead of quitting. While the loader
        // is up a request is still running, so back is ignored.
        if (what == NotificationWMGoBackRequest && !GetNode<LoadingLayer>("/root/LoadingLayer").Visible)
        {
            GetTree().ChangeSceneToFile("res://LoginScreen.tscn");
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Sets translated texts and the first-step state, in which only the title, info text, email
    /// field, start button and cancel button are visible. Button handlers are attached here, and
    /// _Ready calls this once per screen instance.
    /// </summary>
    private void SetupUi()
    {
        _lblTitle.Text = Tr("KEY_FORGOT_PASSWORD");
        _lblInfo.Text = Tr("KEY_FORGOT_PASSWORD_INFO");
        _lblInfo.AutowrapMode = TextServer.AutowrapMode.WordSmart;

        _txtForgotEmail.PlaceholderText = Tr("KEY_EMAIL");
        _txtForgotEmail.VirtualKeyboardType = LineEdit.VirtualKeyboardTypeEnum.EmailAddress;

        _btnForgotStart.Text = Tr("KEY_SEND_RECOVERY_CODE");
        // The async lambdas let a button press start a request without blocking the frame. Each
        // flow method catches its own request errors inside its try block.
        _btnForgotStart.Pressed += async () => await StartForgotPasswordAsync();

        _txtForgotCode.PlaceholderText = Tr("KEY_VERIFICATION_CODE");
        // Caps the code field at six characters; whether a code is valid is decided by the server.
        _txtForgotCode.MaxLength = 6;
        _txtForgotCode.Visible = false;

        _btnForgotVerifyCode.Text = Tr("KEY_VERIFY_CODE");
        _btnForgotVerifyCode.Visible = false;
        _btnForgotVerifyCode.Pressed += async () => await VerifyForgotPasswordCodeAsync();

        _forgotNewPasswordRow.Visible = false;
        _txtForgotNewPassword.PlaceholderText = Tr("KEY_NEW_PASSWORD");
        _txtForgotNewPassword.Secret = true;
        _txtForgotNewPassword.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // The password fields start hidden, so each button starts with the same glyph the toggle
        // handlers use for the hidden state.
        _btnForgotEyeNew.Text = "\uF06E";
        ApplyIconFont(_btnForgotEyeNew);
        _btnForgotEyeNew.Pressed += OnBtnForgotEyeNewPressed;

        _forgotConfirmPasswordRow.Visible = false;
        _txtForgotConfirmPassword.PlaceholderText = Tr("KEY_REPEAT_PASS");
        _txtForgotConfirmPassword.Secret = true;
        _txtForgotConfirmPassword.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _btnForgotEyeConfirm.Text = "\uF06E";
        ApplyIconFont(_btnForgotEyeConfirm);
        _btnForgotEyeConfirm.Pressed += OnBtnForgotEyeConfirmPressed;

        _btnForgotReset.Text = Tr("KEY_RESET_PASSWORD");
        _btnForgotReset.Visible = false;
        _btnForgotReset.Pressed += async () => await ResetForgotPasswordAsync();

        _btnForgotCancel.Text = Tr("KEY_CANCEL");
        _btnForgotCancel.Pressed += OnBtnForgotCancelPressed;
    }

    /// <summary>
    /// The type string is passed unchanged to the alert layer; this screen uses error, warning and
    /// success.
    /// </summary>
    private void ShowAppAlert(string message, string type = "error")
    {
        AlertLayer alertLayer = GetNode<AlertLayer>("/root/AlertLayer");
        alertLayer.ShowAlert(message, type);
    }

    /// <summary>
    /// Loads the icon font on every call. If the load returns null, the button keeps its theme
    /// font.
    /// </summary>
    private void ApplyIconFont(Button button)
    {
        if (button == null) return;
        FontFile fontAwesome = GD.Load<FontFile>("res://fonts/Font Awesome 7 Free-Solid-900.otf");
        if (fontAwesome != null)
            button.AddThemeFontOverride("font", fontAwesome);
    }

    /// <summary>
    /// The service is only ever told one of two languages. Any locale starting with en in any case,
    /// such as en_US, maps to en, and every other locale maps to es.
    /// </summary>
    private string GetApiLanguage()
    {
        if (TranslationServer.GetLocale().ToLower().StartsWith("en"))
            return "en";
        return "es";
    }

    /// <summary>
    /// Returns the top-level message string if there is one. Otherwise it returns the first string
    /// of the first non-empty array inside errors, or an empty string. For example,
    /// {"errors":{"email":["taken"]}} yields taken. Invalid JSON, a non-object errors value or a
    /// non-string entry throws inside the try and also gives an empty string. Callers then fall
    /// back to a translated text.
    /// </summary>
    private string ExtractApiMessage(string responseText)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(responseText);
            JsonElement root = document.RootElement;

            if (root.TryGetProperty("message", out JsonElement messageElement))
                return messageElement.GetString() ?? "";

            if (root.TryGetProperty("errors", out JsonElement errorsElement))
            {
                foreach (JsonProperty error in errorsElement.EnumerateObject())
                {
                    if (error.Value.ValueKind == JsonValueKind.Array && error.Value.GetArrayLength() > 0)
                    {
                        return error.Value[0].GetString() ?? "";
                    }
                }
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Leaves for the login scene without clearing any state; the scene change discards this
    /// screen.
    /// </summary>
    private void OnBtnForgotCancelPressed()
    {
        GetTree().ChangeSceneToFile("res://LoginScreen.tscn");
    }

    /// <summary>
    /// If the TextInputAssistant node exists under the root, it toggles the field itself and
    /// returns the new Secret state. Otherwise the flag is flipped here. The button then shows one
    /// glyph while the text is hidden and the other while it is shown.
    /// </summary>
    private async void OnBtnForgotEyeNewPressed()
    {
        TextInputAssistant assistant = GetNodeOrNull<TextInputAssistant>("/root/TextInputAssistant");
        bool newSecretState;

        if (assistant != null)
        {
            newSecretState = await assistant.TogglePasswordVisibilityAsync(_txtForgotNewPassword);
        }
        else
        {
            newSecretState = !_txtForgotNewPassword.Secret;
        }

        // Only the fallback path writes Secret, because the assistant has already applied its
        // change.
        if (assistant == null)
        {
            _txtForgotNewPassword.Secret = newSecretState;
        }

        _btnForgotEyeNew.Text = newSecretState ? "\uF06E" : "\uF070";
    }

    /// <summary>
    /// Same toggle as the new-password handler, applied to the confirmation field and its button.
    /// </summary>
    private async void OnBtnForgotEyeConfirmPressed()
    {
        TextInputAssistant assistant = GetNodeOrNull<TextInputAssistant>("/root/TextInputAssistant");
        bool newSecretState;

        if (assistant != null)
        {
            newSecretState = await assistant.TogglePasswordVisibilityAsync(_txtForgotConfirmPassword);
        }
        else
        {
            newSecretState = !_txtForgotConfirmPassword.Secret;
        }

        if (assistant == null)
        {
            _txtForgotConfirmPassword.Secret = newSecretState;
        }

        _btnForgotEyeConfirm.Text = newSecretState ? "\uF06E" : "\uF070";
    }

    /// <summary>
    /// Puts every control back in its first-step state, so a new start request can begin from
    /// scratch. This covers the token, button enabled flags, field texts, hidden passwords, eye
    /// glyphs and the info text. It is called when verify or reset finds no token.
    /// </summary>
    private void ResetForgotPasswordUi()
    {
        _pendingPasswordResetToken = "";
        _btnForgotVerifyCode.Visible = false;
        _btnForgotVerifyCode.Disabled = false;
        _btnForgotReset.Disabled = false;
        _lblInfo.Visible = true;
        _lblInfo.Text = Tr("KEY_FORGOT_PASSWORD_INFO");

        _txtForgotEmail.Visible = true;
        _txtForgotEmail.Editable = true;
        _txtForgotCode.Text = "";
        _txtForgotNewPassword.Text = "";
        _txtForgotConfirmPassword.Text = "";

        _txtForgotCode.Visible = false;
        _forgotNewPasswordRow.Visible = false;
        _forgotConfirmPasswordRow.Visible = false;
        _btnForgotReset.Visible = false;

        _txtForgotNewPassword.Secret = true;
        _txtForgotConfirmPassword.Secret = true;
        _btnForgotEyeNew.Text = "\uF06E";
        _btnForgotEyeConfirm.Text = "\uF06E";

        _btnForgotStart.Visible = true;
        _btnForgotStart.Disabled = false;
    }

    /// <summary>
    /// Sends the trimmed email twice, as email and as its confirmation field. On success it stores
    /// the token and shows the server message or a translated default. It then locks the email
    /// field and shows only the code step.
    /// </summary>
    private async Task StartForgotPasswordAsync()
    {
        string email = _txtForgotEmail.Text.Trim();
        // Only an empty or whitespace email is rejected here; any format check is left to the
        // server.
        if (string.IsNullOrWhiteSpace(email))
        {
            ShowAppAlert(Tr("KEY_EMAIL_REQUIRED"), "warning");
            return;
        }

        LoadingLayer loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
        loadingLayer.ShowLoader();
        // Keeps the start request from being sent again while it runs. Every failure path
        // re-enables the button, while success hides it instead.
        _btnForgotStart.Disabled = true;

        try
        {
            Dictionary<string, object> payload = new Dictionary<string, object> {
                { "email", email }, 
                { "email_confirmation", email } 
            };
            string json = JsonSerializer.Serialize(payload);

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());

            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await client.PostAsync("https://auth-service.example/api/password/forgot/start", content);
            var responseText = await response.Content.ReadAsStringAsync();
            // A screen left during the request has nothing more to show.
            if (!IsInstanceValid(this)) return;

            // An error body is mined for a server message; if none is found, the general error
            // text is shown.
            if (!response.IsSuccessStatusCode)
            {
                string apiError = ExtractApiMessage(responseText);
                ShowAppAlert(string.IsNullOrWhiteSpace(apiError) ? Tr("KEY_ERROR_GENERAL") : apiError, "error");
                _btnForgotStart.Disabled = false;
                return;
            }

            using JsonDocument doc = JsonDocument.Parse(responseText);
            var root = doc.RootElement;

            // A success response without a token leaves the token empty. The next verify attempt
            // then reports an expired session and restarts the flow.
            _pendingPasswordResetToken = root.TryGetProperty("password_reset_token", out JsonElement token) ? token.GetString() ?? "" : "";
            string apiMessage = root.TryGetProperty("message", out JsonElement msg) ? msg.GetString() ?? "" : "";

            _lblInfo.Text = string.IsNullOrWhiteSpace(apiMessage) ? Tr("KEY_FORGOT_PASSWORD_EMAIL_SENT") : apiMessage;

            // The email stays visible but read-only for the rest of the flow; only
            // ResetForgotPasswordUi makes it editable again.
            _txtForgotEmail.Editable = false;
            _txtForgotCode.Text = "";
            _txtForgotNewPassword.Text = "";
            _txtForgotConfirmPassword.Text = "";

            _txtForgotCode.Visible = true;
            _btnForgotVerifyCode.Visible = true;
            _forgotNewPasswordRow.Visible = false;
            _forgotConfirmPasswordRow.Visible = false;
            _btnForgotReset.Visible = false;
            _btnForgotStart.Visible = false;

            _txtForgotCode.GrabFocus();
        }
        catch (Exception ex)
        {
            GD.PrintErr($"DBMASTER_FORGOT_PASSWORD_START_ERROR type={ex.GetType().Name} message={ex.Message}");
            ShowAppAlert(Tr("KEY_NETWORK_ERROR"), "error");
            _btnForgotStart.Disabled = false;
        }
        finally
        {
            // The loader is a global node under the root, so it stays up unless hidden here, even
            // when this screen has already left the tree.
            loadingLayer.HideLoader();
        }
    }

    /// <summary>
    /// Sends the stored token with the trimmed code. A failed response keeps the user on this step
    /// and shows the server message or the invalid-code text. Success swaps the code controls for
    /// the two password rows and keeps the token for the reset step.
    /// </summary>
    private async Task VerifyForgotPasswordCodeAsync()
    {
        string code = _txtForgotCode.Text.Trim();
        // The token is checked before the code, so an expired session restarts the flow even when
        // the code field is blank.
        if (string.IsNullOrWhiteSpace(_pendingPasswordResetToken))
        {
            ShowAppAlert(Tr("KEY_RESET_SESSION_EXPIRED"), "warning");
            ResetForgotPasswordUi();
            return;
        }

        if (string.IsNullOrWhiteSpace(code))
        {
            ShowAppAlert(Tr("KEY_INVALID_VERIFICATION_CODE"), "warning");
            return;
        }

        LoadingLayer loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
        loadingLayer.ShowLoader();
        _btnForgotVerifyCode.Disabled = true;

        try
        {
            Dictionary<string, object> payload = new Dictionary<string, object> {
                { "password_reset_token", _pendingPasswordResetToken },
                { "code", code }
            };
            string json = JsonSerializer.Serialize(payload);

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());

            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await client.PostAsync("https://auth-service.example/api/password/forgot/verify", content);
            var responseText = await response.Content.ReadAsStringAsync();
            // A screen left during the request has nothing more to show.
            if (!IsInstanceValid(this)) return;

            // A rejected code falls back to the invalid-code text rather than the general error
            // used by the other steps.
            if (!response.IsSuccessStatusCode)
            {
                string apiError = ExtractApiMessage(responseText);
                ShowAppAlert(string.IsNullOrWhiteSpace(apiError) ? Tr("KEY_INVALID_VERIFICATION_CODE") : apiError, "error");
                _btnForgotVerifyCode.Disabled = false;
                return;
            }

            // The code field is hidden but not cleared, and the verify button stays disabled. Both
            // are only restored by ResetForgotPasswordUi or a new start request.
            _lblInfo.Text = Tr("KEY_CODE_VERIFIED_ENTER_NEW_PASSWORD");
            _txtForgotCode.Visible = false;
            _btnForgotVerifyCode.Visible = false;

            _forgotNewPasswordRow.Visible = true;
            _forgotConfirmPasswordRow.Visible = true;
            _btnForgotReset.Visible = true;

            _txtForgotNewPassword.GrabFocus();

        }
        catch (Exception ex)
        {
            GD.PrintErr($"DBMASTER_FORGOT_PASSWORD_VERIFY_ERROR type={ex.GetType().Name} message={ex.Message}");
            ShowAppAlert(Tr("KEY_NETWORK_ERROR"), "error");
            _btnForgotVerifyCode.Disabled = false;
        }
        finally
        {
            loadingLayer.HideLoader();
        }
    }

    /// <summary>
    /// Both passwords are trimmed before they are compared and sent, so leading or trailing spaces
    /// never become part of the new password. The checks run in order: token, then both fields
    /// filled, then equality. The request is sent only after all three pass.
    /// </summary>
    private async Task ResetForgotPasswordAsync()
    {
        string newPassword = _txtForgotNewPassword.Text.Trim();
        string confirmPassword = _txtForgotConfirmPassword.Text.Trim();

        // A missing token here restarts the whole flow and discards the typed passwords.
        if (string.IsNullOrWhiteSpace(_pendingPasswordResetToken))
        {
            ShowAppAlert(Tr("KEY_RESET_SESSION_EXPIRED"), "warning");
            ResetForgotPasswordUi();
            return;
        }

        if (string.IsNullOrWhiteSpace(newPassword) || string.IsNullOrWhiteSpace(confirmPassword))
        {
            ShowAppAlert(Tr("KEY_ENTER_NEW_PASSWORD"), "warning");
            return;
        }

        if (newPassword != confirmPassword)
        {
            ShowAppAlert(Tr("KEY_PASS_MISMATCH"), "warning");
            return;
        }

        LoadingLayer loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
        loadingLayer.ShowLoader();
        // Every failure path below re-enables the reset button. On success the scene changes
        // instead.
        _btnForgotReset.Disabled = true;

        try
        {
            // Both the password and its confirmation are sent, so the server can run its own match
            // check as well.
            Dictionary<string, object> payload = new Dictionary<string, object> {
                { "password_reset_token", _pendingPasswordResetToken },
                { "new_password", newPassword },
                { "new_password_confirmation", confirmPassword }
            };
            string json = JsonSerializer.Serialize(payload);

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());

            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await client.PostAsync("https://auth-service.example/api/password/forgot/reset", content);
            var responseText = await response.Content.ReadAsStringAsync();
            // A screen left during the request has nothing more to show.
            if (!IsInstanceValid(this)) return;

            if (!response.IsSuccessStatusCode)
            {
                string apiError = ExtractApiMessage(responseText);
                ShowAppAlert(string.IsNullOrWhiteSpace(apiError) ? Tr("KEY_ERROR_GENERAL") : apiError, "error");
                _btnForgotReset.Disabled = false;
                return;
            }

            // The alert layer is looked up under the root, so the success alert is shown before
            // the scene change that removes this screen.
            ShowAppAlert(Tr("KEY_PASSWORD_RESET_SUCCESS"), "success");
            GetTree().ChangeSceneToFile("res://LoginScreen.tscn");
        }
        catch (Exception ex)
        {
            // Transport errors end here; the user stays on the password step with the token kept,
            // so the reset can be retried.
            GD.PrintErr($"DBMASTER_FORGOT_PASSWORD_RESET_ERROR type={ex.GetType().Name} message={ex.Message}");
            ShowAppAlert(Tr("KEY_NETWORK_ERROR"), "error");
            _btnForgotReset.Disabled = false;
        }
        finally
        {
            // The loader is an autoload: it is hidden even when the scene change has already
            // taken this screen out of the tree.
            loadingLayer.HideLoader();
        }
    }
}
