/*
 * Keeps each makeup setting as a folder holding setting.json and a masks folder of stroke PNGs,
 * keyed by settingId. Save writes the JSON, and the overload with strokes first sets each stroke
 * layer's mask file name and hash, then writes the masks and prunes the rest. List merges user
 * folders with active pack items. Load, Delete and LoadStrokes work from a settingId or a
 * SettingEntry.
 */
using System.Linq;

namespace NorroRia.Storage;

/// <summary>メイク設定の保存庫。</summary>
public static class MakeupSettingStore
{
    public const string MasksDirectoryName = "masks";

    /// <summary>設定を保存する。settingId がなければ新しく振る。</summary>
    public static SettingEntry Save(MakeupSetting setting)
    {
        // A blank or whitespace id gets a new 32-digit hex GUID, which also becomes the folder
        // name.
        var id = string.IsNullOrWhiteSpace(setting.SettingId) ? Guid.NewGuid().ToString("N") : setting.SettingId;
        // The clone is made only when a new id was assigned.
        if (!string.Equals(id, setting.SettingId, StringComparison.Ordinal)) setting = CloneWithId(setting, id);
        var dir = Path.Combine(AppStoragePaths.MakeupSettings, id);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "setting.json");
        MakeupSettingIo.WriteFile(path, setting);
        // ModifiedAt is the file's write time, which List uses to sort newest first.
        return new SettingEntry(id, setting.Name, File.GetLastWriteTimeUtc(path), dir);
    }

    /// <summary>描き込み層のマスクを設定の隣に置く。書く前に strokeHash / strokeMask を確定する。</summary>
    public static SettingEntry Save(MakeupSetting setting, IReadOnlyDictionary<string, byte[]>? strokes)
    {
        // With no strokes the layers are left as they are, including any mask names they already
        // carry.
        if (strokes != null && strokes.Count > 0)
        {
            var layers = setting.Layers.ToArray();
            for (var i = 0; i < layers.Length; i++)
            {
                // The mask name and hash are set before setting.json is written, so the saved JSON
                // points at the masks written just after.
                if (layers[i].Type != "stroke") continue;
                // A stroke layer with missing or empty bytes keeps whatever StrokeMask and
                // StrokeHash it already had.
                if (!strokes.TryGetValue(layers[i].Id, out var bytes) || bytes.Length == 0) continue;
                // The mask is named after the layer id, for example layer lip2 becomes lip2.png.
                layers[i] = layers[i] with { StrokeMask = layers[i].Id + ".png", StrokeHash = MakeupSettingIo.ComputeStrokeHash(bytes) };
            }
            setting = setting with { Layers = layers };
        }
        var entry = Save(setting);
        var dir = entry.MasksDirectory;
        var keep = new HashSet<string>(StringComparer.Ordinal);
        foreach (var layer in setting.Layers)
        {
            if (layer.Type != "stroke" || layer.StrokeMask == null) continue;
            if (strokes == null || !strokes.TryGetValue(layer.Id, out var bytes) || bytes.Length == 0) continue;
            MakeupSettingIo.WriteStroke(Path.Combine(dir, layer.StrokeMask), bytes);
            keep.Add(layer.StrokeMask);
        }
        // Every PNG not written in this call is deleted, so a null strokes map clears the whole
        // masks folder. Callers must pass bytes for every stroke layer whose mask should survive.
        if (Directory.Exists(dir))
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*.png"))
            {
                if (keep.Contains(Path.GetFileName(file))) continue;
                try { File.Delete(file); } catch { }
            }
        }
        return entry;
    }

    /// <summary>層の描き込みだけを読み込む。</summary>
    public static Dictionary<string, byte[]> LoadStrokes(SettingEntry entry, MakeupSetting setting)
    {
        // Keyed by layer id, matching the map that Save takes.
        var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var layer in setting.Layers)
        {
            if (layer.Type != "stroke" || layer.StrokeMask == null) continue;
            var bytes = MakeupSettingIo.ReadStroke(Path.Combine(entry.MasksDirectory, layer.StrokeMask));
            // A mask that ReadStroke returns as null is left out instead of failing the load.
            if (bytes != null) result[layer.Id] = bytes;
        }
        return result;
    }

    public static List<SettingEntry> List()
    {
        var entries = new List<SettingEntry>();
        // User folders come first, so on a duplicate settingId the user copy shadows the pack
        // item.
        foreach (var dir in Enumerable.Concat(
                     Directory.Exists(AppStoragePaths.MakeupSettings) ? Directory.EnumerateDirectories(AppStoragePaths.MakeupSettings) : Enumerable.Empty<string>(),
                     Presentation.PresPack.ActivePrivateItems("makeup_settings")))
        {
            var path = Path.Combine(dir, "setting.json");
            if (!File.Exists(path)) continue;
            try
            {
                var setting = MakeupSettingIo.ParseFile(path);
                // An id missing from the JSON falls back to the folder name, and a missing name
                // falls back to the id.
                var settingId = string.IsNullOrWhiteSpace(setting.SettingId) ? Path.GetFileName(dir) : setting.SettingId;
                var name = string.IsNullOrWhiteSpace(setting.Name) ? settingId : setting.Name;
                // The first entry seen for an id wins, and later ones are skipped.
                if (entries.Any(x => x.SettingId == settingId)) continue;
                entries.Add(new SettingEntry(settingId, name, File.GetLastWriteTimeUtc(path), dir));
            }
            catch { }
        }
        return entries.OrderByDescending(s => s.ModifiedAt).ToList();
    }

    public static MakeupSetting Load(SettingEntry entry) => MakeupSettingIo.ParseFile(entry.SettingPath);

    /// <summary>
    /// Looks only in the user settings folder, not in pack items.
    /// </summary>
    public static MakeupSetting Load(string settingId) =>
        MakeupSettingIo.ParseFile(Path.Combine(AppStoragePaths.MakeupSettings, settingId, "setting.json"));

    /// <summary>
    /// Deletes the user folder together with its masks and does nothing if it is absent.
    /// </summary>
    public static void Delete(string settingId)
    {
        var dir = Path.Combine(AppStoragePaths.MakeupSettings, settingId);
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>settingId なしの設定を保存庫へ入れるとき、振った settingId を持たせる。</summary>
    private static MakeupSetting CloneWithId(MakeupSetting setting, string settingId) => new()
    {
        SchemaVersion = 1,
        SettingId = settingId,
        Name = setting.Name,
        CreatedOnFaceId = setting.CreatedOnFaceId,
        Layers = setting.Layers,
    };

    /// <summary>一覧表示用。</summary>
    public sealed record SettingEntry(string SettingId, string Name, DateTime ModifiedAt, string DirectoryPath)
    {
        /// <summary>
        /// Both paths are derived from DirectoryPath, so entries from pack items resolve inside the
        /// pack folder.
        /// </summary>
        public string SettingPath => Path.Combine(DirectoryPath, "setting.json");
        public string MasksDirectory => Path.Combine(DirectoryPath, MasksDirectoryName);
    }
}
