using System;
using System.Security;
using System.Windows.Forms;


using AgtAppUtilClass;
using AutomatedTestEngine;
using TestStepLib.Steps;
using TestStepLib.Max;
using System.Drawing;
using System.Xml.Serialization;
using System.IO;

namespace Agilent.Velmevio.Apps.SATA2
{
	/// <summary>
	/// class that defines the functionality of a OOB Pattern Setup step.
	/// This step custom pattern based on the user define wake time
	/// </summary>

	///<version = V1.0.0    date=18-Mar-09-------------------------
	///  This is the initial release version of the 
	///  new MAX SATA2 version
	///--------------------------------------->
public class CustomPatternStep : TestStepLib.Steps.TestStep
{
    [XmlAttribute("DelayTime")]
    public string DelayTime = "";
    [XmlAttribute("DUT")]
    public string DUT = "";
    [XmlAttribute("AppPath")]
    public string AppPath = "";

    //<summary>
    // default constructor
    //</summary>
        
    public CustomPatternStep()
    {
    }

    public override bool ImplementPerformStep()
    {
            // DelayTime goes through variable substitution and then float.Parse, so an empty or
            // non-numeric result throws here, before any file is touched.
            float totalDelay = float.Parse(Eval.SubstituteVars(DelayTime));
            string oobDir = Eval.SubstituteVars(AppPath) + "\\app\\81134\\OOB\\";
        //check to see if the case where DUT take too long to respond
        if (totalDelay > 12)
        {
            // A total delay above 12 is taken as the device never answering, so no pattern files
            // are built and the test is cancelled.
            UserMsg.Tell("No responses from DUT. Please verify connection and try again.", UserMsg.EMsgType.MSG_FATAL);

            Test.CancelTest();
            return base.ImplementPerformStep();
        }
        string DUTString = Eval.SubstituteVars(DUT);

        // cmd, size and val are parallel arrays indexed by the same j, so all three must keep
        // eleven entries in the same order.
        string[] cmd ={ "PulseGenComWake", 
                          "PulseGenComInit173",
                          "PulseGenComInit527",
                          "PulseGenComWake103",
                          "PulseGenComWake110",
                          "PulseGenComWake177",
                          "PulseGenComWake33",
                          "PulseGenComWakeDrive" ,
                          "PulseGenSquelch"   ,
                          "PulseGenComInit306" ,
                          "PulseGenComInit334"         };
            
            //The Size of each generated Bits length due to changing DUT total delay time
            //OOB pulse gen test file
            string[] size ={"43800", //166
                              "4768",  //173
                              "5408",   //527
                              "21312",  //103
                              "21312",  //110
                              "21440",  //177
                              "21184",   //331
                              "340712", //662
                              "47424",   //827
                              "4992",  //306
                              "5056"};  //334
            //Custom patterns replacement variables
            string[] val ={"OneEightNineSix", 
                                "%Custom%", 
                                "%Custom%",
                                "%Custom%",
                                "%Custom%",
                                "%Custom%",
                                "%Custom%",
                                "ThreeSevenSixEight",
                                "ThreeSevenSixEight",
                                "%Custom%",
                                "%Custom%"};

           
            //variables to be used in the file reading/writing
            string templateFileName = "";
            string customFileName = "";
           
            //convert the user define total delay time into the bits value
            int totalBits = Convert.ToInt32(totalDelay / 0.0000000006666666666666666);
            // Rounds the bit count down to a whole number of bytes, e.g. 1503 bits becomes 1496.
            totalBits = totalBits - (totalBits % 8);
            
            // Host and device use opposite offsets: 1248 bits are removed for a host and 768 added
            // otherwise. The division by 4 scales bits to filler characters. A short host delay
            // can make this negative, and then no filler is written.
            int nFillerBits;
            
            //minimum bits count due to the inclusion of the wake dirve
            if ((DUTString == "Host") || (DUTString == "HOST"))
            {
                //adjust the total bits down because of the inclusion of the
                //typical wakedrive at the end of the pattern to calculate the
                //number of filler bits needed
                nFillerBits = (totalBits - 1248) / 4;
            }
            else
            {
                //account for the variabilty in the wake drive
                nFillerBits = (totalBits + 768) / 4;
            }
            
            try
            {
                int j;
                // The bound of 10 is tied to the eleven entries in each array.
                for (j = 0; j <= 10; j++)
                {
                    int pad;
                    string filler;
                    string cmdtext;
                    string strCmdSize;

                    pad = 0;
                    filler = "";

                    templateFileName = oobDir + cmd[j] + "_Template.cmd";
                    customFileName = oobDir + cmd[j] + "_Custom.cmd";

                    // Any earlier custom file is removed so a failed write cannot leave the
                    // previous run's pattern in place.
                    if (File.Exists(customFileName))
                    {
                        File.Delete(customFileName);
                    }

                    pad = nFillerBits;
                    
                    // See how many bits were needed to fill the remaining bytes
                    strCmdSize = (nFillerBits + Convert.ToInt32(size[j])).ToString();
                    // Pads filler plus base size up to the next multiple of 32. For example, with
                    // 1000 filler bits and size 4768 the total is 5768, and 5768 % 32 is 8, so pad
                    // becomes 1024 and the size written is 5792.
                    if ((nFillerBits + Convert.ToInt32(size[j])) % 32 != 0)
                    {
                        pad = 32 - ((nFillerBits + Convert.ToInt32(size[j])) % 32) + nFillerBits;
                        strCmdSize = (pad + Convert.ToInt32(size[j])).ToString();
                    }
                        
                    // Create the filler                  
                    for (int i = 1; i <= pad; i++)
                    {
                        // Builds the filler one character at a time, so the cost grows with the
                        // square of pad.
                        filler = filler + "0";
                    }
                    

                    //read template file into one huge string for replacing data
                    StreamReader reader = new StreamReader(templateFileName);
                    cmdtext = reader.ReadToEnd();
                    reader.Close();

                    //get size of pattern and prepend length count for pattern header
                    // Puts the digit count of the size in front of it, e.g. "5792" becomes
                    // "45792", so the header carries its own length.
                    strCmdSize = strCmdSize.Length + strCmdSize;
                    
                    //replace variables in template with specific data
                    cmdtext = cmdtext.Replace("NumberOfByte", strCmdSize);
                    // Only the token for this pattern in val is replaced. Entries that share a
                    // token all get the same filler.
                    cmdtext = cmdtext.Replace(val[j], filler);

                    // Wake the filler is in pat file and write the file
                    using (StreamWriter writer = new StreamWriter(customFileName))
                    {
                        writer.Write(cmdtext);       
                        writer.Close();
                    }
                    
                    double OOBTimingAdjust;
                    // These variables are overwritten on every pass, so only the values from the
                    // last pattern (index 10) remain after the loop.
                    OOBTimingAdjust = Convert.ToDouble(pad) * 4 * 0.0000000006666666666666666 + 0.00000224;

                    Eval.SetVar("PulseGenComWakeStartTime", OOBTimingAdjust);

                    Eval.SetVar("HoldOffTime", ((Convert.ToDouble(pad) + 10100) * 4 * 0.0000000006666666666666666 + 0.000001));

                }
            }
            catch (Exception)
            {
                // Every failure, including a missing template or a bad size entry, comes out as
                // this one message and the original exception is lost.
                throw (new Exception("There was an error while creating custom patterns for the OOB test."));
            }
        return base.ImplementPerformStep();
    }

    
   }
}
