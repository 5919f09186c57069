/*
 * Exercises the agent's entry points end to end: the configure command against the real settings
 * file, and the hosted sync loop against an in-memory HttpMessageHandler that plays the rule
 * server. RunAsync builds the real host with a zero period and registers an HttpClient over
 * FakeRuleServer, which counts registrations and fetches and keeps each posted status report as
 * parsed JSON for the assertions.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

// `configure` rewrites the settings file that the hosts of the other tests read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests
{
    [Fact]
    public async Task ConfigureChangesOnlyTheGivenOption()
    {
        // The settings file sits next to the test binaries; the snapshot taken here is written
        // back in the finally block even when an assert throws.
        var settingsFile = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var before = File.ReadAllText(settingsFile);
        try
        {
            // A period that is not a number must leave the file byte-for-byte unchanged.
            await Program.MainAsync(new[] { "configure", "--period", "abc" });
            Assert.Equal(before, File.ReadAllText(settingsFile));

            // A valid period must change only PeriodInSeconds; Host and IpSetSaveFile are compared
            // with the snapshot to show the other keys survive.
            await Program.MainAsync(new[] { "configure", "--period", "7" });
            var section = JsonDocument.Parse(File.ReadAllText(settingsFile)).RootElement.GetProperty("ClientConfiguration");
            var old = JsonDocument.Parse(before).RootElement.GetProperty("ClientConfiguration");
            Assert.Equal(7, section.GetProperty("PeriodInSeconds").GetInt32());
            Assert.Equal(old.GetProperty("Host").GetString(), section.GetProperty("Host").GetString());
            Assert.Equal(old.GetProperty("IpSetSaveFile").GetString(), section.GetProperty("IpSetSaveFile").GetString());
        }
        finally
        {
            File.WriteAllText(settingsFile, before);
        }
    }

    [Fact]
    public async Task RunRegistersFetchesAndReportsBothResultsOnce()
    {
        var server = await RunAsync(new FakeRuleServer());

        Assert.Equal(1, server.Registrations);
        // Four fetches with the same hashes must still yield exactly one report; the property
        // names are camelCase because PostAsJsonAsync uses the web serializer defaults.
        var report = Assert.Single(server.Reports).RootElement;
        Assert.Equal("set-hash", report.GetProperty("ipSetResult").GetProperty("triedRuleHash").GetString());
        Assert.Equal("tables-hash", report.GetProperty("ipTablesResult").GetProperty("triedRuleHash").GetString());
        // Each result must carry an exception text containing the given table entry, so both
        // savers are expected to be tried and to fail.
        Assert.Contains(StringTable.ek(-1796637707), report.GetProperty("ipSetResult").GetProperty("exception").GetString());
        Assert.Contains(StringTable.ek(-1796637720), report.GetProperty("ipTablesResult").GetProperty("exception").GetString());
    }

    [Fact]
    public async Task RunRegistersAgainWhenTheServerAnswersNotFound()
    {
        var server = await RunAsync(new FakeRuleServer { NotFoundFirst = true });

        // The first fetch answers 404, and the agent is expected to register again before a later
        // fetch succeeds, giving two registrations.
        Assert.Equal(2, server.Registrations);
        Assert.Single(server.Reports);
    }

    /// <summary>
    /// Runs the program's host with no pause between cycles until the server has been polled a few times.
    /// </summary>
    private static async Task<FakeRuleServer> RunAsync(FakeRuleServer server)
    {
        // A zero period removes the pause between cycles, and the added singleton HttpClient has
        // FakeRuleServer as its handler.
        using var host = Program.CreateHostBuilder(new[] { "--ClientConfiguration:PeriodInSeconds=0" })
            .ConfigureServices(services => services.AddSingleton(new HttpClient(server)))
            .Build();
        await host.StartAsync();
        // Polls every 10 ms until four fetches have happened, giving up after 1000 tries, about
        // ten seconds, so a stalled loop still ends the test.
        for (var i = 0; i < 1000 && server.Fetches < 4; i++)
        {
            await Task.Delay(10);
        }

        await host.StopAsync();
        return server;
    }

    private sealed class FakeRuleServer : HttpMessageHandler
    {
        public bool NotFoundFirst;
        /// <summary>
        /// Counters are volatile because the host's background loop writes them while the test
        /// thread polls them.
        /// </summary>
        public volatile int Registrations;
        public volatile int Fetches;
        public readonly System.Collections.Concurrent.ConcurrentQueue<JsonDocument> Reports = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Requests are told apart by path alone, and anything other than register or status
            // counts as a rules fetch. Fetches is incremented before the && test, so with
            // NotFoundFirst only fetch 1 gets a 404 and fetches 2, 3 and on get the rule set.
            var path = request.RequestUri!.AbsolutePath;
            if (path == AgentConfig.RegisterApi)
            {
                Registrations++;
            }
            else if (path == AgentConfig.SetStatusApi)
            {
                Reports.Enqueue(JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)));
            }
            else if (++Fetches == 1 && NotFoundFirst)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            else
            {
                return new HttpResponseMessage
                {
                    Content = JsonContent.Create(new FirewallRuleSet
                    {
                        IpSetRules = new RuleSnapshot { Rules = "add blocked 192.0.2.1", Hash = "set-hash" },
                        IpTablesRules = new RuleSnapshot { Rules = "-A INPUT -j DROP", Hash = "tables-hash" }
                    })
                };
            }

            // Registration and status posts get an empty 200.
            return new HttpResponseMessage(HttpStatusCode.OK);
        }
    }
}
