/*
 * Defines a compliance rule that grades a hostname and can load and save its own settings.
 */
namespace MelsaVex.Compliance
{
    using MelsaVex.Helper.DataObject;

    public interface IComplianceRule
    {
        ComplianceRuleLevel Check(string hostname);

        void Load();

        void Save();
    }
}
