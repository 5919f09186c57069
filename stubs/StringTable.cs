/// <summary>
/// Stand-in for the program's table of hidden strings (the firewall tools' names and arguments,
/// a log text, RuleCheckResult's text). It decodes none of them: each entry answers with its own
/// number as text, so the firewall tools can't be started here.
/// </summary>
internal static class StringTable
{
    public static string ek(int number)
    {
        return number.ToString();
    }
}
