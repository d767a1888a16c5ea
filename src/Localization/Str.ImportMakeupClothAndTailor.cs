/*
 * Exposes every piece of interface text as a static member of Str. Texts without slots are
 * read-only properties that call Get with a key, and texts with slots are methods that pass the
 * key and their arguments to Format. In every member the key literal is spelled exactly like the
 * member's own name, so callers reach a text by member name while lookup goes by the literal.
 * Members are grouped by key prefix: Import_, Makeup_, Cloth_, GGroup_, GUnit_, GParam_,
 * GParamZero_, Tailor_ and Fabric_. Nothing here holds state, and each access goes straight
 * through to Get or Format.
 */
namespace NorroRia.Localization;

public static partial class Str
{
    /// <summary>
    /// Formatted texts take object parameters, so an int, double or other value type passed in is
    /// boxed before Format receives it. The key is a plain string literal, not nameof. Renaming the
    /// method therefore leaves the key unchanged, and editing only the literal quietly points the
    /// member at a different text with no compiler error.
    /// </summary>
    public static string Import_BorrowFailed(object a0) => Format("Import_BorrowFailed", a0);
    /// <summary>
    /// Expression-bodied properties have no backing field, so Get runs again on every read. A
    /// caller that stores the returned string keeps the text it got at that moment, not whatever
    /// Get returns after a later change.
    /// </summary>
    public static string Import_PickRecordTarget => Get("Import_PickRecordTarget");
    public static string Import_PickRecordHint => Get("Import_PickRecordHint");
    public static string Import_NoRecordWorks => Get("Import_NoRecordWorks");
    public static string Import_TimingMismatch => Get("Import_TimingMismatch");
    /// <summary>
    /// Import_ContentBringsCamera and Import_CameraMissingActor are plain lookups like the rest of
    /// the Import_ group; only Import_BorrowFailed in this group takes an argument.
    /// </summary>
    public static string Import_ContentBringsCamera => Get("Import_ContentBringsCamera");
    public static string Import_CameraMissingActor => Get("Import_CameraMissingActor");

    /// <summary>
    /// Seven tab labels, Makeup_TabPick through Makeup_TabBrush, follow one key pattern. Adding a
    /// tab means adding a member here and a text under the same key; Get only ever receives the
    /// literal written here.
    /// </summary>
    public static string Makeup_TabPick => Get("Makeup_TabPick");
    public static string Makeup_TabBase => Get("Makeup_TabBase");
    public static string Makeup_TabEyes => Get("Makeup_TabEyes");
    public static string Makeup_TabBrow => Get("Makeup_TabBrow");
    public static string Makeup_TabCheek => Get("Makeup_TabCheek");
    public static string Makeup_TabLips => Get("Makeup_TabLips");
    public static string Makeup_TabBrush => Get("Makeup_TabBrush");
    public static string Makeup_Save => Get("Makeup_Save");
    public static string Makeup_SaveAs => Get("Makeup_SaveAs");
    public static string Makeup_New => Get("Makeup_New");
    public static string Makeup_NewName => Get("Makeup_NewName");
    /// <summary>
    /// Makeup_CopyName forwards its single argument unchanged as the only value after the key. This
    /// member does no trimming or checking of its own, so whatever the caller passes, null
    /// included, goes straight on to Format.
    /// </summary>
    public static string Makeup_CopyName(object a0) => Format("Makeup_CopyName", a0);
    public static string Makeup_SaveTitle => Get("Makeup_SaveTitle");
    public static string Makeup_SaveMessage => Get("Makeup_SaveMessage");
    public static string Makeup_Saving => Get("Makeup_Saving");
    /// <summary>
    /// Makeup_Saved and Makeup_SaveFailed each take one value. Because the parameter is object, the
    /// compiler accepts any type at the call site, so the caller must pass what the text expects.
    /// </summary>
    public static string Makeup_Saved(object a0) => Format("Makeup_Saved", a0);
    public static string Makeup_SaveFailed(object a0) => Format("Makeup_SaveFailed", a0);
    public static string Makeup_DiscardAndSwitch => Get("Makeup_DiscardAndSwitch");
    public static string Makeup_Samples => Get("Makeup_Samples");
    public static string Makeup_Mine => Get("Makeup_Mine");
    public static string Makeup_MineEmpty => Get("Makeup_MineEmpty");
    public static string Makeup_Front => Get("Makeup_Front");
    public static string Makeup_CompareBare => Get("Makeup_CompareBare");
    public static string Makeup_CompareMade => Get("Makeup_CompareMade");
    public static string Makeup_BareShown => Get("Makeup_BareShown");
    public static string Makeup_ZoomIn => Get("Makeup_ZoomIn");
    public static string Makeup_ZoomOut => Get("Makeup_ZoomOut");
    public static string Makeup_Preparing => Get("Makeup_Preparing");
    public static string Makeup_PrepareFailed => Get("Makeup_PrepareFailed");
    public static string Makeup_NoFace => Get("Makeup_NoFace");
    /// <summary>
    /// Makeup_Part is the heading for the part list. Nine part names follow, Makeup_PartTone
    /// through Makeup_PartGloss, then Makeup_PartMissing, which sits with them as a separate entry.
    /// </summary>
    public static string Makeup_Part => Get("Makeup_Part");
    public static string Makeup_PartTone => Get("Makeup_PartTone");
    public static string Makeup_PartEyeshadow => Get("Makeup_PartEyeshadow");
    public static string Makeup_PartEyeliner => Get("Makeup_PartEyeliner");
    public static string Makeup_PartUnderEye => Get("Makeup_PartUnderEye");
    public static string Makeup_PartGlitter => Get("Makeup_PartGlitter");
    public static string Makeup_PartBrow => Get("Makeup_PartBrow");
    public static string Makeup_PartBlush => Get("Makeup_PartBlush");
    public static string Makeup_PartLipstick => Get("Makeup_PartLipstick");
    public static string Makeup_PartGloss => Get("Makeup_PartGloss");
    public static string Makeup_PartMissing => Get("Makeup_PartMissing");
    public static string Makeup_PartNew => Get("Makeup_PartNew");
    /// <summary>
    /// Makeup_On and Makeup_Off are a pair of labels. Each is fetched on its own, so swapping
    /// between them means two separate Get calls.
    /// </summary>
    public static string Makeup_On => Get("Makeup_On");
    public static string Makeup_Off => Get("Makeup_Off");
    /// <summary>
    /// Colour, opacity, feather, saturation and brightness labels are plain lookups. Any number
    /// shown beside them is not formatted by these members.
    /// </summary>
    public static string Makeup_Color => Get("Makeup_Color");
    public static string Makeup_ColorNow => Get("Makeup_ColorNow");
    public static string Makeup_Opacity => Get("Makeup_Opacity");
    public static string Makeup_Feather => Get("Makeup_Feather");
    public static string Makeup_Saturation => Get("Makeup_Saturation");
    public static string Makeup_Brightness => Get("Makeup_Brightness");
    public static string Makeup_ToBody => Get("Makeup_ToBody");
    public static string Makeup_ToBodyNote => Get("Makeup_ToBodyNote");
    public static string Makeup_BrushOn => Get("Makeup_BrushOn");
    public static string Makeup_BrushHint => Get("Makeup_BrushHint");
    public static string Makeup_BrushLayer => Get("Makeup_BrushLayer");
    /// <summary>
    /// Makeup_BrushLayerName and Makeup_BrushSizeValue each take one value. For example,
    /// Makeup_BrushSizeValue(12) calls Format("Makeup_BrushSizeValue", 12) with 12 boxed as an int.
    /// This member adds no unit or rounding itself.
    /// </summary>
    public static string Makeup_BrushLayerName(object a0) => Format("Makeup_BrushLayerName", a0);
    public static string Makeup_BrushAddLayer => Get("Makeup_BrushAddLayer");
    public static string Makeup_BrushSize => Get("Makeup_BrushSize");
    public static string Makeup_BrushSizeValue(object a0) => Format("Makeup_BrushSizeValue", a0);
    public static string Makeup_BrushErase => Get("Makeup_BrushErase");
    public static string Makeup_BrushUndo => Get("Makeup_BrushUndo");

    /// <summary>
    /// Four Cloth_ tab labels come first. The view labels Cloth_View3D, Cloth_ViewPattern and
    /// Cloth_ViewBoth form a separate three-way set.
    /// </summary>
    public static string Cloth_TabGarment => Get("Cloth_TabGarment");
    public static string Cloth_TabSize => Get("Cloth_TabSize");
    public static string Cloth_TabFabric => Get("Cloth_TabFabric");
    public static string Cloth_TabFit => Get("Cloth_TabFit");
    public static string Cloth_View3D => Get("Cloth_View3D");
    public static string Cloth_ViewPattern => Get("Cloth_ViewPattern");
    public static string Cloth_ViewBoth => Get("Cloth_ViewBoth");
    public static string Cloth_Front => Get("Cloth_Front");
    public static string Cloth_ZoomIn => Get("Cloth_ZoomIn");
    public static string Cloth_ZoomOut => Get("Cloth_ZoomOut");
    public static string Cloth_Save => Get("Cloth_Save");
    public static string Cloth_Preparing => Get("Cloth_Preparing");
    public static string Cloth_PrepareFailed => Get("Cloth_PrepareFailed");
    public static string Cloth_GarmentKinds => Get("Cloth_GarmentKinds");
    public static string Cloth_Who => Get("Cloth_Who");
    /// <summary>
    /// Cloth_WhoLine passes a0, a1, a2 and a3 to Format in that order. All four are object, so
    /// swapping two arguments at a call site still compiles and only shows up in the displayed
    /// text.
    /// </summary>
    public static string Cloth_WhoLine(object a0, object a1, object a2, object a3) => Format("Cloth_WhoLine", a0, a1, a2, a3);
    /// <summary>
    /// Three gender labels, including Cloth_GenderUnknown, each under its own key. No member here
    /// chooses between them.
    /// </summary>
    public static string Cloth_GenderWoman => Get("Cloth_GenderWoman");
    public static string Cloth_GenderMan => Get("Cloth_GenderMan");
    public static string Cloth_GenderUnknown => Get("Cloth_GenderUnknown");
    public static string Cloth_WhoNote => Get("Cloth_WhoNote");
    /// <summary>
    /// Cloth_Presets is a heading, and Cloth_PresetStandard is the one preset name that has a
    /// member of its own in this class.
    /// </summary>
    public static string Cloth_Presets => Get("Cloth_Presets");
    public static string Cloth_PresetStandard => Get("Cloth_PresetStandard");
    public static string Cloth_SaveAs => Get("Cloth_SaveAs");
    public static string Cloth_SaveTitle => Get("Cloth_SaveTitle");
    public static string Cloth_SaveMessage => Get("Cloth_SaveMessage");
    /// <summary>
    /// Cloth_DefaultSetName, Cloth_Saved and Cloth_SaveFailed each take one value, which is
    /// forwarded unchanged as the only argument after the key.
    /// </summary>
    public static string Cloth_DefaultSetName(object a0) => Format("Cloth_DefaultSetName", a0);
    public static string Cloth_Saved(object a0) => Format("Cloth_Saved", a0);
    public static string Cloth_SaveFailed(object a0) => Format("Cloth_SaveFailed", a0);
    public static string Cloth_DiscardAndSwitch => Get("Cloth_DiscardAndSwitch");
    public static string Cloth_ResetAll => Get("Cloth_ResetAll");
    public static string Cloth_SizeNote => Get("Cloth_SizeNote");
    public static string Cloth_Stale3D => Get("Cloth_Stale3D");
    public static string Cloth_PatternUpdated => Get("Cloth_PatternUpdated");
    public static string Cloth_PatternFailed => Get("Cloth_PatternFailed");
    public static string Cloth_FabricNote => Get("Cloth_FabricNote");
    /// <summary>
    /// Cloth_PickFront, Cloth_PickBack, Cloth_PickLeftSleeve, Cloth_PickRightSleeve and
    /// Cloth_PickLapel name one pickable area each. Cloth_PickTitle, Cloth_PickNone and
    /// Cloth_PickChosen belong with them, and Cloth_PickChosen is the only one that takes a value.
    /// </summary>
    public static string Cloth_PickFront => Get("Cloth_PickFront");
    public static string Cloth_PickBack => Get("Cloth_PickBack");
    public static string Cloth_PickLeftSleeve => Get("Cloth_PickLeftSleeve");
    public static string Cloth_PickRightSleeve => Get("Cloth_PickRightSleeve");
    public static string Cloth_PickLapel => Get("Cloth_PickLapel");
    public static string Cloth_PickTitle => Get("Cloth_PickTitle");
    public static string Cloth_PickNone => Get("Cloth_PickNone");
    public static string Cloth_PickChosen(object a0) => Format("Cloth_PickChosen", a0);
    public static string Cloth_FabricNone => Get("Cloth_FabricNone");
    /// <summary>
    /// Drape-related labels and status texts follow. Cloth_Draping takes one value and
    /// Cloth_KeepNote takes two; the status texts after them are plain lookups.
    /// </summary>
    public static string Cloth_Update3D => Get("Cloth_Update3D");
    public static string Cloth_Drape => Get("Cloth_Drape");
    public static string Cloth_Apply => Get("Cloth_Apply");
    public static string Cloth_Stop => Get("Cloth_Stop");
    public static string Cloth_KeepShape => Get("Cloth_KeepShape");
    /// <summary>
    /// Cloth_KeepNote passes a0 then a1. Reordering them at the call site changes the output
    /// without any compile-time warning.
    /// </summary>
    public static string Cloth_KeepNote(object a0, object a1) => Format("Cloth_KeepNote", a0, a1);
    public static string Cloth_Draping(object a0) => Format("Cloth_Draping", a0);
    public static string Cloth_Settled => Get("Cloth_Settled");
    public static string Cloth_Stopped => Get("Cloth_Stopped");
    public static string Cloth_NotStarted => Get("Cloth_NotStarted");
    public static string Cloth_ShapeSaved => Get("Cloth_ShapeSaved");
    public static string Cloth_ShapeSaveFailed => Get("Cloth_ShapeSaveFailed");
    /// <summary>
    /// Cloth_ShowBody and Cloth_ShowCloth are separate keys, so a toggle that shows one or the
    /// other reads each one independently.
    /// </summary>
    public static string Cloth_ShowBody => Get("Cloth_ShowBody");
    public static string Cloth_ShowCloth => Get("Cloth_ShowCloth");
    public static string Cloth_Paused3D => Get("Cloth_Paused3D");
    public static string Cloth_PreviewFailed => Get("Cloth_PreviewFailed");
    public static string Cloth_NoParams => Get("Cloth_NoParams");
    /// <summary>
    /// Eight garment names, from Cloth_GarmentTshirt to Cloth_GarmentDress. A new garment kind
    /// needs its own member here, since no member builds these keys from a value.
    /// </summary>
    public static string Cloth_GarmentTshirt => Get("Cloth_GarmentTshirt");
    public static string Cloth_GarmentPolo => Get("Cloth_GarmentPolo");
    public static string Cloth_GarmentSkirt => Get("Cloth_GarmentSkirt");
    public static string Cloth_GarmentPants => Get("Cloth_GarmentPants");
    public static string Cloth_GarmentVest => Get("Cloth_GarmentVest");
    public static string Cloth_GarmentCardigan => Get("Cloth_GarmentCardigan");
    public static string Cloth_GarmentJacket => Get("Cloth_GarmentJacket");
    public static string Cloth_GarmentDress => Get("Cloth_GarmentDress");
    /// <summary>
    /// Cloth_TitleWithActor passes a0 then a1 to Format, so argument order at the call site decides
    /// which value fills which slot.
    /// </summary>
    public static string Cloth_TitleWithActor(object a0, object a1) => Format("Cloth_TitleWithActor", a0, a1);

    /// <summary>
    /// Thirteen GGroup_ headings follow, one per parameter group. Each is a fixed literal, not
    /// derived from the GParam_ keys below.
    /// </summary>
    public static string GGroup_Skirt => Get("GGroup_Skirt");
    public static string GGroup_Pants => Get("GGroup_Pants");
    public static string GGroup_Fit => Get("GGroup_Fit");
    public static string GGroup_Pocket => Get("GGroup_Pocket");
    public static string GGroup_Dress => Get("GGroup_Dress");
    public static string GGroup_Placket => Get("GGroup_Placket");
    public static string GGroup_FrontOpening => Get("GGroup_FrontOpening");
    public static string GGroup_Tiers => Get("GGroup_Tiers");
    public static string GGroup_BustDart => Get("GGroup_BustDart");
    public static string GGroup_Sleeve => Get("GGroup_Sleeve");
    public static string GGroup_Collar => Get("GGroup_Collar");
    public static string GGroup_Neckline => Get("GGroup_Neckline");
    public static string GGroup_Body => Get("GGroup_Body");
    /// <summary>
    /// Four GUnit_ keys named ko, hon, mai and bai. They are used here only as keys and are passed
    /// to Get exactly as written.
    /// </summary>
    public static string GUnit_ko => Get("GUnit_ko");
    public static string GUnit_hon => Get("GUnit_hon");
    public static string GUnit_mai => Get("GUnit_mai");
    public static string GUnit_bai => Get("GUnit_bai");
    /// <summary>
    /// GParam_ keys join the prefix, a group name and a parameter name with underscores, as in
    /// GParam_bustDart_enabled. The part after the prefix keeps its camelCase spelling, including
    /// endings such as Cm or Deg, and the lookup only works while the key text under Get matches
    /// that spelling exactly.
    /// </summary>
    public static string GParam_bustDart_apexBelowUnderarm => Get("GParam_bustDart_apexBelowUnderarm");
    public static string GParam_bustDart_apexFromCenter => Get("GParam_bustDart_apexFromCenter");
    public static string GParam_bustDart_enabled => Get("GParam_bustDart_enabled");
    public static string GParam_bustDart_mouthBelowUnderarm => Get("GParam_bustDart_mouthBelowUnderarm");
    public static string GParam_collar_fallWidthCm => Get("GParam_collar_fallWidthCm");
    public static string GParam_collar_frontNeckCm => Get("GParam_collar_frontNeckCm");
    public static string GParam_collar_frontOpeningCm => Get("GParam_collar_frontOpeningCm");
    public static string GParam_collar_gorgeAngleDeg => Get("GParam_collar_gorgeAngleDeg");
    public static string GParam_collar_gorgeCm => Get("GParam_collar_gorgeCm");
    public static string GParam_collar_notchWidthCm => Get("GParam_collar_notchWidthCm");
    public static string GParam_collar_standWidthCm => Get("GParam_collar_standWidthCm");
    /// <summary>
    /// Single-parameter groups such as dress_waistDrop, fit_clearance and neckline_offset use the
    /// same three-part key form as the larger groups.
    /// </summary>
    public static string GParam_dress_waistDrop => Get("GParam_dress_waistDrop");
    public static string GParam_fit_clearance => Get("GParam_fit_clearance");
    public static string GParam_frontOpening_buttons => Get("GParam_frontOpening_buttons");
    public static string GParam_frontOpening_lap => Get("GParam_frontOpening_lap");
    public static string GParam_frontOpening_notchDepth => Get("GParam_frontOpening_notchDepth");
    public static string GParam_frontOpening_width => Get("GParam_frontOpening_width");
    public static string GParam_lapel_bulgeCm => Get("GParam_lapel_bulgeCm");
    public static string GParam_lapel_drop => Get("GParam_lapel_drop");
    public static string GParam_lapel_widthCm => Get("GParam_lapel_widthCm");
    public static string GParam_neckline_offset => Get("GParam_neckline_offset");
    /// <summary>
    /// The pants_ group has ten keys, from crotchDrop to waistRatio, listed in alphabetical order
    /// like the other groups. Their order here has no effect on lookup.
    /// </summary>
    public static string GParam_pants_crotchDrop => Get("GParam_pants_crotchDrop");
    public static string GParam_pants_crotchTubeEase => Get("GParam_pants_crotchTubeEase");
    public static string GParam_pants_frontBackHipShift => Get("GParam_pants_frontBackHipShift");
    public static string GParam_pants_hemAboveAnkle => Get("GParam_pants_hemAboveAnkle");
    public static string GParam_pants_hemToKneeRatio => Get("GParam_pants_hemToKneeRatio");
    public static string GParam_pants_hipAboveCrotch => Get("GParam_pants_hipAboveCrotch");
    public static string GParam_pants_hipEase => Get("GParam_pants_hipEase");
    public static string GParam_pants_kneeScale => Get("GParam_pants_kneeScale");
    public static string GParam_pants_thighEase => Get("GParam_pants_thighEase");
    public static string GParam_pants_waistRatio => Get("GParam_pants_waistRatio");
    public static string GParam_placket_length => Get("GParam_placket_length");
    public static string GParam_placket_width => Get("GParam_placket_width");
    public static string GParam_pocket_bottomBulge => Get("GParam_pocket_bottomBulge");
    public static string GParam_pocket_cfToInnerEdgeX => Get("GParam_pocket_cfToInnerEdgeX");
    public static string GParam_pocket_height => Get("GParam_pocket_height");
    public static string GParam_pocket_topAboveUnderarm => Get("GParam_pocket_topAboveUnderarm");
    public static string GParam_pocket_width => Get("GParam_pocket_width");
    public static string GParam_skirt_flareAngle => Get("GParam_skirt_flareAngle");
    public static string GParam_skirt_length => Get("GParam_skirt_length");
    public static string GParam_skirt_pleatCount => Get("GParam_skirt_pleatCount");
    public static string GParam_skirt_waistEase => Get("GParam_skirt_waistEase");
    public static string GParam_sleeve_capHeight => Get("GParam_sleeve_capHeight");
    public static string GParam_sleeve_cuffCircumference => Get("GParam_sleeve_cuffCircumference");
    public static string GParam_sleeve_fullLength => Get("GParam_sleeve_fullLength");
    public static string GParam_sleeve_length => Get("GParam_sleeve_length");
    /// <summary>
    /// The tiers_ group includes two numbered keys, tiers_ratio1 and tiers_ratio2. Each is a
    /// separate literal, not an index into a list.
    /// </summary>
    public static string GParam_tiers_count => Get("GParam_tiers_count");
    public static string GParam_tiers_cuffFrillWidthCm => Get("GParam_tiers_cuffFrillWidthCm");
    public static string GParam_tiers_frillWidthCm => Get("GParam_tiers_frillWidthCm");
    public static string GParam_tiers_ornaments => Get("GParam_tiers_ornaments");
    public static string GParam_tiers_puffCm => Get("GParam_tiers_puffCm");
    public static string GParam_tiers_ratio1 => Get("GParam_tiers_ratio1");
    public static string GParam_tiers_ratio2 => Get("GParam_tiers_ratio2");
    public static string GParam_torso_length => Get("GParam_torso_length");
    public static string GParam_torso_shoulderAngle => Get("GParam_torso_shoulderAngle");
    public static string GParam_torso_shoulderLength => Get("GParam_torso_shoulderLength");
    /// <summary>
    /// GParamZero_ keys repeat the suffix of an existing GParam_ key, for example
    /// GParamZero_torso_length alongside GParam_torso_length. Only nine parameters have this second
    /// key: torso_length, sleeve_cuffCircumference, lapel_widthCm, lapel_bulgeCm, frontOpening_lap,
    /// frontOpening_notchDepth, collar_notchWidthCm, collar_frontNeckCm and collar_gorgeCm.
    /// </summary>
    public static string GParamZero_torso_length => Get("GParamZero_torso_length");
    public static string GParamZero_sleeve_cuffCircumference => Get("GParamZero_sleeve_cuffCircumference");
    public static string GParamZero_lapel_widthCm => Get("GParamZero_lapel_widthCm");
    public static string GParamZero_lapel_bulgeCm => Get("GParamZero_lapel_bulgeCm");
    public static string GParamZero_frontOpening_lap => Get("GParamZero_frontOpening_lap");
    public static string GParamZero_frontOpening_notchDepth => Get("GParamZero_frontOpening_notchDepth");
    public static string GParamZero_collar_notchWidthCm => Get("GParamZero_collar_notchWidthCm");
    public static string GParamZero_collar_frontNeckCm => Get("GParamZero_collar_frontNeckCm");
    public static string GParamZero_collar_gorgeCm => Get("GParamZero_collar_gorgeCm");
    /// <summary>
    /// Cloth_ParamWithUnit passes a0 then a1 to Format. It does not look up a name or a unit
    /// itself, so the caller supplies whatever values the text under this key expects.
    /// </summary>
    public static string Cloth_ParamWithUnit(object a0, object a1) => Format("Cloth_ParamWithUnit", a0, a1);
    /// <summary>
    /// Tailor_GarmentMaterial and Tailor_GarmentPattern each take one value and use the Tailor_
    /// prefix, although they sit among the garment parameter members.
    /// </summary>
    public static string Tailor_GarmentMaterial(object a0) => Format("Tailor_GarmentMaterial", a0);
    public static string Tailor_GarmentPattern(object a0) => Format("Tailor_GarmentPattern", a0);

    /// <summary>
    /// Nine material names from Fabric_MatCotton to Fabric_MatChiffon, each a plain lookup with a
    /// fixed key.
    /// </summary>
    public static string Fabric_MatCotton => Get("Fabric_MatCotton");
    public static string Fabric_MatDenim => Get("Fabric_MatDenim");
    public static string Fabric_MatKnit => Get("Fabric_MatKnit");
    public static string Fabric_MatSatin => Get("Fabric_MatSatin");
    public static string Fabric_MatSilk => Get("Fabric_MatSilk");
    public static string Fabric_MatLinen => Get("Fabric_MatLinen");
    public static string Fabric_MatLeather => Get("Fabric_MatLeather");
    public static string Fabric_MatVelvet => Get("Fabric_MatVelvet");
    public static string Fabric_MatChiffon => Get("Fabric_MatChiffon");
    /// <summary>
    /// Twelve pattern names from Fabric_PatSolid to Fabric_PatBorder. The width and size words in
    /// keys such as StripeWide and FloralSmall are part of the key literal, not parameters.
    /// </summary>
    public static string Fabric_PatSolid => Get("Fabric_PatSolid");
    public static string Fabric_PatStripeWide => Get("Fabric_PatStripeWide");
    public static string Fabric_PatStripeNarrow => Get("Fabric_PatStripeNarrow");
    public static string Fabric_PatGingham => Get("Fabric_PatGingham");
    public static string Fabric_PatTartan => Get("Fabric_PatTartan");
    public static string Fabric_PatDot => Get("Fabric_PatDot");
    public static string Fabric_PatHoundstooth => Get("Fabric_PatHoundstooth");
    public static string Fabric_PatHerringbone => Get("Fabric_PatHerringbone");
    public static string Fabric_PatFloralSmall => Get("Fabric_PatFloralSmall");
    public static string Fabric_PatFloralLarge => Get("Fabric_PatFloralLarge");
    public static string Fabric_PatCamo => Get("Fabric_PatCamo");
    public static string Fabric_PatBorder => Get("Fabric_PatBorder");
    public static string Fabric_ColorBrown => Get("Fabric_ColorBrown");
    /// <summary>
    /// Fabric_TargetAll, Fabric_TargetBody and Fabric_TargetSleeve are fixed labels.
    /// Fabric_TargetNow takes one value, which the caller supplies as the current target text or
    /// value.
    /// </summary>
    public static string Fabric_Target => Get("Fabric_Target");
    public static string Fabric_TargetAll => Get("Fabric_TargetAll");
    public static string Fabric_TargetBody => Get("Fabric_TargetBody");
    public static string Fabric_TargetSleeve => Get("Fabric_TargetSleeve");
    public static string Fabric_TargetNow(object a0) => Format("Fabric_TargetNow", a0);
    public static string Fabric_Material => Get("Fabric_Material");
    public static string Fabric_Pattern => Get("Fabric_Pattern");
    /// <summary>
    /// Fabric_Color1, Fabric_Color2 and Fabric_Color3 are three numbered colour slot labels, and
    /// Fabric_ColorDefault is a separate key.
    /// </summary>
    public static string Fabric_Color1 => Get("Fabric_Color1");
    public static string Fabric_Color2 => Get("Fabric_Color2");
    public static string Fabric_Color3 => Get("Fabric_Color3");
    public static string Fabric_ColorDefault => Get("Fabric_ColorDefault");
    public static string Fabric_Scale => Get("Fabric_Scale");
    /// <summary>
    /// Fabric_Cm takes one value. For example, Fabric_Cm(2.5) calls Format("Fabric_Cm", 2.5) with
    /// 2.5 boxed as a double. This member does no rounding or unit conversion of its own.
    /// </summary>
    public static string Fabric_Cm(object a0) => Format("Fabric_Cm", a0);
    public static string Fabric_Angle => Get("Fabric_Angle");
    public static string Fabric_AngleFree => Get("Fabric_AngleFree");
    /// <summary>
    /// Fabric_OffsetNow passes a0 then a1, and Fabric_OffsetReset is the plain label that goes with
    /// it. Both values are object, so the caller controls their type and order.
    /// </summary>
    public static string Fabric_OffsetNow(object a0, object a1) => Format("Fabric_OffsetNow", a0, a1);
    public static string Fabric_OffsetReset => Get("Fabric_OffsetReset");
    /// <summary>
    /// Fabric_Mirror is a heading, and Fabric_MirrorContinue and Fabric_MirrorMirror are its two
    /// choices, each under its own key.
    /// </summary>
    public static string Fabric_Mirror => Get("Fabric_Mirror");
    public static string Fabric_MirrorContinue => Get("Fabric_MirrorContinue");
    public static string Fabric_MirrorMirror => Get("Fabric_MirrorMirror");
    /// <summary>
    /// Fabric_ImportRepeat and Fabric_ImportOnePoint label two import modes. The Fabric_OnePoint
    /// keys that follow belong to the second mode, and only Fabric_OnePointNow among them takes
    /// values: a0, then a1.
    /// </summary>
    public static string Fabric_Import => Get("Fabric_Import");
    public static string Fabric_ImportRepeat => Get("Fabric_ImportRepeat");
    public static string Fabric_ImportOnePoint => Get("Fabric_ImportOnePoint");
    public static string Fabric_ImportFailed => Get("Fabric_ImportFailed");
    public static string Fabric_OnePointNow(object a0, object a1) => Format("Fabric_OnePointNow", a0, a1);
    public static string Fabric_OnePointSize => Get("Fabric_OnePointSize");
    public static string Fabric_OnePointRotate => Get("Fabric_OnePointRotate");
    public static string Fabric_OnePointMove => Get("Fabric_OnePointMove");
    public static string Fabric_OnePointMoveOn => Get("Fabric_OnePointMoveOn");
    public static string Fabric_OnePointDelete => Get("Fabric_OnePointDelete");
    /// <summary>
    /// Fabric_Piece_ keys use lower-case words joined by underscores after the prefix, such as
    /// front_left or left_sleeve, unlike the camelCase suffixes elsewhere. Each member still passes
    /// only its own fixed literal.
    /// </summary>
    public static string Fabric_Piece_front => Get("Fabric_Piece_front");
    public static string Fabric_Piece_front_left => Get("Fabric_Piece_front_left");
    public static string Fabric_Piece_front_right => Get("Fabric_Piece_front_right");
    public static string Fabric_Piece_back => Get("Fabric_Piece_back");
    public static string Fabric_Piece_left_sleeve => Get("Fabric_Piece_left_sleeve");
    public static string Fabric_Piece_right_sleeve => Get("Fabric_Piece_right_sleeve");
    /// <summary>
    /// Collar pieces have three keys: collar_stand, collar_fall and collar_fall_right, each a
    /// separate literal.
    /// </summary>
    public static string Fabric_Piece_collar_stand => Get("Fabric_Piece_collar_stand");
    public static string Fabric_Piece_collar_fall => Get("Fabric_Piece_collar_fall");
    public static string Fabric_Piece_collar_fall_right => Get("Fabric_Piece_collar_fall_right");
    public static string Fabric_Piece_placket => Get("Fabric_Piece_placket");
    public static string Fabric_Piece_pocket => Get("Fabric_Piece_pocket");
    public static string Fabric_Piece_skirt => Get("Fabric_Piece_skirt");
    /// <summary>
    /// Four pants pieces cover front and back on each side, each under its own key, from
    /// pants_front_left to pants_back_right.
    /// </summary>
    public static string Fabric_Piece_pants_front_left => Get("Fabric_Piece_pants_front_left");
    public static string Fabric_Piece_pants_front_right => Get("Fabric_Piece_pants_front_right");
    public static string Fabric_Piece_pants_back_left => Get("Fabric_Piece_pants_back_left");
    public static string Fabric_Piece_pants_back_right => Get("Fabric_Piece_pants_back_right");
    /// <summary>
    /// Fabric_Piece_lapel_left is the last key in the class and follows the same pattern: a fixed
    /// literal passed to Get on every read.
    /// </summary>
    public static string Fabric_Piece_lapel_left => Get("Fabric_Piece_lapel_left");
}
