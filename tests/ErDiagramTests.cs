// The ER diagram of a database, opened from its menu: tables and foreign keys, inferred
// relations, hiding isolated tables, the PDF export, and a database the user cannot read.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;
using GodotHost;
using Xunit;

/// <summary>
/// Each test drives the running program like a user through App, Hub and Host, and builds its own
/// database with Db.Create, so the tests do not share tables.
/// </summary>
public class ErDiagramTests : ProgramTest
{
    /// <summary>
    /// The toolbar buttons are all found relative to this path, so a change to the screen's layout
    /// breaks every button lookup at once.
    /// </summary>
    private const string Toolbar = "VBoxContainer/PanelContainer/HBoxContainer/";

    // customer ← orders by a foreign key, invoice only by its column customer_id, settings alone.
    private static string Shop() => Db.Create("er",
        "CREATE TABLE customer (id INT PRIMARY KEY, name VARCHAR(40))",
        "CREATE TABLE orders (id INT PRIMARY KEY, customer_id INT, FOREIGN KEY (customer_id) REFERENCES customer(id))",
        "CREATE TABLE invoice (id INT PRIMARY KEY, customer_id INT)",
        "CREATE TABLE settings (k VARCHAR(20) PRIMARY KEY, v TEXT)");

    /// <summary>
    /// Reads all of standard output before waiting for exit, so a tool that writes a lot cannot
    /// stall on a full pipe. A non-zero exit code fails the test, including when the tool fails on
    /// its input.
    /// </summary>
    private static string Run(string file, string args)
    {
        var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true });
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    [Fact]
    public void DiagramTryRelateHideIsolatedAndExportPdf()
    {
        string db = Shop();
        App.StartLoggedIn(Backend.NewUser());
        var er = Hub.OpenDatabaseCard<ERVisualizerScreen>(Db.Connection("Local"), db, "KEY_ER_DIAGRAM");
        var graph = er.GetNode<GraphEdit>("VBoxContainer/GraphEdit");
        // Waits until the declared foreign key has been drawn and the loading layer is hidden, so
        // the graph is complete before it is inspected.
        Assert.True(Host.RunUntil(() => graph.GetConnectionList().Count > 0 && !Host.Find<LoadingLayer>().Visible), App.Alert());
        // Maps each table name to its node's Name, since connections refer to nodes by Name and
        // not by title; a title such as db.customer splits to customer.
        var nodes = graph.GetChildren().OfType<GraphNode>().ToDictionary(n => n.Title.Split('.')[1], n => n.Name.ToString());
        Assert.Equal(new[] { "customer", "invoice", "orders", "settings" }, nodes.Keys.OrderBy(k => k));
        // Sorting the "from>to" pairs makes the comparison independent of the order GraphEdit
        // keeps its connections in.
        string Links() => string.Join(" ", graph.GetConnectionList().Select(c => c["from_node"] + ">" + c["to_node"]).OrderBy(s => s));
        // At first only the declared key is drawn; invoice has no link because its customer_id
        // column has no foreign key.
        Assert.Equal(nodes["orders"] + ">" + nodes["customer"], Links());

        App.Press(er.GetNode<Button>(Toolbar + "BtnSmartJoin"));
        // Smart join infers exactly one relation, from invoice.customer_id, and the alert shows
        // that count in the translated text.
        Assert.Equal(string.Format(App.Tr("KEY_RELATIONS_FOUND_COUNT"), 1), App.WaitAlert());
        App.CloseAlert();
        Assert.Contains(nodes["invoice"] + ">" + nodes["customer"], Links());
        // The inferred link is added beside the declared one, giving two connections and no
        // duplicate.
        Assert.Equal(2, graph.GetConnectionList().Count);

        var settings = graph.GetNode<GraphNode>(nodes["settings"]);
        App.Press(er.GetNode<Button>(Toolbar + "BtnHideIsolated"));
        // Only settings has no connection, so it alone is hidden; invoice stays visible because of
        // its inferred link.
        Assert.False(settings.Visible);
        Assert.True(graph.GetNode<GraphNode>(nodes["invoice"]).Visible);
        // A second press toggles hiding off again.
        App.Press(er.GetNode<Button>(Toolbar + "BtnHideIsolated"));
        Assert.True(settings.Visible);

        // A fresh subdirectory holds only this PDF, so the png lookup below can expect exactly one
        // file.
        string pdf = Path.Combine(Directory.CreateTempSubdirectory("er-pdf-").FullName, "diagram.pdf");
        App.Press(er.GetNode<Button>(Toolbar + "BtnExportPdf"));
        // Emitting FileSelected stands in for choosing the path in the dialog; one frame then
        // passes before the file is read.
        Host.Find<FileDialog>().EmitSignal(FileDialog.SignalName.FileSelected, pdf);
        Host.Frame();
        // Renders only page 1 at 20 dpi to a png next to the PDF, proving the file opens as a PDF
        // and is not empty.
        Run("pdftoppm", $"-png -r 20 -f 1 -l 1 \"{pdf}\" \"{pdf}\"");
        Assert.True(new FileInfo(Directory.GetFiles(Path.GetDirectoryName(pdf), "*.png").Single()).Length > 0);
        // The dash makes pdftotext print to standard output; the text must name every table and
        // both relations as db.table.column -> db.table.column.
        string text = Run("pdftotext", $"\"{pdf}\" -");
        foreach (string table in new[] { "customer", "invoice", "orders", "settings" }) Assert.Contains($"{db}.{table}", text);
        Assert.Contains($"{db}.orders.customer_id -> {db}.customer.id", text);
        Assert.Contains($"{db}.invoice.customer_id -> {db}.customer.id", text);
    }

    [Fact]
    public void ADatabaseTheUserCannotReadShowsTheLoadError()
    {
        string db = Db.Create("er", "CREATE TABLE t (id INT PRIMARY KEY)");
        // A random eight-character suffix keeps the user name unique on the shared server.
        string user = "er" + Guid.NewGuid().ToString("N")[..8];
        // The user may only read this one database, so the connection can list it.
        Db.Exec(null, $"CREATE USER '{user}'@'localhost' IDENTIFIED BY 'pw'", $"GRANT SELECT ON `{db}`.* TO '{user}'@'localhost'");
        try
        {
            App.StartLoggedIn(Backend.NewUser());
            var connection = Db.Connection("Limited");
            connection["user"] = user;
            connection["password"] = "pw";
            Hub.OpenDatabase(connection, db);
            // The rights go after the databases were listed.
            Db.Exec(null, $"REVOKE ALL PRIVILEGES ON `{db}`.* FROM '{user}'@'localhost'");
            // The schema load now fails, because the rights were revoked after the database list
            // was shown.
            Hub.Tap(App.Tr("KEY_ER_DIAGRAM"));

            Assert.Equal(App.Tr("KEY_ERROR_LOAD_SCHEMA"), App.WaitAlert());
            // The graph stays empty when the load fails.
            Assert.Empty(Host.Find<ERVisualizerScreen>().GetNode("VBoxContainer/GraphEdit").GetChildren().OfType<GraphNode>());
        }
        finally
        {
            // The user is dropped even when an assertion above fails, so no account is left on the
            // server.
            Db.Exec(null, $"DROP USER '{user}'@'localhost'");
        }
    }
}
