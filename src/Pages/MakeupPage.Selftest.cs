/*
 * Saves an edited sample look three times and checks each result against the store. The first save
 * must give a new id and leave the sample's file unchanged, the second must keep that id, and the
 * third must give another id. Each step relies on the state left by the one before. Every created
 * id goes into the caller's list.
 */
using System.Diagnostics;
using NorroRia.Storage;
using NorroRia.Ui;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

public partial class MakeupPage
{
    async Task OverwriteCheckAsync(List<string> created)
    {
        // Captured before saving, because the save replaces this id.
        var sampleId = _setting.SettingId;

        // 見本を替えて書く。新しい id になって、もとの見本のバイトは変わらない。
        var sample = MakeupSettingStore.List().FirstOrDefault(s => s.SettingId == sampleId)?.SettingPath;
        // Null when the sample has no listed path, and then the first check fails.
        var before = sample == null ? null : await File.ReadAllBytesAsync(sample);
        NameForCheck = "確かめ_メイク";
        var sw = Stopwatch.StartNew();
        var ok = await SaveAsync(false);
        var newId = _setting.SettingId;
        if (newId.Length > 0 && newId != sampleId) created.Add(newId);
        var same = sample != null && before != null
            && (await File.ReadAllBytesAsync(sample)).AsSpan().SequenceEqual(before);
        if (ok && !_isSample && newId != sampleId && same && !_dirty && _setting.Name == "確かめ_メイク")
            Ok($"見本を替えて保存すると新しいメイク {newId[..8]}（見本の setting.json はバイトで同じ・{sw.Elapsed.TotalSeconds:0.0} 秒・題「{Title}」）");
        else Ng($"見本の保存：ok {ok}・id {sampleId}→{newId}・見本は同じ {same}・＊ {_dirty}・名前 {_setting.Name}");

        // 自分のメイクは上書き。また選ぶ タブに出る。
        EditPart("eyebrow", l => l with { Opacity = 0.3f });
        // The check below expects the overwritten look to keep 確かめ_メイク, not this name.
        NameForCheck = "使わない名前";
        sw.Restart();
        ok = await SaveAsync(false);
        // Reloads from the store rather than trusting the in-memory setting.
        if (ok && _setting.SettingId == newId && _setting.Name == "確かめ_メイク"
            && MakeupSettingStore.Load(newId).Layers.First(l => l.Type == "eyebrow").Opacity == 0.3f)
            Ok($"自分のメイクは上書き（同じ id・{sw.Elapsed.TotalSeconds:0.0} 秒）");
        else Ng($"上書き：ok {ok}・id {newId}→{_setting.SettingId}・名前 {_setting.Name}");

        NameForCheck = "確かめ_メイク_2";
        ok = await SaveAsync(true);
        if (_setting.SettingId.Length > 0 && _setting.SettingId != sampleId) created.Add(_setting.SettingId);
        if (ok && _setting.SettingId != newId && _setting.Name == "確かめ_メイク_2")
            Ok("別の名前で保存は新しい id");
        else Ng("別の名前で保存：" + _setting.SettingId + "・" + _setting.Name);
        NameForCheck = null;

        ((IButtonController)_tabButtons["pick"]).SendClicked();
        // Gives the tab's list time to fill before its cards are searched.
        await Task.Delay(500);
        if (_mineCards?.Items.Any(p => p.Id == newId) == true)
            Ok("選ぶのタブの「自分のメイク」に出た");
        else Ng("自分のメイクの一覧に出ない");
        await Shot(this, "07_saved");
    }
}
