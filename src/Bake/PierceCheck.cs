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

    /// <summary>
    /// 三角形の上で p に一番近い点と、その場所の種類（0〜2 は角 a・b・c、3〜5 は辺 ab・bc・ca、6 は面の中）。
    /// </summary>
    public static (System.Numerics.Vector3 Point, int Kind) Closest(System.Numerics.Vector3 p,
        System.Numerics.Vector3 a, System.Numerics.Vector3 b, System.Numerics.Vector3 c)
    {
        var ab = b - a; var ac = c - a; var ap = p - a;
        float d1 = System.Numerics.Vector3.Dot(ab, ap), d2 = System.Numerics.Vector3.Dot(ac, ap);
        if (d1 <= 0f && d2 <= 0f) return (a, 0);
        var bp = p - b;
        float d3 = System.Numerics.Vector3.Dot(ab, bp), d4 = System.Numerics.Vector3.Dot(ac, bp);
        if (d3 >= 0f && d4 <= d3) return (b, 1);
        float vc = d1 * d4 - d3 * d2;
        if (vc <= 0f && d1 >= 0f && d3 <= 0f) return (a + ab * (d1 / (d1 - d3)), 3);
        var cp = p - c;
        float d5 = System.Numerics.Vector3.Dot(ab, cp), d6 = System.Numerics.Vector3.Dot(ac, cp);
        if (d6 >= 0f && d5 <= d6) return (c, 2);
        float vb = d5 * d2 - d1 * d6;
        if (vb <= 0f && d2 >= 0f && d6 <= 0f) return (a + ac * (d2 / (d2 - d6)), 5);
        float va = d3 * d6 - d5 * d4;
        if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return (b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6))), 4);
        float denom = 1f / (va + vb + vc);
        return (a + ab * (vb * denom) + ac * (vc * denom), 6);
    }
}
