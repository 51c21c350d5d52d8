using System;
using System.Collections;
using System.Threading;
using System.Timers;
using System.Management;

using MelsaVex.DataCache;
using MelsaVex.Helper.Logger;
using MelsaVex.Helper.Constant;
using MelsaVex.Provider.QueryProvider;
using MelsaVex.Client.Inventory;
using ISBNHUBaseProvider.QueryProvider;

namespace MelsaVex.Discovery
{
	/// <summary>
	/// Summary description for LocalQueryThread.
	/// </summary>
	public class LocalQueryThread
	{
		/// <summary>
		/// Separate from the credentials in BalloonEventQueryThread; each class needs its own
		/// SetPwd call.
		/// </summary>
		static private string m_sUser = "";
		static private string m_sPwd  = "";
		static private object m_SyncUser = new object();

		// To record the local UUID 
		static private string m_sLocalUUID = "";

		static private bool m_bRefreshLocal = false;

		// to record the local IP being monitored
		static private string m_sIP = "";
		static private object m_SyncIP = new object();

        // For UI to show discovery status, true means discover thread is running
        public static bool m_bEverQuery = false;
        // For UI to show discovery status, indicate the error code of ITD service
        public static int m_nItdSrvErrorCode = -1;

		/// <summary>
		/// Passed by ref to AMTQuery on every pass, so any state it keeps carries over between
		/// passes.
		/// </summary>
		static private ManageabilityStack.AmtSystem m_AmtComputer = null;

		/// <summary>
		/// Queries the local machine about every 30 seconds, or sooner when RefreshLocal(true) is
		/// called.
		/// </summary>
		static public void DoWork()
		{
			bool bLocalIPInited = false;

			// Wait 2 second of starting, wait nic discovery thread completed
			Thread.Sleep(2000);
            // not first-time running
			bool bRefreshLocal = false;

			while(HostInfoMgrThread.GetRunningState())
			{
				try
				{
					// still not initialized
					string sUser = "";
					string sPwd = "";
					GetUserPwd(ref sUser, ref sPwd);
					if (sUser == "" || sPwd == "")
					{
						Thread.Sleep(500);
						continue;
					}

					// at least nic discovery has performed once
					if (!bLocalIPInited)
					{
						// The local IP is only asked for after the first scan has finished; once
						// it has, this is not checked again.
						if (!NativeMethods.IsScanInitilized())
						{
							Thread.Sleep(500);
							continue;
						}
						else
						{
							bLocalIPInited = true;
						}
					}

					// query my local capability
					string sLocalIP = HostInfoMgrThread.GetIPInLocalScanRange();
					SetLocalIPInMonitoring(sLocalIP);
					ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "LocalQueryThread.DoWork ", "Local query, IP: {0}", sLocalIP);

					// every time should do this once
                    bool bEntAMT = true; //by default it is Ent
                    string sVersion = string.Empty;
                    int nSku = PlatformSKU.UNKNOWN;
					// Presence is checked on every pass; 0 means the service is present.
					int nHvPresent = MelsaVexClient.Client.PresenceHelper.GetHelper().CheckLocalPresence(ref bEntAMT, ref sVersion, ref nSku);

					// check local 
					InventoryQueryContext context = new InventoryQueryContext();
					context.AddProperty(QueryContextContant.HostName, sLocalIP);
					context.AddProperty(QueryContextContant.Local, true.ToString());
					context.AddProperty(QueryContextContant.IsQueryFromService, true.ToString());
					context.AddProperty(QueryContextContant.Password, sPwd);
					context.AddProperty(QueryContextContant.UserName, sUser);
					// Basic and vPro queries go through the loopback address, while the AMT query
					// below uses the scanned local IP.
					context.AddProperty(QueryContextContant.IP, "127.0.0.1");

					MachineBaseInfo info = new MachineBaseInfo();

					bool bQuery = false;

					if (nHvPresent == 0)
					{
						bQuery = DetectRawIPThread.GetBasicInfo(ref info, context);
					}

					if (bQuery)
					{
						info.platformSKU = nSku;
						info.itdVersion = sVersion;
					    DetectRawIPThread.VProQuery(context, info);

						m_sLocalUUID = info.machineId;
					}

					// Refresh UI for local machine
					if (bRefreshLocal)
					{
						// Need this because GetBasicInfo and VproQuery do not take effect at once
						if (bQuery)
						{
							InventoryQueryEngine.GetInventoryQueryEngine().RefreshUI();
							bRefreshLocal = false;
						}
					}

                    // Save discovery status for UI to access
                    m_bEverQuery = true;

                    // If queried vPro and service present return success, otherwise fail
                    if ((nHvPresent == 0) && (bQuery != false))
                    {
                        m_nItdSrvErrorCode = 0;
                    }
                    // If ppresence ok but queried vpro failed, return failed too.
                    else if ((nHvPresent == 0) && (bQuery == false))
                    {
                        m_nItdSrvErrorCode = -2;
                    }
                    // Save service presence information
                    else
                    {
                        m_nItdSrvErrorCode = nHvPresent; // Set local ITD service status for UI to access
                    }


					// write log that it is not registered or not exist
					ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug,
						"LocalQueryThread.DoWork ",
						"Local query at {0}, nHvPresent: {1}, result: {2}",
						GetLocalIPInMonitoring(),
						nHvPresent.ToString(),
						bQuery.ToString());
					HostInfoMgrThread.RefreshAndCallUIHandler();

					// query AMT setting and Version
					string sAMTUUID = string.Empty;

					InventoryQueryContext amtContext = new InventoryQueryContext();
					amtContext.AddProperty(QueryContextContant.Local, true.ToString());
					amtContext.AddProperty(QueryContextContant.IsQueryFromService, false.ToString());
					amtContext.AddProperty(QueryContextContant.Password, sPwd);
					amtContext.AddProperty(QueryContextContant.UserName, sUser);
					amtContext.AddProperty(QueryContextContant.IP, sLocalIP);
					amtContext.AddProperty(QueryContextContant.VProPresence, nHvPresent);

					if (bQuery)
					{
						// Chassis type is only known when the basic query succeeded.
						amtContext.AddProperty(QueryContextContant.ChassisType, info.machineType.ToString());
					}

				    bool bAMTQuery = DetectRawIPThread.AMTQuery(amtContext, ref sAMTUUID, ref m_AmtComputer);
                    if (bAMTQuery)
                    {
                       GetFakeAMTHWAsset(context, info);
                    }

					if (bQuery && !bAMTQuery)
					{
						// fake out AMT information for cases when AMT is not Provisioned.
						EndpointDataCache cache = EndpointDataCache.GetDataCache();
						// Capability is Configured when the SKU says AMT is enabled, NotConfigured when
						// AMT is supported but not enabled, and NotSupport otherwise.
						info.amtCapacity = PlatformSKU.IsAmtEnabled(nSku)?AMTCapability.Configured:(DetectRawIPThread.IsAmtSupport(context, ref info.amtSku)?AMTCapability.NotConfigured:AMTCapability.NotSupport);
						info.amtPowerState = AMTPowerstate.PowerOn;
						cache.SetEndpointDataInfo(ref info, (QuerySourceType.vPro | QuerySourceType.AMT));
						// Cached AMT data is cleared because none was read on this pass.
						cache.ClearAMTInformation(info.machineId);
					}
		
					if (!String.IsNullOrEmpty(m_sLocalUUID) || !String.IsNullOrEmpty(sAMTUUID))
					{
						// refresh power status for local machine.
						EndpointDataCache cache = EndpointDataCache.GetDataCache();
						// Prefers the UUID from the basic query over the AMT one. A successful AMT
						// query marks the second state true even when the basic query failed.
						cache.SetEndpointPowerState(String.IsNullOrEmpty(m_sLocalUUID) ? sAMTUUID : m_sLocalUUID, bQuery, bAMTQuery || bQuery);
					}

					if (!bQuery)
					{
						// Cleared after the power update, so a failed pass still reports against
						// the UUID from the last success, and the pass after that does not.
						m_sLocalUUID = "";
					}

					HostInfoMgrThread.RefreshAndCallUIHandler();

					// wait 30 seconds
					for (int i = 0; i < 60; i ++)
					{
						if (m_bRefreshLocal)
						{
							// The request is carried into the next pass so the UI refresh can
							// follow the new query.
							m_bRefreshLocal = false;
							bRefreshLocal = true;
							break;
						}

						Thread.Sleep(500);

						if (!HostInfoMgrThread.GetRunningState())
							break;
					}

				}
				catch(Exception e)
				{
					ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error,
						"LocalQueryThread.DoWork",
						"Some unhandled exception: {0}", e.Message);
					// A failing pass waits 30 seconds too, or less when a refresh is asked for.
					for (int i = 0; i < 60 && !m_bRefreshLocal && HostInfoMgrThread.GetRunningState(); i ++)
						Thread.Sleep(500);
				}

			}


		}


		/// <summary>
		/// Returns 0 while no local query has succeeded or after a failed pass.
		/// </summary>
		static public int GetLocalUUIDLength()
		{
			if (null != m_sLocalUUID && !string.IsNullOrEmpty(m_sLocalUUID))
				return m_sLocalUUID.Length;

			return 0;
		}

		static public string GetLocalIPInMonitoring()
		{
			string sIP = "";

			lock (m_SyncIP)
			{
				sIP = m_sIP;
			}

			return sIP;
		}

		static public void SetLocalIPInMonitoring(string sIP)
		{
			lock (m_SyncIP)
			{
				m_sIP = sIP;
			}
		}





		static public void SetPwd(string sUser, string sPwd)
		{
			lock (m_SyncUser)
			{
				m_sUser = sUser;
				m_sPwd = sPwd;
			}
		}

		static public void GetUserPwd(ref string sUser, ref string sPwd)
		{
			lock (m_SyncUser)
			{
				sUser = m_sUser;
				sPwd = m_sPwd;
			}
		}

		static public void RefreshLocal(bool bRefreshLocal)
		{
			// Only read by the polling loop in DoWork, which picks it up within 500 ms.
			m_bRefreshLocal = bRefreshLocal;
		}

        /// <summary>
        /// Saves the FakeAMTHardwareAsset result under the AMTHardwareAsset key. Returns false only
        /// when an exception occurs.
        /// </summary>
        private static bool GetFakeAMTHWAsset(InventoryQueryContext context, MachineBaseInfo info)
        {
            ISBNHUInventory inventory;
            EndpointDataCache dataCache;
            try
            {
                inventory = ISBNHUInventory.GetInventory();
                // Retrieve the data.
                dataCache = EndpointDataCache.GetDataCache();


                //Inventory
                Hashtable result = new Hashtable();
               MelsaVex.Provider.QueryProvider.InventoryQueryResult queryResult = inventory.QueryInventoryType(context, MelsaVex.Helper.Constant.InventoryTypeConstant.FakeAMTHardwareAsset, ref result);
       
					// A query that is still in progress or not needed saves nothing, so earlier
					// cached data stays in place.
					if (queryResult != MelsaVex.Provider.QueryProvider.InventoryQueryResult.QUERY_IN_PROGRESS && queryResult != MelsaVex.Provider.QueryProvider.InventoryQueryResult.QUERY_NOT_NEEDED)
		        {
					dataCache.SaveInventoryData(info.machineId, MelsaVex.Helper.Constant.InventoryTypeConstant.AMTHardwareAsset, result);
			    }
			  
               
            }
            catch (Exception err)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "DiscoveryEngine.FakeAMTHWAsset", "{0}", err.Message);
                return false;
            }
            return true;
        }
	
		}
}
