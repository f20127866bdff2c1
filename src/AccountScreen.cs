/*
 * Runs a two-tab account screen in Godot. The first tab shows the account's name, email, plan and
 * usage bars. The second tab handles password changes and two-factor setup, confirmation and
 * removal. _Ready resolves the nodes, translates and styles them, wires the handlers, then awaits
 * a first refresh that renders status cached in AccountSyncHelper and SessionManager. Each network
 * action checks IsScreenAlive, shows the shared loader, posts with a bearer token and language
 * header, checks liveness again after each await, then alerts and hides the loader. Two-factor
 * state lives in three flags that UpdateTwoFactorUi maps onto the switch and panels. Logout clears
 * the session, stops the platform proxy or tunnel, and loads the login scene.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using HttpClient = System.Net.Http.HttpClient;

public partial class AccountScreen : Control
{
	private Label _lblInitial;
	private Label _lblName;
	private Label _lblEmail;
	private Label _lblCurrentPlan;
	private ProgressBar _pgbConnections;
	private ProgressBar _pgbQueries;
	private Label _lblConnectionsUsage;
	private Label _lblQueriesUsage;
	private Button _btnLogout;
	private LineEdit _txtCurrentPassword;
	private Button _btnEye;
	private LineEdit _txtNewPassword;
	private Button _btnEyeNew;
	private LineEdit _txtConfirmPassword;
	private Button _btnEyeNewRepeat;
	private Button _btnChangePassword;
	private HBoxContainer _twoFactorStatusRow;
	private VBoxContainer _twoFactorCodeBox;
	private CheckButton _chkTwoFactor;
	private TextureRect _qrTwoFactorImage;
	private LineEdit _txtTwoFactorSecret;
	private LineEdit _txtTwoFactorCode;
	private Button _btnConfirmTwoFactor;
	private VBoxContainer _mainBox;
	private TabContainer _tabContainer;
	/// <summary>
	/// True when two-factor is active on the account; copied from AccountSyncHelper on render and
	/// set directly after confirm or disable responses.
	/// </summary>
	private bool _isTwoFactorEnabled;
	/// <summary>
	/// True from a successful setup response until the code is confirmed or the switch is turned
	/// off; while set, the QR image, secret field and code box are shown.
	/// </summary>
	private bool _isTwoFactorSetupPending;
	private string _twoFactorSecret = "";
	/// <summary>
	/// Kept from the setup response; besides being cleared, it is only read as a presence flag in
	/// the QR error report.
	/// </summary>
	private string _twoFactorOtpAuthUrl = "";
	/// <summary>
	/// Set in _ExitTree so async continuations that resume after the screen leaves the tree stop
	/// before touching its nodes.
	/// </summary>
	private bool _isClosing;
	/// <summary>
	/// Raised while UpdateTwoFactorUi writes ButtonPressed, because that write emits Toggled and
	/// would otherwise re-enter OnTwoFactorToggled.
	/// </summary>
	private bool _isUpdatingTwoFactorSwitch;
	/// <summary>
	/// Held during setup and disable requests; it disables the switch and makes the toggle handler
	/// ignore input. Confirmation does not set it.
	/// </summary>
	private bool _isTwoFactorBusy;

	/// <summary>
	/// Godot calls this override without awaiting it, so handlers are live before the first refresh
	/// finishes.
	/// </summary>
	public override async void _Ready()
	{
		// These paths are tied to the scene layout; renaming or moving a node in the scene breaks
		// the matching lookup.
		_lblInitial = GetNode<Label>("VBoxContainer/TabContainer/AccountInfoCard/ScrollContainer/MarginContainer/VBoxContainer/AvatarCircle/LblInitial");
		_lblName = GetNode<Label>("VBoxContainer/TabContainer/AccountInfoCard/ScrollContainer/MarginContainer/VBoxContainer/VBoxContainer3/LblName");
		_lblEmail = GetNode<Label>("VBoxContainer/TabContainer/AccountInfoCard/ScrollContainer/MarginContainer/VBoxContainer/VBoxContainer3/LblEmail");
		_lblCurrentPlan = GetNode<Label>("VBoxContainer/TabContainer/AccountInfoCard/ScrollContainer/MarginContainer/VBoxContainer/VBoxContainer3/LblCurrentPlan");
		_pgbConnections = GetNode<ProgressBar>("VBoxContainer/TabContainer/AccountInfoCard/ScrollContainer/MarginContainer/VBoxContainer/VBoxContainer/PgbConnections");
		_pgbQueries = GetNode<ProgressBar>("VBoxContainer/TabContainer/AccountInfoCard/ScrollContainer/MarginContainer/VBoxContainer/VBoxContainer2/PgbQueries");
		_lblConnectionsUsage = GetNode<Label>("VBoxContainer/TabContainer/AccountInfoCard/ScrollContainer/MarginContainer/VBoxContainer/VBoxContainer/HBoxContainer/LblConnectionsUsage");
		_lblQueriesUsage = GetNode<Label>("VBoxContainer/TabContainer/AccountInfoCard/ScrollContainer/MarginContainer/VBoxContainer/VBoxContainer2/HBoxContainer/LblQueriesUsage");
		_btnLogout = GetNode<Button>("VBoxContainer/TabContainer/AccountInfoCard/ScrollContainer/MarginContainer/VBoxContainer/BtnLogout");
		_txtCurrentPassword = GetNode<LineEdit>("VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/PanelContainer/VBoxContainer/VBoxContainer/CurrentPassword/TxtCurrentPassword");
		_btnEye = GetNode<Button>("VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/PanelContainer/VBoxContainer/VBoxContainer/CurrentPassword/BtnEye");
		_txtNewPassword = GetNode<LineEdit>("VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/PanelContainer/VBoxContainer/VBoxContainer2/NewPasswordContainer/TxtNewPassword");
		_btnEyeNew = GetNode<Button>("VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/PanelContainer/VBoxContainer/VBoxContainer2/NewPasswordContainer/BtnEyeNew");
		_txtConfirmPassword = GetNode<LineEdit>("VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/PanelContainer/VBoxContainer/VBoxContainer3/ConfirmPasswordContainer/TxtConfirmPassword");
		_btnEyeNewRepeat = GetNode<Button>("VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/PanelContainer/VBoxContainer/VBoxContainer3/ConfirmPasswordContainer/BtnEyeNewRepeat");
		_btnChangePassword = GetNode<Button>("VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/PanelContainer/VBoxContainer/BtnChangePassword");
		_twoFactorStatusRow = GetNode<HBoxContainer>("VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/PanelContainer2/VBoxContainer/HBoxContainer3");
		_chkTwoFactor = GetNode<CheckButton>("VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/PanelContainer2/VBoxContainer/HBoxContainer3/HBoxContainer/Control/TwoFactor");
		_qrTwoFactorImage = GetNode<TextureRect>("VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/PanelContainer2/VBoxContainer/QrTwoFactorImage");
		_txtTwoFactorSecret = GetNode<LineEdit>("VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/PanelContainer2/VBoxContainer/TxtTwoFactorSecret");
		_twoFactorCodeBox = GetNode<VBoxContainer>("VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/PanelContainer2/VBoxContainer/VBoxContainer4");
		_txtTwoFactorCode = GetNode<LineEdit>("VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/PanelContainer2/VBoxContainer/VBoxContainer4/VBoxContainer/TxtTwoFactorCode");
		_btnConfirmTwoFactor = GetNode<Button>("VBoxContainer/TabContainer/SecurityCard/ScrollContainer/MarginContainer/VBoxContainer/PanelContainer2/VBoxContainer/VBoxContainer4/BtnConfirmTwoFactor");

		// All three eye buttons start on the same glyph because SetupSecurityCard makes the three
		// fields secret; the toggle handlers switch between this glyph and a second one.
		_btnEye.Text = "\uF06E";
		_btnEyeNew.Text = "\uF06E";
		_btnEyeNewRepeat.Text = "\uF06E";
		_mainBox = GetNode<VBoxContainer>("VBoxContainer");
		_tabContainer = GetNode<TabContainer>("VBoxContainer/TabContainer");

		// Every node must already be resolved here, since SetupSecurityCard calls
		// UpdateTwoFactorUi, which touches the two-factor nodes.
		TranslateUi();
		SetupAccountInfoCard();
		SetupSecurityCard();

		// The lambdas start the Task-returning methods from signals without anyone observing the
		// returned task.
		_btnLogout.Pressed += async () => await LogoutAsync();
		_btnChangePassword.Pressed += async () => await ChangePasswordAsync();
		_chkTwoFactor.Toggled += OnTwoFactorToggled;
		_btnConfirmTwoFactor.Pressed += async () => await ConfirmTwoFactorAsync();
		_txtTwoFactorSecret.GuiInput += OnTwoFactorSecretGuiInput;
		_btnEye.Pressed += OnBtnShowPasswordPressed;
		_btnEyeNew.Pressed += OnBtnShowPasswordNewPressed;
		_btnEyeNewRepeat.Pressed += OnBtnShowPasswordNewRepeatPressed;

		// showSuccess is false so the first load alerts only on failure.
		await RefreshAccountAsync(showSuccess: false);
	}

	public override void _ExitTree()
	{
		_isClosing = true;
	}

	/// <summary>
	/// _isClosing covers the window after _ExitTree, IsInstanceValid covers a freed object, and
	/// IsInsideTree covers a detached node; any one of them stops further UI work.
	/// </summary>
	private bool IsScreenAlive()
	{
		return !_isClosing && GodotObject.IsInstanceValid(this) && IsInsideTree();
	}

	private void TranslateUi()
	{
		// Tab indexes 0 and 1 assume the account tab comes before the security tab in the scene.
		_tabContainer.SetTabTitle(0, Tr("ACCOUNT_TAB_ACCOUNT"));
		_tabContainer.SetTabTitle(1, Tr("ACCOUNT_TAB_SECURITY"));
		_txtCurrentPassword.PlaceholderText = Tr("KEY_CURRENT_PASSWORD");
		_txtNewPassword.PlaceholderText = Tr("KEY_NEW_PASSWORD");
		_txtConfirmPassword.PlaceholderText = Tr("KEY_REPEAT_PASS");
		_btnLogout.Text = Tr("KEY_LOGOUT");
		_btnChangePassword.Text = Tr("KEY_CHANGE_PASSWORD");
		_txtTwoFactorCode.PlaceholderText = Tr("KEY_VERIFICATION_CODE");
		_btnConfirmTwoFactor.Text = Tr("KEY_VERIFY_CODE");
	}

	private void SetupAccountInfoCard()
	{
		// Only the minimum is fixed here; RenderLocalAccountStatus sets MaxValue from the account
		// limits.
		_pgbConnections.MinValue = 0;
		_pgbConnections.ShowPercentage = false;
		_pgbQueries.MinValue = 0;
		_pgbQueries.ShowPercentage = false;
		_lblConnectionsUsage.HorizontalAlignment = Godot.HorizontalAlignment.Center;
		_lblConnectionsUsage.VerticalAlignment = Godot.VerticalAlignment.Center;
		// Ignoring the mouse lets pointer input pass through the centred usage labels to whatever
		// is beneath them.
		_lblConnectionsUsage.MouseFilter = Control.MouseFilterEnum.Ignore;
		_lblQueriesUsage.HorizontalAlignment = Godot.HorizontalAlignment.Center;
		_lblQueriesUsage.VerticalAlignment = Godot.VerticalAlignment.Center;
		_lblQueriesUsage.MouseFilter = Control.MouseFilterEnum.Ignore;
	}

	private void SetupSecurityCard()
	{
		_txtCurrentPassword.Secret = true;
		_txtNewPassword.Secret = true;
		_txtConfirmPassword.Secret = true;
		// The secret cannot be edited but can still take focus on click, with a pointing cursor,
		// because clicking it copies it in OnTwoFactorSecretGuiInput.
		_txtTwoFactorSecret.Editable = false;
		_txtTwoFactorSecret.FocusMode = Control.FocusModeEnum.Click;
		_txtTwoFactorSecret.MouseDefaultCursorShape = Control.CursorShape.PointingHand;
		_isTwoFactorEnabled = false;
		_isTwoFactorSetupPending = false;
		UpdateTwoFactorUi();
	}

	private void UpdateTwoFactorUi()
	{
		_isUpdatingTwoFactorSwitch = true;
		// The switch reads on when setup is pending, even though the server has not enabled
		// two-factor yet.
		_chkTwoFactor.ButtonPressed = _isTwoFactorEnabled || _isTwoFactorSetupPending;
		_chkTwoFactor.Disabled = _isTwoFactorBusy;
		_isUpdatingTwoFactorSwitch = false;
		// Enabled takes precedence over pending; if both were set, the setup panels would stay
		// hidden.
		if (_isTwoFactorEnabled)
		{
			_chkTwoFactor.TooltipText = Tr("KEY_TWO_FACTOR_ENABLED");
			_qrTwoFactorImage.Visible = false;
			_txtTwoFactorSecret.Visible = false;
			_twoFactorCodeBox.Visible = false;
			_txtTwoFactorCode.Text = "";
			return;
		}

		if (_isTwoFactorSetupPending)
		{
			_chkTwoFactor.TooltipText = Tr("KEY_TWO_FACTOR_PENDING");
			_qrTwoFactorImage.Visible = true;
			_txtTwoFactorSecret.Visible = true;
			_twoFactorCodeBox.Visible = true;
			return;
		}

		// Only this disabled branch clears the secret text; the pending branch keeps the secret
		// and code so the user can finish setup.
		_chkTwoFactor.TooltipText = Tr("KEY_TWO_FACTOR_DISABLED");
		_qrTwoFactorImage.Visible = false;
		_txtTwoFactorSecret.Visible = false;
		_twoFactorCodeBox.Visible = false;
		_txtTwoFactorSecret.Text = "";
		_txtTwoFactorCode.Text = "";
	}

	/// <summary>
	/// Turning the switch on starts setup. Turning it off while pending cancels locally with no
	/// request. Turning it off while enabled sends a disable request. Any other case just redraws
	/// the switch from the flags.
	/// </summary>
	private async void OnTwoFactorToggled(bool buttonPressed)
	{
		if (_isUpdatingTwoFactorSwitch || _isTwoFactorBusy)
		{
			return;
		}

		if (buttonPressed)
		{
			// A press that arrives while already enabled or pending starts no second setup.
			if (_isTwoFactorEnabled || _isTwoFactorSetupPending)
			{
				return;
			}

			await SetupTwoFactorAsync();
			return;
		}

		if (_isTwoFactorSetupPending && !_isTwoFactorEnabled)
		{
			// Cancelling a pending setup only drops the local secret, URL and QR texture; nothing
			// is sent to the server.
			_isTwoFactorSetupPending = false;
			_twoFactorSecret = "";
			_twoFactorOtpAuthUrl = "";
			_txtTwoFactorSecret.Text = "";
			_txtTwoFactorCode.Text = "";
			_qrTwoFactorImage.Texture = null;
			UpdateTwoFactorUi();
			return;
		}

		if (_isTwoFactorEnabled)
		{
			await DisableTwoFactorAsync();
			return;
		}

		// Reached when the switch is turned off with neither flag set; the redraw puts the switch
		// back to match the state.
		UpdateTwoFactorUi();
	}

	public async void OnBtnShowPasswordPressed()
	{
		// The optional TextInputAssistant autoload toggles the field itself and returns the
		// resulting Secret state; without it, the field is toggled here.
		var assistant = GetNodeOrNull<TextInputAssistant>("/root/TextInputAssistant");
		bool isSecret = assistant != null
			? await assistant.TogglePasswordVisibilityAsync(_txtCurrentPassword)
			: !_txtCurrentPassword.Secret;

		if (assistant == null)
		{
			_txtCurrentPassword.Secret = isSecret;
		}

		// The first glyph means the text is hidden and the second means it is shown, matching the
		// initial state set in _Ready.
		_btnEye.Text = isSecret ? "\uF06E" : "\uF070";
	}

	public async void OnBtnShowPasswordNewPressed()
	{
		// Same pattern as OnBtnShowPasswordPressed, applied to the new password field and its eye
		// button.
		var assistant = GetNodeOrNull<TextInputAssistant>("/root/TextInputAssistant");
		bool isSecret = assistant != null
			? await assistant.TogglePasswordVisibilityAsync(_txtNewPassword)
			: !_txtNewPassword.Secret;

		if (assistant == null)
		{
			_txtNewPassword.Secret = isSecret;
		}

		_btnEyeNew.Text = isSecret ? "\uF06E" : "\uF070";
	}

	public async void OnBtnShowPasswordNewRepeatPressed()
	{
		// Same pattern as OnBtnShowPasswordPressed, applied to the confirmation field and its eye
		// button.
		var assistant = GetNodeOrNull<TextInputAssistant>("/root/TextInputAssistant");
		bool isSecret = assistant != null
			? await assistant.TogglePasswordVisibilityAsync(_txtConfirmPassword)
			: !_txtConfirmPassword.Secret;

		if (assistant == null)
		{
			_txtConfirmPassword.Secret = isSecret;
		}

		_btnEyeNewRepeat.Text = isSecret ? "\uF06E" : "\uF070";
	}

	private async System.Threading.Tasks.Task RefreshAccountAsync(bool showSuccess)
	{
		if (!IsScreenAlive())
		{
			return;
		}

		var loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
		var alertLayer = GetNode<AlertLayer>("/root/AlertLayer");

		loadingLayer.ShowLoader();

		try
		{
			// The result only says whether the sync succeeded.
			var synced = await AccountSyncHelper.RefreshAccountStatusAsync();
			// The screen may have closed during the sync, so it is checked again before any node
			// is touched.
			if (!IsScreenAlive())
			{
				return;
			}

			if (synced)
			{
				// Labels are redrawn only on a successful sync; after a failure, the previously
				// rendered values stay on screen.
				RenderLocalAccountStatus();
				if (!IsScreenAlive())
				{
					return;
				}

				if (showSuccess)
				{
					alertLayer.ShowAlert(Tr("KEY_ACCOUNT_SYNCED"), "success");
				}
			}
			else
			{
				alertLayer.ShowAlert(Tr("KEY_ACCOUNT_SYNC_FAILED"), "error");
			}
		}
		finally
		{
			// The loader is an autoload shared with other screens, so it is hidden even when an
			// exception escapes; the validity check covers the loader being freed meanwhile.
			if (GodotObject.IsInstanceValid(loadingLayer))
			{
				loadingLayer.HideLoader();
			}
		}
	}

	private async System.Threading.Tasks.Task LogoutAsync()
	{
		if (!IsScreenAlive())
		{
			return;
		}

		var loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
		loadingLayer.ShowLoader();

		// The server logout is skipped when there is no token, but the local cleanup below runs
		// either way.
		var token = SessionManager.Instance.CurrentToken;
		if (!string.IsNullOrEmpty(token))
		{
			// The token goes in as a bearer header; the POST carries no body.
			using var client = new HttpClient();
			client.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
			client.DefaultRequestHeaders.Add("Accept", "application/json");
			client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
			try
			{
				// invalidate token on server; errors are only logged
				await client.PostAsync("https://dbmaster.example/api/logout", null);
			}
			catch (System.Exception ex)
			{
				// A failed server logout is only printed, so the user is still logged out locally.
				GD.PrintErr($"DBMASTER_LOGOUT_ERROR type={ex.GetType().Name} message={ex.Message}");
			}
		}

		// clear local session/proxy state
		SessionManager.Instance.ClearSession();
		// The proxy host is cleared next to the session so nothing on the next screen reuses the
		// old tunnel target.
		SessionManager.Instance.CurrentActiveProxyHost = "";

		// stop proxy/SSH depending on platform
		if (OS.GetName() == "Android")
		{
			// On Android the native plugin may not be present; the stop call is then skipped.
			if (Engine.HasSingleton("ConnectionProxyPlugin"))
			{
				var proxyPlugin = Engine.GetSingleton("ConnectionProxyPlugin");
				proxyPlugin.Call("stop_connection");
			}
		}
		else if (OS.GetName() == "Windows" || OS.GetName() == "macOS" || OS.GetName() == "Linux")
		{
			// Desktop: Stop local SSH tunnel
			SshTunnelManager.StopTunnel();
		}

		// The loader is hidden before the scene change so it does not stay over the login screen.
		if (GodotObject.IsInstanceValid(loadingLayer))
		{
			loadingLayer.HideLoader();
		}

		// go to the login screen
		if (IsScreenAlive())
		{
			// The scene change is skipped if this screen already left the tree during the await.
			GetTree().ChangeSceneToFile("res://LoginScreen.tscn");
		}
	}

	private string FormatPlanTier(string tier)
	{
		// A null tier counts as "free", and input is trimmed and lowercased first, so "
		// Premium_Full_Monthly " matches "premium_full_monthly" and maps to KEY_PLAN_FULL. Any
		// unknown value falls to the free label.
		var normalizedTier = (tier ?? "free").Trim().ToLower();
		return normalizedTier switch
		{
			"basic" => Tr("KEY_PLAN_BASIC"),
			"medium" => Tr("KEY_PLAN_MEDIUM"),
			"full" => Tr("KEY_PLAN_FULL"),
			"premium_basic" => Tr("KEY_PLAN_BASIC"),
			"premium_medium" => Tr("KEY_PLAN_MEDIUM"),
			"premium_full" => Tr("KEY_PLAN_FULL"),
			"premium_basic_monthly" => Tr("KEY_PLAN_BASIC"),
			"premium_medium_monthly" => Tr("KEY_PLAN_MEDIUM"),
			"premium_full_monthly" => Tr("KEY_PLAN_FULL"),
			"premium_full_lifetime" => Tr("KEY_PLAN_FULL"),
			_ => Tr("KEY_PLAN_FREE")
		};
	}

	private void RenderLocalAccountStatus()
	{
		string planText = FormatPlanTier(SessionManager.Instance.PremiumTier);

		var accountName = AccountSyncHelper.Name?.Trim() ?? "";
		var accountEmail = AccountSyncHelper.Email?.Trim() ?? "";
		// The avatar letter comes from the name, then from the email, then falls back to "?"; an
		// empty name with an email starting with "m" gives "M".
		_lblInitial.Text = string.IsNullOrWhiteSpace(accountName)
			? (string.IsNullOrWhiteSpace(accountEmail) ? "?" : accountEmail.Substring(0, 1).ToUpper())
			: accountName.Substring(0, 1).ToUpper();
		_lblName.Text = accountName;
		_lblEmail.Text = accountEmail;
		_lblCurrentPlan.Text = planText ?? "";

		int usedConnections = AccountSyncHelper.UsedConnections;
		// The limit is raised to at least 1 so the bar never has a zero range. With MaxConnections
		// 0 and 3 used, the limit becomes 1, the bar is clamped to 1, and the label still shows
		// the raw "3 / 1".
		int totalConnections = Math.Max(SessionManager.Instance.MaxConnections, 1);
		_pgbConnections.MinValue = 0;
		_pgbConnections.MaxValue = totalConnections;
		_pgbConnections.Value = Mathf.Clamp(usedConnections, 0, totalConnections);
		_lblConnectionsUsage.Text = $"{usedConnections} / {totalConnections}";

		int usedQueries = AccountSyncHelper.UsedQueries;
		// Same rule as connections; usage below zero draws an empty bar but still prints its raw
		// value.
		int totalQueries = Math.Max(SessionManager.Instance.MaxQueries, 1);
		_pgbQueries.MinValue = 0;
		_pgbQueries.MaxValue = totalQueries;
		_pgbQueries.Value = Mathf.Clamp(usedQueries, 0, totalQueries);
		_lblQueriesUsage.Text = $"{usedQueries} / {totalQueries}";

		_isTwoFactorEnabled = AccountSyncHelper.TwoFactorEnabled;
		// A refresh discards any pending setup; if two-factor is not enabled, UpdateTwoFactorUi
		// also clears the shown secret and code.
		_isTwoFactorSetupPending = false;
		UpdateTwoFactorUi();
	}

	private string GetApiLanguage()
	{
		// Any locale starting with "en" (for example "en_US") sends "en"; every other locale, such
		// as "fr", sends "es".
		var currentLocale = TranslationServer.GetLocale().ToLower();
		return currentLocale.StartsWith("en") ? "en" : "es";
	}

	/// <summary>
	/// Returns the top-level "message" when present. Otherwise it returns the first string in the
	/// first non-empty array under "errors", so {"errors":{"code":["Invalid"]}} yields "Invalid".
	/// Invalid JSON or an unexpected shape yields "", and callers then show their own translated
	/// fallback.
	/// </summary>
	private string ExtractApiMessage(string responseText)
	{
		try
		{
			using var document = JsonDocument.Parse(responseText);
			var root = document.RootElement;

			if (root.TryGetProperty("message", out var messageProp))
			{
				return messageProp.GetString() ?? "";
			}

			if (root.TryGetProperty("errors", out var errorsProp))
			{
				foreach (var error in errorsProp.EnumerateObject())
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

		return "";
	}

	private async System.Threading.Tasks.Task ChangePasswordAsync()
	{
		if (!IsScreenAlive())
		{
			return;
		}

		// Inputs are trimmed, so passwords with leading or trailing spaces are sent without them.
		string currentPassword = _txtCurrentPassword.Text.Trim();
		string newPassword = _txtNewPassword.Text.Trim();
		string confirmPassword = _txtConfirmPassword.Text.Trim();

		var loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
		var alertLayer = GetNode<AlertLayer>("/root/AlertLayer");

		// Validation runs before the loader is shown, so these early returns need no cleanup.
		if (string.IsNullOrWhiteSpace(currentPassword) ||
			string.IsNullOrWhiteSpace(newPassword) ||
			string.IsNullOrWhiteSpace(confirmPassword))
		{
			alertLayer.ShowAlert(Tr("KEY_INVALID_INPUT"), "warning");
			return;
		}

		// The comparison is exact and case-sensitive, done after trimming.
		if (newPassword != confirmPassword)
		{
			alertLayer.ShowAlert(Tr("KEY_PASSWORDS_DONT_MATCH"), "warning");
			return;
		}

		loadingLayer.ShowLoader();

		try
		{
			// The confirmation is sent as well, so the server can repeat the match check.
			var passwordRequest = new Dictionary<string, object>
			{
				{ "current_password", currentPassword },
				{ "new_password", newPassword },
				{ "new_password_confirmation", confirmPassword }
			};

			string jsonPayload = JsonSerializer.Serialize(passwordRequest);
			using var client = new HttpClient();
			client.DefaultRequestHeaders.Add("Accept", "application/json");
			client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
			client.DefaultRequestHeaders.Add("Authorization", $"Bearer {SessionManager.Instance.CurrentToken}");

			var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
			HttpResponseMessage response = await client.PostAsync("https://dbmaster.example/api/account/password", content);
			string responseText = await response.Content.ReadAsStringAsync();
			if (!IsScreenAlive())
			{
				return;
			}

			// Only the status code is logged; the response body and passwords never reach the log.
			GD.Print($"DBMASTER_ACCOUNT_PASSWORD status={(int)response.StatusCode}");

			if (response.IsSuccessStatusCode)
			{
				// The fields are emptied only on success; a failure keeps them so the user can
				// correct them.
				_txtCurrentPassword.Text = "";
				_txtNewPassword.Text = "";
				_txtConfirmPassword.Text = "";
				alertLayer.ShowAlert(Tr("KEY_PASSWORD_UPDATED"), "success");
				return;
			}

			string resultMsg = ExtractApiMessage(responseText);
			alertLayer.ShowAlert(string.IsNullOrWhiteSpace(resultMsg) ? Tr("KEY_PASSWORD_UPDATE_FAILED") : resultMsg, "error");
		}
		catch (System.Exception ex)
		{
			if (!IsScreenAlive())
			{
				return;
			}

			// The report is started without awaiting and carries only the screen, action and
			// device context.
			ErrorReporter.ReportExceptionAsync(
				$"DBMaster Account Password Change Error: {ex.GetType().Name}",
				ex,
				new Dictionary<string, object>
				{
					{ "screen", "AccountScreen" },
					{ "action", "CHANGE_PASSWORD" },
					{ "os", OS.GetName() },
					{ "model", OS.GetModelName() }
				}
			);
			alertLayer.ShowAlert(Tr("KEY_PASSWORD_UPDATE_FAILED"), "error");
		}
		finally
		{
			if (GodotObject.IsInstanceValid(loadingLayer))
			{
				loadingLayer.HideLoader();
			}
		}
	}

	private async System.Threading.Tasks.Task SetupTwoFactorAsync()
	{
		// The busy check keeps a second setup or a disable from overlapping a running request.
		if (!IsScreenAlive() || _isTwoFactorBusy)
		{
			return;
		}

		var loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
		var alertLayer = GetNode<AlertLayer>("/root/AlertLayer");

		// Marking busy and redrawing before the request disables the switch for the duration of
		// the call.
		_isTwoFactorBusy = true;
		UpdateTwoFactorUi();
		loadingLayer.ShowLoader();

		try
		{
			using var client = new HttpClient();
			client.DefaultRequestHeaders.Add("Accept", "application/json");
			client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
			client.DefaultRequestHeaders.Add("Authorization", $"Bearer {SessionManager.Instance.CurrentToken}");

			var response = await client.PostAsync("https://dbmaster.example/api/account/2fa/setup", null);
			string responseText = await response.Content.ReadAsStringAsync();
			if (!IsScreenAlive())
			{
				return;
			}

			GD.Print($"DBMASTER_2FA_SETUP status={(int)response.StatusCode}");

			// On a refused setup, both flags are reset, so the finally redraw turns the switch
			// back off.
			if (!response.IsSuccessStatusCode)
			{
				string resultMsg = ExtractApiMessage(responseText);
				_isTwoFactorEnabled = false;
				_isTwoFactorSetupPending = false;
				alertLayer.ShowAlert(string.IsNullOrWhiteSpace(resultMsg) ? Tr("KEY_ACCOUNT_SYNC_FAILED") : resultMsg, "error");
				return;
			}

			using var document = JsonDocument.Parse(responseText);
			var root = document.RootElement;

			// Any missing property becomes an empty string instead of failing; an empty QR string
			// just hides the image.
			_twoFactorSecret = root.TryGetProperty("secret", out var secretProp) ? (secretProp.GetString() ?? "") : "";
			_twoFactorOtpAuthUrl = root.TryGetProperty("otpauth_url", out var otpProp) ? (otpProp.GetString() ?? "") : "";
			var qrSvgBase64 = root.TryGetProperty("qr_svg_base64", out var qrProp) ? (qrProp.GetString() ?? "") : "";
			if (!IsScreenAlive())
			{
				return;
			}

			// The secret is shown as text so it can be typed or copied into an authenticator
			// without the QR code.
			_txtTwoFactorSecret.Text = _twoFactorSecret;
			SetQrSvgFromBase64(qrSvgBase64);
			_isTwoFactorEnabled = false;
			// The panels become visible through UpdateTwoFactorUi in the finally block, not here.
			_isTwoFactorSetupPending = true;
		}
		catch (System.Exception ex)
		{
			if (!IsScreenAlive())
			{
				return;
			}

			_isTwoFactorEnabled = false;
			_isTwoFactorSetupPending = false;
			ErrorReporter.ReportExceptionAsync(
				$"DBMaster Account 2FA Setup Error: {ex.GetType().Name}",
				ex,
				new Dictionary<string, object>
				{
					{ "screen", "AccountScreen" },
					{ "action", "SETUP_TWO_FACTOR" },
					{ "os", OS.GetName() },
					{ "model", OS.GetModelName() }
				}
			);
			alertLayer.ShowAlert(Tr("KEY_ACCOUNT_SYNC_FAILED"), "error");
		}
		finally
		{
			// Busy is cleared before the redraw so the switch is enabled again in its final state.
			_isTwoFactorBusy = false;
			if (IsScreenAlive())
			{
				UpdateTwoFactorUi();
			}

			if (GodotObject.IsInstanceValid(loadingLayer))
			{
				loadingLayer.HideLoader();
			}
		}
	}

	private async System.Threading.Tasks.Task ConfirmTwoFactorAsync()
	{
		if (!IsScreenAlive())
		{
			return;
		}

		// A blank code is rejected locally before any request is sent.
		string code = _txtTwoFactorCode.Text.Trim();
		var loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
		var alertLayer = GetNode<AlertLayer>("/root/AlertLayer");

		if (string.IsNullOrWhiteSpace(code))
		{
			alertLayer.ShowAlert(Tr("KEY_INVALID_VERIFICATION_CODE"), "warning");
			return;
		}

		loadingLayer.ShowLoader();

		try
		{
			var payload = new Dictionary<string, object>
			{
				{ "code", code }
			};

			using var client = new HttpClient();
			client.DefaultRequestHeaders.Add("Accept", "application/json");
			client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
			client.DefaultRequestHeaders.Add("Authorization", $"Bearer {SessionManager.Instance.CurrentToken}");

			string jsonPayload = JsonSerializer.Serialize(payload);
			var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
			var response = await client.PostAsync("https://dbmaster.example/api/account/2fa/confirm", content);
			string responseText = await response.Content.ReadAsStringAsync();
			if (!IsScreenAlive())
			{
				return;
			}

			GD.Print($"DBMASTER_2FA_CONFIRM status={(int)response.StatusCode}");

			// On success the pending panels are hidden and the code is cleared; on failure the
			// pending state is kept so another code can be tried.
			if (response.IsSuccessStatusCode)
			{
				_txtTwoFactorCode.Text = "";
				_isTwoFactorEnabled = true;
				_isTwoFactorSetupPending = false;
				UpdateTwoFactorUi();
				alertLayer.ShowAlert(Tr("KEY_TWO_FACTOR_ENABLED_SUCCESS"), "success");
				return;
			}

			string resultMsg = ExtractApiMessage(responseText);
			alertLayer.ShowAlert(string.IsNullOrWhiteSpace(resultMsg) ? Tr("KEY_INVALID_VERIFICATION_CODE") : resultMsg, "error");
		}
		catch (System.Exception ex)
		{
			if (!IsScreenAlive())
			{
				return;
			}

			ErrorReporter.ReportExceptionAsync(
				$"DBMaster Account 2FA Confirm Error: {ex.GetType().Name}",
				ex,
				new Dictionary<string, object>
				{
					{ "screen", "AccountScreen" },
					{ "action", "CONFIRM_TWO_FACTOR" },
					{ "os", OS.GetName() },
					{ "model", OS.GetModelName() }
				}
			);
			alertLayer.ShowAlert(Tr("KEY_ACCOUNT_SYNC_FAILED"), "error");
		}
		finally
		{
			if (GodotObject.IsInstanceValid(loadingLayer))
			{
				loadingLayer.HideLoader();
			}
		}
	}

	private async System.Threading.Tasks.Task DisableTwoFactorAsync()
	{
		if (!IsScreenAlive() || _isTwoFactorBusy)
		{
			return;
		}

		var loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
		var alertLayer = GetNode<AlertLayer>("/root/AlertLayer");

		_isTwoFactorBusy = true;
		UpdateTwoFactorUi();
		loadingLayer.ShowLoader();

		try
		{
			using var client = new HttpClient();
			client.DefaultRequestHeaders.Add("Accept", "application/json");
			client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
			client.DefaultRequestHeaders.Add("Authorization", $"Bearer {SessionManager.Instance.CurrentToken}");

			var response = await client.PostAsync("https://dbmaster.example/api/account/2fa/disable", null);
			string responseText = await response.Content.ReadAsStringAsync();
			if (!IsScreenAlive())
			{
				return;
			}

			GD.Print($"DBMASTER_2FA_DISABLE status={(int)response.StatusCode}");

			// On success the local setup data is wiped first, then a second sync reads the
			// account's two-factor flag; if that sync fails, the flag stays false.
			if (response.IsSuccessStatusCode)
			{
				_txtTwoFactorCode.Text = "";
				_txtTwoFactorSecret.Text = "";
				_qrTwoFactorImage.Texture = null;
				_isTwoFactorEnabled = false;
				_isTwoFactorSetupPending = false;

				var synced = await AccountSyncHelper.RefreshAccountStatusAsync();
				if (synced)
				{
					_isTwoFactorEnabled = AccountSyncHelper.TwoFactorEnabled;
				}

				alertLayer.ShowAlert(Tr("KEY_TWO_FACTOR_DISABLED_SUCCESS"), "success");
				return;
			}

			string resultMsg = ExtractApiMessage(responseText);
			// A refused disable leaves two-factor treated as enabled, so the redraw turns the
			// switch back on.
			_isTwoFactorEnabled = true;
			_isTwoFactorSetupPending = false;
			alertLayer.ShowAlert(string.IsNullOrWhiteSpace(resultMsg) ? Tr("KEY_ACCOUNT_SYNC_FAILED") : resultMsg, "error");
		}
		catch (System.Exception ex)
		{
			if (!IsScreenAlive())
			{
				return;
			}

			// The same assumption holds after an exception: the switch returns to enabled.
			_isTwoFactorEnabled = true;
			_isTwoFactorSetupPending = false;
			ErrorReporter.ReportExceptionAsync(
				$"DBMaster Account 2FA Disable Error: {ex.GetType().Name}",
				ex,
				new Dictionary<string, object>
				{
					{ "screen", "AccountScreen" },
					{ "action", "DISABLE_TWO_FACTOR" },
					{ "os", OS.GetName() },
					{ "model", OS.GetModelName() }
				}
			);
			alertLayer.ShowAlert(Tr("KEY_ACCOUNT_SYNC_FAILED"), "error");
		}
		finally
		{
			_isTwoFactorBusy = false;
			if (IsScreenAlive())
			{
				UpdateTwoFactorUi();
			}

			if (GodotObject.IsInstanceValid(loadingLayer))
			{
				loadingLayer.HideLoader();
			}
		}
	}

	private void OnTwoFactorSecretGuiInput(InputEvent inputEvent)
	{
		// Only a left-button press or a touch press copies the secret; releases and every other
		// event are ignored.
		if (inputEvent is InputEventMouseButton mouseEvent)
		{
			if (!mouseEvent.Pressed || mouseEvent.ButtonIndex != MouseButton.Left)
			{
				return;
			}
		}
		else if (inputEvent is InputEventScreenTouch touchEvent)
		{
			if (!touchEvent.Pressed)
			{
				return;
			}
		}
		else
		{
			return;
		}

		// Nothing is copied or announced while the field is empty, for example when no setup is
		// pending.
		var text = _txtTwoFactorSecret.Text.Trim();
		if (string.IsNullOrWhiteSpace(text))
		{
			return;
		}

		DisplayServer.ClipboardSet(text);
		// Selecting all highlights the text as visual feedback that the whole value was copied.
		_txtTwoFactorSecret.SelectAll();
		GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_TWO_FACTOR_SECRET_COPIED"), "success");
	}

	private void SetQrSvgFromBase64(string svgBase64)
	{
		// An empty payload hides the image instead of showing a stale or blank texture.
		if (string.IsNullOrWhiteSpace(svgBase64))
		{
			_qrTwoFactorImage.Visible = false;
			return;
		}

		try
		{
			// Base64 decodes to UTF-8 SVG text. Bad base64 throws and lands in the catch below,
			// which hides the image.
			var svgBytes = Convert.FromBase64String(svgBase64);
			var svgText = Encoding.UTF8.GetString(svgBytes);
			var image = new Image();
			// The SVG is rasterized at scale 3 so the QR stays sharp at the displayed size.
			var loadErr = image.LoadSvgFromString(svgText, 3f);
			if (loadErr != Error.Ok)
			{
				GD.PrintErr($"DBMASTER_2FA_QR_LOAD_ERROR err={loadErr}");
				_qrTwoFactorImage.Visible = false;
				return;
			}

			_qrTwoFactorImage.Texture = ImageTexture.CreateFromImage(image);
			_qrTwoFactorImage.Visible = true;
		}
		catch (System.Exception ex)
		{
			GD.PrintErr($"DBMASTER_2FA_QR_EXCEPTION {ex}");
			ErrorReporter.ReportExceptionAsync(
				$"DBMaster Account 2FA QR Error: {ex.GetType().Name}",
				ex,
				new Dictionary<string, object>
				{
					{ "screen", "AccountScreen" },
					{ "action", "SET_QR_SVG_FROM_BASE64" },
					{ "secret_present", !string.IsNullOrWhiteSpace(_twoFactorSecret) },
					{ "otpauth_present", !string.IsNullOrWhiteSpace(_twoFactorOtpAuthUrl) },
					{ "os", OS.GetName() },
					{ "model", OS.GetModelName() }
				}
			);
			// Any failure hides the QR image, and the secret text field stays available for manual
			// entry.
			_qrTwoFactorImage.Visible = false;
		}
	}
}
