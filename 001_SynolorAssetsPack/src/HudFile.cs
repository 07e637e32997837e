/*
 * Records describe HUD layout: fixed row-and-column entries plus score, lives and icon settings.
 */
namespace Synolor.Assets.Pack;

public sealed record HudFile(string Note, string Chr, int Blank, List<HudEntry> Fixed,
    HudNumber Score, HudNumber HiScore, HudLives Lives, HudIcons Icons);

public sealed record HudEntry(int Row, int Column, int Entry);
