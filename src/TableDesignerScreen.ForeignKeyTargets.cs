/*
 * Builds the list of tables a new foreign key can point at: for each table except the one being
 * designed, it reads the primary key columns with their type, size and scale from the database
 * catalog. The driver name in the connection data picks either the SQL Server or the MySQL branch.
 * Each branch groups the result rows into one ForeignKeyTargetInfo per table and appends these to
 * the shared _foreignKeyTargets list. Any exception is reported with connection context and shown
 * as an error alert.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MySqlConnector;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;

public partial class TableDesignerScreen : Control
{
	/// <summary>
	/// Godot registers this as the TableSaved signal, taken from the delegate name without its
	/// EventHandler suffix.
	/// </summary>
	[Signal]
	public delegate void TableSavedEventHandler(string tableName);

	/// <summary>
	/// A null currentTableName is sent to the query as an empty string.
	/// </summary>
	private async Task LoadForeignKeyTargetsAsync(string currentTableName = null)
	{
		// Clearing first means that an early return or a failed query leaves the list empty, not
		// holding targets from an earlier load.
		_foreignKeyTargets.Clear();
		if (_connData == null || string.IsNullOrWhiteSpace(_dbName)) return;

		string driver = _connData["driver"];
		
		try
		{
			// A driver value that contains neither "MSSQL" nor "MySQL" skips both branches and
			// leaves the list empty.
			if (driver.Contains("MSSQL"))
			{
				string sqlServerConnString = BuildSqlServerConnectionString();
				using SqlConnection conn = new SqlConnection(sqlServerConnString);
				await conn.OpenAsync();

				// Rows are sorted by table and then key_ordinal, so the columns of a composite key
				// arrive together and in key order.
				string schemaQuery = @"
					SELECT 
						t.name AS table_name,
						c.name AS column_name,
						typ.name AS data_type,
						c.max_length,
						c.precision,
						c.scale,
						ic.key_ordinal
					FROM sys.tables t
					INNER JOIN sys.indexes i 
						ON t.object_id = i.object_id 
						AND i.is_primary_key = 1
					INNER JOIN sys.index_columns ic 
						ON i.object_id = ic.object_id 
						AND i.index_id = ic.index_id
					INNER JOIN sys.columns c 
						ON ic.object_id = c.object_id 
						AND ic.column_id = c.column_id
					INNER JOIN sys.types typ
						ON c.user_type_id = typ.user_type_id
					WHERE t.name <> @CurrentTable
					ORDER BY t.name, ic.key_ordinal";

				using SqlCommand cmd = new SqlCommand(schemaQuery, conn);
				cmd.Parameters.AddWithValue("@CurrentTable", currentTableName ?? "");
				using SqlDataReader reader = await cmd.ExecuteReaderAsync();
				
				// Every row appends to all four lists of its table, so ColumnNames, ColumnTypes,
				// ColumnSizes and ColumnScales stay aligned by index.
				var targetMap = new Dictionary<string, ForeignKeyTargetInfo>();
				while (await reader.ReadAsync())
				{
					string tableNameInDb = reader.GetString(0);
					string colNameInDb = reader.GetString(1);
					string dataType = reader.GetString(2).ToUpper();
					// In sys.columns these are small integer types, so they are read as generic
					// values and converted to int.
					int maxLen = Convert.ToInt32(reader.GetValue(3));
					int precision = Convert.ToInt32(reader.GetValue(4));
					int scale = Convert.ToInt32(reader.GetValue(5));

					if (!targetMap.ContainsKey(tableNameInDb))
					{
						targetMap[tableNameInDb] = new ForeignKeyTargetInfo { TableName = tableNameInDb };
					}
					targetMap[tableNameInDb].ColumnNames.Add(colNameInDb);
					targetMap[tableNameInDb].ColumnTypes.Add(dataType);
					
					string size = "";
					string sizeScale = "";
					if (dataType == "VARCHAR" || dataType == "CHAR")
					{
						// max_length is -1 for the MAX variants, so they get no size.
						if (maxLen > 0 && maxLen <= 8000)
							size = maxLen.ToString();
					}
					else if (dataType == "NVARCHAR" || dataType == "NCHAR")
					{
						if (maxLen > 0 && maxLen <= 8000)
						{
							// max_length counts bytes and these types use two bytes per character,
							// so a max_length of 100 gives a size of "50".
							int charLimit = maxLen / 2;
							size = charLimit.ToString();
						}
					}
					else if (dataType == "DECIMAL")
					{
						// For example, DECIMAL(10,2) gives a size of "10" and a scale of "2".
						// Types not matched here keep both values empty.
						size = precision.ToString();
						sizeScale = scale.ToString();
					}

					targetMap[tableNameInDb].ColumnSizes.Add(size);
					targetMap[tableNameInDb].ColumnScales.Add(sizeScale);
				}

				foreach (var entry in targetMap.Values)
				{
					_foreignKeyTargets.Add(entry);
				}
			}
			else if (driver.Contains("MySQL"))
			{
				string mysqlConnString = BuildMySqlConnectionString();
				using MySqlConnection conn = new MySqlConnection(mysqlConnString);
				await conn.OpenAsync();

				// Unlike the SQL Server query, this one filters by schema through @DbName.
				string schemaQuery = @"
					SELECT 
						kcu.TABLE_NAME,
						kcu.COLUMN_NAME,
						c.DATA_TYPE,
						c.CHARACTER_MAXIMUM_LENGTH,
						c.NUMERIC_PRECISION,
						c.NUMERIC_SCALE,
						kcu.ORDINAL_POSITION
					FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
					INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu
						ON tc.CONSTRAINT_SCHEMA = kcu.CONSTRAINT_SCHEMA
						AND tc.CONSTRAINT_NAME = kcu.CONSTRAINT_NAME
						AND tc.TABLE_NAME = kcu.TABLE_NAME
					INNER JOIN INFORMATION_SCHEMA.COLUMNS c
						ON c.TABLE_SCHEMA = kcu.TABLE_SCHEMA
						AND c.TABLE_NAME = kcu.TABLE_NAME
						AND c.COLUMN_NAME = kcu.COLUMN_NAME
					WHERE tc.CONSTRAINT_SCHEMA = @DbName
						AND tc.CONSTRAINT_TYPE = 'PRIMARY KEY'
						AND tc.TABLE_NAME <> @CurrentTable
					ORDER BY kcu.TABLE_NAME, kcu.ORDINAL_POSITION";

				using MySqlCommand cmd = new MySqlCommand(schemaQuery, conn);
				cmd.Parameters.AddWithValue("@DbName", _dbName);
				cmd.Parameters.AddWithValue("@CurrentTable", currentTableName ?? "");
				using MySqlDataReader reader = await cmd.ExecuteReaderAsync();

				var targetMap = new Dictionary<string, ForeignKeyTargetInfo>();
				while (await reader.ReadAsync())
				{
					string tableNameInDb = reader.GetString(0);
					string colNameInDb = reader.GetString(1);
					string dataType = reader.GetString(2).ToUpper();

					if (!targetMap.ContainsKey(tableNameInDb))
					{
						targetMap[tableNameInDb] = new ForeignKeyTargetInfo { TableName = tableNameInDb };
					}
					targetMap[tableNameInDb].ColumnNames.Add(colNameInDb);
					targetMap[tableNameInDb].ColumnTypes.Add(dataType);

					string size = "";
					string sizeScale = "";

					// CHARACTER_MAXIMUM_LENGTH is NULL for non-character types, so their size
					// stays empty. VARCHAR(255) gives a size of "255".
					if (!reader.IsDBNull(3)) 
						size = reader.GetValue(3).ToString();
					
					if (dataType == "DECIMAL")
					{
						// For DECIMAL, the numeric precision replaces any value set above.
						if (!reader.IsDBNull(4))
							size = reader.GetValue(4).ToString();
						if (!reader.IsDBNull(5))
							sizeScale = reader.GetValue(5).ToString();
					}

					targetMap[tableNameInDb].ColumnSizes.Add(size);
					targetMap[tableNameInDb].ColumnScales.Add(sizeScale);
				}

				foreach (var entry in targetMap.Values)
				{
					_foreignKeyTargets.Add(entry);
				}
			}
		}
		catch (Exception schemaEx)
		{
			ErrorReporter.ReportExceptionAsync($"DBMaster FK Targets Load Error: {schemaEx.GetType().Name}", schemaEx, new Dictionary<string, object>
			{
				{ "screen", "TableDesignerScreen" },
				{ "action", "LOAD_FOREIGN_KEY_TARGETS" },
				{ "database", _dbName },
				{ "driver", _connData?.GetValueOrDefault("driver", "") },
				{ "host", _connData?.GetValueOrDefault("host", "") },
				{ "port", _connData?.GetValueOrDefault("port", "") },
				{ "os", OS.GetName() },
				{ "model", OS.GetModelName() }
			});
			// The alert is shown after the report call, using the localized schema-load error key.
			GetNode<AlertLayer>("/root/AlertLayer")?.ShowAlert(Tr("KEY_ERROR_LOAD_SCHEMA"), "error");
		}
	}
}
