/*
 * Turns a neutral and an expression set of 468 face landmarks into per-corner offsets for a face
 * mesh, and also stores and combines such offsets. BuildOnFace first uses one similarity fit to
 * align the expression to the neutral landmarks, then uses a second fit to map the differences
 * into mesh space. It then blends those differences with a jaw rotation by ring weight, lifts
 * crossed eyelids, optionally pushes the lips forward and, when custom anchors are given, unfolds
 * flipped triangles. AppendMorphAsync writes one result into the mesh JSON through a temporary
 * file. EyelidCorrectives builds pair corrections for results whose summed offsets would cross the
 * eyelids. Offsets are treated as centimetres and reported ×10 as millimetres.
 */
using System.Numerics;
using System.Text.Json;
using NorroRia.Utilities;

namespace NorroRia.Morph;

/// <summary>
/// MediaPipe の 468 点ランドマークから、顔メッシュの表情モーフ（移動量）を組み立てる。
/// </summary>
public static class FaceMorphBuilder
{
    /// <summary>
    /// Fraction of the up-axis height difference between a lid's Item3 point and its matching
    /// s_upperLidSkin point that the skin point closes; e.g. a 0.1 difference moves the skin 0.06.
    /// </summary>
    const float UpperLidSkinFollow = 0.6f;
    /// <summary>
    /// Smallest allowed height of the upper lid above the lower one along the face up axis, 0.01 cm
    /// (0.1 mm). BuildOnFace and EyelidCorrectives both raise the upper lid to exactly this gap.
    /// </summary>
    const float EyelidMinGapCm = 0.01f;
    /// <summary>
    /// Upper bound on smoothing passes in Untangle; if flips remain after this many, Untangle
    /// returns this value as its round count.
    /// </summary>
    const int UntangleRounds = 60;
    /// <summary>
    /// Joins two morph names into a corrective name such as A*B. EyelidCorrectives treats any name
    /// containing it as a corrective and never pairs it again.
    /// </summary>
    public const char CorrectiveSeparator = '*';

    /// <summary>
    /// Result of one build. FaceMeshDeltas holds one (x, y, z) offset per mesh corner, in the order
    /// of FaceMeshTopology.TriangleIndices. NonZeroCount counts corners, not landmarks. Fields
    /// ending in Mm are the centimetre values ×10.
    /// </summary>
    public sealed record FaceMorphResult(
        string MorphName,
        float[][] FaceMeshDeltas,
        int NonZeroCount,
        float FitScale, float FitRotationDegrees,
        float AnchorResidualMedianMm, float AnchorResidualMaxMm,
        float HeadTurnDegrees,
        float MaxDeltaMm,
        float OvalWantedMaxMm,
        float MouthGapBeforeMm, float MouthGapAfterMm,
        string Summary)
    {
        /// <summary>外周の点だけを抜いた移動量（診断用）。</summary>
        public Vector3[] OvalShift { get; init; } = new Vector3[FaceShapeReplacer.FaceOval.Length];
        /// <summary>
        /// Wanted move of each face oval point before ring and jaw blending, in the order of
        /// FaceShapeReplacer.FaceOval.
        /// </summary>
        public Vector3[] OvalWanted { get; init; } = new Vector3[FaceShapeReplacer.FaceOval.Length];
        /// <summary>
        /// Jaw rotation offset of each oval point; it is zero when the jaw is not released or the
        /// drop is not positive.
        /// </summary>
        public Vector3[] OvalJaw { get; init; } = new Vector3[FaceShapeReplacer.FaceOval.Length];
        /// <summary>
        /// Drop asked of the jaw hinge; it is 0 when ReleaseJaw is off.
        /// </summary>
        public float JawDropCm { get; init; }

        public int[]? BodyIndices { get; init; }
        public float[]? BodyDeltas { get; init; }
    }

    /// <summary>
    /// FixedRings and BlendRings go to FaceShapeReplacer.RingWeight for each landmark's ring.
    /// DepthScale shrinks depth around the neutral mean before the mesh fit and also shrinks the
    /// depth of every offset. ReleaseJaw turns on the jaw weights and the hinge rotation.
    /// </summary>
    public sealed record FaceMorphOptions(
        int FixedRings = 1,
        int BlendRings = 2,
        float DepthScale = 0.90f,
        bool ReleaseJaw = true);

    /// <summary>
    /// 顔合わせのアンカーと、口を前に出す量。
    /// どちらも任意。
    /// </summary>
    public sealed record ExpressionExtras(
        int[]? Anchors = null,
        float LipForwardMm = 0);

    static readonly int[] s_triangleIndices =
    {
        173,155,133,246,33,7,382,398,362,263,466,249,308,415,324,78,95,191,356,389,264,127,34,162,368,264,389,139,162,34,267,0,302,37,72,0,11,302,0,11,0,72,
        349,451,350,120,121,231,452,350,451,232,231,121,267,302,269,37,39,72,303,269,302,73,72,39,357,343,350,128,121,114,277,350,343,47,114,121,350,452,357,121,128,232,453,357,452,233,232,128,299,333,297,69,67,104,332,297,333,103,104,67,
        175,152,396,175,171,152,377,396,152,148,152,171,381,384,382,154,155,157,398,382,384,173,157,155,280,347,330,50,101,118,348,330,347,119,118,101,269,303,270,39,40,73,304,270,303,74,73,40,9,336,151,9,151,107,337,151,336,108,107,151,
        344,278,360,115,131,48,279,360,278,49,48,131,262,431,418,32,194,211,424,418,431,204,211,194,304,408,270,74,40,184,409,270,408,185,184,40,272,310,407,42,183,80,415,407,310,191,80,183,322,270,410,92,186,40,409,410,270,185,40,186,
        347,449,348,118,119,229,450,348,449,230,229,119,434,432,430,214,210,212,422,430,432,202,212,210,313,314,18,83,18,84,17,18,314,17,84,18,307,375,306,77,76,146,291,306,375,61,146,76,259,387,260,29,30,160,388,260,387,161,160,30,
        286,414,384,56,157,190,398,384,414,173,190,157,418,424,406,194,182,204,335,406,424,106,204,182,367,416,364,138,135,192,434,364,416,214,192,135,391,423,327,165,98,203,358,327,423,129,203,98,298,301,284,68,54,71,251,284,301,21,71,54,
        4,275,5,4,5,45,281,5,275,51,45,5,254,373,253,24,23,144,374,253,373,145,144,23,320,321,307,90,77,91,375,307,321,146,91,77,280,425,411,50,187,205,427,411,425,207,205,187,421,313,200,201,200,83,18,200,313,18,83,200,335,321,406,106,182,91,405,406,321,181,91,182,405,321,404,181,180,91,320,404,321,90,91,180,17,314,16,17,16,84,315,16,314,85,84,16,
        425,266,426,205,206,36,423,426,266,203,36,206,369,396,400,140,176,171,377,400,396,148,171,176,391,269,322,165,92,39,270,322,269,40,39,92,417,465,413,193,189,245,464,413,465,244,245,189,257,258,386,27,159,28,385,386,258,158,28,159,
        260,388,467,30,247,161,466,467,388,246,161,247,248,456,419,3,196,236,399,419,456,174,236,196,333,298,332,104,103,68,284,332,298,54,68,103,285,8,417,55,193,8,168,417,8,168,8,193,340,261,346,111,117,31,448,346,261,228,31,117,
        285,417,441,55,221,193,413,441,417,189,193,221,327,460,326,98,97,240,328,326,460,99,240,97,277,355,329,47,100,126,371,329,355,142,126,100,309,392,438,79,218,166,439,438,392,219,166,218,381,382,256,154,26,155,341,256,382,112,155,26,
        360,279,420,131,198,49,429,420,279,209,49,198,365,364,379,136,150,135,394,379,364,169,135,150,355,277,437,126,217,47,343,437,277,114,47,217,443,444,282,223,52,224,283,282,444,53,224,52,281,275,363,51,134,45,440,363,275,220,45,134,
        431,262,395,211,170,32,369,395,262,140,32,170,337,299,338,108,109,69,297,338,299,67,69,109,335,273,321,106,91,43,375,321,273,146,43,91,348,450,349,119,120,230,451,349,450,231,230,120,467,359,342,247,113,130,446,342,359,226,130,113,
        282,283,334,52,105,53,293,334,283,63,53,105,250,458,462,20,242,238,461,462,458,241,238,242,276,353,300,46,70,124,383,300,353,156,124,70,325,292,324,96,95,62,308,324,292,78,62,95,283,276,293,53,63,46,300,293,276,70,46,63,
        447,264,345,227,116,34,372,345,264,143,34,116,352,345,346,123,117,116,340,346,345,111,116,117,1,19,274,1,44,19,354,274,19,125,19,44,248,281,456,3,236,51,363,456,281,134,51,236,425,426,427,205,207,206,436,427,426,216,206,207,
        380,381,252,153,22,154,256,252,381,26,154,22,391,393,269,165,39,167,267,269,393,37,167,39,199,428,200,199,200,208,421,200,428,201,208,200,330,329,266,101,36,100,371,266,329,142,100,36,422,432,273,202,43,212,287,273,432,57,212,43,
        290,250,328,60,99,20,462,328,250,242,20,99,258,286,385,28,158,56,384,385,286,157,56,158,342,446,353,113,124,226,265,353,446,35,226,124,257,386,259,27,29,159,387,259,386,160,159,29,430,422,431,210,211,202,424,431,422,204,202,211,
        445,342,276,225,46,113,353,276,342,124,113,46,424,422,335,204,106,202,273,335,422,43,202,106,306,292,307,76,77,62,325,307,292,96,62,77,366,447,352,137,123,227,345,352,447,116,227,123,302,268,303,72,73,38,271,303,268,41,38,73,
        371,358,266,142,36,129,423,266,358,203,129,36,327,294,460,98,240,64,455,460,294,235,64,240,294,331,278,64,48,102,279,278,331,49,102,48,303,271,304,73,74,41,272,304,271,42,41,74,427,436,434,207,214,216,432,434,436,212,216,214,
        304,272,408,74,184,42,407,408,272,183,42,184,394,430,395,169,170,210,431,395,430,211,210,170,395,369,378,170,149,140,400,378,369,176,140,149,296,334,299,66,69,105,333,299,334,104,105,69,417,168,351,193,122,168,6,351,168,6,168,122,
        280,411,352,50,123,187,376,352,411,147,187,123,319,320,325,89,96,90,307,325,320,77,90,96,285,295,336,55,107,65,296,336,295,66,65,107,404,320,403,180,179,90,319,403,320,89,90,179,330,348,329,101,100,119,349,329,348,120,119,100,
        334,293,333,105,104,63,298,333,293,68,63,104,323,454,366,93,137,234,447,366,454,227,234,137,16,315,15,16,15,85,316,15,315,86,85,15,429,279,358,209,129,49,331,358,279,102,49,129,15,316,14,15,14,86,317,14,316,87,86,14,
        8,285,9,8,9,55,336,9,285,107,55,9,329,349,277,100,47,120,350,277,349,121,120,47,252,253,380,22,153,23,374,380,253,145,23,153,402,403,318,178,88,179,319,318,403,89,179,88,351,6,419,122,196,6,197,419,6,197,6,196,324,318,325,95,96,88,
        319,325,318,89,88,96,397,367,365,172,136,138,364,365,367,135,138,136,288,435,397,58,172,215,367,397,435,138,215,172,438,439,344,218,115,219,278,344,439,48,219,115,271,311,272,41,42,81,310,272,311,80,81,42,5,281,195,5,195,51,
        248,195,281,3,51,195,273,287,375,43,146,57,291,375,287,61,57,146,396,428,175,171,175,208,199,175,428,199,208,175,268,312,271,38,41,82,311,271,312,81,82,41,444,445,283,224,53,225,276,283,445,46,225,53,254,339,373,24,144,110,
        390,373,339,163,110,144,295,282,296,65,66,52,334,296,282,105,52,66,346,448,347,117,118,228,449,347,448,229,228,118,454,356,447,234,227,127,264,447,356,34,127,227,336,296,337,107,108,66,299,337,296,69,66,108,151,337,10,151,10,108,
        338,10,337,109,108,10,278,439,294,48,64,219,455,294,439,235,219,64,407,415,292,183,62,191,308,292,415,78,191,62,358,371,429,129,209,142,355,429,371,126,142,209,345,372,340,116,111,143,265,340,372,35,143,111,388,390,466,161,246,163,
        249,466,390,7,163,246,352,346,280,123,50,117,347,280,346,118,117,50,295,442,282,65,52,222,443,282,442,223,222,52,19,94,354,19,125,94,370,354,94,141,94,125,295,285,442,65,222,55,441,442,285,221,55,222,419,197,248,196,3,197,195,248,
        197,195,197,3,359,263,255,130,25,33,249,255,263,7,33,25,275,274,440,45,220,44,457,440,274,237,44,220,300,383,301,70,71,156,368,301,383,139,156,71,417,351,465,193,245,122,412,465,351,188,122,245,466,263,467,246,247,33,359,467,263,130,33,247,
        389,251,368,162,139,21,301,368,251,71,21,139,374,386,380,145,153,159,385,380,386,158,159,153,379,394,378,150,149,169,395,378,394,170,169,149,351,419,412,122,188,196,399,412,419,174,196,188,426,322,436,206,216,92,410,436,322,186,92,216,
        387,373,388,160,161,144,390,388,373,163,144,161,393,326,164,167,164,97,2,164,326,2,97,164,354,370,461,125,241,141,462,461,370,242,141,241,0,267,164,0,164,37,393,164,267,167,37,164,11,12,302,11,72,12,268,302,12,38,12,72,386,374,387,159,160,145,373,387,374,144,145,160,
        12,13,268,12,38,13,312,268,13,82,13,38,293,300,298,63,68,70,301,298,300,71,70,68,340,265,261,111,31,35,446,261,265,226,35,31,380,385,381,153,154,158,384,381,385,157,158,154,280,330,425,50,205,101,266,425,330,36,101,205,
        423,391,426,203,206,165,322,426,391,92,165,206,429,355,420,209,198,126,437,420,355,217,126,198,391,327,393,165,167,98,326,393,327,97,98,167,457,438,440,237,220,218,344,440,438,115,218,220,382,362,341,155,112,133,463,341,362,243,133,112,
        457,461,459,237,239,241,458,459,461,238,241,239,434,430,364,214,135,210,394,364,430,169,210,135,414,463,398,190,173,243,362,398,463,133,243,173,262,428,369,32,140,208,396,369,428,171,208,140,457,274,461,237,241,44,354,461,274,125,44,241,
        316,403,317,86,87,179,402,317,403,178,179,87,315,404,316,85,86,180,403,316,404,179,180,86,314,405,315,84,85,181,404,315,405,180,181,85,313,406,314,83,84,182,405,314,406,181,182,84,418,406,421,194,201,182,313,421,406,83,182,201,
        366,401,323,137,93,177,361,323,401,132,177,93,408,407,306,184,76,183,292,306,407,62,183,76,408,306,409,184,185,76,291,409,306,61,76,185,410,409,287,186,57,185,291,287,409,61,185,57,436,410,432,216,212,186,287,432,410,57,186,212,
        434,416,427,214,207,192,411,427,416,187,192,207,264,368,372,34,143,139,383,372,368,156,139,143,457,459,438,237,218,239,309,438,459,79,239,218,352,376,366,123,137,147,401,366,376,177,147,137,4,1,275,4,45,1,274,275,1,44,1,45,
        428,262,421,208,201,32,418,421,262,194,32,201,327,358,294,98,64,129,331,294,358,102,129,64,367,435,416,138,192,215,433,416,435,213,215,192,455,439,289,235,59,219,392,289,439,166,219,59,328,462,326,99,97,242,370,326,462,141,242,97,
        326,370,2,97,2,141,94,2,370,94,141,2,460,455,305,240,75,235,289,305,455,59,235,75,448,339,449,228,229,110,254,449,339,24,110,229,261,446,255,31,25,226,359,255,446,130,226,25,449,254,450,229,230,24,253,450,254,23,24,230,450,253,451,230,231,23,
        252,451,253,22,23,231,451,252,452,231,232,22,256,452,252,26,22,232,256,341,452,26,232,112,453,452,341,233,112,232,413,464,414,189,190,244,463,414,464,243,244,190,441,413,286,221,56,189,414,286,413,190,189,56,441,286,442,221,222,56,
        258,442,286,28,56,222,442,258,443,222,223,28,257,443,258,27,28,223,444,443,259,224,29,223,257,259,443,27,223,29,259,260,444,29,224,30,445,444,260,225,30,224,260,467,445,30,225,247,342,445,467,113,247,225,250,309,458,20,238,79,
        459,458,309,239,79,238,290,305,392,60,166,75,289,392,305,59,75,166,460,305,328,240,99,75,290,328,305,60,75,99,376,433,401,147,177,213,435,401,433,215,213,177,250,290,309,20,79,60,392,309,290,166,60,79,411,416,376,187,147,192,433,376,416,213,192,147,
        341,463,453,112,233,243,464,453,463,244,243,233,453,464,357,233,128,244,465,357,464,245,244,128,412,343,465,188,245,114,357,465,343,128,114,245,437,343,399,217,174,114,412,399,343,188,114,174,363,440,360,134,131,220,344,360,440,115,220,131,
        456,420,399,236,174,198,437,399,420,217,198,174,456,363,420,236,198,134,360,420,363,131,134,198,361,401,288,132,58,177,435,288,401,215,177,58,353,265,383,124,156,35,372,383,265,143,35,156,255,249,339,25,110,7,390,339,249,163,7,110,
        261,255,448,31,228,25,339,448,255,110,25,228,14,317,13,14,13,87,312,13,317,82,87,13,317,402,312,87,82,178,311,312,402,81,178,82,402,318,311,178,81,88,310,311,318,80,88,81,318,324,310,88,80,95,415,310,324,191,95,80
    };

    /// <summary>
    /// Negates x and y and keeps z; e.g. (0.2, 0.3, -0.1) becomes (-0.2, -0.3, -0.1).
    /// </summary>
    public static Vector3 ToFaceMeshAxes(float x, float y, float z) => new(-x, -y, z);

    /// <summary>
    /// ランドマーク JSON を読む。x の縦横比の正規化が掛かっていれば元に戻す。
    /// 失敗時は null を返し、errorMessage に理由を入れる。
    /// </summary>
    public static LandmarkDto[]? LoadLandmarks(string jsonPath, out string? errorMessage)
    {
        errorMessage = null;
        try
        {
            // Any of these errors throws and ends in the catch below with a null result: a read or
            // parse error, a missing x, y, z or index, or a value of the wrong JSON kind.
            using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
            if (!doc.RootElement.TryGetProperty("landmarks", out var landmarks))
            {
                errorMessage = "\"landmarks\" プロパティが見つかりません";
                return null;
            }
            // These defaults apply no correction unless the file says normalization was applied.
            float xAspectScale = 1f;
            bool normalized = false;
            if (doc.RootElement.TryGetProperty("normalization", out var normalization))
            {
                if (normalization.TryGetProperty("xAspectScale", out var scale))
                    xAspectScale = scale.GetSingle();
                if (normalization.TryGetProperty("applied", out var applied))
                    normalized = applied.GetBoolean();
            }
            var list = new List<LandmarkDto>();
            foreach (var lm in landmarks.EnumerateArray())
            {
                float x = lm.GetProperty("x").GetSingle();
                // Undoes the aspect scaling only when it was applied and the scale is usable. For
                // example, x 0.6 with scale 1.2 gives 0.5, while a scale of 0 or below leaves x as
                // read.
                float xRaw = normalized && xAspectScale > 0f && xAspectScale != 1f ? x / xAspectScale : x;
                // Entries keep the file's order; the index property is stored but not used to
                // reorder them.
                list.Add(new LandmarkDto(
                    lm.GetProperty("index").GetInt32(),
                    xRaw,
                    lm.GetProperty("y").GetSingle(),
                    lm.GetProperty("z").GetSingle()));
            }
            // An empty landmarks array gives an empty array, not null.
            return list.ToArray();
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            return null;
        }
    }

    /// <summary>瞼の対（上の瞼, 下の瞼, 上の瞼の外側の肌）。前の 7 組と後ろの 7 組が左右の目。</summary>
    static readonly (int, int, int)[] s_eyelidPairs =
    {
        (246, 7, 247), (161, 163, 30), (160, 144, 29), (159, 145, 27),
        (158, 153, 28), (157, 154, 56), (173, 155, 190),
        (466, 249, 467), (388, 390, 260), (387, 373, 259),
        (386, 374, 257), (385, 380, 258), (384, 381, 286), (398, 382, 414),
    };
    /// <summary>上の瞼の肌の点（s_eyelidPairs と同じ順）。</summary>
    static readonly int[] s_upperLidSkin =
    {
        113, 225, 224, 223, 222, 221, 189, 342, 445, 444, 443, 442, 441, 413,
    };
    /// <summary>
    /// Inner lip lines used by IsMouthGapTriangle. The mouth corners 78 and 308 count as inner but
    /// belong to neither side.
    /// </summary>
    static readonly HashSet<int> s_upperInnerLip = [191, 80, 81, 82, 13, 312, 311, 310, 415];
    static readonly HashSet<int> s_lowerInnerLip = [95, 88, 178, 87, 14, 317, 402, 318, 324];

    /// <summary>表情の合わせに使う、表情で動きにくい点。</summary>
    public static readonly int[] StableAnchors =
    {
        168, 6, 197, 195, 5, 4, 8, 9, 151, 10, 109, 338, 67, 297, 103, 332, 54, 284,
        21, 251, 162, 389, 127, 356, 133, 362,
    };

    /// <summary>鼻・こめかみ・目頭だけのアンカー。</summary>
    public static readonly int[] NoseTempleEyeAnchors =
    {
        168, 6, 197, 195, 5, 4, 162, 389, 127, 356, 133, 362,
    };

    /// <summary>
    /// 上下の唇の内側をまたぐ（口の隙間を塞ぐ）三角形かどうか。
    /// </summary>
    public static bool IsMouthGapTriangle(int a, int b, int c)
    {
        bool Inner(int i) => s_upperInnerLip.Contains(i) || s_lowerInnerLip.Contains(i) || i is 78 or 308;
        // A triangle counts only when all three corners lie on the inner lip line, with at least
        // one upper and one lower. For example, 13, 14, 82 qualifies, while 78, 191, 80 has no
        // lower corner and does not.
        if (Inner(a) && Inner(b) && Inner(c))
        {
            bool up = s_upperInnerLip.Contains(a) || s_upperInnerLip.Contains(b) || s_upperInnerLip.Contains(c);
            bool lo = s_lowerInnerLip.Contains(a) || s_lowerInnerLip.Contains(b) || s_lowerInnerLip.Contains(c);
            if (up && lo) return true;
        }
        return false;
    }

    /// <summary>
    /// 顎に付いて動く重み。口角の高さより下は 1、頬（234・454）の高さより上は 0、その間は滑らかにつなぐ。
    /// </summary>
    public static float[] JawRelease(System.Numerics.Vector3[] face)
    {
        // Up runs from the chin 152 to the forehead 10, and H measures each point's height above
        // the chin along it.
        System.Numerics.Vector3 up = System.Numerics.Vector3.Normalize(face[10] - face[152]);
        float H(int i) => System.Numerics.Vector3.Dot(face[i] - face[152], up);
        float mouthH = (H(61) + H(291)) * 0.5f, cheekH = (H(234) + H(454)) * 0.5f;
        float[] weight = new float[face.Length];
        for (int i = 0; i < face.Length; i++)
        {
            // t is 0 at mouth-corner height and 1 at cheek height, and the weight is one minus
            // smoothstep of t. For example, halfway gives 0.5, and a quarter of the way gives 1 -
            // 0.0625·2.5 = 0.84375.
            float t = System.Math.Clamp((H(i) - mouthH) / (cheekH - mouthH), 0f, 1f);
            weight[i] = 1f - t * t * (3f - 2f * t);
        }
        return weight;
    }

    /// <param name="neutralRaw">無表情のランドマーク 468 点</param>
    /// <param name="expressionRaw">表情のランドマーク 468 点</param>
    /// <param name="facePositions">顔メッシュの頂点 (x,y,z) 列</param>
    /// <param name="faceIndices">顔メッシュの三角形の頂点番号</param>
    /// <param name="options">固定と推移のリング数、奥行きの倍率、顎の離し</param>
    /// <param name="extras">追加アンカーと口を前に出す量</param>
    public static FaceMorphResult BuildOnFace(
        string morphName,
        System.Numerics.Vector3[] neutralRaw,
        System.Numerics.Vector3[] expressionRaw,
        float[] facePositions,
        int[] faceIndices,
        FaceMorphOptions options,
        ExpressionExtras? extras = null)
    {
        // Custom anchors also switch on the Untangle pass and add the anchor count to the summary.
        int[]? customAnchors = extras?.Anchors;
        IReadOnlyList<int> anchors = customAnchors ?? StableAnchors;
        // Copy of the corner-to-landmark table; facePositions holds three floats per corner, so
        // the lengths must agree.
        int[] triangles = [.. FaceMeshTopology.TriangleIndices];
        if (facePositions.Length != triangles.Length * 3)
            throw new System.IO.InvalidDataException($"顔の頂点数 {facePositions.Length / 3} が角の数 {triangles.Length} と違う。");
        if (neutralRaw.Length < 468 || expressionRaw.Length < 468)
            throw new System.ArgumentException("ランドマークが足りない。");
        // A landmark shared by several corners is written once per corner and the last write is
        // kept; landmarks used by no corner stay at the origin.
        var face = new Vector3[468];
        for (int i = 0; i < triangles.Length; i++)
            face[triangles[i]] = new(facePositions[i * 3], facePositions[i * 3 + 1], facePositions[i * 3 + 2]);

        var nFace = neutralRaw.Take(468).Select(p => ToFaceMeshAxes(p.X, p.Y, p.Z)).ToArray();
        var xFace = expressionRaw.Take(468).Select(p => ToFaceMeshAxes(p.X, p.Y, p.Z)).ToArray();

        // This fit maps the expression anchors onto the neutral ones and is applied to every
        // expression point. It removes head movement between the two captures, so aligned minus
        // neutral is the expression alone.
        Similarity fit = Similarity.Fit(anchors.Select(i => xFace[i]).ToArray(), anchors.Select(i => nFace[i]).ToArray());
        var aligned = xFace.Select(fit.Apply).ToArray();

        // 奥行きだけ縮める。
        Vector3 toCm = new(1f, 1f, options.DepthScale);
        // 奥行きを平均のまわりで縮めてから、顔メッシュに合わせる。
        float meanZ = nFace.Average(p => p.Z);
        // Second fit from landmark space, with depth shrunk around its mean, onto the mesh
        // positions. Only its scale and rotation are used below, for offsets and reporting.
        Similarity fitZ = Similarity.Fit(
            nFace.Select(p => new Vector3(p.X, p.Y, meanZ + (p.Z - meanZ) * options.DepthScale)).ToArray(),
            face);

        // リングごとの重みで、外周を止めて内側だけを動かす。
        var body = FaceShapeReplacer.Rings(faceIndices);
        // Without ReleaseJaw every jaw weight is 0, so the jaw term below vanishes.
        var jaw = options.ReleaseJaw ? JawRelease(face) : new float[468];
        var byLandmark = new Vector3[468];
        var wantedByLandmark = new Vector3[468];
        float ovalWantedMax = 0f;
        for (int i = 0; i < 468; i++)
        {
            // まず顔メッシュの大きさ・向きで行き先を取る。
            Vector3 wanted = fitZ.Scale * fitZ.Rotation.Mul((aligned[i] - nFace[i]) * toCm);
            wantedByLandmark[i] = wanted;
            // Largest wanted move on the outer ring 0, reported so the pull that the ring weights
            // hold back can be seen.
            if (body[i] == 0) ovalWantedMax = MathF.Max(ovalWantedMax, wanted.Length());
        }
        // Hinge built from mesh positions with a default Spec. DropCm reads how far the wanted
        // position of landmark 17 asks the jaw to open.
        var jawHinge = new MouthParts.JawHinge(i => face[i], new MouthParts.Spec());
        float jawDrop = options.ReleaseJaw ? jawHinge.DropCm(face[17] + wantedByLandmark[17]) : 0f;
        var jawMoveByLandmark = new Vector3[468];
        // Only a positive drop rotates the points; otherwise every jaw move stays zero.
        if (jawDrop > 0)
            for (int i = 0; i < 468; i++) jawMoveByLandmark[i] = jawHinge.Rotate(face[i], jawDrop) - face[i];
        for (int i = 0; i < 468; i++)
        {
            float wRing = FaceShapeReplacer.RingWeight(body[i], options.FixedRings, options.BlendRings);
            // wRing takes that share of the wanted move, and the share it holds back is filled by
            // the hinge move scaled by the jaw weight. For example, wRing 0.25 with jaw weight 1
            // gives a quarter of the wanted move plus three quarters of the hinge move.
            byLandmark[i] = wantedByLandmark[i] * wRing + jawMoveByLandmark[i] * ((1f - wRing) * jaw[i]);
        }

        // まぶたの交差を止める。
        var up = Vector3.Normalize(face[10] - face[152]);
        int eyelidFixes = 0;
        var eyelidFixed = new bool[2];
        for (int k = 0; k < s_eyelidPairs.Length; k++)
        {
            var (upper, lower, skin) = s_eyelidPairs[k];
            // Height of the upper lid above the lower along up after the move; a negative value
            // means the lids crossed.
            float gap = Vector3.Dot((face[upper] + byLandmark[upper]) - (face[lower] + byLandmark[lower]), up);
            if (gap < EyelidMinGapCm)
            {
                // Raises the upper lid to exactly the minimum gap; e.g. a gap of -0.05 cm raises
                // it 0.06 cm. k / 7 maps pairs 0 to 6 to eye 0 and pairs 7 to 13 to eye 1.
                byLandmark[upper] += up * (EyelidMinGapCm - gap);
                eyelidFixes++;
                eyelidFixed[k / 7] = true;
            }
        }
        // 直した目の外側の肌の点は、上の瞼と一緒に上げる。
        for (int k = 0; k < s_eyelidPairs.Length; k++)
            if (eyelidFixed[k / 7]) byLandmark[s_eyelidPairs[k].Item3] = byLandmark[s_eyelidPairs[k].Item1];
        // 上の瞼の肌の点を、上の瞼の外側の点へ UpperLidSkinFollow の割合で寄せる。
        for (int k = 0; k < s_eyelidPairs.Length; k++)
        {
            // Only eyes with at least one fixed pair are touched, and then all seven of their skin
            // points, not only those of the fixed pairs.
            if (!eyelidFixed[k / 7]) continue;
            int upperInner = s_eyelidPairs[k].Item3;
            int skin = s_upperLidSkin[k];
            // Moves the skin point only along up, by 0.6 of its height difference to the Item3
            // point, which the previous loop set equal to the upper lid. Sideways offsets of the
            // skin point are kept.
            byLandmark[skin] += up * (UpperLidSkinFollow * Vector3.Dot(byLandmark[upperInner] - byLandmark[skin], up));
        }

        // 口を前に出す。
        if (extras is { LipForwardMm: > 0 } lips)
        {
            var mouthSide = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(face[454] - face[234], up));
            if (System.Numerics.Vector3.Dot(face[4] - face[234], mouthSide) < 0) mouthSide = -mouthSide;
            var center = (face[13] + face[14]) * 0.5f;
            // Reach is 0.8 of the mouth width 61-291; points at or beyond it get no push.
            float half = System.Numerics.Vector3.Distance(face[61], face[291]) * 0.8f;
            for (int i = 0; i < 468; i++)
            {
                var v = face[i] - center;
                // The forward component is removed, so distance is measured across the face only
                // and depth does not lower the weight.
                v -= mouthSide * System.Numerics.Vector3.Dot(v, mouthSide);
                // Weight falls as (1 - d/half)². For example, LipForwardMm 3 at half the reach
                // gives 0.3 cm × 0.25 = 0.075 cm before the ring weight.
                float w = 1f - v.Length() / half;
                if (w <= 0) continue;
                byLandmark[i] += mouthSide * (lips.LipForwardMm / 10f * w * w * FaceShapeReplacer.RingWeight(body[i], options.FixedRings, options.BlendRings));
            }
        }

        // Untangle runs only with custom anchors and changes byLandmark in place before it is
        // copied out.
        var untangled = customAnchors == null ? (rounds: 0, smoothed: 0) : Untangle(face, byLandmark, faceIndices, body);

        var disp = new float[triangles.Length][];
        int nonZero = 0;
        // Each corner copies its landmark's offset, so a landmark on several corners counts once
        // per corner in nonZero.
        for (int ti = 0; ti < triangles.Length; ti++)
        {
            var d = byLandmark[triangles[ti]];
            disp[ti] = [d.X, d.Y, d.Z];
            if (d != System.Numerics.Vector3.Zero) nonZero++;
        }

        // Anchor residuals after the expression fit, scaled to mesh size and ×10 for millimetres.
        // They are sorted so the median and maximum can be read by index; an even count takes the
        // upper middle element.
        var residualsCm = anchors.Select(i => (aligned[i] - nFace[i]).Length() * fitZ.Scale * 10f).OrderBy(v => v).ToArray();
        // The first item of AxisAngle is the rotation angle, shown in degrees in the summary.
        float headTurn = fit.AxisAngle().Item1;
        float fitRot = fitZ.AxisAngle().Item1;
        float maxDelta = byLandmark.Max(d => d.Length()) * 10f;

        var ovalLm = FaceShapeReplacer.FaceOval;
        // 顎先 152 の下がり（mm）。
        float chinDrop = -System.Numerics.Vector3.Dot(byLandmark[152], up) * 10f;
        float mouthBefore = System.Numerics.Vector3.Distance(face[13], face[14]) * 10f;
        float mouthAfter = System.Numerics.Vector3.Distance(face[13] + byLandmark[13], face[14] + byLandmark[14]) * 10f;

        // Optional parts appear only when anchors are custom, eyelids were lifted or smoothing
        // ran.
        var summary = $"表情「{morphName}」: 動く角 {nonZero}、最大 {maxDelta:F1}mm、唇の隙間(13-14) {mouthBefore:F1}→{mouthAfter:F1}mm、"
            + $"外周が動きたかった量 最大 {ovalWantedMax * 10:F1}mm（顎を放す {(options.ReleaseJaw ? $"あり・前歯の所の下がり {jawDrop * 10:F1}mm" : "なし")}、外周が動いた量 最大 {ovalLm.Max(i => byLandmark[i].Length()) * 10:F1}mm、顎先 152 の下がり {chinDrop:F1}mm）、"
            + $"撮影中の頭の動き {headTurn:F1}°・合わせの残り 中央値 {residualsCm[residualsCm.Length / 2]:F1}mm・最大 {residualsCm[^1]:F1}mm、"
            + $"顔への当て 倍率 {fitZ.Scale:F1}・回転 {fitRot:F1}°"
            + (customAnchors == null ? "" : $"、合わせの点 {anchors.Count}")
            + (eyelidFixes > 0 ? $"、まぶたの交差を止めた {eyelidFixes} 対" : "")
            + (untangled.rounds > 0 ? $"、裏返りをならした {untangled.smoothed} 点・{untangled.rounds} 回" : "");

        return new FaceMorphResult(
            morphName, disp, nonZero,
            fitZ.Scale, fitRot,
            residualsCm[residualsCm.Length / 2], residualsCm[^1],
            headTurn,
            maxDelta, ovalWantedMax * 10,
            mouthBefore, mouthAfter,
            summary)
        {
            OvalShift = ovalLm.Select(i => byLandmark[i]).ToArray(),
            OvalWanted = ovalLm.Select(i => wantedByLandmark[i]).ToArray(),
            OvalJaw = ovalLm.Select(i => jawMoveByLandmark[i]).ToArray(),
            JawDropCm = jawDrop,
        };
    }

    /// <summary>
    /// 移動の途中（1/10 刻み）で裏返る三角形を探し、その頂点の移動量を三角形の平均へ半分寄せる。
    /// 外周（リング 0）の点は動かさない。裏返りが無くなった回数と、動かした点の数を返す。
    /// </summary>
    static (int rounds, int smoothed) Untangle(Vector3[] face, Vector3[] delta, int[] faceIndices, int[] ring)
    {
        // faceIndices holds corner numbers that are turned into landmarks through the corner
        // table, so each triangle is tested on landmark positions and offsets.
        ReadOnlySpan<int> corners = FaceMeshTopology.TriangleIndices;
        var triangles = new List<(int a, int b, int c, Vector3 normal)>();
        for (int t = 0; t + 2 < faceIndices.Length; t += 3)
        {
            int a = corners[faceIndices[t]];
            int b = corners[faceIndices[t + 1]];
            int c = corners[faceIndices[t + 2]];
            // Triangles bridging the lips are left out, so the lip gap opening or closing is never
            // treated as a fold.
            if (IsMouthGapTriangle(a, b, c)) continue;
            var normal = Vector3.Cross(face[b] - face[a], face[c] - face[a]);
            // Near-degenerate triangles have no usable rest normal and are skipped.
            if (normal.LengthSquared() > 1e-12f)
                triangles.Add((a, b, c, normal));
        }

        var smoothed = new HashSet<int>();
        for (int round = 0; round < UntangleRounds; round++)
        {
            var flipped = new HashSet<(int, int, int)>();
            // Ten steps from 0.1 to 1.0 blend the offsets in partly. A triangle whose normal turns
            // against its rest normal at any step is recorded once, so folds that appear only
            // midway are caught too.
            for (int step = 1; step <= 10; step++)
            {
                float s = step / 10f;
                foreach (var (a, b, c, normal) in triangles)
                {
                    var now = Vector3.Cross(
                        face[b] + delta[b] * s - face[a] - delta[a] * s,
                        face[c] + delta[c] * s - face[a] - delta[a] * s);
                    if (Vector3.Dot(normal, now) < 0f)
                        flipped.Add((a, b, c));
                }
            }
            // A clean first pass returns 0 rounds and leaves delta unchanged.
            if (flipped.Count == 0)
                return (round, smoothed.Count);

            var sums = new Dictionary<int, (Vector3 sum, int count)>();
            foreach (var (a, b, c) in flipped)
            {
                // Each flipped triangle adds its mean offset to each of its three corners.
                var mean = (delta[a] + delta[b] + delta[c]) / 3f;
                foreach (int v in new[] { a, b, c })
                    sums[v] = sums.TryGetValue(v, out var acc) ? (acc.sum + mean, acc.count + 1) : (mean, 1);
            }
            foreach (var (v, (sum, count)) in sums)
            {
                // Outer-ring points are never moved, so the face edge keeps its offsets.
                if (ring[v] == 0) continue;
                // Averages a vertex's offset with the mean of its flipped triangles' means. For
                // example, (0.2, 0, 0) with one triangle mean (0.05, 0, 0) gives (0.125, 0, 0).
                delta[v] = (delta[v] + sum / count) * 0.5f;
                smoothed.Add(v);
            }
        }
        // Reaching here means flips remained after every round.
        return (UntangleRounds, smoothed.Count);
    }

    /// <summary>
    /// 顔メッシュの JSON に表情モーフを 1 件追加して保存する（同名は置き換える）。
    /// 元の JSON を壊さないよう原子的に書き込む。
    /// 成功時は (true, msg, yRange)。失敗時 (false, errMsg, 0)。
    /// </summary>
    public static async Task<(bool ok, string msg, float yRange)> AppendMorphAsync(
        string rbfxSeedJsonPath,
        string morphName,
        float[][] faceMeshDeltas)
    {
        // Every failure, from reading to committing, is returned as (false, message, 0) instead of
        // being thrown.
        try
        {
            // JsonNode で全体を読み書きする（JSON の構造を壊さずにフィールドを1つ追加するため専用クラスにしない）
            var root = System.Text.Json.Nodes.JsonNode.Parse(
                await File.ReadAllTextAsync(rbfxSeedJsonPath))
                ?? throw new InvalidDataException("JSON parse failed");

            // Y レンジを取る
            float ySpan = 0f;
            // Every third value from index 1 is a y coordinate, and the span is max minus min;
            // null nodes count as 0.
            var positions = root["face_mesh"]?["positions"] as System.Text.Json.Nodes.JsonArray;
            if (positions is not null)
            {
                float min = float.MaxValue, max = float.MinValue;
                for (int fi = 1; fi < positions.Count; fi += 3)
                {
                    float v = positions[fi]?.GetValue<float>() ?? 0f;
                    if (v < min) min = v;
                    if (v > max) max = v;
                }
                ySpan = max - min;
            }

            // morphs 配列を取得（または新規作成）
            var morphs = root["morphs"] as System.Text.Json.Nodes.JsonArray;
            // A missing or non-array morphs property is replaced by a new empty array.
            if (morphs is null)
            {
                morphs = [];
                root["morphs"] = morphs;
            }

            // 同名モーフが既存の場合は削除して上書き
            for (int i = morphs.Count - 1; i >= 0; i--)
            {
                // Walking backwards keeps RemoveAt from shifting entries not yet checked. Every
                // entry with this name is removed, and the new one is appended at the end.
                if (morphs[i]?["name"]?.GetValue<string>() == morphName)
                    morphs.RemoveAt(i);
            }

            // 変位を JSON 配列に変換（小数 6 桁に丸める）
            var displacements = new System.Text.Json.Nodes.JsonArray();
            // Each offset becomes a three-number array rounded to six decimals; every inner array
            // needs at least three entries.
            foreach (var d in faceMeshDeltas)
            {
                displacements.Add(new System.Text.Json.Nodes.JsonArray(
                    System.Text.Json.Nodes.JsonValue.Create(MathF.Round(d[0], 6)),
                    System.Text.Json.Nodes.JsonValue.Create(MathF.Round(d[1], 6)),
                    System.Text.Json.Nodes.JsonValue.Create(MathF.Round(d[2], 6))));
            }

            // 新規モーフを追加
            var newMorph = new System.Text.Json.Nodes.JsonObject
            {
                ["name"] = morphName,
                ["face_mesh_deltas"] = displacements,
            };
            morphs.Add(newMorph);

            // 原子的に書き込み（途中で落ちても古い JSON が残る）。
            var tmpPath = AtomicFile.TempPath(rbfxSeedJsonPath, ".tmp");
            // The whole document goes to a temporary path and is committed only when large enough,
            // so a failed or short write leaves the existing file as it was.
            long len;
            try
            {
                await File.WriteAllTextAsync(tmpPath, root.ToJsonString());
                len = new FileInfo(tmpPath).Length;

                // A result under 100,000 bytes is rejected before commit.
                if (len < 100_000) throw new InvalidDataException($"書き込みサイズ異常: {len} bytes (期待値 > 100KB)");
                AtomicFile.Commit(tmpPath, rbfxSeedJsonPath);
            }
            catch
            {
                try { File.Delete(tmpPath); } catch (IOException) { }
                throw;
            }

            // The size in the message is in whole kilobytes.
            return (true, $"morph '{morphName}' saved ({faceMeshDeltas.Length} deltas, {len / 1024}KB)", ySpan);
        }
        catch (Exception ex)
        {
            return (false, ex.Message, 0f);
        }
    }

    /// <summary>
    /// 単独のモーフどうしを重み 1 と 1 で足したときに瞼が交差する組について、
    /// 上の瞼と外側の肌を押し上げる組み合わせの補正モーフを作る。
    /// </summary>
    public static List<FaceMorphResult> EyelidCorrectives(
        IReadOnlyList<FaceMorphResult> morphs, float[] facePositions)
    {
        // Rebuilds landmark positions from corner positions as BuildOnFace does, but without its
        // length checks.
        var corners = FaceMeshTopology.TriangleIndices.ToArray();
        var face = new Vector3[468];
        for (int i = 0; i < corners.Length; i++)
            face[corners[i]] = new(facePositions[i * 3], facePositions[i * 3 + 1], facePositions[i * 3 + 2]);
        var up = Vector3.Normalize(face[10] - face[152]);

        // Turns per-corner offsets back into per-landmark offsets; a landmark on several corners
        // takes its last corner's value.
        static Vector3[] ByLandmark(FaceMorphResult m, int[] corners)
        {
            var d = new Vector3[468];
            for (int i = 0; i < corners.Length; i++)
                d[corners[i]] = new(m.FaceMeshDeltas[i][0], m.FaceMeshDeltas[i][1], m.FaceMeshDeltas[i][2]);
            return d;
        }
        float Gap(Vector3[] d, int upper, int lower) =>
            Vector3.Dot((face[upper] + d[upper]) - (face[lower] + d[lower]), up);

        // Names containing the separator are existing correctives and are left out, so corrections
        // are never stacked.
        var singles = morphs.Where(m => !m.MorphName.Contains(CorrectiveSeparator))
            .Select(m => (m, d: ByLandmark(m, corners))).ToList();
        var made = new List<FaceMorphResult>();
        var firsts = new HashSet<object>(ReferenceEqualityComparer.Instance);
        foreach (var (m, da) in singles)
        {
            // Only morphs that alone bring some lid pair within 0.015 cm are tried as the first of
            // a pair.
            if (!s_eyelidPairs.Any(p => Gap(da, p.Item1, p.Item2) < 0.015f)) continue;
            firsts.Add(m);
            foreach (var (m2, db) in singles)
            {
                // Skips pairing a result with itself. A pair already tried with the other result
                // first is skipped, and distinct results with equal names are still paired.
                if (ReferenceEquals(m, m2)) continue;
                if (firsts.Contains(m2)) continue;
                // Weights 1 and 1 mean the plain sum of both offsets.
                var sum = da.Zip(db, (x, y) => x + y).ToArray();
                var fix = new Vector3[468];
                int fixes = 0;
                foreach (var (upper, lower, skin) in s_eyelidPairs)
                {
                    float gap = Gap(sum, upper, lower);
                    if (gap < EyelidMinGapCm)
                    {
                        // Same lift as in BuildOnFace, also copied to the Item3 point; e.g. a
                        // summed gap of -0.03 cm gives a 0.04 cm lift.
                        fix[upper] = up * (EyelidMinGapCm - gap);
                        fix[skin] = fix[upper];
                        fixes++;
                    }
                }
                // If no lids cross at full weight, no corrective is made for this pair.
                if (fixes == 0) continue;
                string name = $"{m.MorphName}{CorrectiveSeparator}{m2.MorphName}";
                var displacements = corners.Select(c => new float[] { fix[c].X, fix[c].Y, fix[c].Z }).ToArray();
                float maxMm = fix.Max(v => v.Length()) * 10;
                // The non-zero count is over corners; the fit, residual, head and mouth fields are
                // 0.
                made.Add(new FaceMorphResult(name, displacements, corners.Count(c => fix[c] != Vector3.Zero),
                    0, 0, 0, 0, 0, maxMm, 0, 0, 0,
                    $"組み合わせの補正「{name}」: 重み 1 と 1 で越えるまぶたの対 {fixes}、" +
                    $"上まぶたを最大 {maxMm:F1}mm 上げる（重みは {m.MorphName}×{m2.MorphName}）"));
            }
        }
        return made;
    }
}
