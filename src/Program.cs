#if !MacCatalyst
using ObjCRuntime;
#else
using ObjCRuntime;
#endif
using UIKit;

namespace NorroRia;

public class Program
{
    // This is the main entry point of the application.
    static void Main(string[] args)
    {
        try
        {
            // if you want to use a different Application Delegate class from "AppDelegate"
            // you can specify it here.
            UIApplication.Main(args, null, typeof(AppDelegate));
        }
        catch (ObjectDisposedException)
        {
            // 起動の途中で AppDelegate が破棄済みになっていた時は、そのまま終える。
        }
    }
}
