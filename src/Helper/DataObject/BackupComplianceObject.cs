namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// Backup configuration record of the endpoint agent; its presence with a known version is
    /// what the backup rule looks at.
    /// </summary>
    public class BackupComplianceObject : ComplianceBaseObject
    {
    }
}
