/*
 * Stands in for CommunityToolkit.Maui.Views.MediaSource: where a media element's media comes from,
 * a file or a URI. A string in XAML becomes a file source when it is a rooted path or a file:
 * URI, and a URI source otherwise.
 */
using System.ComponentModel;
using System.Globalization;

namespace CommunityToolkit.Maui.Views;

/// <summary>Where a media element's media comes from.</summary>
[TypeConverter(typeof(MediaSourceConverter))]
public abstract class MediaSource
{
    public static MediaSource FromFile(string? path) => new FileMediaSource { Path = path };

    public static MediaSource FromUri(Uri? uri) => new UriMediaSource { Uri = uri };
}

/// <summary>Media from a file on disk.</summary>
public sealed class FileMediaSource : MediaSource
{
    public string? Path { get; init; }

    public override string ToString() => "File: " + Path;
}

/// <summary>Media from a URI.</summary>
public sealed class UriMediaSource : MediaSource
{
    public Uri? Uri { get; init; }

    public override string ToString() => "Uri: " + Uri;
}

/// <summary>Turns the string XAML gives into a media source.</summary>
public sealed class MediaSourceConverter : TypeConverter
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        var text = value as string;
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (System.IO.Path.IsPathRooted(text)) return MediaSource.FromFile(text);
        return Uri.TryCreate(text, UriKind.Absolute, out var uri)
            ? uri.IsFile ? MediaSource.FromFile(uri.LocalPath) : MediaSource.FromUri(uri)
            : MediaSource.FromFile(text);
    }
}
