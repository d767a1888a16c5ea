/*
 * The mode an asset preview is drawn in. No mode is named yet: a preview takes none (null).
 */
namespace NorroRia.Rbfx;

public enum DemoMode
{
}
