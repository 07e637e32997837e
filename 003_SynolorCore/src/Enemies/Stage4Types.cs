namespace Synolor.Core.Enemies;

using System.Collections.Generic;
using Synolor.Core.Objects;
using Synolor.Core.Stage;

/// <summary>
/// The flooded stage's own types: the tile writer $58, the splashes the
/// water asks for and the boss $7E. The shared side-view types come from
/// <see cref="Stage2Types"/>.
/// </summary>
public sealed class Stage4Types
{
	public const int TileWriter = 0x58;

	/// <summary>Where the tiles58 table starts in bank $1B.</summary>
	private const int Tiles58Address = 0xFC92;

	/// <summary>
	/// The three tables of list addresses ($FC92, $FDB8, $FDC2) a place picks by its set. Each
	/// holds five, the room between the second and the third.
	/// </summary>
	private static readonly int[] Sets58 = [0xFC92, 0xFDB8, 0xFDC2];
	private const int Lists58 = 5;

	/// <summary>Steps each of the writer's lists stays before the next is written.</summary>
	private const int Frame58 = 8;

	/// <summary>A splash lasts as long as the side view's small blast.</summary>
	private const int SplashSteps = 20;

	private readonly EnemySystem _e;
	private readonly IReadOnlyList<int> _tiles58, _places58;
	private ObjectRecord? _splash;

	/// <summary>
	/// Registers the tile writer's init and step and builds the boss, which
	/// registers its own.
	/// </summary>
	public Stage4Types(EnemySystem enemies, Stage4Water? water)
	{
		_e = enemies;
		_tiles58 = enemies.Data.Table("tiles58");
		_places58 = enemies.Data.Table("places58");
		_e.RegisterInit(TileWriter, Init58);
		_e.RegisterEnemy(TileWriter, Step58);
		Boss = new Stage4Boss(enemies, water);
	}

	public Stage4Boss Boss { get; }

	/// <summary>
	/// A splash at the ship's X on the water line: the side view's small
	/// blast. Only one is out at a time, so skimming the surface makes one
	/// every <see cref="SplashSteps"/> steps.
	/// </summary>
	public void MakeSplash(ushort x, int line)
	{
		if (_splash is { IsFree: false } last && last.Kind == _e.Explosion(EnemySystem.SmallExplosion)) return;
		int slot = _e.PoolB.Allocate();
		if (slot < 0) return;
		var s = _e.PoolB.Slots[slot];
		s.Kind = _e.Explosion(EnemySystem.SmallExplosion);
		s.Mode = 0;
		s.X = x;
		// The line is the surface's screen line, wrapped to the 256 lines a Y pixel holds.
		s.Y = (ushort)((line & 255) << 8);
		s.Vx = SplashSteps;
		_splash = s;
	}

	// ---- $58, the tile writer ----

	/// <summary>
	/// The argument's high byte picks a place from places58: the screen
	/// height of its tiles and the set of lists. The writer starts at the
	/// right edge, in the BG1 map column coming into view.
	/// </summary>
	private void Init58(ScriptRecord record)
	{
		int slot = _e.PoolB.Allocate();
		if (slot < 0) return;
		var r = _e.PoolB.Slots[slot];
		int place = record.Argument >> 8 & 255;
		int height = _places58[2 * place] & 255;
		r.Kind = (ushort)record.Type;
		r.Mode = 0;
		r.Size = 0;
		r.Hit = 0;
		r.X = 0x8000;
		r.Y = (ushort)(height << 8);
		r.Vx = r.Vy = 0;
		r.B = (ushort)Sets58[_places58[2 * place + 1]];
		r.C = 0;
		r.D = 0;
		// The 64 x 64 map: bit 10 takes the right 32 columns and bit 11 the lower 32 rows. Column
		// 40 on row 33 gives 0x0C28.
		int column = _e.ScrollPixels + 256 >> 3 & 63;
		int row = height + _e.ScrollPosition >> 3 & 63;
		r.E = (ushort)((row & 32) << 6 | (row & 31) << 5 | (column & 32) << 5 | column & 31);
	}

	/// <summary>
	/// Moves with the scenery and writes its set's lists in turn, one every
	/// <see cref="Frame58"/> steps, the first at once; freed off screen.
	/// </summary>
	private After Step58(int slot, ObjectRecord r)
	{
		_e.MoveWithScenery(r);
		if (EnemySystem.OffSideScreen(r)) return After.Free;
		if (r.D != 0)
		{
			r.D--;
			return After.Keep;
		}
		r.D = Frame58 - 1;
		Draw58(r.E, Word58(r.B + 2 * r.C));
		r.C = (ushort)((r.C + 1) % Lists58);
		return After.Keep;
	}

	private int Word58(int address) =>
		_tiles58[address - Tiles58Address] | _tiles58[address - Tiles58Address + 1] << 8;

	/// <summary>
	/// Writes one list into BG1's video memory: entry words, $00FE and a
	/// byte (the next row's start, from this row's), $00FF the end.
	/// </summary>
	private void Draw58(int address, int list)
	{
		int rowStart = address, current = address;
		while (true)
		{
			int word = Word58(list);
			list += 2;
			if (word == 0xFF) return;
			if (word == 0xFE)
			{
				rowStart = current = rowStart + _tiles58[list++ - Tiles58Address] & 0xFFF;
				continue;
			}
			_e.PictureWrites.Add((current & 0xFFF, (ushort)word));
			current++;
		}
	}
}
