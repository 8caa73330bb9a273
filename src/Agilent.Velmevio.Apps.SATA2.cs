/*
 * Supports an instrument-driven signal test application with three groups of classes.
 * RestoreWindow hooks a form's Load and Closing events to restore and save its position and size
 * under the current user's registry hive. OOBGap, TriggerPulse and SpeedNegotiation each take two
 * edge times in their constructors, compute the width between them, and check it against limits
 * adjusted by Config tolerances, normally throwing OOBInconsistencyException when the width falls
 * outside. The rest are TestStep subclasses whose ImplementPerformStep drives a scope and pulse
 * generator, prompts the user, or writes results into Config variables.
 */
namespace Agilent.Velmevio.Apps.SATA2
{
    using System;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Globalization;
    using System.ComponentModel;
    using System.Threading;
    using System.Xml;
    using System.Xml.Serialization;
    using Microsoft.Win32;
    using AgtAppUtilClass;
    using AgilentATE.Framework;
    using TestStepLib;
    using TestStepLib.Steps;

    /// <summary>
    /// Restores a form's last position and size on Load and saves them on Closing, keyed by the
    /// assembly name passed in and the form's Name. The handlers are attached in the constructor,
    /// so the object must exist before the form's Load event fires for the restore to happen. Forms
    /// sharing a Name under the same assembly name share one stored entry.
    /// </summary>
    public class RestoreWindow
    {
        private System.Windows.Forms.Form mForm;
        private string mAssembly = "";

        /// <summary>
        /// When true and the form has an Owner, a saved rectangle that misses the working area of
        /// the owner's screen is discarded, and the form is centred over the owner instead.
        /// </summary>
        public bool KeepWithParent = true;
        /// <summary>
        /// Used only when the key holds no saved position and UseDefault is true; the default sets
        /// the location only, not the size.
        /// </summary>
        public int DefaultX = 0, DefaultY = 0;
        public bool UseDefault = false;

        public RestoreWindow(Form form, string assemblyname) 
        {
            mForm = form;
            mAssembly = assemblyname;

            SetupHandlers();
        }

        //SaveWindowPos - Save the window position details to the registry.
        private void SaveWindowPos() 
        {
            // Opened writable on the assumption that LoadWindowPos has already created the key
            // during Load.
            RegistryKey key = Registry.CurrentUser.OpenSubKey(GetKeyName(), true); ;
            // Stored as int values, which LoadWindowPos casts straight back to int.
            key.SetValue("LastX", mForm.Location.X);
            key.SetValue("LastY", mForm.Location.Y);
            key.SetValue("LastH", mForm.Height);
            key.SetValue("LastW", mForm.Width); 
            key.Close();
        }

        //GetKeyName - Generates the name of the key in the registry section
        private string GetKeyName() 
        {
            // Example: assembly "MyApp" and form Name "MainForm" give a path ending in
            // Locations\MyApp\MainForm, opened under Registry.CurrentUser.
            return @"SOFTWARE\Agilent\Velmevio Apps\Locations\" + mAssembly + @"\" + mForm.Name;
        }

        //LoadWindowPos - Loads the last window position details from the registry.
        private void LoadWindowPos() 
        {
            // Any failure in here is swallowed, leaving the form at its designer position. This
            // includes a missing LastY, a value that is not an int, or a registry access error.
            try 
            {
                // Opened read-only first; when it is absent, the key is created so that
                // SaveWindowPos can later open it for writing.
                RegistryKey key = Registry.CurrentUser.OpenSubKey(GetKeyName());
                if(key == null) 
                {
                    //key doesn't exist, or we couldn't open it for writing, anyway, create a new one
                    key = Registry.CurrentUser.CreateSubKey(GetKeyName());
                }

                // Only LastX is tested for presence; the other three values are assumed to exist
                // alongside it.
                if(key.GetValue("LastX") != null) 
                {
                    int x = (int)key.GetValue("LastX");
                    int y = (int)key.GetValue("LastY");
                    int h = (int)key.GetValue("LastH");
                    int w = (int)key.GetValue("LastW");
                    // FromPoint returns the screen containing the saved top-left corner, or the
                    // nearest screen if none contains it.
                    Screen scr = System.Windows.Forms.Screen.FromPoint(new Point(x, y));
                    if(scr != null) 
                    {
                        //ok, now we just need to check if we should work with our parent, in the
                        //even that it was open, but we are now positioned off of the
                        //monitor, then center us over the parent form. Note that this
                        //is so the child form can be moved to a different monitor than
                        //the parent and still work, but if the
                        //parent is not visible on the monitor,
                        //then the child can't be either.
                        bool AlreadyComputed = false;
                        if((mForm.Owner != null) && (KeepWithParent))
                        {
                            // The owner's screen is chosen from the owner's top-left corner, so an
                            // owner straddling two monitors counts as being on the one holding
                            // that corner.
                            Screen tempScr = System.Windows.Forms.Screen.FromPoint(mForm.Owner.Location);
                            if(tempScr != null)
                            {
                                Rectangle tempRect = new Rectangle(new Point(x,y), new Size(w, h) );
                                // Example: an owner screen working area of 0,0 to 1920x1040 and a
                                // saved rectangle at (2500,100) of 800x600 do not intersect. The
                                // form is therefore re-centred on the owner, and the saved size is
                                // not applied.
                                if(tempScr.WorkingArea.IntersectsWith(tempRect) == false)
                                {
                                    Point newLoc;
                                    newLoc = mForm.Owner.Location;
                                    // The first offset moves the point to the owner's centre; the
                                    // second shifts it back by half the form's current size, so
                                    // the form's centre lands there. Example: an owner at
                                    // (100,100) sized 1000x800 has centre (600,500), so a 400x300
                                    // form ends at (400,350).
                                    newLoc.Offset( mForm.Owner.Size.Width /2, mForm.Owner.Size.Height /2);
                                    mForm.Location = newLoc;
                                    newLoc.Offset( -mForm.Width/2,-mForm.Height/2);
                                    mForm.Location = newLoc;

                                    AlreadyComputed = true;
                                }
                            }
                        }

                        // Without the owner override, the saved location and size are restored
                        // only if the saved rectangle overlaps the working area of its own screen;
                        // otherwise the designer position stays.
                        if(AlreadyComputed == false)
                        {
                            Rectangle r = new Rectangle(new Point(x,y), new Size(w, h) );
                            if (scr.WorkingArea.IntersectsWith(r) ) 
                            {
                                mForm.Location = new Point(x, y);
                                mForm.Size = new Size(w, h);
                            }
                        }
                    }
                }
                else
                {
                    // No saved values exist yet, as on the first run for this form.
                    if(UseDefault == true)
                    {
                        mForm.Location = new Point(DefaultX,DefaultY);
                    }
                }
                key.Close();
                Console.WriteLine("Restoring Form (" + 
                    mForm.Name + ") Position to : " + mForm.Location);
                mForm.Update();
            }
            catch (Exception) 
            {
            }
        }

        //Form_Closing - save the position of the window when closing
        private void Form_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveWindowPos();
        }

        //Load - restore the window position
        private void Form_Loading(object sender, EventArgs e)
        {
            LoadWindowPos() ;
        }

        //SetupHandlers - creates hooks to those form events that we want to handle automatically
        private void SetupHandlers()
        {
            // Form_Closing does not check e.Cancel, so the position is saved even when the close
            // is cancelled.
            mForm.Closing += new CancelEventHandler(Form_Closing);
            mForm.Load += new EventHandler(Form_Loading);
        }
    }

	/// <summary>
    ///     Custom implementation of Class OOBGap
	/// </summary>
    public class OOBGap
    {
        /// <summary>
        /// OOBGap Class element variable declaration
        /// </summary>
        private double gapNumber;
        private double startGapTime;
        private double endGapTime;
        private double gapTime;
        private int signalCount;
        private bool gapVerified;
        /// <summary>
        /// Each instance carries its own five-slot array reachable through the indexer, so one
        /// instance can hold up to five gaps at indices 0 to 4. Any other index throws
        /// IndexOutOfRangeException.
        /// </summary>
        private OOBGap[] gap = new OOBGap[5];
        /// <summary>
        /// Read by both constructors for the "OOBResTestGapTol" tolerance.
        /// </summary>
        private Config cfgVar = Config.GetInstance();
        private string OOBGapType;
        /// <summary>
        /// Base acceptance windows in seconds. They are per-instance fields, so each constructor
        /// widens them exactly once.
        /// </summary>
        private double gapTimeLowerMarginCOMINIT = 310.40e-9;
        private double gapTimeUpperMarginCOMINIT = 329.60e-9;
        private double gapTimeLowerMarginCOMWAKE = 103.50e-9;
        private double gapTimeUpperMarginCOMWAKE = 109.90e-9;
        private int returnedOOB;
        /// <summary>
        /// Defaults to true; only the six-argument constructor can turn it off, so that
        /// VerifyOOBGap returns false instead of throwing.
        /// </summary>
        private bool throwError = true;

        /// <summary>
        ///     Indexer over the array of OOBGap class objects.
        /// </summary>
        public OOBGap this[int i]
        {
            get
            {
                return this.gap[i];
            }
            set
            {
                this.gap[i] = value;
            }
        }

        /// <summary>
        ///     Number of the gap.
        /// </summary>
        public double gapNum
        {
            get
            {
                return this.gapNumber;
            }
            set
            {
                this.gapNumber = value;
            }
        }

        /// <summary>
        ///     Start time of the gap.
        /// </summary>
        public double startTime
        {
            get
            {
                return this.startGapTime;
            }
            set
            {
                this.startGapTime = value;
            }
        }

        /// <summary>
        ///     End time of the gap.
        /// </summary>
        public double endTime
        {
            get
            {
                return this.endGapTime;
            }
            set
            {
                this.endGapTime = value;
            }
        }

        /// <summary>
        ///     Expected OOB type of the gap.
        /// </summary>
        public string oobType
        {
            get
            {
                return this.OOBGapType;
            }
            set
            {
                this.OOBGapType = value;
            }
        }

        /// <summary>
        ///     OOB type detected for an alternating request (0 = COMINIT, 1 = COMWAKE).
        /// </summary>
        public int alternateRequestReturnedOOB
        {
            get
            {
                return this.returnedOOB;
            }
            set
            {
                this.returnedOOB = value;
            }
        }

        /// Constructuctor declaration
        public OOBGap(double gapNum, double startGap, double endGap, string OOBType, int signalIndexCount)
        {
            this.gapNumber = gapNum;
            this.startGapTime = startGap;
            this.endGapTime = endGap;
            this.OOBGapType = OOBType;
            this.signalCount = signalIndexCount;
            this.gapTime = 0;
            
      
            // The tolerance is read as nanoseconds, scaled to seconds, and applied to both sides
            // of both windows. Example: a value of "2" gives a COMINIT window of 308.40 to 331.60
            // ns and a COMWAKE window of 101.50 to 111.90 ns. A non-numeric value makes the
            // constructor throw FormatException.
            this.gapTimeLowerMarginCOMINIT -= System.Convert.ToDouble(cfgVar.GetVariable("OOBResTestGapTol")) * (1/1e9);
            this.gapTimeUpperMarginCOMINIT += System.Convert.ToDouble(cfgVar.GetVariable("OOBResTestGapTol")) * (1/1e9);
            this.gapTimeLowerMarginCOMWAKE -= System.Convert.ToDouble(cfgVar.GetVariable("OOBResTestGapTol")) * (1 / 1e9);
            this.gapTimeUpperMarginCOMWAKE += System.Convert.ToDouble(cfgVar.GetVariable("OOBResTestGapTol")) * (1 / 1e9);
            
            // Verification happens here, so with throwError true, an out-of-range gap makes the
            // constructor itself throw and no object is returned. The outcome is kept in
            // gapVerified.
            this.gapVerified = this.VerifyOOBGap();
        }

        /// Constructuctor declaration
        public OOBGap(double gapNum, double startGap, double endGap, string OOBType, int signalIndexCount, bool throwError)
        {
            // Assigned first because VerifyOOBGap at the end of this constructor already reads the
            // flag.
            this.throwError = throwError;
            this.gapNumber = gapNum;
            this.startGapTime = startGap;
            this.endGapTime = endGap;
            this.OOBGapType = OOBType;
            this.signalCount = signalIndexCount;
            this.gapTime = 0;
      
            this.gapTimeLowerMarginCOMINIT -= System.Convert.ToDouble(cfgVar.GetVariable("OOBResTestGapTol")) * (1/1e9);
            this.gapTimeUpperMarginCOMINIT += System.Convert.ToDouble(cfgVar.GetVariable("OOBResTestGapTol")) * (1/1e9);
            this.gapTimeLowerMarginCOMWAKE -= System.Convert.ToDouble(cfgVar.GetVariable("OOBResTestGapTol")) * (1 / 1e9);
            this.gapTimeUpperMarginCOMWAKE += System.Convert.ToDouble(cfgVar.GetVariable("OOBResTestGapTol")) * (1 / 1e9);

            this.gapVerified = this.VerifyOOBGap();
        }

        /// <summary>
        /// Computes the width as end minus start and checks it against the window for oobType.
        /// COMINIT and COMRESET share one window and COMWAKE has its own. Any other string is
        /// treated as a request that may be either type and is classified by which window holds the
        /// width.
        /// </summary>
        public bool VerifyOOBGap()
        {
            // Example: a start of 1.000 µs and an end of 1.320 µs give 320 ns, inside the default
            // COMINIT window of 310.40 to 329.60 ns.
            this.gapTime = this.endGapTime - this.startGapTime;

            if (this.OOBGapType == "COMINIT" || this.OOBGapType == "COMRESET")
            {
                // Bounds are inclusive here, so a width exactly on a margin passes.
                if (this.gapTime < this.gapTimeLowerMarginCOMINIT || this.gapTime > this.gapTimeUpperMarginCOMINIT)
                {
                    if (throwError)
                    {
                        throw new OOBInconsistencyException("Inconsistency detected while expecting " + oobType + " Gap" + gapNumber + " at OOB index count " + signalCount + " with after Low Passed Filter detected gap width of " + string.Format(Globals.Format000point00ns, gapTime) + "s", gapNumber, OOBGapType, gapTime, signalCount);
                    }
                    return false;
                }

                return true;
            }
            else if (this.OOBGapType == "COMWAKE")
            {
                if (this.gapTime < this.gapTimeLowerMarginCOMWAKE || this.gapTime > this.gapTimeUpperMarginCOMWAKE)
                {
                    if (throwError)
                    {
                        throw new OOBInconsistencyException("Inconsistency detected while expecting " + oobType + " Gap" + gapNumber + " at OOB index count " + signalCount + " with after Low Passed Filter detected gap width of " + string.Format(Globals.Format000point00ns, gapTime) + "s", gapNumber, OOBGapType, gapTime, signalCount);
                    }
                    return false;
                }
                
                return true;
            }
            else
            {
                // In the alternating case the bounds are exclusive. The COMINIT window is tried
                // first, so it wins if a large tolerance makes the two windows overlap.
                if (this.gapTime > this.gapTimeLowerMarginCOMINIT && this.gapTime < this.gapTimeUpperMarginCOMINIT)
                {
                    // Records which type matched: 0 for COMINIT, 1 for COMWAKE. The value is left
                    // unchanged when neither matches.
                    this.alternateRequestReturnedOOB = 0;
                    return true;
                }
                else if (this.gapTime > this.gapTimeLowerMarginCOMWAKE && this.gapTime < this.gapTimeUpperMarginCOMWAKE)
                {
                    this.alternateRequestReturnedOOB = 1;
                    return true;
                }
                else
                {
                    if (throwError)
                    {
                        throw new OOBInconsistencyException("Inconsistency detected while expecting alternating COMINIT or COMWAKE Gap" + gapNumber + " at OOB index count " + signalCount + " with after Low Passed Filter detected gap width of " + string.Format(Globals.Format000point00ns, gapTime) + "s", gapNumber, OOBGapType, gapTime, signalCount);
                    }
                }
                // Reached only when throwError is false and the width matched neither window.
                return false;
            }
        }
    }

	// Trigger edge 
	public class TriggerPulse
	{
		private double previousEdge;
		private double currentEdge;
        private double pulsegenTriggerPulseWidth;
		private double triggerEdgeNumber;
		private double actualTriggerWidth;
		private bool trigPulseVerified;
		/// <summary>
		/// Per-instance array of 150 slots exposed by the indexer; indices outside 0 to 149 throw.
		/// </summary>
		private TriggerPulse[] trigPulse = new TriggerPulse[150];


		/// <summary>
		///     Indexer over the array of TriggerPulse class objects.
		/// </summary>
		public TriggerPulse this[int i]
		{
			get
			{
				return this.trigPulse[i];
			}
			set
			{
				this.trigPulse[i] = value;
			}
		}

		/// <summary>
		///     Time of the starting trigger edge.
		/// </summary>
		public double startTrigEdge
		{
			get
			{
				return this.previousEdge;
			}
			set
			{
				this.previousEdge = value;
			}
		}

		/// <summary>
		///     Time of the ending trigger edge.
		/// </summary>
		public double endTrigEdge
		{
			get
			{
				return this.currentEdge;
			}
			set
			{
				this.currentEdge = value;
			}
		}

		/// <summary>
		///     Trigger pulse width set on the pulse generator.
		/// </summary>
		public double pulsegenTrigPulseWidth
		{
			get
			{
				return this.pulsegenTriggerPulseWidth;
			}
			set
			{
				this.pulsegenTriggerPulseWidth = value;
			}
		}


        /// <summary>
        ///     Number of the trigger edge.
        /// </summary>
        public double trigEdgeNumber
        {
            get
            {
                return this.triggerEdgeNumber;
            }
            set
            {
                this.triggerEdgeNumber = value;
            }
        }

        /// <summary>
        ///     Measured trigger pulse width.
        /// </summary>
        public double TriggerPulseTime
        {
            get
            {
                return this.actualTriggerWidth;
            }
            set
            {
                this.actualTriggerWidth = value;
            }
        }

		/// Constructuctor declaration
		public TriggerPulse(double previousEdge, double currentEdge, double triggerEdgeNumber, double pulsegenTriggerPulseWidth)
		{
			this.previousEdge = previousEdge;
			this.currentEdge = currentEdge;
            this.triggerEdgeNumber = triggerEdgeNumber;
            this.pulsegenTriggerPulseWidth = pulsegenTriggerPulseWidth;
 
            // VerifyTriggerPulse either returns true or throws, so any constructed object has
            // passed the check.
            this.trigPulseVerified = VerifyTriggerPulse();
		}

        public bool VerifyTriggerPulse()
        {
            this.actualTriggerWidth = (this.currentEdge - this.previousEdge);

		    // A fixed tolerance of 1.5e-6 applies either side, inclusive. Example: a set width of
		    // 10e-6 with edges at 2e-6 and 12.8e-6 gives 10.8e-6, inside 8.5e-6 to 11.5e-6.
		    // Reversed edges give a negative width and fail.
		    if(this.actualTriggerWidth < (this.pulsegenTriggerPulseWidth - 1.5e-6) || this.actualTriggerWidth > (this.pulsegenTriggerPulseWidth + 1.5e-6))
            {

                throw new OOBInconsistencyException("Inconsistency detected at trigger pulse number " + this.triggerEdgeNumber, triggerEdgeNumber);
            }

            return true;

        }
	}

	public class SpeedNegotiation
	{
		private double startEdge;
		private double endEdge;
		private double firstSNPulseWidth;
		private double SNNumber;
		private bool SNPulseVerified;
		private Config cfgVar = Config.GetInstance();
		/// <summary>
		/// Per-instance array of 150 slots exposed by the indexer; indices outside 0 to 149 throw.
		/// </summary>
		private SpeedNegotiation[] speedNegotiation = new SpeedNegotiation[150];
		/// <summary>
		/// Minimum boundary width in seconds. Only this lower bound is checked, so any longer width
		/// passes.
		/// </summary>
		private double minAlignTime = 54.60e-6;


		/// <summary>
		///     Indexer over the array of SpeedNegotiation class objects.
		/// </summary>
		public SpeedNegotiation this[int i]
		{
			get
			{
				return this.speedNegotiation[i];
			}
			set 
			{
				this.speedNegotiation[i] = value;
			}
		}

		/// <summary>
		///     Time of the ending speed negotiation edge.
		/// </summary>
		public double endSNEdge
		{
			get
			{
				return this.endEdge;
			}
			set
			{
				this.endEdge = value;
			}
		}

		/// <summary>
		///     Time of the starting speed negotiation edge.
		/// </summary>
		public double startSNEdge
		{
			get
			{
				return this.startEdge;
			}
			set
			{
				this.startEdge = value;
			}
		}

		/// <summary>
		///     Measured speed negotiation boundary width.
		/// </summary>
		public double firstSNWidth
		{
			get
			{
				return this.firstSNPulseWidth;
			}
			set
			{
				this.firstSNPulseWidth = value;
			}
		}

		/// <summary>
		///     Number of the speed negotiation pulse.
		/// </summary>
		public double SNCountNumber
		{
			get
			{
				return this.SNNumber;
			}
			set
			{
				this.SNNumber = value;
			}
		}

		/// Constructuctor declaration
		public SpeedNegotiation(double startEdge, double endEdge, double speedNegotiationNumber)
		{
			this.startEdge = startEdge;
			this.endEdge = endEdge;
			this.SNNumber = speedNegotiationNumber;

			// The config tolerance is read as microseconds and only lowers the minimum. Example:
			// "1.5" gives 53.10e-6 s.
			this.minAlignTime -= System.Convert.ToDouble(cfgVar.GetVariable("OOBSpeedNegotiationGapTol")) * (1/1e6);

			this.SNPulseVerified = VerifySNPulse();
		}

		public bool VerifySNPulse()
		{
			this.firstSNPulseWidth = this.endEdge - this.startEdge;

			// A width exactly equal to the minimum passes.
			if(this.firstSNPulseWidth < this.minAlignTime)
			{ 

                throw new OOBInconsistencyException("Inconsistency detected at Speed Negotiation pulse number " + (this.SNNumber) + ". Detected Speed Negotiation Boundary Width is " + String.Format(Globals.Format00point0us, firstSNPulseWidth) + "s", SNNumber, "Speed Negotiation", firstSNPulseWidth);
			}

			return true;			
		}

	}

    /// <summary>
    /// Finds the pulse generator amplitude at which the scope's Vpp on ActiveChannel just reaches
    /// VoltageLevel. A scan first steps the amplitude down by 0.01 from its current value to
    /// bracket the target. A bisection then narrows the bracket to under 0.001, always driving both
    /// generator outputs to the same amplitude.
    /// </summary>
    public class CalibratePulseLevelStep : TestStepLib.Steps.TestStep
    {
        // This is a device ie sicl, dcom object
        SiclDevice mDevice;

        // Non Visual stuff
        [XmlAttribute("VoltageLevel")]
        public string VoltageLevel = null;
        [XmlAttribute("ActiveChannel")]
        public string ActiveChannel = null;

        private String mDeviceName = "scope";

        [XmlAttribute("DeviceName")]
        public string DeviceName
        {
            get
            {
                return mDeviceName;
            }
            set
            {
                mDeviceName = value;
                // The setter runs when the attribute is deserialised as well, so the cached device
                // is refreshed as soon as a name arrives.
                mUpdateDevice();
            }
        }

        /// <summary>
        /// Updates the device variable based on the device name
        /// Call this after updating mDeviceName or the device registry
        /// </summary>
        private void mUpdateDevice()
        {
            mDevice = SiclDevices.GetDevice(this.DeviceName);
        }

        public CalibratePulseLevelStep() { }

        public override bool ImplementPerformStep()
        {
            
            float goodVoltage = 0;
            float badVoltage = 0;
            float error = 100;
            float measuredVpp = 0;
            bool overLimit = false;

            
            // A VoltageLevel that does not convert to a number throws here, before any instrument
            // is connected.
            float desiredVpp = Convert.ToSingle(this.Eval.SubstituteVars(VoltageLevel));
            String channel = this.Eval.SubstituteVars(ActiveChannel);
            if (mDevice == null)
            {
                mUpdateDevice();
            }

            // A failed lookup stops the step before any connection is made.
            if(mDevice == null)
            {
                throw new Exception("device not found: " + DeviceName);
            }

            Sicl siclScope;
            SiclDevice pulsegenDevice;
            Sicl pulsegenObj; 
            siclScope = FW.IO.Scope;
            // The device named by DeviceName is the one driven as the pulse generator below.
            pulsegenDevice = SiclDevices.GetDevice(DeviceName);
            pulsegenObj = FW.IO.GetConnection(pulsegenDevice.DeviceName);

            try
            {
                siclScope.Connect();
                pulsegenObj.Connect();

                // Scan thresholds: Vpp at or above 110% of the target marks an amplitude as high,
                // at or above 90% as close, and anything lower ends the scan. Example: a target of
                // 0.4 gives 0.44 and 0.36.
                float minGoodMeasuredVpp = desiredVpp * 1.1f;
                float minAcceptableMeasuredVpp = desiredVpp * 0.9f;

                // The reply has its trailing NUL and newline trimmed and is parsed with the
                // invariant culture, so a '.' decimal reads correctly under any locale.
                float testVoltage = Convert.ToSingle(pulsegenObj.Query(":SOUR:VOLT1:AMPL?").Trim('\0').Trim('\n'), CultureInfo.InvariantCulture);
                // The scan runs only while the amplitude lies between 0.01 and 0.3 inclusive. A
                // starting amplitude outside that range skips it, leaving goodVoltage and
                // badVoltage at 0.
                while(testVoltage <= 0.3 && testVoltage >= 0.01 && overLimit != true)
                {   
                    // Get the Vpp
                    siclScope.Output(":CDIS");
                    System.Threading.Thread.Sleep(100);
                    siclScope.Output(":DIG");
                    System.Threading.Thread.Sleep(100);
                    // A fresh acquisition follows the display clear, so this Vpp belongs to the
                    // amplitude currently set.
                    measuredVpp = Convert.ToSingle(siclScope.Query(":MEAS:VPP? " + channel).Trim('\0').Trim('\n'), CultureInfo.InvariantCulture);
                    
                    // Because the amplitude only decreases, goodVoltage ends as the lowest scanned
                    // amplitude reaching 110%, and badVoltage as the lowest reaching only 90%.
                    // Together they form the bracket for the bisection.
                    if(measuredVpp >= minGoodMeasuredVpp)
                    {
                        goodVoltage = testVoltage;
                    }

                    else if(measuredVpp >= minAcceptableMeasuredVpp)
                    {
                        badVoltage = testVoltage;
                    }
                    else
                    {
                        overLimit = true;
                    }

                    // The decrement comes after measuring, so when the scan ends, testVoltage is
                    // 0.01 below the last measured amplitude and has already been sent to both
                    // outputs.
                    testVoltage = testVoltage - .01f;
                    pulsegenObj.Output(":SOUR:VOLT1:AMPL " + testVoltage.ToString(CultureInfo.InvariantCulture));
                    pulsegenObj.Output(":SOUR:VOLT2:AMPL " + testVoltage.ToString(CultureInfo.InvariantCulture));
                }

                // Sets the channel scale from the last scan Vpp divided by 8 and raised by 15%.
                // Example: a Vpp of 0.4 gives 0.0575.
                siclScope.Output(":" + channel + ":SCAL " + (measuredVpp/8.0 * 1.15).ToString(CultureInfo.InvariantCulture));

                overLimit = false;

                // error starts at 100, so the bisection runs at least once. Each pass measures,
                // moves goodVoltage or badVoltage to the current amplitude, and takes the
                // midpoint. Example: bad 0.12 and good 0.15 try 0.135; if it meets the target,
                // good becomes 0.135, error becomes 0.015, and 0.1275 is tried next.
                while(error >= 0.001f)
                {
                    // The midpoint computed at the end of the previous pass is written out before
                    // it is measured.
                    pulsegenObj.Output(":SOUR:VOLT1:AMPL " + testVoltage.ToString(CultureInfo.InvariantCulture));
                    pulsegenObj.Output(":SOUR:VOLT2:AMPL " + testVoltage.ToString(CultureInfo.InvariantCulture));

                    // Get the Vpp
                    siclScope.Output(":CDIS");
                    System.Threading.Thread.Sleep(100);
                    siclScope.Output(":DIG");
                    System.Threading.Thread.Sleep(100);
                    measuredVpp = Convert.ToSingle(siclScope.Query(":MEAS:VPP? " + channel).Trim('\0').Trim('\n'), CultureInfo.InvariantCulture);
                    
                    // Here the comparison is against the exact target rather than the 90% and 110%
                    // scan thresholds.
                    if(measuredVpp >= desiredVpp)
                    {
                        goodVoltage = testVoltage;
                        error = goodVoltage - badVoltage;
                        testVoltage = badVoltage + (goodVoltage - badVoltage)/2;
                    }
                    else
                    {
                        badVoltage = testVoltage;
                        error = goodVoltage - badVoltage;
                        testVoltage = badVoltage + (goodVoltage - badVoltage)/2;
                    }
                }
                // A negative error means no amplitude at or above the target was found (goodVoltage
                // stayed 0), so there was nothing to bisect to.
                if (error < 0)
                    throw new Exception("No pulse generator amplitude gave the desired Vpp of " + desiredVpp + " V on " + channel);

            }
            catch(Exception ex)
            {
                // The message is shown and the exception rethrown unchanged, so the step still
                // fails; the finally block then disconnects both instruments.
                UserMsg.Tell(ex.Message, UserMsg.EMsgType.SICL);
                throw;
            }
            finally
            {
                pulsegenObj.Disconnect();
                siclScope.Disconnect();
            }
            return base.ImplementPerformStep();
        }
    }

    /// <summary>
    /// Converts ActualValue to a number and formats it with two decimals, adding an SI prefix when
    /// Notation is "ON" and appending Unit. The text is stored in the Config variable named by
    /// BaseVariable. Any failure is rethrown as a plain Exception whose message begins with the
    /// step name.
    /// </summary>
    public class TextFormating : TestStepLib.Steps.TestStep
    {
        [XmlAttribute]
        public string BaseVariable;
        [XmlAttribute]
        public string ActualValue;
        [XmlAttribute]
        public string Unit;
        [XmlAttribute]
        public string Notation = "ON";

        public TextFormating()
        {
        }

        override public bool ImplementPerformStep()
        {
            try
            {
                // Example with Notation "ON" and Unit "s": 0.000000123 formats as 1.230000E-007,
                // and exponent -7 selects "n". Dividing by 1E-9 gives 123, stored as "123.00ns".
                // Zero has exponent 0 and becomes "0.00s".
                double value = Convert.ToDouble(Eval.SubstituteVars(ActualValue));
                String valueString;
                if (Notation == "ON")
                {
                    String SN = GetScientificNotation(value);
                    value /= SNToMultiplier(SN);
                    // Rounding happens after the prefix is chosen, so 999.999 keeps no prefix and
                    // becomes "1000.00".
                    valueString = value.ToString("0.00");
                    valueString += SN;
                }
                else
                {
                    // Any Notation other than exactly "ON" uses plain two-decimal formatting, so
                    // 0.000000123 becomes "0.00".
                    valueString = value.ToString("0.00");
                }
                valueString += Unit;
                Config.GetInstance().SetVariable(BaseVariable, valueString);
            }
            catch (Exception e)
            {
                // Only the message survives; the original exception type and stack trace are
                // dropped.
                throw new Exception("Exception in TextFormating:\n" + e.Message);
            }
            return base.ImplementPerformStep();
        }

        /// <summary>
        /// Picks one prefix per three decades of the exponent: -9 to -7 give "n", -3 to -1 give
        /// "m", 0 to 2 give none, and 3 to 5 give "K". Exponents of -13 and below all give "f", and
        /// 9 and above all give "G", so 5E12 becomes "5000.00G".
        /// </summary>
        private String GetScientificNotation(double Number)
        {
            String Format = "E";
            String numberToString = Number.ToString(Format); // ex. 1.12E-11
            // Splitting on 'E' also works for negative values. Text without an 'E', such as NaN,
            // has no parts[1] and throws.
            String[] parts = numberToString.Split(new char[] { 'E' });
            int powers = Convert.ToInt32(parts[1]);
            if (powers < -12)
            {
                return "f";
            }
            else if (powers < -9)
            {
                return "p";
            }
            else if (powers < -6)
            {
                return "n";
            }
            else if (powers < -3)
            {
                return "u";
            }
            else if (powers < 0)
            {
                return "m";
            }
            else if (powers < 3)
            {
                return "";
            }
            else if (powers < 6)
            {
                return "K";
            }
            else if (powers < 9)
            {
                return "M";
            }
            else
            {
                return "G";
            }
        }
        /// <summary>
        /// Inverse of the prefix table. "" and any unknown string map to 1, leaving the value
        /// unchanged.
        /// </summary>
        private double SNToMultiplier(String sn)
        {
            switch (sn)
            {
                case "G":
                    return 1E9;
                case "M":
                    return 1E6;
                case "K":
                    return 1E3;
                case "m":
                    return 1E-3;
                case "u":
                    return 1E-6;
                case "n":
                    return 1E-9;
                case "p":
                    return 1E-12;
                case "f":
                    return 1E-15;
                default:
                    return 1;
            }
        }
    }

    // Get waveform (Data+Time) array from scope
    public class GetWaveform : TestStepLib.Steps.TestStep
    {
        /// <summary>
        /// Filled by ReadWaveform. The getters hand out these same arrays, so callers see the
        /// latest read.
        /// </summary>
        private double[] arWaveform;
        private double[] arTime;

        //returns the data array of the waveform off of the oscilloscope
        public double[] GetWaveformArray()
        {
            return arWaveform;
        }

        //returns the time array of the waveform off of the oscilloscope
        public double[] GetTimeArray()
        {
            return arTime;
        }

        //Get the waveform x&y arrays
        public double[] ReadWaveform(Sicl Scope, string strChan_p)
        {
            // Headers are turned off so each query reply is a bare number that Convert can parse.
            // LSB-first WORD format sends 16-bit little-endian samples, which BitConverter.ToInt16
            // decodes correctly on a little-endian host.
            Scope.Output(":SYSTEM:HEADER OFF");
            Scope.Output(":wav:source " + strChan_p);
            Scope.Output(":WAV:BYT LSBF");
            Scope.Output(":WAV:FORM WORD");
            // Each sample becomes (raw - yref) * yinc + yorg, with time (index - xref) * xinc +
            // xorg. Example: raw 1000, yref 0, yinc 1e-4 and yorg 0.02 give 0.12.
            double yorg = Convert.ToDouble(Scope.Query(":waveform:yor?"), CultureInfo.InvariantCulture);
            double yinc = Convert.ToDouble(Scope.Query(":waveform:yinc?"), CultureInfo.InvariantCulture);
            double yref = Convert.ToDouble(Scope.Query(":waveform:yref?"), CultureInfo.InvariantCulture);
            double xorg = Convert.ToDouble(Scope.Query(":waveform:xor?"), CultureInfo.InvariantCulture);
            double xinc = Convert.ToDouble(Scope.Query(":waveform:xinc?"), CultureInfo.InvariantCulture);
            double xref = Convert.ToDouble(Scope.Query(":waveform:xref?"), CultureInfo.InvariantCulture);
            // Preallocated from the point count. If the block header below is not recognised, this
            // zero-filled array is returned and arTime keeps whatever it held before.
            arWaveform = new double[Convert.ToInt32(Scope.Query(":wav:poin?"))];
            Scope.Output(":WAVeform:DATA?");
            byte tByte = Scope.ReadByte();
            // A first byte of 35 is taken as the start of a length-prefixed block: one digit
            // saying how many length digits follow, then the length itself.
            if (tByte == 35)
            {
                tByte = Scope.ReadByte();
                // Subtracting 48 turns the ASCII digit into its value. Example: a header digit of
                // 4 followed by "2000" means 2000 data bytes; 2001 are requested, giving 1000
                // samples.
                int ByteLength = tByte - 48;
                string strLength = Scope.ReadString(ByteLength);
                int length = Convert.ToInt32(strLength) + 1;
                int ActualRecv = 0;
                byte[] buff = Scope.ReadBinary(length, ref ActualRecv);
                arWaveform = new double[ActualRecv / 2];
                arTime = new double[ActualRecv / 2];
                // Steps two bytes per sample up to the announced data length, so the extra
                // requested byte is never decoded.
                for (int i = 0; i < (length - 1); i = i + 2)
                {
                    arWaveform[(i / 2)] = BitConverter.ToInt16(buff, i);
                    arWaveform[(i / 2)] = ((arWaveform[(i / 2)] - yref) * yinc) + yorg;
                    arTime[(i / 2)] = (((i / 2) - xref) * xinc) + xorg;
                }
            }
            // The error queue is queried until it answers exactly "0\n". The non-zero start value
            // guarantees at least one query.
            String strErr = "410";
            while (strErr != "0\n")
            {
                strErr = Scope.Query("SYST:ERR?");
            }
            return arWaveform;
        }

        //Write the waveform to a file 
        public void writeWaveformToFile(string strFilepath_p, string strFilename_p, double[] arData_p, double[] arTime_p)
        {

            // The file name is appended directly, so strFilepath_p must end with a path separator.
            // Example: "C:\\data\\" and "wave.txt" give C:\data\wave.txt.
            if (!System.IO.Directory.Exists(strFilepath_p))
            {
                System.IO.Directory.CreateDirectory(strFilepath_p);
            }
            // CreateText overwrites an existing file of the same name.
            using (System.IO.StreamWriter file = System.IO.File.CreateText(strFilepath_p + strFilename_p))
            {
                for (int i = 0; i < arData_p.Length; i++)
                {
                    // Writes one tab-separated time and value pair per line, in the current
                    // culture's number format. arTime_p must be at least as long as arData_p.
                    file.WriteLine("" + arTime_p[i] + "\t" + arData_p[i]);

                }
                file.Close();
            }
        }
    }

    /// <summary>
    /// AskUserResetDUT catches this type separately and reports it as a user cancellation rather
    /// than an error.
    /// </summary>
    public class CancelTestException : Exception
    {
        public CancelTestException(string message) : base(message)
        {
        }
    }

	/// <summary>
	/// Asks the operator to reset the device under test, then passes the scope and a retry prompt
	/// to Cust_Statics.Cust_RetryTriggerStatic. The test is cancelled on a user cancel or any
	/// error. ImplementPerformStep returns true directly rather than the base result.
	/// </summary>
	public class Cust_HostAskUserResetDUT : TestStepLib.Steps.TestStep
	{
		Config cfgVar = Config.GetInstance();

		public Cust_HostAskUserResetDUT()
		{ }
		override public bool ImplementPerformStep()
		{
			AskUserResetDUT();
			return true;
		}



		public void AskUserResetDUT()
		{
			// The pulse generator connection is fetched by the fixed name "pulsegen" and is
			// written to only in debug mode.
			Sicl pulseObj = FW.IO.GetConnection("pulsegen");
			Sicl scope = FW.IO.Scope;

			// This first prompt sits outside the try, so a failure here is not turned into a test
			// cancellation.
			UserMsg.Tell("The following sequence is recommended to capture a COMRESET signal from the Host DUT: \n" +
				"1)\tPress and release the DUT RESET button. \n\n" +
				"\t\t--OR ALTERNATIVELY--\n\n" +
				"\t\tPower off and then Power on the DUT again.\n\n" +
				"2)\tClick OK to close this message dialog.", "RESETDUT", UserMsg.EMsgType.OkOnly);
			try
			{

				// The check is an exact, case-sensitive match on "True". In that mode, both
				// generator outputs are set from a config value that is parsed with the current
				// culture and sent with an invariant decimal point and an mV suffix.
				if (cfgVar.GetVariable("UserDebugMode") == "True")
				{
					double dPPSource = Convert.ToDouble(cfgVar.GetVariable("81134OOBVpp"));
					pulseObj.Output(":VOLT1 " + dPPSource.ToString(CultureInfo.InvariantCulture) + "mV");
					pulseObj.Output(":VOLT2 " + dPPSource.ToString(CultureInfo.InvariantCulture) + "mV");
				}

				scope.Output(":CDISPLAY");

					// A CancelTestException from this call is reported as a user cancel by the
					// first catch; any other exception lands in the second.
					Cust_Statics.Cust_RetryTriggerStatic(scope, "Trigger not found, please try again!\n\n" +
						"The following sequence is recommended to capture a COMRESET signal from the Host DUT: \n" +
						"1)\tPress and release the DUT RESET button. \n\n" +
						"\t\t--OR ALTERNATIVELY--\n\n" +
						"\t\tPower off and then Power on the DUT again.\n\n" +
						"2)\tClick RETRY to reattempt COMRESET signal acquisition or CANCEL to exit the test.", "RESETDUT");


				System.Threading.Thread.Sleep(3000);
				
			}
			catch (CancelTestException)
			{
				// Neither catch rethrows, so after CancelTest the step still returns true.
				UserMsg.Tell("RESET DUT operation cancelled by user.", UserMsg.EMsgType.OkOnly);
				CancelTest();
			}
			catch (Exception ex)
			{
				UserMsg.Tell("Error thrown: \n" + ex.Message + "\nfrom Cust_HostAskUserResetDUT->AskUserResetDUT", UserMsg.EMsgType.SICL);
				CancelTest();
			}
		}

		
	}

	/// <summary>
	/// Only a pulsegenok that substitutes to exactly "1.0" passes, so "1" or "1.00" leads to
	/// Test.CancelTest(false) after a message. The base result is returned either way.
	/// </summary>
	public class VerifyPulseGenStep : TestStepLib.Steps.TestStep
	{
		[XmlAttribute("timeout")]
		public string timeout = "15000";
		[XmlAttribute("pulsegenok")]
		public string pulsegenok = "0.0";

		public VerifyPulseGenStep() { }

		override public bool ImplementPerformStep()
		{
			Eval.SubstituteVars(this.timeout);
			String sPulseGenOK = Eval.SubstituteVars(this.pulsegenok);

			try
			{
				if (sPulseGenOK == "1.0")
				{
					SiclDevice pulsegen = SiclDevices.GetDevice("pulsegen");
					// Any exception from the lookup is reported and cancels the test through the
					// catch below.
					Sicl pulseObj = FW.IO.GetConnection(pulsegen.DeviceName);

					
				}
				else
				{
					UserMsg.Tell("81134A Pulse Generator is not properly configured. Please configure Pulse Generator at the Set Up tab, before performing the test again.", UserMsg.EMsgType.SICL);
					Test.CancelTest(false);
				}

			}
			catch (Exception ex)
			{
				UserMsg.Tell("Error sending commands to 81134A.\nError: " + ex.Message, UserMsg.EMsgType.SICL);
				Test.CancelTest(false);
			}


			return base.ImplementPerformStep();
		}

	}

	public class TriggerNotFoundException : Exception
	{
		public TriggerNotFoundException(string message) : base(message)
		{
		}
	}

	// Build the channel-specific search string
	public class GetSearchString : TestStepLib.Steps.TestStep
	{
		[XmlAttribute]
		public string Channel = "";
		[XmlAttribute]
		public string SearchString = "";

		public GetSearchString()
		{
		}


		override public bool ImplementPerformStep()
		{
            String sRV = "";
			string sChannel = this.Eval.SubstituteVars(Channel);
			string sBaseSearchStr = this.Eval.SubstituteVars(SearchString);

			try
			{
				// Matching is exact and case-sensitive; any other channel, such as "chan1", leaves
				// sRV empty.
				switch(sChannel)
				{
					case "CHAN1":
                        sRV = sBaseSearchStr + "(1)";
						break;
					case "CHAN2":
                        sRV = sBaseSearchStr + "(2)";
						break;
					case "CHAN3":
                        sRV = sBaseSearchStr + "(3)";
						break;
					case "CHAN4":
                        sRV = sBaseSearchStr + "(4)";
						break;
					case "FUNC1":
                        sRV = sBaseSearchStr + "(f1)";
						break;
					case "FUNC2":
                        sRV = sBaseSearchStr + "(f2)";
						break;
					case "FUNC3":
                        sRV = sBaseSearchStr + "(f3)";
						break;
					case "FUNC4":
                        sRV = sBaseSearchStr + "(f4)";
						break;
				}
			}
			catch(Exception)
			{
				throw new Exception("There was an error while performing GetSearchStringStep.");
			}
			finally
			{
				// Because this runs in finally, the variable is always overwritten, with an empty
				// string when nothing matched or an exception occurred.
				Config.GetInstance().SetVariable("SearchString", sRV);
			}
			return base.ImplementPerformStep ();
		}
	}
}
