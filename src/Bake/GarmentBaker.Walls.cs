using System.Numerics;
using NorroRia.LegacyPartner;

namespace NorroRia.Bake;

public sealed partial class GarmentBaker
{
}
