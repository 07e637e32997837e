/*
 * Emulates the SPC700 instruction set one instruction per call to Step, reaching memory only
 * through an ISpcBus by way of Rd and Wr, which wrap every address to 16 bits and cut every
 * written value to a byte. Step fetches the opcode, takes its cycle count from the table unpacked
 * from PackedCycles, and decodes the regular ALU block from the opcode's two nibbles; every other
 * opcode goes through one large switch. All instructions share the registers and Psw as public
 * fields. The P flag picks the direct page on each access, and the stack sits in page $01. After a
 * sleep or stop opcode, Stopped stays set and Step no longer fetches.
 */
namespace Synolor.Sound;

/// <summary>
/// The SPC700 — the sound CPU of the Super Famicom. An unusual little 6502
/// family processor: an accumulator with A/X/Y, a direct page that can move (what the P flag selects), and —
/// unlike the 65C816 — a bus the CPU does not own, so every access goes through an interface.
/// </summary>
public sealed class Spc700
{
    /// <summary>
    /// Bit masks of the flags inside Psw. N also serves as the plain bit-7 mask in SetNZ, Asl, Rol
    /// and Ror.
    /// </summary>
    private const int N = 0x80, V = 0x40, P = 0x20, B = 0x10, H = 0x08, I = 0x04, Z = 0x02, C = 0x01;

    /// <summary>The cycle table, two opcodes a byte, the even opcode in the high nibble.</summary>
    private static readonly byte[] PackedCycles =
    {
        0x28, 0x47, 0x34, 0x36, 0x26, 0x54, 0x54, 0x68, 0x48, 0x47, 0x45, 0x56, 0x55, 0x65, 0x22, 0x46,
        0x28, 0x47, 0x34, 0x36, 0x26, 0x54, 0x54, 0x74, 0x48, 0x47, 0x45, 0x56, 0x55, 0x65, 0x22, 0x38,
        0x28, 0x47, 0x34, 0x36, 0x26, 0x44, 0x54, 0x66, 0x48, 0x47, 0x45, 0x56, 0x55, 0x45, 0x22, 0x43,
        0x28, 0x47, 0x34, 0x36, 0x26, 0x44, 0x54, 0x75, 0x48, 0x47, 0x45, 0x56, 0x55, 0x55, 0x22, 0x36,
        0x28, 0x47, 0x34, 0x36, 0x26, 0x54, 0x52, 0x45, 0x48, 0x47, 0x45, 0x56, 0x55, 0x55, 0x22, 0xC5,
        0x38, 0x47, 0x34, 0x36, 0x26, 0x44, 0x52, 0x44, 0x48, 0x47, 0x45, 0x56, 0x55, 0x55, 0x22, 0x34,
        0x38, 0x47, 0x45, 0x47, 0x25, 0x64, 0x52, 0x49, 0x48, 0x47, 0x56, 0x67, 0x45, 0x55, 0x22, 0x83,
        0x28, 0x47, 0x34, 0x36, 0x24, 0x53, 0x43, 0x40, 0x48, 0x47, 0x45, 0x56, 0x34, 0x54, 0x22, 0x60,
    };

    /// <summary>
    /// Indexed by opcode and built once, when the class is first used, so Step never unpacks
    /// nibbles while running.
    /// </summary>
    private static readonly int[] Cycles = Unpack();

    private static int[] Unpack()
    {
        var table = new int[256];
        // Each of the 128 packed bytes yields two entries: byte i gives opcode 2i from its high
        // nibble and opcode 2i+1 from its low nibble, so byte 5 holds the counts of opcodes 10 and
        // 11.
        for (int i = 0; i < 0x80; i++)
        {
            table[i * 2] = PackedCycles[i] >> 4;
            table[i * 2 + 1] = PackedCycles[i] & 0xF;
        }
        return table;
    }

    private readonly ISpcBus _bus;

    /// <summary>
    /// As public fields they can be read and set from outside between steps. Step masks its results
    /// so A, X, Y and Sp stay bytes and Pc a 16-bit address, as long as the bus returns bytes;
    /// decimal adjust lets A pass outside a byte briefly before masking it.
    /// </summary>
    public int A, X, Y, Sp, Pc, Psw;
    /// <summary>
    /// Set by sleep and stop. Nothing in Step clears it, so the core resumes only when this field
    /// is written from outside.
    /// </summary>
    public bool Stopped;

    public Spc700(ISpcBus bus)
    {
        _bus = bus;
    }

    /// <summary>
    /// Every access passes through these two. Rd wraps the address into 64K, and Wr also cuts the
    /// value to its low byte, so callers can hand over unmasked sums and words such as ww &gt;&gt;
    /// 8.
    /// </summary>
    private int Rd(int a) => _bus.Read(a & 0xFFFF);
    private void Wr(int a, int d) => _bus.Write(a & 0xFFFF, d & 0xFF);

    /// <summary>
    /// Reads the byte at Pc and advances Pc, wrapping from $FFFF to $0000.
    /// </summary>
    private int Fetch()
    {
        int v = Rd(Pc);
        Pc = (Pc + 1) & 0xFFFF;
        return v;
    }

    /// <summary>
    /// C# evaluates operands left to right, so the first fetch is the low byte: bytes $34 then $12
    /// give $1234.
    /// </summary>
    private int Fetch16() => Fetch() | (Fetch() << 8);

    /// <summary>
    /// With P clear the direct page is at $0000; with P set it is at $0100.
    /// </summary>
    private int Dp => (Psw & P) != 0 ? 0x100 : 0;

    /// <summary>
    /// The offset is cut to eight bits before the page is added, so indexed forms wrap inside the
    /// page: offset $F0 plus X $20 gives $10, not $110.
    /// </summary>
    private int DpAddr(int d) => Dp + (d & 0xFF);

    /// <summary>
    /// Builds a 16-bit pointer from two direct-page bytes, low byte first. The high byte's address
    /// also wraps, so a pointer at offset $FF takes its high byte from offset $00 of the same page.
    /// </summary>
    private int Rd16Dp(int d) => Rd(DpAddr(d)) | (Rd(DpAddr(d + 1)) << 8);

    /// <summary>
    /// Stores, then decrements, so Sp points at the next free byte of page $01; Sp wraps from $00
    /// to $FF.
    /// </summary>
    private void Push(int v)
    {
        Wr(0x100 + Sp, v);
        Sp = (Sp - 1) & 0xFF;
    }

    /// <summary>
    /// The mirror of Push: increments first, then reads.
    /// </summary>
    private int Pop()
    {
        Sp = (Sp + 1) & 0xFF;
        return Rd(0x100 + Sp);
    }

    /// <summary>
    /// The high byte goes first, so the low byte ends up on top and is what Pop16's first Pop
    /// returns.
    /// </summary>
    private void Push16(int v)
    {
        Push(v >> 8);
        Push(v);
    }

    private int Pop16() => Pop() | (Pop() << 8);

    /// <summary>
    /// N is taken from bit 7 and Z from the low byte only, so callers can pass unmasked sums or
    /// negative differences. For example, $10 − $20 = −16 has bit 7 set and a nonzero low byte, so
    /// N is set and Z is clear.
    /// </summary>
    private void SetNZ(int v)
    {
        Psw = (Psw & ~(N | Z)) | (v & N) | ((v & 0xFF) == 0 ? Z : 0);
    }

    private void SetC(bool c) => Psw = c ? Psw | C : Psw & ~C;

    private bool Cf => (Psw & C) != 0;

    /// <summary>
    /// Adds with the incoming carry and rebuilds N, V, H, Z and C from scratch. V is set when both
    /// inputs share bit 7 and the result does not: $50 + $50 = $A0 sets V and N but not C. H is the
    /// carry out of bit 3, seen in bit 4 of a ^ b ^ r, so $0F + $01 sets H. C is set when the sum
    /// passes $FF.
    /// </summary>
    private int Adc(int a, int b)
    {
        int r = a + b + (Cf ? 1 : 0);
        Psw &= ~(N | V | H | Z | C);
        if ((~(a ^ b) & (a ^ r) & 0x80) != 0)
        {
            Psw |= V;
        }

        if (((a ^ b ^ r) & 0x10) != 0)
        {
            Psw |= H;
        }

        if (r > 0xFF)
        {
            Psw |= C;
        }

        SetNZ(r);
        return r & 0xFF;
    }

    /// <summary>
    /// Subtracts by adding the complement, so C acts as an inverted borrow. With C set, $10 − $01
    /// is $10 + $FE + 1 = $10F, giving $0F with C set, meaning no borrow.
    /// </summary>
    private int Sbc(int a, int b) => Adc(a, b ^ 0xFF);

    /// <summary>
    /// Sets C when a ≥ b (no borrow) and sets N and Z from the raw difference; V and H keep their
    /// values.
    /// </summary>
    private void Cmp(int a, int b)
    {
        int r = a - b;
        SetC(r >= 0);
        SetNZ(r);
    }

    /// <summary>
    /// Row is the opcode's high nibble halved: 0 or, 1 and, 2 eor, 3 cmp, 4 adc, 5 sbc. Compare
    /// returns a unchanged, so a caller that assigns the result back leaves the value as it was.
    /// </summary>
    private int Alu(int row, int a, int b)
    {
        switch (row)
        {
            case 0: a |= b; SetNZ(a); return a;
            case 1: a &= b; SetNZ(a); return a;
            case 2: a ^= b; SetNZ(a); return a;
            case 3: Cmp(a, b); return a;
            case 4: return Adc(a, b);
            default: return Sbc(a, b);
        }
    }

    /// <summary>
    /// Reads a 16-bit operand that packs an address in its low 13 bits and a bit number in its top
    /// three, so $4123 names bit 2 of $0123. Returns that bit as 0 or 1, and hands both parts back
    /// for the instructions that write the bit.
    /// </summary>
    private int MemBit(out int addr, out int bit)
    {
        int t = Fetch16();
        addr = t & 0x1FFF;
        bit = t >> 13;
        return (Rd(addr) >> bit) & 1;
    }

    /// <summary>Executes one instruction, returning its cycle count.</summary>
    public int Step()
    {
        // A stopped core fetches nothing and still reports two cycles, so a caller that counts
        // cycles keeps advancing time.
        if (Stopped)
        {
            return 2;
        }

        int op = Fetch();
        // The table holds the count for a taken branch. The branch forms take 2 off it when they
        // fall through.
        int cycles = Cycles[op];
        int lo = op & 0xF;
        int hi = op >> 4;

        // The six ALU operations ($00-$BF) share the columns 4-9: hi selects the operation and, by its low bit,
        // the operand form.
        if (hi <= 0xB && lo >= 0x4 && lo <= 0x9)
        {
            // For example, $84 has hi 8, so row 4 (adc), and an even hi, so the first form, dp.
            // $95 has hi 9, also row 4, with the odd, indexed form, abs+X.
            int row = hi >> 1;
            bool alt = (hi & 1) != 0;
            switch (lo)
            {
                // Even rows use the first form of each column: 4 dp, 5 abs, 6 (X), 7 [dp+X], 8
                // #imm, 9 dp,dp. Odd rows use dp+X, abs+X, abs+Y, [dp]+Y, dp,#imm and (X),(Y).
                case 0x4:
                    if (!alt)
                    {
                        A = Alu(row, A, Rd(DpAddr(Fetch())));
                        return cycles;
                    }

                    A = Alu(row, A, Rd(DpAddr(Fetch() + X)));
                    return cycles;
                case 0x5:
                    if (!alt)
                    {
                        A = Alu(row, A, Rd(Fetch16()));
                    }
                    else
                    {
                        A = Alu(row, A, Rd(Fetch16() + X));
                    }
                    return cycles;
                case 0x6:
                    if (!alt)
                    {
                        A = Alu(row, A, Rd(DpAddr(X))); return cycles;
                    }

                    A = Alu(row, A, Rd(Fetch16() + Y));
                    return cycles;
                case 0x7:
                    if (!alt)
                    {
                        // [dp+X]: X is added before the pointer is read, so the pointer lies at
                        // dp+X and the data is read where it points.
                        A = Alu(row, A, Rd(Rd16Dp(Fetch() + X)));
                    }
                    else
                    {
                        // [dp]+Y: the pointer is read at dp first, and Y is added to the address
                        // it yields.
                        A = Alu(row, A, Rd(Rd16Dp(Fetch()) + Y));
                    }
                    return cycles;
                case 0x8:
                    if (!alt)
                    {
                        A = Alu(row, A, Fetch()); return cycles;
                    }

                    // Mem,#imm: immediate first, then the destination. Compare writes nothing back.
                    {
                        int imm = Fetch();
                        int a = DpAddr(Fetch());
                        // Here the memory byte is the left operand and the result goes back to
                        // memory, not to A.
                        int r = Alu(row, Rd(a), imm);
                        if (row != 3)
                        {
                            Wr(a, r);
                        }
                    }

                    return cycles;
                case 0x9:
                    if (!alt)
                    {
                        // Mem,Mem: source first, then destination.
                        { int imm = Rd(DpAddr(Fetch()));
                            int a = DpAddr(Fetch());
                            int r = Alu(row, Rd(a), imm);
                            if (row != 3)
                            {
                                Wr(a, r);
                            } }
                    }
                    else
                    {
                        // (X),(Y)
                        { int imm = Rd(DpAddr(Y));
                            // Y's byte is the source and X's byte the destination, both in the
                            // direct page.
                            int a = DpAddr(X);
                            int r = Alu(row, Rd(a), imm);
                            if (row != 3)
                            {
                                Wr(a, r);
                            } }
                    }

                    return cycles;
            }
        }

        switch (op)
        {
            // nop
            case 0x00:
                return cycles;

            // Conditional branches on N, V, C and Z.
            case 0x10: return Branch((Psw & N) == 0, cycles);
            case 0x30: return Branch((Psw & N) != 0, cycles);
            case 0x50: return Branch((Psw & V) == 0, cycles);
            case 0x70: return Branch((Psw & V) != 0, cycles);
            case 0x90: return Branch(!Cf, cycles);
            case 0xB0: return Branch(Cf, cycles);
            case 0xD0: return Branch((Psw & Z) == 0, cycles);
            case 0xF0: return Branch((Psw & Z) != 0, cycles);

            // Flag instructions: clear and set P, C and I; clear V and H; flip C.
            case 0x20: Psw &= ~P; return cycles;
            case 0x40: Psw |= P; return cycles;
            case 0x60: Psw &= ~C; return cycles;
            case 0x80: Psw |= C; return cycles;
            case 0xA0: Psw |= I; return cycles;
            case 0xC0: Psw &= ~I; return cycles;
            case 0xE0: Psw &= ~(H | V); return cycles;
            case 0xED: Psw ^= C; return cycles;

            // tcall n: sixteen vectors, downward from $FFDE.
            case 0x01: case 0x11: case 0x21: case 0x31: case 0x41: case 0x51: case 0x61: case 0x71:
            case 0x81: case 0x91: case 0xA1: case 0xB1: case 0xC1: case 0xD1: case 0xE1: case 0xF1:
                // Opcode $n1 reads its vector at $FFDE − 2n, low byte first: tcall 0 uses $FFDE,
                // $31 uses $FFD8 and tcall 15 uses $FFC0. The pushed return address is that of the
                // next instruction.
                int table = 0xFFDE - (hi * 2);
                Push16(Pc);
                Pc = Rd(table) | (Rd(table + 1) << 8);
                return cycles;

            // set1/clr1 dp.bit: the bit number is the opcode's top three bits, bit 4 chooses clear.
            case 0x02: case 0x12: case 0x22: case 0x32: case 0x42: case 0x52: case 0x62: case 0x72:
            case 0x82: case 0x92: case 0xA2: case 0xB2: case 0xC2: case 0xD2: case 0xE2: case 0xF2:
                int daddr = DpAddr(Fetch());
                // For example, $32 has top bits 001, so bit 1, and bit 4 set, so it clears; $42
                // sets bit 2.
                int bitmask = 1 << (op >> 5);
                int bval = Rd(daddr);
                Wr(daddr, (op & 0x10) != 0 ? bval & ~bitmask : bval | bitmask);
                return cycles;

            // bbs/bbc dp.bit,rel: the direct byte's bit, then the displacement; bbc is the opposite reading.
            case 0x03: case 0x13: case 0x23: case 0x33: case 0x43: case 0x53: case 0x63: case 0x73:
            case 0x83: case 0x93: case 0xA3: case 0xB3: case 0xC3: case 0xD3: case 0xE3: case 0xF3:
                int dbyte = Rd(DpAddr(Fetch()));
                int rel = (sbyte)Fetch();
                bool bset = ((dbyte >> (op >> 5)) & 1) != 0;
                // With bit 4 of the opcode clear this is bbs, taken when the bit is set; with bit
                // 4 set it is bbc, taken when the bit is clear. The displacement counts from the
                // address after the whole instruction, since Pc has already passed all three
                // bytes.
                if ((op & 0x10) == 0 ? bset : !bset)
                {
                    Pc = (Pc + rel) & 0xFFFF;
                }
                else
                {
                    cycles -= 2;
                }

                return cycles;

            // Stores of A in the eight operand forms.
            case 0xC4: Wr(DpAddr(Fetch()), A); return cycles;
            case 0xD4: Wr(DpAddr(Fetch() + X), A); return cycles;
            case 0xC5: Wr(Fetch16(), A); return cycles;
            case 0xD5: Wr(Fetch16() + X, A); return cycles;
            case 0xC6: Wr(DpAddr(X), A); return cycles;
            case 0xD6: Wr(Fetch16() + Y, A); return cycles;
            case 0xC7: Wr(Rd16Dp(Fetch() + X), A); return cycles;
            case 0xD7: Wr(Rd16Dp(Fetch()) + Y, A); return cycles;

            // cmp x,#imm and the stores of X.
            case 0xC8: Cmp(X, Fetch()); return cycles;
            // Like the stores of A, the stores of X and Y change no flag.
            case 0xD8: Wr(DpAddr(Fetch()), X); return cycles;
            case 0xC9: Wr(Fetch16(), X); return cycles;
            case 0xD9: Wr(DpAddr(Fetch() + Y), X); return cycles;

            // Loads of A and X.
            case 0xE4: A = Rd(DpAddr(Fetch())); SetNZ(A); return cycles;
            case 0xF4: A = Rd(DpAddr(Fetch() + X)); SetNZ(A); return cycles;
            case 0xE5: A = Rd(Fetch16()); SetNZ(A); return cycles;
            case 0xF5: A = Rd(Fetch16() + X); SetNZ(A); return cycles;
            case 0xE6: A = Rd(DpAddr(X)); SetNZ(A); return cycles;
            case 0xF6: A = Rd(Fetch16() + Y); SetNZ(A); return cycles;
            case 0xE7: A = Rd(Rd16Dp(Fetch() + X)); SetNZ(A); return cycles;
            case 0xF7: A = Rd(Rd16Dp(Fetch()) + Y); SetNZ(A); return cycles;
            case 0xE8: A = Fetch(); SetNZ(A); return cycles;
            case 0xF8: X = Rd(DpAddr(Fetch())); SetNZ(X); return cycles;
            case 0xE9: X = Rd(Fetch16()); SetNZ(X); return cycles;
            case 0xF9: X = Rd(DpAddr(Fetch() + Y)); SetNZ(X); return cycles;

            // Bit ops on an address carrying its bit in the top three bits: or1 c,m.b, and, eor; ld1 c,m.b; not1
            case 0x0A: if (MemBit(out _, out _) != 0) { Psw |= C; } return cycles;
            // Each of these reads the bit and changes only C. $0A sets C when the bit is 1 and $2A
            // when it is 0. $4A clears C when the bit is 0 and $6A when it is 1. $8A flips C when
            // the bit is 1, and $AA copies the bit into C.
            case 0x2A: if (MemBit(out _, out _) == 0) { Psw |= C; } return cycles;
            case 0x4A: if (MemBit(out _, out _) == 0) { Psw &= ~C; } return cycles;
            case 0x6A: if (MemBit(out _, out _) != 0) { Psw &= ~C; } return cycles;
            case 0x8A: if (MemBit(out _, out _) != 0) { Psw ^= C; } return cycles;
            case 0xAA: SetC(MemBit(out _, out _) != 0); return cycles;
            case 0xCA: // mov1 with the bit read from the carry
            {
                // Writes C into the chosen bit and keeps the byte's other bits.
                MemBit(out int m, out int b);
                int cur = Rd(m);
                Wr(m, (cur & ~(1 << b)) | ((Cf ? 1 : 0) << b));
                return cycles;
            }

            // Flips the chosen bit and leaves C alone.
            case 0xEA: { MemBit(out int m, out int b); Wr(m, Rd(m) ^ (1 << b)); } return cycles;

            // Words on a direct pair: decw dw, incw dw
            case 0x1A: case 0x3A:
                int wd = Fetch();
                // Reads the word low byte first, adds or subtracts one without masking, then
                // writes low and high, each cut to a byte by Wr. For example, $0000 minus 1 is −1,
                // written as $FF and $FF, so the word wraps to $FFFF. Only N and Z change; C is
                // untouched.
                int ww = (Rd(DpAddr(wd)) | (Rd(DpAddr(wd + 1)) << 8)) + (op == 0x3A ? 1 : -1);
                Wr(DpAddr(wd), ww);
                Wr(DpAddr(wd + 1), ww >> 8);
                SetNZ16(ww);
                return cycles;

            case 0x5A:
                // cmpw ya,dw — YA - word, flags only.
                int cw = Rd16Dp(Fetch());
                // C is set when YA ≥ the word, and SetNZ16 masks a negative difference. For
                // example, YA $0100 minus $0200 is −$100, seen as $FF00, so N is set and C is
                // clear.
                int cres = ((Y << 8) | A) - cw;
                SetC(cres >= 0);
                SetNZ16(cres);
                return cycles;

            case 0x7A: case 0x9A:
                // addw/subw ya,dw
                int ow = Rd16Dp(Fetch());
                int ya = (Y << 8) | A;
                // subw adds the complement plus one, so C means no borrow: YA $0300 minus $0100 is
                // $0300 + $FEFF + 1 = $10200, leaving $0200 with C set. addw adds no incoming
                // carry.
                int arg = op == 0x9A ? ~ow & 0xFFFF : ow;
                int carry = op == 0x9A ? 1 : 0;
                int wres = ya + arg + carry;
                Psw &= ~(N | V | H | Z | C);
                if (wres > 0xFFFF)
                {
                    Psw |= C;
                }

                if ((~(ya ^ arg) & (ya ^ wres) & 0x8000) != 0)
                {
                    Psw |= V;
                }

                // H is the carry out of bit 11, the half carry of the high byte.
                if (((ya ^ arg ^ wres) & 0x1000) != 0)
                {
                    Psw |= H;
                }

                // Masking first leaves Y with only the high byte of the 16-bit result.
                wres &= 0xFFFF;
                A = wres & 0xFF;
                Y = wres >> 8;
                SetNZ16(wres);
                return cycles;

            case 0xBA:
                // movw ya,dw
                int mw = Rd16Dp(Fetch());
                A = mw & 0xFF;
                Y = mw >> 8;
                SetNZ16(mw);
                return cycles;

            case 0xDA:
                // movw dw,ya — stores both halves without reading.
                int sw = Fetch();
                Wr(DpAddr(sw), A);
                Wr(DpAddr(sw + 1), Y);
                return cycles;

            // mov dp,dp: source first, then destination.
            case 0xFA:
                { int value = Rd(DpAddr(Fetch()));
                    Wr(DpAddr(Fetch()), value); }
                return cycles;

            // Shifts, rotates, decrements and increments on the direct page and dp+X.
            case 0x0B:
                { int address = DpAddr(Fetch());
                    // Each read-modify-write computes the address once, so the indexed forms read
                    // and write the same wrapped direct-page byte.
                    Wr(address, Asl(Rd(address))); }
                return cycles;
            case 0x1B:
                { int address = DpAddr(Fetch() + X);
                    Wr(address, Asl(Rd(address))); }
                return cycles;
            case 0x2B:
                { int address = DpAddr(Fetch());
                    Wr(address, Rol(Rd(address))); }
                return cycles;
            case 0x3B:
                { int address = DpAddr(Fetch() + X);
                    Wr(address, Rol(Rd(address))); }
                return cycles;
            case 0x4B:
                { int address = DpAddr(Fetch());
                    Wr(address, Lsr(Rd(address))); }
                return cycles;
            case 0x5B:
                { int address = DpAddr(Fetch() + X);
                    Wr(address, Lsr(Rd(address))); }
                return cycles;
            case 0x6B:
                { int address = DpAddr(Fetch());
                    Wr(address, Ror(Rd(address))); }
                return cycles;
            case 0x7B:
                { int address = DpAddr(Fetch() + X);
                    Wr(address, Ror(Rd(address))); }
                return cycles;
            case 0x8B:
                { int address = DpAddr(Fetch());
                    // Decrement and increment wrap within a byte, so $00 − 1 = $FF. They set N and
                    // Z but never C.
                    var v = (Rd(address) - 1) & 0xFF;
                    Wr(address, v);
                    SetNZ(v); }
                return cycles;
            case 0x9B:
                { int address = DpAddr(Fetch() + X);
                    var v = (Rd(address) - 1) & 0xFF;
                    Wr(address, v);
                    SetNZ(v); }
                return cycles;
            case 0xAB:
                { int address = DpAddr(Fetch());
                    var v = (Rd(address) + 1) & 0xFF;
                    Wr(address, v);
                    SetNZ(v); }
                return cycles;
            case 0xBB:
                { int address = DpAddr(Fetch() + X);
                    var v = (Rd(address) + 1) & 0xFF;
                    Wr(address, v);
                    SetNZ(v); }
                return cycles;

            // Stores and loads of Y on dp and dp+x
            case 0xCB: Wr(DpAddr(Fetch()), Y); return cycles;
            case 0xDB: Wr(DpAddr(Fetch() + X), Y); return cycles;
            case 0xEB: Y = Rd(DpAddr(Fetch())); SetNZ(Y); return cycles;
            case 0xFB: Y = Rd(DpAddr(Fetch() + X)); SetNZ(Y); return cycles;

            // Column C: absolute forms and the registers
            case 0x0C:
                { int address = Fetch16();
                    Wr(address, Asl(Rd(address))); }
                return cycles;
            // Column C mixes memory forms, which read an absolute address and write it back, with
            // single-byte forms that work on A and Y.
            case 0x1C:
                A = Asl(A);
                return cycles;
            case 0x2C:
                { int address = Fetch16();
                    Wr(address, Rol(Rd(address))); }
                return cycles;
            case 0x3C:
                A = Rol(A);
                return cycles;
            case 0x4C:
                { int address = Fetch16();
                    Wr(address, Lsr(Rd(address))); }
                return cycles;
            case 0x5C:
                A = Lsr(A);
                return cycles;
            case 0x6C:
                { int address = Fetch16();
                    Wr(address, Ror(Rd(address))); }
                return cycles;
            case 0x7C:
                A = Ror(A);
                return cycles;
            case 0x8C:
                { int address = Fetch16();
                    var v = (Rd(address) - 1) & 0xFF;
                    Wr(address, v);
                    SetNZ(v); }
                return cycles;
            case 0x9C: A = (A - 1) & 0xFF; SetNZ(A); return cycles;
            case 0xAC:
                { int address = Fetch16();
                    var v = (Rd(address) + 1) & 0xFF;
                    Wr(address, v);
                    SetNZ(v); }
                return cycles;
            case 0xBC: A = (A + 1) & 0xFF; SetNZ(A); return cycles;
            case 0xCC: Wr(Fetch16(), Y); return cycles;
            case 0xDC: Y = (Y - 1) & 0xFF; SetNZ(Y); return cycles;
            case 0xEC: Y = Rd(Fetch16()); SetNZ(Y); return cycles;
            case 0xFC: Y = (Y + 1) & 0xFF; SetNZ(Y); return cycles;

            // Register moves and the stack
            case 0x8D: // mov y,#imm
                Y = Fetch(); SetNZ(Y); return cycles;
            case 0xAD: // cmp y,#imm
                Cmp(Y, Fetch()); return cycles;
            case 0xCD: // mov x,#imm
                X = Fetch(); SetNZ(X); return cycles;
            case 0x9D: X = Sp; SetNZ(X); return cycles;
            // Moving into Sp sets no flag, unlike the other register moves.
            case 0xBD: Sp = X; return cycles;
            case 0x7D: A = X; SetNZ(A); return cycles;
            case 0x3D: X = (X + 1) & 0xFF; SetNZ(X); return cycles;
            case 0x1D: X = (X - 1) & 0xFF; SetNZ(X); return cycles;
            case 0x5D: X = A; SetNZ(X); return cycles;
            case 0xDD: A = Y; SetNZ(A); return cycles;
            case 0xFD: Y = A; SetNZ(Y); return cycles;
            case 0x9E: // div ya,x, with the hardware's results on overflow.
            {
                // The dividend is the 16-bit YA. V is set when Y ≥ X, the case where the quotient
                // does not fit a byte; H compares the low nibbles of Y and X.
                int ydiv = Y * 256 + A;
                Psw &= ~(V | H);
                if (Y >= X)
                {
                    Psw |= V;
                }

                if ((Y & 0xF) >= (X & 0xF))
                {
                    Psw |= H;
                }

                int quot, rem;
                // The plain division runs only while Y < 2X. X = 0 never meets that test, so the
                // division by X never sees zero. For example, YA $0123 (291) with X $10 gives 291
                // / 16: A = $12, Y = 3.
                if (Y < X * 2)
                {
                    quot = ydiv / X;
                    rem = ydiv - quot * X;
                }
                else
                {
                    // Past that point the quotient and remainder come from this formula. Since X
                    // is at most 255, 256 − X is at least 1. With X = 0 and YA = 0 the result is A
                    // = $FF, Y = 0. With Y $20, A $00 and X $10, 8192 − 8192 = 0, so A = $FF and Y
                    // = $10.
                    quot = 255 - (ydiv - X * 512) / (256 - X);
                    rem = X + ((ydiv - X * 512) % (256 - X));
                }

                // Both results are cut to bytes, and N and Z follow the quotient only.
                A = quot & 0xFF;
                Y = rem & 0xFF;
                SetNZ(A);
                return cycles;
            }

            case 0xCE: X = Pop(); return cycles;
            case 0xEE: Y = Pop(); return cycles;
            case 0xAE: A = Pop(); return cycles;
            // Popping into Psw replaces every flag, P included, so the direct page can move here.
            case 0x8E: Psw = Pop(); return cycles;

            // Pushes write the register as it stands and change no flag.
            case 0x0D: Push(Psw); return cycles;
            case 0x2D: Push(A); return cycles;
            case 0x4D: Push(X); return cycles;
            case 0x6D: Push(Y); return cycles;

            // tset1/tclr1 abs: flags from A minus the byte, then A's bits set or cleared in it.
            case 0x0E: case 0x4E:
                int taddr = Fetch16();
                int tval = Rd(taddr);
                // Flags come from A minus the byte, as in a compare, but C keeps its value. Then
                // $0E ORs A into the byte and $4E clears A's bits from it. For example, A $05
                // against byte $05 sets Z.
                SetNZ(A - tval);
                Wr(taddr, op == 0x0E ? tval | A : tval & ~A);
                return cycles;

            // cmp x / cmp y with memory
            case 0x1E: Cmp(X, Rd(Fetch16())); return cycles;
            case 0x3E: Cmp(X, Rd(DpAddr(Fetch()))); return cycles;
            case 0x5E: Cmp(Y, Rd(Fetch16())); return cycles;
            case 0x7E: Cmp(Y, Rd(DpAddr(Fetch()))); return cycles;

            // cbne dp,rel / dp+x,rel: branch when the byte differs from A.
            case 0x2E: case 0xDE:
                // The byte is read before the displacement is fetched, matching the operand order
                // dp then rel. The dp+X form wraps inside the direct page through DpAddr.
                int cdp = Fetch();
                if (op == 0xDE)
                {
                    cdp += X;
                }

                int cval = Rd(DpAddr(cdp));
                int crel = (sbyte)Fetch();
                if (cval != A)
                {
                    Pc = (Pc + crel) & 0xFFFF;
                }
                else
                {
                    cycles -= 2;
                }

                return cycles;

            // dbnz dp,rel / dbnz y,rel
            case 0x6E:
                int naddr = DpAddr(Fetch());
                // The decremented byte is written back whether or not the branch is taken. $01
                // becomes $00 and falls through; $00 becomes $FF and branches.
                int nval = (Rd(naddr) - 1) & 0xFF;
                Wr(naddr, nval);
                int nrel = (sbyte)Fetch();
                if (nval != 0)
                {
                    Pc = (Pc + nrel) & 0xFFFF;
                }
                else
                {
                    cycles -= 2;
                }

                return cycles;
            case 0xFE:
                // Y counts the same way: from 1 it falls through, and from 0 it wraps to $FF and
                // branches.
                Y = (Y - 1) & 0xFF;
                int yrel = (sbyte)Fetch();
                if (Y != 0)
                {
                    Pc = (Pc + yrel) & 0xFFFF;
                }
                else
                {
                    cycles -= 2;
                }

                return cycles;

            // mov dp,#imm: immediate first, then the destination.
            case 0x8F:
                int mimm = Fetch();
                Wr(DpAddr(Fetch()), mimm);
                return cycles;

            // mov (x)+,a / mov a,(x)+
            case 0xAF: Wr(DpAddr(X), A); X = (X + 1) & 0xFF; return cycles;
            // Both (x)+ forms step X after the access, wrapping $FF to $00, so the pointer stays
            // in the direct page.
            case 0xBF: A = Rd(DpAddr(X)); X = (X + 1) & 0xFF; SetNZ(A); return cycles;

            // daa / das: decimal adjust.
            case 0xDF:
                // Adjusts A using the C and H left by the preceding addition. If A > $99 or C is
                // set, it adds $60 and sets C; if the low nibble is above 9 or H is set, it adds
                // 6. For example, $09 + $06 leaves $0F with H clear, and since the low nibble
                // exceeds 9, A becomes $15. C is never cleared here.
                if (A > 0x99 || Cf)
                {
                    A += 0x60;
                    Psw |= C;
                }

                if ((A & 0xF) > 9 || (Psw & H) != 0)
                {
                    A += 6;
                }

                A &= 0xFF;
                SetNZ(A);
                return cycles;
            case 0xBE:
                // The subtraction mirror: C clear (a borrow) or A > $99 subtracts $60 and clears
                // C, and H clear or a low nibble above 9 subtracts 6. A may go negative before the
                // mask, which wraps it back into a byte.
                if (A > 0x99 || !Cf)
                {
                    A -= 0x60;
                    Psw &= ~C;
                }

                if ((A & 0xF) > 9 || (Psw & H) == 0)
                {
                    A -= 6;
                }

                A &= 0xFF;
                SetNZ(A);
                return cycles;

            // xcn: swap the nibbles of A.
            case 0x9F: A = ((A >> 4) | (A << 4)) & 0xFF; SetNZ(A); return cycles;

            // mul ya: Y*A to YA; the N/Z flags come from Y alone.
            case 0xCF:
                // The product is at most $FE01, so it always fits YA. For example, Y $10 and A $10
                // give $0100: Y $01 and A $00, with Z clear because Y is nonzero.
                int mulr = Y * A;
                A = mulr & 0xFF;
                Y = mulr >> 8;
                SetNZ(Y);
                return cycles;

            // sleep and stop hold the core for good; the PC stays on the instruction.
            case 0xEF:
            case 0xFF:
                Stopped = true;
                // Pc is stepped back onto the opcode, so it still names the sleep or stop
                // instruction while Stopped holds.
                Pc = (Pc - 1) & 0xFFFF;
                return cycles;

            // --- control flow ---

            // brk
            case 0x0F:
                Push16(Pc);
                Push(Psw);
                Psw = (Psw | B) & ~I;
                Pc = Rd(0xFFDE) | (Rd(0xFFDF) << 8);
                return cycles;

            // jmp (abs+x)
            case 0x1F:
                // + binds tighter than &, so this is (abs + X) & $FFFF. The pointer stored there
                // is read low byte first.
                int jx = Fetch16() + X & 0xFFFF;
                Pc = Rd(jx) | (Rd(jx + 1) << 8);
                return cycles;

            // jmp abs
            case 0x5F:
                Pc = Fetch16(); return cycles;

            // bra rel
            case 0x2F:
                int boff = (sbyte)Fetch();
                Pc = (Pc + boff) & 0xFFFF;
                return cycles;

            // call abs / call pc+$ff00
            case 0x3F:
                // The target is fetched before the push, so the pushed Pc is the address after the
                // three-byte call.
                int ca = Fetch16();
                Push16(Pc);
                Pc = ca;
                return cycles;
            case 0x4F:
                // The one-byte operand picks an address in page $FF, so $20 calls $FF20.
                int cp = 0xFF00 | Fetch();
                Push16(Pc);
                Pc = cp;
                return cycles;

            // ret, reti
            case 0x6F: Pc = Pop16(); return cycles;
            // Restores Psw first, then Pc, the reverse of brk's push order.
            case 0x7F: Psw = Pop(); Pc = Pop16(); return cycles;

            default:
                // Pc has already passed the opcode, so Pc − 1 is the opcode's own address.
                throw new InvalidOperationException($"unhandled opcode {op:X2} at {(Pc - 1) & 0xFFFF:X4}");
        }
    }

    private int Branch(bool take, int cycles)
    {
        // The offset is signed and counts from the address after the branch. For example, a
        // two-byte branch at $0200 leaves Pc at $0202, so an offset of $FE goes back to $0200.
        int off = (sbyte)Fetch();
        if (take)
        {
            Pc = (Pc + off) & 0xFFFF;
            return cycles;
        }

        // Falling through costs two cycles less than the table's taken count.
        return cycles - 2;
    }

    private void SetNZ16(int w)
    {
        w &= 0xFFFF;
        // N comes from bit 15 (bit 7 of the high byte), and Z is set only when all 16 bits are
        // zero.
        Psw = (Psw & ~(N | Z)) | ((w >> 8) & N) | (w == 0 ? Z : 0);
    }

    private int Asl(int v)
    {
        // Bit 7 goes to C and a 0 enters at bit 0.
        SetC((v & N) != 0);
        v = (v << 1) & 0xFF;
        SetNZ(v);
        return v;
    }

    private int Rol(int v)
    {
        // The old carry is saved before SetC overwrites it. For example, Rol of $80 with C set
        // gives $01 with C set.
        int c = Cf ? 1 : 0;
        SetC((v & N) != 0);
        v = ((v << 1) | c) & 0xFF;
        SetNZ(v);
        return v;
    }

    private int Lsr(int v)
    {
        // Bit 0 goes to C and a 0 enters bit 7, so for a byte input N always ends clear.
        SetC((v & 1) != 0);
        v >>= 1;
        SetNZ(v);
        return v;
    }

    private int Ror(int v)
    {
        // The old carry enters at bit 7, with N serving as the mask. For example, Ror of $01 with
        // C set gives $80 with C set.
        int c = Cf ? N : 0;
        SetC((v & 1) != 0);
        v = (v >> 1) | c;
        SetNZ(v);
        return v;
    }
}

/// <summary>The bus the SPC700 sees: 64K of addresses, read and written a byte at a time.</summary>
public interface ISpcBus
{
    /// <summary>
    /// Within the shown code, only Rd calls this, with the address already wrapped to 0–$FFFF.
    /// </summary>
    int Read(int addr);
    /// <summary>
    /// Called only from Wr, with the address in 0–$FFFF and the data in 0–$FF.
    /// </summary>
    void Write(int addr, int data);
}
