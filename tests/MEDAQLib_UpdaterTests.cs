/*
 * Drives MEDAQLib_Updater through find, open, firmware version, prepare, start, progress and
 * result, and compares the names and version texts it builds with fixed strings. The helpers chain
 * together. Find fails the test with the updater's own error text. OpenFound opens the first
 * sensor of a search. Prepare opens one and passes UTF-8 firmware text to
 * Sensor_Prepare_UpdateFirmware. The expected names, versions and results follow the lines of
 * sensors.txt, so changing that file changes what these tests expect.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Update_Sensor;
using Xunit;

// The logging test sets a registry key that every updater reads.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Update_Sensor.Tests
{
	/// <summary>
	/// The updater's jobs as the program drives them, against the stand-in's shipped sensors.txt.
	/// </summary>
	public class MEDAQLib_UpdaterTests
	{
		private static List<Sensor> Find(MEDAQLib_Updater updater, string sSensorName)
		{
			List<Sensor> sensors = new List<Sensor>();
			Assert.True(updater.Find_Sensor(ref sensors, sSensorName), updater.Get_Error());
			return sensors;
		}

		private static string[] FindNames(string sSensorName)
		{
			return Find(new MEDAQLib_Updater(), sSensorName).Select(sensor => sensor.m_Name).ToArray();
		}

		private static MEDAQLib_Updater OpenFound(string sSensorName)
		{
			MEDAQLib_Updater updater = new MEDAQLib_Updater();
			// Takes the first sensor found, so the type must have at least one line in
			// sensors.txt; an empty list throws here.
			Assert.True(updater.Open(Find(updater, sSensorName)[0]), updater.Get_Error());
			return updater;
		}

		private static MEDAQLib_Updater Prepare(string sSensorName, string firmware, bool isNewFirmwareFileFormat, out string version, out string log)
		{
			MEDAQLib_Updater updater = OpenFound(sSensorName);
			// Firmware is given as text: JSON when isNewFirmwareFileFormat is true, otherwise a
			// first line of Name=Value pairs.
			byte[] firmwareData = Encoding.UTF8.GetBytes(firmware);
			version = null;
			log = null;
			Assert.True(updater.Sensor_Prepare_UpdateFirmware(firmwareData, ref version, ref log, isNewFirmwareFileFormat), updater.Get_Error());
			return updater;
		}

		[Fact]
		public void FindSensorNamesEachSensorByTypeInterfaceAndSerialNumber()
		{
			Assert.Equal(new[] { "ILDS26-10 @ TCP/IP (127.0.0.1) (S/N 1001)" }, FindNames("ILDS26"));
			Assert.Equal(new[] { "SGS2401 @ IF2008_ETH (127.0.0.2 #2) (S/N 3001)" }, FindNames("SGS_2X"));
			Assert.Equal(new[] { "ILD1420 @ WinUSB (1)" }, FindNames("ILD1420"));
		}

		[Fact]
		public void FindSensorFiltersTheMEBusFamiliesByControllerName()
		{
			Assert.Equal(new[] { "FI-SF15 @ RS232 (COM1) Addr: 1 (S/N 2101)" }, FindNames("thermoMETER CT"));
			Assert.Equal(new[] { "MSC7401 @ RS232 (COM3) Addr: 125" }, FindNames("MSC7xxx + DTD"));
			Assert.Equal(new[] { "DT3001-U-SA @ IF2004 (0#1)" }, FindNames("DT3001"));
		}

		[Fact]
		public void FindSensorFailsForAnUnknownSensorName()
		{
			MEDAQLib_Updater updater = new MEDAQLib_Updater();
			List<Sensor> sensors = new List<Sensor>();
			Assert.False(updater.Find_Sensor(ref sensors, "ILD9999"));
			Assert.Contains("ILD9999", updater.Get_Error());
		}

		[Fact]
		public void ExplicitIPAddressOpensOnlyATypeWithEthernetUpdate()
		{
			MEDAQLib_Updater updater = new MEDAQLib_Updater();
			Assert.True(updater.GetSensorUpdateProperties("ILDS26").supportsEthernetUpdate);
			Assert.False(updater.GetSensorUpdateProperties("ILD1420").supportsEthernetUpdate);

			Sensor sensor = new Sensor();
			Assert.True(updater.SetExplicitSensor(ref sensor, "ILDS26", "127.0.0.1"));
			Assert.Equal("ILDS26 @ TCP/IP (127.0.0.1 #-1)", sensor.m_Name);
			Assert.True(updater.Open(sensor), updater.Get_Error());

			Sensor other = new Sensor();
			Assert.False(updater.SetExplicitSensor(ref other, "ILD1420", "127.0.0.1"));
			Assert.False(updater.Open(other));
			Assert.Equal("No valid sensor chosen!", updater.Get_Error());
		}

		[Fact]
		public void FirmwareVersionIsShownAsDescriptionVersionFieldsOrBootloader()
		{
			string version = null;
			string log = null;
			// OptoNCDT1420 is opened with the ILD1420_DX driver.
			Assert.True(OpenFound("OptoNCDT1420").Get_FWVersion(ref version, ref log));
			Assert.Equal("Firmware version: 1.4.2", version);
			Assert.Equal("V1.4.2", log);

			Assert.True(OpenFound("ILDS26").Get_FWVersion(ref version, ref log));
			// Only the start of the ILDS26 version text is checked. It uses tab-aligned labels and
			// CRLF line ends.
			Assert.Equal("FW: 20; SW: 85; WP: 19", log);
			Assert.StartsWith("Article number:  \t4120001\r\nSerial number:   \t1001\r\nSoftware version:\t085\r\n", version);

			Assert.True(OpenFound("LLT29xx").Get_FWVersion(ref version, ref log));
			// For LLT29xx the log marks the software part as bootloader, and the version text
			// begins with the bootloader line.
			Assert.Equal("FW: 2.1.0; SW: 1.0 (Bootloader)", log);
			Assert.StartsWith("Bootloader version:\t2.1.0\r\n", version);
		}

		[Fact]
		public void PrepareBuildsTheVersionFromTheFirmwareFields()
		{
			string version;
			string log;
			// From ILDS26_021-086-020.bin the three dash-separated numbers become FPGA 21,
			// software 86 and webpage 20, losing their leading zeros. The CRLF-separated article
			// numbers are joined with a comma and a space.
			Prepare("ILDS26", "{\"CA_FileName\":\"ILDS26_021-086-020.bin\",\"CA_Date\":\"2026-12-01\",\"CA_ArticleNumber\":\"4120001\\r\\n4120002\"}", true, out version, out log);
			Assert.Equal("Date of creation:\t2026-12-01\r\nArticle number:\t4120001, 4120002\r\nFPGA version:\t21\r\nSoftware version:\t86\r\nWebpage version:\t20", version);
			Assert.Equal("FW: 21; SW: 86; WP: 20", log);

			// The -FW021-SW086-Web020 name form keeps the digits as written, 021, and CA_Option
			// adds an Option line. Bytes after the first newline are the image and add no fields.
			Prepare("ILDS26", "CA_FileName=\"ILDS26_V1.2-FW021-SW086-Web020.bin\" CA_Date=\"2026-12-01\" CA_Option=\"001\"\n\u0001\u0002", false, out version, out log);
			Assert.Equal("Date of creation:\t2026-12-01\r\nOption:\t\t001\r\nFPGA version:\t021\r\nSoftware version:\t086\r\nWebpage version:\t020", version);
			Assert.Equal("FW: 021; SW: 086; WP: 020", log);

			// An empty CA_Date leaves out the date line, and for SGS_2X the first number is
			// labelled Firmware instead of FPGA version.
			Prepare("SGS_2X", "CA_FileName=\"SGS2X_V1.2-FW021-SW086-Web020.bin\" CA_Date=\"\"", false, out version, out log);
			Assert.Equal("Firmware version:\t021\r\nSoftware version:\t086\r\nWebpage version:\t020", version);

			// For LLT27xx the dash-separated parts of the file name form the log 2.2018.1.0.2, and
			// the version text holds only the date.
			Prepare("LLT27xx", "CA_FileName=\"LLT27xx_2-2018-1-0-2.bin\" CA_Date=\"2026-12-01\"", false, out version, out log);
			Assert.Equal("Date of creation:\t2026-12-01", version);
			Assert.Equal("2.2018.1.0.2", log);

			Prepare("ILDS26", "CA_FileName=\"ILDS26_V1.5.bin\" CA_Date=\"2026-12-01\"", false, out version, out log);
			Assert.Equal("V1.5", log);

			// When CA_VersionDescription and CA_ShortVersion are present, they become the version
			// and the log as given.
			Prepare("ILDS26", "{\"CA_FileName\":\"ILDS26_V1.5.bin\",\"CA_VersionDescription\":\"Version 1.5\",\"CA_ShortVersion\":\"V1.5\"}", true, out version, out log);
			Assert.Equal("Version 1.5", version);
			Assert.Equal("V1.5", log);
		}

		[Fact]
		public void UpdateRunsToTheSensorsResult()
		{
			foreach (string sSensorName in new[] { "ILDS26", "LLT27xx" })
			{
				string version;
				string log;
				MEDAQLib_Updater updater = Prepare(sSensorName, "{\"CA_FileName\":\"X_021-086-020.bin\",\"CA_Date\":\"2026-12-01\"}", true, out version, out log);
				Assert.True(updater.Sensor_Start_UpdateFirmware(), updater.Get_Error());

				double progress = 0;
				string description = "";
				int finished = 0;
				// Polling stops after 100 rounds, so a progress that never finishes fails the test
				// instead of hanging. The MEDAQLib shown finishes on its fourth poll, at 100
				// percent.
				for (int i = 0; i < 100 && finished == 0; i++)
				{
					Assert.True(updater.Sensor_GetProgress(ref progress, ref description, ref finished), updater.Get_Error());
					Assert.NotEqual("", description);
				}
				Assert.Equal(1, finished);
				Assert.Equal(100, progress);

				bool bSuccess = false;
				Assert.True(updater.Sensor_Get_Result(ref bSuccess));
				// The success flag comes from the opened sensor's CA_Result at the final poll. The
				// expected outcome therefore follows each type's line in sensors.txt: success for
				// ILDS26 only.
				Assert.Equal(sSensorName == "ILDS26", bSuccess);
				Assert.True(updater.Close());
			}
		}

		[Fact]
		public void LoggingFromTheRegistryWritesSearchAndUpdateLogs()
		{
			// A new random folder keeps older log files out of the check; the finally block
			// removes it.
			string sDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(sDirectory);
			const string sKey = "Software\\ExampleVendor\\Update_Sensor\\Logging";
			try
			{
				using (RegistryKey logKey = Registry.CurrentUser.CreateSubKey(sKey))
				{
					logKey.SetValue("EnableLogging", 1);
					// Only the update log path is set. The search log is expected beside it with
					// the name derived from it, so UpdateSensor_T.log gives SearchSensor_T.log.
					logKey.SetValue("LogFile", Path.Combine(sDirectory, "UpdateSensor_T.log"));
				}

				// The updater is created after the key is written, so the search and the open are
				// both logged.
				OpenFound("ILDS26").Close();

				Assert.Contains("Find_Sensor: Calling Start_FindSensor", File.ReadAllText(Path.Combine(sDirectory, "SearchSensor_T.log")));
				Assert.Contains("Open: Calling OpenSensor", File.ReadAllText(Path.Combine(sDirectory, "UpdateSensor_T.log")));
			}
			finally
			{
				// Passing false means a key that is already gone raises no error, so the folder is
				// still removed.
				Registry.CurrentUser.DeleteSubKeyTree(sKey, false);
				Directory.Delete(sDirectory, true);
			}
		}
	}
}
