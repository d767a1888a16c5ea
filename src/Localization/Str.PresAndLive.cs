/*
 * Maps each catalogue message to a static member of Str whose body passes a key string, spelled
 * the same as the member's name, to Get or Format. Messages without variable parts are read-only
 * properties that call Get(key). Messages with variable parts are methods that hand the key and
 * their arguments, in parameter order, to Format. No member holds state; each only forwards one
 * call. The key strings are written out by hand, so the compiler checks member names at call sites
 * but not the spelling of a key literal. Renaming a member leaves its key unchanged, while editing
 * a key literal needs the matching catalogue entry to change too.
 */
namespace NorroRia.Localization;

/// <summary>Typed access to the catalogue: `Str.App_Cancel` instead of a
/// string literal, so a typo is a compile error not a blank button.</summary>
public static partial class Str
{
    /// <summary>
    /// Method form: the three arguments are typed object and go unchanged to Format after the key.
    /// Str.Song_ModelProgress(x, y, z) becomes Format("Song_ModelProgress", x, y, z), so the order
    /// callers use is the order Format receives.
    /// </summary>
    public static string Song_ModelProgress(object a0, object a1, object a2) => Format("Song_ModelProgress", a0, a1, a2);
    /// <summary>
    /// Property form: the getter is expression-bodied, so Get runs on every read and this member
    /// caches nothing. A view that reads it once keeps the string returned at that moment.
    /// </summary>
    public static string Song_ModelChecking => Get("Song_ModelChecking");
    public static string Song_ModelFailed(object a0) => Format("Song_ModelFailed", a0);
    public static string Song_ModelBad(object a0) => Format("Song_ModelBad", a0);
    /// <summary>
    /// Pack_AskTitle, Pack_Yes and Pack_No take no arguments, while Pack_Ask and Pack_AskFree each
    /// take two. The two ask texts are separate keys, so the caller decides which one to show;
    /// neither member chooses between them.
    /// </summary>
    public static string Pack_AskTitle => Get("Pack_AskTitle");
    public static string Pack_Ask(object a0, object a1) => Format("Pack_Ask", a0, a1);
    public static string Pack_AskFree(object a0, object a1) => Format("Pack_AskFree", a0, a1);
    public static string Pack_Yes => Get("Pack_Yes");
    public static string Pack_No => Get("Pack_No");
    /// <summary>
    /// Takes four arguments and forwards them as Format("Pack_Progress", a0, a1, a2, a3). Removing
    /// or reordering a parameter here would move every later value into a different position of the
    /// call.
    /// </summary>
    public static string Pack_Progress(object a0, object a1, object a2, object a3) => Format("Pack_Progress", a0, a1, a2, a3);
    public static string Pack_Failed(object a0, object a1) => Format("Pack_Failed", a0, a1);
    public static string Pack_Installing(object a0) => Format("Pack_Installing", a0);
    /// <summary>
    /// Pack_Samples, Pack_Voice and Pack_Depth are plain labels with no slots; each one reads its
    /// own key.
    /// </summary>
    public static string Pack_Samples => Get("Pack_Samples");
    public static string Pack_Voice => Get("Pack_Voice");
    public static string Pack_Depth => Get("Pack_Depth");
    /// <summary>
    /// The Edit_LineTiming members share a prefix but differ in shape. Title, Hint, Listen and All
    /// are properties, Now takes three values, Done takes two and AllDone takes one.
    /// </summary>
    public static string Edit_LineTimingTitle => Get("Edit_LineTimingTitle");
    public static string Edit_LineTimingHint => Get("Edit_LineTimingHint");
    public static string Edit_LineTimingNow(object a0, object a1, object a2) => Format("Edit_LineTimingNow", a0, a1, a2);
    public static string Edit_LineTimingListen => Get("Edit_LineTimingListen");
    public static string Edit_LineTimingAll => Get("Edit_LineTimingAll");
    public static string Edit_LineTimingDone(object a0, object a1) => Format("Edit_LineTimingDone", a0, a1);
    public static string Edit_LineTimingAllDone(object a0) => Format("Edit_LineTimingAllDone", a0);
    /// <summary>
    /// Each refusal reason is its own argument-free key rather than one text with a reason slot.
    /// Adding another reason means adding both a new member and a new catalogue entry.
    /// </summary>
    public static string Edit_LineTimingRefuseStart => Get("Edit_LineTimingRefuseStart");
    public static string Edit_LineTimingRefuseEnd => Get("Edit_LineTimingRefuseEnd");
    public static string Edit_LineTimingRefuseOrder => Get("Edit_LineTimingRefuseOrder");
    public static string Edit_LineTimingRefuseNone => Get("Edit_LineTimingRefuseNone");
    /// <summary>
    /// Viseme_FileMissing passes one value, and Viseme_ClipProblem and Viseme_ReadFailed pass two
    /// each. Any object is accepted, and these members do no conversion of their own.
    /// </summary>
    public static string Viseme_FileMissing(object a0) => Format("Viseme_FileMissing", a0);
    public static string Viseme_ClipProblem(object a0, object a1) => Format("Viseme_ClipProblem", a0, a1);
    public static string Viseme_ReadFailed(object a0, object a1) => Format("Viseme_ReadFailed", a0, a1);
    /// <summary>
    /// The order of members has no effect on lookup, because each member finds its entry through
    /// its key string alone. That is why Edit_LaneFace and Blocking_Note can sit between other
    /// prefixes.
    /// </summary>
    public static string Edit_LaneFace => Get("Edit_LaneFace");
    public static string Blocking_Note(object a0) => Format("Blocking_Note", a0);
    /// <summary>
    /// Plan_ is the largest prefix here. Only Meters, Rebuilt, LockedOnOther, SetLine, Overlap and
    /// the three Desc members take arguments; the rest are fixed labels read as properties.
    /// </summary>
    public static string Plan_ModeTitle => Get("Plan_ModeTitle");
    public static string Plan_Mode3D => Get("Plan_Mode3D");
    public static string Plan_ModePlan => Get("Plan_ModePlan");
    public static string Plan_PickTitle => Get("Plan_PickTitle");
    public static string Plan_TurnLeft => Get("Plan_TurnLeft");
    public static string Plan_TurnRight => Get("Plan_TurnRight");
    public static string Plan_RoomWidth => Get("Plan_RoomWidth");
    public static string Plan_RoomDepth => Get("Plan_RoomDepth");
    public static string Plan_Reset => Get("Plan_Reset");
    public static string Plan_Camera => Get("Plan_Camera");
    public static string Plan_BackSide => Get("Plan_BackSide");
    /// <summary>
    /// The value is passed as object, so a double is boxed and this member does no rounding or unit
    /// formatting. Str.Plan_Meters(2.5) becomes Format("Plan_Meters", 2.5).
    /// </summary>
    public static string Plan_Meters(object a0) => Format("Plan_Meters", a0);
    public static string Plan_Rebuilt(object a0) => Format("Plan_Rebuilt", a0);
    /// <summary>
    /// Plan_LockedBlocking and Plan_LockedSitting are fixed texts, but Plan_LockedOnOther takes one
    /// value. Changing a call from one to the other means adding or dropping an argument, or the
    /// call no longer compiles.
    /// </summary>
    public static string Plan_LockedBlocking => Get("Plan_LockedBlocking");
    public static string Plan_LockedSitting => Get("Plan_LockedSitting");
    public static string Plan_LockedOnOther(object a0) => Format("Plan_LockedOnOther", a0);
    public static string Plan_Room => Get("Plan_Room");
    public static string Plan_Floor => Get("Plan_Floor");
    public static string Plan_SetLine(object a0) => Format("Plan_SetLine", a0);
    public static string Plan_HintPlace => Get("Plan_HintPlace");
    public static string Plan_HintSelect => Get("Plan_HintSelect");
    public static string Plan_Overlap(object a0) => Format("Plan_Overlap", a0);
    /// <summary>
    /// Plan_DescRoom takes three values and Plan_DescAt takes four. A caller switching between them
    /// must change its argument count, so the compiler catches a mismatch in arity but not in
    /// meaning.
    /// </summary>
    public static string Plan_DescRoom(object a0, object a1, object a2) => Format("Plan_DescRoom", a0, a1, a2);
    public static string Plan_DescAt(object a0, object a1, object a2, object a3) => Format("Plan_DescAt", a0, a1, a2, a3);
    /// <summary>
    /// Plan_LockedOnWall is a fixed text, unlike Plan_LockedOnOther, which takes a value.
    /// </summary>
    public static string Plan_LockedOnWall => Get("Plan_LockedOnWall");
    /// <summary>
    /// The hinge and swing choices come as pairs of whole strings (Left and Right, In and Out). A
    /// toggle therefore shows one of two keys instead of filling a slot in a shared text.
    /// </summary>
    public static string Plan_DoorHinge => Get("Plan_DoorHinge");
    public static string Plan_HingeLeft => Get("Plan_HingeLeft");
    public static string Plan_HingeRight => Get("Plan_HingeRight");
    public static string Plan_DoorSwing => Get("Plan_DoorSwing");
    public static string Plan_SwingIn => Get("Plan_SwingIn");
    public static string Plan_SwingOut => Get("Plan_SwingOut");
    public static string Plan_WindowSill => Get("Plan_WindowSill");
    public static string Plan_HintWall => Get("Plan_HintWall");
    /// <summary>
    /// Plan_DescWall takes three values, the same count as Plan_DescRoom, but it reads a separate
    /// key.
    /// </summary>
    public static string Plan_DescWall(object a0, object a1, object a2) => Format("Plan_DescWall", a0, a1, a2);
    /// <summary>
    /// The four wall names are separate properties, so each side has its own catalogue entry.
    /// </summary>
    public static string Plan_WallBack => Get("Plan_WallBack");
    public static string Plan_WallFront => Get("Plan_WallFront");
    public static string Plan_WallRight => Get("Plan_WallRight");
    public static string Plan_WallLeft => Get("Plan_WallLeft");
    /// <summary>
    /// Slides_ManualOn and Slides_ManualOff are a pair of fixed strings. Slides_Count is the only
    /// Slides_ member with arguments: two values, forwarded in order.
    /// </summary>
    public static string Slides_AdvanceManual => Get("Slides_AdvanceManual");
    public static string Slides_AdvanceTime => Get("Slides_AdvanceTime");
    public static string Slides_ManualOn => Get("Slides_ManualOn");
    public static string Slides_ManualOff => Get("Slides_ManualOff");
    /// <summary>
    /// The keyboard hint and the touch hint are separate keys; the caller picks one, and neither
    /// member checks the input device.
    /// </summary>
    public static string Slides_HintNextKeys => Get("Slides_HintNextKeys");
    public static string Slides_HintNextTouch => Get("Slides_HintNextTouch");
    public static string Slides_Count(object a0, object a1) => Format("Slides_Count", a0, a1);
    public static string Slides_PopupTitle => Get("Slides_PopupTitle");
    public static string Slides_PopupManual => Get("Slides_PopupManual");
    public static string Slides_PopupTime => Get("Slides_PopupTime");
    public static string Slides_PopupCurrent => Get("Slides_PopupCurrent");
    /// <summary>
    /// The Script_ members that report a failure each take one value, while the titles and buttons
    /// take none.
    /// </summary>
    public static string Script_FromScript => Get("Script_FromScript");
    public static string Script_PickScriptTitle => Get("Script_PickScriptTitle");
    public static string Script_PickPdfTitle => Get("Script_PickPdfTitle");
    public static string Script_ResultTitle(object a0) => Format("Script_ResultTitle", a0);
    /// <summary>
    /// Script_Summary carries five arguments, the most of any member here. It forwards them as
    /// Format("Script_Summary", a0, a1, a2, a3, a4).
    /// </summary>
    public static string Script_Summary(object a0, object a1, object a2, object a3, object a4) => Format("Script_Summary", a0, a1, a2, a3, a4);
    public static string Script_ProblemsHead(object a0) => Format("Script_ProblemsHead", a0);
    public static string Script_NotesHead(object a0) => Format("Script_NotesHead", a0);
    public static string Script_NoNotes => Get("Script_NoNotes");
    public static string Script_Extracted => Get("Script_Extracted");
    public static string Script_Create => Get("Script_Create");
    public static string Script_LoadFailed(object a0) => Format("Script_LoadFailed", a0);
    public static string Script_PdfFailed(object a0) => Format("Script_PdfFailed", a0);
    /// <summary>
    /// Talk_Summary sits among Script_ members, but its key is its own name, "Talk_Summary".
    /// Neither its position nor its neighbours tie it to the Script_ entries.
    /// </summary>
    public static string Talk_Summary(object a0, object a1) => Format("Talk_Summary", a0, a1);
    public static string Script_Created(object a0) => Format("Script_Created", a0);
    public static string Script_BuildFailed(object a0) => Format("Script_BuildFailed", a0);
    public static string Script_DetailsInJapanese => Get("Script_DetailsInJapanese");
    /// <summary>
    /// Export_VideoSlidesNotIncluded is a property, while Export_VideoSlidesIncluded takes two
    /// values. They are distinct keys, not one text switched by a flag.
    /// </summary>
    public static string Export_VideoSlidesNotIncluded => Get("Export_VideoSlidesNotIncluded");
    public static string Script_PickVideoTitle(object a0) => Format("Script_PickVideoTitle", a0);
    public static string Video_PlayFailed(object a0, object a1) => Format("Video_PlayFailed", a0, a1);
    public static string Export_VideoSlidesIncluded(object a0, object a1) => Format("Export_VideoSlidesIncluded", a0, a1);
    /// <summary>
    /// Of the note variants, Unreadable and Broken take two values, while Shorter and Longer take
    /// three each. Each shape must match what its caller passes.
    /// </summary>
    public static string Export_VideoNoteUnreadable(object a0, object a1) => Format("Export_VideoNoteUnreadable", a0, a1);
    public static string Export_VideoNoteShorter(object a0, object a1, object a2) => Format("Export_VideoNoteShorter", a0, a1, a2);
    public static string Export_VideoNoteLonger(object a0, object a1, object a2) => Format("Export_VideoNoteLonger", a0, a1, a2);
    public static string Export_VideoNoteBroken(object a0, object a1) => Format("Export_VideoNoteBroken", a0, a1);
    /// <summary>
    /// Video_HevcHint is a fixed text with no slots.
    /// </summary>
    public static string Video_HevcHint => Get("Video_HevcHint");
    /// <summary>
    /// The Pres_ properties are fixed labels for buttons and headings; the methods below them carry
    /// values.
    /// </summary>
    public static string Pres_ReceivedViewOnly => Get("Pres_ReceivedViewOnly");
    public static string Pres_SectionTitle => Get("Pres_SectionTitle");
    public static string Pres_UrlPlaceholder => Get("Pres_UrlPlaceholder");
    public static string Pres_OpenUrl => Get("Pres_OpenUrl");
    public static string Pres_ScanQr => Get("Pres_ScanQr");
    public static string Pres_MakeQr => Get("Pres_MakeQr");
    public static string Pres_Diagnose => Get("Pres_Diagnose");
    public static string Pres_StopDownload => Get("Pres_StopDownload");
    public static string Pres_MakePack => Get("Pres_MakePack");
    public static string Pres_ReceivedTitle => Get("Pres_ReceivedTitle");
    public static string Pres_NoReceived => Get("Pres_NoReceived");
    /// <summary>
    /// Pres_ReceivedRow forwards four values per call, in parameter order. A list that formats one
    /// row per item calls it once for each item, and each call reads its entry through Get again.
    /// </summary>
    public static string Pres_ReceivedRow(object a0, object a1, object a2, object a3) => Format("Pres_ReceivedRow", a0, a1, a2, a3);
    public static string Pres_ConfirmTitle => Get("Pres_ConfirmTitle");
    /// <summary>
    /// Pres_ConfirmBody takes four values. Pres_ConfirmMobile and Pres_SizeUnknown are fixed texts
    /// with their own keys, so the caller composes them separately.
    /// </summary>
    public static string Pres_ConfirmBody(object a0, object a1, object a2, object a3) => Format("Pres_ConfirmBody", a0, a1, a2, a3);
    public static string Pres_ConfirmMobile => Get("Pres_ConfirmMobile");
    public static string Pres_SizeUnknown => Get("Pres_SizeUnknown");
    /// <summary>
    /// Pres_EstimateSeconds takes two values, while the At10 and Measured variants are
    /// argument-free keys.
    /// </summary>
    public static string Pres_EstimateSeconds(object a0, object a1) => Format("Pres_EstimateSeconds", a0, a1);
    public static string Pres_EstimateAt10 => Get("Pres_EstimateAt10");
    public static string Pres_EstimateMeasured => Get("Pres_EstimateMeasured");
    public static string Pres_Open => Get("Pres_Open");
    /// <summary>
    /// Pres_Downloading passes four values, the same count as Pres_Progress... forwarded as
    /// Format("Pres_Downloading", a0, a1, a2, a3).
    /// </summary>
    public static string Pres_Downloading(object a0, object a1, object a2, object a3) => Format("Pres_Downloading", a0, a1, a2, a3);
    public static string Pres_Checking => Get("Pres_Checking");
    /// <summary>
    /// Pres_Refused takes one value and Pres_RefusedReopened takes two; they read separate keys.
    /// </summary>
    public static string Pres_Refused(object a0) => Format("Pres_Refused", a0);
    public static string Pres_RefusedReopened(object a0, object a1) => Format("Pres_RefusedReopened", a0, a1);
    public static string Pres_OfflineCached(object a0) => Format("Pres_OfflineCached", a0);
    public static string Pres_NotModified => Get("Pres_NotModified");
    public static string Pres_FaceWarn => Get("Pres_FaceWarn");
    /// <summary>
    /// Pres_Made takes three values and Pres_MadeActors takes one.
    /// </summary>
    public static string Pres_Made(object a0, object a1, object a2) => Format("Pres_Made", a0, a1, a2);
    public static string Pres_MadeActors(object a0) => Format("Pres_MadeActors", a0);
    public static string Pres_SplitActorsOn => Get("Pres_SplitActorsOn");
    public static string Pres_SplitActorsOff => Get("Pres_SplitActorsOff");
    public static string Pres_FallbackStarter(object a0) => Format("Pres_FallbackStarter", a0);
    public static string Pres_FallbackAuto => Get("Pres_FallbackAuto");
    public static string Pres_FallbackTitle => Get("Pres_FallbackTitle");
    public static string Pres_FallbackUnknown => Get("Pres_FallbackUnknown");
    public static string Motions_MotionLook(object a0) => Format("Motions_MotionLook", a0);
    /// <summary>
    /// PresActor_ is a separate prefix from Pres_, and each member still reads only its own key.
    /// Fallback and FallbackNoPack take one value, and FallbackFailed takes two.
    /// </summary>
    public static string PresActor_Fallback(object a0) => Format("PresActor_Fallback", a0);
    public static string PresActor_FallbackFailed(object a0, object a1) => Format("PresActor_FallbackFailed", a0, a1);
    public static string PresActor_FallbackNoPack(object a0) => Format("PresActor_FallbackNoPack", a0);
    public static string PresActor_Swapped => Get("PresActor_Swapped");
    public static string PresActor_FailedStatus(object a0) => Format("PresActor_FailedStatus", a0);
    public static string Pres_MakeFailed(object a0) => Format("Pres_MakeFailed", a0);
    public static string Pres_NoSlides => Get("Pres_NoSlides");
    public static string Pres_QrMade(object a0, object a1) => Format("Pres_QrMade", a0, a1);
    public static string Pres_BadUrl(object a0) => Format("Pres_BadUrl", a0);
    public static string Pres_DiagRunning(object a0) => Format("Pres_DiagRunning", a0);
    public static string Pres_DiagDone(object a0, object a1) => Format("Pres_DiagDone", a0, a1);
    public static string Pres_Opening => Get("Pres_Opening");
    /// <summary>
    /// The Home_Pres members are mostly fixed texts; only Home_PresSeen takes a value.
    /// </summary>
    public static string Home_PresTitle => Get("Home_PresTitle");
    public static string Home_PresDesc => Get("Home_PresDesc");
    public static string Home_PresUrl => Get("Home_PresUrl");
    public static string Home_PresUrlPrompt => Get("Home_PresUrlPrompt");
    public static string Home_PresSeen(object a0) => Format("Home_PresSeen", a0);
    public static string Home_PresSeenTitle => Get("Home_PresSeenTitle");
    public static string Home_PresSeenHint => Get("Home_PresSeenHint");
    /// <summary>
    /// Live_CameraStart and Live_CameraStop are a pair of fixed labels.
    /// </summary>
    public static string Live_CameraStart => Get("Live_CameraStart");
    public static string Live_CameraStop => Get("Live_CameraStop");
    /// <summary>
    /// Live_GuideCount takes one value, and the other guide texts are fixed.
    /// </summary>
    public static string Live_GuideCount(object a0) => Format("Live_GuideCount", a0);
    public static string Live_GuideHold => Get("Live_GuideHold");
    public static string Live_GuideCloser => Get("Live_GuideCloser");
    public static string Live_GuideAim => Get("Live_GuideAim");
    public static string Live_GuideLevel => Get("Live_GuideLevel");
    public static string Live_Unavailable => Get("Live_Unavailable");
    public static string Live_NoCameraPermission => Get("Live_NoCameraPermission");
    /// <summary>
    /// Live_Status takes two values, in order.
    /// </summary>
    public static string Live_Status(object a0, object a1) => Format("Live_Status", a0, a1);
    public static string Live_PreviewShow => Get("Live_PreviewShow");
    /// <summary>
    /// The preview caption comes as two keys with the same two-value shape. Switching between them
    /// changes the key and leaves the arguments as they are.
    /// </summary>
    public static string Live_PreviewCaption(object a0, object a1) => Format("Live_PreviewCaption", a0, a1);
    public static string Live_PreviewCaptionRec(object a0, object a1) => Format("Live_PreviewCaptionRec", a0, a1);
    public static string Live_SendStatus(object a0, object a1, object a2) => Format("Live_SendStatus", a0, a1, a2);
    public static string Live_SendConnecting => Get("Live_SendConnecting");
    public static string Live_SendConnected => Get("Live_SendConnected");
    public static string Live_RecvWaiting(object a0) => Format("Live_RecvWaiting", a0);
    public static string Live_RecvStatus(object a0, object a1, object a2) => Format("Live_RecvStatus", a0, a1, a2);
    public static string Live_RecvCalib(object a0) => Format("Live_RecvCalib", a0);
    /// <summary>
    /// Live_Prep is a run of fixed texts with no arguments, each its own key; Live_RecvPrep is the
    /// one nearby member that takes a value.
    /// </summary>
    public static string Live_PrepPlace => Get("Live_PrepPlace");
    public static string Live_PrepEnter => Get("Live_PrepEnter");
    public static string Live_PrepCloser => Get("Live_PrepCloser");
    public static string Live_PrepBack => Get("Live_PrepBack");
    public static string Live_PrepTiltDown => Get("Live_PrepTiltDown");
    public static string Live_PrepTiltUp => Get("Live_PrepTiltUp");
    public static string Live_PrepRight => Get("Live_PrepRight");
    public static string Live_PrepLeft => Get("Live_PrepLeft");
    public static string Live_PrepPosOk => Get("Live_PrepPosOk");
    public static string Live_PrepPosTimeout => Get("Live_PrepPosTimeout");
    public static string Live_PrepCalm => Get("Live_PrepCalm");
    public static string Live_PrepRetry => Get("Live_PrepRetry");
    public static string Live_PrepHold => Get("Live_PrepHold");
    public static string Live_PrepOk => Get("Live_PrepOk");
    public static string Live_PrepStart => Get("Live_PrepStart");
    public static string Live_PrepRedo => Get("Live_PrepRedo");
    public static string Live_RecvPrep(object a0) => Format("Live_RecvPrep", a0);
    /// <summary>
    /// Home_AppTitle and Home_ByLine are read through Get like any other property and are not
    /// constants.
    /// </summary>
    public static string Home_AppTitle => Get("Home_AppTitle");
    public static string Home_ByLine => Get("Home_ByLine");
    /// <summary>
    /// Photo_DeniedSettings takes one value.
    /// </summary>
    public static string Photo_DeniedSettings(object a0) => Format("Photo_DeniedSettings", a0);
    public static string Live_RecvStart => Get("Live_RecvStart");
    public static string Live_SendStart => Get("Live_SendStart");
    public static string Live_PanelRecvTitle => Get("Live_PanelRecvTitle");
    public static string Live_PanelSendTitle => Get("Live_PanelSendTitle");
    public static string Live_PanelCameraTitle => Get("Live_PanelCameraTitle");
    public static string Live_RecvQrHint => Get("Live_RecvQrHint");
    /// <summary>
    /// Live_RecvAddr takes three values, forwarded in order.
    /// </summary>
    public static string Live_RecvAddr(object a0, object a1, object a2) => Format("Live_RecvAddr", a0, a1, a2);
    public static string Live_RecvWaitingFor(object a0) => Format("Live_RecvWaitingFor", a0);
    public static string Live_RecvQrTapHint => Get("Live_RecvQrTapHint");
    /// <summary>
    /// The stop texts are fixed keys; the Stopped members below them take values.
    /// </summary>
    public static string Live_StopHold => Get("Live_StopHold");
    public static string Live_StopHolding => Get("Live_StopHolding");
    public static string Live_StopTooShort => Get("Live_StopTooShort");
    public static string Live_Stopping => Get("Live_Stopping");
    /// <summary>
    /// Live_StoppedHere and Live_StoppedByPhone take one value, and Live_StoppedByPeer takes two.
    /// </summary>
    public static string Live_StoppedHere(object a0) => Format("Live_StoppedHere", a0);
    public static string Live_StoppedByPhone(object a0) => Format("Live_StoppedByPhone", a0);
    public static string Live_StoppedByPeer(object a0, object a1) => Format("Live_StoppedByPeer", a0, a1);
    public static string Live_ConnectingTo(object a0) => Format("Live_ConnectingTo", a0);
    public static string Live_SendConfirmTitle => Get("Live_SendConfirmTitle");
    public static string Live_SendConfirm(object a0) => Format("Live_SendConfirm", a0);
    public static string Live_SendConfirmYes => Get("Live_SendConfirmYes");
    public static string Live_SendConfirmNo => Get("Live_SendConfirmNo");
    /// <summary>
    /// Live_NotLiveQr and Live_NewerLiveQr are fixed, while Live_BadLiveQr takes one value.
    /// </summary>
    public static string Live_NotLiveQr => Get("Live_NotLiveQr");
    public static string Live_BadLiveQr(object a0) => Format("Live_BadLiveQr", a0);
    public static string Live_NewerLiveQr => Get("Live_NewerLiveQr");
    public static string Live_OnlyPhone => Get("Live_OnlyPhone");
    public static string Live_PeerFallback => Get("Live_PeerFallback");
    public static string Live_Busy => Get("Live_Busy");
    /// <summary>
    /// LiveSlides_Chosen, FilesLabel, PageOf and ActorOnlyPage take two values; Failed and Notes
    /// take one.
    /// </summary>
    public static string LiveSlides_None => Get("LiveSlides_None");
    public static string LiveSlides_Chosen(object a0, object a1) => Format("LiveSlides_Chosen", a0, a1);
    public static string LiveSlides_PopupTitle => Get("LiveSlides_PopupTitle");
    public static string LiveSlides_PickFiles => Get("LiveSlides_PickFiles");
    public static string LiveSlides_FromPack => Get("LiveSlides_FromPack");
    public static string LiveSlides_Clear => Get("LiveSlides_Clear");
    public static string LiveSlides_NoPacks => Get("LiveSlides_NoPacks");
    public static string LiveSlides_PickTitle => Get("LiveSlides_PickTitle");
    public static string LiveSlides_Failed(object a0) => Format("LiveSlides_Failed", a0);
    public static string LiveSlides_Notes(object a0) => Format("LiveSlides_Notes", a0);
    public static string LiveSlides_FilesLabel(object a0, object a1) => Format("LiveSlides_FilesLabel", a0, a1);
    public static string LiveSlides_PageOf(object a0, object a1) => Format("LiveSlides_PageOf", a0, a1);
    /// <summary>
    /// LiveSlides_ActorOnlyPage takes two values, but LiveSlides_ActorOnlyStart takes none; they
    /// read separate keys.
    /// </summary>
    public static string LiveSlides_ActorOnlyPage(object a0, object a1) => Format("LiveSlides_ActorOnlyPage", a0, a1);
    public static string LiveSlides_ActorOnlyStart => Get("LiveSlides_ActorOnlyStart");
    public static string LiveSlides_ViewActor => Get("LiveSlides_ViewActor");
    public static string LiveSlides_ViewNormal => Get("LiveSlides_ViewNormal");
    public static string LiveSlides_ViewSmall => Get("LiveSlides_ViewSmall");
    public static string LiveSlides_ViewSlides => Get("LiveSlides_ViewSlides");
    /// <summary>
    /// The LiveBoard_ members follow the same two shapes: fixed labels as properties, and texts
    /// with values as methods.
    /// </summary>
    public static string LiveBoard_Start => Get("LiveBoard_Start");
    public static string LiveBoard_Title => Get("LiveBoard_Title");
    public static string LiveBoard_AsBoard => Get("LiveBoard_AsBoard");
    public static string LiveBoard_Name => Get("LiveBoard_Name");
    public static string LiveBoard_ByPhone => Get("LiveBoard_ByPhone");
    public static string LiveBoard_StoppedByBoard(object a0) => Format("LiveBoard_StoppedByBoard", a0);
    public static string LiveBoard_PanelOn(object a0) => Format("LiveBoard_PanelOn", a0);
    public static string LiveBoard_PanelLost => Get("LiveBoard_PanelLost");
    public static string LiveBoard_Prev => Get("LiveBoard_Prev");
    /// <summary>
    /// LiveBoard_NextBtn and LiveBoard_Next are distinct keys even though both names mention
    /// "next", so each resolves to its own entry.
    /// </summary>
    public static string LiveBoard_NextBtn => Get("LiveBoard_NextBtn");
    public static string LiveBoard_Next => Get("LiveBoard_Next");
    public static string LiveBoard_ViewCmd => Get("LiveBoard_ViewCmd");
    public static string LiveBoard_Quit => Get("LiveBoard_Quit");
    public static string LiveBoard_QuitTitle => Get("LiveBoard_QuitTitle");
    public static string LiveBoard_QuitAsk => Get("LiveBoard_QuitAsk");
    public static string LiveBoard_QuitYes => Get("LiveBoard_QuitYes");
    public static string LiveBoard_NotDelivered(object a0) => Format("LiveBoard_NotDelivered", a0);
    public static string LiveBoard_TooMany => Get("LiveBoard_TooMany");
    public static string LiveBoard_Stopped(object a0) => Format("LiveBoard_Stopped", a0);
    public static string LiveBoard_Live(object a0) => Format("LiveBoard_Live", a0);
    public static string LiveBoard_Prep => Get("LiveBoard_Prep");
    public static string LiveBoard_Calib => Get("LiveBoard_Calib");
    public static string LiveBoard_CamLost => Get("LiveBoard_CamLost");
    public static string LiveBoard_WaitCam => Get("LiveBoard_WaitCam");
    public static string LiveBoard_Connecting => Get("LiveBoard_Connecting");
    /// <summary>
    /// LiveBoard_ConnOn and LiveBoard_ConnOff both take one value, whereas LiveBoard_CamOn takes
    /// one and LiveBoard_CamOff takes none.
    /// </summary>
    public static string LiveBoard_ConnOn(object a0) => Format("LiveBoard_ConnOn", a0);
    public static string LiveBoard_ConnOff(object a0) => Format("LiveBoard_ConnOff", a0);
    public static string LiveBoard_CamOn(object a0) => Format("LiveBoard_CamOn", a0);
    public static string LiveBoard_CamOff => Get("LiveBoard_CamOff");
    public static string LiveBoard_NoSlides => Get("LiveBoard_NoSlides");
    public static string LiveBoard_SlideNone(object a0) => Format("LiveBoard_SlideNone", a0);
    public static string LiveBoard_NoteNext => Get("LiveBoard_NoteNext");
    public static string LiveBoard_Note(object a0) => Format("LiveBoard_Note", a0);
    public static string LiveBoard_Gone(object a0) => Format("LiveBoard_Gone", a0);
    public static string LiveBoard_StartPrep => Get("LiveBoard_StartPrep");
    public static string LiveBoard_HoldTitle => Get("LiveBoard_HoldTitle");
    public static string LiveBoard_HoldHint => Get("LiveBoard_HoldHint");
    public static string LiveBoard_CamQr => Get("LiveBoard_CamQr");
    public static string LiveBoard_SameWifi(object a0) => Format("LiveBoard_SameWifi", a0);
    public static string LiveBoard_RecvHold(object a0) => Format("LiveBoard_RecvHold", a0);
    /// <summary>
    /// The Stream_ members are all fixed texts read through Get.
    /// </summary>
    public static string Stream_Start => Get("Stream_Start");
    public static string Stream_ConfirmTitle => Get("Stream_ConfirmTitle");
    public static string Stream_ConfirmBody => Get("Stream_ConfirmBody");
    /// <summary>
    /// This is the last member. A new message follows the same pattern: a property when the text
    /// has no slots, or a method with one object parameter per value otherwise, and in either case
    /// the key string is spelled like the member name.
    /// </summary>
    public static string Stream_ConfirmYes => Get("Stream_ConfirmYes");
}
