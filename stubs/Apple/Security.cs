/*
 * Stands in for Apple's keychain (Security namespace): generic-password items kept, by service
 * and account, in one JSON file (mode 600) under the app data folder, as a login keychain would
 * keep them for this user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Foundation;

namespace Security;

public enum SecKind
{
    GenericPassword,
    InternetPassword,
}

public enum SecAccessible
{
    Invalid,
    WhenUnlocked,
    AfterFirstUnlock,
    WhenUnlockedThisDeviceOnly,
    AfterFirstUnlockThisDeviceOnly,
}

public enum SecStatusCode
{
    Success = 0,
    Param = -50,
    DuplicateItem = -25299,
    ItemNotFound = -25300,
    IO = -36,
}

public class SecRecord
{
    public SecRecord(SecKind kind) => Kind = kind;

    public SecKind Kind { get; }
    public string? Service { get; set; }
    public string? Account { get; set; }
    public string? Label { get; set; }
    public NSData? ValueData { get; set; }
    public bool UseDataProtectionKeychain { get; set; }
    public SecAccessible Accessible { get; set; }
}

public static class SecKeyChain
{
    static readonly object Gate = new();

    static string FilePath => Path.Combine(AppleFolders.AppData, "Keychain", "items.json");

    /// <summary>
    /// Items are keyed by kind, service and account alone, so a query must give the same service
    /// and account as the stored item: a null service or account matches only items stored with
    /// null. The real keychain treats an attribute left out of a query as matching any item. Label
    /// and accessibility are never stored.
    /// </summary>
    static string Key(SecRecord r) => $"{r.Kind}\n{r.Service}\n{r.Account}";

    static Dictionary<string, string> Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (JsonException) { return new(); }
    }

    static SecStatusCode Save(Dictionary<string, string> items)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, "");
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(items));
            return SecStatusCode.Success;
        }
        catch (IOException) { return SecStatusCode.IO; }
        catch (UnauthorizedAccessException) { return SecStatusCode.IO; }
    }

    public static SecStatusCode Add(SecRecord record)
    {
        if (record.ValueData is null) return SecStatusCode.Param;
        lock (Gate)
        {
            var items = Load();
            if (items.ContainsKey(Key(record))) return SecStatusCode.DuplicateItem;
            items[Key(record)] = Convert.ToBase64String(record.ValueData.ToArray());
            return Save(items);
        }
    }

    /// <summary>
    /// This stub ignores wantPersistentReference and always returns the stored data, while Apple
    /// returns a persistent reference to the item when it is true.
    /// </summary>
    public static NSData? QueryAsData(SecRecord query, bool wantPersistentReference, out SecStatusCode status)
    {
        lock (Gate)
        {
            if (Load().TryGetValue(Key(query), out var value))
            {
                status = SecStatusCode.Success;
                return new NSData(Convert.FromBase64String(value));
            }
        }
        status = SecStatusCode.ItemNotFound;
        return null;
    }

    public static SecStatusCode Remove(SecRecord record)
    {
        lock (Gate)
        {
            var items = Load();
            return items.Remove(Key(record)) ? Save(items) : SecStatusCode.ItemNotFound;
        }
    }
}
