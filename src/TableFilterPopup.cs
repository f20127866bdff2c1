using Godot;
using System.Collections.Generic;

/// <summary>
/// WHERE condition composer popup with one FilterRow per condition.
/// Closes on the back button.
/// </summary>
public partial class TableFilterPopup : ColorRect
{
	#region Node References

	// Row-based UI refs
	private VBoxContainer _rowsContainer;
	private Button        _btnAddRule;
	private Button        _btnApply;
	private Button        _btnCancel;
	private Button        _btnClear;

	// Cached available columns received from Initialize
	private List<string> _availableColumns = new();

	// Pending filters applied before _Ready fired
	private List<FilterCondition> _pendingFilters = null;

	// Invoked with the validated conditions when filters are applied
	public System.Action<List<FilterCondition>> OnFiltersApplied;

	#endregion
	#region Godot Lifecycle

	/// <summary>
	/// The node paths must match the popup scene, or GetNode fails here.
	/// </summary>
	public override void _Ready()
	{
		// Resolve node references by NodePath
		_rowsContainer = GetNode<VBoxContainer>("CenterContainer/PanelContainer/VBoxContainer/ScrollContainer/RowsContainer");
		_btnAddRule    = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/BtnAddRule");
		_btnApply      = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/BtnApply");
		_btnCancel     = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/BtnCancel");
		_btnClear      = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/BtnClear");

		// Wire static bottom-row buttons
		_btnAddRule.Pressed += AddNewRow;
		_btnCancel.Pressed  += () => Visible = false;
		_btnApply.Pressed   += ApplyFilters;
		// Clear resets all rows then re-opens a single fresh row
		_btnClear.Pressed   += () => { ClearAllRows(); AddNewRow(); };

		// Rebuild rows if Initialize was called before _Ready (defensive)
		if (_pendingFilters != null)
		{
			// Replays filters that arrived before the nodes existed, then drops them so they are
			// not built twice.
			BuildRows(_pendingFilters);
			_pendingFilters = null;
		}
	}

	// The back button request closes the popup while it is visible.
	public override void _Notification(int what)
	{
		// Only while visible, so a back request with the popup hidden reaches other handlers.
		if (what == NotificationWMGoBackRequest && Visible)
		{
			Visible = false;
			GetViewport().SetInputAsHandled();
		}
	}

	#endregion
	#region Initialization

	public void Initialize(List<string> columns, List<FilterCondition> existingFilters)
	{
		// Null or empty existing filters give one blank row.
		_availableColumns = columns ?? new List<string>();

		// If called before _Ready (e.g. node not yet in tree), defer row-building
		if (_rowsContainer == null)
		{
			// Rows need _rowsContainer, which is set only in _Ready.
			_pendingFilters = existingFilters ?? new List<FilterCondition>();
			return;
		}

		BuildRows(existingFilters);
	}

	/// <summary>
	/// Populates RowsContainer from existingFilters, or opens one empty row on first open.
	/// </summary>
	private void BuildRows(List<FilterCondition> existingFilters)
	{
		// Cleared first so reopening with filters does not stack duplicate rows.
		ClearAllRows();

		if (existingFilters != null && existingFilters.Count > 0)
		{
			foreach (FilterCondition condition in existingFilters)
				AddNewRow(condition);
		}
		else
		{
			AddNewRow();
		}
	}

	/// <summary>
	/// Instantiates a FilterRow, initializes it with available columns,
	/// optionally pre-fills from an existing condition, and wires the delete callback.
	/// </summary>
	private void AddNewRow()
	{
		AddNewRow(null);
	}

	private void AddNewRow(FilterCondition condition)
	{
		if (_rowsContainer == null) return;

		var scene    = GD.Load<PackedScene>("res://FilterRow.tscn");
		var filterRow = scene.Instantiate<FilterRow>();

		// Added before Initialize so the row's own _Ready has run and its nodes exist.
		_rowsContainer.AddChild(filterRow);
		filterRow.Initialize(_availableColumns);
		if (condition != null)
			filterRow.SetCondition(condition);

		filterRow.OnDeleteRequested = (row) => row.QueueFree();
	}

	/// <summary>
	/// Removes and frees all FilterRow children from RowsContainer.
	/// </summary>
	private void ClearAllRows()
	{
		if (_rowsContainer == null) return;

		foreach (Node child in _rowsContainer.GetChildren())
		{
			// QueueFree waits until the end of the frame, so the row is detached now to keep it
			// out of rows added or read in the same frame.
			_rowsContainer.RemoveChild(child);
			child.QueueFree();
		}
	}

	#endregion

	#region Actions

	private void ApplyFilters()
	{
		if (_rowsContainer == null) return;

		var conditions = new List<FilterCondition>();
		foreach (Node child in _rowsContainer.GetChildren())
		{
			// Children that are not FilterRow are skipped.
			if (child is FilterRow filterRow)
				conditions.Add(filterRow.GetCondition());
		}

		// Validate before applying
		string validationError;
		// The error is a translation key; the popup stays open so the rules can be corrected.
		if (!FilterSqlBuilder.TryValidate(conditions, out validationError))
		{
			GetNode<AlertLayer>("/root/AlertLayer")
				.ShowAlert(Tr(validationError), "warning");
			return;
		}

		OnFiltersApplied?.Invoke(conditions);
		Visible = false;
	}

	#endregion
}
