/*
 * The app's own folders, all under FileSystem.AppDataDirectory (DataRoot): faces, makeup settings
 * and their composite cache, My Sets, props, wigs, body and face meshes, captures, user garments,
 * the library of generated assets and the share archives. EnsureAllExist creates them at start;
 * ExcludeRegenerableFromBackup keeps the folders that can be rebuilt out of the device backup.
 */
namespace NorroRia.Storage;

/// <summary>アプリの置き場（すべて DataRoot の下）。</summary>
public static class AppStoragePaths
{
    /// <summary>アプリのデータの根（FileSystem.AppDataDirectory）。</summary>
    public static string DataRoot => FileSystem.AppDataDirectory;

    public static string Faces => Path.Combine(DataRoot, "faces");
    public static string MakeupSettings => Path.Combine(DataRoot, "makeup_settings");
    public static string MakeupCache => Path.Combine(DataRoot, "makeup_cache");
    public static string Sets => Path.Combine(DataRoot, "sets");
    public static string Props => Path.Combine(DataRoot, "props");
    public static string Wigs => Path.Combine(DataRoot, "wigs");
    public static string UserGarments => Path.Combine(DataRoot, "user_garments");
    public static string BodyMesh => Path.Combine(DataRoot, "body_mesh");
    public static string FaceMesh => Path.Combine(DataRoot, "face_mesh");
    public static string NeutralFaceJson => Path.Combine(FaceMesh, "neutral_face.json");
    public static string FacialExpressions => Path.Combine(DataRoot, "facial_expressions");
    public static string FaceNeutrals => Path.Combine(DataRoot, "face_neutrals");
    public static string PoseCaptures => Path.Combine(DataRoot, "pose_captures");
    public static string FaceLandmarkerCaptures => Path.Combine(DataRoot, "face_landmarker_captures");
    /// <summary>作り直せる生成物（焼き・キャッシュ・取り出したアセット）の置き場。</summary>
    public static string Library => Path.Combine(DataRoot, "library");
    public static string ShareArchives => Path.Combine(DataRoot, "share_archives");

    private static IEnumerable<string> All =>
    [
        Faces, MakeupSettings, MakeupCache, Sets, Props, Wigs, UserGarments, BodyMesh, FaceMesh,
        FacialExpressions, FaceNeutrals, PoseCaptures, FaceLandmarkerCaptures, Library, ShareArchives,
    ];

    /// <summary>作り直せるので端末のバックアップに入れない置き場。</summary>
    private static IEnumerable<string> Regenerable => [MakeupCache, Library, ShareArchives];

    /// <summary>置き場をすべて作る（あれば何もしない）。</summary>
    public static void EnsureAllExist()
    {
        Directory.CreateDirectory(DataRoot);
        foreach (var dir in All) Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// 作り直せる置き場にバックアップ対象外の印を付ける。印は Apple の iCloud/端末バックアップ
    /// だけが読むので、他の OS ではバックアップに加わる置き場が無く、何もしない。
    /// </summary>
    public static void ExcludeRegenerableFromBackup()
    {
#if IOS || MACCATALYST
        foreach (var dir in Regenerable)
        {
            if (!Directory.Exists(dir)) continue;
            try
            {
                using var url = Foundation.NSUrl.FromFilename(dir);
                url.SetResource(Foundation.NSUrl.IsExcludedFromBackupKey, Foundation.NSNumber.FromBoolean(true), out _);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[AppStoragePaths] バックアップ除外に失敗：{dir}：{ex.Message}");
            }
        }
#endif
    }
}
