/*
 * Endpoint form factor, where desktop is zero and laptop is one.
 */
namespace MelsaVex.DataCache
{
    public enum EndpointType
    {
        Desktop     = 0,
        Laptop      = 1
    }
}
