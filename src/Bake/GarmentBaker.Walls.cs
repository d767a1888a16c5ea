using System.Numerics;

namespace NorroRia.Bake;

public sealed partial class GarmentBaker
{
}
