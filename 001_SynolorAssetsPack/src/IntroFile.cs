/*
 * Records hold intro data: a note, scene entries, colour and cloud lists, and named frame tables.
 */
using System.Collections.Generic;

namespace Synolor.Assets.Pack;

/// <summary>
/// Frames is a SortedDictionary, so enumeration yields its entries in key order.
/// </summary>
public sealed record IntroFile(
	string Note,
	List<IntroSceneInfo> Scenes,
	List<int> StartTarget,
	List<List<int>> CityLights,
	List<int> PlanetBlue,
	List<int> PlanetRed,
	List<int> PlanetDark,
	List<int> CloudFade,
	List<List<int>> CloudColours,
	List<int[]> CloudScript,
	SortedDictionary<string, List<int[]>> Frames);

public sealed record IntroSceneInfo(
	string Name,
	string Screen,
	List<IntroPaletteLoad> PaletteLoads,
	int Mode,
	int Main,
	int Sub,
	int MathControl,
	int Math,
	string Note);
