/*
 * Builds the home page in code, keeping each referenced control in a field and registering it by
 * name in the page's name scope.
 */
using Microsoft.Maui.Controls.Internals;
using NorroRia.Localization;

namespace NorroRia.Pages;

public partial class HomePage : ContentPage
{
    VerticalStackLayout Body = null!;
    Grid CardGrid = null!;
    VerticalStackLayout LearnRow = null!;
    Grid ContinueHead = null!;
    Label ContinueTitle = null!;
    Button ContinueAllButton = null!;
    VerticalStackLayout ContinueList = null!;
    Label ImportRowTitle = null!;
    Button ImportButton = null!;
    Label PresOpenTitle = null!;
    Grid PresButtons = null!;
    Button PresScanButton = null!;
    Button PresUrlButton = null!;
    Button PresSeenButton = null!;

    /// <summary>
    /// Reuses the page's existing name scope or attaches a new one, so it is in place before any
    /// control is registered.
    /// </summary>
    void InitializeComponent()
    {
        var scope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, scope);

        Title = Str.Shell_Home;

        Body = Named(scope, "Body", new VerticalStackLayout { Padding = new Thickness(16, 12), Spacing = 12 });

        Body.Children.Add(new Label { Text = Str.Studio_NewTitle, FontSize = 16, FontAttributes = FontAttributes.Bold });

        CardGrid = Named(scope, "CardGrid", new Grid { ColumnSpacing = 12, RowSpacing = 12 });
        Body.Children.Add(CardGrid);

        LearnRow = Named(scope, "LearnRow", new VerticalStackLayout { Spacing = 6, IsVisible = false });
        Body.Children.Add(LearnRow);

        // "Continue" header: title on the left, "Continue all" on the right.
        ContinueHead = Named(scope, "ContinueHead", new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            IsVisible = false
        });
        ContinueTitle = Named(scope, "ContinueTitle", new Label
        {
            Text = Str.Home_Continue, FontSize = 16, FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        });
        Grid.SetColumn(ContinueTitle, 0);
        ContinueHead.Children.Add(ContinueTitle);
        ContinueAllButton = Named(scope, "ContinueAllButton", new Button
        {
            Text = Str.Studio_ContinueAll, FontSize = 13, Padding = new Thickness(10, 4),
            MinimumHeightRequest = 36, AutomationId = "home_continue_all"
        });
        ContinueAllButton.Clicked += OnContinueAllClicked;
        Grid.SetColumn(ContinueAllButton, 1);
        ContinueHead.Children.Add(ContinueAllButton);
        Body.Children.Add(ContinueHead);

        ContinueList = Named(scope, "ContinueList", new VerticalStackLayout { Spacing = 8 });
        Body.Children.Add(ContinueList);

        // Import card: title + hint on the left, import button on the right.
        var importCard = new Border { Padding = new Thickness(12, 8), StrokeThickness = 1 };
        importCard.SetValue(VisualElement.BackgroundColorProperty, Res("Surface"));
        var importGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8
        };
        var importText = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(importText, 0);
        ImportRowTitle = Named(scope, "ImportRowTitle", new Label
        {
            Text = Str.Import_Row, FontSize = 14, FontAttributes = FontAttributes.Bold
        });
        importText.Children.Add(ImportRowTitle);
        var importHint = new Label { Text = Str.Import_RowHint, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap };
        importHint.SetValue(Label.TextColorProperty, Res("Muted"));
        importText.Children.Add(importHint);
        importGrid.Children.Add(importText);
        ImportButton = Named(scope, "ImportButton", new Button
        {
            Text = Str.Import_Button, MinimumHeightRequest = 44, FontSize = 14,
            Padding = new Thickness(14, 6), VerticalOptions = LayoutOptions.Center,
            AutomationId = "home_import"
        });
        ImportButton.Clicked += OnImportClicked;
        Grid.SetColumn(ImportButton, 1);
        importGrid.Children.Add(ImportButton);
        importCard.Content = importGrid;
        Body.Children.Add(importCard);

        // Presentation card: title, scan / URL buttons side by side, and the "seen" button.
        var presCard = new Border { Padding = new Thickness(12, 8), StrokeThickness = 1 };
        presCard.SetValue(VisualElement.BackgroundColorProperty, Res("Surface"));
        var presStack = new VerticalStackLayout { Spacing = 6 };
        PresOpenTitle = Named(scope, "PresOpenTitle", new Label
        {
            Text = Str.Studio_PresOpenRow, FontSize = 14, FontAttributes = FontAttributes.Bold
        });
        presStack.Children.Add(PresOpenTitle);
        PresButtons = Named(scope, "PresButtons", new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8
        });
        PresScanButton = Named(scope, "PresScanButton", new Button
        {
            Text = Str.Pres_ScanQr, MinimumHeightRequest = 44, FontSize = 14,
            Padding = new Thickness(8, 6), AutomationId = "home_pres_scan"
        });
        PresScanButton.Clicked += OnPresScanClicked;
        Grid.SetColumn(PresScanButton, 0);
        PresButtons.Children.Add(PresScanButton);
        PresUrlButton = Named(scope, "PresUrlButton", new Button
        {
            Text = Str.Home_PresUrl, MinimumHeightRequest = 44, FontSize = 14,
            Padding = new Thickness(8, 6), AutomationId = "home_pres_url"
        });
        PresUrlButton.Clicked += OnPresUrlClicked;
        Grid.SetColumn(PresUrlButton, 1);
        PresButtons.Children.Add(PresUrlButton);
        presStack.Children.Add(PresButtons);
        PresSeenButton = Named(scope, "PresSeenButton", new Button
        {
            Text = "", MinimumHeightRequest = 44, FontSize = 14,
            Padding = new Thickness(8, 6), IsVisible = false, AutomationId = "home_pres_seen"
        });
        PresSeenButton.Clicked += OnPresSeenClicked;
        presStack.Children.Add(PresSeenButton);
        presCard.Content = presStack;
        Body.Children.Add(presCard);

        Content = new ScrollView { Content = Body };
    }

    static T Named<T>(INameScope scope, string name, T element) where T : Element
    {
        scope.RegisterName(name, element);
        // Sets StyleId to the name only when none was set.
        element.StyleId ??= name;
        return element;
    }

    object? Res(string key)
    {
        // Page resources win over application resources, and a key found in neither yields null.
        if (Resources.TryGetValue(key, out var local)) return local;
        return Application.Current?.Resources.TryGetValue(key, out var app) == true ? app : null;
    }
}
