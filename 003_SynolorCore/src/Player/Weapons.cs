namespace Synolor.Core.Player;

using Synolor.Core.Objects;

/// <summary>
/// Firing and the weapon switch. Each loadout id maps to a main and a
/// special shot type. Each shot type has its own spawn routine in the
/// open area and in the side view.
/// </summary>
public sealed class Weapons(PlayerObjects objects, Rng rng, MotionTables tables, IReadOnlyList<ushort>? loadout = null)
{
    private const int WindPathTable = 0x8080;

    private ushort _clock;

    public WeaponSlots Slots { get; } = new(loadout);

    public ushort Spread { get; private set; }
    public List<int> Sounds { get; } = [];

    /// <summary>
    /// Whether both of a loadout id's shot types, main and special, have a
    /// routine. Type 9 has none.
    /// </summary>
    public static bool Ported(int id, bool sideView)
    {
        // Types 0 to 16 have a routine except 9. Of the table's rows, only id 8, whose special is
        // 9, fails this test.
        static bool Type(int t) => t >= 0 && t <= 16 && t != 9;
        // An id outside the table reports false instead of indexing past it.
        if (id < 0 || id >= ShotTypes.Length) { return false; }
        var (main, special) = ShotTypes[id];
        return Type(main) && Type(special);
    }

    /// <summary>
    /// The shot types per loadout id: Mode (the main shot) and Special.
    /// </summary>
    private static readonly (byte Mode, byte Special)[] ShotTypes =
    [
        (0, 1), (2, 1), (3, 1), (4, 1), (5, 1), (0, 6), (0, 7), (0, 8),
        (0, 9), (0, 10), (15, 1), (16, 1),
    ];

    /// <summary>The slots the box bomb may take, each with the five records before it.</summary>
    private static readonly int[] BombSlots = [9, 15, 21, 27];

    public void Step(Ship ship, PadInput input, Pad pad, ushort clock = 1)
    {
        _clock = clock;
        // Only a standing ship of type 3 outside a stage end fires or switches. The clock is
        // stored first because the needles read it.
        if (ship.StageEnd != 0 || ship.Type != 3 || ship.State != ShipState.Flying) { return; }
        // Auto-move pilots the ship: it shows a random pattern 0 … 15 and
        // steps the weapon back every eighth frame.
        bool autoSwitch = false;
        if (ship.AutoMoveTimer != 0)
        {
            ship.ShowFrame((ushort)(rng.Next() & 15));
            // Every eighth frame means clock values 0, 8, 16 and so on.
            if ((clock & 7) == 0)
            {
                Select(ship, -1);
                // The flag keeps the pad from switching a second time in the same frame.
                autoSwitch = true;
            }
        }
        // The switch — next one way, previous the other. When both are
        // pressed the next one wins.
        if (!autoSwitch)
        {
            if (input.Has(input.Map.NextWeapon)) { Select(ship, +1); }
            else if (input.Has(input.Map.PreviousWeapon)) { Select(ship, -1); }
        }
        // A lost slot fires the plain straight shot's table row.
        int id = !Slots.IsLost(ship.Slot) ? Slots[ship.Slot] : 0;
        // The slot's id must be below 12, the table's length, or this index throws.
        var (type, special) = ShotTypes[id];
        // The main shot fires while the button is held; the spread keeps
        // stepping after release so that it closes again.
        if (input.Has(input.Map.Fire))
        {
            Fire(type, ship, input, pad);
        }
        else if (type == 4)
        {
            Fire(4, ship, input, pad);
        }
        if (input.Has(input.Map.SecondFire))
        {
            // The special is tested on its own, so both shots can spawn in one frame.
            Fire(special, ship, input, pad);
        }
    }

    /// <summary>
    /// When the ship's slot is lost, it moves to the next filled one every
    /// 32nd frame.
    /// </summary>
    public void StepAutoSwitch(Ship ship, ushort clock)
    {
        // 65535 in LostSlot means no slot is being left. The step runs only on clock values that
        // are multiples of 32.
        if ((clock & 31) != 0 || ship.LostSlot == 65535) { return; }
        ushort from = ship.Slot;
        ship.Slot = NextFilled(ship.Slot, +1);
        ship.HudIcons.Select(from, ship.Slot);
        // NextFilled skips only empty slots, so it can land on another lost one. LostSlot then
        // stays set and the ship moves on again 32 frames later.
        if (!Slots.IsLost(ship.Slot)) { ship.LostSlot = 65535; }
        // The spread restarts closed on every switch.
        Spread = 0;
        ChangeSound(ship);
    }

    /// <summary>
    /// Moves to the next filled slot in the given direction, wrapping around.
    /// </summary>
    private void Select(Ship ship, int direction)
    {
        // A pad or auto-move switch ends the lost-slot stepping in StepAutoSwitch.
        ship.LostSlot = 65535;
        ushort from = ship.Slot;
        ship.Slot = NextFilled(ship.Slot, direction);
        ship.HudIcons.Select(from, ship.Slot);
        Spread = 0;
        ChangeSound(ship);
    }

    /// <summary>
    /// The swap sound: 10 on a lost slot, 22 on a live one.
    /// </summary>
    private void ChangeSound(Ship ship) => Sounds.Add(Slots.IsLost(ship.Slot) ? 10 : 22);

    private ushort NextFilled(ushort slot, int direction)
    {
        // Only the low byte of the slot is used.
        int s = slot & 255;
        // Adding Count keeps the sum non-negative when stepping back: slot 0 with direction −1
        // gives (0 − 1 + 5) % 5 = 4. Slots holding 0 are skipped but lost ones are not, and at
        // least one slot must be non-zero for the loop to end.
        do { s = (s + direction + WeaponSlots.Count) % WeaponSlots.Count; } while (Slots[s] == 0);
        return (ushort)s;
    }

    /// <summary>
    /// The open area's dispatch by shot type; the side view has its own.
    /// </summary>
    private void Fire(int type, Ship ship, PadInput input, Pad pad)
    {
        // In the side view every type goes through FireSide, and none of the cases below run.
        if (SideView) { FireSide(type, ship, input, pad); return; }
        switch (type)
        {
            // Type 6 is a straight shot here; it is the wind laser only in the side view.
            case 0: case 2: case 5: case 6: case 11: case 12: case 13: case 14: FireStraight(ship); break;
            case 1: FireSideShots(ship); break;
            case 3: FireLaser(ship); break;
            case 4: FireSpread(ship, input, pad); break;
            case 7: FireExplosionBombs(ship); break;
            case 8: FireBomb(ship); break;
            case 10: FireClusterBombs(ship); break;
            case 15: FireMorningStar(ship); break;
            case 16: FireNeedles(ship, _clock); break;
            // Type 9 only comes from loadout id 8's special. Ported returns false for that id, so
            // callers can check before reaching this throw.
            default: throw new NotSupportedException($"shot type {type} has no routine (weapon id 8)");
        }
    }

    /// <summary>Every shot type's common setup: kind, mode, size, no hit, the ship's position.</summary>
    private static void Start(ObjectRecord r, ushort kind, ushort mode, byte size, Ship ship)
    {
        r.Kind = kind;
        r.Mode = mode;
        r.Size = size;
        r.Hit = 0;
        r.X = ship.X;
        r.Y = ship.Y;
    }

    /// <summary>
    /// The straight shot: vx <c>$0000</c>, vy <c>$F800</c>, sound 1.
    /// </summary>
    private void FireStraight(Ship ship)
    {
        // A negative index means no record was given, and both the shot and its sound are skipped.
        int slot = objects.Allocate(0, 4);
        if (slot < 0) { return; }
        var r = objects.Slots[slot];
        Start(r, 4, 2052, 2, ship);
        r.Vx = 0;
        // 63488 is $F800, −2048 as a signed word, the same speed the side view's straight shot has
        // along x.
        r.Vy = 63488;
        Sounds.Add(1);
    }

    /// <summary>
    /// The side shots, one each way, from the groups at 24 and 26; each
    /// one spawned plays sound 2.
    /// </summary>
    private void FireSideShots(Ship ship)
    {
        // $0100 and $FF00 are +256 and −256 as signed words, so one shot goes each way.
        foreach ((int slot, ushort vx) in new[] { (24, (ushort)0x0100), (26, (ushort)0xFF00) })
        {
            int id = objects.Allocate(slot, 2);
            // A failed allocation skips only that side; the other still spawns and plays its own
            // sound.
            if (id < 0) { continue; }
            var r = objects.Slots[id];
            Start(r, 5, 2052, 4, ship);
            r.Vx = vx;
            r.Vy = 128;
            r.A = 4096;
            r.B = 0;
            Sounds.Add(2);
        }
    }

    /// <summary>
    /// The laser, straight up. A reused record keeps the high byte of
    /// <see cref="ObjectRecord.E"/>; its low byte is cleared.
    /// </summary>
    private void FireLaser(Ship ship)
    {
        int slot = objects.Allocate(4, 2 + 4);
        if (slot < 0) { return; }
        var r = objects.Slots[slot];
        Start(r, 7, 3078, 3, ship);
        r.Vx = 0;
        r.Vy = 0xF800;
        r.E = (ushort)(r.E & 0xFF00);
        Sounds.Add(4);
    }

    /// <summary>
    /// The spread pair. While the button is down the spread opens by 2 a
    /// frame up to $78; otherwise it closes by 2 until it is zero. A pair
    /// spawns when the button is held or the auto-fire counter is zero;
    /// the second shot's allocation failing frees the first.
    /// </summary>
    private void FireSpread(Ship ship, PadInput input, Pad pad)
    {
        // Spread moves in steps of 2 from 0, so it reaches $78 (120) exactly after 60 held frames
        // and never passes it.
        if ((pad & input.Map.Fire) != 0 && Spread != 0x78) { Spread += 2; }
        else
        {
            // When the spread is fully closed and the button released, nothing moves and nothing
            // spawns.
            if (Spread == 0) { return; }
            Spread -= 2;
        }
        // While released, a pair spawns only on frames where the auto-fire counter is zero.
        if (!input.Has(input.Map.Fire) && input.AutoFireCounter != 0) { return; }
        int first = objects.Allocate(4, 14);
        if (first < 0) { return; }
        var r = objects.Slots[first];
        // Kind goes non-zero so the record is held while the second one is allocated; on failure
        // it goes back to 0.
        r.Kind++;
        int second = objects.Allocate(4, 14);
        if (second < 0) { r.Kind = 0; return; }
        var h = objects.Slots[second];
        Start(h, 8, 2052, 2, ship);
        // The offset comes after Start, which sets X and Y to the ship's position.
        h.X = (ushort)(ship.X - 512);
        // The angles mirror about 128: spread 0 gives 128 and 128, and spread 120 gives 248 and 8.
        h.A = (ushort)(Spread + 128);
        (h.Vx, h.Vy) = tables.VelocityE329(h.A);
        Start(r, 8, 3078, 2, ship);
        r.X = (ushort)(ship.X + 512);
        r.A = (ushort)(128 - Spread);
        (r.Vx, r.Vy) = tables.VelocityE329(r.A);
        Sounds.Add(14);
    }

    /// <summary>
    /// The box bomb, the same in both views: the first of the bomb slots
    /// whose record and five records before it are all free. The head
    /// gets a random byte; the five extension records point back at it.
    /// Sound 21.
    /// </summary>
    private void FireBomb(Ship ship)
    {
        foreach (int slot in BombSlots)
        {
            // Slot s needs records s − 5 through s free, so slot 9 checks records 4 to 9.
            if (!Enumerable.Range(slot - 5, 6).All(i => objects.Slots[i].IsFree)) { continue; }
            var r = objects.Slots[slot];
            Start(r, 12, 3078, 18, ship);
            r.Vx = 0;
            r.Vy = 0;
            r.C = (ushort)(rng.Next() & 255);
            for (int i = 1; i <= 5; i++)
            {
                var ext = objects.Slots[slot - i];
                ext.Kind = 12;
                ext.Y = 0xF000;
                ext.X = 0xC000;
                // Extension i sits at slot − i, with A = 1, 4, 7, 10, 13 for i = 1 … 5.
                ext.A = (ushort)(1 + 3 * (i - 1));
                ext.B = (ushort)PlayerObjects.AddressOf(slot);
            }
            Sounds.Add(21);
            // Only the first slot that fits gets a bomb. When none fits there is no bomb and no
            // sound.
            break;
        }
    }

    /// <summary>
    /// The side scroller's view. With it clear every shot type keeps its
    /// open-area routine.
    /// </summary>
    public bool SideView { get; set; }

    /// <summary>
    /// The side view's dispatch by shot type: the shots fly along the x
    /// axis, and type 6 is the wind laser.
    /// </summary>
    private void FireSide(int type, Ship ship, PadInput input, Pad pad)
    {
        switch (type)
        {
            case 0: case 2: case 5: case 11: case 12: case 13: case 14: FireStraightSide(ship); break;
            case 1: FireDownShot(ship); break;
            case 3: FireLaserSide(ship); break;
            case 4: FireSpreadSide(ship, input, pad); break;
            case 6: FireWindLaser(ship, input); break;
            case 7: FireExplosionBombSide(ship); break;
            case 8: FireBomb(ship); break;
            case 10: FireClusterBombs(ship); break;
            case 15: FireMorningStar(ship); break;
            case 16: FireNeedles(ship, _clock); break;
            default: throw new NotSupportedException($"side-view shot type {type} has no routine (weapon id 8)");
        }
    }

    private void FireStraightSide(Ship ship)
    {
        int slot = objects.Allocate(0, 4);
        if (slot < 0) { return; }
        var r = objects.Slots[slot];
        Start(r, 4, 2052, 2, ship);
        r.Vx = 2048;
        r.Vy = 0;
        r.A = 0;
        Sounds.Add(1);
    }

    private void FireDownShot(Ship ship)
    {
        int slot = objects.Allocate(24, 4);
        if (slot < 0) { return; }
        var r = objects.Slots[slot];
        Start(r, 5, 2052, 4, ship);
        // $FFA0 is −96 as a signed word.
        r.Vx = 0xFFA0;
        r.Vy = 768;
        r.A = 4096;
        r.B = 0;
        Sounds.Add(2);
    }

    private void FireLaserSide(Ship ship)
    {
        int slot = objects.Allocate(4, 2 + 4);
        if (slot < 0) { return; }
        var r = objects.Slots[slot];
        Start(r, 7, 3078, 3, ship);
        r.Vx = 1536;
        r.Vy = 0;
        r.E = (ushort)(r.E & 0xFF00);
        Sounds.Add(4);
    }

    /// <summary>
    /// The side view's spread: the same wind-up and spawn test as the open
    /// area's, the pair above and below the ship at angles 192 + spread and
    /// 192 − spread.
    /// </summary>
    private void FireSpreadSide(Ship ship, PadInput input, Pad pad)
    {
        if ((pad & input.Map.Fire) != 0 && Spread != 0x78) { Spread += 2; }
        else
        {
            if (Spread == 0) { return; }
            Spread -= 2;
        }
        if (!input.Has(input.Map.Fire) && input.AutoFireCounter != 0) { return; }
        int first = objects.Allocate(4, 14);
        if (first < 0) { return; }
        var r = objects.Slots[first];
        r.Kind++;
        int second = objects.Allocate(4, 14);
        if (second < 0) { r.Kind = 0; return; }
        var h = objects.Slots[second];
        Start(h, 8, 2052, 2, ship);
        // The side view offsets the pair by 1024 in y, where the open area offsets it by 512 in x.
        h.Y = (ushort)(ship.Y - 1024);
        // Spread 0 gives 192 for both; spread 120 gives 312 and 72.
        h.A = (ushort)(Spread + 192);
        (h.Vx, h.Vy) = tables.VelocityE329(h.A);
        Start(r, 8, 3078, 2, ship);
        r.Y = (ushort)(ship.Y + 1024);
        r.A = (ushort)(192 - Spread);
        (r.Vx, r.Vy) = tables.VelocityE329(r.A);
        Sounds.Add(14);
    }

    /// <summary>
    /// The open area's explosion bombs: one in the first free of records 4
    /// and 10 moving one way, one in the first free of 16 and 22 moving the
    /// other way.
    /// </summary>
    private void FireExplosionBombs(Ship ship)
    {
        // $0055 and $FFAB are +85 and −85 as signed words, so the two bombs move apart.
        foreach ((int[] slots, ushort vx) in new[] { (new[] { 4, 10 }, (ushort)0x0055), (new[] { 16, 22 }, (ushort)0xFFAB) })
        {
            // When both records of a pair are taken, only that side is skipped.
            int slot = slots.FirstOrDefault(k => objects.Slots[k].IsFree, -1);
            if (slot < 0) { continue; }
            var r = objects.Slots[slot];
            Start(r, 11, 2052, 2, ship);
            r.Vx = vx;
            r.Vy = 0;
            r.A = 0;
        }
    }

    private void FireExplosionBombSide(Ship ship)
    {
        // The side view spawns a single bomb in the first free of the four records.
        int slot = new[] { 4, 10, 16, 22 }.FirstOrDefault(k => objects.Slots[k].IsFree, -1);
        if (slot < 0)
        {
            return;
        }

        var r = objects.Slots[slot];
        Start(r, 11, 2052, 2, ship);
        r.Vx = 0;
        r.Vy = 1024;
        r.A = 1024;
    }

    /// <summary>
    /// The cluster bombs, both views: a pair, the second one lower, each
    /// with a random horizontal speed.
    /// </summary>
    private void FireClusterBombs(Ship ship)
    {
        for (int i = 0; i < 2; i++)
        {
            int slot = objects.Allocate(4, 16);
            // If the first allocation fails nothing spawns; if the second fails, the first bomb
            // stays in place.
            if (slot < 0) { return; }
            var r = objects.Slots[slot];
            Start(r, 14, 2052, 7, ship);
            if (i == 1)
            {
                r.Y += 1024;
            }
            int random = rng.Next();
            if (SideView)
            {
                // As signed words, the first bomb's vx is −144 … −17 and the second's is −64 … 63.
                r.Vx = (ushort)((random & 127) + (i == 0 ? 0xFF70 : 0xFFC0));
                r.Vy = (ushort)(i == 0 ? 0x0000 : 0x0010);
            }
            else
            {
                // Here vx runs from −128 to 127.
                r.Vx = (ushort)((random & 255) + 0xFF80);
                r.Vy = 0;
            }
            r.A = 0;
            r.B = 0;
        }
    }

    /// <summary>
    /// The morning star, both views: sixteen records from slot 4, all free
    /// or nothing fires; record 4 + k moves ((15 − k) · 16, 16). Sound 17.
    /// </summary>
    private void FireMorningStar(Ship ship)
    {
        if (!Enumerable.Range(4, 16).All(i => objects.Slots[i].IsFree)) { return; }
        for (int i = 0; i < 16; i++)
        {
            var r = objects.Slots[4 + i];
            Start(r, 19, 2052, 6, ship);
            // Record 4 gets vx 240 and record 19 gets 0.
            r.Vx = (ushort)((15 - i) << 4);
            r.Vy = 16;
            r.A = 0;
            r.B = 0;
        }
        Sounds.Add(17);
    }

    /// <summary>
    /// The needles, both views: up to six, each at its angle from the
    /// view's table and each aimed at the next enemy of pool B whose mode
    /// is set, starting from the clock's low two bits. Sound 16 when any
    /// fired.
    /// </summary>
    private void FireNeedles(Ship ship, ushort clock)
    {
        var enemies = objects.Enemies;
        // The clock's low bits move the scan start by 96, which is four entries of 24. With bits 0
        // the scan begins at pool index 0; with bits 1 it begins at index 4.
        int sel = 0x15A0 + 96 * (clock & 3);
        int fired = 0;
        for (int n = 6; n > 0; n--)
        {
            // Each search starts after the last pick, so the needles pick different enemies. Once
            // a search finds nothing, sel is 0 and stays 0, so later needles get B = 0.
            if (sel != 0)
            {
                int pick = 0;
                // The scan covers pool indices up to 27, since ($1858 − $15B8) / 24 = 28.
                for (int slot = sel + 24; slot < 0x1858; slot += 24)
                {
                    // A null enemy list finds nothing.
                    if (enemies != null && enemies.PoolB.Slots[(slot - 0x15B8) / 24].Mode != 0)
                    {
                        pick = slot;
                        break;
                    }
                }
                sel = pick;
            }
            int index = objects.Allocate(4, 18);
            // Needles already spawned stay when a later allocation fails.
            if (index < 0) { break; }
            fired++;
            var r = objects.Slots[index];
            Start(r, 20, 3078, 2, ship);
            // n runs from 6 down, so the first needle takes the table's last entry.
            int angle = (SideView ? NeedleAnglesSide : NeedleAnglesTop)[n - 1];
            r.C = PlayerObjects.NeedleFrame(angle, 0);
            (ushort vx, ushort vy) = tables.VelocityBBAE(angle);
            // The table speeds are quadrupled.
            r.Vx = (ushort)(vx << 2);
            r.Vy = (ushort)(vy << 2);
            // A runs from 12 for the first needle down to 7.
            r.A = (ushort)(n + 6);
            r.B = (ushort)sel;
        }
        if (fired != 0) { Sounds.Add(16); }
    }

    /// <summary>The needles' angles per burst slot, both views.</summary>
    private static readonly int[] NeedleAnglesSide = [0xC0, 0xE8, 0x98, 0x18, 0x68, 0x40];
    private static readonly int[] NeedleAnglesTop = [0x80, 0x58, 0xA8, 0x28, 0xD8, 0x00];

    /// <summary>
    /// The wind laser: records 4–27 all free or nothing fires. Eight
    /// records each take a path offset from the path table, stepped by the
    /// input word's bits 8–9 and three per pair; the two of a pair
    /// alternate their A value.
    /// </summary>
    private void FireWindLaser(Ship ship, PadInput input)
    {
        // Records 4 … 27 must all be free; a single busy record cancels the whole laser.
        for (int i = 4; i < 28; i++) { if (!objects.Slots[i].IsFree) { return; } }
        Sounds.Add(15);
        var path = tables.WindLaser ?? throw new NotSupportedException(
            "the wind laser's path table ($13:8000) is not in the pack");
        // m is bits 8–9 of the input word, 0 … 3.
        int m = ((ushort)input.Word & 768) >> 8;
        int[] slots = [4, 6, 9, 11, 12, 14, 17, 19];
        for (int k = 0; k < slots.Length; k++)
        {
            // Addition binds before &, so this is (m + 3·(k / 2)) & 15. For example, m = 3 and k =
            // 7 give 12.
            int o = m + 3 * (k / 2) & 15;
            // WindPathTable − $8000 is $80, so the offset is $80 + 2·o into the path bytes. Each
            // entry is a little-endian word.
            int table = WindPathTable + 2 * o - MotionTables.WindLaserBase;
            var r = objects.Slots[slots[k]];
            // A alternates 0 and 4 within each pair.
            r.A = (ushort)(4 * (k & 1));
            r.B = (ushort)(path[table] | path[table + 1] << 8);
            Start(r, 10, 3078, 4, ship);
        }
    }
}
