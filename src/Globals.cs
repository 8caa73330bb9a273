/*
 * Holds process-wide static values: log format strings, the pulsegen calibration table and
 * interpolation inputs, and scope limits with a deep-memory test flag. Each is exposed through a
 * plain static get/set property, so every caller shares one copy.
 */
using System;
using AutomatedTestEngine;
using TestStepLib.Steps;
using TestStepLib;
using AgtAppUtilClass;
using Microsoft.Win32;
using AgilentATE.Framework;
using System.Collections.Generic;

namespace Agilent.Velmevio.Apps.SATA2
{
	public class Globals
	{
		//Format for log output
    
		
		public static string Format000point00ns = "{0:000.00e+00}";
		/// <summary>
		/// Examples for 1.5e-6: the us format gives 15.0e-07, and the ns format above gives
		/// 150.00e-08.
		/// </summary>
		public static string Format00point0us = "{0:00.0e+00}";		
		
		
		//Static variable for storing the pulsegen Calibration table
		//This will be used as a static global variable because saving the 
		//table in Config causes a MaxStringSize Exception
		private static double mMaxEnhancedBW = 0.0;
		private static double mMaxMemoryAtFullSampleRate = 0;
		private static double mMaxSRate = 0;
		private static bool mShowDeepMemoryTests = false;
		/// <summary>
		/// Null until assigned. The property hands out this same dictionary reference rather than a
		/// copy.
		/// </summary>
		public static Dictionary<double, double> mPulsegenCalValueStatic;
		public static decimal[] mInterpolationInputs;

		/// <summary>
		/// Every member is static, so an instance carries no state.
		/// </summary>
		public Globals()
		{
		}
		public static Dictionary<double, double> PulsegenCalValueStatic
		{
			get
			{
				return Globals.mPulsegenCalValueStatic;
			}
			set
			{
				Globals.mPulsegenCalValueStatic = value;
			}
		}
		
		public static decimal[] InterpolationInputs
		{
			get
			{
				return Globals.mInterpolationInputs;
			}
			set
			{
				Globals.mInterpolationInputs = value;
			}
		}

		public static double MaxEnhancedBW
		{
			get
			{
				return mMaxEnhancedBW;
			}
			set
			{
				mMaxEnhancedBW = value;
			}
		}
		public static double MaxMemoryAtFullSampleRate
		{
			get
			{
				return mMaxMemoryAtFullSampleRate;
			}
			set
			{
				mMaxMemoryAtFullSampleRate = value;
			}
		}
		public static double MaxSRate
		{
			get
			{
				return mMaxSRate;
			}
			set
			{
				mMaxSRate = value;
			}
		}
		public static bool ShowDeepMemoryTests
		{
			get
			{
				return mShowDeepMemoryTests;
			}
			set
			{
				mShowDeepMemoryTests = value;
			}
		}
	}
}
