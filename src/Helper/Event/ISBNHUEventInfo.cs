using System.Collections.Generic;
using MelsaVex.Helper.Constant;
using MelsaVex.Provider.Event;

namespace MelsaVex.Helper.Event
{
    /// <summary>
    /// An event raised for the user interface: its kind, its id (a BalloonEventFormatID or a
    /// watchdog id), the ids it combines, its severity and the endpoint it concerns (url holds the
    /// host name or address).
    /// </summary>
    public class ISBNHUEventInfo
    {
        public ISBNHUEventType eventType;
        public string eventInfoID;
        public List<string> eventInfoParameters = new List<string>();
        public enumEventSeverity eventSeverity;
        public string url;

        /// <summary>
        /// Builds the text the user interface shows: the text follows the event id.
        /// </summary>
        public static string ToEventString(ISBNHUEventType eventType, ISBNHUEventInfo eventInfo)
        {
            if (eventInfo.eventInfoID == BalloonEventFormatID.ITDServiceStarted)
            {
                return string.Format("The agent service on {0} has started.", eventInfo.url);
            }
            if (eventInfo.eventInfoID == BalloonEventFormatID.ITDServiceStopped)
            {
                return string.Format("The agent service on {0} has stopped.", eventInfo.url);
            }
            if (eventInfo.eventInfoID == BalloonEventFormatID.ITDEndpointPowerOff)
            {
                return string.Format("{0} has been powered off.", eventInfo.url);
            }

            // Any other id is shown with its parameters and the endpoint it concerns.
            string parameters = eventInfo.eventInfoParameters == null ? string.Empty : string.Join(", ", eventInfo.eventInfoParameters);
            return string.Format("{0} ({1}) on {2}", eventInfo.eventInfoID, parameters, eventInfo.url);
        }
    }
}
