// Stand-in for UnityEngine's Texture, Texture2D, RenderTexture, Graphics.Blit and Sprite (Unity engine): RGBA pixels in memory, no GPU.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        internal int w, h;
        internal byte[] pixels; // RGBA, row 0 at the bottom like Unity's texture coordinates
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int width => w;
        public int height => h;

        internal byte[] Pixels => pixels ??= new byte[w * h * 4];

        // Bilinear sample at normalized coordinates; u,v in 0..1 from the bottom-left corner.
        internal void Sample(float u, float v, byte[] dst, int di)
        {
            var src = Pixels;
            if (w == 0 || h == 0) return;
            float x = Math.Clamp(u * w - 0.5f, 0, w - 1), y = Math.Clamp(v * h - 0.5f, 0, h - 1);
            int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
            float fx = x - x0, fy = y - y0;
            for (int c = 0; c < 4; c++)
            {
                float top = src[(y0 * w + x0) * 4 + c] * (1 - fx) + src[(y0 * w + x1) * 4 + c] * fx;
                float bottom = src[(y1 * w + x0) * 4 + c] * (1 - fx) + src[(y1 * w + x1) * 4 + c] * fx;
                dst[di + c] = (byte)Math.Clamp(MathF.Round(top * (1 - fy) + bottom * fy), 0, 255);
            }
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { w = width; h = height; }

        public bool LoadImage(byte[] data)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null) return false;
            w = img.Width; h = img.Height;
            pixels = new byte[w * h * 4];
            for (int row = 0; row < h; row++) // image rows run top-down, Unity's bottom-up
                Buffer.BlockCopy(img.Data, (h - 1 - row) * w * 4, pixels, row * w * 4, w * 4);
            return true;
        }

        public byte[] EncodeToPNG()
        {
            var topDown = new byte[w * h * 4];
            var src = Pixels;
            for (int row = 0; row < h; row++) Buffer.BlockCopy(src, row * w * 4, topDown, (h - 1 - row) * w * 4, w * 4);
            using var ms = new MemoryStream();
            new ImageWriter().WritePng(topDown, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }

        // Copies a rectangle of the active RenderTexture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            if (rt == null) { Debug.LogError("ReadPixels: no active RenderTexture"); return; }
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            var src = rt.Pixels; var dst = Pixels;
            for (int j = 0; j < sh; j++)
                for (int i = 0; i < sw; i++)
                {
                    int x = sx + i, y = sy + j, dx = destX + i, dy = destY + j;
                    if (x < 0 || y < 0 || x >= rt.w || y >= rt.h || dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    Buffer.BlockCopy(src, (y * rt.w + x) * 4, dst, (dy * w + dx) * 4, 4);
                }
        }

        public void Apply() { } // the pixels are already where they are read from
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public new int width { get => w; set { w = value; pixels = null; } }
        public new int height { get => h; set { h = value; pixels = null; } }

        public RenderTexture(int width, int height, int depth) { w = width; h = height; }

        /// <summary>
        /// Each call makes a new texture, where Unity reuses pooled ones; releasing only drops the
        /// pixels.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => new RenderTexture(width, height, depthBuffer);
        public static void ReleaseTemporary(RenderTexture temp) => temp?.Release();

        public void Release() { pixels = null; if (active == this) active = null; }
    }

    public static class Graphics
    {
        // Scales the source into the destination's size, bilinear.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null destination does nothing here, while Unity's Blit draws to the screen in that
            // case.
            if (source == null || dest == null) return;
            var dst = dest.Pixels;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    source.Sample((x + 0.5f) / dest.w, (y + 0.5f) / dest.h, dst, (y * dest.w + x) * 4);
        }
    }

    public class Sprite : Object
    {
        public Rect rect { get; private set; }

        /// <summary>
        /// Keeps only the rectangle, while Unity's Sprite also keeps the texture and pivot given
        /// here.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { rect = rect };
    }
}
