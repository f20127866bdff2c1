/*
 * Brings an existing table in line with the column cards in the designer by building ALTER
 * statements, running them, and reloading the schema. AlterTableAsync reads each card's widgets by
 * child position and checks the name, the reference and the default. For a loaded card, it
 * compares a signature string with the one stored in its meta to decide whether anything changed.
 * Cards with no original name become added columns, and original columns whose cards are gone are
 * dropped. Composite foreign-key parts go through AddFkGroupColumn into three shared dictionaries
 * and are emitted after the card loop. Any validation failure returns before a connection is
 * opened.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

public partial class TableDesignerScreen : Control
{
	/// <summary>
	/// Works in four passes: it walks the cards to build per-driver statements, adds the primary
	/// key, composite foreign keys and index and column drops, then builds the designer extras, and
	/// only then opens one connection and runs everything. Any warning along the way returns with
	/// nothing sent to the server.
	/// </summary>
	private async Task AlterTableAsync(string tableName)
	{
		// Set to true only after a successful run and reload, so that the finally block leaves the
		// loader alone in that case.
		bool skipLoaderHide = false;
		string driver = _connData["driver"];
		// Original names of cards still present; an entry of _originalColumnNames missing from
		// here is dropped further down.
		List<string> namesToKeep = new List<string>();
		List<string> mssqlStatements = new List<string>();
		// MySQL entries are bare clauses without the ALTER TABLE prefix; they are joined under one
		// ALTER TABLE at run time.
		List<string> mysqlStatements = new List<string>();
		List<string> extraStatements = new List<string>();
		string quotedTable = QuoteIdentifier(tableName, driver);

		int autoIncCount = 0;
		string autoIncName = "";
		// Every card whose key is PK, in card order, whether or not it changed, so the whole
		// primary key can be rebuilt from it.
		List<string> changedPks = new List<string>();
		bool mustUpdatePk = false;

		// Reset on each call so that groups from an earlier save are not carried over.
		compositeFkLocalColumns = new Dictionary<string, List<string>>();
		compositeFkRemoteColumns = new Dictionary<string, List<string>>();
		compositeFkTables = new Dictionary<string, string>();

		foreach(Node child in _columnsContainer.GetChildren()){
			if(child is not PanelContainer panel){continue;}
			// Card layout is panel > MarginContainer > VBoxContainer, with rows read by index; the
			// ordinal is -1 on a card without group meta.
			VBoxContainer content=panel.GetChild<MarginContainer>(0).GetChild<VBoxContainer>(0); bool fkGroupMeta=panel.HasMeta("fk_group_id"); string fkGroupId=fkGroupMeta?panel.GetMeta("fk_group_id").AsString():""; string fkGroupTable=fkGroupMeta?panel.GetMeta("fk_group_table").AsString():""; string fkGroupColumns=fkGroupMeta?panel.GetMeta("fk_group_columns").AsString():""; int fkGroupOrdinal=fkGroupMeta?panel.GetMeta("fk_group_ordinal").AsInt32():-1;
			string name = ((LineEdit)((HBoxContainer)content.GetChild(0)).GetChild(0)).Text.Trim();
			if (string.IsNullOrWhiteSpace(name))
			{
				GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_COLUMN_NAME_EMPTY"), "warning"); return;
			}

			// The type row holds the type picker, the length and the scale, in that order.
			HBoxContainer typeRow=(HBoxContainer)content.GetChild(1); string baseType=((OptionButton)typeRow.GetChild(0)).GetItemText(((OptionButton)typeRow.GetChild(0)).Selected); string len=((LineEdit)typeRow.GetChild(1)).Text.Trim(); string scale=((LineEdit)typeRow.GetChild(2)).Text.Trim();
			HBoxContainer flagsRow=(HBoxContainer)content.GetChild(2); bool isNull=((CheckButton)flagsRow.GetChild(0)).ButtonPressed; bool isAuto=((CheckButton)flagsRow.GetChild(1)).ButtonPressed; bool isUnique=((CheckButton)flagsRow.GetChild(2)).ButtonPressed;
			// When more than one card is auto, autoIncName keeps the last one; the count is
			// checked after the loop.
			HBoxContainer keyRow=(HBoxContainer)content.GetChild(3); OptionButton keyOpt=(OptionButton)keyRow.GetChild(0); string keyType=keyOpt.GetItemText(keyOpt.Selected); bool isPk=keyType=="PK"; if(isAuto){autoIncCount++;autoIncName=name;}
			if(isPk){changedPks.Add(name);}
			// Item 0 of the reference picker counts as no reference. "orders.id" gives fkTable
			// orders and fkColumn id; only the first two dot-separated pieces are used.
			string defaultVal=((LineEdit)keyRow.GetChild(1)).Text.Trim(); string fkTable="", fkColumn=""; string fkReference=""; if(content.GetChildCount()>4&&content.GetChild(4) is HBoxContainer fkRow){OptionButton fkOption=fkRow.GetChild<OptionButton>(0);fkReference=fkOption.Selected>0?fkOption.GetItemText(fkOption.Selected):"";if(!string.IsNullOrWhiteSpace(fkReference)&&fkReference.Contains(".")){var parts=fkReference.Split(".");fkTable=parts[0];fkColumn=parts[1];}}
			// A composite part shows "T(a, b)", so its table and column come from the group meta.
			if(fkGroupMeta){fkTable=fkGroupTable;fkColumn=fkGroupColumns.Split("|")[fkGroupOrdinal];}
			// A single-column foreign key needs both parts of its reference; composite parts are
			// checked after the loop instead.
			if(keyType=="FK"&&!fkGroupMeta){if(string.IsNullOrWhiteSpace(fkTable)||string.IsNullOrWhiteSpace(fkColumn)){GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_SELECT_REFERENCE"),"warning");return;}}
			// Auto and PK columns are forced to NOT NULL. On MySQL, a non-PK auto column also gets
			// UNIQUE, since MySQL needs an auto-increment column to be indexed.
			if(isAuto){isNull=false;if(driver.Contains("MySQL")&&!isPk){isUnique=true;}}else if(isPk){isNull=false;}
			// A default is accepted if it contains "()" or is CURRENT_TIMESTAMP, if it parses as a
			// number, or if it is wrapped in single quotes, so 'abc' passes and abc is refused. A
			// date expression such as GETDATE() is refused on a type without DATE or TIME in its
			// name, for example INT.
			if(!string.IsNullOrEmpty(defaultVal)){bool expr=defaultVal.Contains("()")||defaultVal.ToUpper()=="CURRENT_TIMESTAMP";bool numeric=double.TryParse(defaultVal,out double _);bool quoted=defaultVal.StartsWith("'")&&defaultVal.EndsWith("'");if(!expr&&!numeric&&!quoted){GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(string.Format(Tr("KEY_INVALID_DEFAULT_VALUE"),defaultVal,name),"warning");return;}if(expr&&(defaultVal.ToUpper().Contains("DATE")||defaultVal.ToUpper().Contains("TIMESTAMP"))&&!baseType.ToUpper().Contains("DATE")&&!baseType.ToUpper().Contains("TIME")){GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(string.Format(Tr("KEY_DEFAULT_VALUE_TYPE_MISMATCH"),defaultVal,name,baseType),"warning");return;}}
			// DECIMAL with length 10 and scale 2 gives DECIMAL(10,2). A scale with no length is
			// ignored.
			string typeDef=baseType; if(!string.IsNullOrEmpty(len)){typeDef+=string.IsNullOrEmpty(scale)?$"({len})":$"({len},{scale})";}
			// Defaults are translated between dialects: a value containing GETDATE() becomes
			// CURRENT_TIMESTAMP on MySQL, and exactly CURRENT_TIMESTAMP becomes GETDATE() on SQL
			// Server.
			string nullStr=isNull?" NULL":" NOT NULL"; string normalizedDefault=defaultVal; if(!string.IsNullOrEmpty(defaultVal)){if(driver.Contains("MySQL")&&defaultVal.ToUpper().Contains("GETDATE()")){normalizedDefault="CURRENT_TIMESTAMP";}else if(driver.Contains("MSSQL")&&defaultVal.ToUpper()=="CURRENT_TIMESTAMP"){normalizedDefault="GETDATE()";}}
			// Only cards loaded from the database carry original_name; every other card is a new
			// column.
			if(panel.HasMeta("original_name"))
			{
				// newSig is built from the same fields that a change can touch. When it equals the
				// stored signature, the card produces no statements.
				string oriName=panel.GetMeta("original_name").AsString(); bool oriPk=panel.GetMeta("original_pk").AsBool(); bool oriAuto=panel.GetMeta("original_auto").AsBool(); string sig=panel.GetMeta("signature").AsString(); string newSig=$"{name}_{baseType}_{len}_{scale}_{isNull}_{keyType}_{isAuto}_{isUnique}_{defaultVal}_{fkTable}.{fkColumn}";
				namesToKeep.Add(oriName);
				if(sig!=newSig)
				{
					// The loaded foreign key is dropped when the key type moves away from FK.
					bool oriFk=panel.HasMeta("original_fk")&&panel.GetMeta("original_fk").AsBool(); bool removeOriginalFk=oriFk&&keyType!="FK";
					if(driver.Contains("MSSQL"))
					{
						// SQL Server cannot add or remove IDENTITY on an existing column through
						// ALTER COLUMN, so a change to that flag is refused.
						if(isAuto!=oriAuto){ GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_AUTOINCREMENT_LOCKED_EXISTING_COLUMN"),"warning"); return; }
						// The rename is queued first, so every later statement for this card can
						// use the new name, including the primary-key lookup below.
						if(oriName!=name){mssqlStatements.Add($"EXEC sp_rename '{EscapeSqlString(tableName)}.{EscapeSqlString(oriName)}', '{EscapeSqlString(name)}', 'COLUMN';");}
						if(removeOriginalFk){AddDropOriginalForeignKeyStatement(mssqlStatements,panel,tableName,driver);}
						// The key that covers this column is found in the catalog and dropped,
						// because its name is not known here. mustUpdatePk then re-adds the full
						// key from changedPks after the loop.
						if(oriPk){mustUpdatePk=true;string dropPkCmd=$"""
							DECLARE @pkname NVARCHAR(200);
							SELECT @pkname = i.name
							FROM sys.indexes i
							JOIN sys.index_columns ic
								ON i.object_id = ic.object_id
								AND i.index_id = ic.index_id
							JOIN sys.columns c
								ON ic.object_id = c.object_id
								AND ic.column_id = c.column_id
							WHERE i.is_primary_key = 1
								AND i.object_id = OBJECT_ID('{EscapeSqlString(tableName)}')
								AND c.name = '{EscapeSqlString(name)}';

							IF @pkname IS NOT NULL
								EXEC('ALTER TABLE {quotedTable} DROP CONSTRAINT ' + QUOTENAME(@pkname));
							""";
							mssqlStatements.Add(dropPkCmd);
						}
						// The old default is dropped before ALTER COLUMN and re-added after it, so
						// a changed or cleared default replaces the old one.
						mssqlStatements.Add(DropDefault(name));
						mssqlStatements.Add($"ALTER TABLE {quotedTable} ALTER COLUMN {QuoteIdentifier(name,driver)} {typeDef}{nullStr};");
						if(!string.IsNullOrEmpty(normalizedDefault))
						{
							mssqlStatements.Add($"ALTER TABLE {quotedTable} ADD DEFAULT {normalizedDefault} FOR {QuoteIdentifier(name,driver)};");
						}
						if(keyType=="FK")
						{
							// A composite part is only collected here; its constraint is written
							// once after the loop.
							if(fkGroupMeta){AddFkGroupColumn(fkGroupId,fkGroupTable,fkGroupColumns,fkGroupOrdinal,name);}
							else if(!IsSameOriginalForeignKey(panel,name,fkTable,fkColumn)){
								AddDropOriginalForeignKeyStatement(mssqlStatements,panel,tableName,driver);
								string fk=$"FK_{tableName}_{name}_{fkTable}_{fkColumn}";
								mssqlStatements.Add($"ALTER TABLE {quotedTable} ADD CONSTRAINT {QuoteIdentifier(fk,driver)} " +
									$"FOREIGN KEY ({QuoteIdentifier(name,driver)}) " +
									$"REFERENCES {QuoteIdentifier(fkTable,driver)}({QuoteIdentifier(fkColumn,driver)});");
							}
						}
					}
					else if(driver.Contains("MySQL"))
					{
						// A card that leaves FK loses its loaded key in the same ALTER TABLE as
						// the column change.
						if(removeOriginalFk){AddDropOriginalForeignKeyStatement(mysqlStatements,panel,tableName,driver);}
						string modifiers=nullStr;
						if(isAuto){modifiers+=" AUTO_INCREMENT";}
						// UNIQUE here adds one more index on each save, so it goes only to a column
						// that was not unique when loaded. Unticking drops the column's loaded
						// unique index, whose card carries its name.
						bool oriUnique=panel.GetMeta("original_unique").AsBool();
						if(isUnique&&!oriUnique){modifiers+=" UNIQUE";}
						else if(!isUnique&&oriUnique)
						{
							// Finds the index card whose original signature ends in "|True|"
							// followed by the original column name. If no card matches, no DROP
							// INDEX is added.
							string uniqueIndex=_indexesContainer.GetChildren().FirstOrDefault(c=>c.HasMeta("original_signature")&&c.GetMeta("original_signature").AsString().EndsWith($"|True|{oriName}"))?.GetMeta("original_index_name").AsString();
							if(uniqueIndex!=null){mysqlStatements.Add($"DROP INDEX {QuoteIdentifier(uniqueIndex,driver)}");}
						}
						if(!string.IsNullOrEmpty(normalizedDefault)){modifiers+=" DEFAULT "+normalizedDefault;}
						if(oriName!=name)
						{
							// CHANGE COLUMN renames and redefines in one clause, while MODIFY
							// COLUMN keeps the name, so the full definition is repeated either
							// way.
							mysqlStatements.Add($"CHANGE COLUMN {QuoteIdentifier(oriName,driver)} {QuoteIdentifier(name,driver)} {typeDef}{modifiers}");
						}
						else
						{
							mysqlStatements.Add($"MODIFY COLUMN {QuoteIdentifier(name,driver)} {typeDef}{modifiers}");
						}
						// Leaving the key drops the whole primary key. Joining it sets
						// mustUpdatePk so the key is added again from changedPks.
						if(oriPk&&!isPk){mysqlStatements.Add("DROP PRIMARY KEY");}
						else if(!oriPk&&isPk){mustUpdatePk=true;}
						if(keyType=="FK")
						{
							if(fkGroupMeta){AddFkGroupColumn(fkGroupId,fkGroupTable,fkGroupColumns,fkGroupOrdinal,name);}
							else if(!IsSameOriginalForeignKey(panel,name,fkTable,fkColumn)){
								AddDropOriginalForeignKeyStatement(mysqlStatements,panel,tableName,driver);
								string fk=$"FK_{tableName}_{name}_{fkTable}_{fkColumn}";
								mysqlStatements.Add($"ADD CONSTRAINT {QuoteIdentifier(fk,driver)} " +
									$"FOREIGN KEY ({QuoteIdentifier(name,driver)}) " +
									$"REFERENCES {QuoteIdentifier(fkTable,driver)}({QuoteIdentifier(fkColumn,driver)})");
							}
						}
					}
				}
			}
			else
			{
				if(driver.Contains("MSSQL"))
				{
					// A new auto column becomes IDENTITY(1,1), starting at 1 and stepping by 1.
					string typeLine=typeDef; if(isAuto){typeLine+=" IDENTITY(1,1)";}typeLine+=isNull?" NULL":" NOT NULL";
					if(isPk){mustUpdatePk=true;}
					// UNIQUE is left off a PK column, which the primary key already covers.
					if(isUnique&&!isPk){typeLine+=" UNIQUE";}
					// An auto column never gets a default.
					if(!string.IsNullOrEmpty(normalizedDefault)&&!isAuto){typeLine+=" DEFAULT "+normalizedDefault;}
					mssqlStatements.Add($"ALTER TABLE {quotedTable} ADD {QuoteIdentifier(name,driver)} {typeLine};");
					if(keyType=="FK")
					{
						if(fkGroupMeta){AddFkGroupColumn(fkGroupId,fkGroupTable,fkGroupColumns,fkGroupOrdinal,name);}
						else{
							string fk=$"FK_{tableName}_{name}_{fkTable}_{fkColumn}";
							mssqlStatements.Add($"ALTER TABLE {quotedTable} ADD CONSTRAINT {QuoteIdentifier(fk,driver)} " +
								$"FOREIGN KEY ({QuoteIdentifier(name,driver)}) " +
								$"REFERENCES {QuoteIdentifier(fkTable,driver)}({QuoteIdentifier(fkColumn,driver)});");
						}
					}
				}
				else if(driver.Contains("MySQL"))
				{
					// Same shape as the SQL Server branch, with AUTO_INCREMENT in place of
					// IDENTITY.
					string typeLine=typeDef+nullStr;
					if(isAuto){typeLine+=" AUTO_INCREMENT";}
					if(isUnique&&!isPk){typeLine+=" UNIQUE";}
					if(!string.IsNullOrEmpty(normalizedDefault)&&!isAuto){typeLine+=" DEFAULT "+normalizedDefault;}
					mysqlStatements.Add($"ADD COLUMN {QuoteIdentifier(name,driver)} {typeLine}");
					if(isPk){mustUpdatePk=true;}
					if(keyType=="FK")
					{
						if(fkGroupMeta){AddFkGroupColumn(fkGroupId,fkGroupTable,fkGroupColumns,fkGroupOrdinal,name);}
						else{
							string fk=$"FK_{tableName}_{name}_{fkTable}_{fkColumn}";
							mysqlStatements.Add($"ADD CONSTRAINT {QuoteIdentifier(fk,driver)} " +
								$"FOREIGN KEY ({QuoteIdentifier(name,driver)}) " +
								$"REFERENCES {QuoteIdentifier(fkTable,driver)}({QuoteIdentifier(fkColumn,driver)})");
						}
					}
				}
			}
		}
		// Checked only after every card has been read; by this point nothing has been executed.
		if(autoIncCount>1){GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_ONLY_ONE_AUTOINCREMENT_ALLOWED"),"warning");return;}
		// For example, changedPks [tenant, id] with id as the auto column is refused on MySQL,
		// while [id, tenant] passes.
		if(driver.Contains("MySQL") && autoIncCount == 1 && changedPks.Count > 1 && changedPks.Contains(autoIncName) && changedPks[0] != autoIncName)
		{
			GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_AUTOINCREMENT_MUST_BE_FIRST_IN_COMPOSITE_PK"),"warning");return;
		}
		// For changedPks [a, b], the key is added over a then b, in card order.
		if(mustUpdatePk&&changedPks.Count>0)
		{
			List<string> pkQuoted=new List<string>(); foreach(var pk in changedPks){pkQuoted.Add(QuoteIdentifier(pk,driver));}
			if(driver.Contains("MSSQL"))
			{
				mssqlStatements.Add($"ALTER TABLE {quotedTable} ADD PRIMARY KEY ({string.Join(", ",pkQuoted)});");
			}
			else if(driver.Contains("MySQL"))
			{
				mysqlStatements.Add($"ADD PRIMARY KEY ({string.Join(", ",pkQuoted)})");
			}
		}
		// Composite keys come after every column statement, so newly added local columns already
		// exist when the constraint is created.
		foreach(string groupKey in compositeFkLocalColumns.Keys)
		{
			List<string> localColumns=compositeFkLocalColumns[groupKey];
			List<string> remoteColumns=compositeFkRemoteColumns[groupKey];
			string remoteTable=compositeFkTables[groupKey];
			// An empty entry means a part of the group was not filled in, so the key would be
			// incomplete.
			if(localColumns.Contains("")||remoteColumns.Contains(""))
			{
				GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_COMPOSITE_FK_INCOMPLETE"),"warning");return;
			}
			// Local columns a and b pointing at table T on table orders give FK_orders_a_b_T.
			string fkName=$"FK_{tableName}_{string.Join("_",localColumns)}_{remoteTable}";
			if(driver.Contains("MSSQL"))
			{
				List<string> localQuoted=new List<string>();
				List<string> remoteQuoted=new List<string>();
				foreach(string column in localColumns){localQuoted.Add(QuoteIdentifier(column,driver));}
				foreach(string column in remoteColumns){remoteQuoted.Add(QuoteIdentifier(column,driver));}
				mssqlStatements.Add($"ALTER TABLE {quotedTable} ADD CONSTRAINT {QuoteIdentifier(fkName,driver)} " +
					$"FOREIGN KEY ({string.Join(", ",localQuoted)}) " +
					$"REFERENCES {QuoteIdentifier(remoteTable,driver)}({string.Join(", ",remoteQuoted)});");
			}
			else if(driver.Contains("MySQL"))
			{
				List<string> localQuoted=new List<string>();
				List<string> remoteQuoted=new List<string>();
				foreach(string column in localColumns){localQuoted.Add(QuoteIdentifier(column,driver));}
				foreach(string column in remoteColumns){remoteQuoted.Add(QuoteIdentifier(column,driver));}
				mysqlStatements.Add($"ADD CONSTRAINT {QuoteIdentifier(fkName,driver)} " +
					$"FOREIGN KEY ({string.Join(", ",localQuoted)}) " +
					$"REFERENCES {QuoteIdentifier(remoteTable,driver)}({string.Join(", ",remoteQuoted)})");
			}
		}
		// A loaded index whose card was removed is dropped before the columns, so dropping its
		// column cannot take it first. A card still present, even renamed, carries its original
		// name and is handled with the extras.
		foreach (var staleName in _originalIndexNames)
		{
			// A card still carrying this original name keeps its index.
			if (_indexesContainer.GetChildren().Any(c => c.HasMeta("original_index_name") && c.GetMeta("original_index_name").AsString() == staleName)) continue;
			if (driver.Contains("MSSQL")) mssqlStatements.Add($"DROP INDEX {QuoteIdentifier(staleName, driver)} ON {quotedTable};");
			else if (driver.Contains("MySQL")) mysqlStatements.Add($"DROP INDEX {QuoteIdentifier(staleName, driver)}");
		}
		// The column's default constraint on SQL Server, looked up by name in the catalog and
		// dropped dynamically, since its generated name is not known here.
		string DropDefault(string column)=>$"""
			DECLARE @defname NVARCHAR(200);
			SELECT @defname = d.name
			FROM sys.default_constraints d
			JOIN sys.columns c
				ON d.parent_object_id = c.object_id
				AND d.parent_column_id = c.column_id
			WHERE d.parent_object_id = OBJECT_ID('{EscapeSqlString(tableName)}')
				AND c.name = '{EscapeSqlString(column)}';

			IF @defname IS NOT NULL
				EXEC('ALTER TABLE {quotedTable} DROP CONSTRAINT ' + QUOTENAME(@defname));
			""";
		// Column drops are queued last, after the renames and changes to the remaining columns.
		List<string> originalCols = new List<string>(_originalColumnNames);
		var droppedForeignKeys = new HashSet<string>();
		foreach (string col in originalCols)
		{
			if (!namesToKeep.Contains(col))
			{
				// The server refuses to drop a column that a foreign key or, on SQL Server, a
				// default needs, so those are dropped first; a key on several removed columns
				// is dropped once.
				if (_existingForeignKeyByLocalColumn.TryGetValue(tableName + "|" + col, out var oldFk) && droppedForeignKeys.Add(oldFk.ConstraintName))
					AddDropForeignKeyStatement(driver.Contains("MSSQL") ? mssqlStatements : mysqlStatements, oldFk.ConstraintName, tableName, driver);
				// On SQL Server, the column's default is dropped before the column, since the
				// server refuses to drop a column that a default depends on.
				if (driver.Contains("MSSQL"))
				{
					mssqlStatements.Add(DropDefault(col));
					mssqlStatements.Add($"ALTER TABLE {quotedTable} DROP COLUMN {QuoteIdentifier(col,driver)};");
				}
				else if (driver.Contains("MySQL"))
				{
					mysqlStatements.Add($"DROP COLUMN {QuoteIdentifier(col,driver)}");
				}
			}
		}
		// When this returns false, nothing is run.
		if(!TryBuildDesignerExtraStatements(tableName, driver, extraStatements))
		{
			return;
		}
		// Every list is empty when no card, index or extra differs from what was loaded.
		if (mssqlStatements.Count == 0 && mysqlStatements.Count == 0 && extraStatements.Count == 0)
		{
			GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_NO_CHANGES_DETECTED"), "info");
			return;
		}
		try
		{
			GetNode<LoadingLayer>("/root/LoadingLayer")?.Call("ShowLoader");
			if (driver.Contains("MSSQL"))
			{
				// Each SQL Server statement runs as its own command, in the order it was queued,
				// so renames and drops land before the statements that rely on them.
				string connStr = BuildSqlServerConnectionString();
				using (var conn = new Microsoft.Data.SqlClient.SqlConnection(connStr))
				{
					await conn.OpenAsync();
					foreach (var cmdStr in mssqlStatements)
					{
						using var cmd = new Microsoft.Data.SqlClient.SqlCommand(cmdStr, conn);
						await cmd.ExecuteNonQueryAsync();
					}
					foreach (var cmdStr in extraStatements)
					{
						using var cmd = new Microsoft.Data.SqlClient.SqlCommand(cmdStr, conn);
						await cmd.ExecuteNonQueryAsync();
					}
				}
			}
			else if (driver.Contains("MySQL"))
			{
				string connStr = BuildMySqlConnectionString();
				using (var conn = new MySqlConnector.MySqlConnection(connStr))
				{
					await conn.OpenAsync();
					// The MySQL clauses run as one statement, for example "ALTER TABLE t MODIFY
					// COLUMN …, DROP COLUMN …". The extras follow as separate commands.
					if (mysqlStatements.Count > 0)
					{
						string combined = $"ALTER TABLE {quotedTable} \n" + string.Join(",\n", mysqlStatements);
						using var cmd = new MySqlConnector.MySqlCommand(combined, conn);
						await cmd.ExecuteNonQueryAsync();
					}
					foreach (var cmdStr in extraStatements)
					{
						using var cmd = new MySqlConnector.MySqlCommand(cmdStr, conn);
						await cmd.ExecuteNonQueryAsync();
					}
				}
			}
			// The flag is held only for the reload and is cleared in the finally block even if one
			// of the loads throws.
			_keepLoaderVisibleDuringSchemaReload=true;
			try
			{
				await LoadExistingForeignKeysAsync(tableName);
				await LoadExistingSchemaAsync(tableName);
				await LoadExistingDesignerExtrasAsync(tableName);
			}
			finally
			{
				_keepLoaderVisibleDuringSchemaReload=false;
			}
			GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_TABLE_ALTERED"), "success");
			// After a successful save and reload, the finally block does not hide the loader.
			skipLoaderHide=true;
			EmitSignal(SignalName.TableSaved,tableName);
		}
		catch (Exception e)
		{
			// The report carries the statement counts and connection details, so a failure can be
			// matched to the driver and size of the change.
			ErrorReporter.ReportExceptionAsync(
				"DBMaster Alter Table Error: " + e.GetType().Name,
				e,
				new Dictionary<string, object>
				{
					{"screen", "TableDesignerScreen"},
					{"action", "ALTER_TABLE"},
					{"table", _txtTableName.Text},
					{"database", _dbName},
					{"driver", _connData.GetValueOrDefault("driver","")},
					{"host", _connData.GetValueOrDefault("host","")},
					{"port", _connData.GetValueOrDefault("port","")},
					{"mssql_statement_count", mssqlStatements.Count},
					{"mysql_statement_count", mysqlStatements.Count},
					{"composite_fk_group_count", compositeFkLocalColumns.Count},
					{"os", OS.GetName()},
					{"model", OS.GetModelName()}
				}
			);
			// The user also sees the database error under the update-failed message.
			ShowDatabaseError(e,Tr("KEY_ERR_DB_UPDATE"));
		}
		finally
		{
			// Reached after a warning-free failure or an exception; the loader is hidden only in
			// those cases.
			if(!skipLoaderHide)
			{
				GetNode<LoadingLayer>("/root/LoadingLayer")?.Call("HideLoader");
			}
		}
	}
}
