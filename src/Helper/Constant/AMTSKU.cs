namespace MelsaVex.Helper.Constant
{
    /// <summary>
    /// Remote management feature level; 0 means not reported.
    /// </summary>
    public enum AMTSKU
    {
        NotSupportAMT = 0,
        WithBasicFunction = 1,
        WithManageability = 2,
        WithMPS = 3
    }
}
