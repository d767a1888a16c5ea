/*
 * Shooting a still replaces the page's shared tailor look and frame and tallies the result in the
 * run's ok and ng counters. Building the visit row adds to SecAFace and then refreshes the row.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Localization;
using NorroRia.Studio;
using NorroRia.Ui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

public partial class DemoPage : global::NorroRia.Rbfx.RbfxHostPage
{
	private sealed partial class LearnStillsRun
	{
		internal async Task ShootAsync(string prefix, LearnShot s, string actor)
		{
			// A null only shoots every shot; a skipped shot changes neither counter.
			if (only != null && !only.Contains(prefix + "_" + s.Name))
			{
				return;
			}
			Page._tailor.Look = LookFor(actor);
			s.Apply(Page._tailor.Look);
			// The name "full_body" maps to a null frame; any other name passes through unchanged.
			Page._tailorFrame = s.Frame == "full_body" ? null : s.Frame;
			// A failed reopen or a null capture counts as ng and writes no file.
			if (!await Page.ReopenTailorAsync(prefix + " " + s.Name))
			{
				ng++;
				DemoPage.Log($"[LearnStills] NG {prefix}_{s.Name} を開けない");
				return;
			}
			await Task.Delay(1500);
			byte[] png = await Page.CaptureLearnStillAsync();
			if (png == null)
			{
				ng++;
				DemoPage.Log($"[LearnStills] NG {prefix}_{s.Name} を撮れない：{Page.StatusLabel.Text}");
				return;
			}
			// For example, prefix "A" and shot "smile" give A_smile.png, the same key the only
			// filter checks.
			await File.WriteAllBytesAsync(Path.Combine(dir, prefix + "_" + s.Name + ".png"), png);
			ok++;
			DemoPage.Log($"[LearnStills] OK {prefix}_{s.Name}（{actor}・{s.Frame}）{png.Length / 1024} KB");
		}
	}

	/// <summary>顔の口のボタンで開く場面：(作り方のカード, 場面)。</summary>
	internal static readonly (string, string)[] FaceVisitScenes = { ("talk", DefaultSceneId) };

	private async Task BuildFaceVisitRowAsync()
	{
		var genres = await StudioCatalog.LoadAsync();
		_faceVisitNote = new Label
		{
			Text = Str.Tailor_FaceVisitNote,
			FontSize = 15,
			TextColor = Theme.Muted,
			LineBreakMode = LineBreakMode.WordWrap,
			AutomationId = "tailor_face_visit_note",
			Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
		};
		((Layout)SecAFace).Children.Add(_faceVisitNote);
		foreach (var (card, scene) in FaceVisitScenes)
		{
			StudioCatalog.Genre genre = genres.FirstOrDefault(g => g.Id == card);
			// If the card or scene is missing from the catalogue, the label falls back to the raw
			// scene id.
			StudioCatalog.Text name = genre?.Samples.FirstOrDefault(sample => sample.Scene == scene)?.Name;
			var button = new Button
			{
				Text = Str.Tailor_FaceVisitButton(name?.Value ?? scene),
				ClassId = scene,
				AutomationId = "tailor_face_visit_" + scene,
				FontSize = 13.0,
				Padding = new Thickness(15.0, 6.0),
				MinimumHeightRequest = 44.0,
				LineBreakMode = LineBreakMode.WordWrap,
				HorizontalOptions = LayoutOptions.Start
			};
			string c = card;
			// The click handler captures these copies.
			string s = scene;
			button.Clicked += delegate
			{
				_uiTask = OpenFaceVisitFromTailorAsync(c, s);
			};
			_faceVisitButtons.Add(button);
			((Layout)SecAFace).Children.Add(button);
		}
		UpdateFaceVisitRow();
	}
}
