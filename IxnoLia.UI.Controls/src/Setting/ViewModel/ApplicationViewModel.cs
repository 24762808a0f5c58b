using System.Reflection;
using IxnoLia.UI.Controls.Explorer.ViewModel;
using IxnoLia.UI.Source.Utils;

namespace IxnoLia.UI.Controls.Setting.ViewModel
{
    /// <summary>
    /// The program and agent summary (About): the program's version, the agent's version and the
    /// account number, read by Initialize from the agent's settings files.
    /// </summary>
    public class ApplicationViewModel : ViewModelBase
    {
        public string ApplicationVersion { get; private set; }

        public string AgentVersion { get; private set; }

        public string AccountNumber { get; private set; }

        public void Initialize()
        {
            Assembly program = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            ApplicationVersion = string.Format(IxnoLia.UI.Resources.Resources.About_ApplicationVersion, program.GetName().Version);
            AgentVersion = string.Format(IxnoLia.UI.Resources.Resources.About_AgentVersion,
                XmlSettingsUtil.GetVersion() ?? IxnoLia.UI.Resources.Resources.About_Unknown);
            AccountNumber = string.Format(IxnoLia.UI.Resources.Resources.About_AccountNumber, XmlSettingsUtil.GetAccountNumber());
            OnPropertyChanged(null);
        }
    }
}
