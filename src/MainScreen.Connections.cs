using Godot;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using HttpClient = System.Net.Http.HttpClient;

/// <summary>
/// The hub's part of the backend's list of the account's connections: a connection saved on another
/// device shows as a card to import, and deleting a card also removes it from that list.
/// </summary>
public partial class MainScreen
{
    private const string BackendConnectionsUrl = "https://app-backend.example/api/connections";

    // Raised by every load of the connections list, so that an older request's answer is dropped.
    private int _backendListRequest;

    /// <summary>
    /// Adds, once the backend answers, a card for each connection it lists that is not saved on this
    /// device (no local server_connection_id match): not configured, with the device that has it.
    /// </summary>
    private async Task AddBackendConnectionsAsync(List<Dictionary<string, string>> saved)
    {
        int request = ++_backendListRequest;
        List<BackendConnectionInfo> backendConnections = await FetchBackendConnectionsAsync();
        // The list was reloaded or left while the request ran.
        if (backendConnections == null || request != _backendListRequest || !IsInsideTree() || _listLevel != ListLevel.Connections) return;

        foreach (BackendConnectionInfo info in backendConnections)
        {
            string id = info.id.ToString();
            if (saved.Exists(c => c.GetValueOrDefault("server_connection_id", "") == id)) continue;

            AddConnectionCard(new Dictionary<string, string>
            {
                ["configured"] = "False",
                ["name"] = info.connection_name,
                ["backend_device"] = info.device,
                ["server_connection_id"] = id
            });
        }
    }

    private void AddConnectionCard(Dictionary<string, string> connection)
    {
        ConnectionCard card = GD.Load<PackedScene>("res://ConnectionCard.tscn").Instantiate<ConnectionCard>();
        card.SetData(connection);
        card.EditRequested += OnConnectionEditRequested;
        card.ConnectRequested += OnConnectionConnectRequested;
        card.DeleteRequested += OnConnectionDeleteRequested;
        _cardsContainer.AddChild(card);
    }

    /// <summary>GET of the account's connections, with ConnectionScreen's headers; null when it fails.</summary>
    private static async Task<List<BackendConnectionInfo>> FetchBackendConnectionsAsync()
    {
        using HttpClient client = NewBackendClient();
        try
        {
            HttpResponseMessage response = await client.GetAsync(BackendConnectionsUrl);
            string responseText = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                GD.PrintErr($"CONNECTIONS_LIST_ERROR status={(int)response.StatusCode} body={responseText}");
                return null;
            }
            return JsonSerializer.Deserialize<List<BackendConnectionInfo>>(responseText) ?? new List<BackendConnectionInfo>();
        }
        catch (Exception ex)
        {
            _ = ErrorReporter.ReportExceptionAsync(
                "MainScreen Connections List Error: " + ex.GetType().Name,
                ex,
                new Dictionary<string, object>
                {
                    ["screen"] = "MainScreen",
                    ["action"] = "LIST_BACKEND_CONNECTIONS",
                    ["os"] = OS.GetName(),
                    ["model"] = OS.GetModelName()
                }
            );
            return null;
        }
    }

    /// <summary>
    /// Removes a deleted card's connection from the backend's list (DELETE by its server_connection_id),
    /// freeing its slot, then reloads the list so that it does not come back.
    /// </summary>
    private async Task DeleteBackendConnectionAsync(Dictionary<string, string> connection)
    {
        string serverId = connection.GetValueOrDefault("server_connection_id", "");
        if (!string.IsNullOrWhiteSpace(serverId))
        {
            LoadingLayer loadingLayer = GetNode<LoadingLayer>("/root/LoadingLayer");
            loadingLayer.ShowLoader();
            using HttpClient client = NewBackendClient();
            try
            {
                HttpResponseMessage response = await client.DeleteAsync(BackendConnectionsUrl + "/" + Uri.EscapeDataString(serverId));
                // 404: the backend no longer has it.
                if (!response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.NotFound)
                {
                    GD.PrintErr($"CONNECTIONS_DELETE_ERROR status={(int)response.StatusCode} body={await response.Content.ReadAsStringAsync()}");
                    GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_ERROR_GENERAL"), "error");
                }
            }
            catch (Exception ex)
            {
                _ = ErrorReporter.ReportExceptionAsync(
                    "MainScreen Connection Delete Error: " + ex.GetType().Name,
                    ex,
                    new Dictionary<string, object>
                    {
                        ["screen"] = "MainScreen",
                        ["action"] = "DELETE_BACKEND_CONNECTION",
                        ["os"] = OS.GetName(),
                        ["model"] = OS.GetModelName()
                    }
                );
                GetNode<AlertLayer>("/root/AlertLayer").ShowAlert(Tr("KEY_CHECK_INTERNET_CONNECTION"), "info");
            }
            finally
            {
                loadingLayer.HideLoader();
            }
        }

        if (IsInsideTree() && _listLevel == ListLevel.Connections) LoadConnections();
    }

    private static HttpClient NewBackendClient()
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.Add("Accept", "application/json");
        client.DefaultRequestHeaders.Add("X-App-Language", TranslationServer.GetLocale().ToLower().StartsWith("en") ? "en" : "es");
        client.DefaultRequestHeaders.Add("Authorization", "Bearer " + SessionManager.Instance.CurrentToken);
        return client;
    }
}
