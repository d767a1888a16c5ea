/*
 * Code-behind for the rbfx test page: the constructor builds the controls declared in the XAML,
 * and the constant supplies the body mesh label's starting text.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using NorroRia.Rbfx;
using NorroRia.Vrm;
 
namespace NorroRia.Pages;
 
/// <summary>
/// rbfx 静的ライブラリ呼び出しテスト用画面。
/// </summary>
public partial class RbfxTestPage : ContentPage
{
    public RbfxTestPage()
    {
        InitializeComponent();
    }
 
    /// <summary>
    /// BlendConverter のデフォルト BodyMesh サブフォルダ名（未推論の場合の表示用）。
    /// </summary>
    private const string BlendDerivedMdlFallbackFolderName = "Normal";
}
