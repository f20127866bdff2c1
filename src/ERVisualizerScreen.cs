/*
 * Shows a SQL Server or MySQL database as an entity-relationship graph and exports it to PDF.
 * Initialize reads columns, primary keys and foreign keys into shared dictionaries. It then builds
 * one GraphNode per table, with a row and ports per column, arranges the nodes by connected group
 * and links the real foreign keys. ApplySmartJoin adds suggested links inferred from column names
 * and renumbers output ports where needed, and the hide button toggles unlinked tables. Export
 * uses a QuestPDF document on desktop or an Android singleton fed JSON, both built from the same
 * schema state, while custom input handlers add panning and pinch zoom.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Colors = QuestPDF.Helpers.Colors;

public partial class ERVisualizerScreen : Control
{
	/// <summary>
	/// Scene controls, looked up by fixed node paths in _Ready; the toolbar buttons get their text
	/// and Pressed handlers there.
	/// </summary>
	private GraphEdit _graphEdit;
	private Button _btnSmartJoin;
	private Button _btnHideIsolated;
	private Button _btnExportPdf;
	/// <summary>
	/// Built in code rather than taken from the scene; its FileSelected signal is the only route
	/// into the desktop PDF export.
	/// </summary>
	private FileDialog _saveFileDialog;

	// Datos
	private Dictionary<string, List<string>> _tableColumns = new Dictionary<string, List<string>>();
	/// <summary>
	/// Relations read from the database's foreign key metadata. Only those whose two tables both
	/// came back from the column query are kept, and these are what DrawRealForeignKeys links.
	/// </summary>
	private List<ErRelation> _realFks = new List<ErRelation>();
	/// <summary>
	/// Relations guessed by ApplySmartJoin from column names. Their ToColumn is the target table's
	/// first key column, and grouping, layout and export treat them the same as real ones.
	/// </summary>
	private List<ErRelation> _smartFks = new List<ErRelation>();
	/// <summary>
	/// Per table, the columns drawn with a PK badge and given an input port. Besides real primary
	/// key columns, this also receives every column a real foreign key points at, so a reference to
	/// a unique non-key column still has a port to land on.
	/// </summary>
	private Dictionary<string, HashSet<string>> _primaryKeyColumns = new Dictionary<string, HashSet<string>>();
	/// <summary>
	/// Per table, the source columns of real relations and, after a smart join, of suggested ones;
	/// membership gives a column its FK badge and its output port.
	/// </summary>
	private Dictionary<string, HashSet<string>> _foreignKeyColumns = new Dictionary<string, HashSet<string>>();
	/// <summary>
	/// Per table, column name to the row's child index inside its GraphNode, which is also the slot
	/// number passed to SetSlot and SetSlotEnabledRight.
	/// </summary>
	private Dictionary<string, Dictionary<string, int>> _tableColumnSlotIndex = new Dictionary<string, Dictionary<string, int>>();
	/// <summary>
	/// Godot numbers ports by counting only enabled slots, so a column's input port is how many key
	/// rows come before it, not its slot. For example, rows id(PK), name, code(PK) give id port 0
	/// and code port 1, while code sits in slot 2.
	/// </summary>
	private Dictionary<string, Dictionary<string, int>> _tableColumnInputPortIndex = new Dictionary<string, Dictionary<string, int>>();
	/// <summary>
	/// Output ports are numbered the same way, over FK rows only; EnsureColumnOutputPort rebuilds a
	/// table's entry when a suggested relation adds a new FK row.
	/// </summary>
	private Dictionary<string, Dictionary<string, int>> _tableColumnOutputPortIndex = new Dictionary<string, Dictionary<string, int>>();
	/// <summary>
	/// Table key to a generated node name. GraphEdit addresses connections by node name, and Godot
	/// node names cannot hold the dot in schema.table, so names are generated instead of reused.
	/// </summary>
	private Dictionary<string, string> _tableNodeNames = new Dictionary<string, string>();
	private Dictionary<string, string> _connData;
	private string _dbName;
	/// <summary>
	/// Suffix for the next generated node name; FetchDatabaseSchema resets it to zero together with
	/// every map above.
	/// </summary>
	private int _nodeNameCounter = 0;
	/// <summary>
	/// Toggled by the hide button; besides node visibility it also filters the desktop PDF's table
	/// dictionary and cluster pages.
	/// </summary>
	private bool _isIsolatedHidden = false;
	/// <summary>
	/// Active touches keyed by touch index, holding the latest position of each; the count decides
	/// between one-finger panning and two-finger pinching.
	/// </summary>
	private readonly Dictionary<int, Vector2> _graphTouchPoints = new Dictionary<int, Vector2>();
	/// <summary>
	/// Finger distance at the previous pinch step, compared with the new distance to get the zoom
	/// change; zero while no pinch is running.
	/// </summary>
	private float _lastPinchDistance = 0f;
	private bool _isPinchingGraph = false;
	private bool _isMousePanning = false;
	private Vector2 _lastMousePanPosition = Vector2.Zero;
	/// <summary>
	/// Set when a press lands on a visible GraphNode; while it is set, presses and drags are left
	/// to GraphEdit so the node can be selected and moved.
	/// </summary>
	private bool _isPointerOverGraphNode = false;
	private bool _isTouchPanning = false;
	/// <summary>
	/// Applied both as GraphEdit's own zoom limits and as the clamp for the custom wheel and pinch
	/// zoom, so every zoom path shares one range.
	/// </summary>
	private const float MinGraphZoom = 0.35f;
	private const float MaxGraphZoom = 2.0f;
	/// <summary>
	/// Zoom change per pixel of change in finger distance: fingers moving 50 px further apart add
	/// 50 × 0.006 = 0.3 to the zoom.
	/// </summary>
	private const float PinchZoomSpeed = 0.006f;

	/// <summary>
	/// Wires the toolbar, configures the GraphEdit and builds the save dialog. The graph itself
	/// stays empty until Initialize is called.
	/// </summary>
	public override void _Ready()
	{
		_graphEdit = GetNode<GraphEdit>("VBoxContainer/GraphEdit");
		_btnSmartJoin = GetNode<Button>("VBoxContainer/PanelContainer/HBoxContainer/BtnSmartJoin");
		_btnHideIsolated = GetNode<Button>("VBoxContainer/PanelContainer/HBoxContainer/BtnHideIsolated");
		_btnExportPdf = GetNode<Button>("VBoxContainer/PanelContainer/HBoxContainer/BtnExportPdf");
		
		// Tr looks the key up in the active translation, so labels follow the locale; the hide
		// button text is swapped later by OnBtnHideIsolatedPressed.
		_btnSmartJoin.Text = Tr("KEY_TRY_RELATE");
		_btnHideIsolated.Text = Tr("KEY_HIDE_ISOLATED");
		_btnExportPdf.Text = "\uF1C1";
		_btnExportPdf.TooltipText = Tr("KEY_EXPORT_PDF");
		_btnSmartJoin.Pressed += ApplySmartJoin;
		_btnHideIsolated.Pressed += OnBtnHideIsolatedPressed;
		_btnExportPdf.Pressed += ExportToPdf;

		// Lets a drag from a connected input port detach that link; the resulting
		// DisconnectionRequest is honoured by OnDisconnectionRequest.
		_graphEdit.RightDisconnects = true;
		_graphEdit.MinimapEnabled = true;
		_graphEdit.ShowMenu = true;
		_graphEdit.ShowZoomButtons = true;
		_graphEdit.ShowZoomLabel = true;
		// Grid, minimap and arrange toggles are hidden, so layout only comes from
		// CustomGridArrange and the view from the built-in zoom buttons, wheel, drag and pinch.
		_graphEdit.ShowGridButtons = false;
		_graphEdit.ShowMinimapButton = false;
		_graphEdit.ShowArrangeButton = false;
		_graphEdit.MinimapOpacity = 0.60f;
		_graphEdit.MinimapSize = new Vector2(200, 130);
		_graphEdit.ZoomMin = MinGraphZoom;
		_graphEdit.ZoomMax = MaxGraphZoom;

		// Manual connects and disconnects change only the drawn graph; they are never added to or
		// removed from the relation lists used by grouping, layout and export.
		_graphEdit.ConnectionRequest += OnConnectionRequest;
		_graphEdit.DisconnectionRequest += OnDisconnectionRequest;
		_graphEdit.GuiInput += OnGraphEditGuiInput;
		StyleGraphEditNativeUi();
		
		// A native save dialog on the real filesystem, restricted to .pdf. It must be a child of
		// this screen for PopupCentered in ExportToPdf to show it.
		_saveFileDialog = new FileDialog();
		_saveFileDialog.Mode = Window.ModeEnum.Windowed;
		_saveFileDialog.FileMode = FileDialog.FileModeEnum.SaveFile;
		_saveFileDialog.Access = FileDialog.AccessEnum.Filesystem;
		_saveFileDialog.UseNativeDialog = true;
		_saveFileDialog.Filters = new string[] { "*.pdf ; Portable Document Format" };
		_saveFileDialog.Size = new Vector2I(700, 500);
		_saveFileDialog.Title = Tr("KEY_SAVE_ER_PDF");
		_saveFileDialog.FileSelected += OnSaveFileDialogFileSelected;
		AddChild(_saveFileDialog);
	}

	/// <summary>
	/// Runs every frame. Below zoom 0.45 each table's column rows are hidden so only titles remain,
	/// and at 0.45 or above they are shown again.
	/// </summary>
	public override void _Process(double delta)
	{
		float zoom = _graphEdit.Zoom;
		bool isMinZoom = zoom < 0.45f;
		foreach(var child in _graphEdit.GetChildren())
		{
			if (child is GraphNode node)
			{
				// The column list is the node's own rows, one HBoxContainer per column.
				foreach (var row in node.GetChildren())
				{
					// Visible is written only when it disagrees with the wanted state, so at zoom
					// 0.40 a visible row is hidden once and then left alone on later frames.
					if (row is HBoxContainer columnRow && columnRow.Visible == isMinZoom)
					{
						columnRow.Visible = !isMinZoom;
					}
				}
			}
		}
	}

	/// <summary>
	/// Adds a column to a table's flag set, creating the set on first use with case-insensitive
	/// comparison. Blank table or column names are ignored, so NULLs read as empty strings never
	/// get flags. Table keys stay case-sensitive, since the outer dictionary uses the default
	/// comparer.
	/// </summary>
	private void AddColumnFlag(Dictionary<string, HashSet<string>> map, string tableName, string columnName)
	{
		if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
		{
			return;
		}

		if (!map.ContainsKey(tableName))
		{
			map[tableName] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		}

		map[tableName].Add(columnName);
	}

	/// <summary>
	/// True only when the table has a set and that set holds the column, with column case ignored.
	/// </summary>
	private bool HasColumnFlag(Dictionary<string, HashSet<string>> map, string tableName, string columnName)
	{
		return map.ContainsKey(tableName) && map[tableName].Contains(columnName);
	}

	/// <summary>
	/// The three port and slot lookups return -1 when the table or the column is unknown; every
	/// caller treats a negative value as "no port" and skips or falls back.
	/// </summary>
	private int GetColumnSlotIndex(string tableName, string columnName)
	{
		if (_tableColumnSlotIndex.ContainsKey(tableName) && _tableColumnSlotIndex[tableName].ContainsKey(columnName))
		{
			return _tableColumnSlotIndex[tableName][columnName];
		}
		return -1;
	}

	private int GetColumnInputPortIndex(string tableName, string columnName)
	{
		if (_tableColumnInputPortIndex.ContainsKey(tableName) && _tableColumnInputPortIndex[tableName].ContainsKey(columnName))
		{
			return _tableColumnInputPortIndex[tableName][columnName];
		}
		return -1;
	}

	private int GetColumnOutputPortIndex(string tableName, string columnName)
	{
		if (_tableColumnOutputPortIndex.ContainsKey(tableName) && _tableColumnOutputPortIndex[tableName].ContainsKey(columnName))
		{
			return _tableColumnOutputPortIndex[tableName][columnName];
		}
		return -1;
	}

	/// <summary>
	/// Returns whichever key column the set enumerates first; a HashSet does not keep key ordinal
	/// order, so for a composite key any member may come back. Without flagged keys it falls back
	/// to the first listed column, and to an empty string when the table is unknown or has no
	/// columns.
	/// </summary>
	private string GetFirstPrimaryKeyColumn(string tableName)
	{
		if (_primaryKeyColumns.ContainsKey(tableName))
		{
			foreach (string pk in _primaryKeyColumns[tableName])
			{
				return pk;
			}
		}

		if (_tableColumns.ContainsKey(tableName) && _tableColumns[tableName].Count > 0)
		{
			return _tableColumns[tableName][0];
		}

		return "";
	}

	/// <summary>
	/// Maps a point local to the GraphEdit into global space and tests it against each visible
	/// GraphNode's global rect. Hidden nodes never count, so a press over a hidden table's old spot
	/// still starts panning.
	/// </summary>
	private bool IsGraphPointerOverNode(Vector2 graphLocalPosition)
	{
		if (_graphEdit == null)
		{
			return false;
		}

		Vector2 globalPoint = _graphEdit.GetGlobalTransform() * graphLocalPosition;
		foreach (Node child in _graphEdit.GetChildren())
		{
			if (child is GraphNode graphNode && graphNode.Visible && graphNode.GetGlobalRect().HasPoint(globalPoint))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Runs on GraphEdit's gui_input signal, which Godot emits before the control's own input
	/// handling. Events it handles are accepted so the default behaviour does not also run; presses
	/// over a node are returned unaccepted so GraphEdit can still select and drag that node.
	/// </summary>
	private void OnGraphEditGuiInput(InputEvent inputEvent)
	{
		if (_graphEdit == null)
		{
			return;
		}

		if (inputEvent is InputEventMouseButton mouseButton)
		{
			if (mouseButton.ButtonIndex == MouseButton.Left)
			{
				if (mouseButton.Pressed)
				{
					// Whether a drag pans is decided once, at press time; later motion events only
					// read the stored flags.
					_isPointerOverGraphNode = IsGraphPointerOverNode(mouseButton.Position);
					if (_isPointerOverGraphNode)
					{
						_isMousePanning = false;
						return;
					}

					_isMousePanning = true;
					_lastMousePanPosition = mouseButton.Position;
					// Accepting the press on empty space keeps GraphEdit from also starting its
					// own left-button action there, such as a box selection.
					_graphEdit.AcceptEvent();
				}
				else
				{
					// Release ends both mouse panning and node dragging, and every left-button
					// event returns here, whether it was accepted or not.
					_isMousePanning = false;
					_isPointerOverGraphNode = false;
				}
				return;
			}

			if (mouseButton.ButtonIndex == MouseButton.WheelUp && mouseButton.Pressed)
			{
				// Each wheel notch adds 0.08, clamped to the range, so at 1.96 one more notch
				// gives 2.0 rather than 2.04.
				_graphEdit.Zoom = Mathf.Clamp(_graphEdit.Zoom + 0.08f, MinGraphZoom, MaxGraphZoom);
				_graphEdit.AcceptEvent();
				return;
			}

			if (mouseButton.ButtonIndex == MouseButton.WheelDown && mouseButton.Pressed)
			{
				_graphEdit.Zoom = Mathf.Clamp(_graphEdit.Zoom - 0.08f, MinGraphZoom, MaxGraphZoom);
				_graphEdit.AcceptEvent();
				return;
			}
		}

		if (inputEvent is InputEventMouseMotion mouseMotion && _isMousePanning && !_isPointerOverGraphNode)
		{
			// The move is divided by the zoom, so at zoom 0.5 a 40 px mouse move shifts
			// ScrollOffset by 80; the 0.01 floor keeps the divisor away from zero.
			_graphEdit.ScrollOffset -= mouseMotion.Relative / Mathf.Max(_graphEdit.Zoom, 0.01f);
			_graphEdit.AcceptEvent();
			return;
		}

		if (inputEvent is InputEventScreenTouch screenTouch)
		{
			if (screenTouch.Pressed)
			{
				// Only the first finger down decides between panning and leaving the touch to a
				// node; later fingers just add points for the pinch.
				_graphTouchPoints[screenTouch.Index] = screenTouch.Position;
				if (_graphTouchPoints.Count == 1)
				{
					_isPointerOverGraphNode = IsGraphPointerOverNode(screenTouch.Position);
					_isTouchPanning = !_isPointerOverGraphNode;
				}
			}
			else
			{
				// Pinch state is cleared once fewer than two fingers remain, so the next pinch
				// records a fresh baseline instead of jumping from an old distance.
				_graphTouchPoints.Remove(screenTouch.Index);
				if (_graphTouchPoints.Count == 0)
				{
					_isTouchPanning = false;
					_isPointerOverGraphNode = false;
				}

				if (_graphTouchPoints.Count < 2)
				{
					_isPinchingGraph = false;
					_lastPinchDistance = 0f;
				}
			}

			// A single touch that began on a node is left unaccepted so the node can be dragged;
			// all other touch presses and releases are consumed.
			if (_isPointerOverGraphNode && _graphTouchPoints.Count == 1)
			{
				return;
			}

			_graphEdit.AcceptEvent();
			return;
		}

		if (inputEvent is InputEventScreenDrag screenDrag)
		{
			// The stored point is updated before counting. With two or more fingers the pinch
			// always wins, even when the first touch began on a node.
			_graphTouchPoints[screenDrag.Index] = screenDrag.Position;

			if (_graphTouchPoints.Count >= 2)
			{
				HandleGraphPinchZoom();
				_graphEdit.AcceptEvent();
				return;
			}

			// One-finger drags pan only when that touch did not begin on a node, using the same
			// zoom-scaled scroll as mouse panning.
			if (_graphTouchPoints.Count == 1 && _isTouchPanning && !_isPointerOverGraphNode)
			{
				_graphEdit.ScrollOffset -= screenDrag.Relative / Mathf.Max(_graphEdit.Zoom, 0.01f);
				_graphEdit.AcceptEvent();
			}
		}
	}

	/// <summary>
	/// Takes the first two stored touch points in dictionary order, so with three fingers one of
	/// them is ignored. The first call after a pinch starts only records the distance.
	/// </summary>
	private void HandleGraphPinchZoom()
	{
		if (_graphTouchPoints.Count < 2 || _graphEdit == null)
		{
			return;
		}

		var enumerator = _graphTouchPoints.Values.GetEnumerator();
		enumerator.MoveNext();
		Vector2 first = enumerator.Current;
		enumerator.MoveNext();
		Vector2 second = enumerator.Current;
		float distance = first.DistanceTo(second);

		if (!_isPinchingGraph)
		{
			_isPinchingGraph = true;
			_lastPinchDistance = distance;
			return;
		}

		// The baseline moves on every call, even when the change is too small to apply, so
		// sub-pixel jitter is dropped rather than built up. For example, 200 to 250 px gives a
		// delta of 50 and adds 0.3 to the zoom.
		float pinchDelta = distance - _lastPinchDistance;
		_lastPinchDistance = distance;

		if (Mathf.Abs(pinchDelta) < 1f)
		{
			return;
		}

		_graphEdit.Zoom = Mathf.Clamp(_graphEdit.Zoom + (pinchDelta * PinchZoomSpeed), MinGraphZoom, MaxGraphZoom);
	}

	/// <summary>
	/// Takes the connection values (driver, host, port, user, password, ssl) and the database name,
	/// and keeps both for every later query, export and error report. As an async void method it
	/// handles its own failures: any error while fetching or building is logged, reported and shown
	/// as an alert.
	/// </summary>
	public async void Initialize(Dictionary<string, string> connectionData, string database)
	{
		_connData = connectionData;
		_dbName = database;

		LoadingLayer loadingNode = GetNode<LoadingLayer>("/root/LoadingLayer");
		AlertLayer alertNode = GetNode<AlertLayer>("/root/AlertLayer");

		loadingNode.ShowLoader();

		try
		{
			// The schema must be fully loaded first, because BuildGraphNodes reads the key flags
			// to decide which rows get badges and ports.
			await FetchDatabaseSchema();
			await BuildGraphNodes();

			// Two frames pass so the freshly added nodes can settle their size and layout before
			// CustomGridArrange positions them.
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

			CustomGridArrange();
			await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			// Links are drawn only after nodes are placed and another frame has passed, and only
			// after BuildGraphNodes filled the port maps that DrawRealForeignKeys reads.
			DrawRealForeignKeys();
			_graphEdit.ForceUpdateTransform();
			_graphEdit.QueueRedraw();
		}
		catch (Exception ex)
		{
			GD.PrintErr("DBMASTER_ER_INIT_ERROR type=" + ex.GetType().Name + " message=" + ex.Message);
			ErrorReporter.ReportExceptionAsync("DBMaster ER Initialize Error: " + ex.GetType().Name, ex, new Dictionary<string, object>
			{
				{ "screen", "ERVisualizerScreen" }, { "action", "INITIALIZE_ER_VISUALIZER" }, { "database", _dbName },
				{ "driver", _connData.GetValueOrDefault("driver", "") }, { "host", _connData.GetValueOrDefault("host", "") }, { "port", _connData.GetValueOrDefault("port", "") },
				{ "os", OS.GetName() }, { "model", OS.GetModelName() }
			});
			alertNode.ShowAlert(Tr("KEY_ERROR_LOAD_SCHEMA"), "error");
		}
		finally
		{
			// Awaiting lets the screen leave the tree meanwhile, so the loader is hidden only
			// while this screen is still inside the tree.
			if (IsInsideTree())
			{
				loadingNode.HideLoader();
			}
		}
	}

	private void AutoArrangeGraph()
	{
		_graphEdit.ArrangeNodes();
	}

	/// <summary>
	/// Runs three queries on one connection, for columns, then primary keys, then foreign keys. The
	/// order matters because the foreign key step keeps a relation only when both of its tables
	/// came back from the column query. On failure it logs and reports, then rethrows so Initialize
	/// shows the alert.
	/// </summary>
	private async Task FetchDatabaseSchema()
	{
		string driver = _connData["driver"];

		try
		{
			// Every shared map is emptied and the node counter reset, so a repeated load starts
			// from nothing and node names begin again at ERNode_0.
			_tableColumns.Clear();
			_realFks.Clear();
			_smartFks.Clear();
			_tableNodeNames.Clear();
			_primaryKeyColumns.Clear();
			_foreignKeyColumns.Clear();
			_tableColumnSlotIndex.Clear();
			_tableColumnInputPortIndex.Clear();
			_tableColumnOutputPortIndex.Clear();
			_nodeNameCounter = 0;

			string colQuery = "";
			// The driver is matched by substring, and an unsupported driver throws here before any
			// connection is opened.
			if (driver.Contains("MSSQL"))
			{
				// System-shipped tables are excluded, and ordering by column_id keeps each table's
				// columns in definition order, which becomes the row order in the graph.
				colQuery = @"
					SELECT 
						s.name + '.' + t.name AS table_name,
						c.name AS column_name
					FROM sys.tables t
					INNER JOIN sys.schemas s
						ON t.schema_id = s.schema_id
					INNER JOIN sys.columns c
						ON t.object_id = c.object_id
					WHERE t.is_ms_shipped = 0
					ORDER BY s.name, t.name, c.column_id";
			}
			else if (driver.Contains("MySQL"))
			{
				// DATABASE() is the database of this connection, taken from _dbName by
				// CreateConnection; the BASE TABLE join drops views.
				colQuery = @"
					SELECT 
						CONCAT(c.TABLE_SCHEMA, '.', c.TABLE_NAME) AS table_name,
						c.COLUMN_NAME AS column_name
					FROM INFORMATION_SCHEMA.COLUMNS c
					INNER JOIN INFORMATION_SCHEMA.TABLES t
						ON t.TABLE_SCHEMA = c.TABLE_SCHEMA
						AND t.TABLE_NAME = c.TABLE_NAME
					WHERE c.TABLE_SCHEMA = DATABASE()
						AND t.TABLE_TYPE = 'BASE TABLE'
					ORDER BY c.TABLE_SCHEMA, c.TABLE_NAME, c.ORDINAL_POSITION";
			}
			else
			{
				throw new NotSupportedException("Unsupported ER driver: " + driver);
			}

			using(var conn = CreateConnection())
			{
				await OpenConnectionAsync(conn);

				using(var cmd = CreateCommand(colQuery, conn)) 
				using(var reader = await ExecuteReaderAsync(cmd))
				{
					while(await ReadAsync(reader))
					{
						// GetString turns NULL into an empty string, and the first row seen for a
						// table creates its column list.
						string table = GetString(reader, 0);
						string col = GetString(reader, 1);

						if(!_tableColumns.ContainsKey(table)) _tableColumns[table] = new List<string>();
						_tableColumns[table].Add(col);
					}
				}

				string primaryKeyQuery = "";
				if (driver.Contains("MSSQL"))
				{
					// Rows arrive in key ordinal order but go into a HashSet, so that order is not
					// kept for GetFirstPrimaryKeyColumn.
					primaryKeyQuery = @"
					SELECT
						s.name + '.' + t.name AS table_name,
						c.name AS column_name
					FROM sys.indexes i
					INNER JOIN sys.index_columns ic
						ON i.object_id = ic.object_id
						AND i.index_id = ic.index_id
					INNER JOIN sys.columns c
						ON ic.object_id = c.object_id
						AND ic.column_id = c.column_id
					INNER JOIN sys.tables t
						ON t.object_id = i.object_id
					INNER JOIN sys.schemas s
						ON t.schema_id = s.schema_id
					WHERE i.is_primary_key = 1
						AND t.is_ms_shipped = 0
					ORDER BY s.name, t.name, ic.key_ordinal";
				}
				else if (driver.Contains("MySQL"))
				{
					// In MySQL the primary key constraint is always named PRIMARY, so filtering on
					// that name leaves only key columns.
					primaryKeyQuery = @"
					SELECT
						CONCAT(kcu.TABLE_SCHEMA, '.', kcu.TABLE_NAME) AS table_name,
						kcu.COLUMN_NAME AS column_name
					FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu
					WHERE kcu.TABLE_SCHEMA = DATABASE()
						AND kcu.CONSTRAINT_NAME = 'PRIMARY'
					ORDER BY kcu.TABLE_SCHEMA, kcu.TABLE_NAME, kcu.ORDINAL_POSITION";
				}

				// Both branches above set the query, since other drivers already threw, so this
				// check is always true here.
				if (!string.IsNullOrWhiteSpace(primaryKeyQuery))
				{
					using(var cmd = CreateCommand(primaryKeyQuery, conn))
					using(var reader = await ExecuteReaderAsync(cmd))
					{
						while(await ReadAsync(reader))
						{
							string table = GetString(reader, 0);
							string column = GetString(reader, 1);
							AddColumnFlag(_primaryKeyColumns, table, column);
						}
					}
				}

				string fkQuery = "";
				if (driver.Contains("MSSQL"))
				{
					// One row per column pair, so a composite foreign key becomes several
					// relations, one per column.
					fkQuery = @"
					SELECT
						parentSchema.name + '.' + parentTable.name AS from_table,
						parentCol.name AS from_column,
						refSchema.name + '.' + refTable.name AS to_table,
						refCol.name AS to_column
					FROM sys.foreign_keys fk
					INNER JOIN sys.foreign_key_columns fkc
						ON fk.object_id = fkc.constraint_object_id
					INNER JOIN sys.tables parentTable
						ON fk.parent_object_id = parentTable.object_id
					INNER JOIN sys.schemas parentSchema
						ON parentTable.schema_id = parentSchema.schema_id
					INNER JOIN sys.columns parentCol
						ON parentCol.object_id = parentTable.object_id
						AND parentCol.column_id = fkc.parent_column_id
					INNER JOIN sys.tables refTable
						ON fk.referenced_object_id = refTable.object_id
					INNER JOIN sys.schemas refSchema
						ON refTable.schema_id = refSchema.schema_id
					INNER JOIN sys.columns refCol
						ON refCol.object_id = refTable.object_id
						AND refCol.column_id = fkc.referenced_column_id
					WHERE parentTable.is_ms_shipped = 0
						AND refTable.is_ms_shipped = 0
					ORDER BY parentSchema.name, parentTable.name, parentCol.name";
				}
				else if (driver.Contains("MySQL"))
				{
					// DISTINCT merges repeated rows. A non-null REFERENCED_TABLE_NAME limits
					// KEY_COLUMN_USAGE to foreign key columns, and the TABLES joins drop rows
					// involving views.
					fkQuery = @"
					SELECT DISTINCT
						CONCAT(kcu.TABLE_SCHEMA, '.', kcu.TABLE_NAME) AS from_table,
						kcu.COLUMN_NAME AS from_column,
						CONCAT(kcu.REFERENCED_TABLE_SCHEMA, '.', kcu.REFERENCED_TABLE_NAME) AS to_table,
						kcu.REFERENCED_COLUMN_NAME AS to_column
					FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu
					INNER JOIN INFORMATION_SCHEMA.TABLES parentTable
						ON parentTable.TABLE_SCHEMA = kcu.TABLE_SCHEMA
						AND parentTable.TABLE_NAME = kcu.TABLE_NAME
					INNER JOIN INFORMATION_SCHEMA.TABLES refTable
						ON refTable.TABLE_SCHEMA = kcu.REFERENCED_TABLE_SCHEMA
						AND refTable.TABLE_NAME = kcu.REFERENCED_TABLE_NAME
					WHERE kcu.TABLE_SCHEMA = DATABASE()
						AND kcu.REFERENCED_TABLE_NAME IS NOT NULL
						AND parentTable.TABLE_TYPE = 'BASE TABLE'
						AND refTable.TABLE_TYPE = 'BASE TABLE'
					ORDER BY from_table, from_column, to_table, to_column";
				}
				else
				{
					throw new NotSupportedException("Unsupported ER driver: " + driver);
				}

				using(var cmd = CreateCommand(fkQuery, conn))
				using(var reader = await ExecuteReaderAsync(cmd))
				{
					while(await ReadAsync(reader))
					{
						string startTable = GetString(reader, 0);
						string fromCol = GetString(reader, 1);
						string targetTable = GetString(reader, 2);
						string toCol = GetString(reader, 3);

						// A relation is dropped when either table is missing from the column map;
						// for example, a MySQL key pointing into another schema references a table
						// the column query never listed.
						if(_tableColumns.ContainsKey(startTable) && _tableColumns.ContainsKey(targetTable))
						{
							_realFks.Add(new ErRelation {
								FromTable = startTable,
								FromColumn = fromCol,
								ToTable = targetTable,
								ToColumn = toCol
							});
							AddColumnFlag(_foreignKeyColumns, startTable, fromCol);
							// The referenced column is flagged as a key so it gets an input port
							// even when it is a unique column rather than the primary key.
							AddColumnFlag(_primaryKeyColumns, targetTable, toCol);
						}
					}
				}
			}
		}
		catch(Exception ex)
		{
			GD.PrintErr("Error ER: " + ex.Message);
			ErrorReporter.ReportExceptionAsync("DBMaster ER Schema Error: " + ex.GetType().Name, ex, new Dictionary<string, object>
			{
				{ "screen", "ERVisualizerScreen" }, { "action", "FETCH_DATABASE_SCHEMA" }, { "database", _dbName },
				{ "driver", _connData.GetValueOrDefault("driver", "") }, { "host", _connData.GetValueOrDefault("host", "") }, { "port", _connData.GetValueOrDefault("port", "") },
				{ "os", OS.GetName() }, { "model", OS.GetModelName() }
			});
			throw;
		}
	}

	/// <summary>
	/// Returns the stored name on later calls, so each table keeps one node name; the counter
	/// advances only when a new name is made.
	/// </summary>
	private string GetOrCreateNodeNameForTable(string tableName)
	{
		if (_tableNodeNames.ContainsKey(tableName)) return _tableNodeNames[tableName];
		string nodeName = $"ERNode_{_nodeNameCounter++}";
		_tableNodeNames[tableName] = nodeName;
		return nodeName;
	}

	/// <summary>
	/// Null when the table has no generated name or no child with that name exists in the
	/// GraphEdit.
	/// </summary>
	private GraphNode GetGraphNodeByTableName(string tableName)
	{
		if (!_tableNodeNames.ContainsKey(tableName)) return null;
		return _graphEdit.GetNodeOrNull<GraphNode>(_tableNodeNames[tableName]);
	}

	/// <summary>
	/// Scans the whole connection list and matches all four fields; callers check it before
	/// ConnectNode so a pair of ports repeated by several relations is linked only once.
	/// </summary>
	private bool HasGraphConnection(string fromNode, int fromPort, string toNode, int toPort)
	{
		var connections = _graphEdit.GetConnectionList();
		foreach (var connection in connections)
		{
			if (connection.TryGetValue("from_node", out Variant fn) && connection.TryGetValue("from_port", out Variant fp) &&
				connection.TryGetValue("to_node", out Variant tn) && connection.TryGetValue("to_port", out Variant tp))
			{
				if (fn.AsString() == fromNode && fp.AsInt32() == fromPort &&
					tn.AsString() == toNode && tp.AsInt32() == toPort)
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Creates one GraphNode per table in _tableColumns order, one HBoxContainer row per column,
	/// and fills the slot and port maps as rows are added. A node joins the GraphEdit only after
	/// all its rows and slots are set, and every tenth node yields a frame so large schemas do not
	/// block the UI in one go.
	/// </summary>
	private async Task BuildGraphNodes()
	{
		int count = 0;
		int batchSize = 10;

		foreach (var table in _tableColumns)
		{
			string tableName = table.Key;
			List<string> columns = table.Value;
			string nodeName = GetOrCreateNodeNameForTable(tableName);

			GraphNode node = new GraphNode();
			node.Title = tableName;
			node.Name = nodeName;
			node.Resizable = true;
			
			// Height grows 28 per column, clamped to 180 to 360: 3 columns give 160, raised to
			// 180; 5 give 216; 12 give 412, capped at 360.
			float dynamicHeight = Mathf.Clamp(76f + columns.Count * 28f, 180f, 360f);
			node.CustomMinimumSize = new Vector2(300, dynamicHeight);
			node.Size = new Vector2(300, dynamicHeight);
			
			ApplyGraphNodeStyle(node);

			// Case-insensitive maps, so a relation naming a column in a different case still finds
			// its row and ports.
			_tableColumnSlotIndex[tableName] = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			_tableColumnInputPortIndex[tableName] = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			_tableColumnOutputPortIndex[tableName] = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

			int nextInputPortIndex = 0;
			int nextOutputPortIndex = 0;
			for (int i = 0; i < columns.Count; i++)
			{
				string column = columns[i];
				bool isPrimaryKey = HasColumnFlag(_primaryKeyColumns, tableName, column);
				bool isForeignKey = HasColumnFlag(_foreignKeyColumns, tableName, column);

				HBoxContainer row = new HBoxContainer();
				row.CustomMinimumSize = new Vector2(260, 24);
				row.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
				row.AddThemeConstantOverride("separation", 6);

				Label columnNameLabel = new Label();
				columnNameLabel.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
				columnNameLabel.Text = "• " + column;
				columnNameLabel.AddThemeColorOverride("font_color", new Color("#1F2937"));
				columnNameLabel.AddThemeFontSizeOverride("font_size", 13);
				columnNameLabel.AutowrapMode = TextServer.AutowrapMode.Off;
				columnNameLabel.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
				row.AddChild(columnNameLabel);

				if (isPrimaryKey)
				{
					Label pkLabel = new Label();
					pkLabel.Text = "PK";
					pkLabel.AddThemeColorOverride("font_color", new Color("#15803D"));
					pkLabel.AddThemeFontSizeOverride("font_size", 12);
					row.AddChild(pkLabel);
				}

				if (isForeignKey)
				{
					Label fkLabel = new Label();
					fkLabel.Text = "FK";
					fkLabel.AddThemeColorOverride("font_color", new Color("#B45309"));
					fkLabel.AddThemeFontSizeOverride("font_size", 12);
					row.AddChild(fkLabel);
				}

				node.AddChild(row);
				// GetIndex skips internal children such as the title bar, so this is the row's
				// position among the column rows, which is the slot index SetSlot expects.
				int slotIndex = row.GetIndex();
				_tableColumnSlotIndex[tableName][column] = slotIndex;

				// Port counters advance only on rows whose side is enabled, matching how Godot
				// numbers enabled slots.
				if (isPrimaryKey)
				{
					_tableColumnInputPortIndex[tableName][column] = nextInputPortIndex;
					nextInputPortIndex++;
				}

				if (isForeignKey)
				{
					_tableColumnOutputPortIndex[tableName][column] = nextOutputPortIndex;
					nextOutputPortIndex++;
				}

				// The left (input, green) port is enabled only on key rows and the right (output,
				// blue) port only on FK rows. Both use type 0, so any output can connect to any
				// input, including manual drags.
				node.SetSlot(
					slotIndex,
					isPrimaryKey,
					0,
					new Color("#15803D"),
					isForeignKey,
					0,
					new Color("#2348B8"),
					null,
					null,
					true
				);
			}
		
			_graphEdit.AddChild(node);
			count++;

			// With batchSize 10, a frame is awaited after nodes 10, 20, 30 and so on.
			if (count % batchSize == 0)
			{
				await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
			}
		}
	}

	/// <summary>
	/// The body has rounded bottom corners and the title bar rounded top corners, so together they
	/// read as one card. The selected variants are duplicates with only border, shadow or fill
	/// changed, so selecting a node never shifts its margins.
	/// </summary>
	private void ApplyGraphNodeStyle(GraphNode node)
	{
		node.AddThemeColorOverride("title_color", new Color("#FFFFFF"));
		node.AddThemeFontSizeOverride("title_font_size", 15);

		StyleBoxFlat nodeStyle = new StyleBoxFlat();
		nodeStyle.BgColor = new Color("#FFFFFF");
		nodeStyle.BorderColor = new Color("#BFD7FF");
		nodeStyle.SetBorderWidthAll(1);
		nodeStyle.SetCornerRadius(Corner.TopLeft, 0);
		nodeStyle.SetCornerRadius(Corner.TopRight, 0);
		nodeStyle.SetCornerRadius(Corner.BottomRight, 16);
		nodeStyle.SetCornerRadius(Corner.BottomLeft, 16);
		nodeStyle.ShadowColor = new Color("#00000018");
		nodeStyle.ShadowSize = 12;
		nodeStyle.ShadowOffset = new Vector2(0, 5);
		nodeStyle.SetContentMargin(Side.Left, 10f);
		nodeStyle.SetContentMargin(Side.Top, 10f);
		nodeStyle.SetContentMargin(Side.Right, 10f);
		nodeStyle.SetContentMargin(Side.Bottom, 10f);

		StyleBoxFlat selectedNodeStyle = nodeStyle.Duplicate() as StyleBoxFlat;
		selectedNodeStyle.BorderColor = new Color("#2348B8");
		selectedNodeStyle.SetBorderWidthAll(2);
		selectedNodeStyle.ShadowColor = new Color("#2348B833");
		selectedNodeStyle.ShadowSize = 14;

		StyleBoxFlat titleStyle = new StyleBoxFlat();
		titleStyle.BgColor = new Color("#2348B8");
		titleStyle.SetCornerRadius(Corner.TopLeft, 16);
		titleStyle.SetCornerRadius(Corner.TopRight, 16);
		titleStyle.SetCornerRadius(Corner.BottomRight, 0);
		titleStyle.SetCornerRadius(Corner.BottomLeft, 0);
		titleStyle.SetContentMargin(Side.Left, 12f);
		titleStyle.SetContentMargin(Side.Top, 6f);
		titleStyle.SetContentMargin(Side.Right, 12f);
		titleStyle.SetContentMargin(Side.Bottom, 6f);

		StyleBoxFlat selectedTitleStyle = titleStyle.Duplicate() as StyleBoxFlat;
		selectedTitleStyle.BgColor = new Color("#1E78F0");

		node.AddThemeStyleboxOverride("panel", nodeStyle);
		node.AddThemeStyleboxOverride("panel_selected", selectedNodeStyle);
		node.AddThemeStyleboxOverride("titlebar", titleStyle);
		node.AddThemeStyleboxOverride("titlebar_selected", selectedTitleStyle);
	}

	/// <summary>
	/// Panel for GraphEdit's built-in menu bar, applied by StyleGraphEditNativeUi.
	/// </summary>
	private StyleBoxFlat CreateErToolbarPanelStyle()
	{
		StyleBoxFlat style = new StyleBoxFlat();
		style.BgColor = new Color("#FFFFFF");
		style.BorderColor = new Color("#DDE3EA");
		style.SetBorderWidthAll(1);
		style.SetCornerRadiusAll(12);
		style.ShadowColor = new Color("#00000018");
		style.ShadowSize = 8;
		style.ShadowOffset = new Vector2(0, 3);
		style.SetContentMargin(Side.Left, 6f);
		style.SetContentMargin(Side.Top, 5f);
		style.SetContentMargin(Side.Right, 6f);
		style.SetContentMargin(Side.Bottom, 5f);
		return style;
	}

	private StyleBoxFlat CreateErGraphPanelStyle()
	{
		StyleBoxFlat style = new StyleBoxFlat();
		style.BgColor = new Color("#FFFFFF");
		style.BorderColor = new Color("#E5E7EB");
		style.SetBorderWidthAll(1);
		style.SetCornerRadiusAll(0);
		return style;
	}

	/// <summary>
	/// Shared base for the menu controls; callers pass background and border colours per state,
	/// such as normal, hover, pressed and focus.
	/// </summary>
	private StyleBoxFlat CreateErToolbarButtonStyle(string bgColor, string borderColor)
	{
		StyleBoxFlat style = new StyleBoxFlat();
		style.BgColor = new Color(bgColor);
		style.BorderColor = new Color(borderColor);
		style.SetBorderWidthAll(1);
		style.SetCornerRadiusAll(8);
		style.SetContentMargin(Side.Left, 8f);
		style.SetContentMargin(Side.Top, 6f);
		style.SetContentMargin(Side.Right, 8f);
		style.SetContentMargin(Side.Bottom, 6f);
		return style;
	}

	/// <summary>
	/// Colours, panels and port hot zones for the GraphEdit itself. The larger hot zone values
	/// widen the area around a port where a drag can start or land.
	/// </summary>
	private void StyleGraphEditNativeUi()
	{
		if (_graphEdit == null) return;

		_graphEdit.AddThemeColorOverride("grid_major", new Color("#EEF2F7"));
		_graphEdit.AddThemeColorOverride("grid_minor", new Color("#FAFBFC"));
		_graphEdit.AddThemeColorOverride("activity", new Color("#2348B8"));
		_graphEdit.AddThemeColorOverride("connection_hover_tint_color", new Color("#1E78F0"));
		_graphEdit.AddThemeColorOverride("connection_valid_target_tint_color", new Color("#22C55E"));
		_graphEdit.AddThemeColorOverride("connection_rim_color", new Color("#FFFFFF"));
		_graphEdit.AddThemeColorOverride("selection_fill", new Color("#DBEAFE55"));
		_graphEdit.AddThemeColorOverride("selection_stroke", new Color("#2348B8"));
		_graphEdit.AddThemeStyleboxOverride("panel", CreateErGraphPanelStyle());
		_graphEdit.AddThemeStyleboxOverride("panel_focus", CreateErGraphPanelStyle());
		_graphEdit.AddThemeStyleboxOverride("menu_panel", CreateErToolbarPanelStyle());
		_graphEdit.AddThemeConstantOverride("port_hotzone_inner_extent", 24);
		_graphEdit.AddThemeConstantOverride("port_hotzone_outer_extent", 32);
		_graphEdit.AddThemeConstantOverride("connection_hover_thickness", 2);

		// Deferred, so the walk over the built-in menu's children runs after the current call
		// chain, once _Ready has returned.
		CallDeferred(MethodName.StyleGraphEditNativeInternalControls);
	}

	private void StyleGraphEditNativeInternalControls()
	{
		if (_graphEdit == null) return;
		StyleGraphEditMenuChildren(_graphEdit);
	}

	/// <summary>
	/// Walks the GraphEdit subtree with GetChildren(true) so internal children are included. The
	/// type checks run in the order written, any other Control only gets a panel override, and
	/// every child is recursed into whatever its type.
	/// </summary>
	private void StyleGraphEditMenuChildren(Node node)
	{
		if (node == null) return;

		foreach (Node child in node.GetChildren(true))
		{
			if (child is Button button)
			{
				button.AddThemeColorOverride("font_color", new Color("#2348B8"));
				button.AddThemeColorOverride("font_hover_color", new Color("#1F40A8"));
				button.AddThemeColorOverride("font_pressed_color", new Color("#19368F"));
				button.AddThemeColorOverride("font_disabled_color", new Color("#94A3B8"));
				button.AddThemeStyleboxOverride("normal", CreateErToolbarButtonStyle("#FFFFFF", "#E5E7EB"));
				button.AddThemeStyleboxOverride("hover", CreateErToolbarButtonStyle("#F3F7FF", "#CBD5E1"));
				button.AddThemeStyleboxOverride("pressed", CreateErToolbarButtonStyle("#E8EEFF", "#1E78F0"));
				button.AddThemeStyleboxOverride("disabled", CreateErToolbarButtonStyle("#F3F4F6", "#E5E7EB"));
				button.CustomMinimumSize = new Vector2(34, 34);
				// Focus mode None stops these buttons from taking keyboard focus when clicked.
				button.FocusMode = Control.FocusModeEnum.None;
			}
			else if (child is Label label)
			{
				label.AddThemeColorOverride("font_color", new Color("#1F2937"));
				label.AddThemeFontSizeOverride("font_size", 14);
				label.CustomMinimumSize = new Vector2(42, 34);
				label.HorizontalAlignment = HorizontalAlignment.Center;
				label.VerticalAlignment = VerticalAlignment.Center;
			}
			else if (child is SpinBox spinBox)
			{
				spinBox.AddThemeColorOverride("font_color", new Color("#1F2937"));
				spinBox.AddThemeColorOverride("font_uneditable_color", new Color("#1F2937"));
				spinBox.AddThemeColorOverride("font_placeholder_color", new Color("#94A3B8"));
				spinBox.AddThemeStyleboxOverride("normal", CreateErToolbarButtonStyle("#FFFFFF", "#E5E7EB"));
				spinBox.AddThemeStyleboxOverride("focus", CreateErToolbarButtonStyle("#FFFFFF", "#1E78F0"));
				spinBox.AddThemeStyleboxOverride("read_only", CreateErToolbarButtonStyle("#F8FAFC", "#E5E7EB"));
				spinBox.CustomMinimumSize = new Vector2(62, 34);
			}
			else if (child is OptionButton optionButton)
			{
				optionButton.AddThemeColorOverride("font_color", new Color("#1F2937"));
				optionButton.AddThemeColorOverride("font_hover_color", new Color("#1F2937"));
				optionButton.AddThemeColorOverride("font_pressed_color", new Color("#1F2937"));
				optionButton.AddThemeColorOverride("font_focus_color", new Color("#1F2937"));
				optionButton.AddThemeColorOverride("font_hover_pressed_color", new Color("#1F2937"));
				optionButton.AddThemeColorOverride("font_selected_color", new Color("#1F2937"));
				optionButton.AddThemeStyleboxOverride("normal", CreateErToolbarButtonStyle("#FFFFFF", "#E5E7EB"));
				optionButton.AddThemeStyleboxOverride("hover", CreateErToolbarButtonStyle("#F3F7FF", "#CBD5E1"));
				optionButton.AddThemeStyleboxOverride("pressed", CreateErToolbarButtonStyle("#E8EEFF", "#1E78F0"));
				optionButton.AddThemeStyleboxOverride("focus", CreateErToolbarButtonStyle("#FFFFFF", "#1E78F0"));
				optionButton.CustomMinimumSize = new Vector2(64, 34);
				OptionButtonPopupStyler.Attach(optionButton);
			}
			else if (child is Control control)
			{
				control.AddThemeStyleboxOverride("panel", CreateErToolbarButtonStyle("#FFFFFF", "#E5E7EB"));
			}

			StyleGraphEditMenuChildren(child);
		}
	}

	/// <summary>
	/// Connects each real relation from the source column's output port to the target column's
	/// input port. Relations with a missing node are logged and skipped, and those whose source
	/// column has no output port are skipped silently.
	/// </summary>
	private void DrawRealForeignKeys()
	{
		foreach (ErRelation rel in _realFks)
		{
			if (!_tableNodeNames.ContainsKey(rel.FromTable) || !_tableNodeNames.ContainsKey(rel.ToTable))
			{
				GD.PrintErr($"DBMASTER_ER_CONNECT_SKIP missing node from={rel.FromTable} to={rel.ToTable}");
				continue;
			}

			string fromNode = _tableNodeNames[rel.FromTable];
			string toNode = _tableNodeNames[rel.ToTable];
			int fromPort = GetColumnOutputPortIndex(rel.FromTable, rel.FromColumn);
			int toPort = GetColumnInputPortIndex(rel.ToTable, rel.ToColumn);

			if (fromPort < 0)
			{
				continue;
			}

			// If the target column has no input port, the link goes to the target table's first
			// key column; if that has none either, the relation is not drawn.
			if (toPort < 0)
			{
				string fallbackPk = GetFirstPrimaryKeyColumn(rel.ToTable);
				toPort = GetColumnInputPortIndex(rel.ToTable, fallbackPk);
			}

			if (toPort >= 0 && !HasGraphConnection(fromNode, fromPort, toNode, toPort))
			{
				_graphEdit.ConnectNode(fromNode, fromPort, toNode, toPort);
				GD.Print($"DBMASTER_ER_CONNECT_REAL from={rel.FromTable}.{rel.FromColumn}({fromNode}:{fromPort}) to={rel.ToTable}.{rel.ToColumn}({toNode}:{toPort})");
			}
		}
	}

	// Lógica SmartJoin (Inferencia basada en convenciones de nombres)
	private async void ApplySmartJoin()
	{
		// Shows the loader and waits a frame so it is drawn before the search starts. The search
		// compares every column with every other table's bare name, so its cost grows with columns
		// times tables. It runs on a worker thread that only reads the shared maps; the graph is
		// changed only after the await.
		GetNode<LoadingLayer>("/root/LoadingLayer").ShowLoader();
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

		int connectionsMade = 0;

		List<ErRelation> newSmartRelations = new List<ErRelation>();

		/// todo esto se hace en un hilo aparte para no bloquear freezar en pantalla en tablas con muchas relaciones
		await Task.Run(() =>
		{
			foreach (var sourceTable in _tableColumns)
			{
				
				string sourceName = sourceTable.Key;
				foreach (var col in sourceTable.Value)
				{
					string colNameLower = col.ToLower();
					foreach (var targetTable in _tableColumns)
					{
						string targetName = targetTable.Key;
						// A table is never suggested as a target for its own columns.
						if (sourceName == targetName) continue;

						// The schema prefix is cut after the last dot, so sales.order_item is
						// compared as order_item.
						string targetTableOnlyName = targetName.Contains(".") ? targetName.Substring(targetName.LastIndexOf(".") + 1) : targetName;
						targetTableOnlyName = targetTableOnlyName.ToLower();

						// Both sides are lowercased. For target dbo.Cliente the bare name is
						// cliente, so id_cliente, cliente_id, idcliente, clienteid and
						// clientecodigo match, while clienteId_old does not.
						if (colNameLower == "id_" + targetTableOnlyName ||
							colNameLower == targetTableOnlyName + "_id" ||
							colNameLower == "id" + targetTableOnlyName ||
							colNameLower == targetTableOnlyName + "id" ||
							colNameLower == targetTableOnlyName + "codigo")
						{
							// A guess is dropped when the same source column already links to the
							// same target, real or suggested. Each source column and target pair
							// is visited once per run, so this run's list has no repeats.
							bool exists = _realFks.Exists(x => x.FromTable == sourceName && x.ToTable == targetName && x.FromColumn == col) ||
										  _smartFks.Exists(x => x.FromTable == sourceName && x.ToTable == targetName && x.FromColumn == col);

							if (!exists)
							{
								// The target column is the target table's first key column, or its
								// first column when it has no key.
								string pk = GetFirstPrimaryKeyColumn(targetName);

								newSmartRelations.Add(new ErRelation
								{
									FromTable = sourceName,
									FromColumn = col,
									ToTable = targetName,
									ToColumn = pk
								});

								// Counted together with the list, so the count shown in the alert
								// equals the number of relations added.
								connectionsMade++;
							}
						}
					}
				}
			}
		});

		if (connectionsMade > 0)
		{
			foreach (var relation in newSmartRelations)
			{
				_smartFks.Add(relation);
				// The column must be flagged as FK before EnsureColumnOutputPort runs, because
				// that method renumbers output ports by counting FK-flagged columns.
				AddColumnFlag(_foreignKeyColumns, relation.FromTable, relation.FromColumn);

				GraphNode fromGraphNode = GetGraphNodeByTableName(relation.FromTable);
				// Relations whose source node or either node name is missing are still recorded in
				// _smartFks but are not drawn.
				if (fromGraphNode != null && _tableNodeNames.ContainsKey(relation.FromTable) && _tableNodeNames.ContainsKey(relation.ToTable))
				{
					string fromNode = _tableNodeNames[relation.FromTable];
					string toNode = _tableNodeNames[relation.ToTable];
					EnsureColumnOutputPort(fromGraphNode, fromNode, relation.FromTable, relation.FromColumn);
					int fromPort = GetColumnOutputPortIndex(relation.FromTable, relation.FromColumn);
					int toPort = GetColumnInputPortIndex(relation.ToTable, relation.ToColumn);

					if (toPort < 0)
					{
						string fallbackPk = GetFirstPrimaryKeyColumn(relation.ToTable);
						toPort = GetColumnInputPortIndex(relation.ToTable, fallbackPk);
					}

					int slotIndex = GetColumnSlotIndex(relation.FromTable, relation.FromColumn);

					// The source row is re-slotted in purple to set suggested links apart.
					if (fromPort >= 0)
					{
						// The left port stays enabled for columns that are also keys, so the
						// column's input links keep their port number.
						fromGraphNode.SetSlot(slotIndex, HasColumnFlag(_primaryKeyColumns, relation.FromTable, relation.FromColumn), 0, new Color("#15803D"), true, 0, new Color("#7C3AED"), null, null, true);
					}

					if (fromPort >= 0 && toPort >= 0 && !HasGraphConnection(fromNode, fromPort, toNode, toPort))
					{
						_graphEdit.ConnectNode(fromNode, fromPort, toNode, toPort);
					}
				}
			}

			// Grouping has changed, so tables that just gained a suggested link move out of the
			// isolated grid into relational rows.
			CustomGridArrange();
			GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(string.Format(Tr("KEY_RELATIONS_FOUND_COUNT"), connectionsMade), "success");
		}

		GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();
		// The button is disabled after one run, including a run that found nothing, so suggestions
		// are searched only once per screen.
		_btnSmartJoin.Disabled = true;
	}

	/// <summary>
	/// Gives an inferred FK column its output port. Godot counts only enabled ports, so the table's
	/// output ports are renumbered and the links already leaving the node are moved to the new numbers.
	/// </summary>
	private void EnsureColumnOutputPort(GraphNode node, string nodeName, string tableName, string columnName)
	{
		// Columns that already have an output port, such as real FK columns, need no renumbering.
		if (GetColumnOutputPortIndex(tableName, columnName) >= 0) return;
		// Reverse map from old port number to column, built before renumbering so existing links
		// can be traced to their columns.
		var oldPorts = new Dictionary<int, string>();
		foreach (var entry in _tableColumnOutputPortIndex[tableName]) oldPorts[entry.Value] = entry.Key;
		int nextOutputPortIndex = 0;
		// Renumbers in row order over FK-flagged columns. For example, FK rows b on port 0 and d
		// on port 1, with new row c between them, become b 0, c 1, d 2.
		foreach (string column in _tableColumns[tableName])
		{
			if (HasColumnFlag(_foreignKeyColumns, tableName, column)) _tableColumnOutputPortIndex[tableName][column] = nextOutputPortIndex++;
		}
		// Enabling the right slot makes Godot count it among the output ports, matching the new
		// numbering.
		node.SetSlotEnabledRight(GetColumnSlotIndex(tableName, columnName), true);

		// All affected links are removed in one pass and reconnected afterwards, so a new port
		// number is never reused by a link still waiting to move. In the example, the link on old
		// port 1 (d) comes back on port 2.
		var moved = new List<(int Port, StringName ToNode, int ToPort)>();
		foreach (var connection in _graphEdit.GetConnectionList())
		{
			int fromPort = connection["from_port"].AsInt32();
			// Only links leaving this node from a port recorded before renumbering are moved;
			// other nodes' links are left untouched.
			if (connection["from_node"].AsString() != nodeName || !oldPorts.ContainsKey(fromPort)) continue;
			_graphEdit.DisconnectNode(nodeName, fromPort, connection["to_node"].AsStringName(), connection["to_port"].AsInt32());
			moved.Add((_tableColumnOutputPortIndex[tableName][oldPorts[fromPort]], connection["to_node"].AsStringName(), connection["to_port"].AsInt32()));
		}
		foreach (var link in moved) _graphEdit.ConnectNode(nodeName, link.Port, link.ToNode, link.ToPort);
	}

	/// <summary>
	/// Desktop systems pick a path in the save dialog, Android hands the data to the exporter
	/// singleton, and any other OS gets an error alert.
	/// </summary>
	private void ExportToPdf()
	{
		string osName = OS.GetName();

		if (osName == "Windows" || osName == "macOS" || osName == "Linux")
		{
			// Only a suggested name; the PDF is written once the user confirms and FileSelected
			// calls GenerateStyledErPdfFile.
			_saveFileDialog.CurrentFile = "Diagrama_ER_" + _dbName + ".pdf";
			_saveFileDialog.PopupCentered();
		}
		else if (osName == "Android")
		{
			ExportErPdfWithAndroidPlugin();
		}
		else
		{
			GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_ERR_EXPORT"), "error");
		}
	}

	/// <summary>
	/// Builds the Android file name. A blank database name becomes "database", and each character
	/// in Path.GetInvalidFileNameChars becomes an underscore; that set depends on the running
	/// platform. The local time stamp has its colons turned into hyphens, giving
	/// Diagrama_ER_&lt;db&gt;_&lt;stamp&gt;.pdf.
	/// </summary>
	private string BuildSafeErPdfFileName()
	{
		string dbPart = string.IsNullOrWhiteSpace(_dbName) ? "database" : _dbName;
		foreach (char invalidChar in Path.GetInvalidFileNameChars())
		{
			dbPart = dbPart.Replace(invalidChar, '_');
		}

		string stamp = Time.GetDatetimeStringFromSystem(false, false).Replace(":", "-").Replace(" ", "_");
		return $"Diagrama_ER_{dbPart}_{stamp}.pdf";
	}

	/// <summary>
	/// Serialises relations as a JSON array of objects with from_table, from_column, to_table and
	/// to_column, kept in list order.
	/// </summary>
	private string BuildRelationsJson(List<ErRelation> relations)
	{
		List<Dictionary<string, string>> payload = new List<Dictionary<string, string>>();
		foreach (ErRelation relation in relations)
		{
			payload.Add(new Dictionary<string, string>
			{
				{ "from_table", relation.FromTable },
				{ "from_column", relation.FromColumn },
				{ "to_table", relation.ToTable },
				{ "to_column", relation.ToColumn }
			});
		}

		return JsonSerializer.Serialize(payload);
	}

	/// <summary>
	/// Serialises a JSON object keyed by table, each holding its columns in order with name, is_pk
	/// and is_fk, so the exporter gets the same badges as the graph.
	/// </summary>
	private string BuildErTablesJson()
	{
		Dictionary<string, List<Dictionary<string, object>>> payload = new Dictionary<string, List<Dictionary<string, object>>>();
		foreach (var table in _tableColumns)
		{
			List<Dictionary<string, object>> columns = new List<Dictionary<string, object>>();
			foreach (string columnName in table.Value)
			{
				columns.Add(new Dictionary<string, object>
				{
					{ "name", columnName },
					{ "is_pk", HasColumnFlag(_primaryKeyColumns, table.Key, columnName) },
					{ "is_fk", HasColumnFlag(_foreignKeyColumns, table.Key, columnName) }
				});
			}
			payload[table.Key] = columns;
		}

		return JsonSerializer.Serialize(payload);
	}

	/// <summary>
	/// Checks for the exporter singleton, then passes six strings: file name, database name, tables
	/// JSON, real and suggested relations, and translated labels. Any exception is logged, reported
	/// and shown as an export error.
	/// </summary>
	private void ExportErPdfWithAndroidPlugin()
	{
		try
		{
			if (!Engine.HasSingleton("DbMasterPdfExporterPlugin"))
			{
				GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_ERR_EXPORT"), "error");
				return;
			}

			GodotObject exporter = Engine.GetSingleton("DbMasterPdfExporterPlugin");
			string fileName = BuildSafeErPdfFileName();
			string tablesJson = BuildErTablesJson();
			string realRelationsJson = BuildRelationsJson(_realFks);
			string suggestedRelationsJson = BuildRelationsJson(_smartFks);
			string pdfLabelsJson = BuildPdfLabelsJson();
			string result = exporter.Call(
				"export_er_pdf",
				fileName,
				_dbName,
				tablesJson,
				realRelationsJson,
				suggestedRelationsJson,
				pdfLabelsJson
			).ToString();

			HandleAndroidErPdfExportResult(result);
		}
		catch (Exception ex)
		{
			GD.PrintErr("DBMASTER_ANDROID_ER_PDF_EXPORT_ERROR type=" + ex.GetType().Name + " message=" + ex.Message);
			ErrorReporter.ReportExceptionAsync("DBMaster Android ER PDF Export Error: " + ex.GetType().Name, ex, new Dictionary<string, object>
			{
				{ "screen", "ERVisualizerScreen" }, { "action", "EXPORT_ER_PDF_ANDROID_PLUGIN" }, { "database", _dbName },
				{ "driver", _connData.GetValueOrDefault("driver", "") }, { "os", OS.GetName() }, { "model", OS.GetModelName() }
			});
			GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_ERR_EXPORT"), "error");
		}
	}

	/// <summary>
	/// Expects OK|collection|path on success; anything else, including an empty result, is logged
	/// where possible and shown as an export error.
	/// </summary>
	private void HandleAndroidErPdfExportResult(string result)
	{
		if (string.IsNullOrWhiteSpace(result))
		{
			GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_ERR_EXPORT"), "error");
			return;
		}

		if (result.StartsWith("OK|"))
		{
			// Split into at most three parts, so a path holding "|" stays whole. A missing
			// collection falls back to a fixed default name and a missing path becomes empty.
			string[] parts = result.Split("|", 3);
			string collection = parts.Length > 1 ? parts[1] : "Descargas";
			string path = parts.Length > 2 ? parts[2] : "";
			GetNode<AlertLayer>("/root/AlertLayer").ShowFloatingNotice(
				$"{Tr("KEY_EXPORT_SUCCESS")}\n{Tr("KEY_SAVED_IN")}: {collection} / {path}\n{Tr("KEY_TAP_NOTIFICATION_OPEN_PDF")}",
				"success"
			);
			return;
		}

		GD.PrintErr("DBMASTER_ANDROID_ER_PDF_EXPORT_ERROR result=" + result);
		GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_ERR_EXPORT"), "error");
	}

	/// <summary>
	/// The keys are fixed identifiers for the exporter, the values are this locale's translations,
	/// and locale reduces the language to es or en.
	/// </summary>
	private string BuildPdfLabelsJson()
	{
		Dictionary<string, string> labels = new Dictionary<string, string>
		{
			{ "locale", GetPdfExportLanguage() },
			{ "database_report", Tr("KEY_DATABASE_REPORT") },
			{ "data_dictionary", Tr("KEY_DATA_DICTIONARY") },
			{ "table_dictionary", Tr("KEY_TABLE_DICTIONARY") },
			{ "table", Tr("KEY_TABLE") },
			{ "rows", Tr("KEY_ROWS") },
			{ "exported_rows", Tr("KEY_EXPORTED_ROWS") },
			{ "page", Tr("KEY_PAGE") },
			{ "of", Tr("KEY_OF") },
			{ "downloads", Tr("KEY_DOWNLOADS") },
			{ "documents", Tr("KEY_DOCUMENTS") },
			{ "tap_notification_open_pdf", Tr("KEY_TAP_NOTIFICATION_OPEN_PDF") },
			{ "er_diagram", Tr("KEY_ER_DIAGRAM") },
			{ "real_relationships", Tr("KEY_REAL_RELATIONSHIPS") },
			{ "suggested_relationships", Tr("KEY_SUGGESTED_RELATIONSHIPS") },
			{ "no_relationships", Tr("KEY_NO_RELATIONSHIPS") },
			{ "logical_diagram", Tr("KEY_LOGICAL_DIAGRAM") },
			{ "related_tables", Tr("KEY_RELATED_TABLES") },
			{ "isolated_tables", Tr("KEY_ISOLATED_TABLES") },
			{ "more_fields", Tr("KEY_MORE_FIELDS") },
			{ "tables", Tr("KEY_TABLES") },
			{ "fields", Tr("KEY_FIELDS") },
			{ "relationships", Tr("KEY_RELATIONSHIPS") },
			{ "primary_key", Tr("KEY_PRIMARY_KEY") },
			{ "foreign_key", Tr("KEY_FOREIGN_KEY") },
			{ "cluster", Tr("KEY_CLUSTER") },
			{ "group_contains_tables", Tr("KEY_GROUP_CONTAINS_TABLES") }
		};

		return JsonSerializer.Serialize(labels);
	}

	/// <summary>
	/// es_MX and es give "es"; every other locale, such as fr, gives "en".
	/// </summary>
	private string GetPdfExportLanguage()
	{
		string locale = TranslationServer.GetLocale().ToLowerInvariant();
		return locale.StartsWith("es") ? "es" : "en";
	}

	/// <summary>
	/// An empty path produces no export; a cancelled dialog never raises FileSelected at all.
	/// </summary>
	private void OnSaveFileDialogFileSelected(string path)
	{
		if (!string.IsNullOrEmpty(path)) GenerateStyledErPdfFile(path);
	}

	/// <summary>
	/// Any drag GraphEdit reports is accepted without checking columns or keys.
	/// </summary>
	private void OnConnectionRequest(StringName fromNode, long fromPort, StringName toNode, long toPort)
	{
		_graphEdit.ConnectNode(fromNode, (int)fromPort, toNode, (int)toPort);
	}

	private void OnDisconnectionRequest(StringName fromNode, long fromPort, StringName toNode, long toPort)
	{
		_graphEdit.DisconnectNode(fromNode, (int)fromPort, toNode, (int)toPort);
	}

	/// <summary>
	/// Returns IDisposable so the helpers below can branch on the concrete driver type. Missing
	/// keys read as empty strings, and ssl is on only when the stored value is exactly "True".
	/// </summary>
	private IDisposable CreateConnection()
	{
		string driver = _connData.GetValueOrDefault("driver", "");
		string host = _connData.GetValueOrDefault("host", "");
		string port = _connData.GetValueOrDefault("port", "");
		string user = _connData.GetValueOrDefault("user", "");
		string password = _connData.GetValueOrDefault("password", "");
		bool ssl = _connData.GetValueOrDefault("ssl", "") == "True";

		if (driver.Contains("MSSQL"))
		{
			// SQL Server takes the port after a comma, so host db1 with port 1433 gives db1,1433.
			// With ssl off, encryption is optional and the server certificate is not validated.
			SqlConnectionStringBuilder sqlBuilder = new SqlConnectionStringBuilder
			{
				DataSource = host + "," + port,
				InitialCatalog = _dbName,
				UserID = user,
				Password = password,
				Encrypt = ssl ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
				TrustServerCertificate = !ssl
			};
			return new SqlConnection(sqlBuilder.ConnectionString);
		}

		if (driver.Contains("MySQL"))
		{
			// A blank or non-numeric port falls back to 3306.
			MySqlConnectionStringBuilder mySqlBuilder = new MySqlConnectionStringBuilder
			{
				Server = host,
				Port = uint.TryParse(port, out uint parsedPort) ? parsedPort : 3306,
				UserID = user,
				Password = password,
				Database = _dbName,
				SslMode = ssl ? MySqlSslMode.Required : MySqlSslMode.None
			};
			return new MySqlConnection(mySqlBuilder.ConnectionString);
		}

		throw new NotSupportedException("Unsupported ER driver: " + driver);
	}

	/// <summary>
	/// Opens whichever of the two connection types it receives; any other object passes through
	/// unopened.
	/// </summary>
	private async Task OpenConnectionAsync(IDisposable conn)
	{
		if (conn is SqlConnection sqlConn)
		{
			await sqlConn.OpenAsync();
			return;
		}

		if (conn is MySqlConnection mySqlConn)
		{
			await mySqlConn.OpenAsync();
		}
	}

	/// <summary>
	/// Binds the query to the given connection, so all three schema queries share the one opened in
	/// FetchDatabaseSchema.
	/// </summary>
	private IDisposable CreateCommand(string query, IDisposable conn)
	{
		if (conn is SqlConnection sqlConn)
		{
			return new SqlCommand(query, sqlConn);
		}

		if (conn is MySqlConnection mySqlConn)
		{
			return new MySqlCommand(query, mySqlConn);
		}

		throw new NotSupportedException("Unsupported ER connection type: " + conn.GetType().Name);
	}

	/// <summary>
	/// Both providers return DbDataReader subclasses, so the read loops and GetString stay the same
	/// for both drivers.
	/// </summary>
	private async Task<DbDataReader> ExecuteReaderAsync(IDisposable cmd)
	{
		if (cmd is SqlCommand sqlCmd)
		{
			return await sqlCmd.ExecuteReaderAsync();
		}

		if (cmd is MySqlCommand mySqlCmd)
		{
			return await mySqlCmd.ExecuteReaderAsync();
		}

		throw new NotSupportedException("Unsupported ER command type: " + cmd.GetType().Name);
	}

	private async Task<bool> ReadAsync(DbDataReader reader)
	{
		return await reader.ReadAsync();
	}

	/// <summary>
	/// Reads a column by position, turning NULL into an empty string.
	/// </summary>
	private string GetString(DbDataReader reader, int index)
	{
		return reader.IsDBNull(index) ? "" : reader.GetString(index);
	}

	/// <summary>
	/// Finds connected groups of tables over real and suggested relations, treating each relation
	/// as undirected. The result lists multi-table groups largest first, followed by one group
	/// holding every single table.
	/// </summary>
	private List<List<string>> GetTableGroups()
	{
		var graph = new Dictionary<string, HashSet<string>>();
		foreach (var t in _tableColumns.Keys)
		{
			graph[t] = new HashSet<string>();
		}

		// Edges are added both ways, so a chain a→b←c forms one group even though a and c never
		// reference each other.
		foreach (var fk in _realFks)
		{
			if (graph.ContainsKey(fk.FromTable) && graph.ContainsKey(fk.ToTable))
			{
				graph[fk.FromTable].Add(fk.ToTable);
				graph[fk.ToTable].Add(fk.FromTable);
			}
		}

		foreach (var fk in _smartFks)
		{
			if (graph.ContainsKey(fk.FromTable) && graph.ContainsKey(fk.ToTable))
			{
				graph[fk.FromTable].Add(fk.ToTable);
				graph[fk.ToTable].Add(fk.FromTable);
			}
		}

		var visited = new HashSet<string>();
		var result = new List<List<string>>();

		// Breadth-first search from each unvisited table; tables are marked when queued, so none
		// is added to a group twice.
		foreach (var table in graph.Keys)
		{
			if (!visited.Contains(table))
			{
				var group = new List<string>();
				var queue = new Queue<string>();
				queue.Enqueue(table);
				visited.Add(table);

				while (queue.Count > 0)
				{
					var curr = queue.Dequeue();
					group.Add(curr);

					foreach (var neighbor in graph[curr])
					{
						if (!visited.Contains(neighbor))
						{
							visited.Add(neighbor);
							queue.Enqueue(neighbor);
						}
					}
				}
				result.Add(group);
			}
		}

		var finalGroups = new List<List<string>>();
		var rootIsolatedGroup = new List<string>();

		// A table whose only relation points at itself also forms a group of one and lands here,
		// even though TableHasRelation is true for it.
		foreach (var group in result)
		{
			if (group.Count == 1)
			{
				rootIsolatedGroup.Add(group[0]);
			}
			else
			{
				finalGroups.Add(group);
			}
		}

		// Larger groups come first, so the biggest cluster is laid out and printed first.
		finalGroups.Sort((a, b) => b.Count.CompareTo(a.Count));

		// The single-table group is last only when it exists, so callers that take the last group
		// must check the tables themselves.
		if (rootIsolatedGroup.Count > 0)
		{
			finalGroups.Add(rootIsolatedGroup);
		}

		return finalGroups;
	}

	/// <summary>
	/// Places visible nodes: each relational group goes in one row, the rows continue left to right
	/// at the same Y, and tables without relations form a square grid to the right. Hidden nodes
	/// are skipped and keep their PositionOffset.
	/// </summary>
	private void CustomGridArrange()
	{
		var groups = GetTableGroups();
		
		float startOriginX = 50f;
		float startOriginY = 50f;
		
		float nodeWidth = 280f; // ancho nodo ER
		// The tallest node: BuildGraphNodes clamps heights to 360.
		float maxNodeHeight = 360f;
		float nodeGapX = 180f;
		float groupGapX = 260f;
		float isolatedGapX = 90f;
		float isolatedGapY = 80f;

		float currentX = startOriginX;
		float currentY = startOriginY;
		float maxGroupY = 0f;

		List<string> isolatedTables = new List<string>();
		List<List<string>> relationalGroups = new List<List<string>>();

		foreach (var group in groups)
		{
			// Hidden nodes are dropped here, so hiding isolated tables frees their grid cells on
			// the next arrange.
			List<string> visibleGroup = new List<string>();
			foreach (string tableName in group)
			{
				GraphNode node = GetGraphNodeByTableName(tableName);
				if (node != null && node.Visible) visibleGroup.Add(tableName);
			}
			if (visibleGroup.Count == 0) continue;

			bool hasRelation = false;
			// A group is relational when any visible table in it has a real or suggested relation;
			// if the single-table group holds a self-referencing table, that whole group is laid
			// out as a row.
			foreach(var t in visibleGroup) if (_realFks.Exists(f => f.FromTable == t || f.ToTable == t) || _smartFks.Exists(f => f.FromTable == t || f.ToTable == t)) { hasRelation = true; break; }

			if (hasRelation)
			{
				relationalGroups.Add(visibleGroup);
			}
			else
			{
				isolatedTables.AddRange(visibleGroup);
			}
		}

		foreach (var group in relationalGroups)
		{
			// OrderGroupDirectional puts referenced tables first; after reversing, referencing
			// tables sit to the left of the tables they reference.
			List<string> orderedGroup = OrderGroupDirectional(group);

		    // Invertir para que las tablas relacionadas apunten hacia la izquierda 
		    orderedGroup.Reverse();

			int gCount = orderedGroup.Count;
		    float gMaxY = maxNodeHeight;
		    
		    for (int i = 0; i < orderedGroup.Count; i++)
		    {
		        string tableName = orderedGroup[i];
		        GraphNode node = GetGraphNodeByTableName(tableName);
		        if (node != null && node.Visible)
		        {
		            // Nodes in a group step 280 + 180 = 460 apart, so the third node of a group
		            // starting at x 50 lands at x 970.
		            float nX = currentX + (i * (nodeWidth + nodeGapX));
		            float nY = currentY;
		            
		            node.PositionOffset = new Vector2(nX, nY);
		        }
		    }

		    // A group of 3 is 3 × 280 + 2 × 180 = 1200 wide, so the next group starts 1200 + 260 =
		    // 1460 further right.
		    float groupWidth = gCount * nodeWidth + Math.Max(0, gCount - 1) * nodeGapX;
		    currentX += groupWidth + groupGapX;
		    maxGroupY = Mathf.Max(maxGroupY, gMaxY);
		}

		// Rangos para tablas aisladas en grilla
		if (isolatedTables.Count > 0)
		{
			// currentX already includes one group gap after the last row, so isolated tables start
			// two gaps, 520 units, right of the last group.
			float isoStartX = currentX + groupGapX;
			float isoStartY = startOriginY;
			
			// The grid is about square: 10 isolated tables give ceil(sqrt(10)) = 4 per row. Table
			// 9 then sits in column 1, row 2, at x isoStartX + 370 and y 50 + 2 × 440 = 930.
			int isoNodesPerRow = Mathf.CeilToInt(Mathf.Sqrt(isolatedTables.Count));
			if (isoNodesPerRow < 1) isoNodesPerRow = 1;

			for (int i = 0; i < isolatedTables.Count; i++)
			{
				string tableName = isolatedTables[i];
				GraphNode node = GetGraphNodeByTableName(tableName);
				if (node != null && node.Visible)
				{
					// i = 5 with 4 per row lands at x-step 1, y-step 1.
					int gridColumn = i % isoNodesPerRow;
					int gridRow = i / isoNodesPerRow;

					float nX = isoStartX + gridColumn * (nodeWidth + isolatedGapX);
					float nY = isoStartY + gridRow * (maxNodeHeight + isolatedGapY);
					
					node.PositionOffset = new Vector2(nX, nY);
				}
			}
		}
		// Forces GraphEdit to refresh its transform and redraw after the position changes.
		_graphEdit.ForceUpdateTransform();
		_graphEdit.QueueRedraw();
	}

	/// <summary>
	/// Toggles isolated tables and swaps the button label. Only the last group is scanned, and a
	/// table is hidden only if TableHasRelation is false, so a related table is never hidden even
	/// when the last group is a cluster or holds a self-reference.
	/// </summary>
	public void OnBtnHideIsolatedPressed()
	{
		_isIsolatedHidden = !_isIsolatedHidden;
		_btnHideIsolated.Text = _isIsolatedHidden ? Tr("KEY_SHOW_ISOLATED") : Tr("KEY_HIDE_ISOLATED");

		var groups = GetTableGroups();
		var isolatedGroup = groups.Count > 0 ? groups[groups.Count - 1] : new List<string>();

		foreach (string tableName in isolatedGroup)
		{
			GraphNode node = GetGraphNodeByTableName(tableName);
			if (node != null && !TableHasRelation(tableName))
			{
				// Ocultar o mostrar
				node.Visible = !_isIsolatedHidden;
				
				// Si se está ocultando, mover a origen para que la grilla no deje huecos
				if (_isIsolatedHidden) node.PositionOffset = Vector2.Zero;
			}
		}

		// Reajustar la grilla
		CustomGridArrange();
		_graphEdit.ForceUpdateTransform();
		_graphEdit.QueueRedraw();

		// Forzar redibujado de relaciones recalculando el nivel de zoom por un frame diferido
		Callable.From(() => {
			float currentZoom = _graphEdit.Zoom;
			_graphEdit.Zoom = currentZoom + 0.001f;
			_graphEdit.Zoom = currentZoom;
		}).CallDeferred();
	}

	/// <summary>
	/// Orders a group level by level over parent-to-child edges, from referenced table to
	/// referencing table, in the style of a topological sort. Tables with no parent inside the
	/// group come first, and each level is sorted by name. Anything a cycle leaves out is appended
	/// at the end so no table is lost.
	/// </summary>
	private List<string> OrderGroupDirectional(List<string> group)
	{
		if (group.Count <= 1) return group;

		var inDegree = new Dictionary<string, int>();
		var adjacency = new Dictionary<string, List<string>>();

		foreach (var t in group)
		{
			inDegree[t] = 0;
			adjacency[t] = new List<string>();
		}

		var allFks = new List<ErRelation>();
		allFks.AddRange(_realFks);
		allFks.AddRange(_smartFks);

		foreach (var fk in allFks)
		{
			string from = fk.ToTable; // Parent
			string to = fk.FromTable; // Child
			
			// Self-references are ignored, and a parent-child pair counts once however many
			// relations join it, so in-degree counts distinct parents.
			if (group.Contains(from) && group.Contains(to) && from != to)
			{
				if (!adjacency[from].Contains(to))
				{
					adjacency[from].Add(to);
					inDegree[to]++;
				}
			}
		}

		var sortedGroup = new List<string>();
		var queue = new List<string>();

		foreach (var t in group)
		{
			if (inDegree[t] == 0)
			{
				queue.Add(t);
			}
		}

		// When every table has a parent inside the group, as in a cycle, the group's first table
		// seeds the order.
		if (queue.Count == 0)
		{
			queue.Add(group[0]);
		}

		while (queue.Count > 0)
		{
			// Sorting each level keeps layouts stable between runs, since tables at the same depth
			// are placed alphabetically.
			queue.Sort();
			sortedGroup.AddRange(queue);

			var nextQueue = new List<string>();
			foreach (var curr in queue)
			{
				foreach (var neighbor in adjacency[curr])
				{
					// A child joins the next level only once all of its parents in the group have
					// been placed.
					inDegree[neighbor]--;
					if (inDegree[neighbor] == 0)
					{
						nextQueue.Add(neighbor);
					}
				}
			}
			queue = nextQueue;
		}

		// SAFETY FALLBACK: Si por casualidad hay dependencias residuales o ciclos en el SQL, 
		// agregar las tablas que no hayan sido incluidas en el orden topológico para que no desaparezcan.
		foreach (var t in group)
		{
			if (!sortedGroup.Contains(t))
			{
				sortedGroup.Add(t);
			}
		}

		return sortedGroup;
	}

	/// <summary>
	/// Draws one cluster as SVG for the PDF: tables in rows of three boxes, each listing up to nine
	/// columns with PK and FK badges, and relations as right-angle lines between column rows. Lines
	/// are written first and boxes appended after, so the boxes paint over the lines.
	/// </summary>
	private string BuildErGroupSvg(List<string> tableNames, List<ErRelation> relations)
	{
		const int nodesPerRow = 3;
		const int nodeWidth = 178;
		const int fieldLimit = 9;
		Dictionary<string, (int X, int Y, int Width, int Height)> positions = new Dictionary<string, (int X, int Y, int Width, int Height)>();
		StringBuilder builder = new StringBuilder();
		StringBuilder nodesBuilder = new StringBuilder();
		const int gapX = 34;
		const int gapY = 24;
		int posX = 8;
		int posY = 8;
		int rowMaxHeight = 0;

		for (int index = 0; index < tableNames.Count; index++)
		{
			string tableName = tableNames[index];
			int columnCount = _tableColumns.ContainsKey(tableName) ? _tableColumns[tableName].Count : 0;
			// Height is 38 plus 14 per shown column, plus 14 for the "more" line, capped at 150.
			// For example, 3 columns give 80, 5 give 108, and 9 give 164, capped at 150.
			int tableHeight = Math.Min(150, 38 + (Math.Min(columnCount, fieldLimit) * 14) + (columnCount > fieldLimit ? 14 : 0));
			positions[tableName] = (posX, posY, nodeWidth, tableHeight);
			rowMaxHeight = Math.Max(rowMaxHeight, tableHeight);

			posX += nodeWidth + gapX;
			// After every third table, x returns to 8 and y moves down by the tallest box in that
			// row plus 24.
			if ((index + 1) % nodesPerRow == 0)
			{
				posX = 8;
				posY += rowMaxHeight + gapY;
				rowMaxHeight = 0;
			}
		}

		// The width is fixed at 760, while three boxes need 8 + 3 × 178 + 2 × 34 = 610, so every
		// row fits.
		int contentWidth = 760;
		// Four tables of height 108 put the fourth on a second row at y 140, giving a total height
		// of 140 + 108 + 24 + 8 = 280. When the count is a multiple of three, rowMaxHeight has
		// been reset to zero and only the gap and margin are added.
		int contentHeight = posY + rowMaxHeight + gapY + 8;

		builder.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{contentWidth}\" height=\"{contentHeight}\" viewBox=\"0 0 {contentWidth} {contentHeight}\">");
		builder.AppendLine("<rect x=\"0\" y=\"0\" width=\"100%\" height=\"100%\" fill=\"#FFFFFF\"/>");

		foreach (ErRelation relation in relations)
		{
			if (!positions.ContainsKey(relation.FromTable) || !positions.ContainsKey(relation.ToTable))
			{
				continue;
			}

			var fromPosition = positions[relation.FromTable];
			var toPosition = positions[relation.ToTable];
			// An unknown column gives -1 from FindIndex and is lifted to 0, so the line attaches
			// to the first row.
			int fromColumnIndex = Math.Max(0, _tableColumns.ContainsKey(relation.FromTable) ? _tableColumns[relation.FromTable].FindIndex(c => string.Equals(c, relation.FromColumn, StringComparison.OrdinalIgnoreCase)) : 0);
			int toColumnIndex = Math.Max(0, _tableColumns.ContainsKey(relation.ToTable) ? _tableColumns[relation.ToTable].FindIndex(c => string.Equals(c, relation.ToColumn, StringComparison.OrdinalIgnoreCase)) : 0);
			// Indexes are capped at 8, the last drawn row, so links to columns beyond the ninth
			// attach to the last visible row.
			fromColumnIndex = Math.Min(fromColumnIndex, 8);
			toColumnIndex = Math.Min(toColumnIndex, 8);

			int startX = fromPosition.X + fromPosition.Width;
			// Starts at the source box's right edge at the column's row height: top + 24 for the
			// title + 17, plus 14 per row.
			int startY = fromPosition.Y + 24 + 17 + (fromColumnIndex * 14);
			int endX = toPosition.X;
			int endY = toPosition.Y + 24 + 17 + (toColumnIndex * 14);
			// The path runs horizontally to the midpoint x, vertically to the target row, then
			// horizontally into the target's left edge.
			int bendX = (startX + endX) / 2;

			// Relations found in _realFks draw solid blue; all others draw dashed grey.
			string lineColor = _realFks.Contains(relation) ? "#2348B8" : "#64748B";
			string dash = _realFks.Contains(relation) ? "" : " stroke-dasharray=\"4 3\"";
			builder.AppendLine($"<path d=\"M {startX} {startY} L {bendX} {startY} L {bendX} {endY} L {endX} {endY}\" fill=\"none\" stroke=\"{lineColor}\" stroke-width=\"1.6\"{dash}/>");
			builder.AppendLine($"<circle cx=\"{startX}\" cy=\"{startY}\" r=\"2.4\" fill=\"{lineColor}\"/>");
			builder.AppendLine($"<circle cx=\"{endX}\" cy=\"{endY}\" r=\"2.4\" fill=\"{lineColor}\"/>");
		}

		foreach (string tableName in tableNames)
		{
			if (!positions.ContainsKey(tableName))
			{
				continue;
			}

			var position = positions[tableName];
			nodesBuilder.AppendLine($"<rect x=\"{position.X}\" y=\"{position.Y}\" width=\"{position.Width}\" height=\"{position.Height}\" fill=\"#FFFFFF\" stroke=\"#D6E0EA\" stroke-width=\"1\"/>");
			nodesBuilder.AppendLine($"<rect x=\"{position.X}\" y=\"{position.Y}\" width=\"{position.Width}\" height=\"24\" fill=\"#DBEAFE\" stroke=\"#BFD7FF\" stroke-width=\"1\"/>");
			nodesBuilder.AppendLine($"<text x=\"{position.X + 8}\" y=\"{position.Y + 16}\" font-family=\"Arial\" font-size=\"10\" font-weight=\"700\" fill=\"#1F2937\">{EscapeXml(TrimSvgText(tableName, 24))}</text>");

			if (_tableColumns.ContainsKey(tableName))
			{
				int visibleColumns = Math.Min(_tableColumns[tableName].Count, fieldLimit);
				for (int i = 0; i < visibleColumns; i++)
				{
					string columnName = _tableColumns[tableName][i];
					int columnY = position.Y + 24 + 18 + (i * 14);
					bool isPk = HasColumnFlag(_primaryKeyColumns, tableName, columnName);
					bool isFk = HasColumnFlag(_foreignKeyColumns, tableName, columnName);

					nodesBuilder.AppendLine($"<text x=\"{position.X + 8}\" y=\"{columnY}\" font-family=\"Arial\" font-size=\"8.5\" fill=\"#1F2937\">{EscapeXml(TrimSvgText(columnName, 22))}</text>");
					// The PK badge sits 50 units from the right edge, and an FK badge shifts 24
					// further right when a PK badge is already there.
					int badgeX = position.X + position.Width - 50;
					if (isPk)
					{
						nodesBuilder.AppendLine($"<rect x=\"{badgeX}\" y=\"{columnY - 9}\" width=\"20\" height=\"10\" rx=\"2\" fill=\"#DCFCE7\"/>");
						nodesBuilder.AppendLine($"<text x=\"{badgeX + 4}\" y=\"{columnY - 1}\" font-family=\"Arial\" font-size=\"6.5\" font-weight=\"700\" fill=\"#15803D\">PK</text>");
						badgeX += 24;
					}
					if (isFk)
					{
						nodesBuilder.AppendLine($"<rect x=\"{badgeX}\" y=\"{columnY - 9}\" width=\"20\" height=\"10\" rx=\"2\" fill=\"#FFEDD5\"/>");
						nodesBuilder.AppendLine($"<text x=\"{badgeX + 4}\" y=\"{columnY - 1}\" font-family=\"Arial\" font-size=\"6.5\" font-weight=\"700\" fill=\"#B45309\">FK</text>");
					}
				}

				if (_tableColumns[tableName].Count > fieldLimit)
				{
					int moreY = position.Y + 24 + 18 + (fieldLimit * 14);
					// KEY_MORE_FIELDS is a format string that receives the number of hidden
					// columns, such as 3 for a table with 12 columns.
					string moreText = string.Format(Tr("KEY_MORE_FIELDS"), _tableColumns[tableName].Count - fieldLimit);
					nodesBuilder.AppendLine($"<text x=\"{position.X + 8}\" y=\"{moreY}\" font-family=\"Arial\" font-size=\"8\" font-style=\"italic\" fill=\"#64748B\">{EscapeXml(TrimSvgText(moreText, 30))}</text>");
				}
			}
		}

		builder.Append(nodesBuilder);
		builder.AppendLine("</svg>");
		return builder.ToString();
	}

	/// <summary>
	/// &amp; is replaced first so the entities added by the later replacements are not escaped
	/// again.
	/// </summary>
	private string EscapeXml(string value)
	{
		return (value ?? "")
			.Replace("&", "&amp;")
			.Replace("<", "&lt;")
			.Replace(">", "&gt;")
			.Replace("\"", "&quot;")
			.Replace("'", "&apos;");
	}

	/// <summary>
	/// Cuts long text to maxLength including the dots: "customer_address" with max 10 becomes
	/// "custome...". Null comes back as an empty string.
	/// </summary>
	private string TrimSvgText(string value, int maxLength)
	{
		if (string.IsNullOrEmpty(value) || value.Length <= maxLength) return value ?? "";
		return value.Substring(0, Math.Max(0, maxLength - 3)) + "...";
	}

	/// <summary>
	/// Writes the desktop PDF: a table dictionary of cards with key badges, then one page per
	/// related cluster with an SVG diagram and a relation list, then isolated tables unless hidden.
	/// Success shows a notice; any failure is logged, reported and shown as an export error.
	/// </summary>
	private void GenerateStyledErPdfFile(string targetPath)
	{
		try
		{
			// The license is set before Document.Create, ahead of any generation.
			QuestPDF.Settings.License = LicenseType.Community;

			Document.Create(container =>
			{
				container.Page(page =>
				{
					page.Size(PageSizes.A4.Landscape());
					page.Margin(1.4f, Unit.Centimetre);
					page.PageColor(Colors.White);
					page.DefaultTextStyle(x => x.FontSize(9).FontColor("#1F2937"));

					page.Header().PaddingBottom(12).Column(header =>
					{
						header.Item().Text("DBMaster").FontSize(11).SemiBold().FontColor("#2348B8");
						header.Item().Text(Tr("KEY_ER_DIAGRAM") + ": " + _dbName).FontSize(18).SemiBold().FontColor("#1F2937");
						// The header counts all tables and all relations, even when isolated
						// tables are hidden from the body.
						header.Item().PaddingTop(4).Text($"{Tr("KEY_TABLES")}: {_tableColumns.Count}  |  {Tr("KEY_RELATIONSHIPS")}: {_realFks.Count + _smartFks.Count}").FontSize(9).FontColor("#64748B");
					});

					page.Content().Column(col =>
					{
						col.Spacing(12);
						col.Item().Text(Tr("KEY_TABLE_DICTIONARY")).FontSize(14).SemiBold().FontColor("#2348B8");

						// FORMATO SEGURO: Inlined causa cambio de "Row" a "Flow", respetando márgenes perfectamente.
						col.Item().Inlined(inlined =>
						{
							inlined.Spacing(10);

							foreach (var table in _tableColumns)
							{
								string tableName = table.Key;
								
								// With isolated tables hidden, the dictionary skips every table
								// with no real or suggested relation.
								if (_isIsolatedHidden)
								{
									bool hasRelation = _realFks.Exists(f => f.FromTable == tableName || f.ToTable == tableName) || 
													   _smartFks.Exists(f => f.FromTable == tableName || f.ToTable == tableName);
									if (!hasRelation) continue; // OMITIR EN DICCIONARIO DE TABLAS
								}

								inlined.Item().Width(240).Border(1).BorderColor("#D6E0EA").Background("#FFFFFF").Column(card =>
								{
									card.Item().Background("#DBEAFE").BorderBottom(1).BorderColor("#BFD7FF").PaddingHorizontal(8).PaddingVertical(6).Text(tableName).FontSize(10).SemiBold().FontColor("#1F2937");

									// At most 10 columns per card: a 14-column table shows 10 rows
									// and a line for the 4 not shown.
									int limit = 10;
									int count = 0;
									foreach (string columnName in table.Value)
									{
										if (count >= limit)
										{
											card.Item().PaddingHorizontal(8).PaddingBottom(6).Text(string.Format(Tr("KEY_MORE_FIELDS"), table.Value.Count - limit)).FontSize(8).Italic().FontColor("#64748B");
											break;
										}
										
										bool isPk = HasColumnFlag(_primaryKeyColumns, tableName, columnName);
										bool isFk = HasColumnFlag(_foreignKeyColumns, tableName, columnName);
										card.Item().PaddingHorizontal(8).PaddingVertical(3).Row(row =>
										{
											row.RelativeItem(1).Text(columnName).FontSize(8.5f).FontColor("#1F2937");
											if (isPk)
											{
												row.ConstantItem(24).Background("#DCFCE7").Padding(2).AlignCenter().Text("PK").FontSize(7).SemiBold().FontColor("#15803D");
											}
											if (isFk)
											{
												row.ConstantItem(24).Background("#FFEDD5").Padding(2).AlignCenter().Text("FK").FontSize(7).SemiBold().FontColor("#B45309");
											}
										});
										count++;
									}
									card.Item().Height(4);
								});
							}
						});

						// CLÚSTERES LÓGICOS
						var groups = GetTableGroups();
						// Groups are split as in CustomGridArrange, but tables are filtered by the
						// hide flag and TableHasRelation rather than by node visibility.
						var relationalGroups = new List<List<string>>();
						var isolatedTables = new List<string>();

						foreach (var group in groups)
						{
							var visibleGroupTables = new List<string>();
							foreach (var tableName in group)
							{
								if (_isIsolatedHidden && !TableHasRelation(tableName)) continue; // OMITIR EN CLÚSTERES
								visibleGroupTables.Add(tableName);
							}
							if (visibleGroupTables.Count == 0)
								continue;

							bool hasRelation = false;
							foreach (var t in visibleGroupTables)
							{
								if (_realFks.Exists(f => f.FromTable == t || f.ToTable == t) ||
									_smartFks.Exists(f => f.FromTable == t || f.ToTable == t))
								{
									hasRelation = true;
									break;
								}
							}

							if (hasRelation)
							{
								relationalGroups.Add(visibleGroupTables);
							}
							else
							{
								isolatedTables.AddRange(visibleGroupTables);
							}
						}
						int clusterIndex = 1;
						foreach (var group in relationalGroups)
						{
							// Each cluster starts a new page and is numbered in the largest-first
							// order of GetTableGroups.
							col.Item().PageBreak();
							col.Item().Text($"{Tr("KEY_LOGICAL_DIAGRAM")}: {Tr("KEY_CLUSTER")} {clusterIndex}").FontSize(15).SemiBold().FontColor("#2348B8");
							col.Item().Text(string.Format(Tr("KEY_GROUP_CONTAINS_TABLES"), group.Count)).FontSize(9).FontColor("#64748B");

							// Only relations with both ends in this cluster are drawn and listed,
							// real ones before suggested ones.
							List<ErRelation> groupRelations = GetRelationsForTables(group);
							col.Item().Svg(BuildErGroupSvg(group, groupRelations));
							col.Item().Border(1).BorderColor("#D6E0EA").Background("#F8FAFC").Padding(8).Column(relCol =>
							{
								relCol.Item().Text(Tr("KEY_RELATIONSHIPS")).FontSize(10).SemiBold().FontColor("#1F2937");
								if (groupRelations.Count == 0)
								{
									relCol.Item().PaddingTop(4).Text(Tr("KEY_NO_RELATIONSHIPS")).FontSize(8.5f).FontColor("#64748B");
								}
								else
								{
									foreach (ErRelation relation in groupRelations)
									{
										relCol.Item().PaddingTop(3).Text(FormatRelationLine(relation)).FontSize(8.5f).FontColor("#1F2937");
									}
								}
							});
							clusterIndex++;
						}

						// TABLAS AISLADAS
						if (isolatedTables.Count > 0 && !_isIsolatedHidden)
						{
							// Isolated tables get plain cards with up to 8 column names and no
							// badges.
							col.Item().PageBreak();
							col.Item().Text(Tr("KEY_ISOLATED_TABLES")).FontSize(15).SemiBold().FontColor("#2348B8");
							col.Item().Inlined(inlined =>
							{
								inlined.Spacing(10);
								foreach (string tableName in isolatedTables)
								{
									inlined.Item().Width(200).Border(1).BorderColor("#D6E0EA").Background("#FFFFFF").Column(card =>
									{
										card.Item().Background("#DBEAFE").BorderBottom(1).BorderColor("#BFD7FF").PaddingHorizontal(8).PaddingVertical(6).Text(tableName).FontSize(10).SemiBold().FontColor("#1F2937");
										int maxFields = 8;
										for (int i = 0; i < _tableColumns[tableName].Count && i < maxFields; i++)
										{
											string columnName = _tableColumns[tableName][i];
											card.Item().PaddingHorizontal(8).PaddingVertical(3).Text(columnName).FontSize(8.5f).FontColor("#1F2937");
										}
										if (_tableColumns[tableName].Count > maxFields)
										{
											card.Item().PaddingHorizontal(8).PaddingBottom(6).Text(string.Format(Tr("KEY_MORE_FIELDS"), _tableColumns[tableName].Count - maxFields)).FontSize(8).Italic().FontColor("#64748B");
										}
										card.Item().Height(4);
									});
								}
							});
						}
					});

					page.Footer().AlignCenter().Text(x =>
					{
						x.Span(Tr("KEY_PAGE") + " ").FontColor("#64748B");
						x.CurrentPageNumber();
						x.Span(" " + Tr("KEY_OF") + " ").FontColor("#64748B");
						x.TotalPages();
					});
				});
			}).GeneratePdf(targetPath);

			// Shown only after GeneratePdf has returned without throwing.
			GetNode<AlertLayer>("/root/AlertLayer").ShowFloatingNotice(Tr("KEY_EXPORT_SUCCESS"), "success");
		}
		catch (Exception ex)
		{
			GD.PrintErr("PDF Generation Error: " + ex.Message);
			ErrorReporter.ReportExceptionAsync("DBMaster ER PDF Export Error: " + ex.GetType().Name, ex, new Dictionary<string, object>
			{
				{ "screen", "ERVisualizerScreen" }, { "action", "EXPORT_ER_PDF_STYLED" }, { "database", _dbName },
				{ "driver", _connData.GetValueOrDefault("driver", "") }, { "host", _connData.GetValueOrDefault("host", "") }, { "port", _connData.GetValueOrDefault("port", "") },
				{ "os", OS.GetName() }, { "model", OS.GetModelName() }
			});
			GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_ERR_EXPORT"), "error");
		}
	}

	/// <summary>
	/// True when the table appears at either end of any real or suggested relation, including a
	/// relation to itself.
	/// </summary>
	private bool TableHasRelation(string tableName)
	{
		return _realFks.Exists(f => f.FromTable == tableName || f.ToTable == tableName) ||
			   _smartFks.Exists(f => f.FromTable == tableName || f.ToTable == tableName);
	}

	/// <summary>
	/// Keeps relations whose two tables are both in the list, real ones first and then suggested
	/// ones.
	/// </summary>
	private List<ErRelation> GetRelationsForTables(List<string> tables)
	{
		List<ErRelation> relations = new List<ErRelation>();
		foreach (ErRelation relation in _realFks)
		{
			if (tables.Contains(relation.FromTable) && tables.Contains(relation.ToTable)) relations.Add(relation);
		}
		foreach (ErRelation relation in _smartFks)
		{
			if (tables.Contains(relation.FromTable) && tables.Contains(relation.ToTable)) relations.Add(relation);
		}
		return relations;
	}

	/// <summary>
	/// Renders a relation as "sales.order.customer_id -&gt; sales.customer.id".
	/// </summary>
	internal static string FormatRelationLine(ErRelation relation)
	{
		return $"{relation.FromTable}.{relation.FromColumn} -> {relation.ToTable}.{relation.ToColumn}";
	}
	
	/// <summary>
	/// Writes a plainer PDF: a title, a text dictionary of tables and cluster pages of column
	/// cards, built by BuildDataDictionaryContent. Errors are logged, reported and shown just as in
	/// the styled export.
	/// </summary>
	private void GeneratePdfFile(string targetPath)
	{
		try
		{
			// Licencia comunitaria establecida dentro del bloque de inmediato antes de compilar
			QuestPDF.Settings.License = LicenseType.Community;

			Document.Create(container =>
			{
				container.Page(page =>
				{
					page.Size(PageSizes.A4.Landscape());
					page.Margin(2, Unit.Centimetre);
					page.Header().Text(Tr("KEY_DATA_DICTIONARY") + ": " + _dbName).SemiBold().FontSize(18).FontColor(Colors.Blue.Darken3);

					page.Content().PaddingVertical(1, Unit.Centimetre).Column(BuildDataDictionaryContent);

					page.Footer().AlignCenter().Text(x =>
					{
						x.Span("Página ");
						x.CurrentPageNumber();
						x.Span(" de ");
						x.TotalPages();
					});
				});
			}).GeneratePdf(targetPath);

			GetNode<AlertLayer>("/root/AlertLayer").ShowFloatingNotice(Tr("KEY_EXPORT_SUCCESS"), "success");
		}
		catch (Exception ex)
		{
			GD.PrintErr("PDF Generation Error: " + ex.Message);
			ErrorReporter.ReportExceptionAsync("DBMaster ER PDF Export Error: " + ex.GetType().Name, ex, new Dictionary<string, object>
			{
				{ "screen", "ERVisualizerScreen" }, { "action", "EXPORT_ER_PDF" }, { "database", _dbName },
				{ "driver", _connData.GetValueOrDefault("driver", "") }, { "host", _connData.GetValueOrDefault("host", "") }, { "port", _connData.GetValueOrDefault("port", "") },
				{ "os", OS.GetName() }, { "model", OS.GetModelName() }
			});
			GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_ERR_EXPORT"), "error");
		}
	}

	/// <summary>
	/// Lists each table with a comma-joined column line, then gives every non-empty group a page of
	/// cards with up to 15 columns. The trailing single-table group also gets its own cluster page
	/// here, and the hide flag filters both parts.
	/// </summary>
	private void BuildDataDictionaryContent(ColumnDescriptor col)
	{
		col.Spacing(15);
		col.Item().Text("1. " + Tr("KEY_TABLE_DICTIONARY")).SemiBold().FontSize(14);
		
		foreach (var table in _tableColumns)
		{
			string tableName = table.Key;
			if (_isIsolatedHidden)
			{
				bool hasRelation = _realFks.Exists(f => f.FromTable == tableName || f.ToTable == tableName) || 
								   _smartFks.Exists(f => f.FromTable == tableName || f.ToTable == tableName);
				if (!hasRelation) continue; // OMITIR DE LA TABLA EN TEXTO
			}

			col.Item().Background(Colors.Grey.Lighten3).Padding(5).Text(Tr("KEY_TABLE") + ": " + tableName).SemiBold().FontSize(12);
			string cols = string.Join(", ", table.Value);
			col.Item().Text(cols).FontSize(9);
		}

		// DIAGRAMA LÓGICO EN FORMATO CARD
		var groups = GetTableGroups();
		int clusterCount = 1;

		foreach (var group in groups)
		{
			List<string> visibleGroupTables = new List<string>();
			foreach(var tableName in group)
			{
				if (_isIsolatedHidden && !TableHasRelation(tableName)) continue;
				visibleGroupTables.Add(tableName);
			}
			if (visibleGroupTables.Count == 0) continue;

			col.Item().PageBreak();
			col.Item().Text($"Diagrama Lógico: Clúster {clusterCount}").SemiBold().FontSize(16).FontColor(Colors.Blue.Darken2);
			col.Item().PaddingBottom(10).Text($"Este grupo contiene {visibleGroupTables.Count} tablas estrechamente relacionadas.").FontSize(10).FontColor(Colors.Grey.Medium);

			col.Item().Inlined(inlined =>
			{
				inlined.Spacing(15);
				foreach (string tableName in visibleGroupTables)
				{
					inlined.Item().Width(180).Border(1).BorderColor(Colors.Grey.Medium).Column(card =>
					{
						card.Item().Background(Colors.Blue.Lighten4).Padding(5).Text(tableName).SemiBold().FontSize(10).FontColor(Colors.Blue.Darken3);
						
						int maxFieldsLimit = 15;
						int count = 0;
						foreach (string column in _tableColumns[tableName])
						{
							if (count >= maxFieldsLimit)
							{
								card.Item().PaddingLeft(5).PaddingBottom(4).Text($"... y {_tableColumns[tableName].Count - maxFieldsLimit} campos más").FontSize(8).Italic().FontColor(Colors.Grey.Medium);
								break;
							}
							card.Item().PaddingLeft(5).PaddingRight(5).PaddingTop(2).Text("• " + column).FontSize(9);
							count++;
						}
						card.Item().Height(4);
					});
				}
			});
			clusterCount++;
		}
	}
}
