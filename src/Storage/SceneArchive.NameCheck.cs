/*
 * The name rules for a scene folder: not empty, no leading or trailing space, at most
 * MaxNameLength characters, no leading dot or tilde, none of the path characters, no control
 * characters, not a bundled scene's id and not the name of another scene already on the device.
 * The scene being renamed (self) does not clash with itself.
 */
namespace NorroRia.Storage;

public static partial class SceneArchive
{
    /// <summary>場面の名前を確かめる。使えれば null。</summary>
    public static NameProblem? CheckName(string name, IReadOnlyCollection<string> bundled, string? self)
    {
        if (string.IsNullOrEmpty(name)) return NameProblem.Empty;
        if (name.Trim().Length != name.Length) return NameProblem.EdgeSpace;
        if (name.Length > MaxNameLength) return NameProblem.TooLong;
        if (name.StartsWith('.')) return NameProblem.StartsWithDot;
        if (name.StartsWith('~')) return NameProblem.StartsWithTilde;
        if (name.IndexOfAny(BadNameChars) >= 0) return NameProblem.BadChars;
        if (name.Any(char.IsControl)) return NameProblem.ControlChars;
        if (bundled.Contains(name, StringComparer.OrdinalIgnoreCase)) return NameProblem.Bundled;
        if (!string.Equals(name, self, StringComparison.OrdinalIgnoreCase) && Exists(name)) return NameProblem.Exists;
        return null;
    }
}
