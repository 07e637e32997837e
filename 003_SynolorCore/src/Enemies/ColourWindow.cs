/*
 * Draws two sprite colour windows into a 1024-byte page as per-line edge bytes, each window a
 * wedge between two angles around a centre point. Wedge fills the lines outside the edges with
 * whole-line values, then calls Edge once per bounding angle. Swap exchanges the angles between
 * those calls, so Edge always works on _a0. The other fields are scratch values that these private
 * steps share, and each Wedge sets them anew.
 */
using System;
using System.Collections.Generic;

namespace Synolor.Core.Enemies;

// The two sprite colour windows: per-line edge bytes for each
// window, four bytes a line from byte 32 of the page.
public sealed class ColourWindow
{
	public const int Lines = 224;

	/// <summary>
	/// Only bytes 32 to 927 hold lines (224 × 4), and each write masks its index with 1023.
	/// </summary>
	private readonly byte[] _page = new byte[1024];
	private IReadOnlyList<int> _sine = Array.Empty<int>();
	private int _a0;
	private int _a1;
	private int _at;
	private int _slope;
	private int _x0;
	private int _sign;
	private int _cx;
	private int _cy;

	public int Version { get; private set; }

	// One line's four bytes.
	public (int Left, int Right, int LeftHigh, int RightLow) Edges
		(int line)
	{
		var at = 32 + 4 * line;

		return (_page[at], _page[at + 1],
			_page[at + 2], _page[at + 3]);
	}

	// The page's table bytes, from byte 32 up to 928.
	public byte[] Table()
		=> _page[32..928];

	// Fills the window's words with $00FF.
	public void Clear(int window)
	{
		if (window >= 2)
		{
			return;
		}

		// A cleared line holds 255 in the window's first byte and 0 in its second.
		for (var at = 32 + 2 * window; at < 928; at += 4)
		{
			Word(at, 0xff);
		}

		Version++;
	}

	public void Reset()
	{
		Array.Clear(_page);
		Clear(0);
		Clear(1);
	}

	public void Wedge
		(int window, int angle, int width, int x, int y
			, int clock, IReadOnlyList<int> sine)
	{
		// Window 0 is drawn only on odd clocks and window 1 only on even ones.
		if (window >= 2 || (window & 1) == (clock & 1))
		{
			return;
		}

		_sine = sine;
		Version++;
		_a0 = angle & 255;
		_cx = (x >> 8) & 255;
		_cy = (y >> 8) & 255;
		var fill = 32 + window * 2;
		_at = 4 * _cy + fill;

		// A centre with x at 128 or more, or y at 240 or more, resets the whole window instead.
		if ((_cx & 128) != 0 || _cy >= 240)
		{
			FillDown(fill, 255, true);
			return;
		}

		_a1 = (_a0 + width) & 255;
		var startNeed = (_a0 - 64) & 255;
		var widthBits = width & 255;
		var least = startNeed + widthBits;
		var overflow = least > 255;

		// A carry or a signed overflow when adding the width to start-minus-64 takes this path,
		// which fills one byte of the window on every line and draws both edges into the other
		// byte.
		if ((((startNeed ^ least) & (widthBits ^ least) & 128) != 0)
			| overflow)
		{
			var near = 0;

			if ((_a1 & 128) != 0)
			{
				_at += 1;
			}
			else
			{
				near = 255;
				fill += 1;
			}

			FillDown(fill, near, false);
			Edge();
			Swap();
			Edge();

			return;
		}

		if ((least & 128) == 0)
		{
			Swap();
			FillUp(_at, 255, true);
		}
		else
		{
			FillDown(_at, 255, true);
		}

		Edge();
		Swap();
		_at += 1;
		Edge();
	}

	private void Swap() =>
		(_a0, _a1) = (_a1, _a0);

	private void Edge()
	{
		_slope = Tangent(_a0, out var infinite);
		// _cx is below 128 here, so the carry term is 0 and x0 is twice _cx in the high byte; for
		// example, _cx 40 gives $5000.
		_x0 = (((_cx << 1) & 255) << 8)
			| ((_cx << 1) >> 8);
		var at = _at;

		// Angles 64 to 191 draw the edge downward from the centre line, and the others draw it
		// upward.
		if ((_a0 - 64 & 128) == 0)
		{
			var beyond = Lines - _cy;
			var aside = LinesToTheSide();

			if (aside >= beyond)
			{
				if (beyond != 0)
				{
					Down(at, _x0, beyond);
				}

				return;
			}

			if (aside == 0)
			{
				return;
			}

			// The edge reaches the screen side first, so the lines past that point are filled and
			// the edge is drawn back toward the centre from the side value.
			var done = (at + 4 * aside) & 65535;

			_slope = -_slope & 65535;
			var (sideNear, sideWord, sideAt) = SideFill(done);

			FillDown(sideAt, sideNear, sideWord);
			Up(done, _sign, aside);
		}
		else
		{
			var above = _cy;

			_slope = -_slope & 65535;
			var aside = LinesToTheSide();

			if (aside >= above)
			{
				if (above != 0)
				{
					Up(at, _x0, above);
				}

				return;
			}

			if (aside == 0)
			{
				return;
			}

			var done = (at - 4 * aside) & 65535;

			_slope = -_slope & 65535;
			var (sideNear, sideWord, sideAt) = SideFill(done);

			FillUp(sideAt, sideNear, sideWord);
			Down(done, _sign, aside);
		}
	}

	// Steps the edge first, then writes it, one line up each time.
	private void Up(int at, int a, int count)
	{
		while (count > 0)
		{
			a = (a + _slope) & 65535;
			_page[at & 1023] = (byte)(a >> 8);
			count -= 1;
			at -= 4;
		}
	}

	// Writes the edge first, then steps it, one line down each time.
	private void Down(int at, int a, int count)
	{
		while (count > 0)
		{
			_page[at & 1023] = (byte)(a >> 8);
			a = (a + _slope) & 65535;
			count -= 1;
			at += 4;
		}
	}

	private (int near, bool word, int at) SideFill(int at)
		=> (_sign & 255) != 0
			? (255, false, at)
			: (at & 1) != 0
				? (255, true, at - 1)
				: (0, false, at);

	/// <summary>
	/// Always writes at least once; FillUp runs the other way and stops below 32.
	/// </summary>
	private void FillDown(int at, int value, bool word)
	{
		do
		{
			Store(at, value, word);
			at += 4;
		}
		while ((at & 65535) < 928);
	}

	private void FillUp(int at, int value, bool word)
	{
		do
		{
			Store(at, value, word);
			at = (at - 4) & 65535;
		}
		while (at >= 32);
	}

	private void Store(int at, int value, bool word)
	{
		if (word)
		{
			Word(at, value);
		}
		else
		{
			_page[at & 1023] = (byte)value;
		}
	}

	private void Word(int at, int value)
	{
		_page[at & 1023] = (byte)value;
		_page[(at + 1) & 1023] = (byte)(value >> 8);
	}

	private int LinesToTheSide()
	{
		_sign = (_slope & 32768) != 0 ? 0 : 65535;

		var halfWidth = _sign != 0
			? (123 - _cx) & 255
			: _cx;

		var adjacent = Tangent(64 - _a0, out var level);

		if (level)
		{
			return adjacent;
		}

		if ((adjacent & 32768) != 0)
		{
			adjacent = -adjacent & 65535;
		}

		// The multiply is done in byte parts; for example, half width 40 and $0180 give 20 plus
		// 40, halved to 30 lines.
		var lowProduct = halfWidth * (adjacent & 255);
		var highProduct = halfWidth * (adjacent >> 8);

		return ((lowProduct >> 8) + highProduct & 65535) >> 1;
	}

	// A zero divisor is an infinite tangent: $7FFF.
	private int Tangent(int angle, out bool infinite)
	{
		var folds = 0;
		var sine = Sine(angle);

		// Each negative entry is made positive and counted, so an odd count negates the quotient.
		if ((sine & 32768) != 0)
		{
			sine = -sine & 65535;
			folds += 1;
		}

		// For example, sine $0080 and an entry 64 steps earlier of $0100 give $4000 / $40 = $0100.
		var dividend = (((sine >> 1) & 0xff) << 8);

		var cosine = Sine(angle - 64);

		if ((cosine & 32768) != 0)
		{
			cosine = -cosine & 65535;
			folds += 1;
		}

		cosine = cosine >> 2;
		infinite = cosine == 0;

		if (infinite)
		{
			return 0x7fff;
		}

		var run = cosine & 255;
		var step = run == 0 ? 65535 : dividend / run;

		return (folds & 1) == 0 ? step : (-step & 65535);
	}

	private int Sine(int angle)
	{
		return _sine[angle & 255] & 65535;
	}
}
