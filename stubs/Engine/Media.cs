// Stand-in for the Unity engine's textures, sprites and audio: textures hold their pixels in
// memory and blits copy them; audio keeps its samples and records what was played.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32
    }

    public enum RenderTextureFormat
    {
        ARGB32
    }

    public enum RenderTextureReadWrite
    {
        sRGB
    }

    public class Texture : Object
    {
        public int width;
        public int height;
        // Row by row from the bottom left, as GetPixels returns them.
        internal Color[] pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : base(width, height)
        {
        }

        public Color[] GetPixels() => (Color[])pixels.Clone();

        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, pixels.Length);

        /// <summary>Copies a block of the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        /// <summary>
        /// Does nothing in this stub, since the pixel array is the only copy; Unity uploads the
        /// changed pixels to the GPU here.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        private RenderTexture(int width, int height) : base(width, height)
        {
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height);

        public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
    }

    public static class Graphics
    {
        /// <summary>
        /// Copies pixels in array order without scaling, unlike Unity, which stretches the source
        /// to the target's size; a source with fewer pixels than the target throws.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) => Array.Copy(source.pixels, dest.pixels, dest.pixels.Length);
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        public Rect textureRect;
        public float pixelsPerUnit;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, textureRect = rect, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class AudioClip : Object
    {
        public int samples;
        public int channels;
        public int frequency;
        public float[] data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, data.Length);
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public bool loop;
        public float spatialBlend;
        public float volume = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        /// <summary>Every clip played so far, in order.</summary>
        public readonly List<AudioClip> played = new List<AudioClip>();

        /// <summary>
        /// Only records the clip; unlike Unity, nothing is played.
        /// </summary>
        public void PlayOneShot(AudioClip clip) => played.Add(clip);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
