using System;

namespace IxnoLia.UI.Source.AsyncHelpers
{
    /// <summary>
    /// The outcome of a call made in the background: its result, or the error that stopped it.
    /// </summary>
    public class AsyncEventArgsGeneric<T> : EventArgs
    {
        public T ResultData { get; set; }

        public Exception Error { get; set; }

        /// <summary>The call was cancelled before it gave a result.</summary>
        public bool Canceled { get; set; }
    }
}
