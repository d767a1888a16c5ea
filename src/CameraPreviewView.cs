/*
 * An empty content view that paints itself black, a plain dark container.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NorroRia;

public sealed class CameraPreviewView : ContentView
{
    public CameraPreviewView()
    {
        BackgroundColor = Colors.Black;
    }
}
