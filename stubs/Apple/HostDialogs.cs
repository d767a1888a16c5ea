/*
 * Stands in for UIKit's alert controllers behind MAUI's DisplayAlert, DisplayActionSheet and
 * DisplayPrompt: the host's services answer MAUI's alert delegate keys, and as no one is there to
 * press a button, each dialog is logged and dismissed at once (an alert with a cancel button
 * answers false, one with only its accept button true; an action sheet answers its cancel
 * button; a prompt answers null, as when cancelled).
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;

namespace Microsoft.Maui;

/// <summary>The app's services, with the host's dialogs under MAUI's alert delegate keys.</summary>
sealed class HostServices(IServiceProvider inner) : IServiceProvider, IKeyedServiceProvider
{
    const string AlertKey = "Microsoft.Maui.Controls.DisplayAlert";
    const string ActionSheetKey = "Microsoft.Maui.Controls.DisplayActionSheet";
    const string PromptKey = "Microsoft.Maui.Controls.DisplayPrompt";

    static readonly Func<Page, AlertArguments, Task<bool>> Alert = (_, a) =>
    {
        var answer = a.Cancel is null;
        AppleEssentials.Record($"alert: {a.Title} — {a.Message} → {(answer ? a.Accept : a.Cancel)}");
        return Task.FromResult(answer);
    };

    static readonly Func<Page, ActionSheetArguments, Task<string?>> ActionSheet = (_, a) =>
    {
        AppleEssentials.Record($"action sheet: {a.Title} [{string.Join(", ", a.Buttons)}] → {a.Cancel}");
        return Task.FromResult(a.Cancel);
    };

    static readonly Func<Page, PromptArguments, Task<string?>> Prompt = (_, a) =>
    {
        AppleEssentials.Record($"prompt: {a.Title} — {a.Message} → {a.Cancel}");
        return Task.FromResult<string?>(null);
    };

    public object? GetService(Type serviceType) => inner.GetService(serviceType);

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
