/*
 * A stand-in for the Godot engine API (GodotSharp): images that hold RGBA8 pixels, with PNG read
 * and written for real (8-bit RGB and RGBA, not interlaced), textures made from them, and shader
 * materials that hold their parameters. SVG is not rasterised: loading one gives a transparent
 * image of the size it declares.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Godot;

public partial class Image : Resource
{
    private byte[] _pixels = [];
    private int _width;
    private int _height;

    public enum Format : long
    {
        Rgba8 = 5,
    }

    /// <summary>
    /// The mipmap flag and the format are ignored here: every image holds RGBA8 pixels. Godot
    /// creates the image in the format asked for, with mipmaps when they are requested.
    /// </summary>
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
    {
        var image = new Image();
        image.Resize(width, height);
        return image;
    }

    public int GetHeight() => _height;

    public void Fill(Color color) => FillRect(new Rect2I(0, 0, _width, _height), color);

    public void FillRect(Rect2I rect, Color color)
    {
        byte[] rgba = [Byte(color.R), Byte(color.G), Byte(color.B), Byte(color.A)];
        var left = Math.Max(rect.Position.X, 0);
        var top = Math.Max(rect.Position.Y, 0);
        var right = Math.Min(rect.Position.X + rect.Size.X, _width);
        var bottom = Math.Min(rect.Position.Y + rect.Size.Y, _height);
        for (var y = top; y < bottom; y++)
            for (var x = left; x < right; x++)
                rgba.CopyTo(_pixels, (y * _width + x) * 4);
    }

    public Error LoadPngFromBuffer(byte[] buffer)
    {
        try
        {
            return DecodePng(buffer);
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or IndexOutOfRangeException)
        {
            return Error.FileCorrupt;
        }
    }

    /// <summary>Reads the declared width and height (or the viewBox) and gives a transparent image that size.</summary>
    public Error LoadSvgFromString(string svgStr, float scale = 1f)
    {
        var root = Regex.Match(svgStr ?? string.Empty, "<svg[^>]*>", RegexOptions.IgnoreCase).Value;
        float Attribute(string name) =>
            Regex.Match(root, $@"\b{name}\s*=\s*""\s*([0-9.]+)") is { Success: true } found
                ? float.Parse(found.Groups[1].Value, CultureInfo.InvariantCulture)
                : 0f;
        var width = Attribute("width");
        var height = Attribute("height");
        if ((width <= 0 || height <= 0) && Regex.Match(root, @"viewBox\s*=\s*""[-0-9.]+[\s,]+[-0-9.]+[\s,]+([0-9.]+)[\s,]+([0-9.]+)") is { Success: true } box)
        {
            width = float.Parse(box.Groups[1].Value, CultureInfo.InvariantCulture);
            height = float.Parse(box.Groups[2].Value, CultureInfo.InvariantCulture);
        }

        if (width <= 0 || height <= 0) return Error.InvalidData;
        Resize(Math.Max(1, (int)MathF.Round(width * scale)), Math.Max(1, (int)MathF.Round(height * scale)));
        return Error.Ok;
    }

    public Error SavePng(string path)
    {
        try
        {
            File.WriteAllBytes(ResourcePaths.Globalize(path), EncodePng());
            return Error.Ok;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Error.FileCantOpen;
        }
    }

    internal Image Copy()
    {
        var copy = new Image();
        copy.Resize(_width, _height);
        _pixels.CopyTo(copy._pixels, 0);
        return copy;
    }

    private void Resize(int width, int height)
    {
        _width = width;
        _height = height;
        _pixels = new byte[width * height * 4];
    }

    private static byte Byte(float channel) => (byte)Math.Clamp(MathF.Round(channel * 255f), 0, 255);

    private byte[] EncodePng()
    {
        using MemoryStream raw = new();
        using (ZLibStream zlib = new(raw, CompressionLevel.Fastest, leaveOpen: true))
        {
            for (var y = 0; y < _height; y++)
            {
                zlib.WriteByte(0);
                zlib.Write(_pixels, y * _width * 4, _width * 4);
            }
        }

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, _width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), _height);
        header[8] = 8;
        header[9] = 6;
        using MemoryStream png = new();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream png, string type, byte[] data)
    {
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        png.Write(length);
        var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        png.Write(body);
        var crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(body));
        png.Write(crc);
    }

    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var value in data)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }

        return ~crc;
    }

    private Error DecodePng(byte[] buffer)
    {
        if (buffer is null || buffer.Length < 8 || !buffer.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            return Error.FileCorrupt;
        int width = 0, height = 0, channels = 0;
        using MemoryStream compressed = new();
        for (var at = 8; at + 8 <= buffer.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(at));
            var type = Encoding.ASCII.GetString(buffer, at + 4, 4);
            var data = buffer.AsSpan(at + 8, length);
            if (type == "IHDR")
            {
                width = BinaryPrimitives.ReadInt32BigEndian(data);
                height = BinaryPrimitives.ReadInt32BigEndian(data[4..]);
                channels = data[9] switch { 6 => 4, 2 => 3, _ => 0 };
                // Palette, greyscale, 16-bit and interlaced PNGs give InvalidData here, whereas
                // Godot decodes them.
                if (data[8] != 8 || channels == 0 || data[12] != 0) return Error.InvalidData;
            }
            else if (type == "IDAT") compressed.Write(data);
            else if (type == "IEND") break;
            at += 12 + length;
        }

        if (width <= 0 || height <= 0) return Error.FileCorrupt;
        compressed.Position = 0;
        using MemoryStream inflated = new();
        using (ZLibStream zlib = new(compressed, CompressionMode.Decompress)) zlib.CopyTo(inflated);
        var rows = inflated.ToArray();
        var stride = width * channels;
        var previous = new byte[stride];
        Resize(width, height);
        for (var y = 0; y < height; y++)
        {
            var filter = rows[y * (stride + 1)];
            var row = rows.AsSpan(y * (stride + 1) + 1, stride).ToArray();
            for (var i = 0; i < stride; i++)
            {
                int left = i >= channels ? row[i - channels] : 0, up = previous[i], corner = i >= channels ? previous[i - channels] : 0;
                row[i] += filter switch
                {
                    1 => (byte)left,
                    2 => (byte)up,
                    3 => (byte)((left + up) / 2),
                    4 => (byte)Paeth(left, up, corner),
                    _ => 0,
                };
            }

            for (var x = 0; x < width; x++)
            {
                var pixel = (y * width + x) * 4;
                _pixels[pixel] = row[x * channels];
                _pixels[pixel + 1] = row[x * channels + 1];
                _pixels[pixel + 2] = row[x * channels + 2];
                _pixels[pixel + 3] = channels == 4 ? row[x * channels + 3] : (byte)255;
            }

            previous = row;
        }

        return Error.Ok;
    }

    private static int Paeth(int left, int up, int corner)
    {
        var estimate = left + up - corner;
        int toLeft = Math.Abs(estimate - left), toUp = Math.Abs(estimate - up), toCorner = Math.Abs(estimate - corner);
        return toLeft <= toUp && toLeft <= toCorner ? left : toUp <= toCorner ? up : corner;
    }
}

public partial class Texture : Resource
{
}

public partial class Texture2D : Texture
{
    public virtual Image GetImage() => null;
}

public partial class ImageTexture : Texture2D
{
    private Image _image;

    public static ImageTexture CreateFromImage(Image image) => image is null ? null : new ImageTexture { _image = image.Copy() };

    public override Image GetImage() => _image?.Copy();
}

public partial class Shader : Resource
{
    /// <summary>No shader is compiled here, so there are no uniforms to list.</summary>
    public Collections.Array GetShaderUniformList(bool getGroups = false) => new();
}

public partial class Material : Resource
{
}

public partial class ShaderMaterial : Material
{
    private readonly Dictionary<string, Variant> _parameters = new(StringComparer.Ordinal);

    public Shader Shader { get; set; }

    public void SetShaderParameter(StringName param, Variant value) => _parameters[param] = value;
}

public partial class InputEvent : Resource
{
}

public partial class InputEventFromWindow : InputEvent
{
}

public partial class InputEventWithModifiers : InputEventFromWindow
{
    public bool AltPressed { get; set; }
}

public partial class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }

    public bool Echo { get; set; }

    public Key Keycode { get; set; }
}

public partial class InputEventMouse : InputEventWithModifiers
{
}

public partial class InputEventMouseButton : InputEventMouse
{
    public bool Pressed { get; set; }

    public MouseButton ButtonIndex { get; set; }
}
