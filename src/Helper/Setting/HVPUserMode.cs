namespace MelsaVex.Helper.Setting
{
    /// <summary>
    /// User mode of the privilege settings. It is stored by name.
    /// </summary>
    public enum HVPUserMode
    {
        Employee,
        Staff,
        Consultant
    }
}
