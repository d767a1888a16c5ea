using System.Numerics;
using NorroRia.Pattern;
using RbfxMauiHost.Native;

namespace NorroRia.Bake;

public sealed partial class GarmentBaker
{
}
