using Synolor.Core.Objects;
using Synolor.Core.Sound;
using Synolor.Core.Stage;

namespace Synolor.Core.Flow;

/// <summary>
/// The intro module: the logo, the city, the planet, the continue, the clouds.
/// </summary>
public sealed class IntroScreen
{
	/// <summary>The scene each set-up sub-module sets up.</summary>
	public static readonly IReadOnlyDictionary<int, int> SetUps = new Dictionary<int, int>
	{
		[0] = 0, [5] = 1, [9] = 2, [11] = 3, [19] = 4, [23] = 5, [28] = 6,
	};

	/// <summary>The last sub-module.</summary>
	public const int LastSub = 33;

	private readonly ushort[] _target;
	private readonly ushort[] _shown = new ushort[256];
	private readonly Slot[] _slots = Enumerable.Range(0, 16).Select((_) => new Slot()).ToArray();
	private readonly List<Objects.OamEntry> _sprites = new();

	private IntroTables _tables;
	private int _scene = -1;
	private int _main;
	private int _sub;
	private int _math;
	private int _bg1H;
	private int _bg1V;
	private int _bg2H;
	private int _bg2V;
	private int _mode7Scale;

	// Counters the routines step, $E04 through $E10.
	private int _e04;
	private int _e06;
	private int _e08;
	private int _e0A;
	private int _e0C;
	private int _e0E;
	private int _e10;

	/// <summary>Builds the screen, bound to the gamedata it shows.</summary>
	public IntroScreen(IntroTables tables)
	{
		_tables = tables;
		Sound = new SoundQueue();
		// A copy, so fades and loads never write into the tables.
		_target = _tables.StartTarget.ToArray();
	}

	/// <summary>The sound queue the module pushes to.</summary>
	public SoundQueue Sound { get; set; }

	/// <summary>The sub-module, which is the routine index.</summary>
	public int Sub { get; private set; }

	/// <summary>The $E0 general timer.</summary>
	public int Timer { get; private set; }

	/// <summary>The $E2 fade rate; 0 when idle, bit 15 set while fading in.</summary>
	public int Fade { get; private set; }

	/// <summary>The stepped counters as shown, $E04 through $E10.</summary>
	public (int Z04, int Z06, int Z08, int Z0A, int Z0C, int Z0E, int Z10) Counters =>
		(_e04, _e06, _e08, _e0A, _e0C, _e0E, _e10);

	/// <summary>The palette the fades approach.</summary>
	public IReadOnlyList<ushort> Target => _target;

	/// <summary>The sub-module has reached its end.</summary>
	public bool Done { get; private set; }

	/// <summary>The scene, if one was set up this step; otherwise -1.</summary>
	public int SetUpScene { get; private set; } = -1;

	/// <summary>Puts the module back at its start.</summary>
	public void Reset()
	{
		Sub = Timer = Fade = 0;
		Done = false;
		_scene = SetUpScene = -1;
		_e04 = _e06 = _e08 = _e0A = _e0C = _e0E = _e10 = 0;
		_bg1H = _bg1V = _bg2H = _bg2V = _main = _sub = _math = 0;
		_mode7Scale = 256;
		Array.Copy(_tables.StartTarget.ToArray(), _target, 256);
		foreach (Slot slot in _slots)
		{
			slot.State = slot.X = slot.Y = slot.Count = slot.Set = slot.Variant = 0;
		}
		_sprites.Clear();
	}

	/// <summary>
	/// Ends the module: clears the screen designations and the sprites and marks
	/// it done.
	/// </summary>
	public void Skip()
	{
		_main = _sub = 0;
		_sprites.Clear();
		Done = true;
	}

	/// <summary>One frame, advancing the sub-module by one routine.</summary>
	public void Step(int clock, Rng rng)
	{
		// Cleared every step, so it reports only the frame of a set-up.
		SetUpScene = -1;
		Clock = clock;
		StepFade(clock);
		switch (Sub)
		{
			case 0: SetUp(0); FadeIn(); Next(); break;
			case 2: Sound.LoadDeferred(33020); Next(); break;
			case 3: Locket(); break;
			case 5: SetUp(1); FadeIn(); Sound.Push(110); Sound.Push(99); Next(); break;
			case 7: City(); break;
			case 9: SetUp(2); FadeIn(); Next(); break;
			case 10: City2(); break;
			case 11: SetUp(3); FadeIn(); Next(); break;

			case 12:
			case 16:
				if (--Timer == 0) { Next(); }
				break;

			case 13: Sprites(() => PlanetToRed(rng)); break;
			case 14:
				_sprites.Clear();
				// New explosions start while Timer is 192 to 64; the last 63 frames only run those
				// already going.
				if (Timer >= 64) { StartExplosion(rng); }
				RunSlots();
				if (--Timer == 0) { Next(); }
				break;

			case 15: Sprites(PlanetToDark); break;
			case 17: Sprites(() => Ring(rng), fadeOutAfter: true); break;
			case 18:
				_sprites.Clear();
				RunSlots();
				if (Fade == 0) { Next(); }
				break;

			// Sprites were cleared, so the first hand frame is drawn on the set-up frame too.
			case 19: _sprites.Clear(); SetUp(4); Draw(60567, 16384, 14336); FadeIn(); Next(); break;
			case 21: Sprites(Hand, fadeOutAfter: true); break;
			case 23: SetUp(5); Next(); break;
			case 24: Pilot(); break;
			case 25: if (--Timer == 0) { Next(); } break;
			case 26: FadeOut(); Next(); break;
			case 28: SetUp(6); Next(); break;
			case 29: if (CloudsRise()) { Next(); } break;
			case 30: if (CloudsHover()) { Next(); } break;
			case 31:
				if (CloudsLeave()) { _e0A = 256; Next(); }
				break;
			case 32:
				if (CloudsFade()) { Next(); }
				break;
			// Sub stays 33, so later steps keep calling Skip.
			case LastSub: Skip(); break;
			default:
				// The subs without a case wait here for the running fade to finish.
				if (Fade == 0) { Next(); }
				break;
		}
	}

	/// <summary>The module as the render layer shows it.</summary>
	public IntroView View(int brightness) => new(
		_scene, [.. _shown], _bg1H, _bg1V, _bg2H, _bg2V,
		_main, _sub, _math, Mode7Shown, [.. _sprites], brightness);

	/// <summary>
	/// &amp;&amp; binds tighter than ||, so this adds 2 for all of sub 31, but in sub 32 only while
	/// _e0A is at least 4.
	/// </summary>
	private int Mode7Shown =>
		_mode7Scale + (Sub == 31 || Sub == 32 && _e0A >= 4 ? 2 : 0);

	private void Next() => Sub++;

	private void FadeIn() => Fade = 32768;

	private void FadeOut() => Fade = 256;

	private void Sprites(Func<bool> routine, bool fadeOutAfter = false)
	{
		_sprites.Clear();
		if (!routine()) { return; }
		if (fadeOutAfter) { FadeOut(); }
		Next();
	}

	private void Sprites(Action routine)
	{
		_sprites.Clear();
		routine();
	}

	/// <summary>
	/// One frame of the fade: a fade in adds four until it reaches 33024, then
	/// copies the target to the shown buffer; a fade out subtracts four. Half the
	/// buffer is rescaled each frame, the halves taking turns.
	/// </summary>
	private void StepFade(int clock)
	{
		if (Fade == 0) { return; }
		if ((Fade & 0x8000) != 0)
		{
			// On reaching 33024 the target is copied over whole, so the shown colours end exactly
			// on the target.
			if ((Fade += 4) == 33024)
			{
				Fade = 0;
				Array.Copy(_target, _shown, 256);
				return;
			}
		}
		else
		{
			Fade -= 4;
		}
		// Only half the palette is rescaled per frame: odd clocks redo entries 0 to 127 and even
		// clocks 128 to 255. A fade in runs from 32768 to 33024, and a fade out from 256 to 0, so
		// each takes 64 frames.
		int first = (clock & 1) != 0 ? 0 : 128;
		for (int entry = first; entry < first + 128; entry++)
		{
			_shown[entry] = PaletteBuffer.Scale(_target[entry], Fade);
		}
	}

	/// <summary>
	/// Scales sixteen entries into the shown buffer, read from the target buffer
	/// unless another is given.
	/// </summary>
	private void Scale(int first, int factor, ushort[] from = null)
	{
		from ??= _target;
		for (int entry = first; entry < first + 16; entry++)
		{
			_shown[entry] = PaletteBuffer.Scale(from[entry], factor);
		}
	}

	/// <summary>$17:C413 — one set-up: its colour loads, then the display state.</summary>
	private void SetUp(int scene)
	{
		IntroScene set = _tables.Scenes[scene];
		_scene = scene;
		SetUpScene = scene;
		foreach (IntroColours loads in set.Loads)
		{
			for (int colour = 0; colour < loads.Colours.Count; colour++)
			{
				(loads.Shown ? _shown : _target)[loads.First + colour] = loads.Colours[colour];
			}
		}
		(_main, _sub, _math) = (set.Main, set.Sub, set.Math);
		(_bg1H, _bg1V, _bg2H, _bg2V) = (0, 0, 0, 0);
		switch (scene)
		{
			case 0:
				Array.Clear(_shown);
				Timer = 320;
				break;
			case 1:
				_bg2H = 224;
				_bg2V = 160;
				Timer = 512;
				break;
			case 2:
				_bg2V = 160;
				Timer = 1024;
				_e04 = 0;
				break;
			case 3:
				Timer = 192;
				break;
			case 4:
				Timer = 0;
				_e04 = 0;
				break;
			case 5:
				Timer = 0;
				break;
			case 6:                                    // the clouds
				_bg1H = 64;
				_mode7Scale = 128;
				Timer = 384;
				_e04 = 192;
				_e06 = 36864;
				_e08 = 32768;
				_e0C = _e0E = 0;
				break;
		}
	}

	/// <summary>
	/// $17:C45C, still in scene 0: the logo darkens, then the module fades out.
	/// </summary>
	private void Locket()
	{
		Timer--;
		if (Timer == 318) { _sub = 2; }
		int progress = Timer - 64;
		// Timer runs 319 down to 64, so the factor rises from 0 to 255. For the last 64 frames it
		// stays where it ended.
		if (progress >= 0) { Scale(32, (progress ^ 255) & 255); }
		if (Timer == 0)
		{
			FadeOut();
			Next();
		}
	}

	/// <summary>$17:C350 — scene 1: the City drifts and darkens.</summary>
	private void City()
	{
		// The 64-frame fade out starts with 112 frames left, so it ends 48 frames before the sub
		// does.
		if (Timer == 112) { FadeOut(); }
		if (--Timer == 0)
		{
			Next();
			return;
		}
		// Timer 511 gives angle 255, so BG2 starts near (223, 159) and moves toward 0.
		int angle = (Timer >> 1) & 0xFF;
		_bg2H = (angle * 224) >> 8;
		_bg2V = (angle * 160) >> 8;
	}

	/// <summary>
	/// $17:C382 — scene 2: the pan and its colour cycle through 24 steps.
	/// </summary>
	private void City2()
	{
		if (Timer == 112) { FadeOut(); }
		if (--Timer == 0)
		{
			Next();
			return;
		}
		int angle = (Timer >> 2) & 0xFF;
		// Subtraction binds before &, and angle * 256 >> 8 is angle, so this is 255 - angle. For
		// angle 255, BG2 ends at H 0 and V 264 - 127 = 137.
		_bg2H = 255 - ((angle * 128 * 2 >> 8) & 0xFF) & 0xFFFF;
		_bg2V = 264 - ((angle * 64 * 2 >> 8) & 0xFF) & 0xFFFF;
		// For the last 47 frames the light cycle stops.
		if (Timer < 48) { return; }
		_e04 = (_e04 + 1) % 24;
		// The index is _e04 / 4, from 0 to 5, so each of six light rows holds for four frames.
		IReadOnlyList<ushort> lights = _tables.CityLights[((_e04 >> 1) & 0xFE) >> 1];
		// While a fade runs, the lights go into the target so the fade carries them. Otherwise
		// they go straight on screen.
		var buffer = Fade != 0 ? _target : _shown;
		for (int colour = 0; colour < 16; colour++) { buffer[16 + colour] = lights[colour]; }
	}

	/// <summary>
	/// $17:C757 — the planet blends from blue to red while explosions run.
	/// </summary>
	private bool PlanetToRed(Rng rng)
	{
		StartExplosion(rng);
		RunSlots();
		if (++Timer == 128)
		{
			Timer = 192;
			for (int backdrop = 48; backdrop < 64; backdrop++) { _shown[backdrop] = 0; }
			return true;
		}
		for (int colour = 0; colour < 16; colour++)
		{
			_shown[colour] = PaletteBuffer.Mix(_tables.PlanetBlue[colour], _tables.PlanetRed[colour], Timer * 2);
		}
		return false;
	}

	/// <summary>$17:C7B2, from red to the dark planet; then the sparks are placed.</summary>
	private bool PlanetToDark()
	{
		RunSlots();
		if (++Timer == 128)
		{
			Timer = 64;
			(_e06, _e04) = (0, 0);
			(_main, _sub) = (1, 18);
			// Slots 0 to 5 are reset to idle sparks, dropping any explosion in them. Ring later
			// sets them running.
			for (int spark = 0; spark < 6; spark++)
			{
				(int x, int y, int set, int variant) = _tables.Continue.Sparks[spark];
				_slots[spark].State = 0;
				_slots[spark].X = x;
				_slots[spark].Y = y;
				_slots[spark].Set = set;
				_slots[spark].Variant = variant;
			}
			return true;
		}
		for (int colour = 0; colour < 16; colour++)
		{
			_shown[colour] = PaletteBuffer.Mix(_tables.PlanetDark[colour], _tables.PlanetRed[colour], 254 - Timer * 2);
		}
		return false;
	}

	/// <summary>
	/// $17:C837, the Ring: the backdrop fades out and in again while the ring
	/// colours turn and sparks start.
	/// </summary>
	private bool Ring(Rng rng)
	{
		RunSlots();
		// This counts frames. The backdrop factor rises over 1 to 255, holds to 287, falls to 543,
		// rises over 545 to 799, holds to 831, falls to 1087, and at 1088 the sub ends.
		int b = (_e06 += 1);
		if (b < 256)
		{
			Scale(48, b & 0xFF);
		}
		else if (b >= 288)
		{
			if (b < 544)
			{
				// Here b - 544 is negative; the XOR and mask give 255 at b = 288, falling to 0 at
				// b = 543.
				Scale(48, (b - 544 ^ 255) & 0xFF);
			}
			else if (b == 544)
			{
				_bg2H = 256;
				Scale(48, 0);
			}
			else if (b < 800)
			{
				Scale(48, (b - 544) & 0xFF);
			}
			else if (b >= 832)
			{
				if (b >= 1088)
				{
					(_main, _sub, _math) = (0b10001, 0, 0);
					return true;
				}
				Scale(48, (b - 1088 ^ 255) & 0xFF);
			}
		}
		_bg1H = 256;
		Timer = (Timer + 1) % 77;
		// Timer cycles 0 to 76, so the row index is Timer / 8, from 0 to 9.
		IReadOnlyList<int> row = _tables.Continue.RingRows[(Timer & 0x00F8) >> 3];
		for (int colour = 0; colour < 16; colour++) { _shown[16 + colour] = (ushort)row[colour]; }
		// Values 0 to 31 are drawn, so a given frame starts a spark about 6 times in 32. A spark
		// already running keeps its count.
		int spark = rng.Next() & 0x1F;
		if (spark < 6)
		{
			_slots[spark].State = Spark;
		}
		return false;
	}

	/// <summary>$17:C894-$C8F3.</summary>
	private void StartExplosion(Rng rng)
	{
		if (_e0A != 0)
		{
			_e0A--;
			return;
		}
		Slot free = _slots.FirstOrDefault((_) => _.State == 0);
		if (free == null) { return; }
		free.State = Bang;
		free.X = (rng.Next() & 0x1FFF) + 12288;
		// The addition happens before the shift, so Y lies in 8192 to 16383. X lies in 12288 to
		// 20479.
		free.Y = (rng.Next() & 0x3FFF) + 16384 >> 1;
		free.Count = 128;
		// At most one explosion starts every 17 frames. Rows 224 to 239 are restored here, since a
		// dimming explosion rescales them.
		_e0A = 16;
		for (int colour = 0; colour < 16; colour++) { _shown[224 + colour] = _target[208 + colour]; }
	}

	/// <summary>
	/// $17:C920, the explosion and spark slots: explosions count down and dim,
	/// sparks count up through their frames.
	/// </summary>
	private void RunSlots()
	{
		foreach (Slot slot in _slots)
		{
			if (slot.State == Bang)
			{
				if (--slot.Count == 0) { slot.State = 0; }
				else if (slot.Count >= 31)
				{
					// (Count >> 1) & 0xC steps 0, 4, 8, 12, picking among four definitions spaced
					// 4 apart.
					Draw(60335 + ((slot.Count >> 1) & 0xC), slot.X, slot.Y);
				}
				else
				{
					Draw(60351 + ((slot.Count >> 1) & 0xC), slot.X, slot.Y);
					for (int colour = 0; colour < 16; colour++)
					{
						// The dimming factor is Count * 8: 240 at Count 30, down to 8 at Count 1.
						_shown[224 + colour] = PaletteBuffer.Scale(_shown[208 + colour], (slot.Count << 3) & 0xFF);
					}
				}
			}
			else if (slot.State == Spark)
			{
				if (++slot.Count == 60)
				{
					slot.State = 0;
					slot.Count = 0;
				}
				else
				{
					// Count 1 to 59 gives frames 0 to 14, each held four frames. Set picks a block
					// of 15.
					IReadOnlyList<SpritePiece> frame =
						_tables.Continue.SparkFrames[15 * slot.Set + ((slot.Count & 0x3C) >> 2)];
					DefinitionSprites.Draw(_sprites, frame, slot.X, slot.Y, slot.Variant, large: true);
				}
			}
		}
	}

	/// <summary>$17:C9FE, the hand: three frames, then it drops away.</summary>
	private bool Hand()
	{
		int time = ++Timer;
		if (time < 32) { Draw(60567, 16384, 14336); }
		else if (time < 48) { Draw(60571, 16384, 14336); }
		else if (time < 128) { Draw(60575, 16384, 14336); }
		else if (time < 256)
		{
			// The step grows by 4 each frame, so the hand speeds up as it drops.
			_e04 = (_e04 + (time - 128) * 4) & 0xFFFF;
			Draw(60575, 16384, ((_e04 + 28672) & 0xFFFF) >> 1);
		}
		else { return true; }
		return false;
	}

	/// <summary>$17:CA09, the pilot scene: the scroll in, then the backdrop fade.</summary>
	private void Pilot()
	{
		int time = ++Timer;
		if (time < 257)
		{
			_bg1H = time;
			return;
		}
		if (time == 512)
		{
			Timer = 256;
			Next();
			return;
		}
		if (time == 258) { _sub = 2; }
		Scale(48, time & 0xFF);
	}

	/// <summary>$17:CA36, the ship rising through the clouds as their colours fade in.</summary>
	private bool CloudsRise()
	{
		// The target rows are reloaded every frame.
		for (int colour = 0; colour < 16; colour++) { _target[128 + colour] = _tables.CloudFade[colour]; }
		if (_e08 != 0)
		{
			// Starts at 32768, so the factor's low byte climbs 2 to 254 over 128 frames, then the
			// cloud fade stops.
			if ((_e08 += 2) == 0x8100) { _e08 = 0; }
			else { foreach (int row in CloudRows) { Scale(row, _e08 & 0xFF); } }
		}
		Scroll();
		_sprites.Clear();
		Script();
		// The step shrinks by one each frame from 192, so the rise slows and stops after 192
		// frames.
		_e04--;
		_e06 = (_e06 - _e04) & 0xFFFF;
		Draw(60963 + (Clock & 4), 16384, _e06);
		if (_e04 != 0) { return false; }
		_e08 = 256;
		_e10 = 0;
		return true;
	}

	/// <summary>$17:CA89 — the hover, with its own frames once the count falls to 48.</summary>
	private bool CloudsHover()
	{
		Scroll();
		_sprites.Clear();
		Script();
		if (_e08 == 48) { Sound.Push(66); }
		int frame;
		if (_e08 <= 48)
		{
			_e10 = (_e10 + 1) % 12;
			// _e10 & 12 gives 0, 4 or 8: three frames, four frames each.
			frame = 60971 + (_e10 & 12);
		}
		else
		{
			frame = 60963 + (Clock & 4);
		}
		Draw(frame, 16384, _e06);
		// Ends on the frame after _e08 passes 0, leaving 128 as the scale for the climb.
		if (--_e08 >= 0) { return false; }
		_e08 = 128;
		return true;
	}

	/// <summary>$17:CACC — the climb away, trailing beams.</summary>
	private bool CloudsLeave()
	{
		_e08 += 2;
		_mode7Scale = _e08 & 0xFFFF;
		Scroll();
		_sprites.Clear();
		Script();
		_e04 += 4;
		_e06 = (_e06 - _e04) & 0xFFFF;
		int frame = 60983 + (Clock & 4);
		Draw(frame, 16384, _e06);
		Beams(frame + 8, 15232, (_e06 + 5120) & 0xFFFF);
		// Ends once _e06 + 4096 has bit 15 set, in 16-bit terms.
		return ((_e06 + 4096) & 0x8000) != 0;
	}

	/// <summary>$17:CB9F — the clouds fade out while the beams remain.</summary>
	private bool CloudsFade()
	{
		// _e0A starts at 256, so the fade runs 64 frames, with the factor from 252 down to 0.
		if (_e0A - 4 < 0) { return true; }
		_e0A -= 4;
		foreach (int row in CloudRows) { Scale(row, _e0A & 0xFF); }
		_e08 += 2;
		_mode7Scale = _e08 & 0xFFFF;
		Scroll();
		_sprites.Clear();
		Beams(61011 - ((_e0A >> 4) & 12), 15232, 0);
		return false;
	}

	private void Beams(int frame, int x, int yStart)
	{
		int y = yStart;
		do
		{
			// This is a do-while, so at least one pair is always drawn, 2304 apart, stepping 2048
			// until y reaches 36864.
			y = (y + 2048) & 0xFFFF;
			Draw(frame, x, y);
			Draw(frame, x + 2304, y);
		} while (y < 36864);
	}

	private void Scroll()
	{
		Timer++;
		_bg1V = (-Timer) & 0xFFFF;
	}

	/// <summary>
	/// $17:C88F: fire the script entries that are due, then move the launched
	/// clouds down, dropping those that leave the screen.
	/// </summary>
	private void Script()
	{
		_e0C++;
		// Every entry due by this frame fires. The script must end with a time _e0C never reaches,
		// or the index runs off the table.
		while (_e0C >= _tables.CloudScript[_e0E].Item1)
		{
			int action = _tables.CloudScript[_e0E++].Item2;
			if ((action & 0x8000) != 0)
			{
				IReadOnlyList<ushort> fade = _tables.CloudColours[action & 15];
				for (int colour = 0; colour < 16; colour++) { _shown[128 + colour] = fade[colour]; }
				continue;
			}
			int cloud = action >> 8;
			// Only slots 0 to 5 are moved below, so a cloud shows only when cloud / 24 is below 6.
			Slot slot = _slots[cloud / 24];
			// This parses as (((cloud + 5560) & 8) ^ 8) << 11, so X is either 8192 or 24576, a
			// left or right column.
			slot.X = ((cloud + 5560 & 8 ^ 8) << 11) + 0x2000;
			slot.State = 1;
			slot.Y = 0xE000;
			// For clouds, Count holds the frame definition to draw, 60939 plus 4 per step of the
			// low nibble.
			slot.Count = 60939 + 4 * (action & 15);
		}
		for (int s = 0; s < 6; s++)
		{
			Slot slot = _slots[s];
			if (slot.State == 0) { continue; }
			// Y falls by 1024 per frame and wraps at 16 bits from 0xE000. The cloud is dropped
			// once the top nibble reads 0xC.
			if (((slot.Y = (slot.Y + 1024) & 0xFFFF) & 0xF000) == 0xC000) { slot.State = 0; continue; }
			Draw(slot.Count, slot.X, slot.Y);
		}
	}

	private int Clock { get; set; }

	private void Draw(int definition, int x, int y)
		=> DefinitionSprites.Draw(
			_sprites, _tables.Frames[definition], x, y, 0, large: true);

	// One explosion, spark or cloud.
	private sealed class Slot
	{
		public int State;
		public int X, Y;
		public int Count;
		public int Set;
		public int Variant;
	}

	private const int Bang = 1;
	private const int Spark = 2;

	/// <summary>The first entries of the palette rows the cloud fades scale.</summary>
	private static readonly int[] CloudRows = { 0, 16, 128, 144, 192 };
}
