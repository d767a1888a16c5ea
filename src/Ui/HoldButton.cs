/*
 * A press-and-hold confirm control. A transparent button on top of a fill bar and a label receives
 * the press, and its Pressed and Released events drive Down and Up. While the button is held, a
 * dispatcher timer grows the bar from the stopwatch time. Reaching HoldSeconds calls Fire once,
 * which raises Completed and disables the control until Reset. An early release shrinks the bar
 * back and raises TooShort with the seconds held.
 */
using System.Diagnostics;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;

namespace NorroRia.Ui;

public sealed class HoldButton : ContentView
{
    private readonly BoxView _fill;
    private readonly Label _label;
    private readonly Button _hit;
    private readonly Border _frame;
    private readonly Stopwatch _sw = new();
    private IDispatcherTimer _timer;
    /// <summary>
    /// _down is true while a hold is in progress. _fired stays true from completion until Reset.
    /// </summary>
    private bool _down, _fired;
    private string _text = "";
    private string _holdingText = "";
    public double HoldSeconds { get; set; } = 2.0;
    public Action<string> Log;

    public event EventHandler Completed;
    public event EventHandler<double> TooShort;

    public HoldButton()
    {
        var c = Theme.Danger;
        _fill = new BoxView
        {
            Color = c.WithAlpha(0.55f),
            HorizontalOptions = LayoutOptions.Start,
            WidthRequest = 0,
            InputTransparent = true
        };
        _label = new Label
        {
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            TextColor = c,
            InputTransparent = true,
            Padding = new Thickness(8, 4)
        };
        _hit = new Button
        {
            BackgroundColor = Colors.Transparent,
            BorderWidth = 0,
            Text = "",
            Padding = 0,
            MinimumHeightRequest = 48
        };
        _hit.Pressed += (_, _) => Down();
        _hit.Released += (_, _) => Up();
        var g = new Grid { MinimumHeightRequest = 48 };
        // The grid layers its children in the order added, so _hit sits on top. The fill and label
        // are input-transparent, so every press reaches the button.
        g.Add(_fill); g.Add(_label); g.Add(_hit);
        _frame = new Border
        {
            Stroke = c,
            StrokeThickness = 2,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Content = g,
            Padding = 0
        };
        Content = _frame;
    }

    public void SetTexts(string text, string holding)
    {
        _text = text; _holdingText = holding;
        // During a hold the label keeps the holding text, and the new normal text appears on
        // release.
        if (!_down) _label.Text = text;
        SemanticProperties.SetDescription(_hit, text);
    }

    public async Task SimulateHoldAsync(double seconds)
    {
        Down();
        await Task.Delay(TimeSpan.FromSeconds(seconds));
        // Up is called only if the hold is still active. If Down was ignored, or the hold already
        // fired and ended, there is nothing to release.
        if (_down) Up();
    }

    public void PressExternal() => Down();
    public void ReleaseExternal() => Up();

    public void Reset()
    {
        _down = false; _fired = false; _sw.Reset();
        _timer?.Stop();
        _fill.WidthRequest = 0;
        _label.Text = _text;
        // Reset is the only way to re-enable the control after Fire has disabled it.
        IsEnabled = true;
    }

    private void Down()
    {
        // Repeated presses, presses after completion and presses while disabled do nothing.
        if (_down || _fired || !IsEnabled) return;
        _down = true;
        this.AbortAnimation("holdback");
        _sw.Restart();
        _label.Text = _holdingText;
        Log?.Invoke("押した");
        // One timer is created on the first press and reused for every later hold.
        _timer ??= MakeTimer();
        _timer.Start();
    }

    private void Up()
    {
        if (!_down) return;
        // _down is cleared before the _fired check, so a release after completion still ends the
        // hold without doing anything else.
        _down = false;
        var held = _sw.Elapsed.TotalSeconds;
        if (_fired) return;
        _timer?.Stop();
        // The hold can reach HoldSeconds between two 30 ms ticks. This check still completes it if
        // the release comes before the next tick.
        if (held >= HoldSeconds)
        {
            Log?.Invoke($"離した（{held:0.00} 秒）＝届いた扱い");
            Fire(held);
        }
        else
        {
            Log?.Invoke($"離した（{held:0.00} 秒）");
            _label.Text = _text;
            // Any running shrink is stopped first, so a second short hold restarts the animation
            // from the current width.
            this.AbortAnimation("holdback");
            var from = _fill.WidthRequest;
            this.Animate("holdback", v => _fill.WidthRequest = from * (1 - v), 16, 200);
            TooShort?.Invoke(this, held);
        }
    }

    private IDispatcherTimer MakeTimer()
    {
        var t = Dispatcher.CreateTimer();
        t.Interval = TimeSpan.FromMilliseconds(30);
        t.Tick += (_, _) =>
        {
            if (!_down || _fired) { t.Stop(); return; }
            // Progress is the held time divided by HoldSeconds, capped at 1. For example, with 0.5
            // s held and HoldSeconds 2, p is 0.25, so a frame 204 wide gives a fill of (204 − 4) ×
            // 0.25 = 50.
            var p = Math.Min(1.0, _sw.Elapsed.TotalSeconds / HoldSeconds);
            // Subtracting 4 keeps the fill inside the 2-unit stroke on each side.
            _fill.WidthRequest = Math.Max(0, _frame.Width - 4) * p;
            if (p >= 1.0) { t.Stop(); Fire(_sw.Elapsed.TotalSeconds); }
        };
        return t;
    }

    private void Fire(double held)
    {
        if (_fired) return;
        _fired = true;
        _fill.WidthRequest = Math.Max(0, _frame.Width - 4);
        _label.Text = _holdingText;
        Log?.Invoke($"届いた（{held:0.00} 秒）");
        // Vibration only happens on phones, and any failure is swallowed so that Completed is
        // still raised.
        try { if (DeviceInfo.Idiom == DeviceIdiom.Phone) HapticFeedback.Default.Perform(HapticFeedbackType.LongPress); } catch { }
        IsEnabled = false;
        Completed?.Invoke(this, EventArgs.Empty);
    }
}
