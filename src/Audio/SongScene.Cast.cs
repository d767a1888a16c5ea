/*
 * Puts the chosen singers on the stage of a song scene: the template's actors a1, a2, … take the
 * cast's appearances in order, and template actors beyond the cast size leave the scene.
 */
using System.Text.Json.Nodes;

namespace NorroRia.Audio;

public static partial class SongScene
{
    /// <summary>ひな形のアクターへ連れてきた歌う人の見た目を順に入れる。余ったアクターは外す。</summary>
    static void ApplyCast(JsonObject doc, IReadOnlyList<JsonObject> cast)
    {
        if (doc["actors"] is not JsonArray actors) return;
        for (var i = actors.Count - 1; i >= cast.Count; i--) actors.RemoveAt(i);
        for (var i = 0; i < actors.Count; i++)
            if (actors[i] is JsonObject act)
                act["appearance"] = cast[i].DeepClone();
    }
}
