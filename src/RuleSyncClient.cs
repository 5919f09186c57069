using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

/// <summary>
/// Talks to the rule server and drives the savers, ipset first, since iptables rules may name its
/// sets. Responses that aren't a success throw HttpRequestException with their status code.
/// </summary>
internal sealed class RuleSyncClient
{
    private readonly HttpClient _http;
    private readonly AgentConfig _config;
    private readonly IpSetSaver _ipSetSaver;
    private readonly IpTablesSaver _ipTablesSaver;

    public RuleSyncClient(HttpClient http, IOptions<AgentConfig> options, IpSetSaver ipSetSaver, IpTablesSaver ipTablesSaver)
    {
        _http = http;
        _config = options.Value;
        _ipSetSaver = ipSetSaver;
        _ipTablesSaver = ipTablesSaver;
    }

    public async Task RegisterAsync(CancellationToken ct)
    {
        var info = new RegistrationInfo
        {
            Hostname = Environment.MachineName,
            Platform = RuntimeInformation.OSDescription,
            RuntimeIdentifier = RuntimeInformation.RuntimeIdentifier,
            Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString()
        };
        var response = await _http.PostAsJsonAsync(_config.Host + AgentConfig.RegisterApi, info, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Re-applies the rules each saver kept in its state file; errors go up to the caller.
    /// </summary>
    public async Task EnsureReadyAsync(CancellationToken ct)
    {
        foreach (RuleValidator saver in new RuleValidator[] { _ipSetSaver, _ipTablesSaver })
        {
            if (saver.HasRuleFile())
            {
                await saver.RefreshAsync(ct);
            }
        }
    }

    public async Task<FirewallRuleSet> FetchRulesAsync(CancellationToken ct)
    {
        return (await _http.GetFromJsonAsync<FirewallRuleSet>(_config.Host + AgentConfig.RulesApi, ct))!;
    }

    public async Task<SyncReport> ApplyRulesAsync(FirewallRuleSet ruleSet, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        var report = new SyncReport
        {
            IpSetResult = await ApplyAsync(_ipSetSaver, ruleSet.IpSetRules, ct),
            IpTablesResult = await ApplyAsync(_ipTablesSaver, ruleSet.IpTablesRules, ct)
        };
        report.ElapsedTime = watch.Elapsed;
        return report;
    }

    public async Task ReportStatusAsync(SyncReport report, CancellationToken ct)
    {
        var response = await _http.PostAsJsonAsync(_config.Host + AgentConfig.SetStatusApi, report, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A null snapshot gives a null result; one whose hash is already active is not applied again.
    /// </summary>
    private static async Task<RuleCheckResult> ApplyAsync(RuleValidator saver, RuleSnapshot? rules, CancellationToken ct)
    {
        if (rules == null)
        {
            return null!;
        }

        var result = new RuleCheckResult { TriedRuleHash = rules.Hash };
        if (rules.Hash != saver.ActiveRules?.Hash)
        {
            try
            {
                await saver.ValidateAsync(rules, ct);
                await saver.RunChecksAsync(ct);
                await saver.SaveRulesAsync(rules, ct);
            }
            catch (Exception e)
            {
                result.Exception = e.Message;
            }
        }

        result.ActiveRuleHash = saver.ActiveRules?.Hash!;
        return result;
    }
}
