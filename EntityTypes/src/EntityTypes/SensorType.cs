namespace EntityTypes
{
    /// <summary>
    /// Sensor ids of a glove's MCU bus: 5 is the forearm sensor, 6 the hand sensor (the hand IMU).
    /// </summary>
    public static class SensorType
    {
        public const byte MCU5 = 5;
        public const byte MCU6 = 6;
        public const byte IMU = MCU6;
    }
}
