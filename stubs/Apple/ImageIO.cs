/*
 * Stands in for Apple's ImageIO (ImageIO namespace), handing decoding and encoding to ImageSharp:
 * an image source reads a file's first frame as stored (the EXIF orientation is reported, not
 * applied) and its type identifier; an image destination writes JPEG or PNG files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CoreGraphics;
using CoreImage;
using Foundation;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;

namespace ImageIO;

public class CGImageOptions
{
    public bool ShouldCache { get; set; }
}

public class CGImageDestinationOptions
{
    /// <summary>0–1; JPEG quality 1–100.</summary>
    public float? LossyCompressionQuality { get; set; }
}

public class CGImageProperties
{
    public CIImageOrientation? Orientation { get; init; }
    public int? PixelWidth { get; init; }
    public int? PixelHeight { get; init; }
}

public class CGImageSource : NSObject
{
    readonly string _path;
    readonly IImageFormat? _format;

    CGImageSource(string path, IImageFormat? format)
    {
        _path = path;
        _format = format;
    }

    /// <summary>Null when the file can't be read at all.</summary>
    public static CGImageSource? FromUrl(NSUrl url, CGImageOptions? options = null)
    {
        var path = url.Path;
        if (path is null || !File.Exists(path)) return null;
        IImageFormat? format = null;
        try { format = Image.DetectFormat(path); }
        catch (IOException) { return null; }
        return new CGImageSource(path, format);
    }

    /// <summary>The uniform type of the file, e.g. public.jpeg or public.png; null when the format is unknown.</summary>
    public string? TypeIdentifier => _format?.Name switch
    {
        null => null,
        "JPEG" => "public.jpeg",
        "PNG" => "public.png",
        "GIF" => "com.compuserve.gif",
        "BMP" => "com.microsoft.bmp",
        "TIFF" => "public.tiff",
        "Webp" => "org.webmproject.webp",
        var n => "public." + n.ToLowerInvariant(),
    };

    public CGImageProperties? GetProperties(int index, CGImageOptions? options = null)
    {
        if (index != 0 || _format is null) return null;
        try
        {
            var info = Image.Identify(_path);
            CIImageOrientation? orientation = null;
            if (info?.Metadata.ExifProfile?.GetValue(ExifTag.Orientation) is { } tag && tag.Value is >= 1 and <= 8)
                orientation = (CIImageOrientation)tag.Value;
            return new CGImageProperties { Orientation = orientation, PixelWidth = info?.Width, PixelHeight = info?.Height };
        }
        catch (Exception e) when (e is UnknownImageFormatException or InvalidImageContentException or IOException)
        {
            return null;
        }
    }

    /// <summary>The frame as stored, or null when it can't be decoded.</summary>
    public CGImage? CreateImage(int index, CGImageOptions? options = null)
    {
        if (index != 0 || _format is null) return null;
        try { return new CGImage(Image.Load<Rgba32>(_path)); }
        catch (Exception e) when (e is UnknownImageFormatException or InvalidImageContentException or IOException)
        {
            return null;
        }
    }
}

public class CGImageDestination : NSObject
{
    readonly string _path;
    readonly IImageEncoder _encoder;
    readonly List<(CGImage Image, CGImageDestinationOptions? Options)> _images = new();
    readonly int _count;

    CGImageDestination(string path, IImageEncoder encoder, int count)
    {
        _path = path;
        _encoder = encoder;
        _count = count;
    }

    /// <summary>A destination for JPEG (public.jpeg) or PNG (public.png) files; null for other types.</summary>
    public static CGImageDestination? Create(NSUrl url, string typeIdentifier, int imageCount)
    {
        IImageEncoder? encoder = typeIdentifier switch
        {
            "public.jpeg" => new JpegEncoder(),
            "public.png" => new PngEncoder(),
            _ => null,
        };
        return encoder is null || url.Path is null ? null : new CGImageDestination(url.Path, encoder, imageCount);
    }

    public void AddImage(CGImage image, CGImageDestinationOptions? options = null) => _images.Add((image, options));

    /// <summary>Writes the file; false when nothing or too much was added, or writing failed.</summary>
    public bool Close()
    {
        if (_images.Count == 0 || _images.Count > _count) return false;
        var (image, options) = _images[0];
        var encoder = _encoder is JpegEncoder && options?.LossyCompressionQuality is { } q
            ? new JpegEncoder { Quality = Math.Clamp((int)Math.Round(q * 100), 1, 100) }
            : _encoder;
        try
        {
            image.Pixels.Save(_path, encoder);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
