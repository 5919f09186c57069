/// <summary>
/// Abstracts a rule file that can be checked for existence, read as an untyped object, and written
/// without arguments.
/// </summary>
internal interface IRuleFile
{
    bool Exists();

    object Read();

    void Write();
}
