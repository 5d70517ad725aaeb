/*
 * These tests feed hand-built CSC measurement values to CadenceMeasurement.TryParseData and
 * HasWheelOnly and check the rpm or the -1 that comes back. The parser keeps the previous crank
 * reading in static fields, so each test calls Reset first. After Reset, a first reading only
 * primes the parser.
 */
using MyCadence.Helpers;
using Xunit;

namespace MyCadence.Tests
{
    public class CadenceMeasurementTests : Phone
    {
        /// <summary>
        /// Builds a crank-only value: flags 2, then revolutions and event time as little-endian
        /// 16-bit numbers. For example, Crank(13, 3048) gives { 2, 13, 0, 0xE8, 0x0B }.
        /// </summary>
        static byte[] Crank(int revolutions, int eventTime) =>
            new byte[] { 2, (byte)revolutions, (byte)(revolutions >> 8), (byte)eventTime, (byte)(eventTime >> 8) };

        [Fact]
        public void RpmComesFromTwoReadings()
        {
            CadenceMeasurement.Reset();
            Assert.Equal(-1, CadenceMeasurement.TryParseData(Crank(10, 1000)));
            // The second reading adds 3 turns over 2048 ticks of 1/1024 s, which is 2 seconds: 3 ×
            // 60 × 1024 / 2048 = 90 rpm.
            Assert.Equal(90, CadenceMeasurement.TryParseData(Crank(13, 3048)));
        }

        [Fact]
        public void CountersRollOver()
        {
            CadenceMeasurement.Reset();
            CadenceMeasurement.TryParseData(Crank(65535, 65000));
            // The revolution count goes from 65535 to 1, which is (1 − 65535 + 65536) % 65536 = 2
            // turns. The event time goes from 65000 to 1512, which is 2048 ticks after the wrap.
            // That gives 2 × 60 × 1024 / 2048 = 60 rpm.
            Assert.Equal(60, CadenceMeasurement.TryParseData(Crank(1, 65000 + 2048 - 65536)));
        }

        [Fact]
        public void UnchangedEventKeepsTheLastRpmThenTimesOutToZero()
        {
            CadenceMeasurement.Reset();
            CadenceMeasurement.TryParseData(Crank(0, 0));
            CadenceMeasurement.TryParseData(Crank(3, 2048));
            Assert.Equal(90, CadenceMeasurement.TryParseData(Crank(3, 2048)));
            // A timeout of 0 makes the elapsed time since the last change always reach the limit,
            // so a repeated event time now gives 0 instead of 90.
            Settings.SensorTimeout = 0;
            Assert.Equal(0, CadenceMeasurement.TryParseData(Crank(3, 2048)));
        }

        [Fact]
        public void CrankDataAfterWheelDataIsRead()
        {
            CadenceMeasurement.Reset();
            // Flags 3 carry both wheel and crank data, so the crank fields start at byte 7. The
            // second value holds 3 revolutions at time 8 << 8 = 2048, which gives 90 rpm.
            CadenceMeasurement.TryParseData(new byte[] { 3, 1, 0, 0, 0, 0, 4, 0, 0, 0, 0 });
            Assert.Equal(90, CadenceMeasurement.TryParseData(new byte[] { 3, 2, 0, 0, 0, 0, 8, 3, 0, 0, 8 }));
        }

        [Fact]
        public void SpeedOnlyValuesHaveNoCadence()
        {
            CadenceMeasurement.Reset();
            var speed = new byte[] { 1, 1, 0, 0, 0, 0, 4 };
            Assert.True(CadenceMeasurement.HasWheelOnly(speed));
            Assert.False(CadenceMeasurement.HasWheelOnly(Crank(1, 1)));
            Assert.Equal(-1, CadenceMeasurement.TryParseData(speed));
            // This value has the crank flag but is only 2 bytes long, below the 5 bytes needed, so
            // -1 comes back.
            Assert.Equal(-1, CadenceMeasurement.TryParseData(new byte[] { 2, 1 }));
        }
    }
}
