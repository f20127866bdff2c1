/// <summary>
/// Holds one link from a table column to a column of another table.
/// </summary>
public class ErRelation
{
    public string FromTable { get; set; } = "";
    public string FromColumn { get; set; } = "";
    public string ToTable { get; set; } = "";
    public string ToColumn { get; set; } = "";
}
