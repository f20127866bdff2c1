/*
 * Loads a table's existing indexes and triggers into the designer and builds the styles for the
 * editor widgets that show them. LoadExistingDesignerExtrasAsync first clears the index and
 * trigger cards. It then opens one SQL Server or MySQL connection, chosen from the driver string,
 * and runs the index loader and then the trigger loader on it. Each loader turns catalog rows into
 * cards through AddIndexCard or AddTriggerCard. It tags each card with its original name and a
 * pipe-joined signature, and records the name in _originalIndexNames or _originalTriggerNames. The
 * style helpers set colours, sizes and StyleBoxFlat overrides on CodeEdit, CheckButton and Button
 * controls.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient; 
using MySqlConnector;
using System.Text.RegularExpressions;

public partial class TableDesignerScreen : Control
{
	/// <summary>
	/// Builds on ApplyTextAreaStyle and then overrides it for SQL editing: 180 px minimum height,
	/// line numbers, fold gutter, word wrap, minimap and the SQL highlighter. The current-line
	/// colour is fully transparent, and highlight_current_line is off as well.
	/// </summary>
	private void ApplyTriggerCodeEditStyle(CodeEdit codeEdit)
	{
		ApplyTextAreaStyle(codeEdit);
		codeEdit.CustomMinimumSize = new Vector2(0, 180);
		codeEdit.AddThemeFontSizeOverride("font_size", 15);
		codeEdit.AddThemeColorOverride("font_color", new Color("#111827"));
		codeEdit.AddThemeColorOverride("font_readonly_color", new Color("#111827"));
		codeEdit.AddThemeColorOverride("font_placeholder_color", new Color("#94A3B8"));
		codeEdit.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0));
		codeEdit.AddThemeColorOverride("caret_color", new Color("#94A3B8"));
		codeEdit.AddThemeConstantOverride("caret_width", 1);
		codeEdit.AddThemeColorOverride("selection_color", new Color("#DBEAFE"));
		codeEdit.AddThemeColorOverride("current_line_color", new Color(1, 1, 1, 0));
		codeEdit.AddThemeColorOverride("word_highlighted_color", new Color("#E0EAFF"));
		codeEdit.AddThemeColorOverride("line_number_color", new Color("#94A3B8"));
		codeEdit.AddThemeColorOverride("safe_line_number_color", new Color("#64748B"));

		codeEdit.Set("caret_blink", true);
		codeEdit.Set("caret_blink_interval", 0.55f);
		codeEdit.Set("highlight_current_line", false);
		codeEdit.Set("highlight_all_occurrences", false);
		codeEdit.Set("draw_line_numbers", true);
		codeEdit.Set("draw_tabs", true);
		codeEdit.Set("gutters_draw_line_numbers", true);
		codeEdit.Set("gutters_draw_fold_gutter", true);
		codeEdit.Set("wrap_mode", (int)TextEdit.LineWrappingMode.Boundary);
		codeEdit.Set("autowrap_mode", (int)TextServer.AutowrapMode.Word);
		codeEdit.Set("indent_wrapped_lines", true);
		codeEdit.Set("scroll_horizontal", 0);
		codeEdit.Set("minimap_draw", true);
		codeEdit.Set("minimap_width", 12);
		codeEdit.SyntaxHighlighter = CreateSqlCodeHighlighter();
		// Each call adds another handler, so a CodeEdit styled twice would run
		// OnTriggerCodeGuiInput twice per event.
		codeEdit.GuiInput += inputEvent => OnTriggerCodeGuiInput(codeEdit, inputEvent);

		// The scrollbar styling is deferred, so it runs at idle time after the current call chain
		// rather than inside it.
		Callable.From(() =>
		{
			var hScroll = codeEdit.GetHScrollBar();
			var vScroll = codeEdit.GetVScrollBar();
			ApplyTriggerCodeScrollbarStyle(hScroll, true);
			ApplyTriggerCodeScrollbarStyle(vScroll, false);
		}).CallDeferred();
	}

	/// <summary>
	/// Both scroll bars get the same treatment: 6 px thick on the cross axis, a rounded translucent
	/// track and a grabber that darkens from hover to press. The type test also returns early when
	/// the bar is null.
	/// </summary>
	private void ApplyTriggerCodeScrollbarStyle(Godot.Range scrollBar, bool horizontal)
	{
		if (scrollBar is not Control control)
			return;

		control.CustomMinimumSize = horizontal ? new Vector2(0, 6) : new Vector2(6, 0);
		control.AddThemeStyleboxOverride("scroll", CreateTriggerCodeScrollTrackStyle(horizontal));
		control.AddThemeStyleboxOverride("scroll_focus", CreateTriggerCodeScrollTrackStyle(horizontal));
		control.AddThemeStyleboxOverride("grabber", CreateTriggerCodeScrollGrabberStyle("#CBD5E1", horizontal));
		control.AddThemeStyleboxOverride("grabber_highlight", CreateTriggerCodeScrollGrabberStyle("#94A3B8", horizontal));
		control.AddThemeStyleboxOverride("grabber_pressed", CreateTriggerCodeScrollGrabberStyle("#64748B", horizontal));
		// An alpha of 0.88 fades the whole bar, track and grabber together, on top of their own
		// colours.
		control.Modulate = new Color(1, 1, 1, 0.88f);
	}

	/// <summary>
	/// The track's 2 px content margins sit only on the two sides across the bar's length: top and
	/// bottom for horizontal, left and right for vertical. This matches the grabber style below, so
	/// the grabber fits inside the track.
	/// </summary>
	private StyleBoxFlat CreateTriggerCodeScrollTrackStyle(bool horizontal)
	{
		var style = new StyleBoxFlat
		{
			BgColor = new Color("#EEF3F8AA"),
			BorderColor = new Color(1, 1, 1, 0)
		};
		style.SetCornerRadiusAll(6);
		if (horizontal)
		{
			style.SetContentMargin(Side.Top, 2);
			style.SetContentMargin(Side.Bottom, 2);
		}
		else
		{
			style.SetContentMargin(Side.Left, 2);
			style.SetContentMargin(Side.Right, 2);
		}
		return style;
	}

	/// <summary>
	/// Same shape and margins as the track style; only the fill colour changes, and callers pass a
	/// lighter, middle or darker slate for normal, highlight and pressed.
	/// </summary>
	private StyleBoxFlat CreateTriggerCodeScrollGrabberStyle(string color, bool horizontal)
	{
		var style = new StyleBoxFlat
		{
			BgColor = new Color(color),
			BorderColor = new Color(1, 1, 1, 0)
		};
		style.SetCornerRadiusAll(6);
		if (horizontal)
		{
			style.SetContentMargin(Side.Top, 2);
			style.SetContentMargin(Side.Bottom, 2);
		}
		else
		{
			style.SetContentMargin(Side.Left, 2);
			style.SetContentMargin(Side.Right, 2);
		}
		return style;
	}

	/// <summary>
	/// A new highlighter is created on each call, so every editor gets its own instance rather than
	/// a shared one.
	/// </summary>
	private CodeHighlighter CreateSqlCodeHighlighter()
	{
		var highlighter = new CodeHighlighter
		{
			NumberColor = new Color("#B45309"),
			SymbolColor = new Color("#334155"),
			FunctionColor = new Color("#2563EB"),
			MemberVariableColor = new Color("#7C3AED")
		};

		highlighter.AddColorRegion("'", "'", new Color("#15803D"), false);
		highlighter.AddColorRegion("\"", "\"", new Color("#15803D"), false);
		highlighter.AddColorRegion("--", "", new Color("#64748B"), true);
		highlighter.AddColorRegion("/*", "*/", new Color("#64748B"), false);

		string[] keywords = {
			"SELECT", "DISTINCT", "FROM", "WHERE", "INSERT", "INTO", "VALUES", "UPDATE", "DELETE",
			"CREATE", "ALTER", "DROP", "TRUNCATE", "TABLE", "DATABASE", "SCHEMA", "VIEW", "PROCEDURE",
			"FUNCTION", "TRIGGER", "INDEX", "AS", "INNER", "JOIN", "LEFT", "RIGHT", "FULL", "OUTER",
			"CROSS", "ON", "AND", "OR", "NOT", "IS", "NULL", "BETWEEN", "EXISTS", "CASE", "WHEN",
			"THEN", "ELSE", "END", "TOP", "PERCENT", "LIMIT", "OFFSET", "EXEC", "EXECUTE", "GO",
			"BEGIN", "COMMIT", "ROLLBACK", "TRANSACTION", "IF", "WHILE", "RETURN", "DECLARE", "SET",
			"ORDER", "BY", "GROUP", "HAVING", "IN", "LIKE", "UNION", "ALL", "ANY", "PRIMARY",
			"FOREIGN", "KEY", "REFERENCES", "CONSTRAINT", "DEFAULT", "UNIQUE", "CHECK", "IDENTITY",
			"AUTO_INCREMENT", "CASCADE"
		};
		string[] types = {
			"CHAR", "NCHAR", "VARCHAR", "NVARCHAR", "TEXT", "NTEXT", "LONGTEXT", "TINYINT",
			"SMALLINT", "INT", "INTEGER", "BIGINT", "BIT", "BOOL", "BOOLEAN", "DECIMAL", "NUMERIC",
			"MONEY", "FLOAT", "REAL", "DOUBLE", "DATE", "TIME", "DATETIME", "DATETIME2", "TIMESTAMP",
			"BINARY", "VARBINARY", "BLOB", "JSON", "XML"
		};

		// Types are added after keywords in a colour of their own. The two lists share no word, so
		// neither colour overrides the other.
		AddSqlKeywordColors(highlighter, keywords, new Color("#2348B8"));
		AddSqlKeywordColors(highlighter, types, new Color("#0F766E"));
		return highlighter;
	}

	/// <summary>
	/// Keyword matching in CodeHighlighter is case-sensitive, so each word is registered in upper
	/// and lower case. A mixed spelling such as Select is left uncoloured.
	/// </summary>
	private void AddSqlKeywordColors(CodeHighlighter highlighter, string[] words, Color color)
	{
		foreach (string word in words)
		{
			highlighter.AddKeywordColor(word, color);
			highlighter.AddKeywordColor(word.ToLower(), color);
		}
	}

	private void ApplyCheckButtonStyle(CheckButton checkButton)
	{
		checkButton.CustomMinimumSize = new Vector2(0, 34);
		checkButton.AddThemeFontSizeOverride("font_size", 14);
		checkButton.AddThemeColorOverride("font_color", new Color("#1F2937"));
		checkButton.AddThemeColorOverride("font_hover_color", new Color("#2348B8"));
		checkButton.AddThemeColorOverride("font_pressed_color", new Color("#19368F"));
		checkButton.AddThemeColorOverride("font_focus_color", new Color("#1F2937"));
		checkButton.AddThemeColorOverride("font_hover_pressed_color", new Color("#19368F"));
		checkButton.AddThemeColorOverride("font_disabled_color", new Color("#94A3B8"));
	}

	/// <summary>
	/// Icon-only delete button: a fixed 40x40 square with zero content margins and red tones.
	/// FocusMode None keeps clicks from taking keyboard focus away from the form.
	/// </summary>
	private void ApplyRemoveButtonStyle(Button button)
	{
		button.CustomMinimumSize = new Vector2(40, 40);
		button.FocusMode = Control.FocusModeEnum.None;
		button.AddThemeFontSizeOverride("font_size", 18);
		button.AddThemeColorOverride("font_color", new Color("#EF4444"));
		button.AddThemeColorOverride("font_hover_color", new Color("#DC2626"));
		button.AddThemeColorOverride("font_pressed_color", new Color("#B91C1C"));
		button.AddThemeStyleboxOverride("normal", CreateDesignerStyle("#FEF2F2", "#FECACA", 8, 0, 0));
		button.AddThemeStyleboxOverride("hover", CreateDesignerStyle("#FEE2E2", "#FCA5A5", 8, 0, 0));
		button.AddThemeStyleboxOverride("pressed", CreateDesignerStyle("#FECACA", "#EF4444", 8, 0, 0));
		button.AddThemeStyleboxOverride("focus", CreateDesignerStyle("#FEF2F2", "#EF4444", 8, 0, 0));
	}

	private void ApplySecondaryButtonStyle(Button button)
	{
		button.AddThemeFontSizeOverride("font_size", 14);
		button.AddThemeColorOverride("font_color", new Color("#2348B8"));
		button.AddThemeColorOverride("font_hover_color", new Color("#1F40A8"));
		button.AddThemeColorOverride("font_pressed_color", new Color("#19368F"));
		button.AddThemeColorOverride("font_focus_color", new Color("#2348B8"));
		button.AddThemeStyleboxOverride("normal", CreateDesignerStyle("#FFFFFF", "#DDE3EA", 8, 12, 7));
		button.AddThemeStyleboxOverride("hover", CreateDesignerStyle("#FFFFFF", "#BFD7FF", 8, 12, 7));
		button.AddThemeStyleboxOverride("pressed", CreateDesignerStyle("#EFF6FF", "#2348B8", 8, 12, 7));
		button.AddThemeStyleboxOverride("focus", CreateDesignerStyle("#FFFFFF", "#2348B8", 8, 12, 7));
	}

	private void ApplySecondaryIconButtonStyle(Button button)
	{
		button.FocusMode = Control.FocusModeEnum.None;
		button.AddThemeFontSizeOverride("font_size", 13);
		button.AddThemeColorOverride("font_color", new Color("#2348B8"));
		button.AddThemeColorOverride("font_hover_color", new Color("#1F40A8"));
		button.AddThemeColorOverride("font_pressed_color", new Color("#19368F"));
		button.AddThemeStyleboxOverride("normal", CreateDesignerStyle("#FFFFFF", "#DDE3EA", 8, 0, 0));
		button.AddThemeStyleboxOverride("hover", CreateDesignerStyle("#FFFFFF", "#BFD7FF", 8, 0, 0));
		button.AddThemeStyleboxOverride("pressed", CreateDesignerStyle("#EFF6FF", "#2348B8", 8, 0, 0));
		button.AddThemeStyleboxOverride("focus", CreateDesignerStyle("#FFFFFF", "#2348B8", 8, 0, 0));
	}

	/// <summary>
	/// Every designer button style has a 1 px border on all sides; radius and margins come from the
	/// caller. For example, (8, 12, 7) gives 12 px left and right and 7 px top and bottom.
	/// </summary>
	private StyleBoxFlat CreateDesignerStyle(string bgColor, string borderColor, int radius, int horizontalMargin, int verticalMargin)
	{
		var style = new StyleBoxFlat
		{
			BgColor = new Color(bgColor),
			BorderColor = new Color(borderColor)
		};
		style.SetBorderWidthAll(1);
		style.SetCornerRadiusAll(radius);
		style.SetContentMargin(Side.Left, horizontalMargin);
		style.SetContentMargin(Side.Right, horizontalMargin);
		style.SetContentMargin(Side.Top, verticalMargin);
		style.SetContentMargin(Side.Bottom, verticalMargin);
		return style;
	}

	/// <summary>
	/// Flattens an index to one string for equality checks. For example, name ix_a, type
	/// NONCLUSTERED, unique and columns c1, c2 give "ix_a|NONCLUSTERED|True|c1,c2". Column order is
	/// part of the value.
	/// </summary>
	private string BuildIndexSignature(string name, string type, bool isUnique, List<string> columns)
	{
		string cols = string.Join(",", columns);
		return $"{name}|{type}|{isUnique}|{cols}";
	}

	/// <summary>
	/// A null body counts as empty, and surrounding whitespace is trimmed, so bodies that differ
	/// only at their ends compare equal.
	/// </summary>
	private string BuildTriggerSignature(string name, string timing, string eventName, string body)
	{
		return $"{name}|{timing}|{eventName}|{(body ?? "").Trim()}";
	}

	/// <summary>
	/// Strips the CREATE TRIGGER header from a SQL Server definition by cutting after the first
	/// whole-word AS, case-insensitively. For example, "CREATE TRIGGER t ON x AFTER INSERT AS BEGIN
	/// ... END" gives "BEGIN ... END". Null or blank input gives "", and a definition with no AS is
	/// returned trimmed.
	/// </summary>
	private string ExtractMssqlTriggerBody(string definition)
	{
		if (string.IsNullOrWhiteSpace(definition))
			return "";

		// The \b anchors keep AS inside longer words such as ALIAS or HAS from matching.
		var match = Regex.Match(definition, @"\bAS\b", RegexOptions.IgnoreCase);
		if (!match.Success)
			return definition.Trim();

		return definition.Substring(match.Index + match.Length).Trim();
	}

	/// <summary>
	/// Rebuilds the index and trigger cards for tableName from the live database. Any exception is
	/// reported and not rethrown, so the screen keeps whatever cards were added before the failure.
	/// </summary>
	private async Task LoadExistingDesignerExtrasAsync(string tableName)
	{
		// QueueFree frees the old cards at the end of the frame. The original-name lists are
		// cleared too, so a reload does not collect names twice.
		foreach (var child in _indexesContainer.GetChildren(false)) child.QueueFree();
		foreach (var child in _triggersContainer.GetChildren(false)) child.QueueFree();
		_originalIndexNames.Clear();
		_originalTriggerNames.Clear();
		
		// The driver is matched by substring. A driver containing neither MSSQL nor MySQL leaves
		// the cleared containers empty.
		var driver = _connData["driver"];

		try
		{
			if (driver.Contains("MSSQL"))
			{
				string cs = BuildSqlServerConnectionString();
				// Both loaders share this connection and run one after the other. Each disposes
				// its reader before it returns, which frees the connection for the next command.
				// The using declaration closes the connection when the branch ends.
				using var conn = new SqlConnection(cs);
				await conn.OpenAsync();
				await LoadExistingMssqlIndexesAsync(conn, tableName);
				await LoadExistingMssqlTriggersAsync(conn, tableName);
			}
			else if (driver.Contains("MySQL")) 
			{
				string cs = BuildMySqlConnectionString();
				using var conn = new MySqlConnection(cs);
				await conn.OpenAsync();
				await LoadExistingMySqlIndexesAsync(conn, tableName);
				await LoadExistingMySqlTriggersAsync(conn, tableName);
			}
		}
		catch (Exception ex) { ErrorReporter.ReportExceptionAsync("DBMaster Load Designer Extras Error: " + ex.GetType().Name, ex, new Dictionary<string, object> { { "screen", "TableDesignerScreen" }, { "action", "LOAD_DESIGNER_EXTRAS" }, { "table", tableName }, { "database", _dbName }, { "driver", _connData.GetValueOrDefault("driver", "") } }); }
	}

	/// <summary>
	/// Reads the table's plain indexes, one row per key column. Primary keys, unique constraints,
	/// hypothetical indexes and included columns are filtered out.
	/// </summary>
	private async Task LoadExistingMssqlIndexesAsync(SqlConnection conn, string tableName)
	{
		string sql = @"
			SELECT
				i.name,
				i.type_desc,
				i.is_unique,
				c.name,
				ic.key_ordinal
			FROM sys.indexes i
			INNER JOIN sys.index_columns ic
				ON i.object_id = ic.object_id
				AND i.index_id = ic.index_id
			INNER JOIN sys.columns c
				ON ic.object_id = c.object_id
				AND ic.column_id = c.column_id
			WHERE i.object_id = OBJECT_ID(@TableName)
				AND i.is_primary_key = 0
				AND i.is_unique_constraint = 0
				AND i.is_hypothetical = 0
				AND ic.is_included_column = 0
			ORDER BY i.name, ic.key_ordinal";

		using var cmd = new SqlCommand(sql, conn);
		cmd.Parameters.AddWithValue("@TableName", tableName);
		using var reader = await cmd.ExecuteReaderAsync();

		// Groups rows by index name. Because rows arrive ordered by name and key_ordinal, each
		// column list ends up in key order.
		var indexes = new Dictionary<string, (string type, bool isUnique, List<string> cols)>();
		while (await reader.ReadAsync())
		{
			string name = reader.GetString(0);
			// type_desc is reduced to an upper-case word without underscores. For example,
			// NONCLUSTERED stays NONCLUSTERED and CLUSTERED_COLUMNSTORE becomes
			// CLUSTEREDCOLUMNSTORE.
			string type = reader.GetString(1).Replace("_", "").ToUpperInvariant();
			bool isUnique = reader.GetBoolean(2);
			string col = reader.GetString(3);

			// Type and uniqueness come from the first row of each index. Later rows only add
			// columns.
			if (!indexes.ContainsKey(name)) indexes[name] = (type, isUnique, new List<string>());
			indexes[name].cols.Add(col);
		}

		foreach (var kv in indexes)
		{
			var card = AddIndexCard(kv.Key, kv.Value.type, string.Join(",", kv.Value.cols), kv.Value.isUnique);
			// The card keeps its loaded name and a signature of its loaded state as metadata, next
			// to the name list.
			card.SetMeta("original_index_name", kv.Key);
			_originalIndexNames.Add(kv.Key);
			card.SetMeta("original_signature", BuildIndexSignature(kv.Key, kv.Value.type, kv.Value.isUnique, kv.Value.cols));
		}
	}

	/// <summary>
	/// MySQL counterpart of the index loader. STATISTICS has one row per index column.
	/// </summary>
	private async Task LoadExistingMySqlIndexesAsync(MySqlConnection conn, string tableName)
	{
		string sql = @"
			SELECT s.INDEX_NAME, s.INDEX_TYPE, s.NON_UNIQUE, s.COLUMN_NAME, s.SEQ_IN_INDEX
			FROM INFORMATION_SCHEMA.STATISTICS s
			LEFT JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu
				ON kcu.TABLE_SCHEMA = s.TABLE_SCHEMA
				AND kcu.TABLE_NAME = s.TABLE_NAME
				AND kcu.CONSTRAINT_NAME = s.INDEX_NAME
				AND kcu.COLUMN_NAME = s.COLUMN_NAME
				AND kcu.REFERENCED_TABLE_NAME IS NOT NULL
			WHERE s.TABLE_SCHEMA = @DbName
				AND s.TABLE_NAME = @TableName
				AND s.INDEX_NAME <> 'PRIMARY'
				AND kcu.CONSTRAINT_NAME IS NULL
			ORDER BY s.INDEX_NAME, s.SEQ_IN_INDEX";

		using var cmd = new MySqlCommand(sql, conn);
		cmd.Parameters.AddWithValue("@DbName", _dbName);
		cmd.Parameters.AddWithValue("@TableName", tableName);
		using var reader = await cmd.ExecuteReaderAsync();

		var indexes = new Dictionary<string, (string type, bool isUnique, List<string> cols)>();
		while (await reader.ReadAsync())
		{
			string name = reader.GetString(0);
			string type = reader.GetString(1).ToUpperInvariant();
			// NON_UNIQUE is 0 for unique indexes, so the test is inverted. Convert.ToInt32 accepts
			// whichever numeric type the driver returns.
			bool isUnique = Convert.ToInt32(reader.GetValue(2)) == 0;
			string col = reader.GetString(3);

			if (!indexes.ContainsKey(name)) indexes[name] = (type, isUnique, new List<string>());
			indexes[name].cols.Add(col);
		}

		foreach (var kv in indexes)
		{
			var card = AddIndexCard(kv.Key, kv.Value.type, string.Join(",", kv.Value.cols), kv.Value.isUnique);
			card.SetMeta("original_index_name", kv.Key);
			_originalIndexNames.Add(kv.Key);
			card.SetMeta("original_signature", BuildIndexSignature(kv.Key, kv.Value.type, kv.Value.isUnique, kv.Value.cols));
		}
	}

	/// <summary>
	/// Reads each trigger on the table with its timing, one event and its full definition. Grouping
	/// by name and definition merges the per-event rows from sys.trigger_events.
	/// </summary>
	private async Task LoadExistingMssqlTriggersAsync(SqlConnection conn, string tableName)
	{
		string sql = @"
			SELECT
				tr.name,
				CASE WHEN tr.is_instead_of_trigger = 1 THEN 'INSTEAD OF' ELSE 'AFTER' END AS timing,
				MIN(te.type_desc) AS event_name,
				sm.definition
			FROM sys.triggers tr
			INNER JOIN sys.trigger_events te ON tr.object_id = te.object_id
			INNER JOIN sys.sql_modules sm ON tr.object_id = sm.object_id
			WHERE tr.parent_id = OBJECT_ID(@TableName)
			GROUP BY tr.name, tr.is_instead_of_trigger, sm.definition
			ORDER BY tr.name";

		using var cmd = new SqlCommand(sql, conn);
		cmd.Parameters.AddWithValue("@TableName", tableName);
		using var reader = await cmd.ExecuteReaderAsync();

		while (await reader.ReadAsync())
		{
			string name = reader.GetString(0);
			// Only AFTER or INSTEAD OF can arrive here; the card keeps it, and the signature is
			// built from the same value, so a card left untouched still compares equal.
			string timing = reader.GetString(1);
			// Keeps only the first word of the event description after underscores become spaces.
			// A single-word value such as DELETE passes through unchanged.
			string evt = reader.GetString(2).Replace("_", " ").Split(" ")[0];
			// A NULL definition gives an empty body; otherwise the CREATE header is cut off so the
			// card shows only the statements.
			string body = reader.IsDBNull(3) ? "" : ExtractMssqlTriggerBody(reader.GetString(3));

			var card = AddTriggerCard(name, timing, evt, body);
			card.SetMeta("original_trigger_name", name);
			_originalTriggerNames.Add(name);
			// The card receives the body as read, while the signature stores it after
			// NormalizeSqlBody with the MSSQL dialect tag.
			card.SetMeta("original_signature", BuildTriggerSignature(name, timing, evt, NormalizeSqlBody(body, "MSSQL")));
		}
	}

	/// <summary>
	/// MySQL counterpart of the trigger loader. INFORMATION_SCHEMA.TRIGGERS has one row per trigger
	/// with a single event, so no grouping is needed.
	/// </summary>
	private async Task LoadExistingMySqlTriggersAsync(MySqlConnection conn, string tableName)
	{
		string sql = @"
			SELECT TRIGGER_NAME, ACTION_TIMING, EVENT_MANIPULATION, ACTION_STATEMENT
			FROM INFORMATION_SCHEMA.TRIGGERS
			WHERE TRIGGER_SCHEMA = @DbName
				AND EVENT_OBJECT_TABLE = @TableName
			ORDER BY TRIGGER_NAME";

		using var cmd = new MySqlCommand(sql, conn);
		cmd.Parameters.AddWithValue("@DbName", _dbName);
		cmd.Parameters.AddWithValue("@TableName", tableName);
		using var reader = await cmd.ExecuteReaderAsync();

		while (await reader.ReadAsync())
		{
			string name = reader.GetString(0);
			// Timing and event are upper-cased, so card values and signature use the same casing.
			string timing = reader.GetString(1).ToUpperInvariant();
			string evt = reader.GetString(2).ToUpperInvariant();
			// ACTION_STATEMENT holds only the trigger body, so unlike SQL Server no header needs
			// stripping. NULL becomes an empty body.
			string body = reader.IsDBNull(3) ? "" : reader.GetString(3);

			var card = AddTriggerCard(name, timing, evt, body);
			card.SetMeta("original_trigger_name", name);
			_originalTriggerNames.Add(name);
			// The signature normalizes the body with the MySQL dialect tag, while the card shows
			// the raw text.
			card.SetMeta("original_signature", BuildTriggerSignature(name, timing, evt, NormalizeSqlBody(body, "MySQL")));
		}
	}
}
