using System.Runtime.InteropServices;
using System;

namespace RemoteAccess2
{
class ConnMgr
{

  [DllImport("CellCore.dll")]
  public static extern int ConnMgrMapURL(string url, ref Guid networkGuid, int passZero);

  [DllImport("CellCore.dll")]
  public static extern int ConnMgrEstablishConnection(ConnMgrConnectionInfo connectionInfo, ref IntPtr connectionHandle);

  [DllImport("CellCore.dll")]
  public static extern int ConnMgrEstablishConnectionSync(ConnMgrConnectionInfo connectionInfo, ref IntPtr connectionHandle, uint dwTimeout, ref ConnMgrStatus dwStatus);

  [DllImport("CellCore.dll")]
  public static extern int ConnMgrReleaseConnection(IntPtr connectionHandle, int cache);

  [DllImport("CellCore.dll")]
  public static extern int ConnMgrConnectionStatus(IntPtr connectionHandle, ref ConnMgrStatus status);

  [DllImport("CellCore.dll")]
  public static extern int ConnMgrQueryDetailedStatus(
    ref ConnMgr.CONNMGR_CONNECTION_DETAILED_STATUS pStatusBuffer,
    ref int pcbBufferSize
    );


  public IntPtr _connectionHandle = IntPtr.Zero;

  private const int _syncConnectTimeOut = 30000;

  public bool DoConnect(string url)
  {
    Guid networkGuid = Guid.Empty;
    ConnMgrStatus status=ConnMgrStatus.Unknown;
    //get the guid for the destination network
    ConnMgr.ConnMgrMapURL(url, ref networkGuid,0);
    ConnMgr.ConnMgrConnectionInfo connectionInfo = new ConnMgr.ConnMgrConnectionInfo(networkGuid, ConnMgrPriority.UserInteractive);
    ConnMgr.ConnMgrEstablishConnectionSync(connectionInfo, ref _connectionHandle, _syncConnectTimeOut, ref status);
    if (status == ConnMgr.ConnMgrStatus.Connected) return true;
    else return false;
  }

  /// <summary>
  /// Flags indicating which ConnMgrConnectionInfo structure parameters are populated.
  /// </summary>
  [Flags]
  public enum ConnMgrParam
  {
    GuidDestNet = 0x00000001,
    MaxCost = 0x00000002,
    MinRcvBw = 0x00000004,
    MaxConnLatency = 0x00000008,
  }


  /// <summary>
  /// Priorities of the connection to relative to other connection requests.
  /// </summary>
  public enum ConnMgrPriority
  {
    LowPriorityBackground = 0x00000008,
    HighPriorityBackground = 0x00000200,
    UserInteractive = 0x00008000
  }

  [Flags]
  public enum ConnMgrProxy
  {
    NoProxy = 0x00,
    Http = 0x01,
    Wap = 0x02,
    Socks4 = 0x04,
    Socks5 = 0x08
  }

  /// <summary>
  /// Connection status
  /// </summary>
  public enum ConnMgrStatus
  {
    Unknown = 0x00,

    Connected = 0x10,
    Suspended = 0x11,

    Disconnected = 0x20,
    ConnectionFailed = 0x21,
    ConnectionCanceled = 0x22,

    ConnectionDisabled = 0x23,
    NoPathToDestination = 0x24,
    WaitingForPath = 0x25,
    WaitingForPhone = 0x26,
    PhoneOff = 0x27,
    ExclusiveConflict = 0x28,
    NoResources = 0x29,
    ConnectionLinkFailed = 0x2A,
    AuthenticationFailed = 0x2B,
    NoPathWithProperty = 0x2C,

    WaitingConnection = 0x40,
    WaitingForResource = 0x41,
    WaitingForNetwork = 0x42,

    WaitingDisconnection = 0x80,
    WaitingConnectionAbort = 0x81
  }

  #region StructLayout structures

  /// <summary>
  /// ConnectionInfo structure for setting up a connection
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class ConnMgrConnectionInfo
  {
    private int cbSize;
    public ConnMgrParam dwParams;
    public ConnMgrProxy dwFlags;
    public ConnMgrPriority dwPriority;
    public int bExclusive;
    public int bDisabled;
    public Guid guidDestNet = Guid.Empty;
    public IntPtr hWnd = IntPtr.Zero;
    public uint uMsg;
    public int lParam;
    public uint ulMaxCost;
    public uint ulMinRcvBw;
    public uint ulMaxConnLatency;

    public ConnMgrConnectionInfo()
    {
      cbSize = Marshal.SizeOf(typeof(ConnMgrConnectionInfo));
    }

    /// <summary>
    /// Constructs a ConnectionInfo object given required parameters.
    /// </summary>
    /// <param name="destination">Destination network GUID.</param>
    /// <param name="priority">Priority to be used for the connection.</param>
    public ConnMgrConnectionInfo(Guid destination, ConnMgrPriority priority, ConnMgrProxy proxy): this()
    {
      this.guidDestNet = destination;
      this.dwParams = ConnMgrParam.GuidDestNet;
      this.dwPriority = priority;
      this.dwFlags = proxy;
    }

    public ConnMgrConnectionInfo(Guid destination, ConnMgrPriority priority)
      : this(destination, priority, ConnMgrProxy.NoProxy)
    {
    }

    public ConnMgrConnectionInfo(Guid destination)
      : this(destination, ConnMgrPriority.UserInteractive)
    {
    }
  }
  #endregion
  public struct SOCKADDR_STORAGE
  {
    public byte b1, b2, b3, b4;
    public Int32 i32;
    public Int64 i64;
  }


   public struct GUID
   {
     private int Data1;     // Could use UInt32 but CF doesn't like it much.
	    private Int16 Data2;
	    private Int16 Data3;
	    private byte Data4;  
	    private byte b1, b2, b3, b4, b5, b6, b7;
   }

   public struct CONNMGR_CONNECTION_DETAILED_STATUS
     {
	    public IntPtr pNext;			// Pointer to next item in linked list. NULL at end.
	    public int dwVer;			// Set to CONNMGR_CONNECTION_DETAILED_STATUS_VER, for backwards compatibility.
	    public int dwParams;			// ConnectionInfo params.
	    public int dwType;			// Connection type. See CONNMGR_DEVICE_CAPABILITY byte 0.
	    public int dwSubtype;		// Connection subtype. See CONNMGR_DEVICE_CAPABILITY byte 1.
	    public int dwFlags;			// Same as dwFlags in ConnectionInfo
	    public int dwSecure;			// Secure connection
	    public GUID guidDestNet;		// Requested destination network. Guid.Empty if they didn't set one.
	    public GUID guidSourceNet;		// CM's destnet that satisfied the destnet for this connection. Client didn't set destnet, but we set it in ConnMgrMapURL/MapConnection
	    public IntPtr szDescription;			// Pointer to description of this connection.
	    public IntPtr szAdapterName;		// Pointer to underlying adapter friendly name.
	    public int dwConnectionStatus;
	    // Returned by CONNMGR_STATUS_GETCONNECTIONSTATUS and ConnMgrConnectionStatus.
	    public SYSTEMTIME LastConnectTime;	// last connect time
	    public int dwSignalQuality;		// 0xffffffff if not supported
	    public IntPtr pIPAddr;			// pointer to connection ip information
	    
    };



   public struct SYSTEMTIME {
       private Int16 wYear;
       private Int16 wMonth;
       private Int16 wDayOfWeek;
       private Int16 wDay;
       private Int16 wHour;
       private Int16 wMinute;
       private Int16 wSecond;
       private Int16 wMilliseconds;
   }



  public struct CONNMGR_CONNECTION_IPADDR
  {
    public uint cIPAddr;
    public SOCKADDR_STORAGE IPAddr;
  }






}
}
