/*
 * Keeps a specular PNG and a JSON file holding the power value next to a texture, both named by
 * replacing the texture's extension. Write creates or removes the pair, and TryRead reports it
 * only when both files exist. CopyWith carries the pair along with a copied texture, and
 * NeedsSpecular decides from the makeup layers whether a specular image is wanted.
 */
using System.IO;
using System.Text.Json.Nodes;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace NorroRia.Storage;

/// <summary>
/// テクスチャ横に置くスペキュラー画像と情報 json（サイドカー）の読み書き。
/// </summary>
public static class GlossSidecar
{
    /// <summary>
    /// For example, skin/face.png becomes skin/face_spec.png; a path with no extension just gets
    /// the suffix.
    /// </summary>
    public static string SpecularPathFor(string texturePath)
        => Path.ChangeExtension(texturePath, null) + "_spec.png";

    /// <summary>
    /// Uses the same base as the image, giving skin/face_spec.json, so the two files always sort as
    /// a pair.
    /// </summary>
    public static string InfoPathFor(string texturePath)
        => Path.ChangeExtension(texturePath, null) + "_spec.json";

    /// <summary>スペキュラ ＋ 情報 json を書く。<paramref name="specular"/> が null なら両方共消す。</summary>
    public static void Write(string texturePath, Image<Rgba32>? specular, float power)
    {
        var specPath = SpecularPathFor(texturePath);
        var infoPath = InfoPathFor(texturePath);
        // Removing both files makes a later TryRead return null.
        if (specular is null)
        {
            if (File.Exists(specPath)) File.Delete(specPath);
            if (File.Exists(infoPath)) File.Delete(infoPath);
            return;
        }
        specular.Save(specPath, new PngEncoder { CompressionLevel = PngCompressionLevel.BestSpeed });
        // Produces JSON such as {"power":40}, written after the image.
        File.WriteAllText(infoPath, new JsonObject { ["power"] = power }.ToJsonString());
    }

    /// <summary>テクスチャ横にスペキュラがあれば (スペキュラパス, power)、なければ null。</summary>
    public static (string Path, float Power)? TryRead(string texturePath)
    {
        var specPath = SpecularPathFor(texturePath);
        var infoPath = InfoPathFor(texturePath);
        // If only one of the two files exists, the sidecar counts as absent.
        if (!File.Exists(specPath) || !File.Exists(infoPath)) return null;
        try
        {
            // A missing or null "power" gives 40; JSON that cannot be parsed or a non-numeric
            // value throws, and that yields null.
            var power = JsonNode.Parse(File.ReadAllText(infoPath))?["power"]?.GetValue<float>() ?? 40f;
            return (specPath, power);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>テクスチャを複製するときにサイドカーも一緒に持っていく（無ければ何もしない）。</summary>
    public static void CopyWith(string source, string destination)
    {
        // The texture is copied first; if this throws, the sidecar files are not copied.
        File.Copy(source, destination, overwrite: true);
        var specPath = SpecularPathFor(source);
        var infoPath = InfoPathFor(source);
        // If the source pair is incomplete, any sidecar files already at the destination are left
        // untouched.
        if (File.Exists(specPath) && File.Exists(infoPath))
        {
            File.Copy(specPath, SpecularPathFor(destination), overwrite: true);
            File.Copy(infoPath, InfoPathFor(destination), overwrite: true);
        }
    }

    /// <summary>有効なレイヤーに、スペキュラを対象とする光沢やラメがある（= スペキュラを書く必要がある）か。</summary>
    public static bool NeedsSpecular(MakeupSetting setting)
    {
        // Returns true at the first enabled layer that matches; the type and target strings are
        // compared exactly, and a null Gloss or Glitter never matches.
        foreach (var layer in setting.Layers)
        {
            if (!layer.Enabled) continue;
            if ((layer.Type == "gloss" && layer.Gloss?.Target == "specular")
                || (layer.Type == "glitter" && layer.Glitter?.Target == "specular"))
                return true;
        }
        return false;
    }
}
