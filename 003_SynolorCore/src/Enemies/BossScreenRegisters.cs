/*
 * Bundles three integers, Main, Sub and Maths, into one immutable record struct with value
 * equality.
 */
namespace Synolor.Core.Enemies;

public readonly record struct BossScreenRegisters(
    int Main,
    int Sub,
    int Maths);
