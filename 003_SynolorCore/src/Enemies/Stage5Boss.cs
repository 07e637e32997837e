/*
 * Runs a stage boss made of four pool B slots: the body in slot 0, a blocker in slot 1 and two
 * arms in slots 2 and 3. It also runs the shots, pods, sparks and falling pieces the boss spawns.
 * The constructor registers Init, Step and three per-object step routines with EnemySystem, which
 * calls them each frame. Step moves the body through a phase counter in r.A (wait, rise, fight,
 * die, sink) and runs Arms once that counter is nonzero. The arms are placed from shared fields
 * (_bodyX, _bodyY, _reach, _angle) that the body phases update. Wave recomputes the scroll outputs
 * each frame, and the dying phase erodes DeathTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Synolor.Core.Objects;
using Synolor.Core.Stage;

namespace Synolor.Core.Enemies;

/// <summary>Stage 5 boss and its shots, pods, arms and pieces.</summary>
public sealed class Stage5Boss
{
   /// <summary>
   /// Type is the kind this class registers for. Shot, Pod, Piece and Spark are kind values written
   /// into spawned slots and matched by the registered step routines.
   /// </summary>
   public const int Type = 91, Shot = 53, Pod = 67, Piece = 120, Spark = 62;
   /// <summary>
   /// Fixed indices into PoolB.Slots; Init claims all four after clearing the pool.
   /// </summary>
   const int Body = 0, Blocker = 1, LeftArm = 2, RightArm = 3;
   readonly EnemySystem _e;
   readonly IReadOnlyList<int> _perspective;
   /// <summary>
   /// These start values are repeated in Init. SubPhase keeps _angle between 0x48 and 0xb7.
   /// </summary>
   ushort _angle = 0x80, _bodyX = 0x4000, _bodyY = 0xe000, _reach = 0x1c00, _turn;
   /// <summary>
   /// _flash counts frames after a non-lethal hit, during which further hits are ignored. _sub and
   /// _count drive the shot stream. _pose counts picture writes that use the alternate pose set.
   /// </summary>
   ushort _clock614, _flash, _sub, _count, _pose;
   /// <summary>
   /// Set only when dying begins; it switches Bg1VLines from null to the DeathTable-based list.
   /// </summary>
   bool _throes;

   public Stage5Boss( EnemySystem enemies )
   {
      _e = enemies;
      _perspective = _e.Data.Table( "perspective41" );
      _e.RegisterInit( Type, Init );
      _e.RegisterEnemy( Type, Step );
      _e.RegisterBullet( Shot, StepShot );
      _e.RegisterBullet( Pod, StepPod );
      _e.RegisterEnemy( Piece, StepPiece );
   }

   /// <summary>$7EB6.090C.</summary>
   public IReadOnlyList<ushort>? Bg1VLines => _throes
      ? Enumerable.Range( 0, 224 ).Select( line => line < DeathTable.Length ? DeathTable[line] : (ushort)15 ).ToList()
      : null;

   /// <summary>$7EB6.0896.</summary>
   public ushort[] DeathTable { get; } = new ushort[0xa1];

   /// <summary>
   /// Becomes true when Dying advances the phase counter from 3 to 4, which selects Sinking.
   /// </summary>
   public bool Sunk => BodyRecord.A == 4;

   /// <summary>$7EB6.0CE8, the low byte of the BG2 horizontal scroll.</summary>
   public int WaveOffset { get; private set; }

   /// <summary>
   /// Wave fills this every frame as (WaveOffset, 96 minus the exposed height, twice the exposed
   /// height plus one). It stays null from Init until the first Wave call.
   /// </summary>
   public (int Line, int Wave, int Colour)? Bg2Strip { get; private set; }

   ObjectRecord BodyRecord => _e.PoolB.Slots[Body];

   /// <summary>
   /// Both lookups mask to 0..255, so any angle or counter wraps around the 256-entry sine tables.
   /// </summary>
   int E129( int a ) => _e.Tables.SineE129[a & 255];
   int E329( int a ) => _e.Tables.SineE329[a & 255];

   /// <summary>
   /// Looks up the perspective entry by the high byte of y, halves it, and swaps its bytes so the
   /// result becomes a coordinate high byte. For example, a halved value of 0x0045 gives 0x4500.
   /// </summary>
   ushort Flat( int y ) { int v = _perspective[( y >> 8 ) & 255] >> 1; return (ushort)( ( ( v & 255 ) << 8 ) | ( ( v >> 8 ) & 255 ) ); }

   /// <summary>
   /// Moves one step toward target, judging direction by the signed 16-bit difference so it works
   /// across wraparound. It stops only on exact equality, so a step that does not divide the
   /// distance keeps alternating around the target. Example: value 0x0700, target 0x0400, step 0x40
   /// gives 0x06c0.
   /// </summary>
   static ushort Approach( ushort value, int target, int step )
   {
      if ( value == (ushort)target ) return value;
      return (short)( value - target ) < 0 ? (ushort)( value + step ) : (ushort)( value - step );
   }

   /// <summary>
   /// Negates for the left arm so that one set of constants mirrors both sides.
   /// </summary>
   static int Sign( bool left, int v ) => left ? -v : v;

   void Init( ScriptRecord record )
   {
      // Clears every pool B slot before claiming four, so nothing from earlier play survives.
      foreach ( var slot in _e.PoolB.Slots ) { slot.Kind = 0; slot.Mode = 0; }
      var r = BodyRecord;
      // Size starts at 255, and its high nibble later picks the damage picture in Pictures.
      r.Kind = (ushort)record.Type; r.Mode = 0; r.Size = 255; r.Hit = 0;
      r.X = 0x4800; r.Y = 0x8e00; r.Vx = r.Vy = r.A = 0;

      _e.SectionMode = Type;
      _e.Bg1Flat = true;
      _e.HScroll.Quarter = 0;
      _angle = 0x80;
      _clock614 = _flash = _turn = _sub = _count = _pose = 0;
      _bodyX = 0x4000; _bodyY = 0xe000; _reach = 0x1c00;

      Array.Clear( DeathTable );
      WaveOffset = 0; Bg2Strip = null;
      _throes = false;

      var blocker = _e.PoolB.Slots[Blocker];
      blocker.Kind = 1; blocker.Mode = 0; blocker.Size = 1; blocker.Hit = 0;
      blocker.X = 0x4100; blocker.Y = 0x9000;

      // $BCD7: the flats wind in from both sides already moving.
      var left = _e.PoolB.Slots[LeftArm];
      // The arms start with mirrored offsets. The left Vx is 0xf900 (-0x700) and the right is
      // +0x700, while D is mirrored the other way.
      left.Kind = 1; left.Mode = 0; left.Size = 1; left.Hit = 0; left.A = 0;
      left.Vx = 0xf900; left.Vy = left.D = left.E = 0x0700;
      var right = _e.PoolB.Slots[RightArm];
      right.Kind = 1; right.Mode = 0; right.Size = 1; right.Hit = 0; right.A = 0;
      right.Vx = 0x0700; right.Vy = right.E = 0x0700; right.D = 0xf900;
   }

   /// <summary>
   /// The order matters. The arms move first from the previous frame's body fields, then damage is
   /// handled, then pictures are written, and finally the phase updates the body for the next
   /// frame.
   /// </summary>
   After Step( int slot, ObjectRecord r )
   {
      if ( r.A != 0 ) Arms();

      if ( _flash != 0 ) _flash--;
      else if ( r.Hit != 0 )
      {
         // On a lethal hit the phase advances and D is zeroed, which restarts the Dying sequence
         // at its first stage.
         if ( EnemySystem.TakeDamage( r ) )
         {
            r.A++; r.Mode = 0; r.Size = 0; r.Hit = 0;
            r.D = 0;
            // A=5 sends both arms to ArmDead through the default case, and B=0 restarts its frame
            // counter.
            foreach ( int i in new[] { LeftArm, RightArm } ) { _e.PoolB.Slots[i].A = 5; _e.PoolB.Slots[i].B = 0; }
         }
         else
         {
            _e.Sounds.Add( 9 );
            // Ten frames of flash ignore hits and make Fighting shake the body.
            _flash = 10;
         }
      }

      Pictures( r );

      switch ( r.A )
      {
         case 0: Waiting( r ); break;
         case 1: Rising( r ); break;
         case 2: Fighting( r ); break;
         case 3: Dying( r ); break;
         default: Sinking( r ); break;
      }
      return After.Keep;
   }

   /// <summary>$C5FC-CC42.  The composite pictures go straight to $7FB2 which is row 0 of the BG1 map.</summary>
   void Pictures( ObjectRecord r )
   {
      // Pictures are written on only two of every eight frames, so each write holds for eight
      // frames.
      int frame = _e.Clock & 7;
      if ( r.A is 1 or 2 && frame == 1 )
      {
         // The body is aiming; the view and the cannons both banked opposite.
         int k = 0;
         if ( _pose != 0 ) { _pose--; k = 7; }
         // The pose follows the aim. For _angle 0x80: (0x80-0x48)>>4 = 3, giving boss5PoseA3, or
         // boss5PoseA10 while _pose is counting down. _pose drops once per write, so _pose=6 lasts
         // 48 frames.
         Write( _e.Data.Table( $"boss5PoseA{(((_angle - 0x48) & 255) >> 4 & 7) + k}" ) );
         return;
      }
      if ( frame == 5 )
      {
         // This is reached in every phase, because the early return only happens on frame 1. The
         // index is Size's high nibble times two plus a bit that alternates every eight frames;
         // Size 0xa0 reads entry 0x14 or 0x15.
         int b = _e.Data.Table( "boss5PoseIndex" )[( ( r.Size & 0xf0 ) >> 3 ) + ( ( _e.Clock >> 3 ) & 1 )] & 255;
         Write( _e.Data.Table( $"boss5PoseB{b}" ) );
      }
   }

   /// <summary>
   /// The table holds flat (address, value) pairs, which are queued in order to PictureWrites.
   /// </summary>
   void Write( IReadOnlyList<int> pairs )
   {
      for ( int i = 0; i < pairs.Count; i += 2 )
         _e.PictureWrites.Add( (pairs[i], (ushort)pairs[i + 1]) );
   }

   /// <summary>
   /// Both scroll speeds fall by 2 per frame. Once the result would go negative they are clamped to
   /// zero and rising begins. Example: 5, 3, 1, then -1 becomes 0 and the phase advances.
   /// </summary>
   void Waiting( ObjectRecord r )
   {
      var s = _e.Scroll;
      int v = s.Bg1.Speed - 2;
      s.Bg1.Speed = s.Bg2.Speed = (ushort)v;
      if ( (short)v >= 0 ) return;
      s.Bg1.Speed = s.Bg2.Speed = 0;
      r.A++; r.B = 0; r.C = 0;
   }

   void Rising( ObjectRecord r )
   {
      // C climbs 8 per frame and reaches 0x1000 after 512 frames. It is also passed on as the wave
      // push, so the wave speeds up as the body rises.
      r.C += 8;
      int target = r.C;
      if ( r.C == 0x1000 )
      {
         r.A++; r.Mode = 0xc06;
         _e.PoolB.Slots[LeftArm].A = 1; _e.PoolB.Slots[RightArm].A = 1;
         // On the frame that fighting starts, a push of 1 shifts to zero in Wave, so B does not
         // move.
         target = 1;
      }
      Layer( r, target );
   }

   void Sinking( ObjectRecord r )
   {
      // C falls to zero and stays there. Layer and Wave keep running with the shrinking value.
      if ( r.C != 0 ) r.C -= 8;
      Layer( r, r.C );
   }

   /// <summary>$BEE0/$BF3B.  The three strips are separate BG1 rows, BG2 rows and an HDMA'd BG2 palette line.</summary>
   void Layer( ObjectRecord r, int pushed )
   {
      // BG1 tracks C. C=0 gives (0-0xf0)&0x1ff = 0x110, and C=0x1000 gives 0x10.
      _e.Scroll.Bg1.SetPosition( (ushort)( ( ( ( r.C >> 4 ) - 0xf0 ) & 0x1ff ) ) );
      // At C=0 this is 0x3800+0xa800 = 0xe000, matching Init. At C=0x1000 it is 0x3800, the same
      // base that Fighting sways around.
      _bodyY = (ushort)( 0x3800 + ( Math.Min( 168, 256 - ( r.C >> 4 ) ) << 8 ) );

      int strip = r.C - 0x880;
      if ( strip >= 0 )
      {
         var blocker = _e.PoolB.Slots[Blocker];
         // Subtraction binds tighter than the shift, so the whole difference becomes the high
         // byte. The largest strip, 0x780, gives 144-40 = 104, so Y is 0x6800.
         blocker.Y = (ushort)( 144 - ( strip / 48 ) << 8 );
         int v = strip / 40 & 255, h = strip >> 4;
         // Mode stays zero until both parts are nonzero. At strip 0x780, v is 48 and h is 120,
         // capped to 40, giving 0x3028.
         blocker.Mode = v == 0 || h == 0 ? (ushort)0 : (ushort)( ( v << 8 ) | Math.Min( h, 40 ) );
      }

      Wave( r, pushed );
   }

   /// <summary>$84AE/$BD80/$BEED/$BF3B.</summary>
   void Wave( ObjectRecord r, int pushed )
   {
      // B accumulates the push over frames. While fighting the push is C = 0x1000, so B gains 0x80
      // per frame and WaveOffset rises by one per frame.
      r.B = (ushort)( r.B + ( pushed >> 5 ) );
      WaveOffset = r.B >> 7;
      int exposed = r.C >> 8 & 255;
      // exposed is the high byte of C. At C=0x1000 it is 16, so the strip becomes (WaveOffset, 80,
      // 33) and Quarter becomes 0x91.
      Bg2Strip = (WaveOffset, 96 - exposed, 2 * exposed + 1);
      _e.HScroll.Quarter = (ushort)( 0x81 + ( r.C >> 8 & 255 ) );
   }

   /// <summary>
   /// Keeps bits 7 to 15, rotates them left by one within 16 bits (bit 15 wraps to bit 0), then
   /// swaps the bytes. Example: 0x0180 becomes 0x0300, then 0x0003.
   /// </summary>
   static ushort Scaled( int v )
   {
      int uv = v & 0xff80;
      int addend = ( ( uv << 1 ) & 0xffff ) + ( ( uv >> 15 ) & 1 );
      return (ushort)( ( ( addend & 255 ) << 8 ) | ( ( addend >> 8 ) & 255 ) );
   }

   void Fighting( ObjectRecord r )
   {
      // The body only sways while no stream is active, so it holds still while firing a stream.
      if ( _sub == 0 )
      {
         _clock614++;
         // Horizontal sway reads the sine at half the rate of vertical sway. The blocker and the
         // body's own hit record follow at fixed offsets.
         int x = E329( _clock614 >> 1 );
         _e.HScroll.SetPixels( Scaled( x ) );
         _bodyX = (ushort)( 0x4000 - x );
         _e.PoolB.Slots[Blocker].X = (ushort)( _bodyX + 0x100 );
         r.X = (ushort)( _bodyX + 0x800 );

         int y = E129( _clock614 & 255 );
         int wy = Scaled( y ) + 0x0f;
         _bodyY = (ushort)( 0x3800 - y );
         if ( _flash != 0 )
         {
            // k cycles through -1, 0, 1 and 2 as _flash counts down. Value 2 is skipped, so the
            // shake is at most one unit either way.
            int k = ( _flash & 3 ) - 1;
            if ( k != 2 ) { wy += k; _bodyY = (ushort)( _bodyY + k ); }
         }
         _e.Scroll.Bg1.SetPosition( (ushort)wy );
      }

      int phase = _e.Clock & 255;
      // A fan fires at most once every 256 frames, and only when no stream is running. Thirty-two
      // frames earlier, at 0xe0, the alternate pose is switched on.
      if ( phase == 0 && _sub == 0 ) FireFan( r );
      else if ( phase == 0xe0 ) _pose = 6;

      SubPhase();
      Wave( r, r.C );
   }

   /// <summary>$A505-$A5FF: three $35 aimed one fan-offset either side of the body.</summary>
   void FireFan( ObjectRecord r )
   {
      // Aims from the body's perspective-mapped height toward a point 8 above the ship.
      int v = _perspective[_bodyY >> 8] >> 1;
      int angle = _e.Angle( _bodyX >> 8, v & 255, _e.Ship.X >> 8, ( ( _e.Ship.Y >> 8 ) - 8 ) & 255 );
      ushort bodyY = Flat( _bodyY );

      for ( int i = 0; i < 3; i++ )
      {
         int slot = _e.PoolA.Allocate();
         if ( slot < 0 ) break;
         var s = _e.PoolA.Slots[slot];
         s.Kind = Shot; s.Mode = 1;
         s.X = _bodyX; s.Y = bodyY;
         (s.Vx, s.Vy) = _e.VelocityBullet( angle + ( i == 1 ? -24 : i == 0 ? 0 : 24 ) );
         s.A = 1;
      }
      _e.Sounds.Add( 0x37 );
   }

   /// <summary>
   /// Both heights are halved, with the ship's first passed through the perspective table, so the
   /// comparison with _angle uses the same scale as FireFan.
   /// </summary>
   int AimFromBody() => _e.Angle( _bodyX >> 8, _bodyY >> 8 >> 1, _e.Ship.X >> 8, ( ( _e.Tables.Perspective[( _e.Ship.Y >> 8 ) & 255] & 255 ) >> 1 ) );

   /// <summary>$A607-$A6CE.</summary>
   void SubPhase()
   {
      switch ( _sub )
      {
         case 0:
            // Turns one unit every other frame toward the ship, but never steps below 0x48 or up
            // to 0xb8. At _angle 0x48 with the aim lower, nothing changes.
            if ( ( _e.Clock & 1 ) != 0 ) return;
            int aim = AimFromBody();
            if ( aim == _angle ) return;
            if ( aim < _angle
               ? _angle - 1 < 0x48
               : _angle + 1 >= 0xb8 )
               return;
            _angle = (ushort)( aim < _angle ? _angle - 1 : _angle + 1 );
            break;

         case 1:
            // This is a wind-up started by ArmClaw with _count 0x40. While _count is 0x10 or more,
            // each frame draws and discards a random number, advancing the shared sequence. At
            // zero, the stream begins with 0x40 frames and eight alternate-pose writes.
            if ( --_count == 0 ) { _sub++; _count = 0x40; _pose = 8; }
            else if ( _count >= 0x10 ) _e.Rng.Next();
            break;

         case 2:
            if ( --_count == 0 )
            {
               _sub++; _count = 0x0c;
               // The sweep turns toward the ship by 2 per frame (0xfffe wraps to -2 in the
               // addition below) for 0x0c frames.
               _turn = AimFromBody() >= _angle ? (ushort)2 : (ushort)0xfffe;
            }
            Stream();
            break;

         default:
            // The braced block is not an else. It runs on every frame, including the frame that
            // returns _sub to 0, and turning stops at 0x50 or 0xb0.
            if ( --_count == 0 ) _sub = 0;
            {
               int a = ( _turn + _angle ) & 0xffff;
               if ( a is >= 0x50 and < 0xb0 ) _angle = (ushort)a;
            }
            Stream();
            break;
      }
   }

   /// <summary>$C39B-$C47A.</summary>
   void Stream()
   {
      // One shot per frame. Adding the clock bit alternates the direction by one unit. A=0 makes
      // StepShot draw the small flat sprite, unlike the large fan shots.
      int slot = _e.PoolA.Allocate();
      if ( slot < 0 ) return;
      var s = _e.PoolA.Slots[slot];
      s.Kind = Shot; s.Mode = 1; s.X = _bodyX; s.Y = _bodyY;
      (s.Vx, s.Vy) = _e.Tables.VelocityE329( ( _e.Clock & 1 ) + _angle );
      s.A = 0;
      if ( ( _e.Clock & 7 ) == 0 ) _e.Sounds.Add( 0x38 );
   }

   void Dying( ObjectRecord r )
   {
      {
         // During crumble stages 2 and 3, about half of frames launch a rising spark at a random X
         // between 0x2000 and 0x5fff.
         if ( r.D is 2 or 3 && ( _e.Rng.Next() & 1 ) == 0 )
         {
            int slot = _e.PoolA.Allocate();
            if ( slot >= 0 )
            {
               var s = _e.PoolA.Slots[slot];
               s.Kind = Spark; s.Mode = 0;
               s.X = (ushort)( ( _e.Rng.Next() & 0x3fff ) + 0x2000 );
               s.Y = 0x9000;
               s.Vx = (ushort)( ( _e.Rng.Next() & 0xff ) - 0x80 );
               s.Vy = (ushort)( -( ( _e.Rng.Next() & 0x1ff ) + 0x100 ) );
               s.A = 0x20; s.B = 1;
            }
         }
      }

      switch ( r.D )
      {
         case 0:
            // Every entry starts at 15, the same value Bg1VLines uses for lines past the table.
            Array.Fill( DeathTable, (ushort)15 );
            _throes = true;
            r.D = 1; r.E = 0x80;
            break;

         case 1:
            // Holds for 0x80 frames before crumbling.
            if ( --r.E == 0 ) { r.D = 2; r.E = 0xa0; }
            break;

         case 2:
            if ( r.E == 0x50 ) _e.Ship.StartStageEnd();
            if ( --r.E != 0 ) { Crumble( r.E ); }
            else { r.D = 3; r.E = 0xc0; Crumble( 0 ); }
            break;

         case 3:
            // For 0xbf more frames the whole table erodes, then four frames pass before sinking
            // begins.
            if ( --r.E != 0 ) Crumble( 0 );
            else { r.D = 4; r.E = 0x04; }
            break;

         default:
            if ( --r.E == 0 ) r.A++;
            break;
      }

      // The stream state machine and the wave keep running while dying, so an active stream
      // finishes.
      SubPhase();
      Wave( r, r.C );
   }

   /// <summary>$C4FE-$C51C.</summary>
   void Crumble( int from )
   {
      // Each entry in range drops by one with a random chance per call, so lines fade unevenly.
      for ( int v = from; v != 0xa1; v++ )
         if ( ( _e.Rng.Next() & 1 ) == 0 ) DeathTable[v]--;
   }

   /// <summary>$A6D0-$AB1E.</summary>
   void Arms()
   {
      for ( int i = LeftArm; i <= RightArm; i++ )
      {
         var r = _e.PoolB.Slots[i];
         // The borrow is scoped to one arm's update, tagged with that arm's slot index and kind.
         using ( _e.Sprites?.Borrow( SpritePool.Enemies, i, r.Kind ) )
         switch ( r.A )
         {
            case 0: ArmWaiting( r ); break;
            case 1: ArmFollowing( r, i == LeftArm ); break;
            case 2: ArmSweep( r, i == LeftArm ); break;
            case 3: ArmSwing( r, i == LeftArm ); break;
            case 4: ArmClaw( r, i == LeftArm ); break;
            // When ArmDead reports finished, Arms returns before handling the other arm or calling
            // Place, so the arms stop moving and being placed.
            default: if ( !ArmDead( r, i == LeftArm ) ) return; break;
         }
      }
      Place();
   }

   /// <summary>$AB2D-$ABD1: hover after the body, spark when it has cleared.</summary>
   void ArmWaiting( ObjectRecord a )
   {
      // Hovers by a quarter of the signed distance from 0x9000 to the body. At _bodyY 0xe000 that
      // is -0x5000>>2, giving 0xec00.
      ushort hover = (ushort)( (short)( 0x9000 - _bodyY ) >> 2 );
      a.Vy = a.E = hover;
      // Sparks only while _bodyY is at least 0xc000, which during rising means C is at most 0x780.
      if ( _bodyY < 0xc000 ) return;
      int slot = _e.PoolA.Allocate();
      if ( slot < 0 ) return;
      var s = _e.PoolA.Slots[slot];
      s.Kind = Spark; s.Mode = 0;
      s.X = (ushort)( ( ( _e.Rng.Next() & 0x1fff ) - 0x1000 ) + a.X );
      s.Y = (ushort)( a.Y - 0x1000 );
      s.Vx = (ushort)( ( _e.Rng.Next() & 0xff ) - 0x80 );
      s.Vy = (ushort)( -( ( _e.Rng.Next() & 0x1ff ) + 0x100 ) );
      s.A = 0x30; s.B = 1;
   }

   /// <summary>$ABD4-$AC76: two free axes, oscillating.</summary>
   void ArmFollowing( ObjectRecord a, bool left )
   {
      a.B++;
      int phi = a.B;
      // The first offset pair oscillates by the arm's own phase B. The second pair follows the
      // global clock, offset by 0x80.
      int v = E129( phi ) * 2 * 2;
      int h = E129( ( phi ^ 0x80 ) + 0x40 ) * 4;
      a.Vx = Approach( a.Vx, Sign( left, v + 1024 ), 32 );
      a.Vy = Approach( a.Vy, h + 5120, 64 );
      v = _e.Clock + 0x80;
      int hv = E129( v ) * 2;
      int vh = E129( ( v ^ 0x80 ) + 0x40 ) * 2;
      // 63104 is 0xf680, and negating it for the left arm gives 0x0980. These are the same rest
      // positions ArmDead returns to.
      a.D = Approach( a.D, Sign( left, 63104 + hv ), 32 );
      a.E = Approach( a.E, vh + 4096, 64 );

      // Attacks are chosen only when all four offsets lie within 1024 of their rest centres.
      bool near = Near( Sign( left, 1024 ) - a.Vx ) < 1024
               && Near( a.Vy - 5120 ) < 1024
               && Near( Sign( left, 63104 ) - a.D ) < 1024
               && Near( a.E - 4096 ) < 1024;
      if ( !near ) return;

      int decision = _e.Rng.Next() & 255;
      // A random byte of 16 starts a sweep and 32 starts a swing. On nonzero difficulty a further
      // 1-in-512 draw starts a joint claw, but only when no stream is active and both arms are
      // following.
      if ( decision == 16 ) { a.A = 2; a.B = 0; return; }
      if ( decision == 32 ) { a.A = 3; a.B = 0; return; }
      if ( _e.Difficulty == 0 ) return;
      if ( ( _e.Rng.Next() & 511 ) != 0 || _sub != 0 ) return;
      if ( _e.PoolB.Slots[LeftArm].A != 1 || _e.PoolB.Slots[RightArm].A != 1 ) return;
      foreach ( int i in new[] { LeftArm, RightArm } ) { _e.PoolB.Slots[i].A = 4; _e.PoolB.Slots[i].B = 0; }
   }

   /// <summary>
   /// Reads the difference as signed 16-bit and returns its size. For example, 0xfc00 gives 1024.
   /// </summary>
   static int Near( int v ) => (short)v is var s ? Math.Abs( (int)s ) & 0xffff : 0;

   void ArmSweep( ObjectRecord a, bool left )
   {
      a.B++;
      // A sweep lasts 0x50 frames. It pushes out and up for 0x20 frames, then pulls back while the
      // second pair drifts, with sound and pose at 0x30.
      if ( a.B == 0x50 ) { a.A = 1; return; }
      if ( a.B == 0x30 ) { _e.Sounds.Add( 0x3a ); _pose = 4; }
      if ( a.B < 0x20 ) { a.Vx = (ushort)( a.Vx + Sign( left, 0x20 ) ); a.Vy = (ushort)( a.Vy - 0x40 ); }
      else { a.Vx = (ushort)( a.Vx + Sign( left, -0x20 ) ); a.Vy = (ushort)( a.Vy + 0x80 ); a.D = (ushort)( a.D + Sign( left, 0x20 ) ); a.E = (ushort)( a.E + 0x20 ); }
   }

   void ArmSwing( ObjectRecord a, bool left )
   {
      a.B++;
      // A swing lasts 0x5c frames. The last eight, from 0x54, each throw a pod if a slot is free.
      if ( a.B == 0x5c ) { a.A = 1; return; }
      if ( a.B >= 0x54 ) { if ( a.B == 0x54 ) _e.Sounds.Add( 0x45 ); MakePod( a ); a.Vy += 0x100; a.E += 0x120; }
      else if ( a.B >= 0x3c ) { a.Vy += 0x100; a.E += 0x120; }
      else if ( a.B >= 0x34 ) { a.Vy += 0x100; a.E -= 0x100; }
      else { a.Vy -= 0x80; a.E += a.B >= 0x08 ? (ushort)0xff80 : (ushort)0x80; }
   }

   void MakePod( ObjectRecord arm )
   {
      int slot = _e.PoolA.Allocate();
      if ( slot < 0 ) return;
      var s = _e.PoolA.Slots[slot];
      s.Kind = Pod; s.Mode = 1; s.X = arm.X; s.Y = arm.Y;
      s.Vx = (ushort)( ( _e.Rng.Next() & 0xff ) - 0x80 );
      // Pods launch upward (Vy between 0xfe00 and 0xfeff) with a random sideways drift of up to
      // 0x80 either way.
      s.Vy = (ushort)( ( _e.Rng.Next() & 0xff ) + 0xfe00 );
   }

   void ArmClaw( ObjectRecord a, bool left )
   {
      a.B++;
      // B is ushort, so 0x100 is reachable. The claw closes in for 0x80 frames and pulls back for
      // 0x80. At 0xc0 it starts the stream wind-up unless one is running, and at the end it
      // returns to following with a random phase.
      if ( a.B >= 0x100 ) { a.A = 1; a.B = _e.Rng.Next(); return; }
      if ( a.B >= 0xc0 ) { if ( a.B == 0xc0 && _sub == 0 ) { _sub++; _count = 0x40; } a.Vy -= 0x10; a.E += 0x10; a.Vx = (ushort)( a.Vx + Sign( left, 0x10 ) ); a.D = (ushort)( a.D + Sign( left, 0x10 ) ); return; }
      if ( a.B >= 0x80 ) { a.Vy -= 0x10; a.Vx = (ushort)( a.Vx + Sign( left, 0x10 ) ); return; }

      a.Vx = Approach( a.Vx, Sign( left, 0x10000 - 0x400 ), 0x40 );
      a.Vy = Approach( a.Vy, 0x1800, 0x80 );
      a.D = Approach( a.D, Sign( left, 0x10000 - 0xc00 ), 0x40 );
      a.E = Approach( a.E, 0xdc00, 0x100 );
   }

   /// <summary>$AC90-$ADC2: back to the sides, then the reach grows while pieces fly off.</summary>
   /// <returns>false once finished: nothing follows.</returns>
   bool ArmDead( ObjectRecord a, bool left )
   {
      // Counts to 0xa0 and then stays there, returning false on every later call.
      if ( a.B == 0x0a0 ) return false;
      a.B++;
      if ( a.B < 0x80 )
      {
         // Until frame 0x80 the arm eases to its side rest pose.
         a.Vx = Approach( a.Vx, left ? 0xfe00 : 0x0600, 0x80 );
         a.Vy = Approach( a.Vy, 0x1200, 0x100 );
         a.D = Approach( a.D, left ? 0x0980 : 0xf680, 0x80 );
         a.E = Approach( a.E, 0x1000, 0x100 );
         return true;
      }
      if ( a.B == 0x80 )
      {
         _e.Sounds.Add( 0x60 );
         _e.AddScore( 0x6000 );
         _e.Ship.HoldBlink();
      }
      // Both arms add to the shared _reach, so it grows 0x80 per frame over 0x20 frames, for a
      // total of 0x1000.
      _reach += 0x40;
      a.Vx = (ushort)( a.Vx + Sign( left, 0x80 ) );
      a.D = (ushort)( a.D + Sign( left, 0x100 ) );
      a.Vy = (ushort)( a.Vy - 0x100 );
      a.E = (ushort)( a.E - 0x80 );

      if ( ( _e.Rng.Next() & 1 ) == 0 )
      {
         int slot = _e.PoolB.Allocate();
         if ( slot >= 0 )
         {
            var p = _e.PoolB.Slots[slot];
            p.Kind = Piece; p.Mode = 0; p.Size = 0; p.Hit = 0;
            p.X = (ushort)( ( _e.Rng.Next() & 0x1fff ) + 0x3000 );
            p.Y = 0x9000;
            // Pieces drift outward from the centre. X 0x3000 gives (short)-0x1000>>4, which is
            // -0x100.
            p.Vx = (ushort)( ( short )( p.X - 0x4000 ) >> 4 );
            p.Vy = (ushort)( ( _e.Rng.Next() & 0x3ff ) + 0xfa00 );
            p.A = 1;
         }
      }
      return true;
   }

   /// <summary>$ad7b-$adf0: the offset pair, then $B7D4 at the flat position.</summary>
   void Place()
   {
      foreach ( int i in new[] { LeftArm, RightArm } )
      {
         var a = _e.PoolB.Slots[i];
         bool left = i == LeftArm;
         // The position is three times Vx plus twice D, plus the body position and the reach
         // pushed outward on each side.
         int x1 = ( a.Vx + a.D ) * 2 + a.Vx + _bodyX + ( left ? -_reach : _reach );
         int y1 = ( a.Vy + a.E ) * 2 + a.Vy + _bodyY - 0x800;
         a.X = (ushort)x1;
         // DrawArm gets the raw height; the stored Y is the flat perspective value.
         DrawArm( a, left, (ushort)y1 );
         a.Y = Flat( y1 & 65535 );
         a.Mode = 0xc0a;
      }
   }

   void DrawArm( ObjectRecord a, bool left, ushort y )
   {
      var sprites = _e.Sprites;
      if ( sprites is null ) return;

      // The shoulder sprite pair is picked by whether y is in the upper or lower half.
      int pair = y >= 0x4000 ? ( left ? 0xf64a : 0xf646 ) : ( left ? 0xf642 : 0xf63e );
      sprites.DrawFlatAll( pair, a.X, y >> 8 );

      ushort x = (ushort)( a.X - 0xc00 ), vy = (ushort)( y - 0x1800 );
      bool fight = BodyRecord.A == 2;
      // Four grid segments chain from the shoulder. Each starts where the previous one left x and
      // y, and each steps back by its own offset: D and E twice, then Vx and Vy twice.
      Grid( sprites, ref x, ref vy, a.D, a.E, fight );
      Grid( sprites, ref x, ref vy, a.D, a.E, fight );
      Grid( sprites, ref x, ref vy, a.Vx, a.Vy, fight );
      Grid( sprites, ref x, ref vy, a.Vx, a.Vy, fight );
   }

   /// <summary>$ADF7/$AE84: the two bits in from the top (or out from the foot).</summary>
   static int Reach( ushort d, ushort near, ushort far, ushort nearBack, ushort farBack, int first, int second, int third )
   {
      // Zero sets no bits. A positive d sets the first group, adds the second from near and the
      // third from far. A negative d mirrors this starting from the third group. Example: d 0x1000
      // with near 0xc00 and far 0x1800 gives first plus second.
      if ( d == 0 ) return 0;
      int mask;
      if ( (short)d > 0 ) { mask = first; if ( d < near ) return mask; mask |= second; return d < far ? mask : mask | third; }
      mask = third; if ( d >= nearBack ) return mask; mask |= second; return d >= farBack ? mask : mask | first;
   }

   /// <summary>$B3C7-$B4F3 and its descending twin $B489.  OAM $B422: $68 $20 $20 $F6 $68 $20 $20 $F4 $48 $40 $40 $F2 $48 $40 $40 $F0.</summary>
   static void Grid( SpriteList sprites, ref ushort x90, ref ushort y92, ushort dx, ushort dy, bool fight )
   {
      ushort c66 = 0x3700;
      ushort x = (ushort)( x90 - dx ), y = (ushort)( y92 - dy );
      void Cells()
      {
         // Bits 0-2, 3-5 and 6-8 are the three rows walked in a serpentine order. So 0x0061,
         // 0x0092 and 0x010c are the left, middle and right columns: dy picks rows and dx picks
         // columns.
         int mask = fight
            ? ( Reach( dy, 58 * 64, 116 * 64, 61824, 58112, 0x0007, 0x0038, 0x01c0 )
            | Reach( dx, 29 * 64, 58 * 64, 63680, 61824, 0x0061, 0x0092, 0x010c ) )
            : ( Reach( dy, 48 * 64, 96 * 64, 62464, 59392, 0x0007, 0x0038, 0x01c0 )
            | Reach( dx, 24 * 64, 48 * 64, 64000, 62464, 0x0061, 0x0092, 0x010c ) );
         bool Next() { bool b = ( mask & 1 ) != 0; mask >>= 1; return b; }

         // Outside fighting, nothing at or below 0x8400 is drawn.
         if ( !fight && y >= 0x8400 ) return;

         if ( Next() ) Cell();
         x += 0x800; c66 += 2;
         if ( Next() ) Cell();
         x += 0x800; c66 += 2;
         if ( Next() ) Cell();

         y += 0x1000;
         // Every exit undoes its steps back to the grid's top-left. The finally block then hands
         // that point to the next segment.
         if ( !fight && y >= 0x8400 ) { x -= 0x1000; y -= 0x1000; c66 -= 4; return; }
         c66 += 0x20;

         if ( Next() ) Cell();
         x -= 0x800; c66 -= 2;
         if ( Next() ) Cell();
         x -= 0x800; c66 -= 2;
         if ( Next() ) Cell();

         y += 0x1000;
         if ( !fight && y >= 0x8400 ) { y -= 0x2000; c66 -= 0x20; return; }
         c66 += 0x20;
         if ( Next() ) Cell();
         x += 0x800; c66 += 2;
         if ( Next() ) Cell();
         x += 0x800; c66 += 2;
         if ( Next() ) Cell();

         x -= 0x1000; y -= 0x2000; c66 -= 0x44;
      }
      void Cell() => sprites.DrawGridCell( x, y, c66 );
      try { Cells(); }
      finally { x90 = x; y92 = y; }
   }

   After StepShot( int slot, ObjectRecord r )
   {
      _e.MoveWithVelocity( r );
      // Coordinates are unsigned, so anything that wraps below zero also exceeds these bounds and
      // is freed.
      if ( r.Y >= 0xf000 || r.X >= 0x9000 ) return After.Free;
      // The animation cycles B through 0 to 5, four tile numbers apart.
      r.B = (ushort)( r.B + 1 >= 6 ? 0 : r.B + 1 );
      int tile = 0xf64e + 4 * r.B;
      if ( r.A == 0 )
         _e.Sprites?.DrawFirstFlat( tile, r.X, r.Y );
      else
         _e.Sprites?.DrawLarge( tile, r.X, r.Y );
      return After.Keep;
   }

   After StepPod( int slot, ObjectRecord r )
   {
      _e.MoveWithVelocity( r );
      if ( r.Y >= 0xf000 || r.X >= 0x9000 ) return After.Free;
      r.Vy += 0x10;
      // Near the top of its arc the pod animates through four tiles, each held four frames.
      // Otherwise it shows one fixed tile.
      if ( Math.Abs( (int)(short)r.Vy ) < 0x200 )
      {
         r.B++;
         _e.Sprites?.DrawLarge( 0xf666 + ( r.B & 0x0c ), r.X, r.Y );
      }
      else _e.Sprites?.DrawLarge( 0xf676, r.X, r.Y );
      return After.Keep;
   }

   After StepPiece( int slot, ObjectRecord r )
   {
      _e.MoveWithVelocity( r );
      // Pieces are also freed once they fall past 0xa000.
      if ( r.Y >= 0xf000 || r.X >= 0x9000 || r.Y >= 0xa000 ) return After.Free;
      // ArmDead spawns pieces with A=1, so they take this branch: heavier gravity and the animated
      // tile.
      if ( r.A == 1 ) { r.Vy += 0x20; r.B = (ushort)( r.B + 1 >= 6 ? 0 : r.B + 1 ); _e.Sprites?.DrawFirstFlat( 0xf64e + 4 * r.B, r.X, r.Y ); }
      else { if ( (short)r.Vy < 0 || r.Vy < 0x200 ) r.Vy += 0x10; _e.Sprites?.DrawFirstFlat( 0xf64e, r.X, r.Y ); }
      return After.Keep;
   }
}
