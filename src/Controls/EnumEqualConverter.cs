/*
 * Converts an enum value to true when it equals the binding's converter parameter, so a view can
 * be shown only in one state (for example a player while it is Playing). Converting back gives
 * the parameter for true and leaves the source alone for false.
 */
using System.Globalization;
using Microsoft.Maui.Controls;

namespace NorroRia.Controls;

public sealed class EnumEqualConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null && parameter is not null && Equals(value, parameter);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true && parameter is not null ? parameter : Binding.DoNothing;
}
