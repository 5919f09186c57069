/// <summary>
/// Produces an IRuleFile through the parameterless CreateFile method.
/// </summary>
internal interface IRuleFileFactory
{
    IRuleFile CreateFile();
}
