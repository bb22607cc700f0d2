using ObroLor.Core.Data;

namespace ObroLor.Core.Art;

/// <summary>
/// A named shade, so content can refer to a colour by name instead of by ramp and shade. New names are added by
/// editing the palette file.
/// </summary>
public sealed record PaletteSwatch(string Name, string Ramp, int Shade)
{
    /// <summary>Reads one swatch from JSON.</summary>
    public static PaletteSwatch Read(DataObject data)
        => new(data.GetString("name"), data.GetString("ramp"), data.GetInt("shade", 0, PaletteDefinition.MaxShades - 1));
}
