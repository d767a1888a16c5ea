/*
 * Lists the weave types a fabric can take, from plain and twill to pile.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace NorroRia.Pattern.Fabric;

public enum WeaveKind { Plain, Twill, Knit, Smooth, Silk, Linen, Grain, Pile }
