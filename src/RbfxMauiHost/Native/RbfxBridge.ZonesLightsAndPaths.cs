/*
 * Wraps native engine entry points for zones, lights and navigation in static methods of the
 * partial RbfxBridge class. Each method clears the shared interopError_ text, makes one native
 * call and casts that call's integer status to RbfxApiResult. Only DllNotFoundException and
 * EntryPointNotFoundException are caught, which the runtime raises when the library or a symbol
 * cannot be bound at call time; any other exception reaches the caller unchanged. Getters assign
 * their out values before the try, so every return path leaves a defined default. Engine objects
 * travel as UInt64 handles: a node handle yields a light or navigation mesh handle, and a path
 * search yields a path handle that is read point by point and then destroyed. With nullable
 * annotations disabled, string parameters carry no null annotation, so each method's own handling
 * of null is the only rule that applies.
 */
#nullable disable
using System;
using System.Text;

namespace RbfxMauiHost.Native
{
    internal static partial class RbfxBridge
    {
        /// <summary>
        /// Reads the zone's fog height scale into outScale. The status is the native return cast to
        /// RbfxApiResult, and outScale is only meaningful when that status is Ok.
        /// </summary>
        internal static RbfxApiResult ZoneGetFogHeightScale(UInt64 zoneHandle, out float outScale)
        {
            // Set before the try because the catch paths return without touching outScale. Without
            // this the method would not satisfy definite assignment, and callers would get no
            // defined value when binding fails.
            outScale = 0.0f;
            try
            {
                // Cleared on every call so interopError_ only holds text from the most recent
                // binding failure. A later successful call through any wrapper wipes an earlier
                // message, so read it straight after the failing call.
                interopError_ = string.Empty;
                // The native int is cast to RbfxApiResult without checking it against the enum's
                // members, so an unlisted status code passes through as an unnamed value.
                return (RbfxApiResult)rbfx_zone_get_fog_height_scale(zoneHandle, out outScale);
            }
            catch (DllNotFoundException ex)
            {
                // The message is kept for display, and NotImplemented lets callers tell a library
                // that could not be loaded apart from a status the engine itself returned.
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                // A library that loads but lacks this export lands here rather than in the
                // DllNotFoundException branch. Both branches return the same status, so only the
                // text in interopError_ tells the two cases apart.
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Calls the raw variant of the fog height scale getter with IntPtr.Zero as the output
        /// pointer. No value comes back and only the native side's status for a missing output
        /// argument reaches the caller.
        /// </summary>
        internal static RbfxApiResult ZoneGetFogHeightScaleNullOut(UInt64 zoneHandle)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_zone_get_fog_height_scale_raw(zoneHandle, IntPtr.Zero);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Sets the zone texture path. A null path is swapped for an empty string before the call,
        /// so the native side always receives a string object.
        /// </summary>
        internal static RbfxApiResult ZoneSetZoneTexturePath(UInt64 zoneHandle, string path)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_zone_set_zone_texture_path(zoneHandle, path ?? string.Empty);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Copies the zone texture path into the caller's buffer and returns only the status, with
        /// no decoding. The caller turns the bytes into text itself, for example the way
        /// LightGetRampTexturePath does. outPathLen is forwarded as given and is not compared with
        /// outPathBuf.Length here, so the caller must keep the two consistent.
        /// </summary>
        internal static RbfxApiResult ZoneGetZoneTexturePath(UInt64 zoneHandle, byte[] outPathBuf, int outPathLen)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_zone_get_zone_texture_path(zoneHandle, outPathBuf, outPathLen);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Passes IntPtr.Zero as the buffer while still forwarding outPathLen, so the native side
        /// receives a length with no storage behind it. The status it returns is passed back
        /// unchanged.
        /// </summary>
        internal static RbfxApiResult ZoneGetZoneTexturePathNullOut(UInt64 zoneHandle, int outPathLen)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_zone_get_zone_texture_path_raw(zoneHandle, IntPtr.Zero, outPathLen);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Forwards enable as a raw int. Unlike ZoneSetOverrideEnabled, no bool-to-0/1 mapping
        /// happens, so any integer the caller passes reaches the native call as is.
        /// </summary>
        internal static RbfxApiResult ZoneSetAmbientGradient(UInt64 zoneHandle, int enable)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_zone_set_ambient_gradient(zoneHandle, enable);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Returns the ambient gradient flag as the raw int the native side wrote, leaving the
        /// caller to decide what counts as on. outEnable stays 0 when binding fails.
        /// </summary>
        internal static RbfxApiResult ZoneGetAmbientGradient(UInt64 zoneHandle, out int outEnable)
        {
            outEnable = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_zone_get_ambient_gradient(zoneHandle, out outEnable);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Null-output probe for the ambient gradient getter. It works the same way as
        /// ZoneGetFogHeightScaleNullOut and returns only the status.
        /// </summary>
        internal static RbfxApiResult ZoneGetAmbientGradientNullOut(UInt64 zoneHandle)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_zone_get_ambient_gradient_raw(zoneHandle, IntPtr.Zero);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Maps true to 1 and false to 0 before the call, because the native entry point takes an
        /// int rather than a bool.
        /// </summary>
        internal static RbfxApiResult ZoneSetOverrideEnabled(UInt64 zoneHandle, bool enabled)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_zone_set_override_enabled(zoneHandle, enabled ? 1 : 0);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Reads the override flag as an int and converts it to a bool, with any non-zero value
        /// counting as true. For example, a raw value of 2 gives enabled = true.
        /// </summary>
        internal static RbfxApiResult ZoneGetOverrideEnabled(UInt64 zoneHandle, out bool enabled)
        {
            enabled = false;
            try
            {
                interopError_ = string.Empty;
                int raw;
                RbfxApiResult result = (RbfxApiResult)rbfx_zone_get_override_enabled(zoneHandle, out raw);
                // Runs whatever the status was, so enabled reflects raw even when result is not
                // Ok. Callers should check the returned status before trusting the flag.
                enabled = raw != 0;
                return result;
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Points zoneHandle's override at sourceZoneHandle. Both are opaque engine handles, and
        /// this method does not check that they differ or are non-zero.
        /// </summary>
        internal static RbfxApiResult ZoneSetOverrideSourceZoneHandle(UInt64 zoneHandle, UInt64 sourceZoneHandle)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_zone_set_override_source_zone_handle(zoneHandle, sourceZoneHandle);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult ZoneGetOverrideSourceZoneHandle(UInt64 zoneHandle, out UInt64 sourceZoneHandle)
        {
            // Pre-set to 0, so a binding failure yields handle 0 rather than an unassigned out
            // value.
            sourceZoneHandle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_zone_get_override_source_zone_handle(zoneHandle, out sourceZoneHandle);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        // Light attach, classify, and direct runtime controls.
        internal static RbfxApiResult NodeAttachLight(UInt64 nodeHandle, out UInt64 lightHandle)
        {
            // The new light's handle comes back in lightHandle, and every Light* method below
            // takes it. It stays 0 when binding fails, so a caller that only tests the handle for
            // 0 also notices the failure.
            lightHandle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_node_attach_light(nodeHandle, out lightHandle);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightSetType(UInt64 lightHandle, RbfxLightType lightType)
        {
            try
            {
                interopError_ = string.Empty;
                // The enum goes over as its underlying int. No range check is made, so an
                // out-of-range value cast to RbfxLightType is forwarded unchanged.
                return (RbfxApiResult)rbfx_light_set_type(lightHandle, (int)lightType);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightGetType(UInt64 lightHandle, out RbfxLightType lightType)
        {
            // Directional is what the caller sees only when the call throws. On a normal return
            // this value is replaced by the integer the native side wrote.
            lightType = RbfxLightType.Directional;
            try
            {
                interopError_ = string.Empty;
                int rawType = 0;
                RbfxApiResult result = (RbfxApiResult)rbfx_light_get_type(lightHandle, out rawType);
                // The cast does not validate, so an integer with no matching RbfxLightType member
                // becomes an unnamed enum value. It is applied even when result is not Ok.
                lightType = (RbfxLightType)rawType;
                return result;
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Sends the colour as one RbfxVector3 by value. Its three components are forwarded without
        /// clamping or conversion.
        /// </summary>
        internal static RbfxApiResult LightSetColor(UInt64 lightHandle, RbfxVector3 color)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_set_color(lightHandle, color);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightGetColor(UInt64 lightHandle, out RbfxVector3 color)
        {
            // An all-zero vector is the colour returned when the library or entry point is
            // missing.
            color = new RbfxVector3 { X = 0, Y = 0, Z = 0 };
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_get_color(lightHandle, out color);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// The intensity float is forwarded unchanged, with no limits applied on the managed side.
        /// </summary>
        internal static RbfxApiResult LightSetIntensity(UInt64 lightHandle, float intensity)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_set_intensity(lightHandle, intensity);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightGetIntensity(UInt64 lightHandle, out float intensity)
        {
            // Pre-set to 0 so the catch paths leave a defined intensity. This is the same fallback
            // as the other float getters in this class.
            intensity = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_get_intensity(lightHandle, out intensity);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Range is forwarded as given; no sign or magnitude check is made here.
        /// </summary>
        internal static RbfxApiResult LightSetRange(UInt64 lightHandle, float range)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_set_range(lightHandle, range);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightGetRange(UInt64 lightHandle, out float range)
        {
            range = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_get_range(lightHandle, out range);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// The parameter is named in degrees and passes through without conversion to radians or
        /// clamping. LightGetSpotAngle reads it back under the same name.
        /// </summary>
        internal static RbfxApiResult LightSetSpotAngle(UInt64 lightHandle, float angleDeg)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_set_spot_angle(lightHandle, angleDeg);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightGetSpotAngle(UInt64 lightHandle, out float angleDeg)
        {
            angleDeg = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_get_spot_angle(lightHandle, out angleDeg);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Maps the bool to 1 or 0, matching the int form that LightGetCastShadows reads back.
        /// </summary>
        internal static RbfxApiResult LightSetCastShadows(UInt64 lightHandle, bool enabled)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_set_cast_shadows(lightHandle, enabled ? 1 : 0);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightGetCastShadows(UInt64 lightHandle, out bool enabled)
        {
            enabled = false;
            try
            {
                interopError_ = string.Empty;
                int raw = 0;
                RbfxApiResult result = (RbfxApiResult)rbfx_light_get_cast_shadows(lightHandle, out raw);
                // Any non-zero raw value becomes true. It is assigned before the status is
                // returned, so a non-Ok result still updates enabled from whatever raw holds.
                enabled = raw != 0;
                return result;
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Fetches type, colour, intensity, range, spot angle and the shadow flag in one native
        /// call and packs them into one RbfxLightState. A caller can refresh all six fields in a
        /// single round trip instead of calling six getters.
        /// </summary>
        internal static RbfxApiResult LightGetState(UInt64 lightHandle, out RbfxLightState state)
        {
            // A default-constructed state is what the caller receives when binding fails. Any
            // normal return replaces it wholesale below.
            state = new RbfxLightState();
            try
            {
                interopError_ = string.Empty;
                int type = 0;
                RbfxVector3 color;
                float intensity, range, spotAngleDeg;
                int castShadows;
                // The out arguments are in the order type, colour, intensity, range, spot angle,
                // shadow flag. Reordering them here would put values into the wrong fields without
                // any error.
                RbfxApiResult result = (RbfxApiResult)rbfx_light_get_state(lightHandle, out type, out color, out intensity, out range, out spotAngleDeg, out castShadows);
                // Built even when result is not Ok, from whatever the outs hold. The type is cast
                // without validation, and castShadows becomes true for any non-zero value.
                state = new RbfxLightState
                {
                    Type = (RbfxLightType)type,
                    Color = color,
                    Intensity = intensity,
                    Range = range,
                    SpotAngleDeg = spotAngleDeg,
                    CastShadows = castShadows != 0
                };
                return result;
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// The three shadow bias values are always set together. To change only one, first read the
        /// current trio with LightGetShadowBias and pass the other two back unchanged. For example,
        /// to raise the slope value to 2.0 while keeping 0.001 and 0.5, pass (0.001, 2.0, 0.5).
        /// </summary>
        internal static RbfxApiResult LightSetShadowBias(UInt64 lightHandle, float constantBias, float slopeScaledBias, float normalOffset)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_set_shadow_bias(lightHandle, constantBias, slopeScaledBias, normalOffset);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightGetShadowBias(UInt64 lightHandle, out float constantBias, out float slopeScaledBias, out float normalOffset)
        {
            // All three bias outputs start at 0, so a binding failure returns a zero trio rather
            // than partly filled values.
            constantBias = 0;
            slopeScaledBias = 0;
            normalOffset = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_get_shadow_bias(lightHandle, out constantBias, out slopeScaledBias, out normalOffset);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightSetLightMask(UInt64 lightHandle, UInt32 mask)
        {
            try
            {
                interopError_ = string.Empty;
                // The 32-bit mask is forwarded bit for bit. LightGetLightMask, later in this
                // class, reads it back in the same form.
                return (RbfxApiResult)rbfx_light_set_light_mask(lightHandle, mask);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightSetShadowIntensity(UInt64 lightHandle, float intensity)
        {
            try
            {
                interopError_ = string.Empty;
                // Shadow intensity is a float separate from the light intensity set by
                // LightSetIntensity; both go through unchanged.
                return (RbfxApiResult)rbfx_light_set_shadow_intensity(lightHandle, intensity);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightGetShadowIntensity(UInt64 lightHandle, out float intensity)
        {
            intensity = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_get_shadow_intensity(lightHandle, out intensity);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightSetShadowResolution(UInt64 lightHandle, float resolution)
        {
            try
            {
                interopError_ = string.Empty;
                // Resolution is passed as a float, not an integer size, and no rounding or range
                // check happens here.
                return (RbfxApiResult)rbfx_light_set_shadow_resolution(lightHandle, resolution);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightGetShadowResolution(UInt64 lightHandle, out float resolution)
        {
            resolution = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_get_shadow_resolution(lightHandle, out resolution);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightSetShadowFadeDistance(UInt64 lightHandle, float distance)
        {
            try
            {
                interopError_ = string.Empty;
                // The fade distance is forwarded unchanged, with no check against the light's
                // range.
                return (RbfxApiResult)rbfx_light_set_shadow_fade_distance(lightHandle, distance);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightGetShadowFadeDistance(UInt64 lightHandle, out float distance)
        {
            distance = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_get_shadow_fade_distance(lightHandle, out distance);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightSetShadowCascadeCount(UInt64 lightHandle, UInt32 cascadeCount)
        {
            try
            {
                interopError_ = string.Empty;
                // The cascade count goes over as a UInt32 with no bound checked here. For example,
                // 0 or a very large count reaches the native call as is.
                return (RbfxApiResult)rbfx_light_set_shadow_cascade_count(lightHandle, cascadeCount);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightGetShadowCascadeCount(UInt64 lightHandle, out UInt32 cascadeCount)
        {
            cascadeCount = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_get_shadow_cascade_count(lightHandle, out cascadeCount);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightSetShadowMapPrecisionMode(UInt64 lightHandle, UInt32 precisionMode)
        {
            try
            {
                interopError_ = string.Empty;
                // The precision mode is a bare UInt32 with no managed enum or range check, so any
                // value reaches the native call.
                return (RbfxApiResult)rbfx_light_set_shadow_map_precision_mode(lightHandle, precisionMode);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightGetShadowMapPrecisionMode(UInt64 lightHandle, out UInt32 precisionMode)
        {
            precisionMode = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_get_shadow_map_precision_mode(lightHandle, out precisionMode);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightSetPcfKernelMode(UInt64 lightHandle, UInt32 pcfMode)
        {
            try
            {
                interopError_ = string.Empty;
                // The PCF kernel mode is also a bare UInt32 code with no managed enum or check.
                // LightGetPcfKernelMode returns the same raw number.
                return (RbfxApiResult)rbfx_light_set_pcf_kernel_mode(lightHandle, pcfMode);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightGetPcfKernelMode(UInt64 lightHandle, out UInt32 pcfMode)
        {
            pcfMode = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_get_pcf_kernel_mode(lightHandle, out pcfMode);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightSetRampTexturePath(UInt64 lightHandle, string path)
        {
            try
            {
                interopError_ = string.Empty;
                // The path is forwarded as given. This method does not apply the null-to-empty
                // substitution that ZoneSetZoneTexturePath does.
                return (RbfxApiResult)rbfx_light_set_ramp_texture_path(lightHandle, path);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Reads the ramp texture path into a fixed buffer and decodes it as UTF-8 up to the first
        /// zero byte. outPath is a string only when the status is Ok, and empty otherwise.
        /// </summary>
        internal static RbfxApiResult LightGetRampTexturePath(UInt64 lightHandle, out string outPath)
        {
            outPath = string.Empty;
            try
            {
                interopError_ = string.Empty;
                // 512 bytes is the most text this method can return. A new array is zero-filled,
                // so bytes the native side leaves untouched already end the string.
                byte[] path = new byte[512];
                RbfxApiResult result = (RbfxApiResult)rbfx_light_get_ramp_texture_path(lightHandle, path, path.Length);
                // On a non-Ok status the buffer is not decoded and outPath stays empty. The native
                // status goes back as is.
                if (result != RbfxApiResult.Ok)
                    return result;

                // The first zero byte marks the end of the text. For example, 12 text bytes
                // followed by a zero give nullIndex 12 and a 12-byte decode.
                int nullIndex = Array.IndexOf(path, (byte)0);
                // If no zero byte is found, all 512 bytes are decoded. A multi-byte UTF-8 sequence
                // cut off at the end then decodes to the U+FFFD replacement character rather than
                // throwing.
                if (nullIndex < 0)
                    nullIndex = path.Length;
                outPath = Encoding.UTF8.GetString(path, 0, nullIndex);
                return RbfxApiResult.Ok;
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Forwards the shape texture path as given, like LightSetRampTexturePath, with no null
        /// substitution.
        /// </summary>
        internal static RbfxApiResult LightSetShapeTexturePath(UInt64 lightHandle, string path)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_set_shape_texture_path(lightHandle, path);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Mirrors LightGetRampTexturePath: it uses the same 512-byte zero-filled buffer, leaves
        /// outPath empty on a non-Ok status, and decodes UTF-8 up to the first zero byte or the
        /// full buffer.
        /// </summary>
        internal static RbfxApiResult LightGetShapeTexturePath(UInt64 lightHandle, out string outPath)
        {
            outPath = string.Empty;
            try
            {
                interopError_ = string.Empty;
                byte[] path = new byte[512];
                RbfxApiResult result = (RbfxApiResult)rbfx_light_get_shape_texture_path(lightHandle, path, path.Length);
                if (result != RbfxApiResult.Ok)
                    return result;

                int nullIndex = Array.IndexOf(path, (byte)0);
                if (nullIndex < 0)
                    nullIndex = path.Length;
                outPath = Encoding.UTF8.GetString(path, 0, nullIndex);
                return RbfxApiResult.Ok;
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult LightGetLightMask(UInt64 lightHandle, out UInt32 mask)
        {
            // Pre-set to 0, so a binding failure reads as a mask with no bits set.
            mask = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_light_get_light_mask(lightHandle, out mask);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        // Navigation bridge methods
        internal static RbfxApiResult NodeAttachNavigationMesh(UInt64 nodeHandle, out UInt64 componentHandle)
        {
            // The component handle returned here is what NavigationMeshBuild and
            // NavigationMeshIsInitialized take. It stays 0 if binding fails.
            componentHandle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_node_attach_navigation_mesh(nodeHandle, out componentHandle);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Takes only two positions and no component handle, so which mesh is searched is decided
        /// on the native side. The path handle it yields is read by PathGetPointCount and
        /// PathGetPoint and then passed to PathDestroy.
        /// </summary>
        internal static RbfxApiResult NavigationMeshFindPath(RbfxVector3 startPosition, RbfxVector3 endPosition, out UInt64 pathHandle)
        {
            pathHandle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_navigation_mesh_find_path(startPosition, endPosition, out pathHandle);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult PathGetPointCount(UInt64 pathHandle, out UInt32 count)
        {
            // Callers use count to bound the index passed to PathGetPoint. The 0 preset means a
            // loop driven by it reads nothing after a binding failure.
            count = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_path_get_point_count(pathHandle, out count);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// The index is not checked against PathGetPointCount here. point is an all-zero vector
        /// when binding fails.
        /// </summary>
        internal static RbfxApiResult PathGetPoint(UInt64 pathHandle, UInt32 index, out RbfxVector3 point)
        {
            point = new RbfxVector3();
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_path_get_point(pathHandle, index, out point);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// These wrappers keep no record of which path handles are live. Keeping the order of find,
        /// read and destroy, and not reading a handle after destroying it, is left to the caller.
        /// </summary>
        internal static RbfxApiResult PathDestroy(UInt64 pathHandle)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_path_destroy(pathHandle);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Builds the mesh for a component handle from NodeAttachNavigationMesh.
        /// NavigationMeshIsInitialized is the way to read the outcome afterwards.
        /// </summary>
        internal static RbfxApiResult NavigationMeshBuild(UInt64 componentHandle)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_navigation_mesh_build(componentHandle);
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        internal static RbfxApiResult NavigationMeshIsInitialized(UInt64 componentHandle, out bool isInitialized)
        {
            isInitialized = false;
            try
            {
                interopError_ = string.Empty;
                // This flag is read as a byte rather than the int used by the other boolean
                // getters. Any non-zero byte becomes true, and it is converted even when result is
                // not Ok.
                byte rawInitialized = 0;
                RbfxApiResult result = (RbfxApiResult)rbfx_navigation_mesh_is_initialized(componentHandle, out rawInitialized);
                isInitialized = rawInitialized != 0;
                return result;
            }
            catch (DllNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }
    }
}
