// Stands in for the Google Play Billing addon (res://addons/GodotGooglePlayBilling/BillingClient.gd, not in this
// repository): the Node its script makes, with the methods StoreScreen calls and the signals it connects. There is no
// Play store here, so it answers unpaid: no product details, no owned purchases, and a purchase fails unless a test's
// own call marked that purchase made (MarkPurchaseMade); then it is reported once, purchased, with its token.
// Results arrive at the end of the frame, as the plugin's callbacks do.
using System.Collections.Generic;

namespace Godot;

public partial class BillingClient : Node
{
    public const string ScriptPath = "res://addons/GodotGooglePlayBilling/BillingClient.gd";
    private const int ResponseOk = 0, ResponseError = 6, PurchaseStatePurchased = 1;
    private static readonly Dictionary<string, string> _madePurchases = new();

    /// <summary>Test hook: the next purchase of this product succeeds with this purchase token.</summary>
    public static void MarkPurchaseMade(string productId, string purchaseToken)
    {
        lock (_madePurchases) _madePurchases[productId] = purchaseToken;
    }

    public void StartConnection() => Emit("connected");

    public void QueryProductDetails(Collections.Array productList, int productType) =>
        Emit("query_product_details_response", Response(ResponseOk, "product_details", new Collections.Array()));

    public void QueryPurchases(int productType) =>
        Emit("query_purchases_response", Response(ResponseOk, "purchases", new Collections.Array()));

    public Collections.Dictionary Purchase(string productId, string obfuscatedAccountId = "", string obfuscatedProfileId = "", bool isOfferPersonalized = false) =>
        Launch(productId);

    public Collections.Dictionary PurchaseSubscription(string productId, string basePlanId, string offerId, bool isOfferPersonalized = false) =>
        Launch(productId);

    public void ConsumePurchase(string purchaseToken) =>
        Emit("consume_purchase_response", Response(ResponseOk, "purchase_token", purchaseToken));

    public void AcknowledgePurchase(string purchaseToken) =>
        Emit("acknowledge_purchase_response", Response(ResponseOk, "purchase_token", purchaseToken));

    /// <summary>The flow "launches"; its outcome comes through on_purchase_updated.</summary>
    private Collections.Dictionary Launch(string productId)
    {
        string token;
        lock (_madePurchases)
        {
            if (_madePurchases.TryGetValue(productId, out token)) _madePurchases.Remove(productId);
        }
        if (token == null)
        {
            var failed = Response(ResponseError, "debug_message", "No payment was made.");
            Emit("on_purchase_updated", failed);
        }
        else
        {
            var purchase = new Collections.Dictionary
            {
                ["purchase_state"] = PurchaseStatePurchased,
                ["products"] = new Collections.Array { productId },
                ["purchase_token"] = token,
                ["order_id"] = "GPA.STANDIN-" + token,
                ["is_acknowledged"] = false,
            };
            Emit("on_purchase_updated", Response(ResponseOk, "purchases", new Collections.Array { purchase }));
        }
        return Response(ResponseOk, "debug_message", "");
    }

    private static Collections.Dictionary Response(int code, string key, Variant value) =>
        new() { ["response_code"] = code, [key] = value };

    private void Emit(string signal, params Variant[] args) =>
        StandInEngine.Defer(() => { if (IsInstanceValid(this)) EmitSignal(signal, args); });
}
