/*
 * Declares what an installer helper must provide: updating a web config file for a customer,
 * company and virtual root, URL-encoding a string, looking up named strings from several groups,
 * and setting a language ID.
 */
namespace Installer.InstallTools
{
    public interface I_CommonClass
    {
        bool UpdateWebConfig(string FileName, string custName, string companyName, string virtualRoot);
        string UrlEncodeString(string str);

        string GetGeneralString(string strName);
        string GetLogString(string strName);
        string GetLogString(string strName, params object[] Args);
        string GetISDialogString(string strName);
        string GetInstallerSetupLogString(string strName);

        void SetCultureInfoID(int langID);
    }
}
