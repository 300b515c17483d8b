// Stand-in for the Unity engine (not the engine): textures as pixel arrays, render textures, Graphics.Blit and Sprite.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Default = 7,
    }

    /// <summary>
    /// Base of the textures. Pixels are Color32, row 0 is the bottom row (Unity's order).
    /// <see cref="GpuPixels"/> is what the "GPU" sees: what Blit samples.
    /// </summary>
    public abstract class Texture : Object
    {
        int w, h;

        protected Texture(int width, int height)
        {
            w = Math.Max(1, width);
            h = Math.Max(1, height);
        }

        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }

        /// <summary>True: sampling outside 0..1 wraps (Unity's default for new textures); false: clamps.</summary>
        internal bool WrapRepeat = true;

        internal abstract Color32[] GpuPixels { get; }

        /// <summary>Bilinear sample at uv (0..1 across the texture, texel centres at (i+0.5)/size).</summary>
        internal Color Sample(float u, float v)
        {
            Color32[] px = GpuPixels;
            int tw = w, th = h;
            float fx = u * tw - 0.5f, fy = v * th - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color c00 = Texel(px, tw, th, x0, y0), c10 = Texel(px, tw, th, x0 + 1, y0);
            Color c01 = Texel(px, tw, th, x0, y0 + 1), c11 = Texel(px, tw, th, x0 + 1, y0 + 1);
            return Mix(Mix(c00, c10, tx), Mix(c01, c11, tx), ty);
        }

        Color Texel(Color32[] px, int tw, int th, int x, int y)
        {
            if (WrapRepeat)
            {
                x %= tw; if (x < 0) x += tw;
                y %= th; if (y < 0) y += th;
            }
            else
            {
                x = x < 0 ? 0 : x >= tw ? tw - 1 : x;
                y = y < 0 ? 0 : y >= th ? th - 1 : y;
            }
            return px[y * tw + x];
        }

        static Color Mix(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;     // the CPU copy (SetPixel/GetPixels32)
        Color32[] uploaded;   // the GPU copy, refreshed by Apply

        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height)
        {
            format = textureFormat;
            pixels = new Color32[this.width * this.height];
            uploaded = new Color32[pixels.Length];
        }

        /// <summary>A texture whose pixels are already on the "GPU" (an imported asset).</summary>
        internal Texture2D(int width, int height, Color32[] data) : this(width, height, TextureFormat.RGBA32, false)
        {
            Array.Copy(data, pixels, pixels.Length);
            Array.Copy(data, uploaded, pixels.Length);
        }

        internal override Color32[] GpuPixels => uploaded;

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels32: the array needs width*height colours.");
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            pixels[y * width + x] = color;
        }

        /// <summary>Copies a rect of RenderTexture.active (bottom-left origin) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture src = RenderTexture.active;
            if (src == null) throw new InvalidOperationException("ReadPixels: RenderTexture.active is null (no back buffer in the stand-in).");
            int sx0 = (int)source.x, sy0 = (int)source.y;
            int sw = (int)source.width, sh = (int)source.height;
            Color32[] from = src.GpuPixels;
            for (int y = 0; y < sh; y++)
            {
                int sy = sy0 + y, dy = destY + y;
                if (sy < 0 || sy >= src.height || dy < 0 || dy >= height) continue;
                for (int x = 0; x < sw; x++)
                {
                    int sx = sx0 + x, dx = destX + x;
                    if (sx < 0 || sx >= src.width || dx < 0 || dx >= width) continue;
                    pixels[dy * width + dx] = from[sy * src.width + sx];
                }
            }
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) => Array.Copy(pixels, uploaded, pixels.Length);
    }

    public class RenderTexture : Texture
    {
        readonly Color32[] pixels;
        static readonly List<RenderTexture> pool = new List<RenderTexture>();

        public RenderTextureFormat format { get; private set; }
        public int depth { get; private set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height)
        {
            this.depth = depth;
            this.format = format;
            pixels = new Color32[this.width * this.height];
            WrapRepeat = false;
        }

        internal override Color32[] GpuPixels => pixels;

        /// <summary>The render target that ReadPixels reads (null = the screen, which the stand-in has none of).</summary>
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            for (int i = 0; i < pool.Count; i++)
            {
                RenderTexture rt = pool[i];
                if (rt.width == width && rt.height == height && rt.depth == depthBuffer && rt.format == format)
                {
                    pool.RemoveAt(i);
                    return rt;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !pool.Contains(temp) && pool.Count < 8) pool.Add(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Draws source over the whole of dest: the destination pixel whose centre has texture
        /// coordinate t samples source at uv = t * scale + offset (bilinear, the texture's wrap mode).
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            RenderTexture target = dest != null ? dest : RenderTexture.active;
            if (target == null) return; // drawing to the screen: nothing to see
            Color32[] outPx = target.GpuPixels;
            int w = target.width, h = target.height;
            var result = new Color32[outPx.Length];
            for (int y = 0; y < h; y++)
            {
                float v = (y + 0.5f) / h * scale.y + offset.y;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w * scale.x + offset.x;
                    result[y * w + x] = source.Sample(u, v);
                }
            }
            Array.Copy(result, outPx, outPx.Length);
        }
    }

    public sealed class Sprite : Object
    {
        Texture2D tex;
        Rect rectValue;
        Vector2 pivotValue;
        float ppu;
        Vector4 borderValue;

        Sprite() { }

        public Texture2D texture => tex;
        /// <summary>The sprite's area in the texture, in pixels.</summary>
        public Rect rect => rectValue;
        /// <summary>Pivot in pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot => pivotValue;
        public float pixelsPerUnit => ppu;
        /// <summary>9-slice borders in pixels: left, bottom, right, top.</summary>
        public Vector4 border => borderValue;

        /// <summary>Local-space bounds: the rect around the pivot, in world units (pixelsPerUnit).</summary>
        public Bounds bounds
        {
            get
            {
                Vector2 size = rectValue.size / ppu;
                Vector2 centre = (rectValue.size * 0.5f - pivotValue) / ppu;
                return new Bounds(new Vector3(centre.x, centre.y, 0f), new Vector3(size.x, size.y, 0.2f));
            }
        }

        /// <summary>pivot is normalised (0..1 of the rect), as in Unity's Sprite.Create.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f,
                                    uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            if (texture == null) return null;
            return new Sprite
            {
                tex = texture,
                rectValue = rect,
                pivotValue = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                ppu = pixelsPerUnit > 0f ? pixelsPerUnit : 100f,
                borderValue = border,
                name = texture.name,
            };
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1,
    }
}
