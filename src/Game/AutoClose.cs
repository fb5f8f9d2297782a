/*
 * Counts Seconds down by frame time and, once it reaches zero or below, closes this object's
 * NuiView through UiManager, or else destroys the object.
 */
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>Closes the dialog it sits on once its seconds run out.</summary>
    public sealed class AutoClose : MonoBehaviour
    {
        public float Seconds = 5f;

        private void Update()
        {
            Seconds -= Time.deltaTime;
            if (Seconds > 0f)
            {
                return;
            }
            NuiView view = GetComponent<NuiView>();
            if (view && UiManager.Instance)
            {
                UiManager.Instance.Close(view);
                return;
            }
            // Reached when there is no view or no manager to close it.
            Destroy(gameObject);
        }
    }
}
