namespace MelsaVexClient.Client
{
    /// <summary>
    /// Helpers for reaching an endpoint's remote-management firmware with the console's credentials.
    /// </summary>
    public static class AmtProvUtility
    {
        /// <summary>
        /// Turns the console's account into the firmware account of the same name: the firmware
        /// keeps local accounts only, so a machine or domain qualifier ("PC\name", "name@domain")
        /// is dropped. The password is used as given.
        /// </summary>
        public static void CheckAmtAccount(ref string user, ref string pwd)
        {
            int slash = user.LastIndexOf('\\');
            if (slash >= 0)
            {
                user = user.Substring(slash + 1);
            }
            int at = user.IndexOf('@');
            if (at >= 0)
            {
                user = user.Substring(0, at);
            }
        }
    }
}
