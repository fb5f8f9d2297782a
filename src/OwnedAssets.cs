/*
 * Ties runtime-created Unity objects to a GameObject. Track adds a holder component on first use
 * and records the asset, and Release destroys an asset early and forgets it. The holder's
 * OnDestroy destroys whatever is still listed, releasing RenderTextures first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DriftCity
{
    // Keeps runtime-created assets tied to an owner object and destroys them
    // together with it.
    public sealed class OwnedAssets : MonoBehaviour
    {
        readonly List<Object> assets = new List<Object>();

        /// <summary>
        /// With a null owner or asset the asset is returned untracked and needs its own Destroy.
        /// </summary>
        public static T Track<T>(GameObject owner, T asset) where T : Object
        {
            if (!owner || !asset)
            {
                return asset;
            }

            if (!owner.TryGetComponent(out OwnedAssets holder))
            {
                holder = owner.AddComponent<OwnedAssets>();
            }

            holder.assets.Add(asset);
            return asset;
        }

        public static void Release(GameObject owner, Object asset)
        {
            if (!asset)
            {
                return;
            }

            // The asset is destroyed even when the owner is gone or never tracked it; Remove drops
            // only the first matching entry.
            if (owner && owner.TryGetComponent(out OwnedAssets holder))
            {
                holder.assets.Remove(asset);
            }

            if (asset is RenderTexture renderTexture)
            {
                renderTexture.Release();
            }

            Destroy(asset);
        }

        void OnDestroy()
        {
            foreach (Object asset in assets)
            {
                // Entries already destroyed elsewhere test as null and are skipped.
                if (!asset)
                {
                    continue;
                }

                if (asset is RenderTexture renderTexture)
                {
                    renderTexture.Release();
                }

                Destroy(asset);
            }

            assets.Clear();
        }
    }
}
