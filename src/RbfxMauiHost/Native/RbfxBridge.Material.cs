/*
 * Exposes the native engine's material and static-model calls to managed code as static wrappers
 * that each return an RbfxApiResult status. Every wrapper follows the same steps. It empties the
 * shared interopError_ field and makes one native call. It casts the native integer status
 * straight to RbfxApiResult. It turns a DllNotFoundException or EntryPointNotFoundException into
 * NotImplemented and keeps the exception message in interopError_. Getters return values through
 * out parameters that are set to zero or default before the call. The string getters manage their
 * own unmanaged buffers: the technique getter fills a caller-sized buffer and cuts at the first
 * zero byte, while the texture-path getters ask for the needed length first and then fetch into a
 * buffer of that size.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace RbfxMauiHost.Native
{
    internal static partial class RbfxBridge
    {
        /// <summary>
        /// Sets a colour on the model's material through the component handle, so no material
        /// handle is needed. The four floats go to native code unchanged, with no clamping to 0..1
        /// here.
        /// </summary>
        internal static RbfxApiResult StaticModelSetMaterialColor(UInt64 componentHandle, float r, float g, float b, float a)
        {
            try
            {
                // Cleared before the call so that, after a successful call, interopError_ holds no
                // message left over from an earlier failure. It is refilled only in the catch
                // blocks below, so read it before making another bridge call.
                interopError_ = string.Empty;
                // The native return value is cast to RbfxApiResult without a range check, so a
                // status code with no named member still reaches the caller as its raw number.
                return (RbfxApiResult)rbfx_static_model_set_material_color(componentHandle, r, g, b, a);
            }
            catch (DllNotFoundException ex)
            {
                // Thrown when the runtime cannot load the native library at call time. The message
                // is kept and the call reports NotImplemented instead of letting the exception
                // escape.
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
            catch (EntryPointNotFoundException ex)
            {
                // Thrown when the library loads but lacks this export, so the rest of the bridge
                // keeps working against a library that has only some of these functions.
                interopError_ = ex.Message;
                return RbfxApiResult.NotImplemented;
            }
        }

        /// <summary>
        /// Asks native code to create a material from a resource path and returns its handle
        /// through materialHandle. The path is passed on without any check here, so null or empty
        /// input is left for native code to judge.
        /// </summary>
        internal static RbfxApiResult MaterialCreateFromPath(string materialPath, out UInt64 materialHandle)
        {
            // Zero is what a caller sees if the call throws, because the out argument is never
            // written on that path. Test the returned status, not the handle, to know whether
            // creation worked.
            materialHandle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_create_from_path(materialPath, out materialHandle);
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
        /// Sets the colour on an existing material handle, as opposed to
        /// StaticModelSetMaterialColor, which works through a model component.
        /// </summary>
        internal static RbfxApiResult MaterialSetColorRgba(UInt64 materialHandle, float r, float g, float b, float a)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_set_color_rgba(materialHandle, r, g, b, a);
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
        /// Sets a named float on the material. The name is sent exactly as given, so whether it
        /// matches anything is decided by native code and shows only in the returned status.
        /// </summary>
        internal static RbfxApiResult MaterialSetFloat(UInt64 materialHandle, string parameterName, float value)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_set_float(materialHandle, parameterName, value);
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
        /// Vector form of MaterialSetFloat, with the four components passed as separate floats
        /// rather than as an RbfxVector4 as in MaterialSetShaderParameterVector4 further down.
        /// </summary>
        internal static RbfxApiResult MaterialSetVector4(UInt64 materialHandle, string parameterName, float x, float y, float z, float w)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_set_vector4(materialHandle, parameterName, x, y, z, w);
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
        /// Points the material at a technique resource by path; MaterialGetTechnique reads the
        /// current path back as text.
        /// </summary>
        internal static RbfxApiResult MaterialSetTechnique(UInt64 materialHandle, string techniquePath)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_set_technique(materialHandle, techniquePath);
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
        /// Copies the material's technique path into outPath as UTF-8 text. bufferSize is a byte
        /// count for an unmanaged buffer that the native call fills; outPath's own capacity plays
        /// no part.
        /// </summary>
        internal static RbfxApiResult MaterialGetTechnique(UInt64 materialHandle, StringBuilder outPath, int bufferSize)
        {
            // Rejected before any allocation or native call. interopError_ is not cleared on this
            // path, so it may still hold a message from an earlier call.
            if (outPath == null || bufferSize <= 0)
            {
                return RbfxApiResult.InvalidArgument;
            }

            // The size is in bytes, not characters, so a path with multi-byte UTF-8 characters
            // needs more room than its character count.
            int capacityInBytes = bufferSize;
            // Allocated outside the try so that the finally below only ever frees a pointer that
            // was actually obtained.
            IntPtr ptr = Marshal.AllocHGlobal(capacityInBytes);
            try
            {
                interopError_ = string.Empty;
                RbfxApiResult result = (RbfxApiResult)rbfx_material_get_technique(materialHandle, ptr, capacityInBytes);
                // On a native failure outPath is returned untouched and keeps whatever text it
                // held before.
                if (result != RbfxApiResult.Ok)
                {
                    return result;
                }

                // The whole buffer is copied back, not just the written part, because the text
                // length is found only afterwards by searching for the terminator.
                byte[] bytes = new byte[capacityInBytes];
                Marshal.Copy(ptr, bytes, 0, capacityInBytes);
                // The first zero byte marks the end of the string. For example, with bufferSize 16
                // and native output "Tech" followed by a zero, nullPos is 4 and only those four
                // bytes are decoded.
                int nullPos = Array.IndexOf(bytes, (byte)0);
                // With no zero byte in range the full buffer is taken as text, so a path exactly
                // bufferSize bytes long still comes back instead of being dropped.
                if (nullPos < 0)
                {
                    nullPos = capacityInBytes;
                }

                // Cleared only after a successful call, so on success outPath holds just the new
                // path and is never appended onto old text.
                outPath.Clear();
                // A zero byte at position 0 means an empty path, which leaves outPath empty and
                // still returns Ok.
                if (nullPos > 0)
                {
                    outPath.Append(Encoding.UTF8.GetString(bytes, 0, nullPos));
                }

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
            finally
            {
                // Runs on every exit, including the early return for a native error, so the
                // unmanaged buffer is released exactly once per call.
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Start of the shader-parameter family. Each setter sends a parameter name and a typed
        /// value to native code, and each has a matching getter that reads the same name back.
        /// </summary>
        internal static RbfxApiResult MaterialSetShaderParameterFloat(UInt64 materialHandle, string name, float value)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_set_shader_parameter_float(materialHandle, name, value);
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
        /// Read outValue only when the status is Ok. It is zeroed first so that the NotImplemented
        /// paths still hand back 0.0f.
        /// </summary>
        internal static RbfxApiResult MaterialGetShaderParameterFloat(UInt64 materialHandle, string name, out float outValue)
        {
            outValue = 0.0f;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_get_shader_parameter_float(materialHandle, name, out outValue);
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
        /// Passes the RbfxVector4 struct by value, so its field layout must match what the native
        /// function expects.
        /// </summary>
        internal static RbfxApiResult MaterialSetShaderParameterVector4(UInt64 materialHandle, string name, RbfxVector4 value)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_set_shader_parameter_vector4(materialHandle, name, value);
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
        /// outValue starts as default, with all components zero, so a caller that ignores a
        /// NotImplemented result sees a zero vector rather than stale data.
        /// </summary>
        internal static RbfxApiResult MaterialGetShaderParameterVector4(UInt64 materialHandle, string name, out RbfxVector4 outValue)
        {
            outValue = default;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_get_shader_parameter_vector4(materialHandle, name, out outValue);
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
        /// Integer parameters cross as a plain int with no range check; the getter below reads them
        /// back the same way.
        /// </summary>
        internal static RbfxApiResult MaterialSetShaderParameterInt(UInt64 materialHandle, string name, int value)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_set_shader_parameter_int(materialHandle, name, value);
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
        /// The starting 0 is also a valid stored value, so only the returned status tells a real
        /// zero from a failed read.
        /// </summary>
        internal static RbfxApiResult MaterialGetShaderParameterInt(UInt64 materialHandle, string name, out int outValue)
        {
            outValue = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_get_shader_parameter_int(materialHandle, name, out outValue);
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
        /// Booleans travel as int here, unlike StaticModelSetCastShadows, which takes a bool and
        /// converts it to 1 or 0. Any int the caller passes is forwarded as is.
        /// </summary>
        internal static RbfxApiResult MaterialSetShaderParameterBool(UInt64 materialHandle, string name, int value)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_set_shader_parameter_bool(materialHandle, name, value);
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
        /// Returns the raw int rather than a bool, leaving callers to interpret nonzero values. The
        /// bool-returning model getters below treat any nonzero value as true.
        /// </summary>
        internal static RbfxApiResult MaterialGetShaderParameterBool(UInt64 materialHandle, string name, out int outValue)
        {
            outValue = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_get_shader_parameter_bool(materialHandle, name, out outValue);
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
        /// Two-component form of the shader-parameter setter, with the RbfxVector2 struct passed by
        /// value.
        /// </summary>
        internal static RbfxApiResult MaterialSetShaderParameterVector2(UInt64 materialHandle, string name, RbfxVector2 value)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_set_shader_parameter_vector2(materialHandle, name, value);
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
        /// Reads a two-component parameter into outValue, which stays default (both components
        /// zero) on the NotImplemented paths.
        /// </summary>
        internal static RbfxApiResult MaterialGetShaderParameterVector2(UInt64 materialHandle, string name, out RbfxVector2 outValue)
        {
            outValue = default;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_get_shader_parameter_vector2(materialHandle, name, out outValue);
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
        /// Three-component form; the fields of RbfxVector3 reach native code unchanged.
        /// </summary>
        internal static RbfxApiResult MaterialSetShaderParameterVector3(UInt64 materialHandle, string name, RbfxVector3 value)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_set_shader_parameter_vector3(materialHandle, name, value);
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
        /// Reads a three-component parameter. As with the other getters, check the status before
        /// trusting outValue.
        /// </summary>
        internal static RbfxApiResult MaterialGetShaderParameterVector3(UInt64 materialHandle, string name, out RbfxVector3 outValue)
        {
            outValue = default;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_get_shader_parameter_vector3(materialHandle, name, out outValue);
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
        /// Sends a 3x4 matrix parameter as one RbfxMatrix3x4 struct passed by value.
        /// </summary>
        internal static RbfxApiResult MaterialSetShaderParameterMatrix3x4(UInt64 materialHandle, string name, RbfxMatrix3x4 value)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_set_shader_parameter_matrix3x4(materialHandle, name, value);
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
        /// Reads a 3x4 matrix parameter. outValue is the default, zero-filled matrix if the native
        /// function cannot be bound.
        /// </summary>
        internal static RbfxApiResult MaterialGetShaderParameterMatrix3x4(UInt64 materialHandle, string name, out RbfxMatrix3x4 outValue)
        {
            outValue = default;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_get_shader_parameter_matrix3x4(materialHandle, name, out outValue);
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
        /// Sets a texture on the material by path alone, with no texture-unit argument;
        /// MaterialApplyBundle below takes an explicit unit.
        /// </summary>
        internal static RbfxApiResult MaterialSetTexturePath(UInt64 materialHandle, string texturePath)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_set_texture_path(materialHandle, texturePath);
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
        /// Applies colour, roughness, metallic and a texture to one material in a single native
        /// call, instead of four separate setter calls. The caller supplies the parameter name for
        /// each value and the texture unit.
        /// </summary>
        internal static RbfxApiResult MaterialApplyBundle(
            UInt64 materialHandle,
            string colorParamName,
            RbfxVector3 colorRgb,
            float colorA,
            string roughnessParamName,
            float roughness,
            string metallicParamName,
            float metallic,
            UInt32 textureUnit,
            string texturePath)
        {
            try
            {
                interopError_ = string.Empty;
                // The RbfxVector3 colour is split into three floats because the native function
                // takes them as separate arguments, with colorA following as the fourth component.
                return (RbfxApiResult)rbfx_material_apply_bundle(
                    materialHandle,
                    colorParamName,
                    colorRgb.X,
                    colorRgb.Y,
                    colorRgb.Z,
                    colorA,
                    roughnessParamName,
                    roughness,
                    metallicParamName,
                    metallic,
                    textureUnit,
                    texturePath);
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
        /// Assigns a material handle to a static model component. The handle is not checked here,
        /// so a zero handle from a failed MaterialCreateFromPath reaches native code as is.
        /// </summary>
        internal static RbfxApiResult StaticModelSetMaterialHandle(UInt64 componentHandle, UInt64 materialHandle)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_static_model_set_material_handle(componentHandle, materialHandle);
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
        /// Reports how many geometries the model has. StaticModelGetMaterialHandle takes a
        /// geometryIndex that this wrapper does not check against the count.
        /// </summary>
        internal static RbfxApiResult StaticModelGetGeometryCount(UInt64 componentHandle, out UInt32 count)
        {
            count = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_static_model_get_geometry_count(componentHandle, out count);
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
        /// Calls a raw geometry-count entry point with a null output pointer, so only the status
        /// comes back. This shows how native code answers when given no place to write the count.
        /// </summary>
        internal static RbfxApiResult StaticModelGetGeometryCountNullOut(UInt64 componentHandle)
        {
            try
            {
                interopError_ = string.Empty;
                // IntPtr.Zero stands in for the count's address; nothing is read back.
                return (RbfxApiResult)rbfx_static_model_get_geometry_count_raw(componentHandle, IntPtr.Zero);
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
        /// Converts the bool to 1 or 0 because the native function takes an int flag.
        /// </summary>
        internal static RbfxApiResult StaticModelSetCastShadows(UInt64 componentHandle, bool castShadows)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_static_model_set_cast_shadows(componentHandle, castShadows ? 1 : 0);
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
        /// Reads the shadow flag as an int and converts it: 0 gives false, and any other value
        /// gives true.
        /// </summary>
        internal static RbfxApiResult StaticModelGetCastShadows(UInt64 componentHandle, out bool castShadows)
        {
            castShadows = false;
            try
            {
                interopError_ = string.Empty;
                int raw;
                RbfxApiResult result = (RbfxApiResult)rbfx_static_model_get_cast_shadows(componentHandle, out raw);
                // The conversion runs whatever the status is, so on a native error castShadows
                // follows raw rather than staying false. Check the result first.
                castShadows = raw != 0;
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
        /// Null-output form of StaticModelGetCastShadows through its raw entry point, returning
        /// only the status.
        /// </summary>
        internal static RbfxApiResult StaticModelGetCastShadowsNullOut(UInt64 componentHandle)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_static_model_get_cast_shadows_raw(componentHandle, IntPtr.Zero);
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
        /// Gets the handle of the material used by one geometry of the model. materialHandle is 0
        /// if the native function cannot be bound.
        /// </summary>
        internal static RbfxApiResult StaticModelGetMaterialHandle(UInt64 componentHandle, UInt32 geometryIndex, out UInt64 materialHandle)
        {
            materialHandle = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_static_model_get_material_handle(componentHandle, geometryIndex, out materialHandle);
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
        /// Null-output form of StaticModelGetMaterialHandle. The same index goes across, but the
        /// output location is IntPtr.Zero, so only the status is returned.
        /// </summary>
        internal static RbfxApiResult StaticModelGetMaterialHandleNullOut(UInt64 componentHandle, UInt32 geometryIndex)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_static_model_get_material_handle_raw(componentHandle, geometryIndex, IntPtr.Zero);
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
        /// Sets the model's view mask as a 32-bit set of bits, passed unchanged. For example, 0x1
        /// keeps only the lowest bit and 0xFFFFFFFF sets all 32.
        /// </summary>
        internal static RbfxApiResult StaticModelSetViewMask(UInt64 componentHandle, UInt32 viewMask)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_static_model_set_view_mask(componentHandle, viewMask);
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
        /// The 0 default is also a valid mask, so use the status to tell a failed read from a mask
        /// with no bits set.
        /// </summary>
        internal static RbfxApiResult StaticModelGetViewMask(UInt64 componentHandle, out UInt32 viewMask)
        {
            viewMask = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_static_model_get_view_mask(componentHandle, out viewMask);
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
        /// Null-output form of StaticModelGetViewMask, giving the status only.
        /// </summary>
        internal static RbfxApiResult StaticModelGetViewMaskNullOut(UInt64 componentHandle)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_static_model_get_view_mask_raw(componentHandle, IntPtr.Zero);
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
        /// Sets the level-of-detail bias as a float with no range or sign check here.
        /// </summary>
        internal static RbfxApiResult StaticModelSetLodBias(UInt64 componentHandle, float lodBias)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_static_model_set_lod_bias(componentHandle, lodBias);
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
        /// Reads the level-of-detail bias; lodBias is 0 on the NotImplemented paths.
        /// </summary>
        internal static RbfxApiResult StaticModelGetLodBias(UInt64 componentHandle, out float lodBias)
        {
            lodBias = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_static_model_get_lod_bias(componentHandle, out lodBias);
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
        /// Occluder and occludee are separate flags, each with its own setter and getter, converted
        /// between bool and an int of 1 or 0 at the native boundary.
        /// </summary>
        internal static RbfxApiResult StaticModelSetOccluder(UInt64 componentHandle, bool enable)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_static_model_set_occluder(componentHandle, enable ? 1 : 0);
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
        /// Reads the occluder flag with nonzero meaning true. As in the shadow getter, occluder is
        /// set from raw even when the status is an error.
        /// </summary>
        internal static RbfxApiResult StaticModelGetOccluder(UInt64 componentHandle, out bool occluder)
        {
            occluder = false;
            try
            {
                interopError_ = string.Empty;
                int raw;
                RbfxApiResult result = (RbfxApiResult)rbfx_static_model_get_occluder(componentHandle, out raw);
                occluder = raw != 0;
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
        /// Sets the occludee flag, converting the bool to 1 or 0 for the native call.
        /// </summary>
        internal static RbfxApiResult StaticModelSetOccludee(UInt64 componentHandle, bool enable)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_static_model_set_occludee(componentHandle, enable ? 1 : 0);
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
        /// Reads the occludee flag with the same nonzero-is-true conversion as
        /// StaticModelGetOccluder.
        /// </summary>
        internal static RbfxApiResult StaticModelGetOccludee(UInt64 componentHandle, out bool occludee)
        {
            occludee = false;
            try
            {
                interopError_ = string.Empty;
                int raw;
                RbfxApiResult result = (RbfxApiResult)rbfx_static_model_get_occludee(componentHandle, out raw);
                occludee = raw != 0;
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
        /// Reads a material's colour, roughness, metallic value and whether it has a diffuse
        /// texture in one native call, then packs them into an RbfxMaterialState.
        /// </summary>
        internal static RbfxApiResult MaterialGetState(UInt64 materialHandle, out RbfxMaterialState state)
        {
            state = default;
            try
            {
                interopError_ = string.Empty;
                // Seven separate locals are needed because the native function returns each value
                // through its own out argument; they are gathered into the struct afterwards.
                float colorR;
                float colorG;
                float colorB;
                float colorA;
                float roughness;
                float metallic;
                int hasDiffuseTexture;
                RbfxApiResult result = (RbfxApiResult)rbfx_material_get_state(
                    materialHandle,
                    out colorR,
                    out colorG,
                    out colorB,
                    out colorA,
                    out roughness,
                    out metallic,
                    out hasDiffuseTexture);
                // Built whatever the native status is, so callers must test the returned result
                // before using state. Only the NotImplemented paths leave state at default, and a
                // nonzero hasDiffuseTexture becomes true.
                state = new RbfxMaterialState
                {
                    ColorRgb = new RbfxVector3(colorR, colorG, colorB),
                    ColorA = colorA,
                    Roughness = roughness,
                    Metallic = metallic,
                    HasDiffuseTexture = hasDiffuseTexture != 0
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
        /// Raw form of the diffuse-path query: the caller supplies the buffer and its capacity in
        /// bytes, and outRequiredLen receives the length native code reports.
        /// MaterialGetDiffuseTexturePath passes IntPtr.Zero and 0 to learn the size first.
        /// </summary>
        internal static RbfxApiResult MaterialGetDiffuseTexturePathRaw(UInt64 materialHandle, IntPtr outPathUtf8, UInt32 outPathUtf8Capacity, out UInt32 outRequiredLen)
        {
            outRequiredLen = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_get_diffuse_texture_path(materialHandle, outPathUtf8, outPathUtf8Capacity, out outRequiredLen);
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
        /// Fetches the diffuse texture path in two native calls. The first, with no buffer, learns
        /// the needed length; the second fills a buffer of exactly that size. Bind failures are
        /// caught inside the Raw wrapper, so they come back here as NotImplemented results rather
        /// than exceptions.
        /// </summary>
        internal static RbfxApiResult MaterialGetDiffuseTexturePath(UInt64 materialHandle, out string texturePath)
        {
            texturePath = string.Empty;
            UInt32 requiredLen;
            RbfxApiResult queryResult = MaterialGetDiffuseTexturePathRaw(materialHandle, IntPtr.Zero, 0, out requiredLen);
            if (queryResult != RbfxApiResult.Ok)
            {
                return queryResult;
            }

            // The length counts the terminating zero byte, as the minus one below shows. A value
            // of 0 or 1 therefore means an empty path, which is returned as Ok without allocating.
            if (requiredLen <= 1)
            {
                return RbfxApiResult.Ok;
            }

            // For example, a 9-byte path gives requiredLen 10, so ten bytes are allocated: room
            // for the text and its terminator.
            IntPtr ptr = Marshal.AllocHGlobal((int)requiredLen);
            try
            {
                UInt32 written;
                RbfxApiResult result = MaterialGetDiffuseTexturePathRaw(materialHandle, ptr, requiredLen, out written);
                if (result != RbfxApiResult.Ok)
                {
                    return result;
                }

                // written also counts the terminator, so one is taken off; with written 10, only
                // the 9 text bytes are copied and decoded. When written is 0 the result is 0, not
                // a wrapped-around unsigned value.
                int byteCount = (int)Math.Max(0u, written > 0 ? written - 1 : 0);
                if (byteCount == 0)
                {
                    return RbfxApiResult.Ok;
                }

                // Only the text bytes are copied, so the decoded string carries no trailing zero
                // character.
                byte[] bytes = new byte[byteCount];
                Marshal.Copy(ptr, bytes, 0, bytes.Length);
                texturePath = Encoding.UTF8.GetString(bytes);
                return RbfxApiResult.Ok;
            }
            finally
            {
                // Freed on every path after allocation, including the early returns for a failed
                // second call or an empty result.
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Raw per-unit texture path query, matching MaterialGetDiffuseTexturePathRaw but with a
        /// textureUnit argument that selects which texture slot to read.
        /// </summary>
        internal static RbfxApiResult MaterialGetTexturePathByUnitRaw(UInt64 materialHandle, UInt32 textureUnit, IntPtr outPathUtf8, UInt32 outPathUtf8Capacity, out UInt32 outRequiredLen)
        {
            outRequiredLen = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_get_texture_path_by_unit(materialHandle, textureUnit, outPathUtf8, outPathUtf8Capacity, out outRequiredLen);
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
        /// Same size-then-fetch sequence as MaterialGetDiffuseTexturePath, applied to the texture
        /// at textureUnit.
        /// </summary>
        internal static RbfxApiResult MaterialGetTexturePathByUnit(UInt64 materialHandle, UInt32 textureUnit, out string texturePath)
        {
            texturePath = string.Empty;
            UInt32 requiredLen;
            RbfxApiResult queryResult = MaterialGetTexturePathByUnitRaw(materialHandle, textureUnit, IntPtr.Zero, 0, out requiredLen);
            if (queryResult != RbfxApiResult.Ok)
            {
                return queryResult;
            }

            // A length of 0 or 1 means no path for this unit and returns Ok with an empty string
            // rather than an error.
            if (requiredLen <= 1)
            {
                return RbfxApiResult.Ok;
            }

            IntPtr ptr = Marshal.AllocHGlobal((int)requiredLen);
            try
            {
                UInt32 written;
                RbfxApiResult result = MaterialGetTexturePathByUnitRaw(materialHandle, textureUnit, ptr, requiredLen, out written);
                if (result != RbfxApiResult.Ok)
                {
                    return result;
                }

                // Drops the terminator from the reported length before decoding; written 0 gives 0
                // bytes and an empty path.
                int byteCount = (int)Math.Max(0u, written > 0 ? written - 1 : 0);
                if (byteCount == 0)
                {
                    return RbfxApiResult.Ok;
                }

                byte[] bytes = new byte[byteCount];
                Marshal.Copy(ptr, bytes, 0, bytes.Length);
                texturePath = Encoding.UTF8.GetString(bytes);
                return RbfxApiResult.Ok;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Cull mode is forwarded as a plain int. Which numbers are valid is decided by native
        /// code, and an unknown value shows up only in the returned status.
        /// </summary>
        internal static RbfxApiResult MaterialSetCullMode(UInt64 materialHandle, int cullMode)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_set_cull_mode(materialHandle, cullMode);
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
        /// Reads the cull mode in the same int form that MaterialSetCullMode takes.
        /// </summary>
        internal static RbfxApiResult MaterialGetCullMode(UInt64 materialHandle, out int outCullMode)
        {
            outCullMode = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_get_cull_mode(materialHandle, out outCullMode);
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
        /// Fill mode is forwarded as a plain int with no mapping or range check here.
        /// </summary>
        internal static RbfxApiResult MaterialSetFillMode(UInt64 materialHandle, int fillMode)
        {
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_set_fill_mode(materialHandle, fillMode);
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
        /// Reads the fill mode as an int. It is 0 on the NotImplemented paths, which may also be a
        /// real mode, so check the status.
        /// </summary>
        internal static RbfxApiResult MaterialGetFillMode(UInt64 materialHandle, out int outFillMode)
        {
            outFillMode = 0;
            try
            {
                interopError_ = string.Empty;
                return (RbfxApiResult)rbfx_material_get_fill_mode(materialHandle, out outFillMode);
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
