/// <summary>
/// Holds the result of trying a rule set: the hash tried, the hash in force and any error text,
/// where success means the two hashes match.
/// </summary>
sealed class RuleCheckResult
{
    private string exception;
    private string tried_rule_hash;
    private string active_rule_hash;

    public RuleCheckResult()
    {
    }

    /// <summary>
    /// Two null hashes also count as a success.
    /// </summary>
    public bool Success => TriedRuleHash == ActiveRuleHash;

    public string Exception { get => exception; set => exception = value; }
    public string TriedRuleHash { get => tried_rule_hash; set => tried_rule_hash = value; }
    public string ActiveRuleHash { get => active_rule_hash; set => active_rule_hash = value; }

    public override string ToString()
    {
        return string.Format(StringTable.ek(-1796637958), Success, TriedRuleHash) + StringTable.ek(-1796638013) + ActiveRuleHash + StringTable.ek(-1796638147) + Exception;
    }

    public static bool operator ==(RuleCheckResult a, RuleCheckResult b)
    {
        // With a null operand, null-conditional access yields null for each field, so two null
        // references are equal, and so are null and an instance whose three strings are all null.
        if (a?.TriedRuleHash == b?.TriedRuleHash && a?.ActiveRuleHash == b?.ActiveRuleHash && a?.Exception == b?.Exception)
        {
            return true;
        }

        return false;
    }

    public static bool operator !=(RuleCheckResult a, RuleCheckResult b)
    {
        if (a?.TriedRuleHash != b?.TriedRuleHash || a?.ActiveRuleHash != b?.ActiveRuleHash || a?.Exception != b?.Exception)
        {
            return true;
        }

        return false;
    }
}
