using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace IxnoLia.UI.Controls.Dialogs
{
    /// <summary>
    /// The programs' message boxes. The owner may be a window, an element inside one (page, control),
    /// or null (also the Application): the box is then owned by no window. Called from a worker, the
    /// box is shown on the owner's thread.
    /// </summary>
    public static class MessageUtil
    {
        public static void ShowError(object owner, string header, string message)
        {
            Show(owner, message, header, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// True when the user answers Yes. The detail, when given, follows the question.
        /// </summary>
        public static bool ShowYesNoQuestion(object owner, string question, string detail)
        {
            string text = string.IsNullOrEmpty(detail) ? question : question + Environment.NewLine + Environment.NewLine + detail;
            return Show(owner, text, string.Empty, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// True when the user chooses Retry, false when Cancel (exit the program).
        /// </summary>
        public static bool ShowRetryExitQuestion(object owner, string header, string message)
        {
            Window window = OwnerWindow(owner);
            Forms.IWin32Window formsOwner = window == null ? null : new Win32Owner(new WindowInteropHelper(window).Handle);
            return Forms.MessageBox.Show(formsOwner, message, header, Forms.MessageBoxButtons.RetryCancel, Forms.MessageBoxIcon.Warning)
                   == Forms.DialogResult.Retry;
        }

        private static MessageBoxResult Show(object owner, string text, string caption, MessageBoxButton button, MessageBoxImage image)
        {
            var dispatcherObject = owner as DispatcherObject;
            if (dispatcherObject != null && !dispatcherObject.CheckAccess())
            {
                return dispatcherObject.Dispatcher.Invoke(new Func<MessageBoxResult>(() => Show(owner, text, caption, button, image)));
            }
            Window window = OwnerWindow(owner);
            return window == null
                ? MessageBox.Show(text, caption, button, image)
                : MessageBox.Show(window, text, caption, button, image);
        }

        private static Window OwnerWindow(object owner)
        {
            var window = owner as Window;
            if (window == null && owner is DependencyObject)
            {
                window = Window.GetWindow((DependencyObject)owner);
            }
            return window;
        }

        private class Win32Owner : Forms.IWin32Window
        {
            public Win32Owner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; private set; }
        }
    }
}
