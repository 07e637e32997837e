// SideView: the side-view stages (SideViewRenderer). Per line, LineScrollTex: X = BG1 x,
// Y = BG1 map row, Z = the star offset (BG3's h-scroll), W = flags: 1 offset-per-tile band
// line, 2 Mode 7 line, 4 BG3 on, 8 arena line, 16 a window in LineExtraTex. The band and the
// arena read BG1 from the band tilemap (Mode7MapTex rows 112-127, 64 entries a row) at the
// band's own scroll (X + BandXOffset). LineExtraTex otherwise holds the gradient (5-bit R, G,
// B, added to the layer GradientLayer names) and the fine scroll. LineMode7Tex: the Mode 7
// start (X whole + Y fraction, Z whole + W fraction), stepped by Mode7AC per pixel.
// MainMask > 0 is the six: TM, TS and CGADSUB (MainMask, SubMask, MathMask) choose the main
// and sub screens and the colour maths as IntroPicture.Paint does, the fixed colour Subtract;
// on its laser and flash rows (extra = left, right, 1, 0) BandAdd is added inside.

bool Bit(float flags, float bit) { return mod(floor(flags / bit), 2.0) > 0.5; }

// A 4bpp plane pixel; ordinary stages (MapWrap 0) show nothing outside the map.
vec2 Plane(sampler2D map, vec2 size, vec2 p)
{
    p = floor(p);
    if (MapWrap < 0.5 && (p.x < 0.0 || p.y < 0.0 || p.x >= size.x * 8.0 || p.y >= size.y * 8.0)) return vec2(0.0);
    p = mod(p, size * 8.0);
    // The six's tiles sit ChrBase tiles into its sheet.
    return EntryPixel(MapEntry(map, size, floor(p / 8.0)), ChrTex, ChrSize, mod(p, 8.0), 16.0, ChrBase);
}

// The band tilemap: 64x32 entries from texel 0x3800 of Mode7MapTex.
vec2 Band(vec2 p)
{
    p = mod(floor(p), vec2(512.0, 256.0));
    vec2 cell = floor(p / 8.0);
    float i = cell.y * 64.0 + cell.x;
    vec2 e = MapEntry(Mode7MapTex, vec2(128.0), vec2(mod(i, 128.0), 112.0 + floor(i / 128.0)));
    return EntryPixel(e, ChrTex, ChrSize, mod(p, 8.0), 16.0, 0.0);
}

// The Mode 7 plane at screen x: the 8bpp colour, 0 where transparent.
float Mode7(vec4 m, float x)
{
    vec2 uv = floor((vec2(m.x, m.z) * 256.0 + vec2(m.y, m.w) + Mode7AC * x) / 256.0);
    uv = mod(uv, 1024.0);
    vec2 cell = floor(uv / 8.0);
    if (cell.y >= 112.0) return 0.0;
    // Map bytes below the dissolve's progress are gone.
    if (cell.y * 128.0 + cell.x < Dissolved) return 0.0;
    float tile = Byte(texture2D(Mode7MapTex, (cell + 0.5) / 128.0).r);
    if (tile >= Mode7Tiles) return 0.0;
    return ChrPixel(Mode7ChrTex, Mode7ChrSize, tile, mod(uv, 8.0));
}

bool InWindow(vec4 w, float x)
{
    return (x >= w.x && x <= w.y) || (x >= w.z && x <= w.w);
}

void main()
{
    float x = floor(vTexCoord0.x * 256.0), line = floor(vTexCoord0.y * 224.0);
    vec4 row = Line(LineScrollTex, line);
    vec4 extra = Line(LineExtraTex, line);
    float flags = floor(row.w + 0.5);
    bool six = MainMask > 0.5;
    bool window = Bit(flags, 16.0);
    bool band = six && window && extra.z == 1.0 && extra.w == 0.0;

    // Layer pixels: x = CGRAM index, y = rank (IntroPicture's order; BG3 high in front).
    vec2 l1 = vec2(0.0, 16.0), l2 = vec2(0.0, 16.0), l3 = vec2(0.0, 16.0), lo = vec2(0.0, 16.0);
    if (Bit(flags, 2.0))
    {
        float c = Mode7(Line(LineMode7Tex, line), x);
        if (window && !InWindow(extra, x)) c = 0.0;
        if (c > 0.0) l1 = vec2(c, 13.0);
    }
    else
    {
        if (Bg1Shown > 0.5)
        {
            vec2 b;
            if (Bit(flags, 1.0) || Bit(flags, 8.0))
            {
                vec2 p = vec2(row.x + BandXOffset + x, row.y);
                if (Bit(flags, 1.0))
                {
                    // Offset-per-tile columns take their own row.
                    float column = floor(mod(x + extra.w, 256.0) / 8.0);
                    vec4 o = texture2D(ColumnTex, vec2((column + 0.5) / 32.0, 0.5));
                    if (o.x > 0.5) p.y = o.y + 1.0 + line;
                }
                b = Band(p);
            }
            else b = Plane(Bg1MapTex, Bg1MapSize, vec2(row.x + x, row.y));
            if (b.x > 0.0) l1 = vec2(b.x, b.y > 0.5 ? 2.0 : 8.0);
        }
        if (Bg2Shown > 0.5)
        {
            vec2 b = Plane(Bg2MapTex, Bg2MapSize, Bg2Pos + vec2(x, line));
            if (b.x > 0.0) l2 = vec2(b.x, b.y > 0.5 ? 4.0 : 10.0);
        }
        if (Bit(flags, 4.0))
        {
            // The texture's rows start at the plane's row Bg3FirstRow; across, it wraps.
            float x3 = mod(floor(x + row.z), Bg3MapSize.x * 8.0);
            vec2 cell = vec2(floor(x3 / 8.0), floor(line / 8.0) - Bg3FirstRow);
            if (cell.y >= 0.0 && cell.y < Bg3MapSize.y)
            {
                vec2 b = EntryPixel(MapEntry(Bg3MapTex, Bg3MapSize, cell), Bg3ChrTex, Bg3ChrSize,
                    vec2(mod(x3, 8.0), mod(line, 8.0)), 4.0, -Bg3FirstTile);
                if (b.x > 0.0) l3 = vec2(b.x, b.y > 0.5 ? -1.0 : 15.0);
            }
        }
    }
    vec2 s = SpritePixel(SpriteTex, vTexCoord0.xy);
    if (s.x > 0.0) lo = vec2(s.x, ObjRank(s.y));

    // The front layer of a screen: kind 1 BG1, 2 BG2, 3 BG3, 4 OBJ, 0 backdrop.
    float mains = six ? MainMask : 23.0, subs = six ? SubMask : 0.0;
    vec3 front = vec3(0.0, 16.0, 0.0), under = vec3(0.0, 16.0, 0.0);
    for (int k = 1; k <= 4; k++)
    {
        vec2 l = k == 1 ? l1 : k == 2 ? l2 : k == 3 ? l3 : lo;
        float bit = k == 1 ? 1.0 : k == 2 ? 2.0 : k == 3 ? 4.0 : 16.0;
        if (l.x <= 0.0) continue;
        if (Bit(mains, bit) && l.y < front.y) front = vec3(l, float(k));
        if (Bit(subs, bit) && l.y < under.y) under = vec3(l, float(k));
    }
    vec3 colour = Cgram(PaletteTex, front.x);
    if (six)
    {
        float kind = front.z;
        bool selected = kind == 1.0 ? Bit(MathMask, 1.0) : kind == 2.0 ? Bit(MathMask, 2.0)
            : kind == 3.0 ? Bit(MathMask, 4.0) : kind == 4.0 ? Bit(MathMask, 16.0) && front.x >= 192.0
            : Bit(MathMask, 32.0);
        if (window && !band && !InWindow(extra, x)) selected = false;
        if (selected)
        {
            // With no sub-screen layer the fixed colour stands in, and nothing is halved.
            vec3 sub = under.z > 0.0 ? Cgram(PaletteTex, under.x) : Subtract;
            colour = Maths(colour, sub, Bit(MathMask, 128.0), Bit(MathMask, 64.0) && under.z > 0.0);
        }
        if (band && InWindow(vec4(extra.xy, 1.0, 0.0), x) && !(BandSprites > 0.5 && front.z == 4.0))
            colour = min(colour + BandAdd, 31.0);
    }
    else
    {
        // The gradient joins the layer it belongs to; the arena's glow lights the backdrop.
        float layer = front.z - 1.0;
        if (GradientLayer >= 0.0 && layer == GradientLayer && !window) colour = min(colour + extra.xyz, 31.0);
        if (Bit(flags, 8.0) && front.z == 0.0) colour = min(colour + Glow, 31.0);
        if (front.y == 13.0) colour = min(colour + White, 31.0);
    }
    vec4 result = Output(colour, Brightness);
    if (HudShown > 0.5) result = Hud(HudTex, result, x, line, Brightness);
    gl_FragColor = result;
}
