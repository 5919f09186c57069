/*
 * Configures the RuleValidator base with the iptables save-file path from AgentConfig, and
 * supplies its command strings from StringTable.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

internal sealed class IpTablesSaver : RuleValidator
{
    public IpTablesSaver(IOptions<AgentConfig> settings, ILogger<IpTablesSaver> logger) : base(settings.Value.IpTablesSaveFile, logger)
    {
    }

    protected override string ExecutablePath => StringTable.ek(-1796637720);

    protected override string ValidatorPath => StringTable.ek(-1796637759);

    /// <summary>
    /// Null here, while the ipset saver supplies a pipe command.
    /// </summary>
    protected override string? PipeCommand => null;
}
