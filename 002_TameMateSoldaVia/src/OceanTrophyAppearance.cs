/*
 * Recolours a prefab's materials and inventory icons turquoise. Apply copies every renderer's
 * shared materials and sets their colour properties. It then clones the ItemDrop icon array and
 * swaps each icon for a 64×64 tinted sprite that TintIcon builds. TintIcon copies the sprite to
 * the GPU, reads it back and recolours it on the CPU. If any icon step fails, that icon stays as
 * it was.
 */
using System;
using Jotunn.Managers;
using UnityEngine;

namespace TameMate.SoldaVia
{
    // Preserves the original UV layout and normals while recolouring the
    // horn materials turquoise. The icon uses the same turquoise
    // palette while keeping the trophy shape recognizable.
    public static class OceanTrophyAppearance
    {
        /// <summary>
        /// Used both as the material tint and as the per-channel multiplier for icon pixels.
        /// </summary>
        private static readonly Color Turquoise = new Color(0.12f, 0.82f, 1f, 1f);

        public static void Apply(GameObject prefab)
        {
            // Passing true includes inactive children, so renderers that are disabled now are
            // recoloured too.
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] == null) continue;
                    // The new Material copies the source's shader and properties, so the shared
                    // source keeps its colour for other users. Null slots are skipped and stay
                    // null.
                    Material material = new Material(materials[i]);
                    material.name = materials[i].name + "_TM_OceanTurquoise";
                    // Both property names are checked because shaders expose one or the other. A
                    // material with neither is still replaced by its renamed, unchanged copy.
                    if (material.HasProperty("_Color")) material.SetColor("_Color", Turquoise);
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Turquoise);
                    materials[i] = material;
                }
                renderer.sharedMaterials = materials;
            }

            ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData.m_shared.m_icons == null) return;
            // The array is cloned so the original array object is not edited in place. The tinted
            // array then replaces the field.
            Sprite[] icons = (Sprite[])itemDrop.m_itemData.m_shared.m_icons.Clone();
            for (int i = 0; i < icons.Length; i++)
                if (icons[i] != null) icons[i] = TintIcon(icons[i]);
            itemDrop.m_itemData.m_shared.m_icons = icons;
        }

        private static Sprite TintIcon(Sprite original)
        {
            RenderTexture previous = RenderTexture.active;
            RenderTexture temporary = RenderTexture.GetTemporary(64, 64, 0, RenderTextureFormat.ARGB32);
            Texture2D copy = null;
            try
            {
                Rect pixels = original.rect;
                Texture2D texture = original.texture;
                // Scale and offset turn the sprite's pixel rect into atlas UV fractions. For
                // example, a 64×64 sprite at x=128 in a 256×256 atlas gives scale (0.25, 0.25) and
                // offset (0.5, 0). A sprite of any size is stretched to fill 64×64.
                Graphics.Blit(texture, temporary,
                    new Vector2(pixels.width / texture.width, pixels.height / texture.height),
                    new Vector2(pixels.x / texture.width, pixels.y / texture.height));
                RenderTexture.active = temporary;
                copy = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                // ReadPixels reads from the active render texture, which is why the temporary is
                // made active first.
                copy.ReadPixels(new Rect(0f, 0f, 64f, 64f), 0, 0);
                Color[] colors = copy.GetPixels();
                for (int i = 0; i < colors.Length; i++)
                {
                    Color color = colors[i];
                    // The brightest channel gives the brightness. Pixel (0.5, 0.2, 0.1) becomes
                    // (0.06, 0.41, 0.5), and alpha is kept.
                    float luminance = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
                    colors[i] = new Color(
                        luminance * Turquoise.r,
                        luminance * Turquoise.g,
                        luminance * Turquoise.b,
                        color.a);
                }
                copy.SetPixels(colors);
                // No mipmaps are built, and the CPU-side pixel copy is released once uploaded.
                copy.Apply(false, true);
                copy.name = "TM_OceanTrophy_TurquoiseIcon";
                Sprite tinted = Sprite.Create(copy, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
                tinted.name = "TM_OceanTrophy_TurquoiseIcon";
                return tinted;
            }
            catch (Exception exception)
            {
                // A half-built texture is destroyed so that a failed tint leaks nothing.
                if (copy != null) UnityEngine.Object.Destroy(copy);
                BepInEx.Logging.Logger.CreateLogSource("TameMate Trophy")
                    .LogWarning("Using original trophy icon: " + exception.Message);
                return original;
            }
            finally
            {
                // Runs on both success and failure, so the caller's active render texture is
                // restored and the temporary is always released.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }
    }
}
