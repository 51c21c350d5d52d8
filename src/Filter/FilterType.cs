namespace MelsaVex.Filter
{
    /// <summary>
    /// Selects whether a filter applies to messages, events, or both kinds.
    /// </summary>
    public enum FilterType
    {
        /// <summary>
        /// Validate the message 
        /// </summary>
        Message,
        /// <summary>
        /// Validate the event 
        /// </summary>
        Event,
        /// <summary>
        /// Validate both message and event
        /// </summary>
        MessageEvent,
    }
}
