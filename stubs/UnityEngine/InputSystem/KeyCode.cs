// Stand-in for the Unity engine: the legacy KeyCode enum, declared only for the letter keys
// that the game names (it maps them to Input System keys itself).
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106,
        K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116,
        U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
    }
}
