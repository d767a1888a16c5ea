/*
 * Names the garment kinds the bake treats alike: the dresses (a bodice with a skirt hanging from
 * it) are "dress" and "frill_dress".
 */
namespace NorroRia.Bake;

public static class GarmentKinds
{
    public static bool IsDress(string garmentId) => garmentId is "dress" or "frill_dress";
}
