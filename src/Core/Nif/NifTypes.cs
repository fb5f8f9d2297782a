/*
 * Maps each block type name from a file's type table to a constructor for the matching reader
 * class. The static constructor fills the table once before first use, keyed by the C# class name.
 * A class is therefore reachable only when its name matches the file's string exactly, case
 * included. NifFile.Parse calls Create once per block and stops at the first name that returns
 * null.
 */
using System;
using System.Collections.Generic;

namespace DriftCity.Core.Nif {
    // Block factories keyed by the type name stored in the file.
    public static class NifTypes {
        /// <summary>
        /// Written only by the static constructor and read-only afterwards.
        /// </summary>
        static readonly Dictionary<string, Func<NiObject>> factories = new Dictionary<string, Func<NiObject>>();

        /// <summary>
        /// Indexer assignment, so registering a class twice replaces the entry instead of throwing.
        /// </summary>
        static void Add<T>() where T : NiObject, new() { factories[typeof(T).Name] = () => new T(); }

        static NifTypes() {
            // Order doesn't matter, since lookups go by name alone.
            Add<NiNode>();
            // Subclasses need their own entries: a lookup never falls back to a base class, so an
            // unregistered subtype stops the parse even when its base is registered.
            Add<NiBillboardNode>();
            Add<NiSwitchNode>();
            Add<NiLODNode>();
            Add<NiRangeLODData>();
            Add<NiTriShape>();
            Add<NiTriStrips>();
            Add<NiTriShapeData>();
            Add<NiTriStripsData>();
            Add<NiParticleSystem>();
            Add<NiPSysData>();
            Add<NiParticlesData>();
            Add<NiPSysAgeDeathModifier>();
            Add<NiPSysSpawnModifier>();
            Add<NiPSysRotationModifier>();
            Add<NiPSysGravityModifier>();
            Add<NiPSysPositionModifier>();
            Add<NiPSysGrowFadeModifier>();
            Add<NiPSysBoundUpdateModifier>();
            Add<NiPSysColorModifier>();
            Add<NiPSysDragModifier>();
            Add<NiPSysBoxEmitter>();
            Add<NiPSysSphereEmitter>();
            Add<NiPSysCylinderEmitter>();
            Add<NiPSysMeshEmitter>();
            Add<NiMaterialProperty>();
            Add<NiAlphaProperty>();
            Add<NiZBufferProperty>();
            Add<NiVertexColorProperty>();
            Add<NiStencilProperty>();
            Add<NiSpecularProperty>();
            Add<NiShadeProperty>();
            Add<NiWireframeProperty>();
            Add<NiDitherProperty>();
            Add<NiTexturingProperty>();
            Add<NiSourceTexture>();
            Add<NiPixelData>();
            Add<NiPalette>();
            Add<NiStringExtraData>();
            Add<NiIntegerExtraData>();
            Add<NiFloatExtraData>();
            Add<NiBooleanExtraData>();
            Add<NiColorExtraData>();
            Add<NiVectorExtraData>();
            Add<NiFloatsExtraData>();
            Add<NiIntegersExtraData>();
            Add<NiBinaryExtraData>();
            Add<NiTextKeyExtraData>();
            Add<NiTransformController>();
            Add<NiAlphaController>();
            Add<NiVisController>();
            Add<NiMaterialColorController>();
            Add<NiFlipController>();
            Add<NiTextureTransformController>();
            Add<NiGeomMorpherController>();
            Add<NiMultiTargetTransformController>();
            Add<NiPSysEmitterCtlr>();
            Add<NiPSysModifierActiveCtlr>();
            Add<NiPSysUpdateCtlr>();
            Add<NiControllerManager>();
            Add<NiControllerSequence>();
            Add<NiStringPalette>();
            Add<NiDefaultAVObjectPalette>();
            Add<NiFloatInterpolator>();
            Add<NiBoolInterpolator>();
            Add<NiPoint3Interpolator>();
            Add<NiTransformInterpolator>();
            Add<NiFloatData>();
            Add<NiBoolData>();
            Add<NiColorData>();
            Add<NiPosData>();
            Add<NiTransformData>();
            Add<NiMorphData>();
            Add<NiSkinInstance>();
            Add<NiSkinData>();
            Add<NiSkinPartition>();
            // The compressed variant reads its base class's fields and then six offset/half-range
            // floats, so it needs its own name here.
            Add<NiBSplineCompTransformInterpolator>();
            Add<NiBSplineTransformInterpolator>();
            Add<NiBSplineData>();
            Add<NiBSplineBasisData>();
            // Each light type's Read chains through NiLight and NiDynamicEffect, so all of them
            // share one layout prefix.
            Add<NiAmbientLight>();
            Add<NiDirectionalLight>();
            Add<NiPointLight>();
            Add<NiSpotLight>();
            Add<NiCamera>();
            Add<NiSortAdjustNode>();
            Add<NiSourceCubeMap>();
            Add<NiTextureEffect>();
            Add<NiLookAtInterpolator>();
            Add<NiPathInterpolator>();
            // A float-extra-data controller reads its base controller fields and then one string.
            Add<NiFloatExtraDataController>();
            Add<NiPSysResetOnLoopCtlr>();
            // Collision data reads a target, two u32 values and, when flagged, a bounding volume
            // that may nest further volumes.
            Add<NiCollisionData>();
        }

        // Null for block types without a reader.
        public static NiObject Create(string type) =>
            factories.TryGetValue(type, out var make) ? make() : null;
    }
}
