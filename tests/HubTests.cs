// The hub after login: saved connections, the connection form (test, SSH tunnel, save, edit, delete),
// and browsing a server's databases, a database's menu and its objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Godot;
using GodotHost;
using Xunit;

public class HubTests : ProgramTest
{
    private const string Form = "CenterContainer/PanelContainer/VBoxContainer/";

    /// <summary>
    /// Reads the names on the child cards in the order shown, which is how the tests follow
    /// databases, the menu and objects.
    /// </summary>
    private static List<string> ChildNames() =>
        Hub.Cards<ChildCard>().Select(c => c.GetNode<Label>("MarginContainer/VBoxContainer/HBoxContainer/Name").Text).ToList();
    private static LineEdit Field(ConnectionScreen form, string path) => form.GetNode<LineEdit>(Form + path);

    /// <summary>The hub's add button: a new ConnectionScreen.</summary>
    private static ConnectionScreen OpenNewForm()
    {
        App.Press(Hub.Screen.GetNode<Button>("VBoxContainer/HBoxContainer/BtnAdd"));
        // One frame lets the new screen enter the tree before it is looked up.
        Host.Frame();
        return Host.Find<ConnectionScreen>();
    }

    /// <summary>Fills the form for the local MariaDB: driver MySQL (id 2), name, host, user, password.</summary>
    private static void Fill(ConnectionScreen form, string name, string password)
    {
        var driver = form.GetNode<OptionButton>(Form + "DriverContainer/Driver");
        driver.Select(1);
        // OptionButton.Select does not emit ItemSelected, so the signal is sent by hand to make
        // the form react as it would to a user's choice.
        driver.EmitSignal(OptionButton.SignalName.ItemSelected, 1L);
        App.Type(Field(form, "NameContainer/Name"), name);
        App.Type(Field(form, "HBoxContainer/HostContainer/Host"), Db.Host);
        App.Type(Field(form, "UserContainer/User"), Db.User);
        App.Type(Field(form, "PasswordContainer/ConnectionPassword/Password"), password);
    }

    private static void UseSsh(ConnectionScreen form, string password)
    {
        form.GetNode<CheckButton>(Form + "HBoxContainer4/HBoxContainer2/UseSsh").ButtonPressed = true;
        App.Type(Field(form, "VBoxContainer2/HBoxContainer/SshHostContainer/SshHost"), "127.0.0.1");
        App.Type(Field(form, "VBoxContainer2/HBoxContainer/SshPortContainer/SshPort"), "2222");
        App.Type(Field(form, "VBoxContainer2/SshUserContainer/SshUser"), "tunnel");
        App.Type(Field(form, "VBoxContainer2/SshPasswordContainer/SshPassword/SshPassword"), password);
    }

    private static string Press(ConnectionScreen form, string button)
    {
        App.Press(form.GetNode<Button>(Form + "ButtonsHBox/" + button));
        // Saving leaves the form, so no alert is taken for it; callers that expect one read it
        // themselves, as the plan-limit test does.
        return button == "BtnSave" ? "" : App.TakeAlert();
    }

    private static void Save(ConnectionScreen form)
    {
        Press(form, "BtnSave");
        // Waits until the form has been freed and a card is back in the hub.
        Assert.True(Host.RunUntil(() => !GodotObject.IsInstanceValid(form) && Hub.Cards<ConnectionCard>().Count > 0));
    }

    private static void Back()
    {
        // One frame after going back lets the previous screen show again before it is inspected.
        Host.GoBack();
        Host.Frame();
    }

    private static string SavedConnections() =>
        File.ReadAllText(Path.Combine(StandInEngine.UserDir, $"connections_user_{SessionManager.Instance.CurrentUserId}.json"));

    [Fact]
    public void AddTestSaveEditAndDeleteAConnection()
    {
        App.StartLoggedIn(Backend.NewUser());
        Assert.Empty(Hub.Cards<ConnectionCard>());

        var form = OpenNewForm();
        Fill(form, "Local", "wrong-password");
        // A wrong password gets the same alert as a network failure.
        Assert.Equal(App.Tr("KEY_CHECK_INTERNET_CONNECTION"), Press(form, "BtnTest"));
        App.Type(Field(form, "PasswordContainer/ConnectionPassword/Password"), Db.Password);
        Assert.Equal(App.Tr("KEY_CONNECTION_SUCCESS"), Press(form, "BtnTest"));
        Save(form);
        var card = Assert.Single(Hub.Cards<ConnectionCard>());
        Assert.Equal("Local", card.GetNode<Label>("MarginContainer/VBoxContainer/HBoxContainer/NameLabel").Text);

        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);
        string Listed() => http.GetStringAsync("https://app-backend.example/api/connections").Result;
        // Queries the backend directly with the session's token, so the saved connection is
        // checked on the server and not just on screen.
        Assert.Equal("Local", JsonDocument.Parse(Listed()).RootElement.EnumerateArray().Single().GetProperty("connection_name").GetString());

        App.Press(card.GetNode<Button>("MarginContainer/VBoxContainer/HBoxContainer2/BtnEdit"));
        Host.Frame();
        form = Host.Find<ConnectionScreen>();
        // The edit form comes back with the stored password already filled in.
        Assert.Equal(Db.Password, Field(form, "PasswordContainer/ConnectionPassword/Password").Text);
        App.Type(Field(form, "NameContainer/Name"), "Local renamed");
        Save(form);
        card = Assert.Single(Hub.Cards<ConnectionCard>());
        Assert.Equal("Local renamed", card.GetNode<Label>("MarginContainer/VBoxContainer/HBoxContainer/NameLabel").Text);
        // Renaming updates the one backend entry instead of adding a second.
        Assert.Equal("Local renamed", JsonDocument.Parse(Listed()).RootElement.EnumerateArray().Single().GetProperty("connection_name").GetString());

        App.Press(card.GetNode<Button>("MarginContainer/VBoxContainer/HBoxContainer2/BtnDelete"));
        Host.Frame(2);
        var popup = Host.Find<SafeDeletePopup>();
        const string Popup = "CenterContainer/PanelContainer/MarginContainer/VBoxContainer/";
        // Deletion needs the connection's name typed into the confirmation field before the delete
        // button acts.
        App.Type(popup.GetNode<LineEdit>(Popup + "TxtConfirm"), "Local renamed");
        App.Press(popup.GetNode<Button>(Popup + "HBoxContainer/BtnDelete"));
        Host.Frame(2);
        Assert.Empty(Hub.Cards<ConnectionCard>());
        // After deletion the local file holds an empty list.
        Assert.Equal("[]", SavedConnections());
    }

    [Fact]
    public void TestWithAnEmptyHostAsksForTheRequiredFields()
    {
        App.StartLoggedIn(Backend.NewUser());
        var form = OpenNewForm();
        Fill(form, "No host", Db.Password);
        App.Type(Field(form, "HBoxContainer/HostContainer/Host"), "");
        // An empty host is refused before any connection attempt.
        Assert.Equal(App.Tr("KEY_CONNECTION_REQUIRED_FIELDS"), Press(form, "BtnTest"));
    }

    [Fact]
    public void ConnectListsDatabasesThenTheMenuAndEachCategorysObjects()
    {
        // One object of each kind, so each category should list exactly one name.
        string db = Db.Create("hub",
            "CREATE TABLE items (id INT)", "CREATE VIEW item_view AS SELECT id FROM items",
            "CREATE PROCEDURE list_items() SELECT id FROM items", "CREATE FUNCTION one() RETURNS INT RETURN 1");
        App.StartLoggedIn(Backend.NewUser());
        var form = OpenNewForm();
        Fill(form, "Local", Db.Password);
        Save(form);

        App.Press(Hub.Cards<ConnectionCard>()[0].GetNode<Button>("MarginContainer/VBoxContainer/HBoxContainer2/BtnConnect"));
        Assert.True(Host.RunUntil(() => ChildNames().Contains(db)));
        Hub.Tap(db);
        // A database's menu has eight entries.
        Assert.Equal(8, ChildNames().Count);

        foreach (var (category, objectName) in new[] { ("KEY_TABLES", "items"), ("KEY_VIEWS", "item_view"), ("KEY_PROCEDURES", "list_items"), ("KEY_FUNCTIONS", "one") })
        {
            Hub.Tap(App.Tr(category));
            // The failure message shows which category was open and which names it listed.
            Assert.True(Host.RunUntil(() => ChildNames().SequenceEqual(new[] { objectName })), category + ": " + string.Join(",", ChildNames()));
            Back();
            // Going back returns to the same eight-entry menu.
            Assert.Equal(8, ChildNames().Count);
        }

        // Going back twice passes through the database list and then to the connection list.
        Back();
        Assert.Contains(db, ChildNames());
        Back();
        Assert.Single(Hub.Cards<ConnectionCard>());
    }

    [Fact]
    public void AFourthConnectionOnTheFreePlanShowsTheBackendsMessageAndTheStore()
    {
        App.StartLoggedIn(Backend.NewUser());
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);
        // Three connections are made directly on the backend, so the form's save is the fourth.
        foreach (string name in new[] { "One", "Two", "Three" })
            http.PostAsync("https://app-backend.example/api/connectioncreate",
                new StringContent(JsonSerializer.Serialize(new { connection_name = name, device = "test" }), System.Text.Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

        var form = OpenNewForm();
        Fill(form, "Four", Db.Password);
        Press(form, "BtnSave");
        // The plan-limit text comes from the backend unchanged, not from a translation key, and
        // the store opens afterwards.
        Assert.Equal("Your plan allows 3 connections. Upgrade your plan to add more.", App.WaitAlert());
        Assert.True(Host.RunUntil(() => App.Scene is StoreScreen));
    }

    [Fact]
    public void SshNeedsTheMediumPlanReportsATunnelFailureThenTestsAndConnectsThroughTheTunnel()
    {
        var free = Backend.NewUser();
        App.StartLoggedIn(free);
        var form = OpenNewForm();
        form.GetNode<CheckButton>(Form + "HBoxContainer4/HBoxContainer2/UseSsh").ButtonPressed = true;
        Host.Frame();
        // On the free plan, turning SSH on opens the store and switches the option back off.
        Assert.True(Host.Find<StoreScreen>()?.IsVisibleInTree());
        Assert.False(form.GetNode<CheckButton>(Form + "HBoxContainer4/HBoxContainer2/UseSsh").ButtonPressed);
        Back();
        // Going back from the store returns to the same form instance, still visible.
        Assert.Same(form, Host.Find<ConnectionScreen>());
        Assert.True(form.IsVisibleInTree());

        var medium = Backend.NewUser("medium");
        App.StartLoggedIn(medium);
        form = OpenNewForm();
        Fill(form, "Tunnel", Db.Password);
        UseSsh(form, "wrong-password");
        Assert.Equal(App.Tr("KEY_CHECK_INTERNET_CONNECTION"), Press(form, "BtnTest"));
        int userId = SessionManager.Instance.CurrentUserId;
        // A failed tunnel is also reported to the backend. The user_id must be numeric before
        // GetInt32, so reports without an id are skipped, and the subject and the screen in the
        // context must match.
        Assert.True(Host.RunUntil(() => Backend.Get("reports").EnumerateArray().Any(r =>
            r.GetProperty("user_id").ValueKind == JsonValueKind.Number && r.GetProperty("user_id").GetInt32() == userId
            && r.GetProperty("subject").GetString().EndsWith(" SSH PC Exception: InvalidOperationException")
            && r.GetProperty("context").GetProperty("screen").GetString() == "ConnectionScreen")));

        App.Type(Field(form, "VBoxContainer2/SshPasswordContainer/SshPassword/SshPassword"), "tunnel");
        // The tunnel account's correct password succeeds, and the host key is stored in
        // ssh_known_hosts.
        Assert.Equal(App.Tr("KEY_CONNECTION_SUCCESS"), Press(form, "BtnTest"));
        string knownHosts = Path.Combine(StandInEngine.UserDir, "ssh_known_hosts"), pinned = File.ReadAllText(knownHosts);
        // With the stored key text altered, the test fails, so a host key that differs from the
        // stored one is refused. The file is restored before saving.
        File.WriteAllText(knownHosts, pinned.Replace(" AAAA", " BBBB"));
        Assert.Equal(App.Tr("KEY_CHECK_INTERNET_CONNECTION"), Press(form, "BtnTest"));
        File.WriteAllText(knownHosts, pinned);
        Save(form);
        App.Press(Hub.Cards<ConnectionCard>()[0].GetNode<Button>("MarginContainer/VBoxContainer/HBoxContainer2/BtnConnect"));
        // Connecting through the tunnel lists the server's databases, including
        // information_schema.
        Assert.True(Host.RunUntil(() => ChildNames().Contains("information_schema")));
    }
}
