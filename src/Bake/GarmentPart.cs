namespace NorroRia.Bake;

/// <summary>
/// 着せ絵に重ねる服 1 個。名前・層・頂点の対応・索引・UV・布地の指定。
/// </summary>
public sealed record GarmentPart(
    string Name, int Layer, int[] Map, uint[] Indices, float[] Uv, DressTextures.PartSpec? Texture);
