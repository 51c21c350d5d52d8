/*
 * Holds the WMI management scopes for one target and opens them through worker objects, each meant
 * to run on its own thread. A WmiConnectThread is given the shared WmiConnectContext and a scope
 * name. Its WmiConnect method calls Connect on the matching scope field of that context, so the
 * scope objects must be created and stored in the context before the method runs. Connection
 * errors are caught and logged, not rethrown, so a failed connect ends the method normally and
 * leaves the scope unconnected.
 */
using System;
using System.Diagnostics;

using System.Threading;


using System.ServiceModel;
using System.ServiceModel.Description;

using MelsaVex.Provider.QueryProvider;
using MelsaVex.Provider.Event;


using System.Management;
using System.Net.NetworkInformation;
using MelsaVex.Provider.QueryProvider.SysRegistry;
using MelsaVex.Helper.Logger;

namespace MelsaVex.Discovery
{
    // wmi scope connections of one target, opened by its WmiConnectThreads
    public class WmiConnectContext
    {
        // scope connection for DEFAULT:StdRegProv
        public System.Management.ManagementScope regConnect;
        /// <summary>
        /// Thread on which the registry scope's connect runs, paired with the worker object on the
        /// next line.
        /// </summary>
        public Thread RegWmiConnctThread;
        public WmiConnectThread RegWmiConnectInst;
        
        // scope connection for ROOT\CIMV2
        public System.Management.ManagementScope cimv2Connect;
        /// <summary>
        /// The CIMV2 scope has a Thread slot but no WmiConnectThread slot, and WmiConnect has no
        /// branch for a CIMV2 scope name.
        /// </summary>
        public Thread Cimv2WmiConnctThread;

        // scope connection for SecurityCenter subscibe
        public System.Management.ManagementScope scConnect;
        public Thread ScWmiConnctThread;
        public WmiConnectThread ScWmiConnectInst;

        
        // scope connection for SecurityCenter2 subscibe
        public System.Management.ManagementScope sc2Connect;
        public Thread Sc2WmiConnctThread;
        public WmiConnectThread Sc2WmiConnectInst;

        public int nTag = 9494;

        public WmiConnectContext()
        {
            // Worker references start null and are assigned when their threads are set up.
            RegWmiConnectInst = null;
            ScWmiConnectInst = null;
            Sc2WmiConnectInst = null;
        }
    }


    // sub inner thread for wmi scope connect
    public class WmiConnectThread
    {
        /// <summary>
        /// In WmiConnect the user name and password are used only for the empty-credential check;
        /// the connect itself uses whatever options the context's scope already has.
        /// </summary>
        string m_sIP;
        string m_sUser;
        string m_sPwd;
        
        WmiConnectContext m_contxt;
        /// <summary>
        /// Must exactly equal one of the three names compared in WmiConnect; the comparison is
        /// case-sensitive string equality.
        /// </summary>
        string m_sScope;

        /// <summary>
        /// Starts at -1 and changes only through SetHvPresentState.
        /// </summary>
        int m_nHvPresent;
      
        public WmiConnectThread(string sIP, string sUser, string sPwd, WmiConnectContext contxt, string sScope)
        {
            m_sIP   = sIP;
            m_sUser = sUser;
            m_sPwd  = sPwd;
            m_contxt = contxt;
            m_sScope = sScope;

            m_nHvPresent = -1;
        }

        /// <summary>
        /// Thread body that connects the context scope named by m_sScope. It returns at once only
        /// when both user and password are empty strings; if just one is empty it goes on. A scope
        /// name matching no branch connects nothing but still logs the success line.
        /// </summary>
        public void WmiConnect()
        {
            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "WmiConnectThread.WmiConnect", "This is in WmiConnectThread.WmiConnect, ID: {0}", Thread.CurrentThread.ManagedThreadId);

            // wmi connect may hang up, so we put it in a seperated thread
            if ("" == m_sUser && "" == m_sPwd)
            {
                return;
            }

            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "WmiConnectThread.WmiConnect", "This is sub-thread of : {0}, ip: {1}", m_sScope, m_sIP);

            try
            {                
                if(      m_sScope == "SecurityCenter" ) 
                {
                    // Throws NullReferenceException, caught below, if this context field was not
                    // assigned before the thread started.
                    m_contxt.scConnect.Connect();
                }
                else if( m_sScope == "DEFAULT:StdRegProv" )
                {
                    m_contxt.regConnect.Connect();
                }
                else if( m_sScope == "SecurityCenter2" )
                {
                    m_contxt.sc2Connect.Connect();
                }
                
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "WmiConnectThread.WmiConnect", "Replied client with WMI info, Target: {0}; IP: {1}", m_sScope, m_sIP );
            }
            catch (ManagementException me)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "WmiConnectThread.WmiConnect", "Target: {0}; Replied client, IP: {1}; Err: {2}", m_sScope, m_sIP, me.Message );
            }
            catch (System.UnauthorizedAccessException ue)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "WmiConnectThread.WmiConnect", "Target: {0}; Replied client, IP: {1}; Err: {2}", m_sScope, m_sIP, ue.Message );                
            }
            catch (System.Runtime.InteropServices.COMException ce)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "WmiConnectThread.WmiConnect", "Target: {0}; Replied client, IP: {1}; Err: {2}", m_sScope, m_sIP, ce.Message );                
            }
            catch (Exception e)
            {
                // Catches any other failure, including a null scope field; none of the handlers
                // rethrow, so the thread always ends normally.
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "WmiConnectThread.WmiConnect", "Target: {0}; Replied client, IP: {1}; Err: {2}", m_sScope, m_sIP, e.Message );                
            }
        }

        /// <summary>
        /// Stores the value in m_nHvPresent.
        /// </summary>
        public void SetHvPresentState( int nHvPresent )
        {
            m_nHvPresent = nHvPresent;
        }
    }
}
