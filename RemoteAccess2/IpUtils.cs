/*
 * Asks the connection manager for its detailed connection list and keeps the IPv4 address of the
 * Wi-Fi and USB connections in static fields, plus the Wi-Fi signal quality and adapter name that
 * DevicePower reads. The two IP fields are reset on every call. wifiSignal and wifiDevice keep
 * their last values when no Wi-Fi entry is found.
 */
using System;
using System.Runtime.InteropServices;

namespace RemoteAccess2
{
  class IpUtils
  {
    [DllImport("coredll.dll")]
    public static extern void free(IntPtr ptr);

    public static string WIFI_IP=null;
    public static string USB_IP=null;

    public static int wifiSignal = -1;
    public static string wifiDevice = null;

    public static bool getIPInfo()
    {
      WIFI_IP = null;
      USB_IP = null;

      bool hasconnection = false;



      ConnMgr.CONNMGR_CONNECTION_DETAILED_STATUS[] dstatus = new ConnMgr.CONNMGR_CONNECTION_DETAILED_STATUS[30];
      // The native call fills this one contiguous buffer of 30 records; the byte size tells it how
      // much room there is.
      int cbBufferSize = Marshal.SizeOf(typeof(ConnMgr.CONNMGR_CONNECTION_DETAILED_STATUS)) *(dstatus.Length);
      int nres = ConnMgr.ConnMgrQueryDetailedStatus(ref dstatus[0], ref cbBufferSize);
      // On a nonzero result both IP fields stay null.
      if (nres != 0) return false;
      ConnMgr.CONNMGR_CONNECTION_DETAILED_STATUS? nextp = dstatus[0];
      while (nextp != null)
      {
        String szDescription = Marshal.PtrToStringUni(nextp.Value.szDescription);
        String szAdapterName=null;
        if (nextp.Value.szAdapterName != IntPtr.Zero) szAdapterName = Marshal.PtrToStringUni(nextp.Value.szAdapterName);
        if (nextp.Value.pIPAddr != IntPtr.Zero)
        {
          ConnMgr.CONNMGR_CONNECTION_IPADDR? ip = Marshal.PtrToStructure(nextp.Value.pIPAddr, typeof(ConnMgr.CONNMGR_CONNECTION_IPADDR)) as ConnMgr.CONNMGR_CONNECTION_IPADDR?;
          // cIPAddr counts the addresses; only the first is read.
          if (ip.Value.cIPAddr > 0)
          {
            ConnMgr.SOCKADDR_STORAGE mstorage = ip.Value.IPAddr;
            String ipstr = new System.Net.IPAddress((uint)mstorage.i32).ToString();   // sockaddr_in: family and port, then the address
            //Wifi-dwType = 2, dwSubtype = 2

            if (nextp.Value.dwType == 2 && nextp.Value.dwSubtype == 2)
            {
              WIFI_IP = ipstr;
              wifiSignal = nextp.Value.dwSignalQuality;
              wifiDevice = szAdapterName;
              hasconnection = true;
            }
            //USB  dwType = 7, dwSubtype = 1
            if (nextp.Value.dwType == 7 && nextp.Value.dwSubtype == 1)
            {
              USB_IP = ipstr;
              hasconnection = true;
            }
          }
        }
        // Entries are chained through pNext; the walk ends at a null pointer.
        if (nextp.Value.pNext == IntPtr.Zero) nextp = null;
        else nextp = Marshal.PtrToStructure(nextp.Value.pNext, typeof(ConnMgr.CONNMGR_CONNECTION_DETAILED_STATUS)) as ConnMgr.CONNMGR_CONNECTION_DETAILED_STATUS?;
      }
      // True only if at least one Wi-Fi or USB entry carried an address.
      return hasconnection;
    }

  }
}
