/*
 * Checks how the program starts: it opens on the login screen with its autoload nodes, keeps the
 * first SessionManager when a second one is added to the root, and stays on the login screen when
 * the e-mail is left empty.
 */
using GodotHost;
using Xunit;

public class StartTests : ProgramTest
{
    [Fact]
    public void StartsAtLoginScreenWithTheAutoloads()
    {
        Host.Start();
        Host.Frame(3);

        Assert.Equal("LoginScreen", App.Scene.Name.ToString());
        Assert.IsType<LoginScreen>(App.Scene);
        foreach (var name in new[] { "SessionManager", "AlertLayer", "LoadingLayer", "TextInputAssistant", "KeyboardAvoider", "ScrollTouchAssistant" })
            Assert.NotNull(App.Tree.Root.GetNodeOrNull<Godot.Node>("/root/" + name));
        var manager = SessionManager.Instance;
        Assert.NotNull(manager);
        // A second SessionManager added under the root must leave Instance pointing at the first
        // one.
        App.Tree.Root.AddChild(new SessionManager());
        Host.Frame();
        Assert.Same(manager, SessionManager.Instance);
    }

    [Fact]
    public void LogInWithAnEmptyEmailAsksForTheDetails()
    {
        Host.Start();
        App.Type(App.Node<Godot.LineEdit>(App.Scene, App.LoginPath + "PasswordWrap/Password"), "whatever");
        App.Press(App.Node<Godot.Button>(App.Scene, App.LoginPath + "BtnLogin"));

        // The alert shows the key's translation, which is also checked against its English text.
        Assert.Equal(App.Tr("KEY_ENTER_DETAILS"), App.WaitAlert(2));
        Assert.Equal("Please enter your e-mail and password.", App.Alert());
        Assert.Equal("LoginScreen", App.Scene.Name.ToString());
    }
}
