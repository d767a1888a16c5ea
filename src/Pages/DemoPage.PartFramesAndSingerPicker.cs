/*
 * Shoots review frames for each body part and runs a popup that picks how many singers appear and
 * who fills each slot. LoadFramesAsync shoots one portrait set per part, either every export part
 * or a filtered comma-separated subset. PickSingersAsync builds a count selector above one row per
 * slot, and all rows share one array of chosen ids, so picking an id held by another slot swaps
 * the two. Changing the count rebuilds the rows from that array, and the _singerCount and
 * _singerRows fields are overwritten on each call.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using NorroRia.Diagnostics;
using System.Security.Cryptography;
using NorroRia.Presentation;
using System.Numerics;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Ui;
using NorroRia.Media;
using NorroRia.Storage;
using NorroRia.Pattern;
using NorroRia.Localization;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;

namespace NorroRia.Pages;

/// <summary>Bench（開発用）の本体。撮って合わせ・自動検証など。</summary>
public partial class DemoPage : RbfxHostPage
{
    private async Task LoadFramesAsync(string dir, string tag, int every, Vector3 eye, float fovY, string? only = null)
    {
        // The list is split on commas and trimmed, and names missing from PoseTrack.Parts are
        // dropped, so "head, foo" shoots only head and a list with no known names shoots nothing.
        // Each shot is named tag, underscore, part; for example tag "a" and part "head" give
        // "a_head".
        foreach (var part in only != null
            ? only.Split(',').Select(s => s.Trim()).Where(s => PoseTrack.Parts.Contains(s)).ToList()
            : FrameCapture.ExportParts)
            await _rbfx.ShootAsync(dir, $"{tag}_{part}", LoadFramesMaxImages, "portrait", part);
    }

    /// <summary>歌い手の人数と、枠ごとに誰を立てるかを選ぶ（取り消しなら null）</summary>
    private async Task<List<ActorStore.Actor>?> PickSingersAsync(
        List<ActorStore.Actor> all, List<Ui.PickItem> items, int count, int marks, IReadOnlySet<int> used)
    {
        var sp = new VerticalStackLayout { Spacing = 12, Padding = new Thickness(20) };
        var title = new Label
        { FontSize = 13, TextColor = Ui.Theme.Nav, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center };
        var hint = new Label
        { FontSize = 11, TextColor = Color.FromArgb("#5B6650"), HorizontalOptions = LayoutOptions.Center,
          HorizontalTextAlignment = TextAlignment.Center };
        var slots = new VerticalStackLayout();
        // Tab ids are the digits "1" to "5". The count handler parses them, so count never exceeds
        // 5, and SingerMarks and DefaultSingers need at least that many entries.
        _singerCount = ClayPicker.Tabs([new("1", "1"), new("2", "2"), new("3", "3"), new("4", "4"), new("5", "5")]);
        // A default id is kept only if some actor has it; otherwise the actor at the same index is
        // used, clamped to the last one. With two actors and a missing third default, slot 2 gets
        // all[1].Id, so two slots can start with the same id. all must not be empty when a
        // fallback is needed.
        var chosen = Enumerable.Range(0, DefaultSingers.Length)
            .Select(i => all.Any(a => a.Id == DefaultSingers[i])
                ? DefaultSingers[i]
                : all[Math.Min(i, all.Count - 1)].Id)
            .ToArray();
        List<ActorStore.Actor>? result = null;
        // The handlers capture popup, so it is declared here and assigned once the content is
        // built.
        Popup popup = null!;
        sp.Children.Add(title);
        sp.Children.Add(hint);
        sp.Children.Add(_singerCount);
        sp.Children.Add(slots);

        void Refresh()
        {
            title.Text = NorroRia.Localization.Str.Song_PickSingersTitle(count);
            hint.Text = count == 1
                ? NorroRia.Localization.Str.Song_PickSingersOne
                : NorroRia.Localization.Str.Song_PickSingersHint(SingerMarks[count - 1]);
            slots.Children.Clear();
            // _singerRows is rebuilt in slot order, because the swap handler indexes it by slot
            // number.
            _singerRows.Clear();
            for (int i = 0; i < count; i++)
            {
                int slot = i;
                var row = new Ui.CardRow
                {
                    Title = marks > 0 && !used.Contains(i + 1)
                        ? NorroRia.Localization.Str.Song_PickSingersNoLines(SingerMarks[i])
                        : NorroRia.Localization.Str.Song_PickSingersSlot(SingerMarks[i]),
                };
                row.SetItems(items);
                row.Activate();
                // chosen outlives each rebuild, so shrinking and then growing the count brings
                // back the earlier picks.
                row.Select(chosen[slot]);
                row.Picked += id =>
                {
                    // 別の枠で選ばれている人なら、その枠と入れ替える
                    int other = Array.IndexOf(chosen, id, 0, count);
                    if (other >= 0 && other != slot)
                    {
                        chosen[other] = chosen[slot];
                        _singerRows[other].Select(chosen[other]);
                    }
                    chosen[slot] = id;
                    row.Select(id);
                };
                slots.Children.Add(row);
                _singerRows.Add(row);
            }
        }

        // Refresh reads the captured count that this handler has just changed.
        _singerCount.Picked += id => { count = int.Parse(id); _singerCount.Select(id); Refresh(); };

        var actions = new Ui.DialogActions();
        var cancel = new Button
        {
            Text = NorroRia.Localization.Str.Common_Cancel,
            FontSize = 12,
            Padding = new Thickness(10, 8),
        };
        var ok = new Button
        {
            Text = NorroRia.Localization.Str.Common_OK,
            BackgroundColor = Ui.Theme.Accent,
            TextColor = Color.FromArgb("#FFFFFF"),
            FontSize = 12,
            Padding = new Thickness(10, 8),
        };
        cancel.Clicked += async (_, __) => await Ui.PopupClose.SafeAsync(popup);
        ok.Clicked += async (_, __) =>
        {
            // The result keeps slot order and holds exactly count actors, looked up by id in all.
            result = chosen.Take(count).Select(id => all.First(a => a.Id == id)).ToList();
            await Ui.PopupClose.SafeAsync(popup);
        };
        actions.Show(cancel, ok);
        sp.Children.Add(actions);
        popup = new Ui.ClayPopup(sp, new Size(330, 360), showCloseButton: true, bare: true);
        // The tab is marked before the first Refresh so it matches the starting count.
        _singerCount.Select(count.ToString());
        Refresh();
        // This waits until the popup closes. result stays null unless OK set it, so both Cancel
        // and the close button return null.
        await this.ShowPopupAsync(popup);
        return result;
    }
}
