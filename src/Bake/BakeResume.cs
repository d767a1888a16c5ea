/*
 * The switch for resumable post-processing of bakes: on unless ATOI_BAKE_RESUME is "0". With it
 * on (and a cache folder), a post step keeps its finished frames so a later run over the same
 * sources can continue where it stopped.
 */
namespace NorroRia.Bake;

public static class BakeResume
{
    public static readonly bool On = Environment.GetEnvironmentVariable("ATOI_BAKE_RESUME") != "0";
}
