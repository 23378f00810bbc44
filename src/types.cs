/*
 * Declares three immutable value records for input readings, channel flag-and-gain snapshots and
 * mix-minus stereo meter readings.
 */
namespace ValdaRel.Mixer;

public readonly record struct InputReading(int Channel, double Peak, double Dbfs, double Meter, int StripN, string? StripId, string? StripLabel, string? Leg);
public readonly record struct ChannelSnapshot(int N, bool On, bool Pgm, bool Aud, bool Utl, bool Cue, double Gain);
/// <summary>
/// Out is an array, so record equality compares it by reference, not by its contents.
/// </summary>
public readonly record struct MixMinusReading(int ExcludesChannel, int[] Out, double MeterL, double MeterR);
