using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;

using MelsaVex.DataCache;
using MelsaVex.Helper.Logger;
using MelsaVex.Provider.QueryProvider;
using MelsaVex.Client.Inventory;
using ISBNHUBaseProvider.QueryProvider;

namespace MelsaVex.Discovery
{
	/// <summary>
	/// Summary description for BalloonEventQueryThread.
	/// </summary>
	public class BalloonEventQueryThread
	{
		/// <summary>
		/// Credentials shared by every caller of DoWork; an empty user or password keeps the loop
		/// idle, polling every 500 ms.
		/// </summary>
		static private string m_sUser = "";
		static private string m_sPwd  = "";
		static private object m_SyncUser = new object();

		/// <summary>
		/// Pending targets, each at most once, in arrival order; read and modified only under
		/// m_SyncTargets.
		/// </summary>
		static private System.Collections.ArrayList m_lTargets = new System.Collections.ArrayList();
		static private object m_SyncTargets = new object();

		/// <summary>
		/// Handles one target per pass, oldest first, until HostInfoMgrThread reports it is no
		/// longer running.
		/// </summary>
		static public void DoWork()
		{
			while(HostInfoMgrThread.GetRunningState())
			{
				string sTarget = "";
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

					// The target stays in the list while it is processed, so a repeat event for it
					// during the query is dropped as a duplicate.
					sTarget = GetTargetWithBalloonEvent();
					if ("" == sTarget)
					{
						Thread.Sleep(500);
						continue;
					}

					// The local address is handed to LocalQueryThread instead of being queried
					// here.
					if (sTarget == "127.0.0.1")
					{
						// refresh local discover once
						LocalQueryThread.RefreshLocal(true);
					}
					else
					{
						InventoryQueryContext context = new InventoryQueryContext();
						context.AddProperty(QueryContextContant.HostName, sTarget);
						context.AddProperty(QueryContextContant.Local, false.ToString());
						context.AddProperty(QueryContextContant.IsQueryFromService, true.ToString());
						context.AddProperty(QueryContextContant.Password, sPwd);
						context.AddProperty(QueryContextContant.UserName, sUser);
						context.AddProperty(QueryContextContant.IP, sTarget);

						// not local, verify it whether is a V100+ managed SYS
						// every time should do presense verification once
						bool bRegistered = false;
						string sHealthInfoURL = "";
						int nSku = 0;
						// Presence is checked on every event, even for a target seen before.
						int nHvPresent = MelsaVexClient.Client.PresenceHelper.GetHelper().CheckPresenceEx(
							sTarget, ref bRegistered, ref sHealthInfoURL, ref nSku);

						MachineBaseInfo info = new MachineBaseInfo();
						bool bQuery = false;
						if (nHvPresent == 0) // succeed
						{
							if (bRegistered)
							{
								bQuery = DetectRawIPThread.GetBasicInfo(ref info, context);
							}
						}

						// write log that it is not registered or not exist
						ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug,
							"BalloonEventQueryThread.DoWork ",
							"CheckPresenceEx at {0}, nHvPresent: {1}, bRegistered: {2}",
							sTarget, nHvPresent, bRegistered.ToString());

						if (!bQuery)
						{
							// write log that it is not registered or not exist
							ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug,
								"BalloonEventQueryThread.DoWork ",
								"Service absence or not registered or query Basic Info Failed at {0}",
								sTarget);
						}
						else
						{
							// The SKU from the presence check replaces whatever GetBasicInfo set.
							info.platformSKU = nSku; // avoid override the SKU based on the message id

							// VPro Query.
							DetectRawIPThread.VProQuery(context, info);
							ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "BalloonEventQueryThread.DoWork", "VProQuery to ballooned target, IP: {0}, UUID: {1}", sTarget, info.machineId);
						}

						// Runs even when the query failed, so the cache and UI also record an
						// absent or unregistered target.
						HostInfoMgrThread.UpdateDetectionResult(sTarget, info.machineId);
						HostInfoMgrThread.RefreshAndCallUIHandler();
					}

					// delete it
					DeleteTargetFromEventList(sTarget);

					// sleep 500 mSec
					Thread.Sleep(500);
				}
				catch(Exception e)
				{
					ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error,
						"BalloonEventQueryThread.DoWork",
						"Some unhandled exception: {0}", e.Message);
					// A target that keeps failing is dropped too, so it cannot hold up the others.
					DeleteTargetFromEventList(sTarget);
					Thread.Sleep(500);
				}
			}
		}

		/// <summary>
		/// Returns the oldest pending target without removing it, or "" when the list is empty.
		/// </summary>
		static private string GetTargetWithBalloonEvent()
		{
			string sTarget = "";

			lock (m_SyncTargets)
			{
				foreach (string a in m_lTargets)
				{
					sTarget = a;
					break;
				}
			}

			return sTarget;
		}

		/// <summary>
		/// Removes the first equal entry; a target not in the list is ignored.
		/// </summary>
		static private void DeleteTargetFromEventList(string sTarget)
		{
			lock (m_SyncTargets)
			{
				foreach (string a in m_lTargets)
				{
					if (sTarget == a)
					{
						m_lTargets.Remove(sTarget);
						break;
					}
				}
			}
		}

		/// <summary>
		/// Ignores a target that is already pending.
		/// </summary>
		static public void InsertTargetToEventList(string sTarget)
		{
			lock (m_SyncTargets)
			{
				// if not exist in the target, then append to it
				bool bExist = false;
				foreach (string a in m_lTargets)
				{
					if (sTarget == a)
					{
						bExist = true;
						break;
					}
				}

				if (!bExist)
				{
					// Add it
					m_lTargets.Add(sTarget);
				}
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
	}
}
