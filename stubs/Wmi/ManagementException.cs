// Stand-in for the management instrumentation client's error for a failed call.
using System;

namespace System.Management
{
    /// <summary>
    /// The instrumentation refused a call: missing namespace, bad query, unknown method.
    /// </summary>
    public class ManagementException : SystemException
    {
        internal ManagementException(string message)
            : base(message)
        {
        }
    }
}
