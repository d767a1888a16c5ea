/*
 * Keeps one editable row per parameter of a loaded garment recipe and records which values the
 * user has set by hand. LoadRecipeAsync must run first: it fills Recipe, Definitions and
 * Parameters. Until then RefreshEffectiveDefaults does nothing and ResolveParameters throws. Row
 * defaults come from GarmentRecipeCatalog.Resolve over the definitions, size overrides and recipe
 * overrides, while ResolveParameters also passes ExplicitOverrides. Every batch of changes ends
 * with one ParametersChanged.
 */
using NorroRia.Pages;
using NorroRia.Pattern;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace NorroRia.PageModels;

public partial class ClothingDesignPageModel
    : ObservableObject, IQueryAttributable
{
    /// <summary>
    /// Kept across recipe loads, so a size set before LoadRecipeAsync still shapes the defaults it
    /// builds.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement>? _sizeOverrides;
    /// <summary>
    /// While true, row changes come from this class, and OnParameterPropertyChanged ignores them so
    /// resets and bulk applies are not stored as user overrides.
    /// </summary>
    private bool _applying;
    public GarmentRecipe? Recipe { get; private set; }
    public ObservableCollection<GarmentParameterRow> Parameters { get; } = [];
    /// <summary>
    /// Maps a parameter key to the value the user set, with ordinal comparison so keys that differ
    /// only in case stay separate.
    /// </summary>
    public Dictionary<string, JsonElement> ExplicitOverrides { get; } = new(StringComparer.Ordinal);
    public IReadOnlyList<ParameterDefinition> Definitions { get; private set; } = [];
    public event EventHandler? ParametersChanged;

    public void SetSizeOverrides(IReadOnlyDictionary<string, JsonElement>? sizeOverrides)
    {
        _sizeOverrides = sizeOverrides;
        RefreshEffectiveDefaults();
    }

    /// <summary>
    /// Leaves out ExplicitOverrides, giving each row's fallback value; Recipe must already be set.
    /// </summary>
    ResolvedParameters ResolveEffectiveDefaults() =>
        GarmentRecipeCatalog.Resolve(Definitions, null, null, _sizeOverrides, Recipe!.Overrides);

    void RefreshEffectiveDefaults()
    {
        if (Recipe is null || Parameters.Count == 0) return;
        var resolved = ResolveEffectiveDefaults();
        _applying = true;
        try
        {
            foreach (var row in Parameters)
            {
                if (!resolved.Values.TryGetValue(row.Definition.Key, out var value)) continue;
                row.SetEffectiveDefault(value);
                // Only rows without a user value follow the new default.
                if (!ExplicitOverrides.ContainsKey(row.Definition.Key)) row.ResetToDefault();
            }
        }
        finally { _applying = false; }
        ParametersChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task LoadRecipeAsync(string recipeId)
    {
        var (recipe, definitions) = await GarmentRecipeCatalog.LoadByRecipeIdAsync(recipeId);
        Recipe = recipe;
        Definitions = definitions;
        ExplicitOverrides.Clear();
        Parameters.Clear();
        var resolved = ResolveEffectiveDefaults();
        foreach (var definition in definitions)
        {
            // Falls back to the definition's own default when resolution gave no value for this
            // key.
            var value = resolved.Values.TryGetValue(definition.Key, out var sizeDefault) ? sizeDefault : definition.Default;
            var row = new GarmentParameterRow(definition, value);
            row.PropertyChanged += OnParameterPropertyChanged;
            Parameters.Add(row);
        }
        ParametersChanged?.Invoke(this, EventArgs.Empty);
    }

    public ResolvedParameters ResolveParameters() => Recipe is null
        ? throw new InvalidOperationException("衣服レシピを読み込んでください。")
        : GarmentRecipeCatalog.Resolve(Definitions, ExplicitOverrides, null, _sizeOverrides, Recipe.Overrides);

    [RelayCommand]
    public void ResetParameter(GarmentParameterRow row)
    {
        // Removed before the reset, and the flag stops the reset itself from being recorded again.
        ExplicitOverrides.Remove(row.Definition.Key);
        _applying = true;
        try { row.ResetToDefault(); }
        finally { _applying = false; }
        ParametersChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ApplyOverrides(IReadOnlyDictionary<string, JsonElement> overrides)
    {
        ExplicitOverrides.Clear();
        foreach (var pair in overrides)
            if (Definitions.Any(definition => definition.Key == pair.Key)) ExplicitOverrides[pair.Key] = pair.Value;
        _applying = true;
        try
        {
            foreach (var row in Parameters)
            {
                if (!ExplicitOverrides.TryGetValue(row.Definition.Key, out var value)) { row.ResetToDefault(); continue; }
                // A JSON string shows unquoted, and anything else shows as raw JSON: 1.5 becomes
                // "1.5", and true becomes "true" with BoolValue set.
                row.ValueText = value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();
                row.BoolValue = value.ValueKind == JsonValueKind.True;
            }
        }
        finally { _applying = false; }
        ParametersChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnParameterPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only ValueText and BoolValue edits made outside _applying become overrides.
        if (!_applying && sender is GarmentParameterRow row &&
            e.PropertyName is nameof(GarmentParameterRow.ValueText) or nameof(GarmentParameterRow.BoolValue))
        {
            ExplicitOverrides[row.Definition.Key] = row.ToJsonValue();
            ParametersChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
    }
}
