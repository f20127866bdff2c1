/*
 * Drives the Store screen as a desktop program and, with the GODOT_STANDIN_OS environment variable
 * set to Android, through purchases. Each test checks both the tier the session holds and the tier
 * the backend reports through BackendTier. A purchase is prepared before the store opens:
 * BillingClient.MarkPurchaseMade records it on the billing side, and the backend's purchases test
 * route can also register its token. Dispose clears the variable so later tests start as desktop.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using Godot;
using GodotHost;
using Xunit;

public class StoreTests : ProgramTest
{
    private const string Plans = "VBoxContainer/TabContainer/Premium/ScrollContainer/VBoxContainer/";
    private const string MediumButton = Plans + "MediumCard/VBoxContainer/BtnBuyMedium";
    private const string MediumSku = "premium_medium_monthly";

    public override void Dispose()
    {
        // Cleared before the base teardown so that no later test starts as Android.
        Environment.SetEnvironmentVariable("GODOT_STANDIN_OS", null);
        base.Dispose();
    }

    /// <summary>The plan the backend holds for the logged-in user (GET /api/account/status).</summary>
    private static string BackendTier()
    {
        using var http = new HttpClient();
        // Sends the session's current token, so the reply describes the logged-in user and not
        // anything cached in the program.
        http.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);
        var status = JsonDocument.Parse(http.GetStringAsync("https://dbmaster.example/api/account/status").Result).RootElement;
        return status.GetProperty("account").GetProperty("premium_tier").GetString();
    }

    /// <summary>Logs in on Android and opens the Store; returns once the billing client has connected and answered.</summary>
    private static StoreScreen OpenStoreOnAndroid()
    {
        // Set before StartLoggedIn starts the program, so it starts as Android.
        Environment.SetEnvironmentVariable("GODOT_STANDIN_OS", "Android");
        var store = App.OpenFromHub<StoreScreen>(App.StartLoggedIn(Backend.NewUser()), "KEY_STORE");
        Host.Frame(2);
        return store;
    }

    [Fact]
    public void StoreOnTheDesktopShowsPlansAndTheCurrentOneWithPurchasesForAndroidOnly()
    {
        var store = App.OpenFromHub<StoreScreen>(App.StartLoggedIn(Backend.NewUser("basic")), "KEY_STORE");

        // On the desktop the store opens on its first tab, the plans.
        Assert.Equal(0, store.GetNode<TabContainer>("VBoxContainer/TabContainer").CurrentTab);
        // The basic plan's card lists 6 connections first.
        Assert.StartsWith("6 " + App.Tr("KEY_CONNECTIONS"), store.GetNode<Label>(Plans + "BasicCard/VBoxContainer/Things").Text);
        // The card of the user's current plan, basic here, has a 3-pixel top border, while the
        // other cards have none.
        Assert.Equal(3, ((StyleBoxFlat)store.GetNode<PanelContainer>(Plans + "BasicCard").GetThemeStylebox("panel")).BorderWidthTop);
        Assert.Equal(0, ((StyleBoxFlat)store.GetNode<PanelContainer>(Plans + "MediumCard").GetThemeStylebox("panel")).BorderWidthTop);
        var medium = store.GetNode<Button>(MediumButton);
        Assert.True(medium.Disabled);
        Assert.Equal(App.Tr("KEY_STORE_ANDROID_ONLY_SHORT"), medium.Text);
        Assert.Equal(App.Tr("KEY_STORE_ANDROID_ONLY"), medium.TooltipText);
        var conn1 = store.GetNode<Button>("VBoxContainer/TabContainer/Slots/ScrollContainer/VBoxContainer/Connections/VBoxContainer/GridContainer/BtnConn1");
        Assert.True(conn1.Disabled);
        Assert.EndsWith("($3.00)", conn1.Text);
        // On the desktop no billing client node is created under the store.
        Assert.Null(store.GetNodeOrNull<Node>("BillingClientInstance"));
    }

    [Fact]
    public void BuyingOnAndroidWithoutPaymentChangesNothing()
    {
        var store = OpenStoreOnAndroid();

        App.Press(store.GetNode<Button>(MediumButton));

        Assert.Equal(App.Tr("KEY_ERR_PAYMENT"), App.WaitAlert());
        Assert.False(App.LoaderShown);
        // Neither the session nor the backend leaves the free tier after a failed payment.
        Assert.Equal("free", SessionManager.Instance.PremiumTier);
        Assert.Equal("free", BackendTier());
    }

    [Fact]
    public void APurchaseMadeAndVerifiedAppliesThePlan()
    {
        // A new token for each run, so it cannot match a purchase from an earlier run.
        string token = "token-" + Guid.NewGuid().ToString("N");
        BillingClient.MarkPurchaseMade(MediumSku, token);
        // The backend is told about the same token and SKU before the store opens, so verification
        // of this purchase succeeds.
        Backend.Post("purchases", new { google_token = token, sku = MediumSku });
        var store = OpenStoreOnAndroid();

        App.Press(store.GetNode<Button>(MediumButton));

        Assert.Equal(App.Tr("KEY_PURCHASE_SUCCESS"), App.WaitAlert());
        Assert.Equal("medium", SessionManager.Instance.PremiumTier);
        // The medium plan raises the session's connection limit to 10.
        Assert.Equal(10, SessionManager.Instance.MaxConnections);
        Assert.Equal("medium", BackendTier());
        var medium = store.GetNode<Button>(MediumButton);
        Assert.True(medium.Disabled);
        // The button of the plan just bought stays disabled, and its text starts with a check
        // mark.
        Assert.StartsWith("✓ ", medium.Text);
    }

    [Fact]
    public void APurchaseTheBackendDidNotAllowIsRefused()
    {
        // Only the billing side knows this token and the backend has no record of it, so the press
        // ends in the verification error.
        BillingClient.MarkPurchaseMade(MediumSku, "token-" + Guid.NewGuid().ToString("N"));
        var store = OpenStoreOnAndroid();

        App.Press(store.GetNode<Button>(MediumButton));

        Assert.Equal("The purchase could not be verified.", App.WaitAlert());
        Assert.Equal("free", SessionManager.Instance.PremiumTier);
        Assert.Equal("free", BackendTier());
    }
}
