/*
 * Framings that other parts measure against. TallestFullBody is the full-body picture of the
 * tallest body the app ships (184 cm), facing the camera at the 16:9 the sets are built for; the
 * set builder sizes a photo wall so that this picture never shows its edges.
 */
using System.Numerics;

namespace NorroRia.Motion;

public static class SceneCameraTests
{
    // The tallest shipped body (h184) and the body the spacing reference head belongs to (h165).
    const float TallestHeightM = 1.84f, ReferenceHeightM = 1.65f;

    /// <summary>The full_body pose of the tallest body, its head node at the reference body's share of its height.</summary>
    public static SceneCamera.Pose TallestFullBody()
    {
        float headY = (float)(ScenePlayer.SpacingRefHeadCm / 100.0) * TallestHeightM / ReferenceHeightM;
        return SceneCamera.FramePose("full_body", new SceneCamera.Anchors(Vector3.Zero, headY, float.NaN, float.NaN), 16f / 9f);
    }
}
