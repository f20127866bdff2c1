/*
 * Sends client error reports as a JSON POST after redacting the subject and body. Reports whose
 * text matches known credential, cancellation, network or certificate failures are dropped before
 * sending. ReportExceptionAsync reduces an exception to its type name and message and hands it to
 * ReportAsync. Context is cut down to a fixed set of keys. Exceptions thrown inside ReportAsync
 * are caught and printed rather than passed to the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Godot;
using HttpClient = System.Net.Http.HttpClient;

public static class ErrorReporter
{
	private const string ReportKey = "REPORT_KEY_PLACEHOLDER";

	public static async Task ReportAsync(string subject, string body, Dictionary<string, object> context = null)
	{
		try
		{
			// A blank subject gets a default title. Any other subject is trimmed and redacted like
			// the body, so the ignore check sees only redacted text of at most 2000 characters per
			// part.
			subject = string.IsNullOrWhiteSpace(subject) ? "DBMaster Client Error" : SanitizeBody(subject.Trim());
			body = SanitizeBody(body ?? "");

			if (ShouldIgnore(subject, body))
			{
				return;
			}

			var payload = new Dictionary<string, object>
			{
				{ "report_key", ReportKey },
				{ "subject", subject },
				{ "body", body },
				{ "context", SanitizeContext(context) }
			};
			string json = JsonSerializer.Serialize(payload);

			using var client = new HttpClient();
			client.DefaultRequestHeaders.Add("Accept", "application/json");
			// When a session token exists, it is sent as a bearer token; otherwise the report goes
			// without authorization.
			if (SessionManager.Instance != null && !string.IsNullOrWhiteSpace(SessionManager.Instance.CurrentToken))
			{
				client.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);
			}

			var content = new StringContent(json, Encoding.UTF8, "application/json");
			// The response status is not read, so only thrown exceptions reach the catch below.
			await client.PostAsync("https://reports.example/api/client-error/report", content);
		}
		catch (Exception ex)
		{
			GD.PrintErr("DBMASTER_ERROR_REPORT_FAILED type=" + ex.GetType().Name + " message=" + ex.Message);
		}
	}

	public static async Task ReportExceptionAsync(string subject, Exception ex, Dictionary<string, object> context = null)
	{
		// A null exception produces no report.
		if (ex == null)
		{
			return;
		}
		await ReportAsync(subject, ex.GetType().Name + ": " + ex.Message, context);
	}

	private static Dictionary<string, object> SanitizeContext(Dictionary<string, object> context)
	{
		var safe = new Dictionary<string, object>();
		if (context == null)
		{
			return safe;
		}

		// Only these five keys survive, and each value becomes a string, with null turned into an
		// empty string; {screen: 3, user: "x"} becomes {screen: "3"}.
		string[] allowed = { "screen", "action", "driver", "os", "model" };
		foreach (string key in allowed)
		{
			if (context.TryGetValue(key, out object value))
			{
				safe[key] = value?.ToString() ?? "";
			}
		}
		return safe;
	}

	private static string SanitizeBody(string body)
	{
		if (string.IsNullOrWhiteSpace(body))
		{
			return "";
		}

		string safe = body;
		safe = Regex.Replace(safe, @"\b(?:\d{1,3}\.){3}\d{1,3}\b", "[ip]");
		// Keeps the key as written but replaces its value, up to the next semicolon or line break,
		// so "Server=db1;Pwd=x" becomes "Server=[redacted];Pwd=[redacted]".
		safe = Regex.Replace(safe, @"(?i)(password|pwd|user id|uid|server|host|port|database)\s*=\s*[^;\r\n]+", "$1=[redacted]");
		// The quoted name after either phrase is replaced while the phrase is kept.
		safe = Regex.Replace(safe, @"(?i)(unknown database|can't create table)\s+'[^']+'", "$1 '[redacted]'");

		if (safe.Length > 2000)
		{
			return safe.Substring(0, 2000);
		}
		return safe;
	}

	private static bool ShouldIgnore(string subject, string body)
	{
		// A case-insensitive substring match anywhere in subject or body is enough to suppress the
		// report.
		string combined = (subject + "\n" + body).ToLowerInvariant();

		return
			combined.Contains("invalid credentials")
			|| combined.Contains("credenciales incorrectas")
			|| combined.Contains("unauthorized")
			|| combined.Contains("forbidden")
			|| combined.Contains("401")
			|| combined.Contains("403")
			|| combined.Contains("422")
			|| combined.Contains("email_taken")
			|| combined.Contains("email already")
			|| combined.Contains("user canceled")
			|| combined.Contains("billingresponse.user_canceled")
			|| combined.Contains("access denied")
			|| combined.Contains("login failed")
			|| combined.Contains("authentication failed")
			|| combined.Contains("auth fail")
			|| combined.Contains("password authentication failed")
			|| combined.Contains("permission denied")
			|| combined.Contains("sockettimeoutexception")
			|| combined.Contains("timeout: socket is not established")
			|| combined.Contains("failed to connect")
			|| combined.Contains("connection refused")
			|| combined.Contains("no route to host")
			|| combined.Contains("unknownhostexception")
			|| combined.Contains("unable to connect")
			|| combined.Contains("network is unreachable")
			|| combined.Contains("connection timed out")
			|| combined.Contains("operation timed out")
			|| combined.Contains("taskcanceledexception")
			|| combined.Contains("name or service not known")
			|| combined.Contains("nodename nor servname provided")
			|| combined.Contains("temporary failure in name resolution")
			|| combined.Contains("certificate verify failed")
			|| combined.Contains("ssl connection error")
			|| combined.Contains("the certificate chain was issued by an authority that is not trusted")
			|| combined.Contains("trustservercertificate");
	}
}
