using System;
using UnityEngine;

namespace ValtaRia
{
    /// <summary>
    /// Converts initialized item icons into restrained monochrome art. This intentionally operates on the
    /// final sprite rather than replacing native colored-icon render assets. The remapping keeps the image
    /// readable while preserving its contour and the original alpha mask.
    /// </summary>
    internal static class ForgeIconStyle
    {
        // Input luminance to output luminance. Dark outlines stay legible; the brightest
        // original material mass is compressed to a muted pearl rather than bleached white.
        private const float Low = 0.30f;
        /// <summary>
        /// Luminance between Low and High is stretched to 0..1. Anything at or below Low maps to
        /// Floor (0.30), and anything at or above High maps to Floor + Span (0.96).
        /// </summary>
        private const float High = 0.78f;
        /// <summary>
        /// An exponent below 1 lifts midtones. For example, normalised 0.5 becomes about 0.595,
        /// which outputs about 0.69.
        /// </summary>
        private const float Gamma = 0.75f;
        private const float Floor = 0.30f;
        private const float Span = 0.66f;
        private const float Shadow = 0.42f;

        /// <summary>
        /// Returns a new sprite with its own texture and a centred pivot, whatever the source pivot
        /// was. On any exception the source sprite is returned unchanged.
        /// </summary>
        internal static Sprite Restyle(Sprite source)
        {
            if (source == null) return null;
            try
            {
                Rect rect = source.textureRect;
                Texture2D texture = source.texture;
                int width = Mathf.RoundToInt(rect.width);
                int height = Mathf.RoundToInt(rect.height);

                // Atlas textures are usually not CPU-readable. Blit into a readable target first, then copy
                // only the sprite's own rectangle back into a normal Sprite-compatible texture.
                RenderTexture temp = RenderTexture.GetTemporary(texture.width, texture.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // The previous target is restored before the temporary is released, so rendering
                // is not left pointing at a released texture.
                RenderTexture previous = RenderTexture.active;
                Graphics.Blit(texture, temp);
                RenderTexture.active = temp;

                Texture2D readable = new Texture2D(width, height, TextureFormat.RGBA32, false);
                // ReadPixels reads from the active RenderTexture, which is why temp was made
                // active first.
                readable.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temp);

                Color[] pixels = readable.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color p = pixels[i];
                    // This is a plain channel average, not a perceptually weighted luminance.
                    float lum = (p.r + p.g + p.b) / 3f;
                    float alpha = p.a;

                    // Dark, partly transparent pixels fade out with the square of their darkness.
                    if (alpha < 0.97f && lum < Shadow)
                    {
                        // For example, lum 0.21 gives inked 0.5, so alpha is multiplied by 0.25.
                        float inked = Mathf.Clamp01(lum / Shadow);
                        alpha *= inked * inked;
                    }

                    float normalized = Mathf.Clamp01((lum - Low) / (High - Low));
                    float gamma = Mathf.Pow(normalized, Gamma);
                    float output = Floor + Span * gamma;
                    pixels[i] = new Color(output, output, output, alpha);
                }
                readable.SetPixels(pixels);
                // makeNoLongerReadable frees the CPU-side copy, so the pixels cannot be read back
                // afterwards.
                readable.Apply(false, true);
                readable.name = "Goodtential forge icon";

                return Sprite.Create(readable, new Rect(0f, 0f, width, height),
                    new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
            }
            catch (Exception)
            {
                // A non-readable texture or unusual sprite should never prevent the forge from working.
                return source;
            }
        }
    }
}
