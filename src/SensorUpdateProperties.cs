/*
 * Holds what GetSensorUpdateProperties learns about one sensor type.
 */
namespace Update_Sensor
{
    class SensorUpdateProperties
    {
        public bool supportsEthernetUpdate { get; set; }
        public MicroEpsilon.ME_SENSOR sensorType { get; set; }
        public string sensorTypeName { get; set; }
    }
}
