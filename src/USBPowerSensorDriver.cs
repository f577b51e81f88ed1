using System;
using System.IO.Ports;
using System.Collections;
using System.Globalization;
using System.Management;
using System.Threading;


namespace USBPowerSensorLibrary 
{


	
	// Manages driver functions for the Power Sensor (Base Unit)
	public class USBPowerSensorDriver
	{

	
		#region Public Types


		public delegate void UpdateSensorListDelegate(string modelNo, string serialNo, string comPort); //<--Delegate Declaration corresponding to a method


		#endregion


		//The update sensor list events that will update the GUI
		public event UpdateSensorListDelegate UpdateSensorListEvent;


		//Object and list used to lock the sensor list

		private object sensorListLocker = new object();
		
		private ArrayList detectedList = new ArrayList();

		//Watcher class to monitor the WMI event queue for serial ports
		// that become available.
		   private ManagementEventWatcher watcher;

		// Used for accessing the serial communications interface.
		private SerialPort serialPortControl = new SerialPort();

		// Sensor VIDs and PIDs: CY7C63000 (MA24108A) at index 0, MA24106A at index 1.
		private static string[] SENSOR_VID;
		/// <summary>
		/// These arrays are static and shared by every instance, so the finalizer leaves them be.
		/// </summary>
		private static string[] SENSOR_PID;

		// Used to store the Serial Number of the power sensor.
		private string serialNumber = "";

		// Used to store the Model Number of the power sensor.
		private string modelNumber = "";



		/// <summary>
		/// Constructor for Power Sensor Driver class. Configure the Model Number of the power sensor, USB VID/ PID.
		/// </summary>
		public USBPowerSensorDriver()
		{

			// One VID and one PID for each of the two sensor types.
			SENSOR_PID = new string[2];
            SENSOR_VID = new string[2];

			// CY7C63000 (MA24108A) Sensor VID and PID
            SENSOR_VID[0] = "VID_0B5B"; 

			// MA24106A Sensor VID and PID
            SENSOR_VID[1] = "VID_3923"; 

			// CY7C63000 (MA24108A) Sensor VID and PID (continued)
            SENSOR_PID[0] = "PID_FFC9"; 

			// MA24106A Sensor VID and PID (continued)
            SENSOR_PID[1] = "PID_FFC0";

			//MA24106A Default Model type

			modelNumber = "MA24106A";

		}


		/// <summary>
		/// Class destructor
		/// </summary>
		~USBPowerSensorDriver()
		{

			//Clean up
			sensorListLocker = null;

			if(detectedList != null)
			{
				detectedList.Clear();
				detectedList = null;
			}

		}


		/// <summary>
		/// Gets/sets the Model Number adopted/ provided by the operator of the power sensor Library.
		/// </summary>
		/// <value>The model number.</value>
		public string USBPS_ModelNumber
		{

			get { return (this.modelNumber); }
			set { this.modelNumber = value; }

		}  //End Property USBPS_ModelNumber for C#

		
		/// <summary>
		/// Gets/sets the Serial Number fetched from the power sensor.
		/// </summary>
		/// <value>The serial number.</value>
		public string USBPS_SerialNumber
		{

			get { return (this.serialNumber); }
			set { this.serialNumber = value; }

		}  //End Property USBPS_SerialNumber for C#



		/// <summary>
		/// Gets the Minimum Frequency in MHz supported by the Power Sensor.
		/// </summary>
		public double USBPS_MinFrequency_MHz
		{

			get 
			{ 
			
				// Unknown model names fall back to a 10 MHz minimum. Only MA24106A and NI USB-5680
				// use 50 MHz.
				if( (this.modelNumber == "MA24106A") || (this.modelNumber == "NI USB-5680"))
					return(50);
				else if(this.modelNumber == "MA24108A")
					return(10);
				else if(this.modelNumber == "MA24126A")
					return(10);
				else 
					return(10);
			}

		}  //End Property USBPS_MinFrequency_MHz for C#



		/// <summary>
		/// Gets the Maximum Frequency in MHz supported by the Power Sensor.
		/// </summary>
		public double USBPS_MaxFrequency_MHz 
		{

			get 
			{ 
				
				// Only MA24126A reaches 26000 MHz. Every other model, including unknown ones, is
				// limited to 6000 MHz.
				if(this.modelNumber == "MA24106A")
					return(6000);
				else if(this.modelNumber == "MA24108A")
					return(6000);
				else if(this.modelNumber == "MA24126A")
					return(26000);
                 else
                    return (6000);
			}

		}  //End Property USBPS_MaxFrequency_MHz for C#



		/// <summary>
		/// Connects to the Power Sensor specified in the parameter.
		/// </summary>
		/// <param name="comPortNumber"></param>
		/// <returns>
		/// <b>Returns</b> True on successful connect to seial port, false on ne or when failed.
		/// </returns>
		public bool USBPS_Connect(string comPortNumber)
		{

			try
			{

				// Setting PortName while the port is already open throws, so a second connect
				// without a disconnect returns false.
				serialPortControl.PortName = comPortNumber;
				//Open serial communications port
				serialPortControl.Open();

				return(true);

			}
			catch
			{

				return(false);

			}

		}   //End function USBPS_Connect for C#


		/// <summary>
		/// Disconnects from the Power Sensor (Serial Port).
		/// </summary>
		/// <returns>
		/// <b>Returns</b> True on successful disconnect from serial port, false when failed.
		/// </returns>
		public bool USBPS_Disconnect()
		{

			try
			{

				//Close serial comms port
				serialPortControl.Close();
			
				return(true);

			}
			catch
			{

				return(false);

			}

		}   //End function USBPS_Disconnect for C#



		/// <summary>
		/// Enables monitoring windows communications ports for newly created serial ports.
		/// </summary>
		public void USBPS_EnableSensorAutoDetection()
		{

			// The watcher is created once and reused, with OnNewPortsArrived attached to its
			// EventArrived event.
			if(watcher == null) 
			{

				watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_SerialPort'"));
				watcher.EventArrived += new EventArrivedEventHandler(OnNewPortsArrived);

			}

			watcher.Start();

		}   //End function USBPS_EnableSensorAutoDetection for C#




		/// <summary>
		/// Disables monitoring windows communications ports for newly created serial ports.
		/// </summary>
		public void USBPS_DisableSensorAutoDetection()
		{

			// The watcher is still null if auto-detection was never enabled; there is then nothing to stop.
			watcher?.Stop();

		}   //End function USBPS_DisableSensorAutoDetection for C#



		/// <summary>
		/// Refresh Power Sensor list by simulating a detection event.
		/// </summary>
		public void RefreshSensorList()
		{

			// The null event args are never read by the handler, so a manual refresh behaves the
			// same as a real detection event.
			OnNewPortsArrived(this, null);

		}  //End function RefreshSensorList


		/// <summary>
		/// Searches for serial ports with the sensor VID and reports the power sensors found on them.
		/// </summary>
		private void OnNewPortsArrived(object sender, EventArrivedEventArgs e)
		{

			try
			{

				ArrayList newPortList;

				// The watcher is stopped while ports are probed so that creation events raised
				// during the probe do not start a second scan. If anything below throws, the catch
				// skips the Start call and auto-detection stays off. Before auto-detection is
				// enabled there is no watcher, and a refresh only searches.
				watcher?.Stop();

				// This short pause gives a newly created port time to settle before WMI is
				// queried.
				Thread.Sleep(100);

				// Contains all Serial Ports within the system that utilize the correct Sensor VID 
				newPortList = FindSensors();

				// Find Ports that are accessible
				FindAvailablePorts(newPortList);

				
				newPortList.Clear();
				newPortList = null;

				watcher?.Start();

			}
			catch
			{

				// do nothing

			}

		}   //End function OnNewPortsArrived for C#



		/// <summary>
		/// Queries each port of the list that has not been detected before for a power sensor
		/// and reports the model and serial number of each sensor found.
		/// </summary>
		/// <param name="portList"></param>
		private void FindAvailablePorts(ArrayList portList)
		{

			SerialPort serialComms = new SerialPort();
			// A port that never replies to IDN? times out instead of blocking the scan.
			serialComms.ReadTimeout = 1000;
			string idnReply;
			string[] splitReply;

			// Workaround for problem where first enumerating of new port causes a access

			Thread.Sleep(10);

			ArrayList newPorts = new ArrayList();

			//Skip any sensors that have been previously detected
			foreach (string portNumber in portList)
			{

				// Ports already reported are skipped, so each port raises the list event only
				// once. Nothing ever removes entries, so a port that is unplugged and plugged back
				// in is not reported again.
				if (!detectedList.Contains(portNumber))
				{

					newPorts.Add(portNumber);

				}

			}


			// Loop through the list of serial port that were discovered to have the correct VID
			// and find the one that has our power meter on it
			foreach (string portNumber in newPorts)
			{

		
				try
				{

					// One SerialPort object is reused for every port. If a probe fails after Open,
					// the catch closes the port so that the next port can be probed.
					serialComms.PortName = portNumber;
					// Try to open the recently detected port
					serialComms.Open();	
					// This waits after opening so the sensor is ready before the first command.
					Thread.Sleep(500);

					// Send START and discard any pending reply.
					serialComms.WriteLine("START");
					Thread.Sleep(100);
					// START is sent twice and each reply is discarded, so that the ReadLine after
					// IDN? reads only the identification line.
					serialComms.DiscardInBuffer();

					// Send START again and discard any pending reply.
					serialComms.WriteLine("START");
					Thread.Sleep(100);
					serialComms.DiscardInBuffer();

					// Now, Ask power Sensor for its details.

					serialComms.WriteLine("IDN?");	
					Thread.Sleep(200);


					// Read the IDN reply of the sensor

					idnReply = serialComms.ReadLine();

					// The IDN reply is expected to be comma separated, with the model at index 1
					// and the serial number at index 2. A shorter reply throws, and the port is
					// then not recorded as detected.
					splitReply = idnReply.Split(new char[] { ',' });

					serialComms.WriteLine("STOP");
					Thread.Sleep(100);
					// close the port
					serialComms.Close();

					// Update Sensor List with Detected Sensor(s) information.
					UpdateSensorListEvent.Invoke(splitReply[1], splitReply[2], portNumber);
					// A port is marked detected only after the event is raised. If the event has
					// no subscribers, Invoke throws and the port is not recorded, so it will be
					// probed again on the next scan.
					detectedList.Add(portNumber);


				}
				catch (Exception)
				{
					// Close the port so the next pass can set PortName.
					serialComms.Close();
				}

			}

			newPorts.Clear();
			newPorts = null;

		}   //End function FindAvailablePorts



		/// <summary>
		/// Find all serial ports that have power meters attached
		/// </summary>
		/// <returns></returns>
		private static ArrayList FindSensors()
		{

			// Create a new enumerator collection to hold serial ports information. 
			ArrayList foundSensors = new ArrayList();
			ManagementClass comPortClass;
			ManagementObjectCollection comPortInstances;
			EnumerationOptions enuOptions;

			try
			{
				
				enuOptions = new EnumerationOptions();

				enuOptions.ReturnImmediately = false;
				enuOptions.Rewindable = true;

				// These options are never passed to GetInstances, so the 10 second timeout does
				// not apply to the query.
				enuOptions.Timeout = new TimeSpan(0,0,10);
				enuOptions.EnumerateDeep = true;

				// WMI class that contains windows serial port specification
				 comPortClass = new ManagementClass("Win32_SerialPort");

				// Create a new instance class
				comPortInstances = comPortClass.GetInstances();

				// Loop through all serial port classes and look for the
				// Sensor VID- CY7C63000 (MA24108A), or
				// Sensor VID- MA24106A

				string pnpDeviceID;

				foreach (ManagementObject comPort in comPortInstances)
				{

                    // A port whose PNPDeviceID is null gives an empty string and is skipped.
                    pnpDeviceID = Convert.ToString(comPort["PNPDeviceID"]);

					// The match must be at a position above zero, so a PNPDeviceID that starts
					// with the VID text is not counted. Only the VID is checked here; the PID
					// strings are not used.
					if (pnpDeviceID.IndexOf(SENSOR_VID[0]) > 0)
					{
						foundSensors.Add(comPort["DeviceID"].ToString());
					}
					else if (pnpDeviceID.IndexOf(SENSOR_VID[1]) > 0)
					{
						foundSensors.Add(comPort["DeviceID"].ToString());
					}

				}    //End foreach comPort


				comPortClass = null;
				comPortInstances = null;
				enuOptions = null;
				System.GC.Collect();

			}
			catch(Exception)
			{

				comPortClass = null;
				comPortInstances = null;
				enuOptions = null;
				System.GC.Collect();

			}

			return(foundSensors);

		}   //End function FindSensors


		#region Method USBPS_SendStart


		/// <summary>
		/// Puts the Power Sensor in serial based communications mode, needed prior to sending
		/// Remote programming commands.
		/// </summary>
		/// <returns>
		/// <b>Returns</b> Sensor specific return strings, ASCII formatted.
		/// </returns>
		public string USBPS_SendStart()
		{
			
			serialPortControl.WriteLine("START");

			Thread.Sleep(50);

				

			// These models send no reply to START, so reading here would block. A fixed marker
			// string is returned instead.
			if((this.modelNumber == "MA24106A")|| (this.modelNumber == "NI USB-5680"))
				return("NOREPLY_OK");
			else
				return (serialPortControl.ReadLine());

		}  //End function USBPS_SendStart


		/// <summary>
		/// Puts the Power Sensor in serial based communications mode, needed prior to sending
		/// Remote programming commands.
		/// </summary>
		/// <param name="waitForReply"></param>
		/// <returns>
		/// <b>Sensor specific</b> return reply, for reference only.
		/// </returns>
		/// <remarks>
		/// The MA24106A and NI USB-5680 sensors send no reply to the Start Command.
		/// </remarks>
		public string USBPS_SendStart(bool waitForReply)
		{
			
			serialPortControl.WriteLine("START");

			Thread.Sleep(50);

			// These models send no reply to START, so reading here would block. A fixed marker
			// string is returned instead.
			if((this.modelNumber == "MA24106A")|| (this.modelNumber == "NI USB-5680"))
				return("NOREPLY_OK");
			else
				return(serialPortControl.ReadLine());

		}   //End method USBPS_SendStart



		#endregion



		/// <summary>
		/// Get the power reading.
		/// </summary>
		/// <returns>
		/// <b>Returns</b> String corresponding to the power reading.
		/// </returns>
		public string USBPS_GetPower()
		{

			
			// Read the power and display it for the user
			serialPortControl.WriteLine("PWR?");
			Thread.Sleep(70);

			return(serialPortControl.ReadLine());

		}   //End method USBPS_GetPower


		/// <summary>
		/// Puts the Power Sensor in local mode, i.e. no longer in remote programming mode.
		/// </summary>
		/// <returns>
		/// <b>Sensor specific</b> return reply, for reference only.
		/// </returns>
		public string USBPS_SendStop()
		{
			
			serialPortControl.WriteLine("STOP");
			Thread.Sleep(50);

			return(serialPortControl.ReadLine());
	
		}   //End method USBPS_SendStop


		#region Method USBPS_RequestIDN


		/// <summary>
		/// Retrieves Sensor type, serial number and firmware revision information.
		/// Needed for initial setup of Power Sensor for operation.
		/// </summary>
		/// <returns>
		/// <b>Returns</b> Serial Number and additional information of the power sensor.
		/// </returns>
		public string USBPS_RequestIDN()
		{

	
			serialPortControl.WriteLine("IDN?");
			Thread.Sleep(50);
			return(serialPortControl.ReadLine());

		}   //End method USBPS_RequestIDN


		/// <summary>
		/// Reads the sensor temperature
		/// </summary>
		/// <returns>
		/// <b>Returns</b> String corresponding to the sensor tempr in Deg C.
		/// </returns>
		public string USBPS_GetTemperature()
		{
			
			serialPortControl.WriteLine("TMP?");

			Thread.Sleep(50);

			return(serialPortControl.ReadLine());

		}   //End method USBPS_GetTemperature


		#endregion

		#region Method USBPS_ZeroSensor


		/// <summary>
		/// Performs the sensor Zero Calibration operation per user request. Zero is an important
		/// reference for all power sensor calibrations and measurements.
		/// </summary>
		/// <returns>
		/// <b>Sensor specific</b> return reply, for reference only.
		/// </returns>
		public string USBPS_ZeroSensor()
		{

			serialPortControl.WriteLine("ZERO");

			//Perform padding to get the power sensor calib. operation completed.
			Thread.Sleep(20000);

			return(serialPortControl.ReadLine());

		}   //End method USBPS_ZeroSensor


		#endregion

		#region Method USBPS_SetFrequency


		/// <summary>
		/// Sets the sensor frequency by allowing the user to program the sensor to 
		/// to the closest nearest range, to perform accurate power measurements based
		/// on the frequency offsets that will be provided to the sensor.
		/// </summary>
		/// <param name="freqGhz"></param>
		/// <returns>
		/// <b>Sensor specific</b> return reply, for reference only.
		/// </returns>
		public string USBPS_SetFrequency(double freqGhz)
		{
			// The invariant culture writes the decimal point the sensor reads, e.g. "FREQ 2.4".
			serialPortControl.WriteLine("FREQ " + freqGhz.ToString(CultureInfo.InvariantCulture));
			Thread.Sleep(50);

			return(serialPortControl.ReadLine());

		}   //End method USBPS_SetFrequency


		#endregion

		#region Method USBPS_GetFrequency


		/// <summary>
		/// Retreives the Frequency range programmed earlier in the sensor.
		/// </summary>
		/// <returns>
		/// <b>Sensor specific</b> return reply, for reference only.
		/// </returns>
		public string USBPS_GetFrequency()
		{
			serialPortControl.WriteLine("FREQ?");
			Thread.Sleep(50);

			return(serialPortControl.ReadLine());

		}   //End method USBPS_GetFrequency


		#endregion

		#region Method USBPS_GetAvgdPower


		/// <summary>
		/// Fetches average power from ta Power Sensor based on the integer parameter for # averages.
		/// </summary>
		/// <param name="numAvgs"></param>
		/// <returns></returns>
		public string USBPS_GetAvgdPower(uint numAvgs)
		{
			string svdReply;
			double accMWs = 0.0, dBmAvg = 0.0;
			// The count must be between 1 and 256. Zero would divide by zero below, so
			// out-of-range counts return a text message instead of a number.
			if((numAvgs < 1) || (numAvgs > 256))
				return("Averages out of Range.");

			for(uint i = 0; i < numAvgs; i++)
			{

				// Read the power and display it for the user
				serialPortControl.WriteLine("PWR?");
				Thread.Sleep(70);
				// A reply that is not a plain number makes Double.Parse throw, and that exception
				// is not caught in this method. The sensor writes a decimal point in any culture.
				svdReply = serialPortControl.ReadLine();
				// Each reading is in dBm and is turned into milliwatts before averaging, because
				// dB values do not average linearly. For example, -10 dBm and -20 dBm become 0.1
				// mW and 0.01 mW.
				accMWs  += Math.Pow(10,(Double.Parse(svdReply, CultureInfo.InvariantCulture)/10));
			}

			 accMWs /= numAvgs;

			 // This converts the mean milliwatts back to dBm. With the example above, the mean is
			 // 0.055 mW, which gives about -12.6 dBm, not the -15 dBm that averaging the dB values
			 // would give.
			 dBmAvg = 10*Math.Log10(accMWs);

			return(dBmAvg.ToString());

		}  //End method USBPS_GetAvgdPower

		#endregion 




	}  //End public class USBPowerSensorDriver for C#
}  //End Namespace USBPowerSensorLibrary for C#
