using System;

namespace DriftCity.Core.Nif {
    public class NiFloatExtraDataController : NiSingleInterpController { public override void Read(NifReader r) { base.Read(r); r.Str(); } }
    public class NiPSysResetOnLoopCtlr : NiTimeController { }

    // Collision data with an optional inline bounding volume.
    public class NiCollisionData : NiObject {
        public override void Read(NifReader r) {
            r.Ref(); r.U32(); r.U32();               // target, then two u32 fields
            if (r.U8() != 0) BoundingVolume(r);      // bv_type + inline volume
        }
        static void BoundingVolume(NifReader r) {
            uint type = r.U32();
            // Types not listed, like 3, read no further bytes.
            switch (type) {
                case 0: r.V3(); r.F32(); break;                                  // sphere
                // 60 bytes in all.
                case 1: r.V3(); r.Skip(36); r.Skip(12); break;                   // box: center, 3x3 axes, extent
                case 2: r.V3(); r.V3(); r.F32(); r.F32(); break;                 // capsule
                case 4: { // union of child volumes
                    // Each child is a full volume with its own type, read recursively; at most
                    // 256.
                    uint n = r.Count(256);
                    for (int i = 0; i < n; i++) BoundingVolume(r);
                    break; }
                case 5: r.V3(); r.F32(); r.V3(); break;
                case 3: break;
            }
        }
    }
}
