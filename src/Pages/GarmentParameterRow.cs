/*
 * Wraps one parameter definition and its effective default as an editable row. The constructor
 * copies the default into ValueText and BoolValue, the user edits those, and ToJsonValue turns
 * them back into JSON according to the definition's type. ResetToDefault applies the stored
 * default again.
 */
using System.Globalization;
using System.Text.Json;
using NorroRia.Pattern;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorroRia.Pages;

/// <summary>
/// 옷본 파일 안의 <c>params</c> 항목 1개를 화면용으로 감싼 행 모델이다.
///
/// ObservableObject를 상속하고 [ObservableProperty] private 필드에 어트리뷰트를 붙여 두면
/// CommunityToolkit.Mvvm의 ObservablePropertyGenerator가 컴파일 시점에 ValueText·BoolValue 프로퍼티를
/// 자동으로 만들어 값이 바뀔 때 PropertyChanging/PropertyChanged를 알린다.
/// </summary>
public partial class GarmentParameterRow : ObservableObject
{
    private JsonElement _effectiveDefault;

    [ObservableProperty]
    private string valueText = string.Empty;

    [ObservableProperty]
    private bool boolValue;

    public GarmentParameterRow(ParameterDefinition definition, JsonElement effectiveDefault)
    {
        Definition = definition;
        _effectiveDefault = effectiveDefault;
        ApplyEffectiveDefaultToValue();
    }

    /// <summary>effective_default를 갱신한다.</summary>
    public void SetEffectiveDefault(JsonElement effectiveDefault)
    {
        // Only stores the new default; ValueText and BoolValue keep their current values until
        // ResetToDefault runs.
        _effectiveDefault = effectiveDefault;
    }

    public ParameterDefinition Definition { get; }

    /// <summary>화면에 노출되는 라벨. 단위가 있으면 "시작 기장 (cm)" 형태로 보인다.</summary>
    public string DisplayName
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Definition.Unit))
            {
                return Definition.Label;
            }

            return $"{Definition.Label} ({Definition.Unit})";
        }
    }

    /// <summary>
    /// ValueText read as a number in the invariant culture, then in the current culture; text that
    /// does not parse gives 0.
    /// </summary>
    public double NumericValue => double.TryParse(ValueText, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
        || double.TryParse(ValueText, out number) ? number : 0d;

    public bool IsNumber => Definition.Type == "number";
    public bool IsEnum => Definition.Type == "enum";
    public bool IsBool => Definition.Type == "bool";
    /// <summary>
    /// Also true for any type other than number, enum or bool.
    /// </summary>
    public bool IsNotBool => !IsBool;

    /// <summary>
    /// 값을 JsonElement 형태로 변환한다.
    /// ValueText는 number일 때 double.TryParse가 실패하면 원시 문자열로 둔다.
    /// </summary>
    public JsonElement ToJsonValue()
    {
        if (IsBool)
        {
            return JsonSerializer.SerializeToElement(BoolValue);
        }

        // Parsing tries the invariant culture first, then the current culture. Text that fails to
        // parse, such as "abc", falls through and is returned as the JSON string "abc".
        if (IsNumber && (double.TryParse(ValueText, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)
            || double.TryParse(ValueText, out number)))
        {
            return JsonSerializer.SerializeToElement(number);
        }

        return JsonSerializer.SerializeToElement(ValueText);
    }

    public void ResetToDefault()
    {
        ApplyEffectiveDefaultToValue();
    }

    private void ApplyEffectiveDefaultToValue()
    {
        // A string default gives its text without quotes. Other kinds give raw JSON text, so the
        // number 42 becomes "42" and the literal true becomes "true".
        ValueText = _effectiveDefault.ValueKind == JsonValueKind.String
            ? _effectiveDefault.GetString() ?? string.Empty
            : _effectiveDefault.GetRawText();
        // True only for a JSON true literal. A false literal, any number or the string "true" all
        // give false.
        BoolValue = _effectiveDefault.ValueKind == JsonValueKind.True;
    }
}
