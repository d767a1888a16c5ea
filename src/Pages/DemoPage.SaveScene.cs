/*
 * Saves the scene open on the page back to its scene file. The open JSON is patched with the live
 * look, the garment-motion mode, shooting fields and caption style, then its keys are reordered
 * and it is checked with ScenePlayer.Parse. Values filled in when the scene was opened are
 * stripped before writing. WriteShootingFields decides whether the -2 schema is needed; when a -1
 * scene gains shooting fields, NewSceneId picks a free _setN name and the files that travel with
 * the scene are copied there. After writing, the open-scene fields point at what was written and
 * the saved scene is adopted, so the next save starts from it.
 */
using NorroRia.Bake;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Presentation;
using NorroRia.Rbfx;
using NorroRia.Storage;
using Microsoft.Maui.Controls;
using System.Text.Json;
using System.Text.Json.Nodes;
using JsonOpts = System.Text.Json.JsonDocumentOptions;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>いま見せている場面を置き直して書き出す（場所・向き・光・シーン・着衣の方法・身につけるもの・表示方法・置く場所）。</summary>
    private async Task<bool> SaveSceneAsync()
    {
        // All three are needed: the JSON is the base being patched, the id names the file, and
        // _player supplies the caption count checked later.
        if (_openSceneId is null || _openSceneJson is null || _player is null)
        {
            SetStatus(Str.Save_OpenSceneFirst, false);
            return false;
        }
        // Checked before any parsing, so a received scene's file is never touched.
        if (PresPack.IsReceived(_openSceneId))
        {
            SetStatus(Str.Pres_ReceivedViewOnly, false);
            return false;
        }
        try
        {
            // The open JSON may carry comments and trailing commas, which are tolerated here; the
            // output is always plain JSON. Only the first actor's look is edited here.
            var root = JsonNode.Parse(_openSceneJson, null,
                new JsonOpts { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!.AsObject();
            var actor = root["actors"]!.AsArray()[0]!.AsObject();
            // Cloned so that keys this method does not manage are kept; a missing appearance
            // starts empty.
            var appearance = (actor["appearance"] as JsonObject)?.DeepClone()!.AsObject() ?? new JsonObject();

            var now = BodyMeshLoader.Patterns[_bodyIndex];
            appearance["body"] = now.BodyId;
            // With no face chosen, "latest" is written.
            appearance["face"] = _faceId ?? "latest";
            // Only the file name without its extension is stored, e.g. a path a/short_bob.glb
            // gives "short_bob".
            if (SelectedWig is { } wf)
                appearance["wig"] = Path.GetFileNameWithoutExtension(wf);
            else
                appearance.Remove("wig");
            var mp = SelectedMakeup;
            if (mp is not null) appearance["makeup"] = mp.SettingId;
            else appearance.Remove("makeup");
            appearance["garments"] = new JsonArray(_garments.Select(g => (JsonNode?)g).ToArray());
            // A null result removes garment_steps, so steps from the opened file are dropped
            // rather than kept alongside changed garments.
            var stepsNode = GarmentSteps.ToScene(_garments, _garmentSteps);
            if (stepsNode is not null) appearance["garment_steps"] = stepsNode;
            else appearance.Remove("garment_steps");
            // An empty item list deletes the key instead of writing an empty array.
            if (_items.Count > 0)
                appearance["items"] = new JsonArray(_items.Select(i => i.DeepClone()).ToArray());
            else
                appearance.Remove("items");
            actor["appearance"] = appearance;
            WriteCrowdLooks(root);

            // 編集中に見せた仕立てを保存する（開いた録画の値で上書きしない）。
            var mode = _editForcedLight ? (_sceneGarmentMode ?? "baked") : (_shownGarmentMode ?? GarmentMode);
            // While editing forces the light view, the mode the scene was opened with is kept,
            // falling back to "baked"; otherwise the mode shown is used, then GarmentMode. An
            // object value keeps its other keys but gets "default" replaced and moved first; a
            // string or missing value becomes just the mode string.
            actor["garment_motion"] = actor["garment_motion"] is JsonObject gm
                ? (JsonNode)new JsonObject(gm.Where(kv => kv.Key != "default")
                                             .Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone()))
                                             .Prepend(KeyValuePair.Create("default", (JsonNode)mode)))
                : mode;

            var shootNotes = new List<string>();
            // needsV2 starts as whether any shooting field is present; shootNotes collects hints
            // appended to the status line.
            var needsV2 = WriteShootingFields(root, actor, shootNotes);

            // 字幕は style だけ（表示on/off は場面の cues が持つ）。
            string? savedCaptionStyle = null;
            // A style is written only when the player has captions, and writing one forces the -2
            // schema.
            if (_uiCaptionStyle is { } cs && _player.Captions.Count > 0)
            {
                root["captions"] = new JsonObject { ["style"] = cs };
                savedCaptionStyle = cs;
                needsV2 = true;
            }

            // 元が -1 で、撮り方を足すときだけ書き先を分ける。
            var fromV1 = root["schema"]?.GetValue<string>() == "atoi-scene-1";
            // Existing -2 scenes stay -2; a -1 scene with no shooting fields or captions keeps its
            // schema and is overwritten in place.
            if (needsV2) root["schema"] = "atoi-scene-2";
            var sourceId = _openSceneId;
            // Example: a -1 scene "walk" that gains a camera view is written as "walk_set1" (or
            // the next free number) and walk's own file is left as it was.
            var targetId = (needsV2 && fromV1) ? NewSceneId(sourceId) : sourceId;
            var json = ReorderTopLevel(root).ToJsonString(SceneWriteOptions) + "\n";
            // Parse throws on a scene it cannot read, which lands in the catch before anything is
            // written; its result also supplies the audio list and the scene to adopt.
            var parsed = NorroRia.Motion.ScenePlayer.Parse(json); // 書き出せる形か最後に確かめる

            // ファイルには、開いたときに埋めた値を載せない。走らせる値（_openSceneJson → _scene）は触らない。
            var fileJson = json;
            // _openSceneRawJson is the text as it was on disk; Unfill compares against it to strip
            // from the file copy the values filled in at open time, while json keeps them.
            if (_openSceneRawJson is { } raw)
            {
                var fileRoot = JsonNode.Parse(json, null, new JsonOpts())!.AsObject();
                ScriptAligner.Unfill(fileRoot, raw);
                SpeechResolver.Unfill(fileRoot, raw);
                fileJson = fileRoot.ToJsonString(SceneWriteOptions) + "\n";
                // The stripped text is parsed again so an unreadable file is refused as well.
                NorroRia.Motion.ScenePlayer.Parse(fileJson); // 見る値でこそ書き出せる形か
            }

            var path = SceneFilePath(targetId);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            // 別の名で書くとき、場面と一緒に動く実体（音・録った音声・焼いた着衣）もその名の場所へ写す。
            var copied = new List<string>();
            // Copies happen only for a new name, and files already at the destination are never
            // overwritten.
            if (targetId != sourceId)
            {
                var fromDir = Path.GetDirectoryName(SceneFilePath(sourceId))!;
                foreach (var clip in parsed.Audio)
                {
                    // Audio paths are relative to the scene's folder, so the same relative path is
                    // joined on both sides.
                    var src = Path.Combine(fromDir, clip.File);
                    var dst = Path.Combine(Path.GetDirectoryName(path)!, clip.File);
                    if (File.Exists(src) && !File.Exists(dst))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                        File.Copy(src, dst);
                        copied.Add(clip.File);
                    }
                }
                // 台本の読みの合成結果。
                var srcSpeech = Path.Combine(fromDir, "speech");
                if (Directory.Exists(srcSpeech))
                {
                    var dstSpeech = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(path)!, "speech")).FullName;
                    foreach (var f in Directory.EnumerateFiles(srcSpeech))
                        if (!File.Exists(Path.Combine(dstSpeech, Path.GetFileName(f)))) File.Copy(f, Path.Combine(dstSpeech, Path.GetFileName(f)));
                    copied.Add($"合成結果 {Directory.EnumerateFiles(dstSpeech).Count()} ファイル");
                }
                // 別の名なら、焼いた着衣も移す。
                if (UseBakedGarments && _lastStoreDir is { Length: > 0 } bakeSrc && Directory.Exists(bakeSrc) && _scene.Pattern is { } pat)
                {
                    // Blank garment entries are dropped before the bake folder is derived from
                    // body, new id, scene JSON and garments.
                    var garments = _garments.Where(g => !string.IsNullOrWhiteSpace(g)).ToList();
                    var dst = BakeDirFor(pat.BodyId, targetId, json, garments);
                    // An existing bake folder for the new name is left as it is and nothing is
                    // copied into it.
                    if (!Directory.Exists(dst))
                    {
                        Directory.CreateDirectory(dst);
                        foreach (var f in Directory.EnumerateFiles(bakeSrc))
                            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)));
                        copied.Add($"焼き {Directory.EnumerateFiles(dst).Count()} ファイル");
                    }
                    Log($"[Save] 焼きの置き場 {bakeSrc} → {dst}");
                }
            }
            // The scene file is written only after all copies, so a copy failure leaves the target
            // file unwritten.
            await File.WriteAllTextAsync(path, fileJson);
            // The log records overwrite or new name, what was copied, whether script timing was
            // stripped and the caption style, then the full file text.
            Log($"[Save] 場面「{targetId}」を書いた（{(targetId != sourceId ? $"-1 の「{sourceId}」は上書きせず別に保存。写したもの：{(copied.Count > 0 ? string.Join("・", copied) : "なし")}" : "上書き")}{(fileJson != json ? "・台本の区切りの時刻は書かない（開くたびに録音から区切る）" : "")}{(savedCaptionStyle is not null ? "・字幕 " + savedCaptionStyle : "")}）→ {path}\n{fileJson}");
            foreach (var n in shootNotes) Log("[Save] 注: " + n);
            // From here the written scene is the open one: _openSceneJson holds the filled json
            // and _openSceneRawJson the stripped file text.
            _openSceneId = targetId;
            _openSceneJson = json;
            _openSceneRawJson = fileJson;
            _uiSceneId = targetId; // 今開いている場面を選択状態に（別名へ移したとき、読み込みを二度走らせない）
            _sceneGarmentMode = mode; // 保存した着せ方を「開いた値」にする（同じ画面に読み込み直さない）
            _uiGarmentMode = null;
            await AdoptSavedSceneAsync(parsed); // 中身の変化（台本・撮り方）を見せる
            UpdateButtons();
            var detail = Str.Save_DetailBase(appearance["body"], string.Join("+", _garments), ItemsLabel,
                GarmentModeName(mode)) + (savedCaptionStyle is not null ? Str.Save_DetailCaptions(CaptionStyleName(savedCaptionStyle)) : "")
                + (needsV2 ? Str.Save_DetailShooting(_scene.StageSet?.Set.DisplayName ?? Str.Common_None, ViewLabel, LightsLabel, PlaceLabel) : "");
            SetStatus(Str.Save_Saved(targetId, detail, path) + (targetId != sourceId ? Str.Save_SourceKept(sourceId) : "")
                      + (shootNotes.Count > 0 ? "／" + string.Join("／", shootNotes) : ""), true);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure, including Parse rejecting the scene or file I/O, returns false and
            // leaves the open-scene fields unchanged; files copied before the failure stay.
            Log($"[Save] NG {ex}");
            SetStatus(Str.Save_Failed(ex.Message), false);
            return false;
        }
    }

    /// <summary>編集から生まれる（-1 から分かれた）場面名の空き。「_set1」「_set2」…</summary>
    private static string NewSceneId(string sourceId)
    {
        // Counts up from 1 until a name is neither on disk nor bundled; e.g. with walk_set1
        // already saved, walk_set2 is returned. There is no upper bound on n.
        for (var n = 1; ; n++)
        {
            var id = $"{sourceId}_set{n}";
            if (!File.Exists(SceneFilePath(id)) && !BundledSceneIds.Contains(id)) return id;
        }
    }

    /// <summary>トップ階層のキーを決まった順に並べ替える。<see cref="JsonObject"/> は挿入順なので何もしないと読んだ順のまま書かれる。</summary>
    private static JsonObject ReorderTopLevel(JsonObject root)
    {
        string[] order = ["schema", "length_s", "set", "set_overrides", "lights", "audio", "actors", "camera"];
        // Known keys come first in the fixed order, then every other key in its original order.
        var rest = root.Where(kv => !order.Contains(kv.Key)).ToList();
        var result = new JsonObject();
        foreach (var k in order)
            if (root.ContainsKey(k)) result[k] = root[k]!.DeepClone();
        foreach (var (k, v) in rest) result[k] = v?.DeepClone(); // 知らないキーもそのまま（前方互換）
        return result;
    }

    /// <summary>撮り方（セット・カメラ・灯かり・置く場所）を書き込む。撮り方を持つなら true。</summary>
    private bool WriteShootingFields(JsonObject root, JsonObject actor, List<string> notes)
    {
        var set = _scene.StageSet;
        // "" means the set was cleared and null means it was not touched; any other value is a
        // newly picked set.
        if (_uiSet == "")
        {
            root.Remove("set");
            root.Remove("set_overrides");
        }
        else if (set is not null)
        {
            root["set"] = new JsonObject { ["id"] = set.Set.Id, ["version"] = set.Set.Version };
            // 置き換え表＝差分。セットを選び直していなければ、元の置き換え表を引き継ぐ。
            var ov = (_uiSet is null ? root["set_overrides"] as JsonObject : null)?.DeepClone().AsObject() ?? new JsonObject();
            if (set.PhotoStats is not null)
            {
                // Item1 is the catalog entry whose background values act as defaults; when it is
                // null every value is written.
                var catalog = _setCatalog.Resolve(new StageSet.Ref(set.Set.Id)).Item1;
                var bg = ov["background"] as JsonObject ?? new JsonObject();
                void Put(string key, float now, float? def)
                {
                    // A value within 0.0005 of the default is dropped, e.g. horizon 0.3002 against
                    // 0.3 is removed, while 0.31 is stored.
                    if (def is { } d && MathF.Abs(now - d) < 0.0005f) { bg.Remove(key); return; }
                    bg[key] = Math.Round(now, 3);
                }
                Put("horizon", set.Horizon, catalog?.Background.Horizon);
                Put("brightness", set.Brightness, catalog?.Background.Brightness);
                if (bg.Count > 0) ov["background"] = bg; else ov.Remove("background");
            }
            // 動きのボードで置き換えたものも、同じ置き換え表へ。
            if (_planOverrides.Count > 0) StageSet.MergeOverrides(ov, _planOverrides);
            // An empty table removes the key rather than writing an empty object.
            if (ov.Count > 0) root["set_overrides"] = ov; else root.Remove("set_overrides");
        }
        else if (_uiSet is not null)
        {
            // A set was picked but not built, so nothing about the set is written and only a note
            // is added.
            notes.Add(Str.Save_NoteSetNotBuilt(_uiSet));
        }
        // A chosen view replaces the whole camera track with a single cue at time 0.
        if (_uiView is not null)
            root["camera"] = new JsonArray(new JsonObject
            {
                ["at"] = 0,
                ["view"] = _uiView,
            });
        // "" means no preset and only adds a note; a named preset replaces all light cues with one
        // cue at 0, defaulting to brightness 1 and warmth 0.
        if (_uiLights == "")
            notes.Add(Str.Save_NoteNoLightsPreset);
        else if (_uiLights is { } lightsPreset)
            root["lights"] = new JsonArray(LightCueJson(0, lightsPreset, _uiLightBrightness ?? 1, _uiLightWarmth ?? 0));
        else if (_uiLightBrightness is not null || _uiLightWarmth is not null)
        {
            // 灯かりを持つ場面は、すべての仕切りに整えた明るさ・色味を書く。
            if (root["lights"] is JsonArray cues && cues.Count > 0)
                foreach (var cue in cues.OfType<JsonObject>())
                {
                    // Only brightness and warmth change on each cue; presets and times stay.
                    if (_uiLightBrightness is { } b) cue["brightness"] = Math.Round(b, 2);
                    if (_uiLightWarmth is { } c) cue["warmth"] = Math.Round(c, 2);
                }
            else if (EffectiveLighting(null).Item1 is { } preset) // まだ灯かりを持たない場面にも、見えている灯かりを書く
                root["lights"] = new JsonArray(LightCueJson(0, preset, _uiLightBrightness ?? 1, _uiLightWarmth ?? 0));
            else
                notes.Add(Str.Save_NoteNoLightsGroup);
        }
        var place = EffectivePlace;
        if (_sitPlace is null) // 座らせた位置は録画にもそのまま行くので、重ねて書かない
        {
            // A place at the origin removes the key instead of writing zeros.
            if (place.IsOrigin) actor.Remove("place");
            else actor["place"] = new JsonObject
            {
                ["at_m"] = new JsonArray((JsonNode?)Math.Round(place.XM, 3), Math.Round(place.ZM, 3)),
                ["yaw_deg"] = Math.Round(place.YawDeg, 1),
            };
        }
        // 並んでいる人たちの置き直し。
        if (root["actors"] is JsonArray casts)
            foreach (var (pi, pp) in _planCrowdPlaces)
                if (pi < casts.Count && casts[pi] is JsonObject co)
                    co["place"] = new JsonObject
                    {
                        ["at_m"] = new JsonArray((JsonNode?)Math.Round(pp.XM, 3), Math.Round(pp.ZM, 3)),
                        ["yaw_deg"] = Math.Round(pp.YawDeg, 1),
                    };
        var cameras = root["camera"] as JsonArray;
        // Only a camera cue with view or zoom counts as a change; a cue holding just "at" does
        // not.
        var hasChange = cameras?.OfType<JsonObject>().Any(c => c.ContainsKey("view") || c.ContainsKey("zoom")) == true;
        // どの灯かりで撮らせたか（lights）・どこにいるか（place）も撮り方の一つ。
        if (root.ContainsKey("set") || root.ContainsKey("set_overrides") || root.ContainsKey("lights")
            || actor.ContainsKey("place") || hasChange)
            return true;
        // With no shooting field, a scene already on -2 still reports true, keeping its schema and
        // its name.
        return root["schema"]?.GetValue<string>() == "atoi-scene-2";
    }

    /// <summary>
    /// Brightness and warmth are rounded to two decimals, e.g. 0.876 becomes 0.88.
    /// </summary>
    private static JsonObject LightCueJson(double at, string preset, double brightness, double warmth) => new()
    {
        ["at"] = at,
        ["preset"] = preset,
        ["brightness"] = Math.Round(brightness, 2),
        ["warmth"] = Math.Round(warmth, 2),
    };
}
