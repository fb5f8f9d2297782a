/*
 * Readers for animation blocks: interpolators, key-frame data, morph data and compact B-spline
 * data, plus the sampler that turns compact control points back into values. Keys.Read handles the
 * shared key-group layout: a count, a type only when the count is nonzero, then per key a time, a
 * value and extra bytes that depend on the type. Several blocks only advance the reader. The
 * compact B-spline interpolator supplies the handles, offsets and half-ranges that BSpline.Sample
 * combines with NiBSplineData's shorts and NiBSplineBasisData's control point count.
 */
using System;

namespace DriftCity.Core.Nif {
    public class NiBoolInterpolator : NiObject {
        public bool Value; public int Data;
        public override void Read(NifReader r) { Value = r.Bool(); Data = r.Ref(); }
    }
    public class NiPoint3Interpolator : NiObject {
        public override void Read(NifReader r) { r.V3(); r.Ref(); }
    }
    public class NiTransformInterpolator : NiObject {
        public Vec3 Translation; public Quat Rotation; public float Scale; public int Data;
        public override void Read(NifReader r) { Translation = r.V3(); Rotation = r.Q(); Scale = r.F32(); Data = r.Ref(); }
    }
    public class NiLookAtInterpolator : NiObject {
        public override void Read(NifReader r) { r.U16(); r.Ref(); r.Str(); r.V3(); r.Q(); r.F32(); r.Ref(); r.Ref(); r.Ref(); }
    }
    public class NiPathInterpolator : NiObject {
        public override void Read(NifReader r) { r.U16(); r.I32(); r.F32(); r.F32(); r.U16(); r.Ref(); r.Ref(); }
    }

    /// <summary>
    /// Count comes from Times; Read always gives Times and Values the same length.
    /// </summary>
    public sealed class KeyGroup<T> { public int Count => Times.Length; public float[] Times = Array.Empty<float>(); public T[] Values = Array.Empty<T>(); }

    internal static class Keys {
        public static KeyGroup<T> Read<T>(NifReader r, int valueBytes, Func<NifReader, T> value) {
            var g = new KeyGroup<T>();
            uint n = r.Count();
            // An empty group has no type field, so none may be consumed.
            if (n == 0) return g;
            uint type = r.U32();
            g.Times = new float[n]; g.Values = new T[n];
            for (int i = 0; i < n; i++) {
                g.Times[i] = r.F32();
                g.Values[i] = value(r);
                // Type 2 adds two more values per key and type 3 adds 12 bytes, so a float group
                // of type 2 takes 4 + 4 + 8 = 16 bytes per key.
                if (type == 2) r.Skip(2 * valueBytes);
                else if (type == 3) r.Skip(12);
            }
            return g;
        }
        /// <summary>
        /// Reads past a key group; its values are skipped.
        /// </summary>
        public static void SkipGroup(NifReader r, int valueBytes) => Read(r, valueBytes, rr => { rr.Skip(valueBytes); return 0; });
    }

    public class NiFloatData : NiObject { public KeyGroup<float> Keys; public override void Read(NifReader r) { Keys = DriftCity.Core.Nif.Keys.Read(r, 4, rr => rr.F32()); } }
    /// <summary>
    /// Bool keys are one byte each, exposed as 1f or 0f so they fit KeyGroup&lt;float&gt;.
    /// </summary>
    public class NiBoolData : NiObject { public KeyGroup<float> Keys; public override void Read(NifReader r) { Keys = DriftCity.Core.Nif.Keys.Read(r, 1, rr => rr.U8() != 0 ? 1f : 0f); } }
    public class NiColorData : NiObject { public override void Read(NifReader r) { Keys.SkipGroup(r, 16); } }
    public class NiPosData : NiObject { public override void Read(NifReader r) { Keys.SkipGroup(r, 12); } }

    public class NiTransformData : NiObject {
        public KeyGroup<float>[] Euler;
        /// <summary>
        /// Starts empty, so it stays non-null when there are no rotation keys or the type is 4,
        /// where Euler holds three float groups instead.
        /// </summary>
        public KeyGroup<Quat> Rotations = new();
        public KeyGroup<Vec3> Translations; public KeyGroup<float> Scales;
        public override void Read(NifReader r) {
            uint n = r.Count();
            if (n > 0) {
                uint type = r.U32();
                if (type == 4) { Euler = new KeyGroup<float>[3]; for (int k = 0; k < 3; k++) Euler[k] = Keys.Read(r, 4, rr => rr.F32()); }
                else { Rotations.Times = new float[n]; Rotations.Values = new Quat[n];
                    // Read inline rather than through Keys.Read: type 2 skips nothing here, and
                    // type 3 skips 12 bytes per key.
                    for (int i = 0; i < n; i++) { Rotations.Times[i] = r.F32(); Rotations.Values[i] = r.Q(); if (type == 3) r.Skip(12); }
                }
            }
            // Translation and scale groups follow whether or not any rotation keys came first.
            Translations = Keys.Read(r, 12, rr => rr.V3());
            Scales = Keys.Read(r, 4, rr => rr.F32());
        }
    }

    public class NiMorphData : NiObject {
        public override void Read(NifReader r) { // targets: name + param + keys (vector data)
            // v is the per-target vector count; each target's vectors are skipped at 12 bytes
            // each.
            uint n = r.Count(4096), v = r.Count();
            r.U8();
            for (int t = 0; t < n; t++) { r.Str(); r.F32(); r.Skip((int)v * 12); }
        }
    }

    // Compact B-spline controllers: control points stored as shorts, scaled by half-range plus offset.
    public class NiBSplineInterpolator : NiObject {
        public float StartTime, StopTime; public int SplineData, BasisData;
        public override void Read(NifReader r) { StartTime = r.F32(); StopTime = r.F32(); SplineData = r.Ref(); BasisData = r.Ref(); }
    }
    public class NiBSplineTransformInterpolator : NiBSplineInterpolator {
        public Vec3 Translation; public Quat Rotation; public float Scale;
        public uint TranslationHandle, RotationHandle, ScaleHandle;
        public override void Read(NifReader r) { base.Read(r); Translation = r.V3(); Rotation = r.Q(); Scale = r.F32(); TranslationHandle = r.U32(); RotationHandle = r.U32(); ScaleHandle = r.U32(); }
        /// <summary>
        /// A handle of 0xFFFF or 0xFFFFFFFF marks a channel with no spline data.
        /// </summary>
        public static bool Valid(uint handle) => handle != ushort.MaxValue && handle != uint.MaxValue;
    }
    public class NiBSplineCompTransformInterpolator : NiBSplineTransformInterpolator {
        public float TranslationOffset, TranslationHalfRange, RotationOffset, RotationHalfRange, ScaleOffset, ScaleHalfRange;
        public override void Read(NifReader r) {
            base.Read(r);
            TranslationOffset = r.F32(); TranslationHalfRange = r.F32();
            RotationOffset = r.F32(); RotationHalfRange = r.F32();
            ScaleOffset = r.F32();  ScaleHalfRange = r.F32();
        }
    }
    public class NiBSplineData : NiObject {
        public float[] Floats = Array.Empty<float>(); public short[] Compact = Array.Empty<short>();
        public override void Read(NifReader r) {
            uint nf = r.Count(); Floats = new float[nf]; for (int i = 0; i < nf; i++) Floats[i] = r.F32();
            // The raw u16 bits are reinterpreted as signed, so 0xFFFF becomes -1.
            uint nc = r.Count(); Compact = new short[nc]; for (int i = 0; i < nc; i++) Compact[i] = unchecked((short)r.U16());
        }
    }
    public class NiBSplineBasisData : NiObject { public int ControlPoints; public override void Read(NifReader r) { ControlPoints = (int)r.U32(); } }

    // B-spline evaluation helpers.
    public static class BSpline {
        static float Value(short[] cp, uint handle, int i, int dim, int k, float offset, float halfRange) {
            // A channel's points are interleaved from handle: component k of point i is at handle
            // + i*dim + k, so handle 10, dim 3, i 2, k 1 gives 17; an index outside cp yields
            // offset.
            long idx = handle + (long)i * dim + k;
            if (idx < 0 || idx >= cp.Length) return offset;
            // Maps -32767..32767 onto offset ± halfRange; 16383 with halfRange 2 and offset 1
            // gives about 2.
            return cp[idx] / 32767f * halfRange + offset;
        }

        /// <summary>
        /// Writes the dim components of the curve at t (0..1 over the interpolator's span) into
        /// result. The curve is an open uniform cubic B-spline through controlPoints points, so
        /// it starts on the first point and ends on the last; fewer than 4 points lower the
        /// degree to fit, and no points at all give offset.
        /// </summary>
        public static void Sample(short[] cp, uint handle, int controlPoints, int dim, float offset, float halfRange, float t, float[] result) {
            // With 2 points the degree drops to 1, a straight line; with 1 point it drops to 0, a
            // constant.
            int n = controlPoints, degree = Math.Min(3, n - 1);
            if (n <= 0 || degree < 0) { for (int k = 0; k < dim; k++) result[k] = offset; return; }
            float u = t < 0f ? 0f : t > 1f ? 1f : t;
            // Clamped knots: degree + 1 zeros, evenly spaced inner knots, degree + 1 ones. The
            // span holding u runs from degree to n - 1, and u = 1 belongs to the last span.
            float Knot(int j) => j <= degree ? 0f : j >= n ? 1f : (float)(j - degree) / (n - degree);
            // With n = 6 cubic points and u = 0.5, s = 3 + (int)(0.5 * 3) = 4; u = 1 gives 6,
            // clamped to 5.
            int s = degree == 0 ? 0 : Math.Min(n - 1, degree + (int)(u * (n - degree)));
            // Four slots are enough because degree never exceeds 3.
            Span<float> d = stackalloc float[4];
            for (int k = 0; k < dim; k++) {
                // de Boor: the degree + 1 points around the span, blended down to one.
                for (int j = 0; j <= degree; j++) d[j] = Value(cp, handle, j + s - degree, dim, k, offset, halfRange);
                for (int r = 1; r <= degree; r++)
                    for (int j = degree; j >= r; j--) {
                        float a = Knot(j + s - degree), b = Knot(j + 1 + s - r);
                        // A zero-length knot interval gets alpha 0 instead of a division by zero.
                        float alpha = b - a > 1e-6f ? (u - a) / (b - a) : 0f;
                        d[j] = (1f - alpha) * d[j - 1] + alpha * d[j];
                    }
                // result must hold at least dim floats; it is written in place.
                result[k] = d[degree];
            }
        }
    }
}
