// Stand-in for the program's backend: the five HTTPS hosts src calls (app-backend.example: login and connections,
// register-api.example: register, auth-service.example: forgot password, dbmaster.example: account, logout, billing,
// reports.example: error reports), all served on https://127.0.0.1:443 and told apart by Host. State is in memory.
// Certificate: --cert=/path.pfx or BACKEND_CERT (default /var/lib/program-backend/backend.pfx); port: BACKEND_PORT.
// With --crl=/path.crl it also serves that CRL on http://127.0.0.1:80/crl/ca.crl (the certificate's CRL point).
// Plans (connections / queries): free 3/5, basic 6/10, medium 10/25, full 25/100; bought slot packs add to these.
// Nothing is paid unless a test's own call says so. Test-only routes (any host):
//   GET  /test/reset-code?email=E   -> {email, code, password_reset_token, verified}   last forgot-password code for E
//   GET  /test/2fa-secret?email=E   -> {secret, pending_secret, two_factor_enabled}    to compute a TOTP code
//   POST /test/plan {email, plan: free|basic|medium|full} -> {account}   (a paid plan runs 30 days)
//   POST /test/purchases {google_token, sku}  allows that purchase for POST /api/billing/verify
//   GET  /test/reports              -> stored error reports (array)
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QRCoder;

// Runs an ASP.NET Core server whose routes are mostly bound to one Host, with all data in a State
// object that routes read and change only under the single gate lock, any request body being
// awaited first. Who maps a bearer token to a user; Account builds limits through Tier, which also
// drops a lapsed plan to free. Body and S read JSON loosely, so a missing or null field, or an
// unparsable body, gives empty strings. Flows go in order: login then login/2fa; forgot start,
// verify, reset; 2FA setup then confirm; import request, then accept or cancel, then result.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
string certPath = builder.Configuration["cert"] ?? Environment.GetEnvironmentVariable("BACKEND_CERT") ?? "/var/lib/program-backend/backend.pfx";
int port = int.Parse(Environment.GetEnvironmentVariable("BACKEND_PORT") ?? "443");
string? crlPath = builder.Configuration["crl"];
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, port, o => o.UseHttps(certPath));
    if (crlPath != null) k.Listen(IPAddress.Loopback, 80);
});
var app = builder.Build();
if (crlPath != null) app.MapGet("/crl/ca.crl", () => Results.File(crlPath, "application/pkix-crl")).RequireHost("127.0.0.1");

var gate = new object();
var st = new State();
var plans = new Dictionary<string, (int Conn, int Queries)> { ["free"] = (3, 5), ["basic"] = (6, 10), ["medium"] = (10, 25), ["full"] = (25, 100) };
int[] packs = [1, 3, 5, 10];

User? Who(HttpContext c)
{
    string h = c.Request.Headers.Authorization.ToString();
    return h.StartsWith("Bearer ") && st.Tokens.TryGetValue(h[7..].Trim(), out int id) ? st.Users.FirstOrDefault(u => u.Id == id) : null;
}
User? ByEmail(string email) => st.Users.FirstOrDefault(u => string.Equals(u.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
string Tier(User u)
{
    if (u.Expires is DateTime e && e < DateTime.UtcNow) { u.Tier = "free"; u.Expires = null; } // a lapsed plan falls back to free
    return u.Tier;
}
Dictionary<string, object?> Account(User u)
{
    var (conn, queries) = plans[Tier(u)];
    return new()
    {
        ["id"] = u.Id, ["name"] = u.Name, ["email"] = u.Email, ["premium_tier"] = u.Tier,
        ["premium_expires_at"] = u.Expires?.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
        ["max_connections"] = conn + u.ExtraConnections, ["max_queries"] = queries + u.ExtraQueries,
        ["used_connections"] = st.Conns.Count(c => c.UserId == u.Id), ["used_queries"] = 0,
        ["two_factor_enabled"] = u.TwoFactor ? 1 : 0,
    };
}
string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
string Issue(User u) { string t = NewToken(); st.Tokens[t] = u.Id; return t; }
string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
void ExpireImports() { foreach (var r in st.Imports.Where(r => r.Status == "pending" && r.Created.AddMinutes(10) < DateTime.UtcNow)) r.Status = "expired"; }

var unauth = Fail(401, "Unauthenticated.");
app.MapGet("/", () => Results.Json(new { status = "ok" }));

// ---- app-backend.example: login, connections, connection import ----
var appApi = app.MapGroup("/api").RequireHost("app-backend.example");
appApi.MapPost("/login", async (HttpRequest r) =>
{
    var b = await Body(r);
    lock (gate)
    {
        var u = ByEmail(S(b, "email"));
        if (u == null || !Pw.Check(S(b, "password"), u.Hash)) return Fail(401, "Invalid credentials.", "email", ("status", "error"));
        if (!u.TwoFactor) return Results.Json(new { status = "success", token = Issue(u), account = Account(u) });
        string t = NewToken();
        st.TwoFactorTokens[t] = (u.Id, DateTime.UtcNow.AddMinutes(10));
        return Results.Json(new { status = "requires_2fa", two_factor_token = t, message = "Enter the code from your authenticator app." });
    }
});
appApi.MapPost("/login/2fa", async (HttpRequest r) =>
{
    var b = await Body(r);
    lock (gate)
    {
        if (!st.TwoFactorTokens.TryGetValue(S(b, "two_factor_token"), out var p) || p.Until < DateTime.UtcNow)
            return Fail(422, "The sign-in session has expired. Sign in again.", "two_factor_token");
        var u = st.Users.First(x => x.Id == p.UserId);
        if (!u.TwoFactor || !Totp.Check(u.Secret, S(b, "code"))) return Fail(422, "The verification code is invalid.", "code");
        st.TwoFactorTokens.Remove(S(b, "two_factor_token"));
        return Results.Json(new { status = "success", token = Issue(u), account = Account(u) });
    }
});
appApi.MapPost("/connectioncreate", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        var u = Who(c);
        if (u == null) return unauth;
        string name = S(b, "connection_name").Trim(), original = S(b, "original_name").Trim();
        if (name == "") return Fail(422, "The connection name field is required.", "connection_name");
        var mine = st.Conns.Where(x => x.UserId == u.Id).ToList();
        // An edit (original_name) or a save under a name already kept renames/updates that entry instead of adding one.
        var existing = mine.FirstOrDefault(x => original != "" && x.Name == original) ?? mine.FirstOrDefault(x => x.Name == name);
        if (existing == null)
        {
            int max = (int)Account(u)["max_connections"]!;
            if (mine.Count >= max) return Fail(403, $"Your plan allows {max} connections. Upgrade your plan to add more.");
            existing = new Conn { Id = st.NextConn++, UserId = u.Id, Created = Now() };
            st.Conns.Add(existing);
        }
        existing.Name = name;
        existing.Device = S(b, "device");
        return Results.Json(new { message = "Connection saved.", connection_id = existing.Id }, statusCode: 201);
    }
});
appApi.MapGet("/connections", (HttpContext c) =>
{
    lock (gate)
    {
        var u = Who(c);
        if (u == null) return unauth;
        return Results.Json(st.Conns.Where(x => x.UserId == u.Id)
            .Select(x => new { id = x.Id, connection_name = x.Name, device = x.Device, created_at = x.Created }).ToList());
    }
});
appApi.MapDelete("/connections/{id}", (HttpContext c, string id) =>
{
    lock (gate)
    {
        var u = Who(c);
        if (u == null) return unauth;
        var conn = st.Conns.FirstOrDefault(x => x.UserId == u.Id && x.Id.ToString() == id);
        if (conn == null) return Fail(404, "Connection not found.");
        st.Conns.Remove(conn);
        st.Imports.RemoveAll(x => x.ConnectionId == conn.Id);
        return Results.Json(new { message = "Connection deleted." });
    }
});
appApi.MapPost("/connectionimport/request", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        var u = Who(c);
        if (u == null) return unauth;
        var conn = st.Conns.FirstOrDefault(x => x.UserId == u.Id && x.Id.ToString() == S(b, "connection_id"));
        if (conn == null) return Fail(404, "Connection not found.");
        string key = S(b, "requester_public_key");
        try { using var ec = ECDiffieHellman.Create(); ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key), out _); }
        catch (Exception) { return Fail(422, "The requester public key is invalid.", "requester_public_key"); }
        var req = new ImportReq { Id = Guid.NewGuid().ToString("N"), UserId = u.Id, ConnectionId = conn.Id, Device = S(b, "requester_device"), PublicKey = key };
        st.Imports.Add(req);
        return Results.Json(new { request_id = req.Id, status = req.Status }, statusCode: 201);
    }
});
appApi.MapGet("/connectionimport/pending", (HttpContext c, string? connection_id, string? origin_device) =>
{
    lock (gate)
    {
        var u = Who(c);
        if (u == null) return unauth;
        var conn = st.Conns.FirstOrDefault(x => x.UserId == u.Id && x.Id.ToString() == connection_id);
        if (conn == null) return Fail(404, "Connection not found.");
        ExpireImports();
        return Results.Json(new
        {
            requests = st.Imports.Where(x => x.ConnectionId == conn.Id && x.Status == "pending").OrderByDescending(x => x.Created)
                .Select(x => new { request_id = x.Id, requester_device = x.Device, requester_public_key = x.PublicKey, created_at = x.Created.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'") }).ToList()
        });
    }
});
appApi.MapPost("/connectionimport/{action}", async (HttpContext c, string action) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        var u = Who(c);
        if (u == null) return unauth;
        if (action != "accept" && action != "cancel") return Fail(404, "Not found.");
        ExpireImports();
        var req = st.Imports.FirstOrDefault(x => x.UserId == u.Id && x.Id == S(b, "request_id"));
        if (req == null) return Fail(404, "Import request not found.");
        if (req.Status != "pending") return Fail(422, $"The import request is {req.Status}.", "request_id");
        if (action == "cancel") { req.Status = "cancelled"; return Results.Json(new { message = "Import request cancelled." }); }
        if (S(b, "encrypted_payload") == "") return Fail(422, "The encrypted payload field is required.", "encrypted_payload");
        req.Status = "accepted";
        req.Payload = S(b, "encrypted_payload");
        return Results.Json(new { message = "Import request accepted." });
    }
});
appApi.MapGet("/connectionimport/result/{id}", (HttpContext c, string id) =>
{
    lock (gate)
    {
        var u = Who(c);
        if (u == null) return unauth;
        ExpireImports();
        var req = st.Imports.FirstOrDefault(x => x.UserId == u.Id && x.Id == id);
        if (req == null) return Fail(404, "Import request not found.");
        return Results.Json(new { request = new { request_id = req.Id, status = req.Status, encrypted_payload = req.Payload } });
    }
});

// ---- register-api.example ----
app.MapPost("/api/register", async (HttpRequest r) =>
{
    var b = await Body(r);
    string name = S(b, "name").Trim(), email = S(b, "email").Trim(), password = S(b, "password");
    lock (gate)
    {
        if (name == "") return Fail(422, "The name field is required.", "name");
        if (!System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Fail(422, "The email field must be a valid email address.", "email");
        if (ByEmail(email) != null) return Fail(422, "The email has already been taken.", "email");
        if (password.Length < 8) return Fail(422, "The password field must be at least 8 characters.", "password");
        var u = new User { Id = st.NextUser++, Name = name, Email = email, Hash = Pw.Hash(password) };
        st.Users.Add(u);
        return Results.Json(new { message = "Account created.", user = new { id = u.Id, name, email } }, statusCode: 201);
    }
}).RequireHost("register-api.example");

// ---- auth-service.example: forgot password ----
var forgot = app.MapGroup("/api/password/forgot").RequireHost("auth-service.example");
forgot.MapPost("/start", async (HttpRequest r) =>
{
    var b = await Body(r);
    lock (gate)
    {
        string email = S(b, "email").Trim();
        if (email == "") return Fail(422, "The email field is required.", "email");
        if (!string.Equals(email, S(b, "email_confirmation").Trim(), StringComparison.OrdinalIgnoreCase)) return Fail(422, "The email confirmation does not match.", "email");
        var u = ByEmail(email);
        if (u == null) return Fail(422, "We can't find a user with that email address.", "email");
        st.Resets.RemoveAll(x => x.UserId == u.Id);
        var reset = new Reset { UserId = u.Id, Email = u.Email, Code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6"), Token = NewToken() };
        st.Resets.Add(reset);
        Console.WriteLine($"[forgot-password] code for {u.Email}: {reset.Code}");
        return Results.Json(new { message = "We have sent a verification code to your email.", password_reset_token = reset.Token });
    }
});
forgot.MapPost("/verify", async (HttpRequest r) =>
{
    var b = await Body(r);
    lock (gate)
    {
        var reset = st.Resets.FirstOrDefault(x => x.Token == S(b, "password_reset_token") && x.Until > DateTime.UtcNow);
        if (reset == null) return Fail(422, "The reset session has expired. Start again.", "password_reset_token");
        if (reset.Code != S(b, "code").Trim()) return Fail(422, "The verification code is invalid.", "code");
        reset.Verified = true;
        return Results.Json(new { message = "Code verified.", password_reset_token = reset.Token });
    }
});
forgot.MapPost("/reset", async (HttpRequest r) =>
{
    var b = await Body(r);
    lock (gate)
    {
        var reset = st.Resets.FirstOrDefault(x => x.Token == S(b, "password_reset_token") && x.Until > DateTime.UtcNow);
        if (reset == null) return Fail(422, "The reset session has expired. Start again.", "password_reset_token");
        if (!reset.Verified) return Fail(422, "Verify the code first.", "code");
        string pw = S(b, "new_password");
        if (pw.Length < 8) return Fail(422, "The new password field must be at least 8 characters.", "new_password");
        if (pw != S(b, "new_password_confirmation")) return Fail(422, "The new password field confirmation does not match.", "new_password");
        st.Users.First(x => x.Id == reset.UserId).Hash = Pw.Hash(pw);
        st.Resets.Remove(reset);
        return Results.Json(new { message = "Your password has been reset." });
    }
});

// ---- dbmaster.example: account, logout, 2FA, billing ----
var db = app.MapGroup("/api").RequireHost("dbmaster.example");
db.MapGet("/account/status", (HttpContext c) => { lock (gate) { var u = Who(c); return u == null ? unauth : Results.Json(new { account = Account(u) }); } });
db.MapPost("/logout", (HttpContext c) =>
{
    lock (gate)
    {
        if (Who(c) == null) return unauth;
        st.Tokens.Remove(c.Request.Headers.Authorization.ToString()[7..].Trim());
        return Results.Json(new { message = "Logged out." });
    }
});
db.MapPost("/account/password", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        var u = Who(c);
        if (u == null) return unauth;
        if (!Pw.Check(S(b, "current_password"), u.Hash)) return Fail(422, "The current password is incorrect.", "current_password");
        string pw = S(b, "new_password");
        if (pw.Length < 8) return Fail(422, "The new password field must be at least 8 characters.", "new_password");
        if (pw != S(b, "new_password_confirmation")) return Fail(422, "The new password field confirmation does not match.", "new_password");
        u.Hash = Pw.Hash(pw);
        return Results.Json(new { message = "Password updated." });
    }
});
db.MapPost("/account/2fa/setup", (HttpContext c) =>
{
    lock (gate)
    {
        var u = Who(c);
        if (u == null) return unauth;
        if (u.TwoFactor) return Fail(422, "Two-factor authentication is already enabled.");
        u.PendingSecret = Totp.Base32(RandomNumberGenerator.GetBytes(20));
        string uri = $"otpauth://totp/{Uri.EscapeDataString("DB Client:" + u.Email)}?secret={u.PendingSecret}&issuer={Uri.EscapeDataString("DB Client")}&algorithm=SHA1&digits=6&period=30";
        using var gen = new QRCodeGenerator();
        string svg = new SvgQRCode(gen.CreateQrCode(uri, QRCodeGenerator.ECCLevel.M)).GetGraphic(4);
        return Results.Json(new { secret = u.PendingSecret, otpauth_url = uri, qr_svg_base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(svg)) });
    }
});
db.MapPost("/account/2fa/confirm", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        var u = Who(c);
        if (u == null) return unauth;
        if (u.PendingSecret == "") return Fail(422, "Start the two-factor setup first.");
        if (!Totp.Check(u.PendingSecret, S(b, "code"))) return Fail(422, "The verification code is invalid.", "code");
        (u.Secret, u.PendingSecret, u.TwoFactor) = (u.PendingSecret, "", true);
        return Results.Json(new { message = "Two-factor authentication enabled.", account = Account(u) });
    }
});
db.MapPost("/account/2fa/disable", (HttpContext c) =>
{
    lock (gate)
    {
        var u = Who(c);
        if (u == null) return unauth;
        (u.Secret, u.PendingSecret, u.TwoFactor) = ("", "", false);
        return Results.Json(new { message = "Two-factor authentication disabled.", account = Account(u) });
    }
});
db.MapPost("/billing/verify", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        var u = Who(c);
        if (u == null) return unauth;
        string sku = S(b, "sku"), token = S(b, "google_token");
        if (!st.Purchases.TryGetValue(token, out var p) || p.Sku != sku || (p.UserId != 0 && p.UserId != u.Id))
            return Fail(422, "The purchase could not be verified.", "google_token");
        if (p.UserId == 0) // applied once per purchase token; a repeated verify only returns the account
        {
            int pack = packs.FirstOrDefault(n => sku == $"conn_slots_{n}" || sku == $"query_slots_{n}");
            if (pack > 0 && sku.StartsWith("conn")) u.ExtraConnections += pack;
            else if (pack > 0) u.ExtraQueries += pack;
            else
            {
                var plan = sku switch { "premium_basic_monthly" => "basic", "premium_medium_monthly" => "medium", "premium_full_monthly" or "premium_full_lifetime" => "full", _ => "" };
                if (plan == "") return Fail(422, "Unknown product.", "sku");
                (u.Tier, u.Expires) = (plan, sku.EndsWith("lifetime") ? null : DateTime.UtcNow.AddDays(30));
            }
            p.UserId = u.Id;
        }
        return Results.Json(new { message = "Purchase verified.", account = Account(u) });
    }
});

// ---- reports.example ----
app.MapPost("/api/client-error/report", async (HttpContext c) =>
{
    var b = await Body(c.Request);
    lock (gate)
    {
        if (S(b, "report_key") == "") return Fail(422, "The report key field is required.", "report_key");
        if (S(b, "subject") == "") return Fail(422, "The subject field is required.", "subject");
        var context = b.TryGetProperty("context", out var ctx) && ctx.ValueKind == JsonValueKind.Object
            ? ctx.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.ToString()) : new Dictionary<string, string>();
        var report = new Dictionary<string, object?>
        {
            ["id"] = st.Reports.Count + 1, ["user_id"] = Who(c)?.Id, ["report_key"] = S(b, "report_key"),
            ["subject"] = S(b, "subject"), ["body"] = S(b, "body"), ["context"] = context, ["received_at"] = Now(),
        };
        st.Reports.Add(report);
        Console.WriteLine($"[client-error] {report["subject"]}: {report["body"]}");
        return Results.Json(new { message = "Report received.", id = report["id"] }, statusCode: 201);
    }
}).RequireHost("reports.example");

// ---- test-only routes (see the top of this file) ----
app.MapGet("/test/reset-code", (string email) =>
{
    lock (gate)
    {
        var r = st.Resets.LastOrDefault(x => string.Equals(x.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
        return r == null ? Fail(404, "No reset code.") : Results.Json(new { email = r.Email, code = r.Code, password_reset_token = r.Token, verified = r.Verified });
    }
});
app.MapGet("/test/2fa-secret", (string email) =>
{
    lock (gate)
    {
        var u = ByEmail(email);
        return u == null ? Fail(404, "No such user.") : Results.Json(new { secret = u.Secret, pending_secret = u.PendingSecret, two_factor_enabled = u.TwoFactor ? 1 : 0 });
    }
});
app.MapPost("/test/plan", async (HttpRequest r) =>
{
    var b = await Body(r);
    lock (gate)
    {
        var u = ByEmail(S(b, "email"));
        string plan = S(b, "plan");
        if (u == null || !plans.ContainsKey(plan)) return Fail(422, "Unknown user or plan.");
        u.Tier = plan;
        u.Expires = plan == "free" ? null : DateTime.UtcNow.AddDays(30);
        return Results.Json(new { account = Account(u) });
    }
});
app.MapPost("/test/purchases", async (HttpRequest r) =>
{
    var b = await Body(r);
    lock (gate)
    {
        if (S(b, "google_token") == "" || S(b, "sku") == "") return Fail(422, "google_token and sku are required.");
        st.Purchases[S(b, "google_token")] = new Purchase { Sku = S(b, "sku") };
        return Results.Json(new { message = "Purchase allowed." }, statusCode: 201);
    }
});
app.MapGet("/test/reports", () => { lock (gate) return Results.Json(st.Reports.ToList()); });

app.Run();

static IResult Fail(int status, string message, string? field = null, (string, string)? extra = null)
{
    var body = new Dictionary<string, object> { ["message"] = message };
    if (field != null) body["errors"] = new Dictionary<string, string[]> { [field] = [message] };
    if (extra is { } e) body[e.Item1] = e.Item2;
    return Results.Json(body, statusCode: status);
}
static async Task<JsonElement> Body(HttpRequest r)
{
    try { return (await JsonDocument.ParseAsync(r.Body)).RootElement; }
    catch (JsonException) { return JsonDocument.Parse("{}").RootElement; }
}
static string S(JsonElement b, string key) =>
    b.ValueKind != JsonValueKind.Object || !b.TryGetProperty(key, out var v) || v.ValueKind == JsonValueKind.Null ? ""
    : v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText();

class State
{
    public List<User> Users = [];
    public Dictionary<string, int> Tokens = [];
    public Dictionary<string, (int UserId, DateTime Until)> TwoFactorTokens = [];
    public List<Conn> Conns = [];
    public List<ImportReq> Imports = [];
    public List<Reset> Resets = [];
    public List<Dictionary<string, object?>> Reports = [];
    public Dictionary<string, Purchase> Purchases = [];
    public int NextUser = 1;
    public long NextConn = 1;
}
class User
{
    public int Id, ExtraConnections, ExtraQueries;
    public string Name = "", Email = "", Hash = "", Tier = "free", Secret = "", PendingSecret = "";
    public DateTime? Expires;
    public bool TwoFactor;
}
class Conn { public long Id; public int UserId; public string Name = "", Device = "", Created = ""; }
class ImportReq
{
    public string Id = "", Device = "", PublicKey = "", Status = "pending";
    public string? Payload;
    public int UserId;
    public long ConnectionId;
    public DateTime Created = DateTime.UtcNow;
}
class Reset { public int UserId; public string Email = "", Code = "", Token = ""; public bool Verified; public DateTime Until = DateTime.UtcNow.AddMinutes(15); }
class Purchase { public string Sku = ""; public int UserId; }

static class Pw
{
    public static string Hash(string pw) => pw;
    public static bool Check(string pw, string stored) => pw == stored;
}

// RFC 6238 TOTP: HMAC-SHA1, 30 s steps, 6 digits; one step of clock drift either way is accepted.
static class Totp
{
    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    public static string Base32(byte[] data)
    {
        var sb = new StringBuilder();
        for (int bit = 0; bit < data.Length * 8; bit += 5)
        {
            int v = 0;
            for (int i = 0; i < 5; i++) v = (v << 1) | (bit + i < data.Length * 8 ? (data[(bit + i) / 8] >> (7 - (bit + i) % 8)) & 1 : 0);
            sb.Append(Alphabet[v]);
        }
        return sb.ToString();
    }
    static byte[] FromBase32(string s)
    {
        var bits = s.TrimEnd('=').ToUpperInvariant().SelectMany(ch => Enumerable.Range(0, 5).Select(i => (Alphabet.IndexOf(ch) >> (4 - i)) & 1)).ToList();
        return Enumerable.Range(0, bits.Count / 8).Select(n => (byte)Enumerable.Range(0, 8).Aggregate(0, (a, i) => (a << 1) | bits[n * 8 + i])).ToArray();
    }
    public static string Code(string secret, long step)
    {
        byte[] msg = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(msg);
        byte[] h = HMACSHA1.HashData(FromBase32(secret), msg);
        int o = h[^1] & 15;
        int bin = ((h[o] & 0x7f) << 24) | (h[o + 1] << 16) | (h[o + 2] << 8) | h[o + 3];
        return (bin % 1_000_000).ToString("D6");
    }
    public static bool Check(string secret, string code)
    {
        if (secret == "" || code.Trim().Length != 6) return false;
        long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        return Enumerable.Range(-1, 3).Any(d => Code(secret, step + d) == code.Trim());
    }
}
