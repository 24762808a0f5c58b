/*
 * Carries a failure message and an optional exception; the popup displays only the message.
 */
using System;

namespace Connected.RootAutoUpdate
{
    public class UpdateFailedEventArgs : EventArgs
    {
        public UpdateFailedEventArgs(string message, Exception error = null)
        {
            Error = error;
            Message = message;
        }
        public Exception Error { get; set; }
        public string Message { get; set; }
    }
}
