/*
 * Runs three database timing tests, each with its own gauge card: the round-trip time of a trivial
 * query, stability as the change between consecutive round-trips, and the time of a table-count
 * query. Initialize supplies the connection settings and must run after _Ready, because it writes
 * to the cards that BuildUi creates. Pressing a card's button stops the other two tests and starts
 * that card's loop under a new CancellationTokenSource. Each loop opens its own connection, times
 * queries, and queues card updates with CallDeferred. When a session is lost, the loop asks
 * ReconnectRequested for fresh settings and restarts under the same token.
 */
using Godot;
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

public partial class PerformanceTestScreen : MarginContainer
{
	#region Variables
	// -------------------------------------------------------------------------------------------------
	private VBoxContainer _root;
	private GaugeCard _latencyCard;
	private GaugeCard _stabilityCard;
	private GaugeCard _queryCard;
	/// <summary>
	/// Each source is null or cancelled while its test is idle, and IsRunning treats both states as
	/// stopped.
	/// </summary>
	private CancellationTokenSource _latencyCts;
	private CancellationTokenSource _stabilityCts;
	private CancellationTokenSource _queryCts;
	/// <summary>
	/// Stopped sources are parked here instead of being disposed at once, because the loop holding
	/// their token may still be running. DisposeAllTokens releases them all when the node leaves
	/// the tree.
	/// </summary>
	private readonly List<CancellationTokenSource> _retiredCts = new();
	private Dictionary<string, string> _connData;
	private string _dbName;
	/// <summary>
	/// Receives the exception that ended a loop. A non-empty dictionary replaces the connection
	/// settings and restarts the loop; null or empty lets the error be reported.
	/// </summary>
	public Func<Exception, Task<Dictionary<string, string>>> ReconnectRequested;
	/// <summary>
	/// Gauge maximums in milliseconds, passed to each card's Setup.
	/// </summary>
	private const int LatencyMaxMs = 300;
	private const int StabilityMaxMs = 100;
	private const int QueryMaxMs = 500;
	/// <summary>
	/// The value -1 means no previous sample, so the first stability reading shows zero jitter.
	/// </summary>
	private long _lastStabilityLatencyMs = -1;
	// -------------------------------------------------------------------------------------------------
	#endregion Variables
	
	#region Functions

	public override void _Ready()
	{
		_root = GetNode<VBoxContainer>("VBoxContainer");
		BuildUi();
	}

	public override void _ExitTree()
	{
		// Stopping first moves any running source into _retiredCts, so DisposeAllTokens then
		// disposes it along with the others.
		StopAllTests(log: false);
		DisposeAllTokens();
	}

	private void BuildUi()
	{
		// Each child is detached right away so a rebuild starts from an empty container, and
		// QueueFree frees it later.
		foreach (var child in _root.GetChildren())
		{
			_root.RemoveChild(child);
			child.QueueFree();
		}

		AddThemeConstantOverride("margin_left", 12);
		AddThemeConstantOverride("margin_top", 12);
		AddThemeConstantOverride("margin_right", 12);
		AddThemeConstantOverride("margin_bottom", 12);
		_root.AddThemeConstantOverride("separation", 10);

		var scrollContainer = new ScrollContainer();
		scrollContainer.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		scrollContainer.SizeFlagsVertical = SizeFlags.ExpandFill;
		scrollContainer.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
		_root.AddChild(scrollContainer);

		var mainVBox = new VBoxContainer();
		mainVBox.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		mainVBox.AddThemeConstantOverride("separation", 10);
		scrollContainer.AddChild(mainVBox);

		_latencyCard = new GaugeCard();
		_latencyCard.Setup("KEY_PERFORMANCE_LATENCY", LatencyMaxMs, "KEY_PERFORMANCE_WAITING");
		_latencyCard.ToggleRequested += OnLatencyToggleRequested;
		mainVBox.AddChild(_latencyCard);

		_stabilityCard = new GaugeCard();
		_stabilityCard.Setup("KEY_PERFORMANCE_STABILITY", StabilityMaxMs, "KEY_PERFORMANCE_WAITING");
		_stabilityCard.ToggleRequested += OnStabilityToggleRequested;
		mainVBox.AddChild(_stabilityCard);

		_queryCard = new GaugeCard();
		_queryCard.Setup("KEY_PERFORMANCE_REAL_QUERY", QueryMaxMs, "KEY_PERFORMANCE_WAITING");
		_queryCard.ToggleRequested += OnQueryToggleRequested;
		mainVBox.AddChild(_queryCard);
	}

	private PanelContainer CreateCard()
	{
		var panel = new PanelContainer();
		panel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
		panel.AddThemeStyleboxOverride("panel", CreateCardStyle());
		return panel;
	}

	private StyleBoxFlat CreateCardStyle()
	{
		var style = new StyleBoxFlat();
		style.BgColor = new Color("#FFFFFF");
		style.BorderColor = new Color("#E5E7EB");
		style.SetBorderWidthAll(1);
		style.SetCornerRadiusAll(16);
		style.ShadowColor = new Color("#00000012");
		style.ShadowSize = 10;
		style.ShadowOffset = new Vector2(0, 4);
		style.SetContentMargin(Side.Left, 14);
		style.SetContentMargin(Side.Right, 14);
		style.SetContentMargin(Side.Top, 12);
		style.SetContentMargin(Side.Bottom, 12);
		return style;
	}

	private Label CreateLabel(string text, int fontSize, string color, HorizontalAlignment align)
	{
		var label = new Label();
		label.Text = text;
		label.HorizontalAlignment = align;
		label.AddThemeFontSizeOverride("font_size", fontSize);
		label.AddThemeColorOverride("font_color", new Color(color));
		return label;
	}

	private string TrText(string key)
	{
		return Tr(key);
	}

	private string NormalizePremiumTier(string tier)
	{
		// Example: " Premium-Full " becomes "premium_full" and maps to "full". The checks run in
		// order, so a string containing both "full" and "basic" counts as full, and anything
		// unmatched, including null, is free.
		tier = (tier ?? "free").Trim().ToLower().Replace("-", "_");

		if (tier.Contains("full"))
			return "full";

		if (tier.Contains("medium"))
			return "medium";

		if (tier.Contains("basic"))
			return "basic";

		return "free";
	}

	private int GetPremiumTierRank()
	{
		// Ranks are free 0, basic 1, medium 2 and full 3; HasMediumPlan accepts medium or full.
		return NormalizePremiumTier(SessionManager.Instance.PremiumTier) switch
		{
			"basic" => 1,
			"medium" => 2,
			"full" => 3,
			_ => 0
		};
	}

	private bool HasMediumPlan()
	{
		return GetPremiumTierRank() >= 2;
	}

	/// <summary>
	/// Stores the settings that OpenConnectionAsync and the SQL choice read on every connection.
	/// Below the medium plan, all three buttons are disabled and each card shows the upgrade
	/// message.
	/// </summary>
	public void Initialize(Dictionary<string, string> data, string database)
	{
		_connData = data;
		_dbName = database;

		if (!HasMediumPlan())
		{
			string upgradeMessage = TrText("KEY_PLAN_MEDIUM_REQUIRED");
			_latencyCard.SetButtonDisabled(true);
			_stabilityCard.SetButtonDisabled(true);
			_queryCard.SetButtonDisabled(true);
			_latencyCard.AddLogLine(upgradeMessage, isError: true);
			_stabilityCard.AddLogLine(upgradeMessage, isError: true);
			_queryCard.AddLogLine(upgradeMessage, isError: true);
			return;
		}
	
		_latencyCard.AddLogLine($"{DateTime.Now:HH:mm} · {TrText("KEY_PERFORMANCE_READY")}", false);
		_stabilityCard.AddLogLine($"{DateTime.Now:HH:mm} · {TrText("KEY_PERFORMANCE_READY")}", false);
		_queryCard.AddLogLine($"{DateTime.Now:HH:mm} · {TrText("KEY_PERFORMANCE_READY")}", false);
	}

	private void OnLatencyToggleRequested()
	{
		// A press on a running test only stops it. Otherwise the other tests are stopped first, so
		// toggling never leaves two of them running at once.
		if (IsRunning(_latencyCts))
		{
			StopLatencyTest(log: true);
			return;
		}

		StopAllTestsExcept("latency", log: true);
		_latencyCts = new CancellationTokenSource();
		_latencyCard.SetRunning(true);
		_latencyCard.AddLogLine($"{DateTime.Now:HH:mm:ss} · {TrText("KEY_STARTED")}", false);
		// The async void loop returns at its first await and handles its own exceptions.
		RunLatencyLoop(_latencyCts.Token);
	}

	private void OnStabilityToggleRequested()
	{
		if (IsRunning(_stabilityCts))
		{
			StopStabilityTest(log: true);
			return;
		}

		StopAllTestsExcept("stability", log: true);
		// Resetting stops the first sample of a new run from being compared with the last sample
		// of an earlier run.
		_lastStabilityLatencyMs = -1;
		_stabilityCts = new CancellationTokenSource();
		_stabilityCard.SetRunning(true);
		_stabilityCard.AddLogLine($"{DateTime.Now:HH:mm:ss} · {TrText("KEY_STARTED")}", false);
		RunStabilityLoop(_stabilityCts.Token);
	}

	private void OnQueryToggleRequested()
	{
		if (IsRunning(_queryCts))
		{
			StopQueryTest(log: true);
			return;
		}

		StopAllTestsExcept("query", log: true);
		_queryCts = new CancellationTokenSource();
		_queryCard.SetRunning(true);
		_queryCard.AddLogLine($"{DateTime.Now:HH:mm:ss} · {TrText("KEY_STARTED")}", false);
		RunQueryLoop(_queryCts.Token);
	}

	private bool IsRunning(CancellationTokenSource cts)
	{
		// A source cancelled by HandleLoopError but still held in its field also counts as not
		// running.
		return cts != null && !cts.IsCancellationRequested;
	}

	public void StopTest()
	{
		StopAllTests(log: true);
	}

	private void StopAllTests(bool log)
	{
		StopLatencyTest(log);
		StopStabilityTest(log);
		StopQueryTest(log);
	}

	private void StopAllTestsExcept(string metric, bool log)
	{
		if (metric != "latency") StopLatencyTest(log);
		if (metric != "stability") StopStabilityTest(log);
		if (metric != "query") StopQueryTest(log);
	}

	private void StopLatencyTest(bool log)
	{
		// The guard makes stopping repeatable, and an idle test logs nothing.
		if (!IsRunning(_latencyCts)) return;

		var oldToken = _latencyCts;
		// Cancelling before the field is cleared ends the running loop at its next await, where
		// the OperationCanceledException is swallowed.
		oldToken.Cancel();
		_latencyCts = null;
		RetireToken(oldToken);
		_latencyCard?.SetRunning(false);
		if (log) _latencyCard?.AddLogLine($"{DateTime.Now:HH:mm:ss} · {TrText("KEY_STOPPED")}", false);
	}

	private void StopStabilityTest(bool log)
	{
		if (!IsRunning(_stabilityCts)) return;

		var oldToken = _stabilityCts;
		oldToken.Cancel();
		_stabilityCts = null;
		RetireToken(oldToken);
		_stabilityCard?.SetRunning(false);
		if (log) _stabilityCard?.AddLogLine($"{DateTime.Now:HH:mm:ss} · {TrText("KEY_STOPPED")}", false);
	}

	private void StopQueryTest(bool log)
	{
		if (!IsRunning(_queryCts)) return;

		var oldToken = _queryCts;
		oldToken.Cancel();
		_queryCts = null;
		RetireToken(oldToken);
		_queryCard?.SetRunning(false);
		if (log) _queryCard?.AddLogLine($"{DateTime.Now:HH:mm:ss} · {TrText("KEY_STOPPED")}", false);
	}

	/// <summary>
	/// Disposes the current sources and every retired one, then clears the fields so later stops
	/// find nothing to cancel.
	/// </summary>
	private void DisposeAllTokens()
	{
		_latencyCts?.Dispose();
		_stabilityCts?.Dispose();
		_queryCts?.Dispose();
		foreach (var oldToken in _retiredCts)
		{
			oldToken.Dispose();
		}
		_retiredCts.Clear();
		_latencyCts = null;
		_stabilityCts = null;
		_queryCts = null;
	}

	private void RetireToken(CancellationTokenSource cts)
	{
		if (cts != null)
			_retiredCts.Add(cts);
	}

	private async void RunLatencyLoop(CancellationToken token)
	{
		try
		{
			// The connection belongs to this loop, and using disposes it when the try block exits,
			// before any catch runs.
			using var conn = await OpenConnectionAsync(token);
			while (!token.IsCancellationRequested)
			{
				long ms = await MeasureScalarAsync(conn, "SELECT 1", token);
				UpdateLatencyCard(ms);
				// Cancellation during the one-second wait throws OperationCanceledException, which
				// ends the loop quietly.
				await Task.Delay(1000, token);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception e)
		{
			// The reconnect is awaited before reporting so a recovered session produces no error
			// report or failure message. A loop stopped meanwhile ends quietly: its error handling
			// would otherwise cancel a test started again since.
			bool reconnecting = await TryReconnectAndRestartAsync(e, "latency", token);
			if (reconnecting || token.IsCancellationRequested) return;
			ReportPerformanceException(e, "LATENCY_GAUGE_LOOP");
			CallDeferred(MethodName.HandleLoopError, "latency");
		}
	}

	private async void RunStabilityLoop(CancellationToken token)
	{
		try
		{
			using var conn = await OpenConnectionAsync(token);
			while (!token.IsCancellationRequested)
			{
				long ms = await MeasureScalarAsync(conn, "SELECT 1", token);
				// Example: samples of 20, 35 and 28 ms give jitter of 0, 15 and 7 ms. The previous
				// sample lives in a field, so a reconnect resets it too.
				long jitter = _lastStabilityLatencyMs < 0 ? 0 : Math.Abs(ms - _lastStabilityLatencyMs);
				_lastStabilityLatencyMs = ms;
				UpdateStabilityCard(jitter);
				await Task.Delay(1000, token);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception e)
		{
			bool reconnecting = await TryReconnectAndRestartAsync(e, "stability", token);
			if (reconnecting || token.IsCancellationRequested) return;
			ReportPerformanceException(e, "STABILITY_GAUGE_LOOP");
			CallDeferred(MethodName.HandleLoopError, "stability");
		}
	}

	private async void RunQueryLoop(CancellationToken token)
	{
		try
		{
			using var conn = await OpenConnectionAsync(token);
			// The SQL is chosen once per connection, from the driver in the current settings.
			string sql = GetMetadataCountSql();
			while (!token.IsCancellationRequested)
			{
				long ms = await MeasureScalarAsync(conn, sql, token);
				UpdateQueryCard(ms);
				// The query test samples every three seconds, less often than the one-second
				// tests.
				await Task.Delay(3000, token);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception e)
		{
			bool reconnecting = await TryReconnectAndRestartAsync(e, "query", token);
			if (reconnecting || token.IsCancellationRequested) return;
			ReportPerformanceException(e, "QUERY_GAUGE_LOOP");
			CallDeferred(MethodName.HandleLoopError, "query");
		}
	}

	private string GetMetadataCountSql()
	{
		// For MySQL the count is limited to the current schema through DATABASE(). For other
		// drivers it counts every row the catalog's INFORMATION_SCHEMA.TABLES view returns.
		string driver = _connData.GetValueOrDefault("driver", "");
		if (driver.Contains("MySQL"))
			return "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE()";

		return "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES";
	}

	private bool IsDatabaseSessionLost(Exception e)
	{
		if (e == null) return false;

		// The exception type name and its message are matched together in lower case. For example,
		// a SocketException matches on "socket" from its type name alone, and "Connect Timeout
		// expired" matches "timeout".
		string message = (e.GetType().Name + " " + e.Message).ToLowerInvariant();
		return message.Contains("timeout")
			|| message.Contains("timed out")
			|| message.Contains("connection refused")
			|| message.Contains("connection reset")
			|| message.Contains("connection must be valid and open")
			|| message.Contains("unable to connect")
			|| message.Contains("unable to read data")
			|| message.Contains("socket")
			|| message.Contains("broken pipe")
			|| message.Contains("host is unreachable")
			|| message.Contains("no route to host")
			|| message.Contains("transport connection")
			|| message.Contains("reading from the stream has failed")
			|| message.Contains("failed to read the result set");
	}

	private async Task<bool> TryReconnectAndRestartAsync(Exception e, string metric, CancellationToken token)
	{
		// Only exceptions that look like a lost session, with a handler attached and the test
		// still running, trigger a reconnect; false sends the caller on to normal error reporting.
		if (!IsDatabaseSessionLost(e)) return false;
		if (ReconnectRequested == null) return false;
		if (token.IsCancellationRequested) return false;

		GaugeCard card = metric switch
		{
			"latency" => _latencyCard,
			"stability" => _stabilityCard,
			"query" => _queryCard,
			_ => null
		};

		// Queued with CallDeferred like every other card update made from the loops.
		card?.CallDeferred("AddLogLine", $"{DateTime.Now:HH:mm:ss} · {TrText("KEY_DB_RECONNECTING")}", false);

		var restoredData = await ReconnectRequested(e);
		// An empty or null result falls through to normal error reporting instead of restarting;
		// after a stop during the reconnect the loop ends quietly.
		if (restoredData == null || restoredData.Count == 0 || token.IsCancellationRequested)
			return false;

		_connData = restoredData;
		card?.CallDeferred("AddLogLine", $"{DateTime.Now:HH:mm:ss} · {TrText("KEY_DB_CONNECTION_RESTORED")}", false);

		// The restart reuses the same token, so a later stop still cancels the new loop. The
		// failed loop returns right after, and its connection was already disposed when its try
		// block exited.
		if (metric == "latency") RunLatencyLoop(token);
		else if (metric == "stability") { _lastStabilityLatencyMs = -1; RunStabilityLoop(token); }
		else if (metric == "query") RunQueryLoop(token);

		return true;
	}
	
	private async Task<IDisposable> OpenConnectionAsync(CancellationToken token)
	{
		string driver = _connData.GetValueOrDefault("driver", "");
		// Only the exact string "True" turns SSL on.
		bool ssl = _connData.GetValueOrDefault("ssl", "False") == "True";

		if (driver.Contains("MSSQL"))
		{
			// DataSource uses the "host,port" form. With SSL, encryption is mandatory and the
			// server certificate is validated; without it, encryption is optional and any
			// certificate is trusted.
			var builder = new SqlConnectionStringBuilder
			{
				DataSource = _connData.GetValueOrDefault("host", "") + "," + _connData.GetValueOrDefault("port", ""),
				InitialCatalog = _dbName,
				UserID = _connData.GetValueOrDefault("user", ""),
				Password = _connData.GetValueOrDefault("password", ""),
				Encrypt = ssl ? SqlConnectionEncryptOption.Mandatory : SqlConnectionEncryptOption.Optional,
				TrustServerCertificate = !ssl
			};
			var conn = new SqlConnection(builder.ConnectionString);
			await conn.OpenAsync(token);
			return conn;
		}

		if (driver.Contains("MySQL"))
		{
			var portText = _connData.GetValueOrDefault("port", "");
			// A missing or unparsable port, such as "", falls back to 3306.
			var port = uint.TryParse(portText, out uint parsed) ? parsed : 3306;
			var builder = new MySqlConnectionStringBuilder
			{
				Server = _connData.GetValueOrDefault("host", ""),
				Port = port,
				UserID = _connData.GetValueOrDefault("user", ""),
				Password = _connData.GetValueOrDefault("password", ""),
				Database = _dbName,
				SslMode = ssl ? MySqlSslMode.Required : MySqlSslMode.None
			};
			var conn = new MySqlConnection(builder.ConnectionString);
			await conn.OpenAsync(token);
			return conn;
		}

		// Drivers are matched by case-sensitive substring. Anything else throws here and reaches
		// the loop's general exception handler.
		throw new NotSupportedException(TrText("KEY_DRIVER_NOT_SUPPORTED"));
	}

	/// <summary>
	/// The stopwatch covers creating and running the command, so the figure is the full client-side
	/// round trip. The scalar result is discarded, and ElapsedMilliseconds truncates, so 0.9 ms
	/// reads as 0.
	/// </summary>
	private async Task<long> MeasureScalarAsync(IDisposable connection, string sql, CancellationToken token)
	{
		var sw = Stopwatch.StartNew();
		if (connection is SqlConnection sqlConnection)
		{
			using var cmd = new SqlCommand(sql, sqlConnection);
			await cmd.ExecuteScalarAsync(token);
		}
		else if (connection is MySqlConnection mySqlConnection)
		{
			using var cmd = new MySqlCommand(sql, mySqlConnection);
			await cmd.ExecuteScalarAsync(token);
		}
		else
		{
			throw new NotSupportedException(TrText("KEY_DRIVER_NOT_SUPPORTED"));
		}

		sw.Stop();
		return sw.ElapsedMilliseconds;
	}

	private void UpdateLatencyCard(long ms)
	{
		string statusKey = GetLatencyStatusKey(ms);
		// CallDeferred finds these methods by name, so renaming SetMetric or AddLogLine on
		// GaugeCard breaks every update silently.
		_latencyCard.CallDeferred("SetMetric", (double)ms, statusKey);
		_latencyCard.CallDeferred("AddLogLine", $"{DateTime.Now:HH:mm:ss} · {ms} ms", false);
	}

	private void UpdateStabilityCard(long ms)
	{
		string statusKey = GetStabilityStatusKey(ms);
		_stabilityCard.CallDeferred("SetMetric", (double)ms, statusKey);
		_stabilityCard.CallDeferred("AddLogLine", $"{DateTime.Now:HH:mm:ss} · {ms} ms", false);
	}

	private void UpdateQueryCard(long ms)
	{
		string statusKey = GetQueryStatusKey(ms);
		_queryCard.CallDeferred("SetMetric", (double)ms, statusKey);
		_queryCard.CallDeferred("AddLogLine", $"{DateTime.Now:HH:mm:ss} · {ms} ms", false);
	}

	private string GetLatencyStatusKey(long ms)
	{
		// Latency bands: up to 50 ms is excellent, 120 good and 250 regular. For example, 120
		// counts as good and 121 as regular.
		if (ms <= 50) return "KEY_PERFORMANCE_EXCELLENT";
		if (ms <= 120) return "KEY_PERFORMANCE_GOOD";
		if (ms <= 250) return "KEY_PERFORMANCE_REGULAR";
		return "KEY_PERFORMANCE_BAD";
	}

	private string GetStabilityStatusKey(long ms)
	{
		// Applied to jitter, not raw latency: a steady 200 ms connection still scores excellent
		// here.
		if (ms <= 10) return "KEY_PERFORMANCE_EXCELLENT";
		if (ms <= 30) return "KEY_PERFORMANCE_GOOD";
		if (ms <= 80) return "KEY_PERFORMANCE_REGULAR";
		return "KEY_PERFORMANCE_BAD";
	}

	private string GetQueryStatusKey(long ms)
	{
		if (ms <= 80) return "KEY_PERFORMANCE_EXCELLENT";
		if (ms <= 180) return "KEY_PERFORMANCE_GOOD";
		if (ms <= 400) return "KEY_PERFORMANCE_REGULAR";
		return "KEY_PERFORMANCE_BAD";
	}

	/// <summary>
	/// Runs deferred after a loop fails without reconnecting. The source is cancelled but left in
	/// its field, so IsRunning reports stopped and the next press creates a fresh one.
	/// </summary>
	private void HandleLoopError(string metric)
	{
		if (metric == "latency")
		{
			_latencyCard.SetRunning(false);
			_latencyCts?.Cancel();
			_latencyCard.AddLogLine(TrText("KEY_CONNECTION_FAILED"), isError: true);
			return;
		}

		if (metric == "stability")
		{
			_stabilityCard.SetRunning(false);
			_stabilityCts?.Cancel();
			_stabilityCard.AddLogLine(TrText("KEY_CONNECTION_FAILED"), isError: true);
			return;
		}

		if (metric == "query")
		{
			_queryCard.SetRunning(false);
			_queryCts?.Cancel();
			_queryCard.AddLogLine(TrText("KEY_CONNECTION_FAILED"), isError: true);
			return;
		}
	}

	private void ReportPerformanceException(Exception e, string action)
	{
		// The report carries connection details but no password, and it is not awaited, so a
		// failure to send does not reach the loop.
		string subject = "DBMaster Performance Test Error: " + e.GetType().Name;
		var details = new Dictionary<string, object>
		{
			["screen"] = nameof(PerformanceTestScreen),
			["action"] = action,
			["database"] = _dbName ?? ""
		};

		details["driver"] = _connData?.GetValueOrDefault("driver", "") ?? "";
		details["host"] = _connData?.GetValueOrDefault("host", "") ?? "";
		details["port"] = _connData?.GetValueOrDefault("port", "") ?? "";
		details["user"] = _connData?.GetValueOrDefault("user", "") ?? "";
		details["use_ssh"] = _connData?.GetValueOrDefault("use_ssh", "") ?? "";
		details["os"] = OS.GetName();
		details["model"] = OS.GetModelName();

		ErrorReporter.ReportExceptionAsync(subject, e, details);
	}
	
	#endregion Functions
}
