namespace Synolor.Core.Enemies;

using System;
using System.Collections.Generic;
using System.Linq;
using Synolor.Core.Objects;
using Synolor.Core.Stage;

/// <summary>
/// The flooded stage's boss, started by the script like any other enemy
/// type. Its body is a picture in BG1's video memory (lists7E), moved by
/// BG1's vertical scroll: it rises out of the water below the cut line,
/// fights, and on its death sinks back with BG1's lines torn apart and its
/// colours fading (colours7E).
/// </summary>
public sealed class Stage4Boss
{
	public const int Type = 0x7E;

	private const int Rising = 0, Fighting = 1, Dying = 2;

	/// <summary>Where the lists7E table starts in bank $1A.</summary>
	private const int ListsAddress = 0xFB93;

	/// <summary>
	/// lists7E opens with 18 list addresses: picture 0 is the body as it
	/// rises, 1-16 its frames in the fight and 17, the last, what is left.
	/// </summary>
	private const int Pictures = 18, Wreck = Pictures - 1, Frames = 16;

	/// <summary>Steps each fight frame stays.</summary>
	private const int FrameSteps = 8;

	/// <summary>It rises one line a step from this far below its place.</summary>
	private const int RiseLines = WaterPicture.BossCutLine;

	/// <summary>Steps after a hit before the next hit is taken, as stage 5's boss.</summary>
	private const int FlashSteps = 10;

	/// <summary>
	/// colours7E is six rows of 16: the picture's own colours, the flash,
	/// and the four steps of the death fade.
	/// </summary>
	private const int Colours = 16, FlashRow = 1, FadeRow = 2;

	/// <summary>The death lasts 256 steps, a fade row every 64.</summary>
	private const int DyingSteps = 256;

	private readonly EnemySystem _e;
	private readonly Stage4Water? _water;
	private readonly IReadOnlyList<int> _lists, _colours;
	private int? _vertical;
	private int _rest, _palette, _flash;
	private int _left, _top, _right, _bottom;

	/// <summary>
	/// Registers the boss's init and step.
	/// </summary>
	public Stage4Boss(EnemySystem enemies, Stage4Water? water)
	{
		_e = enemies;
		_water = water;
		_lists = enemies.Data.Table("lists7E");
		_colours = enemies.Data.Table("colours7E");
		_e.RegisterInit(Type, Init);
		_e.RegisterEnemy(Type, Step);
	}

	/// <summary>Freezes the rank; run once the boss appears.</summary>
	public Action? HoldRank { get; set; }

	/// <summary>
	/// BG1's vertical scroll in the boss section. Until the boss appears it
	/// is the water's own, (Bg1V - 1) &amp; 1023.
	/// </summary>
	public int Bg1Vertical => _vertical ?? WaterVertical;

	private int WaterVertical => (_water?.Bg1V ?? 1) - 1 & 1023;

	/// <summary>From the death on: BG1 starts below the HUD, at line 24.</summary>
	public bool IsDying { get; private set; }

	/// <summary>While rising and sinking: BG1 ends at line 128, the water.</summary>
	public bool Bg1Cut { get; private set; }

	public bool DeathWaveOn { get; private set; }

	/// <summary>
	/// BG1's horizontal scroll on even lines and on odd lines while the
	/// death wave is on: the frozen scroll pushed apart one pixel more each
	/// way every eight steps.
	/// </summary>
	public (ushort Base, ushort Delta) DeathWave { get; private set; }

	/// <summary>
	/// Takes a PoolB slot for the body, sets the section mode, holds the
	/// rank and draws the first picture below the water.
	/// </summary>
	private void Init(ScriptRecord record)
	{
		int slot = _e.PoolB.Allocate();
		if (slot < 0) return;
		var r = _e.PoolB.Slots[slot];
		r.Kind = Type;
		r.Mode = 0;
		r.Size = 255;
		r.Hit = 0;
		r.Vx = r.Vy = 0;
		r.A = Rising;
		r.B = 0;
		r.C = 0;
		_e.SectionMode = Type;
		HoldRank?.Invoke();
		_rest = WaterVertical;
		_vertical = _rest - RiseLines & 1023;
		Bg1Cut = true;
		IsDying = false;
		DeathWaveOn = false;
		_flash = 0;
		var body = Cells(0).ToList();
		// The colours are those of the palette the picture's tiles use, bits 10-12 of an entry.
		_palette = (body[0].Entry >> 10 & 7) * Colours;
		_e.Palette.Load(_palette, Row(0));
		// The box around the picture in map pixels; bit 10 of an address takes the right 32
		// columns and bit 11 the lower 32 rows.
		var columns = body.Select(c => c.Address & 31 | c.Address >> 5 & 32).ToList();
		var rows = body.Select(c => c.Address >> 5 & 31 | c.Address >> 6 & 32).ToList();
		(_left, _right) = (columns.Min() * 8, columns.Max() * 8 + 8);
		(_top, _bottom) = (rows.Min() * 8, rows.Max() * 8 + 8);
		Draw(0);
		Follow(r);
	}

	private After Step(int slot, ObjectRecord r)
	{
		switch (r.A)
		{
			case Rising:
				_vertical = Bg1Vertical + 1 & 1023;
				Follow(r);
				if (_vertical == _rest)
				{
					r.A = Fighting;
					Bg1Cut = false;
				}
				return After.Keep;
			case Fighting:
				return Fight(r);
			default:
				return Sink(slot, r);
		}
	}

	/// <summary>
	/// Takes hits outside the flash, shows its frames in turn and shoots at
	/// the rank's rate.
	/// </summary>
	private After Fight(ObjectRecord r)
	{
		if (_flash != 0)
		{
			if (--_flash == 0) _e.Palette.Load(_palette, Row(0));
		}
		else if (r.Hit != 0)
		{
			if (EnemySystem.TakeDamage(r))
			{
				// Size and Mode 0 stop further hits.
				r.A = Dying;
				r.Mode = 0;
				r.Size = 0;
				r.B = 0;
				IsDying = true;
				DeathWaveOn = true;
				Bg1Cut = true;
				return After.Keep;
			}
			_e.Sounds.Add(9);
			_flash = FlashSteps;
			_e.Palette.Load(_palette, Row(FlashRow));
		}

		// The frames run 1 to 16 and back to 1, each for FrameSteps steps.
		if (r.B-- == 0)
		{
			r.B = FrameSteps - 1;
			r.C = (ushort)(r.C % Frames + 1);
			Draw(r.C);
		}
		Follow(r);
		r.Mode = (ushort)(Math.Min((_right - _left) >> 2, 127) | Math.Min((_bottom - _top) >> 1, 127) << 8);
		_e.MaybeFire(r);
		return After.Keep;
	}

	/// <summary>
	/// Sinks a line every other step with blasts on its body, tears BG1
	/// apart and fades; at the end it leaves the last picture, scores as
	/// its death entry says and starts the stage's end.
	/// </summary>
	private After Sink(int slot, ObjectRecord r)
	{
		int elapsed = ++r.B;
		int spread = elapsed >> 3;
		int scroll = _e.ScrollPixels;
		DeathWave = ((ushort)(scroll + spread & 1023), (ushort)(scroll - spread & 1023));
		if ((elapsed & 1) == 0) _vertical = Bg1Vertical - 1 & 1023;
		// Entering rows 2, 3, 4 and 5 at steps 1, 65, 129 and 193.
		if ((elapsed - 1 & 63) == 0) _e.Palette.Load(_palette, Row(FadeRow + ((elapsed - 1) >> 6)));
		Follow(r);
		if ((_e.Clock & 3) == 0) _e.FireOrBlast(r);
		if (elapsed < DyingSteps) return After.Keep;

		Draw(Wreck);
		DeathWaveOn = false;
		_e.Ship.StartStageEnd();
		// The death entry gives the score, the sound and the explosion the body turns into.
		After after = _e.Die(slot, r);
		return r.Kind == Type ? After.Free : after;
	}

	/// <summary>
	/// Puts the body's record at the middle of its picture on screen, X in
	/// half pixels as the side view's objects have it.
	/// </summary>
	private void Follow(ObjectRecord r)
	{
		int x = (_left + _right >> 1) - _e.ScrollPixels & 511;
		int y = (_top + _bottom >> 1) - (Bg1Vertical + 1) & 511;
		r.X = (ushort)(x << 7);
		r.Y = (ushort)((y & 255) << 8);
	}

	private IReadOnlyList<int> Row(int row) => _colours.Skip(row * Colours).Take(Colours).ToList();

	private int Word(int address) =>
		_lists[address - ListsAddress] | _lists[address - ListsAddress + 1] << 8;

	/// <summary>
	/// One picture's writes: a word with bit 15 starts a run at that video
	/// memory address, any other is the next entry, 0 ends.
	/// </summary>
	private IEnumerable<(int Address, ushort Entry)> Cells(int picture)
	{
		int at = Word(ListsAddress + 2 * picture);
		int address = 0;
		while (true)
		{
			int word = Word(at);
			at += 2;
			if (word == 0) yield break;
			if ((word & 0x8000) != 0) address = word & 0x7FFF;
			else yield return (address++, (ushort)word);
		}
	}

	private void Draw(int picture)
	{
		foreach (var cell in Cells(picture)) _e.PictureWrites.Add(cell);
	}
}
