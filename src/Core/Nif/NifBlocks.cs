/*
 * Small math value types, plus three skinning blocks that read themselves field by field from a
 * NifReader. Each Read must consume exactly its block's bytes, because NifFile.Parse reads blocks
 * back to back through one shared reader, and any misread shifts every later block. NiSkinData
 * keeps the bone transforms and per-vertex weights. NiSkinPartition keeps nothing and only
 * advances past its data.
 */
using System;

namespace DriftCity.Core.Nif {
    public struct Vec2 { public float X, Y; public Vec2(float x, float y) { X = x; Y = y; } }

    public struct Vec3 { public float X, Y, Z; public Vec3(float x, float y, float z) { X = x; Y = y; Z = z; } }
    public struct Color4 {
        public float R, G, B, A;
        public Color4(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
    }

    // Rotation matrix, row-major.
    public struct Mat3 {
        public float M00, M01, M02, M10, M11, M12, M20, M21, M22;
        /// <summary>
        /// Only the diagonal is set; the other six elements default to zero.
        /// </summary>
        public static Mat3 Identity => new () { M00 = 1, M11 = 1, M22 = 1 };
    }

    public struct Quat { public float W, X, Y, Z; }

    public class NiSkinInstance : NiObject {
        public int Data, Partition, SkeletonRoot;
        public int[] Bones;
        public override void Read(NifReader r) {
            Data = r.Ref(); Partition = r.Ref(); SkeletonRoot = r.Ref();
            Bones = r.Refs();
        }
    }
    public class NiSkinData : NiObject {
        public Mat3 Rotation; public Vec3 Translation; public float Scale;
        public Bone[] Bones = Array.Empty<Bone>();
        public sealed class Bone { public Mat3 Rotation; public Vec3 Translation; public float Scale;
            public ushort[] Vertices;
            public float[] Weights;
        }
        public override void Read(NifReader r) {
            Rotation = r.M33(); Translation = r.V3(); Scale = r.F32();
            // More than 4096 bones throws InvalidDataException, which Parse records as this
            // block's error.
            uint count = r.Count(4096);
            var hasWeights = r.Bool();
            Bones = new Bone[count];
            for (int i = 0; i < count; i++) {
                var b = new Bone { Rotation = r.M33(), Translation = r.V3(), Scale = r.F32() };
                r.V3(); r.F32();     // bounding sphere
                var n = r.U16();
                // Without weights, each bone still reads its u16 count but gets empty arrays and
                // reads nothing more; with weights, n = 3 reads three u16/f32 pairs, 18 bytes.
                b.Vertices = new ushort[hasWeights ? n : 0]; b.Weights = new float[hasWeights ? n : 0];
                if (hasWeights) for (int j = 0; j < n; j++) { b.Vertices[j] = r.U16(); b.Weights[j] = r.F32(); }
                Bones[i] = b;
            }
        }
    }
    public class NiSkinPartition : NiObject {
        public override void Read(NifReader r) {
            uint nPartitions = r.Count(4096);
            for (int p = 0; p < nPartitions; p++) {
                var vertsMax = r.U16(); var trisMax = r.U16();
                var nBones = r.U16(); var stripMax = r.U16(); var wPer = r.U16();
                // One u16 bone index per bone in the partition.
                r.Skip(nBones * 2);
                if (r.Bool()) r.Skip(vertsMax * 2);
                if (r.Bool()) r.Skip(vertsMax * wPer * 4);
                var verts = r.U16s(stripMax);
                var strips = r.Bool();
                // When strips are present, each length in verts is skipped as that many u16
                // indices; with the flag set but stripMax 0, trisMax triangles of three u16s (6
                // bytes each) are skipped instead.
                if (strips && stripMax != 0) foreach (var l in verts) r.Skip(l * 2);
                else if (strips) r.Skip(trisMax * 6);
                // One byte per vertex per weight slot.
                if (r.Bool()) r.Skip(vertsMax * wPer);
            }
        }
    }
}
