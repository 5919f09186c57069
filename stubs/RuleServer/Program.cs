// Stand-in for the rule server, a server that commands other machines and is not rebuilt here.
// It keeps registrations in memory, serves the rule files of the --rules folder afresh on each
// request and prints what the agents send.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
var rulesFolder = app.Configuration["rules"] ?? "rules";
var registered = new ConcurrentDictionary<string, JsonElement>();

string Caller(HttpContext context) => context.Connection.RemoteIpAddress?.ToString() ?? "";

RuleSnapshot? ReadRules(string fileName)
{
    var path = Path.Combine(rulesFolder, fileName);
    if (!File.Exists(path))
    {
        return null;
    }

    var text = File.ReadAllText(path);
    return new RuleSnapshot { Rules = text, Hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text))) };
}

app.MapPost(AgentConfig.RegisterApi, (HttpContext context, JsonElement info) =>
{
    registered[Caller(context)] = info;
    Console.WriteLine($"Registered {Caller(context)}: {info}");
    return Results.Ok();
});

app.MapGet(AgentConfig.RulesApi, (HttpContext context) =>
    registered.ContainsKey(Caller(context))
        ? Results.Ok(new FirewallRuleSet { IpTablesRules = ReadRules("iptables.rules"), IpSetRules = ReadRules("ipset.rules") })
        : Results.NotFound());

app.MapPost(AgentConfig.SetStatusApi, (HttpContext context, JsonElement report) =>
{
    if (!registered.ContainsKey(Caller(context)))
    {
        return Results.NotFound();
    }

    Console.WriteLine($"Status from {Caller(context)}: {report}");
    return Results.Ok();
});

app.Run();
