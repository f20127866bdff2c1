/*
 * Displays one saved database connection as a card with a name, host, user, optional device row,
 * driver icon, a status dot and Edit/Connect/Delete buttons. _Ready looks up the child nodes by
 * fixed paths and wires the buttons. Data may arrive before or after _Ready: SetData stores it,
 * and ApplyData runs either right away or at the end of _Ready. Each button press copies the
 * stored string dictionary into a Godot dictionary and emits the matching signal with it.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class ConnectionCard : PanelContainer
{
	
	/// <summary>
	/// All three signals carry the same payload, a Godot dictionary holding every key/value pair
	/// from the data given to SetData.
	/// </summary>
	[Signal] public delegate void EditRequestedEventHandler(Godot.Collections.Dictionary connectionData);
	[Signal] public delegate void ConnectRequestedEventHandler(Godot.Collections.Dictionary connectionData);
	[Signal] public delegate void DeleteRequestedEventHandler(Godot.Collections.Dictionary connectionData);

	private TextureRect _driverIcon;
	private Label _nameLabel, _hostValue, _userValue, _deviceValue;
	private HBoxContainer _deviceHBox;
	private Button _btnEdit, _btnConnect, _btnDelete;
	private Panel _statusDot;

	private Dictionary<string, string> _connectionData;
	/// <summary>
	/// Tells SetData whether the node references exist yet. It becomes true only in _Ready, after
	/// every lookup.
	/// </summary>
	private bool _isInitialized = false;

	public override void _Ready()
	{
		// 1. COLLEGAMENTO AUTOMATICO AI NODI
		_driverIcon = GetNode<TextureRect>("MarginContainer/VBoxContainer/HBoxContainer/DriverIcon");
		// The status dot is optional: GetNodeOrNull gives null when the node is absent, and
		// SetHealthStatus then does nothing. The other lookups use GetNode, so those nodes must
		// exist.
		_statusDot = GetNodeOrNull<Panel>("MarginContainer/VBoxContainer/HBoxContainer/StatusDot");
		_nameLabel = GetNode<Label>("MarginContainer/VBoxContainer/HBoxContainer/NameLabel");
		_hostValue = GetNode<Label>("MarginContainer/VBoxContainer/GridContainer/HostValue");
		_userValue = GetNode<Label>("MarginContainer/VBoxContainer/GridContainer/UserValue");
		_btnEdit = GetNode<Button>("MarginContainer/VBoxContainer/HBoxContainer2/BtnEdit");
		_btnConnect = GetNode<Button>("MarginContainer/VBoxContainer/HBoxContainer2/BtnConnect");
		_btnDelete = GetNode<Button>("MarginContainer/VBoxContainer/HBoxContainer2/BtnDelete");
		_deviceHBox = GetNode<HBoxContainer>("MarginContainer/VBoxContainer/HBoxContainer3");
		_deviceValue = GetNode<Label>("MarginContainer/VBoxContainer/HBoxContainer3/DeviceValue");

		// 2. CARICAMENTO ICONE
		_btnEdit.Text = "\uf303"; 
		_btnDelete.Text = "\uf1f8";

		// 3. CONNESSIONI E INIZIALIZZAZIONE
		_btnEdit.Pressed += OnBtnEditPressed;
		_btnConnect.Pressed += OnConnectBtnPressed;
		_btnDelete.Pressed += OnBtnDeletePressed;

		// Set before the status and data calls, so any SetData call from here on applies straight
		// to the nodes.
		_isInitialized = true;
		// Every card starts in the checking state until a caller reports a real result.
		SetHealthStatus("checking");

		// Se è passato il materiale grezzo in SetData, cuocilo adesso!
		if (_connectionData != null)
		{
			ApplyData();
		}
	}

	public void SetHealthStatus(string status)
	{
		if (_statusDot == null) return;

		Color statusColor;
		// Any string not listed, including "checking" or, for example, "timeout", falls to the
		// default blue colour and the checking tooltip.
		switch (status)
		{
			case "fast":
				statusColor = new Color("#22C55E"); // Verde
				break;
			case "slow":
				statusColor = new Color("#F59E0B"); // Ambra
				break;
			case "down":
				statusColor = new Color("#EF4444"); // Rosso
				break;
			default:
				statusColor = new Color("#38BDF8"); // Blu cielo: verifica in corso
				break;
		}

		// A fresh style is built on each call, and the override replaces the previous one. A
		// radius of 8 on all corners rounds the dot.
		var dotStyle = new StyleBoxFlat
		{
			BgColor = statusColor,
			CornerRadiusTopLeft = 8,
			CornerRadiusTopRight = 8,
			CornerRadiusBottomRight = 8,
			CornerRadiusBottomLeft = 8
		};
		dotStyle.SetBorderWidthAll(1);
		dotStyle.BorderColor = new Color(1, 1, 1, 0.95f);

		_statusDot.AddThemeStyleboxOverride("panel", dotStyle);
		_statusDot.TooltipText = Tr(status switch
		{
			"fast" => "KEY_CONNECTION_STATUS_FAST",
			"slow" => "KEY_CONNECTION_STATUS_SLOW",
			"down" => "KEY_CONNECTION_STATUS_DOWN",
			_ => "KEY_CONNECTION_STATUS_CHECKING"
		});
	}

	public void SetData(Dictionary<string, string> data)
	{
		_connectionData = data;
		
		// Se la card è già pronta (es. mentre scorri la lista), aggiorna subito
		// Se non è pronta, _Ready userà _connectionData in arrivo quando si accende.
		if (_isInitialized)
		{
			ApplyData();
		}
	}
	private void ApplyData()
	{
		if (_connectionData == null) return;

		// A missing "configured" key counts as configured. Only the exact string "True" passes, so
		// "true" or "False" gives an unconfigured card.
		bool isConfigured = _connectionData.GetValueOrDefault("configured", "True") == "True";

		_nameLabel.Text = _connectionData.GetValueOrDefault("name", "");
		// Unconfigured cards blank host and user and disable Connect. Edit stays enabled and turns
		// gold, which points the user to editing.
		_hostValue.Text = isConfigured ? _connectionData.GetValueOrDefault("host", "") : "";
		_userValue.Text = isConfigured ? _connectionData.GetValueOrDefault("user", "") : "";
		_btnConnect.Disabled = !isConfigured;
		_btnEdit.TooltipText = Tr("KEY_EDIT");
		string backendDevice = _connectionData.GetValueOrDefault("backend_device", "");
		// The device row is hidden when the value is empty or whitespace.
		_deviceHBox.Visible = !string.IsNullOrWhiteSpace(backendDevice);
		_deviceValue.Text = backendDevice;
		ApplyEditButtonColors(!isConfigured);

		// Icone Driver
		string driverStr = _connectionData.GetValueOrDefault("driver", "");
		string iconPath = "res://icons/generic.png";
		// Matching is case-sensitive and the first match wins. "MySQL 8" picks the MySQL icon, and
		// a driver with no match keeps the generic one.
		if (driverStr.Contains("MSSQL")) iconPath = "res://icons/mssql.png";
		else if (driverStr.Contains("MySQL")) iconPath = "res://icons/mysql.png";
		else if (driverStr.Contains("PostgreSQL")) iconPath = "res://icons/postgre.png";
		else if (driverStr.Contains("Oracle")) iconPath = "res://icons/oracle.png";
		
		_driverIcon.Texture = GD.Load<Texture2D>(iconPath);
	}

	/// <summary>
	/// Overrides all five font states in both branches, so switching between gold and blue leaves
	/// no colour from the other set behind.
	/// </summary>
	private void ApplyEditButtonColors(bool useGold)
	{
		if (useGold)
		{
			_btnEdit.AddThemeColorOverride("font_color", new Color("#F59E0B"));
			_btnEdit.AddThemeColorOverride("font_hover_color", new Color("#D97706"));
			_btnEdit.AddThemeColorOverride("font_pressed_color", new Color("#B45309"));
			_btnEdit.AddThemeColorOverride("font_focus_color", new Color("#F59E0B"));
			_btnEdit.AddThemeColorOverride("font_disabled_color", new Color("#CBD5E1"));
			return;
		}

		_btnEdit.AddThemeColorOverride("font_color", new Color("#2348B8"));
		_btnEdit.AddThemeColorOverride("font_hover_color", new Color("#1F40A8"));
		_btnEdit.AddThemeColorOverride("font_pressed_color", new Color("#19368F"));
		_btnEdit.AddThemeColorOverride("font_focus_color", new Color("#2348B8"));
		_btnEdit.AddThemeColorOverride("font_disabled_color", new Color("#9AA8D8"));
	}

	// --- SEGNALI STANDARD ---
	private void OnBtnEditPressed() 
	{ 
		// The handlers build the payload from _connectionData at press time, so it reflects the
		// most recent SetData call.
		var godotDict = new Godot.Collections.Dictionary();
		foreach (var kvp in _connectionData) godotDict[kvp.Key] = kvp.Value;
		EmitSignal(SignalName.EditRequested, godotDict); 
	}
	private void OnConnectBtnPressed() 
	{ 
		var godotDict = new Godot.Collections.Dictionary();
		foreach (var kvp in _connectionData) godotDict[kvp.Key] = kvp.Value;
		EmitSignal(SignalName.ConnectRequested, godotDict); 
	}
	private void OnBtnDeletePressed() 
	{ 
		var godotDict = new Godot.Collections.Dictionary();
		foreach (var kvp in _connectionData) godotDict[kvp.Key] = kvp.Value;
		EmitSignal(SignalName.DeleteRequested, godotDict); 
	}
}
