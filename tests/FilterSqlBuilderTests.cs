// FilterSqlBuilder's rules for both drivers: operators, brackets and joiners, LIKE escaping, identifier quoting, validation keys.
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

/// <summary>
/// Plain unit tests with no running program or server; only the generated SQL text and parameter
/// values are compared.
/// </summary>
public class FilterSqlBuilderTests
{
    /// <summary>
    /// The value defaults to empty and the joiner to AND, so each test only spells out what it
    /// checks.
    /// </summary>
    private static FilterCondition If(string column, string op, string value = "", string logic = "AND") =>
        new() { ColumnName = column, Operator = op, Value = value, LogicalOperator = logic };

    /// <summary>
    /// Bracket rows carry only their type and a joiner; they have no column, operator or value.
    /// </summary>
    private static FilterCondition Open(string logic = "AND") => new() { Type = FilterCondition.RowType.OpenBracket, LogicalOperator = logic };
    private static FilterCondition Close(string logic = "AND") => new() { Type = FilterCondition.RowType.CloseBracket, LogicalOperator = logic };

    private static string[] Values(FilterSqlClause clause) => clause.Parameters.Select(p => (string)p.Value).ToArray();

    [Fact]
    public void OperatorsBecomeParameterizedSqlWithEachDriversQuoting()
    {
        var conditions = new List<FilterCondition>
        {
            If("a", "<>", "1"), If("b`]", "greater or equal", " 2 "), If("c", "is null"), If("d", "is not empty"),
            If("e", "not between", " 1, 5"), If("f", "is not in list", " x, ,y ,"), If("g", "does not end with", "z"),
        };

        var mySql = FilterSqlBuilder.Build(conditions, "MySQL");
        var msSql = FilterSqlBuilder.Build(conditions, "MSSQL (SQL Server)");

        // MySQL quotes with backticks and doubles a backtick inside a name, so b`] becomes `b``]`;
        // the emptiness and LIKE checks cast the column to text first. Between uses two parameters
        // and the list skips empty items, so @filter_n runs from 0 to 6.
        Assert.Equal(" WHERE `a` <> @filter_0 AND `b``]` >= @filter_1 AND `c` IS NULL AND CAST(`d` AS CHAR) <> ''"
            + " AND `e` NOT BETWEEN @filter_2 AND @filter_3 AND `f` NOT IN (@filter_4, @filter_5)"
            + " AND CAST(`g` AS CHAR) NOT LIKE @filter_6 ESCAPE '='", mySql.WhereClause);
        // SQL Server quotes with brackets and doubles only the closing bracket, so b`] becomes
        // [b`]]].
        Assert.Equal(" WHERE [a] <> @filter_0 AND [b`]]] >= @filter_1 AND [c] IS NULL AND CONVERT(NVARCHAR(MAX), [d]) <> ''"
            + " AND [e] NOT BETWEEN @filter_2 AND @filter_3 AND [f] NOT IN (@filter_4, @filter_5)"
            + " AND CONVERT(NVARCHAR(MAX), [g]) NOT LIKE @filter_6 ESCAPE '='", msSql.WhereClause);
        // Comparisons keep the value as typed; between and list values are trimmed.
        Assert.Equal(new[] { "1", " 2 ", "1", "5", "x", "y", "%z" }, Values(mySql));
        // Both drivers bind the same values; only the SQL text differs.
        Assert.Equal(Values(mySql), Values(msSql));
    }

    [Fact]
    public void LikeValuesEscapeTheEscapeCharacterFirstThenWildcards()
    {
        var clause = FilterSqlBuilder.Build(new List<FilterCondition>
        {
            If("a", "contains", "x%_=[y"), If("b", "starts with", "5%"), If("c", "ends with", "_"),
        }, "MySQL");

        // Trace for contains x%_=[y: = becomes ==, % becomes =%, _ becomes =_ and [ becomes =[,
        // giving x=%=_===[y inside %. Escaping = first keeps the = added before wildcards from
        // being doubled again.
        Assert.Equal(new[] { "%x=%=_===[y%", "5=%%", "%=_" }, Values(clause));
    }

    [Fact]
    public void BracketsGroupRowsAndEachRowsJoinerLinksItToTheNext()
    {
        var conditions = new List<FilterCondition>
        {
            If("a", "=", "1", "OR"), Open("OR"), If("b", "=", "2", "OR"), If("c", "=", "3", "OR"), Close("OR"), If("d", "=", "4", "OR"),
        };

        // No joiner is written right after an opening bracket, before a closing bracket, or after
        // the last row.
        Assert.Equal(" WHERE `a` = @filter_0 OR (`b` = @filter_1 OR `c` = @filter_2) OR `d` = @filter_3",
            FilterSqlBuilder.Build(conditions, "MySQL").WhereClause);
        Assert.Equal(" WHERE [a] = @filter_0 OR ([b] = @filter_1 OR [c] = @filter_2) OR [d] = @filter_3",
            FilterSqlBuilder.Build(conditions, "MSSQL").WhereClause);
    }

    [Fact]
    public void InvalidFiltersAreRefusedWithTheKeyShownToTheUser()
    {
        string Error(params FilterCondition[] conditions)
        {
            // Only the returned key matters here; TryValidate's boolean result is ignored.
            FilterSqlBuilder.TryValidate(conditions.ToList(), out string key);
            return key;
        }

        // In order: an empty bracket pair, an unclosed bracket, then a closing bracket with no
        // opening one.
        Assert.Equal("KEY_FILTER_INVALID_GROUPING", Error(Open(), Close()));
        Assert.Equal("KEY_FILTER_INVALID_GROUPING", Error(Open(), If("a", "=", "1")));
        Assert.Equal("KEY_FILTER_INVALID_GROUPING", Error(If("a", "=", "1"), Close()));
        // An empty column, a like with no value and an unknown joiner all give the same key.
        Assert.Equal("KEY_FILTER_INVALID_CONDITION", Error(If("", "=", "1")));
        Assert.Equal("KEY_FILTER_INVALID_CONDITION", Error(If("a", "like")));
        Assert.Equal("KEY_FILTER_INVALID_CONDITION", Error(If("a", "=", "1", "XOR")));
        // Between needs exactly two non-empty parts; a list of only empty items is refused.
        Assert.Equal("KEY_FILTER_INVALID_BETWEEN", Error(If("a", "between", "1,")));
        Assert.Equal("KEY_FILTER_INVALID_BETWEEN", Error(If("a", "between", "1,2,3")));
        Assert.Equal("KEY_FILTER_INVALID_LIST", Error(If("a", "in list", ", ,")));
        // Build runs the same validation and throws, with the key at the start of the message.
        var ex = Assert.Throws<ArgumentException>(() => FilterSqlBuilder.Build(new List<FilterCondition> { Open() }, "MySQL"));
        Assert.StartsWith("KEY_FILTER_INVALID_GROUPING", ex.Message);
    }

    [Fact]
    public void DisabledRowsAreLeftOutAndOtherDriversAreNotSupported()
    {
        var disabled = If("a", "=", "1");
        disabled.IsEnabled = false;

        // Disabled rows and null entries are dropped; with nothing left the clause is empty, and
        // even an unsupported driver does not throw.
        var clause = FilterSqlBuilder.Build(new List<FilterCondition> { disabled, null }, "PostgreSQL");
        Assert.Equal("", clause.WhereClause);
        Assert.Empty(clause.Parameters);
        Assert.Equal(" WHERE `b` IS NOT NULL", FilterSqlBuilder.Build(new List<FilterCondition> { disabled, If("b", "is not null") }, "MySQL").WhereClause);
        // Once a row remains, an unsupported driver throws.
        Assert.Throws<NotSupportedException>(() => FilterSqlBuilder.Build(new List<FilterCondition> { If("a", "=", "1") }, "PostgreSQL"));
    }
}
