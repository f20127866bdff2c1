/*
 * Collects an export file name and four include options (structure, data, procedures, views) from
 * fixed scene-tree paths, and raises ExportRequested with their current values when the export
 * button is pressed. Initialize pre-fills the file name from a database name.
 */
using Godot;

public partial class DatabaseExportScreen : Control
{
	[Signal]
	public delegate void ExportRequestedEventHandler(string fileName, bool includeStructure, bool includeData, bool includeProcedures, bool includeViews);

	private LineEdit _fileName;
	private CheckButton _structure;
	private CheckButton _data;
	private CheckButton _procedures;
	private CheckButton _views;
	private Button _exportButton;

	public override void _Ready()
	{
		_fileName = GetNode<LineEdit>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/FileName");
		_structure = GetNode<CheckButton>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/OptionsGrid/StructureOption/Structure");
		_data = GetNode<CheckButton>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/OptionsGrid/DataOption/Data");
		_procedures = GetNode<CheckButton>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/OptionsGrid/ProceduresOption/Procedures");
		_views = GetNode<CheckButton>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/OptionsGrid/ViewsOption/Views");
		_exportButton = GetNode<Button>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/ExportButton");

		_exportButton.Pressed += OnExportPressed;
	}

	public void Initialize(string databaseName)
	{
		// A null or blank name falls back to "database", giving "database_export.sql"; other names
		// are trimmed, so " shop " gives "shop_export.sql".
		string safeName = string.IsNullOrWhiteSpace(databaseName) ? "database" : databaseName.Trim();
		// If _Ready has not yet looked up the nodes, the call is queued again with CallDeferred
		// until _fileName is set.
		if (_fileName == null)
		{
			CallDeferred(nameof(Initialize), databaseName);
			return;
		}

		_fileName.Text = safeName + "_export.sql";
	}

	private void OnExportPressed()
	{
		// Sends the trimmed file name and each toggle's state in the signal's parameter order.
		EmitSignal(
			SignalName.ExportRequested,
			_fileName.Text.Trim(),
			_structure.ButtonPressed,
			_data.ButtonPressed,
			_procedures.ButtonPressed,
			_views.ButtonPressed);
	}
}
