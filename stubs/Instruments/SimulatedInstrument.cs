// Stand-in for the instruments themselves (the oscilloscope and the pulse generator on the SICL bus). A simulated
// instrument keeps each setting written to it and answers the matching query with it (clamped to the limit its reply
// file gives); every other query is answered from its reply file, named by the host setting <Device>ReplyFile
// (e.g. ScopeReplyFile). Reply-file format:
//   # comment
//   :MEAS:VPP? CHAN1 => 0.5 ; 0.6      replies in order, the last repeats; more lines for one query append
//   :WAV:DATA? CHAN1 => 100, 200, -100 WORD samples of :WAVeform:DATA? for :WAVeform:SOURce CHAN1
//   :ACQ:POINTS? <= 4.1E+6             the instrument's limit: a larger setting is answered as 4.1E+6
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace HostStubs.Instruments
{
	/// <summary>One simulated instrument per device name; <see cref="Get"/> makes it on first use.</summary>
	public class SimulatedInstrument
	{
		private static readonly Encoding latin1 = Encoding.GetEncoding("ISO-8859-1");
		private static readonly Dictionary<string, SimulatedInstrument> instruments =
			new Dictionary<string, SimulatedInstrument>(StringComparer.OrdinalIgnoreCase);

		private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
		private readonly Dictionary<string, List<string>> replies = new Dictionary<string, List<string>>();
		private readonly Dictionary<string, int> replyCount = new Dictionary<string, int>();
		private readonly Dictionary<string, double> limits = new Dictionary<string, double>();
		private readonly List<string> log = new List<string>();
		private string loadedFile;
		private DateTime loadedTime;
		private long loadedLength;
		private byte[] output = new byte[0];
		private int outputPos;
		private string unanswered;

		private SimulatedInstrument(string deviceName)
		{
			DeviceName = deviceName;
		}

		/// <summary>The instrument of a device name ("scope", "pulsegen"; case does not matter).</summary>
		public static SimulatedInstrument Get(string deviceName)
		{
			lock (instruments)
			{
				SimulatedInstrument instrument;
				if (!instruments.TryGetValue(deviceName, out instrument))
				{
					instrument = new SimulatedInstrument(deviceName);
					instruments[deviceName] = instrument;
				}
				return instrument;
			}
		}

		/// <summary>Drops every instrument with its settings, log, reply positions and pending reply.</summary>
		public static void Reset()
		{
			lock (instruments)
				instruments.Clear();
		}

		public string DeviceName { get; private set; }

		/// <summary>Host setting naming the reply file: "scope" -> ScopeReplyFile, "pulsegen" -> PulsegenReplyFile.</summary>
		public string ReplyFileSetting
		{
			get { return char.ToUpperInvariant(DeviceName[0]) + DeviceName.Substring(1) + "ReplyFile"; }
		}

		/// <summary>Every command and query sent, in order, as sent (without the trailing newline).</summary>
		public List<string> Log
		{
			get { lock (this) return new List<string>(log); }
		}

		/// <summary>Value last written with the command of this header (any long/short form), or null.</summary>
		public string GetSetting(string header)
		{
			lock (this)
			{
				string value;
				return settings.TryGetValue(ShortHeader(header), out value) ? value : null;
			}
		}

		/// <summary>Writes one command or query; a query leaves its reply to be read.</summary>
		public void Write(string command)
		{
			lock (this)
			{
				command = command.Trim();
				log.Add(command);
				output = new byte[0];
				outputPos = 0;
				unanswered = null;
				int space = IndexOfWhiteSpace(command);
				string header = space < 0 ? command : command.Substring(0, space);
				string args = space < 0 ? "" : command.Substring(space).Trim();
				if (header.EndsWith("?"))
				{
					output = Answer(ShortHeader(header), args);
					if (output == null)
					{
						unanswered = command;
						output = new byte[0];
					}
				}
				else if (header.Equals("*RST", StringComparison.OrdinalIgnoreCase))
					settings.Clear();
				else if (args.Length > 0)
					settings[ShortHeader(header)] = args;
			}
		}

		/// <summary>Reads up to count bytes of the pending reply; throws TimeoutException when none is pending.</summary>
		public byte[] Read(int count)
		{
			lock (this)
			{
				if (unanswered != null)
					throw new TimeoutException("Timeout: " + DeviceName + " did not answer \"" + unanswered + "\" ("
						+ (loadedFile == null ? "setting " + ReplyFileSetting + " names no reply file" : "no entry in reply file " + loadedFile) + ")");
				int n = Math.Min(count, output.Length - outputPos);
				if (n <= 0)
					throw new TimeoutException("Timeout: " + DeviceName + " has no reply to read");
				byte[] bytes = new byte[n];
				Array.Copy(output, outputPos, bytes, 0, n);
				outputPos += n;
				return bytes;
			}
		}

		/// <summary>Bytes of the pending reply not read yet.</summary>
		public int Pending
		{
			get { lock (this) return output.Length - outputPos; }
		}

		private byte[] Answer(string header, string args)
		{
			string value;
			LoadReplyFile();
			if (args.Length == 0 && settings.TryGetValue(header, out value))
			{
				// A setting beyond the instrument's limit is clamped to it (e.g. :ACQ:POINTS of a scope with little memory).
				double number, limit;
				value = Numeric(value);
				if (limits.TryGetValue(header, out limit) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number > limit)
					value = limit.ToString("R", CultureInfo.InvariantCulture);
				// The scope keeps a whole number of points in its record.
				if (header == "ACQ:POIN" && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
					value = Math.Round(number).ToString("R", CultureInfo.InvariantCulture);
				return latin1.GetBytes(value + "\n");
			}
			if (header == "WAV:DATA")
			{
				string source;
				settings.TryGetValue("WAV:SOUR", out source);
				string reply = NextReply(header, args.Length > 0 ? args : (source ?? ""));
				return reply == null ? null : WordBlock(reply);
			}
			string text = NextReply(header, args);
			return text == null ? null : latin1.GetBytes(text + "\n");
		}

		// A number written with a multiplier or unit ("40G", "500mV", "1.5GHz") is answered as a plain number, as an
		// instrument answers the query of a numeric setting (MHZ is megahertz, a lone M milli); other text stays.
		private static string Numeric(string value)
		{
			Match m = Regex.Match(value, @"^([-+]?(?:\d+\.?\d*|\.\d+)(?:E[-+]?\d+)?)\s*(G|M|K|U|N|P)?(V|HZ|S)?$", RegexOptions.IgnoreCase);
			if (!m.Success || m.Groups[2].Length + m.Groups[3].Length == 0)
				return value;
			string prefix = m.Groups[2].Value.ToUpperInvariant();
			int power = prefix == "M" && m.Groups[3].Value.ToUpperInvariant() == "HZ" ? 6 : prefix.Length == 0 ? 0 : new int[] { 9, -3, 3, -6, -9, -12 }["GMKUNP".IndexOf(prefix)];
			double number = double.Parse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture) * Math.Pow(10, power);
			return number.ToString("R", CultureInfo.InvariantCulture);
		}

		private string NextReply(string header, string args)
		{
			string key = header + "?" + ShortArgs(args);
			if (!replies.ContainsKey(key))
				key = header + "?";
			List<string> list;
			if (!replies.TryGetValue(key, out list))
				return null;
			int n;
			replyCount.TryGetValue(key, out n);
			replyCount[key] = n + 1;
			return list[Math.Min(n, list.Count - 1)];
		}

		// IEEE 488.2 definite-length block of int16 samples, least significant byte first, then "\n".
		private byte[] WordBlock(string samples)
		{
			string[] parts = samples.Split(new char[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			string count = (parts.Length * 2).ToString(CultureInfo.InvariantCulture);
			List<byte> block = new List<byte>(Encoding.ASCII.GetBytes("#" + count.Length + count));
			foreach (string part in parts)
			{
				short sample;
				if (!short.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out sample))
					throw new InvalidDataException("Reply file " + loadedFile + ": waveform sample \"" + part + "\" is not a 16-bit integer");
				block.Add((byte)(sample & 0xFF));
				block.Add((byte)((sample >> 8) & 0xFF));
			}
			block.Add((byte)'\n');
			return block.ToArray();
		}

		// Reads the reply file the host settings name, again whenever the setting or the file changes.
		private void LoadReplyFile()
		{
			string path = TestStepLib.Settings.GetInstance().GetSetting(ReplyFileSetting);
			if (string.IsNullOrEmpty(path))
			{
				loadedFile = null;
				replies.Clear();
				limits.Clear();
				return;
			}
			if (!File.Exists(path))
				throw new FileNotFoundException("Reply file of " + DeviceName + " (setting " + ReplyFileSetting + ") not found: " + path, path);
			path = Path.GetFullPath(path);
			DateTime time = File.GetLastWriteTimeUtc(path);
			long length = new FileInfo(path).Length;
			if (path == loadedFile && time == loadedTime && length == loadedLength)
				return;
			replies.Clear();
			replyCount.Clear();
			limits.Clear();
			string[] lines = File.ReadAllLines(path);
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i].Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				int arrow = line.IndexOf("=>"), limit = line.IndexOf("<=");
				if (arrow < 0 && limit > 0)
				{
					limits[ShortHeader(line.Substring(0, limit))] = double.Parse(line.Substring(limit + 2), NumberStyles.Float, CultureInfo.InvariantCulture);
					continue;
				}
				if (arrow < 0)
					throw new InvalidDataException(path + " line " + (i + 1) + ": expected \"QUERY? => reply ; reply ...\"");
				string query = line.Substring(0, arrow).Trim();
				int space = IndexOfWhiteSpace(query);
				string header = space < 0 ? query : query.Substring(0, space);
				string key = ShortHeader(header) + "?" + (space < 0 ? "" : ShortArgs(query.Substring(space)));
				List<string> list;
				if (!replies.TryGetValue(key, out list))
					replies[key] = list = new List<string>();
				foreach (string reply in line.Substring(arrow + 2).Split(';'))
					list.Add(reply.Trim());
			}
			loadedFile = path;
			loadedTime = time;
			loadedLength = length;
		}

		private static int IndexOfWhiteSpace(string text)
		{
			for (int i = 0; i < text.Length; i++)
				if (char.IsWhiteSpace(text[i]))
					return i;
			return -1;
		}

		/// <summary>
		/// Short form of a SCPI header, the same for its long and short forms and any case: per node the keyword is cut
		/// to four letters (three when the fourth is a vowel), its numeric suffix kept; "?" and the leading ':' dropped.
		/// </summary>
		public static string ShortHeader(string header)
		{
			string[] nodes = header.Trim().TrimEnd('?').TrimStart(':').Split(':');
			for (int i = 0; i < nodes.Length; i++)
				nodes[i] = ShortMnemonic(nodes[i]);
			return string.Join(":", nodes);
		}

		// Arguments compared without spaces or case, mnemonics (CHANnel1, MTREnd) by their short form.
		private static string ShortArgs(string args)
		{
			string[] parts = args.Split(',');
			for (int i = 0; i < parts.Length; i++)
			{
				string part = parts[i].Trim();
				parts[i] = part.Length > 0 && char.IsLetter(part[0]) ? ShortMnemonic(part) : part.ToUpperInvariant();
			}
			string joined = string.Join(",", parts);
			return joined.Length == 0 ? "" : " " + joined;
		}

		private static string ShortMnemonic(string node)
		{
			node = node.Trim().ToUpperInvariant();
			if (node.StartsWith("*"))
				return node;
			int end = node.Length;
			while (end > 0 && char.IsDigit(node[end - 1]))
				end--;
			string word = node.Substring(0, end);
			if (word.Length > 4)
				word = "AEIOU".IndexOf(word[3]) >= 0 ? word.Substring(0, 3) : word.Substring(0, 4);
			return word + node.Substring(end);
		}
	}
}
