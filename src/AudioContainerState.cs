/*
 * Pairs a container path and its index with an end-of-data offset that can be changed after
 * construction.
 */
namespace CalvaVan;

public sealed record AudioContainerState(string Path, AudioContainerIndex Index, long DataEndOffset)
{
    public long DataEndOffset { get; set; } = DataEndOffset;
}
