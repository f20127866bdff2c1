// What the tests share: the program running on the engine stand-in, a user on the backend stand-in
// (its /test/ routes), and the local MariaDB that stubs/setup.sh starts.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Godot;
using GodotHost;
using MySqlConnector;

public abstract class ProgramTest : IDisposable
{
    public virtual void Dispose()
    {
        Host.Stop();
        App.ForgetSession();
    }
}

public static class App
{
    public const string LoginPath = "ScrollContainer/CenterContainer/PanelContainer/VBoxContainer/";

    public static SceneTree Tree => (SceneTree)Engine.GetMainLoop();
    public static Node Scene => Tree.CurrentScene;

    /// <summary>The running program's node at an absolute or scene-relative path (created if its scene would hold it).</summary>
    public static T Node<T>(Node from, string path) where T : Node => from.GetNode<T>(path);

    public static void Press(BaseButton button) => button.EmitSignal(BaseButton.SignalName.Pressed);

    public static void Type(LineEdit edit, string text)
    {
        edit.Text = text;
        edit.EmitSignal(LineEdit.SignalName.TextChanged, text);
    }

    /// <summary>The message of the alert on screen ("" when none is shown).</summary>
    public static string Alert()
    {
        var layer = Host.Find<AlertLayer>();
        var modal = layer.GetNode<CenterContainer>("CenterContainer");
        return modal.Visible ? layer.GetNode<Label>("CenterContainer/PanelContainer/VBoxContainer/ScrollContainer/Message").Text : "";
    }

    /// <summary>Closes the alert on screen, as its OK button does.</summary>
    public static void CloseAlert()
    {
        Press(Host.Find<AlertLayer>().GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/BtnOk"));
        Host.Frame();
    }

    public static string Tr(string key) => TranslationServer.Translate(key);

    /// <summary>Presses the hub's header button whose text is the key's (Account, Store, Contact) and returns the screen it shows.</summary>
    public static T OpenFromHub<T>(MainScreen hub, string textKey) where T : Node
    {
        foreach (var b in hub.GetNode<HBoxContainer>("VBoxContainer/HBoxContainer").GetChildren())
            if (b is Button button && button.Text == Tr(textKey)) Press(button);
        Host.Frame();
        return Host.Find<T>();
    }

    public static bool LoaderShown => Host.Find<LoadingLayer>().Visible;

    /// <summary>Waits for an alert and returns its message.</summary>
    public static string WaitAlert(double seconds = 30)
    {
        Host.RunUntil(() => Alert() != "", seconds);
        return Alert();
    }

    /// <summary>Waits for an alert, closes it and returns its message.</summary>
    public static string TakeAlert(double seconds = 30)
    {
        string message = WaitAlert(seconds);
        CloseAlert();
        return message;
    }

    public static bool WaitScene(string name, double seconds = 30) => Host.RunUntil(() => Scene?.Name == name, seconds);

    /// <summary>Starts the program and logs in on its login screen; returns at MainScreen.</summary>
    public static MainScreen StartLoggedIn(User user)
    {
        ForgetSession();
        Host.Start();
        LogIn(user.Email, user.Password);
        if (!WaitScene("MainScreen")) throw new Exception("login failed: " + Alert());
        Host.Frame(2);
        return (MainScreen)Scene;
    }

    /// <summary>A new process would start with no SessionManager.Instance; one left by an earlier start makes the new autoload free itself.</summary>
    public static void ForgetSession() => typeof(SessionManager).GetProperty(nameof(SessionManager.Instance)).SetValue(null, null);

    public static void LogIn(string email, string password)
    {
        Type(Node<LineEdit>(Scene, LoginPath + "Email"), email);
        Type(Node<LineEdit>(Scene, LoginPath + "PasswordWrap/Password"), password);
        Press(Node<Button>(Scene, LoginPath + "BtnLogin"));
    }
}

public record User(string Name, string Email, string Password);

/// <summary>The backend stand-in: registration of test users and its test-only routes.</summary>
public static class Backend
{
    private static readonly HttpClient Http = new();

    public static User NewUser(string plan = null)
    {
        var user = new User("Test User", $"user{Guid.NewGuid():N}@example.com", "Secret#123");
        var r = Http.PostAsJsonAsync("https://register-api.example/api/register", new
        {
            name = user.Name, email = user.Email, password = user.Password, password_confirmation = user.Password
        }).Result;
        if (!r.IsSuccessStatusCode) throw new Exception("register: " + r.Content.ReadAsStringAsync().Result);
        if (plan != null) SetPlan(user.Email, plan);
        return user;
    }

    public static void SetPlan(string email, string plan) =>
        Http.PostAsJsonAsync("https://app-backend.example/test/plan", new { email, plan }).Result.EnsureSuccessStatusCode();

    public static JsonElement Get(string testRoute) =>
        JsonDocument.Parse(Http.GetStringAsync("https://app-backend.example/test/" + testRoute).Result).RootElement;

    public static void Post(string testRoute, object body) =>
        Http.PostAsJsonAsync("https://app-backend.example/test/" + testRoute, body).Result.EnsureSuccessStatusCode();

    /// <summary>The current RFC 6238 code (SHA1, 30 s, 6 digits) of a base32 secret.</summary>
    public static string Totp(string base32Secret)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char c in base32Secret.TrimEnd('=').ToUpperInvariant())
        {
            buffer = (buffer << 5) | "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c);
            bits += 5;
            if (bits >= 8) { bytes.Add((byte)(buffer >> (bits - 8))); bits -= 8; }
        }
        long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        byte[] counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        byte[] hash = new HMACSHA1(bytes.ToArray()).ComputeHash(counter);
        int o = hash[^1] & 0x0F;
        int code = ((hash[o] & 0x7F) << 24 | hash[o + 1] << 16 | hash[o + 2] << 8 | hash[o + 3]) % 1_000_000;
        return code.ToString("D6");
    }
}

/// <summary>The local MariaDB (stubs/setup.sh): user program / program on 127.0.0.1:3306.</summary>
public static class Db
{
    public const string Host = "127.0.0.1", Port = "3306", User = "program", Password = "program";

    /// <summary>A fresh database with a unique name, filled by the given statements.</summary>
    public static string Create(string prefix, params string[] statements)
    {
        string name = $"{prefix}_{Guid.NewGuid():N}"[..Math.Min(prefix.Length + 9, 60)];
        Exec(null, $"DROP DATABASE IF EXISTS `{name}`", $"CREATE DATABASE `{name}`");
        Exec(name, statements);
        return name;
    }

    public static void Exec(string database, params string[] statements)
    {
        using var c = Open(database);
        foreach (var sql in statements)
            new MySqlCommand(sql, c).ExecuteNonQuery();
    }

    public static object Scalar(string database, string sql)
    {
        using var c = Open(database);
        return new MySqlCommand(sql, c).ExecuteScalar();
    }

    private static MySqlConnection Open(string database)
    {
        var c = new MySqlConnection($"Server={Host};Port={Port};User ID={User};Password={Password};Database={database};AllowUserVariables=True");
        c.Open();
        return c;
    }

    /// <summary>A saved connection as ConnectionScreen writes it.</summary>
    public static Dictionary<string, string> Connection(string name) => new()
    {
        ["configured"] = "True", ["driver"] = "MySQL", ["name"] = name, ["host"] = Host, ["port"] = Port,
        ["user"] = User, ["password"] = Password, ["ssl"] = "False", ["use_ssh"] = "False",
    };
}

/// <summary>The hub as a user drives it: a saved connection, Connect, a database, one card of its menu.</summary>
public static class Hub
{
    public static MainScreen Screen => (MainScreen)App.Scene;

    public static List<T> Cards<T>() where T : Node =>
        System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<T>(Screen.GetNode("VBoxContainer/ScrollContainer/VBoxContainer/CardsContainer").GetChildren()));

    /// <summary>Taps the child card (database or menu entry) shown with this name.</summary>
    public static void Tap(string name)
    {
        var card = Cards<ChildCard>().Find(c => c.GetNode<Label>("MarginContainer/VBoxContainer/HBoxContainer/Name").Text == name)
            ?? throw new Exception("no card " + name + "; alert: " + App.Alert());
        card._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = true });
        card._GuiInput(new InputEventMouseButton { ButtonIndex = MouseButton.Left, Pressed = false });
        Host.Frame();
    }

    /// <summary>Saves the connection, reloads the hub, connects and taps the database, then its menu card (by key); returns the screen opened.</summary>
    public static T OpenDatabaseCard<T>(Dictionary<string, string> connection, string database, string cardKey) where T : Node
    {
        OpenDatabase(connection, database);
        Tap(App.Tr(cardKey));
        return Host.Find<T>();
    }

    /// <summary>Saves the connection as the only one, reloads the hub, connects and taps the database: its menu is shown.</summary>
    public static void OpenDatabase(Dictionary<string, string> connection, string database)
    {
        using (var file = Godot.FileAccess.Open(SessionManager.Instance.GetConnectionsPath(), Godot.FileAccess.ModeFlags.Write))
            file.StoreString(JsonSerializer.Serialize(new[] { connection }));
        App.Tree.ChangeSceneToFile("res://MainScreen.tscn");
        Host.Frame(2);
        App.Press(Cards<ConnectionCard>()[0].GetNode<Button>("MarginContainer/VBoxContainer/HBoxContainer2/BtnConnect"));
        Host.RunUntil(() => Cards<ChildCard>().Count > 0 || App.Alert() != "");
        Tap(database);
    }
}
