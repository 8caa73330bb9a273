// Stand-in for the instrument session class Sicl of the host's utility library (AgtAppUtilClass); instead of a SICL
// bus it talks to the simulated instrument of its device (stubs/Instruments/SimulatedInstrument.cs).
using System;
using System.Globalization;
using System.IO;
using System.Text;
using HostStubs.Instruments;

namespace AgtAppUtilClass
{
	/// <summary>Session to one instrument, named by its device name ("scope", "pulsegen").</summary>
	public class Sicl
	{
		/// <summary>Called by RunCmdFile when the command file cannot be run.</summary>
		public delegate void ErrorCallback(int code, string message);

		/// <summary>Instrument I/O failure, e.g. a time-out on a query the instrument does not answer.</summary>
		public class SiclIOException : Exception
		{
			public SiclIOException() { }
			public SiclIOException(string message) : base(message) { }
		}

		private static readonly Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");

		public Sicl(string deviceName)
		{
			DeviceName = deviceName;
			Timeout = 10000;
		}

		public string DeviceName { get; private set; }

		/// <summary>Instrument address; the simulated instrument is found by device name, so it is only kept.</summary>
		public string Address { get; set; }

		/// <summary>I/O time-out in ms (kept; the simulated instrument answers at once or never).</summary>
		public int Timeout { get; set; }

		/// <summary>Scope platform generation (0 unless the host or a test sets it).</summary>
		public int FrameVersion { get; set; }

		public bool IsConnected { get; private set; }

		private SimulatedInstrument Instrument
		{
			get { return SimulatedInstrument.Get(DeviceName); }
		}

		public void Connect()
		{
			IsConnected = true;
		}

		public void Connect(int timeoutMs)
		{
			Timeout = timeoutMs;
			Connect();
		}

		public void Disconnect()
		{
			IsConnected = false;
		}

		/// <summary>Writes one command (connecting on demand); a query written here leaves its reply to the Read methods.</summary>
		public void Output(string command)
		{
			Connect();
			Instrument.Write(command);
		}

		/// <summary>Writes a query and returns its reply, terminator "\n" included.</summary>
		public string Query(string command)
		{
			Output(command);
			return ReadInput();
		}

		public double QueryDouble(string command)
		{
			return double.Parse(Query(command), NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		public void ClearErrorQueue()
		{
			Output("*CLS");
		}

		public byte ReadByte()
		{
			return Read(1)[0];
		}

		public string ReadString(int count)
		{
			return latin1.GetString(Read(count));
		}

		public byte[] ReadBinary(int count, ref int actualCount)
		{
			byte[] bytes = Read(count);
			actualCount = bytes.Length;
			return bytes;
		}

		/// <summary>Reads the rest of the pending reply.</summary>
		public string ReadInput()
		{
			return latin1.GetString(Read(Math.Max(1, Instrument.Pending)));
		}

		/// <summary>
		/// Writes each non-blank line of a command file to the instrument. A file that cannot be read is reported
		/// through onError (code -1) or, without a callback, thrown as SiclIOException.
		/// </summary>
		public void RunCmdFile(string path, ErrorCallback onError)
		{
			string[] lines;
			try
			{
				lines = File.ReadAllLines(path, latin1);
			}
			catch (Exception e)
			{
				string message = "Cannot read command file " + path + ": " + e.Message;
				if (onError == null)
					throw new SiclIOException(message);
				onError(-1, message);
				return;
			}
			foreach (string line in lines)
				if (line.Trim().Length > 0)
					Output(line);
		}

		private byte[] Read(int count)
		{
			try
			{
				return Instrument.Read(count);
			}
			catch (TimeoutException e)
			{
				throw new SiclIOException(e.Message);
			}
		}
	}
}
