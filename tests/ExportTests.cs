/*
 * Exports a database through the export screen as a user would, then checks the written script,
 * mostly by loading it into a fresh database with the mysql command-line client. The copy is
 * compared with the original through SHOW CREATE output and sorted row digests. ExportAlert starts
 * a logged-in session, opens the export screen from the hub, sets the file name and the four
 * options, presses export and answers the file dialog with a path. Export adds the check for the
 * success alert, while LoadCopy and ShowCreate talk to the server directly, outside the program.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;
using GodotHost;
using MySqlConnector;
using Xunit;

public class ExportTests : ProgramTest
{
    /// <summary>
    /// All form controls of the export screen are found under this path.
    /// </summary>
    private const string Form = "CenterContainer/PanelContainer/MarginContainer/VBoxContainer/";

    // "orders" sorts before the "people" it references; the procedure's body holds semicolons and its own
    // sql_mode, which must not reach the view's backslash.
    private static readonly string[] Shop =
    {
        "CREATE TABLE people (id INT PRIMARY KEY, name VARCHAR(100) NOT NULL, note TEXT NULL, born DATE NULL, seen DATETIME(3) NULL, photo BLOB NULL)",
        "CREATE TABLE orders (id INT AUTO_INCREMENT PRIMARY KEY, person_id INT NOT NULL, total DECIMAL(10,2), FOREIGN KEY (person_id) REFERENCES people(id))",
        @"INSERT INTO people VALUES (1, 'O''Brien', 'C:\\dir\\file ""quoted""\nnext line', '1990-05-17', '2024-01-02 03:04:05.250', X'00FF27'), (2, 'Ann', NULL, NULL, NULL, NULL)",
        "INSERT INTO orders (person_id, total) VALUES (1, 12.50), (2, 0.99), (1, 3)",
        "CREATE VIEW totals AS SELECT CONCAT(p.name, '\\\\') AS name, SUM(o.total) AS total FROM people p JOIN orders o ON o.person_id = p.id GROUP BY p.name",
        "SET sql_mode = CONCAT(@@sql_mode, ',NO_BACKSLASH_ESCAPES')",
        "CREATE PROCEDURE add_order(IN pid INT, IN amount DECIMAL(10,2)) BEGIN INSERT INTO orders (person_id, total) VALUES (pid, amount); SELECT COUNT(*) FROM orders; END",
    };

    [Fact]
    public void ExportEverythingLoadsBackWithTheMysqlClient()
    {
        string db = Db.Create("export", Shop);
        string file = Export(db, "everything.sql", true, true, true, true);

        string copy = LoadCopy(file);

        // Both tables must come back with identical definitions, including the foreign key and
        // AUTO_INCREMENT.
        foreach (string table in new[] { "people", "orders" })
            Assert.Equal(ShowCreate(db, "TABLE", table), ShowCreate(copy, "TABLE", table));
        // Each digest joins every row's columns with | and sorts the rows, so row order does not
        // matter. QUOTE keeps NULL apart from the text NULL, and HEX turns the blob into
        // comparable text. The view totals is included to show that it was recreated and still
        // computes the same rows.
        foreach (var (row, from) in new[] { ("id, name, QUOTE(note), QUOTE(born), QUOTE(seen), QUOTE(HEX(photo))", "people"), ("id, person_id, total", "orders"), ("name, total", "totals") })
        {
            string rows = $"SELECT GROUP_CONCAT(CONCAT_WS('|', {row}) ORDER BY CONCAT_WS('|', {row})) FROM {from}";
            Assert.Equal(Db.Scalar(db, rows), Db.Scalar(copy, rows));
        }
        // Pins the exact text: one literal backslash in C:\dir, the double quotes, and a real
        // newline.
        Assert.Equal("C:\\dir\\file \"quoted\"\nnext line", Db.Scalar(copy, "SELECT note FROM people WHERE id = 1"));
        Assert.Equal(ShowCreate(db, "PROCEDURE", "add_order"), ShowCreate(copy, "PROCEDURE", "add_order"));
        // The procedure must also run in the copy: three loaded orders plus one inserted make
        // four.
        Db.Exec(copy, "CALL add_order(2, 5)");
        Assert.Equal(4L, Db.Scalar(copy, "SELECT COUNT(*) FROM orders"));
    }

    [Fact]
    public void TriggersTinyintValuesAndZeroDatesLoadBack()
    {
        // The trigger would change the rows if it were created before they load.
        string db = Db.Create("export", "CREATE TABLE flags (id INT PRIMARY KEY, flag TINYINT(1), day DATE, changes INT NOT NULL DEFAULT 0)",
            "INSERT INTO flags (id, flag, day) VALUES (1, 1, '2024-02-03'), (2, 0, '0000-00-00'), (3, 7, NULL), (4, NULL, NULL)",
            "CREATE TRIGGER flags_changes BEFORE INSERT ON flags FOR EACH ROW SET NEW.changes = NEW.changes + 1");
        // Structure and data only; the trigger is expected to be written with the structure.
        string copy = LoadCopy(Export(db, "flags.sql", true, true, false, false));

        string rows = "SELECT GROUP_CONCAT(CONCAT_WS('|', id, QUOTE(flag), QUOTE(day), changes) ORDER BY id) FROM flags";
        // changes is 0 in every row, so the trigger did not fire while the rows loaded. The
        // TINYINT(1) value 7 comes back as 7, not as 1, and the zero date stays '0000-00-00'.
        Assert.Equal("1|'1'|'2024-02-03'|0,2|'0'|'0000-00-00'|0,3|'7'|NULL|0,4|NULL|NULL|0", Db.Scalar(copy, rows));
        Assert.Equal(ShowCreate(db, "TRIGGER", "flags_changes"), ShowCreate(copy, "TRIGGER", "flags_changes"));
    }

    [Fact]
    public void StructureOnlyWritesNoInsert()
    {
        // With only structure selected the script has table definitions but no rows, and no view
        // because the views option is off.
        string script = File.ReadAllText(Export(Db.Create("export", Shop), "structure.sql", true, false, false, false));

        Assert.Contains("CREATE TABLE `orders`", script);
        Assert.DoesNotContain("INSERT", script);
        Assert.DoesNotContain("VIEW", script);
    }

    [Fact]
    public void DataOnlyWritesNoCreateTableAndAnEmptyNameGetsTheDefault()
    {
        string db = Db.Create("export", Shop);
        // An empty name lets the screen propose its default, db_export.sql, while the script is
        // still written to the path chosen in the dialog.
        string script = File.ReadAllText(Export(db, "", false, true, false, false));

        Assert.Equal(db + "_export.sql", Host.Find<FileDialog>().CurrentFile);
        // Pins the row format: backtick-quoted column list, unquoted NULLs and one statement per
        // row ending with a semicolon.
        Assert.Contains("INSERT INTO `people` (`id`, `name`, `note`, `born`, `seen`, `photo`) VALUES (2, 'Ann', NULL, NULL, NULL, NULL);", script);
        Assert.DoesNotContain("CREATE TABLE", script);
        Assert.DoesNotContain("PROCEDURE", script);
    }

    [Fact]
    public void AnUnwritablePathShowsTheExportError()
    {
        // Choosing a path in a directory that does not exist must end in the export error alert,
        // not in success.
        string alert = ExportAlert(Db.Create("export", Shop), "x.sql", "/nonexistent-dir/x.sql", true, true, true, true);
        Assert.Equal(App.Tr("KEY_ERR_EXPORT"), alert);
    }

    /// <summary>Exports through the hub and the export screen, as a user; returns the script's path.</summary>
    private static string Export(string db, string fileName, bool structure, bool data, bool procedures, bool views)
    {
        // The script goes to this temp path whatever name was typed; the typed name only sets what
        // the dialog proposes.
        string path = Path.Combine(Path.GetTempPath(), db + ".sql");
        string alert = ExportAlert(db, fileName, path, structure, data, procedures, views);
        Assert.Equal(App.Tr("KEY_EXPORT_SUCCESS"), alert);
        return path;
    }

    private static string ExportAlert(string db, string fileName, string path, bool structure, bool data, bool procedures, bool views)
    {
        App.StartLoggedIn(Backend.NewUser());
        var screen = Hub.OpenDatabaseCard<DatabaseExportScreen>(Db.Connection("local"), db, "Export");
        Host.Frame();
        App.Type(screen.GetNode<LineEdit>(Form + "FileName"), fileName);
        screen.GetNode<CheckButton>(Form + "OptionsGrid/StructureOption/Structure").ButtonPressed = structure;
        screen.GetNode<CheckButton>(Form + "OptionsGrid/DataOption/Data").ButtonPressed = data;
        screen.GetNode<CheckButton>(Form + "OptionsGrid/ProceduresOption/Procedures").ButtonPressed = procedures;
        screen.GetNode<CheckButton>(Form + "OptionsGrid/ViewsOption/Views").ButtonPressed = views;
        App.Press(screen.GetNode<Button>(Form + "ExportButton"));

        var dialog = Host.Find<FileDialog>();
        // The typed name must reach the dialog as its proposed file; an empty name is checked by
        // the caller instead.
        if (fileName != "") Assert.Equal(fileName, dialog.CurrentFile);
        dialog.EmitSignal(FileDialog.SignalName.FileSelected, path);
        // Returns whatever alert appears, so callers can assert either success or an error.
        return App.WaitAlert();
    }

    /// <summary>Loads the script into a fresh database with the mysql client; returns the database.</summary>
    private static string LoadCopy(string file)
    {
        string copy = Db.Create("exportcopy");
        // bash handles the < redirection that feeds the script to mysql; standard error is kept
        // for the assertion message.
        var mysql = Process.Start(new ProcessStartInfo("bash", new[] { "-c", $"mysql -h{Db.Host} -u{Db.User} -p{Db.Password} {copy} < {file}" }) { RedirectStandardError = true });
        string errors = mysql.StandardError.ReadToEnd();
        mysql.WaitForExit();
        // A non-zero exit fails with mysql's own error text, such as the first statement it could
        // not run.
        Assert.True(mysql.ExitCode == 0, errors);
        return copy;
    }

    private static string ShowCreate(string db, string kind, string name)
    {
        // Opens its own connection to the named database, independent of the program under test.
        using var connection = new MySqlConnection($"Server={Db.Host};Port={Db.Port};User ID={Db.User};Password={Db.Password};Database={db}");
        connection.Open();
        using var reader = new MySqlCommand($"SHOW CREATE {kind} `{name}`", connection).ExecuteReader();
        reader.Read();
        // SHOW CREATE TABLE puts the definition in column 1, while PROCEDURE and TRIGGER put it in
        // column 2, after the name and the sql_mode.
        return reader.GetString(kind == "TABLE" ? 1 : 2);
    }
}
