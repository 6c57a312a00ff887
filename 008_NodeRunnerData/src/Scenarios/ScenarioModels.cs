/*
 * Immutable records: a dictionary with its clips, and one chosen clip with its prop and hand.
 */
namespace NodeRunner.Data.Scenarios;

public sealed record ClipSet(uint Dictionary, IReadOnlyList<uint> Clips);

public sealed record ScenarioClipChoice(uint Dictionary, uint Clip, string Prop, bool LeftHand);
