/*
 * Configures the RuleValidator base with the ipset save-file path from AgentConfig, and supplies
 * its command strings from StringTable.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

internal sealed class IpSetSaver : RuleValidator
{
    public IpSetSaver(IOptions<AgentConfig> settings, ILogger<IpSetSaver> logger) : base(settings.Value.IpSetSaveFile, logger)
    {
    }

    protected override string ExecutablePath => StringTable.ek(-1796637707);

    /// <summary>
    /// Resolves to the same table entry as ExecutablePath.
    /// </summary>
    protected override string ValidatorPath => StringTable.ek(-1796637707);

    protected override string? PipeCommand => StringTable.ek(-1796637703);
}
