/*
 * The developer page behind the facialExpressionCapture route. AppShell removes that route in every
 * build, so the page is reached only by code; it names itself, says that capture is not in this
 * build, and counts the expression captures (fexp_*.json) already saved, which the Library tab
 * lists and sends.
 */
using NorroRia.PageModels;
using NorroRia.Storage;
using NorroRia.Ui;

namespace NorroRia.Pages;

public sealed class FacialExpressionCapturePage : ContentPage
{
    public FacialExpressionCapturePage()
    {
        Title = "Facial Expression Capture";
        BindingContext = new FacialExpressionCapturePageModel();
        var saved = new Label { FontSize = 13, TextColor = Theme.Muted, AutomationId = "fexp_saved" };
        Content = new VerticalStackLayout
        {
            Padding = new Thickness(FormTheme.PageMargin, 16),
            Spacing = FormTheme.StackSpacing,
            Children =
            {
                new Label { Text = "Facial Expression Capture", FontSize = 18, FontAttributes = FontAttributes.Bold },
                new Label { Text = "表情の取り込みはこの版に入っていない。", FontSize = 14, LineBreakMode = LineBreakMode.WordWrap },
                saved,
            },
        };
        Appearing += (_, _) => saved.Text = $"保存した表情：{SavedCount()} 件";
    }

    /// <summary>表情の置き場にある fexp_*.json の数。置き場が無ければ 0。</summary>
    static int SavedCount()
    {
        var dir = AppStoragePaths.FacialExpressions;
        return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "fexp_*.json").Count() : 0;
    }
}
