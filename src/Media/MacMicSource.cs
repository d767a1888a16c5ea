/*
 * Takes microphone input through an audio engine and hands it on as interleaved 16-bit stereo
 * blocks at 48 kHz. It also stores a stream key in the keychain, with a private file as fallback,
 * and holds a process activity token. StartAsync checks permission and saves the shared session
 * category before changing it. It then picks one of two receive paths: a realtime sink when the
 * input is already 48 kHz float, otherwise a tap feeding a converter. Both paths copy each mono
 * value into left and right and raise Samples. Stop undoes the observer, the path, the engine and
 * the category in that order, and Dispose calls Stop before releasing the native objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AudioToolbox;
using AVFoundation;
using CoreMedia;
using Foundation;
using ObjCRuntime;
using Security;

namespace NorroRia.Media
{
    /// <summary>
    /// マイク──AVAudioEngine の入力を受けて 16bit 2ch の標本にして渡す。
    /// 入力が 48kHz 浮動小数なら AVAudioSinkNode で受け、それ以外はタップと変換器（48kHz 浮動小数 1ch）を通す。
    /// </summary>
    public sealed class MacMicSource : IMicSource, IDisposable
    {
        AVAudioEngine? _engine;
        AVAudioConverter? _conv;
        AVAudioFormat? _mid;
        /// <summary>
        /// Counts delivered and failed blocks; it is used only to log the first block and at most
        /// the first three errors.
        /// </summary>
        int _blocks;
        NSString? _prevCategory;       // 音の口を変えたら戻す
        AVAudioSinkNode? _sink;        // 48kHz 浮動小数の入力を受ける口
        /// <summary>
        /// Holds the delegate given to CreateRealtimeSafe, so a reference to it lives as long as
        /// this object.
        /// </summary>
        AVAudioSinkNodeReceiverHandler2? _sinkHandler;
        NSObject? _cfgObs;             // 入出力の形が替わったら起こし直す

        public string Name { get; private set; } = "AVAudioEngine";
        public Action<string>? Log { get; set; }
        public event Action<Int16[]>? Samples;
        /// <summary>
        /// On the sink path, Samples handlers get this same array every time, and the next block
        /// overwrites it, so a handler that keeps data must copy it.
        /// </summary>
        short[] _sinkPcm = Array.Empty<short>();   // 受ける 1本 → 渡す 2本の置き場（形が変わるまで使い回す）

        // StartAsync は（戻り値, 何故だめだったか）を返す
        public async Task<(bool Ok,string Message)> StartAsync()
        {
            try
            {
                // Permission is only requested when the check is not already Granted; a refusal
                // ends the start with a reason.
                var perm=await Microsoft.Maui.ApplicationModel.Permissions.CheckStatusAsync<Microsoft.Maui.ApplicationModel.Permissions.Microphone>();
                if(perm!=Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
                    perm=await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<Microsoft.Maui.ApplicationModel.Permissions.Microphone>();
                if(perm!=Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)return(false,"マイクの許可が無い");

                var session=AVAudioSession.SharedInstance();
                _prevCategory=session.Category;
                // A failure to set the category is only logged, and the start still goes on.
                var catErr=session.SetCategory(AVAudioSessionCategory.PlayAndRecord,
                    AVAudioSessionCategoryOptions.MixWithOthers|AVAudioSessionCategoryOptions.AllowBluetooth|AVAudioSessionCategoryOptions.DefaultToSpeaker|AVAudioSessionCategoryOptions.AllowBluetoothA2DP);
                if(catErr!=null)Log?.Invoke("[Mic] 音の使い方を替えられない："+catErr.LocalizedDescription);
                session.SetActive(true,out var sesErr);
                if(sesErr!=null)Log?.Invoke("[Mic] 音を始められない："+sesErr.LocalizedDescription);

                _engine=new AVAudioEngine();
                var input=_engine.InputNode;
                var fmt=input.GetBusOutputFormat(0);
                // A zero rate or zero channel count means there is no input device, and the method
                // returns before anything is attached.
                if(fmt.SampleRate<=0||fmt.ChannelCount==0)return(false,"入力のマイクが無い");
                _mid=new AVAudioFormat(AVAudioCommonFormat.PCMFloat32,48000,1,false);
                // The converter is built on both paths but only OnTap uses it.
                _conv=new AVAudioConverter(fmt,_mid);
                // For example, 48000 Hz float input takes the sink path unless ATOI_MIC_TAP is
                // "1"; 44100 Hz input or integer samples take the tap path.
                if(fmt.SampleRate==48000 && fmt.CommonFormat==AVAudioCommonFormat.PCMFloat32 && Environment.GetEnvironmentVariable("ATOI_MIC_TAP")!="1")
                {
                    // SinkNode で受ける路：入力の 1 本目をそのまま 16bit 2ch にする
                    session.SetPreferredIOBufferDuration(0.01,out _);
                    _sinkHandler=OnSink;
                    _sink=AVAudioSinkNode.CreateRealtimeSafe(_sinkHandler);
                    _engine.AttachNode(_sink);
                    _engine.Connect(input,_sink,fmt);
                    Name=$"AVAudioSinkNode（{fmt.SampleRate:0} Hz・{fmt.ChannelCount} ch の 1 つ目 → 48000 Hz・2 ch）";
                }
                else
                {
                    Name=$"AVAudioEngine（{fmt.SampleRate:0} Hz・{fmt.ChannelCount} ch → 48000 Hz・2 ch）";
                    // The tap receives 1024-frame buffers in the input's own format, and each one
                    // goes through OnTap.
                    input.InstallTapOnBus(0,1024,fmt,(buffer,when)=>OnTap(buffer));
                }
                Log?.Invoke($"[Mic] 口：{Name}");
                // 入出力の形が替わったら（ヘッドホン口を替えた・他の道を開いた）起こし直す
                var eng=_engine;
                // Registered with _engine as the sender, so only this engine's changes arrive. The
                // handler prepares and restarts the engine, and any exception ends up in the log.
                _cfgObs=NSNotificationCenter.DefaultCenter.AddObserver(AVAudioEngine.ConfigurationChangeNotification,_=>
                {
                    try{var cur=eng.InputNode.GetBusOutputFormat(0);
                        var sink=_sink;
                        if(sink!=null&&(cur.SampleRate!=48000||cur.CommonFormat!=AVAudioCommonFormat.PCMFloat32)){eng.DetachNode(sink);_sink=null;sink=null;}
                        if(sink!=null)eng.Connect(eng.InputNode,sink,cur);
                        else{try{eng.InputNode.RemoveTapOnBus(0);}catch(Exception){}_conv=new AVAudioConverter(cur,_mid!);eng.InputNode.InstallTapOnBus(0,1024,cur,(buffer,when)=>OnTap(buffer));}
                        eng.Prepare();var started=eng.StartAndReturnError(out var err);Log?.Invoke($"[Mic] 入出力の形が替わった（{cur.SampleRate:0} Hz・{cur.ChannelCount} ch）→ 起こし直す {(started?"OK":"NG "+err?.LocalizedDescription)}");}
                    catch(Exception e){Log?.Invoke("[Mic] 起こし直しで例外："+e.Message);}
                },_engine);
                _engine.Prepare();
                if(!_engine.StartAndReturnError(out var startErr))return(false,"始められない："+startErr?.LocalizedDescription);
                return(true,null);
            }
            catch(Exception e){return(false,e.GetType().Name+": "+e.Message);}
        }

        // 受けた浮動小数 1ch の塊を 16bit 2ch に複製して渡す
        unsafe int OnSink(AudioTimeStamp timestamp,uint frameCount,AudioBuffers inputData)
        {
            try
            {
                // The frame count is clamped to what the first buffer holds, at 4 bytes per float:
                // frameCount 512 with 1024 bytes gives 256 frames. Only buffer 0 is read, so
                // multichannel input contributes its first channel.
                int n=(int)frameCount;
                if(n<=0||inputData.Count==0)return 0;
                var buf=inputData[0];
                if(buf.Data==IntPtr.Zero)return 0;
                n=Math.Min(n,buf.DataByteSize/4);
                // The array is reallocated only when the block size changes.
                if(_sinkPcm.Length!=n*2)_sinkPcm=new Int16[n*2];
                var r=_sinkPcm;
                var src=(float*)buf.Data;
                for(int i=0;i<n;i++)
                {
                    var v=src[i];if(v>1)v=1;else if(v<-1)v=-1;
                    // Clamped to [-1,1] and scaled: 0.5 gives Round(16383.5) = 16384, and -1 gives
                    // -32767, so -32768 never occurs.
                    var x=(Int16)Math.Round(v*32767f);
                    r[i*2]=x;r[i*2+1]=x;
                }
                // Post-increment makes this true only for the very first block.
                if(_blocks++==0)Log?.Invoke($"[Mic] 最初の塊：{frameCount} 標本（{inputData.Count} 本）");
                Samples?.Invoke(r);
            }
            catch(Exception e){if(_blocks++<3)Log?.Invoke("[Mic] 例外："+e.Message);}
            // Always returns 0, including after an exception.
            return 0;
        }

        void OnTap(AVAudioPcmBuffer buffer)
        {
            try
            {
                // Fields are read into locals once; an empty buffer or a missing converter drops
                // the block.
                var conv=_conv;var mid=_mid;if(conv==null||mid==null||buffer.FrameLength==0)return;
                // Frames are scaled to 48 kHz, doubled, and 64 is added. For example, 1024 frames
                // at 44100 Hz gives ceil(1114.56) = 1115, then 2230 + 64 = 2294.
                uint cap=(uint)Math.Ceiling(buffer.FrameLength*48000.0/buffer.Format.SampleRate)*2+64;
                using var outb=new AVAudioPcmBuffer(mid,cap);
                bool given=false;
                // The input block hands over the tap buffer once and then reports NoDataNow, so
                // each call consumes exactly one tap buffer.
                var st=conv.ConvertToBuffer(outb,out var err,(uint inCount,out AVAudioConverterInputStatus s)=>
                {
                    if(given){s=AVAudioConverterInputStatus.NoDataNow;return null;}
                    given=true;s=AVAudioConverterInputStatus.HaveData;return buffer;
                });
                // On an error the block is dropped, and only the first three errors are logged.
                if(st==AVAudioConverterOutputStatus.Error){if(_blocks++<3)Log?.Invoke("[Mic] 直せない："+err?.LocalizedDescription);return;}
                int n=(int)outb.FrameLength;if(n<=0)return;
                var r=new Int16[n*2];
                unsafe
                {
                    // FloatChannelData points to per-channel pointers; the first pointer is
                    // channel 0, the only channel of the mono format.
                    var p=(float*)Marshal.ReadIntPtr(outb.FloatChannelData);
                    // Same clamp and scale as OnSink, but each block gets a new array, so handlers
                    // may keep it.
                    for(int i=0;i<n;i++){var x=(Int16)Math.Round(Math.Clamp(p[i],-1f,1f)*32767f);r[i*2]=x;r[i*2+1]=x;}
                }
                if(_blocks++==0)Log?.Invoke($"[Mic] 最初の塊：{buffer.FrameLength} → {n} 標本");
                Samples?.Invoke(r);
            }
            catch(Exception e){if(_blocks++<3)Log?.Invoke("[Mic] 例外："+e.Message);}
        }

        public void Stop()
        {
            // The observer is removed first so that a configuration change during teardown cannot
            // restart the engine.
            if(_cfgObs!=null){NSNotificationCenter.DefaultCenter.RemoveObserver(_cfgObs);_cfgObs=null;}
            // A tap exists only on the tap path, which leaves _sink null.
            if(_sink==null)
            {
                try{_engine?.InputNode?.RemoveTapOnBus(0);}catch(Exception){}
            }
            try{_engine?.Stop();}catch(Exception){}
            if(_sink!=null)
            {
                try{_engine?.DetachNode(_sink);}catch(Exception){}
                _sink=null;
            }
            // The saved category is restored once and then forgotten.
            if(_prevCategory!=null)
            {
                try{AVAudioSession.SharedInstance().SetCategory(_prevCategory);}catch(Exception){}
                _prevCategory=null;
            }
        }
        public void Dispose(){Stop();_conv?.Dispose();_conv=null;_mid?.Dispose();_mid=null;_engine?.Dispose();_engine=null;}
    }

    public sealed class MacStreamKeyStore : IStreamKeyStore
    {
        /// <summary>
        /// Query and Set use the same Service and Account pair, so reads, removes and adds all
        /// address one item.
        /// </summary>
        const string Service = "app.pocketactor.youtube";
        const string Account = "stream-key";
        static string FilePath => Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "stream_key");

        static SecRecord Query() => new(SecKind.GenericPassword)
        {
            Service = Service, Account = Account, UseDataProtectionKeychain = true
        };

        /// <summary>
        /// True only for a non-empty key from either source.
        /// </summary>
        public bool Has() { var s = Get(); return s != null && s.Length > 0; }

        public string? Get()
        {
            // The keychain is read first; the file is consulted only when the lookup fails or
            // returns no data. File contents are trimmed, but keychain data is not.
            var d = SecKeyChain.QueryAsData(Query(), false, out var st);
            if (st == SecStatusCode.Success && d != null)
                return NSString.FromData(d, NSStringEncoding.UTF8)?.ToString();
            try { return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : null; }
            catch (Exception) { return null; }
        }

        public bool Set(string key)
        {
            // Removing both the old item and the file first means the Add does not meet an
            // existing item and no old file is left behind.
            Clear();
            var rec = new SecRecord(SecKind.GenericPassword)
            {
                Service = Service, Account = Account, Label = "PocketActor YouTube",
                ValueData = NSData.FromString(key, NSStringEncoding.UTF8),
                UseDataProtectionKeychain = true,
                Accessible = SecAccessible.AfterFirstUnlockThisDeviceOnly
            };
            var st = SecKeyChain.Add(rec);
            if (st == SecStatusCode.Success) { Console.WriteLine("[Stream] キーを置いた：キーチェーン"); return true; }
            try
            {
                // The file is created empty and limited to owner read and write before the key
                // itself is written.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, "");
                File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                File.WriteAllText(FilePath, key);
                Console.WriteLine($"[Stream] キーを置いた：アプリの入れ物のファイル（キーチェーンは {st}・{(int)st}）");
                return true;
            }
            catch (Exception e)
            {
                // Both failures are logged and false is returned; the previous key is already
                // cleared by this point.
                Console.WriteLine($"[Stream] キーを置けない：キーチェーン {st}・ファイル {e.GetType().Name}");
                return false;
            }
        }

        public void Clear()
        {
            // The removal status is ignored.
            SecKeyChain.Remove(Query());
            try { if (File.Exists(FilePath)) File.Delete(FilePath); } catch (Exception) { }
        }
    }

    /// <summary>配信を Mac が眠りにくくするかどうか（App Nap・スリープを止める）</summary>
    public static class MacKeepAwake
    {
        /// <summary>
        /// Non-null exactly while an activity is held.
        /// </summary>
        static NSObject? _token;

        // beginActivityWithOptions:reason: と endActivity: を objc_msgSend で直に呼ぶ
        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        static extern nint Send(nint receiver, nint selector, ulong options, nint reason);
        [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
        static extern void SendObj(nint receiver, nint selector, nint arg);
        const ulong Options = 0x1FF00FFFFFF;

        public static void Set(bool on)
        {
            var pi = NSProcessInfo.ProcessInfo;
            // Repeated Set(true) calls do nothing while a token is held.
            if (on && _token == null)
            {
                using var reason = new NSString("PocketActor の配信");
                // A null result leaves _token null, so a later Set(true) tries again.
                _token = ObjCRuntime.Runtime.GetNSObject(Send(pi.Handle, Selector.GetHandle("beginActivityWithOptions:reason:"), Options, reason.Handle));
                Console.WriteLine("[Stream] App Nap・スリープを止めた（" + (_token == null ? "NG 印が無い" : "OK") + "）");
            }
            else if (!on && _token != null)
            {
                // Ends the activity with the token that began it, then clears the token so the
                // next Set(true) starts a new one.
                SendObj(pi.Handle, Selector.GetHandle("endActivity:"), _token.Handle);
                _token = null;
                Console.WriteLine("[Stream] App Nap・スリープを戻した");
            }
        }
    }
}
