/*
 * What ReassembleAsync puts on stage after the hidden body triangles change: Template.Build takes
 * the assembler made from the current one and gives its main part, AddMainPart takes the old item
 * parts off and puts the part's hidden mask on the body, EnsureRenderer has the page's animator
 * drive the new assembler, and Main words the outcome (with the items the page puts on) for the
 * status label under the scene's name.
 */
using System.Reflection;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>A rebuild's main part: the assembler and the body triangles it hides (null: none).</summary>
    private sealed record PartSpec(SceneAssembler Scene, bool[]? Hidden);

    private static class Template
    {
        public static PartSpec Build(SceneAssembler scene) => new(scene, scene.Hidden);
    }

    private static class SceneDefaults
    {
        public const string DemoId = DefaultSceneId;
    }

    private static class SceneChooserPage
    {
        /// <summary>The scene list shows scenes under their ids.</summary>
        public static string NameOf(string id) => id;
    }

    /// <summary>Words a rebuild's outcome for the page's status label.</summary>
    private MainText Main => new(this);

    private sealed class MainText(DemoPage page)
    {
        /// <summary>An error's first line, at most 120 characters.</summary>
        public string ShortenError(string message) =>
            message.Split('\n')[0] is var line && line.Length > 120 ? line[..120] + "…" : line;

        /// <summary>The items the page puts on the rebuilt actor (their shells join after its main part).</summary>
        public string ScatterSummary(PartSpec _) => page.ItemsLabel;
    }

    /// <summary>The page's animator was made on the assembler before the rebuild; it drives the new one.</summary>
    private void EnsureRenderer() =>
        typeof(SceneAnimator).GetField("_scene", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(_animator, _scene);

    /// <summary>
    /// Puts the part's mask on its body; a failure throws with the reason. The rebuilt stage holds
    /// its main part alone: the shells and cards taken over from the old one are removed, and the
    /// caller adds the worn items' parts again.
    /// </summary>
    private (PartSpec Spec, string Label) AddMainPart(PartSpec spec)
    {
        spec.Scene.RemoveShells();
        var (ok, msg) = spec.Scene.SetHiddenBodyTriangles(spec.Hidden);
        return ok ? (spec, msg) : throw new InvalidOperationException(msg);
    }
}
