/*
 * The captured-variable holders that the lambda bodies in LightGarments.StepState.cs read: the garment
 * results and outer garment of a layering pass (LayeringResults), the arm bake and arm face mask shared by the
 * sleeve pushes (ArmPushShared), each sleeve push's own garment id, sleeve mask and frame window (SleevePush), and
 * the restore counter of the untangling pass (RestoreCount).
 */
namespace NorroRia.Bake;

public static partial class LightGarments
{
    sealed class LayeringResults
    {
        public Dictionary<string, BakeData> result = null!;
        public GarmentBaker.Garment outer = null!;
    }

    sealed class ArmPushShared
    {
        public LayeringResults layering = null!;
        public BakeData armBake = null!;
        public bool[] allArm = null!;
    }

    sealed partial class SleevePush
    {
        public ArmPushShared arm = null!;
        public string id = null!;
        public bool[] sleeve = null!;
        public int from, cnt;
    }

    struct RestoreCount
    {
        public int restored;
    }
}
