/*
 * Holds the table designer's foreign key state and the helpers that build composite foreign keys
 * from single columns. Loaded column, index and trigger names and existing constraints are kept in
 * lists, and existing keys are also kept in a dictionary keyed by local column. Composite key
 * parts arrive one column at a time through AddFkGroupColumn. It wraps the three instance
 * dictionaries in a struct and hands them to a static helper, which fills each group's local and
 * remote column lists by ordinal position.
 */
using System;
using System.Collections.Generic;
using Godot;
using Microsoft.Data.SqlClient;
using MySqlConnector;

public partial class TableDesignerScreen : Control
{
    private List<string> _originalColumnNames = new List<string>();
    private List<ForeignKeyTargetInfo> _foreignKeyTargets = new List<ForeignKeyTargetInfo>();
    private List<ExistingForeignKeyInfo> _existingForeignKeys = new List<ExistingForeignKeyInfo>();
    private Dictionary<string, ExistingForeignKeyInfo> _existingForeignKeyByLocalColumn = new Dictionary<string, ExistingForeignKeyInfo>();
    // Names of the indexes and triggers as loaded, so a loaded one whose card was removed is dropped.
    private List<string> _originalIndexNames = new List<string>();
    private List<string> _originalTriggerNames = new List<string>();

    // Composite foreign key parts collected by AddFkGroupColumn during one AlterTableAsync run.
    private Dictionary<string, List<string>> compositeFkLocalColumns = new Dictionary<string, List<string>>();
    private Dictionary<string, List<string>> compositeFkRemoteColumns = new Dictionary<string, List<string>>();
    private Dictionary<string, string> compositeFkTables = new Dictionary<string, string>();

    public class ForeignKeyTargetInfo
    {
        public string TableName { get; set; } = "";
        public List<string> ColumnNames { get; set; } = new List<string>();
        public List<string> ColumnTypes { get; set; } = new List<string>();
        public List<string> ColumnSizes { get; set; } = new List<string>();
        public List<string> ColumnScales { get; set; } = new List<string>();

        /// <summary>
        /// A key with zero or one column counts as non-composite.
        /// </summary>
        public bool IsComposite => ColumnNames.Count > 1;

        public string CompositeKey
        {
            // For table Orders with columns A and B, this gives "Orders|A|B".
            get { return TableName + "|" + string.Join("|", ColumnNames); }
        }

        public string DisplayName
        {
            get
            {
                // One column gives "Orders.Id"; two give "Orders(A, B)"; an empty list gives
                // "Orders()".
                if (ColumnNames.Count == 1) return TableName + "." + ColumnNames[0];
                return TableName + "(" + string.Join(", ", ColumnNames) + ")";
            }
        }
    }

    public class ExistingForeignKeyInfo
    {
        public string ConstraintName { get; set; } = "";
        public string LocalTable { get; set; } = "";
        public List<string> LocalColumns { get; set; } = new List<string>();
        public string RemoteTable { get; set; } = "";
        public List<string> RemoteColumns { get; set; } = new List<string>();

        public bool IsComposite => LocalColumns.Count > 1;

        public string LocalColumnKey(string columnName)
        {
            return LocalTable + "|" + columnName;
        }
    }

    /// <summary>
    /// Dictionaries are reference types, so writes made through a copy of this struct reach the
    /// instance fields it was built from.
    /// </summary>
    private struct CompositeForeignKeyGroups
    {
        public Dictionary<string, List<string>> compositeFkLocalColumns;
        public Dictionary<string, List<string>> compositeFkRemoteColumns;
        public Dictionary<string, string> compositeFkTables;
    }

    private static void AddCompositeForeignKeyPart(string groupId, string groupTable, string groupColumnsText, int groupOrdinal, string localColumn, ref CompositeForeignKeyGroups groups)
    {
        // Only the first part seen for a group creates its lists and records its table; later
        // parts keep that table name.
        if (!groups.compositeFkLocalColumns.ContainsKey(groupId))
        {
            groups.compositeFkLocalColumns[groupId] = new List<string>();
            groups.compositeFkRemoteColumns[groupId] = new List<string>();
            groups.compositeFkTables[groupId] = groupTable;
        }

        // The remote columns are pipe-separated, and the ordinal picks this part's column from
        // them.
        string[] remoteColumns = groupColumnsText.Split("|");
        while (groups.compositeFkLocalColumns[groupId].Count <= groupOrdinal) groups.compositeFkLocalColumns[groupId].Add("");
        while (groups.compositeFkRemoteColumns[groupId].Count <= groupOrdinal) groups.compositeFkRemoteColumns[groupId].Add("");

        groups.compositeFkLocalColumns[groupId][groupOrdinal] = localColumn;
        // An ordinal past the end of the split remote column text throws IndexOutOfRangeException.
        groups.compositeFkRemoteColumns[groupId][groupOrdinal] = remoteColumns[groupOrdinal];
    }

    private void AddFkGroupColumn(string groupId, string groupTable, string groupColumnsText, int groupOrdinal, string localColumn)
    {
        // Parts sent through here collect in the instance dictionaries. Padding with empty strings
        // lets parts arrive in any order: ordinal 2 on an empty group adds three blanks and then
        // fills slot 2. Any slot never filled stays "".
        var groups = new CompositeForeignKeyGroups { compositeFkLocalColumns = compositeFkLocalColumns, compositeFkRemoteColumns = compositeFkRemoteColumns, compositeFkTables = compositeFkTables };
        AddCompositeForeignKeyPart(groupId, groupTable, groupColumnsText, groupOrdinal, localColumn, ref groups);
    }
}
