namespace Synolor.Core.Enemies;

using System;
using System.Collections.Generic;

public sealed class Stage2Types
{
	private readonly EnemySystem _e;
	private readonly IReadOnlyList<int> _children83;
	private readonly IReadOnlyList<int> _frames17;
	private readonly IReadOnlyList<int> _turns7B, _blocksA5, _beam81, _frames0F;
	private const int BlocksA5Address = 61237;
	private int _countA5;
	private readonly IReadOnlyList<int> _arm85, _moves7C;
	private const int Frames0FAddress = 61209;
	private int _lastA5 = 5560;
	private readonly Objects.ObjectRecord _end81 = new();

	public Stage2Types(EnemySystem enemies, bool sharedOnly = false)
	{
		_e = enemies;
		if (sharedOnly)
		{
			_e.RegisterBullet(1, Step01);
			_e.RegisterBullet(58, Step3A);
			_e.RegisterEnemy(69, Step45);
			_e.RegisterEnemy(187, StepBB);
			// Only the four shared routines are registered, none of which reads a table, so the
			// empty arrays just keep the fields non-null.
			_children83 = _turns7B = _blocksA5 = _beam81 = _frames0F = _arm85 = _moves7C = Array.Empty<int>();
			_frames17 = _children83;
			Boss = new Stage2Boss(enemies);
			return;
		}
		_e.RegisterInit(131, Init83);
		_e.RegisterEnemy(131, Step83);
		_e.RegisterEnemy(54, Step36);
		_e.RegisterInit(125, Init7D);
		_e.RegisterEnemy(125, Step7D);
		_e.RegisterEnemy(187, StepBB);
		_e.RegisterInit(134, Init86);
		_e.RegisterEnemy(134, Step86);
		_e.RegisterInit(122, Init7A);
		_e.RegisterEnemy(122, Step7A);
		_e.RegisterInit(23, Init17);
		_e.RegisterEnemy(23, Step17);
		_frames17 = enemies.Data.Table("frames17");

		_e.RegisterBullet(1, Step01);
		_e.RegisterBullet(12, Step0C);
		_e.RegisterBullet(15, Step0F);
		_e.RegisterBullet(58, Step3A);
		_frames0F = enemies.Data.Table("frames0F");

		_children83 = enemies.Data.Table("children83");
		_e.RegisterInit(123, Init7B);
		_e.RegisterEnemy(123, Step7B);
		_turns7B = enemies.Data.Table("turns7B");

		_e.RegisterInit(165, InitA5);
		_e.RegisterEnemy(165, StepA5);
		_blocksA5 = enemies.Data.Table("blocksA5");

		_e.RegisterInit(129, Init81);
		_e.RegisterEnemy(129, Step81);
		_beam81 = enemies.Data.Table("beam81");

		_e.RegisterInit(133, Init85);
		_e.RegisterEnemy(133, Step85);
		_arm85 = enemies.Data.Table("arm85");

		_e.RegisterInit(121, Init79);
		_e.RegisterEnemy(121, Step79);

		_e.RegisterInit(39, Init27);
		_e.RegisterEnemy(39, Step27);

		_e.RegisterInit(124, Init7C);
		_e.RegisterEnemy(124, Step7C);
		_moves7C = enemies.Data.Table("moves7C");

		_e.RegisterEnemy(69, Step45);
		_e.RegisterInit(163, InitA3);
		_e.RegisterEnemy(163, StepA3);
		_e.RegisterInit(117, Init75);
		_e.RegisterEnemy(117, Step75);

		Boss = new Stage2Boss(enemies);
	}
	public Stage2Boss Boss { get; }
	private Objects.SpriteList? Sprites => _e.Sprites;

	// Column 83: the column itself and the Kind-$36 leaves it releases.
	private void Init83(Stage.ScriptRecord record)
	{
		// Bit 15 selects the flying variant. Bit 14 then starts it at Y 0xE000 rising; otherwise
		// it falls at 320.
		bool flying = ((record.Argument & 0x8000) != 0);
		int slot = _e.CreateOfKind(flying ? 14 : 4, record);
		if (slot < 0) return;
		var r = _e.PoolB.Slots[slot];
		if (flying)
		{
			if ((record.Argument & 0x4000) != 0)
			{
				r.Y = 0xE000;
				r.Vy = 0xFF80;
			}
			else
			{
				r.Vy = 320;
			}
			r.Vx = 16;
		}
		// Bits 8-9 plus one give 1..4 children; argument 0x0300 gives 4. D keeps the starting
		// count, which leaves copy and Blow36 tests.
		r.C = r.D = (ushort)(((record.Argument >> 8) & 3) + 1);
		r.A = 0;
	}

	private After Step83(int slot, Objects.ObjectRecord r)
	{
		// Hit is read before TakeDamage runs, so a hit that doesn't kill still plays sound 3.
		bool wasHit = r.Hit != 0;
		if (EnemySystem.TakeDamage(r)) return Die83(slot, r);
		if (wasHit) _e.Sounds.Add(3);
		_e.MoveWithVelocity(r, 1);
		if (r.Y >= 0xF000 || r.X >= 0x9000) return After.Free;
		if (Ease83(r))
		{
			// Once in place, fire a leaf every eight frames while children remain.
			r.Vx += 3;
			if ((short)r.Vx >= 0 && r.C != 0 && (_e.Clock & 7) == 0)
			{
				int leaf = Spawn36(r);
				if (leaf >= 0)
				{
					var lr = _e.PoolB.Slots[leaf];
					lr.Mode = 0x080A;
					lr.Size = 2;
					lr.Hit = 0;
					lr.B = 0;
					_e.Sounds.Add(54);
				}
				r.Vy = 0;
			}
		}
		Sprites?.DrawFlatAll(0xA34F, r.X, r.Y >> 8);
		// The children behind it, one per word of the child list, each placed by its offset word.
		if (r.C != 0)
		{
			for (int i = r.C; i > 0; i--)
			{
				// Index 0 of the child list is the leaf Mode, so offsets run from 1 to C.
				int ch = _children83[i];
				// Adds the offset's low byte to X's pixel byte, wrapping within 256 and keeping
				// the fraction; X 0xF820 with offset 0x10 gives 0x0820.
				ushort cx = (ushort)(((((r.X >> 8) + (ch & 0xFF)) & 0xFF) << 8) | (r.X & 255));
				Sprites?.DrawFlatAll(0xA363, cx, ((r.Y >> 8) + (ch >> 8)) & 255);
			}
			_e.Scratch9A = 0;
		}
		return After.Keep;
	}

	// The spring: Vy<0 meant "rising", positive "falling"; the column eases to a stop between
	// $6000 and $8000.
	private static bool Ease83(Objects.ObjectRecord r)
	{
		if (r.Vy == 0) return true;
		if ((short)r.Vy < 0)
		{
			if (r.Y >= 0x8000) return false;
			// A rising Vy of 0xFF80 needs 32 steps of 4 to reach zero.
			r.Vy += 4;
			return (short)r.Vy >= 0;
		}
		if (r.Y < 0x6000) return false;
		// A falling Vy of 320 needs 80 steps once Y reaches 0x6000.
		r.Vy -= 4;
		return (short)r.Vy < 0;
	}

	// Shed the children, then the column dies.
	private After Die83(int slot, Objects.ObjectRecord r)
	{
		while (r.C != 0)
		{
			int child = Spawn36(r);
			// Stop on a full pool, since C would not drop.
			if (child < 0) break;
			// 32 replaces the chain index Spawn36 stored in B.
			_e.PoolB.Slots[child].B = 32;
		}
		return _e.Die(slot, r);
	}

	// Allocate a Kind-$36 leaf and seed it from the column's chain word C.
	private int Spawn36(Objects.ObjectRecord parent)
	{
		int d = _e.PoolB.Allocate();
		if (d < 0) return -1;
		var t = _e.PoolB.Slots[d];
		int word = _children83[parent.C];
		EnemySystem.PlaceAt(t, parent, word);
		t.Kind = 54;
		t.Mode = (ushort)_children83[0];  // the leaf's movement routine
		t.A = 0xFFFF;
		t.B = parent.C;
		// C drops after each leaf, so the leaf leaves the drawn chain and Die83's loop ends.
		parent.C--;
		t.D = parent.D;
		t.Vx = parent.Vx;
		int yb = (word << 1) & 0xFFFF;
		int sx = (word & 0x8000) != 0 ? 0xFF00 : 0;
		// Vy is bits 7-14 of the offset word, with bit 15 filling the high byte as a sign, then
		// doubled; 0x4000 gives 0x0100.
		t.Vy = (ushort)(((sx | (yb >> 8)) << 1));
		return d;
	}

	// Routine $36: a leaf. Mode 0 counts down to a small blast; otherwise it drifts back and
	// shows its growing frames from frame 16 on.
	private After Step36(int slot, Objects.ObjectRecord r)
	{
		if (r.Mode == 0)
		{
			// Pre-decrement: a B of 1 blasts on the first frame.
			if (--r.B == 0) return SmallBlast(r);
		}
		else
		{
			r.Vx -= 8;
		}
		if (EnemySystem.TakeDamage(r)) return Blow36(slot, r);
		_e.MoveWithVelocity(r, 1);
		if (EnemySystem.OffSideScreen(r)) return After.Free;
		if (_e.SideGroundAt(r)) return Blow36(slot, r);
		Sprites?.DrawFlatAll(0xA363, r.X, r.Y >> 8);
		if (r.Mode != 0)
		{
			r.B++;
			if (r.B >= 16)
				Sprites?.DrawFlatAll(r.B < 28 ? 0xA353 + (r.B & 12) : 0xA35B + (r.B & 4),
					r.X, r.Y >> 8);
		}
		return After.Keep;
	}

	/// <summary>
	/// D is the column's starting child count; three or more gives a small blast, fewer a
	/// shockwave.
	/// </summary>
	private After Blow36(int slot, Objects.ObjectRecord r) => r.D >= 3
		? SmallBlast(r)
		: _e.BecomeShockwave(slot, r, 32);

	// Bomb spider (Kind $7D): scrambles on, jumps, unwinds, fires while rising, then scuttles off.
	private void Init7D(Stage.ScriptRecord record)
	{
		int slot = _e.PoolB.Allocate();
		if (slot < 0) return;
		var r = _e.PoolB.Slots[slot];
		r.Kind = (ushort)record.Type;
		r.X = 0x8800;
		r.Y = (ushort)((record.Argument & 0xFF) << 8);
		r.Mode = 0x0C06;
		r.Size = (byte)_e.ScaleHitPoints(2);
		r.Hit = 0;
		// A random leftward speed of 256..511.
		r.Vx = (ushort)-((_e.Rng.Next() & 255) + 256);
		r.Vy = 0;
		r.A = 0;
	}

	private After Step7D(int slot, Objects.ObjectRecord r)
	{
		_e.MoveWithVelocity(r, 0);
		if (EnemySystem.OffSideScreen(r)) return After.Free;
		if (EnemySystem.TakeDamage(r)) return _e.Die(slot, r);
		int pattern;
		switch (r.A)
		{
		case 0:  // scramble on
			r.Vx += 8;
			pattern = 41715;
			// From Vx 0xFF00 this takes 29 frames of +8.
			if (r.Vx >= 0xFFE8)
			{
				r.A++;  // jump
				r.B = 0;
				r.Vy = 64;
			}
			break;
		case 1:  // unwind
			r.B++; pattern = 41719 + ((r.B >> 1) & 12);
			// (B >> 1) & 12 first reaches 12 at B 24, so the unwind lasts 24 frames.
			if (pattern == 41731) { r.A++; r.B = 16; }
			break;
		case 2:  // hang still while crouched
			pattern = 41731;
			if (--r.B == 0) { r.A++; r.B = 0; _e.Sounds.Add(30); }
			break;
		case 3:  // rocket up, firing every fourth frame
			r.B++; pattern = 41735 + (r.B & 12);
			// The pattern ends at B 12. Shots go at B 4 and 8, and on that last frame too, since B
			// becomes 16 before the fire test.
			if (pattern == 41747) { pattern = 41731; r.A++; r.B = 16; r.Vx = 64; }
			if ((r.B & 3) == 0) Fire7D(r);
			break;
		case 4:  // beetle on the ground
			pattern = 41731;
			if (--r.B == 0) { r.A++; r.B = 0; }
			break;
		case 5:  // unwind
			r.B++; pattern = 41747 + ((r.B >> 1) & 12);
			if (pattern == 41759) { r.A++; r.B = 16; r.Vy = 0; }
			break;
		default:  // scuttle off
			r.Vx += 16; pattern = 41759;
			break;
		}
		Sprites?.DrawFlatAll(pattern, r.X, r.Y >> 8);
		return After.Keep;
	}

	// A Kind-$0C shot heading left from the spider's position.
	private void Fire7D(Objects.ObjectRecord r)
	{
		int slot = _e.PoolA.Allocate();
		if (slot < 0) return;
		var b = _e.PoolA.Slots[slot];
		b.Kind = 12;
		b.Mode = 1;
		b.Size = 1;
		b.Hit = 0;
		b.X = r.X;
		b.Y = r.Y;
		b.Vx = 65024;  // X -100h: heading left
		b.Vy = 0;
	}

	// A short-lived animated piece riding with the scenery; Vx counts its frames down.
	private After StepBB(int slot, Objects.ObjectRecord r)
	{
		_e.MoveWithScenery(r);
		if (!EnemySystem.OffSideScreen(r) && --r.Vx != 0)
		{
			Sprites?.DrawFlatAll(0x8CC9 + ((r.Vx & 3) << 2), r.X, r.Y >> 8);
			return After.Keep;
		}
		return After.Free;
	}

	// A formation flyer: moves to seeded points, then steers toward the ship.
	private void Init86(Stage.ScriptRecord record)
	{
		int slot = _e.CreateOfKind(11, record);
		if (slot < 0) return;
		var r = _e.PoolB.Slots[slot];
		// A packs the argument's high byte with the low byte of the following trigger word.
		r.A = (ushort)(((record.Argument >> 8) & 0xFF) | ((_e.Script.FollowingTriggerWord & 0xFF) << 8));
		r.B = 192;
		r.C = 1;
		r.Vx = 0xFF80;
		r.Vy = 0;
	}

	private After Step86(int slot, Objects.ObjectRecord r)
	{
		if (EnemySystem.TakeDamage(r)) return _e.Die(slot, r);
		if (r.Mode == 0)
		{  // in formation, head first
			int vx = r.Vx, vy = r.Vy;
			r.D += (ushort)vx; r.E += (ushort)vy;
			if (--r.C == 0)
			{
				r.Mode = 0x140A;
				r.C = 32;
				vx = vy = 0;
			}
			else
			{
				int i = _e.Clock | 8;
				// Bit 3 is forced on, so the loop stops after at most four doublings. An odd Clock
				// doubles once, Clock 4 gives x8 and Clock 0 gives x16.
				while (true) { vx <<= 1; vy <<= 1; if ((i & 1) != 0) break; i >>= 1; }
			}
			// X/Y trails the leading point D/E by that jittered amount.
			r.X = (ushort)(r.D - vx); r.Y = (ushort)(r.E - vy);
			Sprites?.DrawFlatAll(0xA32B + (_e.Clock & 4), r.D, r.E >> 8);
		}
		else
		{
			_e.MoveWithScenery(r);
			if (r.Y >= 0xF000 || r.X >= 0x9000) return After.Free;
			_e.MaybeFire(r);
			if (--r.C == 0)
			{  // next formation seed, turning at most 64 toward the ship
				// The sbyte cast wraps the heading difference to -128..127, so the turn takes the
				// short way. Only B's low byte is the heading.
				int d2 = (sbyte)(_e.Angle(r.X >> 8, r.Y >> 8, 0x40, 0x70) - r.B);
				d2 = Math.Clamp(d2, -64, 64);
				r.B = (ushort)((r.B & 0xFF00) | ((r.B + d2) & 0xFF));
				var (a1, a2) = _e.Tables.VelocityBBAE(r.B & 0xFF);
				r.Vx = (ushort)(a1 << 1); r.Vy = (ushort)(a2 << 1);
				r.Mode = 0;
				r.C = 32;
				// D/E start eight velocity steps ahead of X/Y.
				r.D = (ushort)((r.Vx << 3) + r.X); r.E = (ushort)((r.Vy << 3) + r.Y);
			}
		}
		Sprites?.DrawFlatAll(0xA32B + (_e.Clock & 4), r.X, r.Y >> 8);
		return After.Keep;
	}

	// Head robot: waits, slides, waits, slides back, then starts over.
	private void Init7A(Stage.ScriptRecord record)
	{
		int slot = _e.PoolB.Allocate();
		if (slot < 0) return;
		var r = _e.PoolB.Slots[slot];
		r.Kind = (ushort)record.Type;
		r.X = 0x8800;
		r.Y = (ushort)((record.Argument & 0xFF) << 8);
		r.Size = 1;
		r.Hit = 0;
		r.C = (ushort)(record.Argument & 1);
		r.D = (ushort)((record.Argument >> 8) & 3);
		r.A = 0;
		// Twice the argument's high byte: the frames before the first slide.
		r.B = (ushort)((((record.Argument >> 8) & 0xFF) << 1));
		r.Mode = r.D switch { 0 => 0x2406, 1 => 0x1606, _ => 0x1C06 };
	}

	private After Step7A(int slot, Objects.ObjectRecord r)
	{
		_e.MoveWithScenery(r);
		if (EnemySystem.OffSideScreen(r)) return After.Free;
		switch (r.A)
		{
		// Slides happen only on even B, 61 of the 124 frames; 61 x 0x80 = 0x1E80 out, and phase 2
		// moves the same amount back. For the flip variant the two phases' toggles cancel.
		case 1:
			if (--r.B == 0) Next7A(r);
			else if ((r.B & 1) == 0) Slide7A(r, r.C != 0 ? 0x80 : 0xFF80);
			break;
		case 2:
			if (--r.B == 0) { r.A = 0; r.B = 0xFFFF; _e.Sounds.Add(31); }
			else if ((r.B & 1) == 0) Slide7A(r, r.C == 0 ? 0x80 : 0xFF80);
			break;
		default:
			if (--r.B == 0) Next7A(r);
			break;
		}
		int pattern = (r.D == 0 ? 0xA223 : 0xA323) + ((r.C ^ 1) << 2);
		Sprites?.DrawFlatAll(pattern, r.X, r.Y >> 8);
		return After.Keep;
	}

	private void Next7A(Objects.ObjectRecord r) { r.A++; r.B = 124; _e.Sounds.Add(23); }

	// The slide's flavours: flip, half speed, or ordinary.
	private static void Slide7A(Objects.ObjectRecord r, int dy)
	{
		if (r.D == 1) { r.Y ^= 0x100; return; }
		// The arithmetic shift keeps the sign, so 0xFF80 becomes -64.
		if (r.D != 0) dy = ((short)dy) >> 1;
		r.Y = (ushort)(r.Y + dy);
	}

	// Panel turret (Kind $17): rides a panel record when C links one, else the scenery.
	private void Init17(Stage.ScriptRecord record)
	{
		int slot = _e.PoolB.Allocate();
		if (slot < 0) return;
		var r = _e.PoolB.Slots[slot];
		r.Kind = (ushort)record.Type;
		r.X = 0x8800;
		r.Y = (ushort)((record.Argument & 0xFF) << 8);
		r.Mode = 0x0C06;
		r.Size = (byte)_e.ScaleHitPoints(4);
		r.Hit = 0;
		r.A = (ushort)((record.Argument >> 8) & 1);  // above / below the panel
		r.B = 0;
		r.C = 0;
	}

	// The frame is picked from the angle to the ship.
	private After Step17(int slot, Objects.ObjectRecord r)
	{
		bool ridePanel = r.C != 0;
		if (ridePanel)
		{
			// C holds a raw record address; subtracting the pool start and dividing by 24 gives
			// the slot. Init17 leaves C zero. The Kind-23 parts made in InitA5 set it to their
			// band's address, with Vx and Vy as the offset.
			var panel = _e.PoolB.Slots[(r.C - _e.PoolB.FirstAddress) / 24];
			r.Y = (ushort)(panel.Y + r.Vy);
			r.X = (ushort)(panel.X + r.Vx);
			if (r.X >= 0xE000) return After.Free;
		}
		else
		{
			_e.MoveWithScenery(r);
			if (EnemySystem.OffSideScreen(r)) return After.Free;
		}
		bool wasHit = r.Hit != 0;
		if (EnemySystem.TakeDamage(r)) return _e.Die(slot, r);
		if (wasHit) _e.Sounds.Add(3);
		_e.MaybeFire(r);
		// + binds tighter than &, so the angle is rounded to the nearest of 16 sectors. For
		// example, 0x37 + 8 = 0x3F, which gives index 3.
		int frame = _frames17[(_e.AngleToShipSide(r) + 8 & 0xF0) >> 4];
		Sprites?.DrawFirstFlat((r.A != 0 ? 0xA2A3 : 0xA2C7) + (frame << 2), r.X, r.Y);
		if (r.C != 0) Sprites?.LowerLastPriority();
		return After.Keep;
	}

	// Baby serpent (Kind $7B): walks the floor or ceiling, waits, rocks, turns toward the ship,
	// hops when a player shot comes close, or falls when dropped.
	private bool ShotNear7B(Objects.ObjectRecord r)
	{
		var players = _e.Players;
		if (players == null) return false;
		int sx = ((r.X >> 8) - 0x20) & 0xFF, sy = (r.Y >> 8) - 10;
		int high = sy >= 0 ? 1 : 0;
		sy &= 255;
		// Even frames test player shot slots 24-27 and odd frames slots 0-3.
		int first = (_e.Clock & 1) == 0 ? 24 : 0;
		for (int i = 0; i < 4; i++)
		{
			var bullet = players.Slots[first + i];
			// Byte wrap makes each test a window: shot X within 32 pixels from 0x20 left of the
			// serpent, Y within 20 from 10 above.
			if ((bullet.Mode & 255) != 0 && (((bullet.X >> 8) - sx - (1 - high)) & 255) < 32
				&& (((bullet.Y >> 8) - sy - 1) & 255) < 20) return true;
			high = 0;
		}
		return false;
	}

	private void Init7B(Stage.ScriptRecord record)
	{
		int slot = _e.PoolB.Allocate();
		if (slot < 0) return;
		var r = _e.PoolB.Slots[slot];
		r.Kind = (ushort)record.Type;
		r.Mode = 0x0C06;
		r.Size = (byte)_e.ScaleHitPoints(2);
		r.Hit = 0;
		r.D = (ushort)record.Argument;  // bit 0 = started at the right, bit 1 = on the ceiling
		bool right = (record.Argument & 1) != 0;
		r.X = right ? (ushort)0xF800 : (ushort)0x8800;
		r.Vx = right ? (ushort)0x00C0 : (ushort)0xFF40;
		r.Y = (record.Argument & 2) != 0 ? (ushort)0x1D00 : (ushort)0xC100;
		r.Vy = 0;
		r.A = 0;
		r.B = (ushort)((_e.Rng.Next() & 63) + 32);  // frames idle
	}

	private After Step7B(int slot, Objects.ObjectRecord r)
	{
		if (EnemySystem.OffSideScreen(r)) return After.Free;
		if (EnemySystem.TakeDamage(r)) return _e.Die(slot, r);
		// Any player shot close by flips the serpent to routine 4: the hop.
		if (r.A is not 4 and not 5 && ShotNear7B(r))
		{
			// A 4 and 5 are left alone so a hop isn't restarted and a fall isn't cut short. C 33
			// gives a 32-frame hop.
			r.A = 4;
			r.C = 33;
		}
		bool ceiling = (r.D & 2) != 0;
		switch (r.A)
		{
		case 0:
			return Walk7B(r, ceiling);
		case 1:  // wait: drift and rock
			_e.MoveWithScenery(r);
			r.B = (ushort)(r.B + r.C);
			// (B + 64) & 127 is zero at headings 64 and 192, the ends of the rock.
			if (((r.B + 64) & 127) == 0) { r.C = (ushort)-r.C; r.A++; }
			break;
		case 2:  // rock until the heading meets the direction of the ship
			_e.MoveWithScenery(r);
			// Compared with the low two bits dropped, so within a step of four.
			if ((r.B & 252) == (_e.AngleToShipSide(r) & 252)) { r.A++; r.C = 16; }
			else
			{
				r.B += r.C;
				if (((r.B + 64) & 127) == 0) { r.A = 0; r.B = (ushort)((_e.Rng.Next() & 63) + 32); }
			}
			break;
		case 3:  // aim, shooting at frame 8
			_e.MoveWithScenery(r);
			if (--r.C == 0)
			{  // mirror the heading and rock again in a random direction
				// Reflects the heading about 64; B 80 becomes 48.
				r.B = (ushort)((((r.B + 64) ^ 255) + 1) - 64);
				r.C = (_e.Rng.Next() & 1) != 0 ? (ushort)4 : (ushort)0xFFFC;
				r.A--;
			}
			else if (r.C == 8) _e.Fire(r, 0);
			break;
		case 5:  // falls until it lands or sinks past F000
			return Fall7B(r);
		default:  // hop
			return Jump7B(r, ceiling);
		}
		int ang = (byte)(r.B + 64);
		// The heading folds to 0..128, and /26 picks one of five frames.
		if ((ang & 128) != 0) ang = -ang & 255;
		Sprites?.DrawFirstFlat((ceiling ? 0xA26F : 0xA23B) + ((ang / 26) << 2), r.X, r.Y);
		return After.Keep;
	}

	// Walking: turns at walls and at the edge of the ground ahead.
	private After Walk7B(Objects.ObjectRecord r, bool ceiling)
	{
		int i = 0;
		if (--r.B == 0)
		{
			r.A++;
			i = r.D >> 15;
			int pair = (r.D << 1) & 0xFFFF;
			// B and C come from the pair at index D*2; past the table both are 0.
			r.B = (ushort)(pair < _turns7B.Count ? _turns7B[pair] : 0);      // duration
			r.C = (ushort)(pair < _turns7B.Count ? _turns7B[pair + 1] : 0);  // velocity
		}
		_e.MoveWithVelocity(r, i);
		// Y stays on a whole pixel while walking.
		r.Y &= 0xFF00;
		// 8 and 0xF8 test both sides; 0xF8 as a byte is -8.
		if (_e.GroundBeside(r, 8) || _e.GroundBeside(r, 0xF8) || !_e.GroundAhead(r, ceiling ? 0xF8 : 8))
			r.Vx = (ushort)-r.Vx;
		r.E++;
		Sprites?.DrawFirstFlat((ceiling ? 0xA283 : 0xA24F) + (r.E & 12) + ((r.D & 1) << 4), r.X, r.Y);
		return After.Keep;
	}

	// A quadratic hop; when C runs out the serpent walks again.
	private After Jump7B(Objects.ObjectRecord r, bool ceiling)
	{
		if (--r.C == 0) { r.A = 0; r.B = (ushort)((_e.Rng.Next() & 63) + 16); }
		// C - 16 runs from +16 down to -15 over the hop, so the vertical step changes sign
		// halfway. On the floor the sign is flipped.
		int a = (r.C - 16) & 0xFFFF;
		if (!ceiling) a = -a & 0xFFFF;
		int n = (a >> 10) & 1;
		int y = r.Y + ((a << 6) & 0xFFFF) + n;
		y = (y & 0xFFFF) + r.Vy + (y >> 16);
		r.Y = (ushort)y;
		int x = r.X + _e.Offsets.ShiftX + (y >> 16);
		r.X = (ushort)((x & 0xFFFF) - 32 - (1 - (x >> 16)));
		r.E++;
		Sprites?.DrawFirstFlat((ceiling ? 0xA283 : 0xA24F) + ((r.E & 6) << 1) + ((r.D & 1) << 4), r.X, r.Y);
		return After.Keep;
	}

	// Falling: drops until it is off the bottom; a floor under it turns it back into plain crawling.
	private After Fall7B(Objects.ObjectRecord r)
	{
		int x = r.X + _e.Offsets.ShiftX + 1;
		r.X = (ushort)x;
		// One pixel down per frame.
		r.Y = (ushort)(r.Y + 0x100 + (x >> 16));
		if (r.Y >= 0xF000) return After.Free;
		if (_e.GroundAhead(r, 7)) r.A = 0;
		r.E++;
		Sprites?.DrawFirstFlat(0xA24F + (r.E & 12), r.X, r.Y);
		return After.Keep;
	}

	// A band (Kind $A5) with its parts; the "floater" variant (argument bit 15) hangs relative
	// to the previously placed band and moves in step with it.
	private void InitA5(Stage.ScriptRecord record)
	{
		int head = _e.CreateOfKind(3, record);
		if (head < 0) return;
		var r = _e.PoolB.Slots[head];
		r.X = 0xB000;
		r.Vx = 0;
		r.A = 0;
		int placement = (record.Argument >> 8) & 0xFF;
		if ((placement & 128) != 0)
		{
			var prev = Record(_lastA5);
			r.Y = (ushort)((record.Type | ((record.Argument & 255) << 8)) + prev.Y);
			r.Vy = prev.Vy;
			r.A = 0xFFFF;
		}
		// The count wraps after 255 and fills A's low byte, so StepA5's ((A ^ Clock) & 7) test
		// crushes neighbouring bands on different frames.
		_countA5 = (_countA5 + 1) & 255;
		r.A = (ushort)((r.A & 0xFF00) | _countA5);
		// Each placement is four words: a Vy used only when non-zero, the Mode, the address of a
		// zero-terminated part list, and the Vx.
		int entry = (placement & 127) * 4;
		if (_blocksA5[entry] != 0) r.Vy = (ushort)_blocksA5[entry];
		r.Vx = (ushort)_blocksA5[entry + 3];
		r.Mode = (ushort)_blocksA5[entry + 1];
		// The Mode's low byte with its low two bits cleared, halved; a width of 0x22 gives E =
		// 0x10.
		r.E = (ushort)((r.Mode & 0xFC) >> 1);
		// This is set before the parts are made, so they and any later floater refer to this band.
		_lastA5 = _e.PoolB.AddressOf(head);
		// The list is stored as an address; subtracting BlocksA5Address and halving gives a word
		// index.
		for (int i = (_blocksA5[entry + 2] - BlocksA5Address) / 2; _blocksA5[i] != 0; i++)
		{
			int part = _e.CreateOfKind(8, record);
			if (part < 0) break;
			var b = _e.PoolB.Slots[part];
			int word = _blocksA5[i];
			int swapped = ((word & 0xFF) << 8) | (word >> 8);
			// Kind 23 is the panel turret run by Step17, which follows the band through C.
			b.Kind = 23;
			b.Vx = (ushort)word;
			b.Vy = (ushort)swapped;
			// Bit 15 of the swapped word becomes A, the turret's above/below choice.
			b.A = (ushort)(swapped >> 15);
			b.B = 0;
			b.X = 0xE000;
			b.Y = 0;
			b.C = (ushort)_lastA5;
		}
	}

	private After StepA5(int slot, Objects.ObjectRecord r)
	{
		if (MoveA5(r)) return After.Free;
		if (((r.A ^ _e.Clock) & 7) == 0) CrushA5(r);
		// Floaters don't write the band table.
		if ((r.A & 0x8000) == 0) BandA5(r);
		return After.Keep;
	}

	// Writes the band's header word into E consecutive entries of the band table.
	private void BandA5(Objects.ObjectRecord r)
	{
		int line = ((_e.ScrollPixels & 7) << 7) + r.X & 0xFC00;
		// Lines from 0xC000 up count as negative: bit 15 set, value halved.
		int v = line >= 0xC000 ? 0x8000 | ((0xFF00 | (line >> 8)) >> 1) : (line >> 8) >> 1;
		// E entries are written two bytes apart, spanning v-E to v+E-2. Entries before the table
		// base or past its end are skipped.
		int k = 1598 + v - r.E & 0xFFFF;
		// The header is 0x2000 with Vx's low byte less the band's pixel Y.
		ushort header = (ushort)(0x2000 | ((r.Vx & 0xFF) - (r.Y >> 8) & 0xFF));
		for (int n = r.E; n != 0; n--)
		{
			int i = (k - 1598) / 2;
			if (k >= 1598 && i < _e.BandTable.Length) _e.BandTable[i] = header;
			k += 2;
		}
	}

	// Two columns of seven parts at X 8000 and C000, and a Kind-7 shape that rests on whichever
	// intact part stands highest.
	private void InitA3(Stage.ScriptRecord record)
	{
		int shaft = record.Type | (record.Argument & 255) << 8;
		int first = ColumnA3(record, 0x8000, ref shaft);
		// ColumnA3 advanced shaft by seven parts, so the second column restarts from the record's
		// Y.
		shaft = record.Type | (record.Argument & 255) << 8;
		int second = ColumnA3(record, 0xC000, ref shaft);
		int shape = _e.CreateOfKind(7, record);
		if (shape < 0) return;
		var b = _e.PoolB.Slots[shape];
		b.X = 0xA000;
		// After the second column, shaft lies seven parts (0x7000) above the start; the shape
		// begins a further 0x3800 higher.
		b.Y = (ushort)(shaft - 0x3800);
		b.Vx = 24;
		b.A = 1;
		// B and C link the top parts of the two columns, and BelowA3 walks down from them.
		b.B = (ushort)second;
		b.C = (ushort)first;
		b.Vy = 0;
		b.D = 0x4800;
		b.E = 16;
	}

	private int ColumnA3(Stage.ScriptRecord record, int x, ref int y)
	{
		int below = 0;
		for (int i = 0; i < 7; i++)
		{
			int slot = _e.CreateOfKind(16, record);
			if (slot < 0) break;
			var column = _e.PoolB.Slots[slot];
			column.Y = (ushort)y;
			y = (y - 4096) & 0xFFFF;
			column.X = (ushort)x;
			column.A = 0;
			column.B = (ushort)below;
			column.C = 0;
			column.Vy = 0;
			column.D = 0x1000;
			below = _e.PoolB.AddressOf(slot);
		}
		// The last part made is the column's top, which the shape lands on; parts link downward
		// through B.
		return below;
	}

	private After StepA3(int slot, Objects.ObjectRecord r)
	{
		// This test must come before the Mode check. A destroyed part also has Mode 0, and only
		// here does it go through Die; a Mode-0 part that still has Size is freed quietly.
		if (r.Size == 0 && r.Hit == 0)
		{
			// Destroyed: wait out E frames, then die.
			if (--r.E == 0) return _e.Die(slot, r);
			return After.Keep;
		}
		if (r.Mode == 0)
		{
			if (--r.E == 0) return After.Free;
			return After.Keep;
		}

		if (r.A == 0)
		{
			// A column part only reacts to shots while X is below 8000; each hit pushes it 32 right.
			if (r.X >= 0x8000) r.Hit = 0;
			else if (r.Hit != 0)
			{
				if (EnemySystem.TakeDamage(r))
				{
					r.Mode = 0;
					r.Size = 0;
					r.E = 2;
				}
				r.X += 32;
				_e.Sounds.Add(3);
			}
		}

		int start = r.Y & 0xF800;
		// BelowA3 moves B and C past destroyed pieces for good. A smaller Y is higher on screen,
		// so the minimum is the nearer stop.
		int lb = BelowA3(r, ref r.B), rb = BelowA3(r, ref r.C);
		if (rb < lb) lb = rb;  // the higher of both stops
		// The fall is 112 per frame, so the record can settle up to 111 past the stop.
		if (r.Y < lb) { r.Vy = 112; r.Y += 112; }
		else if (r.Vy != 0)
		{
			if (r.A != 0) _e.Sounds.Add(33);
			r.Vy = 0;
		}

		if (r.A == 0)
		{
			r.X += _e.Offsets.ShiftX;
			// Mode 0 with E 2 lets the Mode-0 branch free the part two frames later.
			if (r.X >= 0xE000) { r.Mode = 0; r.E = 2; }
			Sprites?.DrawFlatAll(0xA2EF, r.X, r.Y >> 8);
			return After.Keep;
		}

		if ((_e.Clock & 7) == 0) CrushA5(r);
		r.X += _e.Offsets.ShiftX;
		// The shape is freed while X is within D000..DFFF.
		if (((ushort)(r.X - 0xD000)) < 0x1000) return After.Free;
		// Rows are eight pixels (mask 0xF800), so tiles are queued only when this frame's fall
		// crossed a row.
		if ((r.Y & 0xF800) != start) ShaftA3(r);
		BandA5(r);
		return After.Keep;
	}

	// The top of the first intact piece along the chain, or a fixed floor when none is left.
	private int BelowA3(Objects.ObjectRecord r, ref ushort link)
	{
		while (link != 0)
		{
			var piece = Record(link);
			// A piece counts as intact while it has Size or a pending Hit.
			if (piece.Size != 0 || piece.Hit != 0) return (ushort)(piece.Y - r.D);
			link = piece.B;
		}
		// With both chains gone, the shape (A bit 0 set) stops at 0xC000 less D and a column part
		// at 0xD000 less D.
		return (ushort)(((r.A & 1) != 0 ? 0xC000 : 0xD000) - r.D);
	}

	// Queues sixteen background tile writes when the shape moves into another row.
	private void ShaftA3(Objects.ObjectRecord r)
	{
		int bg1Y = (40 - ((r.Y >> 8) & 0xF8) & 0xFF) + _e.ScrollPosition & 0xFF;
		int bg1X = (((r.X - 0x2000) & 0xFFFF) >> 7) + _e.ScrollPixels;
		int a = 0x3800 + ((bg1X >> 8) & 1) * 0x400 + ((bg1X & 0xFF) >> 3) + bg1Y * 4 & 0xFFFF;
		int s = 3532 + (((a + 0x60) & 0x60) >> 1);
		for (int i = 0; i < 16; i++)
			_e.BandTileWrites.Add(((a + i) & 0xFFFF, (ushort)(s + (i & 3))));
	}

	// A scenery piece (Kind $75) that rides with the scenery; the argument's high byte picks its pattern.
	private void Init75(Stage.ScriptRecord record)
	{
		int slot = _e.PoolB.AllocateFromEnd();
		if (slot < 0) return;
		var r = _e.PoolB.Slots[slot];
		r.Kind = (ushort)record.Type;
		r.Y = (ushort)((record.Argument & 0xFF) << 8);
		r.X = 0x8000;
		int cfg = (record.Argument >> 8) & 0xFF;
		// High byte 3 has its own pattern; the others step by 4.
		r.A = (ushort)(cfg == 3 ? 0xEFC9 : 0x9F7B + 4 * cfg);
	}

	private After Step75(int slot, Objects.ObjectRecord r)
	{
		_e.MoveWithScenery(r);
		// Freed in X C000..EFFF.
		if (r.X is >= 0xC000 and < 0xF000) return After.Free;
		Sprites?.DrawFlatAll(r.A, r.X, r.Y >> 8);
		return After.Keep;
	}

	// Beam walker (Kind $81): after its countdown it sends a beam; once the beam has landed the
	// walker moves between the beam's ends and fires at the ship.
	private void Init81(Stage.ScriptRecord record)
	{
		int slot = _e.CreateOfKind(15, record);
		if (slot < 0) return;
		var r = _e.PoolB.Slots[slot];
		int arg = (record.Argument >> 8) & 0xFF;
		r.E = (ushort)(arg & 1);
		r.Vx = (arg & 1) != 0 ? (ushort)0xFF80 : (ushort)0xFFE0;
		// Vy points toward Y 0x8000: upward (0xFF00) from below it, downward from at or above it.
		r.Vy = ((0x8000 - r.Y) & 0x8000) != 0 ? (ushort)0xFF00 : (ushort)0x100;
		r.A = 0;
		r.B = (ushort)arg;
		r.C = 1;
		r.D = 0;
	}

	private After Step81(int slot, Objects.ObjectRecord r)
	{
		// The beam shares the walker's Kind, so bit 15 of A, set only in SendBeam81, tells them
		// apart. The walker's own A only ever gets 32..95.
		if ((r.A & 0x8000) != 0)
		{  // the beam half
			return Beam81(r);
		}
		if (r.D == 0)
		{
			// Once the beam exists, D is non-zero and this branch stops. If the pool was full, D
			// stays 0 and the next try comes 32 frames later.
			if (--r.B == 0) { SendBeam81(r); r.B = 32; }
			_e.MoveWithScenery(r);
		}
		else
		{
			var partner = Record(r.D);
			// A landed beam has Vy 0, which releases the walker.
			if (partner.Vy != 0)
			{  // paused while the beam is still moving
				_e.MoveWithScenery(r);
			}
			else
			{
				bool wasHit = r.Hit != 0;
				if (EnemySystem.TakeDamage(r)) return Die81(slot, r, partner);
				if (wasHit) _e.Sounds.Add(3);
				_e.MoveWithVelocity(r, 1);
				if (--r.B == 0) { r.A = (ushort)((_e.Rng.Next() & 63) + 32); Fire0F(r); }
				// Beam81 keeps the upper end in Y and the lower end in C, so the walker turns back
				// outside that span.
				if (r.Y < partner.Y || r.Y >= partner.C) Reverse81(r, r);
			}
		}
		if (EnemySystem.OffSideScreen(r)) return After.Free;
		Sprites?.DrawFlatAll(0xA2EB, r.X, r.Y >> 8);
		return After.Keep;
	}

	// Find the record for a raw address in either pool.
	private Objects.ObjectRecord Record(int address)
	{
		foreach (var pool in new[] { _e.PoolB, _e.PoolA })
		{
			// Records are 24 address units apart, and the range check also rejects addresses
			// before the pool.
			int idx = (address - pool.FirstAddress) / 24;
			if (address >= pool.FirstAddress && idx < pool.Count) return pool.Slots[idx];
		}
		// An address outside both pools yields a record in neither pool, so writes to it go
		// nowhere.
		return new Objects.ObjectRecord();
	}

	// Allocate the beam record, placed by the walker's beam word, and link it from D.
	private void SendBeam81(Objects.ObjectRecord r)
	{
		int slot = _e.PoolB.Allocate();
		if (slot < 0) return;
		var beam = _e.PoolB.Slots[slot];
		EnemySystem.PlaceAt(beam, r, _beam81[r.C]);
		beam.Kind = r.Kind;
		beam.Mode = (ushort)_beam81[0];
		r.C--;
		beam.Vx = r.Vx;
		beam.Vy = r.Vy;
		beam.B = 0x0008;
		beam.D = 0;
		beam.E = 0;
		r.D = (ushort)_e.PoolB.AddressOf(slot);
		int idx = ((beam.Vx ^ beam.Vy) & 0x8000) != 0 ? 1 : 0;
		// Bits 2-3 of A pick one of four beam frames from E's bit 0 and whether Vx and Vy differ
		// in sign. E 1 with opposite signs gives 12.
		beam.A = (ushort)(0x8000 | (((r.E & 1) << 1 | idx) << 2));
	}

	// Reverse the motion.
	private static void Reverse81(Objects.ObjectRecord r, Objects.ObjectRecord other)
	{
		other.Vx = (ushort)-r.Vx;
		other.Vy = (ushort)-r.Vy;
	}

	// The walker dies with an explosion and hands its state over to the beam.
	private After Die81(int slot, Objects.ObjectRecord r, Objects.ObjectRecord beam)
	{
		int blast = _e.PoolB.Allocate();
		if (blast >= 0)
		{
			var s = _e.PoolB.Slots[blast];
			s.Kind = (ushort)(17 + (!_e.SideView ? 1 : 0));
			s.Mode = 0;
			s.Vx = 20;
			s.X = r.X;
			s.Y = r.Y;
		}
		r.A = beam.A;
		r.X = (ushort)((beam.D << 3) + beam.X);
		r.Y = beam.C;
		r.D = (ushort)-beam.D;
		r.E = (ushort)-beam.E;
		// Making r's Vy non-negative first means the beam always receives a zero or upward Vy.
		if ((r.Vy & 0x8000) != 0) Reverse81(r, r);
		Reverse81(r, beam);
		r.B = beam.B = 4;
		// With Mode 0 the beam no longer settles; Beam81 frees it when its end next touches
		// ground.
		r.Mode = beam.Mode = 0;
		return _e.Die(slot, r);
	}

	private After Beam81(Objects.ObjectRecord r)
	{
		if (r.Vy != 0) { r.E += (ushort)r.Vy; r.D += (ushort)r.Vx; }
		_e.MoveWithScenery(r);
		if (EnemySystem.OffSideScreen(r)) return After.Free;
		// The length is the size of E, which grows by Vy each moving frame; below 128 the beam is
		// freed.
		int remaining = (r.E & 0x8000) != 0 ? -r.E & 0xFFFF : r.E;
		if (remaining < 128) return After.Free;
		_end81.X = r.X;
		_end81.Y = r.Y;
		// A B of 0 would draw 65536 segments. SendBeam81 and Die81 set 8 and 4.
		int n = r.B == 0 ? 0x10000 : r.B;
		do
		{
			_end81.X += (ushort)r.D;
			_end81.Y += (ushort)r.E;
			Sprites?.DrawFirstFlat((r.A & 255) + 41847, _end81.X, _end81.Y);
		} while (--n != 0);
		if (!_e.SideGroundAt(_end81)) return After.Keep;
		if (r.Mode == 0) return After.Free;
		r.Vx = r.Vy = 0;  // landed: C holds the lower end, Y the upper one
		// On landing, the ends swap if needed so Y is the upper end and C the lower. The steps are
		// negated so drawing still starts from the head.
		if (_end81.Y >= r.Y) r.C = _end81.Y;
		else { r.C = r.Y; r.Y = _end81.Y; r.X = _end81.X; r.D = (ushort)-r.D; r.E = (ushort)-r.E; }
		return After.Keep;
	}

	// A Kind-$0F shot toward the ship.
	private void Fire0F(Objects.ObjectRecord r)
	{
		int slot = _e.PoolA.Allocate();
		if (slot < 0) return;
		var shot = _e.PoolA.Slots[slot];
		shot.Kind = 15;
		shot.X = r.X;
		shot.Y = r.Y;
		shot.Mode++;
		var (vx, vy) = _e.Tables.VelocityBBAE(_e.Angle(shot.X >> 8, shot.Y >> 8,
			_e.Ship.X >> 8, _e.Ship.Y >> 8));
		shot.Vx = vx;
		shot.Vy = vy;
		shot.D = 0x8000;
		shot.E = Frames0FAddress;
	}

	// Tentacle base (Kind $85): bobs on a sine and grows its arm segments one at a time.
	private void Init85(Stage.ScriptRecord record)
	{
		int slot = _e.CreateOfKind(5, record);
		if (slot < 0) return;
		var r = _e.PoolB.Slots[slot];
		r.A = 0;
		// B counts frames to the first segment. D is the sine phase, advanced every frame and
		// sampled every fourth.
		r.B = r.D = (ushort)((record.Argument >> 8) & 255);
		r.C = 4;
		r.X = 0x8F00;
		r.Vx = r.Vy = 0;
	}

	private After Step85(int slot, Objects.ObjectRecord r)
	{
		// Segments share the base's Kind; A's high byte 0xFF marks them.
		if ((r.A & 0x8000) != 0) return Tentacle85(slot, r);
		bool wasHit;
		if (r.Mode == 0)
		{
			if (--r.B != 0) return After.Keep;
			return After.Free;
		}
		wasHit = r.Hit != 0;
		if (EnemySystem.TakeDamage(r)) { r.Size = 0; return _e.Die(slot, r); }
		if (wasHit) _e.Sounds.Add(3);
		r.D++;
		int sy = 1;
		if ((r.D & 3) == 0)
		{
			var v = (short)_e.Tables.SineE129[r.D & 0xFF];
			sy = (v >> 1) & 1;
			r.Vy = (ushort)(v >> 2);
		}
		_e.MoveWithVelocity(r, sy);
		// Leaving through X C000..CFFF switches to Mode 0, and the base is freed 32 frames later.
		if (((ushort)(r.X - 0xC000)) < 0x1000) { r.Mode = 0; r.B = 32; return After.Keep; }
		Sprites?.DrawFlatAll(0xA337, r.X, r.Y >> 8);
		if (r.C == 0) return After.Keep;
		if (--r.B != 0)
		{
			for (int i = r.C; i > 0; i--)
			{
				EnemySystem.PlaceAt(_end81, r, Arm85Word(2 * i));
				Sprites?.DrawFlatAll(Arm85Word(8 + 2 * i), _end81.X, _end81.Y >> 8);
			}
			return After.Keep;
		}
		GrowTentacle85(r);
		// With the last segment out, Vy stops; C 0 returns early, so nothing more grows.
		if (r.C == 0) { r.Vy = 0; r.B = 64; return After.Keep; }
		r.B = 8;
		for (int i = r.C; i > 0; i--)
		{
			EnemySystem.PlaceAt(_end81, r, Arm85Word(2 * i));
			Sprites?.DrawFlatAll(Arm85Word(8 + 2 * i), _end81.X, _end81.Y >> 8);
		}
		return After.Keep;
	}

	/// <summary>
	/// Two bytes, low byte first. The segment Mode is at 0, placement words at 2*i and pattern
	/// words at 8+2*i for i 1..4, and segment i's starting curl angle is at byte 17+i.
	/// </summary>
	private int Arm85Word(int at) => _arm85[at] | (_arm85[at + 1] << 8);

	// The next tentacle segment sprouts at the current tip.
	private void GrowTentacle85(Objects.ObjectRecord r)
	{
		int slot = _e.PoolB.Allocate();
		if (slot < 0) return;
		var t = _e.PoolB.Slots[slot];
		EnemySystem.PlaceAt(t, r, Arm85Word(2 * r.C));
		t.Kind = r.Kind;
		t.Mode = (ushort)Arm85Word(0);
		t.B = r.C;
		r.C--;
		// Vx's high byte is the curl's base angle and its low byte the curl amount.
		t.Vx = (ushort)((_arm85[17 + t.B] << 8) | 1);
		t.A = 0xFF00;
		t.Size = 64;
		t.Hit = 0;
		t.C = 40;
		// Every segment links to the base record, not to the previous segment. Tentacle85 places
		// each one from the base by its own arm word.
		t.D = (ushort)HeadAddress(r);
		t.E = 8;
		BlastAt(t);
	}

	private int HeadAddress(Objects.ObjectRecord r)
	{
		int i = Array.IndexOf(_e.PoolB.Slots, r);
		return _e.PoolB.AddressOf(i);
	}

	// An explosion record at the given position.
	private void BlastAt(Objects.ObjectRecord at)
	{
		int slot = _e.PoolB.Allocate();
		if (slot < 0) return;
		var b = _e.PoolB.Slots[slot];
		b.Kind = (ushort)(17 + (!_e.SideView ? 1 : 0));  // 18, or 17 in side view
		b.Mode = 0;
		b.Vx = 20;
		b.X = at.X;
		b.Y = at.Y;
	}

	// Tentacle segment: hinges on its parent, curls toward the ship and draws its eight links.
	// Once the parent is gone the segment blasts apart link by link.
	private After Tentacle85(int slot, Objects.ObjectRecord r)
	{
		bool wasHit = false;
		int affector = 0;
		// A segment that is already destroyed blasts with sound 6 instead of running.
		if (r.Size == 0 && r.Hit == 0) return BlastSound6(r);
		if (r.Hit != 0)
		{
			if (EnemySystem.TakeDamage(r))
			{
				r.Mode = 0;
				r.Size = 0;
				affector = 1;
			}
			wasHit = true;
			_e.Sounds.Add(3);
		}
		if (_e.SideGroundAt(r)) r.A++;
		switch (r.A & 0xFF)
		{
		case 0:
			r.C = (ushort)((r.C & 0xFF00) | 32);
			int lag = _e.Angle(r.X >> 8, r.Y >> 8, _e.Ship.X >> 8, _e.Ship.Y >> 8) - (r.Vx >> 8);
			r.Vy = (lag & 128) != 0 ? (ushort)0xFFFF : (ushort)0x0000;
			// Only A's low byte is the state. The high byte 0xFF set in GrowTentacle85 routes the
			// record here, so every update must keep it.
			r.A = (ushort)((r.A & 0xFF00) | ((r.A + 1) & 0xFF));
			break;
		case 1:
			r.Vx = (ushort)((r.Vx & 0xFF00) | ((r.Vx + 1) & 0xFF));
			// The curl grows to at most 127: when bit 7 sets, the step is undone and the state
			// moves on.
			if ((r.Vx & 128) != 0)
			{
				r.Vx = (ushort)((r.Vx & 0xFF00) | ((r.Vx - 1) & 0xFF));
				r.A = (ushort)((r.A & 0xFF00) | ((r.A + 1) & 0xFF));
			}
			break;
		case 2:
			if (wasHit) r.A = (ushort)((r.A & 0xFF00) | ((r.A + 1) & 0xFF));
			_e.MaybeFire(r);
			break;
		default:  // shrink the curl
			r.Vx = (ushort)((r.Vx & 0xFF00) | ((r.Vx - 1) & 0xFF));
			// Going below 0 shows as bit 7. The curl and the state then reset to 0, keeping both
			// high bytes.
			if ((r.Vx & 128) != 0) { r.Vx &= 0xFF00; r.A &= 0xFF00; }
			break;
		}
		r.Vy = EaseVy85(r.Vy);
		var parent = Record(r.D);
		int blasts = 0;
		if (parent.Size == 0 && parent.Hit == 0)
		{
			r.Mode = 0;
			// E starts at 8 and drops only on even Clock frames, so the blast-away takes about 16
			// frames.
			if ((_e.Clock & 1) == 0 && --r.E == 0) return BlastSound6(r);
			blasts = 8 - r.E;
			affector = 1;
		}
		else if (parent.Mode == 0) return After.Free;
		EnemySystem.PlaceAt(r, parent, Arm85Word(2 * r.B));
		int ang = r.Vx & 0xFF00, step = (r.Vy << 1) & 0xFFFF;
		for (int i = 8; i > 0; i--)
		{
			bool draw = true;
			if (--affector == 0 && r.Mode == 0)
			{
				affector++;
				if (r.Size == 0 && r.Hit == 0) BlastAt(r);
				else if (--blasts == 0) { if ((_e.Clock & 1) == 0) BlastAt(r); }
				else if (blasts > 0) draw = false;
			}
			if (draw) Sprites?.DrawFlatAll(0xA33B, r.X, r.Y >> 8);
			int mx = EnemySystem.Multiply((ushort)_e.Tables.SineE329[ang >> 8], r.Vx & 0xFF) << 2 & 0xFFFF;
			r.X = (ushort)(r.X + ((short)mx >> 1));
			// The index is offset by 192 of 256 steps, a quarter turn behind the X lookup.
			int my = EnemySystem.Multiply((ushort)_e.Tables.SineE329[(ang + 0x100 * 192) >> 8 & 255], r.Vx & 0xFF) << 2;
			r.Y = (ushort)(r.Y + my);
			// Vy, doubled, sets how far the angle turns from link to link.
			ang = (ang + step) & 0xFFFF;
		}
		if (r.Y >= 0xF000) r.A++;
		Sprites?.DrawFlatAll(Arm85Word(8 + 2 * r.B), r.X, r.Y >> 8);
		return After.Keep;
	}

	private After BlastSound6(Objects.ObjectRecord r)
	{
		_e.Sounds.Add(6);
		return SmallBlast(r);
	}

	// One step of 24 on the curl speed, flipping its sign bit at the limit.
	private static ushort EaseVy85(ushort vy)
	{
		// Vy 1000 becomes 1012, but Vy 1012 would reach 1024, so bit 15 of the old value is
		// toggled instead. A negative Vy moves down by 12 the same way; 0xFFFF becomes 0xFFF3.
		int sign = vy >> 15;
		int m = (vy << 1) & 0xFFFF;
		if (sign == 0)
		{
			int p = (m + 24) & 0xFFFF;
			if ((p & 0x8000) == 0 && p >= 2048) return (ushort)(vy ^ 0x8000);
			return (ushort)(p >> 1);
		}
		else
		{
			int n = (m - 24) & 0xFFFF;
			if ((n & 0x8000) != 0 && n < 0xF800) return (ushort)(vy ^ 0x8000);
			return (ushort)(0x8000 | (n >> 1));
		}
	}

	// Background controller: protects part of the side ground, requests a palette and sets the
	// background split; it ends once the stage has scrolled to the argument's position.
	private void Init79(Stage.ScriptRecord record)
	{
		int slot = _e.PoolB.Allocate();
		var r = _e.PoolB.Slots[slot < 0 ? 0 : slot];
		r.Kind = (ushort)record.Type;
		r.Mode = 0;
		r.Size = 0;
		r.Hit = 0;
		r.A = (ushort)record.Argument;
		var ground = _e.SideGround;
		// Ground between 512 and 3072 stays protected while the controller lives; Step79 clears it
		// with -1 and 0.
		if (ground != null) { ground.ProtectFrom = 512; ground.ProtectTo = 3072; }
		_e.Script.PaletteRequest = 11;
		var background = _e.Picture;
		if (background != null)
		{
			background.SplitWord = _e.ScrollPixels;
			background.BandVScroll = _e.ScrollPosition;
		}
		_e.Palette.Load(0, Stage2Backgrounds.Stage8Background[0]);
	}

	private After Step79(int slot, Objects.ObjectRecord r)
	{
		// SplitWord advances by one every eight frames.
		if ((_e.Clock & 7) == 0 && _e.Picture != null) _e.Picture.SplitWord++;
		// The argument is the stage position that ends the controller.
		if (_e.Scroll.Bg1.StagePosition >= r.A)
		{
			_e.Script.PaletteRequest = 0;
			_e.Palette.Load(0, Stage2Backgrounds.Stage8Background[1]);
			var g = _e.SideGround;
			if (g != null) { g.ProtectFrom = -1; g.ProtectTo = 0; }
			return After.Free;
		}
		return After.Keep;
	}

	// Debris: eight parts spread out horizontally, each waiting a random time before falling.
	private void Init27(Stage.ScriptRecord record)
	{
		for (int i = 8; i > 0; i--)
		{
			int slot = _e.CreateOfKind(6, record);
			if (slot < 0) return;
			var d = _e.PoolB.Slots[slot];
			d.Vy = 0;
			// i 8..1 gives Vx from -448 up to 0 in steps of 64, so the parts spread at different
			// speeds.
			d.Vx = (ushort)(64 - (i << 6));
			d.A = 0;
			// 48..63 frames before stopping.
			d.B = (ushort)((_e.Rng.Next() & 15) + 48);
		}
	}

	private After Step27(int slot, Objects.ObjectRecord r)
	{
		// hold, stop, hold again, then accelerate down
		if (r.A == 0 && --r.B == 0) { r.Vx = 0; r.B = 32; r.A++; }
		if (r.A == 1)
		{
			if (--r.B == 0) { r.A++; r.Vy += 0x10; }
		}
		else if (r.A >= 2)
		{
			r.Vy += 0x10;
		}
		if (EnemySystem.TakeDamage(r)) return _e.Die(slot, r);
		_e.MoveWithVelocity(r, 1);
		if (r.Y >= 0xF000 || r.X >= 0x9000) return After.Free;
		if (_e.SideGroundAt(r)) return _e.Die(slot, r);
		Sprites?.DrawFlatAll(0xA2EB, r.X, r.Y >> 8);
		return After.Keep;
	}

	// Walker carrier (Kind $7C): follows a table of moves, drops a serpent every 32 frames and
	// breaks into a smoking wreck when destroyed.
	private void Init7C(Stage.ScriptRecord record)
	{
		int slot = _e.PoolB.Allocate();
		if (slot < 0) return;
		var r = _e.PoolB.Slots[slot];
		r.Kind = (ushort)record.Type;
		r.X = 0x8800;
		r.Y = (ushort)((record.Argument & 0xFF) << 8);
		r.Mode = 0x121A;
		r.Size = (byte)_e.ScaleHitPoints(48);
		r.Hit = 0;
		r.A = 0;
		NextMove7C(r, Moves7C(0xEB7B + 2 * ((record.Argument >> 8) & 0xFF)));
	}

	/// <summary>
	/// Addresses count bytes from 0xEB7B; halving gives the word index.
	/// </summary>
	private int Moves7C(int address) => _moves7C[(address - 0xEB7B) >> 1];
	private void NextMove7C(Objects.ObjectRecord r, int address)
	{
		r.Vx = (ushort)Moves7C(address); r.Vy = (ushort)Moves7C(address + 2);
		// Each move is three words (Vx, Vy, frame count). B holds the next move's address, so
		// moves run in table order.
		r.C = (ushort)Moves7C(address + 4); r.B = (ushort)(address + 6);
	}

	private After Step7C(int slot, Objects.ObjectRecord r)
	{
		_e.MoveWithVelocity(r, 0);
		// Freed in X 9000..BFFF or at Y F000 and below.
		if ((r.X >= 0x9000 && r.X < 0xC000) || r.Y >= 0xF000) return After.Free;
		if (r.A != 0) return Wreck7C(r);
		bool wasHit = r.Hit != 0;
		if (EnemySystem.TakeDamage(r))
		{
			r.Vx = 0xFFF0;
			r.Vy = 64;
			r.A++;
			r.Mode = 0;
			_e.Sounds.Add(69);
			// Three explosions spread across the hit spot.
			foreach ((int dx, int fx) in new (int, int)[] { (0xF000, 24), (0x0000, 32), (0x1000, 40) })
			{
				int slot2 = _e.PoolB.Allocate();
				if (slot2 < 0) break;
				var d = _e.PoolB.Slots[slot2];
				d.X = (ushort)(dx + r.X);
				d.Kind = (ushort)(21 + (!_e.SideView ? 1 : 0));
				d.Mode = 0;
				d.Y = r.Y;
				d.Vx = (ushort)fx;
			}
			_e.AddScore(512);
			return Wreck7C(r);
		}
		if (wasHit) _e.Sounds.Add(3);
		if (--r.C == 0) NextMove7C(r, r.B);
		Sprites?.DrawFlatAll(0xA22B, r.X, r.Y >> 8);
		r.E++;
		Sprites?.DrawFlatAll(0xA22F + (r.E & 4), r.X, r.Y >> 8);
		if ((r.E & 31) == 0) Drop7B(r);  // a walker every 32 frames
		return After.Keep;
	}

	// The wreck: drawn as it falls, sending up a smoke puff every fourth frame.
	private After Wreck7C(Objects.ObjectRecord r)
	{
		Sprites?.DrawFlatAll(0xA237, r.X, r.Y >> 8);
		if ((++r.E & 3) != 0) return After.Keep;
		int slot = _e.PoolB.Allocate();
		if (slot < 0) return After.Keep;
		var d = _e.PoolB.Slots[slot];
		// Kind 69 runs in Step45, which frees it after 0x1C = 28 frames; it rises at Vy 0xFF00.
		d.Kind = 69;
		d.Mode = 0;
		d.Size = 0;
		d.Hit = 0;
		d.X = (ushort)(r.X + 0x1700);
		d.Y = (ushort)(r.Y + 0x400);
		d.Vx = (ushort)(_e.Rng.Next() & 255);
		d.Vy = 0xFF00;
		d.A = 0x1C;  // lifetime
		return After.Keep;
	}

	private void Drop7B(Objects.ObjectRecord r)
	{
		int slot = _e.PoolB.Allocate();
		if (slot < 0) return;
		var d = _e.PoolB.Slots[slot];
		d.Kind = 123;
		d.Mode = 0x0C06;
		d.Size = (byte)_e.ScaleHitPoints(2);
		d.Hit = 0;
		// Kind 123 with A 5 is a serpent starting in its fall, with D marking a right-side start;
		// landing turns it to walking.
		d.D = 1;
		d.X = (ushort)(r.X + 3 * 1024);
		d.Vx = 0xC0;
		d.Y = r.Y;
		d.Vy = 0;
		d.A = 5;
		d.B = (ushort)((_e.Rng.Next() & 63) + 32);
	}

	private After Step45(int slot, Objects.ObjectRecord r)
	{
		_e.MoveWithVelocity(r, 0);
		if (--r.A == 0) return After.Free;
		Sprites?.DrawFirstFlat(0x8C3D - (r.A & 0xFC), r.X, r.Y);
		return After.Keep;
	}

	// Moves a band: odd Vy bounces between A800 and D000; true once it has left on the side.
	private bool MoveA5(Objects.ObjectRecord r)
	{
		if ((r.Vy & 1) != 0)
		{
			bool up = (r.Vy & 0x8000) != 0;
			// Negating keeps Vy odd, so a bouncing band keeps bouncing. A band with even Vy never
			// bounces.
			if (up ? r.Y < 0xA800 : r.Y >= 0xD000) r.Vy = (ushort)-r.Vy;
		}
		r.X += _e.Offsets.ShiftX;
		r.Y = (ushort)(r.Y + _e.Offsets.ShiftY + r.Vy);
		// Leaving means X within 0xC000..0xC3FF.
		return ((ushort)(r.X - 0xC000)) < 0x400;
	}

	// A box test of the Mode's width and height against the player shots (removed) and
	// the enemies (marked hit).
	private void CrushA5(Objects.ObjectRecord r)
	{
		foreach (var (pool, playerShots) in new[] { (_e.PoolA, true), (_e.PoolB, false) })
		{
			foreach (var t in pool.Slots)
			{
				if (t.Mode != 0 && Distance(r.X, t.X) < (r.Mode & 0xFF) && Distance(r.Y, t.Y) < (r.Mode >> 8))
				{
					// Clearing Kind's low byte and Mode removes a shot; enemies only get Hit 128.
					if (playerShots) { t.Kind &= 0xFF00; t.Mode = 0x0000; }
					else t.Hit = 128;
				}
			}
		}
	}

	// (a >> 8) - (b >> 8) & 255, abs.
	private static int Distance(ushort a, ushort b)
	{
		int d = ((a >> 8) - (b >> 8)) & 255;
		// Distance on a wrapping byte, 0..128; 0x10 and 0xF0 are 32 apart.
		return (d & 128) == 0 ? d : (-d & 255);
	}

	// Kind $01 shot: removed by side ground on alternate frames, else moves and animates.
	private After Step01(int slot, Objects.ObjectRecord r)
	{
		// Records sit 24 address units apart, so bit 3 of a slot's address alternates between
		// neighbouring slots. XOR with Offsets.Alternate splits the shots into two halves that
		// take the ground test on different frames.
		if (((_e.PoolA.AddressOf(slot) ^ _e.Offsets.Alternate) & 8) != 0 && _e.SideGroundUnderShot(r))
			return After.Free;
		_e.MoveWithVelocity(r, 0);
		if (r.Y >= 0xF000 || r.X >= 0x9000) return After.Free;
		r.A++;
		Sprites?.DrawBulletFlat(0xDFD5 + (r.A & 4), r.X, r.Y, 0);
		return After.Keep;
	}

	// Kind $0C plasma ball: drains through side ground, else a plain flat frame.
	private After Step0C(int slot, Objects.ObjectRecord r)
	{
		// The same alternating split as Step01.
		if (((_e.PoolA.AddressOf(slot) ^ _e.Offsets.Alternate) & 8) != 0 && _e.SideGroundUnderShot(r))
			return After.Free;
		_e.MoveWithVelocity(r, 0);
		if (EnemySystem.OffSideScreen(r)) return After.Free;
		Sprites?.DrawFirstFlat(0xA333, r.X, r.Y);
		return After.Keep;
	}

	// Kind $0F shot: with D bit 15 set its frames come from the frame table, otherwise E is
	// the pattern, animated when D is non-zero.
	private After Step0F(int slot, Objects.ObjectRecord r)
	{
		_e.MoveWithVelocity(r, 0);
		if (r.Y >= 0xF000 || r.X >= 0x9000) return After.Free;
		r.B++;
		// >> binds last, so with E at Frames0FAddress, as Fire0F sets it, frames cycle through
		// table words 0, 2, 4, 6 as B counts. In the other branch a non-zero D alternates E and
		// E+4 each frame.
		if ((r.D & 0x8000) != 0)
			Sprites?.DrawBulletFlat(_frames0F[((r.B << 2) & 12) + r.E - Frames0FAddress >> 1],
				r.X, r.Y, 0);
		else Sprites?.DrawFlatAll(r.D == 0 ? r.E : ((r.B << 2) & 4) + r.E, r.X, r.Y >> 8);
		return After.Keep;
	}

	// Kind $3A: lives 20 frames, cycling through six frames.
	private After Step3A(int slot, Objects.ObjectRecord r)
	{
		_e.MoveWithVelocity(r, 0);
		if (r.Y >= 0xF000 || r.X >= 0x9000) return After.Free;
		if (++r.B == 20) return After.Free;
		// C cycles 0..5, and (C << 1) & 12 holds each of three patterns for two frames.
		r.C = (ushort)(r.C + 1 >= 6 ? 0 : r.C + 1);
		Sprites?.DrawSmallFlat(0xDF3D + ((r.C << 1) & 12), r.X, r.Y, true);
		return After.Keep;
	}

	// Turns the record into a small explosion in place.
	private After SmallBlast(Objects.ObjectRecord r)
	{
		// The record keeps its slot and runs on as an explosion.
		r.Kind = _e.Explosion(EnemySystem.SmallExplosion);
		r.Mode = 0;
		r.Vx = 28;
		return After.Keep;
	}
}
