// Tests of the AR placement math.
using System.Numerics;
using NorroRia.Ar;
using Xunit;

namespace NorroRia.Tests;

public class ArTests
{
    [Fact]
    public void ArSelfTestPasses()
    {
        var results = ArSelfTest.Run();
        Assert.NotEmpty(results);
        Assert.All(results, r => Assert.True(r.Ok, r.Name + ": " + r.Detail));
    }

    /// <summary>
    /// With no plane and no hit, nothing is placed before FallbackSeconds; at that time a
    /// provisional floor goes 1.5 m ahead of a camera at 1.6 m looking along -Z, at height 0.3.
    /// </summary>
    [Fact]
    public void ArPlacementFallsBackToAProvisionalFloorAndEasesOntoAPlane()
    {
        var p = new ArPlacement();
        var cam = new Vector3(0, 1.6f, 0);
        Assert.False(p.Update(5, null, null, cam, -Vector3.UnitZ));
        Assert.True(p.Update(ArPlacement.FallbackSeconds, null, null, cam, -Vector3.UnitZ));
        Assert.Equal(ArPlacement.Kind.Provisional, p.Placed);
        Assert.Equal(0.3f, p.Origin.Y, 4);
        Assert.Equal(-1.5f, p.Origin.Z, 4);

        // A plane at 0.1 arriving later re-places the origin, and halfway through LowerSeconds it
        // reads 0.2, midway from 0.3 down to 0.1. Once the easing ends, Update reports no change
        // and the kind is Plane.
        Assert.True(p.Update(20, new Vector3(0, 0.1f, -1.5f), null, cam, -Vector3.UnitZ));
        Assert.Equal(0.2f, p.OriginAt(20 + ArPlacement.LowerSeconds / 2).Y, 4);
        Assert.False(p.Update(20 + ArPlacement.LowerSeconds, null, null, cam, -Vector3.UnitZ));
        Assert.Equal(ArPlacement.Kind.Plane, p.Placed);
        Assert.Equal(0.1f, p.Origin.Y, 4);
    }

    [Fact]
    public void ArPlacementFollowsAFloorOnlyAfterItHolds()
    {
        var p = new ArPlacement();
        // A 0.02 m floor shift is ignored. A -0.2 m shift is followed only once it has held from
        // 10 s to 11 s, not at 10.5 s, and Follows counts that one move.
        p.Tap(0, Vector3.Zero, new Vector3(0, 1.6f, 1));
        Assert.False(p.FollowFloor(10, 0.02f));
        Assert.False(p.FollowFloor(10, -0.2f));
        Assert.False(p.FollowFloor(10.5, -0.2f));
        Assert.True(p.FollowFloor(11, -0.2f));
        Assert.Equal(1, p.Follows);
    }

    [Fact]
    public void ArMathRoundTripsPointsBetweenMetresAndRbfxUnits()
    {
        var origin = new Vector3(0.5f, -1f, -2f);
        var ar = new Vector3(1f, 0.2f, -3f);
        // Going to engine units and back must return the same point within four places, with the
        // same origin and the same three settings both ways.
        var rbfx = ArMath.ToRbfxPoint(ar, origin, 0.7f, 2f, 100f);
        var back = ArMath.FromRbfxPoint(rbfx, origin, 0.7f, 2f, 100f);
        Assert.Equal(ar.X, back.X, 4);
        Assert.Equal(ar.Y, back.Y, 4);
        Assert.Equal(ar.Z, back.Z, 4);
        // 1.2 m above the origin at unitsPerMeter 100 and scale 2 is 60 units.
        Assert.Equal(60f, rbfx.Y, 3);
        // For these inputs each offset component is minus half its input.
        Assert.Equal(new Vector2(-0.1f, 0.2f), ArMath.ProjectionOffset(0.2f, -0.4f));
    }
}
