using Synolor.Core.Enemies;
using Synolor.Core.Objects;

namespace Synolor.Core.Stage;

/// <summary>What one stage frame renders (<c>MAIN</c>, <c>SUB_66b2</c>, the <c>Sub1</c>-<c>Sub6</c>
/// routines): the two BG planes' scroll planes, the layer registers, the two backdrop shades, the
/// shared OAM, and the few per-phase tile / palette writes the broker's script makes mid-frame. View
/// area, pure.</summary>
public readonly record struct StageFrameView(
    ushort Bg1TablePosition, ushort Bg2TablePosition, bool TablesBuilt,
    /// <summary>INIDISP — stage1 fades the play field in from black and <c>$97c4</c> fades it out
    /// (<c>$90a0</c> INIDISP=0, <c>$1ca4</c>/<c>$1d5d</c> main-brightness ramps and the dd15
    /// gate).</summary>
    int Brightness,
    /// <summary>BG1 plane hscroll while <c>$0133 &lt; 0xc5</c> (<c>MAIN</c>); the in-game scroll until
    /// the ship is grounded.</summary>
    int Bg1HScrollTop,
    /// <summary>BG1 plane hscroll once grounded (<c>$0133 &gt;= 0xc5</c>): <c>0x86ac</c>. The
    /// scroll handler (<c>0x076f</c>) is the only thing that lowers <c>$0133</c> and it needs a live
    /// ship — a double-death level (stage 1) stops scrolling, grounds under the latched-HUD script,
    /// and lands on this scroll.</summary>
    int Bg1HScrollGround, int Bg2HScroll,
    IReadOnlyList<OamEntry>? Sprites = null,
    /// <summary>Ship banking frame (OAM tables 4-7): centre, one step up, the light, the thruster base,
    /// then the thrust-flare tile at 5/6/7.</summary>
    int ShipFrame = 0,
    /// <summary>BG1's tile-mode signature for this frame (the stage-1 control grid / story flags) — the
    /// 1f3d script never touches the plane address, so the plane-position tables a phase's own handler
    /// rebuilds can tell a re-layout DMA from none.</summary>
    int? GlowColour = null,
    /// <summary>Which VRAM frame-B strip the 1f3d table uploads reference: 0 while the DMA source is
    /// <c>$388d0</c> (the strip the ROM filled live on the reference's stage-1 boss warning flash at F1812,
    /// whose any-bank digests match <c>$38b50</c>), 4 while it's <c>$38b50</c> — stage-3's three whole-frame
    /// swaps (no ROM write lands in either strip between them).</summary>
    int EnemyTileFrame = 0,
    /// <summary>BG1 tile frame loads: <c>-1</c> none (the plane keeps its ROM-built FILL), else the warning
    /// flash's frame B strip into the geometric track (stage 1) or a stage-2 frame — the two uploads the
    /// reference-strip comparison singles out; the plane's lazily emitted VWF row (3 of the warning's 13
    /// writes) is <a href="../Stage1Cpu.cs#Bg1Bottom"/>'s text-row reconstruction.</summary>
    int Bg1Fetched = -1,
    /// <summary>VRAM uploads into the shared BG2 CHR (4-bpp) block, one per tile of its span, keyed by the
    /// frame's tile bank (<c>$3088c</c>-block: 0 stage-1 fill, 3 geometric-track detail); see
    /// <see cref="ShipBackground.FrameBTileLoads"/>. Empty outside a script's tile-replay windows.</summary>
    IReadOnlyList<int>? TileLoads = null,
    /// <summary>BG1 tile words a stage-2 phase handler (1870 row swap, 1c9c VWF scribbles) wrote on top of
    /// the ROM fills — keyed by absolute strip position; the map's <c>0x0400</c>-transparent cells show
    /// nothing. Empty outside the stage-2 handlers' windows.</summary>
    IReadOnlyDictionary<(int Col, int Row), ushort>? Bg1Cleared = null,
    /// <summary>The script's current CGRAM entries (3f67 COLDATA/dd58 palette schedule, the 1c9c red
    /// requests); null when the played runs had no such script.</summary>
    IReadOnlyDictionary<int, ushort>? Colours = null,
    /// <summary>A changing BG1 plane's tile words the 1f06/1f3d/1870 upload chain wrote this frame
    /// (broker-run stages' layout handlers re-upload the plane per warning phase); null when the
    /// frame's BG1 is a fixed ROM build. <see cref="Bg1WrittenVersion"/> keys by their content.</summary>
    IReadOnlyDictionary<(int Col, int Row), ushort>? Bg1Written = null,
    /// <summary>The chain's BG1 content version this frame (<see cref="StageRun.Bg1WrittenVersion"/>).</summary>
    int Bg1WrittenVersion = 0,
    /// <summary>BG1 is in the TM main screen (CGWSEL+ unchanged while the shared CG is transparent, a
    /// phase request of 14, and its enable is cleared) — invisible while off but still the backdrop
    /// sub-screen colour math reads.</summary>
    bool Bg1Shown = true,
    /// <summary>BG1 renders as a flat band at (<see cref="Bg1HScrollTop"/>, <see cref="Bg1HScrollGround"/>)
    /// instead of its (possibly re-laid-out) tile plane — the stage-3 boss phase handler's DMA repoint
    /// settles BG1's scroll mid-script.</summary>
    bool Bg1Flat = false,
    /// <summary>BG1 CGWSEL main-backdrop half on — <c>Sub3_07e9</c>'s phase-14 script clears its bit 7
    /// while the CG is transparent, so those frames render the sub-screen colour (<see cref="Sub1Math"/>).</summary>
    bool Bg1Maths = true,
    /// <summary>BG1 reads the sub-screen for colour math (CGADSUB bit 1) on a non-transparent-CG phase —
    /// stage 1's memory-test spatter's full-intensity wash.</summary>
    bool Bg1Sub = false,
    /// <summary>The phase's sprites draw over BG1 — a phase request's <c>$02bd</c> ATTR bit 4 (only when
    /// the request turned sprites on): <c>Sub3_07e9</c>'s phase-14 VWF rows, stage 1's key-owner set
    /// (posts drawn in front of the white feature row).</summary>
    bool SpritesAbove = false,
    /// <summary>The stage-2 hud rows / kill tally / SYNOLOR label top-priority pass, a stage-3 Sub3_07e9
    /// phase's kill/boss gauges and boss world; null outside a played run.</summary>
    StageHud? Hud = null,
    /// <summary>The background shared block's <c>$33300</c> k89 gradient on a stage-2 ending's fade:
    /// 0 the <see cref="GlowColour"/> 4-bpp block, 4 the gradient (the ROM's death fade to
    /// <see cref="Kuro3"/> does the same).</summary>
    int Bg2Fetched = -1,
    /// <summary>Stage 1 <c>Sub3_07e9</c> phases 4 and 13: prepared upper (<c>$13220</c>) and
    /// 1fbf-overwritten lower (<c>$13240</c>) BG2 strips vs the ROM's <c>$97c4</c>.</summary>
    SideViewFrame? Side = null,
    /// <summary>Stage 3's two phase handlers <c>Sub3_07e9</c>/<c>Sub3_095f</c> repoint BG2 per frame:
    /// two connected point tiles over <c>$10b60</c> vs the committed board (<c>$0f09</c>).</summary>
    Stage3BossView? Boss3 = null,
    /// <summary>Stage 3: the dd69 picture's spare glow row clears all of BG1 to the tint-buffer glow
    /// scalar past line 24 — the ROM map's black backdrop under the color bands at
    /// <see cref="Bg1HScrollGround"/> 0.</summary>
    bool MapBlankPastTop = false,
    /// <summary>Stage 3 stage-2 death-fade dissolve: (<c>$1fbc</c> tp7f phase - 11) × 2 rows of
    /// BG1 stripe the sea would show stay the color-band/glow backdrop (the ROM's Sub1 script
    /// 1f3d|376a jumbles one quarter of the sea, rotating between 11-row visible steps); 0 outside
    /// the fade — `tp7f` is only written during stage-2's two death-fade phases.</summary>
    int Bg1HiddenLines = 0,
    /// <summary>The per-line BG3 h-scroll table <c>$35fc0</c> (the stage-3 close-up's sand line plus
    /// the stage-2 kani-lava dissolve, see <see cref="KaniLava"/>): the scroll each of the 224 screen
    /// rows stores this frame (per-row BG2HOFS in HDMA channel 3's SRC-INPUT mode). Null outside those
    /// scripts.</summary>
    IReadOnlyList<ushort>? Bg2HLines = null,
    /// <summary>Stage 3 scroll-up pictures: the character-generator row the shown BG1 frame's tile data
    /// is fetched from. Only the picture's period tail (frame 93) reads past the tilemap's 128-row half,
    /// so the row index designates a frame-93 content: the full frame, or the re-laid-out top whose two
    /// scroll bands (going up) the later descents run in before settling on the full frame's band;
    /// -1 = plane = the settled full frame's tilemap. <see cref="Stage3"/>'s scroll descends past 95 while
    /// the picture reads frame 95, the getter's excess overshooting the map art's black bottom band up
    /// onto the HUD (the beta's off-screen dump), so the view wraps the settled frame (the reference
    /// WRAM's <c>tp1b</c> settles at 95).</summary>
    int Bg1BottomRow = -1,
    /// <summary>Stage 3 BG2 strip writes the 1fbf table's descending entry 2 (the 96-row HSCROLL step
    /// shared with entry 3's plane-position write) lands mid-picture, repointing the strip the frame's
    /// VWF scribble rows read: HDMA line, leading tilemap column and leading tile column — the ROM
    /// clears the columns in place. One write per play; null otherwise.</summary>
    (int Line, int Column, int Tile)? Bg2Strip = null,
    /// <summary>Each BG1 tilemap column's leading-tile h-scroll: the current frame's <c>Sub1</c> table
    /// (the 1f06/1f3d phase rebuild) while its playback is sitting on a scroll step's prepare half, else
    /// a phase-2 picture's live <c>$2096</c> walk; null off both.</summary>
    IReadOnlyList<ushort>? Bg1VLines = null)
{
    /// <summary>Who owns each live sprite, when the view describes the run's played frame (null
    /// otherwise) — the pixel collapse keys its only-if test off this, not the list's shape.</summary>
    public IReadOnlyList<SpriteOwner>? SpriteOwners { get; init; }

    /// <summary>FirstPlay's state at one scroll stand-in and sprite list (the viewer's phase-to-phase
    /// steps, and the tests): the scroll's two planes, tables built or not, the draw's shade, the sprites,
    /// and the ship glow this FirstPlay's k89 uses (<see cref="ShipBackground.GlowColor"/>); the frame's
    /// tile-bank request is 0 and its BG1 the plain <c>$2000</c> FILL mode (the N-table's
    /// <c>$38210</c> script tile rows are a separate overlay the frame composer adds, the VWF rows'
    /// two-plane bank mix).</summary>
    public static StageFrameView From(StageScroll scroll, int bg1HScrollTop, int bg1HScrollGround,
        int bg2HScroll, IReadOnlyList<OamEntry>? sprites = null, int shipFrame = 0,
        int? glowColour = null, int enemyTileFrame = 0,
        IReadOnlyList<int>? tileLoads = null,
        IReadOnlyDictionary<(int Col, int Row), ushort>? bg1Cleared = null,
        IReadOnlyDictionary<int, ushort>? colours = null) =>
        new(scroll.Bg1.TablePosition, scroll.Bg2.TablePosition, scroll.TablesBuilt, scroll.Brightness,
            bg1HScrollTop, bg1HScrollGround, bg2HScroll, sprites, shipFrame, glowColour, enemyTileFrame,
            scroll.Bg1Fetched, tileLoads, bg1Cleared, colours)
        {
            Bg2Fetched = scroll.Bg2Fetched
        };

    /// <summary>A played run's frame: the run's shown BG1 layout (the phase handler's DMA repoint while
    /// the ship sits flat on the ground) and its re-laid-out table additions, the run's background
    /// requests — the stage-1 fill writes land in VRAM frame B, so &gt;7f/&gt;97 overlay the 3f67
    /// COLDATA dimming (the dd58 and 1ca4/1d5d replays are the 1f3d uploads this model does not ride),
    /// &gt;9a darkens the sea band and &gt;b0 repaints the row as text-colour blocks, the
    /// k89 trickles stage samples into texels (gated on a live ship) — and the frame's sprites: every
    /// lore shows two boss cells this model's formation drotters can't (every drotter is off-band at
    /// 24/46/54) and its run hadn't yet paid the <see cref="Level1ScriptedRun"/> bank's $2a8
    /// fixture; stage 1's BG1 layout the <see cref="Sub6.Stage1Flat"/> switch. The frame comes off
    /// the run's own replayed script tables (<see cref="StageRun.Script"/>, the
    /// <see cref="StageRun.Colours"/> CGRAM; the phase handlers' BG1 scribbles overlay the plane).</summary>
    public static StageFrameView From(StageRun run, int bg1HScrollTop, int bg1HScrollGround,
        int bg2HScroll, IReadOnlyList<OamEntry> sprites, int shipFrame,
        int? glowColour, int enemyTileFrame) =>
        From(run.Scroll, bg1HScrollTop, bg1HScrollGround, bg2HScroll, sprites, shipFrame, glowColour,
            enemyTileFrame, run.Script.TileLoads, run.Bg1Cleared, run.ShownColours) with
        {
            Bg1TablePosition = run.Enemies.Bg1Flat ? run.ShownBg1Position : run.Scroll.Bg1.TablePosition,
            Bg1Written = run.Bg1Written,
            Bg1WrittenVersion = run.Bg1WrittenVersion,
            // phase 14 clears the request's BG1 en bit with CGWSEL+ ($310d) held zero (the 07e9
            // branch) — the enable bit stays whatever the play left it
            Bg1Shown = run.Script.PaletteRequest != 14 || (run.Enemies.MainScreen & 1) != 0,
            Bg1Flat = run.Enemies.Bg1Flat,
            Bg1Maths = run.Script.PaletteRequest != 14,
            Bg1Sub = run.Script.PaletteRequest == 20,
            // the phase handler turns sprites on for the frame whenever its request's ATTR bit 4 is set,
            // else keeps priority 7 — over the TM enable the request composed at write time,
            // not the static main-screen byte
            SpritesAbove = run.Script.PaletteRequest switch
            {
                14 => (run.Enemies.MainScreen & 16) != 0,
                7 or 9 or 10 or 25 => true,
                13 => run.Types3?.Boss.PictureMode != 1,
                _ => false,
            },
            Hud = StageHud.From(run),
            Boss3 = run.Types3?.Boss.View(),
            // the dd69 picture's spare glow row fills BG1 with the tint glow past line 24 → the map's
            // black backdrop under the color bands
            MapBlankPastTop = run.StageIndex == 2,
            Bg1HiddenLines = run.Types3 != null
                && run.Script.PaletteRequest == 25
                // the played fade period's phase index (1021-1090 = phase 7f - 11); the quarter's
                // rotation cycles by 4 off the same number
                ? run.HScroll.Quarter : 0,
            // the in-game BG3 (the kani lava dissolve), sampled per screen row off the played frame
            Bg2HLines = run.Lava == null
                ? null
                : [.. Enumerable.Range(0, 224).Select(row => run.Lava.ScrollAt(row))],
            // the picture's frame card 93 fetches the top half's rows going up (entry 2's north-going
            // scroll while sitting in the picture's period tail) and settles on the full frame's band
            // once the rest of the frame holds the +96 rows (the natural settle)
            Bg1BottomRow = run.Types5 is { } picture && run.Enemies.SectionMode == 91
                ? run.ShownQuarter : -1,
            Bg2Strip = run.Types5 is { } pictureStrip && run.Enemies.SectionMode == 91
                ? pictureStrip.Boss.Bg2Strip : null,
            // the picture's per-16-wide-column BG2 hscroll walk (the frame's own WRAM_BUFFER[$2096]
            // column stride): the ship sits only on the wide columns, the stagger its under
            // sides poke past is the leading-tile h-scroll it shows there
            Bg1VLines = run.Types5 is { } pictureLines && run.Enemies.SectionMode == 91
                ? pictureLines.Boss.Bg1VLines : null,
            // the run's live sprite set's owners (its own call over its cells, byte equality) — the
            // pixel test's only-if pass keys off this
            SpriteOwners = ReferenceEquals(sprites, run.ShownSprites) ? run.ShownSpriteOwners : null,
        };
}
