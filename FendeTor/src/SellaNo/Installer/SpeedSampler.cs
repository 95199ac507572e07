namespace SellaNo.Installer
{
    sealed class SpeedSample
    {
        internal int Attempt;
        internal double ElapsedS;
        internal long Bytes;
        internal long BytesTotal;
        internal double BytesPerSec;
        internal double BytesPerSecAvg;
    }

    /// <summary>
    /// Feed-in download speed sampler. A sample is produced once at least the
    /// interval has passed since the previous one; a byte count below the last
    /// sampled count is a resume seam, which restarts the interval without a sample.
    /// </summary>
    sealed class SpeedSampler
    {
        readonly int intervalMs;
        long lastSampleMs, lastSampleBytes;
        bool started;

        internal SpeedSampler(int intervalMs = 10000) { this.intervalMs = intervalMs; }
        internal int Count { get; private set; }

        internal SpeedSample Feed(int attempt, long elapsedMs, long bytes, long total)
        {
            // The first feed measures from time zero and zero bytes, so the first sample needs the
            // full interval since the start.
            if (!started) { started = true; lastSampleMs = 0; lastSampleBytes = 0; }
            if (bytes < lastSampleBytes)
            {
                // Resume/backoff seam: the new session must not borrow the old one's bytes.
                lastSampleMs = elapsedMs; lastSampleBytes = bytes;
                return null;
            }
            // For example, 5,000,000 bytes at 12,000 ms after 0 at 0 gives span 12,000 and about
            // 416,667 B/s.
            long span = elapsedMs - lastSampleMs;
            // The interval is measured from the last sample or seam, so the gap between samples
            // can be longer than the interval.
            if (span < intervalMs) return null;
            var s = new SpeedSample
            {
                Attempt = attempt,
                ElapsedS = elapsedMs / 1000.0,
                Bytes = bytes,
                BytesTotal = total,
                BytesPerSec = (bytes - lastSampleBytes) / (span / 1000.0),
                BytesPerSecAvg = elapsedMs > 0 ? bytes / (elapsedMs / 1000.0) : 0.0,
            };
            lastSampleMs = elapsedMs; lastSampleBytes = bytes; Count++;
            return s;
        }
    }
}
