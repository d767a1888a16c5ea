/*
 * Drives the clothing design page: it builds a pattern canvas with a 3D surface over it, and it
 * can show debug geometry for the built torso panels in the 3D scene. The two toggle handlers
 * build their markers once and cache the panel build in _lastBuiltPanels. Later clicks only enable
 * or disable the stored nodes, until InvalidateDivisionPointMarkers clears both node lists so the
 * next click builds them again. The cylinder and sphere helpers map pattern coordinates into
 * engine space. ComputeStretchStats compares 3D and UV triangle areas, and the material helpers
 * write or look up the material file for a fabric.
 */
using NorroRia.Ui;
using NorroRia.Rbfx;
using NorroRia.Localization;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    /// <summary>
    /// True only when the loaded preset is the one named by NameForCheck and nothing has been
    /// edited since, so an edited copy of that preset does not match.
    /// </summary>
    bool MatchesCheckPreset(){
        return _presetName == NameForCheck && !_dirty;
    }

    bool IsUnmodified(){  return !_dirty;   }

    bool IsIdleForCheck(){
        return !BusyForCheck;
    }

    private static string _shots="";
    /// <summary>
    /// Ordinal sets of panel ids used to tell torso, skirt and pants pieces apart from sleeve
    /// pieces.
    /// </summary>
    static readonly HashSet<string> BodyPieces = new(StringComparer.Ordinal){"front","front_left","front_right","back","skirt","pants_front_left","pants_front_right","pants_back_left","pants_back_right"};
    static readonly HashSet<string> SleevePieces = new(StringComparer.Ordinal){"left_sleeve","right_sleeve"};
    static readonly System.Text.Json.JsonSerializerOptions FabricJson = new(){WriteIndented=false};

    /// <summary>
    /// Maps each group label shown in the editor to its GGroup_ localization key; lookup is
    /// ordinal, so the labels must match exactly.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string>  GroupKeys = new(StringComparer.Ordinal)
    {
        ["身頃"]="GGroup_Body",["フィット"]="GGroup_Fit",["襟ぐり"]="GGroup_Neckline",["袖"]="GGroup_Sleeve",["襟"]="GGroup_Collar",
        ["前開き"]="GGroup_FrontOpening",["前立て"]="GGroup_Placket",
        ["ポケット"]="GGroup_Pocket",["胸ダーツ"]="GGroup_BustDart",["スカート"]="GGroup_Skirt",
        ["ズボン"]="GGroup_Pants",["ワンピース"]="GGroup_Dress",["段重ね"]="GGroup_Tiers",
    };
    /// <summary>
    /// Parameter keys of the tiers group that get a row in the editor.
    /// </summary>
    static readonly HashSet<string> RatioRowsShown = new(StringComparer.Ordinal){"tiers.ratio1","tiers.ratio2","tiers.ornaments"};

    /// <summary>
    /// Each entry pairs a localization key with a garment key and an optional thumbnail path; only
    /// the tshirt and dress entries have a thumbnail, and the others carry null.
    /// </summary>
    static readonly (string Fluent, string Key, string Thumb)[] GarmentChoices = new[]
    {
        ("Cloth_GarmentTshirt", "tshirt",   "thumbs/outfit_tshirt.jpg"),
        ("Cloth_GarmentPolo", "poloshirt",  null),
        ("Cloth_GarmentSkirt",  "skirt",    null),
        ("Cloth_GarmentPants",  "pants",    null),
        ("Cloth_GarmentVest", "vest",       null),
        ("Cloth_GarmentCardigan", "cardigan", null),
        ("Cloth_GarmentJacket", "jacket",   null),
        ("Cloth_GarmentDress",  "dress",    "thumbs/outfit_dress.jpg"),
    };

    static readonly bool ShowDetailedCheckOutput = false;

    /// <summary>
    /// No row or column definitions are set, so both views share the single grid cell and
    /// Body3DSurface, added second, is layered over the pattern view.
    /// </summary>
    void InitializeComponent()
    {
        Title = Str.Shell_ClothingDesign;
        RootGrid = new Grid { Padding = new Thickness(0), RowSpacing = 0, ColumnSpacing = 0 };
        PatternGraphicsView = new GraphicsView { BackgroundColor = Colors.White };
        Body3DSurface = new BoxView { BackgroundColor = Colors.Black };
        RootGrid.Children.Add(PatternGraphicsView);
        RootGrid.Children.Add(Body3DSurface);
        Content = RootGrid;
    }

    /// <summary>
    /// Writes a flat-colour material to AppData/uv_textures/&lt;baseName&gt;_solid.xml, replacing
    /// any existing file, and returns its path. colorRgba goes straight into MatDiffColor as four
    /// space-separated numbers, opaque red by default. The unlit no-texture technique and cull none
    /// let both sides of a panel show the same colour.
    /// </summary>
    static string WriteSolidMaterialXml(string baseName,string colorRgba="1 0 0 1"){
        string dir=Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory,"uv_textures");Directory.CreateDirectory(dir);
        var xmlPath=Path.Combine(dir,baseName+"_solid.xml");
        string xml=$"<material>\n    <technique name=\"Techniques/NoTextureUnlit.xml\" />\n    <parameter name=\"MatDiffColor\" value=\"{colorRgba}\" />\n    <cull value=\"none\" />\n</material>\n";
        File.WriteAllText(xmlPath,xml);
        return xmlPath;
    }
    public static bool SnapCollarEndToGorge=true;

    void LogCollarEndPositions()
    {
        // Returns early when there are no particle positions, or when the collar stand panel is
        // missing or smaller than a 2x2 grid.
        if (_clothParticleBuffer == null || _clothParticleBuffer.Length == 0) return;
        var collarMesh = _drapeSectorPanels.FirstOrDefault(x => x.Id == NorroRia.Pattern.PanelId.CollarStand);
        if (collarMesh == null || collarMesh.Rows < 2 || collarMesh.Cols < 2) return;
        var lines = new List<string>();
        foreach (var patch in _appliquePatches ?? Array.Empty<AppliquePatchRender>())
            if (patch.RenderBuffer.Length > 0) {
                int topP=0;
                // Linear scan for the patch vertex with the greatest Y; on ties the first one
                // found is kept.
                for (int i=1;i<patch.RenderBuffer.Length;i++) if (patch.RenderBuffer[i].Y>patch.RenderBuffer[topP].Y) topP=i;
                var topV=patch.RenderBuffer[topP];
                lines.Add($"当て布の一番上 ({topV.X:F1},{topV.Y:F1},{topV.Z:F1})");
            }
        // Only the first and last columns of the collar grid are read, which gives its two ends.
        foreach (int c in new[] { 0, collarMesh.Cols - 1 })
        {
            int pStart = collarMesh.PhysicsIndices[c];
            // PhysicsIndices is row-major, Rows by Cols, so row 0 gives the attach edge and the
            // last row gives the fold edge; with Rows=4 and Cols=5, column 4 ends at 3*5+4=19.
            int pEnd = collarMesh.PhysicsIndices[(collarMesh.Rows - 1) * collarMesh.Cols + c];
            // Negative or out-of-range indices mean no particle for that grid point, so they are
            // skipped.
            if (pStart >= 0 && pStart < _clothParticleBuffer.Length) {
                var v = _clothParticleBuffer[pStart];
                lines.Add($"列{c} 付け線の端 ({v.X:F1},{v.Y:F1},{v.Z:F1})");
            }
            if (pEnd >= 0 && pEnd < _clothParticleBuffer.Length) {
                var v = _clothParticleBuffer[pEnd];
                lines.Add($"列{c} 折り目の端 ({v.X:F1},{v.Y:F1},{v.Z:F1})");
            }
        }
    }

    void AddLandmarkSphere(NorroRia.Pattern.Vec3 p,float r,float g,float b)
    {
        // Turns pattern space into engine space: pattern Z becomes engine Y, pattern Y is negated
        // into engine Z, and all axes are scaled by 100, so (0.1,0.2,0.3) becomes (10,30,-20).
        static RbfxMauiHost.Native.RbfxVector3 W(NorroRia.Pattern.Vec3 v)=>new()
        {
            X=(float)v.X*100f,Y=(float)v.Z*100f,Z=-(float)v.Y*100f
        };
        // The node name uses the current count of the division list, and the sphere joins that
        // list, so toggling and invalidation treat it like the division lines.
        if(!RbfxMauiHost.Native.RbfxSceneUtilities.TryCreateStaticModelNode(
                $"DivLandmark{_divisionCylinderNodes.Count}","Models/Sphere.mdl",W(p),out var node,out var component,_=>{}))
            return;
        float s=2f;
        RbfxMauiHost.Native.RbfxBridge.NodeSetScale(node,new RbfxMauiHost.Native.RbfxVector3{X=s,Y=s,Z=s});
        RbfxMauiHost.Native.RbfxBridge.StaticModelSetMaterialColor(component,r,g,b,1f);
        RbfxMauiHost.Native.RbfxBridge.NodeSetEnabled(node,1);
        _divisionCylinderNodes.Add(node);
    }

    /// <summary>按分点を目で確認する線。colorIndexが負なら灰色、それ以外は3で割った余りで 0=赤、1=緑、2=青。</summary>
    void AddDivisionCylinder(NorroRia.Pattern.Vec3 a, NorroRia.Pattern.Vec3 b, int colorIndex)
    {
        static RbfxMauiHost.Native.RbfxVector3 W(NorroRia.Pattern.Vec3 v)=>new()
        {
            X=(float)v.X*100f,Y=(float)v.Z*100f,Z=-(float)v.Y*100f
        };
        // Both ends are moved into engine space first, so the length and midpoint below are in
        // engine units.
        var start=W(a);var end=W(b);
        var diff=new RbfxMauiHost.Native.RbfxVector3{X=end.X-start.X,Y=end.Y-start.Y,Z=end.Z-start.Z};
        var len=Math.Sqrt(diff.X*diff.X+diff.Y*diff.Y+diff.Z*diff.Z);
        // Segments under 1e-4 engine units are dropped; this also keeps the normalisation below
        // from dividing by zero.
        if(len<1e-4)return;
        var mid=new RbfxMauiHost.Native.RbfxVector3{X=(start.X+end.X)*.5f,Y=(start.Y+end.Y)*.5f,Z=(start.Z+end.Z)*.5f};
        if(!RbfxMauiHost.Native.RbfxSceneUtilities.TryCreateStaticModelNode(
                $"DivSeg{_divisionCylinderNodes.Count}","Models/Cylinder.mdl",mid,out var node,out var component,_=>{}))
            return;
        // The cylinder is placed at the midpoint, stretched along its local Y by the segment
        // length, thinned to 0.35 across, and then turned so local Y points from start to end.
        RbfxMauiHost.Native.RbfxBridge.NodeSetScale(node,new RbfxMauiHost.Native.RbfxVector3{X=.35f,Y=(float)len,Z=.35f});
        RbfxMauiHost.Native.RbfxBridge.NodeSetRotation(node,FromToRotation(new RbfxMauiHost.Native.RbfxVector3{X=0,Y=1,Z=0},new RbfxMauiHost.Native.RbfxVector3{X=(float)(diff.X/len),Y=(float)(diff.Y/len),Z=(float)(diff.Z/len)}));
        // The negative check comes before the modulo, because C# % keeps the sign and a negative
        // index would otherwise fall into the blue branch.
        var c=colorIndex<0?(.6f,.6f,.6f):(colorIndex%3)switch
        {
            0=>(1f,.15f,.15f),
            1=>(.15f,1f,.25f),
            _=>(.25f,.45f,1f)
        };
        RbfxMauiHost.Native.RbfxBridge.StaticModelSetMaterialColor(component,c.Item1,c.Item2,c.Item3,1f);
        RbfxMauiHost.Native.RbfxBridge.NodeSetEnabled(node,1);
        _divisionCylinderNodes.Add(node);
    }

    /// <summary>
    /// Builds the same oriented segment as AddDivisionCylinder but with a caller-chosen colour, a
    /// 0.3 thickness and an explicit target list. The name combines the target list's count with
    /// the clearance list's count, so segments stored in either list get distinct names.
    /// </summary>
    void AddSectionCylinderInto(List<ulong> sink, NorroRia.Pattern.Vec3 a, NorroRia.Pattern.Vec3 b, float r, float g, float bl)
    {
        static RbfxMauiHost.Native.RbfxVector3 W(NorroRia.Pattern.Vec3 v)=>new()
        {
            X=(float)v.X*100f,Y=(float)v.Z*100f,Z=-(float)v.Y*100f
        };
        var start=W(a);var end=W(b);
        var diff=new RbfxMauiHost.Native.RbfxVector3{X=end.X-start.X,Y=end.Y-start.Y,Z=end.Z-start.Z};
        var len=Math.Sqrt(diff.X*diff.X+diff.Y*diff.Y+diff.Z*diff.Z);
        if(len<1e-4)return;
        var mid=new RbfxMauiHost.Native.RbfxVector3{X=(start.X+end.X)*.5f,Y=(start.Y+end.Y)*.5f,Z=(start.Z+end.Z)*.5f};
        var name="ClrSec"+sink.Count+"_"+_clearanceSectionNodes.Count;
        if(!RbfxMauiHost.Native.RbfxSceneUtilities.TryCreateStaticModelNode(name,"Models/Cylinder.mdl",mid,out var node,out var component,_=>{}))
            return;
        RbfxMauiHost.Native.RbfxBridge.NodeSetScale(node,new RbfxMauiHost.Native.RbfxVector3{X=.3f,Y=(float)len,Z=.3f});
        RbfxMauiHost.Native.RbfxBridge.NodeSetRotation(node,FromToRotation(new RbfxMauiHost.Native.RbfxVector3{X=0,Y=1,Z=0},new RbfxMauiHost.Native.RbfxVector3{X=(float)(diff.X/len),Y=(float)(diff.Y/len),Z=(float)(diff.Z/len)}));
        RbfxMauiHost.Native.RbfxBridge.StaticModelSetMaterialColor(component,r,g,bl,1f);
        RbfxMauiHost.Native.RbfxBridge.NodeSetEnabled(node,1);
        sink.Add(node);
    }

    void AddSectionCylinder(NorroRia.Pattern.Vec3 a, NorroRia.Pattern.Vec3 b, float r, float g, float bl)
    {
        AddSectionCylinderInto(_clearanceSectionNodes,a,b,r,g,bl);
    }

    async void OnToggleClearanceSectionsClicked(object sender, EventArgs e)
    {
        // The exception is caught here because an async void handler has no caller to observe it;
        // any failure is shown in the status line instead.
        try
        {
            // Nodes that already exist are only shown or hidden; the sections are not rebuilt
            // until InvalidateDivisionPointMarkers empties the list.
            if(_clearanceSectionNodes.Count>0)
            {
                _clearanceSectionsVisible=!_clearanceSectionsVisible;
                foreach(var node in _clearanceSectionNodes)
                    RbfxMauiHost.Native.RbfxBridge.NodeSetEnabled(node,_clearanceSectionsVisible?1:0);
                SetStatus($"拡張凸断面表示: {(_clearanceSectionsVisible?"ON":"OFF")}（{_clearanceSectionNodes.Count}区間）");
                return;
            }
            if(!HasTShirtTorsoParameters){SetStatus("拡張凸断面は前後身頃の構築過程の表示です。この衣服では作られません。");return;}
            // The torso is loaded and the panels are built once on the thread pool, then cached in
            // _lastBuiltPanels for the other toggle to reuse.
            if(_lastBuiltPanels==null)
            {
                var torso=await LoadBasicTorsoAsync();
                var pp=NorroRia.Pattern.TShirtPatternParamsAdapter.ToPatternParams(ReadResolvedParameters());
                _lastBuiltPanels=await Task.Run(() => NorroRia.Pattern.PanelMeshBuilder.Build(torso,pp));
            }
            var sections=_lastBuiltPanels.ClearanceSections;
            if(sections.Length==0){SetStatus("拡張凸断面が空です。");return;}
            // 交互に色を切り替える（断面と断面の間が読めるように）。
            for(int i=0;i<sections.Length;i++)
            {
                // Each section is a closed ring of (x, y) points at one height, which becomes the
                // Z of each Vec3.
                var (y,pts)=sections[i];
                (float r,float g,float b)c=i%2==0?(1f,.55f,0f):(0f,.85f,1f);
                for(int j=0;j<pts.Length;j++)
                {
                    // The modulo wraps the last point back to the first, so a ring of n points
                    // gives n segments.
                    var a=pts[j];var bb=pts[(j+1)%pts.Length];
                    AddSectionCylinder(new NorroRia.Pattern.Vec3(a.Item1,a.Item2,y),new NorroRia.Pattern.Vec3(bb.Item1,bb.Item2,y),c.r,c.g,c.b);
                }
            }
            _clearanceSectionsVisible=true;
            SetStatus($"拡張凸断面表示: ON（{sections.Length}断面 / {_clearanceSectionNodes.Count}区間、オレンジとシアンの交互）");
        }
        catch(Exception ex){SetStatus("拡張凸断面表示に失敗: "+ex.Message);}
    }

    async void OnToggleDivisionPointsClicked(object sender, EventArgs e)
    {
        try
        {
            // A non-empty list means the markers were built earlier, so the click only flips their
            // visibility; the spheres are in this list as well.
            if(_divisionCylinderNodes.Count>0)
            {
                _divisionPointsVisible=!_divisionPointsVisible;
                foreach(var node in _divisionCylinderNodes)
                    RbfxMauiHost.Native.RbfxBridge.NodeSetEnabled(node,_divisionPointsVisible?1:0);
                SetStatus($"按分点表示: {(_divisionPointsVisible?"ON":"OFF")}（{_divisionCylinderNodes.Count}区間）");
                return;
            }
            if(!HasTShirtTorsoParameters){SetStatus("按分点は前後身頃の構築過程の表示です。この衣服では作られません。");return;}
            if(_lastBuiltPanels==null)
            {
                var torso=await LoadBasicTorsoAsync();
                var pp=NorroRia.Pattern.TShirtPatternParamsAdapter.ToPatternParams(ReadResolvedParameters());
                _lastBuiltPanels=await Task.Run(() => NorroRia.Pattern.PanelMeshBuilder.Build(torso,pp));
            }
            var panels=_lastBuiltPanels;
            var underarmZ=panels.UnderarmZ;
            var shoulderZ=panels.ShoulderPointRight.Z;
            // The counter runs across front, back and shoulder segments, so the red, green and
            // blue cycle continues without restarting between groups.
            int index=0;
            foreach(var rows in new[]{panels.FrontVertices,panels.BackVertices})
            {
                // 同じ高さの頂点を横線でつなぎ、隣り合う高さの両端を縦線でつなぐ。
                var columns=rows.GroupBy(v=>Math.Round(v.Z,6)).OrderBy(g=>g.Key)
                    .Select(g=>g.OrderBy(v=>v.X).ToArray()).ToArray();
                foreach(var col in columns)
                {
                    var (cr,cg,cb)=DivisionRowColor(col[0].Z,underarmZ,shoulderZ);
                    for(int k=1;k<col.Length;k++)
                        AddSectionCylinderInto(_divisionCylinderNodes,col[k-1],col[k],cr,cg,cb);
                }
                for(int i=1;i<columns.Length;i++)
                {
                    var hi=columns[i-1];var lo=columns[i];
                    // A pair is skipped when row i lies above the shoulder point by more than
                    // 1e-9, so vertical links stop at shoulder height.
                    if(lo[0].Z>shoulderZ+1e-9)continue;
                    // [^1] is the largest-X vertex and [0] the smallest, so each pair of rows is
                    // linked at both outer edges.
                    AddDivisionCylinder(hi[^1],lo[^1],index++);
                    AddDivisionCylinder(hi[0],lo[0],index++);
                }
            }
            var points=panels.ShoulderDividePoints;
            for(int i=1;i<points.Length;i++)
            {
                AddDivisionCylinder(points[i-1],points[i],index++);
                // The same shoulder segment is drawn again with X negated, which mirrors it to the
                // other side.
                AddDivisionCylinder(new NorroRia.Pattern.Vec3(-points[i-1].X,points[i-1].Y,points[i-1].Z),
                    new NorroRia.Pattern.Vec3(-points[i].X,points[i].Y,points[i].Z),index++);
            }
            var fsr=panels.FrontVertices[panels.FrontSnpRightIndex];
            var fsl=panels.FrontVertices[panels.FrontSnpLeftIndex];
            var spR=panels.ShoulderPointRight;
            // Only the right shoulder point is stored; the left one is made by negating X.
            var spL=new NorroRia.Pattern.Vec3(-spR.X,spR.Y,spR.Z);
            AddLandmarkSphere(fsr,1f,1f,0f); // FSR
            AddLandmarkSphere(fsl,1f,1f,0f); // FSL
            AddLandmarkSphere(spR,1f,1f,1f); // 肩
            AddLandmarkSphere(spL,1f,1f,1f); // 肩
            // Offset segments get index -1, which draws them grey.
            foreach(var (a,b)in panels.ShoulderOffsetSegments)
                AddDivisionCylinder(a, b, -1);
            _divisionPointsVisible=true;
            SetStatus("按分点表示: ON（"+_divisionCylinderNodes.Count+"本）縦=赤/緑/青（区間按分）、"+
                "横=マゼンタ:肩線区間 オレンジ:袖ぐり区間 白:それ以外、球=黄:首点SNP 白:肩点");
        }
        catch(Exception ex){SetStatus("按分点表示に失敗: "+ex.Message);}
    }

    /// <summary>
    /// The nodes are disabled before the lists are cleared, so any built markers stop showing, and
    /// the flags reset so the next toggle click rebuilds from current panels.
    /// </summary>
    void InvalidateDivisionPointMarkers()
    {
        foreach(var node in _divisionCylinderNodes)
            RbfxMauiHost.Native.RbfxBridge.NodeSetEnabled(node,0);
        _divisionCylinderNodes.Clear();
        _divisionPointsVisible=false;
        foreach(var node in _clearanceSectionNodes)
            RbfxMauiHost.Native.RbfxBridge.NodeSetEnabled(node,0);
        _clearanceSectionNodes.Clear();
        _clearanceSectionsVisible=false;
    }

    void SetButtonsEnabled(bool enabled)
    {
        foreach (var b in AllButtons) b.IsEnabled = enabled;
    }

    /// <summary>
    /// The area-weighted mean and the maximum of per-triangle stretch, where stretch is the larger
    /// of the 3D/UV and UV/3D area ratios and so is never below 1. A 3D area of 2 over a UV area of
    /// 1 gives 2, and 1 over 4 gives 4.
    /// </summary>
    static (double Max, double Mean) ComputeStretchStats(
        NorroRia.Pattern.Vec3[] vertices, int[][] triangles, double[] u, double[] v)
    {
        // max starts at 1, so an unstretched mesh or an empty triangle list still reports 1; with
        // no counted area the mean is also 1.
        double max = 1.0, weightedMean = 0.0, sumArea = 0.0;
        foreach (var t in triangles)
        {
            var p0 = vertices[t[0]]; var p1 = vertices[t[1]]; var p2 = vertices[t[2]];
            // Half the length of the edge cross product is the 3D triangle area; triangles under
            // 1e-14 are left out of both results.
            double area = 0.5 * (p1 - p0).Cross(p2 - p0).Length();
            if (area < 1e-14) continue;
            // Shoelace formula for the triangle area in (u, v) space.
            double uvArea = 0.5 * Math.Abs(
                (u[t[1]] - u[t[0]]) * (v[t[2]] - v[t[0]])
                - (u[t[2]] - u[t[0]]) * (v[t[1]] - v[t[0]]));
            double s = uvArea > 1e-14 ? Math.Max(area / uvArea, uvArea / area) : double.PositiveInfinity;
            // Only finite ratios can raise the maximum.
            max = Math.Max(max, double.IsFinite(s) ? s : max);
            if (double.IsFinite(s)) { weightedMean += s * area; sumArea += area; }
        }
        double mean = sumArea > 0 ? weightedMean / sumArea : 1.0;
        return (max, mean);
    }

    string ResolveFabricMaterialPath(string tid)
    {
        // The cached path is used only when checker mode is off and the 3D view is not stale;
        // otherwise the texture is loaded again.
        if (!_fabricChecker && !_stale3d && _fabricDone.TryGetValue(tid, out var done))
            return done.MatPath;
        var loaded = TryLoadPatternTexture(tid);
        // Returns null when the texture cannot be loaded; otherwise returns the first element of
        // the loaded tuple.
        if (loaded == null) return null;
        return loaded.Value.Item1;
    }
}
