using System;
using System.Collections.Generic;

using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Core.Enemies;

/// <summary>
/// The stage 2 boss, started by the script like any other enemy type.
/// One object type runs the whole machine: the body, two legs, the core,
/// the beam cannon, the gun and the cables, all as parts in the same pool.
/// </summary>
public sealed class Stage2Boss
{
	public const int Type = 113;

	/// <summary>
	/// LegA and LegB are also the foot bits, because a leg ORs its slot number into FeetDown.
	/// </summary>
	private const int LegA = 1, LegB = 2, Core = 5, Cannon = 6, GunSlot = 7;
	private const int CoreHitbox = 0x0C06;
	private const int GunShotType = 11;
	private const int BeamType = 29;
	private const int SmokeType = 69;
	private const int DebrisType = 21;

	private readonly EnemySystem _e;
	private int _lastSpeed;

	/// <summary>The pool address of the leg the body stands on this frame, or 0.</summary>
	public int StandingLeg { get; private set; }

	/// <summary>The tilt of the whole machine, 0..255.</summary>
	public int Tilt { get; private set; }

	/// <summary>
	/// Set to 4 in state 3 and counted down to 0 at the end of the dissolve.
	/// </summary>
	public int Scale { get; private set; }

	/// <summary>Frames counted, held at 0xFFFF.</summary>
	public int Steps { get; private set; }

	/// <summary>Legs touching the ground this frame, one bit per leg.</summary>
	public int FeetDown { get; private set; }

	/// <summary>Bytes of the picture handed over so far.</summary>
	public int Upload { get; private set; }

	/// <summary>
	/// This is 0 until the body finishes lowering. After that the cables are pulled in instead of
	/// being held at the core.
	/// </summary>
	public int CablesFree { get; private set; }

	public Stage2BossPicture Picture { get; } = new();

	/// <summary>
	/// Registers the boss's init, its body and part steps, and the steps of
	/// the gun shot and the beam pieces.
	/// </summary>
	public Stage2Boss(EnemySystem enemies)
	{
		_e = enemies;
		_e.RegisterInit(Type, Init);
		_e.RegisterEnemy(Type, Step);
		_e.RegisterParts(Type, IsPortedState);
		_e.RegisterBullet(GunShotType, StepGunShot);
		_e.RegisterBullet(BeamType, StepBeamPiece);
	}

	/// <summary>Whether a state is handled here: all of the body's and the parts'.</summary>
	public static bool IsPortedState(int state) => state <= 52;

	private ObjectRecord Slot(int s) => _e.PoolB.Slots[s];
	private ObjectRecord Body => Slot(0);
	private SpriteList? Sprites => _e.Sprites;

	// ---- state accessors ----

	private static int State(ObjectRecord r) => r.A >> 8;

	/// <summary>
	/// A's low byte is the slot number and stays, so a leg in slot 2 at state 26 holds 0x1A02.
	/// </summary>
	private static void SetState(ObjectRecord r, int state) =>
		r.A = (ushort)((r.A & 0xFF) | ((state & 0xFF) << 8));

	private static void NextState(ObjectRecord r) => SetState(r, State(r) + 1);

	private static int Timer(ObjectRecord r) => r.C >> 8;

	/// <summary>
	/// Timer is C's high byte, kept to 0..255, so setting -1 stores 255.
	/// </summary>
	private static void SetTimer(ObjectRecord r, int v) =>
		r.C = (ushort)((r.C & 0xFF) | ((v & 0xFF) << 8));

	private static int XHigh(ObjectRecord r) => r.X >> 8;
	private static int YHigh(ObjectRecord r) => r.Y >> 8;
	private static void SetYHigh(ObjectRecord r, int v) =>
		r.Y = (ushort)((v & 0xFF) << 8 | r.Y & 0xFF);

	/// <summary>One word read as a signed 16-bit number.</summary>
	private static int Signed(int word) => (short)(ushort)word;

	/// <summary>The table sine at an angle of a circle, 0..255.</summary>
	private int Sine(int angle) => _e.Tables.SineE329[angle & 0xFF];

	/// <summary>
	/// Sets up the body's record, the section mode, the ground's protection
	/// range, the picture and the first blend.
	/// </summary>
	private void Init(ScriptRecord record)
	{
		MakeParts(0, new int[] { 0 });
		_e.SectionMode = Type;
		Steps = 0;
		if (_e.SideGround is { } ground)
		{
			ground.ProtectFrom = 255;
			ground.ProtectTo = 0;
		}
		Picture.Reset();
		_e.Blend(0xF1D7, 0x40);
	}

	/// <summary>Makes a run of parts from the first slot on, each in its given state.</summary>
	private void MakeParts(int first, IReadOnlyList<int> states)
	{
		for (int i = 0; i < states.Count; i++)
		{
			ObjectRecord part = Slot(first + i);
			part.A = (ushort)(first + i | states[i] << 8);
			part.B = (ushort)(part.B & 0xFF00);
			part.Kind = Type;
			part.X = 0xC000;
			part.Size = 0;
			part.Hit = 0;
			part.D = (ushort)_e.PoolB.AddressOf(0);
		}
	}

	// ---- the body's states ----

	/// <summary>
	/// The body's states 0 to 24; any other slot runs the part states.
	/// </summary>
	private After Step(int slot, ObjectRecord r)
	{
		int state = State(r);
		if (slot != 0)
		{
			return StepPart(slot, r, state);
		}
		switch (state)
		{
			case 0:
				Upload = CablesFree = 0;
				NextState(r);
				return After.Keep;
			case 1:
				Picture.Clear(Upload + 0x200);
				Upload += 0x200;
				// Adding 0x200 each frame passes 0x2000 only on the 17th frame.
				if (Upload >= 0x2001)
				{
					NextState(r);
				}
				return After.Keep;
			case 2:
				Picture.Draw(_e, 63330, 32);
				Upload = 0;
				NextState(r);
				return After.Keep;
			case 3:
			{
				if (UploadStep(out int done))
				{
					NextState(r);
				}
				Upload = (Upload + done) & 0xFFFF;
				Tilt = 0;
				Scale = 0x04;
				return After.Keep;
			}
			case 4:
			case 5:
				NextState(r);
				return After.Keep;
			case 6:
				return MakeAllParts(r);
			case 7:
			{
				return Lower(r);
			}
			case 8:
				// From the 0xC000 set in state 6, adding 96 each frame wraps the high byte to 0
				// after 171 frames, and the cables are then let go.
				r.D += 96;
				if ((r.D & 0xFF00) == 0)
				{
					NextState(r);
					CablesFree = (CablesFree + 1) & 0xFFFF;
				}
				return Lowered(r);
			case 9:
				return WaitForTheScroll(r);
			case 10:
				SetTimer(r, 64);
				NextState(r);
				return Walk(r);
			case 11:
				return Walk(r);
			case 12:
				SetTimer(r, 192);
				NextState(r);
				return TowardTheShip(r);
			case 13:
				return Chase(r);
			case 14:
			{
				// both legs straighten, the cannon starts its beam
				SetState(Slot(LegA), 27);
				SetState(Slot(LegB), 27);
				SetState(Slot(Cannon), 30);
				SetTimer(Slot(Cannon), 64);
				NextState(r);
				return Common(r);
			}
			case 15:
			{
				// The body holds until the cannon is back at rest in state 29.
				if (State(Slot(Cannon)) == 29)
				{
					NextState(r);
					SetTimer(r, 32);
				}
				if ((_e.Clock & 7) == 0)
				{
					// Every eighth frame the tilt moves toward the cannon's aim plus 0x40, which
					// is 0x40 or 0xC0.
					TiltToward((Slot(Cannon).C & 0xFF) + 0x40);
				}
				return LegsFollowTheTilt(r);
			}
			case 16:
				// This is a hold of 32 frames before both legs and the body go back to walking.
				SetTimer(r, Timer(r) - 1);
				if (Timer(r) != 0)
				{
					return LegsFollowTheTilt(r);
				}
				SetState(Slot(LegA), 26);
				SetState(Slot(LegB), 26);
				SetState(r, 10);
				return Common(r);
			case 17:
				NextState(r);
				return Aim(r);
			case 18:
				return Aim(r);
			case 19:
				return FollowTheGun(r);
			case 20:
			{
				SetTimer(r, 48);
				NextState(r);
				return Volley(r);
			}
			case 21:
				return Volley(r);
			case 22:
			{
				return Sink(r);
			}
			case 23:
			{
				return Dissolve(r);
			}
			case 24:
				return Flash(r);
			default:
				throw new InvalidOperationException($"stage 2 boss state ${state:X2} is not the body's");
		}
	}

	/// <summary>
	/// One chunk of the picture's upload: 512 bytes or what is left of the
	/// total, back as whether that was the last one.
	/// </summary>
	private bool UploadStep(out int size)
	{
		// The 13760 bytes go as 26 full chunks and a last one of 448.
		int left = (13760 - Upload) & 0xFFFF;
		size = left < 0x200 ? left : 0x200;
		Picture.Uploaded = Upload + size;
		return left < 0x200;
	}

	/// <summary>
	/// Makes every part while keeping the body's own state, switches the
	/// picture on and places the body and both legs.
	/// </summary>
	private After MakeAllParts(ObjectRecord r)
	{
		// A's high byte and B's low byte are saved here because making slot 0 again overwrites
		// both.
		int was = (r.A >> 8) | ((r.B & 0xFF) << 8);
		MakeParts(0, new int[] { 0 });
		MakeParts(1, FirstStates);
		r.A = (ushort)((r.A & 0xFF) | ((was & 0xFF) << 8));
		r.B = (ushort)((r.B & 0xFF00) | (was >> 8));
		Picture.Mode7 = true;
		Picture.ScrollY = Picture.ScrollX = 0xFF00;
		foreach (ObjectRecord part in new[] { r, Slot(LegA), Slot(LegB) })
		{
			part.X = 0xC000;
			part.Y = 0x2000;
		}
		r.Vx = r.Vy = 0;
		r.Size = 192;
		r.Hit = 0;
		r.E = r.D = 0xC000;
		FeetDown = 0;
		NextState(r);
		return After.Keep;
	}

	/// <summary>Splits the picture at line 48 and lowers the body until it is on screen.</summary>
	private After Lower(ObjectRecord r)
	{
		Picture.Split = Stage2BossPicture.OpeningSplit;
		_e.Script.PaletteRequest = 3;
		if (r.X < 0x8000)
		{
			NextState(r);
		}
		return Lowered(r);
	}

	/// <summary>
	/// While lowered the two legs step on the body's phase, opposite to
	/// each other.
	/// </summary>
	private After Lowered(ObjectRecord r)
	{
		// Sizes are restored and hits cleared every frame until the body reaches state 10.
		SetSize(Slot(Core), 192);
		SetSize(Slot(GunSlot), 0xFF);
		int offset = r.D >> 8;
		// LegB's 384 - offset wraps to 128 - offset, so the two timers always add to 128 mod 256.
		// Offset 0x20 gives 0x20 and 0x60.
		SetTimer(Slot(LegA), offset);
		SetTimer(Slot(LegB), 384 - offset);
		return TiltFromTheLegs(r);
	}

	/// <summary>A part's new size, with its hits cleared.</summary>
	private static void SetSize(ObjectRecord r, int size)
	{
		r.Size = (byte)size;
		r.Hit = 0;
	}

	/// <summary>
	/// Waits for the background scroll to stop, then moves the split to
	/// line 24; meanwhile walks towards the middle.
	/// </summary>
	private After WaitForTheScroll(ObjectRecord r)
	{
		if (_e.Scroll.Bg1.Speed == 0)
		{
			NextState(r);
			Picture.Split = Stage2BossPicture.ArenaSplit;
		}
		SetSize(Slot(Core), 192);
		SetSize(Slot(GunSlot), 0xFF);
		StartTheGun();
		SpeedToward(r, 0x6000, 0x100);
		return Phase(r, r.E);
	}

	/// <summary>Walking: strides, turns, or picks an attack when its timer has run out.</summary>
	private After Walk(ObjectRecord r)
	{
		// The timer drops once every four frames, so the 64 from state 10 lasts 256 frames.
		if ((_e.Clock & 3) == 0 && Timer(r) != 0)
		{
			SetTimer(r, Timer(r) - 1);
		}
		// FeetDown + 1 & 3 is zero only when both foot bits are set, so strides go on until both
		// feet are down.
		if ((FeetDown + 1 & 3) != 0)
		{
			return Stride(r);
		}
		if (Timer(r) < 64 && (_e.Clock & 128) == 0 && ShipBelow(r))
		{
			SetState(r, 12);
			return Stride(r);
		}
		int legBX = XHigh(Slot(LegB));
		int legAX = XHigh(Slot(LegA));
		bool behind;
		if ((r.E & 0x8000) != 0)
		{
			int over = (legBX - legAX & 0x80) == 0 ? legBX : legAX;
			behind = over >= 112;
		}
		else
		{
			int over = (legBX - legAX & 0x80) != 0 ? legBX : legAX;
			behind = (over & 0x80) != 0 || ((over << 1 & 0xFF) < 48);
		}
		if (!behind)
		{
			if (Timer(r) != 0)
			{
				return Stride(r);
			}
			int attack = Attack(r);
			if (attack == 0)
			{
				return Turn(r);
			}
			SetState(r, attack);
		}
		return Turn(r);
	}

	/// <summary>
	/// The attack to start: 20 for a volley, 14 for the beam, or 0 for none.
	/// </summary>
	private int Attack(ObjectRecord r)
	{
		// A clear sign bit means the ship is 0 to 127 pixels on the high-X side of the body.
		if (((_e.Ship.X >> 8) - XHigh(r) & 0x80) == 0)
		{
			return 20;
		}
		int gun = XHigh(Slot(Cannon));
		if ((gun & 0x80) != 0)
		{
			return 20;
		}
		if (gun < 16)
		{
			return 0;
		}
		// With the core's size under 144 the beam is always picked.
		if (Slot(Core).Size < 144)
		{
			return 14;
		}
		// Bits 0, 2 and 4 of the clock are all clear in one frame out of eight.
		if ((_e.Clock & 0x15) == 0)
		{
			return 14;
		}
		return 20;
	}

	/// <summary>
	/// Turns towards the middle of the screen, spreading shots when the
	/// direction changes.
	/// </summary>
	private After Turn(ObjectRecord r)
	{
		// A spread fires when the sign of the pace flips between turns.
		if (((r.E ^ _lastSpeed) & 0x8000) != 0)
		{
			_e.Spread(r);
		}
		_lastSpeed = r.E;
		SpeedToward(r, 0x6000, 0xC0);
		return Phase(r, r.E);
	}

	/// <summary>One stride at the body's pace, backwards at half pace while the core is hit.</summary>
	private After Stride(ObjectRecord r)
	{
		if ((Slot(Core).Hit & 0xF8) != 0)
		{
			// Hit & 0xF8 is nonzero from 8 up, which covers the 8 a core hit writes. A pace E of
			// 0xFF40 then gives +96.
			return Phase(r, -(Signed(r.E) >> 1));
		}
		return Phase(r, r.E);
	}

	/// <summary>The body's pace towards a point: the sign of the difference decides the direction.</summary>
	private static void SpeedToward(ObjectRecord r, int target, int speed) =>
		r.E = (ushort)(((target - r.X & 0x8000) != 0) ? speed : -speed);

	/// <summary>Adds a pace to the path phase and sets both legs to match.</summary>
	private After Phase(ObjectRecord r, int by)
	{
		r.D += (ushort)by;
		SetTimer(Slot(LegA), r.D >> 8);
		// The two legs run half a cycle apart.
		SetTimer(Slot(LegB), (r.D >> 8) + 0x80);
		return TiltFromTheLegs(r);
	}

	/// <summary>Walks towards the ship.</summary>
	private After TowardTheShip(ObjectRecord r)
	{
		SpeedToward(r, _e.Ship.X, 0x0100);
		return Phase(r, r.E);
	}

	/// <summary>Chasing the ship until its timer runs out or the ship is no longer below.</summary>
	private After Chase(ObjectRecord r)
	{
		SetTimer(r, Timer(r) - 1);
		if (Timer(r) == 0)
		{
			SetTimer(r, 0xFF);
			// Doubling E keeps its sign in 16 bits: 0x0100 becomes 0x0200 and 0xFF00 becomes
			// 0xFE00.
			r.E = (ushort)(r.E << 1);
		}
		else if (!ShipBelow(r))
		{
			SetState(r, 10);
		}
		if ((_e.Ship.X & 0x4000) == 0 && Slot(GunSlot).Kind == r.Kind)
		{
			SetState(r, 17);
		}
		if ((FeetDown + 1 & 3) != 0)
		{
			return Phase(r, r.E);
		}
		return TowardTheShip(r);
	}

	/// <summary>
	/// Taking aim: turns until the body is in place, then starts the gun,
	/// or goes back to walking or to a volley.
	/// </summary>
	private After Aim(ObjectRecord r)
	{
		if ((FeetDown + 1 & 3) != 0)
		{
			return Stride(r);
		}
		// The gun only starts with the body's X in 0x4000..0x7FFF. Outside that range the body
		// keeps turning.
		if (r.X < 0x4000 || r.X >= 0x8000)
		{
			return Turn(r);
		}
		if (!ShipBelow(r))
		{
			SetState(r, 10);
		}
		else if (StartTheGun())
		{
			NextState(r);
		}
		else
		{
			SetState(r, 20);
		}
		return LegsFollowTheTilt(r);
	}

	/// <summary>
	/// Holding still while the gun fires, tilting towards its aim; back to
	/// walking once the gun is gone or done.
	/// </summary>
	private After FollowTheGun(ObjectRecord r)
	{
		ObjectRecord g = Slot(GunSlot);
		if ((g.Kind & 0xFF) != (r.Kind & 0xFF) || State(g) == 49)
		{
			SetState(r, 10);
		}
		else if ((_e.Clock & 3) == 0)
		{
			int m = g.C & 0xFF;
			// The gun's aim is clamped to the range 0xD0 through 0 to 0x40 before the body tilts
			// toward it.
			m = (m & 0x80) != 0 ? Math.Max(m, 0xD0) : Math.Min(m, 0x40);
			TiltToward(m);
		}
		return LegsFollowTheTilt(r);
	}

	/// <summary>Firing: a spread every 32 frames until the timer runs out.</summary>
	private After Volley(ObjectRecord r)
	{
		SetTimer(r, Timer(r) - 1);
		if (Timer(r) == 0)
		{
			SetState(r, 10);
		}
		// From 48 the spreads land at timers 32 and 0, two in all.
		if ((Timer(r) & 31) == 0)
		{
			_e.Spread(r);
		}
		return LegsFollowTheTilt(r);
	}

	/// <summary>The legs follow the tilt and the body's phase.</summary>
	private After LegsFollowTheTilt(ObjectRecord r)
	{
		// Tilt is read as a signed byte and divided by 8, so 0xF0 is -16 and moves both legs'
		// phase by -2.
		int offset = ((sbyte)Tilt >> 3) + (r.D >> 8) & 0xFF;
		SetTimer(Slot(LegA), offset);
		SetTimer(Slot(LegB), (offset + 0x80) & 0xFF);
		return Common(r);
	}

	/// <summary>Tilts the body towards the angle between the two legs.</summary>
	private After TiltFromTheLegs(ObjectRecord r)
	{
		int b = Slot(LegA).D & 0xFF, a = Slot(LegB).D & 0xFF;
		// The target is the mid-angle of the two joints plus 0x90, so joints at 0x10 and 0x30 give
		// 0xB0.
		int diff = (sbyte)(b - a & 0xFF) >> 1;
		TiltToward(diff + a + 0x90);
		return Common(r);
	}

	/// <summary>The tilt stepping one frame toward a target.</summary>
	private void TiltToward(int target)
	{
		// Tilt moves one step each frame the short way round, so from 0x10 toward 0xF0 it counts
		// down.
		int d = target - Tilt & 0xFF;
		if (d == 0) return;
		Tilt = (d & 0x80) != 0 ? Tilt - 1 & 0xFF : Tilt + 1 & 0xFF;
	}

	/// <summary>Whether the ship is level with the body or below it.</summary>
	private bool ShipBelow(ObjectRecord r)
	{
		int dy = _e.Ship.Y - r.Y;
		// A ship up to 0x2000 above the body also counts. With the body at 0x6000, a ship at
		// 0x4800 does and one at 0x3F00 does not.
		return dy >= 0 || (dy & 0xFFFF) >= 0xE000;
	}

	/// <summary>
	/// Starts the gun if it is still waiting in state 46; back as whether
	/// it did.
	/// </summary>
	private bool StartTheGun()
	{
		ObjectRecord g = Slot(GunSlot);
		if ((g.Kind & 0xFF) != Type || State(g) != 46)
		{
			return false;
		}
		SetState(g, 47);
		return true;
	}

	/// <summary>
	/// The body's common step: falls or stands on the lower leg, places
	/// itself on it, checks the core for its break, flashes on hits and
	/// draws.
	/// </summary>
	private After Common(ObjectRecord r)
	{
		int foot = 0;
		switch (FeetDown & 3)
		{
			case 0:
				// Falling: Vy gains 32 each frame but is left as it is once it would reach 512, so
				// from rest it tops out at 480.
				int accelerated = r.Vy + 32;
				int past = accelerated >= 512 ? 1 : 0;
				if (past == 0)
				{
					r.Vy = (ushort)accelerated;
				}
				_e.MoveWithVelocity(r, past);
				break;
			case 1: foot = 1; break;
			case 2: foot = 2; break;
			default:
			{
				ObjectRecord a = Slot(LegA);
				ObjectRecord b = Slot(LegB);
				// With both feet down the body takes the leg whose Y high byte less its E high
				// byte is smaller, and leg B on a tie.
				int behindB = (YHigh(b) - (b.E >> 8) & 0xFF);
				foot = (YHigh(a) - (a.E >> 8) & 0xFF) >= behindB ? 2 : 1;
				break;
			}
		}
		int standing = 0;
		if (foot != 0)
		{
			ObjectRecord leg = Slot(foot);
			standing = _e.PoolB.AddressOf(foot);
			// D's high byte under E's low byte makes a signed 16-bit reach, which is halved for
			// the body's X offset.
			int length = Signed((leg.D >> 8) | ((leg.E & 0xFF) << 8)) >> 1;
			r.X = (ushort)(leg.X - length);
			SetYHigh(r, YHigh(leg) - (leg.E >> 8));
			if (standing != StandingLeg)
			{
				_e.Sounds.Add(0x21);
			}
		}
		StandingLeg = standing;
		FeetDown = 0;
		ObjectRecord c = Slot(Core);
		// Sink never returns through here, so the switch to state 22 and its sounds happen once.
		if (c.Size == 0)
		{
			// the core broke this frame
			SetState(r, 22);
			_e.Ship.HoldBlink();
			_e.Sounds.Add(0x60);
			_e.Sounds.Add(0x47);
		}
		if (State(r) >= 10)
		{
			if (c.Hit != 0)
			{
				HitFlash((c.Hit & 1) != 0);
			}
			else if ((Steps & 0xFF) < 0x40)
			{
				// This rises and falls over the first 64 frames: Steps 31 gives 124, 32 gives 127,
				// 40 gives 95 and 63 gives 3.
				int b = (Steps & 0xFF) << 2 & 0xFF;
				if ((b & 0x80) != 0) b ^= 0xFF;
				_e.Blend(61889, b);
			}
		}
		return Drawn(r);
	}

	/// <summary>The picture's hit flash: odd frames the flood palettes, even frames the flash palettes.</summary>
	private void HitFlash(bool odd)
	{
		Picture.Flash = odd ? Stage2BossPicture.FlashA : Stage2BossPicture.FlashB;
		if (_e.Data.Tables is null) return;
		if (odd)
		{
			_e.Palette.LoadItems(_e.Data.Table("paletteListF1A0"));
		}
		else
		{
			_e.Palette.Load(81, _e.Data.Table("flash71"));
			_e.Palette.Load(101, new[] { 0x3CE0 });
			_e.Palette.Load(103, new[] { 0x7DE0 });
		}
	}

	/// <summary>Draws the body, cycles its colour and places the core on it.</summary>
	private After Drawn(ObjectRecord r)
	{
		// This is a triangle over 256 frames: clock 0 gives colour 0, 64 gives 8, 128 gives 16 and
		// 192 gives 8.
		int roll = (_e.Clock & 255) << 8;
		if ((roll & 0x8000) != 0) roll = 0x10000 - roll;
		Sprites?.DrawFlatAll(0x9EC7, r.X, r.Y >> 8);
		_e.Palette.Load(239, new[] { (roll >> 11) & 31 });
		ObjectRecord core = Slot(Core);
		// The core is pinned to the body every frame, so it moves only with it.
		core.X = (ushort)(r.X - 0xB00);
		core.Y = (ushort)(r.Y - 0x500);
		return Counted();
	}

	/// <summary>Sets the picture's matrix and counts the frame.</summary>
	private After Counted()
	{
		Picture.SetMatrix(Tilt, Scale, _e.Tables.SineE129);
		if (Steps != 0xFFFF) Steps++;
		return After.Keep;
	}

	/// <summary>Counts the frame.</summary>
	private After CountedOnly()
	{
		if (Steps != 0xFFFF) Steps++;
		return After.Keep;
	}

	// ---- the boss's end: sinking, dissolving, flashing ----

	/// <summary>
	/// The wreck sinks with sparkling colours and blasts; once low enough
	/// every part is shot down, debris is thrown and the dissolve begins.
	/// </summary>
	private After Sink(ObjectRecord r)
	{
		// Sparkle is 0 or 4, choosing entries 0 and 1 or entries 2 and 3 of the table.
		Picture.Sparkle = _e.Rng.Next() & 4;
		if (_e.Data.Tables is not null)
		{
			IReadOnlyList<int> t = _e.Data.Table("sparkle71");
			_e.Palette.Load(223, new[] { t[Picture.Sparkle / 2] });
			_e.Palette.Load(255, new[] { t[Picture.Sparkle / 2 + 1] });
		}
		r.Y += 41;
		// The wreck sinks 41 each frame. Blasts stop once Y passes 0xA000 and skip one frame in
		// eight.
		if (r.Y >= 0xB000)
		{
			NextState(r);
			Picture.Split = null;
			Upload = 0;
			Picture.Dissolving = true;
			ShotDown(r);
			_e.Sounds.Add(0x60);
			SetTimer(r, 128);
			Debris(Slot(Core));
		}
		else if (r.Y < 0xA000 && (_e.Clock & 7) != 0)
		{
			_e.FireOrBlast(r);
		}
		HitFlash((_e.Clock & 1) != 0);
		return Drawn(r);
	}

	/// <summary>Every part of this boss loses its size at once.</summary>
	private void ShotDown(ObjectRecord r)
	{
		foreach (ObjectRecord o in _e.PoolB.Slots)
		{
			if (o.Kind == r.Kind)
			{
				o.Size = 0;
				o.Hit = 255;
			}
		}
	}

	/// <summary>Five pieces of debris thrown from the core.</summary>
	private void Debris(ObjectRecord core)
	{
		int yLow = core.Y & 0xFF00 | DebrisYLow;
		for (int k = 0; k < 5; k++)
		{
			int slot = _e.PoolB.Allocate();
			// A full pool ends the throw early, and the pieces already made stay.
			if (slot < 0) return;
			ObjectRecord d = Slot(slot);
			d.Kind = DebrisType;
			d.Mode = 0;
			d.Vx = 24;
			d.X = (ushort)(core.X + (DebrisBytes[2 * k] | DebrisBytes[2 * k + 1] << 8));
			d.Y = (ushort)(yLow + (DebrisBytes[2 * k + 1] | DebrisBytes[2 * k + 2] << 8));
		}
	}

	/// <summary>The low byte of Y the debris starts at.</summary>
	public int DebrisYLow { get; set; }

	/// <summary>
	/// Dissolves the picture a chunk per frame while zooming it; when the
	/// timer runs out the stage end starts with its score and the flash.
	/// </summary>
	private After Dissolve(ObjectRecord r)
	{
		_e.FireOrBlast(r);
		Picture.DissolveStep(Upload, 512);
		_e.Palette.Load(80, new int[48]);
		// Upload goes back to 0 after the last chunk, so the dissolve runs over the picture again
		// every 27 frames.
		if (UploadStep(out int done))
		{
			Upload = 0;
		}
		else
		{
			Upload = (Upload + done) & 0xFFFF;
		}
		Picture.Zoom = 128 - Timer(r);
		// Scale, 4 since state 3, counts down to 0 over the timer's last eight values.
		if (Timer(r) >> 1 < 4)
		{
			Scale = Timer(r) >> 1;
		}
		SetTimer(r, Timer(r) - 1);
		if (Timer(r) == 0)
		{
			Picture.Split = null;
			_e.Ship.StartStageEnd();
			_e.AddScore(12 * 1024);
			NextState(r);
			SetTimer(r, 124);
			return Flash(r);
		}
		Picture.SetMatrix(Tilt, Scale, _e.Tables.SineE129);
		return CountedOnly();
	}

	/// <summary>
	/// The closing flash: the white fades with the timer and debris is
	/// thrown every four frames.
	/// </summary>
	private After Flash(ObjectRecord r)
	{
		int timer = Timer(r);
		if (timer != 0)
		{
			SetTimer(r, timer - 1);
		}
		// From a timer of 124 the white runs 31 down to 0.
		Picture.White = timer >> 2;
		if ((_e.Clock & 3) == 0)
		{
			int slot = _e.PoolB.Allocate();
			if (slot >= 0)
			{
				ObjectRecord d = Slot(slot);
				d.Kind = DebrisType;
				d.Mode = 0;
				d.Vx = 24;
				int random = _e.Rng.Next(out _);
				d.X = (ushort)(random >> 1);
				// Bit 0 of the random picks the band at 0xC000 or 0x1000, and the next four bits
				// add 0 to 15 rows.
				d.Y = (ushort)(((random & 1) != 0 ? 0xC000 : 0x1000) + ((random >> 1 & 15) << 8 | FlashYLow));
			}
		}
		Picture.SetMatrix(Tilt, Scale, _e.Tables.SineE129);
		return CountedOnly();
	}

	/// <summary>The low byte of Y the flash's debris starts at.</summary>
	public int FlashYLow { get; set; }

	// ---- the body's parts ----

	/// <summary>
	/// One part's step: the legs, the cannon and its beam, the armour and
	/// core, the gun and the cables.
	/// </summary>
	private After StepPart(int slot, ObjectRecord r, int state)
	{
		switch (state)
		{
			// After a finished beam the cannon runs states 33, 34, 35 and back to 29. Once it
			// loses its size it runs 36 and 37, then explodes in 38.
			case 25:
				return StartLeg(r);
			case 26:
				return Leg(slot, r);
			case 27:
				return StraightenLeg(slot, r);
			case 28:
				r.Mode = 0x0804;
				r.Vx = 0;
				return StartPart(r);
			case 29:
				return CannonIdle(r);
			case 30:
				// The aim is rounded to 0 or 0x80: 0x30 gives 0 and 0x50 gives 0x80.
				r.C = (ushort)((r.C & 0xFF00) | ((AimAtShip(r) + 0x40) & 0x80));
				r.Vx = 0x40;
				_e.Sounds.Add(0x31);
				NextState(r);
				return Charge(r);
			case 31:
				return Charge(r);
			case 32:
				// Vx counts up from 0 and rows 1 to 33 are drawn. At 0x22 the beam fires, and that
				// 0x22 later sets the beam length and the erase's row count.
				r.Vx++;
				if (r.Vx < 0x22)
				{
					Picture.Draw(_e, 63312, 290 - r.Vx);
				}
				else
				{
					NextState(r);
				}
				return Beam(r);
			case 33:
				return Beam(r);
			case 34:
			case 37:
				return EraseBeamRow(r);
			case 35:
				SetState(r, 29);
				return CannonIdle(r);
			case 36:
				return EraseCannon(r);
			case 38:
				return _e.Explode(r, 1);
			case 39:
				r.Mode = CoreHitbox;
				return StartPart(r);
			case 40:
				return OnTheRing(r, 1);
			case 41:
			case 43:
				r.Mode = CoreHitbox;
				SetSize(r, 192);
				r.X = 0x8800;
				r.Y = 0;
				NextState(r);
				return After.Keep;
			case 42:
				if (r.Size != 0 && TakeHits(r))
				{
					SetSize(r, 0);
				}
				Picture.ScrollTo(r);
				return After.Keep;
			case 44:
				return After.Keep;
			case 45:
				r.Mode = CoreHitbox;
				return StartPart(r);
			case 46:
				return Gun(r);
			case 47:
				r.C = (ushort)((r.C & 0xFF00) | ((AimAtShip(r) - (r.B & 0xFF)) & 0xFF));
				NextState(r);
				return Fire(r);
			case 48:
				return Fire(r);
			case 49:
				SetTimer(r, Timer(r) - 1);
				if (Timer(r) == 0)
				{
					SetState(r, 46);
				}
				return Gun(r);
			case 50:
				return StartCable(r);
			case 51:
			{
				NextState(r);
				return CableToTheCore(r);
			}
			case 52:
			{
				return Cable(r);
			}
			default:
				throw new InvalidOperationException($"stage 2 boss state ${state:X2} is not a part's");
		}
	}

	/// <summary>A part's ring angle and size from its slot, and its start position.</summary>
	private static After StartPart(ObjectRecord r)
	{
		// A's low byte is the slot number, so only slots below 10 have entries in PartRing and
		// PartSize. The cables in 10 and 11 never come here.
		int row = r.A & 15;
		r.B = (ushort)((r.B & 0xFF00) | PartRing[row]);
		r.Size = (byte)PartSize[row];
		NextState(r);
		r.X = 0xC000;
		r.Y = 0;
		return After.Keep;
	}

	/// <summary>The angle from a part to the ship.</summary>
	private int AimAtShip(ObjectRecord r) =>
		_e.Angle(r.X >> 8, r.Y >> 8, _e.Ship.X >> 8, _e.Ship.Y >> 8);

	/// <summary>
	/// Places a part on its ring around the core, at its angle plus the
	/// body's tilt.
	/// </summary>
	private After OnTheRing(ObjectRecord r, int scale)
	{
		// B's low byte is the part's angle. Lift uses twice the multiplier of drift, and the
		// cannon and gun pass scale 2.
		int a = (Tilt + r.B) & 255;
		int lift = Sine(a - 64) << 2;
		int drift = Sine(a) << 1;
		ObjectRecord b = Slot(Core);
		r.X = (ushort)(b.X + drift * scale);
		r.Y = (ushort)(b.Y + lift * scale);
		return After.Keep;
	}

	/// <summary>
	/// The beam's charge-up: a narrowing wedge of light and sparks at the
	/// muzzle, then the beam.
	/// </summary>
	private After Charge(ObjectRecord r)
	{
		// Vx starts at 0x40 from state 30, so the charge takes 64 frames.
		if (--r.Vx == 0)
		{
			NextState(r);
			Picture.Draw(_e, 63681, 290);
			Picture.Window.Clear(0);
			return CannonIdle(r);
		}
		Picture.WriteFixedColour(-r.Vx & 255);
		Picture.Window.Wedge(0, Tilt - 64 - ((r.Vx & 255) >> 1), r.Vx + 1, r.X, r.Y, _e.Clock, _e.Tables.SineE129);
		// Sparks fly at Tilt - 96 plus 0..63.
		int angle = (_e.Rng.Next() & 63) + Tilt - 96;
		_e.Effects?.Throw(r.X, r.Y, angle & 255);
		if (_e.Data.Tables is not null)
		{
			// The low five bits of the colour run from 0 at Vx 63 up to 31 at Vx 1.
			_e.Palette.Load(102, new[] { _e.Data.Table("cannon71")[0] & 0xFFE0 | (31 - ((r.Vx - 1) >> 1)) & 0xFFFF });
		}
		return CannonIdle(r);
	}

	/// <summary>
	/// The beam: pieces laid along the cannon's aim until it leaves the
	/// screen, with a blast where it hits the ground; ends when the timer
	/// runs out.
	/// </summary>
	private After Beam(ObjectRecord r)
	{
		int dx = Sine(Tilt - 64);
		int dy = Sine(Tilt - 128) << 1;
		int x = r.X, y = r.Y;
		// In state 33 Vx holds 0x22, so up to 18 pieces are laid each frame.
		int pieces = (r.Vx >> 1) + 1;
		for (int k = 0; k < pieces; k++)
		{
			x = (x + dx) & 0xFFFF;
			// x wraps at 16 bits, so a step past either end of the screen sets bit 15.
			if ((x & 0x8000) != 0)
			{
				break;
			}
			y = (y + dy) & 0xFFFF;
			// Pieces stop once y falls outside 0x2000..0xCFFF, and that piece becomes a blast
			// instead.
			if ((y - 8192 & 0xFFFF) >= 0xB000)
			{
				int slot = _e.PoolB.Allocate();
				if (slot < 0)
				{
					break;
				}
				ObjectRecord blast = Slot(slot);
				blast.Kind = _e.Explosion(EnemySystem.SmallExplosion);
				blast.Vx = 20;
				int random = _e.Rng.Next();
				// The blast lands within -8..+7 pixels of the beam's end across and -16..+15 down.
				// Only the high bytes change.
				blast.X = (ushort)((blast.X & 0x00FF) | (((random & 15) - 8 + (x >> 8)) & 255) << 8);
				blast.Y = (ushort)((blast.Y & 0x00FF) | (((random >> 8 & 31) - 16 + (y >> 8)) & 255) << 8);
				if ((_e.Clock & 7) == 0)
					_e.Sounds.Add(0x39);
				break;
			}
			int s2 = _e.PoolA.Allocate();
			if (s2 < 0)
			{
				break;
			}
			ObjectRecord piece = _e.PoolA.Slots[s2];
			piece.Kind = BeamType;
			piece.X = (ushort)x;
			piece.Y = (ushort)y;
			piece.Mode++;
			piece.A = 0xFFFF;
		}
		if ((_e.Clock & 3) != 0)
		{
			return CannonIdle(r);
		}
		// The beam's timer counts down only every fourth frame, so the 64 set by the body lasts
		// 256 frames.
		SetTimer(r, Timer(r) - 1);
		if (Timer(r) != 0)
		{
			_e.Sounds.Add(0x32);
			return CannonIdle(r);
		}
		_e.Sounds.Add(0x33);
		return EraseCannon(r);
	}

	/// <summary>Ends the beam: the cannon's colours and picture go back.</summary>
	private After EraseCannon(ObjectRecord r)
	{
		NextState(r);
		Picture.Colour22CC = true;
		if (_e.Data.Tables is not null)
		{
			_e.Palette.Load(102, _e.Data.Table("cannon71"));
		}
		Picture.Draw(_e, 63664, 290);
		return OnTheRing(r, 2);
	}

	/// <summary>Erases the beam one row per frame.</summary>
	private After EraseBeamRow(ObjectRecord r)
	{
		// The zero test comes first so a Vx of 0 is not decremented, which would wrap it to
		// 0xFFFF.
		if (r.Vx == 0 || --r.Vx == 0)
		{
			NextState(r);
		}
		else
		{
			Picture.Draw(_e, 63321, r.Vx + 256);
		}
		return OnTheRing(r, 2);
	}

	/// <summary>A beam piece lasts one frame after it is laid.</summary>
	private static After StepBeamPiece(int slot, ObjectRecord r)
	{
		// A piece is laid with A at 0xFFFF. The first step clears it and the next frees it, so it
		// is kept through exactly one step.
		if (r.A == 0) return After.Free;
		r.A = 0;
		return After.Keep;
	}

	/// <summary>
	/// The cannon at rest on its ring; once its size is gone it starts
	/// erasing.
	/// </summary>
	private After CannonIdle(ObjectRecord r)
	{
		if (r.Size == 0)
		{
			SetState(r, 36);
			r.Vx = (ushort)((r.Vx & 0xFF00) | 0x22);
			r.Size = 0;
		}
		return OnTheRing(r, 2);
	}

	/// <summary>The gun: takes its hits, and scores and explodes when destroyed.</summary>
	private After Gun(ObjectRecord r)
	{
		if (r.Hit != 0)
		{
			if (EnemySystem.TakeDamage(r))
			{
				_e.AddScore(1024);
				Picture.Draw(_e, 63535, 548);
				_e.Sounds.Add(0x45);
				_e.Sounds.Add(0x23);
				return _e.Explode(r, 3);
			}
			_e.Sounds.Add(0x3);
		}
		return OnTheRing(r, 2);
	}

	/// <summary>The gun's firing: shots, casings and smoke on the control bits of its timer.</summary>
	private After Fire(ObjectRecord r)
	{
		// The gun's control word is its timer with D's low byte above it. Bit 0 fires instead of
		// drawing the idle frame, and bit 1 picks a shot over a casing. Bits 2 and up go into the
		// shot's A, so a fired shot blasts on landing only when bits 2 and 3 were both set.
		int ctl = r.C >> 8 | ((r.D & 0xFF) << 8);
		if ((ctl & 1) != 0)
		{
			Picture.Draw(_e, (ctl & 2) != 0 ? 63657 : 63650, 1188);
			int slot = _e.SpawnBullet(GunShotType, r);
			if (slot >= 0)
			{
				ObjectRecord shot = _e.PoolA.Slots[slot];
				(ushort dvx, ushort dvy) = _e.Tables.VelocityBBAE(Tilt + 168 & 255);
				shot.Vx = (ushort)(dvx << 3);
				shot.Vy = (ushort)(dvy << 3);
				int smokePhase = 0x8000 | ctl >> 2;
				if ((ctl & 2) != 0)
				{
					shot.A = (ushort)smokePhase;
					if ((smokePhase & 1) != 0)
					{
						_e.Sounds.Add(0x2E);
					}
					// B's low byte is both the gun's ring angle and the offset taken from its aim
					// in state 47, so toggling 5 shifts both.
					r.B ^= 5;
				}
				else
				{
					// a casing thrown back from the muzzle
					shot.Vx = (ushort)(shot.Vx << 1);
					// The velocity is doubled before it is taken off the position, so the casing
					// starts twice the shot's step back from the muzzle.
					shot.X -= shot.Vx;
					shot.Vy = (ushort)(shot.Vy << 1);
					shot.Y -= shot.Vy;
					// The casing gets a random horizontal speed, an even value from 256 to 766.
					shot.Vx = (ushort)(((_e.Rng.Next() & 255) << 1) + 256);
					shot.Vy = 0;
					shot.A = 24;
					if ((ctl & 4) != 0)
					{
						int puff = _e.PoolB.Allocate();
						if (puff >= 0)
						{
							ObjectRecord smoke = Slot(puff);
							smoke.Kind = SmokeType;
							smoke.X = shot.X;
							smoke.Y = shot.Y;
							smoke.Vx = (ushort)((_e.Rng.Next() & 127) + 32);
							smoke.Vy = 0xFE00;
							smoke.A = 28;
						}
					}
				}
			}
		}
		else
		{
			Picture.Draw(_e, (ctl & 2) != 0 ? 63629 : 63608, 1064);
		}
		// Every eighth nonzero timer value drops back to state 47 to aim again. At zero the gun
		// moves on to state 49, whose first decrement wraps to 255, so it rests 256 frames before
		// reaching state 46.
		SetTimer(r, Timer(r) - 1);
		if (Timer(r) == 0)
		{
			NextState(r);
		}
		else if ((Timer(r) & 7) == 0)
		{
			SetState(r, State(r) - 1);
		}
		return Gun(r);
	}

	/// <summary>
	/// The core's hits: after a hit its hitbox is off for eight frames;
	/// back as whether the hit destroyed it.
	/// </summary>
	private bool TakeHits(ObjectRecord r)
	{
		// Mode 0 covers the eight frames after a hit. Hit counts them down and the hitbox comes
		// back as it reaches 0.
		if (r.Mode == 0)
		{
			if (r.Hit != 0)
			{
				r.Hit--;
			}
			if (r.Hit == 0)
			{
				r.Mode = CoreHitbox;
			}
			return false;
		}
		if (r.Hit == 0)
		{
			return false;
		}
		bool destroyed = EnemySystem.TakeDamage(r);
		r.Hit = 8;
		r.Mode = 0;
		_e.Sounds.Add(9);
		return destroyed;
	}

	// ---- the legs ----

	/// <summary>A leg's start: its size, hitbox and a straight knee.</summary>
	private After StartLeg(ObjectRecord r)
	{
		SetSize(r, 64);
		r.Mode = CoreHitbox;
		r.X = 0xC000;
		Knee(r, 0);
		r.Vx = r.Vy = 0;
		NextState(r);
		return After.Keep;
	}

	/// <summary>A leg stepping its timer back to straight, then walking again.</summary>
	private After StraightenLeg(int slot, ObjectRecord r)
	{
		DrawLeg(slot, r);
		int d = 192 - Timer(r) & 0xFF;
		if (d == 0)
		{
			SetState(r, 26);
		}
		else
		{
			SetTimer(r, (d & 0x80) == 0 ? Timer(r) + 1 : Timer(r) - 1);
		}
		return Bend(r);
	}

	/// <summary>A walking leg.</summary>
	private After Leg(int slot, ObjectRecord r)
	{
		DrawLeg(slot, r);
		return Bend(r);
	}

	/// <summary>
	/// Bends the leg at its timer's knee angles and works out its segment
	/// vectors; a leg without size explodes.
	/// </summary>
	private After Bend(ObjectRecord r)
	{
		Knee(r, Timer(r));
		_e.MoveWithScenery(r);
		int low = r.D & 0xFF;
		int lowX = (Sine(low) << 2 >> 8) & 0xFF;
		int lowY = (Sine(low - 64) << 2 >> 8) & 0xFF;
		r.Vx = (ushort)(lowX | lowY << 8);
		int high = ((r.D & 0xFF) + (r.D >> 8)) & 0xFF;
		int highX = (Sine(high) << 2 >> 8) & 0xFF;
		int highY = (Sine(high - 64) << 2 >> 8) & 0xFF;
		r.Vy = (ushort)(highX | highY << 8);
		// E holds the two segments' sum doubled, X in the low byte and Y in the high, each wrapped
		// to a byte. Common reads it to hang the body from the leg.
		r.E = (ushort)(((highX + lowX) << 1 & 0xFF) | ((highY + lowY) << 1 & 0xFF) << 8);
		if (r.Size != 0)
		{
			return After.Keep;
		}
		_e.Sounds.Add(6);
		return _e.Explode(r, 2);
	}

	private static void Knee(ObjectRecord r, int a) => r.D = KneeAngles(a);

	/// <summary>The two joint angles of a leg for a step phase, low joint in the low byte.</summary>
	public static ushort KneeAngles(int a)
	{
		// Worked values: phase 0 gives 0x2080, 0x40 gives 0x1070, and 0xC0, where a straightening
		// leg stops, gives 0x7050.
		int lowLeg, highLeg;
		if ((a & 0x80) == 0)
		{
			int high = (-(a >> 2)) & 0xFF;
			lowLeg = (high + 128) & 0xFF;
			highLeg = (32 + high) & 0xFF;
		}
		else
		{
			// In the second half the phase is folded around 0xC0, so 0xB0 and 0xD0 give the same
			// fold of 0x10.
			int by = (a - 0xC0) & 0xFF;
			if ((by & 0x80) != 0)
			{
				by = (-by) & 0xFF;
			}
			int half = by >> 1;
			int sum = (by + half) & 0xFF;
			int high = ((a - 0x80) & 0xFF) >> 2;
			lowLeg = (high + 64 + half) & 0xFF;
			highLeg = (96 - sum + high) & 0xFF;
		}
		return (ushort)(lowLeg | (highLeg << 8));
	}

	/// <summary>
	/// Draws a leg: marks it on the ground, places it under the body unless
	/// the body stands on it, and draws its foot, segments and knee.
	/// </summary>
	private void DrawLeg(int slot, ObjectRecord r)
	{
		ObjectRecord body = Body;
		int restY = r.Y;
		int footY = (YHigh(r) + 8) & 0xFF;
		// A foot at or below row 200 sets this leg's bit. The slot number in A's low byte, 1 or 2,
		// is that bit.
		if (footY >= 200)
		{
			FeetDown |= r.A;
		}
		// A leg the body does not stand on is pulled to where the body puts it: X straight there,
		// and Y half way each frame.
		if (_e.PoolB.AddressOf(slot) != StandingLeg)
		{
			// E's low byte is read as a signed high byte and halved: 0x20 gives 0x1000.
			r.X = (ushort)(body.X + (Signed((r.E & 0xFF) << 8) >> 1));
			int sum = (((YHigh(body) + (r.E >> 8)) & 0xFF) + YHigh(r)) >> 1;
			restY = ((sum & 0xFF) << 8) | (restY & 0xFF);
		}
		int leg = (r.A & 1) != 0 ? 40651 : 40739;
		int tile = (r.A & FeetDown & 3) != 0 ? 19
			: r.D >= 0x2000 ? 21
			: 20;
		Sprites?.DrawFlatAll(leg + 4 * tile, r.X, r.Y >> 8);

		// The segments start from the Y the leg had before this frame's ease, and the new Y is
		// stored last.
		int ox = r.X, oy = r.Y;
		(int shinX, int shinY) = Up(ox, oy, r.Vy);
		(int x2, int y2) = Up(shinX, shinY, r.Vy);
		// The part two slots on, slot 3 or 4, follows the joint two segments up.
		Synolor.Core.Objects.ObjectRecord joint = Slot(slot + 2);
		joint.X = (ushort)x2;
		joint.Y = (ushort)y2;
		Sprites?.DrawFlatAll(leg + 4, (ushort)x2, y2 >> 8);
		(int footX, int footY2) = Up(x2, y2, r.Vx);
		Sprites?.DrawFlatAll(leg, (ushort)footX, footY2 >> 8);

		// There are sixteen knee frames, four apart. Joint angles 0x80 and 0x20 give 0x30.
		int turn = (((r.D & 0xFF) + (r.D >> 8) + 0x40) & 0x78) >> 1;
		Sprites?.DrawFlatAll(leg + 8 + turn, (ushort)shinX, shinY >> 8);
		r.X = (ushort)ox;
		r.Y = (ushort)restY;
	}

	/// <summary>One leg segment up from a point along a packed vector.</summary>
	private static (int X, int Y) Up(int x, int y, int vector)
	{
		int by = vector >> 8, bx = vector & 0xFF;
		// X drops by half the vector's low byte, read signed as a high byte. Y's high byte drops
		// by the vector's high byte, wrapping.
		int nx = (x - (Signed(bx << 8) >> 1)) & 0xFFFF;
		int ny = (((y >> 8) - by) & 0xFF) << 8 | (y & 0xFF);
		return (nx, ny);
	}

	// ---- the cables ----

	/// <summary>A cable's start: left or right of the body, its sprite and its target.</summary>
	private After StartCable(ObjectRecord r)
	{
		// Slot 11, which is odd, takes the left side, and slot 10 the right.
		bool left = (r.A & 1) != 0;
		r.X = (ushort)((left ? 0xE000 : 0x5000) + Body.X);
		r.Vx = r.X;
		r.E = (ushort)(left ? 0x9F47 : 0x9F5B);
		r.Y = 0x1000;
		r.Vy = 0x8000;
		NextState(r);
		return After.Keep;
	}

	/// <summary>
	/// A cable drawn in seven links from its root towards its target; it
	/// goes once the target is close.
	/// </summary>
	private After Cable(ObjectRecord r)
	{
		_e.MoveWithScenery(r);
		// Each link is an eighth of the gap, so seven links span seven eighths. A gap of 0x7000
		// gives steps of 0xE00.
		int stepX = Signed(r.Vx - r.X) >> 3;
		int stepY = (r.Vy - r.Y) >> 1;
		stepY = Signed(stepY & 0xFFFF) >> 2;
		// The cable goes once the vertical step is under 256, which is a gap under 0x800. Only the
		// vertical gap is tested.
		if (Math.Abs(stepY) < 256)
		{
			return After.Free;
		}
		int lx = r.X, ly = r.Y;
		for (int k = 0; k < 7; k++)
		{
			Sprites?.DrawFlatAll(r.E, (ushort)lx, (ly & 0xFFFF) >> 8);
			lx = (lx + stepX) & 0xFFFF;
			ly = (ly + stepY) & 0xFFFF;
		}
		if (CablesFree == 0)
		{
			return CableToTheCore(r);
		}
		// The next target is 15/16 of the current gap from the root, so once freed the cable
		// shrinks by a sixteenth each frame.
		r.Vx = (ushort)(lx + (stepX >> 1));
		r.Vy = (ushort)(ly + (stepY >> 1));
		return After.Keep;
	}

	/// <summary>Points the cable at the core.</summary>
	private After CableToTheCore(ObjectRecord r)
	{
		r.Vx = Slot(Core).X;
		r.Vy = Slot(Core).Y;
		return After.Keep;
	}

	/// <summary>
	/// The gun's shots: a fired shot flies until it leaves the screen or
	/// hits the ground; a casing bounces and falls until its time is up.
	/// </summary>
	private After StepGunShot(int slot, ObjectRecord r)
	{
		// Bit 15 of A marks a fired shot. Casings carry a small countdown instead.
		if ((r.A & 0x8000) != 0)
		{
			_e.MoveWithVelocity(r, 0);
			// A shot leaves when Y is outside 0x2000..0xC7FF or X is outside -0x800..0x97FF,
			// counted with 16-bit wrap.
			if ((r.Y - 8192 & 0xFFFF) >= 0xA800)
			{
				if ((r.A & 0x0003) == 0x0003)
				{
					int blast = _e.PoolB.Allocate();
					if (blast >= 0)
					{
						ObjectRecord puff = Slot(blast);
						puff.Kind = _e.Explosion(EnemySystem.SmallExplosion);
						puff.Mode = 0;
						puff.X = r.X;
						puff.Y = r.Y;
						puff.Vx = 0x1C;
					}
				}
				return After.Free;
			}
			if ((r.X + 2048 & 0xFFFF) >= 0xA000)
			{
				return After.Free;
			}
			Sprites?.DrawBulletFlat(57301, r.X, r.Y);
			return After.Keep;
		}
		// A casing starts with an A of 24 and is freed on its 24th step.
		if (--r.A == 0)
		{
			return After.Free;
		}
		if (r.Y >= 0xC800)
		{
			// bounce off the ground
			int bounce = (r.Vy & 0x8000) != 0 ? r.Vy : -r.Vy & 0xFFFF;
			bounce = 0x8000 | bounce >> 1;
			r.Vy = (ushort)(0x8000 | bounce >> 1);
			// Y snaps to one above an 8-row boundary with a zero low byte, so high byte 0xC9
			// becomes 0xC7.
			r.Y = (ushort)((((r.Y >> 8) & 0xF8) - 1 & 255) << 8);
		}
		// vy >> 16 is 1 only when adding the gravity carried out of 16 bits.
		int vy = r.Vy + 128;
		r.Vy = (ushort)vy;
		_e.MoveWithVelocity(r, vy >> 16);
		if (r.Y >= 0xF000 || r.X >= 0x9000)
		{
			return After.Free;
		}
		// (A << 1 & 12) >> 2 equals (A >> 1) & 3, so the casing's frame changes every two steps.
		Sprites?.DrawBulletFlat(CasingFrames[(r.A << 1 & 12) >> 2], r.X, r.Y);
		return After.Keep;
	}

	private static readonly int[] PartRing = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0xC8, 0x98, 0x00, 0xE0 };
	private static readonly int[] PartSize = { 0, 0, 0, 0, 0, 0, 1, 0xFF, 1, 1 };
	private static readonly int[] FirstStates =
	{
		25, 25,                          // the two legs
		43, 43, 41,                      // two hitbox parts and the core
		28,                              // the cannon
		45, 39, 39,                      // the gun and two ring parts
		50, 50,                          // two cables
	};

	private static readonly int[] DebrisBytes =
	{
		0x00, 0xF0, 0xF0, 0xEC, 0x10, 0x00,
		0xEC, 0xF8, 0x00, 0x10, 0xF0, 0x23,
	};

	private static readonly int[] CasingFrames = { 61373, 61377, 61381, 61373 };
}
