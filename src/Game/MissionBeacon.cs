/*
 * Builds a town-wide destination marker. Create makes a parent object holding this component, a
 * tall coloured cylinder with its collider stripped, and, when possible, a loaded model that is
 * kept only if its size is plausible. MoveTo drops the whole marker onto the first surface under a
 * point and shows it, and Hide switches it off. The column's material is registered with
 * OwnedAssets.Track against the beacon's own object.
 */
using System;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>Floating marker that stays on the surface while the player walks across town.</summary>
    public sealed class MissionBeacon : MonoBehaviour
    {
        GameObject column;
        GameObject marker;

        public static MissionBeacon Create(string name, string nif, Color color)
        {
            var b = new GameObject(name).AddComponent<MissionBeacon>();
            // Soft column so the destination reads from anywhere in town.
            b.column = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // Without its collider the column can't block movement and isn't struck by the
            // downward ray in MoveTo, which uses every layer.
            Destroy(b.column.GetComponent<Collider>());
            b.column.name = name + " Column";
            b.column.transform.SetParent(b.transform, false);
            // Unity's cylinder primitive is 2 units tall, so a y scale of 60 gives 120 units; a 3
            // by 3 scale gives a 3 unit wide column.
            b.column.transform.localScale = new Vector3(3f, 60f, 3f);
            // Raising the centre by half the height, 60, puts the column's base at the beacon
            // origin, so it spans 0 to 120 above the ground point.
            b.column.transform.localPosition = new Vector3(0, 60, 0);
            var sh = Shader.Find("Sprites/Default");
            // If the shader isn't found, the column keeps the primitive's default material.
            if (sh) b.column.GetComponent<Renderer>().sharedMaterial =
                OwnedAssets.Track(b.gameObject, new Material(sh) { color = color });
            // Decorative model only; the column still guarantees visibility.
            try
            {
                if (!string.IsNullOrEmpty(nif) && DriftCityData.Files != null && DriftCityData.Files.Exists(nif))
                {
                    // The model is parented under the beacon, so it moves and hides together with
                    // the column.
                    b.marker = new NifSceneBuilder().Load(nif, b.transform);
                    if (b.marker)
                    {
                        b.marker.transform.localPosition = Vector3.zero;
                        // Model colliders are removed for the same reason as the column's.
                        foreach (Collider c in b.marker.GetComponentsInChildren<Collider>()) Destroy(c);
                        // A model whose bounds are implausibly small or large is dropped.
                        Renderer[] rs = b.marker.GetComponentsInChildren<Renderer>();
                        if (rs.Length > 0)
                        {
                            // Starting from the first renderer's bounds keeps the world origin out
                            // of the union, which an empty Bounds would pull in.
                            Bounds bb = rs[0].bounds;
                            foreach (Renderer rr in rs) bb.Encapsulate(rr.bounds);
                            // The test uses the box diagonal. A 0.3 cube has a diagonal of about
                            // 0.52 and is kept; a 0.2 cube (about 0.35) is destroyed.
                            if (bb.size.magnitude < 0.5f || bb.size.magnitude > 200f)
                            { Destroy(b.marker); b.marker = null; }
                        }
                    }
                }
            }
            catch (Exception e) { Debug.LogWarning("beacon " + nif + ": " + e.Message); }
            // The beacon is returned even when the model fails or is dropped; a load exception is
            // only logged.
            return b;
        }

        /// <summary>Settle the marker just above the ground nearest to p.</summary>
        public void MoveTo(Vector3 p)
        {
            Vector3 g = p;
            // The ray starts 60 above p and runs 160, so it finds ground up to 100 below p. It
            // ignores triggers and takes the first surface from above, which can be a roof. With
            // no hit the beacon stays at p.
            if (Physics.Raycast(p + Vector3.up * 60f, Vector3.down, out RaycastHit h, 160f,
                    ~0, QueryTriggerInteraction.Ignore))
                g = h.point;
            transform.position = g;
            // Activation here means that a beacon hidden by Hide reappears on its next move.
            gameObject.SetActive(true);
        }

        public void Hide() { gameObject.SetActive(false); }
    }
}
