using NorroRia.Pose;
using NorroRia.Rbfx;
using NorroRia.Services;
using RbfxMauiHost.Native;
#if IOS
using Foundation;
#endif

namespace NorroRia.Pages;

public partial class RbfxTestPage : ContentPage
{
    private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(16);
    // デバッグ：ダミーの左腕Twist捩れ角（度）。nullで無効（通常動作）
    private static readonly float? DebugForceTwistOverrideDeg = null;
    private static readonly bool DebugDoubleSidedRendering = false;
    private static float _poseDepthScale = 0.15f; // Z軸なし: MediaPipe深度スケール（控えめ）
    private static float _poseYScale = 3.0f;       // Z軸なし: MediaPipe深度Y成分（フル方向変化）
    private static float _characterHeightScale = 1.0f;
    private static bool _armsFollowTorsoRatio = true;

    // ERBボーン書き込み対象ボーン（決められた19本のみ）
    // Spine追加
    private static readonly string[] PoseBoneNames =
    [
        // 腕・足
        "Upper_arm_L", "Upper_arm_twist_L", "Lower_arm_L", "Lower_arm_twist_L", "Lower_arm_twist2_L", "Index_bone1_L",
        "Upper_arm_R", "Upper_arm_twist_R", "Lower_arm_R", "Lower_arm_twist_R", "Lower_arm_twist2_R", "Index_bone1_R",
        "Thigh_L", "Shin_L", "Foot1_L", "Toe_Roll_L",
        "Thigh_R", "Shin_R", "Foot1_R", "Toe_Roll_R",
        // 体幹（脊椎傾き）
        "Spine"
    ];

    private static readonly PoseLimbSegment[] PoseLimbSegments =
    [
        new("LeftShoulder", "LeftElbow", "Upper_arm_L", "Lower_arm_L", "LeftWrist", false, false, "", ""),
        new("LeftElbow", "LeftWrist", "Lower_arm_L", "Index_bone1_L", "LeftPinky", false, true, "Lower_arm_twist_L", "Lower_arm_twist2_L"),
        new("RightShoulder", "RightElbow", "Upper_arm_R", "Lower_arm_R", "RightWrist", true, false, "", ""),
        new("RightElbow", "RightWrist", "Lower_arm_R", "Index_bone1_R", "RightPinky", false, true, "Lower_arm_twist_R", "Lower_arm_twist2_R"),
        new("LeftHip", "LeftKnee", "Thigh_L", "Shin_L", "LeftAnkle", false, false, "", ""),
        new("LeftKnee", "LeftAnkle", "Shin_L", "Foot1_L", "", false, false, "", ""),
        new("LeftAnkle", "LeftFootIndex", "Foot1_L", "Toe_Roll_L", "", false, false, "", ""),
        new("RightHip", "RightKnee", "Thigh_R", "Shin_R", "RightAnkle", false, false, "", "", NegateMainRollHint: true),
        new("RightKnee", "RightAnkle", "Shin_R", "Foot1_R", "", false, false, "", ""),
        new("RightAnkle", "RightFootIndex", "Foot1_R", "Toe_Roll_R", "", false, false, "", "")
    ];

    private static readonly PoseLimbSegment[] PoseOverlaySegments =
    [
        // 33点モード専用の追加接続（顔・手指）
        new("Nose", "LeftEyeInner", "", "", ""),
        new("LeftEyeInner", "LeftEye", "", "", ""),
        new("LeftEye", "LeftEyeOuter", "", "", ""),
        new("LeftEyeOuter", "LeftEar", "", "", ""),
        new("Nose", "RightEyeInner", "", "", ""),
        new("RightEyeInner", "RightEye", "", "", ""),
        new("RightEye", "RightEyeOuter", "", "", ""),
        new("RightEyeOuter", "RightEar", "", "", ""),
        new("LeftMouth", "RightMouth", "", "", ""),
        new("LeftShoulder", "RightShoulder", "Upper_arm_L", "Upper_arm_R", ""),
        new("LeftShoulder", "LeftHip", "", "", ""),
        new("RightShoulder", "RightHip", "", "", ""),
        new("LeftHip", "RightHip", "Thigh_L", "Thigh_R", ""),
        new("LeftShoulder", "LeftElbow", "Upper_arm_L", "Lower_arm_L", ""),
        new("LeftElbow", "LeftWrist", "Lower_arm_L", "Index_bone1_L", ""),
        new("LeftWrist", "LeftThumb", "", "", ""),
        new("LeftWrist", "LeftPinky", "", "", ""),
        new("LeftWrist", "LeftIndex", "", "", ""),
        new("LeftPinky", "LeftIndex", "", "", ""),
        new("RightShoulder", "RightElbow", "Upper_arm_R", "Lower_arm_R", ""),
        new("RightElbow", "RightWrist", "Lower_arm_R", "Index_bone1_R", ""),
        new("RightWrist", "RightThumb", "", "", ""),
        new("RightWrist", "RightPinky", "", "", ""),
        new("RightWrist", "RightIndex", "", "", ""),
        new("RightPinky", "RightIndex", "", "", ""),
        new("LeftHip", "LeftKnee", "Thigh_L", "Shin_L", ""),
        new("LeftKnee", "LeftAnkle", "Shin_L", "Foot1_L", ""),
        new("LeftAnkle", "LeftHeel", "", "", ""),
        new("LeftHeel", "LeftFootIndex", "", "", ""),
        new("LeftAnkle", "LeftFootIndex", "", "", ""),
        new("RightHip", "RightKnee", "Thigh_R", "Shin_R", ""),
        new("RightKnee", "RightAnkle", "Shin_R", "Foot1_R", ""),
        new("RightAnkle", "RightHeel", "", "", ""),
        new("RightHeel", "RightFootIndex", "", "", ""),
        new("RightAnkle", "RightFootIndex", "", "", "")
    ];

    private static readonly (string Title, string JsonPath)[] BodyMeshConfigChoices =
        [.. BodyMeshLoader.Patterns.Select(p => (p.MeshName, p.JsonPath))];

    private static readonly (string Name, PoseBoneTarget[] Targets)[] PosePresets =
    [
        // ===== ブロック1: 同時プリセット（左右腕対称・正面向き・直立・膝=0） =====
        // A系列: 腕のみ変化
        ("A-1: 両腕T字・掌下", []),
        ("A-2: 両腕真上・掌前向き", []),
        ("A-3: 両腕真下・掌内向き（自然立ち）", []),
        ("A-4: 両腕前方・掌上", []),
        ("A-5: 両腕前方・掌下", []),
        ("A-6: 両腕前方・掌内向き", []),
        ("A-7: 両腕前方・掌外向き", []),
        ("A-8: 両腕後方45°・掌下", []),
        ("A-9: 両腕斜め上外45°・掌下", []),

        // ===== ブロック2: 左右非対称検証プリセット =====
        // B系列: 左腕を100%固定、右腕をT字系に変更（左右混乱検出用）
        ("B-1: 左腕前方・掌下（右腕T字）", []),
        ("B-2: 左腕前方・掌上（右腕T字）", []),
        ("B-3: 左腕前方・掌内向き（右腕T字）", []),
        ("B-4: 左腕真下・掌前向き（右腕T字）", []),
        // C系列: 右腕を100%固定、左腕をT字系に変更（左右混乱検出用）
        ("C-1: 右腕前方・掌下（左腕T字）", []),
        ("C-2: 右腕前方・掌上（左腕T字）", []),
        ("C-3: 右腕前方・掌内向き（左腕T字）", []),
        ("C-4: 右腕真下・掌前向き（左腕T字）", []),

        // ===== ブロック3: 90°腕捩れ・肘関節プリセット =====
        // D系列: 両腕前方、前腕のみ90°捩れ（捩れ難易度順）
        ("D-1: 両腕前方・前腕90°上・掌前向き", []),   // 最難→最容易（肘LookRotation undefined）
        ("D-1.25: 両腕前方・前腕90°上・掌前左向き", []),
        ("D-1.5: 両腕前方・前腕90°上・掌左向き", []),
        ("D-1.75: 両腕前方・前腕90°上・掌後左向き", []),
        ("D-2: 両腕前方・前腕90°上・掌顔向き", []),  // 最容易（掌が正面対称：反転影響なし）
        // D-3: T字（920d725版でクロス画像が動く原因）
        ("D-3: T字・前腕内側90°曲げ・掌上", []),
        // D-4: 肘で捩るなら腕を上げて（上方向への自然な肘捩れ）
        ("D-4: 両腕45°上外・前腕90°上・掌前向き", []),

        // ===== ブロック4: 脚ポーズプリセット（上半身中立・正面向き） =====
        // E系列: 左脚を直立→斜め→後方へ（上半身は中立）
        ("E-1: 左脚直立・膝前向き", []),              // 起点（IDカード初期姿勢と同等）
        ("E-2: 左脚45°前傾・膝前向き", []),          // 前傾テスト
        ("E-3: 左脚体育座り方向・膝前向き", []),      // 体育座り関連テスト
        ("E-4: 左脚後方45°・膝前向き", []),          // 後方テスト

        // F系列: 左脚基準（膝曲げテスト）、上半身中立・正面向き
        ("F-1: 左脚45°前傾・膝45°曲げ（脛真下）", []),
        ("F-2: 左脚45°前傾・膝90°曲げ（脛後方）", []),
        // JSONベース: 脛 X=-56.97°（外向き）、Z=+88.81°（大きい曲げ）
        ("F-3: 両膝前出し・腿脛126°", []),
        // F-4: JSONキャプチャ（両腕が大きく外に開いた状態）
        ("F-4: 両腕斜め上げ・脚開き（JSONキャプチャ）", []),

        // ===== G系列: MediaPipe Landmark ベースのプリセット（A/D系に対応） =====
        ("G-1: 両腕T字・掌下（LMテスト）", []),
        ("G-2: 両腕T字・掌上（LMテスト）", []),
        ("G-3: 両腕前方・掌上（LMテスト）", []),
        ("G-4: 両腕前方・掌下（LMテスト）", []),
    ];

    // A/D系プリセットのランドマーク合成データ（合成済み技術ベクトルから MediaPipe座標を逆算）
    private static readonly Dictionary<string, Func<PoseFrameEntry>> LandmarkPosePresets = new()
    {
        ["A-1: 両腕T字・掌下"] = () => MakeSyntheticLandmarkFrame(new(1f,0,0), new(0,-1,0), new(-1f,0,0), new(0,-1,0), null, null, null, null, null, null, null, null),
        ["A-2: 両腕真上・掌前向き"] = () => MakeSyntheticLandmarkFrame(new(0,1,0), new(0,0,-1f), new(0,1,0), new(0,0,-1f), null, null, null, null, null, null, null, null),
        ["A-3: 両腕真下・掌内向き（自然立ち）"] = () => MakeSyntheticLandmarkFrame(new(0,-1,0), new(-1,0,0), new(0,-1,0), new(1,0,0), null, null, null, null, null, null, null, null),
        ["A-4: 両腕前方・掌上"] = () => MakeSyntheticLandmarkFrame(new(0,0,-1f), new(0,1,0), new(0,0,-1f), new(0,1,0), null, null, null, null, null, null, null, null),
        ["A-5: 両腕前方・掌下"] = () => MakeSyntheticLandmarkFrame(new(0,0,-1f), new(0,-1,0), new(0,0,-1f), new(0,-1,0), null, null, null, null, null, null, null, null),
        ["A-6: 両腕前方・掌内向き"] = () => MakeSyntheticLandmarkFrame(new(0,0,-1f), new(-1,0,0), new(0,0,-1f), new(1,0,0), null, null, null, null, null, null, null, null),
        ["A-7: 両腕前方・掌外向き"] = () => MakeSyntheticLandmarkFrame(new(0,0,-1f), new(1,0,0), new(0,0,-1f), new(-1,0,0), null, null, null, null, null, null, null, null),
        ["A-8: 両腕後方45°・掌下"] = () => MakeSyntheticLandmarkFrame(new(0.707f,0,0.707f), new(0,-1,0), new(-0.707f,0,0.707f), new(0,-1,0), null, null, null, null, null, null, null, null),
        ["A-9: 両腕斜め上外45°・掌下"] = () => MakeSyntheticLandmarkFrame(new(0.707f,0.707f,0), new(0,-1,0), new(-0.707f,0.707f,0), new(0,-1,0), null, null, null, null, null, null, null, null),
        ["B-1: 左腕前方・掌下（右腕T字）"] = () => MakeSyntheticLandmarkFrame(new(0,0,-1f), new(0,-1,0), new(-1,0,0), new(0,-1,0), null, null, null, null, null, null, null, null),
        ["B-2: 左腕前方・掌上（右腕T字）"] = () => MakeSyntheticLandmarkFrame(new(0,0,-1f), new(0,1,0), new(-1,0,0), new(0,-1,0), null, null, null, null, null, null, null, null),
        ["B-3: 左腕前方・掌内向き（右腕T字）"] = () => MakeSyntheticLandmarkFrame(new(0,0,-1f), new(-1,0,0), new(-1,0,0), new(0,-1,0), null, null, null, null, null, null, null, null),
        ["B-4: 左腕真下・掌前向き（右腕T字）"] = () => MakeSyntheticLandmarkFrame(new(0,-1,0), new(0,0,-1f), new(-1,0,0), new(0,-1,0), null, null, null, null, null, null, null, null),
        ["C-1: 右腕前方・掌下（左腕T字）"] = () => MakeSyntheticLandmarkFrame(new(1,0,0), new(0,-1,0), new(0,0,-1f), new(0,-1,0), null, null, null, null, null, null, null, null),
        ["C-2: 右腕前方・掌上（左腕T字）"] = () => MakeSyntheticLandmarkFrame(new(1,0,0), new(0,-1,0), new(0,0,-1f), new(0,1,0), null, null, null, null, null, null, null, null),
        ["C-3: 右腕前方・掌内向き（左腕T字）"] = () => MakeSyntheticLandmarkFrame(new(1,0,0), new(0,-1,0), new(0,0,-1f), new(1,0,0), null, null, null, null, null, null, null, null),
        ["C-4: 右腕真下・掌前向き（左腕T字）"] = () => MakeSyntheticLandmarkFrame(new(1,0,0), new(0,-1,0), new(0,-1,0), new(0,0,-1f), null, null, null, null, null, null, null, null),
        ["D-1: 両腕前方・前腕90°上・掌前向き"] = () => MakeSyntheticLandmarkFrame(new(0,0,-1f), new(0,0,-1f), new(0,0,-1f), new(0,0,-1f), new(0,1,0), new(0,1,0), null, null, null, null, null, null),
        ["D-1.25: 両腕前方・前腕90°上・掌前左向き"] = () => MakeSyntheticLandmarkFrame(new(0,0,-1f), new(-0.707f,0,-0.707f), new(0,0,-1f), new(0.707f,0,-0.707f), new(0,1,0), new(0,1,0), null, null, null, null, null, null),
        ["D-1.5: 両腕前方・前腕90°上・掌左向き"] = () => MakeSyntheticLandmarkFrame(new(0,0,-1f), new(-1,0,0), new(0,0,-1f), new(1,0,0), new(0,1,0), new(0,1,0), null, null, null, null, null, null),
        ["D-1.75: 両腕前方・前腕90°上・掌後左向き"] = () => MakeSyntheticLandmarkFrame(new(0,0,-1f), new(-0.707f,0,0.707f), new(0,0,-1f), new(0.707f,0,0.707f), new(0,1,0), new(0,1,0), null, null, null, null, null, null),
        ["D-2: 両腕前方・前腕90°上・掌顔向き"] = () => MakeSyntheticLandmarkFrame(new(0,0,-1f), new(0,0,1), new(0,0,-1f), new(0,0,1), new(0,1,0), new(0,1,0), null, null, null, null, null, null),
        ["D-3: T字・前腕内側90°曲げ・掌上"] = () => MakeSyntheticLandmarkFrame(new(1,0,0), new(0,1,0), new(-1,0,0), new(0,1,0), new(-0.707f,0.707f,0), new(0.707f,0.707f,0), null, null, null, null, null, null),
        ["D-4: 両腕45°上外・前腕90°上・掌前向き"] = () => MakeSyntheticLandmarkFrame(new(0.707f,0.707f,0), new(0,0,-1f), new(-0.707f,0.707f,0), new(0,0,-1f), new(0,1,0), new(0,1,0), null, null, null, null, null, null),
        ["E-1: 左脚直立・膝前向き"] = () => MakeSyntheticLandmarkFrame(new(1,0,0), new(0,-1,0), new(-1,0,0), new(0,-1,0), null, null, new(0,-1,0), new(0,0,-1f), null, null, null, null),
        ["E-2: 左脚45°前傾・膝前向き"] = () => MakeSyntheticLandmarkFrame(new(1,0,0), new(0,-1,0), new(-1,0,0), new(0,-1,0), null, null, new(0,-0.707f,-0.707f), new(0,0,-1f), null, null, null, null),
        ["E-3: 左脚体育座り方向・膝前向き"] = () => MakeSyntheticLandmarkFrame(new(1,0,0), new(0,-1,0), new(-1,0,0), new(0,-1,0), null, null, new(0,0.5f,-0.866f), new(0,0,-1f), null, null, null, null),
        ["E-4: 左脚後方45°・膝前向き"] = () => MakeSyntheticLandmarkFrame(new(1,0,0), new(0,-1,0), new(-1,0,0), new(0,-1,0), null, null, new(0,-0.707f,0.707f), new(0,0,-1f), new(-0.124f,-0.290f,0.949f), null, null, null),
        ["F-1: 左脚45°前傾・膝45°曲げ（脛真下）"] = () => MakeSyntheticLandmarkFrame(new(1,0,0), new(0,-1,0), new(-1,0,0), new(0,-1,0), null, null, new(0,-0.707f,-0.707f), new(0,0,-1f), new(0,-1,0), null, null, null),
        ["F-2: 左脚45°前傾・膝90°曲げ（脛後方）"] = () => MakeSyntheticLandmarkFrame(new(1,0,0), new(0,-1,0), new(-1,0,0), new(0,-1,0), null, null, new(0,-0.707f,-0.707f), new(0,0,-1f), new(0,-0.707f,0.707f), null, null, null),
        ["F-3: 両膝前出し・腿脛126°"] = () => MakeSyntheticLandmarkFrame(new(1,0,0), new(0,-1,0), new(-1,0,0), new(0,-1,0), null, null, new(0,-0.906f,-0.423f), new(0,0,-1f), new(0,-0.877f,0.481f), new(0,-0.906f,-0.423f), new(0,0,-1f), new(0,-0.877f,0.481f)),
        ["F-4: 両腕斜め上げ・脚開き（JSONキャプチャ）"] = () => MakeSyntheticLandmarkFrame(new(0.659f,0.674f,-0.334f), new(0,-1,0), new(-0.578f,0.762f,-0.29f), new(0,-1,0), new(-0.395f,0.875f,-0.28f), new(0.724f,0.682f,-0.105f), new(0.389f,-0.921f,-0.03f), new(0,0,-1f), new(0.405f,-0.834f,0.375f), new(-0.264f,-0.963f,-0.06f), new(0,0,-1f), new(-0.507f,-0.82f,0.263f)),
        ["G-1: 両腕T字・掌下（LMテスト）"] = () => MakeSyntheticLandmarkFrame(new(1,0,0), new(0,-1,0), new(-1,0,0), new(0,-1,0), null, null, null, null, null, null, null, null),   // 合成フレームを使う
        ["G-2: 両腕T字・掌上（LMテスト）"] = () => MakeSyntheticLandmarkFrame(new(1,0,0), new(0,1,0), new(-1,0,0), new(0,1,0), null, null, null, null, null, null, null, null),       // 合成フレームを使う
        ["G-3: 両腕前方・掌上（LMテスト）"] = () => MakeSyntheticLandmarkFrame(new(0,0,-1f), new(0,1,0), new(0,0,-1f), new(0,1,0), null, null, null, null, null, null, null, null),    // 合成フレームを使う
        ["G-4: 両腕前方・掌下（LMテスト）"] = () => MakeSyntheticLandmarkFrame(new(0,0,-1f), new(0,-1,0), new(0,0,-1f), new(0,-1,0), null, null, null, null, null, null, null, null),   // 合成フレームを使う
    };
}
