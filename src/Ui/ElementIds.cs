/*
 * Lets views built in code take their AutomationId inside the initialiser chain, so a field can be
 * declared, styled and named in one expression.
 */
using Microsoft.Maui.Controls;

namespace NorroRia.Ui;

public static class ElementIds
{
    /// <summary>AutomationId を付けて、同じものを返す。</summary>
    public static T Id<T>(this T element, string automationId) where T : Element
    {
        element.AutomationId = automationId;
        return element;
    }
}
