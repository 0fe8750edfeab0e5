// Stand-in for Godot's resources and value types (GodotSharp). The decoders only check that the
// data starts as its format does; what they keep can be read back by the host and the tests.
using System;
using System.Globalization;
using System.Linq;

namespace Godot
{
    public enum Error { Ok = 0, Failed = 1, FileCorrupt = 16 }

    public record struct Vector2(float X, float Y)
    {
        public static Vector2 Zero => new(0f, 0f);
    }

    public record struct Rect2(Vector2 Position, Vector2 Size);

    public record struct Color(float R, float G, float B, float A = 1f)
    {
        /// <summary>Parses #RGB, #RGBA, #RRGGBB or #RRGGBBAA, the # optional; throws on anything else.</summary>
        public static Color FromHtml(string rgba)
        {
            string hex = rgba.StartsWith('#') ? rgba[1..] : rgba;
            if (hex.Length is 3 or 4) hex = string.Concat(hex.Select(c => new string(c, 2)));
            if (hex.Length is not (6 or 8) || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
                throw new ArgumentException($"Invalid color code: {rgba}", nameof(rgba));
            if (hex.Length == 6) v = v << 8 | 0xFF;
            return new Color((v >> 24) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
        }
    }

    public static class Colors
    {
        public static Color White => new(1f, 1f, 1f, 1f);
    }

    public static class Mathf
    {
        public const float Pi = MathF.PI;
    }

    public static class TranslationServer
    {
        /// <summary>The process's locale, for example "ja_JP"; "en" when it has none.</summary>
        public static string GetLocale()
        {
            // Taken from the process's UI culture, with dashes turned into underscores. Godot
            // returns the locale set on its TranslationServer.
            string name = CultureInfo.CurrentUICulture.Name;
            return name.Length == 0 ? "en" : name.Replace('-', '_');
        }
    }

    public class AudioStream
    {
        /// <summary>The encoded data the stream was loaded from.</summary>
        public byte[] Data { get; set; } = Array.Empty<byte>();
    }

    public class AudioStreamOggVorbis : AudioStream
    {
        public static AudioStreamOggVorbis? LoadFromBuffer(byte[] streamData)
            => streamData.AsSpan().StartsWith("OggS"u8) ? new AudioStreamOggVorbis { Data = streamData } : null;
    }

    public class AudioStreamMP3 : AudioStream
    {
        /// <summary>Takes data that starts with an ID3 tag or an MPEG frame sync (11 set bits).</summary>
        public static AudioStreamMP3? LoadFromBuffer(byte[] streamData)
        {
            bool id3 = streamData.AsSpan().StartsWith("ID3"u8);
            bool frameSync = streamData.Length >= 2 && streamData[0] == 0xFF && (streamData[1] & 0xE0) == 0xE0;
            return id3 || frameSync ? new AudioStreamMP3 { Data = streamData } : null;
        }
    }

    public class Image
    {
        private byte[] _data = Array.Empty<byte>();

        public byte[] GetData() => _data;

        public Error LoadPngFromBuffer(byte[] buffer) => Load(buffer, buffer.AsSpan().StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }));
        public Error LoadJpgFromBuffer(byte[] buffer) => Load(buffer, buffer.AsSpan().StartsWith(new byte[] { 0xFF, 0xD8, 0xFF }));
        public Error LoadWebpFromBuffer(byte[] buffer) => Load(buffer, buffer.Length >= 12 && buffer.AsSpan().StartsWith("RIFF"u8) && buffer.AsSpan(8, 4).SequenceEqual("WEBP"u8));

        /// <summary>
        /// The encoded file bytes are kept as they are, so GetData returns them; Godot decodes them
        /// into pixels.
        /// </summary>
        private Error Load(byte[] buffer, bool signatureMatches)
        {
            if (!signatureMatches) return Error.FileCorrupt;
            _data = buffer;
            return Error.Ok;
        }
    }

    public class Texture2D
    {
    }

    public class ImageTexture : Texture2D
    {
        private Image _image = new();

        public static ImageTexture CreateFromImage(Image image) => new() { _image = image };

        public Image GetImage() => _image;
    }

    public class Font
    {
    }

    public class FontFile : Font
    {
        public byte[] Data { get; set; } = Array.Empty<byte>();
    }

    public class Material
    {
    }

    public class StyleBox
    {
        public float ContentMarginLeft { get; set; }
        public float ContentMarginRight { get; set; }
        public float ContentMarginTop { get; set; }
        public float ContentMarginBottom { get; set; }
    }

    public class StyleBoxFlat : StyleBox
    {
        public Color BgColor { get; set; }
        public int CornerRadiusTopLeft { get; set; }
        public int CornerRadiusTopRight { get; set; }
        public int CornerRadiusBottomRight { get; set; }
        public int CornerRadiusBottomLeft { get; set; }

        public void SetCornerRadiusAll(int radius)
            => CornerRadiusTopLeft = CornerRadiusTopRight = CornerRadiusBottomRight = CornerRadiusBottomLeft = radius;
    }
}
