/*
 * Nests the Role enum inside GarmentBaker: four garment kinds, and two marks (Layer, Leg) that a
 * garment's Role adds to its kind.
 */
namespace NorroRia.Bake;

public sealed partial class GarmentBaker
{
    public enum Role
    {
        Bottom,
        InnerTop,
        OuterTop,
        OnePiece,
        /// <summary>重ねて着る上着の印（Garment.Role だけが持つ）。</summary>
        Layer = 4,
        /// <summary>脚を包む服の印（Garment.Role だけが持つ）。</summary>
        Leg = 8
    }
}
