/*
 * The scene side of the section narration panel: why a scene cannot be opened for recording (its
 * scene.json is missing or does not parse; a bundled scene is placed in its folder first, as
 * opening it does), the scene so read with the name the catalogue gives it, and its audio clips
 * that carry script lines, whose line texts are kept in ClipTexts under the clip's file name.
 */
using NorroRia.Motion;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>A scene read from its scene.json; Name is the catalogue's (null when it names none).</summary>
    public sealed record SceneFile(string Id, string? Name, ScenePlayer.Scene Scene);

    private SceneFile? _openScene;

    /// <summary>The script lines of the clips RecordsOf gave, by the clip's file name.</summary>
    public Dictionary<string, List<string>> ClipTexts { get; } = new(StringComparer.Ordinal);

    /// <summary>The scene SceneUnfitReasonAsync last read.</summary>
    public SceneFile? OpenScene() => _openScene;

    /// <summary>場面が開けないわけ（開ければ null、読んだ場面は OpenScene に残す）。</summary>
    public async Task<string?> SceneUnfitReasonAsync(string sceneId)
    {
        string path = await Pages.DemoPage.PlacedSceneFileAsync(sceneId);
        if (!File.Exists(path)) return "scene.json が無い";
        try
        {
            _openScene = new(sceneId, Studio.StudioCatalog.SceneName(sceneId), ScenePlayer.Parse(await File.ReadAllTextAsync(path)));
            return null;
        }
        catch (FormatException ex) { return ex.Message; }
        catch (System.Text.Json.JsonException ex) { return ex.Message; }
    }

    /// <summary>読んだ場面の、文のある録音の区画（文は ClipTexts に置く）。読んでいない場面は空。</summary>
    public List<ScenePlayer.AudioClip> RecordsOf(string sceneId)
    {
        var clips = _openScene is { } open && open.Id == sceneId
            ? open.Scene.Audio.Where(a => a.Lines.Count > 0 && a.File.Length > 0).ToList() : new();
        foreach (var clip in clips)
            ClipTexts[clip.File] = clip.Lines.Select(l => l.Text).ToList();
        return clips;
    }
}
