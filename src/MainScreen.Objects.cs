using Godot;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using FileAccess = Godot.FileAccess;

/// <summary>
/// The hub's object jobs: definitions of views and routines in CodeViewerScreen, code run on the
/// current database, views and routines run with their parameters, saved queries and drops.
/// </summary>
public partial class MainScreen
{
    // New-object templates per driver and kind; the placeholder name is selected in the editor.
    private static readonly Dictionary<(string Driver, string Type), string> CodeTemplates = new()
    {
        [("MySQL", "View")] = "CREATE VIEW new_view AS\nSELECT 1 AS value;",
        [("MySQL", "Procedure")] = "CREATE PROCEDURE new_procedure(IN p_value INT)\nBEGIN\n    SELECT p_value;\nEND",
        [("MySQL", "Function")] = "CREATE FUNCTION new_function(p_value INT)\nRETURNS INT\nDETERMINISTIC\nRETURN p_value;",
        [("MSSQL", "View")] = "CREATE VIEW new_view AS\nSELECT 1 AS value;",
        [("MSSQL", "Procedure")] = "CREATE PROCEDURE new_procedure\n    @value INT\nAS\nBEGIN\n    SELECT @value;\nEND",
        [("MSSQL", "Function")] = "CREATE FUNCTION new_function(@value INT)\nRETURNS INT\nAS\nBEGIN\n    RETURN @value;\nEND"
    };

    private string QuoteObjectName(string name)
    {
        return _driver == "MSSQL" ? "[" + name.Replace("]", "]]") + "]" : "`" + name.Replace("`", "``") + "`";
    }

    // --- CODE ---

    /// <summary>
    /// Runs SQL on the current database with the loader shown and reads the first result set that
    /// has columns (Columns null when none has); null after an alert with the server's message when it fails.
    /// </summary>
    private async Task<(List<string> Columns, List<List<string>> Rows, long Milliseconds)?> ReadResultAsync(string sql, Dictionary<string, object> parameters, string action)
    {
        LoadingLayer loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
        loadingLayer.ShowLoader();
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using DbConnection connection = await OpenDbConnectionAsync(_currentDatabase);
            using DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            if (parameters != null) FilterSqlBuilder.AddParameters(command, new FilterSqlClause { Parameters = new(parameters) });

            using DbDataReader reader = await command.ExecuteReaderAsync();
            // A script may run statements that return nothing before the one that returns rows.
            while (reader.FieldCount == 0 && await reader.NextResultAsync()) { }
            if (reader.FieldCount == 0) return (null, null, stopwatch.ElapsedMilliseconds);

            var columns = new List<string>();
            for (int i = 0; i < reader.FieldCount; i++) columns.Add(reader.GetName(i));
            var rows = new List<List<string>>();
            while (await reader.ReadAsync())
            {
                var row = new List<string>();
                for (int i = 0; i < reader.FieldCount; i++)
                    row.Add(reader.IsDBNull(i) ? "NULL" : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                rows.Add(row);
            }
            return (columns, rows, stopwatch.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            // The server refusing the user's own SQL is not a fault of the program.
            if (ex is not DbException)
            {
                _ = ErrorReporter.ReportExceptionAsync(
                    "MainScreen Code Error: " + ex.GetType().Name,
                    ex,
                    new Dictionary<string, object>
                    {
                        ["screen"] = "MainScreen",
                        ["action"] = action,
                        ["driver"] = _driver,
                        ["database"] = _currentDatabase,
                        ["os"] = OS.GetName(),
                        ["model"] = OS.GetModelName()
                    }
                );
            }
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(ex.Message, "error");
            return null;
        }
        finally
        {
            loadingLayer.HideLoader();
        }
    }

    /// <summary>Runs code on the current database: rows are shown read-only; otherwise the list is refreshed and a success alert shown.</summary>
    private async Task ExecuteCodeAsync(string sql, Dictionary<string, object> parameters, string action)
    {
        var result = await ReadResultAsync(sql, parameters, action);
        if (result == null) return;

        (List<string> columns, List<List<string>> rows, long milliseconds) = result.Value;
        if (columns == null)
        {
            await RefreshCurrentListAsync();
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_CODE_EXECUTED"), "success");
            return;
        }

        TableViewerScreen viewer = GD.Load<PackedScene>("res://TableViewerScreen.tscn").Instantiate<TableViewerScreen>();
        viewer.IsReadOnly = true;
        ShowScreen(viewer);
        viewer.SetData(columns, new List<string>(), rows, new List<string>());
        viewer.SetStatus(rows.Count, $"{milliseconds} ms");
    }

    private CodeViewerScreen OpenCodeViewer()
    {
        CodeViewerScreen viewer = GD.Load<PackedScene>("res://CodeViewerScreen.tscn").Instantiate<CodeViewerScreen>();
        ShowScreen(viewer);
        return viewer;
    }

    /// <summary>Shows the definition of a view, procedure or function in the code viewer; Execute runs the edited code.</summary>
    private async Task OpenDefinitionAsync(string type, string name)
    {
        bool isMssql = _driver == "MSSQL";
        string sql = isMssql ? "SELECT OBJECT_DEFINITION(OBJECT_ID(@name))" : $"SHOW CREATE {type.ToUpperInvariant()} {QuoteObjectName(name)}";
        var result = await ReadResultAsync(sql, isMssql ? new Dictionary<string, object> { ["@name"] = name } : null, "READ_DEFINITION");
        if (result == null) return;

        (List<string> columns, List<List<string>> rows, _) = result.Value;
        int column = isMssql ? 0 : columns?.IndexOf("Create " + type) ?? -1;
        CodeViewerScreen viewer = OpenCodeViewer();
        viewer.SetCodeData(column >= 0 && rows.Count > 0 ? rows[0][column] : "");
        viewer.HideFileNameInput();
        viewer.ExecuteRequested += () => _ = ExecuteCodeAsync(viewer.GetCodeData(), null, "EXECUTE_CODE");
    }

    /// <summary>The "new" action of the View, Procedure, Function and Query lists.</summary>
    private void OpenNewObjectEditor(string type)
    {
        if (type == "Query")
        {
            OpenQueryEditor("", "");
            return;
        }
        if (!CodeTemplates.TryGetValue((_driver, type), out string template)) return;

        CodeViewerScreen viewer = OpenCodeViewer();
        viewer.SetTemplate(template, "new_" + type.ToLowerInvariant());
        viewer.HideFileNameInput();
        viewer.ExecuteRequested += () => _ = ExecuteCodeAsync(viewer.GetCodeData(), null, "EXECUTE_CODE");
    }

    /// <summary>
    /// Asks for a routine's IN and INOUT parameters (no popup when it has none), then runs it with them as
    /// parameters; OUT and INOUT ones pass through variables selected after the call.
    /// </summary>
    private async Task RunRoutineAsync(string type, string name)
    {
        bool isMySql = _driver == "MySQL";
        // Each parameter as "MODE name" (SQL Server: and the type its OUTPUT variable is declared with).
        string sql = "SELECT CONCAT(PARAMETER_MODE, ' ', PARAMETER_NAME" + (isMySql ? "" : ", ' ', DATA_TYPE, CASE WHEN CHARACTER_MAXIMUM_LENGTH = -1 THEN '(max)' "
                + "WHEN CHARACTER_MAXIMUM_LENGTH > 0 THEN CONCAT('(', CHARACTER_MAXIMUM_LENGTH, ')') WHEN DATA_TYPE IN ('decimal', 'numeric') THEN CONCAT('(', NUMERIC_PRECISION, ', ', NUMERIC_SCALE, ')') END")
            + ") FROM INFORMATION_SCHEMA.PARAMETERS WHERE SPECIFIC_NAME = @name AND ORDINAL_POSITION > 0"
            + (isMySql ? " AND SPECIFIC_SCHEMA = @db AND ROUTINE_TYPE = @type" : "") + " ORDER BY ORDINAL_POSITION";
        List<string> parameterRows = await LoadNamesAsync(_currentDatabase, sql, new Dictionary<string, object>
        {
            ["@name"] = name,
            ["@db"] = _currentDatabase,
            ["@type"] = type.ToUpperInvariant()
        }, "LIST_PARAMETERS");
        if (parameterRows == null) return;
        List<string[]> routineParams = parameterRows.ConvertAll(row => row.Split(' ', isMySql ? 2 : 3));
        List<string> paramNames = routineParams.FindAll(p => p[0] != "OUT").ConvertAll(p => p[1]);

        // SQL Server: a table-valued function (IF/TF) is read from, a scalar one selected.
        bool returnsTable = false;
        if (!isMySql && type == "Function")
        {
            List<string> tableKinds = await LoadNamesAsync(_currentDatabase, "SELECT type FROM sys.objects WHERE object_id = OBJECT_ID(N'dbo.' + QUOTENAME(@name)) AND type IN ('IF', 'TF')",
                new Dictionary<string, object> { ["@name"] = name }, "LIST_PARAMETERS");
            if (tableKinds == null) return;
            returnsTable = tableKinds.Count > 0;
        }

        if (paramNames.Count == 0)
        {
            await ExecuteRoutineAsync(type, name, routineParams, new Dictionary<string, string>(), returnsTable);
            return;
        }
        TableParamPopup popup = GD.Load<PackedScene>("res://TableParamPopup.tscn").Instantiate<TableParamPopup>();
        AddChild(popup);
        popup.Initialize(name, paramNames, values => _ = ExecuteRoutineAsync(type, name, routineParams, values, returnsTable));
    }

    /// <summary>Runs a routine; each of routineParams is { mode, name, SQL Server type }.</summary>
    private Task ExecuteRoutineAsync(string type, string name, List<string[]> routineParams, Dictionary<string, string> values, bool returnsTable)
    {
        bool isMssql = _driver == "MSSQL";
        var parameters = new Dictionary<string, object>();
        var arguments = new List<string>();
        string before = "", after = "";
        for (int i = 0; i < routineParams.Count; i++)
        {
            (string mode, string paramName) = (routineParams[i][0], routineParams[i][1]);
            if (mode != "OUT") parameters["@p" + i] = values.GetValueOrDefault(paramName, "");
            if (mode == "IN")
            {
                arguments.Add("@p" + i);
                continue;
            }
            string initial = mode == "INOUT" ? " = @p" + i : "";
            if (isMssql) before += $"DECLARE @out{i} {routineParams[i][2]}{initial}; ";
            else if (initial != "") before += $"SET @out{i}{initial}; ";
            arguments.Add(isMssql ? $"@out{i} OUTPUT" : "@out" + i);
            after += (after == "" ? "; SELECT " : ", ") + $"@out{i} AS {QuoteObjectName(paramName)}";
        }
        string argumentList = string.Join(", ", arguments);
        string sql = (_driver, type) switch
        {
            ("MSSQL", "Procedure") => $"EXEC {QuoteObjectName(name)} {argumentList}",
            ("MSSQL", _) when returnsTable => $"SELECT * FROM dbo.{QuoteObjectName(name)}({argumentList})",
            ("MSSQL", _) => $"SELECT dbo.{QuoteObjectName(name)}({argumentList})",
            (_, "Procedure") => $"CALL {QuoteObjectName(name)}({argumentList})",
            _ => $"SELECT {QuoteObjectName(name)}({argumentList})"
        };
        return ExecuteCodeAsync(before + sql + after, parameters, "RUN_" + type.ToUpperInvariant());
    }

    /// <summary>Asks for the name to be typed, then drops the table, view or routine, or removes the saved query; the list refreshes.</summary>
    private void DeleteObject(string type, string name)
    {
        SafeDeletePopup popup = GD.Load<PackedScene>("res://SafeDeletePopup.tscn").Instantiate<SafeDeletePopup>();
        AddChild(popup);
        popup.Initialize(name, () =>
        {
            if (type != "Query")
            {
                _ = ExecuteCodeAsync($"DROP {type.ToUpperInvariant()} {QuoteObjectName(name)}", null, "DROP_" + type.ToUpperInvariant());
                return;
            }
            List<Dictionary<string, string>> queries = ReadSavedQueries();
            queries.RemoveAll(q => IsCurrentDatabaseQuery(q, name));
            WriteSavedQueries(queries);
            _ = RefreshCurrentListAsync();
        });
    }

    // --- SAVED QUERIES ---
    // The file at GetQueriesPath() is a JSON array of flat objects, as the connections file:
    // {"connection": saved connection name, "database", "name", "sql"}. Names are unique per database.

    private static List<Dictionary<string, string>> ReadSavedQueries()
    {
        string path = SessionManager.Instance.GetQueriesPath();
        if (!FileAccess.FileExists(path)) return new List<Dictionary<string, string>>();

        using var file = FileAccess.Open(path, FileAccess.ModeFlags.Read);
        return JsonSerializer.Deserialize<List<Dictionary<string, string>>>(file.GetAsText()) ?? new List<Dictionary<string, string>>();
    }

    private static void WriteSavedQueries(List<Dictionary<string, string>> queries)
    {
        using var file = FileAccess.Open(SessionManager.Instance.GetQueriesPath(), FileAccess.ModeFlags.Write);
        file.StoreString(JsonSerializer.Serialize(queries));
    }

    /// <summary>Whether a saved query belongs to the open connection's current database (and has that name, when given).</summary>
    private bool IsCurrentDatabaseQuery(Dictionary<string, string> query, string name = null)
    {
        return query.GetValueOrDefault("connection", "") == _savedConnData?.GetValueOrDefault("name", "")
            && query.GetValueOrDefault("database", "") == _currentDatabase
            && (name == null || query.GetValueOrDefault("name", "") == name);
    }

    private List<string> SavedQueryNames()
    {
        return ReadSavedQueries().FindAll(q => IsCurrentDatabaseQuery(q)).ConvertAll(q => q.GetValueOrDefault("name", ""));
    }

    private string FindSavedQuery(string name)
    {
        return ReadSavedQueries().Find(q => IsCurrentDatabaseQuery(q, name))?.GetValueOrDefault("sql", "") ?? "";
    }

    private void OpenQueryEditor(string name, string sql)
    {
        CodeViewerScreen viewer = OpenCodeViewer();
        viewer.SetCodeData(sql);
        viewer.EnableFileNameInput(name);
        viewer.ExecuteRequested += () => OnQueryExecuteRequested(viewer);
    }

    /// <summary>Saves the query under the name typed (a new one only within the plan's MaxQueries), then runs it.</summary>
    private void OnQueryExecuteRequested(CodeViewerScreen viewer)
    {
        string name = viewer.GetFileName();
        string sql = viewer.GetCodeData();
        if (name == "")
        {
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_QUERY_NAME_REQUIRED"), "warning");
            return;
        }

        List<Dictionary<string, string>> queries = ReadSavedQueries();
        int index = queries.FindIndex(q => IsCurrentDatabaseQuery(q, name));
        if (index == -1 && queries.FindAll(q => IsCurrentDatabaseQuery(q)).Count >= SessionManager.Instance.MaxQueries)
        {
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_QUERY_LIMIT_REACHED"), "warning");
            OpenStoreScreen("Slots");
            return;
        }

        var query = new Dictionary<string, string>
        {
            ["connection"] = _savedConnData?.GetValueOrDefault("name", "") ?? "",
            ["database"] = _currentDatabase,
            ["name"] = name,
            ["sql"] = sql
        };
        if (index == -1) queries.Add(query);
        else queries[index] = query;
        WriteSavedQueries(queries);

        _ = RefreshCurrentListAsync();
        _ = ExecuteCodeAsync(sql, null, "RUN_QUERY");
    }
}
