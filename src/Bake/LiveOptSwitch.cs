/*
 * Read once when the class is first used. Any value but "0", unset included, leaves On true, and
 * the field can still be reassigned later.
 */
namespace NorroRia.Bake;

/// <summary>Performance-only live gates. Default on; set EVSALIA_LIVE_OPT=0 to
/// turn them off.</summary>
internal static class LiveOptSwitch
{
    public static bool On =
        Environment.GetEnvironmentVariable("EVSALIA_LIVE_OPT") != "0";
}
