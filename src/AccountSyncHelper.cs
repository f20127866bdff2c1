/*
 * Keeps a static snapshot of the signed-in user's account in step with a remote account-status
 * endpoint. RefreshAccountStatusAsync needs a SessionManager instance with a non-empty token. It
 * sends a GET with language and bearer headers and passes the response's "account" object to
 * ApplyAccountJson. That method stores name, email, expiry and usage here and writes tier and
 * limits onto SessionManager.Instance. FormatTier turns a tier string into a translated plan
 * label.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using HttpClient = System.Net.Http.HttpClient;

public static class AccountSyncHelper
{
    public static string Name { get; private set; } = "";
    public static string Email { get; private set; } = "";
    public static string PremiumExpiresAt { get; private set; } = "";
    public static int UsedConnections { get; private set; } = 0;
    public static int UsedQueries { get; private set; } = 0;
    public static bool TwoFactorEnabled { get; private set; } = false;

    /// <summary>
    /// Only properties present in the JSON are overwritten, and missing ones keep their earlier
    /// values. A value of the wrong kind makes GetString or GetInt32 throw, leaving the fields
    /// already assigned changed; RefreshAccountStatusAsync catches that exception.
    /// </summary>
    public static void ApplyAccountJson(JsonElement account)
    {
        if (account.TryGetProperty("name", out JsonElement nameEl))
            Name = nameEl.GetString() ?? "";

        if (account.TryGetProperty("email", out JsonElement emailEl))
            Email = emailEl.GetString() ?? "";

        if (account.TryGetProperty("premium_tier", out JsonElement tierEl))
            SessionManager.Instance.PremiumTier = tierEl.GetString() ?? "free";

        if (account.TryGetProperty("premium_expires_at", out JsonElement expiresEl))
            PremiumExpiresAt = expiresEl.ValueKind != JsonValueKind.Null ? expiresEl.GetString() ?? "" : "";

        if (account.TryGetProperty("max_connections", out JsonElement maxConnEl))
            SessionManager.Instance.MaxConnections = maxConnEl.GetInt32();

        if (account.TryGetProperty("max_queries", out JsonElement maxQueriesEl))
            SessionManager.Instance.MaxQueries = maxQueriesEl.GetInt32();

        if (account.TryGetProperty("used_connections", out JsonElement usedConnEl))
            UsedConnections = usedConnEl.GetInt32();

        if (account.TryGetProperty("used_queries", out JsonElement usedQueriesEl))
            UsedQueries = usedQueriesEl.GetInt32();

        if (account.TryGetProperty("two_factor_enabled", out JsonElement twoFactorEl))
            TwoFactorEnabled = twoFactorEl.GetInt32() == 1;
    }

    private static string GetApiLanguage()
    {
        string locale = TranslationServer.GetLocale().ToLower();
        // Any locale not starting with "en" is sent as Spanish, e.g. "en_US" gives "en" but "fr"
        // gives "es".
        return locale.StartsWith("en") ? "en" : "es";
    }

    public static async Task<bool> RefreshAccountStatusAsync(bool showErrors = false)
    {
        // Both guards return false before any request, without logging or showing an alert.
        if (SessionManager.Instance == null)
            return false;

        if (string.IsNullOrEmpty(SessionManager.Instance.CurrentToken))
            return false;

        try
        {
            using HttpClient client = new HttpClient();
            client.DefaultRequestHeaders.Add("Accept", "application/json");
            client.DefaultRequestHeaders.Add("X-App-Language", GetApiLanguage());
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);

            HttpResponseMessage response = await client.GetAsync("https://dbmaster.example/api/account/status");
            string json = await response.Content.ReadAsStringAsync();

            GD.Print($"DBMASTER_ACCOUNT_SYNC status={(int)response.StatusCode} success={response.IsSuccessStatusCode}");

            // A non-success status returns false without parsing the body; an alert appears only
            // when showErrors is set, and the null-conditional lookups skip it when the tree or
            // the AlertLayer node is absent.
            if (!response.IsSuccessStatusCode)
            {
                if (showErrors)
                {
                    AlertLayer alert = (Engine.GetMainLoop() as SceneTree)?.Root.GetNodeOrNull<AlertLayer>("/root/AlertLayer");
                    alert?.ShowAlert(TranslationServer.Translate("KEY_ACCOUNT_SYNC_FAILED").ToString(), "error");
                }

                return false;
            }

            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;

            // A successful response without an "account" object also returns false, silently.
            if (root.TryGetProperty("account", out JsonElement account))
            {
                ApplyAccountJson(account);
                return true;
            }

            return false;
        }
        catch (Exception e)
        {
            GD.PrintErr($"DBMASTER_ACCOUNT_SYNC_ERROR {e}");
            
            // The report task is discarded, not awaited, so the method returns false without
            // waiting for it.
            _ = ErrorReporter.ReportExceptionAsync(
                $"DBMaster Account Sync Error: {e.GetType().Name}",
                e,
                new System.Collections.Generic.Dictionary<string, object>
                {
                    { "screen", "AccountSyncHelper" },
                    { "action", "REFRESH_ACCOUNT_STATUS" },
                    { "show_errors", showErrors },
                    { "os", OS.GetName() },
                    { "model", OS.GetModelName() }
                });
                
            if (showErrors)
            {
                AlertLayer alert = (Engine.GetMainLoop() as SceneTree)?.Root.GetNodeOrNull<AlertLayer>("/root/AlertLayer");
                alert?.ShowAlert(TranslationServer.Translate("KEY_ACCOUNT_SYNC_FAILED").ToString(), "error");
            }
            return false;
        }
    }

    public static string FormatTier(string tier)
    {
        // Null becomes "free" and input is trimmed and lowercased, e.g. " Premium_Full " becomes
        // "premium_full" and maps to KEY_PLAN_FULL.
        string normalized = (tier ?? "free").Trim().ToLowerInvariant();

        // Each of basic, medium and full has several accepted spellings mapping to one key; every
        // other string, "free" included, falls through to KEY_PLAN_FREE.
        return normalized switch
        {
            "basic" => TranslationServer.Translate("KEY_PLAN_BASIC").ToString(),
            "medium" => TranslationServer.Translate("KEY_PLAN_MEDIUM").ToString(),
            "full" => TranslationServer.Translate("KEY_PLAN_FULL").ToString(),

            "premium_basic" => TranslationServer.Translate("KEY_PLAN_BASIC").ToString(),
            "premium_medium" => TranslationServer.Translate("KEY_PLAN_MEDIUM").ToString(),
            "premium_full" => TranslationServer.Translate("KEY_PLAN_FULL").ToString(),

            "premium_basic_monthly" => TranslationServer.Translate("KEY_PLAN_BASIC").ToString(),
            "premium_medium_monthly" => TranslationServer.Translate("KEY_PLAN_MEDIUM").ToString(),
            "premium_full_monthly" => TranslationServer.Translate("KEY_PLAN_FULL").ToString(),

            "premium_full_lifetime" => TranslationServer.Translate("KEY_PLAN_FULL").ToString(),

            _ => TranslationServer.Translate("KEY_PLAN_FREE").ToString()
        };
    }
}
