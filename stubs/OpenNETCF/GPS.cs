// Stand-in for OpenNETCF.IO.Serial.GPS (the Smart Device Framework's serial GPS reader): the serial port
// is a file of NMEA sentences, <device root>/Ports/<port name without ':'> (DeviceRoot.cs). Start reads up
// to the first fix, then the rest of the file one sentence a second, as a 1 Hz receiver sends them;
// $GPGGA and $GPRMC sentences with a valid fix (and a right checksum where one is given) set Pos.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace OpenNETCF.IO.Serial
{
	public enum BaudRates
	{
		CBR_110 = 110, CBR_300 = 300, CBR_600 = 600, CBR_1200 = 1200, CBR_2400 = 2400, CBR_4800 = 4800,
		CBR_9600 = 9600, CBR_14400 = 14400, CBR_19200 = 19200, CBR_38400 = 38400, CBR_56000 = 56000,
		CBR_57600 = 57600, CBR_115200 = 115200
	}
}

namespace OpenNETCF.IO.Serial.GPS
{
	public enum States
	{
		Stopped,
		Running
	}

	public class Position
	{
		private double latitude;
		private double longitude;

		internal Position(double latitude, double longitude)
		{
			this.latitude = latitude;
			this.longitude = longitude;
		}

		public double Latitude_Decimal
		{
			get { return latitude; }
		}

		public double Longitude_Decimal
		{
			get { return longitude; }
		}
	}

	public class GPS
	{
		private const int SENTENCE_MS = 1000;
		private StreamReader port;
		private Thread reader;
		private volatile States state = States.Stopped;
		private volatile Position pos = new Position(0, 0);

		public BaudRates BaudRate;
		public string ComPort;

		public States State
		{
			get { return state; }
		}

		public Position Pos
		{
			get { return pos; }
		}

		public static string PortFile(string comPort)
		{
			string root = DeviceRoot.Path;
			return Path.Combine(Path.Combine(root == null ? "." : root, "Ports"), comPort.TrimEnd(':'));
		}

		public void Start()
		{
			port = new StreamReader(PortFile(ComPort));
			state = States.Running;
			string line;
			while ((line = port.ReadLine()) != null && !Parse(line))
			{
			}
			reader = new Thread(ReadRest);
			reader.IsBackground = true;
			reader.Start();
		}

		public void Stop()
		{
			state = States.Stopped;
		}

		private void ReadRest()
		{
			try
			{
				string line;
				while (state == States.Running && (line = port.ReadLine()) != null)
				{
					Thread.Sleep(SENTENCE_MS);
					Parse(line);
				}
			}
			finally
			{
				port.Close();
			}
		}

		/// <summary>Takes one NMEA sentence; true when it gave a fix.</summary>
		private bool Parse(string line)
		{
			line = line.Trim();
			if (!line.StartsWith("$"))
				return false;
			int star = line.IndexOf('*');
			string body = star < 0 ? line.Substring(1) : line.Substring(1, star - 1);
			if (star >= 0)
			{
				int sum = 0;
				foreach (char c in body)
					sum ^= c;
				int given;
				if (!int.TryParse(line.Substring(star + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out given) || given != sum)
					return false;
			}
			string[] f = body.Split(',');
			int latAt;
			if (f[0] == "GPGGA" && f.Length > 6 && f[6] != "" && f[6] != "0")
				latAt = 2;
			else if (f[0] == "GPRMC" && f.Length > 6 && f[2] == "A")
				latAt = 3;
			else
				return false;
			double lat = Degrees(f[latAt], 2), lon = Degrees(f[latAt + 2], 3);
			if (double.IsNaN(lat) || double.IsNaN(lon))
				return false;
			pos = new Position(f[latAt + 1] == "S" ? -lat : lat, f[latAt + 3] == "W" ? -lon : lon);
			return true;
		}

		// ddmm.mmmm (or dddmm.mmmm) to decimal degrees
		private static double Degrees(string value, int degreeDigits)
		{
			double v;
			if (value.Length <= degreeDigits || !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
				return double.NaN;
			double degrees = Math.Floor(v / 100);
			return degrees + (v - degrees * 100) / 60;
		}
	}
}
