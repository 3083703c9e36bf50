/*
 * Handles three cases by argument count. One argument reports whether the type supports Ethernet
 * update and lists the sensors a search finds. Two arguments open one sensor and print its name,
 * firmware version and log text. Three arguments go on to unpack the given firmware file and flash
 * it. All calls go through one MEDAQLib_Updater in a fixed order: Open, Get_FWVersion,
 * Sensor_Prepare_UpdateFirmware, Sensor_Start_UpdateFirmware, the progress polls, then
 * Sensor_Get_Result. Any failed call prints the updater's error text and makes the exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Threading;

namespace Update_Sensor
{
	/// <summary>
	/// Console start: searches a sensor type, shows a sensor's firmware version and updates its
	/// firmware.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 1 || args.Length > 3)
			{
				Console.WriteLine("Usage: Update_Sensor <sensor type> [<number | IP address> [<firmware file>]]");
				return 1;
			}

			MEDAQLib_Updater updater = new MEDAQLib_Updater();
			int result = Run(updater, args);
			// Close runs on every path out of Run, failures included, and the exit code is still
			// Run's.
			updater.Close();
			return result;
		}

		static int Fail(MEDAQLib_Updater updater)
		{
			Console.WriteLine("Error: " + updater.Get_Error());
			return 1;
		}

		static int Run(MEDAQLib_Updater updater, string[] args)
		{
			string sSensorName = args[0];
			List<Sensor> sensors = new List<Sensor>();
			if (args.Length == 1)
			{
				bool bSupported = updater.GetSensorUpdateProperties(sSensorName).supportsEthernetUpdate;
				Console.WriteLine(sSensorName + ": Ethernet update " + (bSupported ? "supported" : "not supported"));
				if (!updater.Find_Sensor(ref sensors, sSensorName))
				{
					return Fail(updater);
				}
				for (int i = 0; i < sensors.Count; i++)
				{
					Console.WriteLine((i + 1) + ": " + sensors[i].m_Name);
				}
				return 0;
			}

			Sensor sensor = new Sensor();
			int number;
			// A numeric second argument is a 1-based position in a new search of that type, so 2
			// selects sensors[1], and 0, or 4 with three sensors, is rejected. Any other text is
			// passed on as an address.
			if (int.TryParse(args[1], out number))
			{
				if (!updater.Find_Sensor(ref sensors, sSensorName))
				{
					return Fail(updater);
				}
				if (number < 1 || number > sensors.Count)
				{
					Console.WriteLine("No sensor number " + number + " found");
					return 1;
				}
				sensor = sensors[number - 1];
			}
			else
			{
				// A type without Ethernet update leaves no sensor chosen, which Open reports.
				updater.SetExplicitSensor(ref sensor, sSensorName, args[1]);
			}

			string version = null;
			string log = null;
			if (!updater.Open(sensor) || !updater.Get_FWVersion(ref version, ref log))
			{
				return Fail(updater);
			}
			Console.WriteLine(sensor.m_Name);
			Console.WriteLine(version);
			Console.WriteLine(log);
			if (args.Length == 2)
			{
				return 0;
			}

			NameValueCollection settings = ConfigurationManager.AppSettings;
			MECompress compress = new MECompress(Convert.FromBase64String(settings["FirmwarePassword"]), Convert.FromBase64String(settings["FirmwareKey"]), Convert.FromBase64String(settings["FirmwareHMACKey"]));
			byte[] fileData = File.ReadAllBytes(args[2]);
			byte[] firmwareData = compress.UnCompress(fileData, true);
			// An empty result from the new-format attempt is taken to mean the old format, so the
			// file is unpacked again that way, and the flag goes on to
			// Sensor_Prepare_UpdateFirmware.
			bool isNewFirmwareFileFormat = (firmwareData.Length > 0);
			if (!isNewFirmwareFileFormat)
			{
				firmwareData = compress.UnCompress(fileData, false);
			}

			if (!updater.Sensor_Prepare_UpdateFirmware(firmwareData, ref version, ref log, isNewFirmwareFileFormat))
			{
				return Fail(updater);
			}
			Console.WriteLine(version);
			Console.WriteLine(log);
			if (!updater.Sensor_Start_UpdateFirmware())
			{
				return Fail(updater);
			}

			// Starting below any real percentage makes a first poll that reports 0 print. After
			// that a line appears only when the percent or the description changes.
			double progress = -1;
			string description = "";
			int finished = 0;
			while (finished == 0)
			{
				Thread.Sleep(100);
				double lastProgress = progress;
				string lastDescription = description;
				if (!updater.Sensor_GetProgress(ref progress, ref description, ref finished))
				{
					return Fail(updater);
				}
				if (progress != lastProgress || description != lastDescription)
				{
					Console.WriteLine(progress + "% " + description);
				}
			}

			bool bSuccess = false;
			if (!updater.Sensor_Get_Result(ref bSuccess))
			{
				return Fail(updater);
			}
			Console.WriteLine(bSuccess ? "Update succeeded" : "Update failed");
			return bSuccess ? 0 : 1;
		}
	}
}
