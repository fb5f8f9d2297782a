/*
 * Plain data carriers with no behaviour: a placed model instance with its cell, model, id,
 * translation, rotation matrix and scale, a named offset-and-size span, a timed path signal, a
 * road query result and three small enums.
 */
using DriftCity.Core.Nif;

namespace DriftCity.Core {
    public struct CityInstance {
        public int Cell, Model, Id;
        public Vec3 Translation;
        public Mat3 Rotation;
        public float Scale;
    }

    public struct EmbeddedNif {
        public int Offset, Size;
        public string Name;
    }

    public enum GrantKind { Item, Exp, Mito, Bust }

    public struct PathSignal {
        public int Type, Path;
        public float Time;
    }

    public enum PixelFormat { RGBA32, DXT1, DXT5 }

    public struct RoadHit {
        public bool Found, Junction, Outside, RightSide;
        public float Distance;
        public int Road, Segment;
    }
}
