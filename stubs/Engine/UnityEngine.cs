// Stand-in for the UnityEngine types the mod uses: not the real engine. Geometry, colours and
// textures hold real values; drawing goes through the frame recorder in Verse (StandInUI).
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float f) => new Vector2(a.x * f, a.y * f);
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public struct Rect : IEquatable<Rect>
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 size => new Vector2(width, height);
        public Vector2 position => new Vector2(x, y);
        public Vector2 center
        {
            get => new Vector2(x + width / 2f, y + height / 2f);
            set { x = value.x - width / 2f; y = value.y - height / 2f; }
        }
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public bool Equals(Rect o) => x == o.x && y == o.y && width == o.width && height == o.height;
        public override bool Equals(object obj) => obj is Rect r && Equals(r);
        public override int GetHashCode() => (x, y, width, height).GetHashCode();
        public static bool operator ==(Rect a, Rect b) => a.Equals(b);
        public static bool operator !=(Rect a, Rect b) => !a.Equals(b);
        public override string ToString() => $"(x:{x}, y:{y}, w:{width}, h:{height})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
        public static Color grey => new Color(0.5f, 0.5f, 0.5f);
        public static Color gray => grey;
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Abs(int v) => Math.Abs(v);
        public static float Abs(float v) => Math.Abs(v);
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public class Object
    {
        public string name;
        public bool destroyed;
        /// <summary>
        /// Only sets a flag, at once, and the object still compares unequal to null. Unity destroys
        /// it after the current frame's update and then makes it compare equal to null.
        /// </summary>
        public static void Destroy(Object obj) { if (obj != null) obj.destroyed = true; }
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    /// <summary>Pixels are kept as raw RGBA32 bytes, four per pixel.</summary>
    public class Texture2D : Texture
    {
        public byte[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            // Four bytes per pixel whatever the format, with no mip levels. In Unity, RGB24 uses
            // three bytes per pixel and Alpha8 uses one.
            pixels = new byte[width * height * 4];
        }

        public void LoadRawTextureData(byte[] data)
        {
            if (data == null || data.Length < pixels.Length)
                throw new UnityException("LoadRawTextureData: not enough data provided (will result in overread).");
            Array.Copy(data, pixels, pixels.Length);
        }

        public byte[] GetRawTextureData() => (byte[])pixels.Clone();

        /// <summary>Copies pixels from RenderTexture.active, as the engine reads back a render.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            // With no active RenderTexture this stub throws. In Unity the read comes from the
            // screen.
            RenderTexture src = RenderTexture.active ?? throw new UnityException("ReadPixels: no active RenderTexture");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    Array.Copy(src.pixels, ((y + (int)source.y) * src.width + x + (int)source.x) * 4,
                        pixels, ((y + destY) * width + x + destX) * 4, 4);
        }

        /// <summary>
        /// Empty here, as pixels live only in memory. Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public readonly byte[] pixels;
        public RenderTexture(int width, int height, int depth)
        {
            this.width = width; this.height = height;
            pixels = new byte[width * height * 4];
        }
    }
}
