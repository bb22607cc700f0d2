/*
 * Builds the launcher's appearance entirely from files embedded in its own assembly. Install
 * assigns the font loader on UiTheme first, then builds the palette through the embedded data
 * source and applies palette and theme to the window. Backdrop and DiscordMark turn embedded
 * images into textures on request. Every file passes through Read, which copies a manifest
 * resource into a byte array or returns null when it is absent, so each caller picks its own
 * fallback.
 */
using Godot;
using System;
using System.IO;
using System.Reflection;
using System.Text;
using ObroLor.Core.Art;
using ObroLor.Core.Data;
using ObroLor.Game.Art;

namespace ObroLor.Launcher;

/// <summary>
/// The one look both programs share, so the launcher and the game come out of the same hands:
/// the same palette, the same panels and rules, the same faces of type, and the same backdrop.
///
/// These are the game's own <see cref="Palette.Install"/> + <see cref="UiTheme.Install"/> — and
/// they have to be, because the values read hex strings out of the shared palette.json, and
/// several copies of that definition would be several ways to be wrong.
///
/// The launcher carries its own copies of the art rather than reaching into the game's data folder.
/// </summary>
public static class SharedLook
{
    /// <summary>Put it on a window, after the autoloads <see cref="UiTheme"/> wants have loaded.</summary>
    public static Palette Install(Window root)
    {
        // Assigned before the theme is installed, so any face the theme loads comes from the
        // launcher's embedded fonts.
        UiTheme.FontSource = LoadFont;

        // PaletteDefinition reads through EmbeddedData, so every path it asks for is looked up as
        // data/ plus that path among the assembly's resources.
        var palette = Palette.Install(PaletteDefinition.Load(new EmbeddedData()));
        UiTheme.Install(root, palette);
        return palette;
    }

    /// <summary>
    /// The shared background, stretched over the window behind everything the launcher asks of
    /// the player. Without the picture a flat panel in the palette's panel colour stands in.
    /// </summary>
    public static Texture2D Backdrop()
    {
        var bytes = Read("backdrop.png");
        // A missing resource and a PNG that fails to decode both fall through to the flat texture
        // below.
        if (bytes != null)
        {
            var image = new Image();
            if (image.LoadPngFromBuffer(bytes) == Error.Ok)
            {
                return ImageTexture.CreateFromImage(image);
            }
        }

        // A 4×3 image of one colour; stretched over the window it reads as a plain panel, and
        // Palette.Current supplies the colour.
        var flat = Image.CreateEmpty(4, 3, false, Image.Format.Rgba8);
        flat.Fill(Palette.Current.Swatch("ui_panel"));
        return ImageTexture.CreateFromImage(flat);
    }

    /// <summary>
    /// The Discord mark, as the <c>Texture2D</c> every editor's <c>Icon</c> property takes,
    /// drawn at the asked-for height.
    ///
    /// SVG because this is a line mark and loads at any size, and Godot decodes SVG with no
    /// C# dependency.
    /// </summary>
    public static Texture2D DiscordMark(int height)
    {
        var svg = Read("brand/discord-mark-white.svg");
        // No fallback here: without the resource the caller gets no texture at all.
        if (svg == null)
        {
            return null;
        }

        var image = new Image();
        var text = Encoding.UTF8.GetString(svg);

        // Decode once to read the source's own proportions, whatever the viewBox says.
        if (image.LoadSvgFromString(text, 1f) != Error.Ok || image.GetHeight() == 0)
        {
            return null;
        }

        // Second decode at the scale that lands on the asked height. For example, a source 96
        // pixels tall asked for 24 decodes at 0.25; the zero-height check above keeps this
        // division defined.
        if (image.LoadSvgFromString(text, (float)height / image.GetHeight()) != Error.Ok)
        {
            return null;
        }

        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>
    /// The launcher's own faces. A missing file falls through to Godot's default face.
    /// </summary>
    private static FontFile LoadFont(string file)
    {
        var bytes = Read("fonts/" + file);
        // Null leaves the choice of face to UiTheme.
        return bytes == null ? null : new FontFile { Data = bytes };
    }

    /// <summary>
    /// A file the launcher ships inside itself, by embedding.
    ///
    /// Embedding puts the palette, the faces and the backdrop inside the assembly, so they are
    /// found wherever the program happens to be sitting.
    /// </summary>
    private static byte[] Read(string name)
    {
        // The name must match the resource name exactly, such as fonts/ plus the file name; a null
        // stream means nothing is embedded under it.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
        if (stream == null)
        {
            return null;
        }

        // Copied into memory so the resource stream can be disposed before the bytes are used.
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>The one colour file, read out of the launcher's own assembly rather than <c>res://</c>.</summary>
    private sealed class EmbeddedData : IDataSource
    {
        public string Describe(string relativePath) => "data/" + relativePath + " (embedded in the launcher)";

        public string TryReadText(string relativePath)
        {
            // Same data/ prefix that Describe reports, so messages name the resource actually
            // looked up.
            var bytes = Read("data/" + relativePath);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }
    }
}
