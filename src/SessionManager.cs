using Godot;
using System;
using System.IO;
using FileAccess = Godot.FileAccess;

public partial class SessionManager : Node
{
	/// <summary>
	/// Set by the first node to enter the tree; a later duplicate frees itself and leaves this
	/// pointing at the first.
	/// </summary>
	public static SessionManager Instance { get; private set; }

	public string CurrentToken { get; set; } = "";
	public int MaxConnections { get; set; } = 3;
	public int MaxQueries { get; set; } = 5;
	public string PremiumTier { get; set; } = "free";
	public string CurrentActiveProxyHost { get; set; } = "";
	public int CurrentUserId { get; set; } = 0;
	public string CurrentUserEmail { get; set; } = "";
	/// <summary>
	/// Unix seconds of the last save or touch; zero counts as expired whenever a token is present.
	/// </summary>
	public long LastSessionTouchUnix { get; set; } = 0;

	private readonly string _savePath = "user://session.dat";
	private readonly string _lastEmailPath = "user://last_email.dat";
	/// <summary>
	/// Idle limit used by IsSessionExpired: 3 days is 259200 seconds.
	/// </summary>
	private const int SessionDays = 3;

	public override void _Ready()
	{
		// A duplicate that queued itself for deletion in _EnterTree must not take over the shared
		// instance.
		if (!IsQueuedForDeletion()) Instance = this;
	}

	public override void _EnterTree()
	{
		if (Instance != null && Instance != this)
		{
			QueueFree();
			return;
		}

		Instance = this;
		// Loading here puts any saved session in place as soon as Instance is set.
		LoadSession();
	}

	public void SaveSession(
		string token,
		int maxConnections,
		int maxQueries,
		string premiumTier,
		int userId = 0,
		string email = "")
	{
		CurrentToken = token;
		MaxConnections = maxConnections;
		MaxQueries = maxQueries;
		PremiumTier = string.IsNullOrWhiteSpace(premiumTier) ? "free" : premiumTier;

		// A non-positive id or blank email keeps the previous value, so a call without user data
		// does not wipe the identity.
		if (userId > 0)
			CurrentUserId = userId;

		if (!string.IsNullOrWhiteSpace(email))
			CurrentUserEmail = email.Trim();

		LastSessionTouchUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

		if (!string.IsNullOrWhiteSpace(CurrentUserEmail))
			SaveLastEmail(CurrentUserEmail);

		// Overwrites the whole file; the line order must match the order LoadSession reads.
		WriteSessionFile();
	}

	public void TouchSession()
	{
		// With no token there is no session to extend, so nothing is written.
		if (string.IsNullOrWhiteSpace(CurrentToken))
			return;

		LastSessionTouchUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		WriteSessionFile();
	}

	private void WriteSessionFile()
	{
		using var file = FileAccess.Open(_savePath, FileAccess.ModeFlags.Write);
		// If the file cannot be opened, the state stays only in memory.
		if (file == null)
			return;

		file.StoreLine(CurrentToken);
		file.StoreLine(MaxConnections.ToString());
		file.StoreLine(MaxQueries.ToString());
		file.StoreLine(PremiumTier);
		file.StoreLine(CurrentUserId.ToString());
		file.StoreLine(CurrentUserEmail);
		file.StoreLine(LastSessionTouchUnix.ToString());
	}

	public void LoadSession()
	{
		if (!FileAccess.FileExists(_savePath))
			return;

		try
		{
			using var file = FileAccess.Open(_savePath, FileAccess.ModeFlags.Read);
			if (file == null)
				return;

			// Each later field is read only while data remains, so a file with fewer lines keeps
			// defaults for the rest, and an unparsable number keeps the current value.
			CurrentToken = file.GetLine().Trim();

			if (!file.EofReached())
			{
				var maxConnectionsLine = file.GetLine().Trim();
				if (int.TryParse(maxConnectionsLine, out int maxConnections))
					MaxConnections = maxConnections;
			}

			if (!file.EofReached())
			{
				var maxQueriesLine = file.GetLine().Trim();
				if (int.TryParse(maxQueriesLine, out int maxQueries))
					MaxQueries = maxQueries;
			}

			if (!file.EofReached())
			{
				var tier = file.GetLine().Trim();
				if (!string.IsNullOrWhiteSpace(tier))
					PremiumTier = tier;
			}

			if (!file.EofReached())
			{
				var userIdLine = file.GetLine().Trim();
				if (int.TryParse(userIdLine, out int userId))
					CurrentUserId = userId;
			}

			if (!file.EofReached())
			{
				CurrentUserEmail = file.GetLine().Trim();
			}

			if (!file.EofReached())
			{
				var touchLine = file.GetLine().Trim();
				if (long.TryParse(touchLine, out long lastTouch))
					LastSessionTouchUnix = lastTouch;
			}

			// A file without the timestamp line leaves LastSessionTouchUnix at 0, which expires
			// any token just read.
			if (IsSessionExpired())
			{
				ClearSession();
			}
		}
		catch (Exception ex)
		{
			GD.PrintErr("DBMASTER_LOAD_SESSION_ERROR type=" + ex.GetType().Name + " message=" + ex.Message);
			// A read error discards the whole session instead of keeping it half-loaded.
			ClearSession();
		}
	}

	private bool IsSessionExpired()
	{
		if (string.IsNullOrWhiteSpace(CurrentToken))
			return false;

		if (LastSessionTouchUnix <= 0)
			return true;

		var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		var maxAge = SessionDays * 24L * 60L * 60L;

		// Example: a touch 259201 seconds ago exceeds 259200 and expires; exactly three days does
		// not.
		return (now - LastSessionTouchUnix) > maxAge;
	}

	public void ClearSession()
	{
		CurrentToken = "";
		MaxConnections = 3;
		MaxQueries = 5;
		PremiumTier = "free";
		CurrentUserId = 0;
		CurrentUserEmail = "";
		CurrentActiveProxyHost = "";
		LastSessionTouchUnix = 0;

		if (FileAccess.FileExists(_savePath))
		{
			var dir = DirAccess.Open("user://");
			dir?.Remove("session.dat");
		}
	}

	public bool IsLoggedIn()
	{
		if (string.IsNullOrWhiteSpace(CurrentToken))
			return false;

		// Expiry is rechecked on every call, so a session lapses while the app runs unless
		// TouchSession or SaveSession refreshes it.
		if (IsSessionExpired())
		{
			ClearSession();
			return false;
		}

		return true;
	}

	public void SaveLastEmail(string email)
	{
		email = (email ?? "").Trim();
		if (string.IsNullOrWhiteSpace(email))
			return;

		using var file = FileAccess.Open(_lastEmailPath, FileAccess.ModeFlags.Write);
		if (file == null)
			return;

		file.StoreLine(email);
	}

	public string LoadLastEmail()
	{
		if (!FileAccess.FileExists(_lastEmailPath))
			return "";

		using var file = FileAccess.Open(_lastEmailPath, FileAccess.ModeFlags.Read);
		return file?.GetLine().Trim() ?? "";
	}

	private string GetSafeUserKey()
	{
		// A positive user id takes precedence over the email.
		if (CurrentUserId > 0)
			return $"user_{CurrentUserId}";

		var email = (CurrentUserEmail ?? "").Trim().ToLower();
		if (!string.IsNullOrWhiteSpace(email))
		{
			foreach (var c in Path.GetInvalidFileNameChars())
				email = email.Replace(c, '_');

			email = email.Replace("@", "_at_").Replace(".", "_");
			return email;
		}

		// Without id or email, every such user shares one set of files.
		return "unknown_user";
	}

	public string GetConnectionsPath()
	{
		return $"user://connections_{GetSafeUserKey()}.json";
	}

	public string GetQueriesPath()
	{
		return $"user://queries_{GetSafeUserKey()}.json";
	}
}
