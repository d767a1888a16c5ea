/*
 * What ReassembleAsync puts on stage after the hidden body triangles change: Template.Build takes
 * the assembler made from the current one and gives its main part, AddMainPart puts the part's
 * hidden mask on the body, EnsureRenderer has the page's animator drive the new assembler, and
 * Main words the outcome for the status label under the scene's name.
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

    private static class Main
    {
        /// <summary>An error's first line, at most 120 characters.</summary>
        public static string ShortenError(string message) =>
            message.Split('\n')[0] is var line && line.Length > 120 ? line[..120] + "…" : line;

        /// <summary>The items the rebuilt actor wears, shoes first, or "-" for none.</summary>
        public static string ScatterSummary(PartSpec spec) =>
            string.Join(", ", spec.Scene.Shoes.Concat(spec.Scene.Accessories).DefaultIfEmpty("-"));
    }

    /// <summary>The page's animator was made on the assembler before the rebuild; it drives the new one.</summary>
    private void EnsureRenderer() =>
        typeof(SceneAnimator).GetField("_scene", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(_animator, _scene);

    /// <summary>Puts the part's mask on its body; a failure throws with the reason.</summary>
    private (PartSpec Spec, string Label) AddMainPart(PartSpec spec)
    {
        var (ok, msg) = spec.Scene.SetHiddenBodyTriangles(spec.Hidden);
        return ok ? (spec, msg) : throw new InvalidOperationException(msg);
    }
}
