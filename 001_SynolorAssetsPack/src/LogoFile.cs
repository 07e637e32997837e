using System.Collections.Generic;

namespace Synolor.Assets.Pack;

/// <summary>
/// The start-up Logo animation, which no nametable and no tile sheet can say — it runs on the colour registers. Frames is the sweep itself (a list of captured channel Words); RowLoads is how each frame got onto the cloud backdrop's Rows, captured once by running the Logo's loader against dummy state.
public sealed record LogoFile(
	string Note,
	int FrameWord,
	List<List<int>> Frames,
	List<LogoRowLoad> RowLoads
);

/// <summary>
/// One Logo frame laid into a backdrop Row: the copy that writes it, the program it hands control to, and the colours in memory order.
public sealed record LogoRowLoad(
	int Number,
	string Program,
	int FirstColour,
	List<int> Colours
);

/// <summary>
/// One text placement a screen asked for: the string, where its letters sit in the font, and which Layer it was placed in.
public sealed record ScreenTextUse(
	string Text,
	int Base,
	string Use
);
