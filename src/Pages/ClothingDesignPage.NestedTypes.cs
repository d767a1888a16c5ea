/*
 * Nested types for the clothing-design page: per-panel render state, cached UV layouts, appliqué
 * patches, the JSON models of a saved drape state, and a sleeve-cap curve mapper. Render entries
 * store native handles as ulong values next to index arrays and vector buffers. Snapshot classes
 * use init-only properties that System.Text.Json fills on deserialization; where JSON omits a
 * member, its initializer value stays. SleeveCapCurve turns a position along the armhole and a
 * fraction down the sleeve into pattern (U, V) by interpolating over a cumulative arc-length
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    public sealed partial record ActorTarget
    {
    }
    private sealed record TestImage(string Key, string Path, string What);
    /// <summary>
    /// Both arrays start empty rather than null, so code that iterates them before setup needs no
    /// null check.
    /// </summary>
    private sealed class ClothPanelRender
    {
        public PanelId Panel;
        public string MaterialPath = "";
        public ulong Mesh;
        public ulong Node;
        public ulong Component;
        public int[] RenderToPhysics = Array.Empty<int>();
        public RbfxMauiHost.Native.RbfxVector3[] RenderBuffer = Array.Empty<RbfxMauiHost.Native.RbfxVector3>();
    }
    /// <summary>
    /// Equality on this positional record compares the array members by reference, so two caches
    /// built from equal arrays are still unequal.
    /// </summary>
    private sealed record CachedPanelUv(PanelId Id, int[] LocalToPhysics, int[][] Triangles, LscmResult Uv);
    private sealed class GuidePanelRender
    {
        public ulong Mesh;
        public ulong Node;
        public int[] AnchorPhysicsIndices = Array.Empty<int>();
        public RbfxMauiHost.Native.RbfxVector3[] AnchorOffsets = Array.Empty<RbfxMauiHost.Native.RbfxVector3>();
        public RbfxMauiHost.Native.RbfxVector3[] RenderBuffer = Array.Empty<RbfxMauiHost.Native.RbfxVector3>();
    }
    private sealed class AppliquePatchRender
    {
        /// <summary>
        /// The null-forgiving initializer only quiets the compiler, so Patch must be assigned
        /// before any member reads it.
        /// </summary>
        public AppliquePatch Patch = null!;
        public Vec3[] Resolved = Array.Empty<Vec3>();
        public ulong Mesh;
        public ulong Node;
        public ulong Component;
        /// <summary>
        /// The tuple defaults to all zeros until it is assigned, which reads the same as a
        /// degenerate bounds box at the origin.
        /// </summary>
        public (double MinU, double MinV, double MaxU, double MaxV) UvBounds;
        public string TextureId = "", HostPanel = "", MaterialPath = "";
        public RbfxMauiHost.Native.RbfxVector3[] RenderBuffer = Array.Empty<RbfxMauiHost.Native.RbfxVector3>();
    }
    private sealed record DressStage2(WeldedGarment Garment, int BodiceVertexCount, IReadOnlyDictionary<string, JsonElement> SkirtDrapeOverrides, string Diagnostics);
    /// <summary>
    /// Properties without JsonPropertyName are named by the serializer options in use, while
    /// attributed ones always use the fixed snake_case names, so one manifest mixes both styles.
    /// </summary>
    private sealed class DrapeStateManifest
    {
        [JsonPropertyName("format")]
        public string Format
        {
            get;
            init;
        } = GarmentDrapeSnapshot.FormatId
        ;
        [JsonPropertyName("formatVersion")]
        public int FormatVersion
        {
            get;
            init;
        } = GarmentDrapeSnapshot.CurrentFormatVersion
        ;
        [JsonPropertyName("stats")]
        public DrapeStateStats Stats
        {
            get;
            init;
        } = new DrapeStateStats();
        /// <summary>
        /// The saved panel ids, one per panel written to the bindings and the UV layout.
        /// </summary>
        [JsonPropertyName("panels")]
        public string[] Panels
        {
            get;
            init;
        } = [];
        public int SchemaVersion
        {
            get;
            init;
        }
        public string VariantId
        {
            get;
            init;
        } = ""
        ;
        public string DisplayName
        {
            get;
            init;
        } = ""
        ;
        public string BodyId
        {
            get;
            init;
        } = ""
        ;
        public string GarmentId
        {
            get;
            init;
        } = ""
        ;
        [JsonPropertyName("garment_recipe_id")]
        public string GarmentRecipeId
        {
            get;
            init;
        } = ""
        ;
        [JsonPropertyName("garment_recipe_version")]
        public int GarmentRecipeVersion
        {
            get;
            init;
        }
        public string SavedAtUtc
        {
            get;
            init;
        } = ""
        ;
        public float TargetHeightCm
        {
            get;
            init;
        }
        [JsonPropertyName("resolved_parameters")]
        public Dictionary<string, object> ResolvedParameters
        {
            get;
            // The ordinal comparer makes keys case-sensitive. Values typed as object come back
            // from System.Text.Json as JsonElement, not as the original numbers or strings.
            init;
        } = new Dictionary<string, object>((IEqualityComparer<string>)StringComparer.Ordinal);
        [JsonPropertyName("derived_parameter_versions")]
        public Dictionary<string, int> DerivedParameterVersions
        {
            get;
            init;
        } = new Dictionary<string, int>((IEqualityComparer<string>)StringComparer.Ordinal);
        [JsonPropertyName("parameter_schema_version")]
        public int ParameterSchemaVersion
        {
            get;
            init;
        }
        /// <summary>
        /// An empty object serializes as {}, and on read these three members also come back as
        /// JsonElement.
        /// </summary>
        public object SourceMesh
        {
            get;
            init;
        } = new object();
        public object PatternParams
        {
            get;
            init;
        } = new object();
        public object Convergence
        {
            get;
            init;
        } = new object();
        [JsonPropertyName("assets")]
        public DrapeStateAssets Assets
        {
            get;
            init;
        } = new DrapeStateAssets();
        [JsonPropertyName("schemas")]
        public DrapeStateSchemas Schemas
        {
            get;
            init;
        } = new DrapeStateSchemas();
        /// <summary>
        /// These counts are stored separately from any mesh data, so nothing here keeps them in
        /// step with the arrays they describe.
        /// </summary>
        public int VertexCount
        {
            get;
            init;
        }
        public int TriangleCount
        {
            get;
            init;
        }
    }
    private sealed class DrapeStateAssets
    {
        [JsonPropertyName("bindings_file")]
        public string BindingsFile
        {
            get;
            init;
        } = ""
        ;
        [JsonPropertyName("uv_layout_file")]
        public string UvLayoutFile
        {
            get;
            init;
        } = ""
        ;
        [JsonPropertyName("materials_file")]
        public string MaterialsFile
        {
            get;
            init;
        } = ""
        ;
        [JsonPropertyName("pbr_dir")]
        public string PbrDir
        {
            get;
            init;
        } = ""
        ;
    }
    private sealed class DrapeStateStats
    {
        [JsonPropertyName("drapedVertexCount")]
        public int DrapedVertexCount
        {
            get;
            init;
        }
    }
    private sealed class DrapeStateSchemas
    {
        [JsonPropertyName("bindings_schema_version")]
        public int BindingsSchemaVersion
        {
            get;
            init;
        }
        [JsonPropertyName("uv_schema_version")]
        public int UvSchemaVersion
        {
            get;
            init;
        }
        [JsonPropertyName("material_schema_version")]
        public int MaterialSchemaVersion
        {
            get;
            init;
        }
    }
    /// <summary>
    /// Each vertex is a float array and each triangle an int array; neither length is fixed by this
    /// type.
    /// </summary>
    private sealed class DrapedMeshSnapshot
    {
        public float[][] VerticesCm
        {
            get;
            init;
        } = Array.Empty<float[]>();
        public int[][] Triangles
        {
            get;
            init;
        } = Array.Empty<int[]>();
    }
    private sealed class GarmentBindingsSnapshot
    {
        [JsonPropertyName("schema_version")]
        public int SchemaVersion
        {
            get;
            init;
        }
        [JsonPropertyName("bind_space")]
        public string BindSpace
        {
            get;
            init;
        } = ""
        ;
        [JsonPropertyName("pinned_vertices")]
        public int[] PinnedVertices
        {
            get;
            init;
        } = Array.Empty<int>();
        /// <summary>
        /// Unlike PanelVertexMap, BoneBindings and Appliques have no initializer, so they stay at
        /// their default when the JSON lacks them, and Appliques is then null.
        /// </summary>
        [JsonPropertyName("bone_bindings")]
        public GarmentBoneBindingsSnapshot BoneBindings
        {
            get;
            init;
        }
        [JsonPropertyName("panel_vertex_map")]
        public GarmentPanelBindingSnapshot[] PanelVertexMap
        {
            get;
            init;
        } = Array.Empty<GarmentPanelBindingSnapshot>();
        [JsonPropertyName("appliques")]
        public GarmentAppliqueSnapshot[] Appliques
        {
            get;
            init;
        }
    }
    private sealed class GarmentPanelBindingSnapshot
    {
        [JsonPropertyName("panel_id")]
        public string PanelId
        {
            get;
            init;
        } = ""
        ;
        [JsonPropertyName("render_to_physics")]
        public int[] RenderToPhysics
        {
            get;
            init;
        } = Array.Empty<int>();
    }
    private sealed class PanelUvLayoutSnapshot
    {
        [JsonPropertyName("schema_version")]
        public int SchemaVersion
        {
            get;
            init;
        }
        /// <summary>
        /// Stored as a float beside the per-panel UV arrays.
        /// </summary>
        [JsonPropertyName("checker_tile_m")]
        public float CheckerTileM
        {
            get;
            init;
        }
        [JsonPropertyName("panels")]
        public PanelUvSnapshot[] Panels
        {
            get;
            init;
        } = Array.Empty<PanelUvSnapshot>();
    }
    private sealed class PanelUvSnapshot
    {
        [JsonPropertyName("panel_id")]
        public string PanelId
        {
            get;
            init;
        } = ""
        ;
        [JsonPropertyName("render_to_physics")]
        public int[] RenderToPhysics
        {
            get;
            init;
        } = Array.Empty<int>();
        [JsonPropertyName("triangles")]
        public int[][] Triangles
        {
            get;
            init;
        } = Array.Empty<int[]>();
        [JsonPropertyName("uv")]
        public float[][] Uv
        {
            get;
            init;
        } = Array.Empty<float[]>();
    }
    private sealed partial record SleeveCapCurve(double[] U, double[] V, double[] Arc, double ArcAtApex, double HemV, double CuffRatio = 1)
    {
        /// <summary>
        /// Runs from the highest cap point down to the hem. With max V 0.12 and HemV -0.45 this
        /// gives 0.57. Enumerable.Max throws if V is empty.
        /// </summary>
        public double LengthM
        {
            get
            {
                return Enumerable.Max(V) - HemV;
            }
        }
        /// <summary>
        /// q from 0 to 1 walks the arc from its start to the apex, and q from 1 to 2 walks from the
        /// apex to the arc's end. t moves from the cap point (0) down to the hem (1).
        /// </summary>
        public (double U, double V) Map(double q, double t)
        {
            q = Math.Clamp(q, 0, 2);
            double totalArc = Arc[Arc.Length - 1];
            // With Arc = [0, 0.1, 0.25, 0.4], ArcAtApex 0.25 and q = 1.5, the target is 0.25 + 0.5
            // × 0.15 = 0.325.
            double targetArc = q <= 1 ? q * ArcAtApex : ArcAtApex + (q - 1) * (totalArc - ArcAtApex);
            // BinarySearch expects Arc sorted ascending. A miss returns the complement of the
            // insertion index, so 0.325 gives ~3 and selects the segment from entry 2 to entry 3.
            int index = Array.BinarySearch(Arc, targetArc);
            if (index < 0)
            {
                // Clamping to at least 1 keeps index - 1 valid. An exact hit on Arc[0] becomes
                // segment 0 to 1 with fraction 0.
                index = Math.Clamp(~index, 1, Arc.Length - 1);
            }
            else
            {
                index = Math.Clamp(index, 1, Arc.Length - 1);
            }
            double span = Arc[index] - Arc[index - 1];
            // A zero-length span would divide by zero, so it snaps to the segment's start. In the
            // trace, fraction = (0.325 - 0.25) / 0.15 = 0.5.
            double fraction = span > 1e-12 ? (targetArc - Arc[index - 1]) / span : 0;
            double u = U[index - 1] + (U[index] - U[index - 1]) * fraction;
            double capV = V[index - 1] + (V[index] - V[index - 1]) * fraction;
            // V is blended linearly from the cap point toward HemV, with t clamped so the result
            // never passes the hem.
            double v = capV + (HemV - capV) * Math.Clamp(t, 0, 1);
            // The cap bottom is the lower of the two end V values of the cap table.
            double capBottom = Math.Min(V[0], V[V.Length - 1]);
            // The taper applies only below the cap bottom, with a ratio under 1 and a nonzero drop
            // to the hem. With capBottom 0, HemV -0.5, CuffRatio 0.8 and v = -0.25, u is scaled by
            // 0.9. At the hem it is scaled by 0.8. The scaling is about U = 0.
            if (CuffRatio < 1 && v < capBottom && capBottom - HemV > 1e-9)
            {
                u *= 1 + (CuffRatio - 1) * (capBottom - v) / (capBottom - HemV);
            }
            return (u, v);
        }
    }
}
