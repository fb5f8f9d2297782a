/*
 * Defines the block types of a NIF scene file, and each one reads its own fields from a NifReader
 * in the exact order they appear in the stream. Every override calls base.Read before reading its
 * own fields, so a block's layout is its ancestors' fields followed by its own. Links to other
 * blocks are kept as the integers returned by Ref or Refs, and the code that holds the block list
 * resolves them. Fields that are not kept are still read and thrown away, so the reader stays
 * aligned for the next field and the next block.
 */
using System.Collections.Generic;

namespace DriftCity.Core.Nif
{
    /// <summary>
    /// Root of the block hierarchy. No Read in this file sets Index or TypeName, so the code that
    /// creates the block must fill them.
    /// </summary>
    public abstract class NiObject
    {
        public int Index;
        public string TypeName;
        /// <summary>
        /// An override must consume exactly its block's bytes. Reading one field too many or too
        /// few shifts every later value and every later block.
        /// </summary>
        public abstract void Read(NifReader r);
    }

    /// <summary>
    /// Common prefix for scene objects, properties and source textures: a name, a list of
    /// extra-data references and one controller reference, read in that order.
    /// </summary>
    public class NiObjectNET : NiObject
    {
        public string Name;
        public int[] ExtraData;
        public int Controller;

        public override void Read(NifReader r)
        {
            Name = r.Str();
            ExtraData = r.Refs();
            Controller = r.Ref();
        }
    }

    public class NiAVObject : NiObjectNET
    {
        public ushort Flags;
        public Vec3 Translation; public Mat3 Rotation; public float Scale;
        public int[] Properties;
        public int Collision;

        /// <summary>
        /// Tests bit 0 of Flags, so Flags 0x000E gives false and 0x000F gives true.
        /// </summary>
        public bool Hidden => (Flags & 1) != 0;

        public override void Read(NifReader r)
        {
            base.Read(r);
            Flags = r.U16();
            Translation = r.V3();
            Rotation = r.M33();
            Scale = r.F32();
            Properties = r.Refs();
            Collision = r.Ref();
        }
    }

    public class NiNode : NiAVObject
    {
        public int[] Children;
        public int[] Effects;

        /// <summary>
        /// Children and Effects come after the full NiAVObject layout, including Collision.
        /// </summary>
        public override void Read(NifReader r)
        {
            base.Read(r);
            Children = r.Refs();
            Effects = r.Refs();
        }
    }

    public class NiBillboardNode : NiNode
    {
        public ushort Mode;
        public override void Read(NifReader r) { base.Read(r); Mode = r.U16(); }
    }

    public class NiSwitchNode : NiNode
    {
        public ushort SwitchFlags;
        /// <summary>
        /// Read as a signed 32-bit value, unlike the unsigned SwitchFlags before it.
        /// </summary>
        public int ActiveIndex;
        public override void Read(NifReader r)
        {
            base.Read(r);
            SwitchFlags = r.U16();
            ActiveIndex = r.I32();
        }
    }

    public class NiLODNode : NiSwitchNode
    {
        public int LodData;
        public override void Read(NifReader r) { base.Read(r); LodData = r.Ref(); }
    }

    public class NiRangeLODData : NiObject
    {
        public Vec3 Center;
        public Vec2[] Ranges;

        public override void Read(NifReader r)
        {
            Center = r.V3();
            // The count is read through Count with a limit of 1024. Each range is then one Vec2,
            // read in order.
            uint n = r.Count(1024);
            Ranges = new Vec2[n];
            for (int i = 0; i < (int)n; i++) Ranges[i] = r.V2();
        }
    }

    public class NiGeometry : NiAVObject
    {
        public int Data;
        public int SkinInstance;
        public string ShaderName;

        public override void Read(NifReader r)
        {
            base.Read(r);
            Data = r.Ref();
            SkinInstance = r.Ref();
            // The flag gates two fields: the shader name and a following int that is discarded.
            // When the flag is false, ShaderName stays null.
            bool hasShader = r.Bool();
            if (hasShader) { ShaderName = r.Str(); r.I32(); }
        }
    }

    /// <summary>
    /// Neither class adds fields, so both read exactly the NiGeometry layout and differ only in
    /// type.
    /// </summary>
    public class NiTriShape : NiGeometry { }
    public class NiTriStrips : NiGeometry { }

    public class NiGeometryData : NiObject
    {
        public int NumVertices;
        public Vec3[] Vertices, Normals;
        public Color4[] Colors;
        public Vec2[][] UVSets;
        public Vec3 Center; public float Radius;

        public override void Read(NifReader r)
        {
            // The leading int and, below, the two bytes after the vertex count are read only to
            // stay aligned.
            r.I32();
            // The vertex count is a U16, so every per-vertex array here holds at most 65535
            // entries.
            NumVertices = r.U16();
            r.U8(); r.U8();
            // Vertices, Normals and Colors each stay null when their flag is false.
            if (r.Bool()) Vertices = r.V3s(NumVertices);
            // vc is a packed value: its low 6 bits give the UV set count, and any bit in 0xF000
            // adds an extra per-vertex block after the normals.
            ushort vc = r.U16();
            if (r.Bool())
            {
                Normals = r.V3s(NumVertices);
                // Example: NumVertices 100 and vc 0x1001 skip 2400 bytes here and later read one
                // UV set.
                if ((vc & 0xF000) != 0) r.Skip(NumVertices * 24);
            }
            Center = r.V3();
            Radius = r.F32();
            if (r.Bool())
            {
                Colors = new Color4[NumVertices];
                for (int i = 0; i < NumVertices; i++) Colors[i] = r.C4();
            }
            // Unlike the arrays above, UV sets have no presence flag. Up to 63 sets of NumVertices
            // Vec2 values are always read.
            int sets = vc & 0x3F;
            UVSets = new Vec2[sets][];
            for (int i = 0; i < sets; i++)
            {
                var arr = new Vec2[NumVertices];
                for (int k = 0; k < NumVertices; k++) arr[k] = r.V2();
                UVSets[i] = arr;
            }
            // A trailing U16 and a reference finish the shared layout and are discarded.
            r.U16();
            r.Ref();
        }
    }

    public class NiTriShapeData : NiGeometryData
    {
        /// <summary>
        /// Flat index list with three entries per triangle.
        /// </summary>
        public ushort[] Triangles;

        public override void Read(NifReader r)
        {
            base.Read(r);
            int numTri = r.U16();
            r.U32();
            bool hasTris = r.Bool();
            // When the flag is false, an empty array is stored, so Triangles is never null after
            // Read.
            Triangles = hasTris ? r.U16s(numTri * 3) : new ushort[0];
            int matches = r.U16();
            // Each match group is a U16 count followed by that many U16 values. For example, n = 3
            // skips 6 bytes.
            for (int i = 0; i < matches; i++) { int n = r.U16(); r.Skip(n * 2); }
        }
    }

    public class NiTriStripsData : NiGeometryData
    {
        public ushort[][] Strips;

        public override void Read(NifReader r)
        {
            base.Read(r);
            r.U16();
            int n = r.U16();
            // All strip lengths are read before any strip indices. The strip data then follows in
            // the same order.
            var lengths = r.U16s(n);
            bool hasPoints = r.Bool();
            Strips = new ushort[n][];
            // Without points, every strip becomes an empty array, and ToTriangles then yields
            // nothing.
            for (int i = 0; i < n; i++) Strips[i] = hasPoints ? r.U16s(lengths[i]) : new ushort[0];
        }

        /// <summary>
        /// Expands each strip into independent triangles, where every index from position 2 onward
        /// closes a triangle with the two before it. Strip [0,1,2,3] gives (0,1,2) at i=2 and, with
        /// its winding swapped, (1,3,2) at i=3.
        /// </summary>
        public ushort[] ToTriangles()
        {
            var tris = new List<ushort>();
            foreach (var s in Strips)
            {
                for (int i = 2; i < s.Length; i++)
                {
                    ushort a = s[i - 2], b = s[i - 1], c = s[i];
                    // Triangles with a repeated index are dropped. Parity still comes from i, so
                    // the winding of later triangles is unaffected: in [0,1,1,2,3] the triangle at
                    // i=4 is (1,3,2).
                    if (a == b || b == c || a == c) continue;
                    if ((i & 1) == 0) { tris.Add(a); tris.Add(b); tris.Add(c); }
                    else { tris.Add(a); tris.Add(c); tris.Add(b); }
                }
            }
            return tris.ToArray();
        }
    }

    public class NiParticleSystem : NiGeometry
    {
        public bool WorldSpace;
        public int[] Modifiers;

        public override void Read(NifReader r)
        {
            base.Read(r);
            // These two fields come after the full NiGeometry layout, including the optional
            // shader fields.
            WorldSpace = r.Bool();
            Modifiers = r.Refs();
        }
    }

    public class NiParticlesData : NiGeometryData
    {
        public override void Read(NifReader r)
        {
            base.Read(r);
            // Each flagged block below is per particle, so the bytes skipped are NumVertices times
            // a fixed size. An unflagged U16 sits between the first two blocks.
            int n = NumVertices;
            if (r.Bool()) r.Skip(n * 4);
            r.U16();
            if (r.Bool()) r.Skip(n * 4);
            if (r.Bool()) r.Skip(n * 16);
            if (r.Bool()) r.Skip(n * 4);
            if (r.Bool()) r.Skip(n * 12);
        }
    }

    public class NiPSysData : NiParticlesData
    {
        public override void Read(NifReader r)
        {
            base.Read(r);
            int n = NumVertices;
            // This 28-byte-per-particle block is always present, with no flag in front of it.
            r.Skip(n * 28);
            if (r.Bool()) r.Skip(n * 4);
            r.U16(); r.U16();
        }
    }

    public class NiPSysModifier : NiObject
    {
        public string Name;
        /// <summary>
        /// Only Name is kept. A U32, a reference and a bool follow and are discarded, and every
        /// modifier subclass reads its own tail after them.
        /// </summary>
        public override void Read(NifReader r) { Name = r.Str(); r.U32(); r.Ref(); r.Bool(); }
    }

    public class NiPSysAgeDeathModifier : NiPSysModifier
    {
        /// <summary>
        /// The modifier subclasses that follow keep nothing beyond Name. Their reads exist only to
        /// move the reader past each type's fixed tail.
        /// </summary>
        public override void Read(NifReader r) { base.Read(r); r.Bool(); r.Ref(); }
    }

    public class NiPSysSpawnModifier : NiPSysModifier
    {
        public override void Read(NifReader r)
        {
            base.Read(r);
            r.U16(); r.F32(); r.U16(); r.U16(); r.F32(); r.F32(); r.F32(); r.F32();
        }
    }

    public class NiPSysRotationModifier : NiPSysModifier
    {
        public override void Read(NifReader r) { base.Read(r); r.F32(); r.F32(); r.F32(); r.F32(); r.Bool(); r.Bool(); r.V3(); }
    }

    public class NiPSysGravityModifier : NiPSysModifier
    {
        public override void Read(NifReader r) { base.Read(r); r.Ref(); r.V3(); r.F32(); r.F32(); r.U32(); r.F32(); r.F32(); }
    }

    /// <summary>
    /// No fields beyond the base modifier layout.
    /// </summary>
    public class NiPSysPositionModifier : NiPSysModifier { }

    public class NiPSysGrowFadeModifier : NiPSysModifier
    {
        public override void Read(NifReader r) { base.Read(r); r.F32(); r.U16(); r.F32(); r.U16(); }
    }

    public class NiPSysBoundUpdateModifier : NiPSysModifier
    {
        public override void Read(NifReader r) { base.Read(r); r.U16(); }
    }

    public class NiPSysColorModifier : NiPSysModifier
    {
        public override void Read(NifReader r) { base.Read(r); r.Ref(); }
    }

    public class NiPSysDragModifier : NiPSysModifier
    {
        public override void Read(NifReader r) { base.Read(r); r.Ref(); r.V3(); r.F32(); r.F32(); r.F32(); }
    }

    public class NiPSysEmitter : NiPSysModifier
    {
        public override void Read(NifReader r)
        {
            base.Read(r);
            // The 24 skipped bytes, a color and four floats are all discarded.
            r.Skip(24);
            r.C4();
            r.F32(); r.F32(); r.F32(); r.F32();
        }
    }

    public class NiPSysVolumeEmitter : NiPSysEmitter
    {
        /// <summary>
        /// Volume emitters add one reference. The box, sphere and cylinder variants below then add
        /// three, one and two floats respectively.
        /// </summary>
        public override void Read(NifReader r) { base.Read(r); r.Ref(); }
    }

    public class NiPSysBoxEmitter : NiPSysVolumeEmitter
    {
        public override void Read(NifReader r) { base.Read(r); r.F32(); r.F32(); r.F32(); }
    }

    public class NiPSysSphereEmitter : NiPSysVolumeEmitter
    {
        public override void Read(NifReader r) { base.Read(r); r.F32(); }
    }

    public class NiPSysCylinderEmitter : NiPSysVolumeEmitter
    {
        public override void Read(NifReader r) { base.Read(r); r.F32(); r.F32(); }
    }

    public class NiPSysMeshEmitter : NiPSysEmitter
    {
        /// <summary>
        /// Reads a reference list, two U32 values and a Vec3, all discarded.
        /// </summary>
        public override void Read(NifReader r) { base.Read(r); r.Refs(); r.U32(); r.U32(); r.V3(); }
    }

    /// <summary>
    /// Adds nothing to NiObjectNET, so every property begins with the name, extra data and
    /// controller fields.
    /// </summary>
    public class NiProperty : NiObjectNET { }

    public class NiMaterialProperty : NiProperty
    {
        public Color4 Ambient, Diffuse, Specular, Emissive;
        public float Glossiness, Alpha;

        public override void Read(NifReader r)
        {
            base.Read(r);
            // All four colors are read with C3 rather than C4, even though they are stored as
            // Color4.
            Ambient = r.C3();
            Diffuse = r.C3();
            Specular = r.C3();
            Emissive = r.C3();
            Glossiness = r.F32();
            Alpha = r.F32();
        }
    }

    public class NiAlphaProperty : NiProperty
    {
        public ushort Flags;
        public byte Threshold;

        /// <summary>
        /// Flags layout: bit 0 is Blend, bits 1-4 are SrcBlend, bits 5-8 are DstBlend and bit 9 is
        /// Test. Example: 0x00ED gives Blend true, SrcBlend 6, DstBlend 7 and Test false.
        /// </summary>
        public bool Blend => (Flags & 0x0001) != 0;
        public bool Test => (Flags & 0x0200) != 0;
        public int SrcBlend => (Flags >> 1) & 0x0F;
        public int DstBlend => (Flags >> 5) & 0x0F;

        public override void Read(NifReader r) { base.Read(r); Flags = r.U16(); Threshold = r.U8(); }
    }

    public class NiZBufferProperty : NiProperty
    {
        public ushort Flags;
        public uint Function;
        /// <summary>
        /// Bit 0 is Test and bit 1 is Write. The comparison mode is read separately as the U32
        /// Function.
        /// </summary>
        public bool Test => (Flags & 0x0001) != 0;
        public bool Write => (Flags & 0x0002) != 0;

        public override void Read(NifReader r) { base.Read(r); Flags = r.U16(); Function = r.U32(); }
    }

    public class NiVertexColorProperty : NiProperty
    {
        public ushort Flags;
        public uint VertexMode, LightingMode;

        public override void Read(NifReader r)
        {
            base.Read(r);
            Flags = r.U16();
            VertexMode = r.U32();
            LightingMode = r.U32();
        }
    }

    public class NiStencilProperty : NiProperty
    {
        public uint DrawMode;

        public override void Read(NifReader r)
        {
            base.Read(r);
            // One byte and six U32 values are discarded. Only the last U32, DrawMode, is kept.
            r.U8();
            r.U32(); r.U32(); r.U32(); r.U32(); r.U32(); r.U32();
            DrawMode = r.U32();
        }
    }

    public class NiFlagProperty : NiProperty
    {
        public ushort Flags;
        /// <summary>
        /// A single U16 of flags is the whole layout, shared by the four subclasses below.
        /// </summary>
        public override void Read(NifReader r) { base.Read(r); Flags = r.U16(); }
    }

    public class NiSpecularProperty : NiFlagProperty { }
    public class NiShadeProperty : NiFlagProperty { }
    public class NiWireframeProperty : NiFlagProperty { }
    public class NiDitherProperty : NiFlagProperty { }

    public class TexDesc
    {
        public int Source;
        public uint ClampMode, FilterMode, UVSet;
        /// <summary>
        /// Tiling starts at (1,1), so a descriptor without the optional transform block keeps that
        /// value, and Offset keeps its default.
        /// </summary>
        public Vec2 Offset, Tiling = new Vec2(1, 1);

        public static TexDesc Read(NifReader r)
        {
            // Object initializers run in textual order, so the reference and the three U32 values
            // are read in exactly this sequence.
            var t = new TexDesc { Source = r.Ref(), ClampMode = r.U32(), FilterMode = r.U32(), UVSet = r.U32() };
            if (r.Bool())
            {
                // Within the optional block, Offset and Tiling are kept, and the float, U32 and
                // Vec2 that follow are discarded.
                t.Offset = r.V2(); t.Tiling = r.V2(); r.F32(); r.U32(); r.V2();
            }
            return t;
        }
    }

    public class NiTexturingProperty : NiProperty
    {
        public uint ApplyMode;
        public TexDesc Base, Dark, Detail;
        public TexDesc Gloss, Glow, Bump;
        public TexDesc[] Decals = new TexDesc[4];
        public List<TexDesc> ShaderTextures = new List<TexDesc>();

        public override void Read(NifReader r)
        {
            base.Read(r);
            ApplyMode = r.U32();
            // count is never stored. It decides only how many decal slots exist in the stream.
            uint count = r.U32();
            // Each slot is preceded by a presence flag. An absent slot stays null.
            if (r.Bool()) Base = TexDesc.Read(r);
            if (r.Bool()) Dark = TexDesc.Read(r);
            if (r.Bool()) Detail = TexDesc.Read(r);
            if (r.Bool()) Gloss = TexDesc.Read(r);
            if (r.Bool()) Glow = TexDesc.Read(r);
            // The bump slot carries two floats and 16 bytes after its descriptor, all discarded.
            if (r.Bool()) { Bump = TexDesc.Read(r); r.F32(); r.F32(); r.Skip(16); }
            // Because && short-circuits, no flag is read for a slot beyond the count. Example:
            // count 8 reads flags for decals 0 and 1 only, since 8 > 8 fails at i = 2.
            for (int i = 0; i < 4; i++) if (count > 6u + i && r.Bool()) Decals[i] = TexDesc.Read(r);
            uint shaderCount = r.Count(64);
            for (int i = 0; i < shaderCount; i++)
            {
                // A null entry is added for an absent texture, so each list index still matches
                // its position in the stream.
                TexDesc t = null;
                if (r.Bool()) { t = TexDesc.Read(r); r.U32(); }
                ShaderTextures.Add(t);
            }
        }
    }

    public class NiSourceTexture : NiObjectNET
    {
        public bool External;
        public string FileName;
        public int PixelData;

        public override void Read(NifReader r)
        {
            base.Read(r);
            External = r.U8() != 0;
            FileName = r.Str();
            int pixelDataRef = r.Ref();
            // The reference is always read to keep the stream aligned, but an external texture
            // records -1 instead.
            PixelData = External ? -1 : pixelDataRef;
            r.U32(); r.U32(); r.U32();
            r.U8(); r.Bool();
        }
    }

    public class NiPixelData : NiObject
    {
        public uint PixelFormat;
        public byte BitsPerPixel;
        public uint BytesPerPixel;
        public int Palette;
        public (uint Width, uint Height, uint Offset)[] Mips;
        public byte[] Pixels;

        public override void Read(NifReader r)
        {
            // Only the format and the bit count are kept from this header. The other values, and
            // the four groups on the next line, are discarded.
            PixelFormat = r.U32(); BitsPerPixel = r.U8(); r.U32(); r.U32(); r.U8(); r.U32();
            for (int i = 0; i < 4; i++) { r.U32(); r.U32(); r.U8(); r.U8(); }
            Palette = r.Ref();
            uint count = r.Count(32);
            BytesPerPixel = r.U32();
            Mips = new (uint, uint, uint)[count];
            // Tuple elements are evaluated left to right, so Width, Height and Offset come from
            // consecutive U32 values.
            for (int i = 0; i < (int)count; i++) Mips[i] = (r.U32(), r.U32(), r.U32());
            uint z = r.U32();
            uint numPixels = r.U32();
            // The byte count is z times numPixels. For example, z = 1 and numPixels = 4096 read
            // 4096 bytes.
            Pixels = r.Bytes((int)(z * numPixels));
        }
    }

    public class NiPalette : NiObject
    {
        public byte[] Rgba;
        public override void Read(NifReader r)
        {
            r.U8();
            uint n = r.Count(256);
            // Each entry takes 4 bytes, and the count is read with a limit of 256.
            Rgba = r.Bytes((int)n * 4);
        }
    }

    public class NiExtraData : NiObject
    {
        public string Name;
        public override void Read(NifReader r) { Name = r.Str(); }
    }

    public class NiStringExtraData : NiExtraData
    {
        public string Value;
        public override void Read(NifReader r) { base.Read(r); Value = r.Str(); }
    }

    public class NiIntegerExtraData : NiExtraData
    {
        public uint Value;
        public override void Read(NifReader r) { base.Read(r); Value = r.U32(); }
    }

    public class NiFloatExtraData : NiExtraData
    {
        public float Value;
        public override void Read(NifReader r) { base.Read(r); Value = r.F32(); }
    }

    public class NiBooleanExtraData : NiExtraData
    {
        public bool Value;
        public override void Read(NifReader r) { base.Read(r); Value = r.Bool(); }
    }

    public class NiColorExtraData : NiExtraData
    {
        public Color4 Value;
        public override void Read(NifReader r) { base.Read(r); Value = r.C4(); }
    }

    public class NiVectorExtraData : NiExtraData
    {
        public override void Read(NifReader r) { base.Read(r); r.Skip(16); }
    }

    public class NiFloatsExtraData : NiExtraData
    {
        public float[] Values;
        /// <summary>
        /// The element count is read first through Count with a limit of 1 &lt;&lt; 24, and then
        /// that many floats are read.
        /// </summary>
        public override void Read(NifReader r) { base.Read(r); Values = r.Floats((int)r.Count(1 << 24)); }
    }

    public class NiIntegersExtraData : NiExtraData
    {
        /// <summary>
        /// Integers are skipped at 4 bytes each instead of being stored.
        /// </summary>
        public override void Read(NifReader r) { base.Read(r); r.Skip((int)r.Count(1 << 24) * 4); }
    }

    public class NiBinaryExtraData : NiExtraData
    {
        public byte[] Value;
        public override void Read(NifReader r) { base.Read(r); Value = r.Bytes((int)r.Count(1 << 24)); }
    }

    public class NiTextKeyExtraData : NiExtraData
    {
        public override void Read(NifReader r)
        {
            base.Read(r);
            uint n = r.Count(1 << 24);
            // Each text key is a float followed by a string, and both are discarded.
            for (int i = 0; i < (int)n; i++) { r.F32(); r.Str(); }
        }
    }

    public class NiTimeController : NiObject
    {
        public int Next;
        public ushort Flags;
        public float Frequency, Phase, StartTime, StopTime;
        public int Target;

        public override void Read(NifReader r)
        {
            // Field order is fixed: Next, Flags, four floats, then Target. Every controller
            // subclass reads its own fields after these.
            Next = r.Ref();
            Flags = r.U16();
            Frequency = r.F32(); Phase = r.F32(); StartTime = r.F32(); StopTime = r.F32();
            Target = r.Ref();
        }
    }

    public class NiSingleInterpController : NiTimeController
    {
        public int Interpolator;
        public override void Read(NifReader r) { base.Read(r); Interpolator = r.Ref(); }
    }

    /// <summary>
    /// These three controllers add nothing beyond the interpolator reference.
    /// </summary>
    public class NiTransformController : NiSingleInterpController { }
    public class NiAlphaController : NiSingleInterpController { }
    public class NiVisController : NiSingleInterpController { }

    public class NiMaterialColorController : NiSingleInterpController
    {
        public override void Read(NifReader r) { base.Read(r); r.U16(); }
    }

    public class NiFlipController : NiSingleInterpController
    {
        public uint TextureSlot;
        public int[] Sources;

        public override void Read(NifReader r)
        {
            base.Read(r);
            TextureSlot = r.U32();
            Sources = r.Refs();
        }
    }

    public class NiTextureTransformController : NiSingleInterpController
    {
        public override void Read(NifReader r) { base.Read(r); r.Bool(); r.U32(); r.U32(); }
    }

    public class NiGeomMorpherController : NiTimeController
    {
        public int Data;
        public int[] Interpolators;
        public override void Read(NifReader r)
        {
            base.Read(r);
            // A U16 before Data and a byte after it are discarded. The interpolator list comes
            // last.
            r.U16();
            Data = r.Ref();
            r.U8();
            Interpolators = r.Refs();
        }
    }

    public class NiMultiTargetTransformController : NiTimeController
    {
        /// <summary>
        /// A U16 count is followed by 4 bytes per entry, skipped.
        /// </summary>
        public override void Read(NifReader r) { base.Read(r); int n = r.U16(); r.Skip(n * 4); }
    }

    public class NiPSysModifierCtlr : NiSingleInterpController
    {
        public string ModifierName;
        public override void Read(NifReader r) { base.Read(r); ModifierName = r.Str(); }
    }

    public class NiPSysEmitterCtlr : NiPSysModifierCtlr
    {
        /// <summary>
        /// The extra reference is read and discarded after ModifierName.
        /// </summary>
        public override void Read(NifReader r) { base.Read(r); r.Ref(); }
    }

    public class NiPSysModifierActiveCtlr : NiPSysModifierCtlr { }
    public class NiPSysUpdateCtlr : NiTimeController { }

    public class NiControllerManager : NiTimeController
    {
        public override void Read(NifReader r)
        {
            base.Read(r);
            // A bool, a reference list and one reference are read and discarded, so only the base
            // controller fields are kept.
            r.Bool();
            r.Refs();
            r.Ref();
        }
    }

    public class NiControllerSequence : NiObject
    {
        public string Name, AccumRootName;
        public float Weight, Frequency, StartTime, StopTime;
        public uint CycleType;
        public int TextKeys, StringPalette;

        public override void Read(NifReader r)
        {
            Name = r.Str();
            // The block count uses a limit of 1 << 16. The U32 after it is discarded.
            uint n = r.Count(1 << 16);
            r.U32();
            Blocks = new Block[n];
            for (int i = 0; i < (int)n; i++)
            {
                // Block is a struct, so the loop writes through a ref to the array element.
                // Assigning to a plain local copy would leave the array unchanged.
                ref var b = ref Blocks[i];
                b = default;
                b.Interpolator = r.Ref();
                b.Controller = r.Ref();
                // This extra byte is present only when the reader's UserVersion is 10 or higher.
                if (r.UserVersion >= 10) r.U8();
                b.Palette = r.Ref();
                b.NodeOffset = r.I32();
                // Two offsets are kept from each block. The three ints around them are discarded.
                r.I32();
                b.ControllerTypeOffset = r.I32();
                r.I32(); r.I32();
            }
            Weight = r.F32();
            TextKeys = r.Ref();
            CycleType = r.U32();
            Frequency = r.F32();
            StartTime = r.F32();
            StopTime = r.F32();
            // The reference between StopTime and AccumRootName is discarded.
            r.Ref();
            AccumRootName = r.Str();
            StringPalette = r.Ref();
        }

        public struct Block
        {
            public int Interpolator, Controller, Palette;
            public int NodeOffset, ControllerTypeOffset;
        }

        /// <summary>
        /// Starts as an empty array, so Blocks is non-null even before Read.
        /// </summary>
        public Block[] Blocks = System.Array.Empty<Block>();
    }

    public class NiStringPalette : NiObject
    {
        public string Palette = "";

        public override void Read(NifReader r)
        {
            Palette = r.Str();
            r.U32();
        }

        /// <summary>
        /// Returns the text from offset up to the next NUL or the end, and null for an out-of-range
        /// offset. With Palette "Root\0Arm\0", At(0) is "Root", At(5) is "Arm" and At(9) is null.
        /// </summary>
        public string At(int offset)
        {
            if (offset < 0 || offset >= Palette.Length) return null;
            int end = Palette.IndexOf('\0', offset);
            return end < 0 ? Palette.Substring(offset) : Palette.Substring(offset, end - offset);
        }
    }

    public class NiDefaultAVObjectPalette : NiObject
    {
        public override void Read(NifReader r)
        {
            r.Ref();
            uint n = r.Count(1 << 24);
            // Every entry is a string and a reference, both discarded. Only the reader position
            // matters here.
            for (uint i = 0; i < n; i++) { r.Str(); r.Ref(); }
        }
    }

    public class NiFloatInterpolator : NiObject
    {
        public float Value;
        public int Data;
        public override void Read(NifReader r) { Value = r.F32(); Data = r.Ref(); }
    }
}
