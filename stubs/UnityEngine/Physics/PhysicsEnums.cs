// Stand-in for the Unity engine: the physics enums the game names (query trigger handling,
// force modes, rigidbody interpolation and collision detection modes).

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1
    }

    public enum ForceMode
    {
        Force = 0,
        Impulse = 1
    }

    // Interpolation is state only: the stand-in keeps the transform at the body's pose.
    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1
    }

    // Detection is always discrete in the stand-in; the mode is kept as state.
    public enum CollisionDetectionMode
    {
        Discrete = 0,
        ContinuousDynamic = 2
    }
}
