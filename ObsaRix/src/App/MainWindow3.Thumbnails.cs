/*
 * Nested structs that drive MainWindow3's asynchronous work as resumable IAsyncStateMachine
 * implementations. Each MoveNext runs until it meets an awaiter that is not complete. It then
 * saves that awaiter and a state number in fields, registers itself with its builder, and returns;
 * the next call restores the awaiter and continues from that point. A state of -1 means running
 * and -2 means finished. The largest machine works through a batch of files: it extracts a
 * thumbnail, optionally runs Windows OCR on image files, saves the results through fileBll, and
 * may fetch film info and start tag processing, guarded by the window's updating flag under
 * chartLock. The other machines download an installer, load a device identity for the setup
 * wizard, open a scan window, confirm and apply pending changes, refresh addresses, and dispose a
 * cancellation source after an awaited task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace App
{
    public sealed partial class MainWindow3 : Window
    {
        private partial struct FirewallCheckStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Awaits Task with ConfigureAwait(false), so the continuation may run on a thread-pool
            /// thread instead of the UI thread. It then disposes CancelSource once the machine has
            /// finished, whether the task succeeded or failed.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                // State is copied into a local so the finally block below can tell a pass that
                // suspended (0) from one that finished or threw (negative).
                int currentState = State;
                try
                {
                    try
                    {
                        ConfiguredTaskAwaitable.ConfiguredTaskAwaiter taskAwaiter;
                        // Any state other than 0 is the first entry. State 0 is the resume after
                        // the awaited task has completed.
                        if (currentState != 0)
                        {
                            taskAwaiter = Task.ConfigureAwait(continueOnCapturedContext: false).GetAwaiter();
                            if (!taskAwaiter.IsCompleted)
                            {
                                // The state is set to 0 before registering the continuation so
                                // that the finally block skips disposal on this pass; the
                                // cancellation source must stay alive until the task finishes.
                                currentState = State = 0;
                                awaiter = taskAwaiter;
                                // The builder calls MoveNext again when the task completes,
                                // passing this struct by reference so the saved fields are
                                // preserved.
                                Builder.AwaitUnsafeOnCompleted(ref taskAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            // The saved awaiter is moved back into the local, and the field is
                            // reset so the completed awaiter is not kept.
                            taskAwaiter = awaiter;
                            awaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                            currentState = State = -1;
                        }
                        // GetResult rethrows any exception from the task. The exception passes
                        // through the finally, which still disposes, and then reaches the outer
                        // catch.
                        taskAwaiter.GetResult();
                    }
                    finally
                    {
                        // A negative state means this pass did not suspend, so disposal happens
                        // exactly once, after either success or failure.
                        if (currentState < 0)
                        {
                            CancelSource?.Dispose();
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Marking the state -2 before SetException leaves the machine in its finished
                    // state, and the returned task becomes faulted.
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }
                State = -2;
                Builder.SetResult();
            }

            /// <summary>
            /// Forwards to the builder, which uses this to link itself to the boxed copy of the
            /// machine.
            /// </summary>
            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Checks for a downloadable installer and, when the expected file exists, runs the
        /// download on a thread-pool thread while the UI shows progress. Failures are logged and
        /// reported through the UI, not through the returned task.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct CheckForUpdatesState : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder builder;

            public MainWindow3 owner;

            private TaskAwaiter awaiter;

            /// <summary>
            /// On first entry it builds three paths under the application base directory and tests
            /// whether the file at paths.Name exists. If the file is missing, the method completes
            /// at once with nothing logged. Otherwise it logs, creates the paths.Path directory if
            /// needed, resets the progress display, and awaits the DownloadInstaller delegate of
            /// the PathHolder.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                MainWindow3 window = owner;
                try
                {
                    try
                    {
                        TaskAwaiter downloadAwaiter = default(TaskAwaiter);
                        // Starts as true so that a resume in state 0 reaches the GetResult block
                        // below; on first entry File.Exists overwrites it.
                        bool installerFound = true;
                        if (currentState != 0)
                        {
                            // The PathHolder carries the window and the computed paths into the
                            // delegate that Task.Run executes.
                            PathHolder paths = new PathHolder();
                            paths.Owner = window;
                            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                            // Each path joins the base directory with parts taken from
                            // StringTable. Arguments is nested under Path, which is why Path's
                            // directory is created before the download.
                            paths.Name = Path.Combine(baseDirectory, StringTable.Get(-1623131495), StringTable.Get(-1623164591));
                            paths.Path = Path.Combine(baseDirectory, StringTable.Get(-1623164576));
                            paths.Arguments = Path.Combine(paths.Path, StringTable.Get(-1623164557));
                            installerFound = File.Exists(paths.Name);
                            if (installerFound)
                            {
                                CalteTra.Utils.LogUtils.LogInfo(StringTable.Get(-1623164543), CalteTra.Model.LogType.UpdateInfo);
                                // CreateDirectory is only attempted when the directory is absent;
                                // the download delegate can then write into it.
                                if (!Directory.Exists(paths.Path))
                                {
                                    Directory.CreateDirectory(paths.Path);
                                }
                                // Dispatcher.Invoke blocks until the UI thread has run
                                // ResetProgressToStart, so the reset always happens before the
                                // download is queued.
                                window.Dispatcher.Invoke(new Action(window.ResetProgressToStart));
                                // There is no ConfigureAwait here, so the continuation is posted
                                // back to any captured synchronization context, such as the UI
                                // thread.
                                downloadAwaiter = Task.Run(new Action(paths.DownloadInstaller)).GetAwaiter();
                                if (!downloadAwaiter.IsCompleted)
                                {
                                    currentState = state = 0;
                                    awaiter = downloadAwaiter;
                                    builder.AwaitUnsafeOnCompleted(ref downloadAwaiter, ref this);
                                    return;
                                }
                            }
                        }
                        else
                        {
                            downloadAwaiter = awaiter;
                            awaiter = default(TaskAwaiter);
                            currentState = state = -1;
                        }
                        if (installerFound)
                        {
                            // Rethrows an exception from the download into the catch below, so the
                            // success message is only logged after a clean download.
                            downloadAwaiter.GetResult();
                            CalteTra.Utils.LogUtils.LogInfo(StringTable.Get(-1623164452), CalteTra.Model.LogType.UpdateInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        // The inner catch absorbs every failure from the steps above. It logs the
                        // full exception text as an error and switches the UI to the pending
                        // status, and the returned task still completes successfully.
                        CalteTra.Utils.LogUtils.LogInfo(string.Concat(StringTable.Get(-1623164869), ex.ToString()), CalteTra.Model.LogType.LogErr);
                        window.Dispatcher.Invoke(new Action(window.ShowStatusPending));
                    }
                }
                catch (Exception exception)
                {
                    // Reached only when the inner catch itself throws, for example if
                    // Dispatcher.Invoke fails.
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// A reference-type holder for one Exception. Any code holding the same instance can set
        /// and read Error.
        /// </summary>
        private sealed class ErrorHolder
        {
            public Exception Error;

            public ErrorHolder()
            {
            }
        }

        /// <summary>
        /// Has no await, so MoveNext runs to completion in one call: it opens a new ScanWindow
        /// owned by this window.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ClickHandlerState : IAsyncStateMachine
        {
            public int state;

            public AsyncVoidMethodBuilder builder;

            public MainWindow3 owner;

            void IAsyncStateMachine.MoveNext()
            {
                MainWindow3 window = owner;
                try
                {
                    // If ShowWithOwner throws, the exception goes to the async-void builder
                    // instead of propagating to the caller.
                    WindowHelper.ShowWithOwner(new ScanWindow(), window);
                }
                catch (Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Produces the SetupOptions for the setup wizard from the stored remote identity of the
        /// currently bound device. It checks before and after the background load that the binding
        /// has not changed.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct LoadIdentityMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder<SetupWizardWindow.SetupOptions> builder;

            public MainWindow3 owner;

            /// <summary>
            /// Checked before the load and again after it; it is also passed to Task.Run.
            /// </summary>
            public CancellationToken cancellationToken;

            /// <summary>
            /// deviceId, bindingNumber and deviceKey are a snapshot of the window's binding taken
            /// on the UI thread. They are kept in fields so they survive the suspension and can be
            /// compared with the window's binding afterwards.
            /// </summary>
            private int deviceId;

            private int bindingNumber;

            private string deviceKey;

            private TaskAwaiter<ObsaRix.Service.RemoteDeviceIdentityStore.Identity> identityAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                MainWindow3 window = owner;
                ObsaRix.Service.RemoteDeviceIdentityStore.Identity identity;
                TaskAwaiter<ObsaRix.Service.RemoteDeviceIdentityStore.Identity> loadAwaiter;
                SetupWizardWindow.SetupOptions result;
                try
                {
                    if (currentState != 0)
                    {
                        // VerifyAccess throws unless this runs on the window's dispatcher thread,
                        // so the three binding fields below are read on the UI thread.
                        window.Dispatcher.VerifyAccess();
                        deviceId = window.boundDeviceId;
                        bindingNumber = window.boundSession;
                        deviceKey = window.boundToken;
                        // A cancellation requested before the work starts surfaces as
                        // OperationCanceledException through SetException.
                        cancellationToken.ThrowIfCancellationRequested();
                        // A binding that is already stale is reported as a registration failure.
                        // The failure count is read with Volatile.Read so a value written by
                        // another thread is seen.
                        if (!window.IsBindingCurrent(deviceId, deviceKey, bindingNumber))
                        {
                            throw new SetupWizardWindow.RegistrationFailedException(Volatile.Read(in window.registrationFailures));
                        }
                        // The identity store is built for the snapshot deviceId, and LoadIfPresent
                        // runs on a thread-pool thread. The token passed to Task.Run only prevents
                        // the delegate from starting; it does not interrupt a load already
                        // running.
                        loadAwaiter = Task.Run(new ObsaRix.Service.RemoteDeviceIdentityStore(deviceId).LoadIfPresent, cancellationToken).GetAwaiter();
                        if (!loadAwaiter.IsCompleted)
                        {
                            currentState = state = 0;
                            identityAwaiter = loadAwaiter;
                            builder.AwaitUnsafeOnCompleted(ref loadAwaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        loadAwaiter = identityAwaiter;
                        identityAwaiter = default(TaskAwaiter<ObsaRix.Service.RemoteDeviceIdentityStore.Identity>);
                        currentState = state = -1;
                    }
                    // Rethrows any exception from the load, including cancellation, into the
                    // catch.
                    identity = loadAwaiter.GetResult();
                    cancellationToken.ThrowIfCancellationRequested();
                    // The binding may have changed while the load ran. A stale result is then
                    // dropped by cancelling, not by reporting a registration failure as the first
                    // check does.
                    if (!window.IsBindingCurrent(deviceId, deviceKey, bindingNumber))
                    {
                        throw new OperationCanceledException(cancellationToken);
                    }
                    // Every access uses ?. so a null identity gives a null device id, false for
                    // both flags, and a null action string.
                    Guid? remoteDeviceId = identity?.DeviceId;
                    bool valueOrDefault = identity?.RemoteEnabled == true;
                    bool valueOrDefault2 = identity?.Revoked == true;
                    string obj;
                    // The action string follows a priority order: UnbindPending wins, then a
                    // non-null RebindCredential, then PendingReport.Act, which may be null. For
                    // example, if both UnbindPending and RebindCredential are set, the
                    // UnbindPending string is used.
                    if (!(identity?.UnbindPending == true))
                    {
                        if (identity?.RebindCredential == null)
                        {
                            obj = identity?.PendingReport?.Act;
                        }
                        else
                        {
                            obj = StringTable.Get(-1623166394);
                        }
                    }
                    else
                    {
                        obj = StringTable.Get(-1623166383);
                    }
                    result = new SetupWizardWindow.SetupOptions(remoteDeviceId, valueOrDefault, valueOrDefault2, obj);
                }
                catch (Exception exception)
                {
                    state = -2;
                    // deviceKey is cleared on both exits so the finished machine no longer
                    // references the token string.
                    deviceKey = null;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                deviceKey = null;
                builder.SetResult(result);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Mutable holder for a cancellation token, a retry count and a label, so one instance can
        /// be shared by reference.
        /// </summary>
        private sealed class RunContext
        {
            public CancellationToken cancelToken;

            public int retryCount;

            public string label;

            public RunContext()
            {
            }
        }

        /// <summary>
        /// Shared context for UI handlers: the owning window, a border, a panel, labels, and two
        /// brush/template pairs. It also contains the two async-void machines that call back into
        /// the window through owner.window.
        /// </summary>
        private sealed class UiContext
        {
            [StructLayout(LayoutKind.Auto)]
            internal struct ConfirmMachine : IAsyncStateMachine
            {
                public int state;

                public AsyncVoidMethodBuilder builder;

                public UiContext owner;

                private TaskAwaiter awaiter;

                /// <summary>
                /// If the window is shutting down, the dialog is never shown and nothing is
                /// applied. Otherwise a Yes/No question box appears, and only a Yes answer starts
                /// ApplyPendingChangesAsync, which is then awaited.
                /// </summary>
                void IAsyncStateMachine.MoveNext()
                {
                    int currentState = state;
                    UiContext context = owner;
                    try
                    {
                        TaskAwaiter applyAwaiter = default(TaskAwaiter);
                        // Starts as true so that a resume in state 0 still reaches GetResult; on
                        // first entry the dialog result overwrites it.
                        bool confirmed = true;
                        if (currentState != 0)
                        {
                            // The && short-circuit keeps DarkMessageBox.Show from being called at
                            // all while shuttingDown is set.
                            confirmed = !context.window.shuttingDown
                                && ObsaRix.Utils.DarkMessageBox.Show(StringTable.Get(-1623162506), StringTable.Get(-1623162479), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.None) == MessageBoxResult.Yes;
                            if (confirmed)
                            {
                                applyAwaiter = context.window.ApplyPendingChangesAsync().GetAwaiter();
                                if (!applyAwaiter.IsCompleted)
                                {
                                    currentState = state = 0;
                                    awaiter = applyAwaiter;
                                    builder.AwaitUnsafeOnCompleted(ref applyAwaiter, ref this);
                                    return;
                                }
                            }
                        }
                        else
                        {
                            applyAwaiter = awaiter;
                            awaiter = default(TaskAwaiter);
                            currentState = state = -1;
                        }
                        if (confirmed)
                        {
                            // An exception from applying the changes reaches the async-void
                            // builder's SetException; the caller never observes it.
                            applyAwaiter.GetResult();
                        }
                    }
                    catch (Exception exception)
                    {
                        state = -2;
                        builder.SetException(exception);
                        return;
                    }
                    state = -2;
                    builder.SetResult();
                }

                [DebuggerHidden]
                void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
                {
                    builder.SetStateMachine(stateMachine);
                }
            }

            [StructLayout(LayoutKind.Auto)]
            internal struct RefreshMachine : IAsyncStateMachine
            {
                public int state;

                public AsyncVoidMethodBuilder builder;

                public UiContext owner;

                private TaskAwaiter awaiter;

                /// <summary>
                /// Awaits one call to RefreshAddressesAsync on the owning window. A failure goes to
                /// the async-void builder's SetException.
                /// </summary>
                void IAsyncStateMachine.MoveNext()
                {
                    int currentState = state;
                    UiContext context = owner;
                    try
                    {
                        TaskAwaiter refreshAwaiter;
                        if (currentState != 0)
                        {
                            // The task is started on first entry only; a resume in state 0 just
                            // collects its result.
                            refreshAwaiter = context.window.RefreshAddressesAsync().GetAwaiter();
                            if (!refreshAwaiter.IsCompleted)
                            {
                                currentState = state = 0;
                                awaiter = refreshAwaiter;
                                builder.AwaitUnsafeOnCompleted(ref refreshAwaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            refreshAwaiter = awaiter;
                            awaiter = default(TaskAwaiter);
                            currentState = state = -1;
                        }
                        refreshAwaiter.GetResult();
                    }
                    catch (Exception exception)
                    {
                        state = -2;
                        builder.SetException(exception);
                        return;
                    }
                    state = -2;
                    builder.SetResult();
                }

                [DebuggerHidden]
                void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
                {
                    builder.SetStateMachine(stateMachine);
                }
            }

            /// <summary>
            /// The window referenced here is the one both nested machines reach through
            /// owner.window.
            /// </summary>
            public Border border;

            public MainWindow3 window;

            public StackPanel panel;

            /// <summary>
            /// The panel, border and labels are held here together with the two brush/template
            /// pairs below, which are named for a normal and an active appearance.
            /// </summary>
            public string[] labels;

            public System.Windows.Media.Brush normalBrush;

            public ControlTemplate normalTemplate;

            public System.Windows.Media.Brush activeBrush;

            public ControlTemplate activeTemplate;
        }

        [StructLayout(LayoutKind.Auto)]
        private partial struct BuilderOnlyStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// 0 to 7 name the await to resume at: 0 extraction, 1 stream store, 2 decoder, 3
            /// bitmap, 4 OCR, 5 film info, 6 tags after the loop, 7 tags with an empty batch. -1
            /// means running, and -2 means finished.
            /// </summary>
            public int state;

            public AsyncTaskMethodBuilder Builder;

            public MainWindow3 owner;

            /// <summary>
            /// Holds the result of SetWaitSetTagsPicAsync. When it is true, the final cleanup
            /// clears the wait-for-thumbnail flag in systemInfoBll.
            /// </summary>
            private bool needsThumbnailRefresh;

            /// <summary>
            /// The batch returned by GetNoThumbnailFiles(20), kept in a field because processing
            /// spans many suspensions.
            /// </summary>
            private List<CalteTra.Model.FileModel> pendingFiles;

            /// <summary>
            /// Null when TryCreateFromUserProfileLanguages cannot create an engine. In that case
            /// OCR is skipped for every file, but thumbnails are still stored.
            /// </summary>
            private Windows.Media.Ocr.OcrEngine ocrEngine;

            /// <summary>
            /// The enumerator is a field so the foreach-style loop can resume on the same element
            /// after a suspension.
            /// </summary>
            private List<CalteTra.Model.FileModel>.Enumerator fileEnumerator;

            /// <summary>
            /// The file being processed. On resume it is reused instead of advancing the
            /// enumerator.
            /// </summary>
            private CalteTra.Model.FileModel currentFile;

            private string sourcePath;

            private string targetPath;

            private string thumbnailPath;

            /// <summary>
            /// Holds the second item of the extraction tuple. A non-empty value switches the
            /// thumbnail to the extension icon and prevents the film-info lookup.
            /// </summary>
            private string ocrError;

            private string recognizedText;

            private TaskAwaiter<(string, string)> extractAwaiter;

            private Bitmap bitmap;

            private MemoryStream memoryStream;

            private Windows.Storage.Streams.InMemoryRandomAccessStream imageStream;

            private Windows.Graphics.Imaging.SoftwareBitmap softwareBitmap;

            private Windows.Storage.Streams.DataWriter dataWriter;

            private TaskAwaiter<uint> storeAwaiter;

            private TaskAwaiter<Windows.Graphics.Imaging.BitmapDecoder> decoderAwaiter;

            private TaskAwaiter<Windows.Graphics.Imaging.SoftwareBitmap> bitmapAwaiter;

            private TaskAwaiter<Windows.Media.Ocr.OcrResult> ocrAwaiter;

            /// <summary>
            /// Shared by states 5, 6 and 7; only one of those awaits can be pending at a time.
            /// </summary>
            private TaskAwaiter<bool> boolAwaiter;

            /// <summary>
            /// Processes one batch of files that still need thumbnails. Each file gets an extracted
            /// thumbnail, optional OCR text for image types, a database update and possibly a
            /// film-info lookup. When nothing remains, tag processing starts. The window's updating
            /// flag, set under chartLock, means a start that arrives while another batch is running
            /// returns immediately. Errors for a single file are recorded for that file and the
            /// loop moves on. Errors outside the loop are logged, and the task still succeeds.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                // A local is enough for imageBytes because saving the bitmap and writing the bytes
                // happen in the same pass, with no await between them.
                byte[] imageBytes = null;
                int currentState = state;
                MainWindow3 window = owner;
                bool alreadyRunning = false;
                try
                {
                    // The unsigned cast makes every negative state exceed 7, so this block runs
                    // only on a fresh start. A resume (0 to 7) already owns the updating flag.
                    if ((uint)currentState > 7u)
                    {
                        // The lock makes the check and set of updating atomic. If two starts race,
                        // exactly one sets the flag and the other marks itself alreadyRunning.
                        lock (window.chartLock)
                        {
                            if (window.updating)
                            {
                                alreadyRunning = true;
                            }
                            else
                            {
                                window.updating = true;
                            }
                        }
                        if (!alreadyRunning)
                        {
                            // Reset only by the run that owns the flag, so an earlier run's value
                            // is never reused.
                            needsThumbnailRefresh = false;
                        }
                    }
                    // A skipped run does nothing further. It leaves updating untouched and
                    // completes with SetResult.
                    if (!alreadyRunning)
                    {
                        try
                        {
                            try
                            {
                                bool noPendingFiles = false;
                                if ((uint)currentState > 7u)
                                {
                                    // On a fresh start the batch is loaded once; if it is empty,
                                    // the method goes straight to the tag step.
                                    pendingFiles = window.fileBll.GetNoThumbnailFiles(20);
                                    if (pendingFiles.Count <= 0)
                                    {
                                        noPendingFiles = true;
                                    }
                                    else
                                    {
                                        // The OCR engine and enumerator are created only when
                                        // there is something to process.
                                        ocrEngine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
                                        fileEnumerator = pendingFiles.GetEnumerator();
                                    }
                                }
                                // Taken for an empty batch, or when resuming the tag await from
                                // state 7.
                                if (noPendingFiles || currentState == 7)
                                {
                                    TaskAwaiter<bool> tagsAwaiter;
                                    if (currentState != 7)
                                    {
                                        tagsAwaiter = window.imageService.SetWaitSetTagsPicAsync().GetAwaiter();
                                        if (!tagsAwaiter.IsCompleted)
                                        {
                                            currentState = state = 7;
                                            boolAwaiter = tagsAwaiter;
                                            Builder.AwaitUnsafeOnCompleted(ref tagsAwaiter, ref this);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        tagsAwaiter = boolAwaiter;
                                        boolAwaiter = default(TaskAwaiter<bool>);
                                        currentState = state = -1;
                                    }
                                    // For an empty batch, this result alone decides whether the
                                    // wait flag is cleared in the final cleanup.
                                    needsThumbnailRefresh = tagsAwaiter.GetResult();
                                }
                                else
                                {
                                    // State 6 means the loop already finished and the method is
                                    // resuming the tag await, so the whole loop is skipped.
                                    bool resumingTags = currentState == 6;
                                    if (!resumingTags)
                                    {
                                        try
                                        {
                                            // States 0 to 5 resume inside the loop body for
                                            // currentFile. The first iteration therefore must not
                                            // call MoveNext on the enumerator; for example, a
                                            // resume in state 4 continues OCR on the same file.
                                            bool resumingFile = (uint)currentState <= 5u;
                                            while (resumingFile || fileEnumerator.MoveNext())
                                            {
                                                if (!resumingFile)
                                                {
                                                    currentFile = fileEnumerator.Current;
                                                }
                                                resumingFile = false;
                                                try
                                                {
                                                    // State 5 resumes the film-info await directly,
                                                    // skipping extraction and OCR for this file.
                                                    bool awaitFilmInfo = currentState == 5;
                                                    if (!awaitFilmInfo)
                                                    {
                                                        // True for every state outside 1 to 4. State 0
                                                        // enters here to collect the extraction result, and
                                                        // a fresh pass (-1) starts the extraction.
                                                        if ((uint)(currentState - 1) > 3u)
                                                        {
                                                            TaskAwaiter<(string, string)> extractTaskAwaiter;
                                                            if (currentState != 0)
                                                            {
                                                                // The source path joins a StringTable prefix with
                                                                // the file's route and relative name. Forward
                                                                // slashes become backslashes before it is combined
                                                                // with dataDirectory.
                                                                string relativePath = string.Concat(StringTable.Get(-1623165361), currentFile.f_route, currentFile.f_files_rel_name);
                                                                sourcePath = Path.Combine(window.dataDirectory, relativePath.Replace('/', '\\'));
                                                                string thumbnailRelativePath = StringTable.Get(-1623165359);
                                                                string fileName = Path.GetFileNameWithoutExtension(sourcePath);
                                                                // The thumbnail file name is JiaMi().Pwd applied to
                                                                // the source name plus the current time in a
                                                                // StringTable format, followed by a suffix. Because
                                                                // the time is included, two runs for the same file
                                                                // name pass different strings to Pwd.
                                                                string hashedName = string.Concat(new CalteTra.Utils.JiaMi().Pwd(string.Concat(fileName, DateTime.Now.ToString(StringTable.Get(-1623165327)))), StringTable.Get(-1623165308));
                                                                thumbnailRelativePath += hashedName;
                                                                targetPath = Path.Combine(window.dataDirectory, thumbnailRelativePath.Replace('/', '\\'));
                                                                // GetFileImgAsync returns a (thumbnail path, error)
                                                                // tuple, which is unpacked below.
                                                                extractTaskAwaiter = CalteTra.Utils.FileUtil.GetFileImgAsync(window.dataDirectory, currentFile, sourcePath, targetPath).GetAwaiter();
                                                                if (!extractTaskAwaiter.IsCompleted)
                                                                {
                                                                    currentState = state = 0;
                                                                    extractAwaiter = extractTaskAwaiter;
                                                                    Builder.AwaitUnsafeOnCompleted(ref extractTaskAwaiter, ref this);
                                                                    return;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                extractTaskAwaiter = extractAwaiter;
                                                                extractAwaiter = default(TaskAwaiter<(string, string)>);
                                                                currentState = state = -1;
                                                            }
                                                            (string, string) extractResult = extractTaskAwaiter.GetResult();
                                                            // Only the tuple's two items are used: the thumbnail
                                                            // path and an error text.
                                                            thumbnailPath = extractResult.Item1;
                                                            ocrError = extractResult.Item2;
                                                            // If there is an error text or no thumbnail path,
                                                            // the extension's icon is used as the thumbnail and
                                                            // the failure is logged. For example, with an empty
                                                            // path and an empty error, the icon is stored but no
                                                            // error text is logged.
                                                            if (!string.IsNullOrEmpty(ocrError) || string.IsNullOrEmpty(thumbnailPath))
                                                            {
                                                                thumbnailPath = CalteTra.Utils.ImgUtils.GetImg(currentFile.f_file_extensions, string.Empty);
                                                                CalteTra.Utils.LogUtils.LogInfo(string.Concat(StringTable.Get(-1623165269), currentFile.f_files_name, StringTable.Get(-1623165254), ocrError), CalteTra.Model.LogType.LogErr);
                                                            }
                                                            // Starts empty so that files skipped by OCR, or
                                                            // whose OCR fails, store an empty text.
                                                            recognizedText = string.Empty;
                                                        }
                                                        try
                                                        {
                                                            bool canRecognize = true;
                                                            // Again skipped when resuming in states 1 to 4,
                                                            // where the bitmap and streams already exist in
                                                            // fields.
                                                            if ((uint)(currentState - 1) > 3u)
                                                            {
                                                                string extension = Path.GetExtension(sourcePath).ToLower();
                                                                // The lowercased extension of the source path must
                                                                // equal one of four StringTable values, and an OCR
                                                                // engine must exist; otherwise no bitmap is loaded.
                                                                canRecognize = (extension == StringTable.Get(-1623165235) || extension == StringTable.Get(-1623165222) || extension == StringTable.Get(-1623165225) || extension == StringTable.Get(-1623165213))
                                                                    && ocrEngine != null;
                                                                if (canRecognize)
                                                                {
                                                                    bitmap = new Bitmap(sourcePath);
                                                                }
                                                            }
                                                            if (canRecognize)
                                                            {
                                                                try
                                                                {
                                                                    // Each resource below is created only on a
                                                                    // non-OCR-resume pass and disposed in its finally
                                                                    // only when the state is negative. A suspension
                                                                    // inside therefore keeps all of them alive in
                                                                    // fields.
                                                                    if ((uint)(currentState - 1) > 3u)
                                                                    {
                                                                        memoryStream = new MemoryStream();
                                                                    }
                                                                    try
                                                                    {
                                                                        if ((uint)(currentState - 1) > 3u)
                                                                        {
                                                                            // The image is re-encoded as BMP into memory and
                                                                            // copied into a WinRT stream, because BitmapDecoder
                                                                            // reads from a random-access stream, not from a
                                                                            // System.Drawing bitmap.
                                                                            bitmap.Save(memoryStream, ImageFormat.Bmp);
                                                                            imageBytes = memoryStream.ToArray();
                                                                            imageStream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                                                                        }
                                                                        try
                                                                        {
                                                                            if (currentState != 4)
                                                                            {
                                                                                TaskAwaiter<Windows.Graphics.Imaging.SoftwareBitmap> bitmapTaskAwaiter;
                                                                                if (currentState != 3)
                                                                                {
                                                                                    TaskAwaiter<Windows.Graphics.Imaging.BitmapDecoder> decoderTaskAwaiter;
                                                                                    if (currentState != 2)
                                                                                    {
                                                                                        if (currentState != 1)
                                                                                        {
                                                                                            // The writer targets the stream from position 0 and
                                                                                            // is created only on the first pass of this section.
                                                                                            dataWriter = new Windows.Storage.Streams.DataWriter(imageStream.GetOutputStreamAt(0uL));
                                                                                        }
                                                                                        try
                                                                                        {
                                                                                            TaskAwaiter<uint> storeTaskAwaiter;
                                                                                            if (currentState != 1)
                                                                                            {
                                                                                                dataWriter.WriteBytes(imageBytes);
                                                                                                // StoreAsync commits the bytes written by WriteBytes
                                                                                                // into the in-memory stream.
                                                                                                storeTaskAwaiter = dataWriter.StoreAsync().GetAwaiter();
                                                                                                if (!storeTaskAwaiter.IsCompleted)
                                                                                                {
                                                                                                    currentState = state = 1;
                                                                                                    storeAwaiter = storeTaskAwaiter;
                                                                                                    Builder.AwaitUnsafeOnCompleted(ref storeTaskAwaiter, ref this);
                                                                                                    return;
                                                                                                }
                                                                                            }
                                                                                            else
                                                                                            {
                                                                                                storeTaskAwaiter = storeAwaiter;
                                                                                                storeAwaiter = default(TaskAwaiter<uint>);
                                                                                                currentState = state = -1;
                                                                                            }
                                                                                            storeTaskAwaiter.GetResult();
                                                                                        }
                                                                                        finally
                                                                                        {
                                                                                            // The writer is disposed once the store has
                                                                                            // completed or failed, but not while the store is
                                                                                            // still pending.
                                                                                            if (currentState < 0 && dataWriter != null)
                                                                                            {
                                                                                                dataWriter.Dispose();
                                                                                            }
                                                                                        }
                                                                                        // Nulling the field after disposal keeps a later
                                                                                        // file's pass from seeing a disposed writer.
                                                                                        dataWriter = null;
                                                                                        // Decodes the stored BMP bytes; the decoder then
                                                                                        // supplies the SoftwareBitmap passed to OCR.
                                                                                        decoderTaskAwaiter = Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(imageStream).GetAwaiter();
                                                                                        if (!decoderTaskAwaiter.IsCompleted)
                                                                                        {
                                                                                            currentState = state = 2;
                                                                                            decoderAwaiter = decoderTaskAwaiter;
                                                                                            Builder.AwaitUnsafeOnCompleted(ref decoderTaskAwaiter, ref this);
                                                                                            return;
                                                                                        }
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        decoderTaskAwaiter = decoderAwaiter;
                                                                                        decoderAwaiter = default(TaskAwaiter<Windows.Graphics.Imaging.BitmapDecoder>);
                                                                                        currentState = state = -1;
                                                                                    }
                                                                                    // The decoder result is used only to request the
                                                                                    // bitmap and is not kept in a field.
                                                                                    bitmapTaskAwaiter = decoderTaskAwaiter.GetResult().GetSoftwareBitmapAsync().GetAwaiter();
                                                                                    if (!bitmapTaskAwaiter.IsCompleted)
                                                                                    {
                                                                                        currentState = state = 3;
                                                                                        bitmapAwaiter = bitmapTaskAwaiter;
                                                                                        Builder.AwaitUnsafeOnCompleted(ref bitmapTaskAwaiter, ref this);
                                                                                        return;
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    bitmapTaskAwaiter = bitmapAwaiter;
                                                                                    bitmapAwaiter = default(TaskAwaiter<Windows.Graphics.Imaging.SoftwareBitmap>);
                                                                                    currentState = state = -1;
                                                                                }
                                                                                softwareBitmap = bitmapTaskAwaiter.GetResult();
                                                                            }
                                                                            try
                                                                            {
                                                                                TaskAwaiter<Windows.Media.Ocr.OcrResult> recognizeTaskAwaiter;
                                                                                if (currentState != 4)
                                                                                {
                                                                                    // RecognizeAsync runs on the decoded bitmap; state 4
                                                                                    // is the resume point for this await.
                                                                                    recognizeTaskAwaiter = ocrEngine.RecognizeAsync(softwareBitmap).GetAwaiter();
                                                                                    if (!recognizeTaskAwaiter.IsCompleted)
                                                                                    {
                                                                                        currentState = state = 4;
                                                                                        ocrAwaiter = recognizeTaskAwaiter;
                                                                                        Builder.AwaitUnsafeOnCompleted(ref recognizeTaskAwaiter, ref this);
                                                                                        return;
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    recognizeTaskAwaiter = ocrAwaiter;
                                                                                    ocrAwaiter = default(TaskAwaiter<Windows.Media.Ocr.OcrResult>);
                                                                                    currentState = state = -1;
                                                                                }
                                                                                Windows.Media.Ocr.OcrResult ocrResult = recognizeTaskAwaiter.GetResult();
                                                                                // Text is stored only when a result with non-empty
                                                                                // text comes back. All matches of a StringTable
                                                                                // regex pattern are removed from it first.
                                                                                if (ocrResult != null && !string.IsNullOrEmpty(ocrResult.Text))
                                                                                {
                                                                                    recognizedText = Regex.Replace(ocrResult.Text, StringTable.Get(-1623165192), string.Empty);
                                                                                }
                                                                            }
                                                                            finally
                                                                            {
                                                                                // The software bitmap is released after recognition
                                                                                // finishes or fails.
                                                                                if (currentState < 0 && softwareBitmap != null)
                                                                                {
                                                                                    softwareBitmap.Dispose();
                                                                                }
                                                                            }
                                                                        }
                                                                        finally
                                                                        {
                                                                            if (currentState < 0 && imageStream != null)
                                                                            {
                                                                                imageStream.Dispose();
                                                                            }
                                                                        }
                                                                        // Both fields are cleared after disposal so the next
                                                                        // file starts from null.
                                                                        imageStream = null;
                                                                        softwareBitmap = null;
                                                                    }
                                                                    finally
                                                                    {
                                                                        if (currentState < 0 && memoryStream != null)
                                                                        {
                                                                            memoryStream.Dispose();
                                                                        }
                                                                    }
                                                                    memoryStream = null;
                                                                }
                                                                finally
                                                                {
                                                                    if (currentState < 0 && bitmap != null)
                                                                    {
                                                                        bitmap.Dispose();
                                                                    }
                                                                }
                                                                bitmap = null;
                                                            }
                                                        }
                                                        catch (Exception ocrException)
                                                        {
                                                            // An OCR failure is only written to the console. The
                                                            // file is still saved below with its thumbnail and
                                                            // whatever text was collected.
                                                            Console.WriteLine(string.Concat(StringTable.Get(-1623166657), currentFile.f_files_name, StringTable.Get(-1623166628), ocrException.Message));
                                                        }
                                                        // RenameSmallPic always runs and saves the thumbnail
                                                        // path and text for the file id. Film info is
                                                        // requested only if it returned a count above zero,
                                                        // the file type equals a StringTable value, there
                                                        // was no extraction error, the path is non-empty,
                                                        // and the generated target file exists.
                                                        awaitFilmInfo = window.fileBll.RenameSmallPic(Convert.ToInt32(currentFile.f_id), thumbnailPath, recognizedText) > 0
                                                            && currentFile.f_type == StringTable.Get(-1623166621)
                                                            && string.IsNullOrEmpty(ocrError)
                                                            && !string.IsNullOrEmpty(thumbnailPath)
                                                            && File.Exists(targetPath);
                                                    }
                                                    if (awaitFilmInfo)
                                                    {
                                                        TaskAwaiter<bool> filmTaskAwaiter;
                                                        if (currentState != 5)
                                                        {
                                                            // The film-info result is awaited only so its
                                                            // exceptions surface; its boolean value is
                                                            // discarded.
                                                            filmTaskAwaiter = window.filmService.GetFilmInfoAsync(currentFile.f_id).GetAwaiter();
                                                            if (!filmTaskAwaiter.IsCompleted)
                                                            {
                                                                currentState = state = 5;
                                                                boolAwaiter = filmTaskAwaiter;
                                                                Builder.AwaitUnsafeOnCompleted(ref filmTaskAwaiter, ref this);
                                                                return;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            filmTaskAwaiter = boolAwaiter;
                                                            boolAwaiter = default(TaskAwaiter<bool>);
                                                            currentState = state = -1;
                                                        }
                                                        filmTaskAwaiter.GetResult();
                                                    }
                                                    // Per-file fields are cleared so nothing from this
                                                    // file carries into the next iteration.
                                                    sourcePath = null;
                                                    targetPath = null;
                                                    thumbnailPath = null;
                                                    ocrError = null;
                                                    recognizedText = null;
                                                }
                                                catch (Exception)
                                                {
                                                    // Any other failure for this file stores the
                                                    // extension icon with empty text. The failure is
                                                    // logged with the file name and the update count,
                                                    // and the loop continues with the next file.
                                                    string iconName = CalteTra.Utils.ImgUtils.GetImg(currentFile.f_file_extensions, string.Empty);
                                                    int updatedCount = window.fileBll.RenameSmallPic(Convert.ToInt32(currentFile.f_id), iconName, string.Empty);
                                                    CalteTra.Utils.LogUtils.LogInfo(string.Concat(new string[] { StringTable.Get(-1623165269), currentFile.f_files_name, StringTable.Get(-1623166600), updatedCount.ToString(), StringTable.Get(-1623166569) }), CalteTra.Model.LogType.LogErr);
                                                }
                                                currentFile = null;
                                            }
                                        }
                                        finally
                                        {
                                            // The enumerator is disposed only when the loop ends
                                            // or throws, not when the method suspends inside it.
                                            if (currentState < 0)
                                            {
                                                fileEnumerator.Dispose();
                                            }
                                        }
                                        fileEnumerator = default(List<CalteTra.Model.FileModel>.Enumerator);
                                        // Logs the batch size and the current time once the loop
                                        // has finished.
                                        CalteTra.Utils.LogUtils.LogInfo(string.Concat(StringTable.Get(-1623166534), pendingFiles.Count.ToString(), StringTable.Get(-1623166523), DateTime.Now.ToString()), CalteTra.Model.LogType.Debug);
                                    }
                                    // The tag step runs only when no file still lacks a thumbnail,
                                    // or when resuming it from state 6. For example, if more files
                                    // remain after this batch, the step is skipped and
                                    // needsThumbnailRefresh stays false.
                                    if (resumingTags || window.fileBll.GetNoThumbnailFiles(1).Count == 0)
                                    {
                                        TaskAwaiter<bool> tagsAwaiter;
                                        if (!resumingTags)
                                        {
                                            tagsAwaiter = window.imageService.SetWaitSetTagsPicAsync().GetAwaiter();
                                            if (!tagsAwaiter.IsCompleted)
                                            {
                                                currentState = state = 6;
                                                boolAwaiter = tagsAwaiter;
                                                Builder.AwaitUnsafeOnCompleted(ref tagsAwaiter, ref this);
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            tagsAwaiter = boolAwaiter;
                                            boolAwaiter = default(TaskAwaiter<bool>);
                                            currentState = state = -1;
                                        }
                                        needsThumbnailRefresh = tagsAwaiter.GetResult();
                                    }
                                    // Drops the OCR engine reference once the batch is done.
                                    ocrEngine = null;
                                }
                                pendingFiles = null;
                            }
                            catch (Exception ex)
                            {
                                // Any failure outside a single file's processing is logged with
                                // its message only; the task still completes successfully.
                                CalteTra.Utils.LogUtils.LogInfo(string.Concat(StringTable.Get(-1623166488), ex.Message), CalteTra.Model.LogType.LogErr);
                            }
                        }
                        finally
                        {
                            // Runs only when the run completes, not when it suspends. It sits
                            // inside the owning branch, so a skipped run can never clear another
                            // run's flag.
                            if (currentState < 0)
                            {
                                if (needsThumbnailRefresh)
                                {
                                    // The wait-for-thumbnail flag is cleared only when the tag
                                    // step returned true.
                                    window.systemInfoBll.SetWaitGetThumbnail(bIsWaitGetThumbnail: false);
                                }
                                lock (window.chartLock)
                                {
                                    // Releasing updating under the same lock lets the next start
                                    // of this machine process a new batch.
                                    window.updating = false;
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Reached only if something in the cleanup itself throws, such as the settings
                    // update.
                    state = -2;
                    Builder.SetException(exception);
                    return;
                }
                state = -2;
                Builder.SetResult();
            }
        }
    }
}
