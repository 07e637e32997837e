// A stand-in: the sound part of the made-up pack that replaces the pack a player's ROM gives. A
// 64-byte boot program and a small sound driver, both written for this pack in SPC700 machine code,
// and four made-up BRR samples. The driver echoes each command, keys a voice on for it, keys all off
// on $78 and hands back to the boot program's loader on $FF.

using Synolor.Assets.Pack;

namespace Synolor.Stubs;

/// <summary>Writes sound/*.bin and sound.json: the boot program, the driver, its samples and the sets.</summary>
public static class MadeUpSound
{
    /// <summary>Where the driver is loaded and started.</summary>
    public const int DriverAddress = 0x0800;

    /// <summary>The boot program's wait for $CC, where the driver goes back for a reload.</summary>
    private const int LoaderWait = 0xFFC9;

    /// <summary>
    /// The boot program, at $FFC0. It shows $AA/$BB on ports 0/1 and waits for $CC. Each new value
    /// on port 0 that is not the next data counter is a kick: the address on ports 2/3 goes to
    /// $02/$03 and the kick is echoed; port 1 at zero then starts the program there, otherwise data
    /// bytes follow, each taken from port 1 when port 0 shows its counter (0, 1, 2, ... in Y) and
    /// echoed.
    /// </summary>
    public static readonly byte[] BootProgram =
    {
        0xCD, 0xFF,             // FFC0       mov x,#$FF
        0xBD,                   // FFC2       mov sp,x
        0x8F, 0xAA, 0xF4,       // FFC3       mov $F4,#$AA
        0x8F, 0xBB, 0xF5,       // FFC6       mov $F5,#$BB
        0x78, 0xCC, 0xF4,       // FFC9 wait: cmp $F4,#$CC
        0xD0, 0xFB,             // FFCC       bne wait
        0xBA, 0xF6,             // FFCE kick: movw ya,$F6
        0xDA, 0x02,             // FFD0       movw $02,ya
        0xE4, 0xF4,             // FFD2       mov a,$F4
        0xF8, 0xF5,             // FFD4       mov x,$F5
        0xC4, 0xF4,             // FFD6       mov $F4,a
        0xF0, 0x1A,             // FFD8       beq go
        0x5D,                   // FFDA       mov x,a
        0x8D, 0x00,             // FFDB       mov y,#0
        0x3E, 0xF4,             // FFDD next: cmp x,$F4
        0xF0, 0xFC,             // FFDF       beq next
        0x7E, 0xF4,             // FFE1       cmp y,$F4
        0xD0, 0xE9,             // FFE3       bne kick
        0xE4, 0xF5,             // FFE5       mov a,$F5
        0xD7, 0x02,             // FFE7       mov [$02]+y,a
        0xCB, 0xF4,             // FFE9       mov $F4,y
        0xDD,                   // FFEB       mov a,y
        0x5D,                   // FFEC       mov x,a
        0xFC,                   // FFED       inc y
        0xD0, 0xED,             // FFEE       bne next
        0xAB, 0x03,             // FFF0       inc $03
        0x2F, 0xE9,             // FFF2       bra next
        0x1F, 0x02, 0x00,       // FFF4 go:   jmp [$0002+x]
        0, 0, 0, 0, 0, 0, 0,    // FFF7
        0xC0, 0xFF,             // FFFE       reset vector
    };

    /// <summary>
    /// The driver, at $0800: sets the DSP up from its table, then waits for a new byte on port 0
    /// and echoes it. $FF keys all voices off and jumps back to the loader; $78 keys all off; 0 is
    /// the idle value; any other command keys on voice (command &amp; 7) with its pitch's high byte at
    /// 8 + (command &gt;&gt; 3 &amp; 15).
    /// </summary>
    private static readonly byte[] DriverCode =
    {
        0x8F, 0x00, 0x04,       // 0800       mov $04,#0          last command
        0xCD, 0x00,             // 0803       mov x,#0
        0xF5, 0x6D, 0x08,       // 0805 init: mov a,!table+x
        0x30, 0x0B,             // 0808       bmi main
        0xC4, 0xF2,             // 080A       mov $F2,a
        0x3D,                   // 080C       inc x
        0xF5, 0x6D, 0x08,       // 080D       mov a,!table+x
        0xC4, 0xF3,             // 0810       mov $F3,a
        0x3D,                   // 0812       inc x
        0x2F, 0xF0,             // 0813       bra init
        0xE4, 0xF4,             // 0815 main: mov a,$F4
        0x2E, 0x04, 0x02,       // 0817       cbne $04,new
        0x2F, 0xF9,             // 081A       bra main
        0xC4, 0x04,             // 081C new:  mov $04,a
        0xC4, 0xF4,             // 081E       mov $F4,a           echo
        0x68, 0xFF,             // 0820       cmp a,#$FF
        0xF0, 0x38,             // 0822       beq reload
        0x68, 0x78,             // 0824       cmp a,#$78
        0xF0, 0x2C,             // 0826       beq stop
        0x68, 0x00,             // 0828       cmp a,#0
        0xF0, 0xE9,             // 082A       beq main
        0x2D,                   // 082C       push a
        0x28, 0x07,             // 082D       and a,#7
        0x5D,                   // 082F       mov x,a
        0xF5, 0x65, 0x08,       // 0830       mov a,!bits+x
        0xC4, 0x05,             // 0833       mov $05,a
        0x8F, 0x5C, 0xF2,       // 0835       mov $F2,#$5C        KOF
        0x8F, 0x00, 0xF3,       // 0838       mov $F3,#0
        0x7D,                   // 083B       mov a,x
        0x9F,                   // 083C       xcn a
        0x08, 0x03,             // 083D       or a,#3             the voice's PITCH high
        0xC4, 0xF2,             // 083F       mov $F2,a
        0xAE,                   // 0841       pop a
        0x5C,                   // 0842       lsr a
        0x5C,                   // 0843       lsr a
        0x5C,                   // 0844       lsr a
        0x28, 0x0F,             // 0845       and a,#$0F
        0x60,                   // 0847       clrc
        0x88, 0x08,             // 0848       adc a,#8
        0xC4, 0xF3,             // 084A       mov $F3,a
        0x8F, 0x4C, 0xF2,       // 084C       mov $F2,#$4C        KON
        0xFA, 0x05, 0xF3,       // 084F       mov $F3,$05
        0x2F, 0xC1,             // 0852       bra main
        0x8F, 0x5C, 0xF2,       // 0854 stop: mov $F2,#$5C
        0x8F, 0xFF, 0xF3,       // 0857       mov $F3,#$FF
        0x2F, 0xB9,             // 085A       bra main
        0x8F, 0x5C, 0xF2,       // 085C reload: mov $F2,#$5C
        0x8F, 0xFF, 0xF3,       // 085F       mov $F3,#$FF
        0x5F, LoaderWait & 0xFF, LoaderWait >> 8, // 0862 jmp $FFC9
        0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80, // 0865 bits
    };

    /// <summary>The driver: its code, then its DSP table (register, value pairs ending at $FF) at $086D.</summary>
    public static byte[] Driver()
    {
        var table = new List<byte>
        {
            0x6C, 0x20,     // FLG: out of reset, not muted, echo writes off
            0x5D, 0x03,     // DIR: the directory at $0300
            0x0C, 0x60, 0x1C, 0x60,     // MVOL
            0x2C, 0x00, 0x3C, 0x00,     // EVOL
            0x2D, 0x00, 0x3D, 0x00, 0x4D, 0x00, 0x5C, 0x00,     // PMON, NON, EON, KOF
        };
        for (int v = 0; v < 8; v++)
        {
            int b = v << 4;
            // Volume, pitch $1000, sample v & 3, ADSR: fast attack, quick decay to level 4, slow
            // sustain fall.
            table.AddRange(new byte[]
            {
                (byte)b, 0x50, (byte)(b + 1), 0x50, (byte)(b + 2), 0x00, (byte)(b + 3), 0x10,
                (byte)(b + 4), (byte)(v & 3), (byte)(b + 5), 0xFE, (byte)(b + 6), 0x94, (byte)(b + 7), 0x00,
            });
        }
        table.Add(0xFF);
        return [.. DriverCode, .. table];
    }

    /// <summary>
    /// Four samples at $1000: a square, a saw and a triangle wave, each 32 samples looping, and a
    /// fading noise burst of 128 samples that ends.
    /// </summary>
    public static byte[] Samples()
    {
        // A fixed 15-bit shift register, so the burst is the same on every run.
        int noise = 0x2A5B;
        int Next()
        {
            noise = (noise >> 1) | (((noise ^ (noise >> 1)) & 1) << 14);
            return (noise & 0xF) - 8;
        }
        return
        [
            .. Block(11, false, false, _ => 6), .. Block(11, true, true, _ => -6),
            .. Block(11, false, false, i => -8 + i / 2), .. Block(11, true, true, i => i / 2),
            .. Block(11, false, false, i => i < 8 ? i : 15 - i), .. Block(11, true, true, i => i < 8 ? -i : i - 16),
            .. Enumerable.Range(0, 8).SelectMany(b => Block(11 - b, b == 7, false, _ => Next())),
        ];
    }

    /// <summary>The directory at $0300: start and loop address of each sample.</summary>
    public static byte[] Directory()
    {
        int[] starts = { 0x1000, 0x1012, 0x1024, 0x1036 };
        return [.. starts.SelectMany(a => new[] { (byte)a, (byte)(a >> 8), (byte)a, (byte)(a >> 8) })];
    }

    /// <summary>One 9-byte BRR block without a filter: the header, then 16 nibbles, high nibble first.</summary>
    private static byte[] Block(int shift, bool end, bool loop, Func<int, int> nibble)
    {
        var block = new byte[9];
        block[0] = (byte)((shift << 4) | (loop ? 2 : 0) | (end ? 1 : 0));
        for (int i = 0; i < 16; i++)
        {
            block[1 + i / 2] |= (byte)((nibble(i) & 0xF) << ((i & 1) == 0 ? 4 : 0));
        }
        return block;
    }

    public static void Write(PackWriter writer)
    {
        var pieces = new List<SoundPieceInfo>();
        void Piece(string name, byte[] data)
        {
            var file = $"sound/{name}.bin";
            writer.WriteBytes(file, data);
            pieces.Add(new SoundPieceInfo(name, file, "made up", false, data.Length));
        }
        Piece("directory", Directory());
        Piece("samples", Samples());
        Piece("driver", Driver());
        writer.WriteBytes("sound/boot.bin", BootProgram);

        // Every set loads the same driver; the driver goes last, since the last block's
        // destination is where the program starts.
        List<SoundSetEntryInfo> program =
            [new(0x0300, "directory"), new(0x1000, "samples"), new(DriverAddress, "driver")];
        // The boot set, then the sets the flow loads by value: logo, intro, weapon select,
        // continue and the ending's three; the stages', the script's and the boss rush's.
        string[] names =
        {
            "$01:8000", "$01:8171", "$01:80FC", "$01:80E1", "$01:817A", "$01:8117", "$01:818C", "$01:8183",
            "$01:8200", "$01:8240", "$01:8132", "$01:813B", "$01:8144", "$01:814D", "$01:8156", "$01:80BD",
        };
        var sets = new SortedDictionary<string, List<SoundSetEntryInfo>>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            sets[name] = program;
        }

        writer.WriteJson("sound.json", new SoundFile(
            "Made-up sound: a boot program and a driver written for this pack, four samples.",
            "$01:8000",
            pieces,
            sets,
            [.. Enumerable.Range(0, 7).Select(i => new SoundStageInfo(i, "$01:8200", 0x30 + i, 0x38 + i))],
            // Sets 9-14: the bosses' songs the stage scripts load.
            [.. Enumerable.Range(1, 8).Select(a => new SoundScriptInfo(a, "$01:8240")),
             .. new[] { "$01:8132", "$01:813B", "$01:8144", "$01:814D", "$01:8156", "$01:80BD" }.Select((set, i) => new SoundScriptInfo(9 + i, set))],
            [
                new(0, 0x56, "$01:8132"), new(1, 0x57, "$01:813B"), new(2, 0x58, "$01:8144"),
                new(3, 0x59, "$01:814D"), new(4, 0x5A, "$01:8156"), new(5, 0x54, "$01:80BD"),
            ],
            "sound/boot.bin"));
    }
}
