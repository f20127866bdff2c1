/*
 * Holds one connection record: a numeric id plus name, device and creation-time strings that
 * default to empty.
 */
using System.Text.Json;

public class BackendConnectionInfo
{
    public long id { get; set; }
    public string connection_name { get; set; } = "";
    public string device { get; set; } = "";
    public string created_at { get; set; } = "";
}
