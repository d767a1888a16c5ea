/*
 * Caches each GLB's bounds by path, so StageSetBuilder.GlbBounds runs once per path, null results
 * included.
 */
using System.Numerics;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // GLB の外形（最小・最大）を覚えておいて使い回す
    (Vector3, Vector3)? GlbBoundsCached(string path)
    {
        if (!_glbBoundsCache.TryGetValue(path, out var bounds))
            _glbBoundsCache[path] = bounds = StageSetBuilder.GlbBounds(path);
        return bounds;
    }
}
