// The table designer from the hub on MariaDB: create, reopen, alter, and its own checks.
using System.Collections.Generic;
using System.Linq;
using Godot;
using GodotHost;
using Xunit;

public class TableDesignerTests : ProgramTest
{
    /// <summary>
    /// Node-path prefix under the designer screen. Every designer lookup builds on it, either
    /// directly or through Tabs, so a change to the scene's layout only has to be made here.
    /// </summary>
    private const string Main = "ScreenScroll/MarginContainer/MainVBox/";
    private const string Tabs = Main + "TableDesignerTabs/";
    /// <summary>
    /// Set by OpenTables and read by FindCard and by the hub's add button. OpenTables must run
    /// first in each test, or these lookups dereference null.
    /// </summary>
    private MainScreen _hub;

    /// <summary>
    /// Single-column primary key, so the reference picker offers it as "customers.id".
    /// </summary>
    private const string Targets = "CREATE TABLE customers (id INT PRIMARY KEY)";
    /// <summary>
    /// Composite primary key, so the reference picker offers it as "parts(a, b)". Choosing it ends
    /// up as two columns, a and b, in the saved table.
    /// </summary>
    private const string Parts = "CREATE TABLE parts (a INT, b VARCHAR(10), PRIMARY KEY (a, b))";

    /// <summary>Logs in, opens the database from a saved connection, then its Table list.</summary>
    private void OpenTables(string db)
    {
        App.StartLoggedIn(Backend.NewUser());
        Hub.OpenDatabase(Db.Connection("local"), db);
        _hub = Hub.Screen;
        // The Tables card is chosen by emitting ChildSelected with its translated name rather than
        // by pressing it.
        Card(App.Tr("KEY_TABLES")).EmitSignal(ChildCard.SignalName.ChildSelected, App.Tr("KEY_TABLES"));
        // Waits until the title ends with the Tables label, so card lookups see the table cards
        // and not the database's own category cards. The result is not asserted here; a timeout
        // shows up as the "no card" failure in Card.
        Host.RunUntil(() => _hub.GetNode<Label>("VBoxContainer/HBoxContainer/LblTitle").Text.EndsWith(App.Tr("KEY_TABLES")));
    }

    private ChildCard Card(string name)
    {
        // Polls until a card with that exact name is listed, failing with the name in the message.
        // The predicate only reports presence, so the card is looked up once more to return it.
        Assert.True(Host.RunUntil(() => FindCard(name) != null, 30), "no card " + name);
        return FindCard(name);
    }

    /// <summary>
    /// Matches the card's Name label exactly. Gives null when none matches; with duplicates, the
    /// first in container order wins.
    /// </summary>
    private ChildCard FindCard(string name) => _hub.GetNode<VBoxContainer>("VBoxContainer/ScrollContainer/VBoxContainer/CardsContainer")
        .GetChildren().OfType<ChildCard>().FirstOrDefault(c => c.GetNode<Label>("MarginContainer/VBoxContainer/HBoxContainer/Name").Text == name);

    /// <summary>The designer on screen once its loader is gone.</summary>
    private static TableDesignerScreen Designer()
    {
        // The designer only counts as ready once the LoadingLayer is hidden, because its cards are
        // filled while loading. A LoadingLayer must exist, since its result is dereferenced
        // without a null check.
        Assert.True(Host.RunUntil(() => Host.Find<TableDesignerScreen>() != null && !Host.Find<LoadingLayer>().Visible, 30));
        return Host.Find<TableDesignerScreen>();
    }

    private TableDesignerScreen EditTable(string table)
    {
        // Presses the Edit button on the table's hub card, then waits through Designer until the
        // loader is gone.
        App.Press(Card(table).GetNode<Button>("MarginContainer/VBoxContainer/HBoxContainer2/BtnEdit"));
        return Designer();
    }

    private static List<PanelContainer> Cards(TableDesignerScreen d, string container) =>
        d.GetNode<HFlowContainer>(container).GetChildren().OfType<PanelContainer>().Where(c => !c.IsQueuedForDeletion()).ToList();

    /// <summary>
    /// Container order follows the column order, so tests index these cards by ordinal position.
    /// </summary>
    private static List<PanelContainer> Columns(TableDesignerScreen d) => Cards(d, Tabs + "DesignTab/ColumnsContainer");

    /// <summary>Row r of a card (name, type, flags, key, reference), child i of it.</summary>
    private static T At<T>(PanelContainer card, int r, int i) where T : Node => card.GetChild(0).GetChild(0).GetChild(r).GetChild<T>(i);

    private static void Pick(OptionButton opt, string text)
    {
        // First throws when no item has exactly this text, so a missing option fails the test at
        // this point.
        int i = Enumerable.Range(0, opt.ItemCount).First(k => opt.GetItemText(k) == text);
        opt.Select(i);
        // Select alone does not raise ItemSelected, so the signal is emitted by hand to run the
        // designer's handlers. The index is passed as long, the signal's integer type.
        opt.EmitSignal(OptionButton.SignalName.ItemSelected, (long)i);
    }

    /// <summary>Adds a column card and fills what is given; returns it.</summary>
    private static PanelContainer AddColumn(TableDesignerScreen d, string name, string type = null, string size = null, string scale = null)
    {
        // The new card is appended to the container, which is why Last() picks it. Row 0 child 0
        // is the name; row 1 children 0, 1 and 2 are type, size and scale.
        App.Press(d.GetNode<Button>(Tabs + "DesignTab/DesignToolbar/BtnAddColumn"));
        var card = Columns(d).Last();
        App.Type(At<LineEdit>(card, 0, 0), name);
        if (type != null) Pick(At<OptionButton>(card, 1, 0), type);
        if (size != null) App.Type(At<LineEdit>(card, 1, 1), size);
        if (scale != null) App.Type(At<LineEdit>(card, 1, 2), scale);
        return card;
    }

    /// <summary>One line per column card: name type(size,scale) null key unique default reference.</summary>
    private static string Describe(PanelContainer c)
    {
        // Row 3 holds the key picker at child 0 and the default at child 1; row 4 child 0 is the
        // reference picker. Row 2 children 0 to 2 are the null, auto-increment and unique toggles.
        // Empty size and scale print "(,)", as in "id INT(,) null=False ai=True uq=False PK def=".
        var type = At<OptionButton>(c, 1, 0);
        var key = At<OptionButton>(c, 3, 0);
        var fk = At<OptionButton>(c, 4, 0);
        // The reference is appended only while its row is visible, which in the expectations is
        // exactly the FK columns.
        return $"{At<LineEdit>(c, 0, 0).Text} {type.GetItemText(type.Selected)}({At<LineEdit>(c, 1, 1).Text},{At<LineEdit>(c, 1, 2).Text})"
            + $" null={At<CheckButton>(c, 2, 0).ButtonPressed} ai={At<CheckButton>(c, 2, 1).ButtonPressed} uq={At<CheckButton>(c, 2, 2).ButtonPressed}"
            + $" {key.GetItemText(key.Selected)} def={At<LineEdit>(c, 3, 1).Text}" + (((Control)fk.GetParent()).Visible ? " ref=" + fk.GetItemText(fk.Selected) : "");
    }

    private static string Save(TableDesignerScreen d)
    {
        // Advances one frame before the press, so the designer handles the preceding edits and
        // removals before it saves.
        Host.Frame();
        App.Press(d.GetNode<Button>(Main + "HeaderActionsFlow/BtnSaveTable"));
        // Returns the alert the save raises. Tests compare it with a translated key: created,
        // altered, no changes, or a validation message.
        return App.WaitAlert();
    }

    /// <summary>
    /// One string per table, columns in ordinal order joined by "; ", each as "name type nullable
    /// key extra default". NULLIF turns an empty key or extra into NULL so CONCAT_WS skips it. On
    /// MariaDB a nullable column without a default reports the text NULL, and a string default
    /// keeps its quotes; '-' appears only where COLUMN_DEFAULT is SQL NULL. Example: "id int(11) NO
    /// PRI auto_increment -". The table name is placed verbatim inside the quotes.
    /// </summary>
    private static string ColumnsInDb(string db, string table) => (string)Db.Scalar(db,
        "SELECT GROUP_CONCAT(CONCAT_WS(' ', COLUMN_NAME, COLUMN_TYPE, IS_NULLABLE, NULLIF(COLUMN_KEY, ''), NULLIF(EXTRA, ''), IFNULL(COLUMN_DEFAULT, '-')) ORDER BY ORDINAL_POSITION SEPARATOR '; ') " +
        $"FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = '{table}'");

    [Fact]
    public void NewTableFromTheHubCreatesItsColumnsKeysIndexAndTrigger()
    {
        // customers and parts exist only as reference targets for the new table.
        string db = Db.Create("tdnew", Targets, Parts);
        OpenTables(db);
        App.Press(_hub.GetNode<Button>("VBoxContainer/HBoxContainer/BtnAdd"));
        var d = Designer();
        App.Type(d.GetNode<LineEdit>(Main + "HBoxContainer/TxtTableName"), "items");

        // Types the default with its quotes into row 3 child 1. It reads back as 'none' from
        // INFORMATION_SCHEMA.
        App.Type(At<LineEdit>(AddColumn(d, "name", size: "50"), 3, 1), "'none'");
        AddColumn(d, "price", "DECIMAL", "10", "2");
        // Ticks the unique toggle, row 2 child 2, by setting ButtonPressed directly.
        At<CheckButton>(AddColumn(d, "code", size: "20"), 2, 2).ButtonPressed = true;
        var customer = AddColumn(d, "customer_id");
        Pick(At<OptionButton>(customer, 3, 0), "FK");
        Pick(At<OptionButton>(customer, 4, 0), "customers.id");
        // The name stays empty on purpose. Picking the composite reference turns this card into
        // columns a and b, and the expected list below has no empty-named column.
        var part = AddColumn(d, "");
        Pick(At<OptionButton>(part, 3, 0), "FK");
        Pick(At<OptionButton>(part, 4, 0), "parts(a, b)");

        App.Press(d.GetNode<Button>(Tabs + "IndexesTab/IndexesToolbar/BtnAddIndex"));
        var index = Cards(d, Tabs + "IndexesTab/IndexesContainer").Single();
        App.Type(At<LineEdit>(index, 0, 0), "idx_name");
        // The index's column picker sits one level deeper than At reaches: row 2, then its first
        // child, then its first OptionButton.
        Pick(index.GetChild(0).GetChild(0).GetChild(2).GetChild(0).GetChild<OptionButton>(0), "name");
        App.Press(d.GetNode<Button>(Tabs + "TriggersTab/TriggersToolbar/BtnAddTrigger"));
        // Adding a trigger shows the loader, so the test waits for exactly one trigger card and a
        // hidden loader before typing.
        Assert.True(Host.RunUntil(() => Cards(d, Tabs + "TriggersTab/TriggersContainer").Count == 1 && !Host.Find<LoadingLayer>().Visible));
        // Only the name is set. The expected "AFTER INSERT items" below comes from the card's own
        // defaults.
        App.Type(At<LineEdit>(Cards(d, Tabs + "TriggersTab/TriggersContainer")[0], 0, 0), "trg_items");

        Assert.Equal(App.Tr("KEY_TABLE_CREATED"), Save(d));
        // A successful create closes the designer and lists the new table on the hub.
        Assert.True(Host.RunUntil(() => Host.Find<TableDesignerScreen>() == null && FindCard("items") != null));
        Assert.False(Host.Find<LoadingLayer>().Visible);

        // id was never added by this test, so a new table starts with an id primary key with
        // auto-increment. MUL on name comes from idx_name, UNI on code from its unique toggle, and
        // a and b come from the composite reference.
        Assert.Equal("id int(11) NO PRI auto_increment -; name varchar(50) YES MUL 'none'; price decimal(10,2) YES NULL; "
            + "code varchar(20) YES UNI NULL; customer_id int(11) NO MUL -; a int(11) NO MUL -; b varchar(10) NO -", ColumnsInDb(db, "items"));
        // Checks each referencing column, sorted by name: the composite pair points at parts and
        // customer_id at customers.
        Assert.Equal("a>parts.a, b>parts.b, customer_id>customers.id", Db.Scalar(db,
            "SELECT GROUP_CONCAT(CONCAT(COLUMN_NAME, '>', REFERENCED_TABLE_NAME, '.', REFERENCED_COLUMN_NAME) ORDER BY COLUMN_NAME SEPARATOR ', ') " +
            "FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'items' AND REFERENCED_TABLE_NAME IS NOT NULL"));
        Assert.Equal("name", Db.Scalar(db, "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND INDEX_NAME = 'idx_name'"));
        Assert.Equal("AFTER INSERT items", Db.Scalar(db, "SELECT CONCAT_WS(' ', ACTION_TIMING, EVENT_MANIPULATION, EVENT_OBJECT_TABLE) FROM INFORMATION_SCHEMA.TRIGGERS WHERE TRIGGER_SCHEMA = DATABASE() AND TRIGGER_NAME = 'trg_items'"));
    }

    [Fact]
    public void ReopenedTableShowsWhatIsInTheDatabaseAndSavesNoChanges()
    {
        // Builds by hand the same table the creation test produces, including its index, both
        // foreign keys and a trigger.
        string db = Db.Create("tdopen", Targets, Parts,
            "CREATE TABLE items (id INT NOT NULL AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50) NULL DEFAULT 'none', price DECIMAL(10,2) NULL, "
            + "code VARCHAR(20) NULL UNIQUE, customer_id INT NULL, a INT NOT NULL, b VARCHAR(10) NOT NULL, INDEX idx_name (name), "
            + "FOREIGN KEY (customer_id) REFERENCES customers(id), FOREIGN KEY (a, b) REFERENCES parts(a, b))",
            "CREATE TRIGGER trg_items AFTER INSERT ON items FOR EACH ROW BEGIN SET @trigger_event = 'INSERT'; END");
        OpenTables(db);
        var d = EditTable("items");

        // Both a and b show the composite reference "parts(a, b)". customer_id shows null=True
        // here because this DDL declares it NULL.
        Assert.Equal(new[]
        {
            "id INT(,) null=False ai=True uq=False PK def=",
            "name VARCHAR(50,) null=True ai=False uq=False None def='none'",
            "price DECIMAL(10,2) null=True ai=False uq=False None def=",
            "code VARCHAR(20,) null=True ai=False uq=True None def=",
            "customer_id INT(,) null=True ai=False uq=False FK def= ref=customers.id",
            "a INT(,) null=False ai=False uq=False FK def= ref=parts(a, b)",
            "b VARCHAR(10,) null=False ai=False uq=False FK def= ref=parts(a, b)",
        }, Columns(d).Select(Describe));
        var index = Cards(d, Tabs + "IndexesTab/IndexesContainer").Single(c => At<LineEdit>(c, 0, 0).Text == "idx_name");
        // The index column picker is reached by the same deeper path used when creating it.
        Assert.Equal("name", index.GetChild(0).GetChild(0).GetChild(2).GetChild(0).GetChild<OptionButton>(0).Text);
        var trigger = Cards(d, Tabs + "TriggersTab/TriggersContainer").Single();
        // Row 1 of a trigger card holds timing at child 0 and event at child 1.
        Assert.Equal("trg_items AFTER INSERT", $"{At<LineEdit>(trigger, 0, 0).Text} {At<OptionButton>(trigger, 1, 0).Text} {At<OptionButton>(trigger, 1, 1).Text}");
        // The trigger body is the CodeEdit that is the third child of the card's inner container.
        Assert.Contains("SET @trigger_event = 'INSERT';", trigger.GetChild(0).GetChild(0).GetChild<CodeEdit>(2).Text);

        // Loading and saving without touching anything must produce no statement, so every value
        // read back has to match what would be generated.
        Assert.Equal(App.Tr("KEY_NO_CHANGES_DETECTED"), Save(d));
    }

    [Fact]
    public void EditedTableRenamesRetypesAndDropsAndKeepsItsBigint()
    {
        // 9000000000 is larger than a 32-bit INT can hold, so the final check shows the BIGINT
        // column kept its type and value through the alter.
        string db = Db.Create("tdalter",
            "CREATE TABLE items (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(50), price INT, note TEXT, big BIGINT, INDEX idx_name (name))",
            "INSERT INTO items (name, price, note, big) VALUES ('one', 3, 'x', 9000000000)",
            "CREATE TRIGGER trg_items AFTER INSERT ON items FOR EACH ROW SET @trigger_event = 'INSERT'");
        OpenTables(db);
        var d = EditTable("items");
        var cards = Columns(d);

        // Renames name to title in card 1's name field. The row's value must survive as 'one'.
        App.Type(At<LineEdit>(cards[1], 0, 0), "title");
        // Retypes price from INT to DECIMAL(10,2), so the stored 3 reads back as 3.00.
        Pick(At<OptionButton>(cards[2], 1, 0), "DECIMAL");
        App.Type(At<LineEdit>(cards[2], 1, 1), "10");
        App.Type(At<LineEdit>(cards[2], 1, 2), "2");
        // Child 1 of row 0 is the card's remove button; here it removes note.
        App.Press(At<Button>(cards[3], 0, 1));
        App.Press(At<Button>(Cards(d, Tabs + "IndexesTab/IndexesContainer").Single(), 0, 1));
        // The index and trigger cards are removed with the same row-0 button, so one save must
        // drop the column, the index and the trigger together.
        App.Press(At<Button>(Cards(d, Tabs + "TriggersTab/TriggersContainer").Single(), 0, 1));

        Assert.Equal(App.Tr("KEY_TABLE_ALTERED"), Save(d));
        Assert.True(Host.RunUntil(() => Host.Find<TableDesignerScreen>() == null && FindCard("items") != null));
        Assert.Equal("id int(11) NO PRI auto_increment -; title varchar(50) YES NULL; price decimal(10,2) YES NULL; big bigint(20) YES NULL", ColumnsInDb(db, "items"));
        Assert.Equal(0L, Db.Scalar(db, "SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND INDEX_NAME = 'idx_name'"));
        Assert.Equal(0L, Db.Scalar(db, "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TRIGGERS WHERE TRIGGER_SCHEMA = DATABASE()"));
        // CONCAT_WS over the renamed and retyped columns confirms the row's data survived the
        // alter.
        Assert.Equal("one 3.00 9000000000", Db.Scalar(db, "SELECT CONCAT_WS(' ', title, price, big) FROM items"));
    }

    [Fact]
    public void RemovedForeignKeyColumnDropsItsKeyAndTheColumn()
    {
        // The constraint has an explicit name, and removing its column must take the constraint
        // with it.
        string db = Db.Create("tdfkdrop", "CREATE TABLE depots (id INT PRIMARY KEY)",
            "CREATE TABLE racks (id INT PRIMARY KEY, depot_id INT, CONSTRAINT fk_racks_depot FOREIGN KEY (depot_id) REFERENCES depots(id))");
        OpenTables(db);
        var d = EditTable("racks");
        App.Press(At<Button>(Columns(d)[1], 0, 1));

        Assert.Equal(App.Tr("KEY_TABLE_ALTERED"), Save(d));
        Assert.Equal("id int(11) NO PRI -", ColumnsInDb(db, "racks"));
        // Counts every foreign key in the database. Zero means fk_racks_depot is gone, not just
        // the column.
        Assert.Equal(0L, Db.Scalar(db, "SELECT COUNT(*) FROM INFORMATION_SCHEMA.REFERENTIAL_CONSTRAINTS WHERE CONSTRAINT_SCHEMA = DATABASE()"));
    }

    [Fact]
    public void RemovedColumnAndItsIndexCardAreDroppedInOneSave()
    {
        // legacy is the only column of idx_legacy, so the column and its index card are removed in
        // the same save.
        string db = Db.Create("tdidxdrop", "CREATE TABLE items (id INT PRIMARY KEY, legacy INT, INDEX idx_legacy (legacy))");
        OpenTables(db);
        var d = EditTable("items");
        App.Press(At<Button>(Columns(d)[1], 0, 1));
        App.Press(At<Button>(Cards(d, Tabs + "IndexesTab/IndexesContainer").Single(), 0, 1));

        Assert.Equal(App.Tr("KEY_TABLE_ALTERED"), Save(d));
        Assert.True(Host.RunUntil(() => Host.Find<TableDesignerScreen>() == null && FindCard("items") != null));
        Assert.Equal("id int(11) NO PRI -", ColumnsInDb(db, "items"));
    }

    [Fact]
    public void UniqueColumnKeepsOneIndexWhenWidenedAndLosesItWhenUnticked()
    {
        string db = Db.Create("tdunique", "CREATE TABLE items (id INT PRIMARY KEY, code VARCHAR(20) UNIQUE)");
        // Counts unique index entries other than the primary key. One per unique column is
        // expected, so a second unique index would raise it to 2.
        const string uniques = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND NON_UNIQUE = 0 AND INDEX_NAME <> 'PRIMARY'";
        OpenTables(db);
        var d = EditTable("items");
        // Widens code from 20 to 40 with the unique toggle left on. The count must stay at 1.
        App.Type(At<LineEdit>(Columns(d)[1], 1, 1), "40");

        Assert.Equal(App.Tr("KEY_TABLE_ALTERED"), Save(d));
        Assert.Equal(1L, Db.Scalar(db, uniques));

        // The alert is closed and the test waits for the designer to close, the loader to hide and
        // the card to return before the table is opened again.
        App.CloseAlert();
        Assert.True(Host.RunUntil(() => Host.Find<TableDesignerScreen>() == null && !App.LoaderShown && FindCard("items") != null));
        d = EditTable("items");
        // Unticking unique must drop the index while keeping the widened varchar(40).
        At<CheckButton>(Columns(d)[1], 2, 2).ButtonPressed = false;

        Assert.Equal(App.Tr("KEY_TABLE_ALTERED"), Save(d));
        Assert.Equal("id int(11) NO PRI -; code varchar(40) YES NULL", ColumnsInDb(db, "items"));
        Assert.Equal(0L, Db.Scalar(db, uniques));
    }

    [Fact]
    public void TriggerThatUpdatesItsOwnTableInBackticksIsRefused()
    {
        string db = Db.Create("tdselftrg", "CREATE TABLE items (id INT PRIMARY KEY, hits INT)");
        OpenTables(db);
        var d = EditTable("items");
        App.Press(d.GetNode<Button>(Tabs + "TriggersTab/TriggersToolbar/BtnAddTrigger"));
        Assert.True(Host.RunUntil(() => Cards(d, Tabs + "TriggersTab/TriggersContainer").Count == 1 && !Host.Find<LoadingLayer>().Visible));
        var trigger = Cards(d, Tabs + "TriggersTab/TriggersContainer")[0];
        App.Type(At<LineEdit>(trigger, 0, 0), "trg_hits");
        // The body names its own table in backticks, and the designer refuses this with its own
        // message.
        trigger.GetChild(0).GetChild(0).GetChild<CodeEdit>(2).Text = "UPDATE `items` SET hits = hits + 1";

        Assert.Equal(App.Tr("KEY_MYSQL_TRIGGER_SELF_TABLE_UNSUPPORTED"), Save(d));
        // No trigger may exist afterwards, so the refusal happens before anything is sent to the
        // database.
        Assert.Equal(0L, Db.Scalar(db, "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TRIGGERS WHERE TRIGGER_SCHEMA = DATABASE()"));
    }

    [Fact]
    public void SavingWithoutATableNameShowsTheDesignersAlert()
    {
        OpenTables(Db.Create("tdname", Targets));
        App.Press(_hub.GetNode<Button>("VBoxContainer/HBoxContainer/BtnAdd"));
        var d = Designer();

        // With no table name, the designer's alert is returned instead of a save result.
        Assert.Equal(App.Tr("KEY_ENTER_TABLE_NAME"), Save(d));
        // The designer stays open, the same instance, after the validation alert.
        Assert.Same(d, Host.Find<TableDesignerScreen>());
    }
}
