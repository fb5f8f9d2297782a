using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// Materials for burst effects. These render a texture as glow (additive) or smoke (soft alpha blend), and each
    /// material is tracked as owned by the given object.
    /// </summary>
    public static class EffectMaterials
    {
        public static Material Create(GameObject owner, Texture tex, bool additive, bool glow = false)
        {
            Shader shader = Shader.Find(additive ? "Legacy Shaders/Particles/Additive" : "Legacy Shaders/Particles/Alpha Blended");
            // If neither particle shader is found, fall back so a material is still created.
            if (!shader)
                shader = Shader.Find("Sprites/Default");

            var mat = OwnedAssets.Track(owner, new Material(shader)
            {
                name = (tex != null ? tex.name : "effect") + (additive ? " add" : " blend"),
            });
            if (tex != null)
                mat.mainTexture = tex;
            // The Sprites/Default fallback has no _TintColor, so the tint is set only when
            // present. Glow tints full white, while smoke tints mid grey.
            if (mat.HasProperty("_TintColor"))
                mat.SetColor("_TintColor", glow ? new Color(1f, 1f, 1f, 0.5f) : new Color(0.5f, 0.5f, 0.5f, 0.5f));
            return mat;
        }
    }
}
