// Stand-in for the sensor maker's driver library MEDAQLib and the sensors behind it: no device is
// reached. The attached sensors are the lines of sensors.txt beside this assembly, and only the
// members that the updater calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MicroEpsilon
{
	public enum ERR_CODE
	{
		SNMP_NOERROR = 0,
		SNMP_NOT_FOUND,
		SNMP_ERROR,
	}

	public enum ME_SENSOR
	{
		SE_UNKNOWN = 0,
		SE_ILD1420,
		SE_OptoNCDT1420,
		SE_ILD1420_DX,
		SE_ILDS26,
		SE_MSCx4x1,
		SE_SGS_1X,
		SE_SGS_2X,
		SE_LLT29xx,
		SE_IFC24xx,
		SE_LLT27xx,
		SE_LD19xx,
		SE_LD18xx,
		SE_TM = 43,
	}

	public class MEDAQLib
	{
		// The types with an Ethernet interface, for Get_SensorProperties
		private static readonly ME_SENSOR[] s_TCPIPSensors = { ME_SENSOR.SE_ILD1420, ME_SENSOR.SE_OptoNCDT1420, ME_SENSOR.SE_ILD1420_DX, ME_SENSOR.SE_ILDS26, ME_SENSOR.SE_SGS_1X, ME_SENSOR.SE_SGS_2X, ME_SENSOR.SE_LLT29xx, ME_SENSOR.SE_IFC24xx, ME_SENSOR.SE_LLT27xx };
		private static readonly string[] s_AddressFields = { "IP_Port", "IP_SensorAddress", "IP_CardInstance", "IP_DeviceInstance", "IP_ChannelNumber", "IP_RemoteAddr" };
		private static readonly string[] s_UpdateSteps = { "Erasing flash", "Writing firmware", "Verifying firmware", "Restarting sensor" };

		private readonly ME_SENSOR m_eSensor;
		private readonly string m_DriverName;
		private Dictionary<string, string> m_Inputs = new Dictionary<string, string>();
		private Dictionary<string, string> m_Results = new Dictionary<string, string>();
		private string m_ErrText = "";
		private string m_LogFile;
		private List<Dictionary<string, string>> m_Found;
		private int m_SearchPolls;
		private Dictionary<string, string> m_Open;
		private bool m_bPrepared;
		private int m_UpdateStep = -1;

		public MEDAQLib(ME_SENSOR eSensor)
		{
			m_eSensor = eSensor;
			m_DriverName = (eSensor == ME_SENSOR.SE_TM) ? "MEBus" : eSensor.ToString().Substring(3);
		}

		public MEDAQLib(string sDriverName) : this(ParseDriverName(sDriverName))
		{
			m_DriverName = sDriverName;
		}

		private static ME_SENSOR ParseDriverName(string sDriverName)
		{
			ME_SENSOR eSensor;
			if (sDriverName == "MEBus")
			{
				return ME_SENSOR.SE_TM;
			}
			return Enum.TryParse("SE_" + sDriverName, out eSensor) ? eSensor : ME_SENSOR.SE_UNKNOWN;
		}

		/// <summary>
		/// Reads the parameter-string form: Name=Value pairs separated by spaces, text values in
		/// double quotes.
		/// </summary>
		private static Dictionary<string, string> ParseParameters(string parameters)
		{
			Dictionary<string, string> result = new Dictionary<string, string>();
			foreach (Match match in Regex.Matches(parameters ?? "", "(\\w+)=(?:\"([^\"]*)\"|(\\S*))"))
			{
				result[match.Groups[1].Value] = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
			}
			return result;
		}

		private static List<Dictionary<string, string>> ReadSensors()
		{
			string sFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sensors.txt");
			return File.ReadAllLines(sFile).Where(line => line.Trim().Length > 0 && !line.StartsWith("#")).Select(ParseParameters).ToList();
		}

		private ERR_CODE Fail(string errText)
		{
			m_ErrText = errText;
			return ERR_CODE.SNMP_ERROR;
		}

		private string Input(string name)
		{
			string value;
			return m_Inputs.TryGetValue(name, out value) ? value : null;
		}

		private bool IsSensorType(Dictionary<string, string> line)
		{
			string sType;
			return line.TryGetValue("IP_SensorType", out sType) && sType == m_eSensor.ToString();
		}

		public ERR_CODE SetParameterInt(string name, int value)
		{
			m_Inputs[name] = value.ToString();
			return ERR_CODE.SNMP_NOERROR;
		}

		public ERR_CODE SetParameterString(string name, string value)
		{
			m_Inputs[name] = value;
			return ERR_CODE.SNMP_NOERROR;
		}

		public ERR_CODE SetParameterBinary(string name, byte[] value, int size)
		{
			m_Inputs[name] = Encoding.UTF8.GetString(value, 0, size);
			return ERR_CODE.SNMP_NOERROR;
		}

		public ERR_CODE SetParameters(string parameters)
		{
			foreach (KeyValuePair<string, string> parameter in ParseParameters(parameters))
			{
				m_Inputs[parameter.Key] = parameter.Value;
			}
			return ERR_CODE.SNMP_NOERROR;
		}

		public ERR_CODE GetParameterString(string name, ref string value)
		{
			if (!m_Results.ContainsKey(name))
			{
				m_ErrText = "Parameter " + name + " not found";
				return ERR_CODE.SNMP_NOT_FOUND;
			}
			value = m_Results[name];
			return ERR_CODE.SNMP_NOERROR;
		}

		public ERR_CODE GetParameterInt(string name, ref int value)
		{
			string sValue = null;
			ERR_CODE err = GetParameterString(name, ref sValue);
			if (err == ERR_CODE.SNMP_NOERROR && !int.TryParse(sValue, out value))
			{
				return Fail("Parameter " + name + " is no integer: " + sValue);
			}
			return err;
		}

		public ERR_CODE GetParameterDouble(string name, ref double value)
		{
			string sValue = null;
			ERR_CODE err = GetParameterString(name, ref sValue);
			if (err == ERR_CODE.SNMP_NOERROR && !double.TryParse(sValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
			{
				return Fail("Parameter " + name + " is no number: " + sValue);
			}
			return err;
		}

		public ERR_CODE GetParameters(ref string parameters)
		{
			int number;
			parameters = string.Join(" ", m_Results.Select(result => result.Key + "=" + (int.TryParse(result.Value, out number) ? result.Value : "\"" + result.Value + "\"")));
			return ERR_CODE.SNMP_NOERROR;
		}

		public ERR_CODE GetError(ref string errText)
		{
			errText = m_ErrText;
			return ERR_CODE.SNMP_NOERROR;
		}

		public ERR_CODE SetIntExecSCmd(string command, string name, int value)
		{
			SetParameterInt(name, value);
			return ExecSCmd(command);
		}

		public ERR_CODE ExecSCmdGetInt(string command, string name, ref int value)
		{
			ERR_CODE err = ExecSCmd(command);
			return (err != ERR_CODE.SNMP_NOERROR) ? err : GetParameterInt(name, ref value);
		}

		public ERR_CODE ExecSCmdGetString(string command, string name, ref string value)
		{
			ERR_CODE err = ExecSCmd(command);
			return (err != ERR_CODE.SNMP_NOERROR) ? err : GetParameterString(name, ref value);
		}

		public ERR_CODE ExecSCmdGetDouble(string command, string name, ref double value)
		{
			ERR_CODE err = ExecSCmd(command);
			return (err != ERR_CODE.SNMP_NOERROR) ? err : GetParameterDouble(name, ref value);
		}

		public ERR_CODE OpenSensor()
		{
			return ExecSCmd("OpenSensor");
		}

		public ERR_CODE CloseSensor()
		{
			return ExecSCmd("CloseSensor");
		}

		public ERR_CODE Release()
		{
			return ExecSCmd("Release");
		}

		/// <summary>
		/// Runs a command; its results replace those of the last command.
		/// </summary>
		public ERR_CODE ExecSCmd(string command)
		{
			m_Results = new Dictionary<string, string>();
			if (m_eSensor == ME_SENSOR.SE_UNKNOWN)
			{
				return Fail("Unknown sensor type: " + m_DriverName);
			}

			switch (command)
			{
			case "Get_DrvSetting":
				m_Results["IA_SensorType"] = ((int)m_eSensor).ToString();
				m_Results["IA_SensorTypeName"] = m_DriverName;
				return ERR_CODE.SNMP_NOERROR;

			case "Get_SensorProperties":
				m_Results["CA_SupportedInterfaceTCPIP"] = s_TCPIPSensors.Contains(m_eSensor) ? "1" : "0";
				return ERR_CODE.SNMP_NOERROR;

			case "Start_FindSensor":
				m_Found = ReadSensors().Where(IsSensorType).ToList();
				m_SearchPolls = 0;
				return ERR_CODE.SNMP_NOERROR;

			case "Get_FindSensorProgress":
				if (m_Found == null)
				{
					return Fail("No sensor search started");
				}
				// Progress here rises by 25 per poll and reads 100 from the fourth poll on, and
				// the found list is complete from the start. The real MEDAQLib reports the state
				// of an actual search of the interfaces.
				m_SearchPolls++;
				m_Results["IA_Progress"] = Math.Min(100, m_SearchPolls * 25).ToString();
				m_Results["IA_Found"] = m_Found.Count.ToString();
				return ERR_CODE.SNMP_NOERROR;

			case "Get_FoundSensor":
				int index;
				if (m_Found == null || !int.TryParse(Input("IP_Index"), out index) || index < 0 || index >= m_Found.Count)
				{
					return Fail("No found sensor with index " + Input("IP_Index"));
				}
				m_Results = new Dictionary<string, string>(m_Found[index]);
				return ERR_CODE.SNMP_NOERROR;

			case "OpenSensor":
				m_Open = ReadSensors().FirstOrDefault(line => line.ContainsKey("IP_Interface") && line["IP_Interface"] == Input("IP_Interface")
					&& s_AddressFields.All(field => !line.ContainsKey(field) || line[field] == Input(field))
					&& (IsSensorType(line) || Input("CP_CheckMatchingSensor") == "0"));
				if (m_Open == null)
				{
					return Fail("No " + m_DriverName + " sensor at " + Input("IP_Interface") + " (" + string.Join(", ", s_AddressFields.Where(field => Input(field) != null).Select(field => field + "=" + Input(field))) + ")");
				}
				return ERR_CODE.SNMP_NOERROR;

			case "CloseSensor":
			case "Release":
				m_Found = null;
				m_Open = null;
				return ERR_CODE.SNMP_NOERROR;
			}

			if (m_Open == null)
			{
				return Fail(command + ": no sensor is open");
			}

			switch (command)
			{
			case "Get_FirmwareVersion":
				foreach (KeyValuePair<string, string> field in m_Open.Where(field => (field.Key.StartsWith("SA_") || field.Key.StartsWith("CA_")) && field.Key != "CA_Result"))
				{
					m_Results[field.Key] = field.Value;
				}
				return ERR_CODE.SNMP_NOERROR;

			case "Prepare_UpdateFirmware":
				Dictionary<string, string> firmware = new Dictionary<string, string>();
				if (Input("XP_JSONFirmware") != null)
				{
					foreach (KeyValuePair<string, object> member in new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Input("XP_JSONFirmware")).Where(member => member.Value is string))
					{
						firmware[member.Key] = (string)member.Value;
					}
				}
				else if (Input("XP_FirmwareFile") != null)
				{
					firmware = ParseParameters(Input("XP_FirmwareFile").Split('\n')[0]);
				}
				if (!firmware.ContainsKey("CA_FileName"))
				{
					return Fail("Prepare_UpdateFirmware: the firmware carries no CA_FileName");
				}
				m_Results = firmware;
				m_bPrepared = true;
				return ERR_CODE.SNMP_NOERROR;

			case "Start_UpdateFirmware":
				if (!m_bPrepared)
				{
					return Fail("Start_UpdateFirmware: no firmware prepared");
				}
				m_UpdateStep = 0;
				return ERR_CODE.SNMP_NOERROR;

			case "Get_UpdateFirmwareProgress":
				if (m_UpdateStep < 0)
				{
					return Fail("Get_UpdateFirmwareProgress: no update started");
				}
				// Each poll here advances one of four fixed steps and finishes on the fourth,
				// however little time passed. In the real library, progress follows the transfer
				// to the sensor.
				m_UpdateStep = Math.Min(m_UpdateStep + 1, s_UpdateSteps.Length);
				bool bFinished = (m_UpdateStep == s_UpdateSteps.Length);
				m_Results["CA_Progress"] = (100 * m_UpdateStep / s_UpdateSteps.Length).ToString();
				m_Results["CA_Description"] = s_UpdateSteps[m_UpdateStep - 1];
				m_Results["CA_Finished"] = bFinished ? "1" : "0";
				if (bFinished)
				{
					m_Results["CA_Result"] = m_Open.ContainsKey("CA_Result") ? m_Open["CA_Result"] : "0";
				}
				return ERR_CODE.SNMP_NOERROR;
			}

			return Fail("Unknown command: " + command);
		}

		public ERR_CODE EnableLogging(bool enableLogging, int logType, int logLevel, string logFile, bool logAppend, bool logFlush, int logSplitSize)
		{
			m_LogFile = (enableLogging && logFile.Length > 0) ? logFile : null;
			if (m_LogFile != null && !logAppend)
			{
				File.WriteAllText(m_LogFile, "");
			}
			return ERR_CODE.SNMP_NOERROR;
		}

		public ERR_CODE LogToFile(int logLevel, string function, string text)
		{
			if (m_LogFile != null)
			{
				File.AppendAllText(m_LogFile, function + ": " + text + Environment.NewLine);
			}
			return ERR_CODE.SNMP_NOERROR;
		}
	}
}
