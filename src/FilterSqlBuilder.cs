/*
 * Turns the FilterCondition rows into a parameterized WHERE clause for SQL Server or MySQL.
 * TryValidate checks bracket balance, operator names and value formats. Build calls it first, then
 * emits one SQL fragment per enabled row, quotes column names and sends user values as numbered
 * @filter_N parameters. AddParameters copies those parameters onto a DbCommand, so a clause's text
 * and its parameters belong together. Both validation and building skip disabled and null rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

/// <summary>Database-aware, fully parameterized SQL predicate for filter conditions.</summary>
public sealed class FilterSqlClause
{
    /// <summary>
    /// Built clauses start with " WHERE ", or are empty when no row is enabled, so the text can be
    /// appended to a query as is.
    /// </summary>
    public string WhereClause { get; init; } = "";
    /// <summary>
    /// Names match the placeholders in WhereClause and are listed in creation order.
    /// </summary>
    public List<KeyValuePair<string, object>> Parameters { get; init; } = new();
}

/// <summary>Builds safe provider-specific predicates from the visual filter model.</summary>
public static class FilterSqlBuilder
{
    /// <summary>
    /// These are the canonical names produced by NormalizeOperator; any other name fails
    /// validation.
    /// </summary>
    private static readonly HashSet<string> SupportedOperators = new(StringComparer.OrdinalIgnoreCase)
    {
        "=", "!=", "<", "<=", ">", ">=", "contains", "does not contain",
        "begins with", "does not begin with", "ends with", "does not end with",
        "is null", "is not null", "is empty", "is not empty", "is between",
        "is not between", "is in list", "is not in list"
    };

    /// <summary>
    /// Makes one pass over the enabled rows, tracking bracket depth and the previous row's type. A
    /// null list is valid. On failure it returns false with a translation key in errorKey; on
    /// success errorKey stays empty.
    /// </summary>
    public static bool TryValidate(List<FilterCondition> conditions, out string errorKey)
    {
        errorKey = "";
        if (conditions == null) return true;

        var enabled = conditions.FindAll(condition => condition != null && condition.IsEnabled);
        int depth = 0;
        FilterCondition.RowType? previousType = null;
        bool hasCondition = false;

        foreach (var condition in enabled)
        {
            if (condition.Type == FilterCondition.RowType.OpenBracket)
            {
                depth++;
            }
            else if (condition.Type == FilterCondition.RowType.CloseBracket)
            {
                // A close bracket with nothing open, or one directly after "(" (an empty group),
                // is rejected.
                if (depth == 0 || previousType == FilterCondition.RowType.OpenBracket)
                {
                    errorKey = "KEY_FILTER_INVALID_GROUPING";
                    return false;
                }
                depth--;
            }
            else
            {
                hasCondition = true;
                string op = NormalizeOperator(condition.Operator);
                if (string.IsNullOrWhiteSpace(condition.ColumnName) || !SupportedOperators.Contains(op))
                {
                    errorKey = "KEY_FILTER_INVALID_CONDITION";
                    return false;
                }

                if (op is "is between" or "is not between")
                {
                    // Empty parts are kept, so "1," or "1,,5" fail. Exactly two non-blank parts
                    // are required, as in "10,20".
                    var values = SplitValues(condition.Value, keepEmpty: true);
                    if (values.Length != 2 || string.IsNullOrWhiteSpace(values[0]) || string.IsNullOrWhiteSpace(values[1]))
                    { errorKey = "KEY_FILTER_INVALID_BETWEEN"; return false; }
                }
                else if (op is "is in list" or "is not in list")
                {
                    // Blank entries are dropped, so " , " yields zero values and fails.
                    if (SplitValues(condition.Value, keepEmpty: false).Length == 0)
                    { errorKey = "KEY_FILTER_INVALID_LIST"; return false; }
                }
            }

            // Checked on every row, brackets included, because Build may use any row's operator as
            // a connector.
            if (!string.Equals(condition.LogicalOperator, "AND", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(condition.LogicalOperator, "OR", StringComparison.OrdinalIgnoreCase))
            {
                errorKey = "KEY_FILTER_INVALID_CONDITION";
                return false;
            }

            previousType = condition.Type;
        }

        // Rejects unclosed brackets and a list of enabled rows with no condition among them.
        if (depth != 0 || previousType == FilterCondition.RowType.OpenBracket ||
            (enabled.Count > 0 && !hasCondition))
        {
            errorKey = "KEY_FILTER_INVALID_GROUPING";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Throws ArgumentException, carrying the validation key, when the rows are invalid. With no
    /// enabled rows it returns an empty clause before the driver is checked. Otherwise the driver
    /// name must contain "MSSQL" or "MySQL" in any case, or NotSupportedException is thrown.
    /// </summary>
    public static FilterSqlClause Build(List<FilterCondition> conditions, string driver)
    {
        if (!TryValidate(conditions, out string errorKey))
            throw new ArgumentException(errorKey, nameof(conditions));

        var enabled = conditions?.FindAll(condition => condition != null && condition.IsEnabled) ?? new List<FilterCondition>();
        if (enabled.Count == 0) return new FilterSqlClause();

        bool isMssql = driver?.Contains("MSSQL", StringComparison.OrdinalIgnoreCase) == true;
        bool isMySql = driver?.Contains("MySQL", StringComparison.OrdinalIgnoreCase) == true;
        if (!isMssql && !isMySql) throw new NotSupportedException("Unsupported database driver.");

        var parts = new List<string>();
        var parameters = new List<KeyValuePair<string, object>>();
        // Adds a value as the next parameter: the first call yields @filter_0 and the second
        // @filter_1. Null becomes an empty string, and every value is sent as a string.
        string Param(string value)
        {
            string name = "@filter_" + parameters.Count;
            parameters.Add(new(name, value ?? ""));
            return name;
        }

        for (int i = 0; i < enabled.Count; i++)
        {
            var condition = enabled[i];
            string part;
            if (condition.Type == FilterCondition.RowType.OpenBracket) part = "(";
            else if (condition.Type == FilterCondition.RowType.CloseBracket) part = ")";
            else
            {
                string column = QuoteIdentifier(condition.ColumnName, isMssql);
                // LIKE and emptiness tests run on the column converted to text, so they also work
                // on non-text columns; plain comparisons use the raw column.
                string textColumn = isMssql ? $"CONVERT(NVARCHAR(MAX), {column})" : $"CAST({column} AS CHAR)";
                string op = NormalizeOperator(condition.Operator);
                string value = condition.Value ?? "";
                part = op switch
                {
                    "=" => $"{column} = {Param(value)}",
                    "!=" => $"{column} <> {Param(value)}",
                    "<" => $"{column} < {Param(value)}",
                    "<=" => $"{column} <= {Param(value)}",
                    ">" => $"{column} > {Param(value)}",
                    ">=" => $"{column} >= {Param(value)}",
                    "contains" => BuildLike(textColumn, Param("%" + EscapeLikeValue(value) + "%"), false),
                    "does not contain" => BuildLike(textColumn, Param("%" + EscapeLikeValue(value) + "%"), true),
                    "begins with" => BuildLike(textColumn, Param(EscapeLikeValue(value) + "%"), false),
                    "does not begin with" => BuildLike(textColumn, Param(EscapeLikeValue(value) + "%"), true),
                    "ends with" => BuildLike(textColumn, Param("%" + EscapeLikeValue(value)), false),
                    "does not end with" => BuildLike(textColumn, Param("%" + EscapeLikeValue(value)), true),
                    "is null" => $"{column} IS NULL",
                    "is not null" => $"{column} IS NOT NULL",
                    "is empty" => $"{textColumn} = ''",
                    "is not empty" => $"{textColumn} <> ''",
                    "is between" => BuildBetween(column, SplitValues(value, true), Param, false),
                    "is not between" => BuildBetween(column, SplitValues(value, true), Param, true),
                    "is in list" => BuildInList(column, SplitValues(value, false), Param, false),
                    "is not in list" => BuildInList(column, SplitValues(value, false), Param, true),
                    _ => throw new InvalidOperationException("Unsupported filter operator."),
                };
            }

            // A connector follows a row unless the row is last, is "(", or comes before ")". It
            // comes from this row's LogicalOperator, and anything other than OR becomes AND. For
            // example, A(OR), "(", B(AND), C, ")" produces "A OR (B AND C)".
            if (i < enabled.Count - 1 &&
                condition.Type != FilterCondition.RowType.OpenBracket &&
                enabled[i + 1].Type != FilterCondition.RowType.CloseBracket)
            {
                part += string.Equals(condition.LogicalOperator, "OR", StringComparison.OrdinalIgnoreCase) ? " OR " : " AND ";
            }
            parts.Add(part);
        }

        return new FilterSqlClause
        {
            WhereClause = " WHERE " + string.Concat(parts).Trim(),
            Parameters = parameters
        };
    }

    /// <summary>
    /// Pass the clause whose WhereClause is in the command text; null values become DBNull.Value.
    /// </summary>
    public static void AddParameters(DbCommand command, FilterSqlClause clause)
    {
        foreach (var parameter in clause.Parameters)
        {
            var value = command.CreateParameter();
            value.ParameterName = parameter.Key;
            value.Value = parameter.Value ?? DBNull.Value;
            command.Parameters.Add(value);
        }
    }

    private static string NormalizeOperator(string value)
    {
        // Trims and lowercases the name, then maps alias spellings, including the default "equal",
        // to the dropdown labels. Unknown text passes through unchanged and then fails validation.
        return (value ?? "").Trim().ToLowerInvariant() switch
        {
            "<>" or "different" => "!=",
            "equal" => "=",
            "less than" => "<",
            "less or equal" => "<=",
            "greater than" => ">",
            "greater or equal" => ">=",
            "starts with" => "begins with",
            "does not start with" => "does not begin with",
            "between" => "is between",
            "not between" => "is not between",
            "in list" => "is in list",
            "not in list" => "is not in list",
            var normalized => normalized,
        };
    }

    private static string QuoteIdentifier(string value, bool isMssql)
    {
        // Doubling the closing delimiter keeps a name within one identifier. For example, a]b
        // becomes [a]]b] on SQL Server and a`b becomes `a``b` on MySQL.
        return isMssql ? "[" + (value ?? "").Replace("]", "]]", StringComparison.Ordinal) + "]"
                       : "`" + (value ?? "").Replace("`", "``", StringComparison.Ordinal) + "`";
    }

    private static string EscapeLikeValue(string value)
    {
        // Uses '=' as the LIKE escape character. '=' is doubled first so the escapes added by
        // later replacements are not doubled again; for example, 5%_=x becomes 5=%=_==x. '[' is
        // escaped because SQL Server's LIKE treats it as the start of a character class.
        return (value ?? "")
            .Replace("=", "==", StringComparison.Ordinal)
            .Replace("%", "=%", StringComparison.Ordinal)
            .Replace("_", "=_", StringComparison.Ordinal)
            .Replace("[", "=[", StringComparison.Ordinal);
    }

    private static string BuildLike(string column, string parameter, bool negate)
    {
        // ESCAPE '=' must match EscapeLikeValue. Build adds the % wildcards around the already
        // escaped value.
        return $"{column} {(negate ? "NOT LIKE" : "LIKE")} {parameter} ESCAPE '='";
    }

    private static string BuildBetween(string column, string[] values, Func<string, string> addParameter, bool negate)
    {
        // Expects exactly two values, which TryValidate guarantees. Each end is trimmed and
        // becomes its own parameter.
        return $"{column} {(negate ? "NOT BETWEEN" : "BETWEEN")} {addParameter(values[0].Trim())} AND {addParameter(values[1].Trim())}";
    }

    private static string BuildInList(string column, string[] values, Func<string, string> addParameter, bool negate)
    {
        // Creates one parameter per item; "a, b" gives IN (@filter_0, @filter_1) when no earlier
        // parameter exists.
        var parameters = new List<string>();
        foreach (var value in values) parameters.Add(addParameter(value.Trim()));
        return $"{column} {(negate ? "NOT IN" : "IN")} ({string.Join(", ", parameters)})";
    }

    private static string[] SplitValues(string value, bool keepEmpty)
    {
        // With keepEmpty true, the value is split without trimming or dropping anything, so
        // callers can detect blank parts. With false, blank or whitespace-only entries are dropped
        // and the rest trimmed. A comma cannot appear inside a value.
        return (value ?? "").Split(',', keepEmpty ? StringSplitOptions.None : StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }
}
