/*
 * Maps each interface text to a static member of Str whose key string is the member's own name.
 * Plain texts are read-only properties that call Get with the key, and texts with blanks are
 * methods that hand the key and their object arguments to Format. Nothing is cached here, since an
 * expression-bodied property runs Get again on every read, so callers always get whatever Get
 * returns at that moment. Arguments reach Format in parameter order and are never checked, so a
 * caller filling several values must pass them in the declared order. The group comments only sort
 * the members; no code depends on them.
 */
namespace NorroRia.Localization
{
    public static partial class Str
    {
        // --- PC link card ---
        public static string Pc_CardSteps => Get("Pc_CardSteps");
        /// <summary>
        /// The one value is typed object, so a number, a string or any other value can be passed,
        /// and a value type is boxed on the way; turning it into text is left to Format.
        /// </summary>
        public static string Pc_CardCheck(object value) => Format("Pc_CardCheck", value);
        /// <summary>
        /// Has the same one-value shape as Pc_CardCheck but its own key, so the two texts can
        /// differ even when given the same value.
        /// </summary>
        public static string Pc_CardWaiting(object value) => Format("Pc_CardWaiting", value);
        /// <summary>
        /// Keys are plain string literals, not nameof expressions, so renaming a property leaves
        /// its key untouched, and editing only the literal changes which text is fetched.
        /// </summary>
        public static string Pc_CardExpired => Get("Pc_CardExpired");
        public static string Pc_CardRetry => Get("Pc_CardRetry");
        public static string Pc_CardStart => Get("Pc_CardStart");
        public static string Pc_CardPreparing => Get("Pc_CardPreparing");
        /// <summary>
        /// The linked value goes to Format as the sole argument, under a key separate from the
        /// waiting and failed texts.
        /// </summary>
        public static string Pc_CardLinked(object value) => Format("Pc_CardLinked", value);
        /// <summary>
        /// The error parameter is typed object rather than Exception, so a message string, an
        /// exception or any other value is accepted; this class never reads it.
        /// </summary>
        public static string Pc_CardFailed(object error) => Format("Pc_CardFailed", error);
        public static string Pc_CardNote => Get("Pc_CardNote");

        // --- Phone link ---
        public static string Pc_Offline => Get("Pc_Offline");
        /// <summary>
        /// Pc_Unlink and the next property differ by one letter in both name and key, and each key
        /// is its own literal, so swapping them at a call site shows the other text without any
        /// compile error.
        /// </summary>
        public static string Pc_Unlink => Get("Pc_Unlink");
        public static string Pc_Unlinked => Get("Pc_Unlinked");
        public static string Phone_SettingsTitle => Get("Phone_SettingsTitle");
        public static string Phone_SettingsNote => Get("Phone_SettingsNote");
        public static string Phone_Intro => Get("Phone_Intro");
        public static string Phone_Scan => Get("Phone_Scan");
        public static string Phone_Checking => Get("Phone_Checking");
        /// <summary>
        /// The two values go to Format as first and second in that order; nothing here says which
        /// is which, so every call site must keep the order the stored text expects.
        /// </summary>
        public static string Phone_Confirm(object first, object second) => Format("Phone_Confirm", first, second);
        /// <summary>
        /// Same first two values as Phone_Confirm plus a count, under a separate key, so a caller
        /// with a count picks this member: Phone_ConfirmCounted(a, b, 5) sends a, b and 5 to Format
        /// in that order.
        /// </summary>
        public static string Phone_ConfirmCounted(object first, object second, object count) => Format("Phone_ConfirmCounted", first, second, count);
        public static string Phone_SameNote => Get("Phone_SameNote");
        /// <summary>
        /// Four positional values, the most of any member here; Phone_Move(a, b, c, d) hands them
        /// to Format as first, second, third and fourth, so reordering the arguments moves each
        /// value into another slot.
        /// </summary>
        public static string Phone_Move(object first, object second, object third, object fourth) => Format("Phone_Move", first, second, third, fourth);
        public static string Phone_MoveButton => Get("Phone_MoveButton");
        public static string Phone_Link => Get("Phone_Link");
        /// <summary>
        /// Two values in order, under a key distinct from the Phone_Move text.
        /// </summary>
        public static string Phone_TooManyMoves(object first, object second) => Format("Phone_TooManyMoves", first, second);
        /// <summary>
        /// The name is passed as object, so it reaches Format exactly as the caller supplies it.
        /// </summary>
        public static string Phone_Linked(object name) => Format("Phone_Linked", name);
        public static string Phone_NotCreator => Get("Phone_NotCreator");
        public static string Phone_BadQr => Get("Phone_BadQr");
        public static string Phone_PairGone => Get("Phone_PairGone");
        public static string Phone_ListTitle => Get("Phone_ListTitle");
        public static string Phone_ListRow(object first, object second) => Format("Phone_ListRow", first, second);
        /// <summary>
        /// Accepts any object as the note, including a string already produced by another member of
        /// Str.
        /// </summary>
        public static string Phone_ListNone(object note) => Format("Phone_ListNone", note);
        public static string Phone_Remove => Get("Phone_Remove");
        /// <summary>
        /// Takes a name like Phone_Linked but reads its own key, so the removed and linked messages
        /// are kept apart.
        /// </summary>
        public static string Phone_Removed(object name) => Format("Phone_Removed", name);

        /// <summary>
        /// These two progress texts sit outside any group comment; their Main_ prefix is simply
        /// part of the key literal passed to Get.
        /// </summary>
        public static string Main_ProgressFace => Get("Main_ProgressFace");
        public static string Main_ProgressSkinUnderClothes => Get("Main_ProgressSkinUnderClothes");

        // --- Preview ---
        public static string Dl_PreviewOf(object kind, object subject) => Format("Dl_PreviewOf", kind, subject);
        /// <summary>
        /// Loading, none and failed are three separate keys for three states; choosing among them
        /// is done by the caller, not here.
        /// </summary>
        public static string Dl_PreviewLoading => Get("Dl_PreviewLoading");
        public static string Dl_PreviewNone => Get("Dl_PreviewNone");
        public static string Dl_PreviewFailed => Get("Dl_PreviewFailed");
        /// <summary>
        /// Previous and next are plain keys with no values, read fresh on each access.
        /// </summary>
        public static string Dl_PreviewPrev => Get("Dl_PreviewPrev");
        public static string Dl_PreviewNext => Get("Dl_PreviewNext");
        /// <summary>
        /// Takes one name value and passes it on unchanged as the single Format argument.
        /// </summary>
        public static string Dl_ShowPreview(object name) => Format("Dl_ShowPreview", name);

        public static string Dl_InfoKind => Get("Dl_InfoKind");
        public static string Dl_LockNote => Get("Dl_LockNote");

        // --- Library ---
        public static string Lib_Standby => Get("Lib_Standby");
        /// <summary>
        /// A plain key; nothing here ties it to the search field or checks its content.
        /// </summary>
        public static string Lib_SearchHint => Get("Lib_SearchHint");
        public static string Lib_Empty => Get("Lib_Empty");
        public static string Lib_Delete => Get("Lib_Delete");
        public static string Lib_Rename => Get("Lib_Rename");
        public static string Lib_Send => Get("Lib_Send");
        /// <summary>
        /// The library has its own cancel and ok keys rather than shared ones, so editing these
        /// texts affects only callers that read these two members.
        /// </summary>
        public static string Lib_Cancel => Get("Lib_Cancel");
        public static string Lib_Ok => Get("Lib_Ok");
        public static string Lib_Error => Get("Lib_Error");
        /// <summary>
        /// The six Lib_Kind properties give one label key per library item kind; mapping a kind
        /// value to the right property happens outside this class.
        /// </summary>
        public static string Lib_KindExpression => Get("Lib_KindExpression");
        public static string Lib_KindNeutral => Get("Lib_KindNeutral");
        public static string Lib_KindPose => Get("Lib_KindPose");
        public static string Lib_KindGarment => Get("Lib_KindGarment");
        public static string Lib_KindFace => Get("Lib_KindFace");
        public static string Lib_KindSceneZip => Get("Lib_KindSceneZip");
        /// <summary>
        /// Four sort labels, each a separate key; their order in code implies nothing about any
        /// menu order.
        /// </summary>
        public static string Lib_SortNewest => Get("Lib_SortNewest");
        public static string Lib_SortOldest => Get("Lib_SortOldest");
        public static string Lib_SortNameAz => Get("Lib_SortNameAz");
        public static string Lib_SortNameZa => Get("Lib_SortNameZa");
        public static string Lib_NeutralWarnTitle => Get("Lib_NeutralWarnTitle");
        /// <summary>
        /// One value for the warning body, which pairs with the plain Lib_NeutralWarnTitle key
        /// above.
        /// </summary>
        public static string Lib_NeutralWarn(object obj) => Format("Lib_NeutralWarn", obj);
        public static string Lib_DeleteDo => Get("Lib_DeleteDo");
        public static string Lib_DeleteTitle => Get("Lib_DeleteTitle");
        /// <summary>
        /// The delete prompt splits into title, body and action keys; only the body takes a value.
        /// </summary>
        public static string Lib_DeleteBody(object obj) => Format("Lib_DeleteBody", obj);
        public static string Lib_RenamePrompt => Get("Lib_RenamePrompt");
        public static string Lib_RenameFailed => Get("Lib_RenameFailed");
        /// <summary>
        /// A single value handed on to Format under this key.
        /// </summary>
        public static string Lib_SendQrInstruction(object value) => Format("Lib_SendQrInstruction", value);
        public static string Lib_SendPhoneBody(object value) => Format("Lib_SendPhoneBody", value);
        public static string Lib_StartScan => Get("Lib_StartScan");
        public static string Lib_SentTitle => Get("Lib_SentTitle");
        public static string Lib_SentBody(object value) => Format("Lib_SentBody", value);
        public static string Lib_StandbyQrInstruction => Get("Lib_StandbyQrInstruction");
        public static string Lib_OverwriteTitle => Get("Lib_OverwriteTitle");
        /// <summary>
        /// One value per prompt; the overwrite-all and skip-all choices that follow are plain texts
        /// with no values.
        /// </summary>
        public static string Lib_OverwriteBody(object value) => Format("Lib_OverwriteBody", value);
        public static string Lib_OverwriteAll => Get("Lib_OverwriteAll");
        public static string Lib_SkipAll => Get("Lib_SkipAll");
        public static string Lib_ReceivedTitle => Get("Lib_ReceivedTitle");
        /// <summary>
        /// Two values in order; Lib_ReceivedUnknown below is the separate valueless key.
        /// </summary>
        public static string Lib_ReceivedBody(object first, object second) => Format("Lib_ReceivedBody", first, second);
        public static string Lib_ReceivedUnknown => Get("Lib_ReceivedUnknown");
        /// <summary>
        /// The Lib_Err keys split failures into separate texts; only Lib_ErrNoPort and
        /// Lib_ErrServer take values.
        /// </summary>
        public static string Lib_ErrLocalNetwork => Get("Lib_ErrLocalNetwork");
        public static string Lib_ErrUnreachable => Get("Lib_ErrUnreachable");
        public static string Lib_ErrKey => Get("Lib_ErrKey");
        public static string Lib_ErrNotLibraryQr => Get("Lib_ErrNotLibraryQr");
        public static string Lib_ErrNeedSendQr => Get("Lib_ErrNeedSendQr");
        public static string Lib_ErrNeedStandbyQr => Get("Lib_ErrNeedStandbyQr");
        /// <summary>
        /// Address first, then port: Lib_ErrNoPort(addr, 8080) hands addr and 8080 to Format in
        /// that order, the int being boxed to object.
        /// </summary>
        public static string Lib_ErrNoPort(object address, object port) => Format("Lib_ErrNoPort", address, port);
        public static string Lib_ErrServer(object value) => Format("Lib_ErrServer", value);

        // --- QR display + camera scan ---
        public static string Qr_DisplayTitle => Get("Qr_DisplayTitle");
        /// <summary>
        /// Starting, waiting and done are three plain keys for the display screen, with Qr_Error
        /// the only one there that takes a value.
        /// </summary>
        public static string Qr_Starting => Get("Qr_Starting");
        public static string Qr_Waiting => Get("Qr_Waiting");
        public static string Qr_Done => Get("Qr_Done");
        /// <summary>
        /// The error is passed through as object, unread here.
        /// </summary>
        public static string Qr_Error(object error) => Format("Qr_Error", error);
        public static string Qr_ScanTitle => Get("Qr_ScanTitle");
        public static string Qr_PointCamera => Get("Qr_PointCamera");
        public static string Qr_Found => Get("Qr_Found");
        /// <summary>
        /// Denied, host failure and no camera are plain texts, while Qr_CameraError and
        /// Qr_CameraInputError take the error as a value under two distinct keys.
        /// </summary>
        public static string Qr_CameraDenied => Get("Qr_CameraDenied");
        public static string Qr_CameraError(object error) => Format("Qr_CameraError", error);
        public static string Qr_CameraHostFailed => Get("Qr_CameraHostFailed");
        public static string Qr_NoCamera => Get("Qr_NoCamera");
        /// <summary>
        /// A separate key from Qr_CameraError, so both can be worded apart even for the same error
        /// value.
        /// </summary>
        public static string Qr_CameraInputError(object error) => Format("Qr_CameraInputError", error);

        // --- Subscription ---
        public static string Sub_Title => Get("Sub_Title");
        /// <summary>
        /// The free plan name is plain, while the creator and storage plan names each take one
        /// value.
        /// </summary>
        public static string Sub_PlanFree => Get("Sub_PlanFree");
        public static string Sub_PlanCreator(object value) => Format("Sub_PlanCreator", value);
        public static string Sub_PlanStorage(object value) => Format("Sub_PlanStorage", value);
        public static string Sub_Monthly => Get("Sub_Monthly");
        public static string Sub_Yearly => Get("Sub_Yearly");
        public static string Sub_CurrentHead => Get("Sub_CurrentHead");
        /// <summary>
        /// Date first, then price; Sub_TrialUntilNoPrice is the one-value form under a different
        /// key, so a caller without a price reads that member rather than this one.
        /// </summary>
        public static string Sub_TrialUntil(object date, object price) => Format("Sub_TrialUntil", date, price);
        public static string Sub_TrialUntilNoPrice(object date) => Format("Sub_TrialUntilNoPrice", date);
        public static string Sub_RenewsOn(object date) => Format("Sub_RenewsOn", date);
        /// <summary>
        /// Sub_EndsNoDate below is the valueless counterpart, read when no date is at hand.
        /// </summary>
        public static string Sub_EndsOn(object date) => Format("Sub_EndsOn", date);
        public static string Sub_EndsNoDate => Get("Sub_EndsNoDate");
        public static string Sub_NextRenewal => Get("Sub_NextRenewal");
        /// <summary>
        /// Takes only a price, under a key separate from the valueless Sub_NextRenewal.
        /// </summary>
        public static string Sub_NextRenewalOn(object price) => Format("Sub_NextRenewalOn", price);
        /// <summary>
        /// Date then price, the same order as Sub_TrialUntil, so both calls can be written alike.
        /// </summary>
        public static string Sub_NextLine(object date, object price) => Format("Sub_NextLine", date, price);
        public static string Sub_StorageOnly => Get("Sub_StorageOnly");
        /// <summary>
        /// Comparison texts: a header, two column keys and row keys, where some rows have their own
        /// Free and Creator variants and the others only a row label.
        /// </summary>
        public static string Sub_CompareHead => Get("Sub_CompareHead");
        public static string Sub_ColFree => Get("Sub_ColFree");
        public static string Sub_ColCreator => Get("Sub_ColCreator");
        public static string Sub_RowExport => Get("Sub_RowExport");
        public static string Sub_RowExportFree => Get("Sub_RowExportFree");
        public static string Sub_RowExportCreator => Get("Sub_RowExportCreator");
        public static string Sub_RowDressup => Get("Sub_RowDressup");
        public static string Sub_RowSet => Get("Sub_RowSet");
        public static string Sub_RowFace => Get("Sub_RowFace");
        public static string Sub_RowFaceFree => Get("Sub_RowFaceFree");
        public static string Sub_RowSong => Get("Sub_RowSong");
        public static string Sub_RowLive => Get("Sub_RowLive");
        public static string Sub_RowPres => Get("Sub_RowPres");
        public static string Sub_RowPresFree => Get("Sub_RowPresFree");
        public static string Sub_RowPresCreator => Get("Sub_RowPresCreator");
        public static string Sub_No => Get("Sub_No");
        public static string Sub_Yes => Get("Sub_Yes");
        public static string Sub_YearlyNote => Get("Sub_YearlyNote");
        public static string Sub_CreatorHead => Get("Sub_CreatorHead");
        /// <summary>
        /// The slot count is passed as object, so an int is boxed and its text form is left to
        /// Format.
        /// </summary>
        public static string Sub_SlotsName(object slots) => Format("Sub_SlotsName", slots);
        /// <summary>
        /// The price is passed as object, so any currency formatting is done by the caller or by
        /// Format; this member adds none.
        /// </summary>
        public static string Sub_PerMonth(object price) => Format("Sub_PerMonth", price);
        public static string Sub_PerYear(object price) => Format("Sub_PerYear", price);
        /// <summary>
        /// Takes a price, while Sub_BuyTrialWeek below is a plain key with no value.
        /// </summary>
        public static string Sub_BuyTrial(object price) => Format("Sub_BuyTrial", price);
        public static string Sub_BuyTrialWeek => Get("Sub_BuyTrialWeek");
        public static string Sub_TrialNote(object price) => Format("Sub_TrialNote", price);
        public static string Sub_Buy => Get("Sub_Buy");
        /// <summary>
        /// Current, upgrade, downgrade, reserved and the switch labels are separate plain keys;
        /// picking one per plan is the caller's job.
        /// </summary>
        public static string Sub_Current => Get("Sub_Current");
        public static string Sub_Upgrade => Get("Sub_Upgrade");
        public static string Sub_Downgrade => Get("Sub_Downgrade");
        public static string Sub_Reserved => Get("Sub_Reserved");
        public static string Sub_SwitchYearly => Get("Sub_SwitchYearly");
        public static string Sub_SwitchMonthly => Get("Sub_SwitchMonthly");
        public static string Sub_StorageHead => Get("Sub_StorageHead");
        public static string Sub_StorageNeedsCreator => Get("Sub_StorageNeedsCreator");
        public static string Sub_StorageStop => Get("Sub_StorageStop");
        public static string Sub_Restore => Get("Sub_Restore");
        public static string Sub_Reload => Get("Sub_Reload");
        public static string Sub_Manage => Get("Sub_Manage");
        /// <summary>
        /// One value handed on to Format under this key.
        /// </summary>
        public static string Sub_AutoRenewNote(object value) => Format("Sub_AutoRenewNote", value);
        /// <summary>
        /// Two store-specific account texts; nothing here checks the platform, so choosing between
        /// them is up to the caller.
        /// </summary>
        public static string Sub_AppleId => Get("Sub_AppleId");
        public static string Sub_GoogleAccount => Get("Sub_GoogleAccount");
        public static string Sub_Terms => Get("Sub_Terms");
        public static string Sub_Privacy => Get("Sub_Privacy");
        public static string Sub_Account => Get("Sub_Account");
        public static string Sub_AccountNote => Get("Sub_AccountNote");
        /// <summary>
        /// Copy and copied are separate keys, read fresh on each access.
        /// </summary>
        public static string Sub_Copy => Get("Sub_Copy");
        public static string Sub_Copied => Get("Sub_Copied");
        public static string Sub_Loading => Get("Sub_Loading");
        /// <summary>
        /// The error is passed through as object, unread here.
        /// </summary>
        public static string Sub_LoadFailed(object error) => Format("Sub_LoadFailed", error);
        /// <summary>
        /// Outcome texts for a purchase; only Sub_Failed among them takes a value.
        /// </summary>
        public static string Sub_Buying => Get("Sub_Buying");
        public static string Sub_Done => Get("Sub_Done");
        public static string Sub_DoneNext => Get("Sub_DoneNext");
        public static string Sub_Pending => Get("Sub_Pending");
        public static string Sub_Cancelled => Get("Sub_Cancelled");
        public static string Sub_Failed(object error) => Format("Sub_Failed", error);
        public static string Sub_Restored => Get("Sub_Restored");
        public static string Sub_OpenPage => Get("Sub_OpenPage");

        // --- Tier gate ---
        public static string Tier_LockPc => Get("Tier_LockPc");

        // --- Pack signing ---
        public static string PresSign_Stopped => Get("PresSign_Stopped");
        /// <summary>
        /// The three signed results all put expiry second; the first value is a name, except in
        /// PackSign_SignedNew where it is slots.
        /// </summary>
        public static string PackSign_Signed(object name, object expiry) => Format("PackSign_Signed", name, expiry);
        public static string PackSign_SignedNew(object slots, object expiry) => Format("PackSign_SignedNew", slots, expiry);
        public static string PackSign_SignedReplaced(object name, object expiry) => Format("PackSign_SignedReplaced", name, expiry);
        /// <summary>
        /// A single value handed to Format under this key.
        /// </summary>
        public static string PackSign_Unsigned(object value) => Format("PackSign_Unsigned", value);
        /// <summary>
        /// Six fixed reason keys, plus PackSign_WhyOther, the only reason member that takes a
        /// value.
        /// </summary>
        public static string PackSign_WhyOffline => Get("PackSign_WhyOffline");
        public static string PackSign_WhyNotCreator => Get("PackSign_WhyNotCreator");
        public static string PackSign_WhyNoLink => Get("PackSign_WhyNoLink");
        public static string PackSign_WhyReview => Get("PackSign_WhyReview");
        public static string PackSign_WhyTooMany => Get("PackSign_WhyTooMany");
        public static string PackSign_WhyNoSlot => Get("PackSign_WhyNoSlot");
        public static string PackSign_WhyOther(object reason) => Format("PackSign_WhyOther", reason);
        public static string PackSign_Signing => Get("PackSign_Signing");
        public static string PackSign_ChooseTitle => Get("PackSign_ChooseTitle");
        /// <summary>
        /// ChooseNew takes a name, ChooseNewFull none and ChooseReplace one value, each under its
        /// own key.
        /// </summary>
        public static string PackSign_ChooseNew(object name) => Format("PackSign_ChooseNew", name);
        public static string PackSign_ChooseNewFull => Get("PackSign_ChooseNewFull");
        public static string PackSign_ChooseReplace(object value) => Format("PackSign_ChooseReplace", value);
        /// <summary>
        /// Used first, then total: PackSign_NoSlotTitle(3, 3) passes 3 and 3 in that order.
        /// </summary>
        public static string PackSign_NoSlotTitle(object used, object total) => Format("PackSign_NoSlotTitle", used, total);
        public static string PackSign_NoSlotReplace => Get("PackSign_NoSlotReplace");
        public static string PackSign_NoSlotList => Get("PackSign_NoSlotList");
        public static string PackSign_NoSlotBuy => Get("PackSign_NoSlotBuy");
        public static string PackSign_NoSlotPcNote => Get("PackSign_NoSlotPcNote");
        /// <summary>
        /// Name then date; PackSign_QrRowPlain below is the valueless key for the same row.
        /// </summary>
        public static string PackSign_QrRow(object name, object date) => Format("PackSign_QrRow", name, date);
        public static string PackSign_QrRowPlain => Get("PackSign_QrRowPlain");
        public static string PackSign_UnsignedHead => Get("PackSign_UnsignedHead");
        /// <summary>
        /// Name first, then until, both passed through as object.
        /// </summary>
        public static string PackSign_UnsignedRow(object name, object until) => Format("PackSign_UnsignedRow", name, until);
        public static string PackSign_SignNow => Get("PackSign_SignNow");
        public static string PackSign_Reupload => Get("PackSign_Reupload");
        public static string QrList_Title => Get("QrList_Title");
        public static string QrList_Intro => Get("QrList_Intro");
        /// <summary>
        /// The same used-then-total order as PackSign_NoSlotTitle under its own key:
        /// QrList_Slots(2, 5) sends 2, then 5, to Format.
        /// </summary>
        public static string QrList_Slots(object used, object total) => Format("QrList_Slots", used, total);
        /// <summary>
        /// Three positional values, passed to Format as first, second and third.
        /// </summary>
        public static string QrList_Org(object first, object second, object third) => Format("QrList_Org", first, second, third);
        /// <summary>
        /// Row and RowStopped share name and expiry in the first two places and differ in the
        /// third, a note here and a reason there; the reason keys below are plain properties whose
        /// strings can be passed as that argument.
        /// </summary>
        public static string QrList_Row(object name, object expiry, object note) => Format("QrList_Row", name, expiry, note);
        public static string QrList_RowStopped(object name, object expiry, object reason) => Format("QrList_RowStopped", name, expiry, reason);
        public static string QrList_ReasonUser => Get("QrList_ReasonUser");
        public static string QrList_ReasonSlots => Get("QrList_ReasonSlots");
        /// <summary>
        /// Stop, its confirmation and the stopped notice are three plain keys.
        /// </summary>
        public static string QrList_Stop => Get("QrList_Stop");
        public static string QrList_StopConfirm => Get("QrList_StopConfirm");
        public static string QrList_Stopped => Get("QrList_Stopped");
        public static string QrList_Empty => Get("QrList_Empty");
        /// <summary>
        /// The label is the only value and is passed on unchanged.
        /// </summary>
        public static string QrList_NoName(object label) => Format("QrList_NoName", label);
        public static string QrList_Loading => Get("QrList_Loading");
        public static string QrList_Failed(object error) => Format("QrList_Failed", error);
        /// <summary>
        /// Value first, then label, in that order.
        /// </summary>
        public static string QrList_DownNote(object value, object label) => Format("QrList_DownNote", value, label);
        public static string QrList_StoppedHead => Get("QrList_StoppedHead");
        /// <summary>
        /// Carries the Sub_ prefix though it sits in this group; its key is the literal written
        /// here, so where the line sits changes nothing.
        /// </summary>
        public static string Sub_QrList => Get("Sub_QrList");
        /// <summary>
        /// Two values in order; placed apart from the other PackSign_Choose members, which has no
        /// effect on lookup.
        /// </summary>
        public static string PackSign_ChooseNewOrg(object first, object second) => Format("PackSign_ChooseNewOrg", first, second);
        public static string PackSign_Cancelled => Get("PackSign_Cancelled");

        // --- Voice credits ---
        public static string Settings_VoiceCredits => Get("Settings_VoiceCredits");
        /// <summary>
        /// Paired with Settings_VoiceCredits above as a separate note key.
        /// </summary>
        public static string Settings_VoiceCreditsNote => Get("Settings_VoiceCreditsNote");
        public static string VoiceCredits_Title => Get("VoiceCredits_Title");
        public static string VoiceCredits_Intro => Get("VoiceCredits_Intro");
        public static string VoiceCredits_UsedHead => Get("VoiceCredits_UsedHead");
        public static string VoiceCredits_SynthHead => Get("VoiceCredits_SynthHead");
        public static string VoiceCredits_OtherHead => Get("VoiceCredits_OtherHead");
        public static string VoiceCredits_OwnHead => Get("VoiceCredits_OwnHead");
        public static string VoiceCredits_OwnBody => Get("VoiceCredits_OwnBody");
        public static string VoiceCredits_Terms => Get("VoiceCredits_Terms");
        public static string VoiceCredits_VoicevoxTerms => Get("VoiceCredits_VoicevoxTerms");
        /// <summary>
        /// The url is typed object and passed through unread, so a string or a Uri both fit.
        /// </summary>
        public static string VoiceCredits_OpenFailed(object url) => Format("VoiceCredits_OpenFailed", url);
        /// <summary>
        /// Takes voices as one object, so several voices must be combined into one value before the
        /// call.
        /// </summary>
        public static string Voice_SceneCredit(object voices) => Format("Voice_SceneCredit", voices);
        public static string Voice_CreditRomaji(object a0, object a1) => Format("Voice_CreditRomaji", a0, a1);
        public static string Export_VoiceCreditNote => Get("Export_VoiceCreditNote");
        public static string Export_CopyCredit => Get("Export_CopyCredit");
        public static string Export_CreditCopied => Get("Export_CreditCopied");
        /// <summary>
        /// The error is passed through as object, unread here.
        /// </summary>
        public static string Export_CreditCopyFailed(object error) => Format("Export_CreditCopyFailed", error);
        /// <summary>
        /// A plain key read like any other property, with no value.
        /// </summary>
        public static string Credit_Sep => Get("Credit_Sep");
        /// <summary>
        /// SceneMusic takes a name and MusicCopy a value, each under its own key.
        /// </summary>
        public static string Voice_SceneMusic(object name) => Format("Voice_SceneMusic", name);
        public static string Voice_MusicCopy(object value) => Format("Voice_MusicCopy", value);
        public static string VoiceCredits_MusicHead => Get("VoiceCredits_MusicHead");
        /// <summary>
        /// Terms label and its note are separate plain keys.
        /// </summary>
        public static string Settings_Terms => Get("Settings_Terms");
        public static string Settings_TermsNote => Get("Settings_TermsNote");

        // --- Screen help ---
        public static string Help_More => Get("Help_More");
        public static string Help_Button => Get("Help_Button");
        /// <summary>
        /// Help texts come in Title and Body pairs sharing a stem; adding a topic means adding both
        /// properties and both keys.
        /// </summary>
        public static string Help_HomeImport_Title => Get("Help_HomeImport_Title");
        public static string Help_HomeImport_Body => Get("Help_HomeImport_Body");
        public static string Help_HomePresOpen_Title => Get("Help_HomePresOpen_Title");
        public static string Help_HomePresOpen_Body => Get("Help_HomePresOpen_Body");
        public static string Help_ProjectMenu_Title => Get("Help_ProjectMenu_Title");
        public static string Help_ProjectMenu_Body => Get("Help_ProjectMenu_Body");
        public static string Help_TailorSave_Title => Get("Help_TailorSave_Title");
        public static string Help_TailorSave_Body => Get("Help_TailorSave_Body");
        public static string Help_TailorFace_Title => Get("Help_TailorFace_Title");
        public static string Help_TailorFace_Body => Get("Help_TailorFace_Body");
        public static string Help_WearPatterns_Title => Get("Help_WearPatterns_Title");
        public static string Help_WearPatterns_Body => Get("Help_WearPatterns_Body");
        public static string Help_MakeupLayers_Title => Get("Help_MakeupLayers_Title");
        public static string Help_MakeupLayers_Body => Get("Help_MakeupLayers_Body");
        public static string Help_SetFloorPlan_Title => Get("Help_SetFloorPlan_Title");
        public static string Help_SetFloorPlan_Body => Get("Help_SetFloorPlan_Body");
        public static string Help_VoiceRecord_Title => Get("Help_VoiceRecord_Title");
        public static string Help_VoiceRecord_Body => Get("Help_VoiceRecord_Body");
        public static string Help_EditMotion_Title => Get("Help_EditMotion_Title");
        public static string Help_EditMotion_Body => Get("Help_EditMotion_Body");
        public static string Help_SongSingers_Title => Get("Help_SongSingers_Title");
        public static string Help_SongSingers_Body => Get("Help_SongSingers_Body");
        public static string Help_PresScript_Title => Get("Help_PresScript_Title");
        public static string Help_PresScript_Body => Get("Help_PresScript_Body");
        public static string Help_PresPackage_Title => Get("Help_PresPackage_Title");
        public static string Help_PresPackage_Body => Get("Help_PresPackage_Body");
        public static string Help_LivePrep_Title => Get("Help_LivePrep_Title");
        public static string Help_LivePrep_Body => Get("Help_LivePrep_Body");
        public static string Help_LiveReceive_Title => Get("Help_LiveReceive_Title");
        public static string Help_LiveReceive_Body => Get("Help_LiveReceive_Body");
        public static string Help_ArFloor_Title => Get("Help_ArFloor_Title");
        public static string Help_ArFloor_Body => Get("Help_ArFloor_Body");
        public static string Help_ExportPanel_Title => Get("Help_ExportPanel_Title");
        public static string Help_ExportPanel_Body => Get("Help_ExportPanel_Body");
        /// <summary>
        /// The last Title and Body pair in the help group, following the same pattern as the ones
        /// above.
        /// </summary>
        public static string Help_TierLock_Title => Get("Help_TierLock_Title");
        public static string Help_TierLock_Body => Get("Help_TierLock_Body");

        // --- iOS variants ---
        public static string Studio_ArUnavailable_Ios => Get("Studio_ArUnavailable_Ios");
        /// <summary>
        /// Sits beside Help_TailorFace_Body under its own key; nothing in this class picks between
        /// them, so the caller must read this one on iOS.
        /// </summary>
        public static string Help_TailorFace_Body_Ios => Get("Help_TailorFace_Body_Ios");

        // --- Bug reporting ---
        public static string Settings_Report => Get("Settings_Report");
        /// <summary>
        /// Report label, note and subject are plain keys; only the body and the failure text take
        /// values.
        /// </summary>
        public static string Settings_ReportNote => Get("Settings_ReportNote");
        public static string Settings_ReportSubject => Get("Settings_ReportSubject");
        /// <summary>
        /// Device info is passed as one object and handed on unread.
        /// </summary>
        public static string Settings_ReportBody(object deviceInfo) => Format("Settings_ReportBody", deviceInfo);
        /// <summary>
        /// The app value is passed to Format as the only argument.
        /// </summary>
        public static string Settings_ReportFailed(object app) => Format("Settings_ReportFailed", app);

        // --- Scene kind labels ---
        public static string Scene_Live => Get("Scene_Live");
        /// <summary>
        /// A plain label key like Scene_Live, read fresh on each access.
        /// </summary>
        public static string Scene_ActorTailor => Get("Scene_ActorTailor");
    }
}
