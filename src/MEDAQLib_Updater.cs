/*
 * Wraps the MEDAQLib driver object to find sensors, open one, read its firmware details and run a
 * firmware update. Find_Sensor searches with a short-lived MEDAQLib instance and returns each hit
 * as a display name plus a parameter string. SetExplicitSensor builds the same pair for a TCP/IP
 * address instead. Both set m_eSensor, which Open, Sensor_ParseName and the version formatting
 * read to pick per-type behaviour. Open creates the long-lived m_Sensor that the firmware methods
 * dereference, so the order is find or set, Open, version queries or
 * Sensor_Prepare_UpdateFirmware, Sensor_Start_UpdateFirmware, progress polling, Sensor_Get_Result,
 * then Close.
 */
using Microsoft.Win32;
using MicroEpsilon;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Update_Sensor
{
	class MEDAQLib_Updater
	{
		/// <summary>
		/// Level passed to every LogToFile call in this class.
		/// </summary>
		private const int LOG_LEVEL_INFO = 32;

		/// <summary>
		/// Connection created by Open and released by Close; null when nothing is open. Every
		/// firmware method dereferences it, so Open has to run first.
		/// </summary>
		private MEDAQLib m_Sensor;
		/// <summary>
		/// Sensor type chosen by Find_Sensor or SetExplicitSensor. Open refuses to run while it is
		/// SE_UNKNOWN, and the filters, file-name parsing and version labels branch on it.
		/// </summary>
		private ME_SENSOR m_eSensor;
		/// <summary>
		/// Last error text, filled by SetError or from the library's GetError in CheckError, and
		/// handed out by Get_Error.
		/// </summary>
		private string m_ErrText = "";

		/// <summary>
		/// Closes any sensor still open when the object is finalized.
		/// </summary>
		~MEDAQLib_Updater()
		{
			Close();
		}

		/// <summary>
		/// Asks the driver for the sensor type, its display name and whether it has a TCP/IP
		/// interface, without opening a sensor. The first failing query releases the instance and
		/// returns the defaults set below (SE_UNKNOWN, not Ethernet-capable), with the library's
		/// error text kept in m_ErrText.
		/// </summary>
		public SensorUpdateProperties GetSensorUpdateProperties(string sSensorName)
		{
			SensorUpdateProperties properties = new SensorUpdateProperties
			{
				supportsEthernetUpdate = false,
				sensorType = ME_SENSOR.SE_UNKNOWN,
				sensorTypeName = "Unknown",
			};

			string driver = sSensorName;
			// These names are served by the shared MEBus driver rather than a driver of their own
			// name; Find_Sensor applies the same mapping.
			if (sSensorName.StartsWith("thermoMETER") ||
				sSensorName == "DT3001" ||
				sSensorName == "DT3005" ||
				sSensorName == "DT3020" ||
				sSensorName == "SGS4701" ||
                sSensorName == "MSC7xxx + DTD")
			{
				driver = "MEBus";
			}

			MEDAQLib Sensor = new MEDAQLib(driver);
			int sensorType = 0;
			if (!CheckError(Sensor, Sensor.ExecSCmdGetInt("Get_DrvSetting", "IA_SensorType", ref sensorType)))
			{
				Sensor.Release();
				return properties;
			}

			string sensorTypeName = "";
			if (!CheckError(Sensor, Sensor.ExecSCmdGetString("Get_DrvSetting", "IA_SensorTypeName", ref sensorTypeName)))
			{
				Sensor.Release();
				return properties;
			}			

			int bSupported = 0;
			if (!CheckError(Sensor, Sensor.ExecSCmdGetInt("Get_SensorProperties", "CA_SupportedInterfaceTCPIP", ref bSupported)))
			{
				Sensor.Release();
				return properties;
			}
			
			properties.sensorType = (ME_SENSOR)sensorType;
			properties.sensorTypeName = sensorTypeName;
			properties.supportsEthernetUpdate = (bSupported != 0);

			// These three types report a TCP/IP interface but are forced to not support Ethernet
			// update, so SetExplicitSensor rejects them.
			switch ((ME_SENSOR)sensorType)
			{			
			case ME_SENSOR.SE_ILD1420_DX:
			case ME_SENSOR.SE_OptoNCDT1420:
			case ME_SENSOR.SE_ILD1420:
				properties.supportsEthernetUpdate = false;
				break;

			default:
				break;
			}

			Sensor.Release();
			return properties;
		}

		/// <summary>
		/// Searches the interfaces the driver scans for sensors of the requested kind and fills
		/// result with one Sensor per hit. Each hit is named like "type @ interface (details)" and
		/// carries the library's parameter string, which Open later uses to reach it. result is
		/// cleared first, so on a failure part-way through the hits it may hold a partial list.
		/// </summary>
		public bool Find_Sensor(ref List<Sensor> result, string sSensorName)
		{
			result.Clear();

            // The sensor type name (e.g."OptoNCDT1420") is not able to find all sensors from other families with the same type (e.g."OptoNCDT1420").
			// Therefore the sensors are searched via their driver name (e.g."IF2004").
            // The wanted type (e.g. thermoMENTOR-CSB) is filtered later on with SA_ControllerName.
            string driver = sSensorName;
            if (sSensorName.StartsWith("thermoMETER") ||
				sSensorName == "DT3001" ||
				sSensorName == "DT3005" ||
				sSensorName == "DT3020" ||
				sSensorName == "SGS4701" || 
                sSensorName == "MSC7xxx + DTD")
            {
                driver = "MEBus";
            }
			
			// Get the sensor type
			MEDAQLib Sensor = new MEDAQLib(driver);			
			int sensorType = 0;
			if (!CheckError(Sensor, Sensor.ExecSCmdGetInt("Get_DrvSetting", "IA_SensorType", ref sensorType)))
			{
				return false;
			}
            // Kept after the search: the filters below, Open, Sensor_ParseName and the version
            // labels all branch on it.
            m_eSensor = (ME_SENSOR)sensorType;
			
			// Enable logging if it is activated in the registry
			RegistryKey logKey = Registry.CurrentUser.OpenSubKey("Software\\ExampleVendor\\Update_Sensor\\Logging");
			if (logKey != null)
			{
				// Registry values are cast to int, so they must be stored as DWORDs or the cast
				// throws. Missing values fall back to the defaults given here, with int.MaxValue
				// for type and level.
				bool bEnableLogging = ((int)logKey.GetValue("EnableLogging", 0) != 0);
				int logType = (int)logKey.GetValue("LogType", int.MaxValue);
				int logLevel = (int)logKey.GetValue("LogLevel", int.MaxValue);
				string logFile = (string)logKey.GetValue("LogFile", "");
                // The search log gets the SearchSensor_ prefix instead of UpdateSensor_, so it
                // stays apart from the file Open writes from the same setting.
                logFile = logFile.Replace("UpdateSensor_", "SearchSensor_");
				bool bLogAppend = ((int)logKey.GetValue("LogAppend", 1) != 0);
				bool bLogFlush = ((int)logKey.GetValue("LogFlush", 0) != 0);
				int logSplitSize = (int)logKey.GetValue("LogSplitSize", 0);
				logKey.Close();
				if (!CheckError(Sensor, Sensor.EnableLogging(bEnableLogging, logType, logLevel, logFile, bLogAppend, bLogFlush, logSplitSize)))
				{
					return false;
				}
			}
			
            // Speed up searching by disabling some interfaces
            if (m_eSensor == ME_SENSOR.SE_ILD1420 || m_eSensor == ME_SENSOR.SE_OptoNCDT1420 || m_eSensor == ME_SENSOR.SE_ILD1420_DX)
			{
				// For these three types each listed interface scan is switched off; scans not
				// named here stay as the driver sets them.
				Sensor.SetParameterInt("IP_ScanHWIF2008_ETH", 0);
				Sensor.SetParameterInt("IP_ScanHWTCPIP", 0);
				Sensor.SetParameterInt("IP_ScanHWRS232", 0);
				Sensor.SetParameterInt("IP_ScanHWIF2004", 0);
				Sensor.SetParameterInt("IP_ScanHWIF2004_USB", 0);
				Sensor.SetParameterInt("IP_ScanHWIF2008", 0);
            }

            // Speed up searching by making search device specific
            if (m_eSensor == ME_SENSOR.SE_ILDS26)
            {
                // SetExplicitSensor also adds IP_ChannelNumber=-1 for this type.
                Sensor.SetParameterString("IP_ChannelNumbers", "-1");
            }
			
			// MSC7401/7601, thermoMETER: Speed up searching by avoid to sweep all possible RS485 interfaces (sensor addresses from 0 .. 127 => see thermoMETER manual 6.1.5)
			if (m_eSensor == ME_SENSOR.SE_TM || m_eSensor == ME_SENSOR.SE_MSCx4x1)
			{
                // The combined name skips the quick RS485 scan and instead gets an explicit
                // address list below.
                if (sSensorName != "MSC7xxx + DTD")
                {
                    Sensor.SetParameterInt("IP_QuickScanRS485", 1);
                }

                // Each name group gets its own baud-rate list; a name matching none keeps whatever
                // the driver uses.
                if (sSensorName.StartsWith("thermoMETER"))
				{
					Sensor.SetParameterString("IP_Baudrates", "115200,57600,38400,19200,9600");
				}
				// all thermoMETER-EVO (with DT3001/DT3005/SGS4701) sensors use a default baudrate of 512.000 baud/s
				else if (sSensorName == "DT3001" || sSensorName == "DT3005" || sSensorName == "SGS4701")
				{
					Sensor.SetParameterString("IP_Baudrates", "512000,460800,256000,230400");
				}
				else if (sSensorName == "DT3020")
				{
					Sensor.SetParameterString("IP_Baudrates", "512000,460800,256000,230400,9600");
				}
				// MSC7xxx uses a fixed baud rate of 256.000 and sensor address 125 and 126
				else if (sSensorName == "MSC7xxx + DTD")
				{
					Sensor.SetParameterString("IP_Baudrates", "256000");
					Sensor.SetParameterString("IP_SensorAddresses", "126,125"); // first test 126 (MSC750x/MSC760x), then 125 (MSC7401)
				}
			}
			
			Sensor.LogToFile(LOG_LEVEL_INFO, "Find_Sensor", "Calling Start_FindSensor (IP_FindSimilarSensors= 0)");
			// This only starts the search; the loop below polls its progress.
			if (!CheckError(Sensor, Sensor.SetIntExecSCmd("Start_FindSensor", "IP_FindSimilarSensors", 0)))
			{
				return false;
			}

			// Wait for sensor search to complete
			double progress = 0;
			// Polls every 10 ms. The loop ends only when progress reaches 100 or a poll fails, and
			// a failed poll aborts the whole search.
			do
			{
				Thread.Sleep(10);
				Sensor.LogToFile(LOG_LEVEL_INFO, "Find_Sensor", "Calling Get_FindSensorProgress");
				if (!CheckError(Sensor, Sensor.ExecSCmdGetDouble("Get_FindSensorProgress", "IA_Progress", ref progress)))
				{
					return false;
				}
			}
			while (progress < 100);

			// Check for found sensors
			int found = 0;
			// IA_Found is the number of hits. Each is selected by index with Get_FoundSensor,
			// after which the IP_/SA_ parameters read below describe that hit.
			if (!CheckError(Sensor, Sensor.GetParameterInt("IA_Found", ref found)))
			{
				return false;
			}

			// Iterate through found sensors
			for (int i = 0; i < found; i++)
			{
				Sensor.LogToFile(LOG_LEVEL_INFO, "Find_Sensor", "Calling Get_FoundSensor (IP_Index= " + i + ")");
				if (!CheckError(Sensor, Sensor.SetIntExecSCmd("Get_FoundSensor", "IP_Index", i)))
				{
					return false;
				}

				string sensorTypeName = null;
				if (!CheckError(Sensor, Sensor.GetParameterString("IP_SensorTypeName", ref sensorTypeName)))
				{
					return false;
				}

				string sensorInterface = null;
				if (!CheckError(Sensor, Sensor.GetParameterString("IP_Interface", ref sensorInterface)))
				{
					return false;
				}

				string sSensorName_request = null;
				// Its result code is ignored; a non-null value replaces the type name in the
				// display name further down.
				Sensor.GetParameterString("SA_Sensor", ref sSensorName_request);

                // The interface text is extended with the details that tell hits apart, e.g.
                // "IF2004 (0#2)" for card 0, channel 2, or "RS232 (COM3) Addr: 5" for an SE_TM
                // hit.
                if (sensorInterface == "RS232")
                {
                    string port = null;
                    if (!CheckError(Sensor, Sensor.GetParameterString("IP_Port", ref port)))
                    {
                        return false;
                    }
                    sensorInterface = sensorInterface + " (" + port + ")";

					// Show sensor address for MSC7401/7601 (always 7.4) and thermoMETER
					if (m_eSensor == ME_SENSOR.SE_TM)
					{
						int sensorAddress = 0;
						if (!CheckError(Sensor, Sensor.GetParameterInt("IP_SensorAddress", ref sensorAddress)))
						{
							return false;
						}
						sensorInterface = sensorInterface + " Addr: " + sensorAddress;
					}
				}
				else if (sensorInterface == "IF2004" || sensorInterface == "IF2008")
				{
					int cardInstance = 0;
					int channelNumber = 0;
					if (!CheckError(Sensor, Sensor.GetParameterInt("IP_CardInstance", ref cardInstance)))
					{
						return false;
					}
					if (!CheckError(Sensor, Sensor.GetParameterInt("IP_ChannelNumber", ref channelNumber)))
					{
						return false;
					}
					sensorInterface = sensorInterface + " (" + cardInstance + "#" + channelNumber + ")";
				}
				else if (sensorInterface == "IF2004_USB")
				{
					int deviceInstance = 0;
					int channelNumber = 0;
					if (!CheckError(Sensor, Sensor.GetParameterInt("IP_DeviceInstance", ref deviceInstance)))
					{
						return false;
					}
					if (!CheckError(Sensor, Sensor.GetParameterInt("IP_ChannelNumber", ref channelNumber)))
					{
						return false;
					}
					sensorInterface = sensorInterface + " (" + deviceInstance + "#" + channelNumber + ")";
				}
				else if (sensorInterface == "IF2008_ETH")
				{
					string remoteAddress = null;
					if (!CheckError(Sensor, Sensor.GetParameterString("IP_RemoteAddr", ref remoteAddress)))
					{
						return false;
					}

					// If IF2008/Eth is called without channel number, it only finds CONTROLLER
					if (driver != "IF2008/Eth")
					{
						int channelNumber = 0;
						if (!CheckError(Sensor, Sensor.GetParameterInt("IP_ChannelNumber", ref channelNumber)))
						{
							return false;
						}
						sensorInterface = sensorInterface + " (" + remoteAddress + " #" + channelNumber + ")";
					}
					// If IF2008/Eth is called without channel number, it only finds CONTROLLER => avoid show of channel number
					else
					{
						sensorInterface = sensorInterface + " (" + remoteAddress + ")";
						// Set before GetParameters reads this hit's parameters further down.
						Sensor.SetParameterInt("IP_ChannelNumber", -1);
					}
				}
				else if (sensorInterface == "TCP/IP")
				{
					string remoteAddress = null;
					if (!CheckError(Sensor, Sensor.GetParameterString("IP_RemoteAddr", ref remoteAddress)))
					{
						return false;
					}

					sensorInterface = sensorInterface + " (" + remoteAddress + ")";
				}
				else if (sensorInterface == "WinUSB")
				{
					int deviceInstance = 0;
					if (!CheckError(Sensor, Sensor.GetParameterInt("IP_DeviceInstance", ref deviceInstance)))
					{
						return false;
					}
					sensorInterface = sensorInterface + " (" + deviceInstance + ")";
				}

				Sensor foundSensor = new Sensor();
				
				// For SE_TM the controller name overwrites the type name and is used both to
				// filter hits and, unless SA_Sensor gave a value, for display. A filtered hit is
				// skipped and the loop goes on with the next index.
				if (m_eSensor == ME_SENSOR.SE_TM)
				{
					Sensor.GetParameterString("SA_ControllerName", ref sensorTypeName);

					// We have to filter the result, after using driver MEBUS (family #43). Controller name is necessary for the filter.
					if (sSensorName.StartsWith("thermoMETER"))
					{
						if (!(sensorTypeName.StartsWith("FI-SF") || sensorTypeName.StartsWith("SE-SF") || sensorTypeName.StartsWith("UC-SF")))
						{
							continue;
						}
					}
					// We have to filter the result, after using driver MEBUS (family #43). Controller name is necessary for the filter.
					// Controller names: MSC7401/7601/7602 (SA_ControllerName), DT3001/DT3005/DT3020/SGS4701 (SA_Sensor)
					else if (sSensorName == "MSC7xxx + DTD")
					{
						if (!(sensorTypeName.StartsWith("MSC7") || sensorTypeName.StartsWith("DTD")))
						{
							continue;
						}
					}
					else if (!sensorTypeName.Contains(sSensorName))
					{
						continue;
					}
				}

				// SA_Sensor, when it came back, wins over both the type name and the controller
				// name for display.
				if (sSensorName_request != null)
				{
					sensorTypeName = sSensorName_request;
				}
				foundSensor.m_Name = sensorTypeName + " @ " + sensorInterface;

				// A few sensors (e.g. thermoMETER, thermoMETER-IR, thermoMETER-EVO) provide a serial number over the query of "SA_SerialNumber"
                string sSerialNumber = null;
                // A missing serial number is not an error; the suffix is only added when the query
                // succeeds.
                if (Sensor.GetParameterString("SA_SerialNumber", ref sSerialNumber) == ERR_CODE.SNMP_NOERROR)
                {
					foundSensor.m_Name += " (S/N " + sSerialNumber + ")";
				}

				// This parameter string is what Open passes to SetParameters to reach this exact
				// sensor again.
				if (!CheckError(Sensor, Sensor.GetParameters(ref foundSensor.m_Parameters)))
				{
					return false;
				}

				// Add sensor to result list
				result.Add(foundSensor);
			}
			
			// Close found sensors (if no sensor was found, CloseSensor() will also close the sensor, which was used for searching)
			Sensor.LogToFile(LOG_LEVEL_INFO, "Find_Sensor", "Calling CloseSensor");
			if (!CheckError(Sensor, Sensor.CloseSensor()))
			{
				return false;
			}		

			// Logging is switched off again so the search log is no longer written.
			if (!CheckError(Sensor, Sensor.EnableLogging(false, 0, 0, "", false, false, 0)))
			{
				return false;
			}

			// Frees the search instance only; m_Sensor is untouched.
			Sensor.Release();
			return true;
		}

		/// <summary>
		/// Builds a Sensor for a TCP/IP address without searching. m_eSensor is reset to SE_UNKNOWN
		/// and only set when the type supports Ethernet update, so the return value and Open both
		/// reject other types. For address A the parameters read IP_SensorType=&lt;enum name&gt;
		/// IP_Interface="TCP/IP" IP_RemoteAddr="A", since concatenating the enum inserts its name.
		/// </summary>
		public bool SetExplicitSensor(ref Sensor sensor, string sSensorType, string ipAddress)
		{
			m_eSensor = ME_SENSOR.SE_UNKNOWN;
			SensorUpdateProperties properties = GetSensorUpdateProperties(sSensorType);
			if (properties.supportsEthernetUpdate)
			{
				m_eSensor = properties.sensorType;

				sensor.m_Name = properties.sensorTypeName + " @ TCP/IP (" + ipAddress + " #-1)";
				sensor.m_Parameters = "IP_SensorType=" + m_eSensor + " IP_Interface=\"TCP/IP\" IP_RemoteAddr=\"" + ipAddress + "\"";

				if (m_eSensor == ME_SENSOR.SE_ILDS26)
				{					
					sensor.m_Parameters += " IP_ChannelNumber=-1 ";
				}				
			}

			return m_eSensor != ME_SENSOR.SE_UNKNOWN;
		}

        /// <summary>
        /// Closes, stops logging and releases m_Sensor, stopping at the first failing step.
        /// m_Sensor is only cleared after all three succeed, so after a failure it stays set and a
        /// later Close tries again. With nothing open it returns true.
        /// </summary>
        public bool Close()
		{
			if (m_Sensor != null)
			{
				m_Sensor.LogToFile(LOG_LEVEL_INFO, "Close", "Calling CloseSensor");
                if (!CheckError(m_Sensor.CloseSensor()))
				{
					return false;
				}

				if (!CheckError(m_Sensor.EnableLogging(false, 0, 0, "", false, false, 0)))
				{
					return false;
				}

				if (!CheckError(m_Sensor.Release()))
				{
					return false;
				}

				m_Sensor = null;
			}
			
			return true;
		}

		/// <summary>
		/// Opens the sensor described by sensor.m_Parameters as m_Sensor, closing any previous one
		/// first; m_eSensor must already be set. If OpenSensor fails, m_Sensor stays assigned and
		/// the next Open or Close closes it.
		/// </summary>
		public bool Open(Sensor sensor)
		{
			if (!Close())
			{
				return false;
			}

			if (m_eSensor == ME_SENSOR.SE_UNKNOWN)
			{
				return SetError("No valid sensor chosen!");
			}

			// Don't try to recognize ILD1420/OptoNCDT1420, which share same serial number space
			bool bDontRecognizeILD1420OptoNCDT1420 = (m_eSensor == ME_SENSOR.SE_OptoNCDT1420);
			ME_SENSOR eDriver = m_eSensor;
			// SE_OptoNCDT1420 is opened with the SE_ILD1420_DX driver and, further down, with
			// CP_CheckMatchingSensor off.
			if (bDontRecognizeILD1420OptoNCDT1420)
			{
				eDriver = ME_SENSOR.SE_ILD1420_DX;
			}
			m_Sensor = new MEDAQLib(eDriver);

			// Enable logging if it is activated in the registry
			RegistryKey logKey = Registry.CurrentUser.OpenSubKey("Software\\ExampleVendor\\Update_Sensor\\Logging");
			if (logKey != null)
			{
				bool bEnableLogging = ((int)logKey.GetValue("EnableLogging", 0) != 0);
				int logType = (int)logKey.GetValue("LogType", int.MaxValue);
				int logLevel = (int)logKey.GetValue("LogLevel", int.MaxValue);
				// Unlike Find_Sensor, the file name is used unchanged.
				string logFile = (string)logKey.GetValue("LogFile", "");
				bool bLogAppend = ((int)logKey.GetValue("LogAppend", 1) != 0);
				bool bLogFlush = ((int)logKey.GetValue("LogFlush", 0) != 0);
				int logSplitSize = (int)logKey.GetValue("LogSplitSize", 0);
				logKey.Close();
				if (!CheckError(m_Sensor.EnableLogging(bEnableLogging, logType, logLevel, logFile, bLogAppend, bLogFlush, logSplitSize)))
				{
					return false;
				}
			}
			
			// Speed up initialization
			m_Sensor.SetParameters(sensor.m_Parameters);
			// Automatic mode stays on only for SE_TM and SE_MSCx4x1.
			if (m_eSensor != ME_SENSOR.SE_TM && m_eSensor != ME_SENSOR.SE_MSCx4x1)
			{
				m_Sensor.SetParameterInt("IP_AutomaticMode", 0);
			}
			
			// Disable some checks not needed by firmware update
			if (m_eSensor == ME_SENSOR.SE_ILDS26
				|| m_eSensor == ME_SENSOR.SE_SGS_1X
				|| m_eSensor == ME_SENSOR.SE_SGS_2X
                || m_eSensor == ME_SENSOR.SE_LLT29xx
				|| m_eSensor == ME_SENSOR.SE_IFC24xx)
			{
				m_Sensor.SetParameterInt("IP_PortDetection", 0);
				m_Sensor.SetParameterInt("IP_DataPort", 0);
			}
			if (bDontRecognizeILD1420OptoNCDT1420)
			{
				m_Sensor.SetParameterInt("CP_CheckMatchingSensor", 0);
			}

			// Open sensor
			m_Sensor.LogToFile(LOG_LEVEL_INFO, "Open", "Calling OpenSensor");
			if (!CheckError(m_Sensor.OpenSensor()))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Reads the open sensor's firmware details into version (multi-line text) and log (one
		/// line). When the library provides CA_VersionDescription, it and CA_ShortVersion are used
		/// directly; otherwise both texts are assembled from single SA_ and CA_ parameters.
		/// </summary>
		public bool Get_FWVersion(ref string version, ref string log)
		{
			m_Sensor.LogToFile(LOG_LEVEL_INFO, "Get_FWVersion", "Calling Get_FirmwareVersion");
			m_Sensor.SetParameterInt("CP_InsideFirmwareUpdate", 1);
			if (!CheckError(m_Sensor.ExecSCmd("Get_FirmwareVersion")))
			{
				return false;
			}

			if (m_Sensor.GetParameterString("CA_VersionDescription", ref version) == ERR_CODE.SNMP_NOERROR)
			{
				m_Sensor.GetParameterString("CA_ShortVersion", ref log);
			}
			else
			{
				string sSoftwareVersion = null;
				if (!CheckError(m_Sensor.GetParameterString("SA_Softwareversion", ref sSoftwareVersion)))
				{
					return false;
				}

				string sFirmwareVersion = null;
				if (!CheckError(m_Sensor.GetParameterString("CA_FirmwareVersion", ref sFirmwareVersion)))
				{
					return false;
				}

				// A three-part firmware string is split into FW, SW and WP with leading zeros
				// removed, e.g. "020-085-019" gives "FW: 20; SW: 85; WP: 19"; any other shape is
				// shown whole beside the software version.
				string[] tokens = sFirmwareVersion.Split('-');
				if (tokens.Length == 3)
				{
					log = "FW: " + tokens[0].TrimStart('0') + "; SW: " + tokens[1].TrimStart('0') + "; WP: " + tokens[2].TrimStart('0');
				}
				else
				{
					log = "FW: " + sFirmwareVersion + "; SW: " + sSoftwareVersion;
				}

				string sSensorTypeName = null;
				if (!CheckError(m_Sensor.GetParameterString("SA_Sensor", ref sSensorTypeName)))
				{
					return false;
				}
				// Currently no parameter CA_VersionDescription exists for LLT bootloader
				if (sSensorTypeName.EndsWith("-BL"))
				{
					log += " (Bootloader)";

					version = "Bootloader version:\t" + sFirmwareVersion + "\r\n";
					version += "Sensor is in bootloader mode, no further information is available.";

					return true;
				}

				string sArticleNumber = null;
				if (!CheckError(m_Sensor.GetParameterString("SA_ArticleNumber", ref sArticleNumber)))
				{
					return false;
				}

				string sSerialNumber = null;
				if (!CheckError(m_Sensor.GetParameterString("SA_SerialNumber", ref sSerialNumber)))
				{
					return false;
				}

				string sFPGAVersion = null;
				string sWebpageVersion = null;
				string sOption = null;

				// These three are optional: their result codes are ignored, and each line is
				// appended only when its variable is non-null.
				m_Sensor.GetParameterString("SA_FPGAVersion", ref sFPGAVersion);
				m_Sensor.GetParameterString("SA_WebpageVersion", ref sWebpageVersion);
				m_Sensor.GetParameterString("SA_Option", ref sOption);

				// Labels are padded with spaces before the tab so the values line up.
				version = "Article number:  \t" + sArticleNumber + "\r\nSerial number:   \t" + sSerialNumber + "\r\nSoftware version:\t" + sSoftwareVersion + "\r\nFirmware version:\t" + sFirmwareVersion;
				if (sOption != null)
				{
					version += "\r\nOption:          \t" + sOption;
				}

				if (sFPGAVersion != null)
				{
					version += "\r\nFPGA version:    \t" + sFPGAVersion;
				}

				if (sWebpageVersion != null)
				{
					version += "\r\nWebpage version: \t" + sWebpageVersion;
				}
			}

			return true;
		}

		/// <summary>
		/// Derives version numbers and a log line from the update file name. The name is cut to the
		/// part after the last underscore and before the last dot, so it must contain a dot or
		/// Substring throws; e.g. "X_V1-FW020-SW085-Web019.bin" becomes "V1-FW020-SW085-Web019",
		/// four dash parts. Outputs not found keep the values passed in.
		/// </summary>
		private void Sensor_ParseName(string fileName, ref string fpgaVersion, ref string softwareVersion, ref string webpageVersion, ref string log)
		{
			// With now reduced update file name the remove of bytes from end to start is more safe
			fileName = fileName.Substring(fileName.LastIndexOf('_') + 1);
			fileName = fileName.Substring(0, fileName.LastIndexOf('.'));
			
			string[] parts = fileName.Split('-');

			// For these three types the log is the dotted name, e.g. "2-2018-1-0-2" becomes
			// "2.2018.1.0.2", and no version outputs are set.
			if (m_eSensor == ME_SENSOR.SE_LLT27xx || m_eSensor == ME_SENSOR.SE_LD19xx || m_eSensor == ME_SENSOR.SE_LD18xx)
			{
				// Z = Major.Year.Month.MinMajor.MinMinor	e.g. Z = 2.2018.1.0.2, V2.2018.1.0.2
				log = fileName.Replace('-', '.');		
			}
			// IL2-0_V1.2-141215-FW020-SW085-Web019.him => FPGA020 / Software085 / Webpage019
			// IL30-1 V1.11-150327-FW429-SW120-Web102.sal => FPGA429 / Software120 / Webpage102			
			else if (parts.Length >= 4 || m_eSensor == ME_SENSOR.SE_SGS_1X)
			{
				// Tags are matched by prefix in any position, and FW fills the FPGA output. In the
				// example, FW020, SW085 and Web019 give "020", "085" and "019" with zeros kept,
				// unlike the three-part branch.
				for (int i = 0; i < parts.Length; i++)
				{
					if (parts[i].StartsWith("SW"))
					{
						softwareVersion = parts[i].Remove(0, 2);
					}
					else if (parts[i].StartsWith("FW"))
					{
						fpgaVersion = parts[i].Remove(0, 2);
					}
					else if (parts[i].StartsWith("Web"))
					{
						webpageVersion = parts[i].Remove(0, 3);
					}
				}

				log = "FW: " + fpgaVersion + "; SW: " + softwareVersion + "; WP: " + webpageVersion;
			}
			else if (parts.Length == 3)
			{
				// A bare three-part name such as "020-085-019" gives "20", "85" and "19".
				fpgaVersion = parts[0].TrimStart('0');
				softwareVersion = parts[1].TrimStart('0');
				webpageVersion = parts[2].TrimStart('0');

				log = "FW: " + fpgaVersion + "; SW: " + softwareVersion + "; WP: " + webpageVersion;
			}
			else
			{
				// Any other shape is logged as the trimmed name, with no versions set.
				log = fileName;
			}
		}

		/// <summary>
		/// Hands the firmware image to the library as XP_JSONFirmware or XP_FirmwareFile, runs
		/// Prepare_UpdateFirmware, then describes the image in version and log in the same two ways
		/// Get_FWVersion describes the sensor. Needs an open m_Sensor; Sensor_Start_UpdateFirmware
		/// comes next.
		/// </summary>
		public bool Sensor_Prepare_UpdateFirmware(byte[] firmwareData, ref string version, ref string log, bool isNewFirmwareFileFormat)
		{
			if (isNewFirmwareFileFormat)
			{
				if (!CheckError(m_Sensor.SetParameterBinary("XP_JSONFirmware", firmwareData, firmwareData.Length)))
				{
					return false;
				}
				m_Sensor.LogToFile(LOG_LEVEL_INFO, "Sensor_Prepare_UpdateFirmware", "Calling Prepare_UpdateFirmware (XP_JSONFirmware)");
				if (!CheckError(m_Sensor.ExecSCmd("Prepare_UpdateFirmware")))
				{
					return false;
				}
			}
			else
			{
				if (!CheckError(m_Sensor.SetParameterBinary("XP_FirmwareFile", firmwareData, firmwareData.Length)))
				{
					return false;
				}
				m_Sensor.LogToFile(LOG_LEVEL_INFO, "Sensor_Prepare_UpdateFirmware", "Calling Prepare_UpdateFirmware (XP_FirmwareFile)");
				if (!CheckError(m_Sensor.ExecSCmd("Prepare_UpdateFirmware")))
				{
					return false;
				}
			}

			string fileName = null;
			// Read before the branch but only used by Sensor_ParseName in the fallback path.
			if (!CheckError(m_Sensor.GetParameterString("CA_FileName", ref fileName)))
			{
				return false;
			}


			if (m_Sensor.GetParameterString("CA_VersionDescription", ref version) == ERR_CODE.SNMP_NOERROR)
			{
				m_Sensor.GetParameterString("CA_ShortVersion", ref log);
			}
			else
			{
				string sCreationDate = null;
				if (!CheckError(m_Sensor.GetParameterString("CA_Date", ref sCreationDate)))
				{
					return false;
				}

				string sArticleNumber = null;
				{
					// A missing optional parameter (SNMP_NOT_FOUND) becomes an empty string and
					// its line is left out; any other error aborts with the library's text. Line
					// breaks inside the value become ", ".
					ERR_CODE err = m_Sensor.GetParameterString("CA_ArticleNumber", ref sArticleNumber);
					switch (err)
					{
						case ERR_CODE.SNMP_NOERROR:
							break;

						case ERR_CODE.SNMP_NOT_FOUND:
							sArticleNumber = ""; // Parameter not available
							break;

						default:
							// Parameter available, but an error occured
							return CheckError(err);
					}
					sArticleNumber = sArticleNumber.Replace("\r\n", ", ");
					sArticleNumber = sArticleNumber.Trim();
				}

				string sSerialNumber = null;
				{
					// Same handling as the article number.
					ERR_CODE err = m_Sensor.GetParameterString("CA_SerialNumber", ref sSerialNumber);
					switch (err)
					{
						case ERR_CODE.SNMP_NOERROR:
							break;

						case ERR_CODE.SNMP_NOT_FOUND:
							sSerialNumber = ""; // Parameter not available
							break;

						default:
							// Parameter available, but an error occured
							return CheckError(err);
					}
					sSerialNumber = sSerialNumber.Replace("\r\n", ", ");
					sSerialNumber = sSerialNumber.Trim();
				}

				string sOption = null;
				{
					// Same handling as the article number.
					ERR_CODE err = m_Sensor.GetParameterString("CA_Option", ref sOption);
					switch (err)
					{
						case ERR_CODE.SNMP_NOERROR:
							break;

						case ERR_CODE.SNMP_NOT_FOUND:
							sOption = ""; // Parameter not available
							break;

						default:
							// Parameter available, but an error occured
							return CheckError(err);
					}
					sOption = sOption.Replace("\r\n", ", ");
					sOption = sOption.Trim();
				}

				string sFpgaVersion = null;
				string sSoftwareVersion = null;
				string sWebpageVersion = null;
				Sensor_ParseName(fileName, ref sFpgaVersion, ref sSoftwareVersion, ref sWebpageVersion, ref log);

				// CRLF is added only between entries, so no empty first line appears when the date
				// is empty.
				version = "";
				if (sCreationDate.Length > 0)
				{
					version += "Date of creation:\t" + sCreationDate;
				}
				if (sArticleNumber.Length > 0)
				{
					if (version.Length > 0)
					{
						version += "\r\n";
					}
					version += "Article number:\t" + sArticleNumber;
				}
				if (sSerialNumber.Length > 0)
				{
					if (version.Length > 0)
					{
						version += "\r\n";
					}
					version += "Serial number:\t" + sSerialNumber;
				}
				if (sOption.Length > 0)
				{
					if (version.Length > 0)
					{
						version += "\r\n";
					}
					version += "Option:\t\t" + sOption;
				}
				if (sFpgaVersion != null)
				{
					if (version.Length > 0)
					{
						version += "\r\n";
					}
					// For SE_SGS_2X and SE_LLT29xx the FW tag is labelled as firmware rather than
					// FPGA.
					if (m_eSensor == ME_SENSOR.SE_SGS_2X || m_eSensor == ME_SENSOR.SE_LLT29xx)
					{
						version += "Firmware version:\t" + sFpgaVersion;
					}
					else
					{
						version += "FPGA version:\t" + sFpgaVersion;
					}
				}
				if (sSoftwareVersion != null)
				{
					if (version.Length > 0)
					{
						version += "\r\n";
					}
					version += "Software version:\t" + sSoftwareVersion;
				}
				if (sWebpageVersion != null)
				{
					if (version.Length > 0)
					{
						version += "\r\n";
					}
					version += "Webpage version:\t" + sWebpageVersion;
				}
			}

			return true;
		}

		/// <summary>
		/// Starts the update prepared by Sensor_Prepare_UpdateFirmware; progress is then read with
		/// Sensor_GetProgress.
		/// </summary>
		public bool Sensor_Start_UpdateFirmware()
		{
			m_Sensor.LogToFile(LOG_LEVEL_INFO, "Sensor_Start_UpdateFirmware", "Calling Start_UpdateFirmware");
			if (!CheckError(m_Sensor.ExecSCmd("Start_UpdateFirmware")))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Polled by the caller during an update. description goes in as CP_Description and is
		/// replaced by CA_Description. The three outputs are read even when the command fails, and
		/// only the command's own result decides the return value.
		/// </summary>
		public bool Sensor_GetProgress(ref double progress, ref string description, ref int finished)
		{
			m_Sensor.LogToFile(LOG_LEVEL_INFO, "Sensor_GetProgress", "Calling Get_UpdateFirmwareProgress");
			m_Sensor.SetParameterString("CP_Description", description);
			ERR_CODE err = m_Sensor.ExecSCmd("Get_UpdateFirmwareProgress");
			m_Sensor.GetParameterDouble("CA_Progress", ref progress);
			m_Sensor.GetParameterInt("CA_Finished", ref finished);
			m_Sensor.GetParameterString("CA_Description", ref description);
			
			return CheckError(err);
		}

		/// <summary>
		/// success is true only when CA_Result is 0; the return value only says whether reading it
		/// worked.
		/// </summary>
		public bool Sensor_Get_Result(ref bool success)
		{
			int result = 0;
			if (!CheckError(m_Sensor.GetParameterInt("CA_Result", ref result)))
			{
				return false;
			}
			success = (result == 0);

			return true;
		}

		public string Get_Error()
		{
			return m_ErrText;
		}

		/// <summary>
		/// Always returns false, so callers can write return SetError(...).
		/// </summary>
		private bool SetError(string errText)
		{
			m_ErrText = errText;
			return false;
		}

		/// <summary>
		/// Takes the error text from m_Sensor, so it is only for calls on the opened sensor; the
		/// search code uses the overload that takes the instance.
		/// </summary>
		private bool CheckError(ERR_CODE err)
		{
			if (err != ERR_CODE.SNMP_NOERROR)
			{
				m_Sensor.GetError(ref m_ErrText);
				return false;
			}
            return true;
		}

		private bool CheckError(MEDAQLib sensor, ERR_CODE err)
		{
			if (err != ERR_CODE.SNMP_NOERROR)
			{
				sensor.GetError(ref m_ErrText);
				return false;
			}

            return true;
        }

		// Access to Sensor in order to e.g. gard stopping update
		public ref MEDAQLib Sensor()
		{
            // Returns a reference to the field itself, so assigning through it replaces m_Sensor.
            return ref m_Sensor;
		}
	}
}
