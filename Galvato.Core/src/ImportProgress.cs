/*
 * Immutable snapshot of bytes so far, an optional total and a channel count.
 */
namespace Galvato.Core;

public sealed record ImportProgress(long Bytes, long? Total, int Channels);
