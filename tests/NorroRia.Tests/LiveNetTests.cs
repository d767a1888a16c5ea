// Tests of live capture over the LAN: a phone-side LiveSender joins a LiveReceiver on 127.0.0.1
// with the key from a LiveLink, and a wrong key is refused.
using NorroRia.LiveNet;
using NorroRia.Motion.Live;
using NorroRia.Motion.VideoFit;
using NorroRia.Presentation;
using Xunit;

namespace NorroRia.Tests;

public class LiveNetTests
{
    const string Header = """{"schema":"live-1","width":640,"height":480,"fps":30}""";

    static LiveSolveLoop Loop()
    {
        string Raw(string p) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, p));
        var assets = VideoFitPipeline.Assets.FromJson(Raw("videofit/rig_h165_muscular.json"), Raw("videofit/vocab_h165_muscular.json"),
            Raw("videofit/hand_model_R_h165_muscular.json"), Raw("videofit/hand_model_L_h165_muscular.json"),
            Raw("videofit/body_mesh_h165_muscular.json"), Raw("bodies/rigdef-1.json"));
        return new LiveSolveLoop(assets, _ => new LiveOptions());
    }

    static async Task<bool> Until(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        return done();
    }

    [Fact]
    public async Task SenderWithTheLinksKeyIsAcceptedAndAWrongKeyIsRefused()
    {
        using var loop = Loop();
        await using var recv = new LiveReceiver("s3cret", loop, Directory.CreateTempSubdirectory("live").FullName, "t");
        recv.Start(0);
        var (target, why, _) = LiveLink.TryParse(LiveLink.Make(["127.0.0.1"], recv.Port, "s3cret", "desk"));
        Assert.Null(why);

        await using (var good = new LiveSender(target!.Hosts, target.Port, target.Key, "phone", Header))
        {
            good.Start();
            Assert.True(await Until(() => good.Connected && recv.Connected));
            Assert.Equal(1, recv.Accepted);
        }

        await using var bad = new LiveSender("127.0.0.1", recv.Port, "wrong", "phone", Header);
        bad.Start();
        Assert.True(await Until(() => recv.Rejected > 0 && bad.LastError != null));
        Assert.False(bad.Connected);
        Assert.Equal(1, recv.Accepted);
        Assert.Contains("\"ok\":false", bad.LastError);
    }
}
