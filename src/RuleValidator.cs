/*
 * Keeps a rule snapshot in a JSON state file and checks rules by running external programs.
 * RefreshAsync loads the snapshot into ActiveRules once, when none is held, pipes its rule text to
 * the executable through ValidateAsync, then writes it back. SaveRulesAsync also sets ActiveRules.
 * Each child run goes through execute_process, which turns any standard-error text into an
 * exception, so a failing step stops the steps after it.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

internal abstract class RuleValidator
{
    private readonly ILogger _logger;

    public RuleSnapshot ActiveRules;

    private readonly string _state_file;

    protected abstract string ExecutablePath { get; }

    protected abstract string ValidatorPath { get; }

    /// <summary>
    /// When this is null, no arguments are set on the started process.
    /// </summary>
    protected abstract string? PipeCommand { get; }

    protected RuleValidator(string stateFile, ILogger logger)
    {
        _logger = logger;
        _state_file = stateFile;
    }

    /// <summary>
    /// A null rule set is ignored rather than treated as an error; RefreshAsync with no state
    /// file returns before it gets here.
    /// </summary>
    public async Task ValidateAsync(RuleSnapshot rules, CancellationToken cancellationToken)
    {
        if (rules == null)
        {
            return;
        }

        _logger.LogInformation(StringTable.ek(-1796637902), rules.Hash);

        // The rule text goes to the child's standard input; if it is empty, the child gets no
        // input at all.
        await execute_process(ExecutablePath, PipeCommand, rules.Rules.AsMemory(), cancellationToken);
    }

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        if (ActiveRules == null)
        {
            ActiveRules = await load_state(cancellationToken);
        }

        // This is still null when there is no state file, or when the file holds a JSON null; then
        // nothing is validated or saved.
        if (ActiveRules == null)
        {
            return;
        }

        await ValidateAsync(ActiveRules, cancellationToken);
        // This runs only if validation wrote nothing to standard error, because otherwise
        // ValidateAsync throws first.
        await SaveRulesAsync(ActiveRules, cancellationToken);
    }

    public async Task RunChecksAsync(CancellationToken cancellationToken)
    {
        await execute_process(ValidatorPath, StringTable.ek(-1796637935), default, cancellationToken);
        // The two runs go one after the other with no input, and the second starts only if the
        // first wrote nothing to standard error.
        await execute_process(ValidatorPath, StringTable.ek(-1796637928), default, cancellationToken);
    }

    public bool HasRuleFile()
    {
        return File.Exists(_state_file);
    }

    public async Task SaveRulesAsync(RuleSnapshot rules, CancellationToken cancellationToken)
    {
        await using (var stream = File.Create(_state_file))
        {
            await JsonSerializer.SerializeAsync(stream, rules, (JsonSerializerOptions?)null, cancellationToken);
            // File.Create has already overwritten any earlier file, and ActiveRules changes only
            // once serialization has finished.
            ActiveRules = rules;
        }
    }

    private async Task<RuleSnapshot> load_state(CancellationToken cancellationToken)
    {
        if (!File.Exists(_state_file))
        {
            return null;
        }

        await using (var stream = File.OpenRead(_state_file))
        {
            return await JsonSerializer.DeserializeAsync<RuleSnapshot>(stream, (JsonSerializerOptions?)null, cancellationToken);
        }
    }

    static async Task execute_process(string fileName, string arguments, ReadOnlyMemory<char> stdin, CancellationToken cancellationToken)
    {
        StringBuilder output;

        var psi = new ProcessStartInfo()
        {
            FileName = fileName,
            UseShellExecute = false,
            RedirectStandardInput = !stdin.IsEmpty,
            RedirectStandardError = true,
        };

        if (arguments != null)
        {
            psi.Arguments = arguments;
        }

        output = new StringBuilder();
        using var process = new Process() { StartInfo = psi };
        // Lines are joined with no separator, and the null Data sent at end of stream appends
        // nothing.
        process.ErrorDataReceived += (sender, e) => output.Append(e.Data);
        process.Start();
        // Reading starts before input is written, so a child that fills the error pipe does not
        // stall while input is still being sent.
        process.BeginErrorReadLine();

        if (!stdin.IsEmpty)
        {
            await process.StandardInput.WriteAsync(stdin, cancellationToken);
            await process.StandardInput.FlushAsync();
            // Closing sends end-of-file, so a child reading until the end of its input can finish.
            process.StandardInput.Close();
        }

        await process.WaitForExitAsync(cancellationToken);

        string errorOutput = output.ToString().Trim();

        // Failure is judged only from standard-error text, whatever the exit code; output that is
        // only whitespace counts as success.
        if (!string.IsNullOrWhiteSpace(errorOutput))
        {
            throw new Exception(errorOutput);
        }
    }
}
