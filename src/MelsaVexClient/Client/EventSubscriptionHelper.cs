using System;
using MelsaVex.Helper.Logger;

namespace MelsaVexClient.Client
{
    /// <summary>
    /// Subscribes this console to the events of an endpoint's agent (POST /subscribe); the agent
    /// then reports the console as registered in its presence answer.
    /// </summary>
    public class EventSubscriptionHelper
    {
        private static object lockThis = new object();
        private static EventSubscriptionHelper helper;

        private EventSubscriptionHelper()
        {
        }

        public static EventSubscriptionHelper GetHelper()
        {
            lock (lockThis)
            {
                if (helper == null)
                {
                    helper = new EventSubscriptionHelper();
                }
            }
            return helper;
        }

        /// <summary>
        /// True when the agent accepted the subscription.
        /// </summary>
        public bool SubscrbeEvent(string ip)
        {
            try
            {
                string answer;
                int status = AgentClient.Send(ip, "POST", "/subscribe", null, null, "<subscribe/>", out answer);
                return status == 200;
            }
            catch (Exception e)
            {
                ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Error, "EventSubscriptionHelper.SubscrbeEvent", "{0}: {1}", ip, e.Message);
                return false;
            }
        }
    }
}
