/*
 * Writes the current database to an SQL script file the user picks. OpenExportScreen shows
 * DatabaseExportScreen and a native save dialog: the screen's ExportRequested records the chosen
 * sections and opens the dialog, and the dialog's FileSelected starts ExportDatabaseAsync. That
 * method opens a connection and hands it, with a StreamWriter, to the MySQL writer or the SQL
 * Server writer, chosen by _driver. Both writers use the same helpers: ExportQueryAsync for
 * catalog reads, WriteInsertsAsync for rows, and OrderViews for view order. Each writer passes its
 * own quoting and literal functions. The script puts structure before data, triggers after the
 * data, and routines before views.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MySqlConnector;

/// <summary>
/// The database menu's Export card: DatabaseExportScreen, then a save dialog, then the database written as an SQL
/// script with the chosen sections (structure, data, procedures and functions, views) in an order that loads back.
/// </summary>
public partial class MainScreen
{
    /// <summary>
    /// The two handlers below share the captured sections tuple, so the dialog can only be opened
    /// after ExportRequested has filled it. Each new request overwrites the choice, and the file is
    /// written with the latest one.
    /// </summary>
    private void OpenExportScreen()
    {
        DatabaseExportScreen screen = GD.Load<PackedScene>("res://DatabaseExportScreen.tscn").Instantiate<DatabaseExportScreen>();
        ShowScreen(screen);
        screen.Initialize(_currentDatabase);

        // As the ER screen's PDF export on the desktop: the native save dialog.
        var dialog = new FileDialog
        {
            FileMode = FileDialog.FileModeEnum.SaveFile,
            Access = FileDialog.AccessEnum.Filesystem,
            UseNativeDialog = true,
            Filters = new[] { "*.sql ; SQL script" },
            Size = new Vector2I(700, 500),
            Title = Tr("KEY_SAVE_SQL_SCRIPT")
        };
        // As a child of the export screen, the dialog is freed along with it.
        screen.AddChild(dialog);

        // A copy taken now, so the export still targets this database if _currentDatabase changes
        // before a file is chosen.
        string database = _currentDatabase;
        (bool Structure, bool Data, bool Procedures, bool Views) sections = default;
        screen.ExportRequested += (fileName, structure, data, procedures, views) =>
        {
            sections = (structure, data, procedures, views);
            // An empty name gets the screen's own default.
            dialog.CurrentFile = fileName == "" ? database.Trim() + "_export.sql" : fileName;
            // Nothing is written yet; the export starts only when the dialog reports a path.
            dialog.PopupCentered();
        };
        dialog.FileSelected += path =>
        {
            // A cancelled or empty path writes nothing. The task is not awaited, because
            // ExportDatabaseAsync handles its own errors and the loader.
            if (!string.IsNullOrEmpty(path)) _ = ExportDatabaseAsync(path, database, sections);
        };
    }

    private async Task ExportDatabaseAsync(string path, string database, (bool Structure, bool Data, bool Procedures, bool Views) sections)
    {
        LoadingLayer loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
        loadingLayer.ShowLoader();
        // Copied before the first await, so the branch below and the error report see the same
        // driver.
        string driver = _driver;
        try
        {
            // With append set to false, an existing file is overwritten, and UTF8Encoding(false)
            // writes no byte-order mark. Both usings close before the success alert, so the file
            // is flushed by then.
            using (DbConnection connection = await OpenDbConnectionAsync(database, asStored: true))
            using (var writer = new StreamWriter(path, false, new UTF8Encoding(false)))
            {
                // Any driver other than "MySQL" gets the SQL Server script.
                if (driver == "MySQL") await WriteMySqlScriptAsync(connection, writer, database, sections);
                else await WriteMsSqlScriptAsync(connection, writer, sections);
            }
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_EXPORT_SUCCESS"), "success");
        }
        catch (Exception ex)
        {
            // Any failure, including a server error partway through, lands here. The file keeps
            // whatever had been written before the failure.
            _ = ErrorReporter.ReportExceptionAsync(
                "MainScreen Export Error: " + ex.GetType().Name,
                ex,
                new Dictionary<string, object>
                {
                    ["screen"] = "MainScreen",
                    ["action"] = "EXPORT_DATABASE",
                    ["driver"] = driver,
                    ["database"] = database,
                    ["sections"] = sections.ToString(),
                    ["os"] = OS.GetName(),
                    ["model"] = OS.GetModelName()
                }
            );
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_ERR_EXPORT"), "error");
        }
        finally
        {
            // Runs on both paths, so the loader raised above never stays up.
            loadingLayer.HideLoader();
        }
    }

    /// <summary>MySQL/MariaDB: the server's own CREATE statements, for the mysql client (DELIMITER around routines).</summary>
    private static async Task WriteMySqlScriptAsync(DbConnection connection, TextWriter writer, string database, (bool Structure, bool Data, bool Procedures, bool Views) sections)
    {
        // A backtick inside a name is doubled: a`b becomes `a``b`.
        static string Quote(object name) => "`" + Convert.ToString(name).Replace("`", "``") + "`";
        // With foreign key checks off, tables can be created and filled in name order, whatever
        // their references. NO_AUTO_VALUE_ON_ZERO keeps a stored 0 in an auto-increment column as
        // 0 instead of a new value.
        await writer.WriteAsync("SET NAMES utf8mb4;\nSET FOREIGN_KEY_CHECKS=0;\nSET SQL_MODE='NO_AUTO_VALUE_ON_ZERO';\n\n");

        // Generated columns take no value.
        List<object[]> columns = await ExportQueryAsync(connection, "SELECT c.TABLE_NAME, c.COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS c JOIN INFORMATION_SCHEMA.TABLES t " +
            "ON t.TABLE_SCHEMA = c.TABLE_SCHEMA AND t.TABLE_NAME = c.TABLE_NAME WHERE c.TABLE_SCHEMA = @db AND t.TABLE_TYPE = 'BASE TABLE' " +
            "AND c.EXTRA NOT IN ('VIRTUAL GENERATED', 'STORED GENERATED') ORDER BY c.TABLE_NAME, c.ORDINAL_POSITION", database);
        // The query returns one row per insertable column, ordered by table and ordinal position.
        // Each group is therefore a base table with its INSERT column list in order; views are
        // excluded by TABLE_TYPE.
        foreach (var table in columns.GroupBy(c => Quote(c[0])))
        {
            if (sections.Structure)
                await writer.WriteAsync($"DROP TABLE IF EXISTS {table.Key};\n{(await ExportQueryAsync(connection, "SHOW CREATE TABLE " + table.Key))[0][1]};\n\n");
            // Generated columns were left out of the query, so each INSERT names only columns that
            // accept values.
            if (sections.Data) await WriteInsertsAsync(connection, writer, table.Key, string.Join(", ", table.Select(c => Quote(c[1]))), MySqlLiteral);
        }

        // Triggers (with the structure) after the data, so that loading the rows fires none.
        if (sections.Structure)
            await WriteMySqlShowCreateAsync("SELECT 'TRIGGER', TRIGGER_NAME FROM INFORMATION_SCHEMA.TRIGGERS WHERE TRIGGER_SCHEMA = @db ORDER BY EVENT_OBJECT_TABLE, ACTION_ORDER");

        // Routines before views, as a view may call a function.
        if (sections.Procedures)
            await WriteMySqlShowCreateAsync("SELECT ROUTINE_TYPE, ROUTINE_NAME FROM INFORMATION_SCHEMA.ROUTINES WHERE ROUTINE_SCHEMA = @db ORDER BY ROUTINE_TYPE, ROUTINE_NAME");

        // All view definitions are read first so that OrderViews can sort them before anything is
        // written.
        if (sections.Views)
        {
            var views = new List<(string Name, string Definition)>();
            foreach (object[] view in await ExportQueryAsync(connection, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_SCHEMA = @db ORDER BY TABLE_NAME", database))
                views.Add((Convert.ToString(view[0]), Convert.ToString((await ExportQueryAsync(connection, "SHOW CREATE VIEW " + Quote(view[0])))[0][1])));
            foreach ((string name, string definition) in OrderViews(views))
                await writer.WriteAsync($"DROP VIEW IF EXISTS {Quote(name)};\n{definition};\n\n");
        }

        // Turns checks back on only after every table, row, trigger, routine and view has been
        // written.
        await writer.WriteAsync("SET FOREIGN_KEY_CHECKS=1;\n");

        // Each listed (kind, name) from its SHOW CREATE, under the sql_mode it was created with.
        async Task WriteMySqlShowCreateAsync(string listSql)
        {
            // Each listed row is (kind, name). The kind is the literal 'TRIGGER' or ROUTINE_TYPE
            // (PROCEDURE or FUNCTION), and it is placed directly into both SHOW CREATE and DROP.
            foreach (object[] listed in await ExportQueryAsync(connection, listSql, database))
            {
                string name = Quote(listed[1]);
                // In SHOW CREATE TRIGGER, PROCEDURE and FUNCTION output, column 1 is the object's
                // sql_mode and column 2 its CREATE statement.
                object[] create = (await ExportQueryAsync(connection, $"SHOW CREATE {listed[0]} {name}"))[0];
                // DELIMITER ;; lets a body's own semicolons pass through the mysql client, and the
                // statement is closed with ;;. The header's SQL_MODE is restored afterwards for
                // the statements that follow.
                await writer.WriteAsync($"DROP {listed[0]} IF EXISTS {name};\nSET SQL_MODE={MySqlLiteral(create[1])};\nDELIMITER ;;\n{create[2]};;\nDELIMITER ;\nSET SQL_MODE='NO_AUTO_VALUE_ON_ZERO';\n\n");
            }
        }
    }

    /// <summary>SQL Server: tables built from the catalog (columns, keys, defaults), foreign keys and triggers after the data, batches split by GO.</summary>
    private static async Task WriteMsSqlScriptAsync(DbConnection connection, TextWriter writer, (bool Structure, bool Data, bool Procedures, bool Views) sections)
    {
        // A closing bracket inside a name is doubled: a]b becomes [a]]b].
        static string Quote(object name) => "[" + Convert.ToString(name).Replace("]", "]]") + "]";
        // GO is the client's batch separator and is used after every batch below.
        await writer.WriteAsync("SET NOCOUNT ON;\nGO\n\n");

        // Row layout: 0 schema, 1 table, 2 column, 3 type, 4 max_length, 5 precision, 6 scale, 7
        // nullable, 8 identity, 9 seed, 10 increment, 11 default definition, 12 computed
        // definition. Only user tables are included.
        List<object[]> columns = await ExportQueryAsync(connection,
            "SELECT s.name, t.name, c.name, ty.name, c.max_length, c.precision, c.scale, c.is_nullable, c.is_identity, " +
            "CAST(ic.seed_value AS bigint), CAST(ic.increment_value AS bigint), dc.definition, cc.definition " +
            "FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id JOIN sys.columns c ON c.object_id = t.object_id " +
            "JOIN sys.types ty ON ty.user_type_id = c.user_type_id " +
            "LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id " +
            "LEFT JOIN sys.default_constraints dc ON dc.parent_object_id = c.object_id AND dc.parent_column_id = c.column_id " +
            "LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id " +
            "WHERE t.is_ms_shipped = 0 ORDER BY s.name, t.name, c.column_id");
        // Keyed by [schema].[table] and materialised, because both the structure and the data
        // passes walk it.
        var tables = columns.GroupBy(c => Quote(c[0]) + "." + Quote(c[1])).ToList();

        if (sections.Structure)
        {
            // CREATE SCHEMA has to be alone in its batch, so it runs through EXEC as a string. The
            // dbo schema is assumed to exist already.
            foreach (string schema in columns.Select(c => Convert.ToString(c[0])).Distinct().Where(s => s != "dbo"))
                await writer.WriteAsync($"IF SCHEMA_ID({MsSqlLiteral(schema)}) IS NULL EXEC({MsSqlLiteral("CREATE SCHEMA " + Quote(schema))});\nGO\n");

            // Row layout: 0 schema, 1 table, 2 constraint, 3 type, 4 column. The rows cover
            // primary key and unique constraints, with columns in key order.
            List<object[]> keys = await ExportQueryAsync(connection,
                "SELECT s.name, t.name, k.name, k.type, c.name FROM sys.key_constraints k " +
                "JOIN sys.tables t ON t.object_id = k.parent_object_id JOIN sys.schemas s ON s.schema_id = t.schema_id " +
                "JOIN sys.index_columns ic ON ic.object_id = k.parent_object_id AND ic.index_id = k.unique_index_id " +
                "JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id " +
                "WHERE t.is_ms_shipped = 0 ORDER BY k.name, ic.key_ordinal");
            foreach (var table in tables)
            {
                // A computed column becomes "AS expression". Otherwise the line is the type,
                // IDENTITY(seed, increment) when set, NULL or NOT NULL, and then the default. For
                // example, an nvarchar with max_length 100 that is not nullable becomes "[c]
                // nvarchar(50) NOT NULL".
                var lines = table.Select(c => "    " + Quote(c[2]) + " " + (c[12] is string computed
                    ? "AS " + computed
                    : MsSqlType(Convert.ToString(c[3]), Convert.ToInt32(c[4]), Convert.ToInt32(c[5]), Convert.ToInt32(c[6]))
                        + (Convert.ToBoolean(c[8]) ? $" IDENTITY({c[9]}, {c[10]})" : "")
                        + (Convert.ToBoolean(c[7]) ? " NULL" : " NOT NULL")
                        + (c[11] is string defaultValue ? " DEFAULT " + defaultValue : ""))).ToList();
                // Key rows are matched to this table by the same quoted key and grouped per
                // constraint, giving multi-column keys. Type PK becomes PRIMARY KEY; every other
                // type becomes UNIQUE.
                foreach (var key in keys.Where(k => Quote(k[0]) + "." + Quote(k[1]) == table.Key).GroupBy(k => Convert.ToString(k[2])))
                    lines.Add($"    CONSTRAINT {Quote(key.Key)} {(Convert.ToString(key.First()[3]).Trim() == "PK" ? "PRIMARY KEY" : "UNIQUE")} ({string.Join(", ", key.Select(k => Quote(k[4])))})");
                await writer.WriteAsync($"CREATE TABLE {table.Key} (\n{string.Join(",\n", lines)}\n);\nGO\n\n");
            }
        }

        if (sections.Data)
        {
            foreach (var table in tables)
            {
                // Computed and rowversion columns take no value.
                string insertable = string.Join(", ", table.Where(c => c[12] is not string && !(Convert.ToString(c[3]) is "timestamp" or "rowversion")).Select(c => Quote(c[2])));
                // With IDENTITY_INSERT on, the saved identity values are inserted as they are. It
                // is turned off after each table because only one table can have it on at a time.
                bool identity = table.Any(c => Convert.ToBoolean(c[8]));
                if (identity) await writer.WriteAsync($"SET IDENTITY_INSERT {table.Key} ON;\n");
                await WriteInsertsAsync(connection, writer, table.Key, insertable, MsSqlLiteral);
                if (identity) await writer.WriteAsync($"SET IDENTITY_INSERT {table.Key} OFF;\n");
                // Ends each table's inserts as its own batch.
                await writer.WriteAsync("GO\n\n");
            }
        }

        if (sections.Structure)
        {
            // Row layout: 0 schema, 1 table, 2 key name, 3 column, 4 referenced schema, 5
            // referenced table, 6 referenced column, 7 delete action, 8 update action. Keys are
            // added after the data, so load order does not matter.
            List<object[]> foreignKeys = await ExportQueryAsync(connection,
                "SELECT s.name, t.name, f.name, c.name, rs.name, rt.name, rc.name, f.delete_referential_action_desc, f.update_referential_action_desc " +
                "FROM sys.foreign_keys f JOIN sys.foreign_key_columns fc ON fc.constraint_object_id = f.object_id " +
                "JOIN sys.tables t ON t.object_id = f.parent_object_id JOIN sys.schemas s ON s.schema_id = t.schema_id " +
                "JOIN sys.columns c ON c.object_id = fc.parent_object_id AND c.column_id = fc.parent_column_id " +
                "JOIN sys.tables rt ON rt.object_id = f.referenced_object_id JOIN sys.schemas rs ON rs.schema_id = rt.schema_id " +
                "JOIN sys.columns rc ON rc.object_id = fc.referenced_object_id AND rc.column_id = fc.referenced_column_id " +
                "ORDER BY f.name, fc.constraint_column_id");
            // The first row of each key's group supplies the tables and actions. NO_ACTION becomes
            // NO ACTION and SET_NULL becomes SET NULL.
            foreach (var key in foreignKeys.GroupBy(k => Convert.ToString(k[2])))
            {
                object[] first = key.First();
                await writer.WriteAsync($"ALTER TABLE {Quote(first[0])}.{Quote(first[1])} ADD CONSTRAINT {Quote(key.Key)} FOREIGN KEY ({string.Join(", ", key.Select(k => Quote(k[3])))}) "
                    + $"REFERENCES {Quote(first[4])}.{Quote(first[5])} ({string.Join(", ", key.Select(k => Quote(k[6])))}) "
                    + $"ON DELETE {Convert.ToString(first[7]).Replace('_', ' ')} ON UPDATE {Convert.ToString(first[8]).Replace('_', ' ')};\nGO\n\n");
            }

            // Triggers after the data, so that loading the rows fires none.
            foreach (object[] trigger in await ExportQueryAsync(connection, "SELECT OBJECT_DEFINITION(tr.object_id) FROM sys.triggers tr JOIN sys.tables t ON t.object_id = tr.parent_id WHERE t.is_ms_shipped = 0 ORDER BY t.name, tr.name"))
                await writer.WriteAsync($"{trigger[0]}\nGO\n\n");
        }

        // Routines before views, as a view may call a function.
        if (sections.Procedures)
        {
            // Procedures and scalar, inline and table-valued functions are included, each written
            // from its stored CREATE text in its own batch.
            foreach (object[] routine in await ExportQueryAsync(connection, "SELECT m.definition FROM sys.sql_modules m JOIN sys.objects o ON o.object_id = m.object_id WHERE o.type IN ('P', 'FN', 'IF', 'TF') AND o.is_ms_shipped = 0 ORDER BY o.type, o.name"))
                await writer.WriteAsync($"{routine[0]}\nGO\n\n");
        }

        if (sections.Views)
        {
            List<object[]> views = await ExportQueryAsync(connection, "SELECT o.name, m.definition FROM sys.sql_modules m JOIN sys.objects o ON o.object_id = m.object_id WHERE o.type = 'V' AND o.is_ms_shipped = 0 ORDER BY o.name");
            // Only the definitions are written, because each one already holds its CREATE VIEW.
            foreach ((string _, string definition) in OrderViews(views.Select(v => (Convert.ToString(v[0]), Convert.ToString(v[1]))).ToList()))
                await writer.WriteAsync($"{definition}\nGO\n\n");
        }
    }

    /// <summary>
    /// SQL Server gives max_length in bytes, with -1 meaning max. For example, nvarchar with 200
    /// bytes is halved to nvarchar(100), and varbinary with -1 becomes varbinary(max). For the time
    /// types the fractional digits come from scale.
    /// </summary>
    private static string MsSqlType(string type, int maxLength, int precision, int scale) => type switch
    {
        "varchar" or "char" or "varbinary" or "binary" => $"{type}({(maxLength == -1 ? "max" : maxLength.ToString())})",
        "nvarchar" or "nchar" => $"{type}({(maxLength == -1 ? "max" : (maxLength / 2).ToString())})",
        "decimal" or "numeric" => $"{type}({precision}, {scale})",
        "datetime2" or "time" or "datetimeoffset" => $"{type}({scale})",
        _ => type
    };

    /// <summary>Views in an order that loads back: one that names another pending view comes after it.</summary>
    private static IEnumerable<(string Name, string Definition)> OrderViews(List<(string Name, string Definition)> pending)
    {
        // Each round takes the first pending view whose definition names no other pending view,
        // matched as a whole word and ignoring case, so a name appearing anywhere in the text
        // counts. For example, with v_a reading from v_b, the order is v_b then v_a. The caller's
        // list is emptied as the results are enumerated.
        while (pending.Count > 0)
        {
            var next = pending.FirstOrDefault(v => !pending.Any(o => o.Name != v.Name && Regex.IsMatch(v.Definition, $@"\b{Regex.Escape(o.Name)}\b", RegexOptions.IgnoreCase)));
            // When every view names another, as in a cycle, FirstOrDefault yields a tuple with a
            // null Name, and the first pending view is taken so the loop always ends.
            if (next.Name == null) next = pending[0];
            pending.Remove(next);
            yield return next;
        }
    }

    /// <summary>One INSERT a row of the table's columns (quoted, comma-separated), its values written by the driver's literal.</summary>
    private static async Task WriteInsertsAsync(DbConnection connection, TextWriter writer, string table, string columns, Func<object, string> literal)
    {
        using DbCommand command = connection.CreateCommand();
        // The table and column names arrive already quoted by the caller's Quote.
        command.CommandText = $"SELECT {columns} FROM {table}";
        using DbDataReader reader = await command.ExecuteReaderAsync();
        // One buffer is reused for every row, which works because each row is turned into text
        // before the next read.
        var values = new object[reader.FieldCount];
        while (await reader.ReadAsync())
        {
            reader.GetValues(values);
            await writer.WriteAsync($"INSERT INTO {table} ({columns}) VALUES ({string.Join(", ", values.Select(literal))});\n");
        }
        // A blank line separates one table's inserts from what follows.
        await writer.WriteAsync("\n");
    }

    /// <summary>The rows of a catalog query; @db is the database name.</summary>
    private static async Task<List<object[]>> ExportQueryAsync(DbConnection connection, string sql, string database = null)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText = sql;
        // The @db parameter is bound only when a database is given; the SHOW CREATE queries pass
        // none.
        if (database != null) FilterSqlBuilder.AddParameters(command, new FilterSqlClause { Parameters = { new("@db", database) } });
        return await ReadRowsAsync(command);
    }

    /// <summary>
    /// Examples: bytes 0A FF become X'0AFF'; a DateTime at midnight is written as its date only;
    /// and a TimeSpan of -26:05 becomes '-26:05:00.000000', because the custom format drops the
    /// sign and the days. A MySqlDateTime with no valid DateTime, such as a zero date, is written
    /// field by field. Strings escape backslash, quote, NUL, newline, carriage return and Ctrl-Z.
    /// Numbers use the invariant culture so the decimal point is always a dot.
    /// </summary>
    private static string MySqlLiteral(object value) => value switch
    {
        null or DBNull => "NULL",
        bool b => b ? "1" : "0",
        byte[] bytes => "X'" + Convert.ToHexString(bytes) + "'",
        MySqlDateTime m when m.IsValidDateTime => MySqlLiteral(m.GetDateTime()),
        MySqlDateTime m => $"'{m.Year:D4}-{m.Month:D2}-{m.Day:D2}" + (m.Hour + m.Minute + m.Second + m.Microsecond == 0 ? "'" : $" {m.Hour:D2}:{m.Minute:D2}:{m.Second:D2}.{m.Microsecond:D6}'"),
        DateTime d => "'" + d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.FFFFFF", CultureInfo.InvariantCulture) + "'",
        TimeSpan t => "'" + (t < TimeSpan.Zero ? "-" : "") + (int)Math.Abs(t.TotalHours) + t.ToString(@"\:mm\:ss\.ffffff", CultureInfo.InvariantCulture) + "'",
        sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal => Convert.ToString(value, CultureInfo.InvariantCulture),
        _ => "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("\\", "\\\\").Replace("'", "\\'").Replace("\0", "\\0")
            .Replace("\n", "\\n").Replace("\r", "\\r").Replace("\x1a", "\\Z") + "'"
    };

    /// <summary>
    /// A DateTime is cast to datetime2 with up to seven fractional digits. Strings become N'…' with
    /// quotes doubled, so O'Brien becomes N'O''Brien'. Bytes become 0x followed by hex digits, and
    /// bool becomes 1 or 0.
    /// </summary>
    private static string MsSqlLiteral(object value) => value switch
    {
        null or DBNull => "NULL",
        bool b => b ? "1" : "0",
        byte[] bytes => "0x" + Convert.ToHexString(bytes),
        DateTime d => "CAST('" + d.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture) + "' AS datetime2)",
        DateTimeOffset o => "'" + o.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture) + "'",
        TimeSpan t => "'" + t.ToString(@"hh\:mm\:ss\.fffffff", CultureInfo.InvariantCulture) + "'",
        sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal => Convert.ToString(value, CultureInfo.InvariantCulture),
        _ => "N'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'"
    };
}
