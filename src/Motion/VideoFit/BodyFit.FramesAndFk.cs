/*
 * Turns each tracked video frame into a fitting observation and evaluates the skeleton for a
 * parameter vector. MakeFrame gathers pose points, hand points (raw, or from SmoothHands, which
 * runs once and is cached in _handSm), hand direction priors from HandPriorDirs (cached in
 * _handPriorRaw), mirror, behind, arm-front and contact cues, and per-segment prior directions. Fk
 * calls Basis to turn slices of x into per-bone rotations, chains them through the parent
 * hierarchy into world matrices in the Work buffers, and then places the tracked points.
 * ClearResiduals reads those world points and matrices, so Fk must run on the same Work first; it
 * then appends residuals for arm and hand samples that sink into the torso model.
 */
namespace NorroRia.Motion.VideoFit;

public sealed partial class BodyFit
{
	/// <summary>
	/// Builds the observation for frame tIdx; image coordinates are normalised, so each is scaled
	/// by the video width or height into pixels before use.
	/// </summary>
	private Frame MakeFrame(int tIdx)
	{
		int W = _video.Width;
		int H = _video.Height;
		VfVideo.Frame f = _video.Frames[tIdx];
		Frame fr = new Frame
		{
			T = f.T,
			J = tIdx
		};
		// BackFoot is set when the horizontal (x,z) angle between world points 11 and 12 exceeds
		// 120 degrees in magnitude; for example, a difference of (-1, _, -0.1) gives atan2(-0.1,
		// -1) ≈ -174°, so it is set.
		if (_opt.BackFootNoV && f.World != null)
		{
			double[] ll = f.World[11];
			double[] rr = f.World[12];
			if (Math.Abs(VfDetMath.Atan2(ll[2] - rr[2], ll[0] - rr[0]) * (180.0 / Math.PI)) > 120.0)
			{
				fr.BackFoot = true;
			}
		}
		if (_support != null)
		{
			bool[] sel = _support[tIdx];
			if (sel[0])
			{
				fr.Support.Add("L");
			}
			if (sel[1])
			{
				fr.Support.Add("R");
			}
		}
		double[][] img = f.Image;
		double[] vis = f.Vis;
		foreach (int t in Use)
		{
			// A pose point is kept only at or above ObsVisMin, and its weight is the square root
			// of visibility, so 0.64 gives 0.8.
			if (vis[t] >= _opt.ObsVisMin)
			{
				fr.Obs.Add((t, img[t][0] * W, img[t][1] * H, Math.Sqrt(vis[t])));
			}
		}
		// A NaN HandSigma turns smoothing off: raw hand points at the HandMp indices are used with
		// the constant weight HandPtsW.
		if (double.IsNaN(_opt.HandSigma))
		{
			foreach (var (side, p) in f.Hands)
			{
				fr.Hands.Add((side, HandMp.Select(((string B, int I) q) => (q.B, p[q.I][0], p[q.I][1])).ToArray()));
				fr.HandW.Add(_opt.HandPtsW);
			}
		}
		else
		{
			// Smoothing covers every frame and both sides at once, so it runs on the first call
			// and later frames read the cache.
			if (_handSm == null)
			{
				_handSm = SmoothHands();
			}
			string[] sides = new string[2] { "L", "R" };
			foreach (string sd2 in sides)
			{
				(double[][] P, double Conf, double W) s = _handSm[sd2][tIdx];
				double[][] a2 = s.P;
				double conf2 = s.Conf;
				double w2 = s.W;
				// Without HandAvg, raw points are used only where this side was detected in this
				// frame; smoothing contributes only weight, HandPtsW times the frame's own
				// confidence W, times the window confidence Conf when HandConf is set.
				if (!_opt.HandAvg)
				{
					(string Side, double[][] Xyz3) hd2 = f.Hands.FirstOrDefault(((string Side, double[][] Xyz3) h) => h.Side == sd2);
					if (hd2.Xyz3 != null)
					{
						fr.Hands.Add((sd2, HandMp.Select(((string Mp, int I) q) => (q.Mp, hd2.Xyz3[q.I][0], hd2.Xyz3[q.I][1])).ToArray()));
						fr.HandW.Add(_opt.HandPtsW * w2 * (_opt.HandConf ? conf2 : 1.0));
					}
				}
				else if (a2 != null && !(conf2 <= 0.0) && (f.Hands.Any(((string Side, double[][]) h) => h.Side == sd2) || (!double.IsNaN(_opt.HandFill) && !(conf2 < _opt.HandFill))))
				{
					// With HandAvg, smoothed points are used if they exist and the window
					// confidence is positive, and either the side was detected or HandFill is set
					// and Conf reaches it, which fills frames without a detection; a2 is indexed
					// by HandMp position k, which is the same order SmoothHands stores.
					fr.Hands.Add((sd2, HandMp.Select(((string P, int I) m, int k) => (m.P, X: a2[k][0], Y: a2[k][1])).ToArray()));
					fr.HandW.Add(_opt.HandPtsW * conf2);
				}
			}
		}
		// dng is the pixel distance between pose points 15 and 16, and hpxv is the span from point
		// 0 to the midpoint of 27 and 28 times 1.12, so the thresholds are relative; for a 500 px
		// span, hpxv is 560 and a factor of 0.1 means closer than 56 px.
		bool merged = false;
		double wristDx = (img[15][0] - img[16][0]) * W;
		double wristDy = (img[15][1] - img[16][1]) * H;
		double dng = Math.Sqrt(wristDx * wristDx + wristDy * wristDy);
		double dnx = img[0][0] * W - (img[27][0] * W + img[28][0] * W) / 2.0;
		double dny = img[0][1] * H - (img[27][1] * H + img[28][1] * H) / 2.0;
		double hpxv = Math.Sqrt(dnx * dnx + dny * dny) * 1.12;
		if (!double.IsNaN(_opt.HandPriorMerged) && f.Hands.Count == 1)
		{
			merged = dng < _opt.HandPriorMerged * hpxv;
		}
		// With exactly one hand detected and 15 and 16 close, the undetected side is mirrored from
		// the detected one; this branch takes precedence over the fixed HandMirrorSide mirror.
		if (!double.IsNaN(_opt.HiddenHandMirror) && f.Hands.Count == 1 && dng < _opt.HiddenHandGap * hpxv)
		{
			string from = f.Hands[0].Name;
			fr.MirrorPair = ((from == "L") ? "R" : "L", from);
			fr.MirrorW = _opt.HiddenHandMirror;
		}
		else if (!double.IsNaN(_opt.HandMirror))
		{
			string side = _opt.HandMirrorSide;
			if (side != null)
			{
				fr.MirrorPair = (side, (side == "L") ? "R" : "L");
				fr.MirrorW = _opt.HandMirror;
			}
		}
		// HandPriorWristGap sets merged regardless of how many hands were detected, and merged
		// suppresses every hand direction prior for this frame.
		if (!double.IsNaN(_opt.HandPriorWristGap) && dng < _opt.HandPriorWristGap * hpxv)
		{
			merged = true;
		}
		if (!double.IsNaN(_opt.HandPrior) && !merged)
		{
			foreach (var (side2, _) in fr.Hands)
			{
				// The label check compares this side's pose point and the opposite one against raw
				// hand landmarks 15 and 16 by minimum squared distance; if the opposite point is
				// strictly closer, no prior is added for this hand.
				if (_opt.HandPriorLabelCheck)
				{
					double[][] raw = f.Hands.FirstOrDefault(((string Side, double[][] Xyz3) h) => h.Side == side2).Item2;
					if (raw != null)
					{
						int wIdx = ((side2 == "L") ? 15 : 16);
						int oIdx = ((side2 == "L") ? 16 : 15);
						double dOrig = WDist(wIdx);
						double dSwap = WDist(oIdx);
						double WDist(int m)
						{
							double dx15 = (img[m][0] - raw[15][0]) * W;
							double dy15 = (img[m][1] - raw[15][1]) * H;
							double dx16 = (img[m][0] - raw[16][0]) * W;
							double dy16 = (img[m][1] - raw[16][1]) * H;
							return Math.Min(dx15 * dx15 + dy15 * dy15, dx16 * dx16 + dy16 * dy16);
						}
						if (dSwap < dOrig)
						{
							continue;
						}
					}
				}
				// A null HandPriorSides means both sides; otherwise it is a substring test, so
				// "LR" admits both.
				string sides = _opt.HandPriorSides;
				if (sides == null || sides.Contains(side2))
				{
					(double[] W, double[] I)? pr = HandPriorDirs(side2, tIdx);
					if (pr.HasValue)
					{
						var (wrist, index) = pr.GetValueOrDefault();
						fr.HandPrior.Add((side2, wrist, index));
					}
				}
			}
		}
		// The prior frame is time times prior fps, rounded and clamped to the last prior frame;
		// for example, T = 2.04 s at 30 fps gives 61.2, so frame 61.
		int priorIdx = Math.Min((int)Math.Round(f.T * _prior.Fps), _prior.Frames.Count - 1);
		Dictionary<int, double[]> priorFrame = _prior.Frames[priorIdx];
		fr.Prior = new double[Segs.Length][];
		// Each segment prior is the unit vector from its start point to its end point, either of
		// which may be a two-point midpoint, with Y negated where PriorFlip marks this prior frame
		// and segment.
		for (int i = 0; i < Segs.Length; i++)
		{
			double[] a = SegPt(priorFrame, Segs[i].Item2);
			double[] b = SegPt(priorFrame, Segs[i].Item3);
			fr.Prior[i] = Unit(b[0] - a[0], b[1] - a[1], b[2] - a[2]);
			bool[][] flip = _opt.PriorFlip;
			if (flip != null && flip[priorIdx][i])
			{
				fr.Prior[i][1] = 0.0 - fr.Prior[i][1];
			}
		}
		double lenX = img[0][0] * W - (img[27][0] * W + img[28][0] * W) / 2.0;
		double lenY = img[0][1] * H - (img[27][1] * H + img[28][1] * H) / 2.0;
		fr.Hpx = Math.Sqrt(lenX * lenX + lenY * lenY) * 1.12;
		// For each side, a pair is recorded when that side has no hand detection and the other
		// side does, point bi is not at or above 0.7 visibility, oi is not below 0.8, and the two
		// lie within 8% of Hpx.
		if (_opt.BehindCm > 0.0)
		{
			(int, int, string, string)[] checks = new (int, int, string, string)[2]
			{
				(15, 16, "L", "R"),
				(16, 15, "R", "L")
			};
			double cmX;
			double cmY;
			double cmd;
			for (int j = 0; j < checks.Length; j++)
			{
				var (bi, oi, h1, h2) = checks[j];
				if (!f.Hands.Any(((string Side, double[][]) h) => h.Side == h1) && f.Hands.Any(((string Side, double[][]) h) => h.Side == h2) && !(vis[bi] >= 0.7) && !(vis[oi] < 0.8))
				{
					cmX = (img[bi][0] - img[oi][0]) * W;
					cmY = (img[bi][1] - img[oi][1]) * H;
					cmd = Math.Sqrt(cmX * cmX + cmY * cmY);
					if (cmd < 0.08 * fr.Hpx)
					{
						fr.Behind.Add((bi, oi));
					}
				}
			}
		}
		int[] af = _opt.ArmFront;
		if (af != null)
		{
			fr.ArmFront = af[tIdx];
		}
		VfContact c = _opt.Contact;
		if (c != null)
		{
			// Span membership is half-open, [A, B), so a frame exactly at B is outside.
			Func<(double A, double B), bool> pred = ((double A, double B) q) => _video.Frames[tIdx].T >= q.Item1 && _video.Frames[tIdx].T < q.Item2;
			string[] sides2 = new string[2] { "L", "R" };
			foreach (string sd3 in sides2)
			{
				var src = c.Spans[sd3];
				if (src.Any(pred))
				{
					fr.ContactArm.Add(sd3);
				}
			}
		}
		// In "arm" mode Contact is a new empty list; otherwise Contact and ContactArm are the same
		// list object.
		fr.Contact = ((c != null && c.Mode == "arm") ? new List<string>() : fr.ContactArm);
		return fr;
	}

	/// <summary>
	/// Rescales each hand axis-angle so its angle falls within [-π, π] while keeping the same
	/// rotation; for example, θ = 4 gives 4 − 2π·round(0.637) = −2.283, so the vector is scaled by
	/// −0.571 and points along the opposite axis.
	/// </summary>
	private void WrapHandRot(double[] x)
	{
		string[] sides = new string[2] { "L", "R" };
		foreach (string t in sides)
		{
			int o = _sl["hand_" + t].Item1;
			double th = Math.Sqrt(x[o] * x[o] + x[o + 1] * x[o + 1] + x[o + 2] * x[o + 2]);
			if (!(th <= Math.PI))
			{
				double wth = th - (Math.PI * 2.0) * Math.Round(th / (Math.PI * 2.0));
				double sc = wth / th;
				for (int j = o; j < o + 3; j++)
				{
					x[j] *= sc;
				}
			}
		}
	}

	/// <summary>
	/// Converts the hand axis-angle to a quaternion and splits it into swing and twist about
	/// _wristAxis[sd]: twist is 2·atan2(q·v, qw) wrapped to [-π, π], and Gap is the swing angle
	/// 2·acos(√(qw²+num²)); for a pure 0.6 rad turn about a unit v, this gives Gap 0 and Twist 0.6,
	/// while the degenerate case returns (π, 0).
	/// </summary>
	private (double Gap, double Twist) WristBendTwist(double[] x, string sd)
	{
		int o = _sl["hand_" + sd].Item1;
		double r0 = x[o];
		double r1 = x[o + 1];
		double r2 = x[o + 2];
		double th = Math.Sqrt(r0 * r0 + r1 * r1 + r2 * r2);
		double qw = 1.0;
		double qx = 0.0;
		double qy = 0.0;
		double qz = 0.0;
		if (th > 1E-12)
		{
			double s = VfDetMath.Sin(th / 2.0) / th;
			double c = VfDetMath.Cos(th / 2.0);
			double nx = r0 * s;
			double ny = r1 * s;
			qz = r2 * s;
			qy = ny;
			qx = nx;
			qw = c;
		}
		double[] v = _wristAxis[sd];
		double num = qx * v[0] + qy * v[1] + qz * v[2];
		double nn = Math.Sqrt(qw * qw + num * num);
		if (nn < 1E-12)
		{
			return (Gap: Math.PI, Twist: 0.0);
		}
		double tw = 2.0 * VfDetMath.Atan2(num, qw);
		if (tw > Math.PI)
		{
			tw -= Math.PI * 2.0;
		}
		if (tw < 0.0 - Math.PI)
		{
			tw += Math.PI * 2.0;
		}
		return (Gap: 2.0 * VfDetMath.Acos(Math.Min(1.0, nn)), Twist: tw);
	}

	/// <summary>
	/// On the first call this builds, per side and frame, the raw Dir(0, 9) and Dir(5, 17) pairs
	/// from 3D hand landmarks; it returns null if frame tIdx has no 3D hand, even when its
	/// neighbours have one.
	/// </summary>
	private (double[] Wrist, double[] Index)? HandPriorDirs(string sd, int tIdx)
	{
		if (_handPriorRaw == null)
		{
			_handPriorRaw = new string[2] { "L", "R" }.ToDictionary((string s) => s, (string s) => _video.Frames.Select(delegate(VfVideo.Frame f)
			{
				double[][] h = f.Hands3d.FirstOrDefault(((string Side, double[][] Xyz3) hh) => hh.Side == s).Item2;
				// Unit direction between two 3D hand landmarks.
				double[] Dir(int a, int b) => Unit(h[b][0] - h[a][0], h[b][1] - h[a][1], h[b][2] - h[a][2]);
				return (h != null) ? new ValueTuple<double[], double[]>?((Wrist: Dir(0, 9), Index: Dir(5, 17))) : null;
			}).ToArray());
		}
		(double[], double[])? raw = _handPriorRaw[sd][tIdx];
		if (!raw.HasValue)
		{
			return null;
		}
		var (wrist, index) = raw.GetValueOrDefault();
		double sig = _opt.HandPriorSigma;
		if (double.IsNaN(sig))
		{
			return (Wrist: wrist, Index: index);
		}
		double[] accW = new double[3];
		double[] accI = new double[3];
		// The window is ±ceil(3σ) frames, so σ = 1.5 gives ±5; frames without data are skipped,
		// and the Gaussian-weighted sums are normalised at the end.
		int half = (int)Math.Ceiling(3.0 * sig);
		for (int j = Math.Max(0, tIdx - half); j <= Math.Min(_handPriorRaw[sd].Length - 1, tIdx + half); j++)
		{
			(double[], double[])? d = _handPriorRaw[sd][j];
			if (d.HasValue)
			{
				var (dw, di) = d.GetValueOrDefault();
				double g = VfDetMath.Exp(-0.5 * ((j - tIdx) * (j - tIdx)) / (sig * sig));
				for (int i = 0; i < 3; i++)
				{
					accW[i] += g * dw[i];
					accI[i] += g * di[i];
				}
			}
		}
		return (Wrist: Unit(accW[0], accW[1], accW[2]), Index: Unit(accI[0], accI[1], accI[2]));
	}

	/// <summary>
	/// For each side this runs two passes: first, a per-frame confidence from how far the raw
	/// points lie from a uniformly weighted smooth, using the worst point in hpx units; second, a
	/// confidence-weighted smooth plus the window confidence.
	/// </summary>
	private Dictionary<string, (double[][] P, double Conf, double W)[]> SmoothHands()
	{
		int n = _video.Frames.Count;
		int W = _video.Width;
		int H = _video.Height;
		int nm = HandMp.Length;
		double sig = _opt.HandSigma;
		int R = (int)Math.Ceiling(3.0 * sig);
		double[] hpx = new double[n];
		for (int k = 0; k < n; k++)
		{
			double[][] im = _video.Frames[k].Image;
			double cx = im[0][0] * W - (im[27][0] * W + im[28][0] * W) / 2.0;
			double cy = im[0][1] * H - (im[27][1] * H + im[28][1] * H) / 2.0;
			hpx[k] = Math.Sqrt(cx * cx + cy * cy) * 1.12;
		}
		Func<double, double> w = (double d) => Math.Exp(-0.5 * d * d / (sig * sig));
		Dictionary<string, (double[][], double, double)[]> res = new Dictionary<string, (double[][], double, double)[]>();
		string[] sides = new string[2] { "L", "R" };
		foreach (string sd in sides)
		{
			double[][][] raw = new double[n][][];
			for (int i = 0; i < n; i++)
			{
				(string Side, double[][] Xyz3) hd = _video.Frames[i].Hands.FirstOrDefault(((string Side, double[][] Xyz3) h) => h.Side == sd);
				raw[i] = ((hd.Xyz3 != null) ? HandMp.Select(((string B, int I) q) => hd.Xyz3[q.I]).ToArray() : null);
			}
			double[] confW = Enumerable.Repeat(1.0, n).ToArray();
			double[] conf = new double[n];
			for (int i2 = 0; i2 < n; i2++)
			{
				if (raw[i2] == null)
				{
					continue;
				}
				// If some point gets no weight, the smooth is null and the frame keeps full
				// confidence 1.
				double[][] sm = ConvolveAt(i2, confW, smoothOut: false);
				if (sm == null)
				{
					conf[i2] = 1.0;
					continue;
				}
				double mr = 0.0;
				for (int u = 0; u < sm.Length; u++)
				{
					mr = Math.Max(mr, Math.Sqrt(VfDetMath.Pow(raw[i2][u][0] - sm[u][0], 2.0) + VfDetMath.Pow(raw[i2][u][1] - sm[u][1], 2.0)) / hpx[i2]);
				}
				// The knee mode keeps 1 up to HandTau and falls off as (τ/mr)² beyond it, while
				// the other mode is 1/(1+(mr/τ)²); with τ = 0.05 and mr = 0.1, these give 0.25 and
				// 0.2.
				conf[i2] = (_opt.HandKnee ? ((!(mr <= _opt.HandTau)) ? VfDetMath.Pow(_opt.HandTau / mr, 2.0) : 1.0) : (1.0 / (1.0 + VfDetMath.Pow(mr / _opt.HandTau, 2.0))));
			}
			(double[][], double, double)[] arr = new (double[][], double, double)[n];
			for (int l = 0; l < n; l++)
			{
				double sw = 0.0;
				double td = 0.0;
				for (int k2 = Math.Max(0, l - R); k2 <= Math.Min(n - 1, l + R); k2++)
				{
					// td sums the kernel over every frame in the window, while sw sums it only
					// over detected frames, so gaps lower Conf; W is the frame's own confidence.
					td += w(k2 - l);
					if (raw[k2] != null)
					{
						sw += w(k2 - l) * conf[k2];
					}
				}
				arr[l] = (ConvolveAt(l, conf, smoothOut: true), (td > 0.0) ? (sw / td) : 0.0, conf[l]);
			}
			res[sd] = arr;
			// Gaussian-in-time mean of each point, scaled by cw and, when frame tIdx has raw
			// points, also by a Gaussian of each neighbour's pixel distance from them (in hpx
			// units, with the squared x difference counted twice); returns null if any point ends
			// with zero total weight.
			double[][] ConvolveAt(int tIdx, double[] cw, bool smoothOut)
			{
				double[] o = new double[nm * 2];
				double[] ws = new double[nm];
				for (int j = Math.Max(0, tIdx - R); j <= Math.Min(n - 1, tIdx + R); j++)
				{
					if (raw[j] != null)
					{
						double wj = w(j - tIdx) * cw[j];
						for (int u = 0; u < nm; u++)
						{
							double rw = wj;
							if (raw[tIdx] != null)
							{
								double vx = 2.0 * VfDetMath.Pow(raw[j][u][0] - raw[tIdx][u][0], 2.0) + VfDetMath.Pow(raw[j][u][1] - raw[tIdx][u][1], 2.0);
								rw = wj * w(Math.Sqrt(vx) / hpx[tIdx]);
							}
							o[u * 2] += rw * raw[j][u][0];
							o[u * 2 + 1] += rw * raw[j][u][1];
							ws[u] += rw;
						}
					}
				}
				for (int u = 0; u < nm; u++)
				{
					if (!(ws[u] > 0.0))
					{
						return null;
					}
					o[u * 2] /= ws[u];
					o[u * 2 + 1] /= ws[u];
				}
				// Only in the confidence pass with HandStraight: for v from 0 to 4, point v and
				// point nm−5+v (with depth from raw frame tIdx) define a line; a step tt is fitted
				// from projections of the first five points, and the others among them are placed
				// at multiples of tt along it, so later passes see earlier moves.
				if (!smoothOut && _opt.HandStraight)
				{
					int i0 = nm - 5;
					for (int v = 0; v < 5; v++)
					{
						double bx = o[v * 2];
						double by = o[v * 2 + 1];
						double bz = raw[tIdx][v][2];
						double tx = o[(i0 + v) * 2] - bx;
						double ty = o[(i0 + v) * 2 + 1] - by;
						double tz = raw[tIdx][i0 + v][2] - bz;
						double len = VfMath.Norm3(tx, ty, tz);
						double dot = 0.0;
						for (int m = 0; m < 5; m++)
						{
							double mx = o[m * 2] - bx;
							double my = o[m * 2 + 1] - by;
							double mz = raw[tIdx][m][2] - bz;
							dot += (tx * mx + ty * my + tz * mz) / len * ((i0 + m - v) * len);
						}
						double tt = dot / (len * len);
						for (int m2 = 0; m2 < 5; m2++)
						{
							if (m2 != v && m2 != i0 + v)
							{
								o[m2 * 2] = bx + tt * tx * (m2 - v);
								o[m2 * 2 + 1] = by + tt * ty * (m2 - v);
							}
						}
					}
				}
				double[][] pts = new double[nm][];
				for (int u = 0; u < nm; u++)
				{
					pts[u] = new double[2] { o[u * 2], o[u * 2 + 1] };
				}
				return pts;
			}
		}
		return res;
	}

	/// <summary>
	/// A single index returns the stored array itself, while two indices return a new midpoint.
	/// </summary>
	private static double[] SegPt(Dictionary<int, double[]> P, int[] k)
	{
		if (k.Length == 1)
		{
			return P[k[0]];
		}
		double[] a = P[k[0]];
		double[] b = P[k[1]];
		return new double[3]
		{
			(a[0] + b[0]) / 2.0,
			(a[1] + b[1]) / 2.0,
			(a[2] + b[2]) / 2.0
		};
	}

	/// <summary>
	/// Vectors with a norm at or below 1e-12 are returned unnormalised instead of being divided.
	/// </summary>
	private static double[] Unit(double x, double y, double z)
	{
		double n = VfMath.Norm3(x, y, z);
		if (!(n > 1E-12))
		{
			return new double[3] { x, y, z };
		}
		return new double[3] { x / n, y / n, z / n };
	}

	/// <summary>
	/// Resets every bone to the identity rotation, then writes only the driven bones, so any bone
	/// not listed stays unrotated.
	/// </summary>
	private void Basis(double[] x, Work w)
	{
		void Rot(string bone, string v, double scale)
		{
			int off = _sl[v].Item1;
			VfMath.Rodrigues(x[off] * scale, x[off + 1] * scale, x[off + 2] * scale, w.Rb[_bi[bone]]);
		}
		for (int b = 0; b < _nb; b++)
		{
			VfMath.Rodrigues(0.0, 0.0, 0.0, w.Rb[b]);
		}
		Rot("Root", "root_r", 1.0);
		Rot("Spine2", "spine2", 1.0);
		// SpineTwistLow splits the spine rotation as Spine1 = 0.5r + 0.5(r·a1)a1 and Spine = 0.5r
		// − 0.5(r·a2)a2; with a1 = a2 = a as a unit axis and r = 0.4a, Spine1 gets 0.4a and Spine
		// gets nothing, so the twist goes entirely to Spine1.
		if (SpineTwistLow)
		{
			int o = _sl["spine"].Item1;
			double rx = x[o];
			double ry = x[o + 1];
			double rz = x[o + 2];
			double t1 = 0.5 * (rx * _spAx1[0] + ry * _spAx1[1] + rz * _spAx1[2]);
			double t2 = 0.5 * (rx * _spAx2[0] + ry * _spAx2[1] + rz * _spAx2[2]);
			VfMath.Rodrigues(0.5 * rx + t1 * _spAx1[0], 0.5 * ry + t1 * _spAx1[1], 0.5 * rz + t1 * _spAx1[2], w.Rb[_bi["Spine1"]]);
			VfMath.Rodrigues(0.5 * rx - t2 * _spAx2[0], 0.5 * ry - t2 * _spAx2[1], 0.5 * rz - t2 * _spAx2[2], w.Rb[_bi["Spine"]]);
		}
		else
		{
			Rot("Spine1", "spine", 0.5);
			Rot("Spine", "spine", 0.5);
		}
		Rot("Head1", "head", HeadSplit);
		Rot("Head", "head", 1.0 - HeadSplit);
		string[] sides = new string[2] { "L", "R" };
		foreach (string sd in sides)
		{
			Rot("Upper_arm_" + sd, "ua_" + sd, 1.0);
			// Elbows and knees each take a single angle about a fixed hinge axis, while the
			// clavicle's two parameters become the x and z axis-angle components.
			double[] hg = _hinge["Lower_arm_" + sd];
			double th = x[_sl["el_" + sd].Item1];
			VfMath.Rodrigues(hg[0] * th, hg[1] * th, hg[2] * th, w.Rb[_bi["Lower_arm_" + sd]]);
			Rot("Middle_bone1_" + sd, "hand_" + sd, 1.0);
			Rot("Thigh_" + sd, "th_" + sd, 1.0);
			hg = _hinge["Shin_" + sd];
			th = x[_sl["kn_" + sd].Item1];
			VfMath.Rodrigues(hg[0] * th, hg[1] * th, hg[2] * th, w.Rb[_bi["Shin_" + sd]]);
			Rot("Foot1_" + sd, "ft_" + sd, 1.0);
			if (ClavicleOn)
			{
				int o3 = _sl["cl_" + sd].Item1;
				VfMath.Rodrigues(x[o3], 0.0, x[o3 + 1], w.Rb[_bi[_opt.ClavicleBone + "_" + sd]]);
			}
		}
	}

	/// <summary>
	/// World matrix = parent world × _rel × local rotation, read from w.W[_parent[i]], so every
	/// parent must come before its children in bone order; the root instead uses root_t translation
	/// × _rest.
	/// </summary>
	private void Fk(double[] x, Work w)
	{
		Basis(x, w);
		int o = _sl["root_t"].Item1;
		for (int i = 0; i < _nb; i++)
		{
			VfMath.R4(w.Rb[i], w.Bm, 0.0, 0.0, 0.0);
			if (_parent[i] >= 0)
			{
				VfMath.Mul4(w.W[_parent[i]], _rel[i], w.Tmp);
				VfMath.Mul4(w.Tmp, w.Bm, w.W[i]);
			}
			else
			{
				// Translation goes into entries 3, 7 and 11, the last column of a row-major 4×4.
				double[] tr = VfMath.Identity4();
				tr[3] = x[o];
				tr[7] = x[o + 1];
				tr[11] = x[o + 2];
				VfMath.Mul4(tr, _rest[i], w.Tmp);
				VfMath.Mul4(w.Tmp, w.Bm, w.W[i]);
			}
		}
		foreach (var (dst, bone, xyz) in _pts)
		{
			VfMath.MulPoint(w.W[bone], xyz, w.Bp[dst]);
		}
	}

	/// <summary>
	/// Builds a torso frame with its origin at the midpoint of 23 and 24, up toward the midpoint of
	/// 11 and 12, lateral as 23−24 with its up part removed, and forward as lateral × up; s
	/// rescales so the measured up length equals TorsoLen, and t is clamped into the SecT range.
	/// </summary>
	private double TorsoGap(double[][] bp, int k)
	{
		VfContact cc = _opt.Contact;
		double[] ls = bp[23];
		double[] rs = bp[24];
		double[] lh = bp[11];
		double[] rh = bp[12];
		double ox = (ls[0] + rs[0]) / 2.0;
		double oy = (ls[1] + rs[1]) / 2.0;
		double oz = (ls[2] + rs[2]) / 2.0;
		double ux = (lh[0] + rh[0]) / 2.0 - ox;
		double uy = (lh[1] + rh[1]) / 2.0 - oy;
		double uz = (lh[2] + rh[2]) / 2.0 - oz;
		double sc = VfMath.Norm3(ux, uy, uz);
		ux /= sc;
		uy /= sc;
		uz /= sc;
		double txp = ls[0] - rs[0];
		double typ = ls[1] - rs[1];
		double tzp = ls[2] - rs[2];
		double d = txp * ux + typ * uy + tzp * uz;
		txp -= d * ux;
		typ -= d * uy;
		tzp -= d * uz;
		double e = VfMath.Norm3(txp, typ, tzp);
		txp /= e;
		typ /= e;
		tzp /= e;
		double fx = typ * uz - tzp * uy;
		double fy = tzp * ux - txp * uz;
		double fz = txp * uy - typ * ux;
		double pgx = bp[k][0] - ox;
		double pgy = bp[k][1] - oy;
		double pgz = bp[k][2] - oz;
		double s = cc.TorsoLen / sc;
		double lx = (txp * pgx + typ * pgy + tzp * pgz) * s;
		double ly = (fx * pgx + fy * pgy + fz * pgz) * s;
		double t = Math.Max((ux * pgx + uy * pgy + uz * pgz) * s / cc.TorsoLen, cc.SecT[0]);
		double[] secT = cc.SecT;
		double tc = Math.Min(t, secT[secT.Length - 1]);
		double xr = VfMath.Interp(tc, cc.SecT, ((lx > 0.0) ? cc.SecLeft : cc.SecRight));
		double yr = VfMath.Interp(tc, cc.SecT, ((ly > 0.0) ? cc.SecFront : cc.SecBack));
		// Approximate signed distance to the interpolated cross-section ellipse, positive outside
		// and negative inside; for example, lx = 0.1, ly = 0 and xr = 0.2 give rn = 0.5 and a gap
		// of 0.1·(1−2) = −0.1.
		double rn = Math.Sqrt(lx / xr * (lx / xr) + ly / yr * (ly / yr));
		if (!(rn > 1E-06))
		{
			return 0.0 - Math.Min(xr, yr);
		}
		return Math.Sqrt(lx * lx + ly * ly) * (1.0 - 1.0 / rn);
	}

	/// <summary>
	/// Same gap as TorsoGap, using precomputed axes, but it returns null outside the SecT range
	/// instead of clamping.
	/// </summary>
	private static double? TorsoGapAt(VfContact ct, in TorsoAxes a, double px, double py, double pz)
	{
		px -= a.Ox;
		py -= a.Oy;
		pz -= a.Oz;
		double xc = (a.Xx * px + a.Xy * py + a.Xz * pz) * a.Sc;
		double yc = (a.Yx * px + a.Yy * py + a.Yz * pz) * a.Sc;
		double t = (a.Ux * px + a.Uy * py + a.Uz * pz) * a.Sc / ct.TorsoLen;
		double[] sT = ct.SecT;
		if (t < sT[0] || t > sT[sT.Length - 1])
		{
			return null;
		}
		double r = VfMath.Interp(t, ct.SecT, (xc > 0.0) ? ct.SecLeft : ct.SecRight);
		double c = VfMath.Interp(t, ct.SecT, (yc > 0.0) ? ct.SecFront : ct.SecBack);
		double n = Math.Sqrt(xc / r * (xc / r) + yc / c * (yc / c));
		return (!(n > 1E-06)) ? (0.0 - Math.Min(r, c)) : (Math.Sqrt(xc * xc + yc * yc) * (1.0 - 1.0 / n));
	}

	private static void AddClear(List<double> r, VfContact ct, in TorsoAxes a, double m, double x, double y, double z)
	{
		double? g = TorsoGapAt(ct, in a, x, y, z);
		// The residual is zero when the point is clear by margin m or out of range, and otherwise
		// (g−m)/0.01; for example, g = 0.01 and m = 0.03 give −2.
		r.Add((g.HasValue ? Math.Min(0.0, g.GetValueOrDefault() - m) : 0.0) / 0.01);
	}

	private void ClearResiduals(double[][] bp, Work w, List<double> r)
	{
		VfContact ct = _opt.Contact ?? _opt.Torso;
		bool surf = !double.IsNaN(_opt.ClearSurfaceCm);
		// With ClearSurfaceCm the margin is ClearR[k] plus that amount in metres for each sample
		// index; otherwise it is a uniform ClearCm/100.
		Func<int, double> m = ((int k) => surf ? (ClearR[k] + _opt.ClearSurfaceCm / 100.0) : (_opt.ClearCm / 100.0));
		TorsoAxes a = new TorsoAxes(ct, bp);
		for (int side = 0; side < 2; side++)
		{
			double[] sh = bp[((side == 0) ? 11 : 12)];
			double[] el = bp[((side == 0) ? 13 : 14)];
			double[] wr = bp[((side == 0) ? 15 : 16)];
			// k runs through the upper-arm, forearm and hand samples and restarts for each side,
			// so both sides use the same ClearR entries and the residual count is fixed.
			int k = 0;
			foreach (double t in ClearUa)
			{
				AddClear(r, ct, in a, m(k++), sh[0] + (el[0] - sh[0]) * t, sh[1] + (el[1] - sh[1]) * t, sh[2] + (el[2] - sh[2]) * t);
			}
			foreach (double s in ClearFa)
			{
				AddClear(r, ct, in a, m(k++), el[0] + (wr[0] - el[0]) * s, el[1] + (wr[1] - el[1]) * s, el[2] + (wr[2] - el[2]) * s);
			}
			// Hand samples lie along column 1 of the mid bone's world matrix, starting at its
			// translation and scaled by _midLen.
			double[] hb = w.W[_midBone[side]];
			double ln = _midLen[side];
			foreach (double j in ClearHand)
			{
				AddClear(r, ct, in a, m(k++), hb[3] + hb[1] * ln * j, hb[7] + hb[5] * ln * j, hb[11] + hb[9] * ln * j);
			}
		}
	}
}
