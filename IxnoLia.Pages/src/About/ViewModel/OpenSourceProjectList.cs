/*
 * Builds the fixed list of open-source projects, each made from three localized resource strings
 * for the project, its license and its home entry. Create has no state, so each call yields an
 * independent collection.
 */
using System.Collections.ObjectModel;
using IxnoLia.UI.Resources;

namespace IxnoLia.Pages.About.ViewModel
{
    public class OpenSourceProjectList
    {
        /// <summary>
        /// Returns a new collection on every call, so callers can bind or change it without
        /// affecting other callers. The entries stay in the order written here, and no sorting is
        /// applied.
        /// </summary>
        public static ObservableCollection<OpenSourceProject> Create()
        {
            // Each constructor call passes the three strings in the same order: project, license,
            // home.
            return new ObservableCollection<OpenSourceProject>
            {
                new OpenSourceProject(Resources.License_OpenSSL, Resources.License_OpenSSLLicense, Resources.License_OpenSSLHome),
                new OpenSourceProject(Resources.License_Boost, Resources.License_BoostLicense, Resources.License_BoostHome),
                new OpenSourceProject(Resources.License_Gsoap, Resources.License_GsoapLicense, Resources.License_GsoapHome),
                new OpenSourceProject(Resources.License_Zlib, Resources.License_ZlipLicense, Resources.License_ZlibHome),
                new OpenSourceProject(Resources.License_Sqlite, Resources.License_SqliteLicense, Resources.License_SqliteHome),
                new OpenSourceProject(Resources.License_Libxml2, Resources.License_Libxml2License, Resources.License_Libxml2Home),
                new OpenSourceProject(Resources.License_Log4cxx,  Resources.License_Log4cxxLicense, Resources.License_Log4cxxHome),
                new OpenSourceProject(Resources.License_Apr, Resources.License_AprLicense,  Resources.License_AprHome),
                new OpenSourceProject(Resources.License_Regexp, Resources.License_RegexpLicense, Resources.License_RegexpHome),
                new OpenSourceProject(Resources.License_Poco, Resources.License_PocoLicense, Resources.License_PocoHome),
                new OpenSourceProject(Resources.License_Icu,  Resources.License_IcuLicense,Resources.License_IcuHome ), 
                new OpenSourceProject(Resources.License_Jquery, Resources.License_JqueryLicense, Resources.License_JqueryHome),
                new OpenSourceProject(Resources.License_Sizzle, Resources.License_SizzleLicense, Resources.License_SizzleHome)
            };  
        }
    }
}
