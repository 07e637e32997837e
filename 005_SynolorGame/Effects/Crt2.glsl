// Crt2: the CRT picture with halation and phosphor persistence, one technique per define.
//   PERSIST: the new frame over the held one, which fades by Decay.
//   BRIGHT:  the bright part of the picture, read into a target 1/8 its size.
//   BLUR:    one direction of a separable blur, steps of BlurDir * TexelSize.
//   CRT2:    the picture (soft horizontally, scanlines at the SrcSize lines, a mask per output
//            column) plus HalTex * HalAmount; Heavy deepens both, Flicker (0/1, -1 = off)
//            alternates the brightness a little.

vec3 Source(vec2 uv) { return texture2D(SourceTex, uv).rgb; }

void main()
{
    vec2 uv = vTexCoord0.xy;
#if defined(PERSIST)
    vec3 held = texture2D(HalTex, uv).rgb * Decay;
    gl_FragColor = vec4(max(Source(uv), held), 1.0);
#elif defined(BRIGHT)
    // Four linear taps cover the 8x8 source block behind each output pixel.
    vec2 q = TexelSize * 0.25;
    vec3 c = (Source(uv + vec2(-q.x, -q.y)) + Source(uv + vec2(q.x, -q.y))
            + Source(uv + vec2(-q.x, q.y)) + Source(uv + vec2(q.x, q.y))) * 0.25;
    float luma = dot(c, vec3(0.299, 0.587, 0.114));
    gl_FragColor = vec4(c * smoothstep(0.35, 0.85, luma), 1.0);
#elif defined(BLUR)
    vec2 stride = BlurDir * TexelSize;
    vec3 c = Source(uv) * 0.2270270;
    c += (Source(uv + stride * 1.3846154) + Source(uv - stride * 1.3846154)) * 0.3162162;
    c += (Source(uv + stride * 3.2307692) + Source(uv - stride * 3.2307692)) * 0.0702703;
    gl_FragColor = vec4(c, 1.0);
#else
    // Horizontal softness of the beam: a third of a source pixel either side.
    float dx = 0.33 / SrcSize.x;
    vec3 c = Source(uv) * 0.5 + (Source(uv - vec2(dx, 0.0)) + Source(uv + vec2(dx, 0.0))) * 0.25;
    float d = fract(uv.y * SrcSize.y) - 0.5;
    float depth = Heavy > 0.5 ? 2.4 : 1.4;
    c *= 1.0 - depth * d * d;
    float m = mod(floor(gl_FragCoord.x), 3.0);
    float low = Heavy > 0.5 ? 0.75 : 0.85;
    c *= m < 0.5 ? vec3(1.0, low, low) : m < 1.5 ? vec3(low, 1.0, low) : vec3(low, low, 1.0);
    // Brightness given back for what the scanlines and mask take.
    c *= Heavy > 0.5 ? 1.3 : 1.2;
    c += texture2D(HalTex, uv).rgb * HalAmount;
    if (Flicker >= 0.0) c *= 1.0 - 0.02 * Flicker;
    gl_FragColor = vec4(clamp(c, 0.0, 1.0), 1.0);
#endif
}
