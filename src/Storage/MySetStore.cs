/*
 * Serves a folder-per-set shelf under AppStoragePaths.Sets. List and Find turn each folder into a
 * MySet via Read, which combines set.json with an optional header and thumbnail. WriteHeaderAsync
 * rebuilds that header from set.json and the folder contents. WorksUsing scans the scenes folder
 * for references to a set, so it can be checked before Delete removes the folder. Header writes
 * and deletes bump Generation, which tells callers when to reload the list.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Utilities;

namespace NorroRia.Storage;

/// <summary>
/// My Set置き場 = <c>{Sets}/{id}/</c>。
/// <para>各セットは部品データ（<c>set.json</c>）と、外に置くヘッダ
/// (<c>asset.json</c>)・サムネイル (<c>thumb.jpg</c>) から成る。
/// set.json へは書き込まない。</para>
/// <para><b>今はローカルだけ。クラウド同期なし。</b></para>
/// </summary>
public static class MySetStore
{
    public const string HeaderFile = "asset.json";
    public const string ThumbFile = "thumb.jpg";

    /// <summary>
    /// Shared by every parse here, so hand-edited files with comments or trailing commas still
    /// load.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    /// <summary>棚の世代。ヘッダを書く・消すで上がる——一覧を読み直す目印。</summary>
    public static int Generation { get; private set; }

    /// <summary>My Set一覧。更新の新しい順。</summary>
    public static List<MySet> List()
    {
        var list = new List<MySet>();
        if (!Directory.Exists(AppStoragePaths.Sets)) return list;
        foreach (var d in Directory.EnumerateDirectories(AppStoragePaths.Sets))
        {
            var s = Read(d);
            if (s is not null) list.Add(s);
        }
        // Sorted by set.json's last write time, newest first; folders that Read rejects are simply
        // left out.
        return [.. list.OrderByDescending(m => m.Updated)];
    }

    /// <summary>id で1件拾う。無ければ null。</summary>
    public static MySet Find(string id)
    {
        var dir = Path.Combine(AppStoragePaths.Sets, id);
        // A missing folder, or a folder that Read rejects, both give null.
        return Directory.Exists(dir) ? Read(dir) : null;
    }

    private static MySet Read(string dir)
    {
        var file = Path.Combine(dir, "set.json");
        if (!File.Exists(file)) return null;           // 組み上がっていないものは棚に出さない
        try
        {
            // 読むだけ。再保存しない。
            var root = JsonNode.Parse(File.ReadAllText(file), null, Options) as JsonObject;
            if (root is null) return null;
            var id = root["id"]?.GetValue<string>() ?? Path.GetFileName(dir);
            // A missing, non-numeric or non-integer version falls back to 1.
            var version = root["version"] is JsonValue jv && jv.TryGetValue(out int jn) ? jn : 1;
            var name = Localization.Str.PickName(root["display"], id);

            // 名前の上書きと based_on はヘッダから（無ければ set.json のまま）。
            string basedOn = null;
            var header = Path.Combine(dir, HeaderFile);
            bool hasHeader = File.Exists(header);
            if (hasHeader
                && JsonNode.Parse(File.ReadAllText(header), null, Options) is JsonObject h)
            {
                // Only a non-empty Japanese name in the header replaces the name from set.json;
                // the header's English name is never read.
                if (h["name"] is JsonObject hn && hn["ja"]?.GetValue<string>() is { Length: > 0 } hja)
                    name = hja;                        // 束ねるとき直したものを勝たせる
                basedOn = h["based_on"]?.GetValue<string>();
            }

            var thumb = Path.Combine(dir, ThumbFile);
            // Sums only the files directly in the folder, header and thumbnail included;
            // subfolders are not counted.
            var size = Directory.EnumerateFiles(dir).Sum(f => new FileInfo(f).Length);
            return new MySet(id, name, dir,
                File.Exists(thumb) ? thumb : null, File.GetLastWriteTime(file), size, version,
                basedOn, hasHeader);
        }
        catch (Exception e) { Console.WriteLine($"[MySet] NG {dir} を読めない：{e.Message}"); return null; }
    }

    /// <summary>ヘッダを書く。サムネイルがあれば先に置き、版は set.json から読む
    /// （無ければ 1）。書いたら世代を進める。</summary>
    public static async Task WriteHeaderAsync(string id, string name, string basedOn, byte[] thumb)
    {
        var dir = Path.Combine(AppStoragePaths.Sets, id);
        Directory.CreateDirectory(dir);
        if (thumb is not null)
        {
            var tp = Path.Combine(dir, ThumbFile);
            // The thumbnail is written to a temporary path and then committed, so a reader never
            // sees a half-written thumb.jpg.
            var tmp = AtomicFile.TempPath(tp, ".tmp");
            await File.WriteAllBytesAsync(tmp, thumb);
            AtomicFile.Commit(tmp, tp);                 // 途中で途切れたものを残さない
        }

        int version = 1;
        // A missing or unparsable set.json is swallowed here, and the header then records version
        // 1.
        try
        {
            if (JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(dir, "set.json")), null, Options) is JsonObject set
                && set["version"] is JsonValue sv && sv.TryGetValue(out int sn))
                version = sn;
        }
        catch { }

        // The header's own size is left out because the header is about to be rewritten and cannot
        // include itself.
        long size = Directory.EnumerateFiles(dir).Where(f => Path.GetFileName(f) != HeaderFile)
                             .Sum(f => new FileInfo(f).Length);

        var header = new JsonObject
        {
            ["schema"] = "evsalia-asset-1",
            ["kind"] = "set",
            ["id"] = id,
            ["name"] = new JsonObject { ["ja"] = name, ["en"] = name },
            ["thumb"] = File.Exists(Path.Combine(dir, ThumbFile)) ? ThumbFile : null,
            ["size_bytes"] = size,
            ["version"] = version,                      // set.json の版
            ["tier"] = "free",
            ["tags"] = new JsonArray("myset"),
            // 出処と権利の記録。
            ["source"] = new JsonObject { ["kind"] = "user", ["redistribute"] = null },
            ["sign"] = "none",
            ["uses"] = new JsonArray("set_tab", "floorplan"),
            ["based_on"] = basedOn,                     // 無改変ならnull
            ["updated"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        };
        await AtomicFile.WriteAllTextAsync(Path.Combine(dir, HeaderFile), header.ToJsonString(Motion.StageSet.WriteOptions));
        // Incremented only after the header is committed, so a caller that sees the new generation
        // can read the finished header.
        Generation++;
    }

    /// <summary>このセットを使っている作品名の一覧。
    /// 作品の scene.json がこのセットを指すかだけを見る。消す前に見る。</summary>
    public static List<string> WorksUsing(string id)
    {
        var scenes = Path.Combine(AppStoragePaths.DataRoot, "scenes");
        var names = new List<string>();
        if (!Directory.Exists(scenes)) return names;
        foreach (var d in Directory.EnumerateDirectories(scenes))
        {
            var f = Path.Combine(d, "scene.json");
            if (!File.Exists(f)) continue;
            try
            {
                if (JsonNode.Parse(File.ReadAllText(f), null, Options) is not JsonObject o) continue;
                // Scenes marked check_only are never counted as users, even when they point at
                // this set.
                if (o["check_only"] is JsonValue jv && jv.TryGetValue(out bool chk) && chk) continue;
                var sv = o["set"];
                // The set reference may be either a bare id string or an object carrying an id;
                // any other shape counts as no reference.
                string uses = sv is JsonValue jsv && jsv.TryGetValue(out string u) ? u
                    : sv is JsonObject so ? ((string)so["id"]) : null;
                // Returns scene folder names, not display names; a scene that fails to parse is
                // skipped silently.
                if (uses == id) names.Add(Path.GetFileName(d));
            }
            catch { }
        }
        return names;
    }

    /// <summary>棚から消す——フォルダごと。</summary>
    public static bool Delete(string id)
    {
        var dir = Path.Combine(AppStoragePaths.Sets, id);
        // Refuses the delete (returns false) when the folder is missing, when the id does not
        // resolve to a single path segment equal to itself, or when it contains "..".
        if (!Directory.Exists(dir) || Path.GetFileName(dir) != id || id.Contains("..")) return false;
        try
        {
            Directory.Delete(dir, true);
            Generation++;                               // 棚から消えた——世代を進める
            Console.WriteLine($"[MySet] 消した {id}");
            return true;
        }
        catch (Exception e) { Console.WriteLine($"[MySet] NG 消せない {id}：{e.Message}"); return false; }
    }

    /// <summary>My Set ひとつ。</summary>
    public sealed record MySet(
        string Id, string Name, string Dir, string Thumb,
        DateTime Updated, long SizeBytes, int Version,
        string BasedOn, bool HasHeader);

    // 棚に変化があったことを知らせる。
    internal static void Touch() { Generation++; }
}
