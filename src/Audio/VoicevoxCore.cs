/*
 * Wraps the native speech engine through P/Invoke. FindComponent checks that the engine, the
 * runtime library, the dictionary and the model folder are all present. The constructor loads the
 * runtime, opens the dictionary, creates a synthesizer and scans every model file into a map from
 * speaker and style name to model path and style id. Callers get a style id from Prepare, which
 * loads that id's model into the synthesizer once. They then pass the id to CreateAudioQuery for
 * query JSON and to Synthesize for WAV bytes. Every string or buffer the library returns is copied
 * into managed memory and freed at once.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace NorroRia.Audio;

/// <summary>
/// VOICEVOX CORE（公式コア）。
///
/// 入力は AudioQuery の JSON そのもの（音素単位の resolved timeline）。
/// </summary>
public sealed class VoicevoxCore : IDisposable
{
    /// <summary>
    /// Library name shared by every DllImport below; the runtime resolves it to the platform's
    /// library file.
    /// </summary>
    const string Lib = "voicevox_core";

    // 部品（アプリに同梱したもの）の場所。アプリの外を掻くのは ソフトが決める。
    public sealed record Component(string CoreLib, string OrtLib, string DictDir, string ModelsDir);

    /// <summary>
    /// Both native libraries are looked up beside the managed assemblies in
    /// AppContext.BaseDirectory, while the dictionary and models come from the bundle's resource
    /// folder.
    /// </summary>
    const string CoreFile = "libvoicevox_core.dylib";
    const string OrtFile  = "libvoicevox_onnxruntime.1.17.3.dylib";

    /// <summary>
    /// アプリの部品が揃っているか。無ければ null。掻く先を決めるのは ここ（ソフト）。
    /// 同梱・取得済みの部品が無いと ソフトは読みに行けない。
    /// </summary>
    public static Component? FindComponent()
    {
        // 部品はアプリにだけ住む。部品を掻いて持つことを規範にしない。
        // 置き先は アプリの箱ごとの場所（利用者には見えない）。
        string? res = Foundation.NSBundle.MainBundle.ResourcePath;
        // With no resource path there is nowhere to look, so the component counts as absent rather
        // than throwing.
        if (res is null) return null;
        var c = new Component(
            Path.Combine(AppContext.BaseDirectory, CoreFile),
            Path.Combine(AppContext.BaseDirectory, OrtFile),
            Path.Combine(res, "voicevox", "dict"),
            Path.Combine(res, "voicevox", "models"));
        // All four pieces must exist; a single missing file or folder makes the result null, so a
        // partial set is never returned.
        return File.Exists(c.CoreLib) && File.Exists(c.OrtLib)
            && Directory.Exists(c.DictDir) && Directory.Exists(c.ModelsDir) ? c : null;
    }

    /// <summary>部品を探し、無いときは理由のある例外にする。</summary>
    public static Component FindComponentOrThrow() => FindComponent()
        ?? throw new InvalidOperationException("部品がアプリに無い（Tools/Speech/fetch_voicevox.sh で取ってビルドする）");

    /// <summary>アプリ全体で使い回す合成器。EnsureDefaultData が一度だけ作る（無ければ null）。</summary>
    public static VoicevoxCore? Default { get; private set; }
    static readonly object DefaultLock = new();

    /// <summary>同梱の辞書と声のモデルで既定の合成器を用意し、何を読んだかを言う。部品が無ければ理由のある例外。</summary>
    public static string EnsureDefaultData()
    {
        lock (DefaultLock)
        {
            // The synthesizer is built once per process; later calls only report what it holds.
            Default ??= new VoicevoxCore(FindComponentOrThrow());
            return $"VOICEVOX CORE {Default.Version}・辞書 {Default._component.DictDir}・声 {Default._styles.Keys.Select(k => k.Speaker).Distinct().Count()} 人 {Default._styles.Count} スタイル";
        }
    }

    [DllImport(Lib)] static extern nint voicevox_get_version();
    [DllImport(Lib)] static extern nint voicevox_error_result_to_message(int code);
    [DllImport(Lib)] static extern LoadOrtOptions voicevox_make_default_load_onnxruntime_options();
    /// <summary>
    /// The options struct travels by value, and its Filename field must already point at pinned,
    /// NUL-terminated bytes.
    /// </summary>
    [DllImport(Lib)] static extern int voicevox_onnxruntime_load_once(LoadOrtOptions options, out nint onnxruntime);
    [DllImport(Lib)] static extern int voicevox_onnxruntime_init_once(out nint onnxruntime);
    [DllImport(Lib)] static extern int voicevox_open_jtalk_rc_new(byte[] dictDir, out nint openJtalk);
    [DllImport(Lib)] static extern void voicevox_open_jtalk_rc_delete(nint openJtalk);
    [DllImport(Lib)] static extern InitOptions voicevox_make_default_initialize_options();
    [DllImport(Lib)] static extern int voicevox_synthesizer_new(nint onnxruntime, nint openJtalk, InitOptions options, out nint synthesizer);
    [DllImport(Lib)] static extern void voicevox_synthesizer_delete(nint synthesizer);
    [DllImport(Lib)] static extern int voicevox_voice_model_file_open(byte[] path, out nint model);
    [DllImport(Lib)] static extern nint voicevox_voice_model_file_create_metas_json(nint model);
    [DllImport(Lib)] static extern void voicevox_voice_model_file_delete(nint model);
    [DllImport(Lib)] static extern LoadModelOptions voicevox_make_default_load_voice_model_options();
    [DllImport(Lib)] static extern int voicevox_synthesizer_load_voice_model(nint synthesizer, nint model, LoadModelOptions options);
    [DllImport(Lib)] static extern int voicevox_synthesizer_create_audio_query(nint synthesizer, byte[] text, uint style, out nint json);
    [DllImport(Lib)] static extern SynthOptions voicevox_make_default_synthesis_options();
    /// <summary>
    /// On success the library hands back a length and a buffer pointer, and that buffer must be
    /// released with voicevox_bytes_free.
    /// </summary>
    [DllImport(Lib)] static extern int voicevox_synthesizer_synthesis(nint synthesizer, byte[] audioQueryJson, uint style, SynthOptions options, out nuint length, out nint wav);
    [DllImport(Lib)] static extern void voicevox_string_free(nint text);
    [DllImport(Lib)] static extern void voicevox_bytes_free(nint bytes);

    public string Version { get; }
    /// <summary>
    /// Keyed by speaker name and style name; the value holds the model file path and the numeric
    /// style id used by the engine.
    /// </summary>
    readonly Dictionary<(string Speaker, string Style), (string Model, uint Id)> _styles = new();
    /// <summary>
    /// Model paths already loaded into this synthesizer, compared ordinally.
    /// </summary>
    readonly HashSet<string> _loaded = new(StringComparer.Ordinal);
    readonly Component _component;

    public VoicevoxCore(Component component, Action<string>? log = null)
    {
        _component = component;
        Version = Marshal.PtrToStringUTF8(voicevox_get_version()) ?? "";

        // ORT は 1 プロセス 1 回（Rust 内部で永久キャッシュ。解放すると再読込で止まる）。
        nint ort;
        // The options struct carries a raw pointer to these bytes, so the array is pinned to keep
        // the GC from moving it during the call; the finally unpins it whether or not loading
        // succeeds.
        var f = GCHandle.Alloc(Utf8(component.OrtLib), GCHandleType.Pinned);
        try
        {
            var oo = voicevox_make_default_load_onnxruntime_options();
            oo.Filename = f.AddrOfPinnedObject();
            Check(voicevox_onnxruntime_load_once(oo, out ort), "ONNX Runtime を読む");
        }
        finally { f.Free(); }

        try
        {
            Check(voicevox_open_jtalk_rc_new(Utf8(component.DictDir), out _openJtalk), "辞書を読む");
            // The synthesizer takes both the runtime and dictionary handles, so it can only be built
            // after both calls above have succeeded.
            Check(voicevox_synthesizer_new(ort, _openJtalk, voicevox_make_default_initialize_options(), out _synthesizer), "合成器を作る");
            ScanModels();
        }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// The native side reads C strings, so a NUL is appended; "あ" becomes three UTF-8 bytes plus 0,
    /// four in all.
    /// </summary>
    static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s + "\0");

    static void Check(int code, string where)
    {
        // Zero means success; any other code is turned into an exception that carries the
        // library's own text for that code.
        if (code == 0) return;
        throw new InvalidOperationException($"VOICEVOX CORE：{where}に失敗（{code} {Marshal.PtrToStringUTF8(voicevox_error_result_to_message(code))}）");
    }

    void ScanModels()
    {
        // Ordinal sorting makes the scan order fixed, which also fixes which file wins when two
        // files declare the same speaker and style.
        foreach (var path in Directory.EnumerateFiles(_component.ModelsDir, "*.vvm").OrderBy(x => x, StringComparer.Ordinal))
        {
            Check(voicevox_voice_model_file_open(Utf8(path), out var m), $"声のファイル {Path.GetFileName(path)} を開く");
            try
            {
                var ptr = voicevox_voice_model_file_create_metas_json(m);
                string json;
                // The metadata is copied before the native string is freed; a null pointer is read
                // as an empty array.
                try { json = Marshal.PtrToStringUTF8(ptr) ?? "[]"; }
                finally { voicevox_string_free(ptr); }
                // Only object entries are read; any other array element is skipped.
                foreach (var sp in JsonNode.Parse(json)!.AsArray().OfType<JsonObject>())
                {
                    var name = sp["name"]!.GetValue<string>();
                    if (VoicevoxSpeech.Withheld.ContainsKey(name)) continue; // 差し控え（LICENSE.md）
                    foreach (var st in sp["styles"]!.AsArray().OfType<JsonObject>())
                    {
                        var type = st["type"]?.GetValue<string>() ?? "talk"; // type 欠落は talk
                        // A missing type counts as talk; only talk and streaming_talk styles are
                        // stored, all others are skipped.
                        if (type is not ("talk" or "streaming_talk")) continue; // song は別途
                        // Indexer assignment, so a later file with the same speaker and style
                        // overwrites an earlier one.
                        _styles[(name, st["name"]!.GetValue<string>())] =
                            (path, st["id"]!.GetValue<uint>());
                    }
                }
            }
            finally { voicevox_voice_model_file_delete(m); }
        }
    }

    /// <summary>話者の「ノーマル」のスタイルを引く（<see cref="Prepare"/> と同じく、無ければ理由のある例外）。</summary>
    public uint KeyOf(string speaker) => Prepare(speaker, "ノーマル");

    /// <summary>スタイル名で引く。無いときは理由を言う（UI に渡る）。</summary>
    public uint Prepare(string speaker, string style)
    {
        if (!_styles.TryGetValue((speaker, style), out var hit))
        {
            // If the speaker exists but lacks the style, its styles are listed; for example,
            // asking for C from a speaker with A and B lists "A・B". An unknown speaker lists all
            // distinct speaker names instead.
            var speakers = _styles.Keys.Where(k => k.Speaker == speaker).Select(k => k.Style).ToList();
            throw new InvalidOperationException(speakers.Count == 0
                ? $"話者「{speaker}」が無い（{string.Join("・", _styles.Keys.Select(k => k.Speaker).Distinct())}）"
                : $"話者「{speaker}」にスタイル「{style}」が無い（{string.Join("・", speakers)}）");
        }
        // A path is recorded only after its model loads successfully, so each model file is loaded
        // at most once per instance.
        if (!_loaded.Contains(hit.Model))
        {
            // The handle opened during the scan was deleted there, so the file is reopened here
            // and deleted again once loading finishes.
            Check(voicevox_voice_model_file_open(Utf8(hit.Model), out var m), $"声のファイル {Path.GetFileName(hit.Model)} を開く");
            try { Check(voicevox_synthesizer_load_voice_model(_synthesizer, m, voicevox_make_default_load_voice_model_options()), $"声 {Path.GetFileName(hit.Model)} を読む"); _loaded.Add(hit.Model); }
            finally { voicevox_voice_model_file_delete(m); }
        }
        return hit.Id;
    }

    public string CreateAudioQuery(string text, uint style)
    {
        Check(voicevox_synthesizer_create_audio_query(_synthesizer, Utf8(text), style, out var p), "文の解析");
        // The JSON is copied before the native string is freed; a null pointer becomes an
        // exception.
        try { return Marshal.PtrToStringUTF8(p) ?? throw new InvalidOperationException("VOICEVOX CORE：AudioQuery が空"); }
        finally { voicevox_string_free(p); }
    }

    /// <summary>AudioQuery の JSON（audio_query_json：表示計画から音響へ写す）から WAV。</summary>
    public byte[] Synthesize(string audioQueryJson, uint style)
    {
        Check(voicevox_synthesizer_synthesis(_synthesizer, Utf8(audioQueryJson), style, voicevox_make_default_synthesis_options(), out var len, out var p), "合成");
        try
        {
            // The checked cast throws on a length above int.MaxValue instead of wrapping, and the
            // finally still frees the native buffer.
            var wav = new byte[checked((int)len)];
            Marshal.Copy(p, wav, 0, wav.Length);
            return wav;
        }
        finally { voicevox_bytes_free(p); }
    }

    public void Dispose()
    {
        // Zeroing each handle after release makes a second Dispose do nothing.
        if (_synthesizer != 0) { voicevox_synthesizer_delete(_synthesizer); _synthesizer = 0; }
        if (_openJtalk != 0) { voicevox_open_jtalk_rc_delete(_openJtalk); _openJtalk = 0; }
    }

    /// <summary>
    /// Set through out parameters in the constructor; zero marks a handle as released.
    /// </summary>
    nint _openJtalk, _synthesizer;

    /// <summary>
    /// These layouts mirror the native option structs that are passed and returned by value, so
    /// field order and types must stay as they are.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InitOptions
    {
        public int AccelerationMode;
        public ushort CpuNumThreads;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LoadModelOptions
    {
        public int OnExisting;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LoadOrtOptions
    {
        public nint Filename;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SynthOptions
    {
        /// <summary>
        /// Passed as a byte, where zero is false and nonzero is true.
        /// </summary>
        public byte EnableInterrogativeUpspeak;
    }
}
