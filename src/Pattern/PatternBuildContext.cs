/*
 * The shared bag of one recipe run: components store what later components need (built panels,
 * pattern params, pieces, measured lengths) under string keys. Keys are ordinal; a later Set
 * replaces an earlier value. Get throws when the key is absent or holds another type.
 */
namespace NorroRia.Pattern;

public sealed class PatternBuildContext
{
    private readonly Dictionary<string, object?> _values = new(StringComparer.Ordinal);

    public void Set<T>(string key, T value) => _values[key] = value;

    public T Get<T>(string key)
    {
        if (!_values.TryGetValue(key, out object? value))
            throw new KeyNotFoundException($"型紙の文脈に '{key}' がありません。");
        return (T)value!;
    }

    public bool TryGet<T>(string key, out T value)
    {
        if (_values.TryGetValue(key, out object? v) && v is T t)
        {
            value = t;
            return true;
        }
        value = default!;
        return false;
    }
}
