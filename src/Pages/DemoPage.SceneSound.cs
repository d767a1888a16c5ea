/*
 * Tracks one scene audio clip's player, source stream and timing; scene time is the clip's start
 * plus the player's position, and Release tears everything down.
 */
using static NorroRia.Motion.ScenePlayer;
using static NorroRia.Motion.VideoFit.ContactDetect;
using NorroRia.Rbfx;
using CommunityToolkit.Maui.Views;
using Plugin.Maui.Audio;
using System.Runtime.CompilerServices;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    private sealed class SceneSound
    {
        public required AudioClip Clip;
        public required IAudioPlayer Player;
        public Stream? Source;                 // 플레이어가 읽는 스트림 — 정리 시 풀어준다
        public double Duration;
        public bool Started;
        public double End => Clip.At + Duration;
        /// <summary>
        /// A clip at 2.0 s with the player at 1.5 s gives scene position 3.5 s.
        /// </summary>
        public double ScenePos => Clip.At + Player.CurrentPosition;
        public double PlayWall;                // 재생 시작 벽시계(초)
        public double SeekPos;                 // Seek 시점 씬 시각(초)
        public bool LatencyMeasured;
        public void Release(bool stop = false)
        {
            // Each step is guarded separately, so a throwing Stop or Dispose never skips disposing
            // the stream.
            if (stop) try { Player.Stop(); } catch { }
            try { Player.Dispose(); } catch { }
            try { Source?.Dispose(); } catch { }
            Source = null;
        }
    }
}
