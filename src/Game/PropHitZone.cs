/*
 * Builds a trigger capsule sized from the combined bounds of the renderers under the parent, or
 * under itself if it has none. When a body carrying a DriftCar enters, it fires
 * GameEffects.PropHit at that root's position, hides the renderers and starts a countdown that
 * Update runs down before showing them again.
 */
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// Arms a prop as a trigger that the player's car destroys and that resets
    /// 10 s later. The prop's renderers are hidden for the down window.
    /// </summary>
    public sealed class PropHitZone : MonoBehaviour
    {
        public int EffectId;
        public const float ResetSeconds = 10f;

        Renderer[] renderers;
        float downFor;

        void Start()
        {
            Transform root = transform.parent ? transform.parent : transform;
            renderers = root.GetComponentsInChildren<Renderer>();
            CapsuleCollider c = gameObject.AddComponent<CapsuleCollider>();
            c.isTrigger = true;
            // World sizes are divided by the Y scale, floored at 0.01 so it never divides by zero;
            // at scale 2 the 0.45 radius becomes 0.225 locally.
            float scaleY = Mathf.Max(0.01f, transform.lossyScale.y);
            float height = 3f;
            if (renderers.Length > 0)
            {
                Bounds b = renderers[0].bounds;
                foreach (Renderer r in renderers) b.Encapsulate(r.bounds);
                // Height falls back to 3 with no renderers; 6 units of bounds clamp to 4.
                height = Mathf.Clamp(b.size.y, 0.6f, 4f);
            }
            c.radius = (EffectId == 2 ? 0.3f : 0.45f) / scaleY;
            c.height = height / scaleY;
            // Centering at half height puts the capsule's bottom at the pivot.
            c.center = new Vector3(0f, c.height * 0.5f, 0f);
        }

        void OnTriggerEnter(Collider other)
        {
            // A running countdown ignores repeat hits.
            if (downFor > 0f || other.attachedRigidbody == null) return;
            if (other.attachedRigidbody.GetComponent<DriftCar>() == null) return;
            Transform root = transform.parent ? transform.parent : transform;
            GameEffects.PropHit(EffectId, root.position);
            downFor = ResetSeconds;
            foreach (Renderer r in renderers) if (r) r.enabled = false;
        }

        void Update()
        {
            if (downFor <= 0f) return;
            downFor -= Time.deltaTime;
            // The renderers come back once, on the frame the countdown crosses zero.
            if (downFor <= 0f)
                foreach (Renderer r in renderers) if (r) r.enabled = true;
        }
    }
}
