/*
 * Builds a presentation scene from a picked script, its PDF deck and the videos it names: the
 * script is read (JSON, TXT or MD), the deck's page count and each video's length are measured,
 * and PresScript converts the script onto the bundled base scene and its set. The outcome, with
 * any reason it could not be built, comes back as a ScriptBuild for the result popup.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using NorroRia.Media;
using NorroRia.Motion;

namespace NorroRia.Pages;

public partial class DemoPage
{
    private async Task<ScriptBuild> BuildFromScriptAsync(string scriptPath, string scriptName, string pdfPath,
        IReadOnlyDictionary<string, string>? videoPaths)
    {
        var sw = Stopwatch.StartNew();
        var title = Path.GetFileNameWithoutExtension(scriptName);
        var answer = PresScript.LoadAnswer(await File.ReadAllTextAsync(scriptPath, Encoding.UTF8), scriptName);
        if (answer.Script is not JsonObject script)
            return new ScriptBuild(answer, null, null, answer.Error ?? "台本を読めない", title, sw.Elapsed.TotalMilliseconds);
        if (script["title"] is JsonValue tv && tv.TryGetValue<string>(out var t) && t.Trim().Length > 0) title = t;

        // The deck's pages; unknown where no PDF renderer is set on this system.
        int? pages = null;
        try
        {
            if (PdfRenderers.Create() is { } renderer) pages = renderer.PageCount(pdfPath);
        }
        catch (Exception ex) { Log("[ScriptUI] PDF のページを数えられない：" + ex.Message); }

        // Each picked video's length in seconds, as its reader reports it.
        Dictionary<string, double>? videos = null;
        foreach (var (name, path) in videoPaths ?? new Dictionary<string, string>())
        {
            try
            {
                using var reader = VideoClipReaders.Open(path, 0);
                (videos ??= new(StringComparer.Ordinal))[name] = reader.Info.DurationSeconds;
            }
            catch (Exception ex) { Log($"[ScriptUI] 動画「{name}」の長さを読めない：{ex.Message}"); }
        }

        if (JsonNode.Parse(await PresScript.ReadBundledBaseAsync()) is not JsonObject baseScene)
            return new ScriptBuild(answer, null, pages, "元の場面を読めない", title, sw.Elapsed.TotalMilliseconds);
        var (info, why) = await PresScript.LoadSetInfoAsync(baseScene);
        if (info == null)
            return new ScriptBuild(answer, null, pages, why ?? "セットを読めない", title, sw.Elapsed.TotalMilliseconds);
        var result = PresScript.Convert(script, baseScene, info, pages, videos);
        return new ScriptBuild(answer, result, pages, null, title, sw.Elapsed.TotalMilliseconds);
    }
}
