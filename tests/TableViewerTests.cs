// The table viewer jobs, driven from the hub as a user: a saved MariaDB connection, its database, Tables,
// a table's View action; then the header's filter and add-row buttons, and the grid's edit and delete cells.
using System.Collections.Generic;
using System.Linq;
using Godot;
using GodotHost;
using Xunit;

public class TableViewerTests : ProgramTest
{
    /// <summary>
    /// Path prefix shared by the filter popup and the insert popup for their buttons and rows.
    /// </summary>
    private const string Path = "CenterContainer/PanelContainer/VBoxContainer/";
    /// <summary>
    /// A field initializer runs for each test, since xUnit builds a new instance per test, so each
    /// test gets its own database. child has a required foreign key and NULL dates, note has no
    /// primary key, and child starts with 5 rows.
    /// </summary>
    private readonly string _db = Db.Create("viewer",
        "CREATE TABLE parent (id INT PRIMARY KEY, name VARCHAR(50) NOT NULL)",
        "CREATE TABLE child (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50) NOT NULL, parent_id INT NOT NULL, born DATE NULL,"
            + " FOREIGN KEY (parent_id) REFERENCES parent(id))",
        "CREATE TABLE note (text VARCHAR(50))",
        "INSERT INTO parent VALUES (1, 'Alpha'), (2, 'Beta')",
        "INSERT INTO child (name, parent_id, born) VALUES ('Max', 1, '2020-01-02'), ('Bob', 1, NULL), ('Rex', 2, NULL),"
            + " ('Ann', 2, '2021-05-06'), ('Lex', 2, '2022-01-01')",
        "INSERT INTO note VALUES ('a'), ('b')");

    [Fact]
    public void OpeningTheChildTableShowsItsRowsAndCount()
    {
        OpenTable("child");

        // Column indexes count data columns: 1 is name, 3 is born. The offset for the delete
        // column is added inside Column.
        Assert.Equal(new[] { "Max", "Bob", "Rex", "Ann", "Lex" }, Column(1));
        Assert.Equal(new[] { "2020-01-02", "NULL", "NULL", "2021-05-06", "2022-01-01" }, Column(3));
        // The status line starts with the row count followed by the translated rows label.
        Assert.StartsWith("5 " + App.Tr("KEY_ROWS"), Status());
    }

    [Fact]
    public void FilterContainsAndABracketedOrGroupShowsOnlyTheMatchingRows()
    {
        OpenTable("child");
        App.Press(HeaderButton("KEY_FILTER"));
        var popup = Host.Find<TableFilterPopup>();
        // After four presses the popup has the five rows used below, rows[0] to rows[4].
        for (int i = 0; i < 4; i++) App.Press(popup.GetNode<Button>(Path + "HBoxContainer/BtnAddRule"));
        var rows = popup.GetNode<VBoxContainer>(Path + "ScrollContainer/RowsContainer").GetChildren().Cast<FilterRow>().ToList();
        // name contains x AND (parent_id = 1 OR born is null)
        SetRow(rows[0], App.Tr("KEY_FILTER_CONDITION"), "name", "contains", "x", "AND");
        // Bracket rows only set the row type; SetRow returns before the column fields.
        SetRow(rows[1], "(");
        SetRow(rows[2], App.Tr("KEY_FILTER_CONDITION"), "parent_id", "=", "1", "OR");
        SetRow(rows[3], App.Tr("KEY_FILTER_CONDITION"), "born", "is null");
        SetRow(rows[4], ")");
        App.Press(popup.GetNode<Button>(Path + "HBoxContainer/BtnApply"));

        // Only Max (x, parent 1) and Rex (x, born NULL) match. Lex has an x but parent 2 and a
        // date. Without the group, AND binding first would also let Bob through on his NULL date.
        // On failure the message lists the names shown plus any alert.
        Assert.True(Host.RunUntil(() => Column(1).SequenceEqual(new[] { "Max", "Rex" })), string.Join(",", Column(1)) + App.Alert());
        Assert.StartsWith("2 ", Status());
    }

    [Fact]
    public void EditingACellWritesTheNewValue()
    {
        var viewer = OpenTable("child");
        // Row 1 is Bob, id 2. Opening his name cell shows the edit overlay.
        Activate(1, 1);
        viewer.GetNode<TextEdit>("EditOverlay/CenterContainer/PanelContainer/VBoxContainer/TxtEditValue").Text = "Bobby";
        App.Press(viewer.GetNode<Button>("EditOverlay/CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/BtnSave"));

        Assert.True(Host.RunUntil(() => Column(1)[1] == "Bobby" && !Loading()));
        Assert.Equal("Bobby", Db.Scalar(_db, "SELECT name FROM child WHERE id = 2"));
        // Exactly one row must carry the new name, so the update touched a single row.
        Assert.Equal(1L, Db.Scalar(_db, "SELECT COUNT(*) FROM child WHERE name = 'Bobby'"));
    }

    [Fact]
    public void ATableWithoutAPrimaryKeyCannotBeEdited()
    {
        var viewer = OpenTable("note");
        // A table without a primary key shows the read-only note in the status line, which also
        // tells Column and Activate to use no offset.
        Assert.Contains(App.Tr("KEY_TABLE_NO_KEY_READONLY"), Status());
        Activate(0, 0);
        viewer.GetNode<TextEdit>("EditOverlay/CenterContainer/PanelContainer/VBoxContainer/TxtEditValue").Text = "changed";
        App.Press(viewer.GetNode<Button>("EditOverlay/CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/BtnSave"));

        // Pressing Save on such a table raises the read-only alert, and nothing reaches the
        // database.
        Assert.Equal(App.Tr("KEY_TABLE_NO_KEY_READONLY"), App.WaitAlert());
        Assert.True(Host.RunUntil(() => !Loading() && Column(0).SequenceEqual(new[] { "a", "b" })));
        Assert.Equal(0L, Db.Scalar(_db, "SELECT COUNT(*) FROM note WHERE text = 'changed'"));
    }

    [Fact]
    public void ACellOfATableWithoutAPrimaryKeyOpensOnlyForViewing()
    {
        var viewer = OpenTable("note");
        // Offset is 0 for the read-only table, so data column 0 is note's text of row 1.
        Activate(1, 0);

        Assert.True(viewer.GetNode<Control>("EditOverlay").Visible);
        Assert.False(viewer.GetNode<TextEdit>("EditOverlay/CenterContainer/PanelContainer/VBoxContainer/TxtEditValue").Editable);
        Assert.False(viewer.GetNode<Button>("EditOverlay/CenterContainer/PanelContainer/VBoxContainer/HBoxContainer/BtnSave").Visible);
    }

    [Fact]
    public void InsertChoosingTheParentThroughTheFkPickerAddsTheRow()
    {
        var popup = OpenInsertPopup();
        App.Type(Host.Find<LineEdit>("Txt_name"), "Zed");
        App.Press(Host.Find<SearchableFkSelector>("Fk_parent_id"));
        var search = All(Host.Find<PopupPanel>()).OfType<LineEdit>().Single();
        // Two searches, each followed by a frame, exercise the picker's filtering repeatedly
        // before the no-data label is checked.
        App.Type(search, "nobody");
        Host.Frame();
        App.Type(search, "nobody at all");
        Host.Frame();
        Assert.Contains(All(Host.Find<PopupPanel>()).OfType<Label>(), l => l.Text == App.Tr("KEY_NO_DATA"));
        // Lowercase "beta" still finds the option whose button text contains "Beta".
        App.Type(search, "beta");
        App.Press(All(Host.Find<PopupPanel>()).OfType<Button>().Single(b => b.Text.Contains("Beta")));
        App.Press(popup.GetNode<Button>(Path + "HBoxContainer/BtnAdd"));

        Assert.True(Host.RunUntil(() => Column(1).Contains("Zed") && !Loading()));
        // Parent 2 is Beta. The value compares as int because parent_id is INT, while COUNT(*)
        // elsewhere comes back as long.
        Assert.Equal(2, Db.Scalar(_db, "SELECT parent_id FROM child WHERE name = 'Zed'"));
    }

    [Fact]
    public void InsertWithTheRequiredParentEmptyIsStoppedByThePopup()
    {
        var popup = OpenInsertPopup();
        App.Type(Host.Find<LineEdit>("Txt_name"), "Orphan");
        App.Press(popup.GetNode<Button>(Path + "HBoxContainer/BtnAdd"));

        // Leaving the required parent empty raises the FK alert.
        Assert.Equal(App.Tr("KEY_SELECT_FK_VALUE"), App.WaitAlert());
        // The popup stays alive and in the tree, and the row count stays at 5.
        Assert.True(GodotObject.IsInstanceValid(popup) && popup.IsInsideTree());
        Assert.Equal(5L, Db.Scalar(_db, "SELECT COUNT(*) FROM child"));
    }

    [Fact]
    public void DeletingARowAfterConfirmingRemovesIt()
    {
        OpenTable("child");
        // Row 3 is Ann. Column -1 plus the offset of 1 selects tree column 0, the delete cell.
        Activate(3, -1);
        App.Press(Host.Find<SafeDeletePopup>().GetNode<Button>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/HBoxContainer/BtnDelete"));

        Assert.True(Host.RunUntil(() => !Column(1).Contains("Ann") && !Loading()));
        Assert.Equal(0L, Db.Scalar(_db, "SELECT COUNT(*) FROM child WHERE name = 'Ann'"));
        Assert.Equal(4L, Db.Scalar(_db, "SELECT COUNT(*) FROM child"));
    }

    [Fact]
    public void CancellingTheDeleteConfirmationKeepsTheRow()
    {
        OpenTable("child");
        Activate(3, -1);
        App.Press(Host.Find<SafeDeletePopup>().GetNode<Button>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/HBoxContainer/BtnCancel"));
        // A few frames pass so the closed popup is removed from the tree before it is checked for.
        Host.Frame(5);

        Assert.Null(Host.Find<SafeDeletePopup>());
        Assert.Contains("Ann", Column(1));
        Assert.Equal(1L, Db.Scalar(_db, "SELECT COUNT(*) FROM child WHERE name = 'Ann'"));
    }

    // --- as a user: saved connection → connect → database → Tables → the table's View action ---

    private TableViewerScreen OpenTable(string table)
    {
        App.StartLoggedIn(Backend.NewUser());
        Hub.OpenDatabase(Db.Connection("Local"), _db);
        Hub.Tap(App.Tr("KEY_TABLES"));
        App.Press(Card(table).GetNode<Button>("MarginContainer/VBoxContainer/HBoxContainer2/BtnAction"));
        // Ready once the viewer exists, its status line is filled and the loader is hidden. Any
        // alert text is added to the failure message.
        Assert.True(Host.RunUntil(() => Host.Find<TableViewerScreen>() != null && Status() != "" && !Loading()), App.Alert());
        return Host.Find<TableViewerScreen>();
    }

    private TableInsertRowPopup OpenInsertPopup()
    {
        OpenTable("child");
        App.Press(HeaderButton("KEY_ADD_ROW"));
        Assert.True(Host.RunUntil(() => Host.Find<TableInsertRowPopup>() != null && !Loading()));
        return Host.Find<TableInsertRowPopup>();
    }

    private static ChildCard Card(string name)
    {
        ChildCard card = null;
        // Searches the whole tree from the root. The assignment inside the predicate keeps the
        // card that was found.
        Assert.True(Host.RunUntil(() => (card = All(App.Tree.Root).OfType<ChildCard>()
            .FirstOrDefault(c => c.GetNode<Label>("MarginContainer/VBoxContainer/HBoxContainer/Name").Text == name)) != null), "no card " + name);
        return card;
    }

    private static Button HeaderButton(string key) =>
        App.Scene.GetNode<HBoxContainer>("VBoxContainer/HBoxContainer").GetChildren().OfType<Button>().Single(b => b.Text == App.Tr(key) && b.Visible);

    private static bool Loading() => Host.Find<LoadingLayer>().Visible;

    private static string Status() =>
        Host.Find<TableViewerScreen>().GetNode<Label>("MarginContainer/VBoxContainer/PanelContainer/LblTableStatus").Text;

    private static List<TreeItem> Items() =>
        Host.Find<Tree>("TableTree").GetRoot()?.GetChildren().ToList() ?? new List<TreeItem>();

    /// <summary>The texts of one data column (editable tables have the delete column first).</summary>
    private static List<string> Column(int column)
    {
        // Editable tables carry the delete column at tree column 0, so data column c is tree
        // column c + 1. Read-only tables have no delete column.
        int offset = Status().Contains(App.Tr("KEY_TABLE_NO_KEY_READONLY")) ? 0 : 1;
        return Items().Select(i => i.GetText(column + offset)).ToList();
    }

    /// <summary>Double-clicks a data cell (-1: the row's delete cell).</summary>
    private static void Activate(int row, int column)
    {
        int offset = Status().Contains(App.Tr("KEY_TABLE_NO_KEY_READONLY")) ? 0 : 1;
        Items()[row].Select(column + offset);
        // Selecting the cell and emitting ItemActivated by hand stands in for a double-click.
        Host.Find<Tree>("TableTree").EmitSignal(Tree.SignalName.ItemActivated);
    }

    private static void SetRow(FilterRow row, string type, string column = null, string op = null, string value = "", string logic = "AND")
    {
        Choose(row.GetNode<OptionButton>("VBoxContainer/TopRow/OptType"), type);
        Choose(row.GetNode<OptionButton>("VBoxContainer/TopRow/OptLogic"), logic);
        // Bracket rows stop after type and logic. Condition rows go on to set column, operator and
        // value.
        if (column == null) return;
        Choose(row.GetNode<OptionButton>("VBoxContainer/MidRow/OptColumn"), column);
        Choose(row.GetNode<OptionButton>("VBoxContainer/MidRow/OptOperator"), op);
        row.GetNode<LineEdit>("VBoxContainer/TxtValue").Text = value;
    }

    private static void Choose(OptionButton option, string text)
    {
        // First throws when no item has this text, failing the test at the choice that is missing.
        int index = Enumerable.Range(0, option.ItemCount).First(i => option.GetItemText(i) == text);
        option.Select(index);
        // The signal is emitted by hand because Select does not raise ItemSelected.
        option.EmitSignal(OptionButton.SignalName.ItemSelected, (long)index);
    }

    private static IEnumerable<Node> All(Node node) =>
        new[] { node }.Concat(node.GetChildren().SelectMany(All));
}
