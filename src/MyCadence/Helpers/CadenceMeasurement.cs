using System;

namespace MyCadence.Helpers
{
    // The CSC Measurement characteristic of the Bluetooth Cycling Speed and Cadence profile.
    public static class CadenceMeasurement
    {
        public static readonly Guid CadenceService = new Guid("00001816-0000-1000-8000-00805f9b34fb");
        public static readonly Guid CadenceNotifyId = new Guid("00002a5b-0000-1000-8000-00805f9b34fb");

        const int WheelData = 1;
        const int CrankData = 2;

        static int lastRevolutions = -1;
        static int lastEventTime;
        static int lastRpm = -1;
        static DateTime lastChange;

        public static void Reset()
        {
            lastRevolutions = -1;
            lastRpm = -1;
        }

        public static bool HasWheelOnly(byte[] data)
        {
            return data != null && data.Length > 0 && (data[0] & (WheelData | CrankData)) == WheelData;
        }

        // The cadence in rpm, or -1 when the value holds no crank data or there is no earlier reading to compare with.
        public static int TryParseData(byte[] data)
        {
            if (data == null || data.Length == 0 || (data[0] & CrankData) == 0)
                return -1;

            var offset = (data[0] & WheelData) == WheelData ? 7 : 1;
            if (data.Length < offset + 4)
                return -1;

            var revolutions = data[offset] | data[offset + 1] << 8;
            var eventTime = data[offset + 2] | data[offset + 3] << 8;

            if (lastRevolutions >= 0 && eventTime == lastEventTime)
            {
                // No new crank event: the rider has stopped once the update interval has passed.
                return (DateTime.UtcNow - lastChange).TotalSeconds >= Settings.SensorTimeout ? 0 : lastRpm;
            }

            if (lastRevolutions >= 0)
            {
                var turns = (revolutions - lastRevolutions + 65536) % 65536;
                var time = (eventTime - lastEventTime + 65536) % 65536;
                lastRpm = (int)Math.Round(turns * 60 * 1024d / time, MidpointRounding.AwayFromZero);
            }

            lastRevolutions = revolutions;
            lastEventTime = eventTime;
            lastChange = DateTime.UtcNow;
            return lastRpm;
        }
    }
}
