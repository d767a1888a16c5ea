/*
 * Claims a web-browsing user activity whose page URL IsForUs accepts and passes it to the demo
 * page's handler, tagged with when; any other activity returns false.
 */
namespace NorroRia.Presentation;

internal static class PresLinkApple
{
    public static bool TakeUserActivity(Foundation.NSUserActivity activity, string @when)
    {
        if (activity?.ActivityType != Foundation.NSUserActivityType.BrowsingWeb.ToString())
            return false;
        var url = activity.WebPageUrl?.AbsoluteString;
        if (url == null || !PresLink.IsForUs(url)) return false;
        NorroRia.Pages.DemoPage.HandleIncomingLink(url, "universal " + @when);
        return true;
    }
}
