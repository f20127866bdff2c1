using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Renci.SshNet;

public static class SshTunnelManager
{
    /// <summary>
    /// Shared by StartTunnel and StopTunnel; both are null when no tunnel is open.
    /// </summary>
    private static SshClient _client;
    private static ForwardedPortLocal _forwardedPort;

    public static int StartTunnel(
        string sshHost,
        int sshPort,
        string sshUser,
        string sshPassword,
        string sshKeyPath,
        string dbHost,
        int dbPort)
    {
        try
        {
            // Runs before validation, so even a call with bad arguments closes the previous
            // tunnel.
            StopTunnel();

            if (string.IsNullOrWhiteSpace(sshHost))
                throw new ArgumentException("SSH_HOST_REQUIRED");
            if (sshPort <= 0)
                throw new ArgumentException("SSH_PORT_INVALID");
            if (string.IsNullOrWhiteSpace(sshUser))
                throw new ArgumentException("SSH_USER_REQUIRED");
            if (string.IsNullOrWhiteSpace(dbHost))
                throw new ArgumentException("DB_HOST_REQUIRED");
            if (dbPort <= 0)
                throw new ArgumentException("DB_PORT_INVALID");

            ConnectionInfo connectionInfo;
            // A key file is used only if the path exists; otherwise password authentication is
            // used. With a key, a non-empty password is passed as the key's passphrase.
            if (!string.IsNullOrEmpty(sshKeyPath) && File.Exists(sshKeyPath))
            {
                PrivateKeyFile keyFile;

                if (!string.IsNullOrEmpty(sshPassword))
                    keyFile = new PrivateKeyFile(sshKeyPath, sshPassword);
                else
                    keyFile = new PrivateKeyFile(sshKeyPath);

                connectionInfo = new ConnectionInfo(
                    sshHost,
                    sshPort,
                    sshUser,
                    new PrivateKeyAuthenticationMethod(sshUser, keyFile)
                );
            }
            else
            {
                connectionInfo = new ConnectionInfo(
                    sshHost,
                    sshPort,
                    sshUser,
                    new PasswordAuthenticationMethod(sshUser, sshPassword)
                );
            }

            // Bounds the connection attempt to 10 seconds.
            connectionInfo.Timeout = TimeSpan.FromSeconds(10);

            _client = new SshClient(connectionInfo);
            _client.KeepAliveInterval = TimeSpan.FromSeconds(60);
            // Host label follows known_hosts style: the plain host for port 22, otherwise
            // bracketed, such as [host]:2222.
            _client.HostKeyReceived += (_, e) => e.CanTrust = IsKnownHostKey(
                sshPort == 22 ? sshHost : $"[{sshHost}]:{sshPort}", $"{e.HostKeyName} {Convert.ToBase64String(e.HostKey)}");
            _client.Connect();

            // Chosen only after the SSH connection succeeds; the probing listener is already
            // released so the forward can bind the port.
            var localPort = GetFreeLocalPort();

            _forwardedPort = new ForwardedPortLocal(
                "127.0.0.1",
                (uint)localPort,
                dbHost,
                (uint)dbPort
            );

            _client.AddForwardedPort(_forwardedPort);
            _forwardedPort.Start();

            return localPort;
        }
        catch (Exception ex)
        {
            StopTunnel();
            // Validation errors are wrapped too; callers find the original through InnerException.
            throw new InvalidOperationException("SSH_TUNNEL_FAILED", ex);
        }
    }

    /// <summary>
    /// Known-hosts lines ("host key-type key") in user://ssh_known_hosts: a host's first key is
    /// kept, and a later key that differs refuses the connection.
    /// </summary>
    private static bool IsKnownHostKey(string host, string key)
    {
        const string path = "user://ssh_known_hosts";
        // A missing or unreadable file counts as empty, so a host seen for the first time is
        // accepted and recorded.
        string known = Godot.FileAccess.FileExists(path) ? Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read)?.GetAsText() ?? "" : "";
        foreach (string line in known.Split('\n'))
            if (line.StartsWith(host + " ")) return line.TrimEnd('\r') == host + " " + key;
        using var file = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Write);
        // Rewrites the whole file with the new line appended.
        file?.StoreString(known + host + " " + key + "\n");
        return true;
    }

    private static int GetFreeLocalPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        try
        {
            listener.Start();
            // Port 0 lets the OS pick an unused loopback port, read back from the bound endpoint.
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    public static void StopTunnel()
    {
        try
        {
            // The port is stopped before the client disconnects, and the finally runs the client
            // cleanup even if the port cleanup throws; each step swallows its errors so both
            // fields end up null.
            if (_forwardedPort != null)
            {
                try
                {
                    if (_forwardedPort.IsStarted)
                        _forwardedPort.Stop();
                }
                catch { }

                try
                {
                    _forwardedPort.Dispose();
                }
                catch { }

                _forwardedPort = null;
            }
        }
        finally
        {
            if (_client != null)
            {
                try
                {
                    if (_client.IsConnected)
                        _client.Disconnect();
                }
                catch { }

                try
                {
                    _client.Dispose();
                }
                catch { }

                _client = null;
            }
        }
    }
}
