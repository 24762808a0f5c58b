using IxnoLia.UI.Source.Utils;

namespace IxnoLia.UI.Source.Profile
{
    /// <summary>
    /// The user the agent is registered for.
    /// </summary>
    public class UserProfile
    {
        /// <summary>
        /// The agent's registration settings in its data folder: the user, the cluster and the
        /// account number it is activated with.
        /// </summary>
        public const string REGISTRATION_FILE_NAME = XmlSettingsUtil.ConnectionInfoFileName;

        public string Email { get; set; }

        /// <summary>The profile the agent service holds (no email when it has none).</summary>
        public static UserProfile LoadFromSoap()
        {
            CNSUserProfile profile = SoapAgentServiceApi.GetInstance().GetUserProfile();
            return new UserProfile { Email = profile == null ? string.Empty : profile.email };
        }
    }

    /// <summary>
    /// A profile given by the user (at registration) rather than read from the agent: with the name.
    /// </summary>
    public class AltUserProfile : UserProfile
    {
        public string FirstName { get; set; }

        public string LastName { get; set; }
    }
}
