/*
 * Rasterizes projected triangles into per-pixel depth buffers to find which body triangle,
 * clothing surface or other geometry lies nearest the camera at each pixel. It also builds skinned
 * mouth-part meshes through the native bridge. CameraProjection turns world points into pixel
 * coordinates plus view depth, and the rasterizers consume those points. Small plot objects carry
 * a triangle index or clothing id and keep the nearest hit per pixel in arrays held by DepthGrid. Report
 * helpers turn the hits into rows with labels and bone names, while MouthBuild skins each mouth
 * part, creates its node, model and material, and appends its buffers to gpu.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using NorroRia.Morph;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    private sealed partial class DepthGrid
    {
        /// <summary>
        /// Calls plot for every pixel whose centre lies inside the projected triangle, edges
        /// included, passing the row-major pixel index, depth interpolated from the three Z values,
        /// and the signed screen area. Dividing by the signed area fills both windings. Project
        /// returns NaN X for a vertex at or behind the near limit, so one such vertex drops the
        /// whole triangle.
        /// </summary>
        internal void RasterizeTriangle(Vector3 p0, Vector3 p1, Vector3 p2, Action<int, float, float> plot)
        {
            if (!float.IsFinite(p0.X) || !float.IsFinite(p1.X) || !float.IsFinite(p2.X))
            {
                return;
            }
            // Box snapped outward and clamped to the image: X spanning 2.3 to 5.7 gives columns 2
            // to 6. A triangle fully off screen leaves min above max, so the loops never run.
            int minX = Math.Max(0, (int)MathF.Floor(MathF.Min(p0.X, MathF.Min(p1.X, p2.X))));
            int maxX = Math.Min(width - 1, (int)MathF.Ceiling(MathF.Max(p0.X, MathF.Max(p1.X, p2.X))));
            int minY = Math.Max(0, (int)MathF.Floor(MathF.Min(p0.Y, MathF.Min(p1.Y, p2.Y))));
            int maxY = Math.Min(height - 1, (int)MathF.Ceiling(MathF.Max(p0.Y, MathF.Max(p1.Y, p2.Y))));
            // Twice the signed area; a near-zero value marks a sliver with no interior, and
            // skipping it avoids dividing by zero below.
            float area = (p1.X - p0.X) * (p2.Y - p0.Y) - (p1.Y - p0.Y) * (p2.X - p0.X);
            if (MathF.Abs(area) < 1e-9f)
            {
                return;
            }
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float cx = x + 0.5f;
                    float cy = y + 0.5f;
                    // Barycentric weights, each the sub-area opposite one vertex over the whole
                    // area, so inside all lie in 0..1 and sum to 1; at the centroid each is about
                    // one third.
                    float w0 = ((p1.X - cx) * (p2.Y - cy) - (p1.Y - cy) * (p2.X - cx)) / area;
                    float w1 = ((p2.X - cx) * (p0.Y - cy) - (p2.Y - cy) * (p0.X - cx)) / area;
                    float w2 = 1f - w0 - w1;
                    // Not-less-than-zero keeps centres lying exactly on an edge, so pixels on a
                    // shared edge are plotted by both neighbouring triangles.
                    if (!(w0 < 0f) && !(w1 < 0f) && !(w2 < 0f))
                    {
                        plot(y * width + x, w0 * p0.Z + w1 * p1.Z + w2 * p2.Z, area);
                    }
                }
            }
        }
        /// <summary>
        /// Keeps only the nearest depth, with no owner recorded; otherDepth must start above any
        /// real depth or nothing is stored.
        /// </summary>
        internal void PlotOtherDepth(int i, float z, float area)
        {
            if (z < otherDepth[i])
            {
                otherDepth[i] = z;
            }
        }
        /// <summary>
        /// Chooses among the four skin weights of the triangle's first corner only; on a tie the
        /// earlier slot wins because the test is strictly greater.
        /// </summary>
        internal string DominantBone(int tri)
        {
            int vertex = (int)idx[tri * 3];
            int best = 0;
            for (int slot = 1; slot < 4; slot++)
            {
                if (owner.BodySkin.BoneWeights[vertex * 4 + slot] > owner.BodySkin.BoneWeights[vertex * 4 + best])
                {
                    best = slot;
                }
            }
            return owner.BodySkin.Bones[owner.BodySkin.BoneIndices[vertex * 4 + best]].Name;
        }
        /// <summary>
        /// Ids pack a label index and a local index as label*1000000 + local, so 2000015 reads as
        /// labels[2] then #15. Negative ids mean no surface and yield a fixed marker.
        /// </summary>
        internal string DescribeId(int id)
        {
            if (id >= 0)
            {
                return $"{labels[id / 1000000]}#{id % 1000000}";
            }
            return "なし";
        }
        /// <summary>
        /// The key becomes the first element and the stored tri the second; boneCache must hold an
        /// entry for every key passed in.
        /// </summary>
        internal (int tri, int id, string bone, string rival, float depth) ToReportRow(KeyValuePair<int, (int tri, int other, float depth)> kv)
        {
            return (kv.Key, kv.Value.tri, boneCache[kv.Key], DescribeId(kv.Value.other), kv.Value.depth);
        }
    }

    /// <summary>
    /// Plot callback for body triangles: tri is set before each triangle is rasterized, so the
    /// winner's index lands in bodyTri beside its depth.
    /// </summary>
    private sealed class BodyDepthPlot
    {
        public int tri;
        public SceneAssembler.DepthGrid outer;
        internal void Plot(int i, float z, float area)
        {
            // Strictly nearer only, so at equal depth the triangle drawn first keeps the pixel.
            if (z < outer.bodyDepth[i])
            {
                outer.bodyDepth[i] = z;
                outer.bodyTri[i] = tri;
            }
        }
    }

    private sealed class ClothDepthPlot
    {
        public int id;
        public SceneAssembler.DepthGrid outer;
        internal void Plot(int i, float z, float area)
        {
            if (z < outer.clothDepth[i])
            {
                outer.clothDepth[i] = z;
                outer.clothId[i] = id;
                // Records the winning triangle's screen-space winding as +1 or -1 from the sign of
                // its area.
                outer.clothSign[i] = (sbyte)(area > 0f ? 1 : -1);
            }
        }
    }

    /// <summary>
    /// Pinhole camera: inv rotates world offsets into view space with +Z forward, and tanX and tanY
    /// are the frustum slopes across width and height.
    /// </summary>
    private sealed class CameraProjection
    {
        public Vector3 cameraPosition;
        public Quaternion inv;
        public float tanX;
        public int width;
        public float tanY;
        public int height;
        public List<string> labels;
        internal Vector3 Project(Vector3 p)
        {
            Vector3 view = Vector3.Transform(p - cameraPosition, inv);
            // Points no more than 0.001 ahead get NaN X and Y, which the rasterizers take as a
            // reason to drop the triangle; Z is still returned.
            if (view.Z <= 0.001f)
            {
                return new Vector3(float.NaN, float.NaN, view.Z);
            }
            // Perspective divide, then mapping to pixels with Y flipped so row 0 is the top: view
            // (0,0,5) lands at the image centre, and X equal to Z times tanX lands at the right
            // edge.
            return new Vector3((view.X / (view.Z * tanX) + 1f) * 0.5f * width, (1f - view.Y / (view.Z * tanY)) * 0.5f * height, view.Z);
        }
        /// <summary>
        /// Same coverage and depth rules as RasterizeTriangle, but writes the nearest depth and the
        /// given id straight into caller arrays of width*height.
        /// </summary>
        internal void RasterizeIds(Vector3 p0, Vector3 p1, Vector3 p2, int id, float[] depth, int[] ids)
        {
            if (!float.IsFinite(p0.X) || !float.IsFinite(p1.X) || !float.IsFinite(p2.X))
            {
                return;
            }
            int minX = Math.Max(0, (int)MathF.Floor(MathF.Min(p0.X, MathF.Min(p1.X, p2.X))));
            int maxX = Math.Min(width - 1, (int)MathF.Ceiling(MathF.Max(p0.X, MathF.Max(p1.X, p2.X))));
            int minY = Math.Max(0, (int)MathF.Floor(MathF.Min(p0.Y, MathF.Min(p1.Y, p2.Y))));
            int maxY = Math.Min(height - 1, (int)MathF.Ceiling(MathF.Max(p0.Y, MathF.Max(p1.Y, p2.Y))));
            float area = (p1.X - p0.X) * (p2.Y - p0.Y) - (p1.Y - p0.Y) * (p2.X - p0.X);
            if (MathF.Abs(area) < 1e-9f)
            {
                return;
            }
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    float cx = x + 0.5f;
                    float cy = y + 0.5f;
                    float w0 = ((p1.X - cx) * (p2.Y - cy) - (p1.Y - cy) * (p2.X - cx)) / area;
                    float w1 = ((p2.X - cx) * (p0.Y - cy) - (p2.Y - cy) * (p0.X - cx)) / area;
                    float w2 = 1f - w0 - w1;
                    if (!(w0 < 0f) && !(w1 < 0f) && !(w2 < 0f))
                    {
                        float z = w0 * p0.Z + w1 * p1.Z + w2 * p2.Z;
                        int pixel = y * width + x;
                        if (z < depth[pixel])
                        {
                            depth[pixel] = z;
                            ids[pixel] = id;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Decodes the id with the same packing as DescribeId but has no negative branch, so it
        /// expects a non-negative id.
        /// </summary>
        internal (int tri, int id, string where, float depth) ToReportRow(KeyValuePair<int, (int tri, int id, float depth)> kv)
        {
            return (kv.Key, kv.Value.tri, $"{labels[kv.Value.id / 1000000]}#{kv.Value.id % 1000000}", kv.Value.depth);
        }
    }

    private sealed class FaceSeedLoader
    {
        public string seedPath;
        /// <summary>
        /// MouthBuild reaches the assembler's name, log and node placement through owner.
        /// </summary>
        public SceneAssembler owner;
        internal NorroRia.Appearance.FaceMeshSource LoadSeed()
        {
            return NorroRia.Appearance.FaceMeshSource.Load(seedPath);
        }
    }

    private sealed class MouthBuild
    {
        public NorroRia.Appearance.FaceCardsRig rig;
        public string[] only;
        public MouthParts parts;
        public int head;
        public int jaw;
        public List<MouthPartGpu> gpu;
        public string dir;
        public MouthParts.Part[] merge;
        public SceneAssembler.FaceSeedLoader outer;
        public Func<MouthParts.Part, bool> partFilter;

        internal Vector3? RestPositionOf(int landmark)
        {
            // A landmark without a rig slot yields null rather than a position.
            if (rig.SlotOf[landmark] < 0)
            {
                return default;
            }
            return new Vector3?(rig.RestPositions[rig.SlotOf[landmark]]);
        }
        internal bool IsSelected(MouthParts.Part p)
        {
            if (only != null)
            {
                // Parts are matched by reference; anything not teeth, tongue or inner lip is
                // treated as cavity. Example: only = {"teeth"} keeps just parts.Teeth.
                return only.Contains(p == parts.Teeth ? "teeth" : (p == parts.Tongue ? "tongue" : (p == parts.LipInner ? "lip" : "cavity")));
            }
            return true;
        }
        /// <summary>
        /// gpu.Count at entry numbers both the node name and the material file, so each new part
        /// gets distinct ones.
        /// </summary>
        internal void CreatePart(MouthParts.Part part, string material, (MouthParts.Part src, int first)[] sources)
        {
            int vertexCount = part.VertexCount;
            int[] boneIndices = new int[vertexCount * 4];
            float[] weights = new float[vertexCount * 4];
            for (int j = 0; j < vertexCount; j++)
            {
                // Head and Jaw anchors bind rigidly with weight 1 in the first slot and leave the
                // other three slots zero.
                switch (part.Anchors[j])
                {
                    case MouthParts.Anchor.Head:
                        boneIndices[j * 4] = head;
                        weights[j * 4] = 1f;
                        continue;
                    case MouthParts.Anchor.Jaw:
                        boneIndices[j * 4] = jaw;
                        weights[j * 4] = 1f;
                        continue;
                }
                // Other vertices copy all four influences of their landmark's rig slot, so that
                // landmark must map to a slot.
                int slot = rig.SlotOf[part.AnchorLandmark[j]];
                for (int m = 0; m < 4; m++)
                {
                    boneIndices[j * 4 + m] = rig.BoneIndices[slot * 4 + m];
                    weights[j * 4 + m] = rig.BoneWeights[slot * 4 + m];
                }
            }
            // Each bridge call returns zero on success and the chain short-circuits, so after the
            // first failure nothing later runs and the part throws with the last error. TrackDrawn
            // is skipped when TeethProbeHide is set and counts as failure when it returns false.
            if (RbfxBridge.DynamicMeshCreate((uint)vertexCount, part.Indices, out ulong mesh, part.Uv, true) != 0 || (RbfxBridge.CreateNode(this.outer.owner._name + "Mouth" + gpu.Count, out ulong node) != 0 || RbfxBridge.NodeAttachStaticModel(node, out var model) != 0 || RbfxBridge.DynamicMeshAttachToStaticModel(mesh, model) != 0 || !(NorroRia.Rbfx.SceneAssembler.TeethProbeHide || this.outer.owner.TrackDrawn(model, false, "口の中", 0uL))))
            {
                throw new InvalidOperationException(part.Name + "を出せない（err=" + RbfxBridge.GetLastError() + "）");
            }
            string s = dir;
            // The tick suffix keeps a rebuilt material from reusing an earlier file name.
            string text = Path.Combine(s, $"{gpu.Count}_{DateTime.UtcNow.Ticks}.material.xml");
            File.WriteAllText(text, material);
            ulong materialHandle = 0uL;
            // A material failure is only logged: the part is still added, with Material left at 0.
            if (RbfxBridge.MaterialCreateFromPath(text, out materialHandle) == 0)
            {
                RbfxBridge.StaticModelSetMaterialHandle(model, materialHandle);
            }
            else
            {
                outer.owner._log("[" + this.outer.owner._name + "] 歯：" + part.Name + "のマテリアルを作れない（err=" + RbfxBridge.GetLastError() + "）");
            }
            if (NorroRia.Rbfx.SceneAssembler.TeethProbeHide)
            {
                // A zero view mask hides the model from every camera while it stays in the scene.
                RbfxBridge.StaticModelSetViewMask(model, 0u);
            }
            outer.owner.PlaceActorNode(node);
            // For a merged part this counts vertices from the teeth source; for a single part, all
            // vertices if it is the teeth, else zero.
            int teethCount = ((sources != null) ? (from x in sources
                                                   where x.src == parts.Teeth
                                                   select x).Sum(x => x.src.VertexCount) : ((part == parts.Teeth) ? vertexCount : 0));
            // With no teeth source the default tuple gives an offset of 0.
            int teethFirst = ((sources != null) ? (from x in sources
                                                   where x.src == parts.Teeth
                                                   select x).FirstOrDefault().first : 0);
            // Idx and W hold four slots per vertex, Scratch three floats per vertex and Buffer one
            // vector per vertex.
            gpu.Add(new MouthPartGpu
            {
                Part = part,
                Sources = sources,
                Node = node,
                Mesh = mesh,
                Material = materialHandle,
                Model = model,
                Idx = boneIndices,
                W = weights,
                Scratch = new float[vertexCount * 3],
                Buffer = new RbfxVector3[vertexCount],
                TeethFirst = teethFirst,
                TeethCount = teethCount
            });
        }
        internal bool IsTeethSource((MouthParts.Part src, int first) x)
        {
            return x.src == parts.Teeth;
        }
        internal bool IsTeethFirstSource((MouthParts.Part src, int first) x)
        {
            return x.src == parts.Teeth;
        }
        internal bool IsNotTongue(MouthParts.Part p)
        {
            return p != parts.Tongue;
        }
        internal bool IsUnmerged(MouthParts.Part p)
        {
            // A merge list of fewer than two parts merges nothing, so every part counts as
            // unmerged.
            if (merge.Length > 1)
            {
                return !merge.Contains(p);
            }
            return true;
        }
    }

    /// <summary>
    /// Auto layout lets the runtime order these fields, so the struct cannot be marshalled to
    /// native code as is.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct SkeletonScope
    {
        public Dictionary<string, Quaternion> @global;
        public string[] names;
        public Dictionary<string, (Quaternion Rotation, Vector3 TranslationMeters)> local;
        public int[] parents;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct HairHideScope
    {
        public NorroRia.Appearance.HairHideVolume hide;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct FlipScope
    {
        public int[,] flipWhere;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct MeshScope
    {
        public Vector3[] orig;
        public uint[] idx;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct MaterialScope
    {
        public string dir;
        public string nodeName;
        public (float X, float Y, float Z) colorSrgb;
        public (string CoatPath, string NormalPath) texture;
        public float roughness;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct CountScope
    {
        public int n;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ShellScope
    {
        public SceneAssembler owner;
        public NorroRia.Appearance.BodyShellBuilder.Shell shell;
        public string texturePath;
        public NorroRia.Appearance.ShellMaterial material;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct ShellFlags
    {
        public bool textured;
        public bool translucent;
    }

    /// <summary>
    /// Explicit values keep the numbers stable wherever they are stored or compared.
    /// </summary>
    public enum GarmentDisplay
    {
        Skinned = 0,
        Dynamic = 1
    }
}
