/*
 * Two filters decide whether an item may pass, returning true to let it through. The first asks
 * the compliance rule engine for per-kind enable flags and blocks firewall, antivirus or
 * antispyware watchdog messages or events whose flag is off. The second blocks messages whose
 * timestamp the inventory query engine reports as out of date. The first filter is built with the
 * MessageEvent filter type and the second with Message.
 */
using System;
using MelsaVex.Helper.Event;
using MelsaVex.Helper.MessageHistory;
using MelsaVex.Helper.Constant;

namespace MelsaVex.Filter
{
    internal class ITDSHMFilter : ITDBaseFilter
    {
        public ITDSHMFilter()
            : base(FilterType.MessageEvent, "SHMFilter")
        {
        }

        /// <summary>
        /// Returns false only for a watchdog item whose flag is off, or for a multi-event with no
        /// enabled or unrecognised id after its first parameter. A missing property or an object of
        /// another type leaves ret true.
        /// </summary>
        public override bool IsValid(FilterContext context)
        {
            bool ret = true;
            ComplianceRuleEngine engine = ComplianceRuleEngine.GetEngine();
            // Each flag starts true and is passed by ref so the engine can overwrite it before any
            // check below.
            bool isFirewallSHMEnable = true;
            bool isAntiAvSHMEnable = true;
            bool isAntiSpySHMEnable = true;
            bool isTpmSHMEnable = true;
            engine.GetSecurityRule(
                ref isTpmSHMEnable,
                ref isFirewallSHMEnable,
                ref isAntiAvSHMEnable,
                ref isAntiSpySHMEnable);

            // The message property is checked first, and the event property is read only when no
            // message object is present. A context holding both is judged by its message alone.
            object msgObj = context.GetProperty(FilterContext.MessageObj);
            if (msgObj != null)
            {
                // An object of another type falls through with ret still true, and so does an id
                // that matches no watchdog.
                ISBNHUMessageInfo isbnhuMsg = msgObj as ISBNHUMessageInfo;
                if (isbnhuMsg != null)
                {
                    if (isbnhuMsg.messageInfoID == AgentPresence.ItdFirewallWatchdog)
                    {
                        if (!isFirewallSHMEnable)
                        {
                            ret = false;
                        }
                    }
                    else if (isbnhuMsg.messageInfoID == AgentPresence.ItdAntiVirusWatchdog)
                    {
                        if (!isAntiAvSHMEnable)
                        {
                            ret = false;
                        }
                    }
                    else if (isbnhuMsg.messageInfoID == AgentPresence.ItdAntiSpywareWatchdog)
                    {
                        if (!isAntiSpySHMEnable)
                        {
                            ret = false;
                        }
                    }
                }
            }
            else
            {
                msgObj = context.GetProperty(FilterContext.EventObj);
                if (msgObj != null)
                {
                    ISBNHUEventInfo isbnhuEvent = msgObj as ISBNHUEventInfo;
                    if (isbnhuEvent != null)
                    {
                        if (isbnhuEvent.eventInfoID == AgentPresence.ItdFirewallWatchdog)
                        {
                            if (!isFirewallSHMEnable)
                            {
                                ret = false;
                            }
                        }
                        else if (isbnhuEvent.eventInfoID == AgentPresence.ItdAntiVirusWatchdog)
                        {
                            if (!isAntiAvSHMEnable)
                            {
                                ret = false;
                            }
                        }
                        else if (isbnhuEvent.eventInfoID == AgentPresence.ItdAntiSpywareWatchdog)
                        {
                            if (!isAntiSpySHMEnable)
                            {
                                ret = false;
                            }
                        }
                        else if (isbnhuEvent.eventInfoID == "MULTIEVENT")
                        {
                            // With fewer than two parameters the event passes unchanged. With
                            // more, it is blocked unless some id after the first is enabled or is
                            // not a watchdog id. For example, with parameters [x, firewall,
                            // antivirus], firewall off and antivirus on: x is skipped, firewall
                            // leaves ret false, and antivirus sets ret true and ends the loop.
                            if (isbnhuEvent.eventInfoParameters != null
                                && isbnhuEvent.eventInfoParameters.Count > 1)
                            {
                                ret = false;
                                // The post-increment test is false only for the first parameter,
                                // so that item is never checked.
                                int i = 0;
                                foreach (string id in isbnhuEvent.eventInfoParameters)
                                {
                                    // ignore the first item
                                    if (i++ > 0)
                                    {
                                        if (id == AgentPresence.ItdFirewallWatchdog)
                                        {
                                            if (isFirewallSHMEnable)
                                            {
                                                ret = true;
                                                break;
                                            }
                                        }
                                        else if (id == AgentPresence.ItdAntiVirusWatchdog)
                                        {
                                            if (isAntiAvSHMEnable)
                                            {
                                                ret = true;
                                                break;
                                            }
                                        }
                                        else if (id == AgentPresence.ItdAntiSpywareWatchdog)
                                        {
                                            if (isAntiSpySHMEnable)
                                            {
                                                ret = true;
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            // Any id other than the three watchdog ids lets the
                                            // whole event through, whatever the flags.
                                            ret = true;
                                            break;
                                        }
                                    }
                                }                            
                            }
                        }
                    }
                }
            }
            return ret;

        }
    }

    internal class ITDTimeMessageFilter : ITDBaseFilter
    {
        /// <summary>
        /// Fetched once in the constructor and reused by every call to IsValid.
        /// </summary>
        private InventoryQueryEngine m_query;

        public ITDTimeMessageFilter() : base(FilterType.Message, "TimeMessageFilter")
        {
            m_query = InventoryQueryEngine.GetInventoryQueryEngine();
        }

        /// <summary>
        /// If the property is null, the datetime read throws. If it is of another type, the cast
        /// throws. Any exception, including one from the query engine, is swallowed and ret stays
        /// true, so the message passes.
        /// </summary>
        public override bool IsValid(FilterContext context)
        {
            bool ret = true;
            try
            {
                ISBNHUMessageInfo msg = (ISBNHUMessageInfo)context.GetProperty(FilterContext.MessageObj);
                // The message passes only when the engine does not report its datetime as out of
                // date.
                ret = !m_query.IsMessageOutofDate(msg.datetime);
                
            }
            catch(Exception)
            {
            }
            return ret;
        }
    }

}
