/*
 * Where the section narration panel reads a scene: its scene.json, a bundled scene placed in its
 * folder first, as opening it does.
 */
namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>場面の scene.json の場所（同梱の場面は、まだ無ければ作品のフォルダへ置いてから）。</summary>
    internal static async Task<string> PlacedSceneFileAsync(string sceneId) =>
        BundledSceneIds.Contains(sceneId) ? await EnsureSceneFileAsync(sceneId) : SceneFilePath(sceneId);
}
