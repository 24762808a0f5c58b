using IxnoLia.UI.Resources;

namespace IxnoLia.UI.Source.Message
{
    /// <summary>
    /// The message the user reads for an error code the agent service reports.
    /// </summary>
    public static class ErrorMessage
    {
        public static string GetErrorMessageFromCode(uint errorCode)
        {
            return string.Format(Resources.Resources.ErrorMessage_ErrorCode, errorCode);
        }
    }
}
