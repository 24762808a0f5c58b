namespace IxnoLia.UI.Controls.CredentialControls.ViewModel
{
    /// <summary>Which sign-ins a login window accepts.</summary>
    public enum AuthenticationMode
    {
        /// <summary>A user whose email and password the service knows, on a device not yet registered (the registration program).</summary>
        UnAuthenticated,
        /// <summary>The user of this registered device, checked with the service.</summary>
        HttpBasic,
        /// <summary>The user of this registered device, asked again to confirm a local action (payment details).</summary>
        Local
    }
}
