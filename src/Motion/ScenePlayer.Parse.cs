/*
 * Turns a JSON scene script into a Scene, throwing FormatException for shapes or ranges it
 * rejects. Parse reads the song first, because its bar times seed a shared marker table.
 * Recordings then add their own markers and script-line times, converting lines written as bars or
 * sections into seconds inside their recording through that table. Slides are read after all
 * recordings so they receive the filled table; actors, camera cuts, lights, captions, titles,
 * template and scene length follow in turn. Every value is read from one JsonDocument, which is
 * disposed when Parse returns or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Motion;

/// <summary>
/// シーン台本（JSON）を読む。
/// </summary>
public sealed partial class ScenePlayer
{
    /// <summary>
    /// Reads every part from the root in a fixed order and returns a Scene. Required properties
    /// read with GetProperty (actors, each actor's id and tracks, each audio id, length_s) throw
    /// KeyNotFoundException when missing.
    /// </summary>
    public static Scene Parse(string json)
    {
        // Comments in the script are skipped and trailing commas are accepted. Other JSON syntax
        // errors are thrown by JsonDocument.Parse before the try, when there is nothing to dispose
        // yet.
        var doc = System.Text.Json.JsonDocument.Parse(json, new System.Text.Json.JsonDocumentOptions
        {
            CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });
        // Everything below reads JsonElements owned by doc, which the finally block disposes, so
        // any value kept in the Scene must be copied out as strings, numbers or independent nodes
        // before returning.
        try {
        var root = doc.RootElement;
        var schema = root.TryGetProperty("schema", out var schemaEl) ? schemaEl.GetString() : null;
        // Only the two accepted schema strings pass, and both go through the same reading below; a
        // missing schema is null and shows as (無い) in the message.
        if (schema != Schema && schema != SchemaV2) throw new System.FormatException($"場面の形式が違う: {schema ?? "(無い)"}（読めるのは {Schema}・{SchemaV2}）");
        var stageSet = StageSet.ParseRef(root);

        // 時点に名前を付ける印（"<録音>/bar1" のような名前 → 秒）。
        var markers = new Dictionary<string, double>(StringComparer.Ordinal);
        // Filled by the audio loop, one AudioClip per entry in document order.
        var audios = new List<AudioClip>();
        // song：曲の拍と小節。小節の頭に印を付ける。
        Song? song = null;
        // The song block runs before anything else fills markers, so later bar-based timings find
        // their times; a root-level marker read next with the same name replaces a bar marker.
        if (root.TryGetProperty("song", out var songEl) && songEl.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            // The song must name a recording id; its start time is looked up in the root audio
            // list, not in the song object.
            var songAudio = Str(songEl, "audio") ?? throw new System.FormatException("song の audio（曲の録音の id）が無い");
            var musicAt = 0.0;
            // Scans every audio entry. When several share the song's id, the last one with a
            // numeric at wins; with no match the song starts at 0 seconds.
            if (root.TryGetProperty("audio", out var auds) && auds.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var a in auds.EnumerateArray())
                    if (a.TryGetProperty("id", out var id) && id.GetString() == songAudio && a.TryGetProperty("at", out var at) && at.ValueKind == System.Text.Json.JsonValueKind.Number)
                        musicAt = at.GetDouble();
            // sections stays null when there is no sections array, and an empty array leaves an
            // empty list; both skip the coverage check at the end.
            List<Section>? sections = null;
            if (songEl.TryGetProperty("sections", out var secs) && secs.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                sections = new List<Section>();
                foreach (var s in secs.EnumerateArray())
                {
                    var sec = new Section(
                        Str(s, "id") ?? throw new System.FormatException("song の sections[] に id が無い"),
                        Str(s, "kind") ?? "",
                        (int)Num(s, "bar"),
                        (int)Num(s, "bars"));
                    // kind must be one of SectionKinds; a missing kind is read as an empty string
                    // and checked the same way.
                    if (System.Array.IndexOf(SectionKinds, sec.Kind) < 0)
                        throw new System.FormatException($"段落「{sec.Id}」の kind「{sec.Kind}」は分からない（{string.Join("・", SectionKinds)}）");
                    if (sec.Bars < 1) throw new System.FormatException($"段落「{sec.Id}」の bars は 1 以上");
                    // Sections must tile the song with no gaps or overlap: the first starts at bar
                    // 1, and each next one at the previous bar plus its length. Bar 1 with 8 bars
                    // means the next must give bar 9.
                    var expected = sections.Count == 0 ? 1 : sections[^1].Bar + sections[^1].Bars;
                    if (sec.Bar != expected) throw new System.FormatException($"段落「{sec.Id}」の bar {sec.Bar}：前の段落の次の小節 {expected} から始める（隙間・重なりなく）");
                    // Ids are compared ordinally with all earlier sections, so a repeated id fails
                    // even when its bars are valid.
                    if (sections.Any(o => o.Id == sec.Id)) throw new System.FormatException($"段落の id「{sec.Id}」が重なっている");
                    sections.Add(sec);
                }
            }
            // The Song is built first and validated afterwards, so a default of 0 for tempo or
            // bars is caught by the range checks below instead of being used.
            song = new Song(songAudio,
                Num(songEl, "tempo", 0), (int)Num(songEl, "beats_per_bar", 4), Num(songEl, "first_beat_s", 0), (int)Num(songEl, "bars", 0),
                Str(songEl, "lyrics"), musicAt, sections);
            if (song.Tempo <= 0 || song.Tempo > 400)
                throw new System.FormatException("song の tempo は 1 分あたりの拍（1〜400）");
            if (song.BeatsPerBar < 1 || song.BeatsPerBar > 16)
                throw new System.FormatException("song の beats_per_bar は 1〜16");
            if (song.Bars < 1)
                throw new System.FormatException("song の bars は 1 以上");
            // With bars 32 this writes bar1 through bar33 as "<audio id>/barN"; the extra marker
            // is the time the last bar ends, from Song.BarTime.
            for (var bar = 1; bar <= song.Bars + 1; bar++) // 曲の終わり（小節 Bars＋1 の頭）まで印を付ける
                markers[$"{songAudio}/bar{bar}"] = song.BarTime(bar);
            // The last section must end exactly on the song's last bar: sections 1×8 and 9×24 end
            // at 9+24−1 = 32, so bars must be 32.
            if (sections is { Count: > 0 } && sections[^1].Bar + sections[^1].Bars - 1 != song.Bars)
                throw new System.FormatException($"段落は曲の終わり（小節 {song.Bars}）まで並べる（今は小節 {sections[^1].Bar + sections[^1].Bars - 1} まで）");
        }
        // Root markers are absolute seconds stored under their own names. Non-numeric values are
        // skipped without error, and a name equal to a bar marker overwrites it.
        if (root.TryGetProperty("markers", out var mk) && mk.ValueKind == System.Text.Json.JsonValueKind.Object)
            foreach (var m in mk.EnumerateObject())
                if (m.Value.ValueKind == System.Text.Json.JsonValueKind.Number) markers[m.Name] = m.Value.GetDouble();

        // Each recording adds markers relative to its own start, so "<id>/name" means at plus the
        // local time. The audio value is enumerated as an array without a kind check.
        if (root.TryGetProperty("audio", out var au))
            foreach (var a in au.EnumerateArray())
            {
                // id is required and must be a string; file defaults to empty and at to 0 seconds
                // on the scene timeline.
                var id = a.GetProperty("id").GetString()!;
                var file = a.TryGetProperty("file", out var fl) && fl.ValueKind == System.Text.Json.JsonValueKind.String ? fl.GetString()! : "";
                var at = a.TryGetProperty("at", out var atEl) && atEl.ValueKind == System.Text.Json.JsonValueKind.Number ? atEl.GetDouble() : 0;
                // Recording markers are stored as absolute times: at 4 with a marker of 1.5 stores
                // 5.5 under "<id>/<name>".
                if (a.TryGetProperty("markers", out var am))
                    foreach (var m in am.EnumerateObject())
                        markers[$"{id}/{m.Name}"] = at + m.Value.GetDouble();
                // Language defaults to ja when lang is absent or not a string.
                var lang = a.TryGetProperty("lang", out var lgEl) && lgEl.ValueKind == System.Text.Json.JsonValueKind.String ? lgEl.GetString()! : "ja";
                // script[]：文ごと。at は録音の中の秒か {"bar": N}・{"section": …}。
                var script = new List<ScriptLine>();
                if (a.TryGetProperty("script", out var sc) && sc.ValueKind == System.Text.Json.JsonValueKind.Array)
                    foreach (var l in sc.EnumerateArray())
                    {
                        // A line without a string id is named by its position, counting every line
                        // read so far, so an unnamed third line is s3 even when the first two had
                        // ids.
                        var lid = l.TryGetProperty("id", out var lid2) && lid2.ValueKind == System.Text.Json.JsonValueKind.String ? lid2.GetString()! : $"s{script.Count + 1}";
                        // lat stays null when the line has no at, and then no start marker is
                        // written for it.
                        double? lat = null;
                        if (l.TryGetProperty("at", out var lat2))
                        {
                            if (lat2.ValueKind == System.Text.Json.JsonValueKind.Number)
                                lat = lat2.GetDouble();
                            else if (lat2.ValueKind == System.Text.Json.JsonValueKind.Object
                                     && (lat2.TryGetProperty("bar", out _) || lat2.TryGetProperty("section", out _)))
                            {
                                // A bar or section position resolves through the marker table to
                                // an absolute time, and the recording's start is subtracted to
                                // make it clip-relative: marker 12.0, offset 0.5 and clip at 2.0
                                // give 10.5. The indexer throws KeyNotFoundException if the marker
                                // name is not yet in the table.
                                var ap = ParseAt(lat2, song); // 小節の頭か段落の頭
                                lat = markers[ap.Marker!] + ap.Offset - at;
                            }
                            else
                                throw new System.FormatException($"台本の文「{lid}」の at は数（録音の中の秒）か {{\"bar\": N}}・{{\"section\": …}}");
                        }
                        var ltext = l.TryGetProperty("text", out var lx) && lx.ValueKind == System.Text.Json.JsonValueKind.String ? lx.GetString()! : "";
                        // The subject is read from the property named by GazeActor, the same key
                        // that camera cuts read for toward.
                        var lsubject = l.TryGetProperty(GazeActor, out var sj) && sj.ValueKind == System.Text.Json.JsonValueKind.String ? sj.GetString() : null;
                        // end is clip-relative like a numeric at; shift_s defaults to 0.
                        double? lend = l.TryGetProperty("end", out var le) && le.ValueKind == System.Text.Json.JsonValueKind.Number ? le.GetDouble() : null;
                        var lshift = l.TryGetProperty("shift_s", out var sh) && sh.ValueKind == System.Text.Json.JsonValueKind.Number ? sh.GetDouble() : 0;
                        // English text that is empty or only whitespace is stored as null.
                        var lTextEn = l.TryGetProperty("text_en", out var te) && te.ValueKind == System.Text.Json.JsonValueKind.String && te.GetString().Trim().Length > 0 ? te.GetString() : null;
                        script.Add(new ScriptLine(lid, lat, ltext, lsubject, lend, lshift, lTextEn));
                        // Line markers are absolute: clip at 2.0 and line at 10.5 store 12.5 under
                        // "<id>/<line id>", and an end adds "<id>/<line id>/end". A repeated line
                        // id overwrites the earlier line's markers.
                        if (lat != null) markers[$"{id}/{lid}"] = at + lat.Value;
                        if (lend != null) markers[$"{id}/{lid}/end"] = at + lend.Value;
                    }
                Lipsync? lipsync = null;
                if (a.TryGetProperty("lipsync", out var ls) && ls.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    // Envelope timings left unset fall back to AudioEnvelope.Options.Default.
                    // Attack, release, blend and lead are written in milliseconds and divided by
                    // 1000, so blend 50 and lead 40 become 0.05 and 0.04 seconds.
                    var env0 = AudioEnvelope.Options.Default;
                    var lsMode = ls.TryGetProperty("mode", out var lsm) && lsm.ValueKind == System.Text.Json.JsonValueKind.String ? lsm.GetString() : null;
                    var lsExpr = ls.TryGetProperty("expr", out var le) && le.ValueKind == System.Text.Json.JsonValueKind.String ? le.GetString()! : "mouthOpen";
                    // The default peak weight is 1 in visemes mode and 0.6 in any other mode,
                    // including when mode is absent.
                    var lsWeight = Num(ls, "max_weight", lsMode == "visemes" ? 1 : 0.6);
                    var lsAttack = Num(ls, "attack_ms", env0.AttackSeconds * 1000) / 1000;
                    var lsRelease = Num(ls, "release_ms", env0.ReleaseSeconds * 1000) / 1000;
                    var lsRange = Num(ls, "range_db", env0.RangeDb);
                    var lips = new AudioEnvelope.Options(lsAttack, lsRelease, lsRange);
                    var lsScript = ls.TryGetProperty("script", out var lss) && lss.ValueKind == System.Text.Json.JsonValueKind.String ? lss.GetString() : null;
                    var lsModeEff = lsMode;
                    var lsFile = ls.TryGetProperty("file", out var lfl) && lfl.ValueKind == System.Text.Json.JsonValueKind.String ? lfl.GetString() : null;
                    var lsBlend = Num(ls, "blend_ms", 50) / 1000;
                    var lsLead = Num(ls, "lead_ms", 40) / 1000;
                    // The mode is passed through unchanged, and the last Lipsync argument is
                    // always null here.
                    lipsync = new Lipsync(lsExpr, lsWeight, lips, lsScript, lsModeEff, lsFile, lsBlend, lsLead, null);
                }
                // Sound stays on unless the sound property is literally false; any other value,
                // such as 0 or a string, leaves it on.
                var sound = !a.TryGetProperty("sound", out var snd) || snd.ValueKind != System.Text.Json.JsonValueKind.False;
                // An empty script is stored as null rather than as an empty list.
                audios.Add(new AudioClip(id, file, at, lipsync, lang, script.Count > 0 ? script : null, sound));
            }

        // Slides are read only after all recordings, so the table passed in already holds song,
        // root, recording and script-line markers.
        var slides = ParseSlides(root, markers, song);
        var presentation = ParsePresentation(root);

        var actors = new List<Actor>();
        // An absent appearance becomes a default JsonElement whose kind is Undefined, so every
        // appearance check below falls through to its default.
        foreach (var ae in root.GetProperty("actors").EnumerateArray())
        {
            var appearance = ae.TryGetProperty("appearance", out var ap) ? ap : default;
            var garments = appearance.ValueKind == System.Text.Json.JsonValueKind.Object && appearance.TryGetProperty("garments", out var g)
                ? g.EnumerateArray().Select(x => x.GetString()!).ToList()
                : new List<string>();
            // Items are reparsed from raw text into JsonNode trees, so they stay usable after the
            // JsonDocument is disposed in the finally block.
            var opProps = appearance.ValueKind == System.Text.Json.JsonValueKind.Object && appearance.TryGetProperty("items", out var pi) && pi.ValueKind == System.Text.Json.JsonValueKind.Array
                ? pi.EnumerateArray().Select(i => System.Text.Json.Nodes.JsonNode.Parse(i.GetRawText())!).ToList()
                : new List<System.Text.Json.Nodes.JsonNode>();
            var tracks = new Dictionary<string, IReadOnlyList<Entry>>(StringComparer.Ordinal);
            // Each track name maps to its entries in document order, each timed by ParseEntry
            // against the song.
            foreach (var p in ae.GetProperty("tracks").EnumerateObject())
                tracks[p.Name] = p.Value.EnumerateArray().Select(x => ParseEntry(x, song)).ToList();
            // 髪色（"#rrggbb" も [r,g,b] も可）。
            (float, float, float)? hairColorAdd = null;
            // A null hair_color counts as absent; any other value is passed to
            // HairColorScale.Parse.
            if (appearance.ValueKind == System.Text.Json.JsonValueKind.Object
                && appearance.TryGetProperty("hair_color", out var hc0)
                && hc0.ValueKind != System.Text.Json.JsonValueKind.Null)
                hairColorAdd = Rbfx.HairColorScale.Parse(hc0);
            // wig_adjust.pitch_deg：かつらの前傾（度）。
            var hairPitch = 0f;
            if (appearance.ValueKind == System.Text.Json.JsonValueKind.Object
                && appearance.TryGetProperty("wig_adjust", out var wa0)
                && wa0.ValueKind == System.Text.Json.JsonValueKind.Object
                && wa0.TryGetProperty("pitch_deg", out var wp0)
                && wp0.ValueKind == System.Text.Json.JsonValueKind.Number)
                hairPitch = (float)wp0.GetDouble();
            // wig_adjust：up_cm / fwd_cm / scale。
            (float, float, float)? wigAdj = null;
            // wig_adjust is read a second time for offsets and scale. wigAdj stays null when all
            // three equal their neutral values 0, 0 and 1, so only a real change is carried.
            if (appearance.ValueKind == System.Text.Json.JsonValueKind.Object
                && appearance.TryGetProperty("wig_adjust", out wa0)
                && wa0.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                var wu = ValueAnd(wa0, "up_cm", 0f);
                var wf = ValueAnd(wa0, "fwd_cm", 0f);
                var ws = ValueAnd(wa0, "scale", 1f);
                if (wu != 0f || wf != 0f || ws != 1f) wigAdj = (wu, wf, ws);
            }
            // garment_colors：布の色。
            Dictionary<string, (float, float, float)>? garmentColors = null;
            if (appearance.ValueKind == System.Text.Json.JsonValueKind.Object
                && appearance.TryGetProperty("garment_colors", out var gc0)
                && gc0.ValueKind == System.Text.Json.JsonValueKind.Object)
                foreach (var ch in gc0.EnumerateObject())
                {
                    // A colour ParseColor cannot read throws. The dictionary is created only on
                    // the first valid entry, so an empty object leaves it null.
                    var cv = ParseColor(ch.Value)
                        ?? throw new System.FormatException($"garment_colors の「{ch.Name}」は \"#rrggbb\" か [r, g, b]（0〜1）で書く");
                    garmentColors ??= new Dictionary<string, (float, float, float)>(StringComparer.Ordinal);
                    garmentColors[ch.Name] = cv;
                }
            var garmentSteps = NorroRia.Bake.GarmentSteps.ParseScene(appearance);
            // garment_fabrics：布ごとの生地の選択。
            Dictionary<string, Pattern.Fabric.FabricChoice>? garmentFabrics = null;
            if (appearance.ValueKind == System.Text.Json.JsonValueKind.Object
                && appearance.TryGetProperty("garment_fabrics", out var gf0)
                && gf0.ValueKind == System.Text.Json.JsonValueKind.Object)
                foreach (var gp in gf0.EnumerateObject())
                {
                    // Unlike colours, a fabric choice that ParseChoice returns as null is skipped
                    // without error.
                    var fc = Pattern.Fabric.FabricCatalog.ParseChoice(gp.Value);
                    if (fc is null) continue;
                    garmentFabrics ??= new Dictionary<string, Pattern.Fabric.FabricChoice>(StringComparer.Ordinal);
                    garmentFabrics[gp.Name] = fc;
                }
            // place is read twice from the same object, once by ParsePlace and once by ParseSit.
            // Without garment_motion the actor gets GarmentMotion(null, false), and moves and gaze
            // are null when absent.
            actors.Add(new Actor(ae.GetProperty("id").GetString()!,
                new Appearance(Str(appearance, "body"), Str(appearance, "face"), Str(appearance, "wig"), Str(appearance, "makeup"), garments, opProps, garmentColors, hairColorAdd, hairPitch, garmentSteps, garmentFabrics, wigAdj),
                tracks,
                ae.TryGetProperty("garment_motion", out var gm) ? ParseGarmentMotion(gm) : new GarmentMotion(null, false),
                ae.TryGetProperty("place", out var pl0) && pl0.ValueKind == System.Text.Json.JsonValueKind.Object ? ParsePlace(pl0) : null,
                ae.TryGetProperty("moves", out var mv) ? ParseMoves(mv, song) : null,
                ae.TryGetProperty("gaze", out var gz) ? ParseGaze(gz, song) : null,
                ae.TryGetProperty("place", out var pl1) && pl1.ValueKind == System.Text.Json.JsonValueKind.Object ? ParseSit(pl1) : null));
        }

        var cameras = new List<CameraCut>();
        // Camera cuts come from the root property named by GazeCamera and are kept in document
        // order, without sorting.
        if (root.TryGetProperty(GazeCamera, out var cams))
        foreach (var cc in cams.EnumerateArray())
        {
            var zoom = Str(cc, "zoom");
            // A zoom without duration_s takes 2 seconds; with no zoom the duration defaults to 0.
            var duration = cc.TryGetProperty("duration_s", out var dur) && dur.ValueKind == System.Text.Json.JsonValueKind.Number ? dur.GetDouble() : (zoom == null ? 0.0 : 2.0);
            var view = Str(cc, "view");
            // A cut without at starts at 0 seconds; after-previous timing is rejected just below.
            var at = cc.TryGetProperty("at", out var atc) ? ParseAt(atc, song) : new At(0, null, false, 0);
            if (at.AfterPrevious) throw new System.FormatException("カメラの at は数か {\"marker\": …}（after は使えない）");
            // follow は "face" だけ受け入れる。
            var follow = Str(cc, "follow");
            if (follow is not (null or "face"))
                throw new System.FormatException($"カメラの follow は \"face\" だけ（{follow}）");
            var leadS = cc.TryGetProperty("lead_s", out var ld) && ld.ValueKind == System.Text.Json.JsonValueKind.Number ? ld.GetDouble() : 0.0;
            var actorSize = Str(cc, "actor_size");
            if (actorSize != null && System.Array.IndexOf(SceneCamera.ActorSizes, actorSize) < 0)
                throw new System.FormatException($"カメラの actor_size は {string.Join("・", SceneCamera.ActorSizes)}（{actorSize}）");
            var azDeg = Num(cc, "az_deg");
            var elDeg = Num(cc, "el_deg");
            // Angles are checked only when given: azimuth from −180 to 180 degrees, elevation from
            // −30 to 60.
            if (azDeg != null && (azDeg < -180 || azDeg > 180)) throw new System.FormatException($"カメラの az_deg は −180〜180（{azDeg}）");
            if (elDeg != null && (elDeg < -30 || elDeg > 60)) throw new System.FormatException($"カメラの el_deg は −30〜60（{elDeg}）");
            var moveS = 0.0; // move_s 省略＝即時
            // A present move_s must be a number; when it is absent the cut changes at once, with 0
            // seconds of movement.
            if (cc.TryGetProperty("move_s", out var msEl))
            {
                if (msEl.ValueKind != System.Text.Json.JsonValueKind.Number) throw new System.FormatException("カメラの move_s は数（秒）");
                moveS = msEl.GetDouble();
            }
            // frame falls back to full_body only when no view is named. spotAt carries the parsed
            // At only when it names a marker, and seconds uses at.Seconds or 0.
            cameras.Add(new CameraCut(At: at.Seconds ?? 0, Frame: Str(cc, "frame") ?? (view == null ? "full_body" : null), ActorId: Str(cc, GazeActor), View: view, Zoom: zoom, DurationSeconds: duration, ZoomTo: Str(cc, "to"), AtRule: at.Marker == null ? null : at, FromMarker: false,
                Follow: follow, LeadSeconds: leadS, AzDeg: azDeg, ElDeg: elDeg, MoveSeconds: moveS, Side: Str(cc, "side"), Screen: Str(cc, "screen"), ActorSize: actorSize));
        }

        // lights：照明の列。
        var lights = new List<LightCue>();
        // Light cues default to time 0, an empty preset, brightness 1 and warmth 0; they are not
        // range-checked or sorted here.
        if (root.TryGetProperty("lights", out var lt) && lt.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var l in lt.EnumerateArray())
                lights.Add(new LightCue(
                    At: Num(l, "at", 0.0),
                    Preset: l.TryGetProperty("preset", out var lp0) && lp0.ValueKind == System.Text.Json.JsonValueKind.String ? lp0.GetString()! : "",
                    Brightness: Num(l, "brightness", 1.0),
                    Warmth: Num(l, "warmth", 0.0)));

        // captions：字幕の様式。
        string? captions = null;
        // captions accepts an object with a string style, or a bare string; any other form,
        // including an object without style, throws. The style text is not checked against the
        // names in the message.
        if (root.TryGetProperty("captions", out var cp))
            captions = cp.ValueKind == System.Text.Json.JsonValueKind.Object && cp.TryGetProperty("style", out var st) && st.ValueKind == System.Text.Json.JsonValueKind.String
                ? st.GetString() : cp.ValueKind == System.Text.Json.JsonValueKind.String ? cp.GetString() : throw new System.FormatException("captions は {\"style\": \"outline|band|off\"}");

        // titles：題の列。
        var titles = new List<TitleCue>();
        if (root.TryGetProperty("titles", out var ts) && ts.ValueKind == System.Text.Json.JsonValueKind.Array)
            foreach (var t in ts.EnumerateArray())
            {
                // Titles use the same timing form as track entries. A title without a duration
                // lasts 2 seconds, and blank English text becomes null.
                var e = ParseEntry(t, song);
                titles.Add(new TitleCue(
                    Kind: t.TryGetProperty("kind", out var kd) && kd.ValueKind == System.Text.Json.JsonValueKind.String ? kd.GetString()! : "",
                    At: e.At,
                    DurationSeconds: e.DurationSeconds ?? 2.0,
                    Text: t.TryGetProperty("text", out var tt) && tt.ValueKind == System.Text.Json.JsonValueKind.String ? tt.GetString()! : "",
                    TextEn: t.TryGetProperty("text_en", out var te) && te.ValueKind == System.Text.Json.JsonValueKind.String && te.GetString().Trim().Length > 0 ? te.GetString() : null));
            }

        // template：差し込む型とその欄。
        TemplateRef? template = null;
        if (root.TryGetProperty("template", out var tmpl) && tmpl.ValueKind == System.Text.Json.JsonValueKind.Object)
        {
            var tplFields = new Dictionary<string, string>(StringComparer.Ordinal);
            // Non-string field values are kept as the element's ToString text, so a number keeps
            // its written digits.
            if (tmpl.TryGetProperty("fields", out var tf) && tf.ValueKind == System.Text.Json.JsonValueKind.Object)
                foreach (var f in tf.EnumerateObject())
                    tplFields[f.Name] = f.Value.ValueKind == System.Text.Json.JsonValueKind.String ? f.Value.GetString()! : f.Value.ToString();
            // id defaults to empty and version to 0; a version that is not an integer makes
            // GetInt32 throw.
            template = new TemplateRef(
                Id: tmpl.TryGetProperty("id", out var tid) && tid.ValueKind == System.Text.Json.JsonValueKind.String ? tid.GetString()! : "",
                Version: tmpl.TryGetProperty("version", out var tv) && tv.ValueKind == System.Text.Json.JsonValueKind.Number ? tv.GetInt32() : 0,
                Fields: tplFields);
        }

        // length_s is required. A number fixes the length, while an object defers it to a
        // LengthRule and leaves length at 0. When both after_audio and after_marker are given,
        // after_audio wins because it is tested first. The marker form stores an empty audio id
        // with the name in Marker, and offset_s defaults to 0 in both forms.
        var lengthEl = root.GetProperty("length_s");
        double length = 0;
        LengthRule? lengthRule = null;
        if (lengthEl.ValueKind == System.Text.Json.JsonValueKind.Number)
            length = lengthEl.GetDouble();
        else if (lengthEl.ValueKind == System.Text.Json.JsonValueKind.Object
                 && lengthEl.TryGetProperty("after_audio", out var aaId) && aaId.ValueKind == System.Text.Json.JsonValueKind.String)
            // 長さ＝録音の終わりから（読み込みで解く）。
            lengthRule = new LengthRule(aaId.GetString()!,
                lengthEl.TryGetProperty("offset_s", out var off0) && off0.ValueKind == System.Text.Json.JsonValueKind.Number ? off0.GetDouble() : 0.0);
        else if (lengthEl.ValueKind == System.Text.Json.JsonValueKind.Object
                 && lengthEl.TryGetProperty("after_marker", out var amId) && amId.ValueKind == System.Text.Json.JsonValueKind.String)
            // 長さ＝目印の時点から（読み込みで解く）。
            lengthRule = new LengthRule("", lengthEl.TryGetProperty("offset_s", out var off0) && off0.ValueKind == System.Text.Json.JsonValueKind.Number ? off0.GetDouble() : 0.0, Marker: amId.GetString());
        else
            throw new System.FormatException("length_s は秒の数か {\"after_audio\": 録音の id, \"offset_s\": 秒}か {\"after_marker\": 目印, \"offset_s\": 秒}");

        // choreo is optional and is parsed last.
        var choreo = root.TryGetProperty("choreo", out var chEl) ? ParseChoreo(chEl) : null;

        // schema is non-null here because it passed the check above; titles are passed as null
        // when none were read.
        return new Scene(length, markers, actors, cameras, audios, stageSet, schema!, lights, captions, titles.Count > 0 ? titles : null, template, lengthRule, song, choreo, slides, presentation);
        } finally { doc.Dispose(); }
    }

}
