/// <summary>
/// Holds two optional rule snapshots, one for iptables and one for ipset.
/// </summary>
internal sealed class FirewallRuleSet
{
    public RuleSnapshot? IpTablesRules { get; set; }
    public RuleSnapshot? IpSetRules { get; set; }
}
