namespace MelsaVex.Filter
{
    using MelsaVex.Filter;

    // the filter to validate the inbound message and event from the managemt message bus
    // in order that we'll only cache the available inboun messages and events.
    public interface IITDFilter
    {
        /// <summary>
        /// Returns true only when the context should be kept in the cache.
        /// </summary>
        bool IsValid(FilterContext context);
    }
}
