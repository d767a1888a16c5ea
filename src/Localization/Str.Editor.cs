/*
 * Maps every user-facing text of the app to a static member of Str, so callers write
 * Str.Record_NoMic or Str.Export_Failed(err) instead of passing raw key strings. Members that need
 * no values are read-only properties that call Get with their key. Members that take values are
 * methods that call Format with the key, followed by their arguments in the same order. Nothing is
 * stored here, so every access calls Get or Format again and returns whatever they produce at that
 * moment. Each key literal equals its member name, and members are grouped by the prefix before
 * the underscore.
 */
namespace NorroRia.Localization;

public static partial class Str
{
    /// <summary>
    /// The Template_ group begins here. The three parameters go to Format as a0, a1, a2 in exactly
    /// this order, so argument position is the only link between a caller's value and its place in
    /// the text. Because they are typed object, an int or double passed here is boxed, and how it
    /// is rendered is left to Format.
    /// </summary>
    public static string Template_ListItem(object a0, object a1, object a2) => Format("Template_ListItem", a0, a1, a2);
    /// <summary>
    /// This is an expression-bodied property, not a field, so Get runs again on every read. A
    /// caller that keeps the returned string holds the text as it was then, while reading
    /// Str.Template_StatusIntro again gets whatever Get returns now.
    /// </summary>
    public static string Template_StatusIntro => Get("Template_StatusIntro");
    /// <summary>
    /// Passing null still compiles, because the parameter is object. Nothing in this class checks
    /// the value; it reaches Format unchanged.
    /// </summary>
    public static string Template_ListFailed(object a0) => Format("Template_ListFailed", a0);
    public static string Template_ListHint => Get("Template_ListHint");
    public static string Template_Blanks => Get("Template_Blanks");
    public static string Template_ScriptHeader(object a0, object a1) => Format("Template_ScriptHeader", a0, a1);
    /// <summary>
    /// The key string repeats the member name. If this member is renamed without changing its
    /// literal, the old key keeps being looked up.
    /// </summary>
    public static string Template_LineN(object a0) => Format("Template_LineN", a0);
    public static string Template_TitleNamed(object a0) => Format("Template_TitleNamed", a0);
    public static string Template_FormHint(object a0) => Format("Template_FormHint", a0);
    public static string Template_BackToList => Get("Template_BackToList");
    /// <summary>
    /// Template_LoadFailed and Template_CreateFailed are separate keys with one value each, so
    /// their texts can differ even when callers pass the same kind of value.
    /// </summary>
    public static string Template_LoadFailed(object a0) => Format("Template_LoadFailed", a0);
    public static string Template_CreateFailed(object a0) => Format("Template_CreateFailed", a0);
    public static string Template_ProblemsHeader => Get("Template_ProblemsHeader");
    /// <summary>
    /// The Record_ group begins. Record_NoScript, Record_ScriptHasTimes and Record_NoFile each take
    /// one value, and an empty string is passed on unchanged.
    /// </summary>
    public static string Record_NoScript(object a0) => Format("Record_NoScript", a0);
    public static string Record_ScriptHasTimes(object a0) => Format("Record_ScriptHasTimes", a0);
    public static string Record_NoFile(object a0) => Format("Record_NoFile", a0);
    /// <summary>
    /// Record_TitleTemplate and Record_TitleScene share a two-value shape under separate keys, so
    /// the method the caller chooses decides which text is used.
    /// </summary>
    public static string Record_TitleTemplate(object a0, object a1) => Format("Record_TitleTemplate", a0, a1);
    public static string Record_TitleScene(object a0, object a1) => Format("Record_TitleScene", a0, a1);
    public static string Record_WhatCurrent => Get("Record_WhatCurrent");
    public static string Record_WhatRecorded => Get("Record_WhatRecorded");
    public static string Record_WhatPicked(object a0) => Format("Record_WhatPicked", a0);
    public static string Record_NoRecordingYet => Get("Record_NoRecordingYet");
    public static string Record_OpenFailed(object a0) => Format("Record_OpenFailed", a0);
    /// <summary>
    /// Being properties, Record_MicDenied and Record_NoMic cannot be given arguments by mistake.
    /// The one-value members around them fail to compile if called without one.
    /// </summary>
    public static string Record_MicDenied => Get("Record_MicDenied");
    public static string Record_NoMic => Get("Record_NoMic");
    public static string Record_RecordingHint => Get("Record_RecordingHint");
    public static string Record_IndexRecording(object a0, object a1, object a2) => Format("Record_IndexRecording", a0, a1, a2);
    public static string Record_StartFailed(object a0) => Format("Record_StartFailed", a0);
    public static string Record_StopFailed(object a0) => Format("Record_StopFailed", a0);
    public static string Record_PickTitle => Get("Record_PickTitle");
    public static string Record_PickFailed(object a0) => Format("Record_PickFailed", a0);
    public static string Record_CantReadWav(object a0, object a1) => Format("Record_CantReadWav", a0, a1);
    public static string Record_TooShort(object a0, object a1) => Format("Record_TooShort", a0, a1);
    public static string Record_WavNotWav => Get("Record_WavNotWav");
    public static string Record_WavBroken => Get("Record_WavBroken");
    public static string Record_WavUnsupported(object a0, object a1) => Format("Record_WavUnsupported", a0, a1);
    public static string Record_NoteNoisy(object a0, object a1, object a2) => Format("Record_NoteNoisy", a0, a1, a2);
    public static string Record_NoteSilent(object a0) => Format("Record_NoteSilent", a0);
    public static string Record_NoteFewPauses(object a0, object a1, object a2, object a3) => Format("Record_NoteFewPauses", a0, a1, a2, a3);
    public static string Record_NoteUnevenPace(object a0, object a1, object a2) => Format("Record_NoteUnevenPace", a0, a1, a2);
    public static string Record_FewVoice => Get("Record_FewVoice");
    /// <summary>
    /// Eight values reach Format as the key followed by a0 through a7, so a caller's fifth argument
    /// is a4. The signature fixes the count, so a call with seven arguments is a compile error.
    /// Nothing here checks that the key's text uses all eight, though, and swapping two arguments
    /// silently swaps them in the output.
    /// </summary>
    public static string Record_AnalyzedByRatio(object a0, object a1, object a2, object a3, object a4, object a5, object a6, object a7) => Format("Record_AnalyzedByRatio", a0, a1, a2, a3, a4, a5, a6, a7);
    /// <summary>
    /// This member takes ten values, the most of any member here. The same positional rule applies,
    /// with the caller's last argument arriving as a9.
    /// </summary>
    public static string Record_AnalyzedSplit(object a0, object a1, object a2, object a3, object a4, object a5, object a6, object a7, object a8, object a9) => Format("Record_AnalyzedSplit", a0, a1, a2, a3, a4, a5, a6, a7, a8, a9);
    public static string Record_CantRead(object a0, object a1) => Format("Record_CantRead", a0, a1);
    public static string Record_IndexPlaying(object a0, object a1, object a2) => Format("Record_IndexPlaying", a0, a1, a2);
    public static string Record_PlayFailed(object a0) => Format("Record_PlayFailed", a0);
    public static string Record_Rerecord => Get("Record_Rerecord");
    public static string Record_StopPlayback => Get("Record_StopPlayback");
    /// <summary>
    /// Record_LineStartAt and Record_EndAt take one value each. No rounding or unit conversion
    /// happens here, so any shaping of a time value is up to the caller or Format.
    /// </summary>
    public static string Record_LineStartAt(object a0) => Format("Record_LineStartAt", a0);
    public static string Record_EndAt(object a0) => Format("Record_EndAt", a0);
    /// <summary>
    /// The Edit_ group begins. Edit_OpenSceneFirst is a separate key from Save_OpenSceneFirst
    /// further down, so changing the text of one leaves the other as it was.
    /// </summary>
    public static string Edit_OpenSceneFirst => Get("Edit_OpenSceneFirst");
    /// <summary>
    /// Edit_Hint and Edit_HintBaked are independent keys. This class does not choose between them;
    /// the caller does.
    /// </summary>
    public static string Edit_Hint => Get("Edit_Hint");
    public static string Edit_HintBaked => Get("Edit_HintBaked");
    public static string Edit_EditingScene(object a0) => Format("Edit_EditingScene", a0);
    public static string Edit_BuildFailed(object a0) => Format("Edit_BuildFailed", a0);
    public static string Edit_SentenceEmpty => Get("Edit_SentenceEmpty");
    public static string Edit_Expression => Get("Edit_Expression");
    public static string Edit_SelectedBlock(object a0, object a1, object a2) => Format("Edit_SelectedBlock", a0, a1, a2);
    /// <summary>
    /// A run of value-free properties begins here, each under its own key. Adding another means one
    /// more line in the same form, with the key literal equal to the new member name.
    /// </summary>
    public static string Edit_ShiftEarlier => Get("Edit_ShiftEarlier");
    public static string Edit_ShiftLater => Get("Edit_ShiftLater");
    public static string Edit_LengthMinus => Get("Edit_LengthMinus");
    public static string Edit_LengthPlus => Get("Edit_LengthPlus");
    public static string Edit_Strength => Get("Edit_Strength");
    public static string Edit_Mirror => Get("Edit_Mirror");
    public static string Edit_ResetAuto => Get("Edit_ResetAuto");
    public static string Edit_Size => Get("Edit_Size");
    public static string Edit_Speed => Get("Edit_Speed");
    public static string Edit_Delete => Get("Edit_Delete");
    public static string Edit_DeleteTarget(object a0, object a1) => Format("Edit_DeleteTarget", a0, a1);
    public static string Edit_Len(object a0, object a1) => Format("Edit_Len", a0, a1);
    public static string Edit_LeftRight => Get("Edit_LeftRight");
    public static string Edit_DefaultAuto => Get("Edit_DefaultAuto");
    public static string Edit_CannotPlace(object a0) => Format("Edit_CannotPlace", a0);
    public static string Edit_CheckingPierce => Get("Edit_CheckingPierce");
    public static string Edit_RightHand => Get("Edit_RightHand");
    public static string Edit_LeftHand => Get("Edit_LeftHand");
    /// <summary>
    /// Edit_PierceMark takes four values and Edit_PierceMarkDeep takes three. Calling one with the
    /// other's arguments is caught by the compiler rather than producing a wrong text.
    /// </summary>
    public static string Edit_PierceMark(object a0, object a1, object a2, object a3) => Format("Edit_PierceMark", a0, a1, a2, a3);
    public static string Edit_PierceMarkDeep(object a0, object a1, object a2) => Format("Edit_PierceMarkDeep", a0, a1, a2);
    public static string Edit_PlacedNoPierce(object a0) => Format("Edit_PlacedNoPierce", a0);
    public static string Edit_PlacedPierce(object a0) => Format("Edit_PlacedPierce", a0);
    /// <summary>
    /// Among the Edit_Refuse members, only Edit_RefuseOpFailed takes a value, which the caller
    /// passes straight through to Format.
    /// </summary>
    public static string Edit_RefuseNoScene => Get("Edit_RefuseNoScene");
    public static string Edit_RefuseBaked => Get("Edit_RefuseBaked");
    public static string Edit_RefuseOpFailed(object a0) => Format("Edit_RefuseOpFailed", a0);
    public static string Edit_RefuseNoHistory => Get("Edit_RefuseNoHistory");
    public static string Edit_RefuseNoEarlier => Get("Edit_RefuseNoEarlier");
    public static string Edit_RefuseNoLater => Get("Edit_RefuseNoLater");
    public static string Edit_ProblemCannotRead(object a0) => Format("Edit_ProblemCannotRead", a0);
    public static string Edit_ProblemNoActor(object a0) => Format("Edit_ProblemNoActor", a0);
    /// <summary>
    /// The Export_ group begins. The two length texts are separate keys with one value each, and
    /// since nothing here compares values, the caller decides which applies.
    /// </summary>
    public static string Export_LengthAllSeconds(object a0) => Format("Export_LengthAllSeconds", a0);
    public static string Export_LengthSeconds(object a0) => Format("Export_LengthSeconds", a0);
    public static string Export_AudioOff => Get("Export_AudioOff");
    public static string Export_WatermarkOff => Get("Export_WatermarkOff");
    public static string Export_BackgroundGreen => Get("Export_BackgroundGreen");
    public static string Export_SaveEllipsis => Get("Export_SaveEllipsis");
    public static string Export_EstimateNoScene => Get("Export_EstimateNoScene");
    /// <summary>
    /// Six values go to Format in a0 to a5 order. Export_EstimateLowSpace, Export_EstimateFree and
    /// Export_EstimateCapped are separate keys taking two, one and two values.
    /// </summary>
    public static string Export_Estimate(object a0, object a1, object a2, object a3, object a4, object a5) => Format("Export_Estimate", a0, a1, a2, a3, a4, a5);
    public static string Export_EstimateLowSpace(object a0, object a1) => Format("Export_EstimateLowSpace", a0, a1);
    public static string Export_EstimateFree(object a0) => Format("Export_EstimateFree", a0);
    public static string Export_EstimateCapped(object a0, object a1) => Format("Export_EstimateCapped", a0, a1);
    /// <summary>
    /// A run of status properties begins here. Each read calls Get anew; none of them is computed
    /// once and kept.
    /// </summary>
    public static string Export_Cancelling => Get("Export_Cancelling");
    public static string Export_Rebaking => Get("Export_Rebaking");
    public static string Export_BakeFailed => Get("Export_BakeFailed");
    public static string Export_NoEncoder => Get("Export_NoEncoder");
    public static string Export_ZeroLength => Get("Export_ZeroLength");
    public static string Export_DirFailed(object a0) => Format("Export_DirFailed", a0);
    public static string Export_LowSpaceNotStarted(object a0, object a1) => Format("Export_LowSpaceNotStarted", a0, a1);
    public static string Export_MixingAudio => Get("Export_MixingAudio");
    /// <summary>
    /// A new string is built from four values on every call. Nothing here reuses an earlier result,
    /// so a caller that refreshes progress text pays for Format each time.
    /// </summary>
    public static string Export_Progress(object a0, object a1, object a2, object a3) => Format("Export_Progress", a0, a1, a2, a3);
    public static string Export_PrepareFailed(object a0) => Format("Export_PrepareFailed", a0);
    /// <summary>
    /// Eight values go in a0 to a7 order, as in Record_AnalyzedByRatio, but the two keys are
    /// unrelated and their texts can be changed separately.
    /// </summary>
    public static string Export_Done(object a0, object a1, object a2, object a3, object a4, object a5, object a6, object a7) => Format("Export_Done", a0, a1, a2, a3, a4, a5, a6, a7);
    public static string Export_Cancelled => Get("Export_Cancelled");
    public static string Export_SuspendedRetry(object a0) => Format("Export_SuspendedRetry", a0);
    public static string Export_Failed(object a0) => Format("Export_Failed", a0);
    public static string Export_ShareVideoTitle => Get("Export_ShareVideoTitle");
    public static string Export_ShareStillTitle => Get("Export_ShareStillTitle");
    public static string Export_NothingToShare => Get("Export_NothingToShare");
    public static string Export_ShareSheetShown(object a0) => Format("Export_ShareSheetShown", a0);
    public static string Export_ShareFailed(object a0) => Format("Export_ShareFailed", a0);
    public static string Export_NothingToSave => Get("Export_NothingToSave");
    /// <summary>
    /// Export_SavedToPhotos takes one value and Export_SavedToPhotosAt takes two. The caller
    /// chooses the method by how many values it has.
    /// </summary>
    public static string Export_SavedToPhotos(object a0) => Format("Export_SavedToPhotos", a0);
    public static string Export_SavedToPhotosAt(object a0, object a1) => Format("Export_SavedToPhotosAt", a0, a1);
    public static string Export_SaveToPhotosFailed(object a0) => Format("Export_SaveToPhotosFailed", a0);
    public static string Export_Saved(object a0) => Format("Export_Saved", a0);
    public static string Export_NotSaved(object a0) => Format("Export_NotSaved", a0);
    /// <summary>
    /// Export_NotSavedClosed is the value-free sibling of Export_NotSaved, and the two are looked
    /// up under different keys.
    /// </summary>
    public static string Export_NotSavedClosed => Get("Export_NotSavedClosed");
    public static string Export_SaveFailed(object a0) => Format("Export_SaveFailed", a0);
    public static string Export_StillDirFailed(object a0) => Format("Export_StillDirFailed", a0);
    public static string Export_StillFailed(object a0) => Format("Export_StillFailed", a0);
    /// <summary>
    /// Export_AspectSquare, Export_AspectLandscape and Export_QualityFast are plain properties and
    /// close the Export_ group.
    /// </summary>
    public static string Export_AspectSquare => Get("Export_AspectSquare");
    public static string Export_AspectLandscape => Get("Export_AspectLandscape");
    public static string Export_QualityFast => Get("Export_QualityFast");
    /// <summary>
    /// The Plan_ group offers three forms of one text. Nothing here compares a number, so the
    /// caller picks the form. Plan_AboutMinutesSeconds receives two values, a0 then a1, while the
    /// other two receive one.
    /// </summary>
    public static string Plan_AboutSeconds(object a0) => Format("Plan_AboutSeconds", a0);
    public static string Plan_AboutMinutes(object a0) => Format("Plan_AboutMinutes", a0);
    public static string Plan_AboutMinutesSeconds(object a0, object a1) => Format("Plan_AboutMinutesSeconds", a0, a1);
    /// <summary>
    /// The Caption_ group has three style labels as properties, followed by two button texts that
    /// take one value each.
    /// </summary>
    public static string Caption_StyleOutline => Get("Caption_StyleOutline");
    public static string Caption_StyleBand => Get("Caption_StyleBand");
    public static string Caption_StyleOff => Get("Caption_StyleOff");
    public static string Caption_ButtonAsScene(object a0) => Format("Caption_ButtonAsScene", a0);
    public static string Caption_Button(object a0) => Format("Caption_Button", a0);
    /// <summary>
    /// The Actor_ group begins. Actor_RebuiltForItems takes two values, Actor_KeptSkinItems one and
    /// Actor_ItemsShells three, all passed by position.
    /// </summary>
    public static string Actor_RebuiltForItems(object a0, object a1) => Format("Actor_RebuiltForItems", a0, a1);
    public static string Actor_KeptSkinItems(object a0) => Format("Actor_KeptSkinItems", a0);
    public static string Actor_ItemsShells(object a0, object a1, object a2) => Format("Actor_ItemsShells", a0, a1, a2);
    public static string Actor_IdNg(object a0, object a1) => Format("Actor_IdNg", a0, a1);
    public static string Actor_Labeled(object a0, object a1) => Format("Actor_Labeled", a0, a1);
    /// <summary>
    /// Actor_BodyMissing takes two values, while the face, wig and makeup texts after it take one
    /// each.
    /// </summary>
    public static string Actor_BodyMissing(object a0, object a1) => Format("Actor_BodyMissing", a0, a1);
    public static string Actor_FaceMissing(object a0) => Format("Actor_FaceMissing", a0);
    public static string Actor_WigMissing(object a0) => Format("Actor_WigMissing", a0);
    public static string Actor_MakeupMissing(object a0) => Format("Actor_MakeupMissing", a0);
    public static string Actor_MaxActors(object a0, object a1, object a2) => Format("Actor_MaxActors", a0, a1, a2);
    public static string Actor_GarmentModeNotYet(object a0, object a1) => Format("Actor_GarmentModeNotYet", a0, a1);
    public static string Actor_CantLoadBody(object a0) => Format("Actor_CantLoadBody", a0);
    public static string Actor_SceneProblems(object a0, object a1) => Format("Actor_SceneProblems", a0, a1);
    public static string Actor_CantHideSkinUnderShells(object a0) => Format("Actor_CantHideSkinUnderShells", a0);
    public static string Actor_CantHideSkinUnderClothes(object a0) => Format("Actor_CantHideSkinUnderClothes", a0);
    /// <summary>
    /// Any object is accepted and passed to Format unchanged. A caller can hand over an exception
    /// or a string, and the conversion to text happens in Format.
    /// </summary>
    public static string Actor_Exception(object a0) => Format("Actor_Exception", a0);
    /// <summary>
    /// The Camera_ group begins with note and missing texts that take one to three values.
    /// </summary>
    public static string Camera_SetNote(object a0) => Format("Camera_SetNote", a0);
    public static string Camera_AnchorsMissing(object a0) => Format("Camera_AnchorsMissing", a0);
    public static string Camera_ViewMissing(object a0, object a1, object a2) => Format("Camera_ViewMissing", a0, a1, a2);
    /// <summary>
    /// Camera_LimitZoomOut, Camera_LimitMove and Camera_LimitOrbit share a two-value shape under
    /// three keys.
    /// </summary>
    public static string Camera_LimitZoomOut(object a0, object a1) => Format("Camera_LimitZoomOut", a0, a1);
    public static string Camera_LimitMove(object a0, object a1) => Format("Camera_LimitMove", a0, a1);
    public static string Camera_LimitOrbit(object a0, object a1) => Format("Camera_LimitOrbit", a0, a1);
    public static string Camera_ViewLabel(object a0) => Format("Camera_ViewLabel", a0);
    public static string Camera_ViewNote(object a0, object a1) => Format("Camera_ViewNote", a0, a1);
    /// <summary>
    /// Camera_CutWhereActor takes one value more than Camera_CutWhere, and that extra value arrives
    /// as a3.
    /// </summary>
    public static string Camera_CutWhere(object a0, object a1, object a2) => Format("Camera_CutWhere", a0, a1, a2);
    public static string Camera_CutWhereActor(object a0, object a1, object a2, object a3) => Format("Camera_CutWhereActor", a0, a1, a2, a3);
    /// <summary>
    /// This is the only value-free member among the head and feet texts; the others take one to
    /// three values.
    /// </summary>
    public static string Camera_HeadBehind => Get("Camera_HeadBehind");
    public static string Camera_HeadCutTop(object a0, object a1) => Format("Camera_HeadCutTop", a0, a1);
    public static string Camera_HeadInSafeTop(object a0, object a1, object a2) => Format("Camera_HeadInSafeTop", a0, a1, a2);
    public static string Camera_FacesOutSide(object a0, object a1, object a2) => Format("Camera_FacesOutSide", a0, a1, a2);
    public static string Camera_FeetCutBottom(object a0) => Format("Camera_FeetCutBottom", a0);
    public static string Camera_FeetNearBottom(object a0, object a1) => Format("Camera_FeetNearBottom", a0, a1);
    public static string Camera_GroupOutSide(object a0, object a1, object a2) => Format("Camera_GroupOutSide", a0, a1, a2);
    public static string Camera_BackdropAt(object a0, object a1) => Format("Camera_BackdropAt", a0, a1);
    public static string Camera_FrameUpperBody => Get("Camera_FrameUpperBody");
    public static string Camera_FrameHead => Get("Camera_FrameHead");
    public static string Camera_FrameFullBody => Get("Camera_FrameFullBody");
    public static string Camera_CutView(object a0) => Format("Camera_CutView", a0);
    /// <summary>
    /// The zoom texts come in pairs: the forms ending in To take three values and the plain forms
    /// take two. A caller without the third value must use the plain form.
    /// </summary>
    public static string Camera_CutZoomInTo(object a0, object a1, object a2) => Format("Camera_CutZoomInTo", a0, a1, a2);
    public static string Camera_CutZoomOutTo(object a0, object a1, object a2) => Format("Camera_CutZoomOutTo", a0, a1, a2);
    public static string Camera_CutZoomIn(object a0, object a1) => Format("Camera_CutZoomIn", a0, a1);
    public static string Camera_CutZoomOut(object a0, object a1) => Format("Camera_CutZoomOut", a0, a1);
    /// <summary>
    /// The Light_ group begins. Of the source texts, only Light_SourceCue takes a value.
    /// </summary>
    public static string Light_SourceNone => Get("Light_SourceNone");
    public static string Light_SourceUi => Get("Light_SourceUi");
    public static string Light_SourceCue(object a0) => Format("Light_SourceCue", a0);
    public static string Light_SourceSetDefault => Get("Light_SourceSetDefault");
    public static string Light_SourceSetDefaultStudio => Get("Light_SourceSetDefaultStudio");
    public static string Light_SourceNoSet => Get("Light_SourceNoSet");
    public static string Light_NoneLegacy => Get("Light_NoneLegacy");
    public static string Light_PresetMissing(object a0) => Format("Light_PresetMissing", a0);
    public static string Light_NameWithValues(object a0, object a1, object a2) => Format("Light_NameWithValues", a0, a1, a2);
    public static string Light_AsInScene(object a0) => Format("Light_AsInScene", a0);
    /// <summary>
    /// This class never looks at a warmth value. The caller chooses among Light_WarmthZero,
    /// Light_Warm and Light_Cool and passes its value to Warm or Cool.
    /// </summary>
    public static string Light_WarmthZero => Get("Light_WarmthZero");
    public static string Light_Warm(object a0) => Format("Light_Warm", a0);
    public static string Light_Cool(object a0) => Format("Light_Cool", a0);
    public static string Light_Status(object a0, object a1) => Format("Light_Status", a0, a1);
    public static string Light_Brightness(object a0) => Format("Light_Brightness", a0);
    public static string Light_CycleButton(object a0) => Format("Light_CycleButton", a0);
    /// <summary>
    /// The Set_ group begins; the first three members take one value each.
    /// </summary>
    public static string Set_Missing(object a0) => Format("Set_Missing", a0);
    public static string Set_AsSceneNamed(object a0) => Format("Set_AsSceneNamed", a0);
    public static string Set_BuildFailed(object a0) => Format("Set_BuildFailed", a0);
    /// <summary>
    /// Set_WallWidth takes three values, and Set_WallWidthOther is its value-free sibling under its
    /// own key.
    /// </summary>
    public static string Set_WallWidth(object a0, object a1, object a2) => Format("Set_WallWidth", a0, a1, a2);
    public static string Set_WallWidthOther => Get("Set_WallWidthOther");
    public static string Set_StatusPhotoWall(object a0) => Format("Set_StatusPhotoWall", a0);
    public static string Set_Horizon(object a0) => Format("Set_Horizon", a0);
    public static string Set_WallBrightness(object a0) => Format("Set_WallBrightness", a0);
    /// <summary>
    /// Among the photo wall texts, the title, not-picked and making texts are properties, while the
    /// two failure texts take one value each.
    /// </summary>
    public static string Set_PickWallPhotoTitle => Get("Set_PickWallPhotoTitle");
    public static string Set_PhotoPickFailed(object a0) => Format("Set_PhotoPickFailed", a0);
    public static string Set_PhotoNotPicked => Get("Set_PhotoNotPicked");
    public static string Set_PhotoWallMaking => Get("Set_PhotoWallMaking");
    public static string Set_PhotoImportFailed(object a0) => Format("Set_PhotoImportFailed", a0);
    public static string Set_StatusSet(object a0) => Format("Set_StatusSet", a0);
    public static string Set_EditorNowNone => Get("Set_EditorNowNone");
    /// <summary>
    /// Set_EditorNowUser and Set_EditorNowBundled both take four values under separate keys, and
    /// Set_EditorNowNone takes none.
    /// </summary>
    public static string Set_EditorNowUser(object a0, object a1, object a2, object a3) => Format("Set_EditorNowUser", a0, a1, a2, a3);
    public static string Set_EditorNowBundled(object a0, object a1, object a2, object a3) => Format("Set_EditorNowBundled", a0, a1, a2, a3);
    public static string Set_NonePlain => Get("Set_NonePlain");
    public static string Set_UserSetMark(object a0) => Format("Set_UserSetMark", a0);
    public static string Set_NoSetForView => Get("Set_NoSetForView");
    public static string Set_BundledNoView(object a0) => Format("Set_BundledNoView", a0);
    public static string Set_NoActorOrCamera => Get("Set_NoActorOrCamera");
    /// <summary>
    /// Set_ViewSavedPulled takes one value more than Set_ViewSaved, and that extra value arrives
    /// last, as a2.
    /// </summary>
    public static string Set_ViewSaved(object a0, object a1) => Format("Set_ViewSaved", a0, a1);
    public static string Set_ViewSavedPulled(object a0, object a1, object a2) => Format("Set_ViewSavedPulled", a0, a1, a2);
    public static string Set_NoSet => Get("Set_NoSet");
    public static string Set_UserSetCreated(object a0, object a1) => Format("Set_UserSetCreated", a0, a1);
    /// <summary>
    /// The Place_ group begins with two labels that take one value each.
    /// </summary>
    public static string Place_LabelScene(object a0) => Format("Place_LabelScene", a0);
    public static string Place_LabelMoved(object a0) => Format("Place_LabelMoved", a0);
    /// <summary>
    /// Each position case has its own key: zero, right, left, back, forward and the two turns.
    /// Nothing here checks a sign, so the caller picks the key, and the value it passes is used as
    /// given.
    /// </summary>
    public static string Place_DescCenter => Get("Place_DescCenter");
    public static string Place_DescXZero => Get("Place_DescXZero");
    public static string Place_DescRightM(object a0) => Format("Place_DescRightM", a0);
    public static string Place_DescLeftM(object a0) => Format("Place_DescLeftM", a0);
    public static string Place_DescZZero => Get("Place_DescZZero");
    public static string Place_DescBackM(object a0) => Format("Place_DescBackM", a0);
    public static string Place_DescForwardM(object a0) => Format("Place_DescForwardM", a0);
    public static string Place_DescTurnLeft(object a0) => Format("Place_DescTurnLeft", a0);
    public static string Place_DescTurnRight(object a0) => Format("Place_DescTurnRight", a0);
    public static string Place_NeedBody => Get("Place_NeedBody");
    public static string Place_SittingNoMove => Get("Place_SittingNoMove");
    public static string Place_Measuring => Get("Place_Measuring");
    /// <summary>
    /// Place_CannotTurn and Place_CannotMove each take two values.
    /// </summary>
    public static string Place_CannotTurn(object a0, object a1) => Format("Place_CannotTurn", a0, a1);
    public static string Place_CannotMove(object a0, object a1) => Format("Place_CannotMove", a0, a1);
    /// <summary>
    /// The floor, cyclorama and photo wall reason texts take two values each, and
    /// Place_ReasonCamera takes four.
    /// </summary>
    public static string Place_ReasonOffFloor(object a0, object a1) => Format("Place_ReasonOffFloor", a0, a1);
    public static string Place_ReasonCyclorama(object a0, object a1) => Format("Place_ReasonCyclorama", a0, a1);
    public static string Place_ReasonPhotoWall(object a0, object a1) => Format("Place_ReasonPhotoWall", a0, a1);
    public static string Place_ReasonCamera(object a0, object a1, object a2, object a3) => Format("Place_ReasonCamera", a0, a1, a2, a3);
    /// <summary>
    /// The Save_ group begins. Save_Saved takes three values.
    /// </summary>
    public static string Save_OpenSceneFirst => Get("Save_OpenSceneFirst");
    public static string Save_Saved(object a0, object a1, object a2) => Format("Save_Saved", a0, a1, a2);
    /// <summary>
    /// Save_DetailBase and Save_DetailShooting take four values each, and Save_DetailCaptions takes
    /// one.
    /// </summary>
    public static string Save_DetailBase(object a0, object a1, object a2, object a3) => Format("Save_DetailBase", a0, a1, a2, a3);
    public static string Save_DetailCaptions(object a0) => Format("Save_DetailCaptions", a0);
    public static string Save_DetailShooting(object a0, object a1, object a2, object a3) => Format("Save_DetailShooting", a0, a1, a2, a3);
    public static string Save_SourceKept(object a0) => Format("Save_SourceKept", a0);
    public static string Save_Failed(object a0) => Format("Save_Failed", a0);
    /// <summary>
    /// Save_NoteSetNotBuilt takes one value, and the two light notes after it take none.
    /// </summary>
    public static string Save_NoteSetNotBuilt(object a0) => Format("Save_NoteSetNotBuilt", a0);
    public static string Save_NoteNoLightsPreset => Get("Save_NoteNoLightsPreset");
    public static string Save_NoteNoLightsGroup => Get("Save_NoteNoLightsGroup");
    /// <summary>
    /// The Sit_ group has Sit_LightBreaks with no values and Sit_NoChair with one.
    /// </summary>
    public static string Sit_LightBreaks => Get("Sit_LightBreaks");
    public static string Sit_NoChair(object a0) => Format("Sit_NoChair", a0);
    /// <summary>
    /// The Song_ group begins with two picker titles as properties.
    /// </summary>
    public static string Song_PickSongTitle => Get("Song_PickSongTitle");
    public static string Song_PickLyricsTitle => Get("Song_PickLyricsTitle");
    public static string Song_Progress(object a0) => Format("Song_Progress", a0);
    public static string Song_BuildFailed(object a0) => Format("Song_BuildFailed", a0);
    /// <summary>
    /// The Song_Stage texts are value-free and spread over two runs of members. Member order has no
    /// effect on which key each one looks up.
    /// </summary>
    public static string Song_StageReadFile => Get("Song_StageReadFile");
    public static string Song_StageRecognizer => Get("Song_StageRecognizer");
    public static string Song_StageReadSong => Get("Song_StageReadSong");
    public static string Song_StageSections => Get("Song_StageSections");
    public static string Song_StageMood => Get("Song_StageMood");
    public static string Song_RecognizerUnavailable(object a0, object a1) => Format("Song_RecognizerUnavailable", a0, a1);
    public static string Song_OnlyAppleNow => Get("Song_OnlyAppleNow");
    /// <summary>
    /// Song_ProgressElapsed takes two values and Song_ProgressPercent takes three, and each is
    /// formatted anew on every call.
    /// </summary>
    public static string Song_ProgressElapsed(object a0, object a1) => Format("Song_ProgressElapsed", a0, a1);
    public static string Song_ProgressPercent(object a0, object a1, object a2) => Format("Song_ProgressPercent", a0, a1, a2);
    public static string Song_StageRecognize => Get("Song_StageRecognize");
    public static string Song_StageLyricTimes => Get("Song_StageLyricTimes");
    public static string Song_StageVoice => Get("Song_StageVoice");
    public static string Song_Cancel => Get("Song_Cancel");
    public static string Song_Cancelled => Get("Song_Cancelled");
    /// <summary>
    /// The first availability text takes one value; the three after it take none.
    /// </summary>
    public static string Song_WhisperUnavailable(object a0) => Format("Song_WhisperUnavailable", a0);
    public static string Song_NeedAndroid10 => Get("Song_NeedAndroid10");
    public static string Song_WhisperNoNative => Get("Song_WhisperNoNative");
    public static string Song_WhisperNoModel => Get("Song_WhisperNoModel");
    /// <summary>
    /// The model question is made of a title, a one-value prompt in Song_ModelAsk, and two
    /// value-free answer labels, each under its own key.
    /// </summary>
    public static string Song_ModelAskTitle => Get("Song_ModelAskTitle");
    public static string Song_ModelAsk(object a0) => Format("Song_ModelAsk", a0);
    public static string Song_ModelYes => Get("Song_ModelYes");
    public static string Song_ModelNo => Get("Song_ModelNo");
}
