using System;
using System.Collections.Generic;
using System.Linq;
using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Core.Enemies;

/// <summary>
/// The final boss $BA: its rocks fade in (entries 208-223), its core fights in BG1 (two core
/// pictures by the $0608 count, the pulse in entries 126-127), its third form rises with $0604
/// (entries 240-255) and fights pulsing, and its destruction waves BG1, flashes the screen,
/// leaves the wreck rows and ends the last stage.
/// </summary>
public sealed class Stage6Boss
{
    public const int Type = 186;
    private const int TilemapBase = 0xFDC8;
    private const int CoreFirst = 0xFDC8, CoreSecond = 0xFDEC, ThirdForm = 0xFE10, WreckRows = 0xFE60;
    private const int DestructionSteps = 0xC0, FlashSteps = 16;

    /// <summary>Its states, in record A.</summary>
    private const int Arriving = 0, Core = 1, Rising = 2, ThirdFormFight = 3, Destruction = 4;

    private readonly EnemySystem _e;
    private readonly Stage6Types _six;
    private readonly IReadOnlyList<int> _colours, _fade, _pulse, _tilemap;
    private int _count0608;
    private int _count060C;
    private ushort[]? _wave;
    private ushort[]? _flash;

    public Stage6Boss(EnemySystem enemies, Stage6Types six)
    {
        _e = enemies;
        _six = six;
        _colours = enemies.Data.Table("bossBAColours");
        _fade = enemies.Data.Table("bossBAFade");
        _pulse = enemies.Data.Table("bossBAPulse");
        _tilemap = enemies.Data.Table("bossBATilemap");
        _e.RegisterInit(Type, Init);
        _e.RegisterEnemy(Type, Step);
    }

    /// <summary>The main screen leaves out BG3's stars from the core's fight to the end; 0 is the
    /// stage's own.</summary>
    public BossScreenRegisters Screen { get; private set; }

    /// <summary>BG1's scroll by row (row 0, then 32 rows repeating) while it is destroyed.</summary>
    public IReadOnlyList<ushort>? Bg1Wave => _wave;

    /// <summary>224 lines' window edges (left in the low byte) of the flash, or null.</summary>
    public IEnumerable<ushort>? FlashWindow => _flash;

    public int FlashColour { get; private set; }

    private void Init(ScriptRecord record)
    {
        int slot = _e.PoolB.Allocate();
        if (slot < 0) return;
        var r = _e.PoolB.Slots[slot];
        r.Kind = Type;
        r.Mode = 0;
        r.Size = 255;
        r.Hit = 0;
        r.X = 0x6000;
        r.Y = 0x7000;
        r.Vx = r.Vy = 0;
        r.A = Arriving;
        r.B = 0;
        r.C = 0;
        r.D = 0;
        // E keeps the BG1 word its pictures start from.
        r.E = (ushort)_e.TilemapAddress(r.X, r.Y);
        _count0608 = _count060C = 0;
        _wave = null;
        _flash = null;
        FlashColour = 0;
        Screen = default;
    }

    private After Step(int slot, ObjectRecord r)
    {
        var palette = _e.Palette;
        _count060C = _count060C + 2 & 0xFF;
        switch (r.A)
        {
            case Arriving:
                // The rocks fade in by 4 a step.
                r.C = (ushort)Math.Min(255, r.C + 4);
                for (int i = 0; i < 16; i++) palette.Set(208 + i, PaletteBuffer.Scale(_colours[i], r.C));
                if (r.C == 255)
                {
                    r.A = Core;
                    r.Mode = 0x1818;
                    r.Size = (byte)_e.ScaleHitPoints(255);
                    Screen = new BossScreenRegisters(0x13, 0, 0);
                }
                break;
            case Core:
                // The core's two pictures at counts $C0 and $100, then the count starts again.
                if (++_count0608 == 0xC0) Draw(CoreFirst, 3, 6, r.E);
                else if (_count0608 == 0x100)
                {
                    Draw(CoreSecond, 3, 6, r.E);
                    _count0608 = 0;
                }
                int pulse = Stage6Types.Triangle(_count060C) << 1 & 0xFF;
                palette.Set(126, PaletteBuffer.Scale(_pulse[0], pulse));
                palette.Set(127, PaletteBuffer.Scale(_pulse[1], pulse));
                if (EnemySystem.TakeDamage(r))
                {
                    r.A = Rising;
                    r.Mode = 0;
                    _e.Explode(r, 6);
                    _six.Height0604 = 0;
                    break;
                }
                _e.MaybeFire(r);
                break;
            case Rising:
                _six.Height0604 = (ushort)Math.Min(255, _six.Height0604 + 2);
                for (int i = 0; i < 16; i++) palette.Set(240 + i, PaletteBuffer.Scale(_fade[i], _six.Height0604));
                if (_six.Height0604 == 255)
                {
                    r.A = ThirdFormFight;
                    Draw(ThirdForm, 4, 10, r.E);
                    r.Mode = 0x2020;
                    r.Size = (byte)_e.ScaleHitPoints(255);
                    r.Hit = 0;
                }
                break;
            case ThirdFormFight:
                int weight = 128 + Stage6Types.Triangle(_count060C);
                for (int i = 0; i < 16; i++) palette.Set(240 + i, PaletteBuffer.Scale(_fade[i], weight));
                if (EnemySystem.TakeDamage(r))
                {
                    r.A = Destruction;
                    r.Mode = 0;
                    r.C = DestructionSteps;
                    break;
                }
                _e.MaybeFire(r);
                break;
            case Destruction:
                r.C--;
                if ((r.C & 3) == 0) _e.FireOrBlast(r);
                Wave(r.C);
                int flashed = DestructionSteps - r.C;
                if (flashed < FlashSteps)
                {
                    _flash ??= Enumerable.Repeat((ushort)0xFF00, ColourWindow.Lines).ToArray();
                    int grey = 31 - 2 * flashed;
                    FlashColour = grey | grey << 5 | grey << 10;
                }
                else
                {
                    _flash = null;
                    FlashColour = 0;
                }
                if (r.C != 0) break;
                // The end: the wreck rows stay in BG1 and the last stage's end begins.
                _wave = null;
                Screen = default;
                Wreck(r.E);
                _e.Ship.StartLastStageEnd();
                return After.Free;
        }
        return After.Keep;
    }

    /// <summary>A block of tilemap words from the table, rows 32 words apart.</summary>
    private void Draw(int address, int rows, int columns, int destination)
    {
        int at = address - TilemapBase;
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++, at += 2)
                _six.Patch(destination + 32 * row + column & 0xFFFF, (ushort)(_tilemap[at] | _tilemap[at + 1] << 8));
    }

    /// <summary>The 96 wreck tile bytes: three whole rows from the boss's row.</summary>
    private void Wreck(int destination)
    {
        int row = destination & ~31;
        for (int i = 0; i < 96; i++)
            _six.Patch(row + 32 * (i >> 5) + (i & 31) & 0xFFFF, (ushort)_tilemap[WreckRows - TilemapBase + i]);
    }

    /// <summary>Each row's BG1 scroll swings about the stage's scroll, less as the destruction
    /// runs down.</summary>
    private void Wave(int left)
    {
        // A fresh array each step, so the one handed to the last view stays as it was.
        var wave = new ushort[33];
        int scroll = _e.Scroll?.Bg1.Position ?? 0;
        int amplitude = left >> 3;
        for (int row = 0; row < wave.Length; row++)
        {
            int sine = (short)_e.Tables.SineE129[row * 8 + left * 4 & 0xFF];
            wave[row] = (ushort)(scroll + (sine * amplitude >> 8));
        }
        _wave = wave;
    }
}
