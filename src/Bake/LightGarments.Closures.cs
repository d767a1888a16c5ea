/*
 * The captured-variable holders that the lambda bodies in LightGarments.9.cs read: the garment
 * results and outer garment of a layering pass (fgb), the arm bake and arm face mask shared by the
 * sleeve pushes (fgi), each sleeve push's own garment id, sleeve mask and frame window (fgh), and
 * the restore counter of the untangling pass (fhf).
 */
namespace NorroRia.Bake;

public static partial class LightGarments
{
    sealed class fgb
    {
        public Dictionary<string, BakeData> result = null!;
        public GarmentBaker.Garment outer = null!;
    }

    sealed class fgi
    {
        public fgb avxv = null!;
        public BakeData armBake = null!;
        public bool[] allArm = null!;
    }

    sealed partial class fgh
    {
        public fgi avxz = null!;
        public string id = null!;
        public bool[] sleeve = null!;
        public int from, cnt;
    }

    struct fhf
    {
        public int restored;
    }
}
