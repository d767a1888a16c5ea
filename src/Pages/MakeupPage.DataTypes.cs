/*
 * Nested data types for the makeup page: brightness and colour
 * readings for a face region, hash fingerprints of saved output, the actor to style, part
 * definitions and a collar texture placement. Each is an immutable record or readonly struct, and
 * none calls another.
 */
using NorroRia.Rbfx;
using NorroRia.Services;
using NorroRia.Ui;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;

#nullable enable

namespace NorroRia.Pages;

public partial class MakeupPage : RbfxHostPage, IChromePage
{
    private readonly record struct FaceStats(
        double Luma, double Top, double Bottom, double Left, double Right,
        double R, double G, double B, int Pixels)
    {
        public double RedOverBlue
        {
            get
            {
                // The negated test also catches NaN, so a near-zero or NaN blue value gives 0
                // instead of an infinite or NaN ratio.
                if (!(this.B > 0.000001))
                    return 0;
                return this.R / this.B;
            }
        }

        public override string ToString() => $"明るさ {this.Luma:0.0}・上 {this.Top:0.0}／下 {this.Bottom:0.0}・左 {this.Left:0.0}／右 {this.Right:0.0}・R {this.R:0.0} G {this.G:0.0} B {this.B:0.0}（R÷B {this.RedOverBlue:0.000}）・{this.Pixels} 画素";
    }

    private sealed record SavedPrint(string SettingSha, string FilesSha, int Files, string TextureSha)
    {
        /// <summary>
        /// Each hash must hold at least 12 characters, or the range slice throws.
        /// </summary>
        public string Describe => $"設定 {this.SettingSha[..12]}・保存のファイル {this.FilesSha[..12]}（{this.Files} 個）・貼った絵 {this.TextureSha[..12]}";
    }

    public sealed record ActorTarget(string Name, string BodyId, string FaceId, string MakeupId, string? Wig = null, string? HairColor = null)
    {
        /// <summary>
        /// Stands for the actor until OnAppearing picks the real one: no name, body, face or makeup.
        /// </summary>
        internal static readonly ActorTarget Mock = new("", "", "", "");
    }

    /// <summary>
    /// Name is a delegate, so the label is produced on each call rather than stored.
    /// </summary>
    private sealed record PartDef(string Type, Func<string> Name, bool HasColor, bool HasFeather, double FeatherMax);

    private sealed record Collar(float[] Uv, string TexturePath, string Summary);
}
