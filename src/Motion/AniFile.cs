/*
 * Reads and writes skeletal animation clips made of a name, a length and per-joint tracks of
 * keyframes. Each key stores position, rotation and scale only where the track mask has that bit.
 * Read accepts a plain UANI header or a versioned UAN2 header and sets the track weights according
 * to the version. Write chooses UANI or UAN2 version 4 depending on whether any track has a weight
 * below 1. Both directions share the zero-terminated string helpers and the same per-key field
 * order.
 */
using System.IO;
using System.Numerics;
using System.Text;

namespace NorroRia.Motion;

/// <summary>
/// .aniアニメーションファイル。関節名キーのトラックを持つ。
///
/// 書式（リトルエンディアン）:
/// <code>
/// "UANI" 4byte / 名前 cstr / 長さ f32 / 関節数 u32
/// 関節: 名前 cstr / マスク u8（位置=1,回転=2,拡縮=4） / キー数 u32
/// キー: 時刻 f32 + マスクの成分 f32[]（位置はXYZ、回転はWXYZ、拡縮はXYZ）
/// </code>
/// トラック重みを持つ版もある: 先頭が"UAN2"でその直後にu32のバージョンが付き、
/// バージョン4では各トラックのマスク直後に位置・回転・拡縮の重みf32が3つ付く。バージョン3では
/// 単一の重みを3軸へ写す。重み無しはすべて1。重み付きのトラックがあるときだけバージョン4で書き出す。
/// </summary>
public sealed class AniFile
{
    // トラックマスクのビット
    public const byte ChannelPosition = 1;
    public const byte ChannelRotation = 2;
    public const byte ChannelScale = 4;

    public AniFile() { }

    public string Name { get; set; } = "";

    public float Length { get; set; }

    public List<Track> Tracks { get; } = [];

    public sealed class Track
    {
        public required string Name { get; init; }

        public byte Mask { get; set; }

        // トラックの重み（既定は1）
        public float PositionWeight { get; set; } = 1f;

        public float RotationWeight { get; set; } = 1f;

        public float ScaleWeight { get; set; } = 1f;

        // いずれかの重みが1未満なら重み付きとして書き出す
        public bool HasWeights => PositionWeight < 1f || RotationWeight < 1f || ScaleWeight < 1f;

        public List<Key> Keys { get; } = [];
    }

    /// <summary>
    /// Channels missing from a track's mask read as zero position, identity rotation and unit
    /// scale.
    /// </summary>
    public sealed record Key(float Time, Vector3 Position, Quaternion Rotation, Vector3 Scale);

    #region 読み込み

    public static AniFile Read(Stream stream)
    {
        // leaveOpen keeps the caller's stream usable, and its position ends just past the last
        // track.
        using var r = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        // A stream shorter than four bytes gives a shorter string, which fails the check below.
        var magic = Encoding.ASCII.GetString(r.ReadBytes(4));
        if (magic != "UANI" && magic != "UAN2")
            throw new InvalidDataException($".ani ではない（先頭 '{magic}'）");
        // UAN2 は先頭の直後にバージョンが付く。バージョンが無いUANIは
        // バージョン1として扱う
        uint version = magic == "UAN2" ? r.ReadUInt32() : 1u;

        var ani = new AniFile { Name = ReadCString(r), Length = r.ReadSingle() };

        var joints = r.ReadUInt32();
        for (var i = 0; i < joints; i++)
        {
            var track = new Track { Name = ReadCString(r), Mask = r.ReadByte() };
            // Version 4 carries three weights and version 3 one weight shared by all three
            // channels, while versions 1 and 2 carry none and keep the default 1.
            if (version >= 4)
            {
                track.PositionWeight = r.ReadSingle();
                track.RotationWeight = r.ReadSingle();
                track.ScaleWeight = r.ReadSingle();
            }
            else if (version >= 3)
            {
                var equal = r.ReadSingle();
                track.PositionWeight = track.RotationWeight = track.ScaleWeight = equal;
            }
            var frames = r.ReadUInt32();
            for (var k = 0; k < frames; k++)
            {
                var time = r.ReadSingle();

                // Each key holds 4 bytes of time plus 12 for position, 16 for rotation and 12 for
                // scale, as the mask allows; mask 3 gives 4+12+16 = 32 bytes.
                var position = (track.Mask & ChannelPosition) != 0
                    ? new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle())
                    : Vector3.Zero;

                var rotation = Quaternion.Identity;
                if ((track.Mask & ChannelRotation) != 0)
                {
                    // W comes first on disk, but the Quaternion constructor takes X, Y, Z and then
                    // W.
                    var w = r.ReadSingle();
                    rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), w);
                }

                var scale = (track.Mask & ChannelScale) != 0
                    ? new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle())
                    : Vector3.One;

                track.Keys.Add(new Key(time, position, rotation, scale));
            }
            ani.Tracks.Add(track);
        }
        return ani;
    }

    /// <summary>重みが1未満のトラックを含むファイルはバージョン4で書かれる（末尾にu32の
    /// 終端マーカー0）。すべて1ならバージョン無しのUANIで書く。</summary>
    public void Write(string path)
    {
        // File.Create replaces any existing file at path.
        using var stream = File.Create(path);
        using var w = new BinaryWriter(stream, Encoding.UTF8);

        // A single weighted track switches the whole file to version 4, so every track then writes
        // three weights, including those equal to 1.
        var weighted = Tracks.Any(t => t.HasWeights);
        if (weighted)
        {
            w.Write(Encoding.ASCII.GetBytes("UAN2"));
            w.Write(4u);
        }
        else
            w.Write(Encoding.ASCII.GetBytes("UANI"));

        WriteCString(w, Name);
        w.Write(Length);

        w.Write((uint)Tracks.Count);
        foreach (var t in Tracks)
        {
            WriteCString(w, t.Name);
            w.Write(t.Mask);
            if (weighted)
            {
                w.Write(t.PositionWeight);
                w.Write(t.RotationWeight);
                w.Write(t.ScaleWeight);
            }
            w.Write((uint)t.Keys.Count);
            foreach (var key in t.Keys)
            {
                w.Write(key.Time);
                if ((t.Mask & ChannelPosition) != 0) { w.Write(key.Position.X); w.Write(key.Position.Y); w.Write(key.Position.Z); }
                // W is written first, the order Read expects.
                if ((t.Mask & ChannelRotation) != 0) { w.Write(key.Rotation.W); w.Write(key.Rotation.X); w.Write(key.Rotation.Y); w.Write(key.Rotation.Z); }
                if ((t.Mask & ChannelScale) != 0) { w.Write(key.Scale.X); w.Write(key.Scale.Y); w.Write(key.Scale.Z); }
            }
        }
        // Version 4 files end with a u32 zero after the last track, and Read stops after the
        // tracks without reading it.
        if (weighted)
            w.Write(0u);
    }

    private static string ReadCString(BinaryReader r)
    {
        var sb = new List<byte>();
        // Collects bytes up to the zero terminator, which is consumed but not kept; if the
        // terminator is missing, ReadByte throws EndOfStreamException.
        for (var b = r.ReadByte(); b != 0; b = r.ReadByte())
            sb.Add(b);
        return Encoding.UTF8.GetString([.. sb]);
    }

    private static void WriteCString(BinaryWriter w, string s)
    {
        // Writes the UTF-8 bytes and then one zero byte, so a string that contains a zero
        // character reads back cut off at that point.
        w.Write(Encoding.UTF8.GetBytes(s));
        w.Write((byte)0);
    }

    #endregion
}
