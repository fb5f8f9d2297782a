/*
 * Readers for light, camera, sort-adjust and texture-effect blocks. Each calls base.Read first, so
 * inherited fields come before its own. Only a light's dimmer and colours are kept; the remaining
 * fields are read and discarded to keep the shared reader aligned.
 */
namespace DriftCity.Core.Nif {
    public class NiDynamicEffect : NiAVObject {
        public override void Read(NifReader r) { base.Read(r); r.Bool(); r.Refs(); }
    }
    public class NiLight : NiDynamicEffect {
        public float Dimmer;
        public Color4 Ambient, Diffuse, Specular;
        /// <summary>
        /// Colours are stored as three floats; C3 sets alpha to 1.
        /// </summary>
        public override void Read(NifReader r) { base.Read(r); Dimmer = r.F32(); Ambient = r.C3(); Diffuse = r.C3(); Specular = r.C3(); }
    }
    public class NiAmbientLight : NiLight { }
    public class NiDirectionalLight : NiLight { }
    public class NiPointLight : NiLight {
        public override void Read(NifReader r) { base.Read(r); r.F32(); r.F32(); r.F32(); }
    }
    public class NiSpotLight : NiPointLight {
        public override void Read(NifReader r) { base.Read(r); r.F32(); r.F32(); }
    }
    public class NiCamera : NiAVObject {
        public override void Read(NifReader r) { base.Read(r); r.U16(); r.Skip(24); r.Bool(); r.Skip(16); r.F32(); r.Ref(); r.U32(); r.U32(); }
    }
    public class NiSortAdjustNode : NiNode {
        public override void Read(NifReader r) { base.Read(r); r.U32(); }
    }
    /// <summary>
    /// Reads exactly as NiSourceTexture does; the subclass gives this type name its own factory
    /// entry.
    /// </summary>
    public class NiSourceCubeMap : NiSourceTexture { }
    public class NiTextureEffect : NiDynamicEffect {
        public override void Read(NifReader r) { base.Read(r); r.M33(); r.V3(); r.U32(); r.U32(); r.U32(); r.U32(); r.Ref(); r.U8(); r.V3(); r.F32(); }
    }
}
