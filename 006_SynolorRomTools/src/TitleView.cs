namespace Synolor.RomTools;

/// <summary>The title fly-in's data in bank $01 ($00:B618).</summary>
public static class TitleView
{
    /// <summary>The 32 sparkle bytes, one per value of random &amp; 31 (states 1 and 2: entry 32 + sparkle goes white).</summary>
    public const int SparklesAt = 0x8409;
}
