/*
 * The edit panel's sentence list and palette. Each sentence of the scene is a button (edit_s_ and
 * its marker) that selects it through MarkerTapped, with the effects already anchored to it under
 * it; the palette holds the motions a scene may place (edit_m_ and the motion, by category) and
 * the expressions (edit_e_ and the expression), which place on the selected sentence or replace
 * the selected block through PlaceOrReplaceMotionAsync and PlaceOrReplaceExprAsync.
 */
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>文の一覧（選んだ文は色を変える）と、置ける動き・表情の板を組み直す。</summary>
    void BuildSentencesAndPalette(JsonObject? tracks, List<ScenePlayer.CaptionCue> sentences)
    {
        EditSentences.Children.Clear();
        EditSentences.Children.Add(new Label { Text = Str.Edit_SentencesTitle, FontSize = 12, FontAttributes = FontAttributes.Bold });
        for (int i = 0; i < sentences.Count; i++)
        {
            var c = sentences[i];
            var b = new Button
            {
                Text = $"{i + 1}. " + (c.Text.Length > 0 ? c.Text : Str.Edit_SentenceEmpty), AutomationId = "edit_s_" + c.Id,
                FontSize = 11, Padding = new Thickness(6, 2), LineBreakMode = LineBreakMode.TailTruncation,
                BackgroundColor = _editSelMarker == c.Id ? Theme.Accent : Colors.Transparent,
            };
            b.Clicked += MarkerTapped(c.Id);
            EditSentences.Children.Add(b);
            // その文に付いている動き・表情
            var effects = tracks?.SelectMany(kv => CueEffects(kv, c)).Where(e => e.Length > 0).ToList();
            if (effects is { Count: > 0 })
                EditSentences.Children.Add(new Label { Text = string.Join("・", effects), FontSize = 10, Opacity = .7 });
        }

        EditPalette.Children.Clear();
        EditPalette.Children.Add(new Label { Text = Str.Edit_PaletteTitle, FontSize = 12, FontAttributes = FontAttributes.Bold });
        foreach (var group in SceneEdit.Placeable(_motions).GroupBy(m => m.Category!))
        {
            EditPalette.Children.Add(new Label { Text = SceneEdit.CategoryDisplay.GetValueOrDefault(group.Key, group.Key), FontSize = 10, Opacity = .7 });
            EditPalette.Children.Add(ButtonGrid(group.Select(m => (m.DisplayName(MotionLang), "edit_m_" + m.Name,
                (Func<Task>)(() => PlaceOrReplaceMotionAsync(m.Name)))).ToList()));
        }
        EditPalette.Children.Add(new Label { Text = Str.Edit_Expression, FontSize = 10, Opacity = .7 });
        EditPalette.Children.Add(ButtonGrid(SceneEdit.PlaceableExprs.Select(x => (SceneEdit.ExprDisplay.GetValueOrDefault(x, x), "edit_e_" + x,
            (Func<Task>)(() => PlaceOrReplaceExprAsync(x)))).ToList()));
    }
}
