using System;
using System.Security.Cryptography;
using AgilentATE.Framework;
using System.Windows.Forms;
using System.Collections;
using System.Xml.Serialization;
using System.Xml;
using System.ComponentModel;
using AgtAppUtilClass;
using AgilentATE.Framework.Automator;
using TestStepLib.Steps;

namespace Agilent.Velmevio.Apps.SATA2
{
	public class Probe
	{
		[XmlAttribute("Channel")]
		public string m_sChannel;
		[XmlAttribute("Description")]
		public string m_sDesc;
		[XmlAttribute("Type")]
		public string m_sType = "DIFF";

		public Probe() 
		{
		}
	}

	/// <summary>
	/// Step that check the probe type matches with given input.
	/// </summary>
	public class CheckProbeType : TestStepLib.Steps.TestStep	
	{
		[XmlArray("Probes")]
		[XmlArrayItem("Probe", typeof(Probe))]
		public ArrayList m_arrProbes;
		public string	Message;

		public CheckProbeType() 
		{
			m_arrProbes = new ArrayList();
		}

		/// <summary>
		/// The method performas TestStep action by implementing the abstract
		/// method TestStep.ImplementPerformStep(). This method Query the channel
		/// to see if the actual probe configuration is matched to the given setup.
		/// </summary>
		/// 

		#region PerformStep

		public override bool ImplementPerformStep()
		{
			bool		bRet = true;
            AgtAppUtilClass.Sicl ScopeIO = AgilentATE.Framework.FW.IO.Scope;
			string		sMsg = "Error in probe configuration.\nProbe\tExpect\tActual\tDesc\n";
			sMsg		+= "-----\t------\t------\t----\n";
			try
			{
				ScopeIO.Connect();
				foreach(Probe probe in m_arrProbes)
				{
					string sCh	= "";
                    sCh			= Eval.SubstituteVars(probe.m_sChannel);
					// Channels whose name substitutes to an empty string are skipped without being
					// checked.
					if (sCh.Length > 0)
					{
						string sProbeType = "";
						sProbeType = ScopeIO.Query(":" + sCh + ":PROBE:STYPE?");
						if (sProbeType.Length >= 4)
						{
							// Only the first four characters of the reply are compared,
							// case-insensitively, against the expected type.
							sProbeType = sProbeType.Substring(0, 4);
						}
						if (sProbeType.ToUpper() != probe.m_sType.ToUpper())
						{
							bRet	= false;
							sMsg	+= sCh + "\t" +  probe.m_sType
								+ "\t" +  sProbeType + "\t" +  probe.m_sDesc +"\n";
						}
					}
				}

				sMsg	+= "Please change probe type accordingly before proceed.\n";
				sMsg	+= Message;
			}

			catch (Exception e)
			{
				// An exception fails the check, as the remaining probes were not verified.
				bRet	= false;
				TestStepLib.AppDebug.DoException(e, "Error Performing CheckProbeType.");
			}

			finally
			{
				ScopeIO.Disconnect();
			}

			if (!bRet)
			{
				UserMsg.Tell(sMsg, UserMsg.EMsgType.emsgError);
			}
			return bRet;
		}

		#endregion

	}
}
