namespace NorroRia.Appearance;

/// <summary>カードを並べる列。landmarks の目印の線に沿って並べ，away_from の目印から離れる向きに広げる</summary>
public sealed record CardLine(string Name, int[] Landmarks, int[] AwayFrom);
