// The hub's object jobs on MariaDB: definitions, code, views and routines, saved queries, drops.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using GodotHost;
using Xunit;

public class ObjectTests : ProgramTest
{
    /// <summary>
    /// Path from the hub screen to the container of the open category's cards; Card searches its
    /// ChildCard children.
    /// </summary>
    private const string Cards = "VBoxContainer/ScrollContainer/VBoxContainer/CardsContainer";
    /// <summary>
    /// Prefix of the code viewer's nodes: the text, the file, search and replace bars. It ends in a
    /// slash because relative paths are appended to it.
    /// </summary>
    private const string Code = "MarginContainer/VBoxContainer/";
    /// <summary>
    /// Set by OpenCategory once the hub scene is loaded; every card helper reads it, so each test
    /// calls OpenCategory first.
    /// </summary>
    private MainScreen _hub;

    /// <summary>Logs in (with these saved queries), opens the database from a saved connection, then its category.</summary>
    private void OpenCategory(string db, string categoryKey, string queriesJson = null)
    {
        App.StartLoggedIn(Backend.NewUser());
        // The queries file is written after login, because its path comes from the
        // SessionManager.Instance that StartLoggedIn creates, and before OpenDatabase reloads the
        // hub; the plan-limit test relies on this to find q5.
        if (queriesJson != null)
        {
            using var file = FileAccess.Open(SessionManager.Instance.GetQueriesPath(), FileAccess.ModeFlags.Write);
            file.StoreString(queriesJson);
        }
        Hub.OpenDatabase(Db.Connection("local"), db);
        _hub = Hub.Screen;
        Select(App.Tr(categoryKey));
        // The title ending with the translated category name marks the category as shown; the wait
        // is not asserted, so a timeout only shows up at the next card lookup.
        Host.RunUntil(() => _hub.GetNode<Label>("VBoxContainer/HBoxContainer/LblTitle").Text.EndsWith(App.Tr(categoryKey)));
    }

    /// <summary>
    /// Returns null while no card shows that name; Select and PressOn poll for this, and the drop
    /// test asserts it. With duplicate names the first card wins.
    /// </summary>
    private ChildCard Card(string name) => _hub.GetNode<VBoxContainer>(Cards).GetChildren().OfType<ChildCard>()
        .FirstOrDefault(c => c.GetNode<Label>("MarginContainer/VBoxContainer/HBoxContainer/Name").Text == name);

    private void Select(string name)
    {
        // Waits up to 30 seconds, since cards may appear only after the server answers; the
        // message names the missing card.
        Assert.True(Host.RunUntil(() => Card(name) != null, 30), "no card " + name);
        // The card's own selection signal is emitted with its name instead of simulating a tap.
        Card(name).EmitSignal(ChildCard.SignalName.ChildSelected, name);
    }

    private void PressOn(string card, string button)
    {
        Assert.True(Host.RunUntil(() => Card(card) != null, 30), "no card " + card);
        // The button is a node in the card's second row: BtnEdit, BtnAction or BtnDelete in these
        // tests.
        App.Press(Card(card).GetNode<Button>("MarginContainer/VBoxContainer/HBoxContainer2/" + button));
    }

    private static CodeViewerScreen Editor()
    {
        // Waits for a visible editor, not just one in the tree; after a timeout it returns
        // whatever Find gives.
        Host.RunUntil(() => Host.Find<CodeViewerScreen>() is { Visible: true }, 30);
        return Host.Find<CodeViewerScreen>();
    }

    private static void Run(CodeViewerScreen editor, string sql = null)
    {
        // With null the editor's text is kept, so a template or reopened code runs unchanged.
        if (sql != null) editor.GetNode<CodeEdit>(Code + "TxtCode").Text = sql;
        App.Press(editor.GetNode<Button>(Code + "FileBar/BtnExecute"));
    }

    /// <summary>The rows of the read-only viewer on screen, once it shows.</summary>
    private static List<List<string>> Rows()
    {
        // On timeout the message includes any alert text, which shows the error the program raised
        // instead of a table.
        Assert.True(Host.RunUntil(() => Host.Find<TableViewerScreen>() != null, 30), "no rows shown: " + App.Alert());
        var viewer = Host.Find<TableViewerScreen>();
        // Query results must open the viewer in read-only mode.
        Assert.True(viewer.IsReadOnly);
        var tree = viewer.GetNode<Tree>("MarginContainer/VBoxContainer/TableTreeScrollContainer/TableTree");
        // Each child of the root becomes the texts of its cells across all columns; the two rows
        // of ViewDb give [["1","one"],["2","two"]].
        return tree.GetRoot().GetChildren().Select(r => Enumerable.Range(0, tree.Columns).Select(r.GetText).ToList()).ToList();
    }

    /// <summary>Fills the only field of the routine's parameter popup, checked to be this parameter's, and executes.</summary>
    private static void RunWithOneValue(string parameter, string value)
    {
        Assert.True(Host.RunUntil(() => Host.Find<TableParamPopup>() != null, 30));
        var popup = Host.Find<TableParamPopup>();
        // Single fails unless exactly one field is shown, so OUT parameters must not get an input
        // field.
        var input = popup.GetNode<VBoxContainer>("CenterContainer/PanelContainer/VBoxContainer/ScrollContainer/InputsContainer").GetChildren().OfType<LineEdit>().Single();
        // The placeholder carries the parameter's name, which ties the field to that parameter.
        Assert.Equal(parameter, input.PlaceholderText);
        App.Type(input, value);
        App.Press(popup.GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/BtnExecute"));
    }

    /// <summary>
    /// Two frames let the previous screen return before anything is looked up.
    /// </summary>
    private void Back() { App.Press(_hub.GetNode<Button>("VBoxContainer/HBoxContainer/BtnBack")); Host.Frame(2); }

    /// <summary>
    /// Each call makes a fresh, uniquely named database with table t of two rows and view v over
    /// its names, so tests share no state.
    /// </summary>
    private static string ViewDb() => Db.Create("obj", "CREATE TABLE t (id INT PRIMARY KEY, name VARCHAR(20))",
        "INSERT INTO t VALUES (1, 'one'), (2, 'two')", "CREATE VIEW v AS SELECT name FROM t");

    [Fact]
    public void EditOnAViewShowsItsDefinition()
    {
        OpenCategory(ViewDb(), "KEY_VIEWS");
        PressOn("v", "BtnEdit");

        var editor = Editor();
        string code = editor.GetNode<CodeEdit>(Code + "TxtCode").Text;
        Assert.StartsWith("CREATE", code);
        // The text is in the server's form, with a backquoted name and a lowercase select, not the
        // statement ViewDb sent.
        Assert.Contains("VIEW `v` AS select", code);
        // The file-name field stays hidden when editing a view; the saved-query tests fill it.
        Assert.False(editor.GetNode<LineEdit>(Code + "FileBar/TxtFileName").Visible);
    }

    [Fact]
    public void ASelectShowsItsRowsReadOnly()
    {
        OpenCategory(ViewDb(), "KEY_VIEWS");
        PressOn("v", "BtnEdit");
        Run(Editor(), "SELECT id, name FROM t ORDER BY id");

        // Each Rows call finds the viewer again and rereads the tree.
        Assert.Equal(new[] { "1", "one" }, Rows()[0]);
        Assert.Equal(2, Rows().Count);
    }

    [Fact]
    public void AnUpdateChangesTheDatabaseAndSaysSo()
    {
        string db = ViewDb();
        OpenCategory(db, "KEY_VIEWS");
        PressOn("v", "BtnEdit");
        Run(Editor(), "UPDATE t SET name = 'changed' WHERE id = 1");

        // A statement that returns no rows gives a confirmation alert instead of a table.
        Assert.Equal(App.Tr("KEY_CODE_EXECUTED"), App.WaitAlert());
        // Read on a separate connection, so the update must have reached the server.
        Assert.Equal("changed", Db.Scalar(db, "SELECT name FROM t WHERE id = 1"));
    }

    [Fact]
    public void InvalidSqlShowsTheServersError()
    {
        OpenCategory(ViewDb(), "KEY_VIEWS");
        PressOn("v", "BtnEdit");
        Run(Editor(), "SELEC nothing");

        // The alert carries the server's own error text, and no result viewer opens.
        Assert.StartsWith("You have an error in your SQL syntax", App.WaitAlert());
        Assert.Null(Host.Find<TableViewerScreen>());
    }

    [Fact]
    public void ViewAndProcedureFromTemplatesThenRunWithAValue()
    {
        string db = Db.Create("obj");
        OpenCategory(db, "KEY_VIEWS");
        App.Press(_hub.GetNode<Button>("VBoxContainer/HBoxContainer/BtnAdd"));
        var editor = Editor();
        // The view template opens with its placeholder name selected, so typing would replace it;
        // running it unchanged creates new_view.
        Assert.Equal("new_view", editor.GetNode<CodeEdit>(Code + "TxtCode").GetSelectedText());
        Run(editor);
        Assert.Equal(App.Tr("KEY_CODE_EXECUTED"), App.WaitAlert());
        App.CloseAlert();
        // The first Back returns to the views list, where new_view must now show; the second
        // returns to the database menu to pick procedures.
        Back();
        Assert.NotNull(Card("new_view"));

        Back();
        Select(App.Tr("KEY_PROCEDURES"));
        // The Add button is pressed only once the procedures category shows it.
        Host.RunUntil(() => _hub.GetNode<Button>("VBoxContainer/HBoxContainer/BtnAdd").Visible);
        App.Press(_hub.GetNode<Button>("VBoxContainer/HBoxContainer/BtnAdd"));
        Run(Editor());
        Assert.Equal(App.Tr("KEY_CODE_EXECUTED"), App.WaitAlert());
        App.CloseAlert();
        Back();
        // BtnAction runs the procedure from its card; the template's one input is p_value, and the
        // single cell it returns equals the value typed.
        PressOn("new_procedure", "BtnAction");
        RunWithOneValue("p_value", "42");
        Assert.Equal("42", Rows().Single().Single());
    }

    /// <summary>
    /// count_above has one IN and one OUT parameter; with ids 1 to 4, p_min 1 counts 3 rows and
    /// p_min 2 counts 2.
    /// </summary>
    private static string CountDb() => Db.Create("obj", "CREATE TABLE t (id INT PRIMARY KEY)", "INSERT INTO t VALUES (1), (2), (3), (4)",
        "CREATE PROCEDURE count_above(IN p_min INT, OUT p_count INT) SELECT COUNT(*) INTO p_count FROM t WHERE id > p_min");

    [Fact]
    public void CodeWithUserVariablesRuns()
    {
        OpenCategory(CountDb(), "KEY_PROCEDURES");
        PressOn("count_above", "BtnEdit");
        // User variables must last across the three statements of one run: @n is 1, so n is 10,
        // and c is the 3 ids above 1.
        Run(Editor(), "SET @n := 1; CALL count_above(@n, @c); SELECT @n * 10 AS n, @c AS c");

        Assert.Equal(new[] { "10", "3" }, Rows().Single());
    }

    [Fact]
    public void AProcedureWithAnOutParameterAsksOnlyItsInputAndShowsTheOutput()
    {
        OpenCategory(CountDb(), "KEY_PROCEDURES");
        PressOn("count_above", "BtnAction");
        // Only p_min is asked for, and the table shows the OUT value: 2, for ids 3 and 4.
        RunWithOneValue("p_min", "2");
        Assert.Equal("2", Rows().Single().Single());
    }

    [Fact]
    public void SavedQueriesAreKeptReopenedAndRun()
    {
        OpenCategory(Db.Create("obj"), "KEY_QUERIES");
        // Each query is added, named and run; Rows waits for its result, then two Back presses
        // return to the queries list for the next Add.
        foreach (var (name, sql) in new[] { ("q1", "SELECT 1 AS one"), ("q2", "SELECT 2 AS two") })
        {
            App.Press(_hub.GetNode<Button>("VBoxContainer/HBoxContainer/BtnAdd"));
            var editor = Editor();
            editor.GetNode<LineEdit>(Code + "FileBar/TxtFileName").Text = name;
            Run(editor, sql);
            Rows();
            Back();
            Back();
        }

        PressOn("q1", "BtnEdit");
        var reopened = Editor();
        // The reopened editor shows the saved name and SQL, which shows that running the query
        // saved it.
        Assert.Equal("q1", reopened.GetNode<LineEdit>(Code + "FileBar/TxtFileName").Text);
        Assert.Equal("SELECT 1 AS one", reopened.GetNode<CodeEdit>(Code + "TxtCode").Text);
        Back();
        PressOn("q2", "BtnAction");
        // SELECT 2 gives a single cell, "2".
        Assert.Equal("2", Rows().Single().Single());
    }

    [Fact]
    public void SearchAndReplaceInTheCodeViewer()
    {
        OpenCategory(Db.Create("obj"), "KEY_QUERIES");
        App.Press(_hub.GetNode<Button>("VBoxContainer/HBoxContainer/BtnAdd"));
        var editor = Editor();
        var code = editor.GetNode<CodeEdit>(Code + "TxtCode");
        // The text holds a lowercase match, an uppercase match and "old" as the start of a longer
        // word.
        code.Text = "SELECT old, OLD, older FROM t";
        // Typed a letter at a time: each longer text still matches at the first "old".
        foreach (string typed in new[] { "o", "ol", "old" }) App.Type(editor.GetNode<LineEdit>(Code + "SearchBar/TxtSearch"), typed);
        editor.GetNode<LineEdit>(Code + "ReplaceBar/TxtReplace").Text = "new";

        // "SELECT " takes columns 0 to 6, so the first "old" starts at column 7.
        Assert.Equal((7, "old"), (code.GetSelectionFromColumn(), code.GetSelectedText()));
        App.Press(editor.GetNode<Button>(Code + "SearchBar/BtnNext"));
        // Next selects "OLD", so the search ignores case.
        Assert.Equal("OLD", code.GetSelectedText());
        App.Press(editor.GetNode<Button>(Code + "ReplaceBar/BtnReplaceNext"));
        // Replace Next replaces only the current match, the "OLD".
        Assert.Equal("SELECT old, new, older FROM t", code.Text);
        App.Press(editor.GetNode<Button>(Code + "ReplaceBar/BtnReplaceAll"));
        // Replace All also changes the "old" inside "older", so matches need not be whole words.
        Assert.Equal("SELECT new, new, newer FROM t", code.Text);
    }

    [Fact]
    public void ANewQueryPastThePlanLimitOpensTheStoreOnSlots()
    {
        string db = Db.Create("obj");
        // Five saved queries for this connection and database are written before the hub loads; a
        // sixth is then added through the editor.
        var saved = Enumerable.Range(1, 5).Select(i => new Dictionary<string, string>
        {
            ["connection"] = "local", ["database"] = db, ["name"] = "q" + i, ["sql"] = "SELECT " + i
        });
        OpenCategory(db, "KEY_QUERIES", JsonSerializer.Serialize(saved));
        Assert.NotNull(Card("q5"));
        App.Press(_hub.GetNode<Button>("VBoxContainer/HBoxContainer/BtnAdd"));
        var editor = Editor();
        editor.GetNode<LineEdit>(Code + "FileBar/TxtFileName").Text = "sixth";
        Run(editor, "SELECT 6");

        Assert.Equal(App.Tr("KEY_QUERY_LIMIT_REACHED"), App.WaitAlert());
        // Reaching the limit opens the store on its second tab.
        Assert.Equal(1, Host.Find<StoreScreen>().GetNode<TabContainer>("VBoxContainer/TabContainer").CurrentTab);
        using var file = FileAccess.Open(SessionManager.Instance.GetQueriesPath(), FileAccess.ModeFlags.Read);
        // The saved file is read back to check that the sixth query was not stored.
        Assert.DoesNotContain("sixth", file.GetAsText());
    }

    [Fact]
    public void DropAViewAfterTypingItsName()
    {
        string db = ViewDb();
        OpenCategory(db, "KEY_VIEWS");
        PressOn("v", "BtnDelete");
        // Two frames let the confirmation popup appear.
        Host.Frame(2);
        var popup = Host.Find<SafeDeletePopup>();
        // The name of the object, here "v", is typed into the confirmation field before Delete is
        // pressed.
        App.Type(popup.GetNode<LineEdit>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/TxtConfirm"), "v");
        App.Press(popup.GetNode<Button>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/HBoxContainer/BtnDelete"));

        Assert.Equal(App.Tr("KEY_CODE_EXECUTED"), App.WaitAlert());
        Assert.Null(Card("v"));
        // Checked on the server too; COUNT(*) comes back as a long, hence 0L.
        Assert.Equal(0L, Db.Scalar(db, $"SELECT COUNT(*) FROM information_schema.VIEWS WHERE TABLE_SCHEMA = '{db}'"));
    }
}
