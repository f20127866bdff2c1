// The same account on two devices: device A saves a connection, device B (a fresh user:// on a new start) sees it in
// the backend's list and imports its credentials from A's open connection screen, added to the same run.
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Godot;
using GodotHost;
using Xunit;

public class ConnectionSyncTests : ProgramTest
{
    /// <summary>
    /// Path prefixes for the hub, its card list, the connection form and a card's buttons. Device
    /// is the device label a card shows for the connection device A saved.
    /// </summary>
    private const string Hub = "VBoxContainer/HBoxContainer/";
    private const string Cards = "VBoxContainer/ScrollContainer/VBoxContainer/CardsContainer";
    private const string Form = "CenterContainer/PanelContainer/VBoxContainer/";
    private const string CardButtons = "MarginContainer/VBoxContainer/HBoxContainer2/";
    private const string Device = "Linux GenericDevice";

    [Fact]
    public void AConnectionFromAnotherDeviceIsListedAndDeletingItFreesItsSlot()
    {
        var user = Backend.NewUser();
        SaveOnDeviceA(user, "shared");
        var hub = App.StartLoggedIn(user);

        // On device B the connection is listed but not configured, so Connect is disabled and the
        // host is blank.
        var card = WaitCard(hub, "shared");
        Assert.True(card.GetNode<Button>(CardButtons + "BtnConnect").Disabled);
        Assert.Equal("", card.GetNode<Label>("MarginContainer/VBoxContainer/GridContainer/HostValue").Text);
        Assert.Equal(Device, card.GetNode<Label>("MarginContainer/VBoxContainer/HBoxContainer3/DeviceValue").Text);

        App.Press(card.GetNode<Button>(CardButtons + "BtnDelete"));
        // Two frames let the delete popup appear before it is searched for.
        Host.Frame(2);
        var popup = Host.Find<SafeDeletePopup>();
        // Deletion is confirmed by typing the connection's name.
        App.Type(popup.GetNode<LineEdit>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/TxtConfirm"), "shared");
        App.Press(popup.GetNode<Button>("CenterContainer/PanelContainer/MarginContainer/VBoxContainer/HBoxContainer/BtnDelete"));

        // Deletion is checked on the backend first. After 30 more frames, no card may be left in
        // the hub.
        Assert.True(Host.RunUntil(() => BackendList().Count == 0, 10));
        Host.Frame(30);
        Assert.Empty(ConnectionCards(hub));
    }

    [Fact]
    public void ImportFillsTheFormFromTheDeviceThatHasItAndASecondRequestCanBeCancelled()
    {
        var user = Backend.NewUser();
        var savedOnA = SaveOnDeviceA(user, "shared");
        var hub = App.StartLoggedIn(user);
        App.Press(WaitCard(hub, "shared").GetNode<Button>(CardButtons + "BtnEdit"));
        Host.Frame(2);
        var b = Host.Find<ConnectionScreen>();
        var import = b.GetNode<Button>(Form + "ImportButtonsHBox/BtnImportConnection");
        // An unconfigured connection opened on B shows how to import it.
        Assert.True(b.GetNode<Label>(Form + "LblImportInstructions").Visible);

        // Device A has the connection open.
        var a = GD.Load<PackedScene>("res://ConnectionScreen.tscn").Instantiate<ConnectionScreen>();
        // The screen is added to the root beside B, and SetEditData gives it the record exactly as
        // SaveOnDeviceA read it back.
        App.Tree.Root.AddChild(a);
        a.SetEditData(savedOnA);
        var approval = a.GetNode<HBoxContainer>(Form + "ImportApprovalHBox");

        App.Press(import);
        // The import button stays disabled while B waits, and A's approval row appears once the
        // request reaches it.
        Assert.True(import.Disabled);
        Assert.True(Host.RunUntil(() => approval.Visible, 10));
        App.Press(a.GetNode<Button>(Form + "ImportApprovalHBox/BtnAcceptImport"));
        // Accepting on A fills B's form. The test waits for the password, then checks the host and
        // user.
        Assert.True(Host.RunUntil(() => b.GetNode<LineEdit>(Form + "PasswordContainer/ConnectionPassword/Password").Text == Db.Password, 10));
        Assert.Equal(Db.Host, b.GetNode<LineEdit>(Form + "HBoxContainer/HostContainer/Host").Text);
        Assert.Equal(Db.User, b.GetNode<LineEdit>(Form + "UserContainer/User").Text);

        App.Press(b.GetNode<Button>(Form + "ButtonsHBox/BtnSave"));
        Assert.True(Host.RunUntil(() => !GodotObject.IsInstanceValid(b), 10));
        var card = WaitCard(hub, "shared");
        // Saving the import keeps a single card for this name rather than adding a second one.
        Assert.Single(ConnectionCards(hub));
        App.Press(card.GetNode<Button>(CardButtons + "BtnConnect"));
        // Connecting lists the server's information_schema database as a child card, which shows
        // that the imported credentials work.
        Assert.True(Host.RunUntil(() => hub.GetNode<Node>(Cards).GetChildren().OfType<ChildCard>()
            .Any(c => c.GetNode<Label>("MarginContainer/VBoxContainer/HBoxContainer/Name").Text == "information_schema"), 15), App.Alert());

        // A second request (from another device's screen) that A, still open, cancels: it stops waiting and can ask again.
        var other = GD.Load<PackedScene>("res://ConnectionScreen.tscn").Instantiate<ConnectionScreen>();
        App.Tree.Root.AddChild(other);
        // Setting configured to False with A's server_connection_id makes this screen ask for the
        // same connection, so its request reaches A, which is still open.
        other.SetEditData(new Dictionary<string, string> { ["configured"] = "False", ["name"] = "shared", ["server_connection_id"] = savedOnA["server_connection_id"] });
        var otherImport = other.GetNode<Button>(Form + "ImportButtonsHBox/BtnImportConnection");
        App.Press(otherImport);
        Assert.True(Host.RunUntil(() => approval.Visible, 10));
        var cancel = a.GetNode<Button>(Form + "ImportApprovalHBox/BtnCancelImport");
        Assert.False(cancel.Disabled);
        App.Press(cancel);
        // After A cancels, the requesting screen's import button is enabled again.
        Assert.True(Host.RunUntil(() => !otherImport.Disabled, 10));
    }

    /// <summary>Device A: a fresh start that saves a MySQL connection to the local MariaDB; returns it as saved there.</summary>
    private static Dictionary<string, string> SaveOnDeviceA(User user, string name)
    {
        var hub = App.StartLoggedIn(user);
        App.Press(hub.GetNode<Button>(Hub + "BtnAdd"));
        Host.Frame(2);
        var form = Host.Find<ConnectionScreen>();
        var driver = form.GetNode<OptionButton>(Form + "DriverContainer/Driver");
        // Godot's OptionButton.Select does not emit ItemSelected, so the signal is sent by hand to
        // make the form react. The index is passed as a long because Godot carries it as a 64-bit
        // integer.
        driver.Select(1);
        driver.EmitSignal(OptionButton.SignalName.ItemSelected, 1L);
        App.Type(form.GetNode<LineEdit>(Form + "NameContainer/Name"), name);
        App.Type(form.GetNode<LineEdit>(Form + "HBoxContainer/HostContainer/Host"), Db.Host);
        App.Type(form.GetNode<LineEdit>(Form + "UserContainer/User"), Db.User);
        App.Type(form.GetNode<LineEdit>(Form + "PasswordContainer/ConnectionPassword/Password"), Db.Password);
        App.Press(form.GetNode<Button>(Form + "ButtonsHBox/BtnSave"));
        // The form frees itself once saved, and any alert becomes the failure message.
        Assert.True(Host.RunUntil(() => !GodotObject.IsInstanceValid(form), 10), App.Alert());

        using var file = Godot.FileAccess.Open(SessionManager.Instance.GetConnectionsPath(), Godot.FileAccess.ModeFlags.Read);
        // Single requires exactly one connection in the local file. The record carries the
        // server_connection_id that the import test reuses.
        return JsonSerializer.Deserialize<List<Dictionary<string, string>>>(file.GetAsText()).Single();
    }

    private static List<ConnectionCard> ConnectionCards(MainScreen hub) =>
        hub.GetNode<Node>(Cards).GetChildren().OfType<ConnectionCard>().Where(c => !c.IsQueuedForDeletion()).ToList();

    private static ConnectionCard WaitCard(MainScreen hub, string name)
    {
        // Cards are matched by their name label. The lookup runs again after the wait, because the
        // predicate only tests whether a card exists.
        ConnectionCard Card() => ConnectionCards(hub).FirstOrDefault(c => c.GetNode<Label>("MarginContainer/VBoxContainer/HBoxContainer/NameLabel").Text == name);
        Assert.True(Host.RunUntil(() => Card() != null, 10));
        return Card();
    }

    /// <summary>The backend's list of the signed-in account's connections.</summary>
    private static List<JsonElement> BackendList()
    {
        using var http = new HttpClient();
        // The request is sent with the token of the latest login, so it lists that account's
        // connections.
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);
        return JsonDocument.Parse(http.GetStringAsync("https://app-backend.example/api/connections").Result).RootElement.EnumerateArray().ToList();
    }
}
