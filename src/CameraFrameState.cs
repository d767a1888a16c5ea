/*
 * Keeps two frame slots behind one lock: a captured still and the most recent live frame, each
 * with its own size, plus a shared front-camera flag. Capture takes the live frame when one is
 * set, and otherwise the still. It returns a fresh copy of the bytes, so the caller can change
 * them without touching shared state. The setters store the array they are given by reference.
 */
namespace NorroRia;

/// <summary>
/// ライブビューと投影画面（静止画投影 / リアルタイム投影）の間で共有するカメラ状態。
/// </summary>
internal static class CameraFrameState
{
    /// <summary>
    /// One lock guards every field, so a reader never sees pixels paired with another frame's width
    /// or height.
    /// </summary>
    private static readonly object s_lock = new();
    private static byte[]? s_rgba;
    private static int s_width;
    private static int s_height;
    private static byte[]? s_liveRgba;
    private static int s_liveWidth;
    private static int s_liveHeight;
    private static bool s_isFrontCamera;

    /// <summary>ポーズ実測の一枚画像を保存する場所。</summary>
    public static string PoseCaptureDirectory { get; } = NorroRia.Storage.AppStoragePaths.FaceLandmarkerCaptures;

    public static bool IsFrontCamera
    {
        get { lock (s_lock) return s_isFrontCamera; }
        set { lock (s_lock) s_isFrontCamera = value; }
    }

    /// <summary>ライブビューから取得した一枚絵を記録する。</summary>
    public static void SetStaticFrame(byte[] rgba, int width, int height)
    {
        lock (s_lock)
        {
            // The caller's array is kept as is, so later writes to it show up in captures.
            s_rgba = rgba;
            s_width = width;
            s_height = height;
        }
    }

    /// <summary>リアルタイム投影用の最新フレームを記録する。</summary>
    public static void SetLiveFrame(byte[] rgba, int width, int height, bool isFrontCamera)
    {
        lock (s_lock)
        {
            s_liveRgba = rgba;
            s_liveWidth = width;
            s_liveHeight = height;
            // A live frame also overwrites the camera flag, which the still shares.
            s_isFrontCamera = isFrontCamera;
        }
    }

    /// <summary>リアルタイム投影の終了時にフレームをクリアする。</summary>
    public static void ClearLiveFrame()
    {
        lock (s_lock)
        {
            // After clearing, capture falls back to the still if one exists; the camera flag is
            // left as it was.
            s_liveRgba = null;
            s_liveWidth = 0;
            s_liveHeight = 0;
        }
    }

    /// <summary>取り込みに使うフレームを取得する。リアルタイム投影中ならそのフレーム、そうでなければ静止画。</summary>
    public static (byte[] Rgba, int Width, int Height, bool IsFrontCamera) GetFrameForCapture()
    {
        lock (s_lock)
        {
            if (s_liveRgba is not null)
                return ((byte[])s_liveRgba.Clone(), s_liveWidth, s_liveHeight, s_isFrontCamera);
            if (s_rgba is not null)
                return ((byte[])s_rgba.Clone(), s_width, s_height, s_isFrontCamera);
            // With no frame at all, the array is null and the sizes are zero, so callers must
            // check before using it.
            return (null!, 0, 0, false);
        }
    }
}
