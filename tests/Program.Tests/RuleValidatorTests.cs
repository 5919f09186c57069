/*
 * Checks RuleValidator through ShellSaver, a subclass whose tool is /bin/sh running a given
 * command with the rules piped in, so state files, refresh and error handling can be tried without
 * firewall tools. xUnit makes a new instance per test, so each test gets its own temporary folder
 * for state and output files.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

public class RuleValidatorTests
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public async Task SavedRulesComeBackThroughRefreshAndReachTheToolsInput()
    {
        var stateFile = Path.Combine(_folder, "state.json");
        var received = Path.Combine(_folder, "received");
        // The first saver writes the snapshot to the state file; a second saver on the same file
        // then finds it and re-applies it on refresh, writing the rules into received.
        await new ShellSaver(stateFile, "true").SaveRulesAsync(new RuleSnapshot { Rules = "-A INPUT -j DROP", Hash = "h1" }, default);

        var saver = new ShellSaver(stateFile, "cat > " + received);
        Assert.True(saver.HasRuleFile());
        await saver.RefreshAsync(default);

        Assert.Equal("h1", saver.ActiveRules.Hash);
        Assert.Equal("-A INPUT -j DROP", File.ReadAllText(received));
    }

    [Fact]
    public async Task TextOnStandardErrorThrows()
    {
        // The command copies its input to standard error, and ValidateAsync is expected to throw a
        // plain Exception whose message is exactly that text.
        var saver = new ShellSaver(Path.Combine(_folder, "state.json"), "cat >&2");

        var e = await Assert.ThrowsAsync<Exception>(() => saver.ValidateAsync(new RuleSnapshot { Rules = "bad rule", Hash = "h1" }, default));
        Assert.Equal("bad rule", e.Message);
    }

    [Fact]
    public void CheckResultsCompareAllFieldsAndTolerateNulls()
    {
        // A null result must equal one with all fields unset and differ once any field is set; two
        // results differ when only Exception differs.
        RuleCheckResult none = null!;

        Assert.True(none == new RuleCheckResult());
        Assert.False(none != new RuleCheckResult());
        Assert.True(new RuleCheckResult { TriedRuleHash = "h1" } != none);
        Assert.True(new RuleCheckResult { TriedRuleHash = "h1", Exception = "x" } != new RuleCheckResult { TriedRuleHash = "h1", Exception = "y" });
        Assert.True(new RuleCheckResult { TriedRuleHash = "h1", Exception = "x" } == new RuleCheckResult { TriedRuleHash = "h1", Exception = "x" });
    }

    /// <summary>
    /// Pipes the rules to a shell command; its checks always pass.
    /// </summary>
    private sealed class ShellSaver : RuleValidator
    {
        private readonly string _command;

        public ShellSaver(string stateFile, string command) : base(stateFile, NullLogger.Instance)
        {
            _command = command;
        }

        protected override string ExecutablePath => "/bin/sh";

        protected override string ValidatorPath => "/bin/true";

        /// <summary>
        /// The command is wrapped in double quotes after -c, so "cat &gt; /tmp/x/received" becomes
        /// -c "cat &gt; /tmp/x/received".
        /// </summary>
        protected override string? PipeCommand => "-c \"" + _command + "\"";
    }
}
