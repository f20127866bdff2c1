// The performance tests of a database, opened from its menu: the plan gate, the three
// measurements, a connection that fails and a dropped SSH tunnel that the hub reopens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Godot;
using GodotHost;
using Xunit;

public class PerformanceTests : ProgramTest
{
    /// <summary>
    /// Translation keys of the four ratings; once translated, the status label must equal one of
    /// them.
    /// </summary>
    private static readonly string[] Ratings = { "KEY_PERFORMANCE_EXCELLENT", "KEY_PERFORMANCE_GOOD", "KEY_PERFORMANCE_REGULAR", "KEY_PERFORMANCE_BAD" };

    /// <summary>
    /// Lists a node and then, depth first, all of its descendants in tree order.
    /// </summary>
    private static IEnumerable<Node> Walk(Node n) => new[] { n }.Concat(n.GetChildren().SelectMany(Walk));
    /// <summary>
    /// Kept in tree order, so index 0 is the card the tests call latency.
    /// </summary>
    private static List<GaugeCard> Gauges(Node screen) => Walk(screen).OfType<GaugeCard>().ToList();
    // Title, status, value, then the three log lines (the newest last).
    private static List<Label> Labels(GaugeCard card) => Walk(card).OfType<Label>().ToList();
    private static Button Toggle(GaugeCard card) => Walk(card).OfType<Button>().Single();
    /// <summary>
    /// Index 5 is the newest of the three log lines, given the label order above.
    /// </summary>
    private static string LastLog(GaugeCard card) => Labels(card)[5].Text;

    private static PerformanceTestScreen Open(User user, Dictionary<string, string> connection)
    {
        App.StartLoggedIn(user);
        // Each open also creates a fresh database with the perf prefix.
        return Hub.OpenDatabaseCard<PerformanceTestScreen>(connection, Db.Create("perf"), "KEY_PERFORMANCE_TESTS");
    }

    /// <summary>Starts the card's test and waits for its first sample ("N ms" and a rating).</summary>
    private static void StartAndMeasure(GaugeCard card)
    {
        App.Press(Toggle(card));
        // Waits up to 15 seconds for a log line that ends in a middle dot and a millisecond count;
        // the failure message shows the last line.
        Assert.True(Host.RunUntil(() => Regex.IsMatch(LastLog(card), @"· \d+ ms$"), 15), LastLog(card));
        Assert.Matches(@"^\d+ ms$", Labels(card)[2].Text);
        Assert.Contains(Labels(card)[1].Text, Ratings.Select(App.Tr));
    }

    [Fact]
    public void OnTheFreePlanTheTestsStayDisabled()
    {
        // A user registered with no plan stays on the free plan.
        var perf = Open(Backend.NewUser(), Db.Connection("Local"));

        Assert.Equal(3, Gauges(perf).Count);
        foreach (var card in Gauges(perf))
        {
            Assert.True(Toggle(card).Disabled);
            Assert.Equal(App.Tr("KEY_PLAN_MEDIUM_REQUIRED"), LastLog(card));
        }
    }

    [Fact]
    public void OnTheMediumPlanEachTestMeasuresAndStops()
    {
        var perf = Open(Backend.NewUser("medium"), Db.Connection("Local"));

        foreach (var card in Gauges(perf))
        {
            StartAndMeasure(card);
            // A second press stops the test, and the toggle's text goes back to Start.
            App.Press(Toggle(card));
            Assert.EndsWith(App.Tr("KEY_STOPPED"), LastLog(card));
            Assert.Equal(App.Tr("KEY_START"), Toggle(card).Text);
        }

        // Leaving the screen stops the running test.
        var latency = Gauges(perf)[0];
        StartAndMeasure(latency);
        Host.GoBack();
        // Going back stops the running test before the screen is freed; one frame later the screen
        // instance is invalid.
        Assert.EndsWith(App.Tr("KEY_STOPPED"), LastLog(latency));
        Host.Frame();
        Assert.False(GodotObject.IsInstanceValid(perf));
    }

    [Fact]
    public void AServerThatStopsAnsweringShowsConnectionFailed()
    {
        using var relay = new Relay();
        // The hub connects through the relay to list the database; disposing the relay afterwards
        // cuts off every connection the test could use.
        var connection = Db.Connection("Relay");
        connection["port"] = relay.Port.ToString();
        var perf = Open(Backend.NewUser("medium"), connection);
        relay.Dispose();

        var latency = Gauges(perf)[0];
        App.Press(Toggle(latency));
        Assert.True(Host.RunUntil(() => LastLog(latency) == App.Tr("KEY_CONNECTION_FAILED"), 30), LastLog(latency));
        Assert.Equal(App.Tr("KEY_START"), Toggle(latency).Text);
    }

    [Fact]
    public void ADroppedSshTunnelIsReopened()
    {
        var connection = Db.Connection("Tunnel");
        // SSH options on the saved connection: user and password "tunnel" on local port 2222.
        foreach (var (key, value) in new[] { ("use_ssh", "True"), ("ssh_host", "127.0.0.1"), ("ssh_port", "2222"), ("ssh_user", "tunnel"), ("ssh_password", "tunnel") })
            connection[key] = value;
        var perf = Open(Backend.NewUser("medium"), connection);
        var latency = Gauges(perf)[0];
        StartAndMeasure(latency);

        // The tunnel drops while the test runs: the hub opens a new one and the test goes on.
        SshTunnelManager.StopTunnel();
        Assert.True(Host.RunUntil(() => LastLog(latency).EndsWith(App.Tr("KEY_DB_CONNECTION_RESTORED")), 30), LastLog(latency));
        // After the restore, new samples with a millisecond count must appear again.
        Assert.True(Host.RunUntil(() => Regex.IsMatch(LastLog(latency), @"· \d+ ms$"), 15), LastLog(latency));
        // Stops the test before the host is torn down.
        App.Press(Toggle(latency));
    }

    /// <summary>A TCP relay to the local MariaDB; disposing it closes its port and every connection through it.</summary>
    private sealed class Relay : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port; Port reads the one actually bound.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        /// <summary>
        /// Every accepted client and its matching server connection, locked because the accept loop
        /// runs on a pool thread while Dispose runs on the test's thread.
        /// </summary>
        private readonly List<TcpClient> _open = new();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public Relay()
        {
            _listener.Start();
            // The loop runs until the listener stops; AcceptTcpClientAsync then throws, and the
            // discarded task ends with that exception.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var client = await _listener.AcceptTcpClientAsync();
                    var server = new TcpClient();
                    await server.ConnectAsync(IPAddress.Loopback, int.Parse(Db.Port));
                    lock (_open) _open.AddRange(new[] { client, server });
                    // Two copy tasks move bytes in each direction; closing the sockets in Dispose
                    // ends them.
                    _ = client.GetStream().CopyToAsync(server.GetStream());
                    _ = server.GetStream().CopyToAsync(client.GetStream());
                }
            });
        }

        public void Dispose()
        {
            _listener.Stop();
            // Closing both sides of each pair drops live connections, not only new ones.
            lock (_open) _open.ForEach(c => c.Close());
        }
    }
}
