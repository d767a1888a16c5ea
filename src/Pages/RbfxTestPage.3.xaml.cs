/*
 * Code-behind for the rbfx test page: the constructor builds the controls declared in the XAML.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using NorroRia.Rbfx;
 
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
}
