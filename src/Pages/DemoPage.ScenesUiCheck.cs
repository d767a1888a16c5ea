/*
 * Drives the scenes panel the way a user would and checks each outcome, covering the list,
 * duplicate, rename, export, delete, import and broken-archive rejection. Buttons are found by
 * their AutomationId and pressed through Hit, assertions go through Ok, and screens are saved
 * through Shot. The three local helpers share the counters ng and ops and the two stopwatches.
 * Scene folders and ZIPs this run creates are removed both before it starts and at its end, so
 * repeated runs begin from the same state.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Storage;
using NorroRia.Utilities;
using NorroRia.Localization;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // 一覧の「場面」パネルを実際に開いて、並び・表示する分・名前を決める・複製・外へ出す・消す・読み込む、を
    // 画面の印で押して確かめる。動く所は画を撮る。
    private async Task RunScenesUiCheckAsync()
    {
        Log("[ScenesUI] ===== 場面の一覧の確認 開始 =====");
        string shotDir = FreshShotDirectory("atoi_demo_scenes_ui");
        int ng, ops;
        Stopwatch watch, shotWatch;
        string dir;

        // この検査が置く場面・出す ZIP を最初に片付ける。
        string dupId = "f3s_self_intro_複製";
        // Leftovers from an earlier run would make the duplicate, the rename and the second import
        // land on other names than the ones the checks expect.
        foreach (string x in new[] { "f3s_self_intro", dupId, "f3s_名前の試し", "f3s_名前の試し_2" })
            if (Directory.Exists(SceneArchive.SceneDir(x))) Directory.Delete(SceneArchive.SceneDir(x), true);
        if (Directory.Exists(SceneArchive.ArchivesDir))
            foreach (string f in Directory.EnumerateFiles(SceneArchive.ArchivesDir, "scene_f3s_*.zip")) File.Delete(f);
        // The dotdot archive below tries to write this file, so it is removed first to make the
        // later check of its absence meaningful.
        string evil = Path.Combine(AppStoragePaths.DataRoot, "f3s_evil.txt");
        if (File.Exists(evil)) File.Delete(evil);

        // この検査が置く場面は、材料の入った場面を添付から置く。
        Directory.CreateDirectory(SceneArchive.SceneDir("f3s_self_intro"));
        (string resource, string name)[] materials =
        {
            ("templates/self_intro/template.scene.json", "scene.json"),
            ("templates/self_intro/narration.wav", "narration.wav"),
        };
        // Both streams are disposed at the end of each pass, so each file is complete before the
        // next copy starts.
        foreach ((string resource, string name) in materials)
        {
            await using Stream resourceStream = await FileSystem.OpenAppPackageFileAsync(resource);
            await using FileStream dest = File.Create(Path.Combine(SceneArchive.SceneDir("f3s_self_intro"), name));
            await resourceStream.CopyToAsync(dest);
        }
        // watch runs for the whole check, while shotWatch runs only inside Shot, so it accumulates
        // the total time spent capturing screens.
        ng = 0; ops = 0; watch = new Stopwatch();
        shotWatch = new Stopwatch();
        watch.Start();

        await Hit(ScenesButton, "場面の一覧");
        await Shot("1_開いた");
        // Only non-bundled entries are counted; if the more button exists, pressing it must raise
        // this count.
        int realCount = _scenesEntries.Count(x => !x.Bundled);
        Button? more = FindButton(this, "scenes_more");
        if (more != null)
        {
            await Hit(more, "");
            Ok(_scenesEntries.Count(x => !x.Bundled) > realCount,
               $"さらに表示で自分の場面が {realCount} → {_scenesEntries.Count(x => !x.Bundled)} 件");
        }
        else Log($"[ScenesUI] 自分の場面が {realCount} 件なので「さらに表示」は出ない");
        // A null button from FindButton is not pressed; Hit records it as an NG instead.
        await Hit(FindButton(this, "scenes_row_f3s_self_intro"), "行 f3s_self_intro");
        // Taken before duplicating and renaming, this entry's listed length is compared with the
        // played length near the end; First throws if the row is absent.
        SceneArchive.Entry first = _scenesEntries.First(x => x.Id == "f3s_self_intro");
        await Shot("2_選んだ");

        // 複製した写しは、元とバイトまで同じ
        await Hit(FindButton(this, "scenes_dup"), "複製");
        // The copy must get the fixed suffix name and become the selection, which the rename steps
        // below rely on.
        Ok(Directory.Exists(SceneArchive.SceneDir(dupId)) && _scenesSel == dupId, "複製が「" + dupId + "」で、選ばれている");
        Ok(File.ReadAllBytes(Path.Combine(SceneArchive.SceneDir(dupId), "scene.json")).AsSpan()
            .SequenceEqual(File.ReadAllBytes(Path.Combine(SceneArchive.SceneDir("f3s_self_intro"), "scene.json"))),
           "複製の scene.json が元とバイトまで同じ");
        await Shot("3_複製した");

        // Numbers the rejection screenshots, e.g. the first becomes "4_01_Empty".
        int shot = 0;
        (string who, SceneArchive.NameProblem why)[] names =
        {
            ("", SceneArchive.NameProblem.Empty), ("a/b", SceneArchive.NameProblem.BadChars), (" 前に空白", SceneArchive.NameProblem.EdgeSpace),
            ("demo_narrated", SceneArchive.NameProblem.Bundled), ("f3s_self_intro", SceneArchive.NameProblem.Exists),
            ("f3s_self_intro".ToUpperInvariant(), SceneArchive.NameProblem.Exists), (new string('長', 41), SceneArchive.NameProblem.TooLong),
            (".隠す", SceneArchive.NameProblem.StartsWithDot), ("~r_a", SceneArchive.NameProblem.StartsWithTilde), ("a\u0001b", SceneArchive.NameProblem.ControlChars),
        };
        // For each bad name, the classification from CheckName is checked directly, then the name
        // is tried through the UI; the duplicate's folder must survive, proving nothing was
        // renamed. The upper-cased existing name is also expected to give Exists.
        foreach ((string who, SceneArchive.NameProblem why) in names)
        {
            string have = SceneArchive.NameProblemText(why, who);
            Ok(SceneArchive.CheckName(who, BundledSceneIds, dupId) == why, $"名前「{who}」の種類は {why}");
            // If the box is missing, the rename is still pressed with whatever text it holds, and
            // the label checks decide the result.
            Entry? nameBox = ScenesPanel.GetVisualTreeDescendants().OfType<Entry>().FirstOrDefault(x => x.AutomationId == "scenes_name");
            if (nameBox != null) nameBox.Text = who;
            await Hit(FindButton(this, "scenes_rename"), $"名前を決める「{who}」");
            Label? problem = ScenesSelected.GetVisualTreeDescendants().OfType<Label>()
                .FirstOrDefault(l => l.AutomationId == "scenes_problem_scene");
            Ok(problem != null && problem.Text.Contains(have, StringComparison.Ordinal)
               && Directory.Exists(SceneArchive.SceneDir(dupId)),
               $"名前「{who}」は止まる（理由に「{have}」・出た字「{problem?.Text}」）");
            // 画の字も断りの言葉であること
            Ok(LooksLikeProblem(problem?.Text), $"断りの字が画面の言葉：「{problem?.Text}」");
            await RevealAsync(problem);
            await Shot($"4_{++shot:00}_{why}");
        }
        await Shot("4_名前の不可");

        // After all the rejections, a valid name must move the duplicate's folder and keep it
        // selected.
        Entry? renameBox = ScenesPanel.GetVisualTreeDescendants().OfType<Entry>().FirstOrDefault(x => x.AutomationId == "scenes_name");
        if (renameBox != null) renameBox.Text = "f3s_名前の試し";
        await Hit(FindButton(this, "scenes_rename"), "名前を決める「f3s_名前の試し」");
        Ok(Directory.Exists(SceneArchive.SceneDir("f3s_名前の試し"))
           && !Directory.Exists(SceneArchive.SceneDir(dupId)) && _scenesSel == "f3s_名前の試し",
           "名前が「f3s_名前の試し」になった");
        // dir must be assigned before Rel runs, because Rel reads it at call time.
        dir = SceneArchive.SceneDir("f3s_名前の試し");
        // Maps each file's path relative to the scene folder to its bytes, for comparison after
        // the round trip through the ZIP.
        Dictionary<string, byte[]> before = Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .ToDictionary(Rel, File.ReadAllBytes);

        // 外へ出す
        await Hit(FindButton(this, "scenes_export"), "ZIP に書き出す");
        // The panel's selected-ZIP field is expected to hold the path of the archive just written.
        string? exported = _scenesZipSel;
        Ok(exported != null && File.Exists(exported), "ZIP ができた（" + Path.GetFileName(exported ?? "") + "）");
        // Logs each entry's full name and uncompressed length.
        if (exported != null)
            using (ZipArchive za = ZipFile.OpenRead(exported))
                Log("[ScenesUI] ZIP の中身：" + string.Join("・", za.Entries.Select(x => $"{x.FullName}（{x.Length}）")));
        await Shot("5_書き出した");

        // 確かめる一回目では消えない
        await Hit(FindButton(this, "scenes_row_f3s_名前の試し"), "行 f3s_名前の試し");
        // Deletion needs two presses; the first one must leave the folder in place.
        await Hit(FindButton(this, "scenes_delete"), "消す（1 回目）");
        Ok(Directory.Exists(dir), "1 回目では消えない");
        await Shot("6_消す1回目");
        await Hit(FindButton(this, "scenes_delete"), "消す（2 回目）");
        Ok(!Directory.Exists(dir), "2 回目で消えた");

        // 書き出した場を読む。
        if (exported != null)
        {
            // ZIP buttons are identified by the archive's file name.
            await Hit(FindButton(this, "scenes_zip_" + Path.GetFileName(exported)), "ZIP を選ぶ");
            await Hit(FindButton(this, "scenes_import"), "読み込む");
            Ok(_scenesSel == "f3s_名前の試し" && Directory.Exists(dir), "読み込んだ場面が「f3s_名前の試し」");
            // If the import left no folder, an empty map is used, so the comparison fails unless
            // the export was empty too.
            Dictionary<string, byte[]> after = Directory.Exists(dir)
                ? Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).ToDictionary(Rel, File.ReadAllBytes)
                : new Dictionary<string, byte[]>();
            // Equal counts plus every original key found with equal bytes means both the file sets
            // and their contents match.
            bool same = after.Count == before.Count
                && before.All(kv => after.TryGetValue(kv.Key, out byte[]? bytes) && bytes.AsSpan().SequenceEqual(kv.Value));
            Ok(same, $"読み込んだ場面のファイル {after.Count} 個（{string.Join("・", after.Keys.OrderBy(k => k, StringComparer.Ordinal))}）が書き出す前とバイトまで同じ");
            await Shot("7_読み込んだ");
            // The first import still occupies the name, so importing again must place the scene
            // under the "_2" name.
            await Hit(FindButton(this, "scenes_import"), "もう一度読み込む");
            Ok(_scenesSel == "f3s_名前の試し_2", "2 回目は「f3s_名前の試し_2」で置いた");
        }

        // 読めない入れ物は読まず、場面と場面の置き場に痕を付けず、断りを画に出す
        Directory.CreateDirectory(SceneArchive.ArchivesDir);
        // A valid manifest and scene; each case below breaks exactly one thing and names the
        // reason text it must show.
        string manifestOk = "{\"format\":\"atoi-scene-zip-1\",\"scene\":\"f3s_bad\"}";
        string sceneOk = File.ReadAllText(Path.Combine(SceneArchive.SceneDir("f3s_self_intro"), "scene.json"));
        var cases = new (string id, (string path, string text)[] files, string why)[]
        {
            ("dotdot", new[] { ("manifest.json", manifestOk), ("scene/scene.json", sceneOk), ("scene/../../f3s_evil.txt", "x") },
             Str.Zip_OutsideEntry("scene/../../f3s_evil.txt")),
            ("unknown", new[] { ("manifest.json", manifestOk), ("scene/scene.json", sceneOk), ("other/f3s_evil.txt", "x") },
             Str.Zip_UnknownEntry("other/f3s_evil.txt")),
            ("badmanifest", new[] { ("manifest.json", "{"), ("scene/scene.json", sceneOk) }, Str.Zip_ManifestUnreadable),
            ("nomanifest", new[] { ("scene/scene.json", sceneOk) }, Str.Zip_NoManifest),
            ("format", new[] { ("manifest.json", "{\"format\":\"other-zip-9\",\"scene\":\"f3s_bad\"}"), ("scene/scene.json", sceneOk) },
             Str.Zip_WrongFormat("other-zip-9", "atoi-scene-zip-1")),
            ("noscene", new[] { ("manifest.json", manifestOk) }, Str.Zip_NoScene),
            ("badscene", new[] { ("manifest.json", manifestOk), ("scene/scene.json", "{\"schema\":\"?\"}") }, Str.Scenes_Unreadable),
        };
        foreach ((string id, (string path, string text)[] entries, string why) in cases)
        {
            // The scene_f3s_ prefix lets the start and end cleanup patterns catch any of these
            // archives left behind.
            string zip = Path.Combine(SceneArchive.ArchivesDir, $"scene_f3s_bad_{id}.zip");
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
                foreach ((string path, string text) in entries) using (StreamWriter w = new(z.CreateEntry(path).Open())) w.Write(text);
            // The list is rebuilt so the newly written archive appears as a button.
            await BuildScenesListAsync();
            await Hit(FindButton(this, "scenes_zip_" + Path.GetFileName(zip)), $"ZIP を選ぶ（{id}）");
            await Hit(FindButton(this, "scenes_import"), $"読み込む（{id}）");
            Label? shown = ScenesZipSelected.GetVisualTreeDescendants().OfType<Label>()
                .FirstOrDefault(l => l.AutomationId == "scenes_problem_zip");
            // A rejected archive must leave neither the escaped file nor a scene folder named in
            // its manifest.
            Ok(shown != null && !File.Exists(evil) && !Directory.Exists(SceneArchive.SceneDir("f3s_bad")),
               $"{id} の ZIP は読み込まない（理由「{ScenesProblems.Text}」）");
            Ok(shown?.Text.Contains(why, StringComparison.Ordinal) == true && LooksLikeProblem(shown.Text),
               $"{id} の断りの字が画面の言葉：「{shown?.Text}」");
            await RevealAsync(shown);
            await Shot($"8_{id}");
            if (File.Exists(zip)) File.Delete(zip);   // 置けなかった ZIP 1つが次の読込に混ざらないように片付ける
        }

        // 使えない名前の ZIP は既定の名前で置き、足りない材料を注に出す
        string badNameZip = Path.Combine(SceneArchive.ArchivesDir, "scene_f3s_bad_name.zip");
        // The manifest names a scene "a/b", which is not a usable name, and lists two assets that
        // do not exist, one of them marked for download.
        using (ZipArchive z = ZipFile.Open(badNameZip, ZipArchiveMode.Create))
        {
            (string path, string text)[] entries =
            {
                ("manifest.json", "{\"format\":\"atoi-scene-zip-1\",\"scene\":\"a/b\",\"assets\":[{\"kind\":\"motion\",\"id\":\"no_such_motion_check\",\"version\":\"x\"},{\"kind\":\"set\",\"id\":\"no_such_set_check\",\"version\":\"1\",\"download\":1}]}"),
                ("scene/scene.json", sceneOk),
            };
            foreach ((string path, string text) in entries) using (StreamWriter w = new(z.CreateEntry(path).Open())) w.Write(text);
        }
        // The id is computed the same way the import is expected to pick a free default name.
        string expectedId = SceneArchive.FreeName(Str.Zip_DefaultName, BundledSceneIds, "_");
        // This case calls the import directly, without going through the panel.
        SceneArchive.ImportResult badName = await SceneArchive.ImportAsync(badNameZip, _motions, _wigFiles, BundledSceneIds);
        Ok(badName.SceneId == expectedId
           && badName.Notes.Any(n => n.Kind == SceneArchive.ImportNoteKind.Missing)
           && badName.Notes.Any(n => n.Kind == SceneArchive.ImportNoteKind.MissingDownload)
           && badName.Notes.All(n => LooksLikeProblem(n.Text)),
           $"使えない名前の ZIP は「{badName.SceneId}」で置く（「{expectedId}」のはず）・注「{string.Join(" / ", badName.Notes)}」");
        string? placedId = badName.SceneId;
        // Only a scene placed under the expected id is removed here.
        if (placedId != null && placedId == expectedId) Directory.Delete(SceneArchive.SceneDir(placedId), true);
        File.Delete(badNameZip);

        // The direct import changed the disk, so the list is rebuilt before the row is pressed.
        await BuildScenesListAsync();
        await Hit(FindButton(this, "scenes_row_f3s_名前の試し"), "行 f3s_名前の試し");
        // Measured up to just before opening, minus the time spent capturing screens.
        double seconds = watch.Elapsed.TotalSeconds - shotWatch.Elapsed.TotalSeconds;
        await Hit(FindButton(this, "scenes_open"), "開く");
        Ok(_player != null && _openSceneId == "f3s_名前の試し" && _player.Problems.Count == 0,
           $"読み込んだ場面を開いた（問題 {_player?.Problems.Count ?? -1}）");
        // The difference is NaN when the list had no length; the format adds a sign, e.g. +0.12 or
        // -0.05.
        if (_player != null)
            Log(string.Create(Inv, $"[ScenesUI] 長さ：一覧 {LengthText(first)}・開いた {_player.LengthSeconds:0.00} 秒（差 {(first.LengthSeconds ?? double.NaN) - _player.LengthSeconds:+0.00;-0.00} 秒）"));

        string sceneLog = Path.Combine(SceneArchive.ScenesDir, "scenes_log.tsv");
        if (File.Exists(sceneLog)) File.Copy(sceneLog, Path.Combine(shotDir, "scenes_log.tsv"), true);

        // Playback is stopped and the open scene cleared before its folder is deleted below.
        StopScene(false);
        DisposeAudio();
        _openSceneId = null;
        _openSceneJson = null;
        foreach (string x in new[] { "f3s_self_intro", dupId, "f3s_名前の試し", "f3s_名前の試し_2" })
            if (Directory.Exists(SceneArchive.SceneDir(x))) Directory.Delete(SceneArchive.SceneDir(x), true);
        // ToList finishes the listing before any file is deleted; the folder exists, because it
        // was created before the broken-archive cases.
        foreach (string f in Directory.EnumerateFiles(SceneArchive.ArchivesDir, "scene_f3s_*.zip").ToList()) File.Delete(f);

        MakeShotsReadable();
        Log(string.Create(Inv, $"[ScenesUI] まとめ：押した {ops} 回・{seconds:0.0} 秒（開くまで、画を撮る時間を除く）・NG {ng}・メモリ {ProcessMemory.Summary()}"));

        // Every attempt counts in ops, including presses that fail; the 300 ms pause gives the
        // handlers time to update the panel before the next check.
        async Task<bool> Hit(Button? button, string what)
        {
            ops++;
            if (button == null || !button.IsEnabled)
            {
                Ok(false, $"押せない：{what}");
                return false;
            }
            button.SendClicked();
            await Task.Delay(300);
            return true;
        }

        // Starting and stopping the stopwatch in try/finally keeps capture time excluded even when
        // capturing throws; a null result saves no file.
        async Task Shot(string name)
        {
            shotWatch.Start();
            try
            {
                IScreenshotResult? result = await this.CaptureAsync();
                if (result != null)
                {
                    await using Stream image = await result.OpenReadAsync();
                    await using FileStream file = File.Create(Path.Combine(shotDir, name + ".png"));
                    await image.CopyToAsync(file);
                }
            }
            finally
            {
                shotWatch.Stop();
            }
        }

        // Each call writes one OK or NG line, and an NG also raises ng for the summary.
        void Ok(bool pass, string what)
        {
            if (!pass) ng++;
            Log($"[ScenesUI] {(pass ? "OK" : "NG")}：{what}");
        }

        // Paths are made relative to whatever dir holds when this is called.
        string Rel(string path) => Path.GetRelativePath(dir, path);
    }
}
