/*
 * The body parts that a camera cut can be framed on (the names FrameCut and SceneCamera take).
 * A list of part names from a caller is kept to these.
 */
namespace NorroRia.Motion;

/// <summary>構図を合わせられる体の部分の名前。</summary>
public static class PoseTrack
{
    /// <summary>体全体・上半身・頭・顔・口・肖像・兜・足。</summary>
    public static readonly IReadOnlyList<string> Parts =
        ["full_body", "upper_body", "head", "face", "mouth", "portrait", "hat", "feet"];
}
