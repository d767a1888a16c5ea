/*
 * Stands in for UIKit's alert controllers behind MAUI's DisplayAlert, DisplayActionSheet and
 * DisplayPrompt: the host's services answer MAUI's alert delegate keys. Each dialog is logged and
 * answered at once with the next answer queued by an "answer TEXT" input line: a prompt returns
 * TEXT (cut to its maximum length), an action sheet the button of that text, an alert true for
 * its accept button's text and false for its cancel button's. Without a queued answer that fits,
 * the dialog is dismissed as when no one is there to press a button (an alert with a cancel
 * button answers false, one with only its accept button true; an action sheet answers its cancel
 * button; a prompt answers null, as when cancelled).
 * The views' animations run on one animation manager whose frames tick on the main loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace Microsoft.Maui;

/// <summary>The app's services, with the host's dialogs under MAUI's alert delegate keys.</summary>
sealed class HostServices(IServiceProvider inner) : IServiceProvider, IKeyedServiceProvider
{
    const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
    const string ActionSheetKey = "Microsoft.Maui.Controls.DisplayActionSheet";
    const string PromptKey = "Microsoft.Maui.Controls.DisplayPrompt";

    static readonly Queue<string> Answers = new();

    /// <summary>Queues the answer a person gives to the next dialog (main thread).</summary>
    public static void QueueAnswer(string text) => Answers.Enqueue(text);

    /// <summary>Drops the answers no dialog took (a new launch starts with none).</summary>
    public static void ForgetAnswers() => Answers.Clear();

    /// <summary>The next queued answer when it is one of the buttons (by text, case aside), else null; it is used up either way.</summary>
    static string? Pressed(params string?[] buttons)
    {
        if (!Answers.TryDequeue(out var answer)) return null;
        return buttons.FirstOrDefault(b => b != null && string.Equals(b.Trim(), answer, StringComparison.OrdinalIgnoreCase));
    }

    static readonly Func<Page, AlertArguments, Task<bool>> Alert = (_, a) =>
    {
        var pressed = Pressed(a.Accept, a.Cancel);
        var answer = pressed is null ? a.Cancel is null : pressed == a.Accept;
        AppleEssentials.Record($"alert: {a.Title} — {a.Message} → {(answer ? a.Accept : a.Cancel)}");
        return Task.FromResult(answer);
    };

    static readonly Func<Page, ActionSheetArguments, Task<string?>> ActionSheet = (_, a) =>
    {
        var answer = Pressed(a.Buttons.Append(a.Destruction).Append(a.Cancel).ToArray()) ?? a.Cancel;
        AppleEssentials.Record($"action sheet: {a.Title} [{string.Join(", ", a.Buttons)}] → {answer}");
        return Task.FromResult(answer);
    };

    static readonly Func<Page, PromptArguments, Task<string?>> Prompt = (_, a) =>
    {
        string? answer = Answers.TryDequeue(out var text) ? text : null;
        if (answer != null && a.MaxLength >= 0 && answer.Length > a.MaxLength) answer = answer[..a.MaxLength];
        AppleEssentials.Record($"prompt: {a.Title} — {a.Message} → {answer ?? a.Cancel}");
        return Task.FromResult(answer);
    };

    IAnimationManager? _animations;

    public object? GetService(Type serviceType) => serviceType == typeof(IAnimationManager) && AppleHost.Loop is { } loop
        ? _animations ??= new AnimationManager(new MainLoopTicker(loop))
        : inner.GetService(serviceType);

    public object? GetKeyedService(Type serviceType, object? serviceKey) => serviceKey switch
    {
        AlertKey when serviceType == Alert.GetType() => Alert,
        ActionSheetKey when serviceType == ActionSheet.GetType() => ActionSheet,
        PromptKey when serviceType == Prompt.GetType() => Prompt,
        _ => (inner as IKeyedServiceProvider)?.GetKeyedService(serviceType, serviceKey),
    };

    public object GetRequiredKeyedService(Type serviceType, object? serviceKey)
        => GetKeyedService(serviceType, serviceKey)
            ?? throw new InvalidOperationException($"No service for type '{serviceType}' has been registered with key '{serviceKey}'.");
}
