/*
 * The remaining-time estimate and the progress text the window shows.
 */
using System;
using Xunit;

namespace Pioneer.Launcher.Tests {
    public sealed class ProgressTests {
        static TimeSpan S(double seconds) { return TimeSpan.FromSeconds(seconds); }

        [Fact]
        public void EtaBlendsSamplesAndSkipsShortWindowsAndBackwardsProgress() {
            // The first real rate is used as is: 1000 B in 1 s gives 1000 B/s, and 9000 / 1000 = 9
            // s. The next sample, 2000 B/s, is blended into 1200 B/s, leaving 7000 B. When
            // progress goes backwards, the rate stays 1200 B/s and 8000 B are left. When done
            // equals total, the result is zero.
            var eta = new EtaEstimator();
            Assert.Null(eta.Update(0, 10000, S(0)));             // baseline only
            Assert.Null(eta.Update(500, 10000, S(0.1)));         // window under a quarter second
            Assert.Equal(S(9), eta.Update(1000, 10000, S(1)));   // 1000 B/s over the grown window
            Assert.Equal(7000 / 1200.0, eta.Update(3000, 10000, S(2)).Value.TotalSeconds, 3);  // 0.2·2000 + 0.8·1000
            Assert.Equal(8000 / 1200.0, eta.Update(2000, 10000, S(3)).Value.TotalSeconds, 3);  // backwards keeps the rate
            Assert.Equal(TimeSpan.Zero, eta.Update(10000, 10000, S(4)));

            // At 1 B/s, nearly a billion bytes would take far longer than a day, so no estimate is
            // given.
            var slow = new EtaEstimator();
            slow.Update(0, 1000000000, S(0));
            Assert.Null(slow.Update(1, 1000000000, S(1)));        // over a day
        }

        /// <summary>
        /// Time is rounded up, so 0.2 s shows as one second. A part that is zero is dropped, so 60
        /// s shows minutes only. Once hours appear, seconds are left out: 3725 s is 1 h 2 min 5 s
        /// and shows hours and minutes only.
        /// </summary>
        [Theory]
        [InlineData(0.2, "1 秒")]
        [InlineData(60, "1 分鐘")]
        [InlineData(61, "1 分 1 秒")]
        [InlineData(3600, "1 小時")]
        [InlineData(3725, "1 小時 2 分")]
        public void FormatRemainingRoundsUpAndDropsZeroParts(double seconds, string expected) {
            Assert.Equal(expected, MainForm.FormatRemaining(S(seconds)));
        }

        [Fact]
        public void FormatProgressAddsRemainingTimeOnlyWhenKnown() {
            // With no remaining time, only the message is shown. With one, an ideographic space
            // (U+3000) and the formatted time are appended.
            Assert.Equal("下載 a", MainForm.FormatProgress(new Progress("下載 a", 1, 2)));
            Assert.Equal("下載 a\u3000剩 20 秒", MainForm.FormatProgress(new Progress("下載 a", 1, 2, S(20))));
        }
    }
}
