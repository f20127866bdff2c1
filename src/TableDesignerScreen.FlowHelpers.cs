/*
 * Builds a CREATE TABLE statement for SQL Server or MySQL from the column rows in the designer and
 * runs it. Each row's controls are read in turn, and the first invalid value shows a warning and
 * returns before anything reaches the database. Single-column foreign keys are written inline as
 * each row is read. Composite foreign key rows are gathered into groups by their metadata and
 * written after all rows. Primary key columns become one table-level clause. After
 * TryBuildDesignerExtraStatements succeeds, the CREATE and any extra statements run on one
 * connection; success emits TableSaved, and failure is reported and shown.
 */
using Godot;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

public partial class TableDesignerScreen
{

    /// <summary>
    /// Simpan CREATE TABLE dari designer.
    /// </summary>
    private async Task ExecuteCreateTableFlow(string tableName)
    {
        // Only the finally block reads this flag. The validation returns before the try happen
        // before the loader is shown, so they never need it.
        bool skipLoaderHide = false;

        // Definitions are kept in this order: column definitions and inline foreign keys by row,
        // then composite foreign keys, then the primary key. They are joined into the CREATE body
        // in that order.
        var pkColumns = new List<string>();
        var fieldDefinitions = new List<string>();
        // TryBuildDesignerExtraStatements fills this list. Its statements run after the CREATE on
        // the same connection.
        var extraStatements = new List<string>();

        // Counts every row with auto-increment checked. The column name keeps the last such row,
        // which is only meaningful when the count is 1.
        int autoIncrementCount = 0;
        string autoIncrementColumn = "";

        string driver = _connData["driver"];
        string safeTableName = QuoteIdentifier(tableName, driver);

        // All three maps are keyed by fk_group_id. They hold the local column names by ordinal,
        // the referenced column names by ordinal, and the reference table from the first row seen
        // in the group.
        var compositeFkGroups = new Dictionary<string, List<string>>();
        var compositeFkColumns = new Dictionary<string, List<string>>();
        var compositeFkReferenceTables = new Dictionary<string, string>();

        // Only PanelContainer children are column rows. Their order sets the column order and the
        // order of the primary key columns.
        foreach (var child in _columnsContainer.GetChildren().OfType<PanelContainer>())
        {
            // The row layout is read by fixed child index: 0 is the name, 1 is type with length
            // and precision, 2 is the null/auto/unique toggles, 3 is the key type and default, and
            // an optional 4 is the reference picker. Any layout change must keep these indices in
            // step.
            var inner = child.GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0);
            bool isCompositeFkChild = child.HasMeta("fk_group_id");
            string fkGroupId = isCompositeFkChild ? child.GetMeta("fk_group_id").AsString() : "";
            string fkGroupTable = isCompositeFkChild ? child.GetMeta("fk_group_table").AsString() : "";
            string fkGroupColumns = isCompositeFkChild ? child.GetMeta("fk_group_columns").AsString() : "";
            // The -1 ordinal for ordinary rows is never used, because only the composite branch
            // reads the ordinal.
            int fkGroupOrdinal = isCompositeFkChild ? child.GetMeta("fk_group_ordinal").AsInt32() : -1;

            string colName = ((LineEdit)inner.GetChild<HBoxContainer>(0).GetChild(0)).Text.Trim();
            // One empty name aborts the whole flow, and nothing is executed.
            if (string.IsNullOrWhiteSpace(colName))
            {
                GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_COLUMN_NAME_EMPTY"), "warning");
                return;
            }

            var typeRow = inner.GetChild<HBoxContainer>(1);
            var typeOpt = (OptionButton)typeRow.GetChild(0);
            // The displayed text of the selected type goes into the SQL as written.
            string rawType = typeOpt.GetItemText(typeOpt.Selected);

            string lenText = ((LineEdit)typeRow.GetChild(1)).Text.Trim();
            string precText = ((LineEdit)typeRow.GetChild(2)).Text.Trim();

            var flagsRow = inner.GetChild<HBoxContainer>(2);
            bool isNull = ((CheckButton)flagsRow.GetChild(0)).ButtonPressed;
            bool isAutoCheck = ((CheckButton)flagsRow.GetChild(1)).ButtonPressed;
            bool isUnique = ((CheckButton)flagsRow.GetChild(2)).ButtonPressed;

            if (isAutoCheck)
            {
                autoIncrementCount++;
                autoIncrementColumn = colName;
            }

            var keyRow = inner.GetChild<HBoxContainer>(3);
            var keyOpt = (OptionButton)keyRow.GetChild(0);
            string keyType = keyOpt.GetItemText(keyOpt.Selected);

            string defaultValue = ((LineEdit)keyRow.GetChild(1)).Text.Trim();
            string refTable = "";
            string refCol = "";
            string fkReference = "";

            if (inner.GetChildCount() > 4)
            {
                var fkRow = inner.GetChild(4) as HBoxContainer;
                if (fkRow != null)
                {
                    var refOpt = (OptionButton)fkRow.GetChild(0);
                    // Item 0 of the reference list counts as "no reference". A selection of the
                    // form "table.column" supplies refTable and refCol.
                    fkReference = refOpt.Selected > 0 ? refOpt.GetItemText(refOpt.Selected) : "";
                    if (!string.IsNullOrWhiteSpace(fkReference) && fkReference.Contains("."))
                    {
                        // For example, "orders.id" gives refTable "orders" and refCol "id". Any
                        // further dot-separated parts are ignored.
                        var split = fkReference.Split(".");
                        refTable = split[0];
                        refCol = split[1];
                    }
                }
            }

            // Composite foreign key rows skip this check because their reference comes from the
            // group metadata, not the picker.
            if (keyType == "FK" && !isCompositeFkChild)
            {
                if (string.IsNullOrWhiteSpace(refTable) || string.IsNullOrWhiteSpace(refCol))
                {
                    GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_SELECT_REFERENCE"), "warning");
                    return;
                }
            }

            // Auto-increment forces NOT NULL. MySQL requires an AUTO_INCREMENT column to be
            // indexed, so a non-primary-key one is made UNIQUE.
            if (isAutoCheck)
            {
                isNull = false;
                if (driver.Contains("MySQL") && keyType != "PK")
                    isUnique = true;
            }
            else if (keyType == "PK")
            {
                isNull = false;
            }

            if (!string.IsNullOrEmpty(defaultValue))
            {
                // A default is accepted as a function call containing "()" (such as "NOW()"), as
                // CURRENT_TIMESTAMP in any case, as anything double.TryParse accepts (such as
                // "3.5"), or as a quoted literal (such as "'abc'"). A bare word like abc is
                // rejected.
                bool isFunction = defaultValue.Contains("()") || defaultValue.ToUpper() == "CURRENT_TIMESTAMP";
                bool isNumber = double.TryParse(defaultValue, out _);
                bool isStringLiteral = defaultValue.StartsWith("'") && defaultValue.EndsWith("'");

                if (!isFunction && !isNumber && !isStringLiteral)
                {
                    GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(string.Format(Tr("KEY_INVALID_DEFAULT_VALUE"), defaultValue, colName), "warning");
                    return;
                }

                if (isFunction)
                {
                    // Only function defaults whose text mentions DATE or TIMESTAMP are matched
                    // against the type. CURRENT_TIMESTAMP on an INT column is rejected, but
                    // "NOW()" is not checked.
                    if (defaultValue.ToUpper().Contains("DATE") || defaultValue.ToUpper().Contains("TIMESTAMP"))
                    {
                        if (!rawType.ToUpper().Contains("DATE") && !rawType.ToUpper().Contains("TIME"))
                        {
                            GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(string.Format(Tr("KEY_DEFAULT_VALUE_TYPE_MISMATCH"), defaultValue, colName, rawType), "warning");
                            return;
                        }
                    }
                }
            }

            // For example, DECIMAL with length 10 and precision 2 gives "DECIMAL(10,2)". A
            // precision without a length is dropped.
            string colDef = rawType;
            if (!string.IsNullOrEmpty(lenText))
            {
                colDef += string.IsNullOrEmpty(precText) ? $"({lenText})" : $"({lenText},{precText})";
            }

            // Only drivers whose name contains MSSQL or MySQL produce a column text here.
            string columnSql = "";
            if (driver.Contains("MSSQL") || driver.Contains("MySQL"))
            {
                columnSql = $"{QuoteIdentifier(colName, driver)} {colDef}";
            }

            // SQL Server puts IDENTITY before nullability, and MySQL puts AUTO_INCREMENT after it.
            // In both, primary key columns are only collected here for the table-level clause, and
            // UNIQUE is skipped for them.
            if (driver.Contains("MSSQL"))
            {
                if (isAutoCheck)
                    columnSql += " IDENTITY(1,1)";
                columnSql += isNull ? " NULL" : " NOT NULL";
                if (keyType == "PK")
                    pkColumns.Add(colName);
                if (isUnique && keyType != "PK")
                    columnSql += " UNIQUE";
            }
            else if (driver.Contains("MySQL"))
            {
                columnSql += isNull ? " NULL" : " NOT NULL";
                if (isAutoCheck)
                    columnSql += " AUTO_INCREMENT";
                if (keyType == "PK")
                    pkColumns.Add(colName);
                if (isUnique && keyType != "PK")
                    columnSql += " UNIQUE";
            }

            // A default is left out on auto-increment columns even though it was validated above.
            if (!string.IsNullOrEmpty(defaultValue) && !isAutoCheck)
                columnSql += $" DEFAULT {defaultValue}";

            fieldDefinitions.Add(columnSql);

            if (keyType == "FK")
            {
                // Composite members add no clause of their own. The continue skips the inline
                // foreign key, and the group clause is built after all rows.
                if (isCompositeFkChild)
                {
                    if (!compositeFkGroups.ContainsKey(fkGroupId))
                    {
                        compositeFkGroups[fkGroupId] = new List<string>();
                        compositeFkColumns[fkGroupId] = new List<string>();
                        compositeFkReferenceTables[fkGroupId] = fkGroupTable;
                    }

                    // The hidden metadata holds the referenced columns separated by pipes. With
                    // "a|b", ordinal 1 maps to "b".
                    string[] columnsFromHidden = fkGroupColumns.Split("|");
                    // Both lists are padded with "" up to the ordinal so members can arrive in any
                    // order. If ordinal 2 arrives first, the list becomes ["", "", name]. Any slot
                    // still empty marks the group as incomplete below.
                    while (compositeFkGroups[fkGroupId].Count <= fkGroupOrdinal)
                        compositeFkGroups[fkGroupId].Add("");
                    while (compositeFkColumns[fkGroupId].Count <= fkGroupOrdinal)
                        compositeFkColumns[fkGroupId].Add("");

                    compositeFkGroups[fkGroupId][fkGroupOrdinal] = colName;
                    compositeFkColumns[fkGroupId][fkGroupOrdinal] = columnsFromHidden[fkGroupOrdinal];
                    continue;
                }

                if (driver.Contains("MSSQL"))
                {
                    fieldDefinitions.Add(
                        $"FOREIGN KEY ({QuoteIdentifier(colName, driver)}) " +
                        $"REFERENCES {QuoteIdentifier(refTable, driver)}({QuoteIdentifier(refCol, driver)})");
                }
                else if (driver.Contains("MySQL"))
                {
                    fieldDefinitions.Add(
                        $"FOREIGN KEY ({QuoteIdentifier(colName, driver)}) " +
                        $"REFERENCES {QuoteIdentifier(refTable, driver)}({QuoteIdentifier(refCol, driver)})");
                }
            }
        }

        // Each group yields one clause, pairing local and referenced columns by ordinal.
        foreach (var fkGroupId in compositeFkGroups.Keys)
        {
            var names = compositeFkGroups[fkGroupId];
            var refColumns = compositeFkColumns[fkGroupId];
            string groupReferenceTable = compositeFkReferenceTables[fkGroupId];

            // A gap means a member row of the group was not found among the rows, so the flow
            // aborts before any SQL runs.
            if (names.Contains("") || refColumns.Contains(""))
            {
                GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_COMPOSITE_FK_INCOMPLETE"), "warning");
                return;
            }

            if (driver.Contains("MSSQL"))
            {
                var quotedNames = new List<string>();
                var quotedRefColumns = new List<string>();
                foreach (string name in names)
                    quotedNames.Add(QuoteIdentifier(name, driver));
                foreach (string refColumn in refColumns)
                    quotedRefColumns.Add(QuoteIdentifier(refColumn, driver));

                fieldDefinitions.Add(
                    $"FOREIGN KEY ({string.Join(", ", quotedNames)}) " +
                    $"REFERENCES {QuoteIdentifier(groupReferenceTable, driver)}({string.Join(", ", quotedRefColumns)})");
            }
            else if (driver.Contains("MySQL"))
            {
                var quotedNames = new List<string>();
                var quotedRefColumns = new List<string>();
                foreach (string name in names)
                    quotedNames.Add(QuoteIdentifier(name, driver));
                foreach (string refColumn in refColumns)
                    quotedRefColumns.Add(QuoteIdentifier(refColumn, driver));

                fieldDefinitions.Add(
                    $"FOREIGN KEY ({string.Join(", ", quotedNames)}) " +
                    $"REFERENCES {QuoteIdentifier(groupReferenceTable, driver)}({string.Join(", ", quotedRefColumns)})");
            }
        }

        // Checked only after all rows are read, so the definitions built so far are discarded.
        if (autoIncrementCount > 1)
        {
            GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_ONLY_ONE_AUTOINCREMENT_ALLOWED"), "warning");
            return;
        }

        // For a MySQL composite key, PK (TenantId, Id) with Id as the auto column is rejected,
        // while (Id, TenantId) passes. A single-column key never reaches this check.
        if (driver.Contains("MySQL") && autoIncrementCount == 1 && pkColumns.Count > 1 && pkColumns.Contains(autoIncrementColumn) && pkColumns[0] != autoIncrementColumn)
        {
            GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_AUTOINCREMENT_MUST_BE_FIRST_IN_COMPOSITE_PK"), "warning");
            return;
        }

        // The primary key columns keep row order and are added after all foreign key clauses.
        if (pkColumns.Count > 0)
        {
            if (driver.Contains("MSSQL"))
            {
                var quotedPkColumns = new List<string>();
                foreach (string pkColumn in pkColumns)
                    quotedPkColumns.Add(QuoteIdentifier(pkColumn, driver));
                fieldDefinitions.Add($"PRIMARY KEY ({string.Join(", ", quotedPkColumns)})");
            }
            else if (driver.Contains("MySQL"))
            {
                var quotedPkColumns = new List<string>();
                foreach (string pkColumn in pkColumns)
                    quotedPkColumns.Add(QuoteIdentifier(pkColumn, driver));
                fieldDefinitions.Add($"PRIMARY KEY ({string.Join(", ", quotedPkColumns)})");
            }
        }

        // The result is the quoted table name followed by each definition on its own tab-indented
        // line.
        string fullSql = "";
        if (driver.Contains("MSSQL"))
        {
            fullSql = $"CREATE TABLE {safeTableName} (\n\t{string.Join(",\n\t", fieldDefinitions)}\n)";
        }
        else if (driver.Contains("MySQL"))
        {
            fullSql = $"CREATE TABLE {safeTableName} (\n\t{string.Join(",\n\t", fieldDefinitions)}\n)";
        }

        // Extra statements are built after the CREATE text is complete but before any connection
        // is opened. A false result ends the flow with nothing executed.
        if (!TryBuildDesignerExtraStatements(tableName, driver, extraStatements))
            return;

        try
        {
            // The loader only appears once every check has passed.
            GetNode<LoadingLayer>("/root/LoadingLayer")?.Call("ShowLoader");

            if (driver.Contains("MSSQL"))
            {
                string connectionString = BuildSqlServerConnectionString();
                using var sqlConnection = new SqlConnection(connectionString);
                // The statements run one after another without a transaction. If an extra
                // statement fails, the table already created stays, and the catch reports the
                // failure.
                await sqlConnection.OpenAsync();
                using var command = new SqlCommand(fullSql, sqlConnection);
                await command.ExecuteNonQueryAsync();

                foreach (string extraSql in extraStatements)
                {
                    using var extraCommand = new SqlCommand(extraSql, sqlConnection);
                    await extraCommand.ExecuteNonQueryAsync();
                }
            }
            else if (driver.Contains("MySQL"))
            {
                // This mirrors the SQL Server path using MySqlConnector types.
                string connectionString = BuildMySqlConnectionString();
                using var mySqlConnection = new MySqlConnector.MySqlConnection(connectionString);
                await mySqlConnection.OpenAsync();
                using var createCommand = new MySqlConnector.MySqlCommand(fullSql, mySqlConnection);
                await createCommand.ExecuteNonQueryAsync();

                foreach (string extraSql in extraStatements)
                {
                    using var extraCommand = new MySqlConnector.MySqlCommand(extraSql, mySqlConnection);
                    await extraCommand.ExecuteNonQueryAsync();
                }
            }

            GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_TABLE_CREATED"), "success");
            // On success the loader is left up and handed off with TableSaved, whose listener
            // hides it; the flag keeps the finally block from hiding it first.
            skipLoaderHide = true;
            EmitSignal(SignalName.TableSaved, tableName);
        }
        catch (Exception e)
        {
            // The report carries the counts gathered so far and connection details from _connData,
            // with "" for any missing key. ShowDatabaseError then shows the error on screen.
            ErrorReporter.ReportExceptionAsync(
                "DBMaster Create Table Error: " + e.GetType().Name,
                e,
                new Dictionary<string, object>
                {
                    ["screen"] = "TableDesignerScreen",
                    ["action"] = "CREATE_TABLE",
                    ["table"] = _txtTableName.Text,
                    ["database"] = _dbName,
                    ["driver"] = _connData.GetValueOrDefault("driver", ""),
                    ["host"] = _connData.GetValueOrDefault("host", ""),
                    ["port"] = _connData.GetValueOrDefault("port", ""),
                    ["column_count"] = fieldDefinitions.Count,
                    ["primary_key_count"] = pkColumns.Count,
                    ["composite_fk_group_count"] = compositeFkGroups.Count,
                    ["os"] = OS.GetName(),
                    ["model"] = OS.GetModelName()
                });
            ShowDatabaseError(e, Tr("KEY_ERR_SQL_EXEC"));
        }
        finally
        {
            // On failure the flag is still false, so the loader is hidden here.
            if (!skipLoaderHide)
                GetNode<LoadingLayer>("/root/LoadingLayer")?.Call("HideLoader");
        }
    }
}
