/*
 * One stored data file as the data management list shows it: its path and shown name, when it
 * was captured (also as text for the list and the search), its kind, the PNG saved beside a JSON
 * capture and the neutral face the capture refers to.
 */
namespace NorroRia.Storage;

public sealed class DataFileItem
{
    public required string FilePath { get; init; }
    public required string DisplayName { get; set; }
    public DateTime CapturedAt { get; init; }
    public string CapturedAtText => CapturedAt.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    public DataKind Kind { get; init; }
    public string? PairPngPath { get; init; }
    public string? NeutralRef { get; init; }
}
