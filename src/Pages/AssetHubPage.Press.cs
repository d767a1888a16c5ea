/*
 * Lets the asset page's views, built in code, be adjusted inside the expression that makes them:
 * Press runs the given setter on the view and hands the same view back, and Id does so with the
 * view's AutomationId.
 */
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

internal static class ViewPress
{
    /// <summary>set を当てて、同じ物を返す。</summary>
    internal static T Press<T>(this T view, Action<T> set) where T : View
    {
        set(view);
        return view;
    }

    /// <summary>AutomationId を id にして、同じ物を返す。</summary>
    internal static T Id<T>(this T view, string id) where T : View => view.Press(v => v.AutomationId = id);
}
