/*
 * Plain data holders for inserting and deleting table rows: column descriptions with selectable
 * foreign-key options, a parent-to-child key link between tables, and per-table row counts with a
 * total. Every string starts empty and every list or dictionary starts allocated.
 */
using System.Collections.Generic;

public class TableInsertForeignKeyOption
{
    public string Value { get; set; } = "";
    public string DisplayText { get; set; } = "";
}

public class TableInsertColumnInfo
{
    public string Name { get; set; } = "";
    public string DataType { get; set; } = "";
    public bool IsNullable { get; set; } = false;
    public bool IsIdentity { get; set; } = false;
    public bool IsForeignKey { get; set; } = false;
    public List<TableInsertForeignKeyOption> ForeignKeyOptions { get; set; } = new List<TableInsertForeignKeyOption>();
}

public class RowDeleteForeignKeyRelation
{
    public string ConstraintName { get; set; } = "";
    public string ParentSchema { get; set; } = "";
    public string ParentTable { get; set; } = "";
    public List<string> ParentColumns { get; set; } = new List<string>();
    public string ChildSchema { get; set; } = "";
    public string ChildTable { get; set; } = "";
    public List<string> ChildColumns { get; set; } = new List<string>();
}

public class RowDeleteCascadePreview
{
    /// <summary>
    /// TotalRows is set on its own, and nothing here keeps it equal to the sum of RowsByTable.
    /// </summary>
    public int TotalRows { get; set; } = 0;
    public Dictionary<string, int> RowsByTable { get; set; } = new Dictionary<string, int>();
}
