/*
 * Builds an account-registration form: it collects a name, an email and two password fields,
 * checks them locally, then posts name, email and password as JSON and returns to the login scene
 * on success. _Ready resolves the child nodes and wires the signals. Typing in the first password
 * field refreshes a panel listing the unmet rules. The register handler runs its checks in a fixed
 * order, then shows the global loader and disables the button while the request is in flight.
 * Server error text is pulled from the response body, with a translated generic message as the
 * fallback.
 */
using Godot;
using System;
using System.Text;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using HttpClient = System.Net.Http.HttpClient;

public partial class RegisterScreen : Control
{
    /// <summary>
    /// These are resolved in _Ready, and every handler below assumes they are set.
    /// </summary>
    private LineEdit _inputName;
    private LineEdit _inputEmail;
    private LineEdit _inputPassword;
    private LineEdit _inputPasswordRepeat;
    private Button _btnEye;
    private Button _btnEyeRepeat;
    private Button _btnRegistrar;
    private HFlowContainer _passwordRulesContainer;
    private Label _lblInstructions;

    public override void _Ready()
    {
        // Rutas exactas proporcionadas
        _inputName = GetNode<LineEdit>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/Name");
        _inputEmail = GetNode<LineEdit>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/Email");
        _inputPassword = GetNode<LineEdit>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/RegisterNewPassword/Password");
        _btnEye = GetNode<Button>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/RegisterNewPassword/BtnEye");
        _passwordRulesContainer = GetNode<HFlowContainer>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/PasswordRulesContainer");
        _lblInstructions = GetNode<Label>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/PasswordRulesContainer/LblInstructions");
        _inputPasswordRepeat = GetNode<LineEdit>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/RegisterConfirmPassword/PasswordRepeat");
        _btnEyeRepeat = GetNode<Button>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/RegisterConfirmPassword/BtnEyeRepeat");
        _btnRegistrar = GetNode<Button>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/Button");

        // Only the first password field gets live rule feedback; the repeat field is compared only
        // on submit.
        _inputPassword.TextChanged += (string newText) => ValidatePasswordRealTime(newText);
        _btnRegistrar.Pressed += OnBtnRegistrarPressed;
        _btnEye.Pressed += OnBtnShowPasswordPressed;
        _btnEyeRepeat.Pressed += OnBtnShowPasswordRepeatPressed;
        GetNode<LinkButton>("ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/LnkGoToLogin").Pressed += OnBtnGoToLoginPressed;
        
        // Both eye buttons start on the glyph that the toggle handlers show while the field is
        // secret.
        _btnEye.Text = "\uF06E";
        _btnEyeRepeat.Text = "\uF06E";
        // The rules panel stays hidden until ValidatePasswordRealTime finds text with unmet rules.
        _passwordRulesContainer.Visible = false;
        _lblInstructions.Text = "";

        // Traducción inicial en C#
        _btnRegistrar.Text = Tr("KEY_REGISTER");
    }

    public override void _Notification(int what)
    {
        // While the loader is up the request is still running, so back is ignored.
        if (what == NotificationWMGoBackRequest && !GetNode<LoadingLayer>("/root/LoadingLayer").Visible)
        {
            GetTree().ChangeSceneToFile("res://LoginScreen.tscn");
            // Marks the back request as handled so it is not processed further.
            GetViewport().SetInputAsHandled();
        }
    }

    private void ShowAppAlert(string message, string type = "error")
    {
        var alertLayer = GetNode<AlertLayer>("/root/AlertLayer");
        alertLayer.ShowAlert(message, type);
    }

    private string GetApiLanguage()
    {
        string locale = TranslationServer.GetLocale().ToLower();
        // Lowercasing makes "en_US" become "en_us", which maps to "en"; every other locale, "fr"
        // for example, maps to "es".
        return locale.StartsWith("en") ? "en" : "es";
    }

    /// <summary>
    /// A top-level "message" wins; otherwise the first "errors" entry whose value is a non-empty
    /// array supplies its first element. For example, {"errors":{"email":["taken"]}} yields
    /// "taken".
    /// </summary>
    private string ExtractApiMessage(string responseText)
    {
        try
        {
            using var document = JsonDocument.Parse(responseText);
            JsonElement root = document.RootElement;

            if (root.TryGetProperty("message", out JsonElement messageElement))
            {
                // A null "message" becomes "", which sends the caller to its generic text.
                return messageElement.GetString() ?? "";
            }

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
        catch
        {
        }

        // Invalid JSON, a non-object root or "errors", and non-string values all throw, are
        // caught, and end here as "".
        return "";
    }

    /// <summary>
    /// Each failing check alerts and returns before the loader or button state is touched, so an
    /// early exit leaves the form interactive.
    /// </summary>
    public async void OnBtnRegistrarPressed()
    {
        // Name and email are trimmed, but the passwords are kept as typed, so spaces count toward
        // the rules and the match.
        string name = _inputName.Text.Trim();
        string email = _inputEmail.Text.Trim();
        string password = _inputPassword.Text;
        string passwordConfirmation = _inputPasswordRepeat.Text;

        if (string.IsNullOrWhiteSpace(name))
        {
            ShowAppAlert(Tr("KEY_NAME_REQUIRED"), "warning");
            return;
        }

        string emailPattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
        if (!Regex.IsMatch(email, emailPattern))
        {
            ShowAppAlert(Tr("KEY_INVALID_EMAIL"), "warning");
            return;
        }

        // The lookaheads require an uppercase letter, a digit and a symbol, plus at least 8
        // characters, which is the same rule set as ValidatePasswordRealTime. "Abcdefg1!" passes,
        // while "abcdefg1!" fails for lack of an uppercase letter.
        string passRegex = @"^(?=.*[A-Z])(?=.*\d)(?=.*[\W_]).{8,}$";
        if (!Regex.IsMatch(password, passRegex))
        {
            ShowAppAlert(Tr("KEY_PASSWORD_REQUIREMENTS"), "warning");
            return;
        }

        if (password != passwordConfirmation)
        {
            ShowAppAlert(Tr("KEY_PASSWORDS_DONT_MATCH"), "warning");
            return;
        }

        // Activar loader global y bloquear botón de registro
        var loader = GetNode<LoadingLayer>("/root/LoadingLayer");
        loader.ShowLoader();
        // Keeps a second press from starting a parallel request while this one is awaited.
        _btnRegistrar.Disabled = true;

        // The confirmation is checked locally and never sent.
        var requestData = new
        {
            name = name,
            email = email,
            password = password
        };
        string jsonPayload = JsonSerializer.Serialize(requestData);

        using var client = new HttpClient();
        client.DefaultRequestHeaders.Add("Accept", "application/json");
        client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());

        var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

        // The finally block reads this flag to decide whether the button should come back.
        bool registrationSucceeded = false;

        try
        {
            using HttpResponseMessage response = await client.PostAsync("https://register-api.example/api/register", content);
            bool isSuccess = response.IsSuccessStatusCode;
            int statusCode = (int)response.StatusCode;
            // The body is read before branching, so both outcomes can use it.
            string responseBody = await response.Content.ReadAsStringAsync();

            if (isSuccess)
            {
                registrationSucceeded = true;
                loader.HideLoader();
                GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_SUCCESS_REGISTER"), "success");
                // On success the button stays disabled, because the screen is being replaced.
                GetTree().ChangeSceneToFile("res://LoginScreen.tscn");
            }
            else
            {
                // Only the status code is logged, not the body.
                GD.PrintErr("DBMASTER_REGISTER_FAILED status=" + statusCode);
                string apiMessage = ExtractApiMessage(responseBody);
                string errorMessage;
                if (string.IsNullOrWhiteSpace(apiMessage))
                {
                    errorMessage = Tr("KEY_ERROR_GENERAL");
                }
                else
                {
                    errorMessage = apiMessage;
                }
                ShowAppAlert(errorMessage, "error");
            }
        }
        catch (Exception ex)
        {
            // This catches any exception from the try block, including a failed connection or a
            // failed body read.
            GD.PrintErr("DBMASTER_REGISTER_NETWORK_ERROR type=" + ex.GetType().Name + " message=" + ex.Message);
            ShowAppAlert(Tr("KEY_NETWORK_ERROR"), "error");
        }
        finally
        {
            // Skips touching the loader and button if this screen has already left the tree by the
            // time the awaited work finishes.
            if (IsInsideTree())
            {
                loader.HideLoader();
                if (!registrationSucceeded)
                {
                    _btnRegistrar.Disabled = false;
                }
            }
        }
    }

    /// <summary>
    /// Runs on every text change and collects the unmet rules in a fixed order: length, uppercase,
    /// number, symbol. For "abc" all four are listed, joined by three spaces.
    /// </summary>
    private void ValidatePasswordRealTime(string pass)
    {
        bool lenOk = pass.Length >= 8;
        bool upperOk = Regex.IsMatch(pass, "[A-Z]");
        bool numOk = Regex.IsMatch(pass, @"\d");
        // [\W_] treats an underscore, a space or any other non-word character as a symbol.
        bool symbolOk = Regex.IsMatch(pass, @"[\W_]");

        var pendingRules = new List<string>();
        if (!lenOk) pendingRules.Add(Tr("KEY_MIN_CHAR"));
        if (!upperOk) pendingRules.Add(Tr("KEY_MIN_MAYUS"));
        if (!numOk) pendingRules.Add(Tr("KEY_MIN_NUMBER"));
        if (!symbolOk) pendingRules.Add(Tr("KEY_MIN_SYMBOL"));

        // Empty text hides the panel even though every rule is unmet.
        bool shouldShow = pass != "" && pendingRules.Count > 0;
        _passwordRulesContainer.Visible = shouldShow;

        if (shouldShow)
        {
            _lblInstructions.Text = string.Join("   ", pendingRules);
        }
        else
        {
            _lblInstructions.Text = "";
        }

        _lblInstructions.AddThemeColorOverride("font_color", new Color("#EF476F"));
    }

    /// <summary>
    /// When the TextInputAssistant node exists, it toggles the field and reports the resulting
    /// secret state. Otherwise the field's Secret flag is flipped here. Either way, the icon
    /// follows that state.
    /// </summary>
    public async void OnBtnShowPasswordPressed()
    {
        var assistant = GetNodeOrNull<TextInputAssistant>("/root/TextInputAssistant");
        bool isSecret = assistant != null
            ? await assistant.TogglePasswordVisibilityAsync(_inputPassword)
            : !_inputPassword.Secret;

        if (assistant == null)
        {
            _inputPassword.Secret = isSecret;
        }

        _btnEye.Text = isSecret ? "\uF06E" : "\uF070";
    }

    /// <summary>
    /// Mirrors OnBtnShowPasswordPressed for the confirmation field; the two fields toggle
    /// independently.
    /// </summary>
    public async void OnBtnShowPasswordRepeatPressed()
    {
        var assistant = GetNodeOrNull<TextInputAssistant>("/root/TextInputAssistant");
        bool isSecret = assistant != null
            ? await assistant.TogglePasswordVisibilityAsync(_inputPasswordRepeat)
            : !_inputPasswordRepeat.Secret;

        if (assistant == null)
        {
            _inputPasswordRepeat.Secret = isSecret;
        }

        _btnEyeRepeat.Text = isSecret ? "\uF06E" : "\uF070";
    }

    public void OnBtnGoToLoginPressed()
    {
        GetTree().ChangeSceneToFile("res://LoginScreen.tscn");
    }
}
