/*
 * Immutable record linking a stage index and music number to a set name.
 */
using System;

namespace Synolor.Assets.Pack;
public sealed record SoundStageInfo(int Index, string Set, int Music, int Fourth);
