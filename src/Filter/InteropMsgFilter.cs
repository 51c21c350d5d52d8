/*
 * Screens messages with registered filters that read their inputs from a FilterContext property
 * bag. ITDFilterManager is a lazily created singleton that registers its filters once, sorted into
 * message and event lists by each filter's FType. CheckMessage puts each message into the shared
 * context under MessageObj. It keeps the message only if CheckInfo finds no applicable filter
 * rejecting it, where a filter applies when its key is empty or equals the context's FilterKey.
 * Exceptions inside CheckInfo are logged and count as a pass.
 */
using System;
using System.Collections;
using MelsaVex.Helper.MessageHistory;
using System.Collections.Generic;
using MelsaVex.DataCache;
using MelsaVex.Helper.Logger;
using MelsaVex.Helper.Setting;

namespace MelsaVex.Filter
{
    /// <summary>
    /// String-keyed property bag shared between caller and filters; the static fields are the key
    /// names filters look up.
    /// </summary>
    public class FilterContext
    {


        public static String FilterKey = "FilterKey";
        public static String MessageObj = "MessageObj";
        public static String EventObj = "EventObj";
        public static String SecurityAppMonitor = "SecurityAppMonitor";
        public static String USBEvent = "USBEvent";
        public static String AutoUpdate = "AutoUpdate";
        public static String ITDService = "ITDService";
        public static String MessageType = "MessageType";
        public static String MachineID = "MachineID";
        private Hashtable properties;

        public FilterContext()
        {
            properties = new Hashtable();
        }

        /// <summary>
        /// Inserts or overwrites, so setting MessageObj for each message replaces the previous one.
        /// </summary>
        public void AddProperty(String name, Object value)
        {
            if (properties.ContainsKey(name))
            {
                properties[name] = value;
            }
            else
            {
                properties.Add(name, value);
            }
        }

        /// <summary>
        /// Returns null both for a missing key and for a key stored with a null value.
        /// </summary>
        public Object GetProperty(String name)
        {
            if (properties.ContainsKey(name))
            {
                return properties[name];
            }
            return null;
        }

        public Boolean RemoveProperty(String name)
        {
            if (properties.ContainsKey(name))
            {
                properties.Remove(name);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the Hashtable's live key collection, not a copy; changing properties while
        /// enumerating it throws InvalidOperationException.
        /// </summary>
        public ICollection GetKeys()
        {
            return properties.Keys;
        }
    }

    /// <summary>
    /// Base for filters: FType decides which list RegisterFilter puts the filter in, and
    /// Description is what CheckInfo logs when the filter rejects.
    /// </summary>
    public abstract class ITDBaseFilter : IITDFilter
    {
        private FilterType ftype;
        private String description;

        public abstract bool IsValid(FilterContext context);

        public FilterType FType
        {
            get
            {
                return ftype;
            }
        }

        public String Description
        {
            get
            {
                return this.description;
            }
        }

        public ITDBaseFilter(FilterType type, String description)
        {
            this.ftype = type;
            this.description = description;
        }
    }


    /// <summary>
    /// Message filter that rejects a message already acknowledged for a machine, looked up by
    /// machine ID, message type and the message id parsed as UInt64.
    /// </summary>
    class ITDAcknowledgeMessageFilter : ITDBaseFilter
    {
        InventoryQueryEngine m_query;

        public ITDAcknowledgeMessageFilter()
            : base(FilterType.Message, "AcknowledgeMessageFilter")
        {
            m_query = InventoryQueryEngine.GetInventoryQueryEngine();
        }

        /// <summary>
        /// Passes the message when MessageType or MachineID is missing, and on any exception such
        /// as a missing MessageObj or a non-numeric id. Only a confirmed acknowledgement blocks it.
        /// </summary>
        public override bool IsValid(FilterContext context)
        {
            bool bRet = true;
            try
            {
                Object objMessageType = context.GetProperty(FilterContext.MessageType);
                Object objMachineID = context.GetProperty(FilterContext.MachineID);

                if (objMessageType != null && objMachineID != null)
                {
                    MelsaVex.DataCache.MessageType type = (MelsaVex.DataCache.MessageType)objMessageType;
                    string machineid = (String)objMachineID;
                    ISBNHUMessageInfo msgInfo = (ISBNHUMessageInfo)context.GetProperty(FilterContext.MessageObj);

                    if(m_query.IsMessageAcknowledged(machineid, type, UInt64.Parse(msgInfo.id)))
                        bRet = false;
                }
            }
            catch (Exception)
            {
                bRet = true;
            }
            return bRet;
        }
    }

    /// <summary>
    /// Pairs a filter with its key; an empty key makes the filter apply to every context.
    /// </summary>
    class FilterInfo
    {
        public String key;
        public ITDBaseFilter filter;
    }

    public class ITDFilterManager
    {
        private ArrayList msgFilterList = new ArrayList();
        private ArrayList eventFilterList = new ArrayList();
        static private ITDFilterManager manager;
        static private System.Object lockThis = new System.Object();

        /// <summary>
        /// Registration order is the order CheckInfo runs the filters. The first two apply to any
        /// key, the last only when FilterKey is SecurityAppMonitor.
        /// </summary>
        private ITDFilterManager()
        {
            RegisterFilter("", new ITDTimeMessageFilter());
            RegisterFilter("", new ITDAcknowledgeMessageFilter());
            RegisterFilter(FilterContext.SecurityAppMonitor, new ITDSHMFilter());
        }

        /// <summary>
        /// Creates the single instance under lockThis on the first call, so concurrent first calls
        /// share one manager.
        /// </summary>
        static public ITDFilterManager GetManager()
        {
            lock (lockThis)
            {
                if (manager == null)
                {
                    manager = new ITDFilterManager();
                }
            }
            return manager;
        }

        /// <summary>
        /// Returns false and registers nothing for a null filter or for an FType other than
        /// Message, Event or MessageEvent. MessageEvent filters join both lists.
        /// </summary>
        private Boolean RegisterFilter(String key, ITDBaseFilter filter)
        {
            Boolean ret = false;
            if (filter != null)
            {
                FilterInfo info = new FilterInfo();
                info.key = key;
                info.filter = filter;

                switch (filter.FType)
                {
                    case FilterType.Message:
                        this.msgFilterList.Add(info);
                        ret = true;
                        break;
                    case FilterType.Event:
                        this.eventFilterList.Add(info);
                        ret = true;
                        break;
                    case FilterType.MessageEvent:
                        this.msgFilterList.Add(info);
                        this.eventFilterList.Add(info);
                        ret = true;
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the messages that passed, in input order. The context is changed in place and
        /// ends holding the last message under MessageObj. An exception, such as an element that is
        /// not an ISBNHUMessageInfo, is logged and the messages accepted so far are returned.
        /// </summary>
        public ArrayList CheckMessage(FilterContext context, ArrayList msgList)
        {
            ArrayList ret = new ArrayList();

            try
            {
                foreach (ISBNHUMessageInfo msg in msgList)
                {
                    context.AddProperty(FilterContext.MessageObj, msg);
                    if (CheckInfo(FilterType.Message, context))
                    {
                        ret.Add(msg);
                    }
                }                
            }
            catch (Exception ex)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Fault, "ITDFilterManager.CheckMessage", "Failed to Check Message : {0}", ex.Message);
            }
            return ret;
        }

        /// <summary>
        /// Runs applicable filters in registration order and stops at the first rejection.
        /// FilterKey SecurityAppMonitor runs every filter in the list, while FilterKey USBEvent or
        /// no key runs only the empty-key ones. Returns true when the list is empty or missing, and
        /// when an exception is caught.
        /// </summary>
        public bool CheckInfo(FilterType filterType, FilterContext context)
        {
            Boolean ret = true;

            try
            {
                Object objKey = context.GetProperty(FilterContext.FilterKey);
                String skey = (objKey == null) ? "" : (String)objKey;

                ArrayList filterList = GetFilterList(filterType);
                if (filterList != null && filterList.Count > 0)
                {
                    foreach (FilterInfo info in filterList)
                    {
                        if (String.IsNullOrEmpty(info.key) || skey == info.key)
                        {
                            if (!info.filter.IsValid(context))
                            {
                                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "ITDFilterManager.CheckInfo", "CheckInfo failed by filter : {0}", info.filter.Description);
                                ret = false;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Debug, "ITDFilterManager.CheckInfo", "No filter found for type : {0}", filterType);
                }
            }
            catch (Exception ex1)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Fault, "ITDFilterManager.CheckInfo", "Failed to Check : {0}", ex1.Message);

            }
            return ret;
        }

        /// <summary>
        /// Only Message and Event have lists. MessageEvent or any other type gives null, which
        /// CheckInfo logs and treats as a pass.
        /// </summary>
        private ArrayList GetFilterList(FilterType filterType)
        {
            if (filterType == FilterType.Message)
            {
                return this.msgFilterList;
            }
            else if (filterType == FilterType.Event)
            {
                return this.eventFilterList;
            }
            return null;
        }
    }
}
