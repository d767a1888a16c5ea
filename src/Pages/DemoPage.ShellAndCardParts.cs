/*
 * Turns the selected appearance entries into drawable parts on the avatar body and places them on
 * the scene. BuildShellsFor resolves each entry through the catalog and takes one of three paths:
 * a rigid glb model, generated glasses, or a cloth shell that passes through the band, garter,
 * necktie, footwear, unwrapping, lacing and trim builders. All results then go to TrimInnerShells,
 * which drops inner triangles hidden by later opaque shells. Their largest lift, together with the
 * body's lowest point, sets how high the actor stands. BuildShells must run before ApplyHairHide,
 * which reads the hair-hiding volume it stores; cards and textures are resolved separately and
 * handed to the scene by the Add methods.
 */
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Appearance;
using NorroRia.Bake;
using static NorroRia.Bake.LightGarments;
using NorroRia.Pattern;
using NorroRia.Pattern.Fabric;
using NorroRia.Rbfx;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>襟の折り返しだけに属する頂点。着方の計画に品目があればそこから、無ければ索引表から引く。</summary>
    private static HashSet<int> CollarDropVertices(string garmentId, BakeData bake, LivePlan plan)
    {
        // When the plan holds this garment, the vertices come from its input. A missing plan, or a
        // plan that lacks the garment, falls back to the table keyed by the bake's index array,
        // and null is returned when that table has no entry either.
        if (plan != null)
        {
            int index = plan.IndexOf(garmentId);
            if (index >= 0)
            {
                return GarmentBaker.CollarFallOnlyVertices(plan.Garments[index].Garment.Input);
            }
        }
        if (!GarmentBaker.CollarFallByIndices.TryGetValue(bake.Indices, out HashSet<int> vertices))
        {
            return null;
        }
        return vertices;
    }

    /// <summary>パフ袖の縫い目（最初の列と口）の頂点。パフ袖が無ければ null。</summary>
    private static HashSet<int> PuffSeamVertices(LivePlan plan, string garmentId)
    {
        // A null plan gives -1 here, so a missing plan and a garment absent from the plan both
        // return null.
        int index = plan?.IndexOf(garmentId) ?? -1;
        if (index < 0)
        {
            return null;
        }
        DressTiers tiers = plan.Garments[index].Garment.Tiers;
        PuffSleeve[] puffs = tiers?.Puffs;
        if (puffs == null || puffs.Length == 0)
        {
            return null;
        }
        var seam = new HashSet<int>();
        foreach (PuffSleeve puff in tiers.Puffs)
        {
            // Each puff owns the vertex range [First, First + VertexCount); the first Cols of them
            // form the first row. For example, with First=100 and Cols=8, vertices 100–107 are
            // seam vertices, as is every lip vertex that IsLip reports in the range. The set
            // removes duplicates across puffs.
            for (int v = puff.First; v < puff.First + puff.VertexCount; v++)
            {
                if (v < puff.First + puff.Cols || puff.IsLip(v))
                {
                    seam.Add(v);
                }
            }
        }
        return seam;
    }

    private List<(AppearanceItem, BodyShellBuilder.Shell)> BuildShells(BodySeedSkin.Result bodySkin)
    {
        // Cleared first so that an exception thrown out of BuildShellsFor leaves no hair-hiding
        // volume from an earlier build; ApplyHairHide would otherwise reapply it.
        _lastHairHide = null;
        List<(AppearanceItem, BodyShellBuilder.Shell)> shells = BuildShellsFor(_scene, _items, bodySkin, out HairHideVolume hairHide, out double liftCm);
        ApplyActorLift(_scene, bodySkin, liftCm);
        _lastHairHide = hairHide;
        return shells;
    }

    private List<(AppearanceItem, BodyShellBuilder.Shell)> BuildShellsFor(SceneAssembler sc, IReadOnlyList<JsonNode> items, BodySeedSkin.Result bodySkin, out HairHideVolume hairHideOut, out double liftCm)
    {
        var shells = new List<(AppearanceItem, BodyShellBuilder.Shell)>();
        hairHideOut = null;
        liftCm = 0d;
        // The empty check runs on the list WithLowerCover returns, not on the caller's list.
        items = WithLowerCover(sc, items);
        if (items.Count == 0)
        {
            return shells;
        }
        if (_catalog == null || _rigdef is not JsonElement rigdef)
        {
            Log("[Shell] 品目の一覧か骨格の定義が無いので殻を作らない");
            return shells;
        }
        Stopwatch watch = Stopwatch.StartNew();
        // The welded body, the landmarks and the bone axes are computed once and shared by every
        // item below.
        var welded = new BodyShellBuilder.WeldedBody(bodySkin);
        Dictionary<string, Vec3> landmarks = RigLandmarks.Evaluate(bodySkin, rigdef);
        Dictionary<string, (Vec3, Vec3)> boneAxes = RigLandmarks.BoneAxes(rigdef, landmarks);
        // One lift value per welded vertex, shared by all cloth items in list order, so whatever
        // an earlier builder writes is visible to the builders of later items.
        double[] lift = new double[welded.Positions.Length];
        HairHideVolume hairHide = null;
        foreach (JsonNode node in items)
        {
            try
            {
                AppearanceItem item = _catalog.Resolve(node);
                RigidSpec rigidSpec = item.Rigid;
                RigidModelSpec model = rigidSpec?.Model;
                // Rigid items with a glb model take this path. Only the first item that reports a
                // hair-hiding volume sets it; later ones are ignored.
                if (model != null)
                {
                    string glbPath = RigidModelGlbPath(model.Glb);
                    if (glbPath == null)
                    {
                        Log($"[Rigid] 品目「{item.Id}」の glb「{model.Glb}」を読めない");
                        continue;
                    }
                    RigidModelBuilder.Result built = RigidModelBuilder.Build(item.Id, rigidSpec, GlbMesh.Load(glbPath), bodySkin, landmarks);
                    Log("[Rigid] " + built.Note);
                    foreach (BodyShellBuilder.Shell part in built.Shells)
                    {
                        shells.Add((item, part));
                    }
                    if (built.HairHide != null && hairHide == null)
                    {
                        hairHide = built.HairHide;
                    }
                    continue;
                }

                // A rigid item without a model can only be generated, and only the "glasses"
                // generator is handled; it needs the scene's face mesh.
                RigidSpec rigid = item.Rigid;
                if (rigid != null)
                {
                    FaceMeshSource face = sc.FaceSource;
                    if (face == null)
                    {
                        Log("[Rigid] 顔メッシュを読めないので品目「" + item.Id + "」を作れない");
                        continue;
                    }
                    if (rigid.Generate != "glasses")
                    {
                        Log($"[Rigid] 品目「{item.Id}」の model（{rigid.Generate}{rigid.Glb}）は扱えない");
                        continue;
                    }
                    var (frame, temples, lenses, fit) = GlassesBuilder.Build(item.Id, rigid, face, bodySkin, landmarks);
                    // With RigidRepeat above zero, the glasses are built again three more times
                    // only to log comparison results; the shells actually added are still the
                    // first ones.
                    if (RigidRepeat > 0)
                    {
                        Log("[RigidRepeat] " + item.Id + ": " + RigidRepeatCheck(() =>
                        {
                            var again = GlassesBuilder.Build(item.Id, rigid, face, bodySkin, landmarks);
                            return new[] { again.Item1, again.Item2, again.Item3 };
                        }, new[] { frame, temples, lenses }));
                        Log("[RigidRepeat] " + item.Id + " 途中の量: " + RigidRecordCheck(() =>
                        {
                            GlassesBuilder.Build(item.Id, rigid, face, bodySkin, landmarks);
                        }));
                        Log("[RigidRepeat] " + item.Id + " 指紋と合わせ: " + RigidFitCheck(
                            () => GlassesBuilder.Build(item.Id, rigid, face, bodySkin, landmarks),
                            (frame, temples, lenses, fit), rigid));
                    }
                    Log("[Rigid] " + frame.Note);
                    Log("[Rigid] " + temples.Note);
                    shells.Add((item, frame));
                    shells.Add((item, temples));
                    // Lenses may be absent; frame and temples are always added.
                    if (lenses != null)
                    {
                        Log("[Rigid] " + lenses.Note);
                        shells.Add((item, lenses));
                    }
                    continue;
                }

                ShellSpec spec = item.Shell;
                // Items with only cards produce no shell here and are not logged, because
                // BuildCards handles them; only items with neither are reported as unsupported.
                if (spec == null)
                {
                    if (item.Cards == null)
                    {
                        Log($"[Shell] 品目「{item.Id}」の種類 {item.Kind} はまだ扱えない");
                    }
                    continue;
                }
                BodyShellBuilder.Shell shell;
                BodyShellBuilder.Shell band = null;
                // A top band builds the main shell and a separate band shell together; otherwise
                // only the plain body shell is built. Both write into the shared lift array.
                if (spec.TopBand != null)
                {
                    (shell, band) = TopBandBuilder.Build(item.Id, welded, spec, landmarks, lift, bodySkin, boneAxes);
                }
                else
                {
                    shell = BodyShellBuilder.Build(item.Id, welded, spec, landmarks, lift);
                }
                GarterSpec garter = spec.Garter;
                if (garter != null)
                {
                    shell = GarterBuilder.Build(item.Id, shell, garter, landmarks);
                }
                NecktieSpec necktie = spec.Necktie;
                if (necktie != null)
                {
                    shell = NecktieBuilder.Build(item.Id, shell, necktie, landmarks);
                }
                // Applied after the garter and necktie builders, so the flag is present on
                // whatever shell they return.
                if (spec.HideUnderClothFlag)
                {
                    shell = shell with { HideUnderCloth = true };
                }
                ShaftSpec shaft = spec.Shaft;
                if (shaft != null)
                {
                    shell = FootwearBuilder.FlareShaft(shell, shaft, landmarks);
                }
                BodyShellBuilder.Shell sole = null;
                if (spec.Footwear != null)
                {
                    (shell, sole) = FootwearBuilder.Apply(shell, welded, spec, landmarks);
                }
                // Textured shells are unwrapped for UVs, except neckties.
                if (spec.Material.Texture != null && spec.Necktie == null)
                {
                    shell = ShellUnwrapper.Apply(shell, bodySkin, boneAxes, landmarks, out ShellUnwrapper.Stats _);
                }
                // Lacing and trim are fitted to this shell as it was before the boot merge.
                // Setting ATOI_BOOT_MERGE to "0" keeps the sole as its own part.
                BodyShellBuilder.Shell upper = shell;
                if (sole != null && spec.Shaft != null && Environment.GetEnvironmentVariable("ATOI_BOOT_MERGE") != "0")
                {
                    Log("[Shell] " + sole.Note);
                    // After the merge the sole is part of the shell, so it is cleared and never
                    // added twice.
                    shell = FootwearBuilder.MergeBoot(shell, sole, 4d);
                    sole = null;
                }
                BodyShellBuilder.Shell eyelets = null;
                BodyShellBuilder.Shell laces = null;
                BodyShellBuilder.Shell bows = null;
                LacingSpec lacing = spec.Lacing;
                if (lacing != null)
                {
                    (eyelets, laces) = LacingBuilder.Build(item.Id, upper, welded, lacing, landmarks);
                    Log("[Shell] " + eyelets.Note);
                    // Only the text before the first "／" of the note is logged.
                    Log("[Shell] " + laces.Note.Split('／')[0]);
                }
                BootTrimSpec trim = spec.Trim;
                if (trim != null)
                {
                    BootTrimBuilder.Parts parts = BootTrimBuilder.Build(item.Id, upper, welded, trim, spec.Lacing?.ColumnCm ?? 1.2, landmarks);
                    Log("[Shell] " + parts.Note);
                    // Straps are appended to the main shell. Buckles are appended to the eyelets,
                    // and the cuff to the laces; when either is missing, a copy of the trim part
                    // given the item's material takes its place.
                    shell = BootTrimBuilder.Append(shell, parts.Straps);
                    BodyShellBuilder.Shell buckles;
                    if (eyelets != null)
                    {
                        buckles = BootTrimBuilder.Append(eyelets, parts.Buckles);
                    }
                    else
                    {
                        buckles = parts.Buckles with { Material = spec.Material };
                    }
                    eyelets = buckles;
                    BodyShellBuilder.Shell cuff;
                    if (laces != null)
                    {
                        cuff = BootTrimBuilder.Append(laces, parts.Cuff);
                    }
                    else
                    {
                        cuff = parts.Cuff with { Material = spec.Material };
                    }
                    laces = cuff;
                    bows = parts.Bows;
                }
                // Parts are added in a fixed order: main shell, sole, band, eyelets, laces, bows.
                // Bows with no vertices are skipped.
                Log($"[Shell] {shell.Note.Split('／')[0]}…（頂点 {shell.VertexCount}）");
                shells.Add((item, shell));
                if (sole != null)
                {
                    Log("[Shell] " + sole.Note);
                    shells.Add((item, sole));
                }
                if (band != null)
                {
                    Log("[Shell] " + band.Note);
                    shells.Add((item, band));
                }
                if (eyelets != null)
                {
                    shells.Add((item, eyelets));
                }
                if (laces != null)
                {
                    shells.Add((item, laces));
                }
                if (bows != null && bows.VertexCount > 0)
                {
                    shells.Add((item, bows));
                }
            }
            catch (Exception ex)
            {
                // A failing item is logged and skipped; the other items still build.
                Log("[Shell] 品目「" + AppearanceItem.IdOf(node) + "」を作れない: " + ex.Message);
            }
        }
        // The lift is taken after trimming, so it comes only from parts that remain; an empty list
        // gives zero.
        shells = TrimInnerShells(shells, welded);
        liftCm = shells.Count > 0 ? shells.Max(r => r.Item2.LiftCm) : 0d;
        hairHideOut = hairHide;
        Log($"[Shell] {sc.Name}：殻 {shells.Count} 部分を作った（{watch.ElapsedMilliseconds}ms）");
        return shells;
    }

    /// <summary>後から重なる不透明な殻に覆われる三角形を内側の殻から外す（ATOI_SHELL_TRIM=0 で外さない）。</summary>
    private List<(AppearanceItem, BodyShellBuilder.Shell)> TrimInnerShells(List<(AppearanceItem, BodyShellBuilder.Shell)> shells, BodyShellBuilder.WeldedBody body)
    {
        // Setting the variable to "0" returns the list unchanged.
        if (Environment.GetEnvironmentVariable("ATOI_SHELL_TRIM") == "0")
        {
            return shells;
        }
        BodySeedSkin.Result seed = body.Seed;
        var result = new List<(AppearanceItem, BodyShellBuilder.Shell)>(shells.Count);
        // Order in the list defines layering: only shells later than i can cover shell i. Rigid
        // items and empty shells are never trimmed.
        for (int i = 0; i < shells.Count; i++)
        {
            var (item, shell) = shells[i];
            if (item.Rigid != null || shell.VertexCount == 0)
            {
                result.Add((item, shell));
                continue;
            }
            var covered = new HashSet<int>();
            for (int j = i + 1; j < shells.Count; j++)
            {
                var (outerItem, outer) = shells[j];
                // Parts of the same item never cover each other.
                if (outerItem.Id == item.Id)
                {
                    continue;
                }
                ShellSpec outerSpec = outerItem.Shell;
                // An outer shell counts only if its spec hides skin and it has one covered flag
                // per body triangle.
                if (outerSpec == null || !outerSpec.HidesSkin || outer.CoveredTriangle.Length * 3 != seed.Indices.Length)
                {
                    continue;
                }
                for (int t = 0; t < outer.CoveredTriangle.Length; t++)
                {
                    if (!outer.CoveredTriangle[t])
                    {
                        continue;
                    }
                    for (int k = 0; k < 3; k++)
                    {
                        // Covered body vertices are stored by weld index, so vertices duplicated
                        // along seams count as one.
                        covered.Add(body.WeldOf[(int)seed.Indices[t * 3 + k]]);
                    }
                }
            }
            if (covered.Count == 0)
            {
                result.Add((item, shell));
                continue;
            }

            // A shell vertex is hidden only if it maps to a body vertex (a negative index or a
            // missing map means never) whose welded vertex is covered.
            bool Hidden(uint v)
            {
                int[] bodyVertexOf = shell.BodyVertexOfShell;
                if (bodyVertexOf == null || v >= bodyVertexOf.Length)
                {
                    return false;
                }
                int bodyVertex = bodyVertexOf[(int)v];
                return bodyVertex >= 0 && covered.Contains(body.WeldOf[bodyVertex]);
            }

            var kept = new List<uint>(shell.Indices.Length);
            for (int t = 0; t + 2 < shell.Indices.Length; t += 3)
            {
                // A triangle is dropped only when all three of its vertices are hidden; triangles
                // along the edge of the covered area stay.
                if (!Hidden(shell.Indices[t]) || !Hidden(shell.Indices[t + 1]) || !Hidden(shell.Indices[t + 2]))
                {
                    kept.Add(shell.Indices[t]);
                    kept.Add(shell.Indices[t + 1]);
                    kept.Add(shell.Indices[t + 2]);
                }
            }
            int dropped = (shell.Indices.Length - kept.Count) / 3;
            if (dropped == 0)
            {
                result.Add((item, shell));
                continue;
            }
            // Surviving vertices are renumbered in order of first use. For example, kept indices
            // 5,2,5,9 give order [5,2,9] and remap 5→0, 2→1, 9→2.
            var remap = new int[shell.VertexCount];
            Array.Fill(remap, -1);
            var order = new List<int>();
            foreach (uint v in kept)
            {
                if (remap[(int)v] < 0)
                {
                    remap[(int)v] = order.Count;
                    order.Add((int)v);
                }
            }

            // Copies stride elements for each surviving vertex, in new order; four for bone
            // indices and weights. Null arrays stay null.
            T[] Pick<T>(T[] source, int stride)
            {
                if (source == null)
                {
                    return null;
                }
                var picked = new T[order.Count * stride];
                for (int n = 0; n < order.Count; n++)
                {
                    Array.Copy(source, order[n] * stride, picked, n * stride, stride);
                }
                return picked;
            }

            BodyShellBuilder.Shell trimmed = shell with
            {
                RestCm = Pick(shell.RestCm, 1),
                BaseCm = Pick(shell.BaseCm, 1),
                Normals = Pick(shell.Normals, 1),
                BoneIndices = Pick(shell.BoneIndices, 4),
                BoneWeights = Pick(shell.BoneWeights, 4),
                BodyVertexOfShell = Pick(shell.BodyVertexOfShell, 1),
            };
            float[] uv = shell.Uv;
            // UVs are compacted only when they hold exactly two floats per vertex; any other array
            // is kept as it is.
            trimmed = trimmed with
            {
                Uv = uv != null && uv.Length == shell.VertexCount * 2 ? Pick(uv, 2) : shell.Uv,
                Indices = kept.Select(v => (uint)remap[(int)v]).ToArray(),
                Note = shell.Note + $"／外側の殻の下 {dropped} 三角形と頂点 {shell.VertexCount - order.Count} を外した",
            };
            Log($"[Shell] {shell.ItemId}：外側の不透明な殻に覆われる三角形 {dropped}/{shell.TriangleCount}・頂点 {shell.VertexCount - order.Count}/{shell.VertexCount} を描かない");
            result.Add((item, trimmed));
        }
        return result;
    }

    /// <summary>靴底の厚みと体の最低点から人物を床の上へ持ち上げる。</summary>
    private void ApplyActorLift(SceneAssembler sc, BodySeedSkin.Result bodySkin, double shellLiftCm)
    {
        // Lift = max(sole lift, −lowest body Y, 0). For example, a lowest Y of −2.5 cm with a 1.8
        // cm sole gives 2.5 cm; a body with no vertices counts only the sole.
        double lowest = double.PositiveInfinity;
        foreach (Vec3 v in bodySkin.Vertices)
        {
            lowest = Math.Min(lowest, v.Y);
        }
        double lift = Math.Max(shellLiftCm, double.IsInfinity(lowest) ? 0d : Math.Max(0d, -lowest));
        // The change is logged only when it exceeds 1e-6 cm, but the value is always assigned.
        if (Math.Abs(lift - sc.ActorLiftCm) > 1e-06)
        {
            Log($"[Shell] {sc.Name}：人物の持ち上げ {sc.ActorLiftCm:F2}→{lift:F2}cm（靴底 {shellLiftCm:F2}・体の最低点 {lowest:F2}）");
        }
        sc.ActorLiftCm = lift;
    }

    private void ApplyHairHide()
    {
        // Logs only when the scene reports that the volume changed.
        var (changed, note) = _scene.SetHairHide(_lastHairHide);
        if (changed)
        {
            Log("[Hat] 髪を消す範囲 → " + note);
        }
    }

    /// <summary>glb をファイルとして読める場所に置いてそのパスを返す。読めなければ null。</summary>
    private static string RigidModelGlbPath(string name)
    {
        try
        {
            // An existing file path is used as is; otherwise the packaged asset is copied into the
            // cache and overwritten on every call.
            if (File.Exists(name))
            {
                return name;
            }
            string dir = Path.Combine(FileSystem.CacheDirectory, "appearance_models");
            Directory.CreateDirectory(dir);
            // Slashes become underscores, so "models/hat.glb" is cached as "models_hat.glb".
            string path = Path.Combine(dir, name.Replace('/', '_').Replace('\\', '_'));
            using Stream source = FileSystem.OpenAppPackageFileAsync(name).GetAwaiter().GetResult();
            using FileStream target = File.Create(path);
            source.CopyTo(target);
            return path;
        }
        catch (Exception ex)
        {
            Log("[Rigid] glb「" + name + "」を読めない: " + ex.Message);
            return null;
        }
    }

    private (bool, string) AddShellPart(AppearanceItem item, BodyShellBuilder.Shell shell)
    {
        return AddShellPart(_scene, item, shell);
    }

    private (bool, string) AddShellPart(SceneAssembler sc, AppearanceItem item, BodyShellBuilder.Shell shell)
    {
        // The material comes from the shell first, then the item's shell spec, then the rigid
        // spec, and finally a mid-grey default.
        ShellMaterial material = shell.Material ?? item.Shell?.Material ?? item.Rigid?.Material ?? new ShellMaterial(0.5f, 0.5f, 0.5f, 1f, 0.7f, null, 10);
        // Generated rigid parts, and parts whose ids end in /eyelets, /laces or /sole, are treated
        // as closed surfaces even without the flag.
        bool closed = shell.ClosedSurface
            || (item.Rigid != null && item.Rigid.Model == null)
            || shell.ItemId.EndsWith("/eyelets", StringComparison.Ordinal)
            || shell.ItemId.EndsWith("/laces", StringComparison.Ordinal)
            || shell.ItemId.EndsWith("/sole", StringComparison.Ordinal);
        // The last argument tells the scene whether the part is rigid.
        return sc.AddShell(shell, material, ShellTexturePath(material), closed, item.Rigid != null);
    }

    private List<(AppearanceItem, CardsSpec)> BuildCards()
    {
        return BuildCards(_items);
    }

    /// <summary>
    /// Each entry is resolved again here, and WithLowerCover is not applied, so only entries in the
    /// given list yield cards.
    /// </summary>
    private List<(AppearanceItem, CardsSpec)> BuildCards(IReadOnlyList<JsonNode> items)
    {
        var cards = new List<(AppearanceItem, CardsSpec)>();
        if (items.Count == 0 || _catalog == null)
        {
            return cards;
        }
        foreach (JsonNode node in items)
        {
            try
            {
                AppearanceItem item = _catalog.Resolve(node);
                CardsSpec spec = item.Cards;
                if (spec != null)
                {
                    cards.Add((item, spec));
                }
            }
            catch (Exception ex)
            {
                Log("[Cards] 品目「" + AppearanceItem.IdOf(node) + "」を作れない: " + ex.Message);
            }
        }
        return cards;
    }

    private (bool, string) AddCardsPart(AppearanceItem item, CardsSpec spec)
    {
        return AddCardsPart(_scene, item, spec);
    }

    private (bool, string) AddCardsPart(SceneAssembler sc, AppearanceItem item, CardsSpec spec)
    {
        return sc.AddCards(item.Id, spec, ShellTexturePath(spec.Material));
    }

    /// <summary>柄の画像をファイルとして読める場所に置いてそのパスを返す（gen: は生成、同梱分は中身が変わったときだけ書き直す）。</summary>
    private static string ShellTexturePath(ShellMaterial material)
    {
        string texture = material.Texture;
        if (texture == null || texture.Length <= 0)
        {
            return null;
        }
        try
        {
            // Textures prefixed "gen:" are made by FabricTiles in the cache rather than read from
            // the package.
            if (texture.StartsWith("gen:", StringComparison.Ordinal))
            {
                return FabricTiles.EnsureItemTexture(FileSystem.CacheDirectory, texture);
            }
            if (File.Exists(texture))
            {
                return texture;
            }
            string dir = Path.Combine(FileSystem.CacheDirectory, "appearance_textures");
            Directory.CreateDirectory(dir);
            // Packaged textures are cached under their relative path with slashes turned into
            // underscores, so two with the same name in different folders get separate cache files.
            string path = Path.Combine(dir, texture.Replace('/', '_').Replace('\\', '_'));
            using Stream source = FileSystem.OpenAppPackageFileAsync("appearance/textures/" + texture).GetAwaiter().GetResult();
            using var memory = new MemoryStream();
            source.CopyTo(memory);
            byte[] bytes = memory.ToArray();
            // The cached file is rewritten only when its bytes differ from the packaged ones.
            if (!File.Exists(path) || !File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes))
            {
                File.WriteAllBytes(path, bytes);
            }
            return path;
        }
        catch (Exception ex)
        {
            // Any failure yields null, so the part is added without a texture.
            Log("[Shell] 柄「" + texture + "」を読めない: " + ex.Message);
            return null;
        }
    }
}
