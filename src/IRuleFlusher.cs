/// <summary>
/// Exposes a single parameterless Flush operation that returns nothing.
/// </summary>
internal interface IRuleFlusher
{
    void Flush();
}
