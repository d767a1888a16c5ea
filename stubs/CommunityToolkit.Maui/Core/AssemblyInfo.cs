/*
 * Stands in for CommunityToolkit.Maui.Core's XAML namespace mapping: the toolkit's XAML namespace
 * reaches the Core namespaces the app's XAML names.
 */
using Microsoft.Maui.Controls;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Core")]
[assembly: XmlnsDefinition("http://schemas.microsoft.com/dotnet/2022/maui/toolkit", "CommunityToolkit.Maui.Core.Primitives")]
