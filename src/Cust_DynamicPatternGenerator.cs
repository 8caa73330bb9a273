/*
 * Builds a two-channel serial test pattern, turns it into an instrument command file, and loads
 * that file into a pulse generator. ImplementPerformStep drives the fixed order: read settings,
 * build a positive and a negative bit string, insert ALIGN sequences, pad to the generator's
 * granularity, convert to hex, wrap in commands, write the file, then run it over the "pulsegen"
 * connection. The bit strings live in instance fields shared by all these methods, so each step
 * relies on the one before it having run. Any exception is reported to the user and cancels the
 * test.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using TestStepLib;
using TestStepLib.Steps;
using System.Text.RegularExpressions;
using AgtAppUtilClass;

namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// A test step whose only overridden entry point is ImplementPerformStep; the public string
	/// attributes below are its XML-serialized settings.
	/// </summary>
	public class Cust_DynamicPatternGenerator : TestStep
	{

		/// <summary>
		/// Opened in LoadToPulsegen and always disconnected in its finally block; not kept open
		/// between runs.
		/// </summary>
		private Sicl PulseIO;
		/// <summary>
		/// The writer and stream exist only during OutputSATAPatternToFile; its finally block
		/// resets both to null so the next run's null checks start clean.
		/// </summary>
		private StreamWriter sATAStreamWriter;
		private FileStream OutputFile;
		/// <summary>
		/// Rewritten as a side effect by RepeatedPattern and InsertAlignDWORDToSATAPattern, then
		/// set to the positive string's length before CheckBitGranularity reads it.
		/// </summary>
		private int BitCount;
		/// <summary>
		/// Length of the positive hex string, used for the byte count in the block headers written
		/// by AssertHeader.
		/// </summary>
		private int HexDigitCount;

		//Variable from config - if this step is not being run as a standalone
		private Config cfgVar = Config.GetInstance();

		//variables from ini file

		int nPulsegenStimulusVppOutput;
		/// <summary>
		/// Number of 40-bit ALIGN units inserted after each 10240-bit block; zero means no ALIGN
		/// insertion.
		/// </summary>
		int nNumberOfAlignInAlignSequence;

		/// <summary>
		/// Written by AssertHeader with a "Ghz" suffix, so these values are taken as GHz.
		/// </summary>
		decimal nPulsegenStimulusFreqGen1;
		decimal nPulsegenStimulusFreqGen2;

		/// <summary>
		/// Raw attribute text; ParseUserConfigVars passes each value through Eval.SubstituteVars
		/// before parsing, and a parse failure throws into ImplementPerformStep's catch.
		/// </summary>
		[System.Xml.Serialization.XmlAttribute]
		public string attribPulsegenStimulusVppOutput = "";
		[System.Xml.Serialization.XmlAttribute]
		public string attribNumberOfAlignInAlignSequence = "";
		[System.Xml.Serialization.XmlAttribute]
		public string attribGeneration = "";
		[System.Xml.Serialization.XmlAttribute]
		public string attribPulsegenStimulusFreqGen1 = "";
		[System.Xml.Serialization.XmlAttribute]
		public string attribPulsegenStimulusFreqGen2 = "";
		[System.Xml.Serialization.XmlAttribute]
		public string attribTestPatternLength = "";
		[System.Xml.Serialization.XmlAttribute]
		public string attribCurrentTestPattern = "";
		[System.Xml.Serialization.XmlAttribute]
		public string attribPreviousTestPattern = "";
		[System.Xml.Serialization.XmlAttribute]
		public string attribPatternOutputPath = "";

		//variables for SATA Pattern
		string SATAPatternPosHex = "";
		string SATAPatternNegHex = "";
		string SATAPatternPos = "";
		string SATAPatternNeg = "";
		/// <summary>
		/// Scratch strings holding one repeated segment at a time while the segmented patterns are
		/// concatenated.
		/// </summary>
		string SATAPatternPos2 = "";
		string SATAPatternNeg2 = "";
		/// <summary>
		/// Full command text built by AssertHeader and written verbatim by OutputSATAPatternToFile.
		/// </summary>
		string FullTestPatternReady = "";

		//Placeholder for dynamic pattern generation
		string Generation = "";
		/// <summary>
		/// Resolved values are compared against exact, case-sensitive literals such as "Long",
		/// "Short", "Gen I" and "Gen II"; any other value falls through to zero or empty defaults.
		/// </summary>
		string TestPatternLength = "";
		string CurrentTestPattern = "";
		string PreviousTestPattern = "";
		string PatternOutputPath = "";

		/// <summary>
		/// Payload bit count before ALIGN insertion: 81920 for Long, 5120 for Short, and 0 for any
		/// other length text.
		/// </summary>
		public int PatternSizewithoutAlign
		{
			get
			{
				int resultPatternSize = 0;
				if (TestPatternLength == "Long")
				{
					resultPatternSize = 81920;
				}
				else if (TestPatternLength == "Short")
				{
					resultPatternSize = 5120;
				}
				return resultPatternSize;
			}
		}

		/// <summary>
		/// Repeat counts, one per 40-bit segment, in the order CreateSATAPattern concatenates them;
		/// a new list is built on every access. Each list sums to the payload size divided by 40,
		/// e.g. LTDP-Long gives 1+1+2045+1 = 2048, and 2048 × 40 = 81920.
		/// </summary>
		public ArrayList PatternRepeatArray
		{
			get
			{
				ArrayList resultValue = new ArrayList();

				// An unmatched name returns an empty list, so CreateSATAPattern's first index
				// throws ArgumentOutOfRangeException.
				switch (FullPatternName)
				{
					case "HTDP-Long-RD":
						resultValue.Add(512);
						resultValue.Add(512);
						resultValue.Add(512);
						resultValue.Add(512);
						break;
					case "HTDP-Short-RD":
						resultValue.Add(32);
						resultValue.Add(32);
						resultValue.Add(32);
						resultValue.Add(32);
						break;
					case "LTDP-Long-RD":
						resultValue.Add(1);
						resultValue.Add(1);
						resultValue.Add(2045);
						resultValue.Add(1);
						break;
					case "LTDP-Short-RD":
						resultValue.Add(1);
						resultValue.Add(1);
						resultValue.Add(125);
						resultValue.Add(1);
						break;
					case "LFSCP-Long-RD":
						resultValue.Add(1023);
						resultValue.Add(1);
						resultValue.Add(1023);
						resultValue.Add(1);
						break;
					case "LFSCP-Short-RD":
						resultValue.Add(63);
						resultValue.Add(1);
						resultValue.Add(63);
						resultValue.Add(1);
						break;
					case "COMP-Long-RD":
						resultValue.Add(256);
						resultValue.Add(64);
						resultValue.Add(64);
						resultValue.Add(64);
						resultValue.Add(64);
						resultValue.Add(1);
						resultValue.Add(1);
						resultValue.Add(509);
						resultValue.Add(1);
						resultValue.Add(256);
						resultValue.Add(255);
						resultValue.Add(1);
						resultValue.Add(255);
						resultValue.Add(1);
						resultValue.Add(64);
						resultValue.Add(64);
						resultValue.Add(64);
						resultValue.Add(64);
						break;
					case "COMP-Short-RD":
						resultValue.Add(16);
						resultValue.Add(4);
						resultValue.Add(4);
						resultValue.Add(4);
						resultValue.Add(4);
						resultValue.Add(1);
						resultValue.Add(1);
						resultValue.Add(29);
						resultValue.Add(1);
						resultValue.Add(16);
						resultValue.Add(15);
						resultValue.Add(1);
						resultValue.Add(15);
						resultValue.Add(1);
						resultValue.Add(4);
						resultValue.Add(4);
						resultValue.Add(4);
						resultValue.Add(4);
						break;
				}
				return resultValue;
			}
		}

		public string FullPatternName
		{
			get
			{
				// E.g. CurrentTestPattern "LTDP" with length "Long" gives "LTDP-Long-RD", the key
				// used by PatternRepeatArray.
				return CurrentTestPattern + "-" + TestPatternLength + "-RD";
			}
		}

		public string PatternFileName
		{
			get
			{
				// E.g. "LTDP-Long-RD.cmd".
				return FullPatternName + ".cmd";
			}
		}

		/// <summary>
		/// Bit multiple that CheckBitGranularity enforces: 128 for Long, 32 for Short. Any other
		/// length yields 0, and the modulo then throws DivideByZeroException.
		/// </summary>
		public int PulsegenGranularity
		{
			get
			{
				int resultGranularity = 0;
				if (TestPatternLength == "Long")
				{
					resultGranularity = 128;
				}
				else if (TestPatternLength == "Short")
				{
					resultGranularity = 32;
				}
				return resultGranularity;
			}
		}

		public decimal PulseGeneratorFrequency
		{
			get
			{
				// Stays 0 when Generation is neither "Gen I" nor "Gen II", and that 0 is written
				// into the :FREQ command.
				decimal resultPulseGenFreq = new decimal(0);
				if (Generation == "Gen I")
				{
					resultPulseGenFreq = nPulsegenStimulusFreqGen1;
				}
				else if (Generation == "Gen II")
				{
					resultPulseGenFreq = nPulsegenStimulusFreqGen2;
				}
				return resultPulseGenFreq;
			}
		}

		/// <summary>
		/// Regenerates and reloads the pattern only when the current pattern name differs from the
		/// previous one; it always finishes by calling the base implementation, even after an
		/// error.
		/// </summary>
		public override bool ImplementPerformStep()
		{
			try
			{
				//Initialize all Varaibles
				SATAPatternPosHex = "";
				SATAPatternNegHex = "";
				SATAPatternPos = "";
				SATAPatternNeg = "";
				SATAPatternPos2 = "";
				SATAPatternNeg2 = "";
				FullTestPatternReady = "";
				ParseUserConfigVars();
				// When the names match, nothing is rebuilt or sent, so the generator keeps
				// whatever it was last loaded with.
				if (PreviousTestPattern != CurrentTestPattern)
				{
					//if the current and previous test pattern is != then regenerate pattern
					CreateSATAPattern();
					AssertAlignDword();
					// Set explicitly because the last side-effect write to BitCount came from the
					// negative string's processing.
					BitCount = SATAPatternPos.Length;
					// Must run before hex conversion, because it may double both bit strings.
					CheckBitGranularity(PulsegenGranularity);
					SATAPatternPosHex = ConvertBinToHex(SATAPatternPos);
					SATAPatternNegHex = ConvertBinToHex(SATAPatternNeg);
					// The negative hex string has the same length, since both strings are built
					// with identical sizes; AssertHeader reuses this count for both channels.
					HexDigitCount = SATAPatternPosHex.Length;
					AssertHeader();
					OutputSATAPatternToFile();
					LoadToPulsegen();
				}

			}//end try
			catch (Exception errObj)
			{
				// Only the message is shown; the test is cancelled, but control still reaches the
				// base call below.
				UserMsg.Tell("Error thrown: \n" + errObj.Message + "\nfrom Cust_DynamicPatternGenerator", UserMsg.EMsgType.Error);
				Test.CancelTest();
			}
			return base.ImplementPerformStep();
		}//end PerformStep


		// This function converts Binary to Hex.
		// Input must be binary bit with a valid integer set of 4 bit
		public string ConvertBinToHex(string BinaryInput)
		{
			string HexOutput = "";
			string OneBit = "";
			int fourbit;
			int IntValue = 0;
			// Walks 4-bit groups from the right end toward the left. If the length is not a
			// multiple of 4, the leftover leading bits are dropped, e.g. "110100" yields "4" and
			// loses "11".
			for (int counter = (BinaryInput.Length - 4); counter >= 0; counter -=4)
			{
				IntValue = 0;
				fourbit = 0;
				while (fourbit <= 3)
				{
					IntValue = IntValue * 2;
					OneBit = BinaryInput.Substring((counter + fourbit),1);
					// Any character other than '1' counts as a 0 bit; bits are read most
					// significant first within the group.
					if (OneBit == "1")
					{
						IntValue++;
					}
					fourbit++;
				}//endwhile
				// Each digit is written in lowercase hex and prepended, so "10100011" yields "a3".
				HexOutput = IntValue.ToString("x") + HexOutput;
			}//endfor
			return HexOutput;
		}//end ConvertBinToHex




		//Check bit granularity
		public void CheckBitGranularity(int Granularity)
		{
			// Pads by doubling both strings once, which keeps the pattern periodic. For Long, 8
			// ALIGN blocks of N units give 81920 + 320N bits. That is a multiple of 128 when N is
			// even; when N is odd, one doubling makes it one, e.g. N=1 gives 82240, which becomes
			// 164480 (128 × 1285).
			if ((BitCount % Granularity) != 0)
			{
				// The 12,000,000-bit limit is checked against the length before doubling; at or
				// above it, an exception is thrown instead.
				if (BitCount < 12000000)
				{
					//Pattern memory is not fully occupied, so repeat original pattern
					SATAPatternPos = SATAPatternPos + SATAPatternPos;
					SATAPatternNeg = SATAPatternNeg + SATAPatternNeg;
					BitCount = SATAPatternPos.Length;
				}//endif
				else
				{
					throw new Exception("Pattern Buffer exceed 12M");
				}//endelse
			}//endif			
		}//end CheckBitGranularity

		/// <summary>
		/// Fills the working fields from the step attributes; only the amplitude comes from the
		/// shared config when debug mode is off.
		/// </summary>
		public void ParseUserConfigVars()
		{
			//if Debug is ON, then we get variables from the step attributes otherwise we get it from config
			if 	(cfgVar.GetVariable("UserDebugMode") == "True")
			{
				// Debug mode is detected only by the exact string "True".
				nPulsegenStimulusVppOutput = Int32.Parse(Eval.SubstituteVars(attribPulsegenStimulusVppOutput));
			}
			else
			{
				nPulsegenStimulusVppOutput = System.Convert.ToInt32(cfgVar.GetVariable("GenericScopeVppDiffSettings"));
			}
			// Int32.Parse and Decimal.Parse throw FormatException on text that does not parse;
			// Decimal.Parse uses the current culture's decimal separator.
			nNumberOfAlignInAlignSequence = Int32.Parse(Eval.SubstituteVars(attribNumberOfAlignInAlignSequence));
			nPulsegenStimulusFreqGen1 = Decimal.Parse(Eval.SubstituteVars(attribPulsegenStimulusFreqGen1));
			nPulsegenStimulusFreqGen2 = Decimal.Parse(Eval.SubstituteVars(attribPulsegenStimulusFreqGen2));


			// These are kept as resolved text; PreviousTestPattern is compared to
			// CurrentTestPattern in ImplementPerformStep.
			Generation = Eval.SubstituteVars(attribGeneration);
			TestPatternLength = Eval.SubstituteVars(attribTestPatternLength);
			CurrentTestPattern = Eval.SubstituteVars(attribCurrentTestPattern);
			PreviousTestPattern = Eval.SubstituteVars(attribPreviousTestPattern);
			PatternOutputPath = Eval.SubstituteVars(attribPatternOutputPath);
		}

		/// <summary>
		/// Applies the same ALIGN insertion to both channels so their lengths stay equal.
		/// </summary>
		public void AssertAlignDword()
		{
			SATAPatternPos = InsertAlignDWORDToSATAPattern(nNumberOfAlignInAlignSequence,SATAPatternPos,"pos");
			SATAPatternNeg = InsertAlignDWORDToSATAPattern(nNumberOfAlignInAlignSequence, SATAPatternNeg, "neg");
		}

		/*************************Update Pattern***************************************************/

		public void CreateSATAPattern()
		{
			// Two families of patterns are built here. Single-unit patterns are repeated to
			// PatternSizewithoutAlign; segmented patterns concatenate 40-bit units, each repeated
			// PatternRepeatArray[i] times. An unmatched name leaves both strings empty.
			switch (CurrentTestPattern)
			{
				case "HFTP":
					// Spaces are only for readability and are stripped by RepeatedPattern. The
					// negative string is the bit inverse, and the 20-bit unit fills 81920 bits
					// exactly after 4096 copies.
					SATAPatternPos = "1010101010 1010101010";
					SATAPatternPos = RepeatedPattern(PatternSizewithoutAlign,SATAPatternPos);
					SATAPatternNeg = "0101010101 0101010101";
					SATAPatternNeg = RepeatedPattern(PatternSizewithoutAlign,SATAPatternNeg);
					break;
				case "MFTP":
					SATAPatternPos = "1100110011 0011001100";
					SATAPatternPos = RepeatedPattern(PatternSizewithoutAlign,SATAPatternPos);
					SATAPatternNeg = "0011001100 1100110011";
					SATAPatternNeg = RepeatedPattern(PatternSizewithoutAlign,SATAPatternNeg);
					BitCount = SATAPatternPos.Length;
					break;
				case "LFTP":
					SATAPatternPos = "1000011100 0111100011";
					SATAPatternPos = RepeatedPattern(PatternSizewithoutAlign,SATAPatternPos);
					SATAPatternNeg = "0111100011 1000011100";
					SATAPatternNeg = RepeatedPattern(PatternSizewithoutAlign,SATAPatternNeg);
					break;
				case "LBP":
					// The two lines join into an 80-bit unit, so 1024 copies give 81920 bits and
					// 64 copies give 5120.
					SATAPatternPos = "0011 0101 0011 0100 1101 0011 0101 0011 0100 1100";
					SATAPatternPos += "0011 0110 1111 0100 0010 0011 0110 1111 0100 0011";
					SATAPatternPos = RepeatedPattern(PatternSizewithoutAlign,SATAPatternPos);
					SATAPatternNeg = "1100 1010 1100 1011 0010 1100 1010 1100 1011 0011";
					SATAPatternNeg += "1100 1001 0000 1011 1101 1100 1001 0000 1011 1100";
					SATAPatternNeg = RepeatedPattern(PatternSizewithoutAlign,SATAPatternNeg);
					break;
				case "COMP":
					SATAPatternPos = "0101 0011 0010 1011 0011 0101 0011 0010 1011 0011";
					// Each segment is a 40-bit unit, so count × 40 bits gives count whole copies;
					// the (int) cast unboxes the ArrayList element. COMP-Short's 18 counts sum to
					// 128 units, i.e. 5120 bits.
					SATAPatternPos = RepeatedPattern(((int)PatternRepeatArray[0]*40),SATAPatternPos);
					SATAPatternPos2 = "1010 1010 1010 1010 1010 1010 1010 1010 1010 1010";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[1]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "0011 0011 0011 0011 0011 0011 0011 0011 0011 0011";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[2]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "0101 0101 0101 0101 0101 0101 0101 0101 0101 0101";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[3]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "1001 1001 1001 1001 1001 1001 1001 1001 1001 1001";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[4]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "0111 0010 0001 1110 0001 1110 0001 1010 0011 0111";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[5]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "1000 0111 1000 0111 1001 1000 0111 0001 1110 0011";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[6]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "1000 0111 0001 1110 0011 1000 0111 0001 1110 0011";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[7]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "0011 1000 0111 0001 1110 0011 1000 0111 0001 1110";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[8]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "1101 0000 1000 1101 1011 1101 0000 1000 1101 1011";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[9]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "1101 0010 1011 0100 1010 1101 0010 1011 0100 1010";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[10]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "1101 0010 1011 0100 1000 0010 1101 0100 1011 0101";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[11]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;				
					SATAPatternPos2 = "0010 1101 0100 1011 0101 0010 1101 0100 1011 0101";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[12]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "0010 1101 0100 1011 0111 1101 0010 1011 0100 1010";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[13]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "1010 1010 1010 1010 1010 1010 1010 1010 1010 1010";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[14]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "0011 0011 0011 0011 0011 0011 0011 0011 0011 0011";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[15]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "0101 0101 0101 0101 0101 0101 0101 0101 0101 0101";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[16]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "1001 1001 1001 1001 1001 1001 1001 1001 1001 1001";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[17]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;

					// Uses += on the string reset by ImplementPerformStep; the result is then
					// repeated like the other segments.
					SATAPatternNeg += "1010 1100 1101 0100 1100 1010 1100 1101 0100 1100";
					SATAPatternNeg = RepeatedPattern(((int)PatternRepeatArray[0]*40),SATAPatternNeg);
					SATAPatternNeg2 = "0101 0101 0101 0101 0101 0101 0101 0101 0101 0101";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[1]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "1100 1100 1100 1100 1100 1100 1100 1100 1100 1100";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[2]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "1010 1010 1010 1010 1010 1010 1010 1010 1010 1010";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[3]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "0110 0110 0110 0110 0110 0110 0110 0110 0110 0110";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[4]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "1000 1101 1110 0001 1110 0001 1110 0101 1100 1000";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[5]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "0111 1000 0111 1000 0110 0111 1000 1110 0001 1100";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[6]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "0111 1000 1110 0001 1100 0111 1000 1110 0001 1100";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[7]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "1100 0111 1000 1110 0001 1100 0111 1000 1110 0001";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[8]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "0010 1111 0111 0010 0100 0010 1111 0111 0010 0100";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[9]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "0010 1101 0100 1011 0101 0010 1101 0100 1011 0101";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[10]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "0010 1101 0100 1011 0111 1101 0010 1011 0100 1010";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[11]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "1101 0010 1011 0100 1010 1101 0010 1011 0100 1010";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[12]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "1101 0010 1011 0100 1000 0010 1101 0100 1011 0101";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[13]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "0101 0101 0101 0101 0101 0101 0101 0101 0101 0101";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[14]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "1100 1100 1100 1100 1100 1100 1100 1100 1100 1100";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[15]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "1010 1010 1010 1010 1010 1010 1010 1010 1010 1010";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[16]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "0110 0110 0110 0110 0110 0110 0110 0110 0110 0110";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[17]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					break;
				case "LFSCP":
					// LFSCP-Long repeats its four units 1023, 1, 1023 and 1 times, for 2048 units
					// or 81920 bits.
					SATAPatternPos = "1101 0010 1011 0100 1010 1101 0010 1011 0100 1010";
					SATAPatternPos = RepeatedPattern(((int)PatternRepeatArray[0]*40),SATAPatternPos);
					SATAPatternPos2 = "1101 0010 1011 0100 1000 0010 1101 0100 1011 0101";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[1]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "0010 1101 0100 1011 0101 0010 1101 0100 1011 0101";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[2]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "0010 1101 0100 1011 0111 1101 0010 1011 0100 1010";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[3]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;

					SATAPatternNeg = "0010 1101 0100 1011 0101 0010 1101 0100 1011 0101";
					SATAPatternNeg = RepeatedPattern(((int)PatternRepeatArray[0]*40),SATAPatternNeg);
					SATAPatternNeg2 = "0010 1101 0100 1011 0111 1101 0010 1011 0100 1010";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[1]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "1101 0010 1011 0100 1010 1101 0010 1011 0100 1010";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[2]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "1101 0010 1011 0100 1000 0010 1101 0100 1011 0101";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[3]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					break;
				case "LTDP":
					// The negative units for LTDP are the bit inverses of the positive units in
					// the same order.
					SATAPatternPos = "0111 0010 0001 1110 0001 1110 0001 1010 0011 0111";
					SATAPatternPos = RepeatedPattern(((int)PatternRepeatArray[0]*40),SATAPatternPos);
					SATAPatternPos2 = "1000 0111 1000 0111 1001 1000 0111 0001 1110 0011";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[1]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "1000 0111 0001 1110 0011 1000 0111 0001 1110 0011";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[2]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "0011 1000 0111 0001 1110 0011 1000 0111 0001 1110";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[3]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;

					SATAPatternNeg = "1000 1101 1110 0001 1110 0001 1110 0101 1100 1000";
					SATAPatternNeg = RepeatedPattern(((int)PatternRepeatArray[0]*40),SATAPatternNeg);
					SATAPatternNeg2 = "0111 1000 0111 1000 0110 0111 1000 1110 0001 1100";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[1]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "0111 1000 1110 0001 1100 0111 1000 1110 0001 1100";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[2]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "1100 0111 1000 1110 0001 1100 0111 1000 1110 0001";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[3]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					break;
				case "HTDP":
					// Four constant units of equal count per length (512 or 32), e.g. 4 × 512 × 40
					// = 81920.
					SATAPatternPos = "1010 1010 1010 1010 1010 1010 1010 1010 1010 1010";
					SATAPatternPos = RepeatedPattern(((int)PatternRepeatArray[0]*40),SATAPatternPos);
					SATAPatternPos2 = "0011 0011 0011 0011 0011 0011 0011 0011 0011 0011";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[1]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "0101 0101 0101 0101 0101 0101 0101 0101 0101 0101";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[2]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;
					SATAPatternPos2 = "1001 1001 1001 1001 1001 1001 1001 1001 1001 1001";
					SATAPatternPos2 = RepeatedPattern(((int)PatternRepeatArray[3]*40),SATAPatternPos2);
					SATAPatternPos += SATAPatternPos2;

					SATAPatternNeg = "0101 0101 0101 0101 0101 0101 0101 0101 0101 0101";
					SATAPatternNeg = RepeatedPattern(((int)PatternRepeatArray[0]*40),SATAPatternNeg);
					SATAPatternNeg2 = "1100 1100 1100 1100 1100 1100 1100 1100 1100 1100";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[1]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "1010 1010 1010 1010 1010 1010 1010 1010 1010 1010";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[2]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					SATAPatternNeg2 = "0110 0110 0110 0110 0110 0110 0110 0110 0110 0110";
					SATAPatternNeg2 = RepeatedPattern(((int)PatternRepeatArray[3]*40),SATAPatternNeg2);
					SATAPatternNeg += SATAPatternNeg2;
					break;
				case "SSOP":
					// The 40-bit unit divides both sizes evenly: 2048 copies for Long and 128 for
					// Short.
					SATAPatternPos = "0101 0011 0010 1011 0011 0101 0011 0010 1011 0011";
					SATAPatternPos = RepeatedPattern(PatternSizewithoutAlign,SATAPatternPos);
					SATAPatternNeg = "1010 1100 1101 0100 1100 1010 1100 1101 0100 1100";
					SATAPatternNeg = RepeatedPattern(PatternSizewithoutAlign,SATAPatternNeg);
					break;
				case "SXJT":
					// The 80-bit unit is repeated like LBP to fill the payload.
					SATAPatternPos = "00101100011101001110001011000111010011100011001100011001101101010101011010100001";
					SATAPatternPos = RepeatedPattern(PatternSizewithoutAlign,SATAPatternPos);
					SATAPatternNeg = "11010011100010110001110100111000101100011100110011100110010010101010100101011110";
					SATAPatternNeg = RepeatedPattern(PatternSizewithoutAlign,SATAPatternNeg);
					break;
			}//end switch
		}//end CreateSATAPattern


		/**********************Functions to modify pattern*******************************/
		//Repeat Pattern
		public string RepeatedPattern(int patternSize, string pattern)
		{
			// Strips whitespace, doubles the string until it reaches patternSize, then truncates.
			// The pattern must be non-empty when patternSize is positive, because an empty string
			// never grows.
			Regex rgx = new Regex(@"\s+");  //eliminate any whitespaces
			pattern = rgx.Replace(pattern,"");
			while (pattern.Length < patternSize) 
			{
				pattern = pattern + pattern;
				pattern = rgx.Replace(pattern,"");
			}
			if (pattern.Length > patternSize) 
			{
				// When patternSize is a multiple of the unit length, truncation keeps only whole
				// units. E.g. 2045 × 40 bits: doubling reaches 2048 × 40, then the string is cut
				// back to 81800.
				pattern = pattern.Substring(0,patternSize);
			}
			pattern = rgx.Replace(pattern,"");
			// Side effect: the shared BitCount ends up as the length of whichever string was built
			// last.
			BitCount = pattern.Length;
			return pattern;
		}//end RepeatedPattern

		//Repeating Align in order
		public string AlignRepeatedPattern(int patternSize, string pattern)
		{
			// Same doubling as RepeatedPattern, but it does not touch BitCount and always calls
			// Substring. A size of 0 therefore yields "", and a negative size throws.
			Regex rgx = new Regex(@"\s+");  //eliminate any whitespaces
			pattern = rgx.Replace(pattern,"");
			while (pattern.Length < patternSize) 
			{
				pattern = pattern + pattern;
				pattern = rgx.Replace(pattern,"");
			}
			pattern = rgx.Replace(pattern,"");
			pattern = pattern.Substring(0,patternSize);
			return pattern;
		}//end AlignRepeatedPattern

		//Repeating Align in order
		public string InsertAlignDWORDToSATAPattern(int repeatPeriod, string originalPattern, string polarity)
		{
			// Inserts the repeated ALIGN sequence after every full 10240-bit block of the original
			// pattern, including one at the very end when the length is an exact multiple.
			string alignSequence = "";
			int orgLengthK = 0;
			int counter=0;
			// Only "pos" and "neg" select a sequence; the negative sequence is the bit inverse of
			// the positive one. Any other value leaves it empty.
			if (polarity == "pos")
			{
				alignSequence = "1100000101 0101010101 0101010101 1101100011";
			}
			else if (polarity == "neg")
			{
				alignSequence = "0011111010 1010101010 1010101010 0010011100";
			}
			// The 40-bit sequence repeated repeatPeriod times, e.g. 2 gives 80 bits.
			alignSequence = AlignRepeatedPattern((repeatPeriod*(40)),alignSequence);
			// With a zero period, the original string is returned unchanged.
			if (repeatPeriod != 0)
			{
				// Counts whole 10240-bit blocks: Long's 81920 bits give 8, while Short's 5120 bits
				// give 0, so Short patterns get no ALIGN.
				orgLengthK = (originalPattern.Length / (10*1024));
				int newindex = 0;
				while (counter < orgLengthK)
				{
					// newindex advances past each insert so positions refer to the growing string.
					// With an 80-bit sequence, inserts land at 10240, 20560, 30880, and so on, and
					// the last lands at the string's end.
					newindex = newindex + (10*1024);
					originalPattern = originalPattern.Insert(newindex,alignSequence);
					BitCount = originalPattern.Length;
					newindex = newindex + (alignSequence.Length);
					counter++;
				}//end while
				BitCount = originalPattern.Length;
			}
			return originalPattern;
		}//end InsertAlignDWORDToSATAPattern

		//Assert CAPPKGII Header
		public void AssertHeader()
		{
			// Builds the command script in a fixed order: reset, timing and levels, arm stop,
			// pattern data, outputs on, then arm start.
			FullTestPatternReady = "";
			FullTestPatternReady += "*RST\n";
			// InvariantCulture forces a '.' decimal separator regardless of machine locale.
			FullTestPatternReady += ":FREQ " + PulseGeneratorFrequency.ToString(CultureInfo.InvariantCulture) + "Ghz\n";
			FullTestPatternReady += ":DIG:SIGN:FORM NRZ\n";
			FullTestPatternReady += ":FUNC:MOD1 DAT\n";
			FullTestPatternReady += ":FUNC:MOD2 DAT\n";
			// The amplitude is written as an integer millivolt value on both channels.
			FullTestPatternReady += ":VOLT1 " + nPulsegenStimulusVppOutput + "mV\n";
			FullTestPatternReady += ":VOLT1:OFFS 0mV\n";
			FullTestPatternReady += ":VOLT2 " + nPulsegenStimulusVppOutput + "mV\n";
			FullTestPatternReady += ":VOLT2:OFFS 0mV\n";
			FullTestPatternReady += ":DIAG:CHAN1:PPER SMOOTH\n";
			FullTestPatternReady += ":DIAG:CHAN2:PPER SMOOTH\n";
			FullTestPatternReady += ":VOLT0 1V\n";
			FullTestPatternReady += ":OUTP0:SOUR BITS\n";
			FullTestPatternReady += ":ARM:Source MANUAL\n";
			FullTestPatternReady += ":ARM:Stop\n";
			if (TestPatternLength == "Long")
			{
				// IEEE 488.2 definite-length block: '#', the digit count, the count, then the
				// data. E.g. 41120 hex digits give "#541120" followed by the hex text.
				FullTestPatternReady += ":DIG1:PATT:LDAT #" + System.Convert.ToString(HexDigitCount).Length + System.Convert.ToString(HexDigitCount) + SATAPatternPosHex + "\n";
				FullTestPatternReady += ":DIG2:PATT:LDAT #" + System.Convert.ToString(HexDigitCount).Length + System.Convert.ToString(HexDigitCount) + SATAPatternNegHex + "\n";
			}
			else if (TestPatternLength == "Short")
			{
				// Short patterns declare a fixed length of 5120 and use the PATT form instead of
				// LDAT; any other length text writes no pattern data.
				FullTestPatternReady += ":DIG:PATT:LENG 5120\n";
				FullTestPatternReady += ":DIG1:PATT #" + System.Convert.ToString(HexDigitCount).Length + System.Convert.ToString(HexDigitCount) + SATAPatternPosHex + "\n";
				FullTestPatternReady += ":DIG2:PATT #" + System.Convert.ToString(HexDigitCount).Length + System.Convert.ToString(HexDigitCount) + SATAPatternNegHex + "\n";
			}
			FullTestPatternReady += ":OUTPUT0:STATE ON\n";
			FullTestPatternReady += ":OUTPUT1:STATE ON\n";
			FullTestPatternReady += ":OUTPUT2:STATE ON\n";
			FullTestPatternReady += ":ARM:START\n";
		}//end AssertHeader

		//Output SATAPattern to File
		public void OutputSATAPatternToFile()
		{
			try 
			{
				// Clearing attributes first lets Delete succeed on a read-only file.
				if (File.Exists(PatternOutputPath)) 
				{
					System.IO.File.SetAttributes(PatternOutputPath,FileAttributes.Normal);
					System.IO.File.Delete(PatternOutputPath);
				}
				// A one-second pause between deleting the old file and creating the new one.
				System.Threading.Thread.Sleep(1000);
				// CreateNew throws if a file still exists at this path.
				OutputFile = new System.IO.FileStream(PatternOutputPath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write);
				sATAStreamWriter = new StreamWriter(OutputFile);
				sATAStreamWriter.Write(FullTestPatternReady);
			} 
			catch (Exception Error)
			{
				// Rethrows as a plain Exception carrying only the message, which
				// ImplementPerformStep then shows to the user.
				throw new Exception(Error.Message);
			}
			finally 
			{
				// Closing the StreamWriter also closes the FileStream it wraps; the stream is
				// closed directly only when the writer was never created.
				if (sATAStreamWriter != null)
				{
					sATAStreamWriter.Close();
				}
				else if (OutputFile != null)
				{
					OutputFile.Close();
				}
				sATAStreamWriter = null;
				OutputFile = null;
			}	
		}//end OutputSATAPatternToFile

		/// <summary>
		/// Passed to RunCmdFile as its error callback; it ignores the code and message, shows a
		/// fixed error and cancels the test.
		/// </summary>
		private void PulsegenCmdFileError(int code, string message)
		{
			UserMsg.Tell("Error in Pulsegen Command File Creation", UserMsg.EMsgType.Error);
			Test.CancelTest();
		}

		//Loading the put to Pulsegen
		private void LoadToPulsegen()
		{
			try
			{
				// Looked up by the connection name "pulsegen" each time the pattern is loaded.
				PulseIO = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");
				PulseIO.Connect();
				// The replies to both *IDN? queries are discarded.
				PulseIO.Query("*IDN?");
				// Runs the command file just written at PatternOutputPath, so
				// OutputSATAPatternToFile must have completed first.
				PulseIO.RunCmdFile(PatternOutputPath,new Sicl.ErrorCallback(PulsegenCmdFileError));
				PulseIO.Query("*IDN?");
			}
			catch (Exception Error)
			{
				throw new Exception(Error.Message);
			}
			finally
			{
				if (PulseIO != null)
				{
					// Disconnects on both success and failure, provided the connection was
					// obtained.
					PulseIO.Disconnect();
				}
			}	
		}//end LoadToPulsegen
	}//end class
}//end namespace
