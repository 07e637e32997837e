// Post: sharp bilinear, scanlines, shadow mask, bloom and colour grade over the game frame.
// SrcSize is the game's size (256x224), OutSize the area drawn into.

// Sharp bilinear: each source pixel stays flat, blended with its neighbour only across the
// last fraction of an output pixel at its edge.
vec2 Sharp(vec2 uv)
{
    vec2 p = uv * SrcSize;
    vec2 scale = max(floor(OutSize / SrcSize), vec2(1.0));
    vec2 texel = floor(p);
    vec2 centre = p - texel - 0.5;
    vec2 region = 0.5 - 0.5 / scale;
    vec2 f = (centre - clamp(centre, -region, region)) * scale + 0.5;
    return (texel + f) / SrcSize;
}

void main()
{
    vec2 uv = vTexCoord0.xy;
    if (UseSharp > 0.5) uv = Sharp(uv);
    vec3 c = texture2D(SourceTex, uv).rgb;
    if (UseBloom > 0.5)
    {
        // The bright part of the neighbourhood (two source pixels around), added back softly.
        vec3 sum = vec3(0.0);
        for (int i = -2; i <= 2; i++)
            for (int j = -2; j <= 2; j++)
                sum += texture2D(SourceTex, uv + vec2(float(i), float(j)) / SrcSize).rgb;
        c += 0.35 * max(sum / 25.0 - 0.45, 0.0);
    }
    if (UseScan > 0.5)
    {
        // Full at a source line's centre, 40% darker at its edges.
        float d = fract(vTexCoord0.y * SrcSize.y) - 0.5;
        c *= 1.0 - 1.6 * d * d;
    }
    if (UseMask > 0.5)
    {
        // Aperture-grille triads across the output columns.
        float m = mod(floor(gl_FragCoord.x), 3.0);
        c *= m < 0.5 ? vec3(1.0, 0.8, 0.8) : m < 1.5 ? vec3(0.8, 1.0, 0.8) : vec3(0.8, 0.8, 1.0);
    }
    if (UseGrade > 0.5)
    {
        // A little more saturation and contrast, a warm white.
        float luma = dot(c, vec3(0.299, 0.587, 0.114));
        c = mix(vec3(luma), c, 1.15);
        c = (c - 0.5) * 1.05 + 0.5;
        c *= vec3(1.03, 1.0, 0.96);
    }
    gl_FragColor = vec4(clamp(c, 0.0, 1.0), 1.0);
}
