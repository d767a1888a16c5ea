/*
 * Stands in for CoreGraphics' PDF documents (CoreGraphics namespace), handing the work to PDFium
 * through Docnet.Core: page count and page size come from PDFium, and pages are rendered by it.
 * PDFium gives pages already turned by their /Rotate, so every page here reports a rotation of 0
 * and a crop box of its shown size, in PDF units.
 */
using System;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using Foundation;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace CoreGraphics;

public enum CGPDFBox
{
    Media,
    Crop,
    Bleed,
    Trim,
    Art,
}

public class CGPDFDocument : NSObject
{
    readonly string _path;
    readonly int _pages;

    CGPDFDocument(string path, int pages)
    {
        _path = path;
        _pages = pages;
    }

    /// <summary>Null for a file PDFium can't open (missing, broken, no PDF, or locked by a password).</summary>
    public static CGPDFDocument? FromFile(string path)
    {
        try
        {
            lock (DocLib.Instance)
            {
                using var reader = DocLib.Instance.GetDocReader(path, new PageDimensions(1.0));
                return new CGPDFDocument(path, reader.GetPageCount());
            }
        }
        catch (Exception e) when (e is Docnet.Core.Exceptions.DocnetException or System.IO.IOException or ArgumentException)
        {
            return null;
        }
    }

    public bool IsEncrypted => false;
    public bool IsUnlocked => true;
    public nint Pages => _pages;

    /// <summary>The page of that 1-based number, or null past the ends.</summary>
    public CGPDFPage? GetPage(nint page)
    {
        if (page < 1 || page > _pages) return null;
        lock (DocLib.Instance)
        {
            using var reader = DocLib.Instance.GetDocReader(_path, new PageDimensions(1.0));
            using var pr = reader.GetPageReader((int)page - 1);
            return new CGPDFPage(_path, (int)page - 1, pr.GetPageWidth(), pr.GetPageHeight());
        }
    }
}

public class CGPDFPage : NSObject
{
    readonly string _path;
    readonly int _index;
    readonly int _width, _height;

    internal CGPDFPage(string path, int index, int width, int height)
    {
        _path = path;
        _index = index;
        _width = width;
        _height = height;
    }

    public nint RotationAngle => 0;

    public CGRect GetBoxRect(CGPDFBox box) => new(0, 0, _width, _height);

    /// <summary>The page drawn upright at w×h pixels, straight RGBA.</summary>
    internal Image<Rgba32> Render(int w, int h)
    {
        byte[] bgra;
        int rw, rh;
        lock (DocLib.Instance)
        {
            var scale = Math.Max(w / (double)Math.Max(1, _width), h / (double)Math.Max(1, _height));
            using var reader = DocLib.Instance.GetDocReader(_path, new PageDimensions(scale));
            using var pr = reader.GetPageReader(_index);
            bgra = pr.GetImage();
            rw = pr.GetPageWidth();
            rh = pr.GetPageHeight();
        }
        var image = Image.LoadPixelData<Bgra32>(bgra, rw, rh).CloneAs<Rgba32>();
        if (rw != w || rh != h) image.Mutate(c => c.Resize(w, h));
        return image;
    }
}
