/*
 * Controls the makeup page's scene light and runs the page's self-checks. A LightLook held in
 * _light is clamped by SetLight and read by the renderer overrides: RbfxLightColor turns its
 * Kelvin value into an RGB tint, and RbfxLightPosition places the light relative to the camera's
 * direction from the target. The light panel is a tab, opened and closed by a button that
 * remembers which tab it replaced; the slider-row and text helpers build and label its controls.
 * The check routines look for overflowing or overlapping panel controls, average the face
 * brightness in a 3D screenshot, and hash the saved setting, its files and the face texture.
 * Internal properties expose page state to these checks.
 */
using System.Security.Cryptography;
using System.Text;
using NorroRia.Diagnostics;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using Microsoft.Maui.Controls.Shapes;
using RbfxMauiHost.Native;
using SixLabors.ImageSharp.PixelFormats;

namespace NorroRia.Pages;

public partial class MakeupPage : RbfxHostPage, IChromePage {
    /// <summary>
    /// Recomputed on every read from the current _light, so a SetLight or reset changes the tint
    /// the next time the renderer asks.
    /// </summary>
    protected override (float, float, float) RbfxLightColor => KelvinToRgb(_light.Kelvin);

    /// <summary>
    /// Finds the camera's elevation and azimuth as seen from the target, adds the user's height and
    /// side offsets, and puts the light at that angle, dist * LightDistanceScale away. Example:
    /// camera at target + (0, 0, -d) gives elevation 0 and azimuth atan2(0, d) = 0; with zero
    /// offsets the light ends up at target + (0, 0, -radius), on the camera's side.
    /// </summary>
    private protected override RbfxVector3 RbfxLightPosition(RbfxVector3 cam, RbfxVector3 target) {
        const float DegToRad = 0.017453292f;
        float dx = cam.X - target.X;
        float dy = cam.Y - target.Y;
        float dz = cam.Z - target.Z;
        float dist = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        // When the camera sits on the target, the angles are undefined, so the base placement is
        // used.
        if (dist < 0.0001f) {
            return base.RbfxLightPosition(cam, target);
        }
        // 高さは ±85° で止める
        float elevation = Math.Clamp(MathF.Atan2(dy, MathF.Sqrt(dx * dx + dz * dz)) + _light.HeightDeg * DegToRad, -1.4835298f, 1.4835298f);
        // Uses -dz so that azimuth 0 means a camera on the -Z side of the target, which matches
        // the minus sign in the Z term below.
        float azimuth = MathF.Atan2(dx, -dz) + _light.SideDeg * DegToRad;
        float radius = dist * LightDistanceScale;
        return new RbfxVector3(
            target.X + radius * MathF.Cos(elevation) * MathF.Sin(azimuth),
            target.Y + radius * MathF.Sin(elevation),
            target.Z - radius * MathF.Cos(elevation) * MathF.Cos(azimuth));
    }

    /// <summary>
    /// Divides the blackbody colour by the colour at LightKelvinWhite, channel by channel, so that
    /// temperature maps to pure white. Warmer or cooler values tint the light and are clamped to
    /// 0–1.
    /// </summary>
    internal static (float, float, float) KelvinToRgb(float kelvin) {
        // Within half a kelvin of white, it returns exact (1, 1, 1) instead of a ratio that
        // rounding could pull slightly off 1.
        if (MathF.Abs(kelvin - LightKelvinWhite) < 0.5f) {
            return (1f, 1f, 1f);
        }
        var color = BlackbodyRgb(kelvin);
        var white = BlackbodyRgb(LightKelvinWhite);
        return (Math.Clamp(color.Item1 / white.Item1, 0f, 1f),
                Math.Clamp(color.Item2 / white.Item2, 0f, 1f),
                Math.Clamp(color.Item3 / white.Item3, 0f, 1f));
    }

    /// <summary>
    /// Clamps every field to its slider range before storing it. The brightness cap of 2 is written
    /// here rather than taken from a constant. The camera-following light is refreshed afterwards
    /// so the change shows at once.
    /// </summary>
    internal void SetLight(LightLook look) {
        look.Brightness = Math.Clamp(look.Brightness, LightBrightnessMin, 2f);
        look.HeightDeg = Math.Clamp(look.HeightDeg, LightHeightMinDeg, LightHeightMaxDeg);
        look.SideDeg = Math.Clamp(look.SideDeg, -LightSideMaxDeg, LightSideMaxDeg);
        look.Kelvin = Math.Clamp(look.Kelvin, LightKelvinMin, LightKelvinMax);
        _light = look;
        RefreshCameraFollowLight();
    }

    /// <summary>
    /// Restores the default look and refreshes the panel controls through _lightRefresh, which is
    /// skipped while that callback is null. If the light tab is showing, it switches back to the
    /// tab that was open before it.
    /// </summary>
    private void ResetLightOnOpen() {
        _light = LightLook.Default;
        _lightRefresh?.Invoke();
        if (_tab == LightTabId) {
            ShowTab(_tabBeforeLight);
        }
    }

    private Microsoft.Maui.Controls.Button BuildLightButton() {
        _lightButton = SmallButton(Str.Makeup_Light, "makeup_light", (_, _) => ToggleLightPanel());
        return _lightButton;
    }

    /// <summary>
    /// Stores the current tab only when opening the panel, so closing it returns to that tab rather
    /// than to the light tab.
    /// </summary>
    private void ToggleLightPanel() {
        if (_tab == LightTabId) {
            ShowTab(_tabBeforeLight);
            return;
        }
        _tabBeforeLight = _tab;
        ShowTab(LightTabId);
        Console.WriteLine("[MakeupPage] 照明の欄を開いた");
    }

    /// <summary>
    /// Needs _lightButton to exist already, so BuildLightButton must run first. An open panel is
    /// shown with bold text and a 2-unit accent border.
    /// </summary>
    private void MarkLightButton() {
        bool open = _tab == LightTabId;
        _lightButton.FontAttributes = open ? FontAttributes.Bold : FontAttributes.None;
        _lightButton.BorderColor = open ? Theme.Accent : Microsoft.Maui.Graphics.Colors.Transparent;
        _lightButton.BorderWidth = open ? 2 : 0;
    }

    /// <summary>
    /// Rounds to whole degrees, so anything that rounds to 0 (for example 0.4 or -0.4) reads as
    /// level. Example: -12.6 rounds to -13 and becomes Below(13).
    /// </summary>
    internal static string HeightText(float deg) {
        float rounded = MathF.Round(deg);
        if (rounded == 0f) {
            return Str.Makeup_LightHeightLevel;
        }
        return rounded > 0f
            ? Str.Makeup_LightHeightAbove(MathF.Round(deg))
            : Str.Makeup_LightHeightBelow(MathF.Round(-deg));
    }

    /// <summary>
    /// Uses the same rounding as HeightText: a value that rounds to zero reads as front, positive
    /// values read as right and negative values as left, shown by their size.
    /// </summary>
    internal static string SideText(float deg) {
        float rounded = MathF.Round(deg);
        if (rounded == 0f) {
            return Str.Makeup_LightSideFront;
        }
        return rounded > 0f
            ? Str.Makeup_LightSideRight(MathF.Round(deg))
            : Str.Makeup_LightSideLeft(MathF.Round(-deg));
    }

    /// <summary>
    /// 5000 K and 7800 K themselves count as white; only values strictly outside that band read as
    /// warm or cool.
    /// </summary>
    internal static string KelvinText(float k) {
        if (k < 5000f) {
            return Str.Makeup_LightKelvinWarm(k);
        }
        if (k > 7800f) {
            return Str.Makeup_LightKelvinCool(k);
        }
        return Str.Makeup_LightKelvinWhite(k);
    }

    /// <summary>
    /// Builds a four-column row: a 104-wide caption holding the name and a value label, the
    /// left-end label, a slider that fills the remaining width, and the right-end label. The slider
    /// and value label are returned so the caller can set the value and update the text.
    /// </summary>
    private static (Microsoft.Maui.Controls.View row, Microsoft.Maui.Controls.Slider slider, Microsoft.Maui.Controls.Label valueText) LightSliderRow(string name, double min, double max, string id, string leftEnd, string rightEnd) {
        var valueText = new Microsoft.Maui.Controls.Label {
            FontSize = 11,
            TextColor = Theme.Muted,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        var caption = new Microsoft.Maui.Controls.VerticalStackLayout {
            Spacing = 0,
            WidthRequest = 104,
            VerticalOptions = LayoutOptions.Center,
        };
        caption.Children.Add(new Microsoft.Maui.Controls.Label { Text = name, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap });
        caption.Children.Add(valueText);

        var slider = new Microsoft.Maui.Controls.Slider {
            Minimum = min,
            Maximum = max,
            AutomationId = id,
            MinimumHeightRequest = 40,
            VerticalOptions = LayoutOptions.Center,
        };

        var row = new Microsoft.Maui.Controls.Grid {
            ColumnDefinitions = {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 6,
            MinimumHeightRequest = 44,
        };
        row.Add(caption, 0, 0);
        row.Add(new Microsoft.Maui.Controls.Label {
            Text = leftEnd,
            FontSize = 11,
            TextColor = Theme.Muted,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.NoWrap,
        }, 1, 0);
        row.Add(slider, 2, 0);
        row.Add(new Microsoft.Maui.Controls.Label {
            Text = rightEnd,
            FontSize = 11,
            TextColor = Theme.Muted,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.NoWrap,
        }, 3, 0);
        return (row, slider, valueText);
    }

    /// <summary>
    /// Adds to the static fail count and logs the message; LOk below does the same for passes.
    /// </summary>
    private static void LNg(string m) {
        _lightNg++;
        CLog("[MakeupLight] NG " + m);
    }

    private static void LOk(string m) {
        _lightOk++;
        CLog("[MakeupLight] OK " + m);
    }

    private static string Describe(LightLook l) =>
        $"明るさ ×{l.Brightness:0.00}・高さ {l.HeightDeg:0.0}°・左右 {l.SideDeg:0}°・{l.Kelvin:0}K";

    /// <summary>
    /// Counts three kinds of layout fault, each with a 1-unit tolerance: tab content children wider
    /// than, or outside, the scroll area's inner width; visible bottom-bar items overlapping their
    /// left neighbour after sorting by X; and the last bar item passing the bar's right edge. The
    /// reset button's position is only logged and never counted as a fault.
    /// </summary>
    private void CheckInside() {
        int problems = 0;
        double innerWidth = _tabScroll.Width - _tabScroll.Padding.HorizontalThickness;

        if (_tabScroll.Content is Microsoft.Maui.Controls.Layout content) {
            foreach (var child in content.Children.OfType<Microsoft.Maui.Controls.View>()) {
                if (child.Width > innerWidth + 1 || child.X < -1 || child.X + child.Width > innerWidth + 1) {
                    problems++;
                    CLog($"[MakeupLight] NG はみ出し：{child.GetType().Name} x {child.X:0} 幅 {child.Width:0}（欄の幅 {innerWidth:0}）");
                }
            }
        }

        static string NameOf(Microsoft.Maui.Controls.View v) => (v as Microsoft.Maui.Controls.Button)?.Text ?? v.GetType().Name;

        var barItems = _viewBar.Children
            .OfType<Microsoft.Maui.Controls.View>()
            .Where(v => v.IsVisible && v.Width > 0)
            .OrderBy(v => v.X)
            .ToList();

        for (int i = 1; i < barItems.Count; i++) {
            var prev = barItems[i - 1];
            var cur = barItems[i];
            // Example: an item at X 0 with width 80 ends at 80. A following item at X 79.5 passes
            // the check (79.5 is not below 79), but one at X 78 is counted as an overlap.
            if (cur.X < prev.X + prev.Width - 1) {
                problems++;
                CLog("[MakeupLight] NG 3D の下の行が重なる：" + NameOf(prev) + " と " + NameOf(cur));
            }
        }

        if (barItems.Count > 0) {
            var last = barItems[barItems.Count - 1];
            double right = last.X + last.Width;
            if (right > _viewBar.Width + 1) {
                problems++;
                CLog($"[MakeupLight] NG 3D の下の行が右にはみ出す（{right:0}＞{_viewBar.Width:0}）");
            }
        }

        var reset = LightResetButton;
        if (reset != null) {
            double bottom = 0;
            // Adds up the Y offsets of every ancestor up to _tabScroll, which gives the button's
            // top inside the scroll content; its height is then added to get the bottom edge.
            for (Microsoft.Maui.Controls.Element e = reset; e != null && e != _tabScroll; e = e.Parent) {
                if (e is VisualElement ve) {
                    bottom += ve.Y;
                }
            }
            bottom += reset.Height;
            double visible = _tabScroll.Height - _tabScroll.Padding.VerticalThickness;
            CLog($"[MakeupLight] 「元に戻す」の下端 {bottom:0}・欄の見える高さ {visible:0} → {(bottom <= visible + 1 ? "スクロールせずに全部見える" : "スクロールが要る")}");
        }

        string summary = string.Join("・", barItems.Select(v => v is Microsoft.Maui.Controls.Button b
            ? $"{b.Text} {b.Width:0}"
            : $"知らせ {v.Width:0}"));

        if (problems == 0) {
            LOk($"はみ出し・重なり 0（欄の幅 {innerWidth:0}・3D の下の行 {_viewBar.Width:0}×{_viewBar.Height:0}：{summary}）");
            return;
        }
        LNg($"はみ出し・重なり {problems}（3D の下の行：{summary}）");
    }

    /// <summary>
    /// Waits 100 ms before capturing the screenshot, then loads it on a worker thread. It returns
    /// null when no screenshot file appears or when the image cannot be read.
    /// </summary>
    private async Task<FaceStats?> MeasureAsync(string name) {
        await Task.Delay(100);
        Shot3D(name);
        string path = System.IO.Path.Combine(_shots, name + "_3d.png");
        if (!File.Exists(path)) {
            return null;
        }
        try {
            return await Task.Run(() => FaceStatsOf(path));
        } catch (Exception e) {
            CLog("[MakeupLight] 数えられない " + name + "：" + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Reads only a central box, from 35–65% of the width and 30–80% of the height. Example: a
    /// 1000×800 image gives x 350–649, y 240–639 and midlines xm 500, ym 440.
    /// </summary>
    private static FaceStats FaceStatsOf(string path) {
        using var image = SixLabors.ImageSharp.Image.Load<Rgba32>(path);
        int x0 = (int)(image.Width * 0.35);
        int x1 = (int)(image.Width * 0.65);
        int y0 = (int)(image.Height * 0.3);
        int y1 = (int)(image.Height * 0.8);
        int xm = (x0 + x1) / 2;
        int ym = (y0 + y1) / 2;
        double bgR = 0.24 * 255, bgG = 0.25 * 255, bgB = 0.28 * 255;

        double sum = 0, top = 0, bot = 0, left = 0, right = 0;
        double r = 0, g = 0, b = 0;
        int n = 0, nt = 0, nb = 0, nl = 0, nr = 0;

        image.ProcessPixelRows(acc => {
            for (int y = y0; y < y1; y++) {
                Span<Rgba32> rowSpan = acc.GetRowSpan(y);
                for (int x = x0; x < x1; x++) {
                    Rgba32 p = rowSpan[x];
                    // Skips pixels whose summed channel distance from bgR, bgG and bgB is under
                    // 24, so only the remaining pixels are averaged.
                    if (Math.Abs(p.R - bgR) + Math.Abs(p.G - bgG) + Math.Abs(p.B - bgB) < 24) {
                        continue;
                    }
                    // Rec. 709 luma weights applied to 0–255 channel values, so the luma also
                    // falls between 0 and 255.
                    double lum = 0.2126 * p.R + 0.7152 * p.G + 0.0722 * p.B;
                    sum += lum;
                    r += p.R;
                    g += p.G;
                    b += p.B;
                    n++;
                    if (y < ym) {
                        top += lum;
                        nt++;
                    } else {
                        bot += lum;
                        nb++;
                    }
                    if (x < xm) {
                        left += lum;
                        nl++;
                    } else {
                        right += lum;
                        nr++;
                    }
                }
            }
        });

        // The pixel count is returned as well, and any region with no counted pixels averages to 0
        // instead of dividing by zero.
        return new FaceStats(Avg(sum, n), Avg(top, nt), Avg(bot, nb), Avg(left, nl), Avg(right, nr), Avg(r, n), Avg(g, n), Avg(b, n), n);

        static double Avg(double s, int count) => count <= 0 ? 0 : s / count;
    }

    /// <summary>
    /// Produces three fingerprints: one for the setting's JSON, one for every file in the stored
    /// setting's folder, and one for the last applied face texture.
    /// </summary>
    private SavedPrint SavedFingerprint() {
        static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

        string settingHash = Sha(Encoding.UTF8.GetBytes(MakeupSettingIo.ToJson(_setting)));
        using var filesHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        int fileCount = 0;
        var entry = MakeupSettingStore.List().FirstOrDefault(s => s.SettingId == _setting.SettingId);
        if (entry != null && Directory.Exists(entry.DirectoryPath)) {
            // Sorts files by ordinal path so the hash does not depend on enumeration order. Each
            // file's relative path is hashed along with its bytes, so renaming a file also changes
            // the result.
            foreach (string file in Directory.EnumerateFiles(entry.DirectoryPath, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
                filesHash.AppendData(Encoding.UTF8.GetBytes(System.IO.Path.GetRelativePath(entry.DirectoryPath, file)));
                filesHash.AppendData(File.ReadAllBytes(file));
                fileCount++;
            }
        }
        string texture = _lastAppliedFaceTexture;
        // If there is no texture file, a fixed placeholder text is used instead of a hash.
        string textureHash = texture != null && File.Exists(texture)
            ? Sha(File.ReadAllBytes(texture))
            : "（無し）" + new string('-', 12);
        return new SavedPrint(settingHash, Convert.ToHexString(filesHash.GetHashAndReset()), fileCount, textureHash);
    }

    internal static ActorTarget PendingActor { get; set; }

    /// <summary>
    /// Reads and clears the value, so a second call returns null until a new value is stored.
    /// </summary>
    internal static string? TakeSaved() {
        string saved = _savedForTailor;
        _savedForTailor = null;
        return saved;
    }

    internal static MakeupPage Instance { get; private set; }

    /// <summary>
    /// Exposes the save button as the page's top action.
    /// </summary>
    public Microsoft.Maui.Controls.View TopAction => _saveButton;

    // ===== 点検から見る =====
    internal bool PreparedForCheck => _prepared;
    internal bool DirtyForCheck => _dirty;
    internal MakeupSetting SettingForCheck => _setting;
    internal string TabForCheck => _tab;
    internal void ShowTabForCheckByName(string id) => ShowTab(id);
    internal System.Collections.Generic.IReadOnlyDictionary<string, Microsoft.Maui.Controls.Button> TabButtonsForCheck => _tabButtons;
    internal Microsoft.Maui.Controls.View? TabViewForCheck(string id) => _tabViews.GetValueOrDefault(id);

    internal SurfaceTouch TouchForCheck => _touch;
    internal ActorTarget TargetForCheck => _target;
    internal string DisplayNameForCheck => _displayName;
    internal bool BrushOnForCheck => _brushMode;
    /// <summary>
    /// Counts the entries above zero across all stroke maps.
    /// </summary>
    internal int StrokeTexelsForCheck => _strokes.Values.Sum(m => m.Count(v => v > 0));
    internal (float yaw, float pitch, float dist) OrbitForCheck => (OrbitAngles.azimuth, OrbitAngles.elevation, OrbitDistance);
    internal string BodyIdForCheck => BodyMeshLoader.Patterns[_bodyIndex].BodyId;
    /// <summary>
    /// Null when no faces are loaded; otherwise this is the face selected by _faceIndex.
    /// </summary>
    internal string? FaceIdForCheck => _faces.Count > 0 ? _faces[_faceIndex].FaceId : null;
    internal Microsoft.Maui.Controls.View PanelForCheck => _panel;
}
