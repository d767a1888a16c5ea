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
        /// <summary>シャツ（内側の上）。</summary>
        Shirt = InnerTop,
        OuterTop,
        OnePiece
    }
}
