/*
 * Turns progress reports into a remaining-time estimate. The first call only records a baseline.
 * Later calls measure throughput over windows of at least a quarter second and blend each sample
 * into a moving average.
 */
using System;

namespace Pioneer.Launcher
{
    /// <summary>
    /// Estimates remaining time from recent transfer throughput.
    /// </summary>
    public sealed class EtaEstimator
    {
        /// <summary>
        /// Weight of the newest sample: an average of 100 B/s and a sample of 200 B/s give 0.2·200
        /// + 0.8·100 = 120 B/s.
        /// </summary>
        private const double Alpha = 0.2;
        private const double SampleSeconds = 0.25;

        private long _lastDone = -1;
        private double _bytesPerSecond;
        private double _lastAtSeconds;

        public TimeSpan? Update(long done, long total, TimeSpan elapsed)
        {
            double elapsedSeconds = elapsed.TotalSeconds;
            if (_lastDone < 0)
            {
                _lastDone = done;
                _lastAtSeconds = elapsedSeconds;
                return null;
            }

            double span = elapsedSeconds - _lastAtSeconds;
            // The baseline is not moved here, so the window keeps growing until it reaches the
            // minimum length.
            if (span < SampleSeconds)
                return Current(done, total);

            long sampleBytes = done - _lastDone;
            _lastDone = done;
            _lastAtSeconds = elapsedSeconds;
            // Progress that went backwards resets the baseline but keeps the previous rate.
            if (sampleBytes < 0)
                return Current(done, total);

            double rate = sampleBytes / span;
            // The first positive rate seeds the average directly.
            _bytesPerSecond = _bytesPerSecond <= 0
                ? rate
                : Alpha * rate + (1 - Alpha) * _bytesPerSecond;
            return Current(done, total);
        }

        /// <summary>
        /// For example, 1,000,000 bytes left at 50,000 B/s gives 20 s; estimates beyond a day yield
        /// null.
        /// </summary>
        private TimeSpan? Current(long done, long total)
        {
            if (_bytesPerSecond <= 0) return null;

            long remaining = total - done;
            if (remaining <= 0) return TimeSpan.Zero;

            double seconds = remaining / _bytesPerSecond;
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds > 86400)
                return null;

            return TimeSpan.FromSeconds(seconds);
        }
    }
}
