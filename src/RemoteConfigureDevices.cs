/*
 * Sets the pulse generator's address, either an IP address or a SICL address, and stores it under
 * the current user's SATA registry key. It points the "pulsegen" SICL device at that address and
 * tests the link with an identification query. GetConnectionIP and GetConnectionSicl are the entry
 * points: each sets the mode through radioIP and radioSICL, takes the given address or the stored
 * one, and writes it to the registry. Each then runs the test through GetIDN and mTestConnection
 * and publishes the result as the UsePG config variable. m_PulseGenStatus and SucessFlag hold that
 * result as "true" or "false".
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Win32;
using AgtAppUtilClass;
using TestStepLib;
using TestStepLib.Expressions;
using TestStepLib.Steps;
using AgilentATE;
using AgilentATE.Framework;

namespace Agilent.Velmevio.Apps.SATA2
{
    public class RemoteConfigureDevices : TestStep
    {

        /// <summary>
        /// Identification query; its reply is shown to the user when the connection works.
        /// </summary>
        private const System.String QUERY_COMMAND = "*IDN?"; 
        
        private enum AddressMode
        {
            IpAddress,
            SiclAddress
        }


        /// <summary>
        /// radioIP and radioSICL select the address mode, but mActSettings derives mAddressMode
        /// from radioIP alone.
        /// </summary>
        private bool radioIP = true;
        private bool radioSICL;
        private AddressMode mAddressMode;
        /// <summary>
        /// Result of the last connection test, "true" or "false", read through PulseGenStatus.
        /// </summary>
        private String m_PulseGenStatus = "false";
        private String m_OldPulseGenStatus = "";
        public RemoteConfigureDevices()
            : base()
        {
        }


        private String txtIPAddress = "";
        private String txtSICLAddress = "";

        /// <summary>
        /// Exposes the address text used in IP mode; setting it changes neither the registry nor
        /// the device.
        /// </summary>
        public String PulsegenIPAddress
        {
            get { return this.txtIPAddress; }
            set 
            {
                this.txtIPAddress = value; 
            }
        }

        public String IPaddr = "";
        public String SucessFlag = "false";




        public String PulseGenStatus
        {
            get
            {
                return m_PulseGenStatus;
            }

            set
            {
                m_OldPulseGenStatus = value;
            }
        }


        // Save all settings in registry
        private void mSaveSettings()
        {
            // Writes both addresses and the current mAddressMode, so the saved mode is whatever
            // mActSettings last assigned.
            System.String keyName = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA";
            Microsoft.Win32.RegistryKey Key = OpenCreateKey(keyName);
            Key.SetValue("IpAddress", txtIPAddress);
            Key.SetValue("SiclAddress", txtSICLAddress);
            Key.SetValue("AddressMode", mAddressMode.ToString());
            Key.Close();
            
        }

        /// <summary>
        /// mActSettings runs first so that the AddressMode written by mSaveSettings matches the
        /// current radioIP choice.
        /// </summary>
        private void mHandleSettingChange()
        {
            mActSettings();
            mSaveSettings();
        }

        /// <summary>
        /// Returns Default when the key could not be opened or the value is absent, so a first run
        /// reads empty addresses.
        /// </summary>
        private static System.String GetKeyDefault(RegistryKey Key, String KeyName,
            System.String Default)
        {
            if (Key == null || Key.GetValue(KeyName) == null)
            {
                return Default;
            }
            return (System.String)Key.GetValue(KeyName);
        }

        /// <summary>
        /// Opens the key for writing and creates it when it is missing, so callers can write values
        /// without a null check.
        /// </summary>
        private static RegistryKey OpenCreateKey(System.String KeyName)
        {
            RegistryKey Key = Registry.CurrentUser.OpenSubKey(KeyName, true);
            if (Key == null)
            {
                Key = Registry.CurrentUser.CreateSubKey(KeyName);
            }
            return Key;
        }

        /// <summary>
        /// True when the key exists and can be opened for writing under the current user.
        /// </summary>
        private static bool QueryKeyExistance(System.String KeyName)
        {
            bool retVal = false;                                            
            RegistryKey Key = Registry.CurrentUser.OpenSubKey(KeyName, true);
            if (Key == null)
            {
                retVal = false;
            }
            else if (Key != null)
            {
                retVal = true;
            }
            return retVal;
        }

        /// <summary>
        /// Reads only the two addresses; the address mode is not read back and still comes from
        /// radioIP.
        /// </summary>
        private void mLoadSettings()
        {
            System.String keyName = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA";
            Microsoft.Win32.RegistryKey Key = OpenCreateKey(keyName);

            txtIPAddress = GetKeyDefault(Key, "IpAddress", "");

            txtSICLAddress = GetKeyDefault(Key, "SiclAddress", "");
            Key.Close();
        }


        private void mActSettings()
        {
            mAddressMode = (radioIP) ? AddressMode.IpAddress : AddressMode.SiclAddress;

            // Update device
            SiclDevice Device = TestStepLib.SiclDevices.GetDevice("pulsegen");
            // FullAddress depends on the mode chosen just above, so mAddressMode must be assigned
            // before mGetFullAddress is called.
            Device.FullAddress = mGetFullAddress();

        }

        public void LoadSettings()
        {
            mLoadSettings();
            mActSettings();
        }

        private System.String mGetFullAddress()
        {
            if (mAddressMode == AddressMode.IpAddress)
            {
                // IP mode wraps the address text as lan[...]:lan0; SICL mode uses the SICL address
                // unchanged.
                return "lan[" + txtIPAddress + "]:lan0";
            }
            else
            {
                return txtSICLAddress;
            }
        }

        //Send a query to test the connection
        private System.String mTestConnection()
        {
            // Reset first so that an exception anywhere below reports "false".
            SucessFlag = "false";
            mSaveSettings();
            mActSettings();
            try
            {
                if (radioIP)
                {
                    SiclDevice Device = TestStepLib.SiclDevices.GetDevice("pulsegen");
                    // Address gets the bare address text, after mActSettings has already set
                    // FullAddress.
                    Device.Address = txtIPAddress;
                }
                else if (radioSICL)
                {
                    SiclDevice Device = TestStepLib.SiclDevices.GetDevice("pulsegen");
                    Device.Address = txtSICLAddress;
                }
                Sicl sicl = AgilentATE.Framework.FW.IO.GetConnection("pulsegen");
                String result = "";
                // A reply to *IDN? proves the link and *RST then resets the instrument; an
                // exception from either goes to the catch.
                result = sicl.Query(QUERY_COMMAND);
                sicl.Output("*RST");
                UserMsg.Tell("Successfully Connected to Device:\nIDN=" + result, UserMsg.EMsgType.MsgInfo);
                SucessFlag = "true";             
            }
            catch (Exception e)
            {
                SucessFlag = "false";
                UserMsg.Tell("Error: " + e.Message, UserMsg.EMsgType.MsgError);
            }
            return SucessFlag;
        }

        private void GetIDN()
        {
            if (radioIP)
            {
                // An IP address needs at least eight characters; shorter text gives a warning and
                // leaves m_PulseGenStatus as the caller set it.
                if (txtIPAddress != "" && txtIPAddress.Length>7)
                {
                    m_PulseGenStatus = mTestConnection();
                }
                else
                {
                    UserMsg.Tell("Please provide a valid IP address before sending query to the selected instrument.",
                        UserMsg.EMsgType.MsgWarning);
                }
            }
            else if (radioSICL)
            {
                // A SICL address only has to be non-empty.
                if (txtSICLAddress != "")
                {
                    m_PulseGenStatus = mTestConnection();
                }
                else
                {
                    UserMsg.Tell("Please provide a valid Sicl address before sending query to the selected instrument.",
                        UserMsg.EMsgType.MsgWarning);
                }
            }
        }

        /// <summary>
        /// Selects IP mode, takes the given address or falls back to the registry when it is empty
        /// or the placeholder text, tests the connection and enables pulse generator use when it
        /// succeeds.
        /// </summary>
        public void GetConnectionIP(String IPaddress)
        {
            radioIP = true;
            radioSICL = false;
            if (IPaddress == "" || IPaddress == "(Select or Type)") // When no Address, load from registry
            {
                mLoadSettings();
            }
            else if (IPaddress != "")
            {
                txtIPAddress = IPaddress;
            }
            // Need to update registry so Velmevio apps gets the know about this instrument
            // Velmevio Apps do not handle other than one SATA so
            System.String keyName = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA";
            // mHandleSettingChange later writes the same values again through its own key.
            Microsoft.Win32.RegistryKey Key = OpenCreateKey(keyName);
            Key.SetValue("IpAddress", txtIPAddress);
            Key.SetValue("AddressMode", AddressMode.IpAddress.ToString());
            Key.Close();
            // Cleared before the test so that a failed or skipped test leaves "false" rather than
            // an earlier success.
            m_PulseGenStatus = "false";
            GetIDN();
            // "UsePG" is TRUE only when the connection test succeeded.
            TestStepLib.Config.GetInstance().SetVariable("UsePG", m_PulseGenStatus == "true" ? "TRUE" : "FALSE", true);            
            // Applies the mode and address to the pulsegen device, then saves all settings,
            // including the stored SICL address, to the registry.
            mHandleSettingChange();
        }

        /// <summary>
        /// Same flow as GetConnectionIP but in SICL mode: the query goes to the SICL address.
        /// </summary>
        public void GetConnectionSicl(String SiclAddr)
        {
            // Clearing radioIP makes mActSettings choose SiclAddress mode.
            radioIP = false;
            radioSICL = true;
            if (SiclAddr == "" || SiclAddr == "(Select or Type)") // When no Address, load from registry
            {
                mLoadSettings();
            }
            else if (SiclAddr != "")
            {
                txtSICLAddress = SiclAddr;
            }
            // Need to update registry so Velmevio apps gets the know about this instrument
            // Velmevio Apps do not handle other than one SATA so
            System.String keyName = "SOFTWARE\\Agilent\\Velmevio Apps\\SATA";
            Microsoft.Win32.RegistryKey Key = OpenCreateKey(keyName);
            Key.SetValue("SiclAddress", txtSICLAddress);
            Key.SetValue("AddressMode", AddressMode.SiclAddress.ToString());
            Key.Close();
            m_PulseGenStatus = "false";
            GetIDN();
            // Published the same way as in IP mode, from the result of this test.
            TestStepLib.Config.GetInstance().SetVariable("UsePG", m_PulseGenStatus == "true" ? "TRUE" : "FALSE", true);            
            mHandleSettingChange();
        }      

    }
}
