/*
 * Builds the generic host first, then lets the command-line parser pick one path: AgentOptions
 * rewrites Host and PeriodInSeconds in the settings file beside the program, while
 * SecondaryOptions runs the host with its RuleUpdateService and the singletons registered below.
 * Parse errors do neither. Building the host before parsing gives the settings path the host's
 * environment.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

using CommandLine;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

internal static class Program
{
    internal static async Task MainAsync(string[] args)
    {
        var host = CreateHostBuilder(args).Build();
        // MapResult calls the lambda that matches the parsed options type; the error branch
        // returns a completed task, so MainAsync just finishes.
        await Parser.Default.ParseArguments<AgentOptions, SecondaryOptions>(args)
            .MapResult(
              (AgentOptions opts) => UpdateOptionFileAsync(host, opts),
              (SecondaryOptions opts) => StartAsync(host),
              errs => Task.CompletedTask
            );

    }

    internal static IHostBuilder CreateHostBuilder(string[] args) {
        return Host.CreateDefaultBuilder(args)
            // The program's folder, where `configure` writes, holds the settings wherever it is started from.
            .UseContentRoot(AppContext.BaseDirectory)
            .UseConsoleLifetime()
            .ConfigureServices((hostContext, services) => {



                // Binds the ClientConfiguration section onto AgentConfig for services that ask for
                // its options.
                services.Configure<AgentConfig>(hostContext.Configuration.GetSection("ClientConfiguration"));
                services.AddSingleton<IpSetSaver>();
                services.AddSingleton<IpTablesSaver>();
                services.AddSingleton<HttpClient>();
                services.AddSingleton<RuleSyncClient>();
                services.AddHostedService<RuleUpdateService>();

            });
    }



    private static async Task UpdateOptionFileAsync(IHost host, AgentOptions options)
    {
    using var scope = host.Services.CreateScope();
    var hostEnvironment = scope.ServiceProvider.GetRequiredService<IHostEnvironment>();
        // Production uses appsettings.json; any other environment, for example Development, uses
        // appsettings.Development.json.
        var configFilename = hostEnvironment.IsProduction() ? "appsettings.json" : "appsettings." + hostEnvironment.EnvironmentName + ".json";
        var settingsFile = Path.Combine(AppContext.BaseDirectory,configFilename);



        var settingsText = await File.ReadAllTextAsync(settingsFile);
        dynamic? settings = Newtonsoft.Json.JsonConvert.DeserializeObject(settingsText);

        // Only options given on the command line overwrite values; the rest of the file, other
        // sections included, is written back as it was read.
        if (options.Host is not null)
            settings["ClientConfiguration"]["Host"] = options.Host;
        if (options.PeriodInSeconds.HasValue)
            settings["ClientConfiguration"]["PeriodInSeconds"] = options.PeriodInSeconds.Value;
        
        string settingsTextModified = Newtonsoft.Json.JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented);
        await File.WriteAllTextAsync(settingsFile, settingsTextModified);




    }




    #pragma warning disable AsyncFixer02 // Long running or blocking operations inside an async method
    static async Task StartAsync(IHost host)
    {



        // Runs until the console lifetime receives a shutdown signal such as Ctrl+C.
        await host.RunAsync();
    }
    #pragma warning restore AsyncFixer02 // Long running or blocking operations inside an async method

    private static void Main(string[] args)
    {
        // Blocks the synchronous entry point until the chosen path completes.
        MainAsync(args).GetAwaiter().GetResult();
    }
}
