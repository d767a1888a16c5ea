/*
 * Stands in for the Apple implementations of the MAUI Essentials members that have no default to
 * swap: Permissions and FilePickerFileType; and for the Apple runtime's OS version checks,
 * OperatingSystem.IsIOSVersionAtLeast and IsMacCatalystVersionAtLeast. On plain net10.0 the
 * Essentials bodies throw and the version checks answer false, so the host replaces those bodies
 * at launch with Lib.Harmony (x64 and arm64). What they answer here:
 * every permission check and request (Microphone, Camera and the rest) answers Granted, as on a
 * device whose user allowed it, and no rationale is to be shown; the picker's file types
 * (Images, Png, Jpeg, Videos, Pdf) are the platform's uniform type identifiers on iOS and
 * Mac Catalyst, as the iOS layer gives them (public.image, public.png, public.jpeg,
 * public.movie, com.adobe.pdf); both version checks answer as the Mac Catalyst device the host
 * stands for, whose OS is 26.0 (true for 26.0 and below, false above), as Mac Catalyst answers
 * both. IsIOS() and IsMacCatalyst() themselves are not patched: they answer false here.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using HarmonyLib;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Microsoft.Maui;

static class EssentialsPatches
{
    static bool _installed;

    /// <summary>The uniform type identifiers of each of FilePickerFileType's platform members.</summary>
    static readonly Dictionary<string, string[]> FileTypes = new()
    {
        ["PlatformImageFileType"] = new[] { "public.image" },
        ["PlatformPngFileType"] = new[] { "public.png" },
        ["PlatformJpegFileType"] = new[] { "public.jpeg" },
        ["PlatformVideoFileType"] = new[] { "public.movie", "public.video" },
        ["PlatformPdfFileType"] = new[] { "com.adobe.pdf" },
    };

    /// <summary>The OS version of the device the host stands for.</summary>
    static readonly (int, int, int) OsVersion = (26, 0, 0);

    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        var harmony = new Harmony("apple.host.essentials");
        var permission = typeof(Permissions.BasePlatformPermission);
        foreach (var name in new[] { nameof(Permissions.BasePermission.CheckStatusAsync), nameof(Permissions.BasePermission.RequestAsync) })
            harmony.Patch(permission.GetMethod(name, BindingFlags.Instance | BindingFlags.Public, System.Type.EmptyTypes)!, prefix: new HarmonyMethod(typeof(EssentialsPatches), nameof(Granted)));
        harmony.Patch(permission.GetMethod(nameof(Permissions.BasePermission.ShouldShowRationale), BindingFlags.Instance | BindingFlags.Public)!, prefix: new HarmonyMethod(typeof(EssentialsPatches), nameof(NoRationale)));
        harmony.Patch(permission.GetMethod(nameof(Permissions.BasePermission.EnsureDeclared), BindingFlags.Instance | BindingFlags.Public)!, prefix: new HarmonyMethod(typeof(EssentialsPatches), nameof(Declared)));
        foreach (var name in FileTypes.Keys)
            harmony.Patch(typeof(FilePickerFileType).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!, prefix: new HarmonyMethod(typeof(EssentialsPatches), nameof(PlatformFileType)));
        foreach (var name in new[] { nameof(System.OperatingSystem.IsIOSVersionAtLeast), nameof(System.OperatingSystem.IsMacCatalystVersionAtLeast) })
            harmony.Patch(typeof(System.OperatingSystem).GetMethod(name, new[] { typeof(int), typeof(int), typeof(int) })!, prefix: new HarmonyMethod(typeof(EssentialsPatches), nameof(VersionAtLeast)));
    }

    static bool VersionAtLeast(int major, int minor, int build, ref bool __result)
    {
        __result = (major, minor, build).CompareTo(OsVersion) <= 0;
        return false;
    }

    static bool Granted(Permissions.BasePermission __instance, MethodBase __originalMethod, ref Task<PermissionStatus> __result)
    {
        AppleEssentials.Record($"permission {__instance.GetType().Name} ({__originalMethod.Name}) → {PermissionStatus.Granted}");
        __result = Task.FromResult(PermissionStatus.Granted);
        return false;
    }

    static bool NoRationale(ref bool __result)
    {
        __result = false;
        return false;
    }

    static bool Declared() => false;

    static bool PlatformFileType(MethodBase __originalMethod, ref FilePickerFileType __result)
    {
        var types = FileTypes[__originalMethod.Name];
        __result = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
        {
            [DevicePlatform.iOS] = types,
            [DevicePlatform.MacCatalyst] = types,
        });
        return false;
    }
}
