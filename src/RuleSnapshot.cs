/// <summary>
/// Pairs rule text with its hash, and Clone returns a new snapshot that holds the same two string
/// references.
/// </summary>
internal sealed class RuleSnapshot
{
    public string Rules { get; set; } = null!;

    public string Hash { get; set; } = null!;

    public RuleSnapshot Clone()
    {
        return new RuleSnapshot
        {
            Rules = this.Rules,
            Hash = this.Hash
        };
    }
}
