/*
 * Declares two command-line verbs: configure, with an optional host and rule-fetching period in
 * seconds, and run, with no options.
 */
using CommandLine;

[Verb("configure")]
internal sealed class AgentOptions
{
    [Option('h', "host", Required = false, HelpText = "Erwall Server Host")]
    public string? Host { get; set; }

    [Option('p', "period", Required = false, HelpText = "Rule fetching period in seconds")]
    public int? PeriodInSeconds { get; set; }
}

[Verb("run")]
internal sealed class SecondaryOptions
{
}
