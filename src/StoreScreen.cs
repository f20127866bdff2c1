/*
 * Sells subscription tiers, a lifetime plan and one-time connection and query slot packs through a
 * Google Play Billing plugin node, and keeps the store buttons in step with the session's current
 * plan. _Ready binds each purchase button to PurchaseItem by its SKU, writes default prices,
 * applies the plan locks and then starts billing; on platforms other than Android every button is
 * disabled instead. Once the plugin connects, product details replace the button texts with store
 * prices and record each subscription's base plan and offer, and owned purchases are queried.
 * Purchase updates and queried purchases both go through ProcessPurchasesArrayAsync, which has the
 * backend verify each purchased item and only after that consumes slot packs or acknowledges
 * everything else. The tier and limits held in SessionManager drive the button locks, and they are
 * updated from the server's account data or, failing that, locally.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using HttpClient = System.Net.Http.HttpClient;

public partial class StoreScreen : Control
{
    // SKUs de Suscripciones (Base Plan, sin espacios ni mayúsculas)
    private readonly string SkuBasicSub = "premium_basic_monthly";
    private readonly string SkuMediumSub = "premium_medium_monthly";
    private readonly string SkuFullSub = "premium_full_monthly";
    /// <summary>
    /// The lifetime SKU is grouped with the plans for locking and card highlighting, but it is
    /// queried and bought as a one-time product, because IsSubscriptionSku leaves it out.
    /// </summary>
    private readonly string SkuFullLifetime = "premium_full_lifetime";

    // SKUs de Compras Únicas (Slots)
    private readonly string SkuConn1 = "conn_slots_1";
    /// <summary>
    /// The number in each slot SKU matches the amount ApplyLocalPrivileges adds to MaxConnections,
    /// e.g. conn_slots_5 adds 5.
    /// </summary>
    private readonly string SkuConn3 = "conn_slots_3";
    private readonly string SkuConn5 = "conn_slots_5";
    private readonly string SkuConn10 = "conn_slots_10";

    /// <summary>
    /// Query slot SKUs raise MaxQueries by the number in their name; like connection slots, they
    /// are consumed after verification so they can be bought again.
    /// </summary>
    private readonly string SkuQuery1 = "query_slots_1";
    private readonly string SkuQuery3 = "query_slots_3";
    private readonly string SkuQuery5 = "query_slots_5";
    private readonly string SkuQuery10 = "query_slots_10";

    /// <summary>
    /// Plugin node created in InitializeBilling. It stays null on non-Android platforms, when the
    /// plugin script is missing, or when initialization throws before the assignment, and
    /// PurchaseItem checks for that.
    /// </summary>
    private GodotObject _playBilling;
    /// <summary>
    /// Set to OS.IsDebugBuild() only when the plugin script is missing or its setup throws. While
    /// true, purchases skip both the plugin and the backend and grant privileges locally.
    /// </summary>
    private bool _isDebugMode = false;
    private TabContainer _storeTabs;

    /// <summary>
    /// Keyed by SKU. This map also filters product detail responses, since ids not present here are
    /// ignored, and supplies the set of buttons that the lock and unsupported-platform passes
    /// change.
    /// </summary>
    private Dictionary<string, Button> _buttons = new Dictionary<string, Button>();
    /// <summary>
    /// Both subscription maps are filled by ExtractSubscriptionButtonText from the best-scoring
    /// offer. PurchaseItem passes the stored ids to purchase_subscription, using empty strings when
    /// no details have arrived for that SKU.
    /// </summary>
    private Dictionary<string, string> _subscriptionBasePlanBySku = new Dictionary<string, string>();
    private Dictionary<string, string> _subscriptionOfferBySku = new Dictionary<string, string>();

    private Label _lblBasicThings;
    private Label _lblMediumThings;
    private Label _lblFullThings;
    private PanelContainer _basicCard;
    private PanelContainer _mediumCard;
    private PanelContainer _fullCard;

    /// <summary>
    /// Premium button text without the check-mark prefix, so the lock pass can run repeatedly
    /// without stacking "✓ " marks; SetPremiumButtonText updates it whenever a price text is
    /// applied.
    /// </summary>
    private Dictionary<string, string> _premiumButtonBaseText = new Dictionary<string, string>();
    /// <summary>
    /// Once set, PurchaseItem stops at the first check with an informational alert.
    /// </summary>
    private bool _billingUnsupportedPlatform = false;

    public override void _Ready()
    {
        _storeTabs = GetNode<TabContainer>("VBoxContainer/TabContainer");

        // 1. Inicializar referencias a los Labels de textos
        _lblBasicThings = GetNode<Label>("VBoxContainer/TabContainer/Premium/ScrollContainer/VBoxContainer/BasicCard/VBoxContainer/Things");
        _lblMediumThings = GetNode<Label>("VBoxContainer/TabContainer/Premium/ScrollContainer/VBoxContainer/MediumCard/VBoxContainer/Things");
        _lblFullThings = GetNode<Label>("VBoxContainer/TabContainer/Premium/ScrollContainer/VBoxContainer/FullCard/VBoxContainer/Things");
        _basicCard = GetNode<PanelContainer>("VBoxContainer/TabContainer/Premium/ScrollContainer/VBoxContainer/BasicCard");
        _mediumCard = GetNode<PanelContainer>("VBoxContainer/TabContainer/Premium/ScrollContainer/VBoxContainer/MediumCard");
        _fullCard = GetNode<PanelContainer>("VBoxContainer/TabContainer/Premium/ScrollContainer/VBoxContainer/FullCard");

        // 2. Capturar TODOS los botones de compra existentes en UI, guardando su ruta original
        _buttons[SkuBasicSub] = GetNode<Button>("VBoxContainer/TabContainer/Premium/ScrollContainer/VBoxContainer/BasicCard/VBoxContainer/BtnBuyBasic");
        _buttons[SkuMediumSub] = GetNode<Button>("VBoxContainer/TabContainer/Premium/ScrollContainer/VBoxContainer/MediumCard/VBoxContainer/BtnBuyMedium");
        _buttons[SkuFullSub] = GetNode<Button>("VBoxContainer/TabContainer/Premium/ScrollContainer/VBoxContainer/FullCard/VBoxContainer/BtnBuyFullMonthly");
        _buttons[SkuFullLifetime] = GetNode<Button>("VBoxContainer/TabContainer/Premium/ScrollContainer/VBoxContainer/FullCard/VBoxContainer/BtnBuyFullLifetime");

        _buttons[SkuConn1] = GetNode<Button>("VBoxContainer/TabContainer/Slots/ScrollContainer/VBoxContainer/Connections/VBoxContainer/GridContainer/BtnConn1");
        _buttons[SkuConn3] = GetNode<Button>("VBoxContainer/TabContainer/Slots/ScrollContainer/VBoxContainer/Connections/VBoxContainer/GridContainer/BtnConn3");
        _buttons[SkuConn5] = GetNode<Button>("VBoxContainer/TabContainer/Slots/ScrollContainer/VBoxContainer/Connections/VBoxContainer/GridContainer/BtnConn5");
        _buttons[SkuConn10] = GetNode<Button>("VBoxContainer/TabContainer/Slots/ScrollContainer/VBoxContainer/Connections/VBoxContainer/GridContainer/BtnConn10");

        _buttons[SkuQuery1] = GetNode<Button>("VBoxContainer/TabContainer/Slots/ScrollContainer/VBoxContainer/Queries/VBoxContainer/GridContainer/BtnQuery1");
        _buttons[SkuQuery3] = GetNode<Button>("VBoxContainer/TabContainer/Slots/ScrollContainer/VBoxContainer/Queries/VBoxContainer/GridContainer/BtnQuery3");
        _buttons[SkuQuery5] = GetNode<Button>("VBoxContainer/TabContainer/Slots/ScrollContainer/VBoxContainer/Queries/VBoxContainer/GridContainer/BtnQuery5");
        _buttons[SkuQuery10] = GetNode<Button>("VBoxContainer/TabContainer/Slots/ScrollContainer/VBoxContainer/Queries/VBoxContainer/GridContainer/BtnQuery10");

        // Conectar la señal Pressed de cada botón directamente al lanzador
        foreach (var btn in _buttons)
        {
            // Each closure captures the SKU of its own button, so a press launches PurchaseItem
            // with that button's SKU.
            string sku = btn.Key;
            btn.Value.Pressed += () => PurchaseItem(sku);
        }

        // Order matters: TranslateStaticUI records the premium base texts that the lock pass
        // relies on, and InitializeBilling runs last because on an unsupported platform it
        // disables buttons that the lock pass has just re-enabled.
        TranslateStaticUI();
		ApplyPremiumPlanPurchaseLocks();
        InitializeBilling();
    }
private bool IsAndroidPlatform()
{
    // The comparison ignores case, so only an OS name equal to "Android" in any casing enables
    // billing.
    return OS.GetName().Equals("Android", StringComparison.OrdinalIgnoreCase);
}

private void DisablePurchasesForUnsupportedPlatform()
{
    // Clearing _playBilling and _isDebugMode as well means no purchase path can reach the plugin
    // or the local debug grant on this platform.
    _billingUnsupportedPlatform = true;
    _playBilling = null;
    _isDebugMode = false;

    foreach (var button in _buttons)
    {
        button.Value.Disabled = true;
        button.Value.TooltipText = Tr("KEY_STORE_ANDROID_ONLY");
    }

    // Premium buttons lose their price text and show the short notice, while slot buttons keep
    // their prices but stay disabled. The text is written directly, so _premiumButtonBaseText
    // still holds the price texts.
    foreach (string sku in new string[] { SkuBasicSub, SkuMediumSub, SkuFullSub, SkuFullLifetime })
    {
        if (_buttons.ContainsKey(sku))
        {
            _buttons[sku].Text = Tr("KEY_STORE_ANDROID_ONLY_SHORT");
        }
    }
}

    public void SetInitialTab(string tabName)
    {
        // Does nothing if called before _Ready has looked up the tab container.
        if (_storeTabs == null) return;
        // "Slots" selects tab index 1; any other name, including null, selects index 0.
        _storeTabs.CurrentTab = (tabName == "Slots") ? 1 : 0;
    }

    private string NormalizePremiumTier(string tier)
    {
        // Null counts as free. The tier is trimmed, lowercased and hyphens become underscores,
        // then the first substring match among full, medium and basic wins in that order; e.g.
        // "Premium-Full-Lifetime" becomes "full", and "gold" becomes "free".
        tier = (tier ?? "free").Trim().ToLower().Replace("-", "_");

        if (tier.Contains("full")) return "full";
        if (tier.Contains("medium")) return "medium";
        if (tier.Contains("basic")) return "basic";

        return "free";
    }

    private bool HasActivePremiumPlan()
    {
        // Any tier that does not normalize to "free" counts as an active plan.
        return NormalizePremiumTier(SessionManager.Instance.PremiumTier) != "free";
    }

    private bool IsCurrentPremiumPlanSku(string sku)
    {
        // Maps the session tier to the one SKU that represents the owned plan. A full tier maps to
        // either the lifetime or the monthly SKU, depending on IsCurrentFullLifetimePlan.
        string currentTier = NormalizePremiumTier(SessionManager.Instance.PremiumTier);

        if (currentTier == "basic") return sku == SkuBasicSub;
        if (currentTier == "medium") return sku == SkuMediumSub;

        if (currentTier == "full")
        {
            if (IsCurrentFullLifetimePlan())
            {
                return sku == SkuFullLifetime;
            }

            return sku == SkuFullSub;
        }

        return false;
    }

    private bool IsCurrentFullLifetimePlan()
    {
        if (NormalizePremiumTier(SessionManager.Instance.PremiumTier) != "full")
        {
            return false;
        }

        // A full tier without an expiry (null, empty or whitespace PremiumExpiresAt) is treated as
        // lifetime; a full tier that has an expiry is the monthly plan.
        return string.IsNullOrWhiteSpace(AccountSyncHelper.PremiumExpiresAt);
    }

    private bool IsBlockedPremiumPurchase(string sku)
    {
        // With no plan nothing is blocked. A lifetime owner is blocked from all four premium SKUs,
        // while other owners are blocked only from their own plan's SKU, so a basic subscriber can
        // still buy medium or full. Slot SKUs are never blocked here.
        if (!HasActivePremiumPlan()) return false;

        if (IsCurrentFullLifetimePlan())
        {
            return sku == SkuBasicSub ||
                   sku == SkuMediumSub ||
                   sku == SkuFullSub ||
                   sku == SkuFullLifetime;
        }

        if (IsCurrentPremiumPlanSku(sku)) return true;

        return false;
    }

    private void SetPremiumButtonText(string sku, string text)
    {
        // SKUs without a button are ignored. Recording the text as the base lets the lock pass
        // prefix "✓ " later without losing the price.
        if (!_buttons.ContainsKey(sku)) return;

        _premiumButtonBaseText[sku] = text;
        _buttons[sku].Text = text;
    }

    private PanelContainer GetPremiumCardBySku(string sku)
    {
        if (sku == SkuBasicSub) return _basicCard;
        if (sku == SkuMediumSub) return _mediumCard;
        // Both full SKUs share one card, so owning either one highlights the full card.
        if (sku == SkuFullSub || sku == SkuFullLifetime) return _fullCard;
        return null;
    }

    private void ApplyPlanCardHighlight(PanelContainer card, bool isCurrentPlan)
    {
        if (card == null) return;

        // The duplicate keeps edits from touching the stylebox returned by the theme. After the
        // first call this returns the card's own override, which is why the non-current branch
        // resets every border and shadow value explicitly. A non-flat stylebox fails the cast and
        // is replaced by a new empty StyleBoxFlat.
        StyleBoxFlat style = card.GetThemeStylebox("panel")?.Duplicate() as StyleBoxFlat;

        if (style == null)
        {
            style = new StyleBoxFlat();
        }

        if (isCurrentPlan)
        {
            // The current plan gets a 3-pixel border on all sides in the given color, plus an
            // evenly spread semi-transparent white glow of size 10.
            style.BorderWidthLeft = 3;
            style.BorderWidthTop = 3;
            style.BorderWidthRight = 3;
            style.BorderWidthBottom = 3;
            style.BorderColor = new Color("#2F80ED");

            style.ShadowColor = new Color(1f, 1f, 1f, 0.35f);
            style.ShadowSize = 10;
            style.ShadowOffset = new Vector2(0, 0);
        }
        else
        {
            style.BorderWidthLeft = 0;
            style.BorderWidthTop = 0;
            style.BorderWidthRight = 0;
            style.BorderWidthBottom = 0;
            style.ShadowSize = 0;
            style.ShadowOffset = Vector2.Zero;
            style.ShadowColor = Colors.Transparent;
        }

        card.AddThemeStyleboxOverride("panel", style);
    }

    private void ApplyPremiumPlanPurchaseLocks()
    {
        // Every card is cleared first because the loop highlights only the current plan's card;
        // without this, a card from a previously owned tier would stay highlighted after the tier
        // changes.
        ApplyPlanCardHighlight(_basicCard, false);
        ApplyPlanCardHighlight(_mediumCard, false);
        ApplyPlanCardHighlight(_fullCard, false);

        foreach (string sku in new string[] {
        SkuBasicSub,
        SkuMediumSub,
        SkuFullSub,
        SkuFullLifetime
    })
        {
            if (!_buttons.ContainsKey(sku)) continue;

            // On a first pass with no recorded base, whatever text the button already shows
            // becomes its base.
            if (!_premiumButtonBaseText.ContainsKey(sku))
            {
                _premiumButtonBaseText[sku] = _buttons[sku].Text;
            }

            string baseText = _premiumButtonBaseText[sku];

            // Each button is reset to enabled, with no tooltip and its base text, before the rules
            // apply, so no state from an earlier tier carries over.
            _buttons[sku].Disabled = false;
            _buttons[sku].TooltipText = "";
            _buttons[sku].Text = baseText;

            // Example: tier "full" with an empty expiry gives the lifetime button "✓ " plus its
            // price and disables it, while basic, medium and full monthly are disabled through
            // IsBlockedPremiumPurchase without a check mark.
            if (IsCurrentPremiumPlanSku(sku))
            {
                _buttons[sku].Text = "✓ " + baseText;
                _buttons[sku].Disabled = true;

                ApplyPlanCardHighlight(GetPremiumCardBySku(sku), true);
            }
            else if (IsBlockedPremiumPurchase(sku))
            {
                _buttons[sku].Disabled = true;
            }
        }
    }

    private void BillingLog(string step, string message = "")
    {
        // Both log helpers prefix a fixed tag and a local time with milliseconds; errors go to the
        // error stream through PrintErr.
        GD.Print($"DBMASTER_BILLING [{DateTime.Now:HH:mm:ss.fff}] {step} {message}");
    }

    private void BillingErr(string step, string message = "")
    {
        GD.PrintErr($"DBMASTER_BILLING_ERROR [{DateTime.Now:HH:mm:ss.fff}] {step} {message}");
    }

    private string VariantDebug(Variant value)
    {
        try
        {
            // Any failure in conversion becomes a marker string, so logging a variant cannot
            // throw.
            return value.ToString();
        }
        catch (Exception e)
        {
            return "<VariantDebugError: " + e.Message + ">";
        }
    }

    private string DictDebug(Godot.Collections.Dictionary dict)
    {
        try
        {
            // Produces "key=value" pairs joined by " | "; any exception while enumerating returns
            // a marker string instead.
            List<string> parts = new List<string>();

            foreach (Variant key in dict.Keys)
            {
                string k = key.ToString();
                string v = dict[key].ToString();
                parts.Add(k + "=" + v);
            }

            return string.Join(" | ", parts);
        }
        catch (Exception e)
        {
            return "<DictDebugError: " + e.Message + ">";
        }
    }
	
    //**************************** SISTEMA DE COMPRAS Y ANDROID IN-APP OUTPUT ****************************

    private void InitializeBilling()
    {
        // Non-Android platforms return before the plugin is loaded, and all purchases are
        // disabled.
        if (!IsAndroidPlatform())
        {
            BillingLog("INIT_SKIP_UNSUPPORTED_PLATFORM", "os=" + OS.GetName());
            DisablePurchasesForUnsupportedPlatform();
            return;
        }

        string scriptPath = "res://addons/GodotGooglePlayBilling/BillingClient.gd";

        // When the plugin script is missing, a debug build enters local debug mode. In a release
        // build _isDebugMode stays false and _playBilling stays null, so purchases end at
        // PurchaseItem's null check with a payment error.
        if (ResourceLoader.Exists(scriptPath))
        {
            try
            {
                BillingLog("INIT_START", "scriptPath=" + scriptPath);

                // Initial instance of the JNI Plugin
                var script = GD.Load<GDScript>(scriptPath);
                // The script's New() creates an instance, which is cast to Node so it can be named
                // and added as a child of this screen.
                Node billingInstance = (Node)script.New();
                billingInstance.Name = "BillingClientInstance";
                AddChild(billingInstance);
                // _playBilling is assigned before the signal connections, so an exception after
                // this point leaves it non-null.
                _playBilling = billingInstance;

                BillingLog("INIT_NODE_OK", "billingNode=" + billingInstance.Name);

                // Connecting Natives Signals of the plugin
                _playBilling.Connect("connected", Callable.From(OnBillingConnected));
                _playBilling.Connect("connect_error", Callable.From<int, string>(OnBillingConnectError));
                _playBilling.Connect("query_product_details_response", Callable.From<Variant>(OnProductDetailsQueried));
                _playBilling.Connect("on_purchase_updated", Callable.From<Variant>(OnPurchasesUpdated));
                _playBilling.Connect("query_purchases_response", Callable.From<Variant>(OnQueryPurchasesResponse));
                _playBilling.Connect("consume_purchase_response", Callable.From<Variant>(OnConsumePurchaseResponse));
                _playBilling.Connect("acknowledge_purchase_response", Callable.From<Variant>(OnAcknowledgePurchaseResponse));

                BillingLog("START_CONNECTION_CALL", "");
                // The connection result comes back later through the connected or connect_error
                // signal, not from this call.
                _playBilling.Call("start_connection");
            }
            catch (Exception e)
            {
                // In a debug build, a failed initialization still allows local test purchases. The
                // error report is started without being awaited.
                _isDebugMode = OS.IsDebugBuild();
                BillingErr("INIT_EXCEPTION", "type=" + e.GetType().Name + " message=" + e.Message);

                _ = ErrorReporter.ReportExceptionAsync(
                    "DBMaster Billing Init Exception: " + e.GetType().Name,
                    e,
                    new Dictionary<string, object>
                    {
        { "screen", "StoreScreen" },
        { "action", "INITIALIZE_BILLING" },
        { "os", OS.GetName() },
        { "model", OS.GetModelName() }
                    });
            }
        }
        else
        {
            _isDebugMode = OS.IsDebugBuild();
            GD.Print("[BILLING] No se encontró BillingClient.gd en addons. Modo Debug " + (_isDebugMode ? "activado." : "no disponible."));
        }
    }

    private void OnBillingConnectError(int code, string message)
    {
        // Every connection error gives the same generic payment alert; the code and message are
        // not shown.
        GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_ERR_PAYMENT"), "error");
    }

    private void OnBillingConnected()
    {
        BillingLog("CONNECTED", "");

        // 1. Consultamos Suscripciones
        var skusSubs = new Godot.Collections.Array() { SkuBasicSub, SkuMediumSub, SkuFullSub };
        BillingLog("QUERY_PRODUCT_DETAILS_SUBS_CALL", "count=" + skusSubs.Count + " skus=" + string.Join(",", new string[] { SkuBasicSub, SkuMediumSub, SkuFullSub }));
        // Type 1 requests subscription details. The lifetime SKU is left out here because it is
        // requested with the one-time products below.
        _playBilling.Call("query_product_details", skusSubs, 1);

        // 2. Consultamos Slots (In-App)
        var skusInapp = new Godot.Collections.Array()
        {
            SkuFullLifetime, SkuConn1, SkuConn3, SkuConn5, SkuConn10,
            SkuQuery1, SkuQuery3, SkuQuery5, SkuQuery10
        };
        BillingLog("QUERY_PRODUCT_DETAILS_INAPP_CALL", "count=" + skusInapp.Count);
        // Type 0 requests one-time products: the lifetime plan and all eight slot packs.
        _playBilling.Call("query_product_details", skusInapp, 0);

        // 3. Verificación de Upgrades y Estado de Cuenta
        BillingLog("QUERY_PURCHASES_INAPP_CALL", "");
        // Owned purchases of both types are re-fetched on every connection.
        // OnQueryPurchasesResponse sends any purchased item still returned to the server, then
        // consumes or acknowledges it.
        _playBilling.Call("query_purchases", 0);

        BillingLog("QUERY_PURCHASES_SUBS_CALL", "");
        _playBilling.Call("query_purchases", 1);
    }

    private void OnProductDetailsQueried(Variant responseVariant)
    {
        BillingLog("PRODUCT_DETAILS_RESPONSE_RECEIVED", "");

        var response = (Godot.Collections.Dictionary)responseVariant;

        // A response without product_details changes nothing and skips the lock pass at the end.
        if (!response.ContainsKey("product_details")) return;

        var details = (Godot.Collections.Array)response["product_details"];

        BillingLog("PRODUCT_DETAILS_COUNT", "count=" + details.Count);

        foreach (var item in details)
        {
            var prod = (Godot.Collections.Dictionary)item;
            string id = prod.ContainsKey("product_id") ? prod["product_id"].ToString() : "";
            string type = prod.ContainsKey("product_type") ? prod["product_type"].ToString() : "";

            BillingLog("PRODUCT_DETAIL_ITEM", "id=" + id + " productType=" + type + " hasSubs=" + prod.ContainsKey("subscription_offer_details") + " hasInapp=" + (prod.ContainsKey("one_time_purchase_offer_details") || prod.ContainsKey("one_time_purchase_offer_details_list")));

            // Entries with no id, or with an id that has no button, are skipped.
            if (string.IsNullOrEmpty(id) || !_buttons.ContainsKey(id)) continue;

            // CAMINO SUSCRIPCIONES (Detectamos precios limpios de las ofertas base)
            if (type == "subs" && prod.ContainsKey("subscription_offer_details"))
            {
                // Besides building the text, this call stores the chosen base plan and offer for
                // the SKU, which is why the saved values are read only after it.
                string formattedPrice = ExtractSubscriptionButtonText(id, prod);
                string savedBasePlan = _subscriptionBasePlanBySku.ContainsKey(id)
                    ? _subscriptionBasePlanBySku[id]
                    : "<empty>";

                string savedOffer = _subscriptionOfferBySku.ContainsKey(id)
                    ? _subscriptionOfferBySku[id]
                    : "<empty>";

                BillingLog("SUBSCRIPTION_TEXT_PARSED", "id=" + id + " text='" + formattedPrice + "' basePlan='" + savedBasePlan + "' offer='" + savedOffer + "'");

                // Usamos el motor estricto (si falla google, formattedPrice está vacío y el botón respeta su texto de diseño estático)
                if (!string.IsNullOrWhiteSpace(formattedPrice))
                {
                    // An empty result keeps the default text from TranslateStaticUI.
                    SetPremiumButtonText(id, formattedPrice);
                }
                continue;
            }

            // CAMINO SLOTS (Productos Únicos con precio automático)
            if (type == "inapp")
            {
                // The price may come either as a single details dictionary or as an offer list; an
                // invalid or missing price keeps the default text.
                if (prod.ContainsKey("one_time_purchase_offer_details") || prod.ContainsKey("one_time_purchase_offer_details_list"))
                {
                    string price = ExtractOneTimePrice(prod);

                    if (!IsValidGooglePrice(price)) continue;

                    // Lifetime goes through SetPremiumButtonText so its lock base text follows the
                    // store price, while slot buttons are written directly since the lock pass
                    // never touches them. Example: price "€2,99" for conn_slots_3 gives "+3
                    // <connections>" on one line and "(€2,99)" on the next.
                    if (id == SkuFullLifetime) SetPremiumButtonText(id, price + " " + Tr("KEY_PRICE_LIFETIME"));
                    else if (id == SkuConn1) _buttons[id].Text = $"+1 {Tr("KEY_CONNECTIONS")}\n({price})";
                    else if (id == SkuConn3) _buttons[id].Text = $"+3 {Tr("KEY_CONNECTIONS")}\n({price})";
                    else if (id == SkuConn5) _buttons[id].Text = $"+5 {Tr("KEY_CONNECTIONS")}\n({price})";
                    else if (id == SkuConn10) _buttons[id].Text = $"+10 {Tr("KEY_CONNECTIONS")}\n({price})";
                    else if (id == SkuQuery1) _buttons[id].Text = $"+1 {Tr("KEY_QUERIES_PER_DB")}\n({price})";
                    else if (id == SkuQuery3) _buttons[id].Text = $"+3 {Tr("KEY_QUERIES_PER_DB")}\n({price})";
                    else if (id == SkuQuery5) _buttons[id].Text = $"+5 {Tr("KEY_QUERIES_PER_DB")}\n({price})";
                    else if (id == SkuQuery10) _buttons[id].Text = $"+10 {Tr("KEY_QUERIES_PER_DB")}\n({price})";
                }
            }
        }
		// Re-applying the locks puts the check mark and disabled states back on top of the new
		// price texts.
		ApplyPremiumPlanPurchaseLocks();
    }

    // --- EL LANZADOR ÚNIFICADO ---
    private async void PurchaseItem(string skuId)
    {
        // An async void signal handler. The checks run in order: unsupported platform, blocked
        // premium SKU, debug mode, missing plugin node; only then is the store flow launched.
        BillingLog("PURCHASE_CLICK", "sku=" + skuId + " isDebug=" + _isDebugMode + " isSub=" + IsSubscriptionSku(skuId) + " isSlot=" + IsSlotSku(skuId));
		
		if (_billingUnsupportedPlatform)
{
    GetNode<AlertLayer>("/root/AlertLayer")
        .ShowAlert(Tr("KEY_STORE_ANDROID_ONLY"), "info");

    return;
}

        // A blocked SKU gives no alert; re-applying the locks simply disables the button again.
        if (IsBlockedPremiumPurchase(skuId))
{
    ApplyPremiumPlanPurchaseLocks();
    return;
}

        // Debug mode grants the SKU locally through ProcessPurchaseSuccessAsync without the plugin
        // or the network.
        if (_isDebugMode)
        {
            BillingLog("PURCHASE_DEBUG_MODE", "sku=" + skuId);

            await ProcessPurchaseSuccessAsync(skuId);

            return;
        }

        // Protección contra referencia nula del JNI
        // Si el plugin aún no se ha inicializado o la reconexión falló.
        if (_playBilling == null)
        {
            BillingErr("PURCHASE_ABORT_NO_BILLING_NODE", "sku=" + skuId);
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_ERR_PAYMENT"), "error");
            return;
        }

        // The loader stays visible after a successful launch until OnPurchasesUpdated hides it. It
        // is hidden here only on a non-zero immediate code or an exception.
        GetNode<LoadingLayer>("/root/LoadingLayer").ShowLoader();

        try
        {
            Variant launchRes;
            if (IsSubscriptionSku(skuId))
            {
                // If no product details arrived for this SKU, empty base plan and offer ids are
                // passed.
                string basePlanId = _subscriptionBasePlanBySku.ContainsKey(skuId) ? _subscriptionBasePlanBySku[skuId] : "";
                string offerId = _subscriptionOfferBySku.ContainsKey(skuId) ? _subscriptionOfferBySku[skuId] : "";

                BillingLog("PURCHASE_SUBSCRIPTION_CALL", "sku=" + skuId + " basePlanId='" + basePlanId + "' offerId='" + offerId + "'");
                // Only the three monthly plans use this call; the lifetime plan and slot packs
                // take the one-time branch below.
                launchRes = _playBilling.Call("purchase_subscription", skuId, basePlanId, offerId, false);
                BillingLog("PURCHASE_SUBSCRIPTION_RETURN", "sku=" + skuId + " variantType=" + launchRes.VariantType);
            }
            else
            {
                BillingLog("PURCHASE_INAPP_CALL", "sku=" + skuId);
                launchRes = _playBilling.Call("purchase", skuId, "", "", false);
                BillingLog("PURCHASE_INAPP_RETURN", "sku=" + skuId + " variantType=" + launchRes.VariantType);
            }

            // Only dictionary return values are inspected; any other value is treated as a started
            // flow.
            if (launchRes.VariantType == Variant.Type.Dictionary)
            {
                var responseDict = launchRes.AsGodotDictionary();
                BillingLog("PURCHASE_RETURN_DICT", "code=" + GetBillingResponseCode(responseDict) + " hasDebugMessage=" + responseDict.ContainsKey("debug_message"));

                // A dictionary with neither response_code nor status reads as 0, which means
                // success.
                int responseCode = GetBillingResponseCode(responseDict);

                if (responseCode != 0)
                {
                    GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();

                    string debugMsg = responseDict.ContainsKey("debug_message")
                        ? responseDict["debug_message"].ToString()
                        : "Error";

                    BillingErr("PURCHASE_RETURN_STATUS_ERROR", "sku=" + skuId + " code=" + responseCode + " msg=" + debugMsg);

                    GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_ERR_PAYMENT"), "error");

                    // Code 7 is Play Billing's item-already-owned response. Re-querying both types
                    // lets a purchase that is owned but not yet processed be verified and, for
                    // slot packs, consumed, which frees them for purchase again.
                    if (responseCode == 7)
                    {
                        BillingLog("PURCHASE_ALREADY_OWNED_QUERY_INAPP", "sku=" + skuId);
                        _playBilling.Call("query_purchases", 0);

                        BillingLog("PURCHASE_ALREADY_OWNED_QUERY_SUBS", "sku=" + skuId);
                        _playBilling.Call("query_purchases", 1);
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Covers exceptions thrown by the plugin calls; the loader is hidden, the error is
            // reported without being awaited, and a payment alert is shown.
            GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();
            BillingErr("PURCHASE_EXCEPTION", "sku=" + skuId + " type=" + e.GetType().Name + " message=" + e.Message);

            _ = ErrorReporter.ReportExceptionAsync(
    "DBMaster Billing Purchase Exception: " + e.GetType().Name,
    e,
    new Dictionary<string, object>
    {
        { "screen", "StoreScreen" },
        { "action", "PURCHASE_ITEM" },
        { "sku", skuId },
        { "is_subscription", IsSubscriptionSku(skuId) },
        { "is_slot", IsSlotSku(skuId) },
        { "os", OS.GetName() },
        { "model", OS.GetModelName() }
    });

            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_ERR_PAYMENT"), "error");
        }
    }

    private async void OnPurchasesUpdated(Variant responseVariant)
    {
        BillingLog("PURCHASE_UPDATED_RECEIVED", "");

        // The loader is hidden first, whatever the outcome.
        GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();

        var responseData = (Godot.Collections.Dictionary)responseVariant;

        BillingLog("PURCHASE_UPDATED_DICT", "code=" + GetBillingResponseCode(responseData) + " hasPurchases=" + responseData.ContainsKey("purchases"));

        int responseCode = GetBillingResponseCode(responseData);

        if (responseCode != 0)
        {
            string debugMsg = responseData.ContainsKey("debug_message")
                ? responseData["debug_message"].ToString()
                : "Error";

            BillingErr("PURCHASE_UPDATED_STATUS_ERROR", "code=" + responseCode + " msg=" + debugMsg);

            // Code 7 warns and re-queries both types, code 1 (user cancelled) returns silently,
            // and every other non-zero code shows a payment error.
            if (responseCode == 7) // ALREADY_OWNED
            {
                // ¿El usuario ya pagó pero no recibió acuse de recibo tras reinstalar?
                // Preguntamos a Google si tiene algún pago pendiente de sincronizar servidor/slots.
                GetNode<AlertLayer>("/root/AlertLayer")
                    .ShowAlert(Tr("KEY_PURCHASE_PENDING_SYNC"), "warning");

                BillingLog("PURCHASE_UPDATED_ALREADY_OWNED_QUERY_INAPP", "");
                _playBilling.Call("query_purchases", 0);

                BillingLog("PURCHASE_UPDATED_ALREADY_OWNED_QUERY_SUBS", "");
                _playBilling.Call("query_purchases", 1);
            }
            else if (responseCode != 1) // No es Cancelado por usuario
            {
                GetNode<AlertLayer>("/root/AlertLayer")
                    .ShowAlert(Tr("KEY_ERR_PAYMENT"), "error");
            }
            return;
        }

        // A success response without purchases is logged with a full dump of the dictionary.
        if (!responseData.ContainsKey("purchases"))
        {
            BillingErr("PURCHASE_UPDATED_NO_PURCHASES_KEY", DictDebug(responseData));
            return;
        }

        var purchases = (Godot.Collections.Array)responseData["purchases"];

        BillingLog("PURCHASE_UPDATED_PURCHASES_COUNT", "count=" + purchases.Count);

        // The purchases are processed one at a time, each awaiting server verification before the
        // next.
        await ProcessPurchasesArrayAsync(purchases);
    }

    private void OnPurchaseError(int code, string message)
    {
        GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();
        // Code 1 is silent; any other code is logged and shown as a payment error.
        if (code != 1)
        { // El código 1 en Google Billing es Compra Cancelada por el usuario
            GD.PrintErr($"DBMASTER_BILLING_PURCHASE_ERROR code={code}");
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_ERR_PAYMENT"), "error");
        }
    }

    private string GetApiLanguage()
    {
        // Locales starting with "en" send "en" and every other locale sends "es"; e.g. "en_US"
        // gives "en" and "fr" gives "es".
        string godotLocale = TranslationServer.GetLocale().ToLower();

        return godotLocale.StartsWith("en") ? "en" : "es";
    }

    private string ExtractApiMessage(string responseText)
    {
        try
        {
            // Any parse failure, a non-object root or a non-string value throws inside the try and
            // ends with an empty string.
            using var doc = JsonDocument.Parse(responseText);
            var root = doc.RootElement;

            // A top-level "message" is preferred. Otherwise the first "errors" property that holds
            // a non-empty array supplies its first element; e.g. {"errors":{"sku":["Invalid
            // SKU"]}} gives "Invalid SKU".
            if (root.TryGetProperty("message", out var messageElement))
            {
                return messageElement.GetString() ?? "";
            }

            if (root.TryGetProperty("errors", out var errorsElement))
            {
                foreach (var property in errorsElement.EnumerateObject())
                {
                    var value = property.Value;

                    if (value.ValueKind == JsonValueKind.Array && value.GetArrayLength() > 0)
                    {
                        return value[0].GetString() ?? "";
                    }
                }
            }
        }
        catch
        {
            // Si la respuesta no es JSON, no intentamos adivinar el mensaje.
        }

        return "";
    }

    private async Task<bool> ProcessPurchaseSuccessAsync(string sku, string purchaseToken = "debug_token", string transactionId = "debug_gpa_123")
    {
        // Returns true only when privileges were applied. ProcessPurchasesArrayAsync relies on
        // this to decide whether to consume or acknowledge, and the default token and transaction
        // id are used by the debug path.
        BillingLog("SERVER_VERIFY_START", "sku=" + sku + " tokenEmpty=" + string.IsNullOrEmpty(purchaseToken) + " transactionId=" + transactionId + " api=" + "https://dbmaster.example/api" + "/billing/verify");

        // Si estamos en el modo debug local, no tocamos el backend
        if (_isDebugMode)
        {
            // The debug branch returns before the loader is shown, and it always succeeds.
            ApplyLocalPrivileges(sku);
            ApplyPremiumPlanPurchaseLocks();

            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_PURCHASE_SUCCESS"), "success");
            return true;
        }

        GetNode<LoadingLayer>("/root/LoadingLayer").ShowLoader();

        // The amount comes from the static price table and the currency is fixed, whatever
        // localized price the store showed.
        var data = new Dictionary<string, object>
{
    { "sku", sku },
    { "transaction_id", transactionId },
    { "amount", GetStaticAmountForSku(sku) },
    { "currency", "USD" },
    { "google_token", purchaseToken }
};

        string jsonBody = JsonSerializer.Serialize(data);

        BillingLog("SERVER_VERIFY_PAYLOAD", "sku=" + sku + " transactionId=" + transactionId + " amount=" + GetStaticAmountForSku(sku) + " tokenEmpty=" + string.IsNullOrEmpty(purchaseToken));
        BillingLog("SERVER_VERIFY_TOKEN", "sessionTokenEmpty=" + string.IsNullOrEmpty(SessionManager.Instance.CurrentToken));

        // A new client is created for each verification and disposed when the method ends.
        using var client = new System.Net.Http.HttpClient();
        client.DefaultRequestHeaders.Add("Accept", "application/json");
        client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
        // The session token is sent as a Bearer token even when it is empty; the log above records
        // only whether it was empty.
        client.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);

        var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        try
        {
            BillingLog("SERVER_VERIFY_POST_CALL", "");
            HttpResponseMessage response = await client.PostAsync("https://dbmaster.example/api/billing/verify", content);
            string responseText = await response.Content.ReadAsStringAsync();
            int status = (int)response.StatusCode;

            BillingLog("SERVER_VERIFY_RESPONSE", "status=" + status + " success=" + response.IsSuccessStatusCode);

            if (response.IsSuccessStatusCode)
            {
                try
                {
                    using var json = JsonDocument.Parse(responseText);
                    var root = json.RootElement;

                    // Server account data is preferred. Without an "account" node, or when the
                    // body fails to parse, the SKU is granted locally, and the method still
                    // returns true.
                    if (root.TryGetProperty("account", out var accountNode))
                    {
                        AccountSyncHelper.ApplyAccountJson(accountNode);

                        BillingLog("ACCOUNT_SESSION_UPDATED_FROM_VERIFY", "tier=" + SessionManager.Instance.PremiumTier + " maxConn=" + SessionManager.Instance.MaxConnections + " maxQueries=" + SessionManager.Instance.MaxQueries);
                    }
                    else
                    {
                        ApplyLocalPrivileges(sku);
                        BillingLog("ACCOUNT_SESSION_LOCAL_FALLBACK", "sku=" + sku);
                    }
                }
                catch (Exception parseEx)
                {
                    BillingErr("ACCOUNT_SESSION_PARSE_ERROR", "type=" + parseEx.GetType().Name + " message=" + parseEx.Message);
                    ApplyLocalPrivileges(sku);
                }

                // The locks run after the session update so buttons and cards reflect the new
                // tier.
                ApplyPremiumPlanPurchaseLocks();

                GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_PURCHASE_SUCCESS"), "success");
                return true;
            }
            else
            {
                GD.PrintErr($"BILLING_VERIFY_FAILED status={status}");
                // The report is started without being awaited.
                ErrorReporter.ReportAsync(
    "DBMaster Billing Verify Failed",
    $"Billing verify failed with status {status}",
    new Dictionary<string, object>
    {
        { "screen", "StoreScreen" },
        { "action", "SERVER_VERIFY_PURCHASE_FAILED" },
        { "sku", sku },
        { "transaction_id", transactionId },
        { "status_code", status },
        { "token_empty", string.IsNullOrEmpty(purchaseToken) },
        { "session_token_empty", string.IsNullOrEmpty(SessionManager.Instance.CurrentToken) },
        { "os", OS.GetName() },
        { "model", OS.GetModelName() }
    });

                // The server's own message is shown when one can be extracted; otherwise the
                // generic payment error is used.
                string apiMessage = ExtractApiMessage(responseText);

                GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(string.IsNullOrWhiteSpace(apiMessage) ? Tr("KEY_ERR_PAYMENT") : apiMessage, "error");
                return false;
            }
        }
        catch (Exception e)
        {
            // Network failures show a check-connection message and return false, so the purchase
            // is left unconsumed and unacknowledged.
            BillingErr("SERVER_VERIFY_EXCEPTION", "type=" + e.GetType().Name + " message=" + e.Message);
            _ = ErrorReporter.ReportExceptionAsync(
    "DBMaster Billing Verify Exception: " + e.GetType().Name,
    e,
    new Dictionary<string, object>
    {
        { "screen", "StoreScreen" },
        { "action", "SERVER_VERIFY_PURCHASE" },
        { "sku", sku },
        { "transaction_id", transactionId },
        { "os", OS.GetName() },
        { "model", OS.GetModelName() }
    });
            GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_CHECK_INTERNET_CONNECTION"), "info");
            return false;
        }
        finally
        {
            // Hides the loader on every non-debug outcome, including exceptions.
            GetNode<LoadingLayer>("/root/LoadingLayer").HideLoader();
        }
    }

    private async Task ProcessPurchasesArrayAsync(Godot.Collections.Array purchases)
    {
        // Each item is skipped when it has no state, its state is not 1, it has no SKU or token,
        // or the server rejects it. index serves only the log lines and is incremented on every
        // path.
        BillingLog("PROCESS_PURCHASES_START", "count=" + purchases.Count);

        int index = 0;

        foreach (var item in purchases)
        {
            var purchase = (Godot.Collections.Dictionary)item;

            BillingLog("PROCESS_PURCHASE_ITEM", "index=" + index + " hasState=" + purchase.ContainsKey("purchase_state") + " hasToken=" + purchase.ContainsKey("purchase_token") + " hasOrder=" + purchase.ContainsKey("order_id"));

            if (!purchase.ContainsKey("purchase_state"))
            {
                BillingErr("PROCESS_PURCHASE_SKIP_NO_STATE", "index=" + index);                index++;
                continue;
            }

            int state = purchase["purchase_state"].AsInt32();

            BillingLog("PROCESS_PURCHASE_STATE", "index=" + index + " state=" + state);

            // Only state 1 (purchased) is processed; items in any other state are left without
            // being consumed or acknowledged.
            if (state != 1)
            {
                BillingErr("PROCESS_PURCHASE_SKIP_NOT_PURCHASED", "index=" + index + " state=" + state);                index++;
                continue;
            }

            // Extraemos el SKU ignorando mayúsculas/minúsculas para seguridad
            string sku = "";
            // The SKU is looked up under products, product_ids, sku and product_id in that order;
            // for multi-product purchases only the first entry is used.
            if (purchase.ContainsKey("products"))
            {
                var products = (Godot.Collections.Array)purchase["products"];
                BillingLog("PROCESS_PURCHASE_PRODUCTS", "index=" + index + " count=" + products.Count + " products=" + VariantDebug(purchase["products"]));
                if (products.Count > 0) sku = products[0].ToString();
            }
            else if (purchase.ContainsKey("product_ids"))
            {
                var products = (Godot.Collections.Array)purchase["product_ids"];
                BillingLog("PROCESS_PURCHASE_PRODUCT_IDS", "index=" + index + " count=" + products.Count + " productIds=" + VariantDebug(purchase["product_ids"]));
                if (products.Count > 0) sku = products[0].ToString();
            }
            else if (purchase.ContainsKey("sku"))
            {
                sku = purchase["sku"].ToString();
            }
            else if (purchase.ContainsKey("product_id"))
            {
                sku = purchase["product_id"].ToString();
            }

            if (string.IsNullOrEmpty(sku))
            {
                BillingErr("PROCESS_PURCHASE_SKIP_EMPTY_SKU", "index=" + index);                index++;
                continue;
            }

            string token = purchase.ContainsKey("purchase_token") ? purchase["purchase_token"].ToString() : "";
            // A missing order_id sends an empty transaction id to the server.
            string transactionId = purchase.ContainsKey("order_id") ? purchase["order_id"].ToString() : "";

            BillingLog("PROCESS_PURCHASE_EXTRACTED", "index=" + index + " sku=" + sku + " isSlot=" + IsSlotSku(sku) + " isSub=" + IsSubscriptionSku(sku) + " tokenEmpty=" + string.IsNullOrEmpty(token) + " transactionId=" + transactionId);

            // Without a token nothing can be verified, consumed or acknowledged.
            if (string.IsNullOrEmpty(token))
            {
                BillingErr("PROCESS_PURCHASE_SKIP_EMPTY_TOKEN", "index=" + index + " sku=" + sku);                index++;
                continue;
            }

            BillingLog("PROCESS_PURCHASE_SERVER_START", "sku=" + sku + " transactionId=" + transactionId);

            bool serverOk = await ProcessPurchaseSuccessAsync(sku, token, transactionId);

            BillingLog("PROCESS_PURCHASE_SERVER_END", "sku=" + sku + " serverOk=" + serverOk);

            // After a failed verification nothing is consumed or acknowledged, so the store
            // returns the purchase again on later queries and verification is retried.
            if (!serverOk)
            {
                BillingErr("PROCESS_PURCHASE_NOT_CONSUMING_SERVER_FAILED", "sku=" + sku);                index++;
                continue;
            }

            // FUENTE DE LA VERDAD: Diferenciamos cómo confirmar en Google Play
            if (IsSlotSku(sku))
            {
                // Only slot SKUs are consumed; the lifetime plan and subscriptions take the
                // acknowledge branch.
                BillingLog("CONSUME_CALL", "sku=" + sku + " tokenEmpty=" + string.IsNullOrEmpty(token));

                // Los slots se CONSUMEN (desaparecen de Google para permitir recompras infinitas)
                _playBilling.Call("consume_purchase", token);
            }
            else
            {
                // Covers the lifetime plan and all subscriptions, which stay owned in the store.
                BillingLog("ACKNOWLEDGE_CALL", "sku=" + sku + " tokenEmpty=" + string.IsNullOrEmpty(token));

                // Las suscripciones NO se consumen, solo se CONFIRMAN (Acknowledge) para evitar el reembolso de 3 días
                _playBilling.Call("acknowledge_purchase", token);
            }

            index++;
        }

        BillingLog("PROCESS_PURCHASES_END", "");
    }

    private void TranslateStaticUI()
    {
        // The limits printed here (6/10, 10/25, 25/100 connections and queries) are the same ones
        // ApplyLocalPrivileges grants for basic, medium and full.
        _lblBasicThings.Text = $"6 {Tr("KEY_CONNECTIONS")}\n10 {Tr("KEY_QUERIES_PER_DB")}\n{Tr("KEY_PROFESSIONAL_EXPORT")} (JSON, HTML, XML)";
        _lblMediumThings.Text = $"10 {Tr("KEY_CONNECTIONS")}\n25 {Tr("KEY_QUERIES_PER_DB")}\n{Tr("KEY_PROFESSIONAL_EXPORT")} (JSON, HTML, XML)\n{Tr("KEY_PERFORMANCE_TESTS")}\n{Tr("KEY_SSH_CONNECTION")}";
        _lblFullThings.Text = $"25 {Tr("KEY_CONNECTIONS")}\n100 {Tr("KEY_QUERIES_PER_DB")}\n{Tr("KEY_PROFESSIONAL_EXPORT")} (JSON, HTML, XML, XLSX, PDF)\n{Tr("KEY_PERFORMANCE_TESTS")}\n{Tr("KEY_SSH_CONNECTION")}\n{Tr("KEY_ER_VISUALIZER")}";

        // Actualizamos los botones Premium con sus textos estáticos profesionales por defecto
        SetPremiumButtonText(SkuBasicSub, $"7 {Tr("KEY_DAYS_FREE")}, {Tr("KEY_THEN")} $5.00 / {Tr("KEY_MONTH")}");
        // The premium texts go through SetPremiumButtonText so they become lock base texts; the
        // default prices match GetStaticAmountForSku until store prices replace them.
        SetPremiumButtonText(SkuMediumSub, "$10.00 / " + Tr("KEY_MONTH"));
        SetPremiumButtonText(SkuFullSub, "$25.00 / " + Tr("KEY_MONTH"));
        SetPremiumButtonText(SkuFullLifetime, "$300.00 " + Tr("KEY_PRICE_LIFETIME"));

        // These slot texts stay until valid product details arrive.
        _buttons[SkuConn1].Text = "+1 " + Tr("KEY_CONNECTIONS") + "\n($3.00)";
        _buttons[SkuConn3].Text = "+3 " + Tr("KEY_CONNECTIONS") + "\n($7.00)";
        _buttons[SkuConn5].Text = "+5 " + Tr("KEY_CONNECTIONS") + "\n($10.00)";
        _buttons[SkuConn10].Text = "+10 " + Tr("KEY_CONNECTIONS") + "\n($15.00)";
        _buttons[SkuQuery1].Text = "+1 " + Tr("KEY_QUERIES_PER_DB") + "\n($1.00)";
        _buttons[SkuQuery3].Text = "+3 " + Tr("KEY_QUERIES_PER_DB") + "\n($2.00)";
        _buttons[SkuQuery5].Text = "+5 " + Tr("KEY_QUERIES_PER_DB") + "\n($3.00)";
        _buttons[SkuQuery10].Text = "+10 " + Tr("KEY_QUERIES_PER_DB") + "\n($5.00)";
    }

    private void ApplyLocalPrivileges(string sku)
    {
        // Plan SKUs set absolute limits and the tier, replacing any slot additions already in the
        // session. Slot SKUs add to the current values; e.g. MaxConnections 10 plus conn_slots_3
        // becomes 13. Unknown SKUs change nothing.
        if (sku == SkuBasicSub)
        {
            SessionManager.Instance.MaxConnections = 6;
            SessionManager.Instance.MaxQueries = 10;
            SessionManager.Instance.PremiumTier = "basic";
        }
        else if (sku == SkuMediumSub)
        {
            SessionManager.Instance.MaxConnections = 10;
            SessionManager.Instance.MaxQueries = 25;
            SessionManager.Instance.PremiumTier = "medium";
        }
        else if (sku == SkuFullSub || sku == SkuFullLifetime)
        {
            SessionManager.Instance.MaxConnections = 25;
            SessionManager.Instance.MaxQueries = 100;
            SessionManager.Instance.PremiumTier = "full";
        }
        else if (sku == SkuConn1) { SessionManager.Instance.MaxConnections += 1; }
        else if (sku == SkuConn3) { SessionManager.Instance.MaxConnections += 3; }
        else if (sku == SkuConn5) { SessionManager.Instance.MaxConnections += 5; }
        else if (sku == SkuConn10) { SessionManager.Instance.MaxConnections += 10; }
        else if (sku == SkuQuery1) { SessionManager.Instance.MaxQueries += 1; }
        else if (sku == SkuQuery3) { SessionManager.Instance.MaxQueries += 3; }
        else if (sku == SkuQuery5) { SessionManager.Instance.MaxQueries += 5; }
        else if (sku == SkuQuery10) { SessionManager.Instance.MaxQueries += 10; }
    }

    /// <summary>
    /// Decides consume versus acknowledge after verification; the eight slot SKUs are the only
    /// consumable products.
    /// </summary>
    private bool IsSlotSku(string sku)
    {
        return sku == SkuConn1 || sku == SkuConn3 || sku == SkuConn5 || sku == SkuConn10 ||
               sku == SkuQuery1 || sku == SkuQuery3 || sku == SkuQuery5 || sku == SkuQuery10;
    }

    /// <summary>
    /// The lifetime SKU is excluded, so it is bought through the one-time purchase call.
    /// </summary>
    private bool IsSubscriptionSku(string sku)
    {
        return sku == SkuBasicSub || sku == SkuMediumSub || sku == SkuFullSub;
    }

    /// <summary>
    /// These amounts are sent to the server as the paid price; unknown SKUs give 0.0.
    /// </summary>
    private double GetStaticAmountForSku(string sku)
    {
        if (sku == SkuBasicSub) return 5.0;
        if (sku == SkuMediumSub) return 10.0;
        if (sku == SkuFullSub) return 25.0;
        if (sku == SkuFullLifetime) return 300.0;
        if (sku == SkuConn1) return 3.0;
        if (sku == SkuConn3) return 7.0;
        if (sku == SkuConn5) return 10.0;
        if (sku == SkuConn10) return 15.0;
        if (sku == SkuQuery1) return 1.0;
        if (sku == SkuQuery3) return 2.0;
        if (sku == SkuQuery5) return 3.0;
        if (sku == SkuQuery10) return 5.0;
        return 0.0;
    }

    // Cuando Google nos dice que ya tenemos el producto activo en su nube
    private async void OnQueryPurchasesResponse(Variant responseVariant)
    {
        // Answers both query_purchases calls. Each response runs its own processing pass, so the
        // passes for the two product types can interleave while they await the server.
        BillingLog("QUERY_PURCHASES_RESPONSE_RECEIVED", "");

        var responseData = (Godot.Collections.Dictionary)responseVariant;

        BillingLog("QUERY_PURCHASES_RESPONSE_DICT", "code=" + GetBillingResponseCode(responseData) + " hasPurchases=" + responseData.ContainsKey("purchases"));

        // A failed query is only logged; the user sees no alert.
        int responseCode = GetBillingResponseCode(responseData);
        if (responseCode != 0)
        {
            string debugMsg = responseData.ContainsKey("debug_message")
                ? responseData["debug_message"].ToString()
                : "Error";

            BillingErr("QUERY_PURCHASES_STATUS_ERROR", "code=" + responseCode + " msg=" + debugMsg);
            return;
        }
        if (!responseData.ContainsKey("purchases"))
        {
            BillingErr("QUERY_PURCHASES_NO_PURCHASES_KEY", DictDebug(responseData));
            return;
        }

        var purchases = (Godot.Collections.Array)responseData["purchases"];

        BillingLog("QUERY_PURCHASES_COUNT", "count=" + purchases.Count);

        // Items still owned in the store are verified again here; verified slot packs are consumed
        // and other items acknowledged.
        await ProcessPurchasesArrayAsync(purchases);
    }

    // Cuando la orden ha sido consumida correctamente en Google Play
    private void OnConsumePurchaseResponse(Variant responseVariant)
    {
        // Only logs the arrival; the response content is not read.
        BillingLog("CONSUME_RESPONSE_RECEIVED", "");
    }

    // Cuando la suscripción ha sido reconocida oficialmente por el servidor de Google
    private void OnAcknowledgePurchaseResponse(Variant responseVariant)
    {
        // Only logs the arrival; the session is not changed here.
        BillingLog("ACKNOWLEDGE_RESPONSE_RECEIVED", "");
    }
    /// <summary>
    /// A direct details dictionary with formatted_price is used first, then the first offer of the
    /// list. Returns "" when neither has a price or when a cast throws.
    /// </summary>
    private string ExtractOneTimePrice(Godot.Collections.Dictionary prod)
    {
        try
        {
            // Escenario A: Google encapsula el precio en un diccionario directo
            if (prod.ContainsKey("one_time_purchase_offer_details"))
            {
                var details = (Godot.Collections.Dictionary)prod["one_time_purchase_offer_details"];
                if (details.ContainsKey("formatted_price"))
                {
                    return details["formatted_price"].ToString();
                }
            }

            // Escenario B: Google lo envía en un Array de ofertas (configuración de productos In-App nuevo)
            if (prod.ContainsKey("one_time_purchase_offer_details_list"))
            {
                var offersList = (Godot.Collections.Array)prod["one_time_purchase_offer_details_list"];
                if (offersList.Count > 0)
                {
                    var firstOffer = (Godot.Collections.Dictionary)offersList[0];
                    if (firstOffer.ContainsKey("formatted_price"))
                    {
                        return firstOffer["formatted_price"].ToString();
                    }
                }
            }
        }
        catch (Exception e)
        {
            GD.PrintErr("DBMASTER_BILLING_EXTRACT_ONE_TIME_PRICE_ERROR type=" + e.GetType().Name + " message=" + e.Message);
        }

        return "";
    }
    private string ExtractSubscriptionButtonText(string sku, Godot.Collections.Dictionary prod)
    {
        try
        {
            // The cast throws if the value is not an array; the catch below turns that into an
            // empty text.
            var subDetails = (Godot.Collections.Array)prod["subscription_offer_details"];

            if (subDetails.Count <= 0)
                return "";

            var bestOffer = SelectBestSubscriptionOffer(subDetails);

            // A missing base_plan_id leaves any previously stored value for the SKU in place.
            if (bestOffer.ContainsKey("base_plan_id"))
            {
                _subscriptionBasePlanBySku[sku] = bestOffer["base_plan_id"].ToString();
            }

            // A missing or nil offer_id stores "", so purchases use the base plan with no offer.
            if (bestOffer.ContainsKey("offer_id") && bestOffer["offer_id"].VariantType != Variant.Type.Nil)
            {
                _subscriptionOfferBySku[sku] = bestOffer["offer_id"].ToString();
            }
            else
            {
                _subscriptionOfferBySku[sku] = "";
            }

            var phaseList = GetPricingPhaseList(bestOffer);

            if (phaseList.Count <= 0)
                return "";

            return FormatSubscriptionPhases(phaseList);
        }
        catch (Exception e)
        {
            GD.PrintErr("DBMASTER_BILLING_EXTRACT_SUBSCRIPTION_TEXT_ERROR sku=" + sku + " type=" + e.GetType().Name + " message=" + e.Message);
            return "";
        }
    }

    private Godot.Collections.Dictionary SelectBestSubscriptionOffer(Godot.Collections.Array subDetails)
    {
        // The first offer is the default, and since every score is at least 0 and bestScore starts
        // at -1, an offer is always chosen.
        var bestOffer = (Godot.Collections.Dictionary)subDetails[0];

        int bestScore = -1;

        foreach (var offerItem in subDetails)
        {
            var offer = (Godot.Collections.Dictionary)offerItem;

            var phaseList = GetPricingPhaseList(offer);
            int score = GetOfferScore(phaseList);

            // Strict comparison keeps the earlier offer on ties; e.g. offers scored 100 and 300
            // pick the second, and two offers scored 300 keep the first.
            if (score > bestScore)
            {
                bestScore = score;
                bestOffer = offer;
            }
        }

        return bestOffer;
    }

    /// <summary>
    /// Scores an offer: empty phases 0, any free phase 300, a paid intro whose first paid price is
    /// below the last paid price 200, any other paid intro 150, and plain pricing 100. Example:
    /// 0.99 for 3 cycles then 4.99 gives first 990000 and last 4990000 micros, so 200.
    /// </summary>
    private int GetOfferScore(Godot.Collections.Array phaseList)
    {
        if (phaseList.Count <= 0)
        {
            return 0;
        }

        bool hasFreeTrial = false;
        bool hasDiscountedIntro = false;

        long lowestPriceMicros = -1;
        long highestPriceMicros = -1;

        foreach (var phaseItem in phaseList)
        {
            var phase = (Godot.Collections.Dictionary)phaseItem;

            // A missing price reads as -1 and counts as neither free nor paid.
            long priceMicros = phase.ContainsKey("price_amount_micros")
                ? phase["price_amount_micros"].AsInt64()
                : -1;

            int cycleCount = phase.ContainsKey("billing_cycle_count")
                ? phase["billing_cycle_count"].AsInt32()
                : 0;

            if (priceMicros == 0)
            {
                hasFreeTrial = true;
            }

            // lowestPriceMicros takes the first positive price and highestPriceMicros the last
            // one, so they follow phase order rather than the actual minimum and maximum.
            if (priceMicros > 0)
            {
                if (lowestPriceMicros < 0)
                {
                    lowestPriceMicros = priceMicros;
                }

                highestPriceMicros = priceMicros;
            }

            // A paid phase with a positive cycle count is treated as an introductory price; a
            // recurring phase has a count of 0.
            if (priceMicros > 0 && cycleCount > 0)
            {
                hasDiscountedIntro = true;
            }
        }

        if (hasFreeTrial)
        {
            return 300;
        }

        if (hasDiscountedIntro && lowestPriceMicros > 0 && highestPriceMicros > lowestPriceMicros)
        {
            return 200;
        }

        if (hasDiscountedIntro)
        {
            return 150;
        }

        return 100;
    }

    /// <summary>
    /// Builds the button text from pricing phases. Each kind of phase overwrites its own text, so
    /// the last phase of each kind wins. Example: a free P7D phase plus a $5.00 recurring phase
    /// gives "7 &lt;days free&gt;, &lt;then&gt; $5.00 / &lt;month&gt;".
    /// </summary>
    private string FormatSubscriptionPhases(Godot.Collections.Array phaseList)
    {
        string introText = "";
        string discountedIntroText = "";
        string recurringText = "";

        for (int i = 0; i < phaseList.Count; i++)
        {
            var phase = (Godot.Collections.Dictionary)phaseList[i];

            string formattedPrice = phase.ContainsKey("formatted_price")
                ? phase["formatted_price"].ToString()
                : "";

            string billingPeriod = phase.ContainsKey("billing_period")
                ? phase["billing_period"].ToString()
                : "";

            long priceMicros = phase.ContainsKey("price_amount_micros")
                ? phase["price_amount_micros"].AsInt64()
                : -1;

            int cycleCount = phase.ContainsKey("billing_cycle_count")
                ? phase["billing_cycle_count"].AsInt32()
                : 0;

            // Any phase priced at zero becomes the free-trial text, whether or not its formatted
            // price is valid.
            if (priceMicros == 0)
            {
                introText = FormatFreeTrialText(billingPeriod);
            }
            else if (IsValidGooglePrice(formattedPrice))
            {
                // Example: "$0.99", P1M, 3 cycles gives 3 months, so "$0.99 / <month> x 3". "P1W"
                // parses as neither months nor days and falls back to "price x cycles".
                if (cycleCount > 0)
                {
                    int months = GetMonthsFromBillingPeriod(billingPeriod) * cycleCount;
                    int days = GetDaysFromBillingPeriod(billingPeriod) * cycleCount;

                    if (months > 0)
                    {
                        discountedIntroText = $"{formattedPrice} / {Tr("KEY_MONTH")} x {months}";
                    }
                    else if (days > 0)
                    {
                        // The day label is the KEY_DAYS_FREE translation with any "7 " removed;
                        // e.g. P3D over 2 cycles gives "$0.50 x 6" followed by that label.
                        discountedIntroText = $"{formattedPrice} x {days} {Tr("KEY_DAYS_FREE").Replace("7 ", "")}";
                    }
                    else
                    {
                        discountedIntroText = $"{formattedPrice} x {cycleCount}";
                    }
                }
                else
                {
                    // The recurring text always uses the monthly label, whatever the billing
                    // period.
                    recurringText = formattedPrice + " / " + Tr("KEY_MONTH");
                }
            }
        }

        // Priority: free trial plus recurring, then discounted intro plus recurring, then
        // recurring alone, then the intro alone; a free trial with no recurring price gives "".
        if (!string.IsNullOrWhiteSpace(introText) && !string.IsNullOrWhiteSpace(recurringText))
        {
            return $"{introText}, {Tr("KEY_THEN")} {recurringText}";
        }

        if (!string.IsNullOrWhiteSpace(discountedIntroText) && !string.IsNullOrWhiteSpace(recurringText))
        {
            return $"{discountedIntroText}, {Tr("KEY_THEN")} {recurringText}";
        }

        if (!string.IsNullOrWhiteSpace(recurringText))
        {
            return recurringText;
        }

        if (!string.IsNullOrWhiteSpace(discountedIntroText))
        {
            return discountedIntroText;
        }

        return "";
    }

    private int GetMonthsFromBillingPeriod(string billingPeriod)
    {
        // Only the plain "P<n>M" form parses; e.g. "P3M" gives 3, while "P1Y" or "P1M2D" give 0.
        if (string.IsNullOrWhiteSpace(billingPeriod))
        {
            return 0;
        }

        if (billingPeriod.StartsWith("P") && billingPeriod.EndsWith("M"))
        {
            if (int.TryParse(billingPeriod.Replace("P", "").Replace("M", ""), out int months))
            {
                return months;
            }
        }

        return 0;
    }

    private int GetDaysFromBillingPeriod(string billingPeriod)
    {
        // Only the plain "P<n>D" form parses; e.g. "P14D" gives 14, while "P1M2D" gives 0 because
        // "1M2" does not parse.
        if (string.IsNullOrWhiteSpace(billingPeriod))
        {
            return 0;
        }

        if (billingPeriod.StartsWith("P") && billingPeriod.EndsWith("D"))
        {
            if (int.TryParse(billingPeriod.Replace("P", "").Replace("D", ""), out int days))
            {
                return days;
            }
        }

        return 0;
    }

    private string FormatFreeTrialText(string billingPeriod)
    {
        // P7D and P1W give 7; any other "P...D" has P and D stripped and is used as-is; everything
        // else, including "", falls back to 7.
        if (billingPeriod == "P7D" || billingPeriod == "P1W")
        {
            return "7 " + Tr("KEY_DAYS_FREE");
        }

        if (billingPeriod.StartsWith("P") && billingPeriod.EndsWith("D"))
        {
            return billingPeriod.Replace("P", "").Replace("D", "") + " " + Tr("KEY_DAYS_FREE");
        }

        return "7 " + Tr("KEY_DAYS_FREE");
    }

    private bool IsValidGooglePrice(string price)
    {
        if (string.IsNullOrWhiteSpace(price))
        {
            return false;
        }

        // After trimming and uppercasing, the listed placeholder strings are rejected in any
        // casing and with surrounding spaces; e.g. " n/a " is invalid.
        string normalized = price.Trim().ToUpperInvariant();

        return normalized != "N/A" &&
               normalized != "NA" &&
               normalized != "MA" &&
               normalized != "NULL";
    }

    /// <summary>
    /// response_code takes precedence over status; when both are missing the result is 0, which
    /// callers treat as success.
    /// </summary>
    private int GetBillingResponseCode(Godot.Collections.Dictionary dict)
    {
        if (dict.ContainsKey("response_code"))
        {
            return dict["response_code"].AsInt32();
        }

        if (dict.ContainsKey("status"))
        {
            return dict["status"].AsInt32();
        }

        return 0;
    }
    /// <summary>
    /// Accepts pricing_phases either as an array or as a dictionary holding pricing_phase_list. Any
    /// other shape, or a missing key, gives an empty array, which scores 0 and formats as "".
    /// </summary>
    private Godot.Collections.Array GetPricingPhaseList(Godot.Collections.Dictionary offer)
    {
        if (!offer.ContainsKey("pricing_phases"))
        {
            return new Godot.Collections.Array();
        }

        Variant pricingPhasesVariant = offer["pricing_phases"];

        // Caso 1: este plugin lo manda como Array directo
        if (pricingPhasesVariant.VariantType == Variant.Type.Array)
        {
            return pricingPhasesVariant.AsGodotArray();
        }

        // Caso 2: algunos plugins lo mandan como Dictionary con pricing_phase_list
        if (pricingPhasesVariant.VariantType == Variant.Type.Dictionary)
        {
            var pricingPhasesDict = pricingPhasesVariant.AsGodotDictionary();

            if (pricingPhasesDict.ContainsKey("pricing_phase_list"))
            {
                return pricingPhasesDict["pricing_phase_list"].AsGodotArray();
            }
        }

        return new Godot.Collections.Array();
    }
}
