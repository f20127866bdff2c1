using Godot;
using System;

/// <summary>
/// The hub's way to the account, the store and the support contacts: three buttons in the header while the
/// saved connections are shown; each screen is shown over the list and go-back returns from it.
/// </summary>
public partial class MainScreen
{
    private Button _btnAccount, _btnStore, _btnContact;

    private void SetupAccountButtons()
    {
        HBoxContainer header = GetNode<HBoxContainer>("VBoxContainer/HBoxContainer");
        _btnAccount = AddHeaderButton(header, "KEY_ACCOUNT", () => ShowScreen(GD.Load<PackedScene>("res://AccountScreen.tscn").Instantiate<AccountScreen>()));
        _btnStore = AddHeaderButton(header, "KEY_STORE", () => OpenStoreScreen("Premium"));
        _btnContact = AddHeaderButton(header, "KEY_CONTACT", () => ShowScreen(GD.Load<PackedScene>("res://ContactScreen.tscn").Instantiate<ContactScreen>()));
    }

    private Button AddHeaderButton(HBoxContainer header, string textKey, Action onPressed)
    {
        var button = new Button { Text = Tr(textKey) };
        button.Pressed += onPressed;
        header.AddChild(button);
        return button;
    }

    private void UpdateAccountButtons(bool atConnections)
    {
        _btnAccount.Visible = atConnections;
        _btnStore.Visible = atConnections;
        _btnContact.Visible = atConnections;
    }
}
