/*
 * Nests a four-value Role enum inside GarmentBaker, with no other members.
 */
namespace NorroRia.Bake;

public sealed partial class GarmentBaker
{
    public enum Role
    {
        Bottom,
        InnerTop,
        OuterTop,
        OnePiece
    }
}
