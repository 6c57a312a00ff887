namespace NodeRunner.Render;

/// <summary>
/// Hands out ranges from a list of free ranges, kept sorted by start with no two free ranges
/// touching.
/// </summary>
internal sealed class RangeAllocator {

    private readonly List<(long start, long length)> _free;

    public RangeAllocator(long size) {
        _free =
          new([(0, size)]);
        Size = size;
    }

    public long Size { get; }

    public long Used { get; private set; }

    /// <summary>
    /// Allocates a free range of <paramref name="length"/>, its start a multiple of <paramref name="alignment"/>
    /// (null if no room left).
    /// </summary>
    public long? Allocate(
      long length,
      long alignment = 1) {
        if (length <= 0)
            return null;
        // First fit.
        for (var i = 0; i < _free.Count; i++) {
            var (start, size) = _free[i];
            // Rounds start up to the alignment; for example, start 13 with alignment 8 gives 16.
            // Alignment must be positive.
            var aligned =
              (start + alignment - 1) / alignment * alignment;
            var end =
              aligned + length;
            if (end <= start + size) {
                _free.RemoveAt(i);

                // The leftover before the aligned start and the tail after the end go back in
                // order, so the list stays sorted.
                var at = i;
                if (aligned > start)
                    _free.Insert(at++, (start, aligned - start));
                if (start + size > end)
                    _free.Insert(at, (end, start + size - end));
                Used += length;
                return aligned;
            }
        }
        return null;
    }

    /// <summary>
    /// Frees the range starting at <paramref name="start"/>, merging it with free neighbors.
    /// </summary>
    public void Free(
      long start,
      long length) {
        // The caller must pass the same start and length that were allocated; nothing checks this.
        Used -= length;
        int i;
        // Binary search for the first free range starting at or after start, keeping the list
        // sorted.
        int lo = 0, hi = _free.Count;
        while (lo < hi) {
            var mid = (lo + hi) / 2;
            if (_free[mid].start < start)
                lo = mid + 1;
            else
                hi = mid;
        }
        i = lo;

        _free.Insert(i, (start, length));
        // Merge with the following free range…
        if (i + 1 < _free.Count && _free[i].start + _free[i].length == _free[i + 1].start) {
            _free[i] = (_free[i].start, _free[i].length + _free[i + 1].length);
            _free.RemoveAt(i + 1);
        }
        // …and the preceding.
        if (i > 0 && _free[i - 1].start + _free[i - 1].length == _free[i].start) {
            _free[i - 1] = (_free[i - 1].start, _free[i - 1].length + _free[i].length);
            _free.RemoveAt(i);
        }
    }

}
