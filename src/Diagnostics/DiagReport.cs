using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace NorroRia.Diagnostics;

/// <summary>
/// Parsed crash log. One per scanned file.
/// </summary>
public sealed record DiagReport(
    string Path,
    int Severity,
    string Source,
    string Where,
    string Fingerprint,
    string Type,
    string Message,
    List<string> TopFrames);
