// Common: the decoding the stage composites (Stage, Flooded, SideView) share, the same work
// IntroPicture does on the CPU. Colour numbers and map bytes sit in R (and G) as 0..255;
// CHR sheets are 16 tiles (128 px) wide; map entries: tile bits 0-9, palette 10-12,
// priority 13, flip X 14, flip Y 15. Colours are worked in BGR555's 5-bit channels.

float Byte(float v) { return floor(v * 255.0 + 0.5); }
vec3 Byte(vec3 v) { return floor(v * 255.0 + 0.5); }

// A whole-number colour of a sheet at tile and pixel (0..7); 0 past the sheet or for a
// negative tile.
float ChrPixel(sampler2D chr, vec2 size, float tile, vec2 p)
{
    if (tile < 0.0) return 0.0;
    float per = floor(size.x / 8.0);
    vec2 t = vec2(mod(tile, per), floor(tile / per)) * 8.0 + p;
    if (t.y >= size.y) return 0.0;
    return Byte(texture2D(chr, (t + 0.5) / size).r);
}

// The 16-bit entry of a map texture's cell as (low byte, high byte).
vec2 MapEntry(sampler2D map, vec2 size, vec2 cell)
{
    vec4 e = texture2D(map, (cell + 0.5) / size);
    return vec2(Byte(e.r), Byte(e.g));
}

// What an entry draws at pixel f (0..7) of its cell: x = the CGRAM index (0 where the tile
// is transparent), y = the priority bit. colours = 16 for 4bpp, 4 for 2bpp; shift is added to
// the tile number (a sheet's base, or minus its first tile).
vec2 EntryPixel(vec2 entry, sampler2D chr, vec2 chrSize, vec2 f, float colours, float shift)
{
    float hi = entry.y;
    float tile = entry.x + 256.0 * mod(hi, 4.0) + shift;
    if (mod(floor(hi / 64.0), 2.0) > 0.5) f.x = 7.0 - f.x;
    if (hi >= 128.0) f.y = 7.0 - f.y;
    float c = mod(ChrPixel(chr, chrSize, tile, f), colours);
    if (c < 0.5) return vec2(0.0);
    return vec2(mod(floor(hi / 4.0), 8.0) * colours + c, mod(floor(hi / 32.0), 2.0));
}

// A plane pixel p (whole pixels) of a map texture, wrapping at the map's size.
vec2 PlanePixel(sampler2D map, vec2 mapSize, sampler2D chr, vec2 chrSize, vec2 p, float colours, float shift)
{
    p = mod(floor(p), mapSize * 8.0);
    return EntryPixel(MapEntry(map, mapSize, floor(p / 8.0)), chr, chrSize, mod(p, 8.0), colours, shift);
}

// A CGRAM colour (256 entries) in 5-bit channels.
vec3 Cgram(sampler2D palette, float index)
{
    return floor(Byte(texture2D(palette, vec2((index + 0.5) / 256.0, 0.5)).rgb) / 8.0);
}

// The table entry of a 224x1 line table.
vec4 Line(sampler2D table, float line) { return texture2D(table, vec2((line + 0.5) / 224.0, 0.5)); }

// The OBJ rank of a sprite priority, among IntroPicture's: OBJ 3 0, BG1 high 2, BG2 high 4,
// OBJ 2 6, BG1 low 8, BG2 low 10, OBJ 1 12, Mode 7 13, OBJ 0 14, backdrop 16.
float ObjRank(float priority)
{
    return priority > 2.5 ? 0.0 : priority > 1.5 ? 6.0 : priority > 0.5 ? 12.0 : 14.0;
}

// The sprite layer's pixel (Sprites.mgfxo's output at the same place): x = CGRAM index, 0 for
// none; y = priority.
vec2 SpritePixel(sampler2D sprites, vec2 uv)
{
    vec4 s = texture2D(sprites, uv);
    return vec2(Byte(s.r), Byte(s.g));
}

// Colour maths on 5-bit channels: add or subtract, optionally halved, clamped to 0..31.
vec3 Maths(vec3 front, vec3 sub, bool subtract, bool halve)
{
    vec3 c = subtract ? max(front - sub, 0.0) : front + sub;
    if (halve) c = floor(c / 2.0);
    return min(c, 31.0);
}

// A 5-bit colour, expanded as StageRenderer.Bgr555 does, times the brightness (as
// IntroPicture's Out).
vec4 Output(vec3 c5, float brightness)
{
    vec3 c = c5 * 8.0 + floor(c5 / 4.0);
    return vec4(floor(c * brightness + 0.001) / 255.0, 1.0);
}

// A HUD plane colour (RGBA8, alpha 0 = none) over an output, on the plane's lines.
vec4 Hud(sampler2D hud, vec4 colour, float x, float line, float brightness)
{
    if (line >= 32.0) return colour;
    vec4 h = texture2D(hud, vec2((x + 0.5) / 256.0, (line + 0.5) / 32.0));
    return h.a > 0.5 ? vec4(floor(Byte(h.rgb) * brightness + 0.001) / 255.0, 1.0) : colour;
}
