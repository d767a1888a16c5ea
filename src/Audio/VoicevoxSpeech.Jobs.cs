/*
 * The plain synthesis path on the shared engine that VoicevoxCore.EnsureDefaultData prepares.
 * TryOf reads one "speaker key: text" line into a Spoken entry, the key being one CoreSpeakerMap
 * knows. Synthesize turns each job's text into an audio query for its style id and returns the
 * engine's WAV bytes, one piece per job, in job order.
 */
namespace NorroRia.Audio;

public static partial class VoicevoxSpeech
{
    /// <summary>合成する 1 件：文と、声のスタイルの番号。</summary>
    public sealed record Job(string Kana, uint Style);

    /// <summary>合成した 1 件：もとの依頼と、CORE が出した WAV。</summary>
    public sealed record Piece(Job Job, byte[] Payload);

    /// <summary>台本の 1 行を読んだもの：読む文と、話者（CoreSpeakerMap の引いた名前）。</summary>
    public sealed record Spoken(string Kana, string SpeakerId);

    /// <summary>既定の合成器が用意できているか（VoicevoxCore.EnsureDefaultData の後で true）。</summary>
    public static bool IsPrepared => VoicevoxCore.Default is not null;

    /// <summary>「話者のキー: 文」の 1 行を読む。キーが知られていないか文が空なら null。</summary>
    public static Spoken? TryOf(string line)
    {
        var at = line.IndexOf(':');
        if (at <= 0) return null;
        var key = line[..at].Trim();
        var text = line[(at + 1)..].Trim();
        if (text.Length == 0 || !CoreSpeakerMap.TryGet(key, out var speaker)) return null;
        return new Spoken(text, speaker);
    }

    /// <summary>依頼を順に合成して、WAV を返す。用意が済んでいなければ理由のある例外。</summary>
    public static IReadOnlyList<Piece> Synthesize(IReadOnlyList<Job> jobs)
    {
        var core = VoicevoxCore.Default
            ?? throw new InvalidOperationException("VOICEVOX CORE の用意が済んでいない（先に VoicevoxCore.EnsureDefaultData）");
        var pieces = new List<Piece>(jobs.Count);
        foreach (var job in jobs)
            pieces.Add(new Piece(job, core.Synthesize(core.CreateAudioQuery(job.Kana, job.Style), job.Style)));
        return pieces;
    }
}
