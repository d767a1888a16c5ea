/*
 * Three immutable settings records whose init-only properties have defaults, so callers override
 * any subset with an initializer or a with-expression; no values are checked here.
 */
namespace NorroRia;

public sealed record MakeupGloss
{
	/// <summary>
	/// Only these two Target strings are defined, and gloss and glitter both default to paint.
	/// </summary>
	public const string TargetPaint = "paint";
	public const string TargetSpecular = "specular";

	public string Target { get; init; } = TargetPaint;
	public float Width { get; init; } = 0.3f;
	public float Center { get; init; } = 0.45f;
	public float Height { get; init; } = 0.45f;
	public float Upper { get; init; } = 0.5f;
	public float Power { get; init; } = 40f;
}

public sealed record MakeupGlitter
{
	/// <summary>
	/// Borrows the gloss constant so both records use one set of Target strings.
	/// </summary>
	public string Target { get; init; } = MakeupGloss.TargetPaint;
	public int Upper { get; init; } = 4;
	public int Under { get; init; } = 2;
	public float Radius { get; init; } = 2.5f;
	public float UpperFrom { get; init; } = 3f;
	public float UpperTo { get; init; } = 9f;
	public float UpperSquash { get; init; } = 1.8f;
	public int Seed { get; init; } = 1;
	public float Power { get; init; } = 40f;
}

public sealed record MakeupCornerFade
{
	public float Width { get; init; } = 0.12f;
	public float Min { get; init; } = 0f;
}
