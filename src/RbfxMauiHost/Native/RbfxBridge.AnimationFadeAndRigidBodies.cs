/*
 * Wraps each native engine entry point in a method that clears a shared error string, makes the
 * call, and casts the native integer status to RbfxApiResult. If the native library or the named
 * export cannot be resolved, the wrapper catches that load failure, stores its message in
 * interopError_ and returns NotImplemented instead of throwing; any other exception reaches the
 * caller unchanged. Most getters come in two forms. The typed form sets its out values to
 * zero-like defaults first and then lets the native call overwrite them. The Raw form passes a
 * caller-supplied pointer straight through. Rigid bodies are reached through two handle families:
 * component handles from NodeAttachRigidBody go to the rbfx_rigid_body_* calls, and body handles
 * from RigidBodyCreateBox go to the rbfx_rigidbody_* calls.
 */
using System;
using System.Runtime.CompilerServices;

namespace RbfxMauiHost.Native;

internal static partial class RbfxBridge
{
    /// <summary>
    /// Reads the requested fade-out length for one animation on one controller layer. The
    /// controller getters take an animatedModelHandle and an animationPath, while the playback
    /// methods further down take a componentHandle and an animationName. On every return path
    /// fadeSeconds is defined: it is zero if the native call never ran, and otherwise it holds
    /// whatever the native call wrote.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadeOutSecondsRequested(ulong animatedModelHandle, string animationPath, int layer, out float fadeSeconds)
    {
        // Assigned before the try because both catch paths return without touching it, and C#
        // requires an out parameter to be set on every return. The zero is therefore what a caller
        // sees after a load failure.
        fadeSeconds = 0f;
        try
        {
            // Cleared first so that a message left by an earlier failed bridge call does not
            // remain after this one returns a native code. Every wrapper writes this one field, so
            // it only describes the most recent bridge call and should be read right after the
            // call it concerns.
            interopError_ = string.Empty;
            // The native status integer is cast as-is. A value with no named RbfxApiResult member
            // is passed through unchanged rather than being mapped or rejected.
            return (RbfxApiResult)rbfx_animation_controller_get_fade_out_seconds_requested(animatedModelHandle, animationPath, layer, out fadeSeconds);
        }
        catch (DllNotFoundException ex)
        {
            // DllNotFoundException means the native library itself could not be loaded. Its
            // message is kept in interopError_, and the call reports NotImplemented instead of
            // letting the exception escape.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
        catch (EntryPointNotFoundException ex)
        {
            // EntryPointNotFoundException means the library was found but lacks this export. A
            // library missing one export still lets the wrappers for its other exports run, and
            // only this wrapper reports NotImplemented.
            interopError_ = ex.Message;
            return RbfxApiResult.NotImplemented;
        }
    }

    /// <summary>
    /// Reads the stop fade-out length currently in effect. It calls a different native export from
    /// the Requested form and from the unqualified AnimationControllerGetStopFadeOutSeconds, so
    /// each of the three reads its own value.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetStopFadeOutSecondsCurrent(ulong animatedModelHandle, string animationPath, int layer, out float fadeSeconds)
    {
        fadeSeconds = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_stop_fade_out_seconds_current(animatedModelHandle, animationPath, layer, out fadeSeconds);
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
    /// Raw form of the current stop-fade read. The managed side neither allocates nor initializes
    /// the memory behind outFadeSeconds, so after a NotImplemented return that memory holds
    /// whatever the caller put there. The caller owns that memory for the duration of the call.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetStopFadeOutSecondsCurrentRaw(ulong animatedModelHandle, string animationPath, int layer, IntPtr outFadeSeconds)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_stop_fade_out_seconds_current(animatedModelHandle, animationPath, layer, outFadeSeconds);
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
    /// Requested stop fade-out length. It follows the same default-then-overwrite rule for
    /// fadeSeconds as the other typed getters.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetStopFadeOutSecondsRequested(ulong animatedModelHandle, string animationPath, int layer, out float fadeSeconds)
    {
        fadeSeconds = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_stop_fade_out_seconds_requested(animatedModelHandle, animationPath, layer, out fadeSeconds);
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
    /// Reads the playback speed currently in effect for the animation on the given layer.
    /// AnimationControllerGetSpeedRequested reads the requested speed through a separate export.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetSpeedCurrent(ulong animatedModelHandle, string animationPath, int layer, out float speed)
    {
        speed = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_speed_current(animatedModelHandle, animationPath, layer, out speed);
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
    /// Raw current-speed read. Unlike the typed form, it never writes to outSpeed itself, so after
    /// a load failure the target memory is exactly as the caller supplied it.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetSpeedCurrentRaw(ulong animatedModelHandle, string animationPath, int layer, IntPtr outSpeed)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_speed_current(animatedModelHandle, animationPath, layer, outSpeed);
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
    /// Requested speed. After a load failure speed is zero, which cannot be told apart from a real
    /// zero speed without checking the returned result.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetSpeedRequested(ulong animatedModelHandle, string animationPath, int layer, out float speed)
    {
        speed = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_speed_requested(animatedModelHandle, animationPath, layer, out speed);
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
    /// Current blend weight for the animation on the layer. weight stays zero until the native call
    /// writes it, and result and error handling match the other typed getters.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetWeightCurrent(ulong animatedModelHandle, string animationPath, int layer, out float weight)
    {
        weight = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_weight_current(animatedModelHandle, animationPath, layer, out weight);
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
    /// Raw current-weight read. The pointer is forwarded untouched, and interopError_ is cleared
    /// and set exactly as in the typed form.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetWeightCurrentRaw(ulong animatedModelHandle, string animationPath, int layer, IntPtr outWeight)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_weight_current(animatedModelHandle, animationPath, layer, outWeight);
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
    /// Requested blend weight, read through a different export from the current weight. Comparing
    /// the two shows whether a requested weight has been reached.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetWeightRequested(ulong animatedModelHandle, string animationPath, int layer, out float weight)
    {
        weight = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_weight_requested(animatedModelHandle, animationPath, layer, out weight);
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
    /// Stop fade-out length with no Current or Requested qualifier. It calls
    /// rbfx_animation_controller_get_stop_fade_out_seconds, which is a separate export from the
    /// _current and _requested ones above.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetStopFadeOutSeconds(ulong animatedModelHandle, string animationPath, int layer, out float fadeOutSeconds)
    {
        fadeOutSeconds = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_stop_fade_out_seconds(animatedModelHandle, animationPath, layer, out fadeOutSeconds);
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
    /// Raw form of the unqualified stop fade-out read. outFadeOutSeconds is passed straight to the
    /// native call with no managed default written first.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetStopFadeOutSecondsRaw(ulong animatedModelHandle, string animationPath, int layer, IntPtr outFadeOutSeconds)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_stop_fade_out_seconds(animatedModelHandle, animationPath, layer, outFadeOutSeconds);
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
    /// Returns the fade policy and its fade length from one native call. The policy arrives as a
    /// raw native value and is cast to RbfxAnimationControllerFadePolicy, while fadeSeconds is
    /// written directly by the native call.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadePolicy(ulong animatedModelHandle, string animationPath, int layer, out RbfxAnimationControllerFadePolicy policy, out float fadeSeconds)
    {
        // These defaults give policy None and zero seconds whenever the native call does not run,
        // so both out values are defined on the NotImplemented paths.
        policy = RbfxAnimationControllerFadePolicy.None;
        fadeSeconds = 0f;
        try
        {
            interopError_ = string.Empty;
            // The policy is read into a local because the native side writes a raw numeric value
            // rather than the managed enum. It is cast only after the call returns, so if the call
            // throws, policy keeps None.
            var rc = rbfx_animation_controller_get_fade_policy(animatedModelHandle, animationPath, layer, out var rawPolicy, out fadeSeconds);
            // The cast does not check that the number matches a defined policy. An unknown value
            // is carried through as an unnamed enum value.
            policy = (RbfxAnimationControllerFadePolicy)rawPolicy;
            return (RbfxApiResult)rc;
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
    /// Raw fade-policy read. Both outPolicy and outFadeSeconds are caller-owned pointers, and no
    /// enum conversion happens here, so the caller receives the policy in its native form.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadePolicyRaw(ulong animatedModelHandle, string animationPath, int layer, IntPtr outPolicy, IntPtr outFadeSeconds)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_fade_policy(animatedModelHandle, animationPath, layer, outPolicy, outFadeSeconds);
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
    /// Current fade policy only, without the fade length. It reads into a local and then casts, the
    /// same steps as AnimationControllerGetFadePolicy.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadePolicyCurrent(ulong animatedModelHandle, string animationPath, int layer, out RbfxAnimationControllerFadePolicy policy)
    {
        policy = RbfxAnimationControllerFadePolicy.None;
        try
        {
            interopError_ = string.Empty;
            var rc = rbfx_animation_controller_get_fade_policy_current(animatedModelHandle, animationPath, layer, out var rawPolicy);
            policy = (RbfxAnimationControllerFadePolicy)rawPolicy;
            return (RbfxApiResult)rc;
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
    /// Raw current-policy read. The policy reaches outPolicy in its native representation, with no
    /// cast to the managed enum.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadePolicyCurrentRaw(ulong animatedModelHandle, string animationPath, int layer, IntPtr outPolicy)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_fade_policy_current(animatedModelHandle, animationPath, layer, outPolicy);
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
    /// Requested fade policy. policy stays None unless the native call returns normally, and a
    /// native status is returned as-is even when it reports failure.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadePolicyRequested(ulong animatedModelHandle, string animationPath, int layer, out RbfxAnimationControllerFadePolicy policy)
    {
        policy = RbfxAnimationControllerFadePolicy.None;
        try
        {
            interopError_ = string.Empty;
            var rc = rbfx_animation_controller_get_fade_policy_requested(animatedModelHandle, animationPath, layer, out var rawPolicy);
            policy = (RbfxAnimationControllerFadePolicy)rawPolicy;
            return (RbfxApiResult)rc;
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
    /// Raw requested-policy read. The pointer is forwarded unchanged, and only the result code and
    /// interopError_ are managed here.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadePolicyRequestedRaw(ulong animatedModelHandle, string animationPath, int layer, IntPtr outPolicy)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_fade_policy_requested(animatedModelHandle, animationPath, layer, outPolicy);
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
    /// Current policy and fade length together, so the pair comes from a single native read rather
    /// than from two separate calls.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadeSnapshotCurrent(ulong animatedModelHandle, string animationPath, int layer, out RbfxAnimationControllerFadePolicy policy, out float fadeSeconds)
    {
        policy = RbfxAnimationControllerFadePolicy.None;
        fadeSeconds = 0f;
        try
        {
            interopError_ = string.Empty;
            // Example: if the native side writes a policy value of 0 and 0.25 seconds, the method
            // returns with policy cast from 0 and fadeSeconds set to 0.25. If the export is
            // missing, it returns NotImplemented with None and 0.
            var rc = rbfx_animation_controller_get_fade_snapshot_current(animatedModelHandle, animationPath, layer, out var rawPolicy, out fadeSeconds);
            policy = (RbfxAnimationControllerFadePolicy)rawPolicy;
            return (RbfxApiResult)rc;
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
    /// Raw form of the current fade snapshot. Both targets are written only by the native call,
    /// never by this wrapper.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadeSnapshotCurrentRaw(ulong animatedModelHandle, string animationPath, int layer, IntPtr outPolicy, IntPtr outFadeSeconds)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_fade_snapshot_current(animatedModelHandle, animationPath, layer, outPolicy, outFadeSeconds);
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
    /// Requested policy and fade length taken together, matching the current snapshot above so that
    /// the two pairs can be compared field by field.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadeSnapshotRequested(ulong animatedModelHandle, string animationPath, int layer, out RbfxAnimationControllerFadePolicy policy, out float fadeSeconds)
    {
        policy = RbfxAnimationControllerFadePolicy.None;
        fadeSeconds = 0f;
        try
        {
            interopError_ = string.Empty;
            // rawPolicy is cast only after the call returns. fadeSeconds, by contrast, is written
            // straight into the caller's out parameter.
            var rc = rbfx_animation_controller_get_fade_snapshot_requested(animatedModelHandle, animationPath, layer, out var rawPolicy, out fadeSeconds);
            policy = (RbfxAnimationControllerFadePolicy)rawPolicy;
            return (RbfxApiResult)rc;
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
    /// Raw requested snapshot. No enum conversion is done, so the caller reads the policy from
    /// outPolicy in its native form.
    /// </summary>
    internal static RbfxApiResult AnimationControllerGetFadeSnapshotRequestedRaw(ulong animatedModelHandle, string animationPath, int layer, IntPtr outPolicy, IntPtr outFadeSeconds)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_controller_get_fade_snapshot_requested(animatedModelHandle, animationPath, layer, outPolicy, outFadeSeconds);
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
    /// Fades the named animation on a component toward targetWeight over fadeTime. Both floats are
    /// forwarded without range checks, so any clamping or rejection of negative or out-of-range
    /// values happens, if at all, on the native side.
    /// </summary>
    internal static RbfxApiResult AnimationFade(ulong componentHandle, string animationName, float targetWeight, float fadeTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_fade(componentHandle, animationName, targetWeight, fadeTime);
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
    /// Stops the named animation with a fade of fadeTime. Like the other setters it has no out
    /// values, so its only outputs are the returned result and interopError_.
    /// </summary>
    internal static RbfxApiResult AnimationStop(ulong componentHandle, string animationName, float fadeTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_stop(componentHandle, animationName, fadeTime);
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
    /// Reads play state, weight and speed in one call. Example: if the library is missing, the
    /// caller gets NotImplemented with state Stopped, weight 0 and speed 0, and interopError_ holds
    /// the DllNotFoundException message.
    /// </summary>
    internal static RbfxApiResult AnimationGetState(ulong componentHandle, string animationName, out RbfxAnimationPlayState state, out float weight, out float speed)
    {
        state = RbfxAnimationPlayState.Stopped;
        weight = 0f;
        speed = 0f;
        try
        {
            interopError_ = string.Empty;
            // The state comes back as a raw value in playState and is cast after the call. Weight
            // and speed are written directly into the out parameters.
            var rc = rbfx_animation_get_state(componentHandle, animationName, out var playState, out weight, out speed);
            state = (RbfxAnimationPlayState)playState;
            return (RbfxApiResult)rc;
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
    /// Reads the animation position into normalizedTime. This wrapper neither scales nor clamps it,
    /// so its range is whatever the native side reports.
    /// </summary>
    internal static RbfxApiResult AnimationGetTime(ulong componentHandle, string animationName, out float normalizedTime)
    {
        normalizedTime = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_get_time(componentHandle, animationName, out normalizedTime);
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
    /// Sets the position from normalizedTime, forwarded unchanged. AnimationGetTime reads the same
    /// quantity back, so a set followed by a get shows what value the native side actually kept.
    /// </summary>
    internal static RbfxApiResult AnimationSetTime(ulong componentHandle, string animationName, float normalizedTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_set_time(componentHandle, animationName, normalizedTime);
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
    /// Sets playback speed for the named animation. The value is forwarded as given, including zero
    /// or negative numbers.
    /// </summary>
    internal static RbfxApiResult AnimationSetSpeed(ulong componentHandle, string animationName, float speed)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_set_speed(componentHandle, animationName, speed);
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
    /// Starts a fade-in lasting fadeTime. Unlike AnimationFade, no target weight is passed, so the
    /// end weight is chosen natively.
    /// </summary>
    internal static RbfxApiResult AnimationFadeIn(ulong componentHandle, string animationName, float fadeTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_fade_in(componentHandle, animationName, fadeTime);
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
    /// Starts a fade-out lasting fadeTime. AnimationStop also takes a fade time, but it calls a
    /// separate export.
    /// </summary>
    internal static RbfxApiResult AnimationFadeOut(ulong componentHandle, string animationName, float fadeTime)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_animation_fade_out(componentHandle, animationName, fadeTime);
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
    /// Sends target speed, target opacity and fade time in one call and gets back the resulting
    /// play state, weight and speed. This lets a caller apply the profile and read its effect
    /// without a second AnimationGetState call. targetOpacity is only forwarded; how it relates to
    /// the returned weight is decided natively.
    /// </summary>
    internal static RbfxApiResult AnimationApplyTrackProfile(ulong componentHandle, string animationName, float targetSpeed, float targetOpacity, float fadeTime, out RbfxAnimationPlayState state, out float weight, out float speed)
    {
        state = RbfxAnimationPlayState.Stopped;
        weight = 0f;
        speed = 0f;
        try
        {
            interopError_ = string.Empty;
            // As in AnimationGetState, the play state goes through a local and is cast after the
            // call, while weight and speed are written directly.
            var rc = rbfx_animation_apply_track_profile(componentHandle, animationName, targetSpeed, targetOpacity, fadeTime, out var playState, out weight, out speed);
            state = (RbfxAnimationPlayState)playState;
            return (RbfxApiResult)rc;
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
    /// Attaches a rigid body to the node and returns its component handle. componentHandle is 0
    /// whenever the native call did not run, so a 0 after NotImplemented only means that nothing
    /// was returned.
    /// </summary>
    internal static RbfxApiResult NodeAttachRigidBody(ulong nodeHandle, out ulong componentHandle)
    {
        componentHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_attach_rigid_body(nodeHandle, out componentHandle);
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
    /// Sets mass through the component-handle family (rbfx_rigid_body_*), which takes handles from
    /// NodeAttachRigidBody. RigidBodySetMass2 does the same for handles from RigidBodyCreateBox.
    /// </summary>
    internal static RbfxApiResult RigidBodySetMass(ulong componentHandle, float mass)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigid_body_set_mass(componentHandle, mass);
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
    /// Sets linear velocity on a component-handle body. The vector is passed by value, so the
    /// caller's RbfxVector3 is not changed.
    /// </summary>
    internal static RbfxApiResult RigidBodySetLinearVelocity(ulong componentHandle, RbfxVector3 velocity)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigid_body_set_linear_velocity(componentHandle, velocity);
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
    /// Reads linear velocity for a component-handle body. velocity is zeroed first, so a load
    /// failure yields the zero vector.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLinearVelocity(ulong componentHandle, out RbfxVector3 velocity)
    {
        velocity = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigid_body_get_linear_velocity(componentHandle, out velocity);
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
    /// Raw velocity read. outVelocity must address caller-owned memory, because this wrapper writes
    /// nothing there itself.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLinearVelocityRaw(ulong componentHandle, IntPtr outVelocity)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigid_body_get_linear_velocity(componentHandle, outVelocity);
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
    /// Applies an impulse to a component-handle body. RigidBodyApplyImpulse2 is the equivalent for
    /// body handles.
    /// </summary>
    internal static RbfxApiResult RigidBodyApplyImpulse(ulong componentHandle, RbfxVector3 impulse)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigid_body_apply_impulse(componentHandle, impulse);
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
    /// Attaches a collision shape to the node and returns a component handle, which is the kind of
    /// handle CollisionShapeSetBox takes. The handle is 0 when the native call did not run.
    /// </summary>
    internal static RbfxApiResult NodeAttachCollisionShape(ulong nodeHandle, out ulong componentHandle)
    {
        componentHandle = 0;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_node_attach_collision_shape(nodeHandle, out componentHandle);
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
    /// Sets the box on a collision shape component. This parameter is a size, while
    /// RigidBodyCreateBox takes halfExtents, so if both names hold, a size of 2,2,2 matches half
    /// extents of 1,1,1.
    /// </summary>
    internal static RbfxApiResult CollisionShapeSetBox(ulong componentHandle, RbfxVector3 size)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_collision_shape_set_box(componentHandle, size);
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
    /// Creates a box rigid body on the node in one call and returns a handle for the
    /// rbfx_rigidbody_* family. That family is used by RigidBodyDestroy and by the methods ending
    /// in 2.
    /// </summary>
    internal static RbfxApiResult RigidBodyCreateBox(ulong nodeHandle, float mass, RbfxVector3 halfExtents, bool isStatic, out ulong rigidBodyHandle)
    {
        rigidBodyHandle = 0;
        try
        {
            interopError_ = string.Empty;
            // isStatic is turned into 1 or 0 because the native export takes an integer flag; for
            // example, isStatic true sends 1.
            return (RbfxApiResult)rbfx_rigidbody_create_box(nodeHandle, mass, halfExtents, isStatic ? 1 : 0, out rigidBodyHandle);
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
    /// Destroys the body behind a handle from RigidBodyCreateBox. This call does not alter the
    /// caller's copy of the handle.
    /// </summary>
    internal static RbfxApiResult RigidBodyDestroy(ulong rigidBodyHandle)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_destroy(rigidBodyHandle);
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
    /// Sets mass through the body-handle family. It takes the handle from RigidBodyCreateBox, not a
    /// component handle from NodeAttachRigidBody.
    /// </summary>
    internal static RbfxApiResult RigidBodySetMass2(ulong rigidBodyHandle, float mass)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_mass(rigidBodyHandle, mass);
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
    /// Reads mass for a body handle. mass is zero after a load failure, so the returned result is
    /// needed to tell that apart from a real zero.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetMass(ulong rigidBodyHandle, out float mass)
    {
        mass = 0f;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_mass(rigidBodyHandle, out mass);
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
    /// Raw mass read. The pointer is forwarded with no managed default written into it.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetMassRaw(ulong rigidBodyHandle, IntPtr outMass)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_mass(rigidBodyHandle, outMass);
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
    /// Applies an impulse to a body handle. The vector is passed by value and is not range-checked
    /// here.
    /// </summary>
    internal static RbfxApiResult RigidBodyApplyImpulse2(ulong rigidBodyHandle, RbfxVector3 impulse)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_apply_impulse(rigidBodyHandle, impulse);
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
    /// Applies a force to a body handle. Only the body-handle family has a force call, so component
    /// handles have no equivalent here.
    /// </summary>
    internal static RbfxApiResult RigidBodyApplyForce2(ulong rigidBodyHandle, RbfxVector3 force)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_apply_force(rigidBodyHandle, force);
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
    /// Applies torque to a body handle. Like force, it exists only in the body-handle family.
    /// </summary>
    internal static RbfxApiResult RigidBodyApplyTorque2(ulong rigidBodyHandle, RbfxVector3 torque)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_apply_torque(rigidBodyHandle, torque);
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
    /// Sets linear velocity for a body handle. RigidBodySetLinearVelocity is the equivalent for
    /// component handles.
    /// </summary>
    internal static RbfxApiResult RigidBodySetLinearVelocity2(ulong rigidBodyHandle, RbfxVector3 velocity)
    {
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_set_linear_velocity(rigidBodyHandle, velocity);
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
    /// Reads linear velocity for a body handle. velocity starts as the zero vector and keeps it
    /// unless the native call writes a value.
    /// </summary>
    internal static RbfxApiResult RigidBodyGetLinearVelocity2(ulong rigidBodyHandle, out RbfxVector3 velocity)
    {
        velocity = default;
        try
        {
            interopError_ = string.Empty;
            return (RbfxApiResult)rbfx_rigidbody_get_linear_velocity(rigidBodyHandle, out velocity);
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
