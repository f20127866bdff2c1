/*
 * A Godot screen for designing a database table for SQL Server or MySQL. It builds connection
 * strings from a shared connection dictionary, wires localized tabs and buttons, and keeps column
 * cards as PanelContainers in a flow container. InitializeAsync (new table) or LoadTableDataAsync
 * (existing table) has to set _connData and _dbName before any connection string is built, because
 * both builders read those fields. Each card's controls are found by fixed child indexes. Cards of
 * a composite foreign key share an "fk_group_id" meta, so locking and removal act on the whole
 * group, and RefreshPrimaryKeyAutoIncrementRules re-evaluates every card's auto-increment
 * checkbox.
 */
using Godot;
using System;
using System.Data.Common;
using System.Text.Json;
using System.Threading.Tasks;
using MySqlConnector;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;

public partial class TableDesignerScreen : Control
{
	// UI References
	private LineEdit _txtTableName;
	/// <summary>
	/// Card containers per tab; the card-walking methods below iterate the children of
	/// _columnsContainer.
	/// </summary>
	private HFlowContainer _columnsContainer;
	private HFlowContainer _indexesContainer;
	private HFlowContainer _triggersContainer;
	/// <summary>
	/// The TabContainer's own tabs are hidden in _Ready; the separate TabBar in the header acts as
	/// its tab strip, and the two are kept in sync in both directions.
	/// </summary>
	private TabContainer _tableDesignerTabs;
	private TabBar _tableDesignerTabBar;
	private Button _btnAddColumn;
	private Button _btnSaveTable;
	private Button _btnAddIndex;
	private Button _btnAddTrigger;

	// State variables
	private Dictionary<string, string> _connData;
	private string _dbName;
	/// <summary>
	/// Set only by LoadTableDataAsync; while true, InitializeAsync does not add the default "id"
	/// column.
	/// </summary>
	private bool _isEditMode = false;
	/// <summary>
	/// Minimum and maximum card widths for the design, index and trigger tabs.
	/// </summary>
	private const float DesignerColumnCardMinWidth = 320.0f;
	private const float DesignerColumnCardMaxWidth = 460.0f;
	private const float DesignerIndexCardMinWidth = 320.0f;
	private const float DesignerIndexCardMaxWidth = 520.0f;
	private const float DesignerTriggerCardMinWidth = 320.0f;
	private const float DesignerTriggerCardMaxWidth = 760.0f;
	/// <summary>
	/// One-shot 1.2 second timer that calls CollapseTriggerCodeMinimaps when it fires; created and
	/// parented in _Ready.
	/// </summary>
	private Timer _triggerMinimapCollapseTimer;
	/// <summary>
	/// While true, OnAddTriggerPressed leaves the global loader visible instead of hiding it.
	/// </summary>
	private bool _keepLoaderVisibleDuringSchemaReload = false;

	/// <summary>
	/// Builds MsSql connection string from the connection data dictionary.
	/// </summary>
	private string BuildSqlServerConnectionString()
	{
		// DataSource uses SQL Server's "host,port" form, e.g. host "db01" and port "1433" give
		// "db01,1433". Only the exact string "True" for ssl gives mandatory encryption with
		// certificate validation; any other value, including "true", gives optional encryption and
		// trusts the server certificate.
		return new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
		{
			DataSource = _connData.GetValueOrDefault("host", "") + "," + _connData.GetValueOrDefault("port", ""),
			InitialCatalog = _dbName,
			UserID = _connData.GetValueOrDefault("user", ""),
			Password = _connData.GetValueOrDefault("password", ""),
			Encrypt = _connData.GetValueOrDefault("ssl", "False") == "True" 
				? Microsoft.Data.SqlClient.SqlConnectionEncryptOption.Mandatory 
				: Microsoft.Data.SqlClient.SqlConnectionEncryptOption.Optional,
			TrustServerCertificate = _connData.GetValueOrDefault("ssl", "False") != "True"
		}.ConnectionString;
	}
	
	/// <summary>
	/// Builds MySQL connection string from the connection data dictionary.
	/// </summary>
	private string BuildMySqlConnectionString()
	{
		string portStr = _connData.GetValueOrDefault("port", "");
		// An empty, non-numeric or negative port fails the uint parse and falls back to 3306, e.g.
		// "abc" gives 3306 and "3307" gives 3307.
		uint parsedPort = uint.TryParse(portStr, out uint p) ? p : 3306;

		return new MySqlConnectionStringBuilder
		{
			Server = _connData.GetValueOrDefault("host", ""),
			Port = parsedPort,
			UserID = _connData.GetValueOrDefault("user", ""),
			Password = _connData.GetValueOrDefault("password", ""),
			Database = _dbName,
			// Trigger bodies set @variables, which MySqlConnector would otherwise take for parameters.
			AllowUserVariables = true,
			// Requires SSL/TLS with a verified server certificate when it is enabled in the connection settings
			SslMode = _connData.GetValueOrDefault("ssl", "False") == "True" 
				? MySqlConnector.MySqlSslMode.VerifyFull 
				: MySqlConnector.MySqlSslMode.None
		}.ConnectionString;
	}

	/// <summary>
	/// Node paths are fixed to the scene layout; GetNode fails if a node is renamed or moved.
	/// </summary>
	public override void _Ready()
	{
		_txtTableName = GetNode<LineEdit>("ScreenScroll/MarginContainer/MainVBox/HBoxContainer/TxtTableName");
		_tableDesignerTabs = GetNode<TabContainer>("ScreenScroll/MarginContainer/MainVBox/TableDesignerTabs");
		_tableDesignerTabBar = GetNode<TabBar>("ScreenScroll/MarginContainer/MainVBox/HeaderActionsFlow/TableDesignerTabBar");
		_columnsContainer = GetNode<HFlowContainer>("ScreenScroll/MarginContainer/MainVBox/TableDesignerTabs/DesignTab/ColumnsContainer");
		_indexesContainer = GetNode<HFlowContainer>("ScreenScroll/MarginContainer/MainVBox/TableDesignerTabs/IndexesTab/IndexesContainer");
		_triggersContainer = GetNode<HFlowContainer>("ScreenScroll/MarginContainer/MainVBox/TableDesignerTabs/TriggersTab/TriggersContainer");
		_btnAddColumn = GetNode<Button>("ScreenScroll/MarginContainer/MainVBox/TableDesignerTabs/DesignTab/DesignToolbar/BtnAddColumn");
		_btnSaveTable = GetNode<Button>("ScreenScroll/MarginContainer/MainVBox/HeaderActionsFlow/BtnSaveTable");
		_btnAddIndex = GetNode<Button>("ScreenScroll/MarginContainer/MainVBox/TableDesignerTabs/IndexesTab/IndexesToolbar/BtnAddIndex");
		_btnAddTrigger = GetNode<Button>("ScreenScroll/MarginContainer/MainVBox/TableDesignerTabs/TriggersTab/TriggersToolbar/BtnAddTrigger");

		// Um die Zuordnung der Felder eindeutig zu machen
		var lblTableName = GetNode<Label>("ScreenScroll/MarginContainer/MainVBox/HBoxContainer/LblTableName");
		lblTableName.Text = Tr("KEY_TABLE_NAME");

		// Localize the UI labels manually
		_tableDesignerTabs.Set("tabs_visible", false);
		_tableDesignerTabs.SetTabTitle(0, Tr("KEY_TABLE_DESIGN_TAB_DESIGN"));
		_tableDesignerTabs.SetTabTitle(1, Tr("KEY_TABLE_DESIGN_TAB_INDEXES"));
		_tableDesignerTabs.SetTabTitle(2, Tr("KEY_TABLE_DESIGN_TAB_TRIGGERS"));
		// Cleared first so the bar holds exactly the three localized tabs, whatever tabs the scene
		// defined.
		_tableDesignerTabBar.ClearTabs();
		_tableDesignerTabBar.AddTab(Tr("KEY_TABLE_DESIGN_TAB_DESIGN"));
		_tableDesignerTabBar.AddTab(Tr("KEY_TABLE_DESIGN_TAB_INDEXES"));
		_tableDesignerTabBar.AddTab(Tr("KEY_TABLE_DESIGN_TAB_TRIGGERS"));
		_tableDesignerTabBar.CurrentTab = _tableDesignerTabs.CurrentTab;
		_btnAddColumn.Text = Tr("KEY_ADD_COLUMN");
		_btnSaveTable.Text = Tr("KEY_SAVE_TABLE");
		_btnAddIndex.Text = Tr("KEY_ADD_INDEX");
		_btnAddTrigger.Text = Tr("KEY_ADD_TRIGGER");

		// The lambdas drop the signal arguments so AddColumnCard and AddIndexCard run with their
		// default values.
		_btnAddColumn.Pressed += () => AddColumnCard();
		_btnAddIndex.Pressed += () => AddIndexCard();
		_btnAddTrigger.Pressed += OnAddTriggerPressed;
		_btnSaveTable.Pressed += OnSaveTablePressed;
		_tableDesignerTabBar.TabChanged += OnDesignerTabChanged;
		// Container changes are mirrored to the bar here, and bar changes reach the container
		// through OnDesignerTabChanged.
		_tableDesignerTabs.TabChanged += tab => _tableDesignerTabBar.CurrentTab = (int)tab;

		// Added as a child so the timer is in the scene tree and can run; it is started elsewhere.
		_triggerMinimapCollapseTimer = new Timer
		{
			OneShot = true,
			WaitTime = 1.2
		};
		_triggerMinimapCollapseTimer.Timeout += CollapseTriggerCodeMinimaps;
		AddChild(_triggerMinimapCollapseTimer);
	}

	private void OnDesignerTabChanged(long tab)
	{
		_tableDesignerTabs.CurrentTab = (int)tab;
	}

	/// <summary>
	/// async void because it is a button handler. It shows the loader, yields one process frame
	/// before building the trigger card and one after.
	/// </summary>
	private async void OnAddTriggerPressed()
	{
		var loaderLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
		loaderLayer?.Call("ShowLoader");

		try
		{
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			AddTriggerCard();

			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}
		finally
		{
			// The finally block hides the loader even if AddTriggerCard throws, unless a schema
			// reload has asked for it to stay.
			if (!_keepLoaderVisibleDuringSchemaReload)
			{
				GetNode<LoadingLayer>("/root/LoadingLayer")?.Call("HideLoader");
			}
		}
	}

	public override void _Notification(int what)
	{
		// Layout is recalculated after every resize of this control, deferred to the end of the
		// frame.
		if (what == NotificationResized)
		{
			// Defer the layout recalculation to run after the current frame.
			CallDeferred(nameof(AdjustDesignerCardsLayout));
		}
	}

	// Screen initialization: called to add a default primary key to empty forms
	public async Task InitializeAsync(Dictionary<string, string> connData, string dbName)
	{
		// Stored for both connection-string builders and for the driver checks in
		// RefreshPrimaryKeyAutoIncrementRules.
		_connData = connData;
		_dbName = dbName;
		
		// Lade Fremdschlüssel-Ziele aus der Datenbank
		await LoadForeignKeyTargetsAsync();

		// A new, empty table starts with one "id" INT column marked PK; edit mode, or a container
		// that already has cards, skips this.
		if (!_isEditMode && _columnsContainer.GetChildCount() == 0)
		{
			AddColumnCard("id", "INT", "", "", false, "PK", true);
		}
		// Deferred so the layout runs after the cards added above are in the tree.
		CallDeferred(MethodName.AdjustDesignerCardsLayout);
	}

	// Loads and reconstructs the table definition grid from the target DBMS information schemata
	public async Task LoadTableDataAsync(Dictionary<string, string> connData, string dbName, string tableName)
	{
		// Edit mode is set before any loading, so a later InitializeAsync will not add the default
		// column.
		_isEditMode = true;
		_connData = connData;
		_dbName = dbName;

		_txtTableName.Text = tableName;
		_txtTableName.Editable = false; // Editing is not allowed for primary table identifiers while modifying columns

		// Lade Fremdschlüssel-Ziele aus der Datenbank
		await LoadForeignKeyTargetsAsync(tableName);
		await LoadExistingForeignKeysAsync(tableName);

		await LoadExistingSchemaAsync(tableName);
		await LoadExistingDesignerExtrasAsync(tableName);
		await PrewarmDesignerTabsAsync();
		CallDeferred(MethodName.AdjustDesignerCardsLayout);
	}

	/// <summary>
	/// Prewarms all designer tabs so their cards are fully initialized. This triggers visibility,
	/// layout and resize notifications for every tab.
	/// </summary>
	private async Task PrewarmDesignerTabsAsync()
	{
		// Without both tab controls there is nothing to cycle through, so prewarming is skipped.
		if (_tableDesignerTabs == null || _tableDesignerTabBar == null)
		{
			return;
		}

		// The tab selected before prewarming is restored at the end.
		var originalTab = _tableDesignerTabs.CurrentTab;
		var tabCount = _tableDesignerTabs.GetTabCount();

		// Each tab is selected in both controls, laid out and given one process frame; with three
		// tabs this takes three frames before the original tab returns.
		for (int tab = 0; tab < tabCount; tab++)
		{
			_tableDesignerTabs.CurrentTab = tab;
			_tableDesignerTabBar.CurrentTab = tab;
			AdjustDesignerCardsLayout();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		}

		_tableDesignerTabs.CurrentTab = originalTab;
		_tableDesignerTabBar.CurrentTab = originalTab;
		AdjustDesignerCardsLayout();
	}

	/// <summary>
	/// Indexes the key under "table|column" for every local column, e.g. LocalTable "orders" with
	/// columns cust_id and region adds "orders|cust_id" and "orders|region" for the same key. A
	/// later key on the same column overwrites the map entry, while the list keeps both.
	/// </summary>
	private void RegisterExistingForeignKey(ExistingForeignKeyInfo fk)
	{
		_existingForeignKeys.Add(fk);
		foreach (var localColumn in fk.LocalColumns)
		{
			var key = fk.LocalTable + "|" + localColumn;
			_existingForeignKeyByLocalColumn[key] = fk;
		}
	}

	/// <summary>
	/// Linear scan that returns the first target whose DisplayName matches exactly, or null if none
	/// does.
	/// </summary>
	private ForeignKeyTargetInfo FindForeignKeyTargetByDisplayName(string displayName)
	{
		foreach (var target in _foreignKeyTargets)
		{
			if (target.DisplayName == displayName)
			{
				return target;
			}
		}

		return null;
	}

	/// <summary>
	/// Same lookup as the display-name search, matched on CompositeKey instead.
	/// </summary>
	private ForeignKeyTargetInfo FindForeignKeyTargetByCompositeKey(string compositeKey)
	{
		foreach (var target in _foreignKeyTargets)
		{
			if (target.CompositeKey == compositeKey)
			{
				return target;
			}
		}

		return null;
	}

	private void RemoveColumnCard(PanelContainer card)
	{
		// A grouped card also matches its own group id, so the loop frees every part of the
		// composite key, itself included. QueueFree is deferred, so the cards stay in the
		// container until the frame ends.
		if (card.HasMeta("fk_group_id"))
		{
			var groupId = card.GetMeta("fk_group_id").AsString();
			foreach (var child in _columnsContainer.GetChildren())
			{
				if (child is PanelContainer otherCard && otherCard.HasMeta("fk_group_id") && otherCard.GetMeta("fk_group_id").AsString() == groupId)
				{
					otherCard.QueueFree();
				}
			}
		}
		else
		{
			card.QueueFree();
		}
	}

	private void ApplyCompositeForeignKeyGroup(PanelContainer sourceCard, ForeignKeyTargetInfo target)
	{
		// Only multi-column targets form a group, and a card that already belongs to a group is
		// not regrouped.
		if (target == null || target.ColumnNames.Count <= 1)
		{
			return;
		}

		if (sourceCard.HasMeta("fk_group_id"))
		{
			return;
		}

		// The "N" format gives 32 hex digits with no dashes, used as the shared group id meta.
		var groupId = System.Guid.NewGuid().ToString("N");
		var compositeColumns = string.Join("|", target.ColumnNames);

		// The source card becomes part 0, and one new FK card is appended for each further column.
		// E.g. target columns [a, b, c] turn the source card into a (ordinal 0) and add cards b
		// (1) and c (2). Missing types fall back to "INT", and missing sizes and scales to "".
		ApplyCompositeForeignKeyPart(sourceCard, target, 0, groupId);

		for (int i = 1; i < target.ColumnNames.Count; i++)
		{
			AddColumnCard(target.ColumnNames[i], target.ColumnTypes.Count > i ? target.ColumnTypes[i] : "INT", target.ColumnSizes.Count > i ? target.ColumnSizes[i] : "", target.ColumnScales.Count > i ? target.ColumnScales[i] : "", false, "FK", false, false, "", target.TableName, target.ColumnNames[i], compositeColumns, i, groupId);
		}
	}

	private void ApplyCompositeForeignKeyPart(PanelContainer card, ForeignKeyTargetInfo target, int ordinal, string groupId)
	{
		// Null arguments or an ordinal outside the target's column list leave the card untouched.
		if (card == null || target == null || ordinal < 0 || ordinal >= target.ColumnNames.Count)
		{
			return;
		}

		var compositeColumns = string.Join("|", target.ColumnNames);
		card.SetMeta("fk_group_id", groupId);
		card.SetMeta("fk_group_table", target.TableName);
		card.SetMeta("fk_group_columns", compositeColumns);
		card.SetMeta("fk_group_ordinal", ordinal);

		// Card layout by child index: row 0 name, row 1 type/size/scale, row 2 null/auto/unique
		// flags, row 3 key/default, row 4 foreign-key reference.
		var panelMargin = card.GetChild<MarginContainer>(0);
		var panelVBox = panelMargin.GetChild<VBoxContainer>(0);
		var hboxName = panelVBox.GetChild<HBoxContainer>(0);
		var txtName = hboxName.GetChild<LineEdit>(0);
		var hboxType = panelVBox.GetChild<HBoxContainer>(1);
		var optType = hboxType.GetChild<OptionButton>(0);
		var txtSize = hboxType.GetChild<LineEdit>(1);
		var txtScale = hboxType.GetChild<LineEdit>(2);
		var hboxFlags = panelVBox.GetChild<HBoxContainer>(2);
		var chkNull = hboxFlags.GetChild<CheckButton>(0);
		var chkAuto = hboxFlags.GetChild<CheckButton>(1);
		var chkUnique = hboxFlags.GetChild<CheckButton>(2);
		var hboxPkFk = panelVBox.GetChild<HBoxContainer>(3);
		var optKey = hboxPkFk.GetChild<OptionButton>(0);
		var txtDefault = hboxPkFk.GetChild<LineEdit>(1);
		var hboxFkParent = panelVBox.GetChild<HBoxContainer>(4);
		var optFkRef = hboxFkParent.GetChild<OptionButton>(0);

		txtName.Text = target.ColumnNames[ordinal];
		txtName.Editable = false;

		var expectedType = target.ColumnTypes.Count > ordinal ? target.ColumnTypes[ordinal] : "INT";
		// Type names are compared case-insensitively. A type not in the list is appended and
		// selected, so the part matches the target column.
		for (int i = 0; i < optType.ItemCount; i++)
		{
			if (optType.GetItemText(i).ToUpper() == expectedType.ToUpper())
			{
				optType.Select(i);
				break;
			}
		}
		if (optType.GetItemText(optType.Selected).ToUpper() != expectedType.ToUpper()) { optType.AddItem(expectedType.ToUpper()); optType.Select(optType.ItemCount - 1); }

		txtSize.Text = target.ColumnSizes.Count > ordinal ? target.ColumnSizes[ordinal] : "";
		txtScale.Text = target.ColumnScales.Count > ordinal ? target.ColumnScales[ordinal] : "";

		// Selects the "FK" entry by exact text; if the list has none, the selection stays as it
		// was.
		for (int i = 0; i < optKey.ItemCount; i++)
		{
			if (optKey.GetItemText(i) == "FK")
			{
				optKey.Select(i);
				break;
			}
		}

		// The reference is matched on DisplayName; if no item matches, the current selection is
		// kept.
		for (int i = 0; i < optFkRef.ItemCount; i++)
		{
			if (optFkRef.GetItemText(i) == target.DisplayName)
			{
				optFkRef.Select(i);
				break;
			}
		}

		hboxFkParent.Visible = true;
		// A group part is never nullable, unique, auto-increment or defaulted, whatever the card
		// held before.
		chkNull.ButtonPressed = false;
		chkUnique.ButtonPressed = false;
		chkAuto.ButtonPressed = false;
		txtDefault.Text = "";

		// Every control is locked, so the part can only change by removing the whole group.
		optType.Disabled = true;
		txtSize.Editable = false;
		txtScale.Editable = false;
		chkNull.Disabled = true;
		chkUnique.Disabled = true;
		chkAuto.Disabled = true;
		optKey.Disabled = true;
		txtDefault.Editable = false;
		optFkRef.Disabled = true;
	}

	private void ApplySimpleForeignKeyReference(PanelContainer card, ForeignKeyTargetInfo target, bool lockReference = false)
	{
		// Only single-column targets apply here; composite targets go through
		// ApplyCompositeForeignKeyGroup.
		if (card == null || target == null || target.ColumnNames.Count != 1)
		{
			return;
		}

		var panelMargin = card.GetChild<MarginContainer>(0);
		var panelVBox = panelMargin.GetChild<VBoxContainer>(0);
		var hboxType = panelVBox.GetChild<HBoxContainer>(1);
		var optType = hboxType.GetChild<OptionButton>(0);
		var txtSize = hboxType.GetChild<LineEdit>(1);
		var txtScale = hboxType.GetChild<LineEdit>(2);
		var hboxFlags = panelVBox.GetChild<HBoxContainer>(2);
		var chkNull = hboxFlags.GetChild<CheckButton>(0);
		var chkAuto = hboxFlags.GetChild<CheckButton>(1);
		var chkUnique = hboxFlags.GetChild<CheckButton>(2);
		var hboxPkFk = panelVBox.GetChild<HBoxContainer>(3);
		var optKey = hboxPkFk.GetChild<OptionButton>(0);
		var txtDefault = hboxPkFk.GetChild<LineEdit>(1);
		var hboxFkParent = panelVBox.GetChild<HBoxContainer>(4);
		var optFkRef = hboxFkParent.GetChild<OptionButton>(0);

		// The type is matched like a composite part: case-insensitive, appended in uppercase if
		// absent, "INT" when the target has no type.
		var expectedType = target.ColumnTypes.Count > 0 ? target.ColumnTypes[0] : "INT";
		for (int i = 0; i < optType.ItemCount; i++)
		{
			if (optType.GetItemText(i).ToUpper() == expectedType.ToUpper())
			{
				optType.Select(i);
				break;
			}
		}
		if (optType.GetItemText(optType.Selected).ToUpper() != expectedType.ToUpper()) { optType.AddItem(expectedType.ToUpper()); optType.Select(optType.ItemCount - 1); }

		txtSize.Text = target.ColumnSizes.Count > 0 ? target.ColumnSizes[0] : "";
		txtScale.Text = target.ColumnScales.Count > 0 ? target.ColumnScales[0] : "";

		// Unlike a composite part, the name and the nullable checkbox stay editable; key and
		// reference are locked only when lockReference is true.
		hboxFkParent.Visible = true;
		chkNull.ButtonPressed = false;
		chkUnique.ButtonPressed = false;
		chkAuto.ButtonPressed = false;
		txtDefault.Text = "";

		optType.Disabled = true;
		txtSize.Editable = false;
		txtScale.Editable = false;
		chkUnique.Disabled = true;
		chkAuto.Disabled = true;
		txtDefault.Editable = false;

		if (lockReference)
		{
			optKey.Disabled = true;
			optFkRef.Disabled = true;
		}
	}

	private bool HasOriginalPrimaryKey()
	{
		// True as soon as any card carries an "original_pk" meta set to true.
		foreach (var child in _columnsContainer.GetChildren())
		{
			if (child is PanelContainer card && card.HasMeta("original_pk") && card.GetMeta("original_pk").AsBool())
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// A lookup that does not throw. It returns false, with both outputs null or unusable, when the
	/// card lacks the expected rows or the controls have the wrong type.
	/// </summary>
	private bool TryGetColumnKeyAndAuto(PanelContainer card, out OptionButton optKey, out CheckButton chkAuto)
	{
		optKey = null;
		chkAuto = null;

		if (card == null)
		{
			return false;
		}

		var panelMargin = card.GetChildOrNull<MarginContainer>(0);
		if (panelMargin == null)
		{
			return false;
		}

		var panelVBox = panelMargin.GetChildOrNull<VBoxContainer>(0);
		// At least four rows are needed because rows 2 and 3 are read below.
		if (panelVBox == null || panelVBox.GetChildCount() < 4)
		{
			return false;
		}

		var hboxFlags = panelVBox.GetChildOrNull<HBoxContainer>(2);
		var hboxPkFk = panelVBox.GetChildOrNull<HBoxContainer>(3);
		if (hboxFlags == null || hboxPkFk == null)
		{
			return false;
		}

		chkAuto = hboxFlags.GetChildOrNull<CheckButton>(1);
		optKey = hboxPkFk.GetChildOrNull<OptionButton>(0);
		return chkAuto != null && optKey != null;
	}

	private void RefreshPrimaryKeyAutoIncrementRules()
	{
		// First pass collects the PK cards and counts checked auto-increment boxes, remembering
		// the last checked card; the second pass updates each checkbox.
		var primaryKeyCards = new List<PanelContainer>();
		PanelContainer autoIncrementCard = null;
		var autoIncrementCount = 0;

		foreach (var child in _columnsContainer.GetChildren())
		{
			if (child is not PanelContainer card || !TryGetColumnKeyAndAuto(card, out var optKey, out var chkAuto))
			{
				continue;
			}

			var keyValue = optKey.GetItemText(optKey.Selected);
			if (keyValue == "PK")
			{
				primaryKeyCards.Add(card);
			}

			if (chkAuto.ButtonPressed)
			{
				autoIncrementCount += 1;
				autoIncrementCard = card;
			}
		}

		// More than one card marked PK forms a composite primary key.
		var isCompositePrimaryKey = primaryKeyCards.Count > 1;

		foreach (var child in _columnsContainer.GetChildren())
		{
			if (child is not PanelContainer card || !TryGetColumnKeyAndAuto(card, out var optKey, out var chkAuto))
			{
				continue;
			}

			var isExistingPersistedColumn = card.HasMeta("original_name");
			// Grouped foreign-key parts keep the locked state set by ApplyCompositeForeignKeyPart.
			if (card.HasMeta("fk_group_id"))
			{
				continue;
			}

			var keyValue = optKey.GetItemText(optKey.Selected);
			// On MSSQL, columns loaded from the database keep their checkbox state untouched.
			if (isExistingPersistedColumn && _connData != null && _connData["driver"].Contains("MSSQL"))
			{
				continue;
			}

			// Once any card has auto-increment, every other unchecked card is disabled. E.g. A
			// checked and B, C unchecked leaves B and C disabled and A enabled. With two checked
			// cards, neither is disabled, because both are pressed.
			if (autoIncrementCount > 0 && card != autoIncrementCard && !chkAuto.ButtonPressed)
			{
				chkAuto.Disabled = true;
				chkAuto.TooltipText = Tr("KEY_ONLY_ONE_AUTOINCREMENT_ALLOWED");
				continue;
			}

			// For a MySQL composite key, only the first PK card in container order may
			// auto-increment. E.g. PK cards id then tenant_id clear and disable tenant_id's box.
			// The one-auto rule above runs first, so its tooltip wins when both rules apply.
			if (_connData != null && _connData["driver"].Contains("MySQL") && isCompositePrimaryKey && keyValue == "PK" && primaryKeyCards.Count > 0 && card != primaryKeyCards[0])
			{
				chkAuto.ButtonPressed = false;
				chkAuto.Disabled = true;
				chkAuto.TooltipText = Tr("KEY_AUTOINCREMENT_MUST_BE_FIRST_IN_COMPOSITE_PK");
				continue;
			}

			// Any card not caught by a rule is re-enabled with its tooltip cleared, undoing a lock
			// from an earlier refresh.
			chkAuto.Disabled = false;
			chkAuto.TooltipText = "";
		}
	}
}
