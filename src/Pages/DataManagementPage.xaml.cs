/*
 * Lists the saved data of one chosen kind, lets the user narrow and order that list, and acts on
 * the selected entries. Every load path fills _allItems and ends in ApplyFilterAndSort, which
 * builds _filteredItems from it, rebinds the list and resets the buttons, so the search text, sort
 * index and current kind are shared state read on every refresh. Delete and rename write to disk
 * and then reload or re-sort. Send packs the selection into a temporary ZIP served over local HTTP
 * behind a QR screen. Standby receives a ZIP the same way, unpacks it and reloads.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Storage;
using NorroRia.Ui;

namespace NorroRia.Pages;

/// <summary>
/// 資料管理画面。
/// 資料一覧 (検索/並び替え/複数選択) ＋ 削除/改名/送信 ＋ 待受 (受信)。
/// </summary>
public partial class DataManagementPage : ContentPage
{
    // Picker の並びと DataKind の対応。表示名は Str から取得し、言語切替に追従する。
    private static readonly DataKind[] DataKindValues =
    [
        DataKind.FacialExpression, DataKind.FaceNeutral, DataKind.PoseCapture,
        DataKind.UserGarment, DataKind.FaceData, DataKind.SceneArchive,
    ];

    /// <summary>
    /// The order must match DataKindValues index for index, because the picker index chosen here is
    /// used to look up DataKindValues.
    /// </summary>
    private static string[] DataKindLabels =>
    [
        Str.Lib_KindExpression, Str.Lib_KindNeutral, Str.Lib_KindPose,
        Str.Lib_KindGarment, Str.Lib_KindFace, Str.Lib_KindSceneZip,
    ];

    /// <summary>
    /// The order must match the _sortIndex cases in ApplyFilterAndSort: 0 newest, 1 oldest, 2 name
    /// A to Z, 3 name Z to A.
    /// </summary>
    private static string[] SortLabels =>
    [
        Str.Lib_SortNewest, Str.Lib_SortOldest, Str.Lib_SortNameAz, Str.Lib_SortNameZa,
    ];

    /// <summary>
    /// Holds every entry of the current kind as read from disk; only the reload methods change it,
    /// and searching and sorting never remove anything from it.
    /// </summary>
    private readonly List<DataFileItem> _allItems = [];
    /// <summary>
    /// What the list shows: a new list on each filter pass, never edited in place.
    /// </summary>
    private List<DataFileItem> _filteredItems = [];
    private string _searchText = string.Empty;
    private DataKind _currentKind;
    private int _sortIndex; // 0=新しい順

    public DataManagementPage()
    {
        // Must run first so the pickers and FileListView exist before any handler touches them.
        InitializeComponent();
        // ItemsSource is set before SelectedIndex so that index 0 refers to an existing label.
        DataKindPicker.ItemsSource = DataKindLabels;
        DataKindPicker.SelectedIndex = 0;
        SortPicker.ItemsSource = SortLabels;
        SortPicker.SelectedIndex = 0;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Reloads on every appearance so files changed while the page was hidden show up.
        ReloadFileList();
    }

    /// <summary>現在の保存先種別 <see cref="_currentKind"/> からファイル一覧を取得する。</summary>
    private void ReloadFileList()
    {
        // シーンアーカイブフォルダのZIPはJSON/PNGペア構造ではないため、自前で走査して返す。
        if (_currentKind == DataKind.SceneArchive)
        {
            // Scene ZIPs have no metadata file, so the file name serves as the name and the last
            // write time as the date.
            _allItems.Clear();
            if (Directory.Exists(SceneArchive.ArchivesDir))
            {
                foreach (var f in Directory.EnumerateFiles(SceneArchive.ArchivesDir, "scene_*.zip"))
                {
                    _allItems.Add(new DataFileItem
                    {
                        FilePath = f,
                        DisplayName = Path.GetFileName(f),
                        CapturedAt = File.GetLastWriteTime(f),
                        Kind = DataKind.SceneArchive,
                    });
                }
            }
            ApplyFilterAndSort();
            return;
        }

        // ディレクトリ形式の種別はフォルダ単位で走査する。
        if (TransferZipHelper.TryGetDirectoryKindRoot(_currentKind, out _, out _))
        {
            ReloadDirectoryItemList();
            return;
        }

        // Kinds not matched here fall back to the expression folder and prefix.
        var (dir, prefix) = _currentKind switch
        {
            DataKind.FacialExpression => (AppStoragePaths.FacialExpressions, "fexp_"),
            DataKind.FaceNeutral => (AppStoragePaths.FaceNeutrals, "neut_"),
            DataKind.PoseCapture => (AppStoragePaths.PoseCaptures, "pose_"),
            _ => (AppStoragePaths.FacialExpressions, "fexp_"),
        };

        _allItems.Clear();
        if (!Directory.Exists(dir))
        {
            ApplyFilterAndSort();
            return;
        }

        foreach (var jsonPath in Directory.EnumerateFiles(dir, "*.json"))
        {
            // Only JSON files whose base name starts with the prefix count, compared
            // case-insensitively; other JSON in the folder is ignored.
            if (!Path.GetFileNameWithoutExtension(jsonPath).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var (displayName, capturedAt, neutralRef) = ReadMetaFromJson(jsonPath);
            // The image pairs with the JSON by base name; it is recorded only if it exists, so
            // delete removes only files that are present.
            var pngPath = Path.ChangeExtension(jsonPath, ".png");
            _allItems.Add(new DataFileItem
            {
                FilePath = jsonPath,
                DisplayName = displayName,
                CapturedAt = capturedAt,
                Kind = _currentKind,
                PairPngPath = File.Exists(pngPath) ? pngPath : null,
                NeutralRef = neutralRef,
            });
        }

        ApplyFilterAndSort();
    }

    /// <summary>
    /// ディレクトリ形式の種別を、face.json / manifest.json を持つフォルダ単位で走査する
    /// （表示単位はフォルダ。選択・削除の単位もフォルダ）。
    /// </summary>
    private void ReloadDirectoryItemList()
    {
        _allItems.Clear();
        // The out value is used without checking the result, so this method expects to be called
        // only for kinds the check in ReloadFileList accepted.
        TransferZipHelper.TryGetDirectoryKindRoot(_currentKind, out var dirRoot, out _);
        if (!Directory.Exists(dirRoot))
        {
            ApplyFilterAndSort();
            return;
        }

        var manifestName = _currentKind == DataKind.FaceData ? "face.json" : "manifest.json";
        // Searches all subfolders; each metadata file found marks one entry, and its folder is
        // what delete removes.
        foreach (var f in Directory.EnumerateFiles(dirRoot, manifestName, SearchOption.AllDirectories))
        {
            var (displayName, capturedAt, _) = ReadMetaFromJson(f);
            _allItems.Add(new DataFileItem
            {
                FilePath = f,
                DisplayName = displayName,
                CapturedAt = capturedAt,
                Kind = _currentKind,
                PairPngPath = null,
                NeutralRef = null,
            });
        }

        ApplyFilterAndSort();
    }

    /// <summary>
    /// Returns the name, date and neutralRef, falling back to the file name and last write time.
    /// </summary>
    private static (string DisplayName, DateTime CapturedAt, string? NeutralRef) ReadMetaFromJson(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var root = JsonNode.Parse(stream);
            // Tries the camelCase key, then the snake_case key, then the bare file name.
            var displayName = root?["displayName"]?.GetValue<string>()
                ?? root?["display_name"]?.GetValue<string>()
                ?? Path.GetFileNameWithoutExtension(path);
            var capturedAtRaw = root?["capturedAt"]?.GetValue<string>()
                ?? root?["saved_at_utc"]?.GetValue<string>();
            // RoundtripKind keeps the kind the string states, so a value ending in Z is read as
            // UTC instead of being converted to local time.
            var capturedAt = capturedAtRaw != null
                ? DateTime.Parse(capturedAtRaw, null, System.Globalization.DateTimeStyles.RoundtripKind)
                : File.GetLastWriteTime(path);
            var neutralRef = root?["neutralRef"]?.GetValue<string>();
            return (displayName, capturedAt, neutralRef);
        }
        catch
        {
            // Any failure, such as invalid JSON, a non-string value or an unparsable date,
            // discards the whole result, including a name that was read fine.
            return (Path.GetFileNameWithoutExtension(path), File.GetLastWriteTime(path), null);
        }
    }

    private void ApplyFilterAndSort()
    {
        IEnumerable<DataFileItem> query = _allItems;

        // A search of only spaces counts as no search. Otherwise the trimmed text is matched
        // case-insensitively against the name or the shown date text.
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var keyword = _searchText.Trim();
            query = query.Where(i => i.DisplayName.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                || i.CapturedAtText.Contains(keyword, StringComparison.OrdinalIgnoreCase));
        }

        // Any other index, for example -1 when the sort picker has no selection, keeps the order
        // in which files were enumerated.
        _filteredItems = _sortIndex switch
        {
            0 => query.OrderByDescending(i => i.CapturedAt).ToList(),
            1 => query.OrderBy(i => i.CapturedAt).ToList(),
            2 => query.OrderBy(i => i.DisplayName, StringComparer.OrdinalIgnoreCase).ToList(),
            3 => query.OrderByDescending(i => i.DisplayName, StringComparer.OrdinalIgnoreCase).ToList(),
            _ => query.ToList(),
        };

        // The selection is cleared first so that no hidden or stale items stay selected after the
        // list changes.
        FileListView.SelectedItems?.Clear();
        // The list is a plain List with no change notification, so ItemsSource is set to null and
        // then back to force the view to redraw. This is also how a renamed item shows its new
        // name.
        FileListView.ItemsSource = null;
        FileListView.ItemsSource = _filteredItems;
        // Zero, because the selection was just cleared.
        UpdateActionButtons(0);
    }

    private void OnDataKindPickerChanged(object? sender, EventArgs e)
    {
        var index = DataKindPicker.SelectedIndex;
        // An index outside the range, such as -1, gives the enum's default value.
        _currentKind = index >= 0 && index < DataKindValues.Length
            ? DataKindValues[index]
            : default;
        ReloadFileList();
    }

    private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
    {
        _searchText = e.NewTextValue ?? string.Empty;
        ApplyFilterAndSort();
    }

    private void OnSortPickerChanged(object? sender, EventArgs e)
    {
        _sortIndex = SortPicker.SelectedIndex;
        ApplyFilterAndSort();
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateActionButtons(e.CurrentSelection.Count);
    }

    private void UpdateActionButtons(int selectedCount)
    {
        DeleteButton.IsEnabled = selectedCount > 0;
        // Rename works on a single entry, and scene ZIPs have no JSON to hold a name.
        RenameButton.IsEnabled = selectedCount == 1 && _currentKind != DataKind.SceneArchive;
        SendButton.IsEnabled = selectedCount > 0;
    }

    private List<DataFileItem> GetSelectedItems()
    {
        return FileListView.SelectedItems?.OfType<DataFileItem>().ToList() ?? [];
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        var items = GetSelectedItems();
        if (items.Count == 0)
        {
            return;
        }

        // 無表情顔の削除警告: 削除対象を参照している表情データがある場合
        if (items.Any(i => i.Kind == DataKind.FaceNeutral))
        {
            // neutralRef values are matched against the file names, extension included, of the
            // neutral entries about to be deleted.
            var nDep = CountDependentExpressions(items.Where(i => i.Kind == DataKind.FaceNeutral)
                .Select(i => Path.GetFileName(i.FilePath)).ToHashSet());
            if (nDep > 0)
            {
                // This warning comes before the normal confirmation, so deleting referenced
                // neutrals requires the user to accept both.
                var okWarn = await Dialogs.AlertAsync(this, Str.Lib_NeutralWarnTitle,
                    Str.Lib_NeutralWarn(nDep), Str.Lib_DeleteDo, Str.Lib_Cancel);
                if (!okWarn) return;
            }
        }

        var names = string.Join("\n", items.Select(i => $"・{i.DisplayName}"));
        var confirm = await Dialogs.AlertAsync(this, Str.Lib_DeleteTitle,
            Str.Lib_DeleteBody(names), Str.Lib_Delete, Str.Lib_Cancel);
        if (!confirm)
        {
            return;
        }

        foreach (var item in items)
        {
            // ディレクトリ形式はフォルダごと削除する。
            if (TransferZipHelper.TryGetDirectoryKindRoot(item.Kind, out _, out _))
            {
                // The entry path is the metadata file, so its parent folder is removed with
                // everything inside it.
                var entryDir = Path.GetDirectoryName(item.FilePath);
                if (!string.IsNullOrWhiteSpace(entryDir) && Directory.Exists(entryDir))
                {
                    TryDeleteDirectory(entryDir);
                }
                continue;
            }
            TryDelete(item.FilePath);
            if (item.PairPngPath != null)
            {
                TryDelete(item.PairPngPath);
            }
        }

        // Failed deletions are skipped without notice; reloading shows whatever is still on disk.
        ReloadFileList();
    }

    /// <summary>指定した無表情顔ファイル名のいずれかを参照する表情ファイルの件数を数える。</summary>
    private static int CountDependentExpressions(HashSet<string> neutralFileNames)
    {
        var dirP = AppStoragePaths.FacialExpressions;
        if (!Directory.Exists(dirP))
        {
            return 0;
        }
        int count = 0;
        // Counts expression files, not distinct references: two expressions pointing at the same
        // neutral count as 2. Files that cannot be read or parsed are skipped.
        foreach (var jp in Directory.EnumerateFiles(dirP, "fexp_*.json"))
        {
            try
            {
                using var st = File.OpenRead(jp);
                var node = JsonNode.Parse(st);
                var nr = node?["neutralRef"]?.GetValue<string>();
                if (nr != null && neutralFileNames.Contains(nr))
                {
                    count++;
                }
            }
            catch { }
        }
        return count;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch {}
    }

    private static void TryDeleteDirectory(string path)
    {
        try { Directory.Delete(path, recursive: true); } catch {}
    }

    private async void OnRenameClicked(object? sender, EventArgs e)
    {
        var item = GetSelectedItems().FirstOrDefault();
        if (item == null)
        {
            return;
        }
        // The input is limited to 80 characters and starts with the current name.
        var newName = await Dialogs.PromptAsync(
            this,
            Str.Lib_Rename,
            Str.Lib_RenamePrompt,
            Str.Lib_Ok,
            Str.Lib_Cancel,
            null,
            80,
            Keyboard.Default,
            item.DisplayName);
        // An empty or whitespace-only result, or no change, leaves the file untouched. The name is
        // otherwise stored exactly as typed, without trimming.
        if (string.IsNullOrWhiteSpace(newName) || newName == item.DisplayName)
        {
            return;
        }

        if (UpdateDisplayNameInJson(item.FilePath, newName, item.Kind))
        {
            item.DisplayName = newName;
            ApplyFilterAndSort();
        }
        else
        {
            await Dialogs.AlertAsync(this, Str.Lib_Error, Str.Lib_RenameFailed, Str.Lib_Ok);
        }
    }

    private static bool UpdateDisplayNameInJson(string path, string newName, DataKind kind)
    {
        try
        {
            // The whole file is parsed and written back, so every other field stays as it was, but
            // the layout becomes indented.
            var root = JsonNode.Parse(File.ReadAllText(path));
            if (root == null)
            {
                return false;
            }
            // UserGarment は display_name（スネークケース）、それ以外は displayName。
            if (kind == DataKind.UserGarment)
            {
                root["display_name"] = newName;
            }
            else
            {
                root["displayName"] = newName;
            }
            var options = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(path, root.ToJsonString(options));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private async void OnSendClicked(object? sender, EventArgs e)
    {
        var items = GetSelectedItems();
        if (items.Count == 0)
        {
            return;
        }

        string? zipPath = null;
        try
        {
            // The ZIP is temporary; the finally block deletes it whether serving ends normally, is
            // cancelled or throws.
            zipPath = await TransferZipHelper.PackAsync(items);
            await QrDisplayPage.ShowAndWaitAsync(
                this,
                Str.Lib_SendQrInstruction(items.Count),
                (onReady, ct) => LocalHttpTransfer.ServeDownloadAsync(onReady, zipPath, ct));
        }
        catch (Exception ex)
        {
            await Dialogs.AlertAsync(this, Str.Lib_Error, LocalHttpTransfer.UserMessage(ex), Str.Lib_Ok);
        }
        finally
        {
            if (zipPath != null)
            {
                TryDelete(zipPath);
            }
        }

        // Clears the selection and button state after sending.
        ApplyFilterAndSort();
    }

    private async void OnStandbyClicked(object? sender, EventArgs e)
    {
        // The name has one-second precision, so two receives started within the same second would
        // use the same path.
        var zipSavePath = Path.Combine(AppStoragePaths.ShareArchives,
            $"received_{DateTimeOffset.Now:yyyyMMdd_HHmmss}.zip");

        await QrDisplayPage.ShowAndWaitAsync(
            this,
            Str.Lib_StandbyQrInstruction,
            async (onReady, ct) =>
            {
                await LocalHttpTransfer.ReceiveUploadAsync(onReady, zipSavePath, ct);
                // Unpacks only if a file was actually written, so a receive that ended without
                // data does nothing more.
                if (File.Exists(zipSavePath))
                {
                    await UnpackAndShowResultAsync(zipSavePath);
                }
            });
    }

    /// <summary>
    /// 受信したZIPを展開し、結果をダイアログで表示してから一覧を再読込する。
    /// </summary>
    private async Task UnpackAndShowResultAsync(string zipPath)
    {
        // Shared across all callbacks of one unpack. Example: with three conflicting names, only
        // the first asks, and the other two reuse that answer.
        OverwriteChoice? bulkChoice = null;
        var result = await TransferZipHelper.UnpackAsync(zipPath, async fileName =>
        {
            // 同名ファイルがある場合は最初の1回だけ尋ね、以降は同じ選択を使う。
            if (bulkChoice != null)
            {
                return bulkChoice.Value;
            }
            var all = await Dialogs.AlertAsync(this, Str.Lib_OverwriteTitle,
                Str.Lib_OverwriteBody(fileName), Str.Lib_OverwriteAll, Str.Lib_SkipAll);
            bulkChoice = all ? OverwriteChoice.AllOverwrite : OverwriteChoice.AllSkip;
            return bulkChoice.Value;
        });

        // The received ZIP is deleted once its contents have been extracted.
        TryDelete(zipPath);

        var body = Str.Lib_ReceivedBody(result.Saved, result.Skipped);
        // Entries that could not be matched to any kind are listed by name under the saved and
        // skipped counts.
        if (result.Unknown.Count > 0)
        {
            body += "\n" + Str.Lib_ReceivedUnknown + "\n" + string.Join("\n", result.Unknown.Select(f => $"  ・{f}"));
        }
        await Dialogs.AlertAsync(this, Str.Lib_ReceivedTitle, body, Str.Lib_Ok);

        ReloadFileList();
    }
}
