// Stage: the top-view stages (StageRenderer). BG1 and BG2 are 4bpp planes (their VRAM maps,
// Bg1MapSize/Bg2MapSize tiles, wrapping), read per line through LineScrollTex: X = BG1 x,
// Y = BG1 plane row (the vertical scroll with the horizon bend, plus the line), Z = BG2 x,
// W = BG2 plane row. LineExtraTex: X = the line's fixed colour (the haze, BGR555), Y = its
// backdrop (BGR555, or -1 for CGRAM 0), Z = flags (1 BG1 drawn on the line, 2 BG2 drawn on
// the line, 4 BG1 on the main screen: off, it still feeds the sub screen).
// ColumnTex (Columns = 1): per 8 px column, X = 1 when the column has its own BG1 row, Y = that
// row's scroll. With Smooth, a taller output interpolates the rows between lines, so the bend
// is smooth. Then sprites (all in front of the planes with SpritesAbove), colour maths with the
// fixed colour (or BG1 itself on the sub screen, Bg1Sub) on BG1 (Bg1Maths) and the backdrop
// (BackdropMaths), adding or subtracting (HazeSubtracts), the HUD and brightness.

bool Bit(float flags, float bit) { return mod(floor(flags / bit), 2.0) > 0.5; }

vec3 Split(float bgr) { return vec3(mod(bgr, 32.0), mod(floor(bgr / 32.0), 32.0), floor(bgr / 1024.0)); }

// A line table's row and column values at output row y (game lines, fractional): the line's
// own, or with Smooth the mix towards the next line's where the step between them is small.
vec4 Rows(float y)
{
    float line = floor(y);
    vec4 row = Line(LineScrollTex, line);
    if (Smooth > 0.5 && line < 223.0)
    {
        vec4 next = Line(LineScrollTex, line + 1.0);
        vec4 d = next - row;
        float f = y - line;
        if (abs(d.y) <= 8.0) row.y += (d.y - 1.0) * f;
        if (abs(d.w) <= 8.0) row.w += (d.w - 1.0) * f;
    }
    return row;
}

void main()
{
    float x = floor(vTexCoord0.x * 256.0), y = vTexCoord0.y * 224.0, line = floor(y);
    vec4 row = Rows(y);
    vec4 extra = Line(LineExtraTex, line);
    float flags = floor(extra.z + 0.5);

    vec2 b1 = vec2(0.0), under = vec2(0.0);
    if (Bit(flags, 1.0))
    {
        // The mosaic takes each block's top-left pixel.
        vec2 m = vec2(x, line) - mod(vec2(x, line), max(Mosaic, 1.0));
        float r = row.y + (m.y - line);
        if (Columns > 0.5)
        {
            vec4 c = texture2D(ColumnTex, vec2((floor(m.x / 8.0) + 0.5) / 32.0, 0.5));
            if (c.x > 0.5) r = c.y + m.y;
        }
        b1 = PlanePixel(Bg1MapTex, Bg1MapSize, Bg1ChrTex, Bg1ChrSize, vec2(row.x + m.x, r), 16.0, 0.0);
        under = b1;
    }
    vec2 b2 = Bit(flags, 2.0) ? PlanePixel(Bg2MapTex, Bg2MapSize, Bg2ChrTex, Bg2ChrSize, vec2(row.z + x, row.w), 16.0, 0.0)
        : vec2(0.0);
    // BG1 leaves the main screen while it is hidden (and still feeds the sub screen).
    if (!Bit(flags, 4.0)) b1 = vec2(0.0);

    float index = 0.0, rank = 16.0, kind = 0.0;
    if (b1.x > 0.0) { index = b1.x; rank = b1.y > 0.5 ? 2.0 : 8.0; kind = 1.0; }
    float r2 = b2.y > 0.5 ? 4.0 : 10.0;
    if (b2.x > 0.0 && r2 < rank) { index = b2.x; rank = r2; kind = 2.0; }
    vec2 s = SpritePixel(SpriteTex, vTexCoord0.xy);
    float ro = SpritesAbove > 0.5 ? 0.0 : ObjRank(s.y);
    if (s.x > 0.0 && ro < rank) { index = s.x; rank = ro; kind = 4.0; }

    vec3 colour = kind == 0.0 && extra.y >= 0.0 ? Split(extra.y) : Cgram(PaletteTex, index);
    bool selected = (kind == 1.0 && Bg1Maths > 0.5) || (kind == 0.0 && BackdropMaths > 0.5);
    if (selected)
    {
        vec3 sub = Bg1Sub > 0.5 && under.x > 0.0 && kind != 1.0 ? Cgram(PaletteTex, under.x) : Split(extra.x);
        colour = Maths(colour, sub, HazeSubtracts > 0.5, false);
    }
    vec4 result = Output(colour, Brightness);
    if (HudShown > 0.5) result = Hud(HudTex, result, x, line, Brightness);
    gl_FragColor = result;
}
