/*
 * Creates or edits one database connection entry. It fills a form, tests the connection to MSSQL
 * or MySQL (optionally through an SSH tunnel or the Android proxy plugin), registers the entry
 * with the backend over HTTP, and writes it into the local JSON list. It also runs a
 * device-to-device import. A device holding only a backend record posts an import request carrying
 * a fresh P-256 public key and polls for the result. A device with the full configuration polls
 * for pending requests and, on approval, encrypts its form values for the requester with ECDH plus
 * AES-256-GCM. One repeating two-second timer drives both polls. SetEditData may arrive before
 * _Ready, in which case its data is held until the nodes are resolved.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Renci.SshNet;
using System.Text;
using System.Security.Cryptography;
using FileAccess = Godot.FileAccess;
using HttpClient = System.Net.Http.HttpClient;
using RandomNumberGenerator = System.Security.Cryptography.RandomNumberGenerator;

public partial class ConnectionScreen : Control
{
    /// <summary>
    /// Its combined minimum height drives RefreshScreenMinimumHeight, which sizes this control so
    /// the parent scroll area can scroll the whole form.
    /// </summary>
    private PanelContainer _mainPanelContainer;
    private OptionButton _driverOption;
    /// <summary>
    /// Database and SSH credential inputs. Main fields are trimmed only when testing, while SSH
    /// fields are trimmed whenever they are stored or sent.
    /// </summary>
    private LineEdit _editName, _editHost, _editPort, _editUser, _editPassword, _editSshHost, _editSshPort, _editSshUser, _editSshPassword;
    private CheckButton _checkSsl, _checkUseSsh;
    private Button _btnEye, _btnSshEye, _btnTest, _btnSave, _btnCancel, _btnSshKeyBrowse, _btnImportConnection, _btnAcceptImport, _btnCancelImport;
    private Label _lblSshKeyPath, _lblImportInstructions;
    private VBoxContainer _sshContainer;
    private HBoxContainer _importButtonsHBox;
    private HBoxContainer _importApprovalHBox;
    private FileDialog _sshKeyFileDialog;

    /// <summary>
    /// Set by SetEditData. It stops _Ready from forcing the default driver and port, skips the
    /// duplicate-name check on save, and adds original_name to the backend request.
    /// </summary>
    private bool _isEditing = false;
    /// <summary>
    /// _originalName is the entry's name when editing began and is the fallback key for finding the
    /// local record. _serverConnectionId is the backend id; it enables import polling and is the
    /// first key SaveLocally matches on. _selectedSshKeyPath holds the full path while the label
    /// shows only the file name.
    /// </summary>
    private string _originalName = "", _serverConnectionId = "", _selectedSshKeyPath = "";
    /// <summary>
    /// Device label that came with the edit data. It is appended to the import instructions and
    /// written back unchanged by SaveLocally.
    /// </summary>
    private string _backendDeviceName = "";
    /// <summary>
    /// True when the edit data's "configured" value is anything other than "True". Such an entry
    /// shows the import button and polls only for its own request's result, never for pending
    /// requests.
    /// </summary>
    private bool _isBackendOnlyConnection = false;
    /// <summary>
    /// Becomes true once decrypted import data has been applied. From then on the import button
    /// stays disabled for the life of this screen.
    /// </summary>
    private bool _hasImportedConnectionData = false;
    /// <summary>
    /// Shared polling timer. OnImportPollTimerTimeout chooses between result polling and
    /// pending-request polling on each tick.
    /// </summary>
    private Timer _importPollTimer;
    /// <summary>
    /// Id of the import request this device created. While it is non-empty, every tick polls that
    /// request's result instead of looking for requests from other devices.
    /// </summary>
    private string _activeImportRequestId = "";
    /// <summary>
    /// Incoming request from another device waiting for approval on this device. Together with the
    /// two fields below it is overwritten by each pending poll that finds a request.
    /// </summary>
    private string _pendingImportRequestId = "";
    private string _pendingImportRequesterDevice = "";
    /// <summary>
    /// Base64 SubjectPublicKeyInfo of the requesting device, used by
    /// EncryptImportPayloadForRequester to derive the shared AES key.
    /// </summary>
    private string _pendingImportRequesterPublicKey = "";
    /// <summary>
    /// Requester-side key pair. It must stay alive from CreateImportRequestAsync until
    /// DecryptImportedPayload runs, because only it can derive the key that opens the returned
    /// envelope. It is disposed when the request ends as cancelled, expired or successfully
    /// imported.
    /// </summary>
    private ECDiffieHellman _importRequesterEcdh;
    /// <summary>
    /// Fresh GUID made with each new requester key pair and cleared together with it.
    /// </summary>
    private string _importRequesterPrivateKeyId = "";
    
    /// <summary>
    /// Set at the end of _Ready. SetEditData uses it to decide whether the nodes exist yet or the
    /// data must wait in _pendingEditData.
    /// </summary>
    private bool _isInitialized = false;
    /// <summary>
    /// Edit data received before _Ready. _Ready applies it once, then sets it back to null.
    /// </summary>
    private Dictionary<string, string> _pendingEditData = null;
/// <summary>
/// Guards the viewport SizeChanged subscription so _Ready subscribes at most once and _ExitTree
/// unsubscribes only what was subscribed.
/// </summary>
private bool _viewportSizeChangedConnected = false;

    // Usamos la ruta centralizada junto a sessions.json
    private string ConnectionsPath => SessionManager.Instance.GetConnectionsPath();

    /// <summary>
    /// Resolves every control by a fixed scene path, so renaming or moving a node in the scene
    /// breaks these lookups. It then wires the handlers, creates the file dialog and poll timer as
    /// children, and applies any edit data that arrived early.
    /// </summary>
    public override void _Ready()
    {
        _mainPanelContainer = GetNode<PanelContainer>("CenterContainer/PanelContainer");
        _driverOption = GetNode<OptionButton>("CenterContainer/PanelContainer/VBoxContainer/DriverContainer/Driver");
        // Items get ids 1 to 4 while their indices are 0 to 3. GetSelectedId (used by the test and
        // save checks) returns the id, whereas OnDriverSelected receives the index.
        OptionButtonPopupStyler.Attach(_driverOption);
        _driverOption.AddItem("MSSQL", 1);
        _driverOption.AddItem("MySQL", 2);
        _driverOption.AddItem("PostgreSQL", 3);
        _driverOption.AddItem("Oracle", 4);
_editName = GetNode<LineEdit>("CenterContainer/PanelContainer/VBoxContainer/NameContainer/Name");
        _editHost = GetNode<LineEdit>("CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/HostContainer/Host");
        _editPort = GetNode<LineEdit>("CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/PortContainer/Port");
        _editUser = GetNode<LineEdit>("CenterContainer/PanelContainer/VBoxContainer/UserContainer/User");
        _editPassword = GetNode<LineEdit>("CenterContainer/PanelContainer/VBoxContainer/PasswordContainer/ConnectionPassword/Password");
        _btnEye = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/PasswordContainer/ConnectionPassword/BtnEye");
        
        _checkSsl = GetNode<CheckButton>("CenterContainer/PanelContainer/VBoxContainer/HBoxContainer4/HBoxContainer/Secure");
        _checkUseSsh = GetNode<CheckButton>("CenterContainer/PanelContainer/VBoxContainer/HBoxContainer4/HBoxContainer2/UseSsh");
        _sshContainer = GetNode<VBoxContainer>("CenterContainer/PanelContainer/VBoxContainer/VBoxContainer2");
        
        _editSshHost = GetNode<LineEdit>("CenterContainer/PanelContainer/VBoxContainer/VBoxContainer2/HBoxContainer/SshHostContainer/SshHost");
        _editSshPort = GetNode<LineEdit>("CenterContainer/PanelContainer/VBoxContainer/VBoxContainer2/HBoxContainer/SshPortContainer/SshPort");
        _editSshUser = GetNode<LineEdit>("CenterContainer/PanelContainer/VBoxContainer/VBoxContainer2/SshUserContainer/SshUser");
        _editSshPassword = GetNode<LineEdit>("CenterContainer/PanelContainer/VBoxContainer/VBoxContainer2/SshPasswordContainer/SshPassword/SshPassword");
        _btnSshEye = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/VBoxContainer2/SshPasswordContainer/SshPassword/BtnEye");
        
        _btnSshKeyBrowse = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/VBoxContainer2/Button");
        _lblSshKeyPath = GetNode<Label>("CenterContainer/PanelContainer/VBoxContainer/VBoxContainer2/LblSshKeyPath");
        _lblImportInstructions = GetNode<Label>("CenterContainer/PanelContainer/VBoxContainer/LblImportInstructions");
        _importButtonsHBox = GetNode<HBoxContainer>("CenterContainer/PanelContainer/VBoxContainer/ImportButtonsHBox");
        _btnImportConnection = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/ImportButtonsHBox/BtnImportConnection");
        _importApprovalHBox = GetNode<HBoxContainer>("CenterContainer/PanelContainer/VBoxContainer/ImportApprovalHBox");
        _btnAcceptImport = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/ImportApprovalHBox/BtnAcceptImport");
        _btnCancelImport = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/ImportApprovalHBox/BtnCancelImport");
        _btnTest = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/ButtonsHBox/BtnTest");
        _btnSave = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/ButtonsHBox/BtnSave");
        _btnCancel = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/ButtonsHBox/BtnCancel");

        // Both eye buttons start with the glyph that the eye handlers use for the masked state.
        _btnEye.Text = "\uF06E";
        _btnSshEye.Text = "\uF06E";

        // A native open-file dialog over the real filesystem. The key filters still let the user
        // pick any file through the last filter.
        _sshKeyFileDialog = new FileDialog
        {
            FileMode = FileDialog.FileModeEnum.OpenFile,
            Access = FileDialog.AccessEnum.Filesystem,
            UseNativeDialog = true,
            Filters = new string[] { 
                "*.pem ; PEM Key", 
                "*.ppk ; PPK Key", 
                "* ; All Files"
            }
        };

        // Keeps the full path for the tunnel and the saved entry, but shows only the file name in
        // the label.
        _sshKeyFileDialog.FileSelected += (path) => {
            _selectedSshKeyPath = path;
            _lblSshKeyPath.Text = Path.GetFileName(path); 
        };

        // The dialog must be in the tree before PopupCentered can show it.
        AddChild(_sshKeyFileDialog);

        // Ocultar texto de FontAwesome en los botones invisibles para no ver " " o "f013"
        _checkSsl.Text = "";
        _checkUseSsh.Text = "";

        // Tr looks these keys up in the active translation, so the hints follow the app language.
        _editSshHost.PlaceholderText = Tr("KEY_SSH_HOST_HINT");
        _editSshPort.PlaceholderText = Tr("KEY_SSH_PORT_HINT");
        _editSshUser.PlaceholderText = Tr("KEY_SSH_USER_HINT");
        _editSshPassword.PlaceholderText = Tr("KEY_SSH_PASS_HINT");
        
        _btnSshKeyBrowse.Text = Tr("KEY_SSH_BROWSE_KEY");
        _btnSshKeyBrowse.Pressed += () => _sshKeyFileDialog.PopupCentered();
        _checkUseSsh.Toggled += OnCheckUseSshToggled;

        // Matches the panel to the toggle's state from the scene before any data is applied.
        _sshContainer.Visible = _checkUseSsh.ButtonPressed;

        _btnImportConnection.Pressed += OnBtnImportConnectionPressed;
        _btnAcceptImport.Pressed += OnBtnAcceptImportPressed;
        _btnCancelImport.Pressed += OnBtnCancelImportPressed;
        _btnTest.Pressed += OnBtnTestPressed;
        _btnSave.Pressed += OnBtnSavePressed;
        // Cancel simply frees the screen. _ExitTree then stops any tunnel or proxy a test left
        // running.
        _btnCancel.Pressed += QueueFree;
        _btnEye.Pressed += OnBtnEyePressed;
        _btnSshEye.Pressed += OnBtnSshEyePressed;
        _driverOption.ItemSelected += OnDriverSelected;

        // Two-second repeating timer. It is not started here; only StartImportPolling starts it,
        // and only when a server connection id exists.
        _importPollTimer = new Timer();
        _importPollTimer.WaitTime = 2.0;
        _importPollTimer.OneShot = false;
        _importPollTimer.Timeout += OnImportPollTimerTimeout;
        // Adding the timer as a child is what lets it tick; it also stops with this screen.
        AddChild(_importPollTimer);

        // Valor por defecto si estamos creando nueva conexión
        if (!_isEditing)
        {
            // For a new entry, index 0 is MSSQL. Select does not emit ItemSelected, so the handler
            // is called directly to fill port 1433.
            _driverOption.Select(0);
            OnDriverSelected(0);
        }

        // The flag has to be set before applying pending data so that any later SetEditData call
        // goes straight to ApplyEditData. Pending data skips the defaults above because
        // SetEditData already set _isEditing.
        _isInitialized = true;
        if (_pendingEditData != null)
        {
            ApplyEditData(_pendingEditData);
            _pendingEditData = null;
            RefreshImportUi();
        }

        // Re-fits the minimum height whenever the window size or orientation changes.
        if (GetViewport() != null && !_viewportSizeChangedConnected)
        {
            GetViewport().SizeChanged += OnConnectionViewportSizeChanged;
            _viewportSizeChangedConnected = true;
        }

        // Deferred so the panel's minimum size is measured after the first layout pass.
        CallDeferred(nameof(RefreshScreenMinimumHeight));
    }
    /// <summary>
    /// Runs whenever the screen leaves the tree, including the QueueFree after a save or cancel. It
    /// clears the session's proxy key, stops polling and tears down whichever tunnel type this
    /// platform uses.
    /// </summary>
    public override void _ExitTree()
    {
        SessionManager.Instance.CurrentActiveProxyHost = "";
        if (_importPollTimer != null)
        {
            _importPollTimer.Stop();
        }
        
        if (GetViewport() != null && _viewportSizeChangedConnected)
        {
            GetViewport().SizeChanged -= OnConnectionViewportSizeChanged;
            _viewportSizeChangedConnected = false;
        }

        // Android goes through the plugin singleton and desktop platforms through
        // SshTunnelManager, mirroring how OnBtnTestPressed opens them. Other platforms open
        // nothing, so there is nothing to stop.
        if (OS.GetName() == "Android" && Engine.HasSingleton("ConnectionProxyPlugin")) 
        {
            GodotObject plugin = Engine.GetSingleton("ConnectionProxyPlugin");
            plugin.Call("stop_connection");
        }
        else if (OS.GetName() == "Windows" || OS.GetName() == "macOS" || OS.GetName() == "Linux")
        {
            SshTunnelManager.StopTunnel();
        }
    }

    /// <summary>
    /// Walks up from the parent to the first ScrollContainer whose height is above zero, skipping
    /// zero-height ones that are not laid out yet. If none is found it falls back to the viewport's
    /// visible height, and then to 520.
    /// </summary>
    private float GetAvailableScrollHeight()
    {
        float result = 0f;

        Node current = GetParent();
        while (current != null)
        {
            if (current is ScrollContainer scroll && scroll.Size.Y > 0f)
            {
                result = scroll.Size.Y;
                break;
            }

            current = current.GetParent();
        }

        if (result <= 0f && GetViewport() != null)
        {
            result = GetViewport().GetVisibleRect().Size.Y;
        }

        if (result <= 0f)
        {
            result = 520f;
        }

        return result;
    }

    /// <summary>
    /// Sets the minimum height to the larger of the panel's height plus 48 and the available
    /// height. For example, a panel of 600 in a 520 view gives 648, so the scroll area can scroll
    /// to the bottom, while a panel of 300 in an 800 view gives 800, so the screen fills the view.
    /// A width of 0 leaves horizontal sizing to the layout.
    /// </summary>
    private void RefreshScreenMinimumHeight()
    {
        if (_mainPanelContainer == null)
        {
            return;
        }

        float panelMinHeight = _mainPanelContainer.GetCombinedMinimumSize().Y;
        float availableHeight = GetAvailableScrollHeight();

        float targetHeight = Mathf.Max(panelMinHeight + 48f, availableHeight);

        CustomMinimumSize = new Vector2(0f, targetHeight);
    }

    /// <summary>
    /// async void handler. It checks tree membership first because ToSignal needs the SceneTree.
    /// </summary>
    private async void OnConnectionViewportSizeChanged()
    {
        if (!IsInsideTree() || GetTree() == null)
        {
            return;
        }

        // Espera dos frames para dar oportunidad a:
        // - OrientationContainer regenerar layout landscape / default
        // - ScrollContainer recalcular su altura visible real
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        RefreshScreenMinimumHeight();
    }

    /// <summary>
    /// Prints one tagged line. The data block never includes either password and reports the SSH
    /// key only as YES or NO, so a password could only appear through what a caller puts in extra.
    /// </summary>
    private void LogConnectionDebug(string step, Dictionary<string, string> data = null, string extra = "")
    {
        string details = "";

        if (data != null)
        {
            details =
                $" name={data.GetValueOrDefault("name", "")}" +
                $" driver={data.GetValueOrDefault("driver", "")}" +
                $" host={data.GetValueOrDefault("host", "")}" +
                $" port={data.GetValueOrDefault("port", "")}" +
                $" user={data.GetValueOrDefault("user", "")}" +
                $" ssl={data.GetValueOrDefault("ssl", "")}" +
                $" use_ssh={data.GetValueOrDefault("use_ssh", "")}" +
                $" ssh_host={data.GetValueOrDefault("ssh_host", "")}" +
                $" ssh_port={data.GetValueOrDefault("ssh_port", "")}" +
                $" ssh_user={data.GetValueOrDefault("ssh_user", "")}" +
                $" ssh_key={(string.IsNullOrEmpty(data.GetValueOrDefault("ssh_key_path", "")) ? "NO" : "YES")}";
        }

        GD.Print($"DBMASTER_CONN [ConnectionScreen] {step}{details} {extra}");
    }
    /// <summary>
    /// Relies on an AlertLayer node at /root, the same node the other handlers fetch directly.
    /// </summary>
    private void ShowAppAlert(string message, string type = "error")
    {
        AlertLayer alertLayer = GetNode<AlertLayer>("/root/AlertLayer");
        alertLayer.ShowAlert(message, type);
    }

    /// <summary>
    /// Null becomes "free". The text is lowercased, hyphens become underscores, and the tier is
    /// matched by substring in the order full, medium, basic. For example, "Full-Yearly" becomes
    /// "full_yearly" and then "full", and "basic-medium" yields "medium" because medium is checked
    /// first. Anything unmatched is "free".
    /// </summary>
    private static string NormalizePremiumTier(string tier)
    {
        tier = (tier ?? "free").Trim().ToLower().Replace("-", "_");

        if (tier.Contains("full"))
            return "full";

        if (tier.Contains("medium"))
            return "medium";

        if (tier.Contains("basic"))
            return "basic";

        return "free";
    }

    /// <summary>
    /// Maps the normalized tier to an ordered rank from 0 (free) to 3 (full), so plan checks can
    /// compare with &gt;=.
    /// </summary>
    private static int GetPremiumTierRank()
    {
        switch (NormalizePremiumTier(SessionManager.Instance.PremiumTier))
        {
            case "basic":
                return 1;

            case "medium":
                return 2;

            case "full":
                return 3;

            default:
                return 0;
        }
    }

    /// <summary>
    /// True for medium and full tiers. Turning on SSH and testing with SSH are both gated on it.
    /// </summary>
    public static bool HasMediumPlan()
    {
        return GetPremiumTierRank() >= 2;
    }
    /// <summary>
    /// Stores the identity fields at once, even before _Ready, so later logic sees them either way.
    /// A missing "configured" key counts as "True", so only an explicit other value such as "False"
    /// marks the entry backend-only. The imported flag is reset so the import UI can show again for
    /// this entry.
    /// </summary>
    public void SetEditData(Dictionary<string, string> data)
    {
        _isEditing = true;
        _originalName = data.GetValueOrDefault("name", "");
        _serverConnectionId = data.GetValueOrDefault("server_connection_id", "");
        _backendDeviceName = data.GetValueOrDefault("backend_device", "");
        _isBackendOnlyConnection = data.GetValueOrDefault("configured", "True") != "True";
        _hasImportedConnectionData = false;

        if (!_isInitialized)
        {
            _pendingEditData = data;
            return;
        }

        ApplyEditData(data);
        RefreshImportUi();
    }
    /// <summary>
    /// Copies the stored values into the form. The driver is matched by its display text; with no
    /// match the current selection stays. Because Select emits no signal, the stored port is not
    /// replaced by the driver default. SSH fields load only when use_ssh is "True"; otherwise the
    /// panel is hidden and those fields keep whatever they held.
    /// </summary>
    private void ApplyEditData(Dictionary<string, string> data)
    {
        _editName.Text = data.GetValueOrDefault("name", "");
        _editHost.Text = data.GetValueOrDefault("host", "");
        _editPort.Text = data.GetValueOrDefault("port", "");
        _editUser.Text = data.GetValueOrDefault("user", "");
        _editPassword.Text = data.GetValueOrDefault("password", "");
        _checkSsl.ButtonPressed = data.GetValueOrDefault("ssl", "") == "True";

        string driverName = data.GetValueOrDefault("driver", "");
        for (int i = 0; i < _driverOption.ItemCount; i++) {
            if (_driverOption.GetItemText(i) == driverName) {
                _driverOption.Select(i);
                break;
            }
        }

        // Cargar datos SSH si existen
        if (data.ContainsKey("use_ssh") && data["use_ssh"] == "True")
        {
            // SetPressedNoSignal keeps OnCheckUseSshToggled from running, so loading a saved SSH
            // entry never triggers the plan check or the store redirect.
            _checkUseSsh.SetPressedNoSignal(true);
            _sshContainer.Visible = true;
            _editSshHost.Text = data.GetValueOrDefault("ssh_host", "");
            // An SSH entry without a stored port shows 22, the same value the tunnel code uses
            // when the field is empty.
            _editSshPort.Text = data.GetValueOrDefault("ssh_port", "22");
            _editSshUser.Text = data.GetValueOrDefault("ssh_user", "");
            _editSshPassword.Text = data.GetValueOrDefault("ssh_password", "");
            _selectedSshKeyPath = data.GetValueOrDefault("ssh_key_path", "");
            _lblSshKeyPath.Text = string.IsNullOrEmpty(_selectedSshKeyPath) ? "" : Path.GetFileName(_selectedSshKeyPath);
        }
        else
        {
            _checkUseSsh.SetPressedNoSignal(false);
            _sshContainer.Visible = false;
        }
    }

    /// <summary>
    /// Fills the form from the decrypted payload but leaves the name field alone, so the local name
    /// is kept. The driver is reset to index 0 first, so an unknown driver text ends up as MSSQL.
    /// Unlike ApplyEditData, every SSH field is overwritten even when use_ssh is false, and a
    /// missing SSH port becomes empty rather than 22.
    /// </summary>
    private void ApplyImportedConnectionData(Dictionary<string, string> importedData)
    {
        _driverOption.Select(0);

        string driverName = importedData.GetValueOrDefault("driver", "");
        for (int i = 0; i < _driverOption.ItemCount; i++)
        {
            if (_driverOption.GetItemText(i) == driverName)
            {
                _driverOption.Select(i);
                break;
            }
        }

        _editHost.Text = importedData.GetValueOrDefault("host", "");
        _editPort.Text = importedData.GetValueOrDefault("port", "");
        _editUser.Text = importedData.GetValueOrDefault("user", "");
        _editPassword.Text = importedData.GetValueOrDefault("password", "");
        _checkSsl.ButtonPressed = importedData.GetValueOrDefault("ssl", "False") == "True";

        _checkUseSsh.SetPressedNoSignal(importedData.GetValueOrDefault("use_ssh", "False") == "True");
        _sshContainer.Visible = _checkUseSsh.ButtonPressed;

        _editSshHost.Text = importedData.GetValueOrDefault("ssh_host", "");
        _editSshPort.Text = importedData.GetValueOrDefault("ssh_port", "");
        _editSshUser.Text = importedData.GetValueOrDefault("ssh_user", "");
        _editSshPassword.Text = importedData.GetValueOrDefault("ssh_password", "");
        _selectedSshKeyPath = importedData.GetValueOrDefault("ssh_key_path", "");
        _lblSshKeyPath.Text = string.IsNullOrEmpty(_selectedSshKeyPath) ? "" : Path.GetFileName(_selectedSshKeyPath);

        // Marking the entry configured means the next save writes "configured" as "True", and
        // RefreshImportUi stops offering the import.
        _isBackendOnlyConnection = false;
        _hasImportedConnectionData = true;
        _lblImportInstructions.Visible = false;
        _importButtonsHBox.Visible = true;
        _btnImportConnection.Disabled = true; // No permitir reimportar en esta sesión
        
        CallDeferred(nameof(RefreshScreenMinimumHeight));
    }


    /// <summary>
    /// Derives the import controls from state. The instructions and import button show only for a
    /// backend-only entry not yet imported. The approval row starts hidden until a pending poll
    /// finds a request. After an import, the button row stays visible but disabled. Backend-only
    /// entries stop any polling here, since only the import button starts result polling. A
    /// configured entry with a server id starts polling for requests from other devices.
    /// </summary>
    private void RefreshImportUi()
    {
        // Returns early when called before _Ready has resolved the nodes. SetEditData avoids that
        // path by deferring the data.
        if (_lblImportInstructions == null || _importButtonsHBox == null || _importApprovalHBox == null)
            return;

        bool showImport = _isBackendOnlyConnection && !_hasImportedConnectionData;

        _lblImportInstructions.Text = string.IsNullOrWhiteSpace(_backendDeviceName)
            ? Tr("KEY_IMPORT_CONNECTION_INSTRUCTIONS")
            : Tr("KEY_IMPORT_CONNECTION_INSTRUCTIONS") + "\n" + _backendDeviceName;
        _lblImportInstructions.Visible = showImport;
        _importButtonsHBox.Visible = showImport;
        _importApprovalHBox.Visible = false;

        if (_hasImportedConnectionData)
        {
            _lblImportInstructions.Visible = false;
            _importButtonsHBox.Visible = true;
            _btnImportConnection.Disabled = true;
        }

        if (_isBackendOnlyConnection)
        {
            if (showImport)
            {
                StopImportPolling();
            }

            CallDeferred(nameof(RefreshScreenMinimumHeight));
            return;
        }

        if (!string.IsNullOrWhiteSpace(_serverConnectionId))
        {
            StartImportPolling();
        }

        CallDeferred(nameof(RefreshScreenMinimumHeight));
    }

    /// <summary>
    /// Combines the OS name and device model, for example "Android" plus a model name. It
    /// identifies this device as requester_device on new requests and as origin_device when asking
    /// for pending ones.
    /// </summary>
    private string GetCurrentDeviceName()
    {
        return (OS.GetName() + " " + OS.GetModelName()).Trim();
    }

    /// <summary>
    /// Does nothing without the timer or a server connection id, since both pollers need that id.
    /// Calling Start on a running timer restarts its countdown.
    /// </summary>
    private void StartImportPolling()
    {
        if (_importPollTimer == null)
            return;

        if (string.IsNullOrWhiteSpace(_serverConnectionId))
            return;

        _importPollTimer.Start();
    }

    private void StopImportPolling()
    {
        if (_importPollTimer != null)
        {
            _importPollTimer.Stop();
        }
    }

    /// <summary>
    /// Each tick does one of two things. If this device has an outstanding request of its own, it
    /// checks that request's result. Otherwise, only a fully configured entry asks for other
    /// devices' requests. A backend-only entry with no active request does nothing.
    /// </summary>
    private async void OnImportPollTimerTimeout()
    {
        if (!string.IsNullOrWhiteSpace(_activeImportRequestId))
        {
            await PollImportResultAsync();
            return;
        }

        if (!_isBackendOnlyConnection)
        {
            await PollPendingImportRequestsAsync();
        }
    }
    /// <summary>
    /// The button is disabled right away to stop a second request. It is re-enabled only when
    /// creation fails, or later when PollImportResultAsync sees the request cancelled or expired.
    /// </summary>
    private async void OnBtnImportConnectionPressed()
    {
        if (string.IsNullOrWhiteSpace(_serverConnectionId))
            return;

        _btnImportConnection.Disabled = true;

        bool created = await CreateImportRequestAsync();

        if (created)
        {
            StartImportPolling();
        }
        else
        {
            _btnImportConnection.Disabled = false;
        }
    }

    /// <summary>
    /// Creates a new P-256 key pair for every request, disposing the previous one. Only the public
    /// half, as base64 SubjectPublicKeyInfo, is sent with the connection id and device name; the
    /// private half stays in memory for DecryptImportedPayload. It returns true only on a success
    /// status whose body has a non-empty request_id. Error statuses, a missing id and any exception
    /// all give false.
    /// </summary>
    private async Task<bool> CreateImportRequestAsync()
    {
        using HttpClient client = new();

        client.DefaultRequestHeaders.Add("Accept", "application/json");
        client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
        client.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);

        _importRequesterEcdh?.Dispose();
        _importRequesterEcdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        _importRequesterPrivateKeyId = Guid.NewGuid().ToString();

        string requesterPublicKey = Convert.ToBase64String(_importRequesterEcdh.ExportSubjectPublicKeyInfo());

        Dictionary<string, string> requestBody = new()
        {
            { "connection_id", _serverConnectionId },
            { "requester_device", GetCurrentDeviceName() },
            { "requester_public_key", requesterPublicKey }
        };

        string jsonBody = JsonSerializer.Serialize(requestBody);
        using StringContent content = new(jsonBody, Encoding.UTF8, "application/json");

        try
        {
            string targetUrl = "https://app-backend.example/api/connectionimport/request";
            HttpResponseMessage response = await client.PostAsync(targetUrl, content);
            string responseText = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                GD.PrintErr($"DBMASTER_IMPORT_REQUEST_ERROR status={(int)response.StatusCode} body={responseText}");
                return false;
            }

            using JsonDocument jsonDoc = JsonDocument.Parse(responseText);
            JsonElement root = jsonDoc.RootElement;

            // The returned id becomes _activeImportRequestId, which switches the timer's ticks
            // over to PollImportResultAsync.
            if (root.TryGetProperty("request_id", out JsonElement idElement))
            {
                _activeImportRequestId = idElement.GetString() ?? "";
                return !string.IsNullOrWhiteSpace(_activeImportRequestId);
            }
        }
        catch (Exception e)
        {
            GD.PrintErr("DBMASTER_IMPORT_REQUEST_EXCEPTION type=" + e.GetType().Name + " message=" + e.Message);
        }

        return false;
    }


    /// <summary>
    /// Asks the backend for import requests on this connection that are addressed to this device as
    /// origin. Only the first array element is handled; the pending fields are overwritten from it
    /// on every tick that finds one. Missing properties become empty strings, and an empty request
    /// id leaves the UI untouched. A valid request replaces the import buttons with the
    /// accept/cancel row.
    /// </summary>
    private async Task PollPendingImportRequestsAsync()
    {
        if (string.IsNullOrWhiteSpace(_serverConnectionId))
            return;

        using HttpClient client = new();
        client.DefaultRequestHeaders.Add("Accept", "application/json");
        client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
        client.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);

        try
        {
            string url = "https://app-backend.example/api/connectionimport/pending" +
                         $"?connection_id={Uri.EscapeDataString(_serverConnectionId)}" +
                         $"&origin_device={Uri.EscapeDataString(GetCurrentDeviceName())}";

            HttpResponseMessage response = await client.GetAsync(url);
            string responseText = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                GD.PrintErr($"DBMASTER_IMPORT_PENDING_ERROR status={(int)response.StatusCode} body={responseText}");
                return;
            }

            using JsonDocument jsonDoc = JsonDocument.Parse(responseText);
            JsonElement root = jsonDoc.RootElement;

            if (!root.TryGetProperty("requests", out JsonElement requests) ||
                requests.ValueKind != JsonValueKind.Array ||
                requests.GetArrayLength() == 0)
            {
                return;
            }

            JsonElement request = requests[0];

            _pendingImportRequestId = request.TryGetProperty("request_id", out JsonElement requestIdEl) ? requestIdEl.GetString() ?? "" : "";
            _pendingImportRequesterDevice = request.TryGetProperty("requester_device", out JsonElement requesterDeviceEl) ? requesterDeviceEl.GetString() ?? "" : "";
            _pendingImportRequesterPublicKey = request.TryGetProperty("requester_public_key", out JsonElement requesterPublicKeyEl) ? requesterPublicKeyEl.GetString() ?? "" : "";

            if (string.IsNullOrWhiteSpace(_pendingImportRequestId))
                return;

            _lblImportInstructions.Text = string.IsNullOrWhiteSpace(_pendingImportRequesterDevice)
                ? Tr("KEY_IMPORT_REQUEST_RECEIVED")
                : Tr("KEY_IMPORT_REQUEST_RECEIVED") + "\n" + _pendingImportRequesterDevice;

            _lblImportInstructions.Visible = true;
            _importButtonsHBox.Visible = false;
            _importApprovalHBox.Visible = true;
        }
        catch (Exception e)
        {
            GD.PrintErr("DBMASTER_IMPORT_PENDING_EXCEPTION type=" + e.GetType().Name + " message=" + e.Message);
        }
    }

    /// <summary>
    /// Both approval buttons are locked while the encrypted answer is sent. On success the row is
    /// hidden and the pending id cleared. On failure the row stays up with the same request, so the
    /// user can press Accept again.
    /// </summary>
    private async void OnBtnAcceptImportPressed()
    {
        if (string.IsNullOrWhiteSpace(_pendingImportRequestId))
            return;

        _btnAcceptImport.Disabled = true;
        _btnCancelImport.Disabled = true;

        bool accepted = await AcceptImportRequestAsync();

        if (accepted)
        {
            _importApprovalHBox.Visible = false;
            _lblImportInstructions.Visible = false;
            _pendingImportRequestId = "";
        }

        // Also after an accept: the next request is answered on this same open screen.
        _btnAcceptImport.Disabled = false;
        _btnCancelImport.Disabled = false;
    }

    /// <summary>
    /// The backend is told about the cancellation only when there is a request id. Either way the
    /// local prompt is cleared, and CancelImportRequestAsync swallows network errors, so the UI
    /// never waits on the server's answer.
    /// </summary>
    private async void OnBtnCancelImportPressed()
    {
        if (!string.IsNullOrWhiteSpace(_pendingImportRequestId))
        {
            await CancelImportRequestAsync();
        }

        _pendingImportRequestId = "";
        _importApprovalHBox.Visible = false;
        _lblImportInstructions.Visible = false;
    }


    /// <summary>
    /// Snapshot of the current form, passwords included, sent to an approved requester. The name is
    /// left out, so the receiver keeps its own. Main fields go as typed while SSH fields are
    /// trimmed, and the SSH values are included even when SSH is off.
    /// </summary>
    private Dictionary<string, string> BuildLocalConnectionPayload()
    {
        return new Dictionary<string, string>
        {
            { "driver", _driverOption.GetItemText(_driverOption.Selected) },
            { "host", _editHost.Text },
            { "port", _editPort.Text },
            { "user", _editUser.Text },
            { "password", _editPassword.Text },
            { "ssl", _checkSsl.ButtonPressed.ToString() },
            { "use_ssh", _checkUseSsh.ButtonPressed.ToString() },
            { "ssh_host", _editSshHost.Text.Trim() },
            { "ssh_port", _editSshPort.Text.Trim() },
            { "ssh_user", _editSshUser.Text.Trim() },
            { "ssh_password", _editSshPassword.Text.Trim() },
            { "ssh_key_path", _selectedSshKeyPath }
        };
    }

    /// <summary>
    /// Sender side of the import envelope. It loads the requester's public key, whose curve comes
    /// from the SubjectPublicKeyInfo, and makes a one-time P-256 pair. It derives key material from
    /// the two and hashes it with SHA-256 to get the 32-byte AES-256 key. The payload JSON is
    /// sealed with AES-GCM under a random 12-byte nonce with a 16-byte tag. The ephemeral public
    /// key travels in the envelope so the requester can derive the same key; DecryptImportedPayload
    /// repeats these steps in mirror order.
    /// </summary>
    private string EncryptImportPayloadForRequester(Dictionary<string, string> payload, string requesterPublicKeyBase64)
    {
        byte[] requesterPublicKeyBytes = Convert.FromBase64String(requesterPublicKeyBase64);

        using ECDiffieHellman requesterEcdh = ECDiffieHellman.Create();
        requesterEcdh.ImportSubjectPublicKeyInfo(requesterPublicKeyBytes, out _);

        using ECDiffieHellman localEphemeralEcdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        byte[] aesKeyBytes = localEphemeralEcdh.DeriveKeyMaterial(requesterEcdh.PublicKey);
        aesKeyBytes = SHA256.HashData(aesKeyBytes);

        byte[] nonce = RandomNumberGenerator.GetBytes(12);
        string payloadJson = JsonSerializer.Serialize(payload);
        byte[] plainBytes = Encoding.UTF8.GetBytes(payloadJson);
        // In GCM the ciphertext has exactly the plaintext's length, and the tag is stored
        // separately.
        byte[] cipherBytes = new byte[plainBytes.Length];
        byte[] tag = new byte[16];

        using (var aesGcm = new AesGcm(aesKeyBytes, 16))
        {
            aesGcm.Encrypt(nonce, plainBytes, cipherBytes, tag);
        }

        // Every binary value is base64 text. The algorithm label is the exact string
        // DecryptImportedPayload requires.
        Dictionary<string, string> envelope = new()
        {
            { "version", "1" },
            { "algorithm", "ECDH-P256-AES-256-GCM" },
            { "origin_public_key", Convert.ToBase64String(localEphemeralEcdh.ExportSubjectPublicKeyInfo()) },
            { "nonce", Convert.ToBase64String(nonce) },
            { "tag", Convert.ToBase64String(tag) },
            { "ciphertext", Convert.ToBase64String(cipherBytes) }
        };

        return JsonSerializer.Serialize(envelope);
    }

    /// <summary>
    /// Needs the key pair made by CreateImportRequestAsync and throws if it is gone. It rejects any
    /// algorithm label other than the one the sender writes. GetProperty throws when a field is
    /// missing, and AES-GCM Decrypt throws when the tag does not verify, for example under a
    /// different key pair or altered bytes. The caller logs these and retries on the next tick. A
    /// JSON null payload yields an empty dictionary.
    /// </summary>
    private Dictionary<string, string> DecryptImportedPayload(string encryptedPayload)
    {
        if (_importRequesterEcdh == null)
        {
            throw new InvalidOperationException("Import private key is not available.");
        }

        using JsonDocument jsonDoc = JsonDocument.Parse(encryptedPayload);
        JsonElement envelope = jsonDoc.RootElement;

        string algorithm = envelope.TryGetProperty("algorithm", out JsonElement algorithmElement) ? algorithmElement.GetString() ?? "" : "";
        if (algorithm != "ECDH-P256-AES-256-GCM")
        {
            throw new InvalidOperationException("Unsupported import payload algorithm.");
        }

        string originPublicKey = envelope.GetProperty("origin_public_key").GetString() ?? "";
        string nonce = envelope.GetProperty("nonce").GetString() ?? "";
        string tag = envelope.GetProperty("tag").GetString() ?? "";
        string ciphertext = envelope.GetProperty("ciphertext").GetString() ?? "";

        byte[] originPublicKeyBytes = Convert.FromBase64String(originPublicKey);
        byte[] nonceBytes = Convert.FromBase64String(nonce);
        byte[] tagBytes = Convert.FromBase64String(tag);
        byte[] cipherBytes = Convert.FromBase64String(ciphertext);
        byte[] plainBytes = new byte[cipherBytes.Length];

        using ECDiffieHellman originEcdh = ECDiffieHellman.Create();
        originEcdh.ImportSubjectPublicKeyInfo(originPublicKeyBytes, out _);

        // Requester private key plus sender public key gives the same shared secret the sender
        // derived. The extra SHA-256 step must match the sender's exactly or the tag check fails.
        byte[] aesKeyBytes = _importRequesterEcdh.DeriveKeyMaterial(originEcdh.PublicKey);
        aesKeyBytes = SHA256.HashData(aesKeyBytes);

        using (var aesGcm = new AesGcm(aesKeyBytes, 16))
        {
            aesGcm.Decrypt(nonceBytes, cipherBytes, tagBytes, plainBytes);
        }

        string payloadJson = Encoding.UTF8.GetString(plainBytes);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(payloadJson) ?? new Dictionary<string, string>();
    }

    /// <summary>
    /// Encrypts before any network work, so a public key that cannot be decoded or imported returns
    /// false without contacting the backend. The request id and envelope are then posted, and any
    /// 2xx status counts as accepted.
    /// </summary>
    private async Task<bool> AcceptImportRequestAsync()
    {
        using HttpClient client = new();

        client.DefaultRequestHeaders.Add("Accept", "application/json");
        client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
        client.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);

        string encryptedPayload;

        try
        {
            encryptedPayload = EncryptImportPayloadForRequester(
                BuildLocalConnectionPayload(),
                _pendingImportRequesterPublicKey
            );
        }
        catch (Exception e)
        {
            GD.PrintErr("DBMASTER_IMPORT_ENCRYPT_EXCEPTION type=" + e.GetType().Name + " message=" + e.Message);
            return false;
        }

        Dictionary<string, string> body = new()
        {
            { "request_id", _pendingImportRequestId },
            { "encrypted_payload", encryptedPayload }
        };

        string jsonBody = JsonSerializer.Serialize(body);
        using StringContent content = new(jsonBody, Encoding.UTF8, "application/json");

        try
        {
            string targetUrl = "https://app-backend.example/api/connectionimport/accept";
            HttpResponseMessage response = await client.PostAsync(targetUrl, content);
            string responseText = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                GD.PrintErr($"DBMASTER_IMPORT_ACCEPT_ERROR status={(int)response.StatusCode} body={responseText}");
                return false;
            }

            return true;
        }
        catch (Exception e)
        {
            GD.PrintErr("DBMASTER_IMPORT_ACCEPT_EXCEPTION type=" + e.GetType().Name + " message=" + e.Message);
        }

        return false;
    }

    /// <summary>
    /// Fire-and-forget cancellation. The response status is not read, and exceptions are only
    /// logged.
    /// </summary>
    private async Task CancelImportRequestAsync()
    {
        using HttpClient client = new();

        client.DefaultRequestHeaders.Add("Accept", "application/json");
        client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
        client.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);

        Dictionary<string, string> body = new()
        {
            { "request_id", _pendingImportRequestId }
        };

        string jsonBody = JsonSerializer.Serialize(body);
        using StringContent content = new(jsonBody, Encoding.UTF8, "application/json");

        try
        {
            string targetUrl = "https://app-backend.example/api/connectionimport/cancel";
            await client.PostAsync(targetUrl, content);
        }
        catch (Exception e)
        {
            GD.PrintErr("DBMASTER_IMPORT_CANCEL_EXCEPTION type=" + e.GetType().Name + " message=" + e.Message);
        }
    }
    /// <summary>
    /// Checks this device's own request. "pending" waits for the next tick. "cancelled" or
    /// "expired" stops polling, drops the id and key pair, and re-enables the import button. Any
    /// other status except "accepted" is ignored and polled again. "accepted" with a payload is
    /// decrypted and applied, and only then is the request state cleared.
    /// </summary>
    private async Task PollImportResultAsync()
    {
        if (string.IsNullOrWhiteSpace(_activeImportRequestId))
            return;

        using HttpClient client = new();

        client.DefaultRequestHeaders.Add("Accept", "application/json");
        client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
        client.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);

        try
        {
            string url = "https://app-backend.example/api/connectionimport/result/" + Uri.EscapeDataString(_activeImportRequestId);
            HttpResponseMessage response = await client.GetAsync(url);
            string responseText = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                GD.PrintErr($"DBMASTER_IMPORT_RESULT_ERROR status={(int)response.StatusCode} body={responseText}");
                return;
            }

            using JsonDocument jsonDoc = JsonDocument.Parse(responseText);
            JsonElement root = jsonDoc.RootElement;

            if (!root.TryGetProperty("request", out JsonElement requestElement))
            {
                return;
            }

            string status = requestElement.TryGetProperty("status", out JsonElement statusElement) ? statusElement.GetString() ?? "" : "";

            if (status == "pending")
            {
                return;
            }

            if (status == "cancelled" || status == "expired")
            {
                StopImportPolling();
                _activeImportRequestId = "";
                _importRequesterEcdh?.Dispose();
                _importRequesterEcdh = null;
                _importRequesterPrivateKeyId = "";
                _btnImportConnection.Disabled = false;
                return;
            }

            if (status != "accepted")
            {
                return;
            }

            string encryptedPayload = requestElement.TryGetProperty("encrypted_payload", out JsonElement payloadElement)
                ? payloadElement.GetString() ?? ""
                : "";

            if (string.IsNullOrWhiteSpace(encryptedPayload))
            {
                return;
            }

            // A decrypt or apply failure returns before the cleanup below, so polling continues
            // with the same key pair and the next tick tries the payload again.
            try
            {
                Dictionary<string, string> importedData = DecryptImportedPayload(encryptedPayload);
                ApplyImportedConnectionData(importedData);
            }
            catch (Exception e)
            {
                GD.PrintErr("DBMASTER_IMPORT_DECRYPT_EXCEPTION type=" + e.GetType().Name + " message=" + e.Message);
                return;
            }

            // Stopping the timer here matters: ApplyImportedConnectionData has made the entry
            // configured, so a further tick would start looking for pending requests on this
            // screen.
            StopImportPolling();
            _activeImportRequestId = "";
            _importRequesterEcdh?.Dispose();
            _importRequesterEcdh = null;
            _importRequesterPrivateKeyId = "";
        }
        catch (Exception e)
        {
            GD.PrintErr("DBMASTER_IMPORT_RESULT_EXCEPTION type=" + e.GetType().Name + " message=" + e.Message);
        }
    }

    /// <summary>
    /// Receives the item index, not its id. Every driver change by the user overwrites the port
    /// with that driver's default. Loading edit or import data uses Select, which emits no signal,
    /// so stored ports survive.
    /// </summary>
    private void OnDriverSelected(long index)
    {
        switch (index)
        {
            case 0: _editPort.Text = "1433"; break; // MsSql
            case 1: _editPort.Text = "3306"; break; // MySQL
            case 2: _editPort.Text = "5432"; break; // PostgreSQL
            case 3: _editPort.Text = "1521"; break; // Oracle
        }
    }

    /// <summary>
    /// When a TextInputAssistant autoload exists, it toggles the field and returns whether the text
    /// is now hidden. Otherwise the Secret flag is flipped here. Either way the glyph follows the
    /// resulting masked or shown state.
    /// </summary>
    private async void OnBtnEyePressed()
    {
        TextInputAssistant assistant = GetNodeOrNull<TextInputAssistant>("/root/TextInputAssistant");
        bool isSecret = assistant != null
            ? await assistant.TogglePasswordVisibilityAsync(_editPassword)
            : !_editPassword.Secret;

        if (assistant == null)
        {
            _editPassword.Secret = isSecret;
        }

        _btnEye.Text = isSecret ? "\uF06E" : "\uF070";
    }

    /// <summary>
    /// Same toggle as OnBtnEyePressed, applied to the SSH password field and its own eye button.
    /// </summary>
    private async void OnBtnSshEyePressed()
    {
        TextInputAssistant assistant = GetNodeOrNull<TextInputAssistant>("/root/TextInputAssistant");
        bool isSecret = assistant != null
            ? await assistant.TogglePasswordVisibilityAsync(_editSshPassword)
            : !_editSshPassword.Secret;

        if (assistant == null)
        {
            _editSshPassword.Secret = isSecret;
        }

        _btnSshEye.Text = isSecret ? "\uF06E" : "\uF070";
    }

    // --- SSH TOGGLE ---
    private void OnCheckUseSshToggled(bool toggledOn)
    {
        // Turning SSH on without a medium or full plan is undone with SetPressedNoSignal, which
        // avoids re-entering this handler. The user is then sent to the store: through MainScreen
        // when it sits at /root, otherwise by switching scenes. Turning SSH off is always allowed.
        if (toggledOn && !HasMediumPlan())
        {
            _checkUseSsh.SetPressedNoSignal(false);
            _sshContainer.Visible = false;

            MainScreen mainScreen = GetNodeOrNull<MainScreen>("/root/MainScreen");

            if (mainScreen != null)
            {
                mainScreen.OpenStoreFromConnection(this);
            }
            else
            {
                GetTree().ChangeSceneToFile("res://StoreScreen.tscn");
            }

            CallDeferred(nameof(RefreshScreenMinimumHeight));
            return;
        }

        _sshContainer.Visible = toggledOn;
        CallDeferred(nameof(RefreshScreenMinimumHeight));
    }
    // --- TEST DE CONEXIÓN ---
    private async void OnBtnTestPressed()
    {
        // The same checks as saving. A selected id of 0 or less catches an empty selection, text
        // fields only need to be non-empty, and the port must parse as a positive integer. With
        // SSH on, host and user are required, while the SSH port may stay empty (then 22 is used)
        // but must be a positive integer if given.
        if (_driverOption.GetSelectedId() <= 0 || string.IsNullOrEmpty(_editHost.Text) || string.IsNullOrEmpty(_editPort.Text) || string.IsNullOrEmpty(_editUser.Text) || string.IsNullOrEmpty(_editPassword.Text))
        {
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_CONNECTION_REQUIRED_FIELDS"), "info");
            return;
        }

if (!int.TryParse(_editPort.Text.Trim(), out int testPortValue) || testPortValue <= 0)
{
    GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_CONNECTION_REQUIRED_FIELDS"), "warning");
    return;
}

if (_checkUseSsh.ButtonPressed)
{
    if (string.IsNullOrWhiteSpace(_editSshHost.Text) || string.IsNullOrWhiteSpace(_editSshUser.Text))
    {
        GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_CONNECTION_REQUIRED_FIELDS"), "warning");
        return;
    }

    if (!string.IsNullOrWhiteSpace(_editSshPort.Text))
    {
        if (!int.TryParse(_editSshPort.Text.Trim(), out int testSshPortValue) || testSshPortValue <= 0)
        {
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_CONNECTION_REQUIRED_FIELDS"), "warning");
            return;
        }
    }
}

        GetNode<LoadingLayer>("/root/LoadingLayer").ShowLoader();
// The 100 ms await hands control back to the engine loop before the connection work starts, so the
// loader can appear first.
await Task.Delay(100);

        // The item id, not the index, picks the test below: 1 is MSSQL, 2 is MySQL, and 3 and 4
        // reach the not-supported branch.
        int driver = _driverOption.GetSelectedId();
        string host = _editHost.Text.Trim();
        string port = _editPort.Text.Trim();
        string user = _editUser.Text.Trim();
        string pass = _editPassword.Text.Trim();

        LogConnectionDebug("TEST_START", new Dictionary<string, string>
        {
            ["driver"] = _driverOption.GetItemText(_driverOption.Selected),
            ["host"] = host,
            ["port"] = port,
            ["user"] = user,
            ["ssl"] = _checkSsl.ButtonPressed.ToString(),
            ["use_ssh"] = _checkUseSsh.ButtonPressed.ToString(),
            ["ssh_host"] = _checkUseSsh.ButtonPressed ? _editSshHost.Text.Trim() : "",
            ["ssh_port"] = _checkUseSsh.ButtonPressed ? _editSshPort.Text.Trim() : "",
            ["ssh_user"] = _checkUseSsh.ButtonPressed ? _editSshUser.Text.Trim() : "",
            ["ssh_key_path"] = _selectedSshKeyPath
        });
        
        // INTERCEPTACIÓN SSH
        bool useSsh = _checkUseSsh.ButtonPressed;
        string sshHost = useSsh ? _editSshHost.Text.Trim() : "";
        string originalDbHost = host;
        string targetDbHost = (useSsh && originalDbHost == sshHost) ? "127.0.0.1" : originalDbHost;

        // Por ahora solo soportamos que la BD se alcance desde el servidor SSH,
        // es decir: host/IP de BD igual a host/IP SSH.
        if (useSsh && !originalDbHost.Equals(sshHost, StringComparison.OrdinalIgnoreCase))
        {
            GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(
                Tr("KEY_SSH_DB_HOST_MUST_MATCH"),
                "warning"
            );
            return;
        }

        // On Android, SSH and any ".local" host name can only be reached through the native proxy
        // plugin.
        bool mustUseAndroidPlugin =
            OS.GetName() == "Android" &&
            (useSsh || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) || sshHost.EndsWith(".local", StringComparison.OrdinalIgnoreCase));
            
        // This block prepares an indirect route. On Android the plugin handles both SSH and
        // ".local" hosts. On desktop only SSH opens a tunnel, and a ".local" host without SSH
        // falls through to a direct connection.
        if (useSsh || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase) || sshHost.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
        {
            // The plan is checked again here because a stored entry can have SSH on without
            // passing through the toggle handler.
            if (useSsh && !HasMediumPlan())
            {
                GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();

                MainScreen mainScreen = GetNodeOrNull<MainScreen>("/root/MainScreen");

                if (mainScreen != null)
                {
                    mainScreen.OpenStoreFromConnection(this);
                }
                else
                {
                    GetTree().ChangeSceneToFile("res://StoreScreen.tscn");
                }

                return;
            }
            // An empty SSH port means 22. The earlier validation makes any non-empty value a
            // positive integer. 50000 is the fixed local port the Android proxy listens on.
            int sshPort = (useSsh && !string.IsNullOrWhiteSpace(_editSshPort.Text)) ? int.Parse(_editSshPort.Text.Trim()) : 22;
            int testPort = 50000;

            LogConnectionDebug(
                "PLUGIN_REQUIRED_CHECK",
                null,
                $"mustUseAndroidPlugin={mustUseAndroidPlugin} " +
                $"hasPlugin={Engine.HasSingleton("ConnectionProxyPlugin")} " +
                $"os={OS.GetName()} host={host} useSsh={useSsh}"
            );

            var singletons = Engine.GetSingletonList();
            string singletonList = string.Join(", ", singletons);
            LogConnectionDebug("ANDROID_SINGLETON_LIST", null, singletonList);

            // Stops before trying anything when Android needs the plugin but the singleton is not
            // registered.
            if (mustUseAndroidPlugin && !Engine.HasSingleton("ConnectionProxyPlugin"))
            {
                GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();
                LogConnectionDebug("ANDROID_PLUGIN_NOT_FOUND", null, "ConnectionProxyPlugin singleton was not found. Direct connection cancelled.");

                GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(
                    Tr("KEY_CHECK_INTERNET_CONNECTION"),
                    "info"
                );
                return;
            }

            if (OS.GetName() == "Android" && Engine.HasSingleton("ConnectionProxyPlugin")) 
            {
                GodotObject plugin = Engine.GetSingleton("ConnectionProxyPlugin");
                try
                {  
                    string sshUser = useSsh ? _editSshUser.Text.Trim() : "";
                    string currentProxyHost = useSsh
                        ? $"ssh_{sshUser}_{sshHost}_{sshPort}_{targetDbHost}_{port}_{testPort}"
                        : $"mdns_{host}_{port}_{testPort}";

                    // Detener cualquier túnel previo residual
                    SessionManager.Instance.CurrentActiveProxyHost = "";
                    // Any proxy left from an earlier test is closed and the session key cleared
                    // before a new one starts on the same local port.
                    plugin.Call("stop_connection");

                    LogConnectionDebug(
                        "ANDROID_PLUGIN_START",
                        null,
                        $"useSsh={useSsh} sshHost={sshHost} sshPort={sshPort} " +
                        $"targetDbHost={targetDbHost} targetDbPort={port} localPort={testPort}"
                    );

                    // Verificar carga real del plugin
                    string plugPing = plugin.Call("ping").ToString().Trim();
                    LogConnectionDebug("ANDROID_PLUGIN_PING", null, "ping=" + plugPing);

                    if (plugPing != "PONG_CONNECTION_PROXY_PLUGIN")
                    {
                        GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();

                        string pingErrorMsg = "PLUGIN_METHOD_NOT_EXPOSED_OR_OLD_AAR ping='" + plugPing + "'";

                        _ = ErrorReporter.ReportAsync(
                            "DBMaster Android Plugin Ping Error",
                            pingErrorMsg,
                            new Dictionary<string, object>
                            {
                                ["screen"] = "ConnectionScreen",
                                ["action"] = "ANDROID_PLUGIN_PING_FAILED",
                                ["os"] = OS.GetName(),
                                ["model"] = OS.GetModelName()
                            }
                        );

                        GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_CHECK_INTERNET_CONNECTION"), "info");
                        return;
                    }

                    // The argument order must match the plugin method: SSH flag, SSH host, port,
                    // user, password, key path, then database host, database port and local port.
                    // When the call returns empty text, the code falls back to the plugin's last
                    // result, then its last error, then a fixed label, so the check below always
                    // has text to inspect.
                    string response = plugin.Call(
                        "start_connection",
                        useSsh,
                        sshHost,
                        sshPort,
                        sshUser,
                        useSsh ? _editSshPassword.Text.Trim() : "",
                        useSsh ? _selectedSshKeyPath : "",
                        targetDbHost,
                        int.Parse(port),
                        testPort
                    ).ToString().Trim();

                    if (string.IsNullOrWhiteSpace(response))
                    {
                        string lastResult = plugin.Call("get_last_result").ToString().Trim();
                        string lastError = plugin.Call("get_last_error").ToString().Trim();

                        if (!string.IsNullOrWhiteSpace(lastResult))
                            response = lastResult;
                        else if (!string.IsNullOrWhiteSpace(lastError))
                            response = lastError;
                        else
                            response = "EMPTY_RESPONSE_FROM_ANDROID_PLUGIN";
                    }

                    LogConnectionDebug("ANDROID_PLUGIN_RESPONSE", null, "response=" + response);

                    // Only a reply starting with "OK" counts as success. On any other reply the
                    // proxy is stopped and the session key cleared before the error is reported
                    // and the alert shown.
                    if (!response.StartsWith("OK"))
                    {
                        SessionManager.Instance.CurrentActiveProxyHost = "";
                        plugin.Call("stop_connection");

                        GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();

                        _ = ErrorReporter.ReportAsync(
                            "DBMaster Android SSH Java Error: " + response,
                            response,
                            new Dictionary<string, object>
                            {
                                ["screen"] = "ConnectionScreen",
                                ["action"] = "ANDROID_PLUGIN_RESPONSE_NOT_OK",
                                ["use_ssh"] = useSsh,
                                ["ssh_host"] = sshHost,
                                ["ssh_port"] = sshPort,
                                ["target_db_host"] = targetDbHost,
                                ["target_db_port"] = port,
                                ["local_port"] = testPort,
                                ["os"] = OS.GetName(),
                                ["model"] = OS.GetModelName()
                            }
                        );

                        GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_CHECK_INTERNET_CONNECTION"), "info");
                        return;
                    }

                    SessionManager.Instance.CurrentActiveProxyHost = currentProxyHost;

                    // Esperar a que el túnel SSH/ProxyServer nativo Java se estabilice antes de testear puertos locales
                    await Task.Delay(250); 

                    if (useSsh || originalDbHost.EndsWith(".local", StringComparison.OrdinalIgnoreCase) 
                        || targetDbHost.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
                    {
                        host = "127.0.0.1";
                        port = testPort.ToString();

                        LogConnectionDebug(
                            "ANDROID_PLUGIN_MAPPED_LOCALHOST",
                            null,
                            $"originalHost={originalDbHost} targetDbHost={targetDbHost} mappedHost={host} mappedPort={port}"
                        );
                    }
                    else
                    {
                        LogConnectionDebug("ANDROID_PLUGIN_NO_MAPPING", null, "host=" + host + " port=" + port);
                    }
                }
catch (Exception ex)
                {
                    GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();

                    _ = ErrorReporter.ReportExceptionAsync(
                        "DBMaster Android SSH Plugin Exception: " + ex.GetType().Name,
                        ex,
                        new Dictionary<string, object>
                        {
                            ["screen"] = "ConnectionScreen",
                            ["action"] = "ANDROID_PLUGIN_EXCEPTION",
                            ["use_ssh"] = useSsh,
                            ["ssh_host"] = sshHost,
                            ["ssh_port"] = sshPort,
                            ["target_db_host"] = targetDbHost,
                            ["target_db_port"] = port,
                            ["local_port"] = testPort,
                            ["os"] = OS.GetName(),
                            ["model"] = OS.GetModelName()
                        }
                    );
                    
                    GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_CHECK_INTERNET_CONNECTION"), "info");
                    return;
                }
            }
            else if ((OS.GetName() == "Windows" || OS.GetName() == "macOS" || OS.GetName() == "Linux") && useSsh)
            {
                try
                {
                    int localPort = SshTunnelManager.StartTunnel(
                        sshHost,
                        sshPort,
                        _editSshUser.Text.Trim(),
                        _editSshPassword.Text.Trim(),
                        _selectedSshKeyPath,
                        targetDbHost,
                        int.Parse(port)
                    );

                    host = "127.0.0.1";
                    port = localPort.ToString();
                }
                catch (Exception ex)
                {
                    GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();

                    _ = ErrorReporter.ReportExceptionAsync(
                        "DBMaster SSH PC Exception: " + ex.GetType().Name,
                        ex,
                        new Dictionary<string, object>
                        {
                            ["screen"] = "ConnectionScreen",
                            ["action"] = "DESKTOP_SSH_EXCEPTION",
                            ["ssh_host"] = sshHost,
                            ["ssh_port"] = sshPort,
                            ["target_db_host"] = host,
                            ["target_db_port"] = port,
                            ["os"] = OS.GetName(),
                            ["model"] = OS.GetModelName(),
                            ["ssh_key"] = string.IsNullOrWhiteSpace(_selectedSshKeyPath) ? "NO" : "YES"
                        }
                    );
                    
                    GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_CHECK_INTERNET_CONNECTION"), "info");
                    return;
                }
            }
        }

        // PRUEBA DE LA BD
        try
        {
            // The route opened above, if any, stays up after a successful test; _ExitTree closes
            // it when the screen goes away. PostgreSQL and Oracle ids only get a not-supported
            // warning.
            if (driver == 1) // MSSQL
            {
                LogConnectionDebug("MSSQL_TEST_OPEN", null, $"host={host} port={port} user={user}");
await TestMssqlConnectionAsync(host, port, user, pass, _checkSsl.ButtonPressed);
                GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_CONNECTION_SUCCESS"), "success");
                LogConnectionDebug("TEST_SUCCESS", null, $"driver={driver} host={host} port={port}");
            }
            else if (driver == 2) // MySQL
            {
                LogConnectionDebug("MYSQL_TEST_OPEN", null, $"host={host} port={port} user={user}");
await TestMysqlConnectionAsync(host, port, user, pass, _checkSsl.ButtonPressed);
                GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_CONNECTION_SUCCESS"), "success");
                LogConnectionDebug("TEST_SUCCESS", null, $"driver={driver} host={host} port={port}");
            }
            else
            {
                GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_DRIVER_NOT_SUPPORTED"), "warning");
            }
        }
        catch (Exception ex)
        {
            // On failure the tunnel or proxy is torn down and the session key cleared before the
            // error is reported, so a broken route is not left behind.
            SessionManager.Instance.CurrentActiveProxyHost = "";

            if (OS.GetName() == "Android" && Engine.HasSingleton("ConnectionProxyPlugin")) 
                Engine.GetSingleton("ConnectionProxyPlugin").Call("stop_connection");
            else if (OS.GetName() == "Windows" || OS.GetName() == "macOS" || OS.GetName() == "Linux")
                SshTunnelManager.StopTunnel();

            GD.PrintErr($"DBMASTER_CONN [ConnectionScreen] TEST_ERROR type={ex.GetType().Name} message={ex.Message} stack={ex.StackTrace}");

            _ = ErrorReporter.ReportExceptionAsync(
                "DBMaster Connection Test Error: " + ex.GetType().Name,
                ex,
                new Dictionary<string, object>
                {
                    ["screen"] = "ConnectionScreen",
                    ["action"] = "TEST_CONNECTION",
                    ["driver"] = _driverOption.GetItemText(_driverOption.Selected),
                    ["host"] = host,
                    ["port"] = port,
                    ["user"] = user,
                    ["ssl"] = _checkSsl.ButtonPressed,
                    ["use_ssh"] = useSsh,
                    ["ssh_host"] = sshHost,
                    ["ssh_port"] = useSsh ? _editSshPort.Text.Trim() : "",
                    ["ssh_user"] = useSsh ? _editSshUser.Text.Trim() : "",
                    ["ssh_key"] = string.IsNullOrWhiteSpace(_selectedSshKeyPath) ? "NO" : "YES",
                    ["os"] = OS.GetName(),
                    ["model"] = OS.GetModelName()
                }
            );

            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_CHECK_INTERNET_CONNECTION"), "info");
        }
        finally
        {
            // Covers only the try above. The earlier early returns sit outside it and hide the
            // loader themselves.
            GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();
        }
    }

    private async Task TestMssqlConnectionAsync(string host, string port, string user, string pass, bool useSsl)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = $"{host},{port}",
            UserID = user,
            Password = pass,
            Encrypt = useSsl ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
            TrustServerCertificate = !useSsl,
            ConnectTimeout = 10
        };
        using var connection = new SqlConnection(builder.ConnectionString);
        await connection.OpenAsync();
    }

    private async Task TestMysqlConnectionAsync(string host, string port, string user, string pass, bool useSsl)
    {
        var builder = new MySqlConnectionStringBuilder
        {
            Server = host,
            UserID = user,
            Password = pass,
            SslMode = useSsl ? MySqlSslMode.Required : MySqlSslMode.None,
            ConnectionTimeout = 10
        };
        // MySqlConnector usa la propiedad Port.
        if (uint.TryParse(port, out uint p)) builder.Port = p;

        using var connection = new MySqlConnection(builder.ConnectionString);
        await connection.OpenAsync();
    }
    // --- GUARDAR Y COMPROBAR CONEXIÓN EN LOCAL ---
    private bool LocalConnectionNameExists(string connectionName)
    {
        // Returns false when the file does not exist yet. Otherwise it reads the whole list and
        // compares names without regard to case, so "Prod" matches "prod". Entries without a
        // "name" key are ignored.
        if (!FileAccess.FileExists(ConnectionsPath))
            return false;

        using var file = FileAccess.Open(ConnectionsPath, FileAccess.ModeFlags.Read);

        List<Dictionary<string, string>> existingConnections =
            JsonSerializer.Deserialize<List<Dictionary<string, string>>>(file.GetAsText())
            ?? new List<Dictionary<string, string>>();

        return existingConnections.Exists(c =>
            c.ContainsKey("name") &&
            c["name"].Equals(connectionName, StringComparison.OrdinalIgnoreCase));
    }
    /// <summary>
    /// Any locale starting with "en", such as en_US, sends "en"; every other locale sends "es".
    /// </summary>
    private string GetApiLanguage()
    {
        string locale = TranslationServer.GetLocale().ToLower();

        if (locale.StartsWith("en"))
            return "en";

        return "es";
    }

    /// <summary>
    /// Prefers a top-level "message" string. Failing that, it returns the first string of the first
    /// non-empty array under "errors". Text that is not JSON, or an "errors" value that is not an
    /// object, throws inside the try and ends as an empty string, so callers fall back to a
    /// translated message.
    /// </summary>
    private string ExtractApiMessage(string responseText)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(responseText);
            JsonElement root = doc.RootElement;

            if (root.TryGetProperty("message", out JsonElement message))
                return message.GetString() ?? "";

            if (root.TryGetProperty("errors", out JsonElement errors))
            {
                foreach (JsonProperty property in errors.EnumerateObject())
                {
                    if (property.Value.ValueKind == JsonValueKind.Array && property.Value.GetArrayLength() > 0)
                        return property.Value[0].GetString() ?? "";
                }
            }
        }
        catch
        {
            // Si no viene JSON válido, dejamos que el código use KEY_ERROR_GENERAL.
        }

        return "";
    }
    /// <summary>
    /// Runs the same field checks as the test, then registers the entry with the backend before
    /// writing anything locally. Only the name and device go to the server; host, credentials and
    /// SSH data stay in the local file. An empty name falls back to the host text.
    /// </summary>
    private async void OnBtnSavePressed()
    {
        // 1. Validar que los campos requeridos básicos no estén vacíos
        if (_driverOption.GetSelectedId() <= 0 || string.IsNullOrEmpty(_editHost.Text) || string.IsNullOrEmpty(_editPort.Text) || string.IsNullOrEmpty(_editUser.Text) || string.IsNullOrEmpty(_editPassword.Text))
        {
            ShowAppAlert(Tr("KEY_CONNECTION_REQUIRED_FIELDS"), "warning");
            return;
        }

        if (!int.TryParse(_editPort.Text.Trim(), out int portValue) || portValue <= 0)
        {
            ShowAppAlert(Tr("KEY_CONNECTION_REQUIRED_FIELDS"), "warning");
            return;
        }

        // 2. Validar campos obligatorios específicos cuando SSH está activo
        if (_checkUseSsh.ButtonPressed)
        {
            if (string.IsNullOrWhiteSpace(_editSshHost.Text) || string.IsNullOrWhiteSpace(_editSshUser.Text))
            {
                ShowAppAlert(Tr("KEY_CONNECTION_REQUIRED_FIELDS"), "warning");
                return;
            }

            if (!string.IsNullOrWhiteSpace(_editSshPort.Text))
            {
                if (!int.TryParse(_editSshPort.Text.Trim(), out int sshPortValue) || sshPortValue <= 0)
                {
                    ShowAppAlert(Tr("KEY_CONNECTION_REQUIRED_FIELDS"), "warning");
                    return;
                }
            }
        }

        GetNode<LoadingLayer>("/root/LoadingLayer").ShowLoader();

        string deviceName = (OS.GetName() + " " + OS.GetModelName()).Trim();
        
        Dictionary<string, string> connectionData = new Dictionary<string, string>
        {
            { "connection_name", string.IsNullOrEmpty(_editName.Text) ? _editHost.Text : _editName.Text },
            { "device", deviceName }
        };

        string connectionName = string.IsNullOrEmpty(_editName.Text)
            ? _editHost.Text.Trim()
            : _editName.Text.Trim();

        // The duplicate check applies only to new entries, so an edit may keep its own name.
        if (!_isEditing && LocalConnectionNameExists(connectionName))
        {
            ShowAppAlert(Tr("KEY_CONNECTION_NAME_EXISTS"), "warning");
            GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();
            return;
        }

        if (_isEditing)
        {
            // The backend uses original_name to find the record being renamed or re-saved.
            connectionData.Add("original_name", _originalName);
        }

        string jsonBody = JsonSerializer.Serialize(connectionData);
        using HttpClient client = new HttpClient();

        client.DefaultRequestHeaders.Add("Accept", "application/json");
        client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
        client.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);

        using StringContent content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        try
        {
            string targetUrl = "https://app-backend.example/api/connectioncreate";

            HttpResponseMessage response = await client.PostAsync(targetUrl, content);
            string responseText = await response.Content.ReadAsStringAsync();

            // Only 201 Created counts as success; any other 2xx falls into the generic error
            // branch. GetRawText with quotes trimmed accepts a string or numeric id, so "abc"
            // becomes abc and 42 becomes "42". A body that cannot be parsed keeps the previous id.
            // The local write comes before QueueFree so it uses the current field values.
            if (response.StatusCode == System.Net.HttpStatusCode.Created)
            {
                try {
                    using JsonDocument jsonDoc = JsonDocument.Parse(responseText);
                    var root = jsonDoc.RootElement;
                    if (root.TryGetProperty("connection_id", out var idElement))
                    {
                        _serverConnectionId = idElement.GetRawText().Trim('"');
                    }
                } catch {}
                SaveLocally();
                QueueFree();
            }
            else if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                string apiMessage = ExtractApiMessage(responseText);

                ShowAppAlert(
                    string.IsNullOrWhiteSpace(apiMessage)
                        ? Tr("KEY_CONNECTION_LIMIT_REACHED")
                        : apiMessage,
                    "warning"
                );

                GetTree().ChangeSceneToFile("res://StoreScreen.tscn");
                return;
            }
            else
            {
                GD.Print("Error de servidor: " + responseText);

                string apiMessage = ExtractApiMessage(responseText);

                ShowAppAlert(
                    string.IsNullOrWhiteSpace(apiMessage)
                        ? Tr("KEY_ERROR_GENERAL")
                        : apiMessage,
                    "error"
                );
            }
        }
        catch (Exception e)
        {
            GD.PrintErr("Error de red: " + e.Message);

            _ = ErrorReporter.ReportExceptionAsync(
                "DBMaster Connection Save API Error: " + e.GetType().Name,
                e,
                new Dictionary<string, object>
                {
                    ["screen"] = "ConnectionScreen",
                    ["action"] = "SAVE_CONNECTION_API",
                    ["connection_name"] = connectionName,
                    ["driver"] = _driverOption.GetItemText(_driverOption.Selected),
                    ["host"] = _editHost.Text.Trim(),
                    ["port"] = _editPort.Text.Trim(),
                    ["user"] = _editUser.Text.Trim(),
                    ["ssl"] = _checkSsl.ButtonPressed,
                    ["use_ssh"] = _checkUseSsh.ButtonPressed,
                    ["ssh_host"] = _checkUseSsh.ButtonPressed ? _editSshHost.Text.Trim() : "",
                    ["ssh_port"] = _checkUseSsh.ButtonPressed ? _editSshPort.Text.Trim() : "",
                    ["ssh_user"] = _checkUseSsh.ButtonPressed ? _editSshUser.Text.Trim() : "",
                    ["ssh_key"] = string.IsNullOrWhiteSpace(_selectedSshKeyPath) ? "NO" : "YES",
                    ["os"] = OS.GetName(),
                    ["model"] = OS.GetModelName()
                }
            );

            ShowAppAlert(Tr("KEY_CHECK_INTERNET_CONNECTION"), "info");
        }
        finally
        {
            // QueueFree after a successful save does not leave the tree at once, so the loader is
            // normally still hidden. The guard skips the absolute-path lookup once the node is out
            // of the tree.
            if (IsInsideTree())
            {
                GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();
            }
        }
    }

    /// <summary>
    /// Read, modify, write of the whole connections file. The new record is always marked
    /// configured. It replaces the entry with the same server connection id if one exists;
    /// otherwise, when editing, the entry whose name equals _originalName; otherwise it is
    /// appended. So a renamed entry with a server id updates in place even though its name changed.
    /// Opening the file for writing replaces its previous content with the serialized list.
    /// </summary>
    private void SaveLocally()
    {
        List<Dictionary<string, string>> currentConnections = new List<Dictionary<string, string>>();
        if (FileAccess.FileExists(ConnectionsPath))
        {
            using var file = FileAccess.Open(ConnectionsPath, FileAccess.ModeFlags.Read);
            currentConnections = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(file.GetAsText()) ?? new List<Dictionary<string, string>>();
        }

        // Unlike the backend request, the stored name is not trimmed.
        string nameToSave = string.IsNullOrEmpty(_editName.Text) ? _editHost.Text : _editName.Text;
        
        // LEEMOS LOS VALORES
        Dictionary<string, string> newConnectionData = new Dictionary<string, string>
        {
            { "server_connection_id", _serverConnectionId },
            { "backend_device", _backendDeviceName },
            { "configured", "True" },
            { "driver", _driverOption.GetItemText(_driverOption.Selected) },
            { "name", nameToSave },
            { "host", _editHost.Text },
            { "port", _editPort.Text },
            { "user", _editUser.Text },
            { "password", _editPassword.Text },
            { "ssl", _checkSsl.ButtonPressed.ToString() },
            { "use_ssh", _checkUseSsh.ButtonPressed.ToString() },
            { "ssh_host", _editSshHost.Text.Trim() },
            { "ssh_port", _editSshPort.Text.Trim() },
            { "ssh_user", _editSshUser.Text.Trim() },
            { "ssh_password", _editSshPassword.Text.Trim() },
            { "ssh_key_path", _selectedSshKeyPath }
        };

        int indexToUpdate = -1;

        if (!string.IsNullOrWhiteSpace(_serverConnectionId))
        {
            indexToUpdate = currentConnections.FindIndex(c =>
                c.GetValueOrDefault("server_connection_id", "") == _serverConnectionId
            );
        }

        if (indexToUpdate == -1 && _isEditing)
        {
            indexToUpdate = currentConnections.FindIndex(c => c.GetValueOrDefault("name", "") == _originalName);
        }

        if (indexToUpdate != -1)
        {
            currentConnections[indexToUpdate] = newConnectionData; // Editar
        }
        else
        {
            currentConnections.Add(newConnectionData); // Crear Nueva
        }

        using var writeFile = FileAccess.Open(ConnectionsPath, FileAccess.ModeFlags.Write);
        writeFile.StoreString(JsonSerializer.Serialize(currentConnections));
    }
}
