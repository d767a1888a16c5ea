/*
 * Poke-through checks of baked garments against the body. PartOf names the body part a bone
 * belongs to, from the rig's bone names (Upper_arm_L, Lower_arm_R, Index_bone1_L, Thigh_L,
 * Shin_R, Foot1_L, Toe_Roll_L, Head, Neck, Spine…): hand, forearm, upper arm, thigh, shin and
 * knee, foot, head, or else torso.
 */
namespace NorroRia.Bake;

public static partial class PierceCheck
{
    private static readonly (string Prefix, string Part)[] s_parts =
    [
        ("Hand", "手"), ("Wrist", "手"), ("Thumb", "手"), ("Index", "手"), ("Middle", "手"), ("Ring", "手"),
        ("Pinky", "手"), ("Little", "手"), ("Finger", "手"),
        ("Lower_arm", "前腕"), ("Elbow", "前腕"), ("Forearm", "前腕"),
        ("Upper_arm", "上腕"), ("Shoulder", "上腕"),
        ("Thigh", "太もも"),
        ("Shin", "すね・膝"), ("Knee", "すね・膝"), ("Calf", "すね・膝"),
        ("Foot", "足"), ("Toe", "足"), ("Ankle", "足"),
        ("Head", "頭"), ("Neck", "頭"), ("Jaw", "頭"), ("Eye", "頭"),
    ];

    /// <summary>骨の名前の部位。どれにも当たらなければ「胴」。</summary>
    public static string PartOf(string boneName)
    {
        foreach (var (prefix, part) in s_parts)
            if (boneName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return part;
        return "胴";
    }
}
