/*
 * Front end of network discovery. DiscoveryEngine is a process-wide singleton whose methods mostly
 * forward to NativeMethods or to the static worker classes HostInfoMgrThread, LocalQueryThread,
 * WMIQueryThread and BalloonEventQueryThread. InitScan runs the native global init, starts the
 * host manager thread and three query threads held in the shared inner-thread array, and then
 * initialises native scanning. StartScan and StopScan then drive scanning, and FinalizeScan tears
 * it down. Credentials, result lists and balloon events pass through the engine into those static
 * classes, while RawIP and ClntDetect are plain data records for an address and a probed client.
 */
using System;
using System.Collections;
using System.Threading;

using MelsaVex.Discovery;
using MelsaVex.Provider.Event;
using MelsaVex.Provider.QueryProvider.SysRegistry;


namespace MelsaVex
{
    /// <summary>
    /// One discovered address with its presence and detection flags.
    /// </summary>
    public class RawIP
    {
        public string IP;
        public string UUID;
        public int VProPresent;
        public bool AMTPresent;
        public bool EverDetected;
        public DetectRawIPState Detected;
        public bool EverQueried;

        public RawIP(string sIP, string sUUID, int nVProPresent, bool bAMTPresent, DetectRawIPState eDetected, bool bEverDetected, bool bEverQueried)
        {
            IP          = sIP;
            UUID        = sUUID;
            VProPresent = nVProPresent;
            AMTPresent  = bAMTPresent;
            Detected    = eDetected;
            EverDetected = bEverDetected;
            EverQueried = bEverQueried;
        }

        /// <summary>
        /// Copies every field one by one; all are value types or strings, so changing the copy
        /// leaves the source unchanged.
        /// </summary>
        public RawIP(RawIP src)
        {
            IP          = src.IP;
            UUID        = src.UUID;
            AMTPresent  = src.AMTPresent;
            VProPresent = src.VProPresent;
            EverDetected = src.EverDetected;
            Detected     = src.Detected;
            EverQueried  = src.EverQueried;
        }
    }


    /// <summary>
    /// Result of probing one client. The default constructor sets both detect flags false, with
    /// empty strings and zero service-pack numbers. The full constructor and SetInfo set both flags
    /// true, marking the host name and HvPresent values as known.
    /// </summary>
    class ClntDetect
    {   
        public bool PowerOn;
        public bool HostNameDetect;
        public bool HvPresentDetect;
        public bool Replied;
        public bool Battery;
        public bool HvPresent;

        public UInt16 OsInfo_ServicePackMajorVersion;
        public UInt16 OsInfo_ServicePackMinorVersion;

        public String OsInfo_Caption;
        
        public string IP;
        public string Mac;
        
        public string HostName;
        
        
        public ClntDetect()
        {
            PowerOn = false;
            HostNameDetect = false;
            HvPresentDetect = false;
            HvPresent = false;
            Replied = false;
            Battery = false;

            IP = "";
            Mac = "";

            OsInfo_Caption = "";
            OsInfo_ServicePackMajorVersion = 0;
            OsInfo_ServicePackMinorVersion = 0;
            
            HostName = "";
        }

        /// <summary>
        /// bHvPresent is the second argument here but the third in SetInfo, after bReplied; passing
        /// arguments by position in the wrong order swaps the two flags without any error.
        /// </summary>
        public ClntDetect(bool bPowerOn, bool bHvPresent, bool bReplied, bool bBattery, 
						  String sIP, String sMac, String sOsInfo, UInt16 uOSMajor, UInt16 uOSMinor, String sHostName)
        {
            PowerOn = bPowerOn;
            Replied = bReplied;
            Battery = bBattery;
            HostNameDetect = true;
            HvPresentDetect = true;
            HvPresent = bHvPresent;
            
            IP = sIP;
            Mac = sMac;

            OsInfo_Caption = sOsInfo;
            OsInfo_ServicePackMajorVersion = uOSMajor;
            OsInfo_ServicePackMinorVersion = uOSMinor;
            
            HostName = sHostName;
        }

        /// <summary>
        /// Refills an existing record exactly as the full constructor does, so one object can be
        /// reused across probes.
        /// </summary>
        public void SetInfo(bool bPowerOn, bool bReplied, bool bHvPresent, bool bBattery,
                          String sIP, String sMac, String sOsInfo, UInt16 uOSMajor, UInt16 uOSMinor, String sHostName)
        {
            PowerOn = bPowerOn;
            Replied = bReplied;
            Battery = bBattery;
            HostNameDetect = true;
            HvPresentDetect = true;
            HvPresent = bHvPresent;

            IP = sIP;
            Mac = sMac;

            OsInfo_Caption = sOsInfo;
            OsInfo_ServicePackMajorVersion = uOSMajor;
            OsInfo_ServicePackMinorVersion = uOSMinor;

            HostName = sHostName;
        }
    }

    public class DiscoveryEngine
    {
        /// <summary>
        /// Static lock used by GetManager to guard creation of the single instance.
        /// </summary>
        private static object lockThis = new Object();

        private Helper.Logger.ISBNHULogger logger;
        
        #region _____________________________________________________ GUIUpdateEvent ____________________________________________________
        #region SubClass
        public class GUIUpdateEventArgs : EventArgs
        {
            public GUIUpdateEventArgs()
            {
            }
        }
        #endregion

        #region DELEGATE
        public delegate bool GUIUpdateEventHandler(Object sender, GUIUpdateEventArgs e);
        #endregion 
        /// <summary>
        /// Null handlers are ignored. Because m_hGUIEvent is static, handlers added through any
        /// engine reference land in the same list.
        /// </summary>
        public void RegisterGUIUpdateEvent(GUIUpdateEventHandler GUIEvent)
        {
            if (null != GUIEvent)
            {
                m_hGUIEvent += GUIEvent;
            }
        }

        public void UnRegisterGUIUpdateEvent(GUIUpdateEventHandler GUIEvent)
        {
            if (null != GUIEvent)
            {
                m_hGUIEvent -= GUIEvent;
            }
        }
        
        private static event GUIUpdateEventHandler m_hGUIEvent;

        /// <summary>
        /// Invokes every registered handler with a null sender; the bool the handlers return is
        /// discarded.
        /// </summary>
        internal static void OnGUIUpdateEvent(GUIUpdateEventArgs e)
        {
            if (null != m_hGUIEvent)
            {
                m_hGUIEvent(null, e);
            }
        }
        #endregion ___________________________________________________________ GUIUpdateEvent ________________________________________________________
    
        #region SINGLETON PATTERN SECTION MAYBE USED FOR THE FUTURE .NET ENHANCEMENT ***
        private static DiscoveryEngine manager;

        private DiscoveryEngine()
        {
            logger = Helper.Logger.ISBNHULogger.GetLogger();
        }

        /// <summary>
        /// Builds the engine on the first call while holding lockThis, so two threads cannot create
        /// two instances; later calls return the same object. The private constructor makes this
        /// the only way to get one.
        /// </summary>
        public static DiscoveryEngine GetManager()
        {
            lock (lockThis)
            {
                if (null == manager)
                {
                    manager = new DiscoveryEngine();
                }
            }
            return manager;
        }
        #endregion
      
        public void StartScan(bool bEnableTcpPortDetc)
        {
            // Passes bEnableTcpPortDetc through unchanged.
            NativeMethods.StartScan( -1, bEnableTcpPortDetc);
      }
        public void StopScan()
      {
          NativeMethods.StopScan();
      }
      
        // GlobalInit must be called just once during the progam's life. so I put it in app constructor. If StartScan, StopScan, or StartScan are called continously, 
      public void InitScan()
      {
          NativeMethods.NetDiscoveryGlobalInit();
          
          ThreadStart ts = new ThreadStart( HostInfoMgrThread.DoWork );
          Thread th = new Thread( ts );
          th.Start();
          // All ten slots are reset, then only slots 0 to 2 receive threads below; the rest stay
          // null.
          HostInfoMgrThread.m_arrInnerThreads[0] = null;
          HostInfoMgrThread.m_arrInnerThreads[1] = null;
          HostInfoMgrThread.m_arrInnerThreads[2] = null;
          HostInfoMgrThread.m_arrInnerThreads[3] = null;
          HostInfoMgrThread.m_arrInnerThreads[4] = null;
          HostInfoMgrThread.m_arrInnerThreads[5] = null;
          HostInfoMgrThread.m_arrInnerThreads[6] = null;
          HostInfoMgrThread.m_arrInnerThreads[7] = null;
          HostInfoMgrThread.m_arrInnerThreads[8] = null;
          HostInfoMgrThread.m_arrInnerThreads[9] = null;

          HostInfoMgrThread.m_arrInnerThreads[0] = new Thread(LocalQueryThread.DoWork);
          HostInfoMgrThread.m_arrInnerThreads[0].Start();

          HostInfoMgrThread.m_arrInnerThreads[1] = new Thread(WMIQueryThread.DoWork);
          HostInfoMgrThread.m_arrInnerThreads[1].Start();

          HostInfoMgrThread.m_arrInnerThreads[2] = new Thread(BalloonEventQueryThread.DoWork);
          HostInfoMgrThread.m_arrInnerThreads[2].Start();

          // Native scan initialisation comes last, after the worker threads are already running.
          NativeMethods.InitScan();
      }
      public void FinalizeScan()
      {
          // Clears the shared run flag first, then finalizes native scanning, and stops
          // RegistryHelper64 last.
          HostInfoMgrThread.m_bRun = false;

          NativeMethods.FinalizeScan();

          RegistryHelper64.Stop();            
      }
      
      
      
        public static bool IsIPInScanRange(Int64 lIP, bool bExcludeAddi)
      {
          return NativeMethods.IsIPInScanRange( (uint)lIP, bExcludeAddi);
      }
        /// <summary>
        /// Picks one address from arrIP and queues it for balloon event queries. The loopback
        /// address is taken as soon as it is seen, without a range check; any other address must be
        /// inside the scan range, with additional ranges excluded.
        /// </summary>
        public void InsertBalloonEvent(ISBNHUEventType Event, ArrayList arrIP)
      {
            if (Event == ISBNHUEventType.ServiceStopped || Event == ISBNHUEventType.ScWmiOff)
          {
                return;       // do not insert, wait for timeout anyway
          }
          
          // find Is there any IP is in current scan range?
          string sTarget = "";
          
          foreach (string szIP in arrIP)
          {
                if ("127.0.0.1" == szIP)
              {
                  sTarget = szIP;
                  break;
              }
              else
              {
                  // IPAddress.Parse throws on a malformed string and .Address throws for IPv6, and
                  // neither exception is caught in this method.
                  if (true == DiscoveryEngine.IsIPInScanRange( System.Net.IPAddress.Parse(szIP).Address, true ) )
                  {
                      sTarget = szIP;
                      break;
                  }
              }
          }
          
          // insert it
          if ("" != sTarget)
          {
              // Only one address is inserted; an empty arrIP or a list with no match inserts
              // nothing.
              BalloonEventQueryThread.InsertTargetToEventList( sTarget);
          }
      }
      
      
      
      
        // refresh procedure
      public void Refresh(string sUser, string sPwd)
      {
          // Credentials go to the manager, local-query and balloon threads; WMIQueryThread is not
          // given them here.
          HostInfoMgrThread.SetUserPwd(sUser, sPwd);
          LocalQueryThread.SetPwd( sUser, sPwd);
          BalloonEventQueryThread.SetPwd( sUser, sPwd);
      }

      public void RefreshHostInfo()
      {
          HostInfoMgrThread.RefreshHostInfo();
      }
      
      public void RefreshLocal()
      {
          LocalQueryThread.RefreshLocal( true);
      }
      
      /// <summary>
      /// The seconds value is passed on unchecked, so zero or negative values reach the native
      /// layer as given.
      /// </summary>
      public void SetScanInterval(int nSeconds)
      {
          NativeMethods.SetInterval( nSeconds );
      }

        /// <summary>
        /// Each list getter hands a different shared list to GetNewList and returns that call's
        /// result.
        /// </summary>
        public ArrayList GetSuccessList()
      {
          // maintain only "new" ip in global queues
            return HostInfoMgrThread.GetNewList( HostInfoMgrThread.m_lSuccess );
      }
        public ArrayList GetPendingList()
      {
            return HostInfoMgrThread.GetNewList( HostInfoMgrThread.m_lPending );
      }
        public ArrayList GetFailedList()
      {
            return HostInfoMgrThread.GetNewList( HostInfoMgrThread.m_lFailed );
      }

        // AMT 7.0 reflector, get list of reflectoring IPs
        // used in Device tab LABLE_REFLECTOR shows on
      public ArrayList GetReflectorIpList()
      {
            // Delegates entirely to HostInfoMgrThread.GetVProList.
            return HostInfoMgrThread.GetVProList();
      }
    }
}
