/*
 * Code-behind for the rbfx test page: the constructor the shell's template uses goes through the
 * model constructor, which builds the controls declared in the XAML and hooks the engine start.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using NorroRia.PageModels;
using NorroRia.Rbfx;
 
namespace NorroRia.Pages;
 
/// <summary>
/// rbfx 静的ライブラリ呼び出しテスト用画面。
/// </summary>
public partial class RbfxTestPage : ContentPage
{
    public RbfxTestPage() : this(new RbfxTestPageModel())
    {
    }
}
