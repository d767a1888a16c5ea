/*
 * Writes a sample outdoor stage definition and a narrated demo scene re-pointed at it into app
 * storage, and signs an exported scene pack against a QR slot. PresSignPackAsync hashes the pack
 * manifest, then reuses the QR remembered for the scene or asks ChooseQrAsync for one. It calls
 * SignAsync up to three times, forgetting a QR that no longer works and going through NoSlotAsync
 * when slots run out. In auto-confirm mode, environment variables stand in for every dialog, and
 * signing is skipped unless ATOI_PACK_SIGN is "1". PresSignLaterAsync reruns signing for a stored
 * item and shares the zip on success.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using Microsoft.Maui.Storage;
using String = NorroRia.Localization.Str;

namespace NorroRia.Pages
{
    public partial class DemoPage : RbfxHostPage
    {
        /// <summary>屋外の確かめ組の set.json を書く（木の並び＋切り株の椅子＋床＋空）。</summary>
        static void WriteOutdoorCheckSet(string dir, int trees, int version)
        {
            var props = new JsonObject();
            // The fixed seed makes the layout identical on every write, and each tree draws its
            // position and then its yaw in sequence, so raising the tree count only appends trees
            // and leaves earlier ones unchanged.
            var rng = new Random(51);
            for (int i = 0; i < trees; i++)
            {
                float x, z;
                // The first tree is pinned at (-5, 5) and draws only its yaw.
                if (i == 0)
                {
                    x = -5f;
                    z = 5f;
                }
                else
                {
                    // Redraws while the point lands inside the 10 × 8 m box around the origin
                    // (possible only near its corners, e.g. x 4.8, z 3.8 at 6.12 m) or in the band
                    // z < -6 with |x| < 7.
                    do
                    {
                        // Distance is uniform in [6, 25) m and angle is uniform around the circle;
                        // angle 0 lies on +z, so dist 10 with angle π/2 gives x = 10, z ≈ 0.
                        float dist = 6f + (float)rng.NextDouble() * 19f;
                        float ang = (float)(rng.NextDouble() * Math.PI * 2);
                        x = dist * MathF.Sin(ang);
                        z = dist * MathF.Cos(ang);
                    }
                    while ((MathF.Abs(x) < 5f && MathF.Abs(z) < 4f) || (z < -6f && MathF.Abs(x) < 7f));
                }
                // Keys are zero-padded to two digits (t00, t01 …), and rounding keeps centimetre
                // precision; yaw is a whole degree from 0 to 359.
                props[$"t{i:00}"] = new JsonObject
                {
                    ["item"] = OsTreeId,
                    ["at_m"] = new JsonArray(MathF.Round(x, 2), MathF.Round(z, 2)),
                    ["yaw_deg"] = rng.Next(0, 360),
                };
            }
            props["stump"] = new JsonObject
            {
                ["item"] = "chair_wood",
                ["version"] = 1,
                ["at_m"] = new JsonArray(1.5, 0.8),
                ["yaw_deg"] = 20,
            };

            // The version comes from the caller, so a rewrite can be told apart from an earlier
            // file with the same id.
            var set = new JsonObject { ["schema"] = "atoi-set-2", ["id"] = OsSetId, ["version"] = version };
            set["display"] = new JsonObject { ["ja"] = "屋外の確かめ", ["en"] = "Outdoor check" };
            // Two lighting presets as a JSON literal; "default" names the preset key used first.
            set["lights"] = JsonNode.Parse("""
                {
                  "default": "day",
                  "day": { "display": { "ja": "昼", "en": "Day" },
                           "key": { "kind": "directional", "az_deg": 35, "el_deg": 55, "kelvin": 5600, "intensity": 1.0 },
                           "fill": { "kind": "directional", "az_deg": -60, "el_deg": 20, "kelvin": 8000, "intensity": 0.25 },
                           "back": { "kind": "off" },
                           "ambient": { "kelvin": 7500, "level": 0.45 } },
                  "evening": { "display": { "ja": "夕方", "en": "Evening" },
                           "key": { "kind": "directional", "az_deg": -70, "el_deg": 9, "kelvin": 3000, "intensity": 0.9 },
                           "fill": { "kind": "directional", "az_deg": 60, "el_deg": 25, "kelvin": 9000, "intensity": 0.15 },
                           "back": { "kind": "off" },
                           "ambient": { "kelvin": 5000, "level": 0.3 },
                           "photo_wall": [1.0, 0.8, 0.62] }
                }
                """);
            set["floor"] = new JsonObject
            {
                ["kind"] = "plane",
                ["size_m"] = new JsonArray(80, 80),
                ["color"] = new JsonArray(1.0, 1.0, 1.0),
                ["texture"] = "ground.jpg",
                ["repeat_cm"] = 200,
                ["roughness"] = 0.95,
            };
            set["background"] = new JsonObject { ["kind"] = "none" };
            set["stage_m"] = new JsonArray(8, 6);
            set["sky"] = new JsonObject { ["photo"] = "sky.jpg", ["horizon"] = 0.5, ["brightness"] = 1.0 };
            set["props"] = props;

            // CreateDirectory does nothing if the folder exists, and WriteAllText replaces any
            // earlier set.json.
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "set.json"), set.ToJsonString(StageSet.WriteOptions));
        }

        /// <summary>語り付きのデモ場面を屋外の確かめ組に載せ替えて、語りの音声と一緒に書き出す。</summary>
        static async Task WriteOutdoorCheckSceneAsync()
        {
            string json;
            await using (var s = await FileSystem.OpenAppPackageFileAsync("scenes/demo_narrated.scene.json"))
            using (var r = new StreamReader(s))
                json = await r.ReadToEndAsync();

            // Comments and trailing commas in the packaged file are tolerated; AsObject throws if
            // the root is not an object.
            var scene = JsonNode.Parse(json, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!.AsObject();
            scene["schema"] = "atoi-scene-2";
            // The scene is rebound to the outdoor set and drops its per-scene set overrides and
            // lights, so it carries none of its own.
            scene["set"] = new JsonObject { ["id"] = OsSetId };
            scene.Remove("set_overrides");
            scene.Remove("lights");
            // Assumes at least one actor; the first is placed at the origin facing yaw 0.
            scene["actors"]![0]!["place"] = JsonNode.Parse("{ \"at_m\": [0.0, 0.0], \"yaw_deg\": 0 }");
            scene["actors"]![0]!["garment_motion"] = "light";

            string path = SceneFilePath(OsScene);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, scene.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

            // The narration is copied next to the scene file as narration.wav, and File.Create
            // overwrites any earlier copy.
            await using (var src = await FileSystem.OpenAppPackageFileAsync("scenes/demo_narrated.narration.wav"))
            await using (var dst = File.Create(Path.Combine(Path.GetDirectoryName(path)!, "narration.wav")))
                await src.CopyToAsync(dst);
        }

        internal Billing.PackSign.Result? LastPackSign { get; private set; }

        internal string? LastPackSignText { get; private set; }

        /// <summary>
        /// Null gives a dash; English shows the abbreviated month first and other languages use
        /// year-month-day digits, both formatted with the invariant culture.
        /// </summary>
        static string Day(DateTimeOffset? t)
        {
            if (t is not DateTimeOffset d) return "—";
            return d.ToLocalTime().ToString(String.IsEnglish ? "MMM d, yyyy" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Three codes get pack-specific messages, and every other code falls back to the QR list
        /// page's wording.
        /// </summary>
        static string SignWhy(Billing.PackSign.Result r) => r.Code switch
        {
            "no_slot" => String.PackSign_WhyNoSlot,
            "too_many_changes" => String.PackSign_WhyTooMany,
            "cancelled" => String.PackSign_Cancelled,
            _ => QrListPage.Why(r.Code),
        };

        internal async Task<string> PresSignPackAsync(string sceneId, string zipPath, string label)
        {
            // Auto-confirm returns an empty string without signing unless the variable is exactly
            // "1".
            if (PresAutoConfirm && Environment.GetEnvironmentVariable("ATOI_PACK_SIGN") != "1")
            {
                PackLog("自動確認なので署名しない（ATOI_PACK_SIGN=1 で署名する）");
                return "";
            }
            ScenesSay(String.PackSign_Signing, "scene");

            // 署名の結果を覚え、知らせの文にする
            string Recap(Billing.PackSign.Result r)
            {
                LastPackSign = r;
                string text = !r.Ok ? String.PackSign_Unsigned(SignWhy(r))
                    : r.Created ? String.PackSign_SignedNew(r.Slots - r.Used, Day(r.Expires))
                    : r.Replaced ? String.PackSign_SignedReplaced(label, Day(r.Expires))
                    : String.PackSign_Signed(label, Day(r.Expires));
                LastPackSignText = text;
                PackLog($"署名：{(r.Ok ? "OK" : r.Code)}・QR {r.QrId ?? "-"}・期限 {Day(r.Expires)}・{r.Message}");
                return text;
            }

            string sha;
            // If the manifest cannot be read, an "error" result is built from the exception
            // message and signing stops.
            try { sha = Billing.PackSign.ManifestSha(zipPath); }
            catch (Exception e)
            {
                PackLog("包みの manifest を読めない：" + e.Message);
                return Recap(new Billing.PackSign.Result("error", e.Message, null, null, null, null, false, false, 0, 0));
            }
            label = Billing.PackSign.CleanLabel(label);
            string? qrId = Billing.PackSign.Store.Of(sceneId)?.QrId;   // この場面にセットしている 1 枚（前回と同じ QR ならそのまま）
            string? overwrite = null;
            Billing.PackSign.Result res = new("cancelled", "", null, null, null, null, false, false, 0, 0);
            // At most three SignAsync attempts, e.g. a remembered QR reports "stopped", round two
            // picks a new one that hits "no_slot", and round three signs over the QR chosen in
            // NoSlotAsync; after round three the last result is returned even if it failed.
            for (int round = 0; round < 3; round++)
            {
                // A null qrId returned without a fail code means signing for a new QR, with
                // overwrite carrying "org:<id>" when an organisation slot was picked.
                if (qrId == null)
                {
                    var (pickQr, pickOrg, fail) = await ChooseQrAsync();
                    if (fail != null)
                    {
                        res = new Billing.PackSign.Result(fail, "", null, null, null, null, false, false, 0, 0);
                        break;                            // QR が無い／取れない／やめた → 署名には進まない
                    }
                    qrId = pickQr;
                    overwrite = pickOrg;
                }
                res = await Billing.PackSign.SignAsync(sha, qrId!, label, overwrite);
                if (res.Ok) break;
                // A remembered QR that is stopped or unknown is forgotten for this scene so the
                // next round asks again.
                if (qrId != null && res.Code is "stopped" or "qr_not_found")
                {
                    PackLog($"覚えていた QR {qrId} は使えない（{res.Code}）→ 選び直す");
                    Billing.PackSign.Store.ForgetQr(qrId);
                    qrId = null;
                    overwrite = null;
                    continue;
                }
                // Only "no_slot" offers a way on; every other failure ends the loop with that
                // result.
                if (res.Code != "no_slot") break;
                var next = await NoSlotAsync(res);
                // Null means the user cancelled or went to the list or purchase screen, so the
                // "no_slot" result is returned.
                if (next == null) break;
                (qrId, overwrite) = next.Value;
            }
            return Recap(res);
        }

        async Task<(string? QrId, string? Org, string? Fail)> ChooseQrAsync()
        {
            var list = await Billing.PackSign.ListAsync();
            // A failed listing passes its code up as the fail value, which ends signing.
            if (!list.Ok) return (null, null, list.Code);

            // Oldest first; both the option order and the auto-confirm index depend on this.
            var active = list.Active.OrderBy(r => r.Created).ToList();
            // Only organisations with a spare slot are offered, and a null Orgs list counts as
            // empty.
            var orgs = (list.Orgs ?? Array.Empty<Billing.PackSign.Org>()).Where(o => o.Used < o.Slots).ToList();
            // With nothing to replace and no organisation, all three values are null, so the
            // caller signs for a new QR without a prompt.
            if (active.Count == 0 && orgs.Count == 0) return (null, null, null);

            // Option order is always: new QR first, then organisations, then active QRs; free is
            // clamped at 0 when usage exceeds the slots.
            int free = Math.Max(0, list.Slots - list.Used);
            var options = new List<(string Label, string? QrId, string? Org)>
            {
                (free > 0 ? String.PackSign_ChooseNew(free) : String.PackSign_ChooseNewFull, null, null)
            };
            foreach (var o in orgs)
                options.Add((String.PackSign_ChooseNewOrg(o.Name, o.Slots - o.Used), null, "org:" + o.Id));
            foreach (var q in active)
                options.Add((String.PackSign_ChooseReplace(QrListPage.NameOf(q)), q.QrId, null));

            string? chosen;
            if (PresAutoConfirm)
            {
                string env = Environment.GetEnvironmentVariable("ATOI_PACK_QR_CHOICE") ?? "new";
                // "cancel" gives null, n from 1 to active.Count picks the nth oldest QR (with 2
                // orgs, "1" is options[3]), and anything else picks the new-QR option.
                chosen = env == "cancel" ? null
                    : int.TryParse(env, out int n) && n >= 1 && n <= active.Count ? options[orgs.Count + n].Label
                    : options[0].Label;
                PackLog("QR を選ぶ（自動 " + env + "）：" + (chosen ?? "やめた"));
            }
            else
            {
                chosen = await Ui.Dialogs.ActionSheetAsync(this, String.PackSign_ChooseTitle, String.Common_Cancel, null,
                    options.Select(o => o.Label).ToArray());
            }

            // Options are matched by label, so the first of any duplicate labels wins; no match
            // leaves a default tuple whose Label is null.
            var pick = options.FirstOrDefault(o => o.Label == chosen);
            if (chosen == null || pick.Label == null) return (null, null, "cancelled");
            return (pick.QrId, pick.Org, null);
        }

        async Task<(string QrId, string? Overwrite)?> NoSlotAsync(Billing.PackSign.Result r)
        {
            // Buying is offered only off PC; on PC a note is added to the title instead.
            bool canBuy = !Billing.TierTicket.IsPc;
            string title = String.PackSign_NoSlotTitle(r.Slots, r.Used) + (canBuy ? "" : "\n" + String.PackSign_NoSlotPcNote);
            var choices = new List<string> { String.PackSign_NoSlotReplace, String.PackSign_NoSlotList };
            if (canBuy) choices.Add(String.PackSign_NoSlotBuy);

            string env = "";
            string? pick;
            if (PresAutoConfirm)
            {
                env = Environment.GetEnvironmentVariable("ATOI_PACK_NOSLOT_CHOICE") ?? "none";
                // "replace" or "replace:n" picks replacement, "list" the list, and "buy" only when
                // buying is offered; anything else closes.
                pick = env.StartsWith("replace", StringComparison.Ordinal) ? String.PackSign_NoSlotReplace
                    : env == "list" ? String.PackSign_NoSlotList
                    : env == "buy" && canBuy ? String.PackSign_NoSlotBuy
                    : null;
                PackLog($"枠が足りない時の 1 枚（自動 {env}）：{title.Replace('\n', ' ')} → {pick ?? "閉じた"}");
            }
            else
            {
                pick = await Ui.Dialogs.ActionSheetAsync(this, title, String.Common_Cancel, null, choices.ToArray());
            }

            if (pick == String.PackSign_NoSlotReplace)
            {
                var list = await Billing.PackSign.ListAsync();
                var active = list.Active.OrderBy(q => q.Created).ToList();
                if (active.Count == 0) return null;

                string? qrId;
                if (PresAutoConfirm)
                {
                    // "replace:2" takes the second oldest QR; a missing or out-of-range index
                    // falls back to the oldest.
                    qrId = int.TryParse(env.Split(':').ElementAtOrDefault(1), out int n) && n >= 1 && n <= active.Count
                        ? active[n - 1].QrId
                        : active[0].QrId;
                }
                else
                {
                    string[] names = active.Select(q => String.PackSign_ChooseReplace(QrListPage.NameOf(q))).ToArray();
                    string? name = await Ui.Dialogs.ActionSheetAsync(this, String.PackSign_ChooseTitle, String.Common_Cancel, null, names);
                    // The chosen name is mapped back by its index, so duplicate names resolve to
                    // the first.
                    qrId = name == null ? null : active.ElementAtOrDefault(Array.IndexOf(names, name))?.QrId;
                }
                if (qrId == null) return null;
                // Overwrite is null, so the next round signs over this existing QR.
                return (qrId, null);
            }
            if (pick == String.PackSign_NoSlotList)
            {
                // Opening the list ends signing; the user has to start it again.
                if (!PresAutoConfirm)
                    await QrListPage.ShowAsync(Navigation);
                return null;
            }
            // After the purchase screen, signing still stops here.
            if (pick == String.PackSign_NoSlotBuy && !PresAutoConfirm)
                await SubscriptionPage.OpenAsync();
            return null;
        }

        internal async Task<string> PresSignLaterAsync(Billing.PackSign.Store.Item it)
        {
            string s = await PresSignPackAsync(it.SceneId, it.ZipPath, it.Label);
            // LastPackSign is read after the call, and success adds a note to upload the pack
            // again.
            if (LastPackSign?.Ok == true) s += "\n" + String.PackSign_Reupload;
            ScenesSay(s, "pres");
            BuildPresSection();
            // The zip is shared only when signing succeeded, the scenes panel is visible and a
            // person is confirming.
            if (LastPackSign?.Ok == true && ScenesPanel.IsVisible && !PresAutoConfirm)
                await ScenesShareAsync(it.ZipPath);
            return s;
        }
    }
}
