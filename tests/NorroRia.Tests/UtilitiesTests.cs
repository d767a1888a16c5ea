// Tests of the joined utilities: atomic writes, the object-graph file, timing spans and memory readings.
using NorroRia.Utilities;
using Xunit;

namespace NorroRia.Tests;

public class UtilitiesTests
{
    /// <summary>
    /// Each field is a shape the graph file must handle: a string, a list, a dictionary with its
    /// own comparer, a back reference that makes a cycle, and an object slot that can hold a
    /// delegate.
    /// </summary>
    private sealed class Node
    {
        public string Name = "";
        public List<Node> Children = [];
        public Dictionary<string, float> Weights = new(StringComparer.Ordinal);
        public Node? Parent;
        public object? Hook;
    }

    [Fact]
    public async Task AtomicFileReplacesTheWholeFileAndLeavesNoTemp()
    {
        var dir = Directory.CreateTempSubdirectory("atomic").FullName;
        var path = Path.Combine(dir, "a.json");
        // The old text is longer than the new, so any bytes left over from it would show in the
        // read.
        await File.WriteAllTextAsync(path, "old and longer text");
        await AtomicFile.WriteAllTextAsync(path, "new");
        Assert.Equal("new", await File.ReadAllTextAsync(path));
        // The folder held only the target file, so exactly one file means no temp file was left
        // behind.
        Assert.Single(Directory.GetFiles(dir));
    }

    [Fact]
    public void ObjectGraphFileRoundTripsSharedReferencesAndSkipsDelegates()
    {
        var root = new Node { Name = "root", Hook = (Action)(() => { }) };
        var child = new Node { Name = "child", Parent = root };
        child.Weights["w"] = 0.5f;
        root.Children.Add(child);
        // Adding the same child twice makes it a shared reference, and its Parent closes a cycle
        // back to root.
        root.Children.Add(child);
        var written = ObjectGraphFile.Write(root);
        // The delegate in Hook is not written; it is listed in Skipped instead.
        Assert.NotEmpty(written.Skipped);

        var back = ObjectGraphFile.Read<Node>(new MemoryStream(written.Bytes), out var schema);
        Assert.Equal(written.Schema, schema);
        Assert.Equal("child", back.Children[0].Name);
        // The shared child comes back as one object, not as two copies.
        Assert.Same(back.Children[0], back.Children[1]);
        Assert.Same(back, back.Children[0].Parent);
        Assert.Equal(0.5f, back.Children[0].Weights["w"]);
        Assert.Null(back.Hook);
    }

    [Fact]
    public void ObjectGraphFileKeepsAComparerItCanNameAndRefusesOneItCannot()
    {
        static T Back<T>(T v) where T : class => ObjectGraphFile.Read<T>(new MemoryStream(ObjectGraphFile.Write(v).Bytes), out _);
        // The OrdinalIgnoreCase comparer survives the round trip, so "WIG" still matches "wig".
        Assert.Contains("WIG", Back(new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "wig" }));
        Assert.Equal(2, Back(new Dictionary<int, int> { [1] = 2 })[1]);
        var culture = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase) { ["wig"] = 1 };
        // A culture-based comparer has no name the file can keep, so Write refuses it.
        Assert.Throws<NotSupportedException>(() => ObjectGraphFile.Write(culture));
    }

    [Fact]
    public void ObjectGraphFileRefusesAnotherFormat()
    {
        using var ms = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed. The header
        // inside is not the graph format.
        using (var gz = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionLevel.Fastest, true))
            gz.Write("NOTOBJ\0\0"u8);
        ms.Position = 0;
        Assert.Throws<InvalidDataException>(() => ObjectGraphFile.Read<Node>(ms, out _));
    }

    [Fact]
    public void OpSpansTimesNestedScopes()
    {
        OpSpans.Start();
        using (OpSpans.Measure("outer"))
        {
            using (OpSpans.Measure("inner")) Thread.Sleep(5);
        }
        var spans = OpSpans.Stop();
        // Once Stop has run, Measure returns null instead of a scope.
        Assert.Null(OpSpans.Measure("off"));
        var outer = Assert.Single(OpSpans.Totals(spans, 0));
        var inner = Assert.Single(OpSpans.Totals(spans, 1));
        Assert.Equal(("outer", 1), (outer.Label, outer.N));
        // The inner scope slept 5 ms, so the 4 ms bound leaves room for timer rounding.
        Assert.True(outer.Ms >= inner.Ms && inner.Ms >= 4);
        // One millisecond past the inner start lies inside both scopes, and Covering names the
        // innermost one.
        Assert.Equal("inner", OpSpans.Covering(spans, spans.Single(s => s.Label == "inner").StartMs + 1));
    }

    [Fact]
    public void ProcessMemoryReadsResidentSizeAndKeepsPeakByActivity()
    {
        // Activity is static, so it is cleared at the end to keep this tag out of later readings.
        ProcessMemory.Activity = "test-phase";
        var (mb, peak) = ProcessMemory.Read();
        Assert.True(mb > 1);
        Assert.True(peak >= mb);
        Assert.Contains("test-phase", ProcessMemory.Summary());
        Assert.Contains("MB", ProcessMemory.Split());
        Assert.True(ProcessMemory.RelieveMalloc() >= 0);
        // AvailableMb may be NaN when no reading is available.
        Assert.True(double.IsNaN(ProcessMemory.AvailableMb()) || ProcessMemory.AvailableMb() > 0);
        ProcessMemory.Activity = "";
    }

    [Fact]
    public void NumericsSelfCheckPasses()
    {
        Assert.StartsWith("OK", NumericsSelfCheck.Run(200));
    }
}
