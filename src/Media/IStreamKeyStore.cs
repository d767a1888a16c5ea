/*
 * Declares a store for a single stream key that can be checked, read, replaced or cleared; Set
 * reports success as a bool.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using NorroRia.Storage;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using NorroRia.Motion;
using System.IO.Compression;

namespace NorroRia.Media;

public interface IStreamKeyStore
{
    bool Has();
    string Get();
    bool Set(string key);
    void Clear();
}
