/*
 * The presenter keys the app delegate offers as key commands: the keys PresenterInput.FromKey
 * turns into Next (right, down, page down, space, return) or Previous (left, up, page up,
 * backspace) are sent to the delegate's evsaliaPresenterNext: / evsaliaPresenterPrevious:
 * selectors, ahead of the system's own use of those keys, and raised as presenter commands.
 */
using Foundation;
using NorroRia.Media;
using ObjCRuntime;
using UIKit;

namespace NorroRia;

/// <summary>発表の送り／戻しのキー（AppDelegate の KeyCommands）。</summary>
internal static class ApplePresenterKeys
{
    static UIKeyCommand[]? _commands;

    public static UIKeyCommand[] Commands => _commands ??= Make();

    static UIKeyCommand[] Make()
    {
        var next = new Selector("evsaliaPresenterNext:");
        var previous = new Selector("evsaliaPresenterPrevious:");
        var list = new[]
        {
            (UIKeyCommand.RightArrow, next), (UIKeyCommand.DownArrow, next), (UIKeyCommand.PageDown, next),
            (new NSString(" "), next), (new NSString("\r"), next),
            (UIKeyCommand.LeftArrow, previous), (UIKeyCommand.UpArrow, previous), (UIKeyCommand.PageUp, previous),
            (new NSString("\b"), previous),
        };
        var commands = new UIKeyCommand[list.Length];
        for (int i = 0; i < list.Length; i++)
        {
            commands[i] = UIKeyCommand.Create(list[i].Item1, 0, list[i].Item2);
            // 矢印やスペースを OS のフォーカス移動より先に受ける
            commands[i].WantsPriorityOverSystemBehavior = true;
        }
        return commands;
    }

    public static void Next() => PresenterInput.Raise(PresenterInput.Command.Next, "key");

    public static void Previous() => PresenterInput.Raise(PresenterInput.Command.Previous, "key");
}
