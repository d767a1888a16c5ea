/*
 * Holds the fixed host name for presentations as one internal constant.
 */
namespace NorroRia.Presentation;

internal static class PresDomain
{
    public const string Name = "studio-pres.example";
}
