/*
 * A content box the page lays over its 3D view: it holds one view (a video player) and carries
 * the name of the engine node that content stands for and the zoom scale it is shown at, both
 * settable from XAML and bindable.
 */
using Microsoft.Maui.Controls;

namespace NorroRia.Controls;

public class Box2 : ContentView
{
    public static readonly BindableProperty NodeNameProperty =
        BindableProperty.Create(nameof(NodeName), typeof(string), typeof(Box2), null);

    public static readonly BindableProperty ZoomScaleProperty =
        BindableProperty.Create(nameof(ZoomScale), typeof(double), typeof(Box2), 1.0);

    /// <summary>この箱が表すエンジンの節の名前</summary>
    public string? NodeName
    {
        get => (string?)GetValue(NodeNameProperty);
        set => SetValue(NodeNameProperty, value);
    }

    /// <summary>中身を見せる倍率</summary>
    public double ZoomScale
    {
        get => (double)GetValue(ZoomScaleProperty);
        set => SetValue(ZoomScaleProperty, value);
    }
}
