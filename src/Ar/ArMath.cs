/*
 * Converts camera poses and points between the AR tracker's metre space and RBFX units, and
 * projects world points to normalized device coordinates. A caller reads the camera from a view
 * matrix with CameraFromView and gets a yaw from PlaceYaw. ToRbfxCamera and ToRbfxPoint then
 * rotate about +Y, scale and mirror x, in that order, and FromRbfxPoint undoes those steps in
 * reverse. ProjectRbfx and ProjectAr give the same NDC when the field of view comes from
 * FovYDeg(p11), the aspect is p11/p00 and the offset comes from ProjectionOffset(p02, p12). All
 * methods are stateless.
 */
using System;
using System.Numerics;

namespace NorroRia.Ar;

/// <summary>
/// Pure transform and projection math for the AR view: AR (metres) to RBFX
/// (units) and back, the placement yaw, and projections of world points to
/// normalized screen coordinates.
/// </summary>
public static class ArMath
{
    /// <summary>An RBFX world-space camera pose: position + rotation quaternion.</summary>
    public readonly record struct CameraPose(Vector3 Position, Quaternion Rotation);

    /// <summary>
    /// Camera position & basis from a rigid view matrix (rotation+translation,
    /// no scale): right, up and back are the first three rows of the rotation
    /// part, position is minus the basis weighted by the translation column.
    /// </summary>
    public static (Vector3 Position, Vector3 Right, Vector3 Up, Vector3 Forward) CameraFromView(
        Func<int, int, float> v)
    {
        Vector3 right = new(v(0, 0), v(0, 1), v(0, 2));
        Vector3 up = new(v(1, 0), v(1, 1), v(1, 2));
        Vector3 back = new(v(2, 0), v(2, 1), v(2, 2));
        Vector3 t = new(v(0, 3), v(1, 3), v(2, 3));
        // The view maps a world point p to R·p + t, and the camera maps to zero, so it sits at
        // -Rᵀt: the three rows weighted by t's components.
        Vector3 position = -(right * t.X + up * t.Y + back * t.Z);
        // The third row points backward, so forward is its negation.
        return (position, right, up, -back);
    }

    /// <summary>
    /// Placement yaw about +Y from the horizontal direction between the floor
    /// point and the camera.
    /// </summary>
    public static float PlaceYaw(Vector3 floor, Vector3 camera)
    {
        float dx = camera.X - floor.X, dz = camera.Z - floor.Z;
        float along = MathF.Atan2(dx, dz);        // angle about +Y, +Z-> +X
        // Example: a camera 1 m along +Z from the floor gives along 0 and yaw π, and a camera
        // along +X gives π/2. The result lies in [0, 2π]. A camera straight above the floor (dx =
        // dz = 0) gives π.
        return MathF.PI - along;
    }

    /// <summary>
    /// RBFX camera pose from an AR camera pose and the placement frame: the
    /// position and the basis vectors are rotated by the yaw and mirrored on x,
    /// the position is also scaled to RBFX units.
    /// </summary>
    public static CameraPose ToRbfxCamera(
        Vector3 pos, Vector3 right, Vector3 up, Vector3 fwd,
        Vector3 origin, float yaw, float scale, float unitsPerMeter)
    {
        static Vector3 Mir(Vector3 a) => new(-a.X, a.Y, a.Z);
        // Example: unitsPerMeter 100 and scale 2 give s = 50, so 1 m becomes 50 units.
        float s = unitsPerMeter / scale;                 // metres -> RBFX units
        float cy = MathF.Cos(yaw), sy = MathF.Sin(yaw);
        // Rotation about +Y by the yaw. Basis vectors get only this and the mirror, never the
        // scale, so they stay unit length.
        Vector3 Rot(Vector3 a) => new(a.X * cy + a.Z * sy, a.Y, -a.X * sy + a.Z * cy);
        Vector3 p = Mir(Rot(pos - origin) * s);
        // In a rigid view, right × up = back, so the rows (right, up, fwd) have determinant -1.
        // Mirroring x on all three flips it to +1, which QuatFromBasis needs for a proper
        // rotation.
        return new(p, QuatFromBasis(Mir(Rot(right)), Mir(Rot(up)), Mir(Rot(fwd))));
    }

    /// <summary>AR point to RBFX point: relative to the origin, rotated by the yaw, scaled, mirrored on x.</summary>
    public static Vector3 ToRbfxPoint(Vector3 ar, Vector3 origin, float yaw, float scale, float unitsPerMeter)
    {
        float s = unitsPerMeter / scale, cy = MathF.Cos(yaw), sy = MathF.Sin(yaw);
        Vector3 d = ar - origin;
        Vector3 p = new Vector3(d.X * cy + d.Z * sy, d.Y, -d.X * sy + d.Z * cy) * s;
        return new(-p.X, p.Y, p.Z);
    }

    /// <summary>RBFX back to AR: inverse of <see cref="ToRbfxPoint"/>.</summary>
    public static Vector3 FromRbfxPoint(Vector3 rbfx, Vector3 origin, float yaw, float scale, float unitsPerMeter)
    {
        // The mirror is undone first, then the scale. Rotating by -yaw cancels the yaw, and the
        // origin is added last.
        Vector3 r = new(-rbfx.X, rbfx.Y, rbfx.Z);      // inverse mirror
        Vector3 d = r * (scale / unitsPerMeter);       // back to metres
        float cy = MathF.Cos(-yaw), sy = MathF.Sin(-yaw);
        return new Vector3(d.X * cy + d.Z * sy, d.Y, -d.X * sy + d.Z * cy) + origin;
    }

    /// <summary>
    /// Projection offset from the projection's off-centre terms:
    /// (-p02, -p12) / 2.
    /// </summary>
    public static Vector2 ProjectionOffset(float p02, float p12) => new(-p02 / 2, -p12 / 2);

    /// <summary>Row-major 4x4 from a column-major 4x4 (the transpose).</summary>
    public static float[] RowMajorFromColumnMajor(float[] m)
    {
        // m must hold at least 16 entries, or indexing throws.
        var o = new float[16];
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 4; x++)
                o[y * 4 + x] = m[x * 4 + y];   // out[y,x] = in[x,y]
        return o;
    }

    /// <summary>m[1,1] -> FOV: 2*atan(1/p11) in degrees.</summary>
    public static float FovYDeg(float p11) => 2f * MathF.Atan(1f / p11) * 180f / MathF.PI;

    /// <summary>Rotation matrix from the three axes -> quaternion; rows are the axes.</summary>
    public static Quaternion QuatFromBasis(Vector3 x, Vector3 y, Vector3 z)
    {
        float m00 = x.X, m01 = x.Y, m02 = x.Z,
              m10 = y.X, m11 = y.Y, m12 = y.Z,
              m20 = z.X, m21 = z.Y, m22 = z.Z;
        float trace = m00 + m11 + m22;
        float w, ex, ey, ez;
        // The branch uses the trace when it is positive, otherwise the largest diagonal term, so s
        // stays well away from zero. Example: the identity gives trace 3, s 4 and w 1. The result
        // matches Quaternion.CreateFromRotationMatrix on a matrix whose rows are x, y and z, so it
        // rotates +X, +Y and +Z onto x, y and z.
        if (trace > 0)
        {
            float s = MathF.Sqrt(trace + 1f) * 2f;
            w = 0.25f * s; ex = (m12 - m21) / s; ey = (m20 - m02) / s; ez = (m01 - m10) / s;
        }
        else if (m00 > m11 && m00 > m22)
        {
            float s = MathF.Sqrt(1f + m00 - m11 - m22) * 2f;
            w = (m12 - m21) / s; ex = 0.25f * s; ey = (m01 + m10) / s; ez = (m20 + m02) / s;
        }
        else if (m11 > m22)
        {
            float s = MathF.Sqrt(1f + m11 - m00 - m22) * 2f;
            w = (m20 - m02) / s; ex = (m01 + m10) / s; ey = 0.25f * s; ez = (m21 + m12) / s;
        }
        else
        {
            float s = MathF.Sqrt(1f + m22 - m00 - m11) * 2f;
            w = (m01 - m10) / s; ex = (m20 + m02) / s; ey = (m21 + m12) / s; ez = 0.25f * s;
        }
        // Normalizing absorbs rounding and drift from axes that are not quite orthonormal.
        return Quaternion.Normalize(new Quaternion(ex, ey, ez, w));
    }

    /// <summary>
    /// World point -> screen NDC through an RBFX camera pose, a vertical FOV,
    /// an aspect ratio and a projection offset. Null for points behind the
    /// camera.
    /// </summary>
    public static Vector2? ProjectRbfx(
        Vector3 world, CameraPose cam, float fovYDeg, float aspect, Vector2 offset)
    {
        // The conjugate inverts the unit rotation. It gives the point in camera axes, where +Z is
        // forward.
        Vector3 rel = Vector3.Transform(
            world - cam.Position, Quaternion.Conjugate(cam.Rotation));
        // Points on or behind the camera plane return null, which also keeps the division below
        // away from zero.
        if (rel.Z <= 1e-6f)
            return null;
        float f = 1f / MathF.Tan(fovYDeg * MathF.PI / 360f);
        // Example: a 90° FOV gives f = 1, and with aspect 1, a zero offset and rel (1, 0, 2) the
        // result is (0.5, 0). The offset is doubled because ProjectionOffset halved the p02 and
        // p12 terms.
        return new((f / aspect) * rel.X / rel.Z + offset.X * 2, f * rel.Y / rel.Z + offset.Y * 2);
    }

    /// <summary>
    /// World point -> NDC via the AR projection directly: x' =
    /// (p00*x + p02*-z)/z,  y' = (p11*y + p12*-z)/z (z > 0 = in front).
    /// Null for points behind the camera.
    /// </summary>
    public static Vector2? ProjectAr(
        Vector3 world, Vector3 pos, Vector3 right, Vector3 up, Vector3 fwd,
        float p00, float p11, float p02, float p12)
    {
        Vector3 rel = world - pos;
        // z is the depth along fwd, positive in front.
        float x = Vector3.Dot(rel, right), y = Vector3.Dot(rel, up), z = Vector3.Dot(rel, fwd);
        if (z <= 1e-6f)
            return null;
        return new((p00 * x + p02 * -z) / z, (p11 * y + p12 * -z) / z);
    }
}
