/*
 * Background hosted service that registers with the server, waits until the client is ready, then
 * repeatedly fetches, applies and reports rules. Any failure in EnsureReadyAsync stops the whole
 * application. Each loop sleeps for the configured period, even after errors. Status is reported
 * only when a result differs from the last one reported.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

internal sealed class RuleUpdateService : BackgroundService
{
    private readonly TimeSpan _period;
    private readonly ILogger<RuleUpdateService> _logger;
    private readonly IHostApplicationLifetime _lifetime;
    private readonly RuleSyncClient _client;
    /// <summary>
    /// Last results reported to the server; null until the first successful report.
    /// </summary>
    private RuleCheckResult? _lastIpSetResult;
    private RuleCheckResult? _lastIpTablesResult;

    public RuleUpdateService(
        RuleSyncClient client,
        ILogger<RuleUpdateService> logger,
        IOptions<AgentConfig> options,
        IHostApplicationLifetime lifetime
    )
    {
        _logger = logger;
        _lifetime = lifetime;
        _client = client;
        // A configured value of 30 gives a 30-second pause between loop iterations.
        _period = TimeSpan.FromSeconds(options.Value.PeriodInSeconds);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            // Registration failures are logged inside RegisterClientAsync and never reach this
            // catch.
            await RegisterClientAsync(ct);

            await _client.EnsureReadyAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e.Message);

            _lifetime.StopApplication();
            return;
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var ruleSet = await _client.FetchRulesAsync(ct);
                var report = await _client.ApplyRulesAsync(ruleSet, ct);
                // Report only if at least one of the two results differs from what was last
                // reported.
                if (report.IpSetResult != _lastIpSetResult ||
                    report.IpTablesResult != _lastIpTablesResult)
                {
                    // Unchanged parts are nulled so only what changed is sent; for example, if
                    // only the iptables result changed, IpSetResult goes out as null.
                    if (report.IpSetResult == _lastIpSetResult) report.IpSetResult = null;
                    if (report.IpTablesResult == _lastIpTablesResult) report.IpTablesResult = null;

                    await _client.ReportStatusAsync(report, ct);
                    // If ReportStatusAsync throws, these stay unchanged and the next cycle reports
                    // again.
                    _lastIpSetResult = report.IpSetResult ?? _lastIpSetResult;
                    _lastIpTablesResult = report.IpTablesResult ?? _lastIpTablesResult;
                }
            }
            catch (HttpRequestException e)
            {
                // A 404 response triggers a fresh registration before the next cycle.
                if (e.StatusCode == HttpStatusCode.NotFound)
                {
                    await RegisterClientAsync(ct);
                }
                else
                {
                    _logger.LogError("Request failed with {0}", e.StatusCode.ToString());
                }
            }
            catch (Exception e)
            {
                _logger.LogError("Error: {0}", e.Message);
                _logger.LogError(e.StackTrace);
            }
            finally
            {
                // Cancellation makes this delay throw, which ends the loop and the service.
                await Task.Delay(_period, ct);
            }
        }
    }

    /// <summary>
    /// Logs errors instead of throwing, so callers always continue.
    /// </summary>
    private async Task RegisterClientAsync(CancellationToken ct)
    {
        try
        {
            await _client.RegisterAsync(ct);

            _logger.LogInformation("Client registered");
        }
        catch (HttpRequestException e)
        {
            _logger.LogError("Failed with {0}", e.StatusCode.ToString());
        }
        catch (Exception e)
        {
            _logger.LogError("Error: {0}", e.Message);
        }
    }
}
