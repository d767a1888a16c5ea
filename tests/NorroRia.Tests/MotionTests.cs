// Tests of the blocking planner: a walk planned across an empty floor, and the rule that only the
// first actor's moves are planned.
using System.Numerics;
using NorroRia.Motion;
using Xunit;

namespace NorroRia.Tests;

public class MotionTests
{
    static Blocking.Input Floor() => new([], new Vector2(-3, -3), new Vector2(3, 3), 165, 95,
        new Blocking.WalkCycle("walk_normal", 1.0, 1.2, [0, 0.5, 1]), new Dictionary<string, double>(), 30);

    [Fact]
    public void PlannerWalksTheActorToTheWrittenSpot()
    {
        var r = Blocking.Plan("""{"actors":[{"id":"a1","place":{"at_m":[0,0]},"moves":[{"to":[1.5,0]}]}]}""", Floor());
        var (p, _) = r.Timeline.At(r.Timeline.MovesEnd);
        Assert.True(Vector2.Distance(p, new Vector2(1.5f, 0)) < 0.05f, $"ended at {p}");
        Assert.True(r.Markers["a1/move1/end"] > r.Markers["a1/move1/start"]);
        Assert.Contains("walk_normal", r.Json);
    }

    [Fact]
    public void OnlyTheFirstActorIsPlanned()
    {
        var r = Blocking.Plan("""{"actors":[{"id":"a1","moves":[]},{"id":"a2","moves":[{"to":[1,0]}]}]}""", Floor());
        Assert.Contains(r.Notes, n => n.Contains("a2") && n.Contains("1 人目だけ"));
    }
}
