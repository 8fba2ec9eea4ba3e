namespace Quatezo.Core;

/// <summary>One per-chat background. Each wallpaper carries its own light/dark gradient, an
/// optional pattern tile, and the light-mode colour of the outgoing bubble
/// (<c>OwnLight</c>).</summary>
public sealed record ChatWallpaper(string Id, string Name,
                                   uint LightTop, uint LightBottom, uint DarkTop, uint DarkBottom,
                                   bool Dots, string? Tile = null, uint OwnLight = 0xD9EBFFu)
{
    /// <summary>'none' — the plain page background, no wallpaper.</summary>
    public const string NoneId = "none";

    /// <summary>All eighteen shipped wallpapers, 'none' first: eight solid gradients followed by
    /// ten patterns.</summary>
    public static readonly IReadOnlyList<ChatWallpaper> All =
    [
        new ChatWallpaper(NoneId,          "None",  0u,        0u,        0u,        0u,        false),
        new ChatWallpaper("paper",         "Paper", 0xFCF6F0u, 0xF5ECE2u, 0x1C1A17u, 0x12110Fu, true),
        new ChatWallpaper("ink",           "Ink",   0xDCE6F5u, 0xC9D7EEu, 0x0B2547u, 0x06152Bu, true),
        new ChatWallpaper("mint",          "Mint",  0xE3F4ECu, 0xCDEBDDu, 0x0F2A21u, 0x081A14u, false),
        new ChatWallpaper("dusk",          "Dusk",  0xF3E5F5u, 0xE0E7FAu, 0x2A1B3Du, 0x141B33u, false),
        new ChatWallpaper("sand",          "Sand",  0xFBF1DFu, 0xF4E2C2u, 0x2B2416u, 0x17130Bu, true),
        new ChatWallpaper("sky",           "Sky",   0xE2F1FDu, 0xCFE6FBu, 0x0E2236u, 0x07131Fu, false,
                          null, OwnLight: 0xC4DDFAu),
        new ChatWallpaper("graphite",      "Graphite", 0xECECEFu, 0xDADADFu, 0x1C1C1Eu, 0x0E0E10u, true),
        Pattern("quatezo",         "Quatezo",         0xFCF6F0u, 0xF5ECE2u, 0x0B2547u, 0x06152Bu),
        Pattern("paisley",        "Paisley",        0xF2E6D3u, 0xE8D7BCu, 0x2A1F1Au, 0x17110Eu),
        Pattern("lattice",        "Lattice",        0xE2F1FDu, 0xCFE6FBu, 0x0E2236u, 0x07131Fu, ownLight: 0xC4DDFAu),
        Pattern("waves",          "Waves",          0xE3F4ECu, 0xCDEBDDu, 0x0F2A21u, 0x081A14u),
        Pattern("honeycomb",      "Honeycomb",      0xFBF1DFu, 0xF4E2C2u, 0x2B2416u, 0x17130Bu),
        Pattern("stars",          "Stars",          0xF3E5F5u, 0xE0E7FAu, 0x141B33u, 0x0A0F1Fu),
        Pattern("constellations", "Constellations", 0xE8ECF7u, 0xD6DDF0u, 0x0B1026u, 0x05070Fu, ownLight: 0xC4DDFAu),
        Pattern("orbits",         "Orbits",         0xEEE8F7u, 0xDED3F0u, 0x1A1033u, 0x0A0618u),
        Pattern("sputnik",        "Sputnik",        0xE4EEF5u, 0xD2E1ECu, 0x0E1A2Bu, 0x060C16u, ownLight: 0xC4DDFAu),
        Pattern("bees",           "Bees",           0xFBF3DCu, 0xF3E3B8u, 0x1E1A10u, 0x100D07u),
    ];

    /// <summary>A pattern wallpaper: no dots, and its id doubles as its <see cref="Tile"/>
    /// name.</summary>
    private static ChatWallpaper Pattern(string id, string name,
                                         uint lightTop, uint lightBottom, uint darkTop, uint darkBottom,
                                         uint ownLight = 0xD9EBFFu) =>
        new(id, name, lightTop, lightBottom, darkTop, darkBottom, Dots: false, Tile: id, OwnLight: ownLight);

    /// <summary>
    /// Compares by id only, so a wallpaper is 'none' whenever its id matches the constant
    /// regardless of its other fields; the shipped 'none' entry also has all-zero gradients, no
    /// dots and no tile.
    /// </summary>
    public bool IsNone => Id == NoneId;

    /// <summary>The wallpaper with this id, or <see cref="All"/>'s first entry ('none') for an
    /// unknown/null id.</summary>
    public static ChatWallpaper Of(string? id) => All.FirstOrDefault(w => w.Id == id) ?? All[0];

    /// <summary>This wallpaper's outgoing-bubble background: <see cref="OwnLight"/> in light
    /// mode, a fixed dark tint in dark mode.</summary>
    public uint OwnBubble(bool dark) => dark ? 0x0B2A47u : OwnLight;
}
