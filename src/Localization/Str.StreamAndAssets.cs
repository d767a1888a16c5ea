/*
 * Exposes every piece of interface text as a static member of Str, so calling code names a member
 * instead of spelling a key string. Members with no placeholders are read-only properties that
 * hand their key to Get. Members that need inserted values are methods that hand the key and their
 * arguments, in declared order, to Format. No state is held here: each access runs the lookup
 * again, and no call depends on another having run first. The key literal in each member repeats
 * that member's own name.
 */
namespace NorroRia.Localization;

public static partial class Str
{
    /// <summary>
    /// Each property is expression-bodied, so every read calls Get again and nothing is cached
    /// here. A caller that stores the returned string keeps the text from that one read, while a
    /// binding that reads the property again gets whatever Get returns at that moment.
    /// </summary>
    public static string Stream_ConfirmNo => Get("Stream_ConfirmNo");
    public static string Stream_Starting => Get("Stream_Starting");
    /// <summary>
    /// Arguments reach Format in declared order, so Stream_On(x, y, z) becomes Format("Stream_On",
    /// x, y, z). Because all three parameters are object, the compiler accepts any types and does
    /// not flag swapped arguments, so callers must keep the order the entry expects.
    /// </summary>
    public static string Stream_On(object a0, object a1, object a2) => Format("Stream_On", a0, a1, a2);
    /// <summary>
    /// Value types are boxed on the way in: Stream_Retry(3) passes the key and a boxed int 3. No
    /// member in this class checks its arguments, so a null reaches Format unchanged.
    /// </summary>
    public static string Stream_Retry(object a0) => Format("Stream_Retry", a0);
    public static string Stream_Failed(object a0) => Format("Stream_Failed", a0);
    public static string Stream_Ending(object a0) => Format("Stream_Ending", a0);
    public static string Stream_Ended(object a0) => Format("Stream_Ended", a0);
    public static string Stream_Settings => Get("Stream_Settings");
    /// <summary>
    /// None of the Stream_Key members take parameters, so they return fixed labels and messages,
    /// and no entered key value passes through them to Get.
    /// </summary>
    public static string Stream_KeyPlaceholder => Get("Stream_KeyPlaceholder");
    public static string Stream_KeyPaste => Get("Stream_KeyPaste");
    public static string Stream_KeySave => Get("Stream_KeySave");
    public static string Stream_KeyClear => Get("Stream_KeyClear");
    public static string Stream_KeyIn => Get("Stream_KeyIn");
    public static string Stream_KeyOut => Get("Stream_KeyOut");
    public static string Stream_KeySaved => Get("Stream_KeySaved");
    public static string Stream_KeyCleared => Get("Stream_KeyCleared");
    public static string Stream_KeyClipEmpty => Get("Stream_KeyClipEmpty");
    public static string Stream_NoKey => Get("Stream_NoKey");
    public static string Stream_MicOn => Get("Stream_MicOn");
    public static string Stream_Voice => Get("Stream_Voice");
    /// <summary>
    /// Stream_Voice and its three option entries are separate keys. Adding another option needs
    /// both a new member and a matching key, since nothing here derives them from a list.
    /// </summary>
    public static string Stream_VoiceNone => Get("Stream_VoiceNone");
    public static string Stream_VoiceHigh => Get("Stream_VoiceHigh");
    public static string Stream_VoiceLow => Get("Stream_VoiceLow");
    public static string Stream_MicOff => Get("Stream_MicOff");
    public static string Stream_Soon => Get("Stream_Soon");
    public static string Stream_Thanks => Get("Stream_Thanks");
    /// <summary>
    /// LiveBoard_Stream takes one value and LiveBoard_StreamOff takes none, so the caller picks the
    /// member that fits the state instead of passing an empty value to one entry.
    /// </summary>
    public static string LiveBoard_Stream(object a0) => Format("LiveBoard_Stream", a0);
    public static string LiveBoard_StreamOff => Get("LiveBoard_StreamOff");
    public static string LiveVideo_Play => Get("LiveVideo_Play");
    public static string LiveVideo_Pause => Get("LiveVideo_Pause");
    public static string LiveVideo_Back10 => Get("LiveVideo_Back10");
    public static string LiveVideo_Head => Get("LiveVideo_Head");
    public static string LiveVideo_Playing => Get("LiveVideo_Playing");
    public static string LiveVideo_Paused => Get("LiveVideo_Paused");
    public static string LiveVideo_Ended => Get("LiveVideo_Ended");
    /// <summary>
    /// For LiveVideo_PageOf(2, 5), Format receives 2 as the first value and 5 as the second. Where
    /// each one appears is left to Format and the entry it finds for the key.
    /// </summary>
    public static string LiveVideo_PageOf(object a0, object a1) => Format("LiveVideo_PageOf", a0, a1);
    /// <summary>
    /// The key, not the place in this class, names the entry: LiveSlides_VideoLong sits among the
    /// LiveVideo members, but its member name and key both keep the LiveSlides prefix.
    /// </summary>
    public static string LiveSlides_VideoLong(object a0) => Format("LiveSlides_VideoLong", a0);
    public static string Ar_Enter => Get("Ar_Enter");
    public static string Ar_Replace => Get("Ar_Replace");
    public static string Ar_ScaleTable => Get("Ar_ScaleTable");
    public static string Ar_ScaleLife => Get("Ar_ScaleLife");
    /// <summary>
    /// Near pairs such as Ar_FindFloor and Ar_FindFloorSlow are distinct keys with no link between
    /// them here, so the code that picks one decides which message applies.
    /// </summary>
    public static string Ar_FindFloor => Get("Ar_FindFloor");
    public static string Ar_FindFloorSlow => Get("Ar_FindFloorSlow");
    public static string Ar_TooClose => Get("Ar_TooClose");
    public static string Ar_NoCamera => Get("Ar_NoCamera");
    /// <summary>
    /// Ar_SizeHeight passes its one value untouched; any formatting of the number is up to the
    /// caller or to Format, as this member does not round or convert it.
    /// </summary>
    public static string Ar_SizeHeight(object a0) => Format("Ar_SizeHeight", a0);
    /// <summary>
    /// The notice comes as a title, a full form and a short form, each under its own key, so
    /// editing one entry's text leaves the other two as they were.
    /// </summary>
    public static string Ar_ArCoreNoticeTitle => Get("Ar_ArCoreNoticeTitle");
    public static string Ar_ArCoreNotice => Get("Ar_ArCoreNotice");
    public static string Ar_ArCoreNoticeShort => Get("Ar_ArCoreNoticeShort");
    public static string Ar_Continue => Get("Ar_Continue");
    public static string Ar_ArCoreInstall => Get("Ar_ArCoreInstall");
    /// <summary>
    /// Unlike the other notice entries, this one takes a value, so it is a method, and a call with
    /// no argument does not compile.
    /// </summary>
    public static string Ar_ArCoreUnavailable(object a0) => Format("Ar_ArCoreUnavailable", a0);
    public static string Ar_ArCoreRestart => Get("Ar_ArCoreRestart");

    /// <summary>
    /// Tab_ keys are not kept together: more follow further down next to the screens they label, so
    /// a search by prefix, not by position, finds them all.
    /// </summary>
    public static string Tab_Studio => Get("Tab_Studio");
    public static string Tab_Actor => Get("Tab_Actor");
    public static string Tab_Library => Get("Tab_Library");
    public static string Chrome_Settings => Get("Chrome_Settings");
    public static string Chrome_Back => Get("Chrome_Back");
    public static string Actor_Intro => Get("Actor_Intro");
    public static string Actor_FaceDesc => Get("Actor_FaceDesc");
    public static string Actor_MakeupDesc => Get("Actor_MakeupDesc");
    public static string Actor_HairDesc => Get("Actor_HairDesc");
    public static string Actor_WardrobeDesc => Get("Actor_WardrobeDesc");
    public static string Settings_About => Get("Settings_About");
    public static string Settings_Version => Get("Settings_Version");
    public static string Settings_Language => Get("Settings_Language");
    public static string Settings_LanguageValue => Get("Settings_LanguageValue");
    public static string Settings_Fonts => Get("Settings_Fonts");
    public static string Settings_Dev => Get("Settings_Dev");

    public static string Studio_NewTitle => Get("Studio_NewTitle");
    public static string Studio_ContinueAll => Get("Studio_ContinueAll");
    public static string Studio_SheetNew => Get("Studio_SheetNew");
    public static string Studio_SheetSamples => Get("Studio_SheetSamples");
    public static string Studio_SheetMine => Get("Studio_SheetMine");
    public static string Studio_ArPick => Get("Studio_ArPick");
    public static string Studio_ArUnavailable => Get("Studio_ArUnavailable");
    /// <summary>
    /// Studio_IntroBadge takes one value and Studio_IntroBadgeNoSec takes none. These are two keys,
    /// and the caller chooses which to use rather than passing a blank to the first.
    /// </summary>
    public static string Studio_IntroBadge(object a0) => Format("Studio_IntroBadge", a0);
    public static string Studio_IntroBadgeNoSec => Get("Studio_IntroBadgeNoSec");
    public static string Studio_PresOpenRow => Get("Studio_PresOpenRow");
    /// <summary>
    /// Studio_ContinueRow hands two values to Format, first a0 then a1. Swapping them at the call
    /// still compiles because both are object.
    /// </summary>
    public static string Studio_ContinueRow(object a0, object a1) => Format("Studio_ContinueRow", a0, a1);

    /// <summary>
    /// Actor_TryLook and Actor_TryLookDesc sit apart from the other Actor_ members, but their keys
    /// use the same prefix, and grouping in this class has no effect on lookup.
    /// </summary>
    public static string Actor_TryLook => Get("Actor_TryLook");

    public static string Tab_Song => Get("Tab_Song");
    public static string Tab_Share => Get("Tab_Share");
    public static string Actor_TryLookDesc => Get("Actor_TryLookDesc");

    public static string ActorList_Intro => Get("ActorList_Intro");
    public static string ActorList_Samples => Get("ActorList_Samples");
    public static string ActorList_Mine => Get("ActorList_Mine");
    public static string ActorList_MineEmpty => Get("ActorList_MineEmpty");
    public static string ActorList_New => Get("ActorList_New");
    public static string ActorList_Tools => Get("ActorList_Tools");
    public static string Tailor_TabFace => Get("Tailor_TabFace");
    public static string Tailor_TabMakeup => Get("Tailor_TabMakeup");
    public static string Tailor_TabHair => Get("Tailor_TabHair");
    public static string Tailor_TabWear => Get("Tailor_TabWear");
    public static string Tailor_TabBody => Get("Tailor_TabBody");
    public static string Tailor_PickActor => Get("Tailor_PickActor");
    public static string Tailor_Save => Get("Tailor_Save");
    public static string Tailor_Ok => Get("Tailor_Ok");
    public static string Tailor_Cancel => Get("Tailor_Cancel");
    public static string Tailor_Face => Get("Tailor_Face");
    public static string Tailor_Body => Get("Tailor_Body");
    public static string Tailor_Outfit => Get("Tailor_Outfit");
    public static string Tailor_HairColor => Get("Tailor_HairColor");
    /// <summary>
    /// Tailor_GarmentColor takes one value while Tailor_ColorDefault takes none, so the default
    /// choice is its own key rather than an argument.
    /// </summary>
    public static string Tailor_GarmentColor(object a0) => Format("Tailor_GarmentColor", a0);
    public static string Tailor_ColorDefault => Get("Tailor_ColorDefault");
    /// <summary>
    /// Hair colours and garment colours are separate key lists: Tailor_HairRed and Tailor_ColorRed
    /// are different keys, so each list can carry its own wording for the same colour.
    /// </summary>
    public static string Tailor_HairBlack => Get("Tailor_HairBlack");
    public static string Tailor_HairDarkBrown => Get("Tailor_HairDarkBrown");
    public static string Tailor_HairBrown => Get("Tailor_HairBrown");
    public static string Tailor_HairBlonde => Get("Tailor_HairBlonde");
    public static string Tailor_HairSilver => Get("Tailor_HairSilver");
    public static string Tailor_HairRed => Get("Tailor_HairRed");
    public static string Tailor_HairPink => Get("Tailor_HairPink");
    public static string Tailor_HairGreen => Get("Tailor_HairGreen");
    public static string Tailor_HairBlue => Get("Tailor_HairBlue");
    public static string Tailor_HairPurple => Get("Tailor_HairPurple");
    public static string Tailor_ColorWhite => Get("Tailor_ColorWhite");
    public static string Tailor_ColorBlack => Get("Tailor_ColorBlack");
    public static string Tailor_ColorNavy => Get("Tailor_ColorNavy");
    public static string Tailor_ColorRed => Get("Tailor_ColorRed");
    public static string Tailor_ColorPink => Get("Tailor_ColorPink");
    public static string Tailor_ColorYellow => Get("Tailor_ColorYellow");
    public static string Tailor_ColorGreen => Get("Tailor_ColorGreen");
    public static string Tailor_ColorMint => Get("Tailor_ColorMint");
    public static string Tailor_ColorSky => Get("Tailor_ColorSky");
    public static string Tailor_ColorLavender => Get("Tailor_ColorLavender");
    public static string Tailor_ColorBeige => Get("Tailor_ColorBeige");
    /// <summary>
    /// Tailor_Outfit keys and Tailor_Garment keys are separate; for example, Tailor_OutfitTshirt
    /// and Tailor_GarmentTshirt are two lookups with no shared text in this code.
    /// </summary>
    public static string Tailor_OutfitTshirt => Get("Tailor_OutfitTshirt");
    public static string Tailor_OutfitTshirtSkirt => Get("Tailor_OutfitTshirtSkirt");
    public static string Tailor_OutfitPoloSkirt => Get("Tailor_OutfitPoloSkirt");
    public static string Tailor_OutfitJacketSkirt => Get("Tailor_OutfitJacketSkirt");
    public static string Tailor_OutfitDress => Get("Tailor_OutfitDress");
    public static string Tailor_OutfitFrillDress => Get("Tailor_OutfitFrillDress");
    public static string Tailor_GarmentTshirt => Get("Tailor_GarmentTshirt");
    public static string Tailor_GarmentSkirt => Get("Tailor_GarmentSkirt");
    public static string Tailor_GarmentPolo => Get("Tailor_GarmentPolo");
    public static string Tailor_GarmentJacket => Get("Tailor_GarmentJacket");
    /// <summary>
    /// The one value can itself come from another member, as in
    /// Tailor_GarmentUnder(Tailor_GarmentSkirt): the inner lookup runs first and its string becomes
    /// a0.
    /// </summary>
    public static string Tailor_GarmentUnder(object a0) => Format("Tailor_GarmentUnder", a0);
    /// <summary>
    /// Tailor_OutfitNotForBody and Tailor_OutfitSwapped both take two values in a0, a1 order, and
    /// because the types are object, nothing stops a caller passing them reversed.
    /// </summary>
    public static string Tailor_OutfitNotForBody(object a0, object a1) => Format("Tailor_OutfitNotForBody", a0, a1);
    public static string Tailor_OutfitSwapped(object a0, object a1) => Format("Tailor_OutfitSwapped", a0, a1);
    public static string Tailor_Applied(object a0, object a1) => Format("Tailor_Applied", a0, a1);
    public static string Tailor_ApplyFailed(object a0) => Format("Tailor_ApplyFailed", a0);
    public static string Tailor_NoteClothMoves => Get("Tailor_NoteClothMoves");
    public static string Unsupported_MissingAssets(object a0) => Format("Unsupported_MissingAssets", a0);
    public static string Tailor_NotFound(object a0) => Format("Tailor_NotFound", a0);
    public static string Tailor_NewName => Get("Tailor_NewName");
    /// <summary>
    /// Tailor_NewName takes nothing while Tailor_CopyName takes one value, so the copy text is
    /// built from whatever object the caller passes, not from Tailor_NewName.
    /// </summary>
    public static string Tailor_CopyName(object a0) => Format("Tailor_CopyName", a0);
    public static string Tailor_SaveTitle => Get("Tailor_SaveTitle");
    public static string Tailor_SaveMessage => Get("Tailor_SaveMessage");
    public static string Tailor_Saved(object a0) => Format("Tailor_Saved", a0);
    public static string Tailor_SaveFailed(object a0) => Format("Tailor_SaveFailed", a0);
    public static string Tailor_RenameTitle => Get("Tailor_RenameTitle");
    public static string Tailor_UnsavedTitle => Get("Tailor_UnsavedTitle");
    public static string Tailor_SaveAndBack => Get("Tailor_SaveAndBack");
    public static string Tailor_DiscardAndBack => Get("Tailor_DiscardAndBack");
    public static string Tailor_ToolFaceScan => Get("Tailor_ToolFaceScan");
    public static string Tailor_ToolMakeup => Get("Tailor_ToolMakeup");
    public static string Tailor_ToolWardrobe => Get("Tailor_ToolWardrobe");
    /// <summary>
    /// Tailor_ActorApplied is one of the few entries with three values, and Format receives them as
    /// a0, a1, a2 in that order.
    /// </summary>
    public static string Tailor_ActorApplied(object a0, object a1, object a2) => Format("Tailor_ActorApplied", a0, a1, a2);

    public static string Tab_Assets => Get("Tab_Assets");
    public static string Assets_Intro => Get("Assets_Intro");
    /// <summary>
    /// Each Assets_Kind entry is a fixed label. A new kind needs a new member here, since no member
    /// turns a kind value into a key.
    /// </summary>
    public static string Assets_KindSet => Get("Assets_KindSet");
    public static string Assets_KindProp => Get("Assets_KindProp");
    public static string Assets_KindOutfit => Get("Assets_KindOutfit");
    public static string Assets_KindHair => Get("Assets_KindHair");
    public static string Assets_KindMakeup => Get("Assets_KindMakeup");
    public static string Assets_KindItem => Get("Assets_KindItem");
    public static string Assets_KindLight => Get("Assets_KindLight");
    public static string Assets_KindMotion => Get("Assets_KindMotion");
    public static string Assets_KindSound => Get("Assets_KindSound");
    public static string Assets_GroupAll => Get("Assets_GroupAll");
    public static string Assets_Summary(object a0, object a1) => Format("Assets_Summary", a0, a1);
    public static string Assets_UseSetTab => Get("Assets_UseSetTab");
    public static string Assets_UseFloorplan => Get("Assets_UseFloorplan");
    public static string Assets_UseWardrobe => Get("Assets_UseWardrobe");
    public static string Assets_UseHair => Get("Assets_UseHair");
    public static string Assets_UseMakeup => Get("Assets_UseMakeup");
    public static string Assets_UseEditTimeline => Get("Assets_UseEditTimeline");
    public static string Assets_UseChoreo => Get("Assets_UseChoreo");
    public static string Assets_UseAuto => Get("Assets_UseAuto");
    public static string Assets_UseDataOnly => Get("Assets_UseDataOnly");
    public static string Assets_SourceSelf => Get("Assets_SourceSelf");
    public static string Assets_SourceAi => Get("Assets_SourceAi");
    public static string Assets_SourceTripo => Get("Assets_SourceTripo");
    public static string Assets_SourceMixamo => Get("Assets_SourceMixamo");
    public static string Assets_View3D => Get("Assets_View3D");
    public static string Assets_TryOn => Get("Assets_TryOn");
    public static string Assets_Listen => Get("Assets_Listen");
    /// <summary>
    /// Info labels and their values are separate keys: Assets_InfoPrice is the label, while
    /// Assets_Free or Assets_Paid supplies the value, chosen by the caller.
    /// </summary>
    public static string Assets_InfoPrice => Get("Assets_InfoPrice");
    public static string Assets_Free => Get("Assets_Free");
    public static string Assets_Paid => Get("Assets_Paid");
    public static string Assets_InfoWhere => Get("Assets_InfoWhere");
    public static string Assets_Bundled => Get("Assets_Bundled");
    public static string Assets_Downloaded => Get("Assets_Downloaded");
    public static string Assets_InfoSize => Get("Assets_InfoSize");
    public static string Assets_InfoVersion => Get("Assets_InfoVersion");
    public static string Assets_InfoMotion => Get("Assets_InfoMotion");
    public static string Assets_MotionPose => Get("Assets_MotionPose");
    /// <summary>
    /// Assets_MotionClip takes two values, while Assets_MotionPose, Assets_MotionLoop and
    /// Assets_MotionOnce take none. Each is its own key, so the caller selects and combines them.
    /// </summary>
    public static string Assets_MotionClip(object a0, object a1) => Format("Assets_MotionClip", a0, a1);
    public static string Assets_MotionLoop => Get("Assets_MotionLoop");
    public static string Assets_MotionOnce => Get("Assets_MotionOnce");
    public static string Assets_InfoBodies => Get("Assets_InfoBodies");
    public static string Assets_Bodies(object a0) => Format("Assets_Bodies", a0);
    public static string Assets_InfoSource => Get("Assets_InfoSource");
    public static string Assets_InfoLicense => Get("Assets_InfoLicense");
    public static string Assets_NoRedistribute => Get("Assets_NoRedistribute");
    /// <summary>
    /// Assets_PreviewNote takes two values and Assets_PreviewFailed takes one, so the failure text
    /// has a different argument count from the note.
    /// </summary>
    public static string Assets_PreviewNote(object a0, object a1) => Format("Assets_PreviewNote", a0, a1);
    public static string Assets_PreviewFailed(object a0) => Format("Assets_PreviewFailed", a0);

    public static string Plan_AddTitle => Get("Plan_AddTitle");
    /// <summary>
    /// Plan_MultiOff and Plan_MultiOn are two keys rather than one entry with a value, so the
    /// caller reads the one that matches the current mode.
    /// </summary>
    public static string Plan_MultiOff => Get("Plan_MultiOff");
    public static string Plan_MultiOn => Get("Plan_MultiOn");
    public static string Plan_SelectAll => Get("Plan_SelectAll");
    public static string Plan_SelectNone => Get("Plan_SelectNone");
    public static string Plan_SizeTitle => Get("Plan_SizeTitle");
    public static string Plan_SizeSmall => Get("Plan_SizeSmall");
    public static string Plan_SizeStandard => Get("Plan_SizeStandard");
    public static string Plan_SizeLarge => Get("Plan_SizeLarge");
    public static string Plan_Copy => Get("Plan_Copy");
    public static string Plan_Delete => Get("Plan_Delete");
    public static string Plan_Undo => Get("Plan_Undo");
    public static string Plan_ItemMissing => Get("Plan_ItemMissing");
    public static string Plan_NeedsRoom => Get("Plan_NeedsRoom");
    /// <summary>
    /// Plan_TooMany(8) boxes the int 8 and calls Format("Plan_TooMany", 8). The limit itself is not
    /// held here and must be supplied by the caller on each call.
    /// </summary>
    public static string Plan_TooMany(object a0) => Format("Plan_TooMany", a0);
    public static string Plan_CannotPlace(object a0) => Format("Plan_CannotPlace", a0);
    public static string Plan_NotGroupable(object a0) => Format("Plan_NotGroupable", a0);
    public static string Plan_HintAdd(object a0) => Format("Plan_HintAdd", a0);
    /// <summary>
    /// Plan_MultiCount runs Format on each call, so after the count changes the caller must call it
    /// again with the new value, because a stored result does not update.
    /// </summary>
    public static string Plan_MultiCount(object a0) => Format("Plan_MultiCount", a0);
    public static string Plan_HintMulti => Get("Plan_HintMulti");

    public static string MySet_SaveFromWork => Get("MySet_SaveFromWork");
    public static string MySet_NotFound(object a0) => Format("MySet_NotFound", a0);
    /// <summary>
    /// MySet_NewName takes a value, unlike Tailor_NewName, which takes none, so the shared suffix
    /// does not mean a shared signature.
    /// </summary>
    public static string MySet_NewName(object a0) => Format("MySet_NewName", a0);
    public static string MySet_SaveTitle => Get("MySet_SaveTitle");
    public static string MySet_SaveMessage => Get("MySet_SaveMessage");
    public static string MySet_SaveFailed(object a0) => Format("MySet_SaveFailed", a0);
    public static string MySet_Saved(object a0) => Format("MySet_Saved", a0);
    public static string MySet_SavedFromWork(object a0) => Format("MySet_SavedFromWork", a0);
    public static string MySet_WorkNotSaved => Get("MySet_WorkNotSaved");
    /// <summary>
    /// Assets_KindMySet and Assets_SourceUser sit among the MySet members but keep the Assets_
    /// prefix in both name and key.
    /// </summary>
    public static string Assets_KindMySet => Get("Assets_KindMySet");
    public static string Assets_SourceUser => Get("Assets_SourceUser");
    public static string MySet_Summary(object a0) => Format("MySet_Summary", a0);
    public static string MySet_NewCard => Get("MySet_NewCard");
    public static string MySet_UseLine => Get("MySet_UseLine");
    public static string MySet_Edit => Get("MySet_Edit");
    public static string MySet_BuildFrom => Get("MySet_BuildFrom");
    public static string MySet_Delete => Get("MySet_Delete");
    public static string MySet_OnDevice => Get("MySet_OnDevice");
    public static string MySet_PickBase => Get("MySet_PickBase");
    /// <summary>
    /// Deletion uses a title with one value and two message keys. MySet_DeleteUsed takes a value
    /// and MySet_DeleteUnused takes none, so the caller picks one of them.
    /// </summary>
    public static string MySet_DeleteTitle(object a0) => Format("MySet_DeleteTitle", a0);
    public static string MySet_DeleteUsed(object a0) => Format("MySet_DeleteUsed", a0);
    public static string MySet_DeleteUnused => Get("MySet_DeleteUnused");
    public static string MySet_SaveAsNew => Get("MySet_SaveAsNew");

    public static string Import_Row => Get("Import_Row");
    public static string Import_RowHint => Get("Import_RowHint");
    public static string Import_Button => Get("Import_Button");
    public static string Import_SheetTitle => Get("Import_SheetTitle");
    public static string Import_HeadWhole => Get("Import_HeadWhole");
    public static string Import_PickZip => Get("Import_PickZip");
    /// <summary>
    /// Import_ZipRow takes three values, passed to Format as a0, a1, a2. Each call runs a new
    /// lookup, so a list of rows runs one lookup per row.
    /// </summary>
    public static string Import_ZipRow(object a0, object a1, object a2) => Format("Import_ZipRow", a0, a1, a2);
    public static string Import_NoZips => Get("Import_NoZips");
    public static string Import_PresOpen => Get("Import_PresOpen");
    public static string Import_HeadBorrow => Get("Import_HeadBorrow");
    public static string Import_Borrow => Get("Import_Borrow");
    public static string Import_WarnLost(object a0) => Format("Import_WarnLost", a0);
    public static string Import_HeadOutside => Get("Import_HeadOutside");
    public static string Import_Script => Get("Import_Script");
    public static string Import_Song => Get("Import_Song");
    public static string Import_SongUnavailable => Get("Import_SongUnavailable");
    public static string Import_Record => Get("Import_Record");
    public static string Import_Video => Get("Import_Video");
    public static string Import_Later => Get("Import_Later");
    public static string Import_ResultTitle => Get("Import_ResultTitle");
    public static string Import_ResultName(object a0) => Format("Import_ResultName", a0);
    public static string Import_ResultGenre(object a0) => Format("Import_ResultGenre", a0);
    public static string Import_ResultFiles(object a0) => Format("Import_ResultFiles", a0);
    public static string Import_MissingHead => Get("Import_MissingHead");
    /// <summary>
    /// Import_MissingRow takes two values, while Import_MissingHead takes none.
    /// </summary>
    public static string Import_MissingRow(object a0, object a1) => Format("Import_MissingRow", a0, a1);
    /// <summary>
    /// Import_Kind keys are separate from Assets_Kind keys: Import_KindSet and Assets_KindSet are
    /// two lookups, and changing one entry's text does not change the other.
    /// </summary>
    public static string Import_KindMotion => Get("Import_KindMotion");
    public static string Import_KindSet => Get("Import_KindSet");
    public static string Import_KindWig => Get("Import_KindWig");
    public static string Import_KindBody => Get("Import_KindBody");
    public static string Import_KindOther => Get("Import_KindOther");
    public static string Import_NoSignature => Get("Import_NoSignature");
    public static string Import_OtherNotes => Get("Import_OtherNotes");
    public static string Import_Open => Get("Import_Open");
    public static string Import_Refused(object a0) => Format("Import_Refused", a0);
    public static string Import_Failed(object a0) => Format("Import_Failed", a0);

    public static string Import_PickTarget => Get("Import_PickTarget");
    public static string Import_PickTargetHint => Get("Import_PickTargetHint");
    public static string Import_PickSource => Get("Import_PickSource");
    /// <summary>
    /// Import_PickSourceHint takes one value while Import_PickTargetHint takes none, so the two
    /// hint entries differ in argument count despite their matching names.
    /// </summary>
    public static string Import_PickSourceHint(object a0) => Format("Import_PickSourceHint", a0);
    public static string Import_SourceMine => Get("Import_SourceMine");
    public static string Import_SourceSamples => Get("Import_SourceSamples");
    public static string Import_NoWorks => Get("Import_NoWorks");
    public static string Import_PickParts => Get("Import_PickParts");
    /// <summary>
    /// The four Import_Part labels take no values; in this step only Import_PickPartsHint takes
    /// values, two of them, passed in a0, a1 order.
    /// </summary>
    public static string Import_PickPartsHint(object a0, object a1) => Format("Import_PickPartsHint", a0, a1);
    public static string Import_PartSet => Get("Import_PartSet");
    public static string Import_PartActors => Get("Import_PartActors");
    public static string Import_PartCamera => Get("Import_PartCamera");
    public static string Import_PartContent => Get("Import_PartContent");
    public static string Import_DoBorrow => Get("Import_DoBorrow");
    public static string Import_NoSetInSource => Get("Import_NoSetInSource");
    public static string Import_TargetSetBound => Get("Import_TargetSetBound");
    public static string Import_NoActors => Get("Import_NoActors");
    public static string Import_NoCamera => Get("Import_NoCamera");
    public static string Import_ContentBringsSet => Get("Import_ContentBringsSet");
    /// <summary>
    /// Import_ContentActorCount takes two values and Import_ActorCount takes three. The names are
    /// close but the argument counts differ, so calling one with the other's arguments does not
    /// compile.
    /// </summary>
    public static string Import_ContentActorCount(object a0, object a1) => Format("Import_ContentActorCount", a0, a1);
    public static string Import_ActorCount(object a0, object a1, object a2) => Format("Import_ActorCount", a0, a1, a2);
    public static string Import_NothingToBorrow => Get("Import_NothingToBorrow");
    public static string Import_BorrowedTitle => Get("Import_BorrowedTitle");
    /// <summary>
    /// Import_Borrowed takes three values and Import_FilesCopied takes one. Both are formatted on
    /// each call, so their text reflects only the values passed in that call.
    /// </summary>
    public static string Import_Borrowed(object a0, object a1, object a2) => Format("Import_Borrowed", a0, a1, a2);
    public static string Import_FilesCopied(object a0) => Format("Import_FilesCopied", a0);
    /// <summary>
    /// Import_Undo is a separate key from Plan_Undo, so the two undo labels can differ even though
    /// both are plain lookups with no arguments.
    /// </summary>
    public static string Import_Undo => Get("Import_Undo");
}
