// Flooded: the water-flooded side-view stage. Per line (LineScrollTex): X = BG1 h-scroll,
// Y = BG1 map row, Z = BG2 x, W = flags (1 BG1 shown, 2 line >= 24: the water surface, BG3,
// below the status rows). BG1 is a 64x64 map (a 512 px plane), BG2 repeats every Bg2Repeat px
// across, BG3 (2bpp, with the BG3 priority bit: its high tiles in front of everything) sits at
// screen x and row Bg3V + line. Then sprites, the Mode 1 priorities, the HUD and brightness.
void main()
{
    float x = floor(vTexCoord0.x * 256.0), line = floor(vTexCoord0.y * 224.0);
    vec4 row = Line(LineScrollTex, line);
    float flags = floor(row.w + 0.5);
    float index = 0.0, rank = 16.0;

    if (mod(flags, 2.0) > 0.5)
    {
        vec2 b1 = PlanePixel(Bg1MapTex, vec2(64.0), ChrTex, ChrSize, vec2(row.x + x, row.y), 16.0, 0.0);
        if (b1.x > 0.0) { index = b1.x; rank = b1.y > 0.5 ? 2.0 : 8.0; }
    }
    vec2 b2 = PlanePixel(Bg2MapTex, Bg2MapSize, ChrTex, ChrSize,
        vec2(mod(floor(row.z + x), Bg2Repeat), Bg2V + line), 16.0, 0.0);
    float r2 = b2.y > 0.5 ? 4.0 : 10.0;
    if (b2.x > 0.0 && r2 < rank) { index = b2.x; rank = r2; }
    if (mod(floor(flags / 2.0), 2.0) > 0.5)
    {
        vec2 b3 = PlanePixel(Bg3MapTex, vec2(32.0, 64.0), Bg3ChrTex, Bg3ChrSize, vec2(x, Bg3V + line), 4.0, -Bg3FirstTile);
        float r3 = b3.y > 0.5 ? -1.0 : 15.0;
        if (b3.x > 0.0 && r3 < rank) { index = b3.x; rank = r3; }
    }
    vec2 s = SpritePixel(SpriteTex, vTexCoord0.xy);
    if (s.x > 0.0 && ObjRank(s.y) < rank) { index = s.x; rank = ObjRank(s.y); }

    vec4 colour = Output(Cgram(PaletteTex, index), Brightness);
    if (HudShown > 0.5) colour = Hud(HudTex, colour, x, line, Brightness);
    gl_FragColor = colour;
}
