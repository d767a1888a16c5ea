/*
 * The scene side of the section narration panel: why a scene cannot be opened for recording (its
 * scene.json is missing or does not parse; a bundled scene is placed in its folder first, as
 * opening it does), and the audio clips of a scene that carry script
 * lines, whose line texts are kept in _clipTexts under the clip's file name.
 */
using NorroRia.Motion;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>場面が開けないわけ（開ければ null）。</summary>
    private static async Task<string?> SceneUnfitReasonAsync(string sceneId)
    {
        // 同梱の場面は、まだ無ければ作品のフォルダへ置いてから見る
        string path = BundledSceneIds.Contains(sceneId) ? await EnsureSceneFileAsync(sceneId) : SceneFilePath(sceneId);
        if (!File.Exists(path)) return "scene.json が無い";
        try
        {
            ScenePlayer.Parse(await File.ReadAllTextAsync(path));
            return null;
        }
        catch (FormatException ex) { return ex.Message; }
        catch (System.Text.Json.JsonException ex) { return ex.Message; }
    }

    /// <summary>場面の、文のある録音の区画（文は _clipTexts に置く）。</summary>
    private List<ScenePlayer.AudioClip> RecordsOf(string sceneId)
    {
        var scene = ScenePlayer.Parse(File.ReadAllText(SceneFilePath(sceneId)));
        var clips = scene.Audio.Where(a => a.Lines.Count > 0 && a.File.Length > 0).ToList();
        foreach (var clip in clips)
            _clipTexts[clip.File] = clip.Lines.Select(l => l.Text).ToList();
        return clips;
    }
}
