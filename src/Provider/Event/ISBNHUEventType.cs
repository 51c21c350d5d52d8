namespace MelsaVex.Provider.Event
{
    /// <summary>
    /// Kinds of event passed to the user interface and to discovery.
    /// </summary>
    public enum ISBNHUEventType
    {
        EVENT_TYPE_ISBNHU_UI,
        ServiceStopped,
        ScWmiOff
    }
}
