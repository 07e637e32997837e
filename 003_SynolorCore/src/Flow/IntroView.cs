using Synolor.Core.Objects;

namespace Synolor.Core.Flow;

/// <summary>The state of the intro module the render layer draws from.</summary>
/// <param name="Scene">The background set-up currently shown; -1 if none.</param>
/// <param name="Palette">The colours on screen.</param>
/// <param name="Bg1H">BG1 horizontal scroll, pixels.</param>
/// <param name="Bg1V">BG1 vertical scroll, pixels.</param>
/// <param name="Bg2H">BG2 horizontal scroll, pixels.</param>
/// <param name="Bg2V">BG2 vertical scroll, pixels.</param>
/// <param name="Main">Main screen designation of BG1, BG2 and OBJ.</param>
/// <param name="Sub">Subscreen designation, for colour maths.</param>
/// <param name="Math">Colour maths designation, which layers.</param>
/// <param name="Mode7Scale">The Mode 7 rotation/scale word as shown.</param>
/// <param name="Sprites">The sprites to draw.</param>
/// <param name="Brightness">The overall brightness.</param>
public sealed record IntroView(
    int Scene,
    IReadOnlyList<ushort> Palette,
    int Bg1H,
    int Bg1V,
    int Bg2H,
    int Bg2V,
    int Main,
    int Sub,
    int Math,
    int Mode7Scale,
    IReadOnlyList<OamEntry> Sprites,
    int Brightness);
