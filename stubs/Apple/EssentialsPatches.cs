/*
 * Stands in for the Apple implementations of the MAUI Essentials members that have no default to
 * swap: Permissions and FilePickerFileType. On plain net10.0 their bodies throw, so the host
 * replaces those bodies at launch with Lib.Harmony (x64 and arm64). What they answer here:
 * every permission check and request (Microphone, Camera and the rest) answers Granted, as on a
 * device whose user allowed it, and no rationale is to be shown; the picker's file types
 * (Images, Png, Jpeg, Videos, Pdf) are the platform's uniform type identifiers on iOS and
 * Mac Catalyst, as the iOS layer gives them (public.image, public.png, public.jpeg,
 * public.movie, com.adobe.pdf).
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
