/*
 * Tiers and the store: the tier resolved with no ticket (ATOI_TIER is never set here), a locked
 * feature, the free export caps, tier tickets refused before they count, the store that is off in
 * this build, and receipt sync against a small server on 127.0.0.1 (EVSALIA_RECEIPT_BASE).
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Maui;
using NorroRia.Billing;
using NorroRia.Media;
using Xunit;

namespace NorroRia.Tests;

// Run alone, after the parallel classes: the receipt call shares PresFetch's one HTTP client, which
// takes the pack test CA only when the presentation tests create it first.
[CollectionDefinition(nameof(TierTests), DisableParallelization = true)]
public class TierTestsCollection;

[Collection(nameof(TierTests))]
public class TierTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test installs the host pieces with a
    /// fresh MainLoop and then re-resolves the tier before it runs. Install comes first, and
    /// Refresh runs after it.
    /// </summary>
    public TierTests()
    {
        AppleEssentials.Install(new MainLoop());
        FeatureTiers.Refresh();
    }

    [Fact]
    public void Tier_is_free_without_a_ticket_or_store()
    {
        // With no ticket and the store off, both the plan and its tier are Free. The Source text
        // is the expected label for the store build's default.
        Assert.Equal(Plan.Free, FeatureTiers.CurrentPlan);
        Assert.Equal(Tier.Free, FeatureTiers.Current);
        Assert.Null(FeatureTiers.ActiveTicket);
        Assert.Equal("ストアの版の既定", FeatureTiers.Source);
    }

    [Fact]
    public void A_creator_feature_is_locked_for_the_free_tier()
    {
        // Check takes a page argument; null! is passed because only the free-tier answer for
        // Dressup is under test here.
        Assert.False(TierLock.Check(null!, Feature.Dressup));
        // Label marks the text for a feature the current tier does not allow, and IsMarked detects
        // that mark.
        Assert.True(TierLock.IsMarked(TierLock.Label("Dress up", Feature.PresCreate)));
        // The entry point decides which feature a start needs; opening a received pack needs none.
        Assert.Null(FeatureTiers.ForStart("pres", "open"));
        Assert.Equal(Feature.PresCreate, FeatureTiers.ForStart("pres", "script"));
        Assert.Equal(Feature.BringSong, FeatureTiers.ForStart("song", "bring"));
    }

    [Fact]
    public void Free_export_is_capped_at_ten_seconds_720p_with_a_watermark()
    {
        // The free cap also holds when a higher quality is asked for. A Portrait Standard1080
        // frame would be 1080×1920, and with the short side capped at 720 it comes out as
        // 720×1280.
        Assert.Equal(10, VideoExportPlan.MaxSeconds);
        Assert.Equal((720, 1280), VideoExportPlan.SizeOf(ExportAspect.Portrait, ExportQuality.Standard1080));
        Assert.True(FeatureTiers.WatermarkForced);
    }

    [Fact]
    public void Plan_strings_follow_the_slot_and_storage_rules()
    {
        // A bare "3" gives Creator with 4 slots and no storage. "1:2:50" gives tier, slots and
        // storage in that order.
        Assert.Equal(new Plan(Tier.Creator, 4, 0), Plan.Parse("3"));
        Assert.Equal(new Plan(Tier.Creator, 2, 50), Plan.Parse("1:2:50"));
        Assert.Null(Plan.Parse("1:0"));      // creator needs a slot
        Assert.Null(Plan.Parse("0:1"));      // free has none
        Assert.Null(Plan.Parse("1:1:7"));    // not a storage size on offer
        Assert.Null(Plan.Parse("4"));
    }

    /// <summary>
    /// The defaults (tier 1, one slot, storage 0, a well-formed account) parse as a valid Creator
    /// plan, as the plan test below shows. The far expiry keeps the date from being the reason for
    /// any refusal.
    /// </summary>
    static byte[] TicketBytes(string device, int tier = 1, int slots = 1, string account = "PA-AB12-CD34") =>
        Encoding.UTF8.GetBytes(new JsonObject
        {
            ["format"] = TierTicket.Format2, ["kind"] = "pc", ["os"] = "mac", ["device"] = device,
            ["tier"] = tier, ["slots"] = slots, ["org_slots"] = 0, ["storage_gb"] = 0,
            ["account"] = account, ["expires"] = "2099-01-01T00:00:00Z",
        }.ToJsonString());

    [Fact]
    public void A_pc_ticket_with_a_bad_signature_or_another_device_is_refused()
    {
        // Every check below is given this one instant.
        var now = DateTimeOffset.UtcNow;
        var forged = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["format"] = TierTicket.SigFormat, [TierTicket.HashField] = new string('0', 64),
        }.ToJsonString());
        // This body is for this device, but the signature document's hash does not match it, so
        // the refusal comes from the signature step.
        Assert.Null(TierTicket.Check(TicketBytes(TierTicket.DeviceId), forged, now, out var why));
        Assert.StartsWith("署名が通らない（", why);
        // With another device's id and no signature at all, the reason names the missing
        // signature.
        Assert.Null(TierTicket.Check(TicketBytes("0123456789abcdef0123456789abcdef"), null!, now, out why));
        Assert.Contains("unsigned", why);
        // Saving runs the same check first, so nothing is written.
        Assert.Null(TierTicket.Save(Encoding.UTF8.GetString(TicketBytes(TierTicket.DeviceId)), "{}", now, out _));
        // This only proves nothing was saved if no ticket file exists before the test.
        Assert.False(File.Exists(TierTicket.TicketPath));
        // One byte over MaxBytes is refused for its size alone, whatever the bytes hold.
        Assert.Null(TierTicket.Check(new byte[TierTicket.MaxBytes + 1], forged, now, out why));
        Assert.Equal("札が大きすぎる", why);
    }

    [Fact]
    public void Ticket_bodies_with_a_bad_plan_or_account_are_refused()
    {
        // Storage 0 in the body becomes the plan's storage of 0.
        Assert.Equal(new Plan(Tier.Creator, 1, 0), TierTicket.Parse(TicketBytes("d"), out _)!.Plan);
        // A Creator body with zero slots fails the same slot rule as Plan.Parse("1:0").
        Assert.Null(TierTicket.Parse(TicketBytes("d", tier: 1, slots: 0), out var why));
        Assert.Equal("札の枠の数が違う", why);
        Assert.Null(TierTicket.Parse(TicketBytes("d", account: "PA-IL00-0000"), out why));
        Assert.Equal("札の購読の番号の形が違う", why);
        // A JSON array instead of an object is refused as the wrong shape.
        Assert.Null(TierTicket.Parse("[1]"u8.ToArray(), out why));
        Assert.Equal("札の形が違う", why);
    }

    [Fact]
    public async Task The_store_is_off_and_a_purchase_fails()
    {
        Assert.False(StoreShop.Available);
        var (status, why) = await StoreShop.PurchaseAsync("creator.monthly");
        Assert.Equal("failed", status);
        Assert.NotEmpty(why);
        // The failed purchase leaves the tier where it was.
        Assert.Equal(Tier.Free, FeatureTiers.Current);
    }

    [Fact]
    public async Task Receipt_sync_sends_nothing_without_a_purchase_and_reads_the_servers_refusal()
    {
        // This runs before EVSALIA_RECEIPT_BASE is set, so there is no server for a call to reach.
        var (ticket, reply, reason) = await Receipt.SyncAsync();
        Assert.Null(ticket);
        Assert.Null(reply);
        Assert.Equal("no_purchase", reason);

        // Port 0 lets the OS pick a free port. The TcpListener is stopped so that HttpListener can
        // bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var http = new HttpListener();
        listener.Stop();
        // HttpListener prefixes must end in a slash; the base URL given to the program below has
        // none.
        http.Prefixes.Add($"http://127.0.0.1:{port}/v1/");
        http.Start();
        string? seenPath = null;
        JsonObject? seenBody = null;
        // The server answers exactly two requests: first a 402 with a not_paid code, then a 200
        // whose ok is a string.
        var server = Task.Run(async () =>
        {
            for (var i = 0; i < 2; i++)
            {
                var ctx = await http.GetContextAsync();
                // Both fields are set before the response is written, so they hold the request's
                // values once PostAsync has returned.
                seenPath = ctx.Request.Url!.AbsolutePath;
                seenBody = JsonNode.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd()) as JsonObject;
                var answer = i == 0 ? """{"ok":false,"code":"not_paid","message":"no paid plan"}""" : """{"ok":"true"}""";
                ctx.Response.StatusCode = i == 0 ? 402 : 200;
                var b = Encoding.UTF8.GetBytes(answer);
                await ctx.Response.OutputStream.WriteAsync(b);
                ctx.Response.Close();
            }
        });
        // The variable is process-wide, so its old value is kept and restored in the finally
        // block.
        var before = Environment.GetEnvironmentVariable("EVSALIA_RECEIPT_BASE");
        Environment.SetEnvironmentVariable("EVSALIA_RECEIPT_BASE", $"http://127.0.0.1:{port}/v1");
        try
        {
            // The base URL and "account/sync" are joined into the /v1/account/sync path the server
            // records.
            var r = await Receipt.PostAsync("account/sync", new JsonObject { ["format"] = Receipt.SyncFormat, ["device"] = TierTicket.DeviceId });
            Assert.Equal("/v1/account/sync", seenPath);
            Assert.Equal(TierTicket.DeviceId, (string?)seenBody!["device"]);
            Assert.False(r.Ok);
            Assert.Equal(402, r.Status);
            Assert.Equal("not_paid", r.Code);
            // A 200 whose ok is the string "true" is still not Ok.
            r = await Receipt.PostAsync("account/sync", new JsonObject());
            Assert.False(r.Ok);
            // With no code in the body, Code holds the HTTP status as text.
            Assert.Equal("200", r.Code);
            // Awaiting the server ends its two-request loop. Stopping the listener leaves the port
            // with nothing listening for the next call.
            await server;
            http.Stop();
            // Nobody listening: status 0, offline.
            r = await Receipt.PostAsync("account/sync", new JsonObject(), timeout: TimeSpan.FromSeconds(5));
            Assert.Equal(0, r.Status);
            Assert.Equal("offline", r.Code);
        }
        finally
        {
            // Passing null removes the variable when it was unset before the test.
            Environment.SetEnvironmentVariable("EVSALIA_RECEIPT_BASE", before);
        }
    }
}
