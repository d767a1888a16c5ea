/*
 * Detects self-contact per frame and turns it into time spans: shoulder and hip keypoints (11, 12,
 * 23, 24) define a torso quadrilateral, the body mask and the depth map are measured against it,
 * and a palm-normal test uses 3D world and hand landmarks. For each side, the caller first
 * computes a SegCue with SegFromMask and uses NeedsDepth to decide whether depth is needed. If it
 * is, CropBox gives the box, Crop resamples the frame to the DepthW×DepthH input, and
 * DeltaFromDepth reads the resulting depth map. Judge combines these cues into a FrameCue, and
 * Spans merges the per-frame Touch flags into second ranges.
 */
namespace NorroRia.Motion.VideoFit;

/// <summary>
/// Hand-laptop contact detection — Python <c>scripts/detect_contact.py</c> portado.
/// Funciones puras sobre listas; sin efectos de app.
/// </summary>
public static class ContactDetect
{
    /// <summary>
    /// Inside is true when the wrist lies in the torso quad, and then Gap and Len are 0. Otherwise
    /// Gap is the fraction of samples along the wrist-to-quad segment with mask below 0.5, and Len
    /// is that segment's length divided by the shoulder-to-hip midpoint distance.
    /// </summary>
    public sealed record SegCue(bool Inside, double Gap, double Len);
    /// <summary>
    /// Built only by Judge; Touch is (B &amp;&amp; near &amp;&amp; C) || D as computed there, and H
    /// is WristHeight of the image keypoints.
    /// </summary>
    public sealed record FrameCue(string Side, double Cos, bool HandFound, bool B, SegCue Seg,
        double? Delta, double H, bool Near, bool C, bool D, bool Touch);

    /// <summary>
    /// The cross product of the same two hand edges points opposite ways on mirrored left and right
    /// hands; this per-side factor lets one cosine threshold serve both.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, double> PalmSign =
        new Dictionary<string, double> { ["L"] = -1.0, ["R"] = 1.0 };

    /// <summary>
    /// Crop always outputs DepthW×DepthH RGB, and DeltaFromDepth indexes the depth map with these
    /// same dimensions, so both must match the depth map's shape.
    /// </summary>
    public const int DepthW = 518;
    public const int DepthH = 392;

    // Buffers thread-local reutilizados entre frames: son scratch transitorios
    // que no sobreviven a cada llamada; reusarlos es invisible desde fuera.
    [ThreadStatic] private static float[]? _bufAll, _bufA, _bufB;
    [ThreadStatic] private static bool[]? _inQ;

    /// <summary>
    /// Shoulders first, then hips in reverse order, so consecutive entries form the four edges
    /// around the torso rather than a crossed shape.
    /// </summary>
    static readonly int[] QuadIdx = { 11, 12, 24, 23 };

    // --- Segmentación ------------------------------------------------------

    static bool InsideQuad(double px, double py, double[][] Q)
    {
        // Even-odd ray cast to the right: each edge whose endpoints straddle py and whose crossing
        // lies right of px flips the flag; horizontal edges never pass the straddle test, so the
        // division never sees a zero denominator.
        bool inside = false;
        for (int i = 0; i < 4; i++)
        {
            var p1 = Q[i]; var p2 = Q[(i + 1) % 4];
            if ((p1[1] > py) != (p2[1] > py) &&
                px < (p2[0] - p1[0]) * (py - p1[1]) / (p2[1] - p1[1]) + p1[0])
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// Projects the point onto each edge, clamping to the segment, and keeps the closest
    /// projection; ties keep the earlier edge.
    /// </summary>
    static double[] NearestOnQuad(double px, double py, double[][] Q)
    {
        double[]? best = null;
        double bestd = double.PositiveInfinity;
        for (int i = 0; i < 4; i++)
        {
            var p1 = Q[i]; var p2 = Q[(i + 1) % 4];
            double dx = p2[0] - p1[0], dy = p2[1] - p1[1];
            double t = Math.Clamp(((px - p1[0]) * dx + (py - p1[1]) * dy) / (dx * dx + dy * dy), 0, 1);
            double cx = p1[0] + t * dx, cy = p1[1] + t * dy;
            double d = Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy));
            if (best == null || d < bestd) { best = new[] { cx, cy }; bestd = d; }
        }
        return best!;
    }

    /// <summary>contact.py:194 contact_segnet.</summary>
    public static SegCue SegFromMask(float[] mask, int w, int h, double[][] img, int k)
    {
        // Only image keypoints 11, 12, 23, 24 and k are read, so img must hold at least 25 points
        // in mask pixel coordinates.
        var pose = new[] { 11, 12, 24, 23 }.Select(i => img[i]).ToArray();
        double sw = (img[11][0] + img[12][0]) / 2 - (img[23][0] + img[24][0]) / 2;
        double sh = (img[11][1] + img[12][1]) / 2 - (img[23][1] + img[24][1]) / 2;
        double sNorm = Math.Sqrt(sw * sw + sh * sh);
        double px = img[k][0], py = img[k][1];
        if (InsideQuad(px, py, pose)) return new SegCue(true, 0, 0);
        var c = NearestOnQuad(px, py, pose);
        // Forty evenly spaced samples include both endpoints (t = 0 and t = 1); coordinates are
        // clamped so samples off the image read the border pixel.
        int hit = 0, N = 40;
        for (int i = 0; i < N; i++)
        {
            double t = i / (double)(N - 1);
            double x = px + (c[0] - px) * t, y = py + (c[1] - py) * t;
            int xi = (int)Math.Clamp(x, 0, w - 1), yi = (int)Math.Clamp(y, 0, h - 1);
            if (mask[yi * w + xi] < 0.5f) hit++;
        }
        // Example: 10 of 40 samples below 0.5 gives Gap 0.25; a 30 px segment with a 200 px torso
        // length gives Len 0.15.
        return new SegCue(false, hit / (double)N,
            Math.Sqrt((c[0] - px) * (c[0] - px) + (c[1] - py) * (c[1] - py)) / sNorm);
    }

    // --- Profundidad -------------------------------------------------------

    public static double[] CropBox(double[][] img)
    {
        double sw = (img[11][0] + img[12][0]) / 2 - (img[23][0] + img[24][0]) / 2;
        double sh = (img[11][1] + img[12][1]) / 2 - (img[23][1] + img[24][1]) / 2;
        double sNorm = Math.Sqrt(sw * sw + sh * sh);
        double cx = (img[11][0] + img[12][0] + img[23][0] + img[24][0]) / 4;
        double cy = (img[11][1] + img[12][1] + img[23][1] + img[24][1]) / 4;
        // Width is 2.6 torso lengths and height keeps the depth aspect ratio; for sNorm 200 that
        // is w 520 and hgt ≈ 393.5, centred on the mean of the four torso points.
        double w = 2.6 * sNorm, hgt = w * DepthH / DepthW;
        return new[] { cx - w / 2, cy - hgt / 2, cx + w / 2, cy + hgt / 2 };
    }

    /// <summary>contact.py:176 crop_image con remuestreo bilineal separable (filtro triangular).</summary>
    public static byte[] Crop(byte[] rgba, int w, int h, double[] box)
    {
        int cw = (int)Math.Round(box[2] - box[0]), ch = (int)Math.Round(box[3] - box[1]);
        // Crop coordinate x maps to source x − ox, that is x + box[0] rounded, so a box starting
        // left of or above the image still lines up.
        int ox = (int)Math.Round(-box[0]), oy = (int)Math.Round(-box[1]);
        byte Src(int x, int y, int c)
        {
            int sx = x - ox, sy = y - oy;
            // Source pixels outside the frame read as mid-gray 128, and only the first three of
            // four RGBA bytes are used.
            return (sx >= 0 && sy >= 0 && sx < w && sy < h) ? rgba[(sy * w + sx) * 4 + c] : (byte)128;
        }
        // Resampling is done in two passes: first horizontally from cw to DepthW into a buffer
        // that is still ch rows tall, then vertically from ch to DepthH.
        var (H, Hw) = PilWeights(cw, DepthW);
        var tmp = new byte[DepthW * ch * 3];
        for (int y = 0; y < ch; y++)
            for (int x = 0; x < DepthW; x++)
                for (int c = 0; c < 3; c++)
                {
                    double acc = 0;
                    for (int k = 0; k < Hw[x].Length; k++) acc += Hw[x][k] * Src(H[x] + k, y, c);
                    tmp[(y * DepthW + x) * 3 + c] = Clip8(acc);
                }
        var (W2, Ww) = PilWeights(ch, DepthH);
        var outb = new byte[DepthW * DepthH * 3];
        for (int y = 0; y < DepthH; y++)
            for (int x = 0; x < DepthW; x++)
                for (int c = 0; c < 3; c++)
                {
                    double acc = 0;
                    for (int k = 0; k < Ww[y].Length; k++)
                        acc += Ww[y][k] * tmp[((W2[y] + k) * DepthW + x) * 3 + c];
                    outb[(y * DepthW + x) * 3 + c] = Clip8(acc);
                }
        return outb;
    }

    /// <summary>
    /// Rounds half up, then clamps to 0..255, because the normalised weights can produce slightly
    /// out-of-range sums.
    /// </summary>
    static byte Clip8(double v) => (byte)Math.Clamp((int)Math.Floor(v + 0.5), 0, 255);

    /// <summary>Pesos de un eje a la Pillow: filtro triangular (bilineal, soporte 1)
    /// escalado en la ventana de soporte del factor de reducción.</summary>
    static (int[] xmin, double[][] w) PilWeights(int inSize, int outSize)
    {
        double scale = (double)inSize / outSize;
        double filterScale = Math.Max(scale, 1.0);
        double support = 1.0 * filterScale;
        var xmin = new int[outSize];
        var outw = new double[outSize][];
        for (int i = 0; i < outSize; i++)
        {
            // Example, inSize 1036 and outSize 518: scale and support are 2. For i = 0, center is
            // 1, m is 0 and M is 3, giving raw weights 0.75, 0.75 and 0.25, which normalise to
            // 3/7, 3/7 and 1/7.
            double center = (i + 0.5) * scale;
            double ss = 1.0 / filterScale;
            int m = (int)(center - support + 0.5); if (m < 0) m = 0;
            int M = (int)(center + support + 0.5); if (M > inSize) M = inSize;
            M -= m;
            var wts = new double[M];
            double total = 0;
            for (int k = 0; k < M; k++)
            {
                double t = (k + m - center + 0.5) * ss;
                double v = Math.Abs(t) < 1.0 ? 1.0 - Math.Abs(t) : 0.0;
                wts[k] = v; total += v;
            }
            for (int k = 0; k < M; k++) if (total != 0) wts[k] /= total;
            xmin[i] = m; outw[i] = wts;
        }
        return (xmin, outw);
    }

    static double Percentile(float[] buf, int n, double p)
    {
        // Returns NaN for no samples. Otherwise it interpolates linearly at rank p/100·(n−1); for
        // example, n = 5 and p = 90 give idx 3.6, so the result is the 4th smallest value plus 0.6
        // of the gap to the 5th.
        if (n == 0) return double.NaN;
        double idx = p / 100 * (n - 1);
        int lo = (int)Math.Floor(idx);
        // np.percentile = partition parcial + interpolación lineal entre
        // vecinos. Selección O(n) per-frame: misma interpolación, los
        // valores ordenados en las posiciones lo, lo+1 son los mismos →
        // resultado bit-a-bit idéntico sin el sort O(n log n) original.
        float a = Select(buf, n, lo);
        if (lo + 1 >= n || idx == lo) return a;
        float bb = float.PositiveInfinity;
        // After Select, every element past lo is at least the lo-th value, so the minimum of that
        // tail is the next value in sorted order.
        for (int i = lo + 1; i < n; i++) if (buf[i] < bb) bb = buf[i];
        return a + (bb - a) * (idx - lo);
    }

    /// <summary>Valor del índice <paramref name="k"/> de lo que sería el array
    /// ordenado ascendente de los <paramref name="n"/> primeros de
    /// <paramref name="a"/>, por Hoare quickselect con pivote central.
    /// Muta <paramref name="a"/>; el llamador usa un buffer desechable.</summary>
    static float Select(float[] a, int n, int k)
    {
        // The range narrows to the side of the partition that contains k. When k falls between j
        // and i, a[k] already equals the pivot and is returned.
        int l = 0, r = n - 1;
        while (l < r)
        {
            float pivot = a[(l + r) >> 1];
            int i = l, j = r;
            while (i <= j)
            {
                while (a[i] < pivot) i++;
                while (a[j] > pivot) j--;
                if (i <= j) { (a[i], a[j]) = (a[j], a[i]); i++; j--; }
            }
            if (k <= j) r = j;
            else if (k >= i) l = i;
            else return a[k];
        }
        return a[k];
    }

    /// <summary>contact.py:210 delta_from_depth: Δ = (mano − fondo) / paño.</summary>
    public static Dictionary<string, double?> DeltaFromDepth(float[] depth, double[] box, double[][] img)
    {
        double x0 = box[0], y0 = box[1];
        // Scale from image pixels to depth pixels: the box width maps onto DepthW, so the quad,
        // wrists and sNorm are converted into depth-map coordinates.
        double k = DepthW / (box[2] - box[0]);
        double sw = (img[11][0] + img[12][0]) / 2 - (img[23][0] + img[24][0]) / 2;
        double sh = (img[11][1] + img[12][1]) / 2 - (img[23][1] + img[24][1]) / 2;
        double sNorm = Math.Sqrt(sw * sw + sh * sh) * k;
        double[] ToDepth(double[] q) => new[] { (q[0] - x0) * k, (q[1] - y0) * k };
        var pose = QuadIdx.Select(i => ToDepth(img[i])).ToArray();

        // These per-thread scratch arrays are allocated once at full map size. A call that neither
        // runs concurrently nor recurses on the same thread can therefore overwrite them freely.
        var bufAll = _bufAll ?? (_bufAll = new float[DepthW * DepthH]);
        var ringA = _bufA ?? (_bufA = new float[DepthW * DepthH]);
        var ringB = _bufB ?? (_bufB = new float[DepthW * DepthH]);
        var inQ = _inQ ?? (_inQ = new bool[DepthW * DepthH]);
        int nA = 0;
        Array.Clear(inQ); // exterior al cuadrilátero del pecho = no tocable
        // Marca los px del cuadrilátero por paridad de cruces con la horizontal
        // de cada fila; un lado horizontal se evita con un divisor mínimo.
        int nbuf = 0;
        var xb = new double[4];
        for (int y = 0; y < DepthH; y++)
        {
            nbuf = 0;
            for (int i = 0; i < 4; i++)
            {
                var p = pose[i]; var q = pose[(i + 1) % 4];
                if ((p[1] > y) != (q[1] > y))
                    xb[nbuf++] = (q[0] - p[0]) * (y - p[1]) / (q[1] - p[1] == 0 ? 1e-9 : q[1] - p[1]) + p[0];
            }
            if (nbuf == 0) continue;
            Array.Sort(xb, 0, nbuf);
            // Columns past the rightmost crossing cannot be inside, so each row scans only up to
            // it. A pixel is marked when an odd number of crossings lie to its right.
            int xlim = Math.Min(DepthW - 1, (int)Math.Ceiling(xb[nbuf - 1]));
            for (int x = 0; x <= xlim; x++)
            {
                int cross = 0;
                for (int b = 0; b < nbuf; b++) if (x < xb[b]) cross++;
                if ((cross & 1) == 1)
                {
                    inQ[y * DepthW + x] = true;
                    ringA[nA++] = depth[y * DepthW + x];
                }
            }
        }
        // Percentile reorders its buffer, so the whole-map percentile runs on a copy and depth
        // stays unchanged for the wrist sampling below.
        Array.Copy(depth, bufAll, DepthW * DepthH); // percentil de todo el crop
        // Scale reference: median depth inside the torso minus the 10th percentile of the whole
        // map. It needs more than 50 torso pixels, otherwise it is NaN and every delta becomes
        // null.
        double floor = nA > 50 ? Percentile(ringA, nA, 50) - Percentile(bufAll, DepthW * DepthH, 10) : double.NaN;

        var deltas = new Dictionary<string, double?>();
        foreach (var (side, kp) in new[] { ("L", 15), ("R", 16) })
        {
            var wn = ToDepth(img[kp]);
            // Radii are fractions of the torso length in depth pixels: a disc of 0.04 around the
            // wrist, and an annulus from 0.08 to 0.3 that is kept only where it overlaps the torso
            // quad.
            double rp = 0.04 * sNorm, rr = 0.08 * sNorm, ri = 0.3 * sNorm;
            double r = Math.Max(rp, ri);
            int xlo = Math.Max(0, (int)Math.Floor(wn[0] - r)), xhi = Math.Min(DepthW - 1, (int)Math.Ceiling(wn[0] + r));
            int ylo = Math.Max(0, (int)Math.Floor(wn[1] - r)), yhi = Math.Min(DepthH - 1, (int)Math.Ceiling(wn[1] + r));
            int nP = 0, nR = 0;
            for (int y = ylo; y <= yhi; y++)
                for (int x = xlo; x <= xhi; x++)
                {
                    double dist = (x - wn[0]) * (x - wn[0]) + (y - wn[1]) * (y - wn[1]);
                    // ringA is reused for the wrist disc only after floor has been computed from
                    // its torso samples; reversing that order would corrupt floor.
                    if (dist <= rp * rp) ringA[nP++] = depth[y * DepthW + x];
                    if (inQ[y * DepthW + x] && dist >= rr * rr && dist <= ri * ri) ringB[nR++] = depth[y * DepthW + x];
                }
            // Delta is the 90th percentile of the wrist disc minus the 30th percentile of the
            // torso annulus, divided by floor. It is null with fewer than 3 disc or 20 annulus
            // samples, or when floor is not positive, which includes NaN.
            deltas[side] = (nP >= 3 && nR >= 20 && floor > 0)
                ? (Percentile(ringA, nP, 90) - Percentile(ringB, nR, 30)) / floor
                : null;
        }
        return deltas;
    }

    /// <summary>contact.py:356 wrist_height.</summary>
    public static double WristHeight(double[][] I, int kk)
    {
        // Projects point kk onto the hip-to-shoulder midpoint axis: 0 at the hip midpoint and 1 at
        // the shoulder midpoint, so the 0.7 threshold used elsewhere means below 70% of the way
        // up.
        double hx = (I[23][0] + I[24][0]) / 2, hy = (I[23][1] + I[24][1]) / 2;
        double ahx = (I[11][0] + I[12][0]) / 2 - hx, ahy = (I[11][1] + I[12][1]) / 2 - hy;
        return ((I[kk][0] - hx) * ahx + (I[kk][1] - hy) * ahy) / (ahx * ahx + ahy * ahy);
    }

    // --- Run B ------------------------------------------------------------

    /// <summary>contact.py:367 needs_depth.</summary>
    public static bool NeedsDepth(SegCue? seg, double[][] img, int kk) =>
        seg is not null && (seg.Inside || seg.Len <= 0.15) &&
        (seg.Inside || seg.Gap == 0) &&
        WristHeight(img, kk) <= 0.7;

    /// <summary>contact.py:383 frame_touch: palma + segmentación + Δ.
    /// Devuelve null → sin evidencia (no dibujar en ese frame).</summary>
    public static FrameCue? Judge(VfVideo.Frame f, string sd,
        SegCue? seg, double? delta)
    {
        // Without both image and world keypoints there is no evidence, and the caller draws
        // nothing for that frame.
        if (f.Image is null || f.World is null) return null;
        int kk = sd == "L" ? 15 : 16;
        // Hand visibility comes from the pose visibility of the wrist keypoint, 15 for L and 16
        // for R, with a 0.5 cutoff.
        bool handVis = f.Vis[kk] >= 0.5;
        // Punto del eje cadera→hombros más cercano a la muñeca; se guarda muñeca→eje.
        var W = f.World;
        var h = new[] { (W[23][0] + W[24][0]) / 2, (W[23][1] + W[24][1]) / 2, (W[23][2] + W[24][2]) / 2 };
        var s = new[] { (W[11][0] + W[12][0]) / 2, (W[11][1] + W[12][1]) / 2, (W[11][2] + W[12][2]) / 2 };
        var d = new[] { s[0] - h[0], s[1] - h[1], s[2] - h[2] };
        var wr = W[kk];
        // t is clamped to 0..1, so a wrist above the shoulders or below the hips is measured to
        // the nearest endpoint of the axis.
        double t = Math.Clamp(((wr[0] - h[0]) * d[0] + (wr[1] - h[1]) * d[1] + (wr[2] - h[2]) * d[2]) /
            (d[0] * d[0] + d[1] * d[1] + d[2] * d[2]), 0, 1);
        double[] planeToWr = { h[0] + t * d[0] - wr[0], h[1] + t * d[1] - wr[1], h[2] + t * d[2] - wr[2] };
        double planeDist = VfMath.Norm3(planeToWr[0], planeToWr[1], planeToWr[2]);
        // Normal de la palma: producto cruz muñeca→índice × muñeca→meñique,
        // con el signo de cada lado.
        var hand = f.Hands3d.FirstOrDefault(x => x.Name == sd).Pts;
        double cos = double.NaN;
        if (hand is not null)
        {
            var e1 = new[] { hand[5][0] - hand[0][0], hand[5][1] - hand[0][1], hand[5][2] - hand[0][2] };
            var e2 = new[] { hand[17][0] - hand[0][0], hand[17][1] - hand[0][1], hand[17][2] - hand[0][2] };
            var nv = new[]
            {
                (e1[1] * e2[2] - e1[2] * e2[1]) * PalmSign[sd],
                (e1[2] * e2[0] - e1[0] * e2[2]) * PalmSign[sd],
                (e1[0] * e2[1] - e1[1] * e2[0]) * PalmSign[sd]
            };
            // Cosine between the signed palm normal and the wrist-to-axis vector; it stays NaN
            // when no hand landmarks are found, and NaN fails every comparison below.
            cos = (nv[0] * planeToWr[0] + nv[1] * planeToWr[1] + nv[2] * planeToWr[2]) /
                  planeDist / VfMath.Norm3(nv[0], nv[1], nv[2]);
        }
        bool B = handVis && hand is not null && cos >= 0.5;
        bool near = seg is not null && (seg.Inside || seg.Gap == 0);
        bool C = seg is not null && (seg.Inside || seg.Len <= 0.15);
        // A null delta does not match the pattern, so D can only hold when depth was measured and
        // is at most 0.15.
        bool D = C && near && delta is <= 0.15 && WristHeight(f.Image, kk) <= 0.7;
        return new FrameCue(sd, cos, hand is not null, B, seg!, delta, WristHeight(f.Image, kk),
            near, C, D, (B && near && C) || D);
    }

    // --- Tramos ------------------------------------------------------------

    /// <summary>contact.py:424 spans.</summary>
    public static List<(double a, double b)> Spans(IReadOnlyList<bool> touch, double fps, int gap = 7, int minLen = 8)
    {
        // Indexes of the touching frames, in ascending order, so each one either extends the last
        // span or starts a new one.
        var idx = Enumerable.Range(0, touch.Count).Where(i => touch[i]).ToList();
        var segs = new List<(int a, int b)>();
        foreach (int i in idx)
        {
            // Up to gap non-touching frames may sit between two touches. Example: touches at 0–4
            // and 10–12 leave 5 frames between them, so they merge into 0–12.
            if (segs.Count > 0 && i - segs[^1].b - 1 <= gap)
                segs[^1] = (segs[^1].a, i);
            else segs.Add((i, i));
        }
        // Spans shorter than minLen frames are dropped. Ends are frame indexes divided by fps, so
        // 0–12 at 30 fps becomes 0 to 0.4 s, with the end marking the last touching frame.
        return segs.Where(s => (s.b - s.a + 1) >= minLen).Select(s => (s.a / fps, s.b / fps)).ToList();
    }
}
