/*
 * Stand-in for the game engine's textures (2D, 3D and render textures), texture copies, the
 * graphics capability report and the native array that hands out a texture's pixel buffer,
 * written for this project. Every texture keeps its pixels as bytes in its own format, so edits
 * made through pixel data, SetPixels or CopyTexture can be read back.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    /// <summary>Items of T over a byte buffer; a texture's pixel data is a view of its own buffer.</summary>
    public struct NativeArray<T> : IDisposable where T : struct
    {
        readonly byte[] _buf;
        readonly int _count;

        public NativeArray(int length, Allocator allocator) { _buf = new byte[length * Unsafe.SizeOf<T>()]; _count = length; }
        internal NativeArray(byte[] buffer) { _buf = buffer; _count = buffer.Length / Unsafe.SizeOf<T>(); }

        internal Span<byte> Bytes => _buf.AsSpan(0, _count * Unsafe.SizeOf<T>());
        Span<T> Items => MemoryMarshal.Cast<byte, T>(Bytes);
        public T this[int index] { get => Items[index]; set => Items[index] = value; }
        public int Length => _count;
        public bool IsCreated => _buf != null;
        public T[] ToArray() => Items.ToArray();
        /// <summary>
        /// Dispose does nothing in this stub, so the array stays usable afterwards, whereas in
        /// Unity disposing an allocated NativeArray frees its memory and later access throws.
        /// </summary>
        public void Dispose() { }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None, R8G8B8A8_SRGB, R8G8B8A8_UNorm, R16G16B16A16_SFloat, R32G32B32A32_SFloat }
    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1, DontInitializePixels = 4, IgnoreMipmapLimit = 2048 }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Unknown = -1, None, Any, Tex2D, Tex3D, Cube, Tex2DArray, CubeArray }
    [Flags] public enum CopyTextureSupport { None = 0, Basic = 1, Copy3D = 2, DifferentTypes = 4, TextureToRT = 8, RTToTexture = 16 }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8, RGB24, RGBA32, ARGB32, R8, RHalf, RGHalf, RGBAHalf, RFloat, RGFloat, RGBAFloat, DXT1, DXT5, BC6H, BC7 }
    public enum RenderTextureFormat { ARGB32, ARGBHalf, ARGBFloat, RHalf, RFloat, R8, Default, DefaultHDR }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        internal byte[] data;                  // x fastest, then y, then depth slice
        internal TextureFormat store;          // layout of data
        internal bool readable = true;

        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public bool isReadable => readable;

        internal void Alloc(int w, int h, int slices, TextureFormat f)
        {
            if (w <= 0 || h <= 0 || slices <= 0) throw new ArgumentException($"Texture size {w}x{h}x{slices} is not valid");
            width = w; height = h; store = f;
            data = new byte[w * h * slices * PixelSize(f)];
        }

        // Bytes per channel and channels in memory order; compressed formats are kept as RGBA floats.
        static (int size, string order) Layout(TextureFormat f)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: return (1, "a");
                case TextureFormat.R8: return (1, "r");
                case TextureFormat.RGB24: return (1, "rgb");
                case TextureFormat.RGBA32: return (1, "rgba");
                case TextureFormat.ARGB32: return (1, "argb");
                case TextureFormat.RHalf: return (2, "r");
                case TextureFormat.RGHalf: return (2, "rg");
                case TextureFormat.RGBAHalf: return (2, "rgba");
                case TextureFormat.RFloat: return (4, "r");
                case TextureFormat.RGFloat: return (4, "rg");
                default: return (4, "rgba");
            }
        }
        internal static int PixelSize(TextureFormat f) { var (s, o) = Layout(f); return s * o.Length; }
        internal int SliceLength => width * height;

        internal Color Read(int pixel)
        {
            var (s, o) = Layout(store);
            Span<float> v = stackalloc float[] { 0f, 0f, 0f, 1f };
            for (int k = 0; k < o.Length; k++)
            {
                int at = (pixel * o.Length + k) * s;
                v["rgba".IndexOf(o[k])] = s == 1 ? data[at] / 255f : s == 2 ? (float)BitConverter.ToHalf(data, at) : BitConverter.ToSingle(data, at);
            }
            return new Color(v[0], v[1], v[2], v[3]);
        }
        internal void Write(int pixel, Color c)
        {
            var (s, o) = Layout(store);
            Span<float> v = stackalloc float[] { c.r, c.g, c.b, c.a };
            for (int k = 0; k < o.Length; k++)
            {
                int at = (pixel * o.Length + k) * s;
                float x = v["rgba".IndexOf(o[k])];
                if (s == 1) data[at] = (byte)Math.Round(Math.Clamp(x, 0f, 1f) * 255f);
                else if (s == 2) BitConverter.TryWriteBytes(data.AsSpan(at), (Half)x);
                else BitConverter.TryWriteBytes(data.AsSpan(at), x);
            }
        }
        internal Color[] ReadAll()
        {
            var c = new Color[data.Length / PixelSize(store)];
            for (int i = 0; i < c.Length; i++) c[i] = Read(i);
            return c;
        }
        internal void WriteAll(Color[] c)
        {
            if (c == null || c.Length != data.Length / PixelSize(store)) throw new ArgumentException($"SetPixels on {name}: {c?.Length} colors for {data.Length / PixelSize(store)} pixels");
            for (int i = 0; i < c.Length; i++) Write(i, c[i]);
        }
        internal void WriteData<T>(NativeArray<T> src, int startIndex) where T : struct
        {
            Span<byte> b = src.Bytes;
            int from = startIndex * Unsafe.SizeOf<T>();
            if (from < 0 || b.Length - from < data.Length) throw new ArgumentException($"SetPixelData on {name}: source too short for {data.Length} bytes from item {startIndex}");
            b.Slice(from, data.Length).CopyTo(data);
        }

        internal static Color32 To32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
        internal static Color From32(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
        static byte B(float f) => (byte)Math.Round(Math.Clamp(f, 0f, 1f) * 255f);
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Alloc(width, height, 1, textureFormat); }

        public TextureFormat format => store;
        /// <summary>
        /// The coordinates are always clamped here, whatever wrapMode says, whereas Unity clamps or
        /// repeats out-of-range coordinates according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => Read(Mathf.Clamp(x, 0, width - 1) + width * Mathf.Clamp(y, 0, height - 1));
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) Write(x + width * y, color); }
        public Color[] GetPixels() => ReadAll();
        public void SetPixels(Color[] colors) => WriteAll(colors);
        public Color32[] GetPixels32() => Array.ConvertAll(ReadAll(), To32);
        public void SetPixels32(Color32[] colors) => WriteAll(Array.ConvertAll(colors, From32));
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct => new NativeArray<T>(data);
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct => WriteData(data, sourceDataStartIndex);
        /// <summary>
        /// Apply uploads nothing and only clears the readable flag, and GetPixels and GetPixel
        /// still work afterwards, whereas Unity refuses CPU pixel reads from a texture that is no
        /// longer readable.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }
    }

    public class Texture3D : Texture
    {
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain) { Alloc(width, height, depth, textureFormat); this.depth = depth; }
        public Texture3D(int width, int height, int depth, GraphicsFormat format, TextureCreationFlags flags)
            : this(width, height, depth, format == GraphicsFormat.R16G16B16A16_SFloat ? TextureFormat.RGBAHalf
                : format == GraphicsFormat.R32G32B32A32_SFloat ? TextureFormat.RGBAFloat : TextureFormat.RGBA32, false) { }

        public int depth { get; }
        public TextureFormat format => store;
        public Color GetPixel(int x, int y, int z) => Read(x + width * (y + height * z));
        public void SetPixel(int x, int y, int z, Color color) => Write(x + width * (y + height * z), color);
        public Color[] GetPixels() => ReadAll();
        public void SetPixels(Color[] colors) => WriteAll(colors);
        /// <summary>The texture's own buffer: writes through the array change the texture.</summary>
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct => new NativeArray<T>(data);
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct => WriteData(data, sourceDataStartIndex);
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) readable = false; }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.ARGB32, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            this.width = width; this.height = height; this.format = format;
        }

        public RenderTextureFormat format { get; set; }
        public TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public int volumeDepth { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool enableRandomWrite { get; set; }

        public bool Create()
        {
            if (data != null) return true;
            TextureFormat f = format == RenderTextureFormat.ARGBHalf || format == RenderTextureFormat.DefaultHDR ? TextureFormat.RGBAHalf
                : format == RenderTextureFormat.ARGBFloat ? TextureFormat.RGBAFloat : format == RenderTextureFormat.RHalf ? TextureFormat.RHalf
                : format == RenderTextureFormat.RFloat ? TextureFormat.RFloat : format == RenderTextureFormat.R8 ? TextureFormat.R8 : TextureFormat.RGBA32;
            bool layered = dimension == TextureDimension.Tex3D || dimension == TextureDimension.Tex2DArray;
            Alloc(width, height, layered ? Math.Max(1, volumeDepth) : 1, f);
            return true;
        }
        public bool IsCreated() => data != null;
        public void Release() => data = null;

        /// <summary>Stand-in only: the colour held at one texel; z picks the slice of a 3D texture.</summary>
        public Color ReadPixel(int x, int y, int z = 0)
        {
            Create();
            return Read(x + width * (y + height * z));
        }
    }

    public static class Graphics
    {
        /// <summary>Copies one slice (element) of src into one slice of dst; sizes must match.</summary>
        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src == null || dst == null) throw new ArgumentNullException(src == null ? nameof(src) : nameof(dst));
            (src as RenderTexture)?.Create();
            (dst as RenderTexture)?.Create();
            if (src.width != dst.width || src.height != dst.height)
                throw new ArgumentException($"CopyTexture: {src.width}x{src.height} into {dst.width}x{dst.height}");
            // srcMip and dstMip are ignored here because each texture holds only one level,
            // whereas Unity copies the mip level they name.
            int n = src.SliceLength;
            if (srcElement < 0 || dstElement < 0 || (srcElement + 1) * n * Texture.PixelSize(src.store) > src.data.Length
                || (dstElement + 1) * n * Texture.PixelSize(dst.store) > dst.data.Length)
                throw new ArgumentException($"CopyTexture: element {srcElement} or {dstElement} is out of range");
            if (src.store == dst.store)
            {
                int len = n * Texture.PixelSize(src.store);
                Buffer.BlockCopy(src.data, srcElement * len, dst.data, dstElement * len, len);
            }
            else
                for (int i = 0; i < n; i++) dst.Write(dstElement * n + i, src.Read(srcElement * n + i));
        }
    }

    /// <summary>Answers as a capable machine; the host may lower any answer.</summary>
    public static class SystemInfo
    {
        /// <summary>
        /// These capability properties can be set here, whereas in Unity they are read-only and
        /// report the device the game runs on.
        /// </summary>
        public static CopyTextureSupport copyTextureSupport { get; set; } = CopyTextureSupport.Basic | CopyTextureSupport.Copy3D
            | CopyTextureSupport.DifferentTypes | CopyTextureSupport.TextureToRT | CopyTextureSupport.RTToTexture;
        public static bool supports3DRenderTextures { get; set; } = true;
        /// <summary>
        /// This always answers true, whereas Unity answers for the running device's graphics
        /// hardware.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }
}
