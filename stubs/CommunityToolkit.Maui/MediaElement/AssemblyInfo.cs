/*
 * Stands in for CommunityToolkit.Maui.MediaElement's XAML namespace mapping: the toolkit's XAML
 * namespace reaches MediaElement and MediaSource.
 */
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Views")]
