namespace Update_Sensor
{
	/// <summary>
	/// A sensor found by Find_Sensor or set by SetExplicitSensor: the name shown for it and the
	/// parameter string that Open passes to the driver.
	/// </summary>
	class Sensor
	{
		public string m_Name;
		public string m_Parameters;
	}
}
