/*
 * Holds one open-source project's name, license and site as read-only values set once by the
 * constructor, plus two link captions for displaying them.
 */
namespace IxnoLia.Pages.About.ViewModel
{
    public class OpenSourceProject
    {
        private readonly string _project;
        private readonly string _license;
        private readonly string _site;

        public string Project { get { return _project; } }
        public string License { get { return _license; } }
        public string Site { get { return _site; } }
        /// <summary>
        /// Both captions come from shared resources, so every instance returns the same text; only
        /// the three constructor values differ.
        /// </summary>
        public string LicenseText
        {
            get { return UI.Resources.Resources.OpenSourceProject_LicenseText_View_License; }
        }
        public string SiteText
        {
            get { return UI.Resources.Resources.OpenSourceProject_SiteText_Homepage; }
        }

        public OpenSourceProject(string project, string license, string site)
        {
            _project = project;
            _license = license;
            _site = site;
        }
    }
}
