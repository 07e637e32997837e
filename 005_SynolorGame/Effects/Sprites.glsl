// Sprites: one OAM entry's pixel. The vertex colour carries the entry (R = tile & 15,
// G = tile >> 4 & 31, B = palette + 8 * priority + 32 * large), the texture coordinate
// times 16 the pixel inside the sprite (SpriteBatch has already applied the flips).
// Writes R = the CGRAM index (128 + 16 * palette + colour), G = the priority; colour 0 is
// discarded, so an earlier sprite's pixel stays under opaque blending.
void main()
{
    vec3 d = floor(vFrontColor.rgb * 255.0 + 0.5);
    float tile = d.r + 16.0 * d.g;
    float palette = mod(d.b, 8.0);
    float priority = mod(floor(d.b / 8.0), 4.0);
    vec2 p = floor(vTexCoord0.xy * 16.0);
    // A 16x16 sprite steps one tile right and one row down per 8 pixels; the column and row
    // nibbles wrap on their own and bit 8 (the name table) is kept.
    float column = mod(mod(tile, 16.0) + floor(p.x / 8.0), 16.0);
    float row = mod(mod(floor(tile / 16.0), 16.0) + floor(p.y / 8.0), 16.0) + 16.0 * floor(tile / 256.0);
    vec2 texel = vec2(column, row) * 8.0 + mod(p, 8.0);
    float colour = floor(texture2D(PageTex, (texel + 0.5) / vec2(128.0, 256.0)).r * 255.0 + 0.5);
    if (colour < 0.5) discard;
    gl_FragColor = vec4((128.0 + 16.0 * palette + colour) / 255.0, priority / 255.0, 0.0, 1.0);
}
