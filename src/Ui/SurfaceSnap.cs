namespace NorroRia.Ui;

public static class SurfaceSnap
{
	public static void Attach(View surface, string name, Action<string>? log = null)
	{
	}
}

/// <summary>
/// 面の上の指（連続した Touch の流れ）を訳す受付け。1 本の指の動きは歩く（<see cref="Dragged"/>）、
/// 2 本の指の間の長さの変化は広げる・寄せる（<see cref="Pinched"/>）として送る。
/// </summary>
public sealed class SurfaceTouch
{
	public enum Phase { Down, Move, Up, Cancel }

	/// <summary>
	/// この長さ（画素）未満の指の動きは歩きとみなさない。
	/// </summary>
	public const double Slop = 6;

	private readonly Dictionary<long, Point> _points = new();
	private Point _start, _last;
	private bool _single, _moved, _pinched;
	private double _pinchDistance;

	/// <summary>Feed が読んだ指の数。</summary>
	public int FedCount { get; private set; }

	/// <summary>1 本目の指が着地した：始端（画素）。</summary>
	public event Action<Point>? Began;
	/// <summary>指が動いている：今の位置と移りの量（画素）。</summary>
	public event Action<Point, Point>? Dragged;
	/// <summary>指が離れた：位置と、動かずに終わった着地（タップ）だったか。</summary>
	public event Action<Point, bool>? Ended;
	public event Action? Cancelled;
	/// <summary>2 本の指の間の長さの変化の比。</summary>
	public event Action<double>? Pinched;
	/// <summary>スクロールの移りの量。</summary>
	public event Action<double>? Wheel;

	/// <summary>
	/// 面に触れた指を 1 つ送る（id は指ごとに一意）。
	/// </summary>
	public void Feed(long id, Phase phase, Point p)
	{
		FedCount++;
		switch (phase)
		{
			case Phase.Down:
				_points[id] = p;
				if (_points.Count == 1)
				{
					_single = true; _moved = false; _pinched = false;
					_start = _last = p;
					Began?.Invoke(p);
				}
				else if (_points.Count == 2)
				{
					if (_single)
					{
						// 1 本指として始めた流れは取り消す。
						_single = false;
						Cancelled?.Invoke();
					}
					_pinched = true; _pinchDistance = PairDistance();
				}
				break;
			case Phase.Move:
				if (!_points.ContainsKey(id)) break;
				_points[id] = p;
				if (_single && _points.Count == 1)
				{
					if (!_moved && Distance(p, _start) < Slop) break; // ジッタ
					_moved = true;
					var d = new Point(p.X - _last.X, p.Y - _last.Y);
					_last = p;
					Dragged?.Invoke(p, d);
				}
				else if (_points.Count >= 2)
				{
					var d = PairDistance();
					if (_pinchDistance > 1 && d > 1)
					{
						Pinched?.Invoke(d / _pinchDistance);
						_pinchDistance = d;
					}
				}
				break;
			case Phase.Up:
			case Phase.Cancel:
				if (!_points.Remove(id)) break;
				if (_single && _points.Count == 0)
				{
					_single = false;
					if (phase == Phase.Cancel) Cancelled?.Invoke();
					else Ended?.Invoke(p, !_moved && !_pinched);
				}
				else if (_points.Count >= 2)
				{
					_pinchDistance = PairDistance();
				}
				break;
		}
	}

	/// <summary>
	/// スクロールの移りを送る（ごく小さい移りは捨てる）。
	/// </summary>
	public void FeedWheel(double delta)
	{
		if (Math.Abs(delta) > 0.01) Wheel?.Invoke(delta);
	}

	/// <summary>
	/// 広げる・寄せるの倍率を直に送る（1 にごく近い倍率は捨てる）。
	/// </summary>
	public void FeedPinch(double factor)
	{
		if (factor > 0 && Math.Abs(factor - 1) > 0.0001) Pinched?.Invoke(factor);
	}

	/// <summary>
	/// 指の状態を戻す（1 本指の流れの途中なら取り消しを送る）。
	/// </summary>
	public void Reset()
	{
		if (_single) Cancelled?.Invoke();
		_points.Clear();
		_single = false; _moved = false; _pinched = false;
	}

	private double PairDistance()
	{
		if (_points.Count < 2) return 0;
		using var it = _points.Values.GetEnumerator();
		it.MoveNext(); var a = it.Current;
		it.MoveNext(); var b = it.Current;
		return Distance(a, b);
	}

	private static double Distance(Point a, Point b)
		=> Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

	// ── 受付け ─────────────────────────────────────────────────────

#if IOS || MACCATALYST
	internal sealed class TouchTracker : UIKit.UIGestureRecognizer
	{
		public SurfaceTouch Owner { get; }
		private readonly UIKit.UIView _view;

		public TouchTracker(SurfaceTouch owner, UIKit.UIView view)
		{
			Owner = owner;
			_view = view;
			CancelsTouchesInView = false;
			DelaysTouchesBegan = false;
			DelaysTouchesEnded = false;
			ShouldRecognizeSimultaneously = (_, _) => true;
		}

		private void Send(Foundation.NSSet touches, Phase phase)
		{
			foreach (UIKit.UITouch t in touches)
			{
				var l = t.LocationInView(_view);
				Owner.Feed((long)t.Handle, phase, new Point(l.X, l.Y));
			}
		}

		public override void TouchesBegan(Foundation.NSSet touches, UIKit.UIEvent evt)
		{
			base.TouchesBegan(touches, evt);
			Send(touches, Phase.Down);
			if (State == UIKit.UIGestureRecognizerState.Possible) State = UIKit.UIGestureRecognizerState.Began;
		}
		public override void TouchesMoved(Foundation.NSSet touches, UIKit.UIEvent evt)
		{
			base.TouchesMoved(touches, evt);
			Send(touches, Phase.Move);
			State = UIKit.UIGestureRecognizerState.Changed;
		}
		public override void TouchesEnded(Foundation.NSSet touches, UIKit.UIEvent evt)
		{
			base.TouchesEnded(touches, evt);
			Send(touches, Phase.Up);
			if (Owner._points.Count == 0) State = UIKit.UIGestureRecognizerState.Ended;
		}
		public override void TouchesCancelled(Foundation.NSSet touches, UIKit.UIEvent evt)
		{
			base.TouchesCancelled(touches, evt);
			Send(touches, Phase.Cancel);
			if (Owner._points.Count == 0) State = UIKit.UIGestureRecognizerState.Cancelled;
		}
		public override void Reset() { base.Reset(); }
	}
#endif

	/// <summary>
	/// 面のネイティブの view へ指の受け手を付ける（同じ受付けは一度だけ）。
	/// Handler がまだなければ、付いたときに付ける。
	/// </summary>
	public void Attach(View surface)
	{
		if (surface.Handler is null)
		{
			surface.HandlerChanged += (_, _) => AttachNative();
			return;
		}
		AttachNative();

		void AttachNative()
		{
#if IOS || MACCATALYST
			var nv = surface.Handler?.PlatformView;
			if (nv is not UIKit.UIView v) return;
			if ((v.GestureRecognizers?.OfType<TouchTracker>().Any(t => t.Owner == this)) == true) return;
			v.UserInteractionEnabled = true;
			v.MultipleTouchEnabled = true;
			v.AddGestureRecognizer(new TouchTracker(this, v));
			var pinch = new UIKit.UIPinchGestureRecognizer();
			// 比尺は Began で 1 に戻し、その後は前回からの倍率を送る。
			double last = 1;
			pinch.AddTarget(() =>
			{
				if (pinch.State == UIKit.UIGestureRecognizerState.Began) last = 1;
				if (pinch.State is UIKit.UIGestureRecognizerState.Began or UIKit.UIGestureRecognizerState.Changed)
				{
					double s = pinch.Scale;
					if (last > 0) FeedPinch(s / last);
					last = s;
				}
			});
			pinch.ShouldRecognizeSimultaneously = (_, _) => true;
			v.AddGestureRecognizer(pinch);
			// 机：UIPanGestureRecognizer（指でなくスクロールの移りだけを縦の移りとして受ける）。
			var wheel = new UIKit.UIPanGestureRecognizer { AllowedScrollTypesMask = UIKit.UIScrollTypeMask.Discrete | UIKit.UIScrollTypeMask.Continuous, MaximumNumberOfTouches = 0 };
			double lastY = 0;
			wheel.AddTarget(() =>
			{
				if (wheel.State == UIKit.UIGestureRecognizerState.Began) lastY = 0;
				if (wheel.State is UIKit.UIGestureRecognizerState.Began or UIKit.UIGestureRecognizerState.Changed)
				{
					double y = wheel.TranslationInView(v).Y;
					FeedWheel(y - lastY);
					lastY = y;
				}
			});
			wheel.ShouldRecognizeSimultaneously = (_, _) => true;
			v.AddGestureRecognizer(wheel);
			Console.WriteLine("[SurfaceTouch] 面に指の受け手を付けた");
#endif
		}
	}
}
