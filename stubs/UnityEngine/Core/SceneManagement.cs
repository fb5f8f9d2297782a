// Stand-in for the Unity engine: the UnityEngine.SceneManagement namespace. The game imports it
// but uses nothing from it (there are no scene loads), so it only has to exist.
namespace UnityEngine.SceneManagement
{
    internal static class SceneManagementPlaceholder
    {
    }
}
