/*
 * Wraps each native engine entry point for scene nodes, static model components and model
 * conversion in a static method that returns an RbfxApiResult instead of throwing. Every wrapper
 * first clears the shared interopError_ text and casts the native integer result to RbfxApiResult.
 * A missing library or a missing export becomes NotImplemented, and the exception message is
 * stored in interopError_. Getters set their out values to a default before the call, so callers
 * get zero, false or empty on every failure path. String getters make two native calls, one to
 * learn the byte count and one to fill an unmanaged buffer that is then decoded as UTF-8.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace RbfxMauiHost.Native;

/// <summary>
/// P/Invoke shim to native Urho3D runtime library.
/// </summary>
internal static partial class RbfxBridge
{
    /// <summary>
    /// Sets the node's local position. interopError_ is cleared before the native call, so after
    /// any wrapper returns it holds only the message from that call, or empty. Only the two
    /// load-time exceptions are caught; any other exception thrown by the call reaches the caller
    /// unchanged.
    /// </summary>
    internal static RbfxApiResult NodeSetPosition(ulong nodeHandle, RbfxVector3 position)
    {
        try
        {
            interopError_ = string.Empty;
            // The native integer code is cast straight to RbfxApiResult; a code with no matching
            // member still comes through as that numeric enum value, so callers should compare
            // against Ok rather than assume every value is named.
            return (RbfxApiResult)rbfx_node_set_position(nodeHandle, position);
        }
        catch (DllNotFoundException ex)
        {
            // DllNotFoundException means the native library could not be loaded at all; its
            // message is kept in interopError_ for whoever reads it after the call returns
            // NotImplemented.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            // EntryPointNotFoundException means the library loaded but lacks this export. It maps
            // to the same NotImplemented result, so the two cases can only be told apart through
            // the message in interopError_.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Same clear, call and catch shape as NodeSetPosition, passing the quaternion struct to the
    /// rotation export.
    /// </summary>
    internal static RbfxApiResult NodeSetRotation(ulong nodeHandle, RbfxQuaternion rotation)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_set_rotation(nodeHandle, rotation);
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

    internal static RbfxApiResult NodeGetPosition(ulong nodeHandle, out RbfxVector3 position)
    {
        // Position is set before the try because C# requires an out parameter to be assigned on
        // every path, including the catch blocks; on a load failure the caller receives an
        // all-zero vector rather than an unassigned one.
        position = default;
        try
        {
            interopError_ = string.Empty;
            // The caller's variable is handed to native as the out argument and filled there;
            // check the returned code before trusting the vector.
            return (RbfxApiResult)rbfx_node_get_position(nodeHandle, out position);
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

    internal static RbfxApiResult NodeSetVisible(ulong nodeHandle, bool visible)
    {
        try
        {
            interopError_ = string.Empty;
            // The native side takes an integer flag, so true is sent as 1 and false as 0.
            return (RbfxApiResult)rbfx_node_set_visible(nodeHandle, visible ? 1 : 0);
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

    internal static RbfxApiResult NodeGetVisible(ulong nodeHandle, out bool visible)
    {
        // Stays false if the native call throws, because the conversion from rawVisible below is
        // only reached after the call returns.
        visible = false;
        try
        {
            interopError_ = string.Empty;
            // Uses the overload that takes an out integer; NodeGetVisibleRaw calls the pointer
            // overload of the same export.
            var result = (RbfxApiResult)rbfx_node_get_visible(nodeHandle, out var rawVisible);
            // Any non-zero integer counts as visible, so 1 and 255 both give true. This runs
            // before the result is examined, so callers should test the returned code first.
            visible = rawVisible != 0;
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
    /// Raw form: outVisible must point to caller-owned writable memory for the integer flag, which
    /// native writes directly; no conversion to bool happens here, and the caller keeps ownership
    /// of that memory.
    /// </summary>
    internal static RbfxApiResult NodeGetVisibleRaw(ulong nodeHandle, nint outVisible)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_visible(nodeHandle, outVisible);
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
    /// Calls the world-position export rather than the local one used by NodeSetPosition; the error
    /// handling is identical.
    /// </summary>
    internal static RbfxApiResult NodeSetWorldPosition(ulong nodeHandle, RbfxVector3 position)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_set_world_position(nodeHandle, position);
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

    internal static RbfxApiResult NodeGetWorldPosition(ulong nodeHandle, out RbfxVector3 position)
    {
        // Zeroed first, so a load failure returns an all-zero world position alongside
        // NotImplemented.
        position = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_world_position(nodeHandle, out position);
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
    /// Raw form of the world-position getter: outPosition must point to writable memory laid out
    /// like RbfxVector3, since native writes the result there directly.
    /// </summary>
    internal static RbfxApiResult NodeGetWorldPositionRaw(ulong nodeHandle, nint outPosition)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_world_position(nodeHandle, outPosition);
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
    /// World-rotation counterpart of NodeSetRotation, using the same error handling.
    /// </summary>
    internal static RbfxApiResult NodeSetWorldRotation(ulong nodeHandle, RbfxQuaternion rotation)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_set_world_rotation(nodeHandle, rotation);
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

    internal static RbfxApiResult NodeGetWorldRotation(ulong nodeHandle, out RbfxQuaternion rotation)
    {
        // The default RbfxQuaternion has all fields zero, which is not an identity rotation, so it
        // must not be applied when the result is not Ok.
        rotation = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_world_rotation(nodeHandle, out rotation);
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
    /// Raw form: outRotation must point to writable memory shaped like RbfxQuaternion for native to
    /// fill.
    /// </summary>
    internal static RbfxApiResult NodeGetWorldRotationRaw(ulong nodeHandle, nint outRotation)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_world_rotation(nodeHandle, outRotation);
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

    internal static RbfxApiResult NodeGetRotation(ulong nodeHandle, out RbfxQuaternion rotation)
    {
        // Local rotation getter; as with the world version, the all-zero default on failure is not
        // a usable rotation.
        rotation = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_rotation(nodeHandle, out rotation);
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
    /// Local scale setter; the vector is passed as given, with no check here for zero or negative
    /// components.
    /// </summary>
    internal static RbfxApiResult NodeSetScale(ulong nodeHandle, RbfxVector3 scale)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_set_scale(nodeHandle, scale);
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

    internal static RbfxApiResult NodeGetScale(ulong nodeHandle, out RbfxVector3 scale)
    {
        // An all-zero default is what a load failure returns; applied as a scale it would collapse
        // the node, so check the result before using it.
        scale = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_scale(nodeHandle, out scale);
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
    /// World-scale setter, same pattern as NodeSetScale but calling the world-scale export.
    /// </summary>
    internal static RbfxApiResult NodeSetWorldScale(ulong nodeHandle, RbfxVector3 scale)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_set_world_scale(nodeHandle, scale);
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

    internal static RbfxApiResult NodeGetWorldScale(ulong nodeHandle, out RbfxVector3 scale)
    {
        // Zeroed before the call so every failure path returns a defined, all-zero scale.
        scale = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_world_scale(nodeHandle, out scale);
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
    /// Both handles go to native unchanged; this wrapper does not compare them or reject zero, so
    /// rules about cycles or self-parenting rest with the native side.
    /// </summary>
    internal static RbfxApiResult NodeSetParent(ulong childNodeHandle, ulong parentNodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_set_parent(childNodeHandle, parentNodeHandle);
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

    internal static RbfxApiResult NodeCreateChild(ulong parentNodeHandle, string name, out ulong childNodeHandle)
    {
        // Starts at 0, which serves as the no-node value on the load-failure paths; the name
        // string is passed as given.
        childNodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_create_child(parentNodeHandle, name, out childNodeHandle);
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

    internal static RbfxApiResult NodeGetParent(ulong childNodeHandle, out ulong parentNodeHandle)
    {
        // Starts at 0, so a load failure reads the same as no parent; only the returned code tells
        // a failure from a real answer.
        parentNodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_parent(childNodeHandle, out parentNodeHandle);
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

    internal static RbfxApiResult NodeGetParentRaw(ulong childNodeHandle, nint outParentNodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            // Raw form: the parent handle is written by native into the caller's memory at
            // outParentNodeHandle, which must hold a 64-bit value.
            return (RbfxApiResult)rbfx_node_get_parent(childNodeHandle, outParentNodeHandle);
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

    internal static RbfxApiResult NodeGetChildCount(ulong nodeHandle, out uint childCount)
    {
        // Count is 0 on load failure, which a caller looping over children will treat as no
        // children.
        childCount = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_child_count(nodeHandle, out childCount);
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
    /// Raw form: outChildCount must point to a writable 32-bit unsigned slot.
    /// </summary>
    internal static RbfxApiResult NodeGetChildCountRaw(ulong nodeHandle, nint outChildCount)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_child_count(nodeHandle, outChildCount);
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

    internal static RbfxApiResult NodeGetChildByIndex(ulong nodeHandle, uint childIndex, out ulong childNodeHandle)
    {
        // childIndex is not checked against the child count here; to walk children, call
        // NodeGetChildCount first and use 0 to count minus 1, so a count of 3 gives indexes 0, 1
        // and 2.
        childNodeHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_child_by_index(nodeHandle, childIndex, out childNodeHandle);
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

    internal static RbfxApiResult NodeGetChildByIndexRaw(ulong nodeHandle, uint childIndex, nint outChildNodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            // Raw form: the child handle is written into caller memory at outChildNodeHandle.
            return (RbfxApiResult)rbfx_node_get_child_by_index(nodeHandle, childIndex, outChildNodeHandle);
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
    /// Capacity is in bytes and outRequiredLen receives the size native needs; passing a zero
    /// pointer with capacity 0 is how NodeGetName asks for the size alone.
    /// </summary>
    internal static RbfxApiResult NodeGetNameRaw(ulong nodeHandle, nint outNameUtf8, uint outNameUtf8Capacity,
        out uint outRequiredLen)
    {
        outRequiredLen = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_get_name(nodeHandle, outNameUtf8, outNameUtf8Capacity, out outRequiredLen);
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

    internal static RbfxApiResult NodeGetName(ulong nodeHandle, out string nodeName)
    {
        nodeName = string.Empty;

        // First pass with no buffer only reports requiredLen. If the library is absent this
        // already returns NotImplemented, and nothing is allocated.
        var queryResult = NodeGetNameRaw(nodeHandle, nint.Zero, 0, out var requiredLen);
        if (queryResult != RbfxApiResult.Ok)
        {
            return queryResult;
        }

        // The code treats requiredLen as including one trailing terminator byte, so 0 or 1 means
        // an empty name; Ok is returned with the empty string and no second call is made.
        if (requiredLen <= 1)
        {
            return RbfxApiResult.Ok;
        }

        // Unmanaged buffer of exactly requiredLen bytes. The finally block frees it on every path,
        // including the early returns inside the try.
        nint buffer = Marshal.AllocHGlobal((int)requiredLen);
        try
        {
            // Second pass fills the buffer. writtenLen, not requiredLen, decides how many bytes
            // are copied, so the length native reports on this call is what gets decoded.
            var result = NodeGetNameRaw(nodeHandle, buffer, requiredLen, out var writtenLen);
            if (result != RbfxApiResult.Ok)
            {
                return result;
            }

            // Drops the terminator byte: a writtenLen of 4 for "Box" gives a byteLength of 3. The
            // conditional prevents unsigned wrap, since writtenLen minus 1 at 0 would become
            // uint.MaxValue.
            var byteLength = (int)Math.Max(0, writtenLen > 0 ? writtenLen - 1 : 0);
            if (byteLength == 0)
            {
                return RbfxApiResult.Ok;
            }

            // Bytes are copied into a managed array and then decoded, so lengths are in UTF-8
            // bytes. "Café" is 5 bytes, so requiredLen would be 6 while the string has 4
            // characters.
            var utf8 = new byte[byteLength];
            Marshal.Copy(buffer, utf8, 0, utf8.Length);
            nodeName = Encoding.UTF8.GetString(utf8);
            return RbfxApiResult.Ok;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// The managed name string is passed straight to the native setter; no length or character
    /// check happens here.
    /// </summary>
    internal static RbfxApiResult NodeSetName(ulong nodeHandle, string nodeName)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_set_name(nodeHandle, nodeName);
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
    /// Takes only the child handle, unlike NodeSetParent, which also names the new parent.
    /// </summary>
    internal static RbfxApiResult NodeDetachParent(ulong childNodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_detach_parent(childNodeHandle);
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

    internal static RbfxApiResult NodeLocalToWorldPosition(ulong nodeHandle, RbfxVector3 localPosition,
        out RbfxVector3 worldPosition)
    {
        // The conversion itself happens in native code; this wrapper only carries the vectors and
        // returns an all-zero world position on load failure.
        worldPosition = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_local_to_world_position(nodeHandle, localPosition, out worldPosition);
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
    /// Raw form: the converted position is written into caller memory at outWorldPosition, which
    /// must be shaped like RbfxVector3.
    /// </summary>
    internal static RbfxApiResult NodeLocalToWorldPositionRaw(ulong nodeHandle, RbfxVector3 localPosition,
        nint outWorldPosition)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_local_to_world_position(nodeHandle, localPosition, outWorldPosition);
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

    internal static RbfxApiResult NodeWorldToLocalPosition(ulong nodeHandle, RbfxVector3 worldPosition,
        out RbfxVector3 localPosition)
    {
        // Inverse direction of NodeLocalToWorldPosition, with the same default-on-failure rule for
        // the out vector.
        localPosition = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_world_to_local_position(nodeHandle, worldPosition, out localPosition);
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
    /// Raw form: outLocalPosition must point to writable RbfxVector3-shaped memory.
    /// </summary>
    internal static RbfxApiResult NodeWorldToLocalPositionRaw(ulong nodeHandle, RbfxVector3 worldPosition,
        nint outLocalPosition)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_world_to_local_position(nodeHandle, worldPosition, outLocalPosition);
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
    /// Target and up hint are passed as given; the up hint is not normalized or checked for zero
    /// length here.
    /// </summary>
    internal static RbfxApiResult NodeLookAt(ulong nodeHandle, RbfxVector3 targetWorldPosition, RbfxVector3 upHint)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_look_at(nodeHandle, targetWorldPosition, upHint);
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
    /// eventMask goes to native unchanged; which bits mean which events is decided on the native
    /// side.
    /// </summary>
    internal static RbfxApiResult NodeEventSubscribe(ulong nodeHandle, uint eventMask)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_event_subscribe(nodeHandle, eventMask);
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
    /// Takes only the node handle, so it does not accept a mask the way NodeEventSubscribe does.
    /// </summary>
    internal static RbfxApiResult NodeEventUnsubscribe(ulong nodeHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_event_unsubscribe(nodeHandle);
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

    internal static RbfxApiResult NodeEventPollCount(ulong nodeHandle, out int count)
    {
        // Count is 0 on failure, so a loop from 0 to count reads no items when the library is
        // absent.
        count = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_event_poll_count(nodeHandle, out count);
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

    internal static RbfxApiResult NodeEventPollItemByIndex(ulong nodeHandle, int index, out int eventKind)
    {
        // index is passed unchecked; read items with indexes 0 to count minus 1 after
        // NodeEventPollCount. eventKind is 0 on failure, and the wrapper does not interpret kinds.
        eventKind = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_event_poll_item_by_index(nodeHandle, index, out eventKind);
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
    /// componentHandle is assigned by the native call in the try and set to 0 in each catch instead
    /// of before the try; either way it is definitely assigned on every path. The handle returned
    /// here is what the static model, material and ComponentDestroy methods below expect.
    /// </summary>
    internal static RbfxApiResult NodeAttachStaticModel(ulong nodeHandle, out ulong componentHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_attach_static_model(nodeHandle, out componentHandle);
        }
        catch (DllNotFoundException ex)
        {
            componentHandle = 0;
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            componentHandle = 0;
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Takes a component handle such as the one from NodeAttachStaticModel; the wrapper does not
    /// track or clear handles after destroying them.
    /// </summary>
    internal static RbfxApiResult ComponentDestroy(ulong componentHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_component_destroy(componentHandle);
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
    /// The path string is passed as given; this wrapper does not check that the file exists or has
    /// a particular extension.
    /// </summary>
    internal static RbfxApiResult StaticModelSetModelPath(ulong componentHandle, string modelPath)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_static_model_set_model_path(componentHandle, modelPath);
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

    internal static RbfxApiResult LoadModelFromFile(ulong componentHandle, string filePath)
    {
        // Forwards to StaticModelSetModelPath, so the result and the state of interopError_ are
        // exactly what that method leaves.
        return StaticModelSetModelPath(componentHandle, filePath);
    }

    /// <summary>
    /// Both paths go to native unchanged; any check on the input format or on overwriting the
    /// output rests with the native side.
    /// </summary>
    internal static RbfxApiResult ConvertGlbToMdl(string inputModelPath, string outputMdlPath)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_model_convert_glb_to_mdl(inputModelPath, outputMdlPath);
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

    internal static RbfxApiResult ConvertGlbToMdlNextToSource(string inputModelPath, out string outputMdlPath)
    {
        // ChangeExtension replaces only the last extension: "/models/ship.glb" becomes
        // "/models/ship.mdl", and "/models/ship" becomes "/models/ship.mdl". A null input returns
        // null, which the coalesce turns into an empty string.
        outputMdlPath = Path.ChangeExtension(inputModelPath, ".mdl") ?? string.Empty;
        // An empty or whitespace path returns InvalidArgument without calling native and without
        // clearing interopError_, which then still holds whatever the previous wrapper call left
        // there.
        if (string.IsNullOrWhiteSpace(outputMdlPath))
        {
            return RbfxApiResult.InvalidArgument;
        }

        return ConvertGlbToMdl(inputModelPath, outputMdlPath);
    }

    /// <summary>
    /// Same shape as ConvertGlbToMdl, using the rbfxchar conversion export.
    /// </summary>
    internal static RbfxApiResult ConvertRbfxCharToMdl(string inputModelPath, string outputMdlPath)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_model_convert_rbfxchar_to_mdl(inputModelPath, outputMdlPath);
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

    internal static RbfxApiResult ConvertRbfxCharToMdlNextToSource(string inputModelPath, out string outputMdlPath)
    {
        // Output path is derived the same way as in ConvertGlbToMdlNextToSource and is returned to
        // the caller even when the conversion fails.
        outputMdlPath = Path.ChangeExtension(inputModelPath, ".mdl") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(outputMdlPath))
        {
            return RbfxApiResult.InvalidArgument;
        }

        return ConvertRbfxCharToMdl(inputModelPath, outputMdlPath);
    }

    /// <summary>
    /// Same shape as the other converters, using the rbfxseed conversion export.
    /// </summary>
    internal static RbfxApiResult ConvertRbfxSeedToMdl(string inputModelPath, string outputMdlPath)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_model_convert_rbfxseed_to_mdl(inputModelPath, outputMdlPath);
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

    internal static RbfxApiResult ConvertRbfxSeedToMdlNextToSource(string inputModelPath, out string outputMdlPath)
    {
        // Derives the .mdl path beside the input; the empty-path check below is the only
        // validation done before native is called.
        outputMdlPath = Path.ChangeExtension(inputModelPath, ".mdl") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(outputMdlPath))
        {
            return RbfxApiResult.InvalidArgument;
        }

        return ConvertRbfxSeedToMdl(inputModelPath, outputMdlPath);
    }

    /// <summary>
    /// Size-query and fill call for the component's model path, with the same pointer and capacity
    /// contract as NodeGetNameRaw.
    /// </summary>
    internal static RbfxApiResult StaticModelGetModelPathRaw(ulong componentHandle, nint outPathUtf8,
        uint outPathUtf8Capacity, out uint outRequiredLen)
    {
        outRequiredLen = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_static_model_get_model_path(componentHandle, outPathUtf8, outPathUtf8Capacity,
                out outRequiredLen);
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

    internal static RbfxApiResult StaticModelGetModelPath(ulong componentHandle, out string modelPath)
    {
        modelPath = string.Empty;

        // Follows the two-pass pattern of NodeGetName: size query first, so a load failure returns
        // before any allocation.
        var queryResult = StaticModelGetModelPathRaw(componentHandle, nint.Zero, 0, out var requiredLen);
        if (queryResult != RbfxApiResult.Ok)
        {
            return queryResult;
        }

        // A required length of 0 or 1 means no model path is set, and the empty string is returned
        // with Ok.
        if (requiredLen <= 1)
        {
            return RbfxApiResult.Ok;
        }

        // Sized from the first pass and freed in the finally block whatever the second pass
        // returns.
        nint buffer = Marshal.AllocHGlobal((int)requiredLen);
        try
        {
            var result = StaticModelGetModelPathRaw(componentHandle, buffer, requiredLen, out var writtenLen);
            if (result != RbfxApiResult.Ok)
            {
                return result;
            }

            // Same terminator trim as in NodeGetName: a writtenLen of 11 yields 10 path bytes, and
            // 0 yields none without unsigned wrap.
            var byteLength = (int)Math.Max(0, writtenLen > 0 ? writtenLen - 1 : 0);
            if (byteLength == 0)
            {
                return RbfxApiResult.Ok;
            }

            var utf8 = new byte[byteLength];
            Marshal.Copy(buffer, utf8, 0, utf8.Length);
            modelPath = Encoding.UTF8.GetString(utf8);
            return RbfxApiResult.Ok;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Sets a single material path for the component, while the getter below reads it per geometry
    /// index.
    /// </summary>
    internal static RbfxApiResult StaticModelSetMaterialPath(ulong componentHandle, string materialPath)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_static_model_set_material_path(componentHandle, materialPath);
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
    /// Raw material-path query; geometryIndex selects which geometry's material is read and is not
    /// range-checked here.
    /// </summary>
    internal static RbfxApiResult StaticModelGetMaterialPathRaw(ulong componentHandle, uint geometryIndex,
        nint outPathUtf8, uint outPathUtf8Capacity, out uint outRequiredLen)
    {
        outRequiredLen = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_static_model_get_material_path(componentHandle, geometryIndex, outPathUtf8,
                outPathUtf8Capacity, out outRequiredLen);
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

    internal static RbfxApiResult StaticModelGetMaterialPath(ulong componentHandle, uint geometryIndex,
        out string materialPath)
    {
        materialPath = string.Empty;

        // Size query for the chosen geometry; the same geometryIndex is passed to both passes so
        // the length and the bytes describe the same slot.
        var queryResult =
            StaticModelGetMaterialPathRaw(componentHandle, geometryIndex, nint.Zero, 0, out var requiredLen);
        if (queryResult != RbfxApiResult.Ok)
        {
            return queryResult;
        }

        if (requiredLen <= 1)
        {
            return RbfxApiResult.Ok;
        }

        // Buffer holds exactly the reported byte count and is released in the finally block on
        // every exit.
        nint buffer = Marshal.AllocHGlobal((int)requiredLen);
        try
        {
            var result = StaticModelGetMaterialPathRaw(componentHandle, geometryIndex, buffer, requiredLen,
                out var writtenLen);
            if (result != RbfxApiResult.Ok)
            {
                return result;
            }

            // Removes the trailing terminator before decoding, so a writtenLen of 1 leaves an
            // empty material path with Ok.
            var byteLength = (int)Math.Max(0, writtenLen > 0 ? writtenLen - 1 : 0);
            if (byteLength == 0)
            {
                return RbfxApiResult.Ok;
            }

            var utf8 = new byte[byteLength];
            Marshal.Copy(buffer, utf8, 0, utf8.Length);
            materialPath = Encoding.UTF8.GetString(utf8);
            return RbfxApiResult.Ok;
        }
        finally
        {
            // Freeing here also covers the early returns for a failed second pass or a zero-length
            // result.
            Marshal.FreeHGlobal(buffer);
        }
    }
}
