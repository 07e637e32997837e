/*
 * Records pair a note with demo entries holding stage settings, slots and input rows.
 */
using System.Collections.Generic;

namespace Synolor.Assets.Pack;

public sealed record DemosFile(string Note, List<DemoInfo> Demos);

public sealed record DemoInfo(
	int Stage,
	string Block,
	int RapidFire,
	int Difficulty,
	int Random,
	int Clock,
	List<int> Slots,
	List<int[]> Input);
