/// <summary>
/// Holds two version strings as constants and has no other members.
/// </summary>
internal class ProcessedByFody
{
    internal const string FodyVersion = "6.6.3.0";
    internal const string Costura = "5.7.0";
}
