using Synolor.Assets;
using Synolor.Assets.Pack;
using Synolor.RomTools;

namespace Synolor.Convert;

/// <summary>
/// The converter, which reads the rom and writes the asset pack.
/// </summary>
public static partial class BasePackConverter
{
	/// <summary>
	/// The intro's screens: every scene's set-up replayed (RomTools IntroScreens), each scene's palette
	/// and screen written, and the intro's own file with its scenes, frames, placements and timing.
	/// </summary>
	private static void WriteIntro(SnesRom rom, PackWriter w)
	{
		// One memory serves every scene, so each set-up replays on top of the state the earlier
		// scenes left, and the scenes must run in IntroScreens.Scenes order.
		var memory = IntroScreens.StartMemory(rom);
		// The fades' target ($7E:2000): white from entry 1 on before the scenes' palette programs run.
		var target = new int[256];
		// 32767 is $7FFF, all three 5-bit channels at 31; entry 0 stays 0.
		for (var c = 1; c < 256; c++)
			target[c] = 32767;
		var targetImage = target.ToList();
		var scenes = new List<IntroSceneInfo>();
		foreach (var scene in IntroScreens.Scenes)
		{
			// SetUp must come before WriteIntroScreen, which reads video memory as it stands at
			// that point.
			IntroScreens.SetUp(rom, scene, memory);
			var palettes = Palettes.ReadList(rom, scene.PaletteProgram)
				.Select(item => PaletteLoad(target, item)).ToList();
			var name = "intro-" + scene.Name;
			w.WriteJson($"palettes/screen-{name}.json", new PaletteFile($"screen-{name}",
				Enumerable.Range(0, 256).Select(c => Bgr555.ToHex(target[c])).ToList(), target.ToList(), [],
				$"The fades' target ($7E:2000) once the {scene.Name} scene's set-up ran its palette program " +
				$"$01:{scene.PaletteProgram:X4} (the earlier scenes' colours stay where it loads none). What the screen shows is faded " +
				"from it by the logic (Core IntroScreen)."));
			WriteIntroScreen(w, scene, name, memory);
			scenes.Add(new IntroSceneInfo(scene.Name, name, palettes, scene.Name == "clouds" ? 7 : 1,
				scene.Main, scene.Sub, scene.MathControl, scene.Math, $"Set-up ${scene.Start:X6}-${scene.End:X6}."));
		}

		// The frames, read address by address.
		var frames = new SortedDictionary<string, List<int[]>>(StringComparer.Ordinal);
		// Frame records are 4 bytes apart: this run holds 38 of them and the last run 19.
		for (var address = 60215; address <= 60363; address += 4)
			Frame(address);
		foreach (var address in new[] { 60567, 60571, 60575 })
			Frame(address);
		for (var address = 60939; address <= 61011; address += 4)
			Frame(address);

		// The placement table, read up to and including its $FFFF row.
		var placements = new List<int[]>();
		// Each row is two words, 4 bytes. The loop's only bound is the $FFFF row, which is kept as
		// the last row.
		for (var entry = 35700;; entry += 4)
		{
			placements.Add([rom.Word(19, entry), rom.Word(19, entry + 2)]);
			if (rom.Word(19, entry) == 65535)
				break;
		}
		// One time row per value of the low 4 bits among rows with bit 15 set, so a highest value
		// of 3 gives 4. Max throws if no row has bit 15 set.
		var forced = placements.Where(e => e[0] != 65535 && (e[1] & 0x8000) != 0)
			.Max(e => e[1] & 0x0F) + 1;
		// Row f is six $FFFF words, then 2f, 2f+16, 2f+32 and 2f+48; f = 2 ends 4, 20, 36, 52.
		var time = Enumerable.Range(0, forced)
			.Select(f => new List<int>(Enumerable.Repeat(65535, 6)) { 2 * f, 2 * f + 16, 2 * f + 32, 2 * f + 48 })
			.ToList();
		w.WriteJson("screens/intro/intro.json", new IntroFile(
			"The intro story (mode 2, $05:8000; docs/flow-findings.md section 9). See PackModel IntroFile for the fields.",
			scenes, targetImage, Enumerable.Range(0, 6).Select(Channel).ToList(),
			Words(316075, 16), Words(316845, 16), Words(317069, 16), Words(318717, 16), time, placements, frames));

		// A frame is the sprite definition at $04:address (as the continue's sparks at $04:EB37),
		// its pieces keyed "$04:AAAA", the form the game parses.
		void Frame(int address) => frames[$"$04:{address:X4}"] = WeaponSelect.Definition(rom, 0x40000 | address);

		// Count words from a long address.
		List<int> Words(int address, int count) => IntroScreens.Words(rom, address, count);

		// The city lights' colour channel: rows of 16 colours, 32 bytes apart from $1A:F993, so
		// channel 2 starts at $1A:F9D3.
		List<int> Channel(int channel) => Words(0x1AF993 + 32 * channel, 16);
	}

	/// <summary>A scene's tiles, layers and palette — what its screen is made of.</summary>
	/// <param name="mode7">Mode 7 screen; null takes it for the clouds scene only.</param>
	/// <param name="note">The screen's description in place of the default one.</param>
	/// <param name="moreBg1Maps">Further background-1 maps, drawn with the same tile sheet.</param>
	/// <param name="minTiles">The least number of tiles on each background sheet.</param>
	private static void WriteIntroScreen(PackWriter w, IntroScreens.Scene scene, string name, LoadedMemory memory,
		bool? mode7 = null, string? note = null, int[]? moreBg1Maps = null, int minTiles = 0)
	{
		var chrSheets = new SortedDictionary<string, ChrSheetInfo>(StringComparer.Ordinal);
		var layers = new List<ScreenLayerInfo>();
		var vram = memory.Vram;

		// The mode 7 screens keep their tile numbers in the low bytes of VRAM words 0-$3FFF and their
		// tiles in the high bytes.
		if (mode7 ?? scene.Name == "clouds")
		{
			var tiles = Enumerable.Range(0, 16384).Select(i => (int)vram[2 * i]).ToList();
			// A mode 7 tile is 64 bytes in the high bytes of words 64t to 64t+63, so tile 2 uses
			// the odd bytes 257 to 383.
			CheckKnown(memory, from t in tiles.Distinct()
							   from word in Enumerable.Range(64 * t, 64)
							   select 2 * word + 1, name, "mode 7 tile");
			var tileBytes = Enumerable.Range(0, 16384).Select(i => vram[2 * i + 1]).ToArray();
			chrSheets["m7"] = Sheet(w, $"{name}-m7", tileBytes, 0, 256, 8,
				"the high bytes of VRAM words 0-$3FFF ($7F:8000 by $00:8869)");
			layers.Add(new ScreenLayerInfo("bg1", "m7", 0, 0, 128, 128, tiles,
				$"Mode 7: tile numbers (the low bytes of words 0-$3FFF, built by {(note == null ? "$05:904C" : "$05:9089")} at $7F:C000 and sent by $00:883A); the map wraps."));
		}
		else
		{
			// Background 1 and 2, then any further background-1 maps.
			var bgs = new List<(string, int, int)>
			{
				("bg1", scene.Bg1Map, (scene.Chr & 0x0F) << 12),
				("bg2", scene.Bg2Map, scene.Chr >> 4 << 12)
			};
			// Turns a VRAM word address into $2107 map bits and keeps BG1's size bits: $5800 gives
			// $58. The base computed below turns them back, and the address's low 10 bits are
			// lost.
			foreach (var extra in moreBg1Maps ?? [])
				bgs.Add(($"bg1-{extra:X4}", extra >> 10 << 2 | scene.Bg1Map & 3, (scene.Chr & 0x0F) << 12));
			// Index 1 is BG2 only because the extra maps are added after it.
			if (note != null && ((scene.Main | scene.Sub) & 2) == 0)
				bgs.RemoveAt(1); // BG2 is shown on neither screen
			foreach (var (which, mapBits, chrBase) in bgs)
			{
				var mapWord = mapBits >> 2 << 10;
				var width = (mapBits & 1) != 0 ? 64 : 32;
				var height = (mapBits & 2) != 0 ? 64 : 32;
				var entries = new List<int>();
				for (var row = 0; row < height; row++)
					for (var col = 0; col < width; col++)
					{
						// Maps are 32 x 32 screens of $400 words. A 64-wide map puts its lower
						// screens at 2 and 3, and a 32 x 64 map at 1. Row 40, column 10 of a 64 x
						// 64 map is base + $800 + 266.
						var screen = (col >= 32 ? 1 : 0) + (row >= 32 ? width == 64 ? 2 : 1 : 0);
						var address = mapWord + 0x400 * screen + 32 * (row % 32) + col % 32;
						entries.Add(vram[2 * address] | vram[2 * address + 1] << 8);
					}
				// A described screen blanks the entries whose tiles hold bytes no load wrote.
				if (note != null)
					for (var i = 0; i < entries.Count; i++)
						if (Enumerable.Range(2 * (chrBase + 16 * (entries[i] & 0x3FF)), 32).Any(b => !memory.VramWritten[b & 0xFFFF]))
							entries[i] = 0;
				// The sheet loop parses the hex after "bg-", so the key must keep this form.
				var chr = $"bg-{chrBase:X4}"; // shared by the scene's layers with that CHR base
				CheckKnown(memory, from tile in entries.Select(e => e & 0x3FF).Distinct()
								   from word in Enumerable.Range(2 * (chrBase + 16 * tile), 32)
								   select word, name, $"{which} tile");
				layers.Add(new ScreenLayerInfo(which, chr, 0, mapWord, width, height, entries,
					$"$210{(which == "bg1" ? 7 : 8)} = ${mapBits:X2}: {width} x {height} entries row by row (the original's 32 x 32 screens joined)."));
			}

			// One sheet per CHR base, with as many tiles as its layers' highest entry needs.
			foreach (var sheetGroup in layers.GroupBy(l => l.Chr))
			{
				// Rounds the highest tile number up to a whole row of 16: 42 gives 48, and 48
				// gives 64.
				var tiles = (sheetGroup.SelectMany(l => l.Entries).Max(e => e & 0x3FF) + 16) / 16 * 16;
				var source = int.Parse(sheetGroup.Key[3..], System.Globalization.NumberStyles.HexNumber);
				tiles = Math.Max(tiles, (minTiles + 15) / 16 * 16);
				// The source is a word address, so its byte offset is twice it.
				chrSheets[sheetGroup.Key] = Sheet(w, $"{name}-{sheetGroup.Key}", vram, source * 2, tiles, 4, $"VRAM word ${source:X4}");
			}
		}

		// The sprite sheets, when either screen shows sprites or the scene is the planet or the hand.
		if (((scene.Main | scene.Sub) & 0x10) != 0 || scene.Name is "planet" or "hand")
		{
			// Byte $C000 is word $6000. 256 tiles of 32 bytes fill $2000 bytes, so the next page
			// starts at $E000.
			chrSheets["obj-page0"] = Sheet(w, $"{name}-obj0", vram, 0xC000, 256, 4,
				"VRAM word $6000 (sprite tiles 0-255; bytes no load wrote: zero)");
			chrSheets["obj-page1"] = Sheet(w, $"{name}-obj1", vram, 0xE000, 256, 4,
				"VRAM word $7000 (sprite tiles 256-511; bytes no load wrote: zero)");
		}

		w.WriteJson($"screens/{name}/screen.json", new ScreenFile(name,
			note ?? $"The intro's {scene.Name} scene as its set-up (${scene.Start:X6}) leaves video memory (RomTools IntroScreens); its logic (Core IntroScreen) " +
			"scrolls the layers, fades the palette and draws the sprites; intro.json has its PPU words.",
			$"palettes/screen-{name}.json", chrSheets, layers, scene.Main, [], []));
	}

	/// <summary>A tile sheet written as a PNG from <paramref name="data"/>, starting at byte <paramref name="start"/>.</summary>
	private static ChrSheetInfo Sheet(PackWriter w, string file, byte[] data, int start, int tiles, int bpp, string source)
	{
		var relative = $"chr/{file}.png";
		w.WritePng(relative, TileSheet(data, start, tiles, bpp));
		return new ChrSheetInfo(relative, bpp, tiles, source);
	}

	/// <summary>
	/// Stops the conversion at the first byte that no replayed load wrote; addresses wrap at 64K.
	/// </summary>
	private static void CheckKnown(LoadedMemory memory, IEnumerable<int> bytes, string screen, string what)
	{
		foreach (var address in bytes)
			if (!memory.VramWritten[address & 0xFFFF])
				throw new InvalidDataException($"{screen}: a {what} uses VRAM byte ${address:X4}, which no load the converter replays wrote");
	}
}
