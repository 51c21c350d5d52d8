/*
 * Fills the compliance rule interface for disk encryption with empty Load and Save, and a Check
 * that reads no inventory data and calls neither the registry nor the service check.
 */
using MelsaVex.Helper.DataObject;
using MelsaVex.Helper.Logger;
using MelsaVex.Helper.Setting;
using MelsaVex.Helper.Constant;
using MelsaVex.Provider.QueryProvider;

namespace MelsaVex.Compliance
{
    class HDEncryptionComplianceRule : IComplianceRule
    {
        #region IComplianceRule Members

        public void Load()
        {
        }

        public void Save()
        {
        }

        public ComplianceRuleLevel Check(string machineId)
        {
            // Always Gray: this rule never rates a machine.
            return ComplianceRuleLevel.Gray;
        }
        #endregion

        private ISBNHULogger logger = ISBNHULogger.GetLogger();
    }
}
