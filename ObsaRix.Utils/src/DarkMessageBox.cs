/*
 * Shows the application's DarkMessageDialog from any thread and returns the chosen
 * MessageBoxResult. Every public overload funnels into ShowCore. ShowCore validates the buttons,
 * answers without a dialog during shutdown, marshals to the owner's or the application's
 * dispatcher, falls back to a dedicated STA thread, and finally shows the dialog modally. While
 * the dialog is open, the application's ShutdownMode is held at OnExplicitShutdown; afterwards it
 * is restored together with MainWindow.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ObsaRix.Utils
{
    public static class DarkMessageBox
    {
        public static MessageBoxResult Show(
            string messageBoxText,
            string caption = "提示",
            MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            return ShowCore(null, messageBoxText, caption, button, icon, defaultResult);
        }

        public static MessageBoxResult Show(
            Window? owner,
            string messageBoxText,
            string caption = "提示",
            MessageBoxButton button = MessageBoxButton.OK,
            MessageBoxImage icon = MessageBoxImage.None,
            MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            return ShowCore(owner, messageBoxText, caption, button, icon, defaultResult);
        }

        /// <summary>
        /// Passes negativeFirst: true to the dialog and makes No the default.
        /// </summary>
        public static MessageBoxResult ShowNoYes(
            Window? owner,
            string messageBoxText,
            string caption = "提示")
        {
            return ShowCore(
                owner,
                messageBoxText,
                caption,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No,
                negativeFirst: true);
        }

        /// <summary>
        /// Both ShowSuccess overloads pass MessageDialogKind.Success, while the other overloads
        /// pass null.
        /// </summary>
        public static MessageBoxResult ShowSuccess(
            string messageBoxText,
            string caption = "操作成功")
        {
            return ShowCore(
                null,
                messageBoxText,
                caption,
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                MessageBoxResult.OK,
                MessageDialogKind.Success);
        }

        public static MessageBoxResult ShowSuccess(
            Window? owner,
            string messageBoxText,
            string caption = "操作成功")
        {
            return ShowCore(
                owner,
                messageBoxText,
                caption,
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                MessageBoxResult.OK,
                MessageDialogKind.Success);
        }

        private static MessageBoxResult ShowCore(
            Window? owner,
            string text,
            string caption,
            MessageBoxButton buttons,
            MessageBoxImage icon,
            MessageBoxResult defaultResult,
            MessageDialogKind? messageKind = null,
            bool negativeFirst = false)
        {
            // Rejects values outside the MessageBoxButton enum, such as a cast integer, before
            // anything is shown.
            if (!Enum.IsDefined(typeof(MessageBoxButton), buttons))
            {
                throw new ArgumentOutOfRangeException(nameof(buttons));
            }

            // The owner's dispatcher is preferred, then the application's; the result is null when
            // neither exists.
            var dispatcher = (owner as DispatcherObject)?.Dispatcher
                ?? (Application.Current as DispatcherObject)?.Dispatcher;
            // No dialog is shown once shutdown has begun. The negative choice is returned: Cancel
            // for YesNoCancel and OKCancel, No for YesNo, otherwise OK.
            if (dispatcher?.HasShutdownStarted == true || dispatcher?.HasShutdownFinished == true)
            {
                return buttons switch
                {
                    MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
                    MessageBoxButton.OKCancel => MessageBoxResult.Cancel,
                    MessageBoxButton.YesNo => MessageBoxResult.No,
                    _ => MessageBoxResult.OK
                };
            }
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                // Invoke blocks this thread until the UI thread has run the same ShowCore call, so
                // the result comes back synchronously and the checks above run again there.
                return dispatcher.Invoke(() =>
                    ShowCore(owner, text, caption, buttons, icon, defaultResult,
                        messageKind, negativeFirst));
            }
            // WPF windows need an STA thread. This point is reached only with no dispatcher or on
            // the dispatcher's own thread. In the non-STA case, a new STA thread shows the dialog
            // and this thread waits on Join.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                var result = MessageBoxResult.None;
                Exception? failure = null;
                var worker = new Thread(() =>
                {
                    try
                    {
                        // The owner is passed as null because a window belonging to another thread
                        // cannot own a dialog created on this one.
                        result = ShowCore(null, text, caption, buttons, icon,
                            defaultResult, messageKind, negativeFirst);
                    }
                    catch (Exception exception)
                    {
                        // Exceptions are captured here and rethrown on the calling thread, wrapped
                        // in InvalidOperationException.
                        failure = exception;
                    }
                });
                worker.SetApartmentState(ApartmentState.STA);
                worker.Start();
                worker.Join();
                if (failure != null)
                {
                    throw new InvalidOperationException("消息框显示失败", failure);
                }
                return result;
            }

            // A hidden owner is ignored, and the first active visible window is used instead. With
            // neither, the dialog has no owner and keeps its default position.
            var dialogOwner = owner is { IsVisible: true }
                ? owner
                : Application.Current?.Windows.OfType<Window>()
                    .FirstOrDefault(window => window.IsActive && window.IsVisible);
            var application = Application.Current;
            var originalMainWindow = application?.MainWindow;
            var originalShutdownMode = application?.ShutdownMode;
            var dialog = new DarkMessageDialog(
                text,
                caption,
                buttons,
                icon,
                defaultResult,
                messageKind,
                negativeFirst);
            if (dialogOwner != null)
            {
                dialog.Owner = dialogOwner;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            try
            {
                if (application != null)
                {
                    // While the dialog is shown, windows closing, such as this dialog if it is the
                    // only window or was made MainWindow, cannot end the application.
                    application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                }
                dialog.ShowDialog();
            }
            finally
            {
                // Restoration is skipped once shutdown has begun. If the dialog became MainWindow,
                // the previous MainWindow, possibly null, is put back. originalShutdownMode has a
                // value whenever application is non-null, so .Value cannot fail here.
                if (application != null &&
                    !application.Dispatcher.HasShutdownStarted)
                {
                    if (application.MainWindow == dialog)
                    {
                        application.MainWindow = originalMainWindow;
                    }
                    application.ShutdownMode = originalShutdownMode!.Value;
                }
            }
            // The answer comes from the dialog's own Result property, not from the ShowDialog
            // return value.
            return dialog.Result;
        }
    }
}
