/*
 * Helpers of the first half's checks that no other file holds: the motion sync check's smallest
 * movement per track and the angle between two head directions.
 */
using System.Numerics;

namespace NorroRia.Pages;

public partial class DemoPage
{
	/// <summary>演技の目視チェックで「動いた」とみなす最小の動き（頭は度、ほかは cm）。</summary>
	private static double SyncMinCm(string track) => track switch
	{
		"head" => 5.0,
		"full_body" => 3.0,
		_ => 4.0,
	};

	/// <summary>確認用の測り方。</summary>
	private static class VerifyTools
	{
		/// <summary>2 つの向きの間の角度（度）。deadDeg までの揺れは 0 とする。</summary>
		public static float Angle(Vector3 a, Vector3 b, float deadDeg)
		{
			float la = a.Length(), lb = b.Length();
			if (la < 1e-6f || lb < 1e-6f) return 0f;
			float cos = Math.Clamp(Vector3.Dot(a, b) / (la * lb), -1f, 1f);
			float deg = MathF.Acos(cos) * 180f / MathF.PI;
			return Math.Max(0f, deg - deadDeg);
		}
	}
}
