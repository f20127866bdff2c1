using Godot;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

/// <summary>The database menu's tools: the ER diagram and the performance tests of the current database.</summary>
public partial class MainScreen
{
    private void OpenErDiagram()
    {
        ERVisualizerScreen screen = GD.Load<PackedScene>("res://ERVisualizerScreen.tscn").Instantiate<ERVisualizerScreen>();
        ShowScreen(screen);
        screen.Initialize(_connData, _currentDatabase);
    }

    private void OpenPerformanceTest()
    {
        PerformanceTestScreen screen = GD.Load<PackedScene>("res://PerformanceTestScreen.tscn").Instantiate<PerformanceTestScreen>();
        ShowScreen(screen);
        screen.ReconnectRequested = OnPerformanceReconnectRequested;
        screen.Initialize(_connData, _currentDatabase);
    }

    /// <summary>
    /// A test lost its session: reopens the SSH tunnel when the connection uses one, checks that the
    /// database answers again and returns the new connection data; null when it does not.
    /// </summary>
    private async Task<Dictionary<string, string>> OnPerformanceReconnectRequested(Exception lostSessionError)
    {
        // The connection was closed meanwhile: nothing to reopen.
        if (_connData == null) return null;
        try
        {
            _connData = OpenTunnel(_savedConnData);
            using DbConnection connection = await OpenDbConnectionAsync(_currentDatabase);
            return _connData;
        }
        catch (Exception ex)
        {
            _ = ErrorReporter.ReportExceptionAsync(
                "MainScreen Reconnect Error: " + ex.GetType().Name,
                ex,
                new Dictionary<string, object>
                {
                    ["screen"] = "MainScreen",
                    ["action"] = "PERFORMANCE_RECONNECT",
                    ["driver"] = _driver,
                    ["database"] = _currentDatabase,
                    ["use_ssh"] = _savedConnData?.GetValueOrDefault("use_ssh", "") ?? "",
                    ["os"] = OS.GetName(),
                    ["model"] = OS.GetModelName()
                }
            );
            return null;
        }
    }
}
