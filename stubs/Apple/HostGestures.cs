/*
 * Stands in for a person's touches on the page the window shows (the "tap ID", "tap ID X,Y",
 * "drag ID X1,Y1 X2,Y2" and "set ID VALUE" input lines). A control is found among the shown
 * page's visible views by its automation id,
 * else by the text it shows (a button's or label's text, a radio button's content, an entry's
 * text or placeholder, a picker's chosen item or title; case aside); a disabled one takes no
 * touch. A tap lands on the middle of that view, where the topmost view that takes a tap there
 * (the view itself first) takes it: a button is pressed (Pressed, Released, Clicked), a radio
 * button checked, a switch or check box toggled, and a view with single-tap gesture recognizers
 * fires them; where no such view is laid out there, the view's nearest ancestor with tap gesture
 * recognizers takes it. "tap ID X,Y" taps that view at the point X,Y of its own bounds, and its tap
 * gesture recognizers read that position. "drag ID X1,Y1 X2,Y2" moves one finger over that view
 * from one point of its own bounds to the other, through the UIKit gesture recognizers the app put
 * on its platform view or the views above it (see Drag). Views that are input transparent (or
 * inside a cascading one) take no touch. A set drags a slider to VALUE (DragStarted, ValueChanged,
 * DragCompleted), sets a stepper's value, types VALUE into an entry or editor in place of its
 * text (focused, text changed, completed as by the return key or the end of editing, unfocused;
 * cut to its maximum length), or picks the item of that text in a picker. An item of a collection
 * view is tapped by what its cell shows (see TapItem).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using CoreGraphics;
using Foundation;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using UIKit;

namespace Microsoft.Maui;

static class HostGestures
{
    /// <summary>Taps the first shown control of that automation id (else text) that takes a tap.</summary>
    public static void Tap(Page? page, string id)
    {
        if (page is null) return;
        var shown = Shown(page);
        foreach (var e in Find(shown, id))
            if (TapAt(e, page, shown)) return;
        if (TapItem(shown, id)) return;
        Console.WriteLine($"[Host] tap {id}: no enabled control of that automation id or text is shown");
    }

    /// <summary>Taps the first shown view of that automation id (else text) at the point in its own coordinates: its tap gesture recognizers read that position.</summary>
    public static void TapPoint(Page? page, string id, Point at)
    {
        if (page is null) return;
        foreach (var e in Find(Shown(page), id))
        {
            if (e is not View view || !Takes(e, page) || Bounds(e, page) is not { } b) continue;
            // The position relative to another element, or to the page when none is given.
            Point? Position(IElement? to) => to is VisualElement v && Bounds(v, page) is { } r
                ? new Point(b.X + at.X - r.X, b.Y + at.Y - r.Y) : new Point(b.X + at.X, b.Y + at.Y);
            if (Tapped(view, Position)) return;
        }
        Console.WriteLine($"[Host] tap {id} {at.X},{at.Y}: no shown view of that automation id or text takes a tap there");
    }

    /// <summary>The steps a drag's touch moves in, after it lands and before it lifts.</summary>
    const int DragSteps = 8;

    /// <summary>
    /// Drags one finger over the first shown view of that automation id (else text) from one point of its own bounds
    /// to the other: the touch lands on the deepest touchable platform view there (the view's own, else one inside it),
    /// moves in even steps and lifts, each phase given to the gesture recognizers of that platform view and of every
    /// view above it, as UIKit gives a touch; they are reset once it lifts.
    /// </summary>
    public static void Drag(Page? page, string id, Point from, Point to)
    {
        if (page is null) return;
        foreach (var e in Find(Shown(page), id))
        {
            if (!Takes(e, page) || e.Handler?.PlatformView is not UIView view || view.HitTest(new CGPoint(from.X, from.Y), null) is not { } hit) continue;
            var recognizers = new List<UIGestureRecognizer>();
            for (var v = hit; v != null; v = v.Superview) recognizers.AddRange(v.GestureRecognizers ?? []);
            if (recognizers.Count == 0) continue;
            var touch = new UITouch(hit, view.ConvertPointToView(new CGPoint(from.X, from.Y), hit));
            var evt = new UIEvent();
            foreach (var r in recognizers) r.TouchesBegan(new NSSet(touch), evt);
            for (int i = 1; i <= DragSteps; i++)
            {
                double f = (double)i / DragSteps;
                touch.Location = view.ConvertPointToView(new CGPoint(from.X + (to.X - from.X) * f, from.Y + (to.Y - from.Y) * f), hit);
                foreach (var r in recognizers) r.TouchesMoved(new NSSet(touch), evt);
            }
            foreach (var r in recognizers) r.TouchesEnded(new NSSet(touch), evt);
            foreach (var r in recognizers) r.Reset();
            return;
        }
        Console.WriteLine($"[Host] drag {id} {from.X},{from.Y} {to.X},{to.Y}: no shown view of that automation id or text takes a touch there");
    }

    /// <summary>Gives the first shown slider, stepper, entry, editor or picker of that automation id (else text) the value.</summary>
    public static void Set(Page? page, string id, string value)
    {
        if (page is null) return;
        var e = Find(Shown(page), id).FirstOrDefault(v => v is Slider or Stepper or Picker || v is InputView { IsReadOnly: false } and (Entry or Editor));
        if (e is null)
        {
            Console.WriteLine($"[Host] set {id}: no enabled slider, stepper, entry, editor or picker of that automation id or text is shown");
            return;
        }
        if (!SetOn(e, value)) Console.WriteLine($"[Host] set {id}: {value} is no value of that {e.GetType().Name}");
    }

    /// <summary>Taps the middle of e: the topmost view there that takes a tap, else e's nearest ancestor with tap gesture recognizers.</summary>
    static bool TapAt(VisualElement e, Page page, List<VisualElement> shown)
    {
        if (Takes(e, page) && TapOn(e)) return true;
        if (Bounds(e, page) is { } b)
        {
            var at = b.Center;
            for (int i = shown.Count - 1; i >= 0; i--)
                if (!ReferenceEquals(shown[i], e) && Takes(shown[i], page) && Bounds(shown[i], page) is { } r && r.Contains(at) && TapOn(shown[i]))
                    return true;
        }
        for (Element? at = e.Parent; at is View view && !ReferenceEquals(at, page); at = at.Parent)
            if (Takes(view, page) && Tapped(view)) return true;
        return false;
    }

    /// <summary>
    /// Taps the first item of a shown collection view whose cell (made from the item template
    /// with the item as its binding context, as the platform's cell is) shows that automation id
    /// or text: a selectable view selects it (a multiple selection toggles it), another fires the
    /// cell's nearest tap gesture recognizers.
    /// </summary>
    static bool TapItem(List<VisualElement> shown, string id)
    {
        foreach (var items in shown.OfType<ItemsView>())
            foreach (var item in items.ItemsSource?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                var template = items.ItemTemplate is DataTemplateSelector selector ? selector.SelectTemplate(item, items) : items.ItemTemplate;
                var cell = template?.CreateContent() as View ?? new Label { Text = item?.ToString() };
                cell.BindingContext = item;
                var views = cell.GetVisualTreeDescendants().OfType<VisualElement>().Prepend(cell).ToList();
                var hit = views.FirstOrDefault(v => v.AutomationId == id) ?? views.FirstOrDefault(v => ShownText(v) is { } text && Same(text, id));
                if (hit is null) continue;
                switch (items)
                {
                    case SelectableItemsView { SelectionMode: SelectionMode.Multiple } many:
                        if (!many.SelectedItems.Remove(item)) many.SelectedItems.Add(item);
                        return true;
                    case SelectableItemsView { SelectionMode: SelectionMode.Single } one:
                        one.SelectedItem = item;
                        return true;
                }
                for (Element? at = hit; at is View v; at = at.Parent)
                    if (Tapped(v)) return true;
            }
        return false;
    }

    /// <summary>The view's laid-out rectangle in the page (null when it has no size yet).</summary>
    static Rect? Bounds(VisualElement v, Page page)
    {
        if (v.Width <= 0 || v.Height <= 0) return null;
        double x = 0, y = 0;
        for (Element? at = v; at is VisualElement ve && !ReferenceEquals(at, page); at = at.Parent)
        {
            x += ve.Frame.X;
            y += ve.Frame.Y;
        }
        return new Rect(x, y, v.Width, v.Height);
    }

    /// <summary>False for a view that is input transparent, or inside a layout that is and cascades it.</summary>
    static bool Takes(VisualElement v, Page page)
    {
        if (v.InputTransparent) return false;
        for (Element? at = v.Parent; at != null && !ReferenceEquals(at, page); at = at.Parent)
            if (at is Layout { InputTransparent: true, CascadeInputTransparent: true }) return false;
        return true;
    }

    /// <summary>What a tap on this very view does: false when it takes no tap.</summary>
    static bool TapOn(VisualElement e)
    {
        switch (e)
        {
            case IButton b:
                b.Pressed();
                b.Released();
                b.Clicked();
                return true;
            case RadioButton r:
                r.IsChecked = true;
                return true;
            case Switch s:
                s.IsToggled = !s.IsToggled;
                return true;
            case CheckBox c:
                c.IsChecked = !c.IsChecked;
                return true;
        }
        return e is View view && Tapped(view);
    }

    /// <summary>Fires the view's single-tap gesture recognizers; false when it has none.</summary>
    static bool Tapped(View view, Func<IElement?, Point?>? position = null)
    {
        var taps = view.GestureRecognizers.OfType<TapGestureRecognizer>()
            .Where(t => t.NumberOfTapsRequired == 1 && t.Buttons.HasFlag(ButtonsMask.Primary)).ToList();
        foreach (var t in taps) SendTapped.Invoke(t, new object?[] { view, position });
        return taps.Count > 0;
    }

    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

    static bool SetOn(VisualElement e, string value)
    {
        switch (e)
        {
            case Slider s when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v):
                ((ISlider)s).DragStarted();
                s.Value = v;
                ((ISlider)s).DragCompleted();
                return true;
            case Stepper s when double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v):
                s.Value = v;
                return true;
            case Picker p:
                var index = p.Items.ToList().FindIndex(i => Same(i, value));
                if (index < 0) return false;
                ((IView)p).IsFocused = true;
                p.SelectedIndex = index;
                ((IView)p).IsFocused = false;
                return true;
            case InputView input and (Entry or Editor):
                ((IView)input).IsFocused = true;
                input.Text = input.MaxLength >= 0 && value.Length > input.MaxLength ? value[..input.MaxLength] : value;
                if (input is Entry entry) entry.SendCompleted();
                else ((Editor)input).SendCompleted();
                ((IView)input).IsFocused = false;
                return true;
        }
        return false;
    }

    /// <summary>The page's visible, enabled views in the page's order (a later one lies above an earlier one).</summary>
    static List<VisualElement> Shown(Page page)
        => page.GetVisualTreeDescendants().OfType<VisualElement>().Where(v => Shown(v, page)).ToList();

    /// <summary>The shown views of that automation id, else those showing that text.</summary>
    static List<VisualElement> Find(List<VisualElement> shown, string id)
    {
        var byId = shown.Where(v => v.AutomationId == id).ToList();
        return byId.Count > 0 ? byId : shown.Where(v => ShownText(v) is { } text && Same(text, id)).ToList();
    }

    static bool Same(string? a, string b) => a != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Visible and enabled, as are its ancestors up to the page.</summary>
    static bool Shown(VisualElement v, Page page)
    {
        for (Element? at = v; at != null; at = at.Parent)
        {
            if (at is VisualElement { IsVisible: false } or VisualElement { IsEnabled: false }) return false;
            if (ReferenceEquals(at, page)) return true;
        }
        return true;
    }

    static string? ShownText(VisualElement v) => v switch
    {
        Button b => b.Text,
        Label l => l.FormattedText?.ToString() ?? l.Text,
        RadioButton r => r.ContentAsString(),
        InputView i when !string.IsNullOrEmpty(i.Text) => i.Text,
        InputView i => i.Placeholder,
        Picker p => p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : p.Title,
        _ => null,
    };
}
