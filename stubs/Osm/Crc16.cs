// Stands in for part of the maker's OsmModbusController library: the CRC of a Modbus RTU frame.
namespace OsmModbusController
{
    public static class Crc16
    {
        /// <summary>
        /// Writes the CRC of the frame's other bytes into its last two, low byte first.
        /// </summary>
        public static void Set(byte[] frame)
        {
            var crc = Compute(frame);
            frame[frame.Length - 2] = (byte) crc;
            frame[frame.Length - 1] = (byte) (crc >> 8);
        }

        public static bool IsValid(byte[] frame)
        {
            return frame.Length > 2 && Compute(frame) == (frame[frame.Length - 2] | frame[frame.Length - 1] << 8);
        }

        // CRC-16/Modbus: polynomial 0xA001, start 0xFFFF.
        private static ushort Compute(byte[] frame)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < frame.Length - 2; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort) ((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }
    }
}
