/*
 * Switches the device into or out of unattended power mode and, while unattended, keeps the Wi-Fi
 * adapter found by IpUtils powered and sets a per-adapter registry flag to keep it on.
 * setUnattended(true) notifies the power policy, takes a full-power requirement on that adapter
 * and changes the registry value from 0 to 1. setUnattended(false) releases the requirement and
 * writes 0 back. The static devicePowerHandle and HtcWifiKey carry state between the two calls.
 * IpUtils.getIPInfo must have run first, or wifiDevice is null and no power requirement is taken.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace RemoteAccess2
{
  class DevicePower
  {

    private static readonly UInt32 POWER_NAME = 0x00000001;
    private static readonly UInt32 POWER_FORCE = 0x00001000;
    private const UInt32 PPN_UNATTENDEDMODE = 3;

    public int HTCKeepWifiOnWhenUnattended;

    public enum CEDEVICE_POWER_STATE
    {
      PwrDeviceUnspecified = -1,
      D0,
      D1,
      D2,
      D3,
      D4,
      PwrDeviceMaximum
    }

    [DllImport("coredll.dll")]
    public static extern UInt32 SetPowerRequirement(
     string pvDevice,
     CEDEVICE_POWER_STATE DeviceState,   
     UInt32 DeviceFlags,
     string pvSystemState, 
     IntPtr StateFlags
    );

    [DllImport("coredll.dll")]
    public static extern UInt32 ReleasePowerRequirement(
      UInt32 hPowerReq
    );
    
    [DllImport("coredll.dll")]
    public static extern bool PowerPolicyNotify(
       UInt32 dwMessage,
       UInt32 dwData
    );

    public static UInt32 devicePowerHandle = 0;

    public static bool setUnattended(bool state)
    {
      // rt holds only the policy notification's result; it is what the method returns, whatever
      // the later power and registry steps do.
      bool rt = PowerPolicyNotify(PPN_UNATTENDEDMODE, state ? (uint)1 : (uint)0);
      if(state) 
      {
        //keep wifi device on
        if (IpUtils.wifiDevice!=null) 
        {
          String wname="{98C5250D-C29A-4985-AE5F-AFE5367E5006}\\"+IpUtils.wifiDevice+":";
          // The handle is stored so the off path can release it. Zero is treated as "no
          // requirement taken".
          devicePowerHandle = SetPowerRequirement(wname, CEDEVICE_POWER_STATE.D0, POWER_NAME | POWER_FORCE, null, (IntPtr)0); 
        }
        EnableHTCKeepWifiOnWhenUnattended();

      } 
      else
      {
        // The release and the reset to zero run only when a requirement is held, so repeated off
        // calls do nothing here.
        if (devicePowerHandle != 0)
        {
          ReleasePowerRequirement(devicePowerHandle);
          devicePowerHandle = 0;
        }
        RestoreHTCKeepWifiOnWhenUnattended();
      }
      return rt;
    }



    /// <summary>
    /// Full registry name of the Parms key whose value this class changed from 0 to 1; null means
    /// there is nothing to restore.
    /// </summary>
    static string HtcWifiKey=null;

    /// <summary>
    /// Checks each subkey of HKLM\Comm for a child named Parms, matched without regard to case.
    /// Only a value of exactly 0 is changed; a missing value reads as -1 and is left alone.
    /// Exceptions are swallowed for each adapter, so one unreadable key does not stop the scan.
    /// </summary>
    public static void EnableHTCKeepWifiOnWhenUnattended()
    {
        try
        {
            RegistryKey rk =Registry.LocalMachine.OpenSubKey("Comm");
            string[] names = rk.GetSubKeyNames();
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    RegistryKey rkc = rk.OpenSubKey(names[i]);
                    string[] cnames = rkc.GetSubKeyNames();
                    bool hasParms = false;
                    foreach (string n1 in cnames)
                    {
                        if (n1.ToLower() == "parms")
                        {
                            hasParms = true;
                        }
                    }

                    if (hasParms)
                    {
                        RegistryKey parent = rkc;
                        // Reopened writable so SetValue can succeed; the parent handle is closed
                        // because rkc now refers to the child.
                        rkc = rkc.OpenSubKey("Parms", true);
                        parent.Close();
                        int hwkey = (int)rkc.GetValue("HTCKeepWifiOnWhenUnattended", -1);
                        if (hwkey == 0)
                        {
                            HtcWifiKey = rkc.Name;
                            rkc.SetValue("HTCKeepWifiOnWhenUnattended", 1, RegistryValueKind.DWord);
                        }
                    }
                    rkc.Close();
                }
                catch (Exception)
                {
                }
            }
            rk.Close();

        } catch (Exception ) {}


    }
    public static void RestoreHTCKeepWifiOnWhenUnattended()
    {
        if (HtcWifiKey != null)
        {
            try
            {
                RegistryKey rk = Registry.LocalMachine;
                // Name includes the hive, such as HKEY_LOCAL_MACHINE\Comm\X\Parms; cutting through
                // the first backslash gives Comm\X\Parms, relative to LocalMachine.
                String key = HtcWifiKey.Substring(HtcWifiKey.IndexOf('\\') + 1);
                rk = rk.OpenSubKey(key, true);
                rk.SetValue("HTCKeepWifiOnWhenUnattended", 0, RegistryValueKind.DWord);
                // Cleared before Close so a later call does not write again.
                HtcWifiKey = null;
                rk.Close();
            }
            catch (Exception) {}
        }
    }


  }
}
