/*
 * Runs MainWindow3's device-binding work in the background: refreshing a cached string, checking
 * membership, refreshing cloud registration state and unbinding, plus UI workers for startup, a
 * timer tick and an update check. The binding workers copy boundDeviceId, boundSession and
 * boundToken on the dispatcher thread. After every await they pass that copy back to
 * IsBindingCurrent, and a changed binding becomes either an OperationCanceledException or a
 * Status_Token_Err response. Registration refresh and unbind first await owner.pendingWork, then
 * require the stored si_ui_token to match the copied token before any cloud call. A State field
 * records which await to resume at and is set to -2 once the builder has been completed.
 */
namespace App {
    public sealed partial class MainWindow3 : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        private partial struct BuilderOnlyStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
            /// <summary>
            /// Hands the builder the boxed instance of this machine, so later resumptions run on
            /// that one copy and not on a stale struct copy.
            /// </summary>
            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Holds captured values for a delegate: the owning window, two integers, and a success
        /// callback and a failure callback.
        /// </summary>
        private sealed class ActionClosure {
            public MainWindow3 Owner;
            public int Stage;
            public int Index;
            public System.Action OnSuccess;
            public System.Action OnFailure;
            public ActionClosure() {
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct RefreshStringStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
            /// <summary>
            /// Any value other than 0 starts the work from the top, 0 means the machine is
            /// suspended on the Task.Run awaiter, and -2 means the task has been completed.
            /// </summary>
            public int State;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<string> Builder;
            public System.Threading.CancellationToken CancelToken;
            public string Input;
            public MainWindow3 Owner;
            /// <summary>
            /// Carries the token and Input to the background delegate bab. Its retryCount slot
            /// holds the copied device id, which is checked against the binding again after the
            /// await.
            /// </summary>
            private RunContext Context;
            private int Version;
            private string Key;
            private System.Runtime.CompilerServices.TaskAwaiter<string> Awaiter;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                MainWindow3 owner = Owner;
                string result;
                try {
                    System.Runtime.CompilerServices.TaskAwaiter<string> awaiter;
                    if (State != 0) {
                        Context = new RunContext();
                        Context.cancelToken = CancelToken;
                        Context.label = Input;
                        // Throws if this runs off the window's dispatcher thread, so the three
                        // binding fields below are only read on that thread.
                        owner.Dispatcher.VerifyAccess();
                        Context.retryCount = owner.boundDeviceId;
                        Version = owner.boundSession;
                        Key = owner.boundToken;
                        // A binding that is already out of date before any work starts faults the
                        // task with InvalidOperationException rather than cancelling it.
                        if (!owner.IsBindingCurrent(Context.retryCount, Key, Version)) {
                            throw new System.InvalidOperationException(ResourceStrings.aac(-1623167077));
                        }

                        // Runs bab on the thread pool. The token only stops the delegate if it is
                        // cancelled before the delegate begins; after that, bab must observe it
                        // itself.
                        awaiter = System.Threading.Tasks.Task.Run<string>(new System.Func<string>(Context.bab), Context.cancelToken).GetAwaiter();
                        // If the task has already finished, execution falls through to GetResult
                        // in this same call and never suspends.
                        if (!awaiter.IsCompleted) {
                            State = 0;
                            Awaiter = awaiter;
                            // Registers MoveNext to run again when the task completes. Setting
                            // State to 0 first sends that re-entry into the resume branch.
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    } else {
                        awaiter = Awaiter;
                        // Clears the stored awaiter so the struct stops referencing the finished
                        // task.
                        Awaiter = default(System.Runtime.CompilerServices.TaskAwaiter<string>);
                        State = -1;
                    }

                    // Rethrows any exception from bab. The outer catch then faults the returned
                    // task with it.
                    string value = awaiter.GetResult();
                    // The binding may have changed while bab ran. In that case the value is thrown
                    // away and the task is cancelled, so ddnsCache is only written for the binding
                    // that was current at start.
                    if (!owner.IsBindingCurrent(Context.retryCount, Key, Version)) {
                        throw new System.OperationCanceledException(Context.cancelToken);
                    }

                    // The cache is written before the refresh request, so a scheduler that reads
                    // it sees the new value. A null reportScheduler skips the refresh.
                    owner.ddnsCache = value;
                    owner.reportScheduler?.RequestRefresh();
                    result = value;
                } catch (System.Exception ex) {
                    // References are cleared on both the failure path and the success path, so a
                    // finished task does not keep the context or token string alive.
                    State = -2;
                    Context = null;
                    Key = null;
                    Builder.SetException(ex);
                    return;
                }

                State = -2;
                Context = null;
                Key = null;
                Builder.SetResult(result);
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                Builder.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct CheckMembershipStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
            public int State;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<CalteTra.Model.JsonBaseResponse> Builder;
            public MainWindow3 Owner;
            public System.Threading.CancellationToken CancelToken;
            private int DeviceId;
            private int Revision;
            private string AccessToken;
            private ObsaRix.Service.RemoteDeviceCloudClient Client;
            private System.Runtime.CompilerServices.TaskAwaiter<CalteTra.Model.JsonBaseResponse> Awaiter;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                // The local copy of State is also read by the finally block below. That block
                // decides from it whether Client can be disposed yet.
                int state = State;
                MainWindow3 owner = Owner;
                CalteTra.Model.JsonBaseResponse result;
                try {
                    // Only the first entry computes stale. On resumption (state 0) it stays false
                    // and control goes straight to the awaiter branch.
                    bool stale = false;
                    if (state != 0) {
                        owner.Dispatcher.VerifyAccess();
                        DeviceId = owner.boundDeviceId;
                        Revision = owner.boundSession;
                        AccessToken = owner.boundToken;
                        // A token cancelled before any work throws here. The outer catch turns
                        // this into a cancelled task.
                        CancelToken.ThrowIfCancellationRequested();
                        stale = !owner.IsBindingCurrent(DeviceId, AccessToken, Revision);
                    }

                    // Unlike the string refresh, an out-of-date binding here produces a
                    // Status_Token_Err response instead of an exception.
                    if (stale) {
                        result = new CalteTra.Model.JsonBaseResponse {
                            Act = ResourceStrings.aac(-1623164770),
                            Status = CalteTra.Model.ApiStatusCode.Status_Token_Err,
                            Message = ResourceStrings.aac(-1623164768)
                        };
                    } else {
                        try {
                            bool denied = false;
                            if (state != 0) {
                                // A missing system info row and a token that does not match by
                                // ordinal comparison both deny the call. No client is created in
                                // either case.
                                CalteTra.Model.SystemInfoModel info = owner.systemInfoBll.GetTop1Model();
                                denied = info is null || !string.Equals(info.si_ui_token, AccessToken, System.StringComparison.Ordinal);
                                if (!denied) {
                                    Client = new ObsaRix.Service.RemoteDeviceCloudClient();
                                }
                            }

                            if (denied) {
                                result = new CalteTra.Model.JsonBaseResponse {
                                    Act = ResourceStrings.aac(-1623164770),
                                    Status = CalteTra.Model.ApiStatusCode.Status_Token_Err,
                                    Message = ResourceStrings.aac(-1623164733)
                                };
                            } else {
                                try {
                                    System.Runtime.CompilerServices.TaskAwaiter<CalteTra.Model.JsonBaseResponse> awaiter;
                                    if (state != 0) {
                                        // The copied AccessToken is sent rather than the live
                                        // boundToken, so a rebind during the call cannot mix the
                                        // two tokens.
                                        awaiter = Client.CheckMembershipAsync(AccessToken, CancelToken).GetAwaiter();
                                        if (!awaiter.IsCompleted) {
                                            // The local and the field are both set to 0. The local
                                            // value keeps the finally block from disposing Client
                                            // while the call is still pending.
                                            state = 0;
                                            State = 0;
                                            Awaiter = awaiter;
                                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                            return;
                                        }
                                    } else {
                                        awaiter = Awaiter;
                                        Awaiter = default(System.Runtime.CompilerServices.TaskAwaiter<CalteTra.Model.JsonBaseResponse>);
                                        state = -1;
                                        State = -1;
                                    }

                                    // Rethrows any failure from the membership call. The catch
                                    // clauses below either pass it on as cancellation or turn it
                                    // into a Status_Err response.
                                    CalteTra.Model.JsonBaseResponse response = awaiter.GetResult();
                                    CancelToken.ThrowIfCancellationRequested();
                                    // A response that arrives after the binding has changed is
                                    // discarded as cancellation, not returned to the caller.
                                    if (!owner.IsBindingCurrent(DeviceId, AccessToken, Revision)) {
                                        throw new System.OperationCanceledException(CancelToken);
                                    }

                                    result = response;
                                } finally {
                                    // Disposes only once the await is over. For example, on
                                    // suspension state is 0, so the client stays alive. On
                                    // resumption state becomes -1, and the client is disposed
                                    // after GetResult.
                                    if (state < 0 && Client != null) {
                                        ((System.IDisposable)Client).Dispose();
                                    }
                                }
                            }
                        } catch (System.OperationCanceledException) {
                            // Cancellation passes through unchanged, so the task ends as cancelled
                            // instead of turning into an error response.
                            throw;
                        } catch (System.Exception) {
                            // Any other failure, including one from GetTop1Model, becomes a
                            // Status_Err response. If the token was cancelled by then, this throws
                            // instead and the task is cancelled.
                            CancelToken.ThrowIfCancellationRequested();
                            result = new CalteTra.Model.JsonBaseResponse {
                                Act = ResourceStrings.aac(-1623164770),
                                Status = CalteTra.Model.ApiStatusCode.Status_Err,
                                Message = ResourceStrings.aac(-1623164696)
                            };
                        }
                    }
                } catch (System.Exception ex) {
                    // Marks the machine finished and clears the token copy before faulting the
                    // task.
                    State = -2;
                    AccessToken = null;
                    Builder.SetException(ex);
                    return;
                }

                // The result is set only after State is -2 and AccessToken has been cleared.
                State = -2;
                AccessToken = null;
                Builder.SetResult(result);
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Holds captured values for a delegate: the owning window and a width and height as
        /// doubles.
        /// </summary>
        private sealed class ChartUpdateClosure {
            public MainWindow3 Owner;
            public double Width;
            public double Height;
            public ChartUpdateClosure() {
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ContentRenderedState : System.Runtime.CompilerServices.IAsyncStateMachine {
            public int State;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder Builder;
            public MainWindow3 Owner;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                MainWindow3 owner = Owner;
                try {
                    // If StartWebsite throws, the exception goes to the async-void builder. That
                    // builder raises it on the captured synchronization context, not to any
                    // caller.
                    owner.websiteProcess.StartWebsite(true, ResourceStrings.aac(-1623164648), new System.Action<string>(owner.ShowWarningStatus), new System.Action(owner.ShowIdleOverlay));
                } catch (System.Exception ex) {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }

                State = -2;
                Builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                Builder.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct FetchRegistrationState : System.Runtime.CompilerServices.IAsyncStateMachine {
            /// <summary>
            /// 0 means waiting on owner.pendingWork, 1 means waiting on RefreshCloudStateAsync, and
            /// other values start from the top.
            /// </summary>
            public int State;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<CalteTra.Model.JsonDetailResponse<ObsaRix.Service.RemoteDeviceCloudClient.RegistrationData>> Builder;
            public MainWindow3 Owner;
            public System.Threading.CancellationToken CancelToken;
            private int DeviceId;
            private int Revision;
            private string AccessToken;
            private System.Runtime.CompilerServices.TaskAwaiter PrimaryAwaiter;
            private ObsaRix.Service.RemoteDeviceRegistrationService Service;
            private System.Runtime.CompilerServices.TaskAwaiter<CalteTra.Model.JsonDetailResponse<ObsaRix.Service.RemoteDeviceCloudClient.RegistrationData>> RefreshAwaiter;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                int state = State;
                MainWindow3 owner = Owner;
                CalteTra.Model.JsonDetailResponse<ObsaRix.Service.RemoteDeviceCloudClient.RegistrationData> result;
                try {
                    System.Runtime.CompilerServices.TaskAwaiter pending = default(System.Runtime.CompilerServices.TaskAwaiter);
                    bool stale = false;
                    // The binding is copied only on first entry. Resumptions at 0 or 1 reuse the
                    // copies stored in the fields.
                    if (state != 0 && state != 1) {
                        owner.Dispatcher.VerifyAccess();
                        DeviceId = owner.boundDeviceId;
                        Revision = owner.boundSession;
                        AccessToken = owner.boundToken;
                        CancelToken.ThrowIfCancellationRequested();
                        stale = !owner.IsBindingCurrent(DeviceId, AccessToken, Revision);
                        if (!stale) {
                            // The cloud refresh waits for whatever owner.pendingWork stands for,
                            // so it never overlaps that task.
                            pending = owner.pendingWork.GetAwaiter();
                            if (!pending.IsCompleted) {
                                state = 0;
                                State = 0;
                                PrimaryAwaiter = pending;
                                Builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                                return;
                            }
                        }
                    } else if (state == 0) {
                        pending = PrimaryAwaiter;
                        PrimaryAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        state = -1;
                        State = -1;
                    }

                    if (stale) {
                        // An out-of-date binding yields a Status_Token_Err registration error
                        // without waiting on pendingWork.
                        result = MainWindow3.CreateRegistrationError(CalteTra.Model.ApiStatusCode.Status_Token_Err, ResourceStrings.aac(-1623166356));
                    } else {
                        // When resuming at state 1, pendingWork has already been observed, so its
                        // result and the checks that follow are skipped.
                        if (state != 1) {
                            // This sits outside the inner try. If pendingWork faulted, the fault
                            // goes straight to the outer catch and faults this task, rather than
                            // becoming an error response.
                            pending.GetResult();
                            CancelToken.ThrowIfCancellationRequested();
                            // The binding is checked again after waiting, because it can change
                            // while pendingWork runs.
                            if (!owner.IsBindingCurrent(DeviceId, AccessToken, Revision)) {
                                throw new System.OperationCanceledException(CancelToken);
                            }
                        }

                        try {
                            System.Runtime.CompilerServices.TaskAwaiter<CalteTra.Model.JsonDetailResponse<ObsaRix.Service.RemoteDeviceCloudClient.RegistrationData>> refresh;
                            bool denied = false;
                            if (state != 1) {
                                CalteTra.Model.SystemInfoModel info = owner.systemInfoBll.GetTop1Model();
                                // The stored si_ui_token must equal the copied token by ordinal
                                // comparison. Otherwise the refresh is refused with
                                // Status_Token_Err.
                                if (info is null || !string.Equals(info.si_ui_token, AccessToken, System.StringComparison.Ordinal)) {
                                    denied = true;
                                    refresh = default(System.Runtime.CompilerServices.TaskAwaiter<CalteTra.Model.JsonDetailResponse<ObsaRix.Service.RemoteDeviceCloudClient.RegistrationData>>);
                                } else {
                                    // The registration service is created on first need for the
                                    // copied DeviceId, and later runs reuse the same instance.
                                    if (owner.deviceRegistration is null) {
                                        owner.deviceRegistration = new ObsaRix.Service.RemoteDeviceRegistrationService(DeviceId);
                                    }

                                    // A reference to the service is kept so that, after the await,
                                    // the code can tell whether owner.deviceRegistration was
                                    // replaced.
                                    Service = owner.deviceRegistration;
                                    refresh = Service.RefreshCloudStateAsync(AccessToken, CancelToken).GetAwaiter();
                                    if (!refresh.IsCompleted) {
                                        state = 1;
                                        State = 1;
                                        RefreshAwaiter = refresh;
                                        Builder.AwaitUnsafeOnCompleted(ref refresh, ref this);
                                        return;
                                    }
                                }
                            } else {
                                refresh = RefreshAwaiter;
                                RefreshAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<CalteTra.Model.JsonDetailResponse<ObsaRix.Service.RemoteDeviceCloudClient.RegistrationData>>);
                                state = -1;
                                State = -1;
                            }

                            if (denied) {
                                result = MainWindow3.CreateRegistrationError(CalteTra.Model.ApiStatusCode.Status_Token_Err, ResourceStrings.aac(-1623166331));
                            } else {
                                CalteTra.Model.JsonDetailResponse<ObsaRix.Service.RemoteDeviceCloudClient.RegistrationData> response = refresh.GetResult();
                                // The response is dropped as cancellation if either the binding or
                                // the shared registration service changed during the refresh.
                                if (!owner.IsBindingCurrent(DeviceId, AccessToken, Revision) || !object.ReferenceEquals(Service, owner.deviceRegistration)) {
                                    throw new System.OperationCanceledException(CancelToken);
                                }

                                bool cleared = true;
                                // Status lives on the base response type, so it is read through
                                // that view.
                                CalteTra.Model.JsonBaseResponse header = response;
                                if (header.Status == CalteTra.Model.ApiStatusCode.Status_Success) {
                                    ObsaRix.Service.RemoteDeviceCloudClient.RegistrationData data = response.obj;
                                    // The local id is cleared only on success with revoked data
                                    // and remote access disabled. For example, Revoked true and
                                    // RemoteEnabled true clears nothing and returns the response
                                    // as is.
                                    if (data is not null && data.Revoked && !data.RemoteEnabled) {
                                        // A return value of zero or less counts as a failed clear
                                        // and produces Status_Err_Status. A positive value stops
                                        // pollTimer2 and refreshes discovery, so polling ends for
                                        // the revoked device.
                                        if (owner.systemInfoBll.SetRemoteDeviceId(string.Empty) <= 0) {
                                            cleared = false;
                                        } else {
                                            owner.pollTimer2?.Stop();
                                            owner.presenceService?.RefreshDiscoveryState();
                                        }
                                    }
                                }

                                if (!cleared) {
                                    result = MainWindow3.CreateRegistrationError(CalteTra.Model.ApiStatusCode.Status_Err_Status, ResourceStrings.aac(-1623166274));
                                } else {
                                    // Cancellation is checked last, only on the success path,
                                    // after any local clearing has already been done.
                                    CancelToken.ThrowIfCancellationRequested();
                                    result = response;
                                }
                            }
                        } catch (System.OperationCanceledException) {
                            // Cancellation from inside, including the binding checks, passes
                            // through so the task is cancelled.
                            throw;
                        } catch (System.Exception) {
                            // A failure that comes with an out-of-date binding is reported as
                            // cancellation. Otherwise it becomes a Status_Err registration error.
                            if (!owner.IsBindingCurrent(DeviceId, AccessToken, Revision)) {
                                throw new System.OperationCanceledException(CancelToken);
                            }

                            result = MainWindow3.CreateRegistrationError(CalteTra.Model.ApiStatusCode.Status_Err, ResourceStrings.aac(-1623166209));
                        }
                    }
                } catch (System.Exception ex) {
                    // Marks the machine finished and clears the token before faulting the task.
                    State = -2;
                    AccessToken = null;
                    Builder.SetException(ex);
                    return;
                }

                State = -2;
                AccessToken = null;
                Builder.SetResult(result);
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Holds one captured pair of integers.
        /// </summary>
        private sealed class BoundsHolder {
            public System.ValueTuple<int, int> Bounds;
            public BoundsHolder() {
            }
        }

        /// <summary>
        /// Holds captured strings for a name, a path and arguments, together with the owning
        /// window.
        /// </summary>
        private sealed class PathHolder {
            public string Name;
            public string Path;
            public string Arguments;
            public MainWindow3 Owner;
            public PathHolder() {
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct TimerTickState : System.Runtime.CompilerServices.IAsyncStateMachine {
            public int State;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder Builder;
            public MainWindow3 Owner;
            private System.Runtime.CompilerServices.TaskAwaiter Awaiter;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                MainWindow3 owner = Owner;
                try {
                    System.Runtime.CompilerServices.TaskAwaiter awaiter;
                    if (State != 0) {
                        awaiter = owner.ApplyPendingChangesAsync().GetAwaiter();
                        if (!awaiter.IsCompleted) {
                            State = 0;
                            Awaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    } else {
                        awaiter = Awaiter;
                        Awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        State = -1;
                    }

                    // A failure from ApplyPendingChangesAsync is rethrown here and handed to the
                    // async-void builder, which raises it on the synchronization context.
                    awaiter.GetResult();
                } catch (System.Exception ex) {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }

                State = -2;
                Builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Holds a captured scale value and the owning window.
        /// </summary>
        private sealed class ScaleHolder {
            public double Scale;
            public MainWindow3 Owner;
            public ScaleHolder() {
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ConfirmReportState : System.Runtime.CompilerServices.IAsyncStateMachine {
            public int State;
            public System.Runtime.CompilerServices.AsyncTaskMethodBuilder<CalteTra.Model.JsonDetailResponse<ObsaRix.Service.RemoteDeviceIdentityStore.ReportConfirmation>> Builder;
            public MainWindow3 Owner;
            public System.Threading.CancellationToken CancelToken;
            private int DeviceId;
            private int Revision;
            private string AccessToken;
            private System.Runtime.CompilerServices.TaskAwaiter Awaiter;
            private ObsaRix.Service.RemoteDeviceRegistrationService Service;
            private System.Runtime.CompilerServices.TaskAwaiter<ObsaRix.Service.RemoteDeviceIdentityStore.Identity> IdentityAwaiter;
            private System.Runtime.CompilerServices.TaskAwaiter<CalteTra.Model.JsonDetailResponse<ObsaRix.Service.RemoteDeviceIdentityStore.ReportConfirmation>> ReportAwaiter;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                int state = State;
                MainWindow3 owner = Owner;
                CalteTra.Model.JsonDetailResponse<ObsaRix.Service.RemoteDeviceIdentityStore.ReportConfirmation> result;
                try {
                    System.Runtime.CompilerServices.TaskAwaiter pending = default(System.Runtime.CompilerServices.TaskAwaiter);
                    bool stale = false;
                    // The binding is copied only on first entry. Resumptions at 0, 1 or 2 reuse
                    // the stored copies.
                    if (state != 0 && state != 1 && state != 2) {
                        owner.Dispatcher.VerifyAccess();
                        DeviceId = owner.boundDeviceId;
                        Revision = owner.boundSession;
                        AccessToken = owner.boundToken;
                        CancelToken.ThrowIfCancellationRequested();
                        stale = !owner.IsBindingCurrent(DeviceId, AccessToken, Revision);
                        if (!stale) {
                            // As with the registration refresh, the unbind waits for
                            // owner.pendingWork first.
                            pending = owner.pendingWork.GetAwaiter();
                            if (!pending.IsCompleted) {
                                state = 0;
                                State = 0;
                                Awaiter = pending;
                                Builder.AwaitUnsafeOnCompleted(ref pending, ref this);
                                return;
                            }
                        }
                    } else if (state == 0) {
                        pending = Awaiter;
                        Awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        state = -1;
                        State = -1;
                    }

                    if (stale) {
                        result = MainWindow3.CreateConfirmation(ResourceStrings.aac(-1623166383), CalteTra.Model.ApiStatusCode.Status_Token_Err, ResourceStrings.aac(-1623167367));
                    } else {
                        // Resumptions at 1 or 2 have already observed pendingWork, so its result
                        // and the recheck are skipped.
                        if (state != 1 && state != 2) {
                            pending.GetResult();
                            CancelToken.ThrowIfCancellationRequested();
                            if (!owner.IsBindingCurrent(DeviceId, AccessToken, Revision)) {
                                throw new System.OperationCanceledException(CancelToken);
                            }
                        }

                        try {
                            bool denied = false;
                            bool clearFailed = false;
                            System.Runtime.CompilerServices.TaskAwaiter<CalteTra.Model.JsonDetailResponse<ObsaRix.Service.RemoteDeviceIdentityStore.ReportConfirmation>> unbind = default(System.Runtime.CompilerServices.TaskAwaiter<CalteTra.Model.JsonDetailResponse<ObsaRix.Service.RemoteDeviceIdentityStore.ReportConfirmation>>);
                            if (state != 2) {
                                System.Runtime.CompilerServices.TaskAwaiter<ObsaRix.Service.RemoteDeviceIdentityStore.Identity> prepare = default(System.Runtime.CompilerServices.TaskAwaiter<ObsaRix.Service.RemoteDeviceIdentityStore.Identity>);
                                if (state != 1) {
                                    CalteTra.Model.SystemInfoModel info = owner.systemInfoBll.GetTop1Model();
                                    // A missing system info row or a different stored token sets
                                    // denied. The later branch then returns Status_Token_Err
                                    // without touching local or cloud state.
                                    if (info is null || !string.Equals(info.si_ui_token, AccessToken, System.StringComparison.Ordinal)) {
                                        denied = true;
                                    } else {
                                        // PrepareUnbind runs on the thread pool with a new
                                        // identity store for the copied DeviceId. Its Identity
                                        // result is not used; GetResult below only surfaces its
                                        // exceptions.
                                        prepare = System.Threading.Tasks.Task.Run<ObsaRix.Service.RemoteDeviceIdentityStore.Identity>(new System.Func<ObsaRix.Service.RemoteDeviceIdentityStore.Identity>(new ObsaRix.Service.RemoteDeviceIdentityStore(DeviceId).PrepareUnbind), CancelToken).GetAwaiter();
                                        if (!prepare.IsCompleted) {
                                            state = 1;
                                            State = 1;
                                            IdentityAwaiter = prepare;
                                            Builder.AwaitUnsafeOnCompleted(ref prepare, ref this);
                                            return;
                                        }
                                    }
                                } else {
                                    prepare = IdentityAwaiter;
                                    IdentityAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<ObsaRix.Service.RemoteDeviceIdentityStore.Identity>);
                                    state = -1;
                                    State = -1;
                                }

                                if (!denied) {
                                    prepare.GetResult();
                                    // The binding is checked again after preparation, before
                                    // anything is changed locally.
                                    if (!owner.IsBindingCurrent(DeviceId, AccessToken, Revision)) {
                                        throw new System.OperationCanceledException(CancelToken);
                                    }

                                    // The local remote id is cleared before the cloud unbind. If
                                    // no row is updated, the cloud call is skipped and
                                    // Status_Err_Status is returned.
                                    if (owner.systemInfoBll.SetRemoteDeviceId(string.Empty) <= 0) {
                                        clearFailed = true;
                                    } else {
                                        // Discovery and the report scheduler are refreshed once
                                        // the local id is empty. Both are skipped when null.
                                        owner.presenceService?.RefreshDiscoveryState();
                                        owner.reportScheduler?.RequestRefresh();
                                        // A cancellation here leaves the local id already cleared,
                                        // because the clear is not undone.
                                        CancelToken.ThrowIfCancellationRequested();
                                        if (owner.deviceRegistration is null) {
                                            owner.deviceRegistration = new ObsaRix.Service.RemoteDeviceRegistrationService(DeviceId);
                                        }

                                        Service = owner.deviceRegistration;
                                        // The cloud unbind reuses the shared registration service,
                                        // or creates one for DeviceId if none exists yet.
                                        unbind = Service.UnbindAsync(AccessToken, CancelToken).GetAwaiter();
                                        if (!unbind.IsCompleted) {
                                            state = 2;
                                            State = 2;
                                            ReportAwaiter = unbind;
                                            Builder.AwaitUnsafeOnCompleted(ref unbind, ref this);
                                            return;
                                        }
                                    }
                                }
                            } else {
                                unbind = ReportAwaiter;
                                ReportAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<CalteTra.Model.JsonDetailResponse<ObsaRix.Service.RemoteDeviceIdentityStore.ReportConfirmation>>);
                                state = -1;
                                State = -1;
                            }

                            // The outcomes are checked in order: denied first, then a failed local
                            // clear, and only then the cloud confirmation is read.
                            if (denied) {
                                result = MainWindow3.CreateConfirmation(ResourceStrings.aac(-1623166383), CalteTra.Model.ApiStatusCode.Status_Token_Err, ResourceStrings.aac(-1623167344));
                            } else if (clearFailed) {
                                result = MainWindow3.CreateConfirmation(ResourceStrings.aac(-1623166383), CalteTra.Model.ApiStatusCode.Status_Err_Status, ResourceStrings.aac(-1623167281));
                            } else {
                                CalteTra.Model.JsonDetailResponse<ObsaRix.Service.RemoteDeviceIdentityStore.ReportConfirmation> confirmation = unbind.GetResult();
                                CancelToken.ThrowIfCancellationRequested();
                                // A confirmation that arrives after the binding or the shared
                                // service changed is discarded as cancellation.
                                if (!owner.IsBindingCurrent(DeviceId, AccessToken, Revision) || !object.ReferenceEquals(Service, owner.deviceRegistration)) {
                                    throw new System.OperationCanceledException(CancelToken);
                                }

                                result = confirmation;
                            }
                        } catch (System.OperationCanceledException) {
                            // Cancellation passes through so the task ends as cancelled.
                            throw;
                        } catch (System.Exception) {
                            // A failure that comes with an out-of-date binding becomes
                            // cancellation. Otherwise it is logged and turned into a Status_Err
                            // confirmation.
                            if (!owner.IsBindingCurrent(DeviceId, AccessToken, Revision)) {
                                throw new System.OperationCanceledException(CancelToken);
                            }

                            MainWindow3.LogLoginError2(ResourceStrings.aac(-1623167236));
                            result = MainWindow3.CreateConfirmation(ResourceStrings.aac(-1623166383), CalteTra.Model.ApiStatusCode.Status_Err, ResourceStrings.aac(-1623168719));
                        }
                    }
                } catch (System.Exception ex) {
                    // Marks the machine finished and clears the token before faulting the task.
                    State = -2;
                    AccessToken = null;
                    Builder.SetException(ex);
                    return;
                }

                State = -2;
                AccessToken = null;
                Builder.SetResult(result);
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                Builder.SetStateMachine(stateMachine);
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct ApplyToggleState : System.Runtime.CompilerServices.IAsyncStateMachine {
            /// <summary>
            /// 0 means waiting on the version fetch, 1 means waiting on the failure report
            /// submission, and other values start from the top.
            /// </summary>
            public int State;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder Builder;
            public bool ShowProgress;
            public MainWindow3 Owner;
            /// <summary>
            /// The current version read from configuration is kept here so it survives the first
            /// await and can be formatted into updateArguments.
            /// </summary>
            private double Version;
            private System.Runtime.CompilerServices.TaskAwaiter<ObsaRix.Utils.AppVersionInfo> VersionAwaiter;
            /// <summary>
            /// The caught exception is kept in a field because it is still needed after the report
            /// submission is awaited.
            /// </summary>
            private System.Exception Failure;
            private System.Runtime.CompilerServices.TaskAwaiter<string> ReportAwaiter;
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext() {
                int state = State;
                MainWindow3 owner = Owner;
                try {
                    System.Runtime.CompilerServices.TaskAwaiter<string> report = default(System.Runtime.CompilerServices.TaskAwaiter<string>);
                    bool launched = false;
                    bool failed = false;
                    if (state != 1) {
                        System.Runtime.CompilerServices.TaskAwaiter<ObsaRix.Utils.AppVersionInfo> fetch;
                        if (state != 0) {
                            // A missing key (null.ToString) or a value that is not an
                            // invariant-culture number throws before any other work. The method
                            // then ends through the builder.
                            Version = double.Parse(System.Configuration.ConfigurationManager.AppSettings[ResourceStrings.aac(-1623164124)].ToString(), System.Globalization.CultureInfo.InvariantCulture);
                            CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623164106), CalteTra.Model.LogType.UpdateInfo);
                            if (ShowProgress) {
                                CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623164065), CalteTra.Model.LogType.UpdateInfo);
                                // Invoke runs the status update on the UI thread and blocks until
                                // it returns.
                                owner.Dispatcher.Invoke(new System.Action(owner.ShowStatusFinished));
                            }

                            // Resumption at 0 skips the parse and logging above and goes straight
                            // to reading the fetched info.
                            fetch = owner.FetchVersionInfoAsync(Version).GetAwaiter();
                            if (!fetch.IsCompleted) {
                                State = 0;
                                VersionAwaiter = fetch;
                                Builder.AwaitUnsafeOnCompleted(ref fetch, ref this);
                                return;
                            }
                        } else {
                            fetch = VersionAwaiter;
                            VersionAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<ObsaRix.Utils.AppVersionInfo>);
                            State = -1;
                        }

                        ObsaRix.Utils.AppVersionInfo info = fetch.GetResult();
                        // A non-null result means an update was found, and only that case launches
                        // anything.
                        bool hasUpdate = info is not null;
                        if (hasUpdate) {
                            CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623164058), CalteTra.Model.LogType.UpdateInfo);
                        } else {
                            CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623164005), CalteTra.Model.LogType.UpdateInfo);
                        }

                        // Trailing separators are trimmed so the directory appears the same in the
                        // arguments whether or not it ended with one, for example C:\app\ becomes
                        // C:\app.
                        string directory = owner.baseDirectory.TrimEnd(new char[] { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar });
                        // Built even when no update exists. Version is formatted with the
                        // invariant culture, so 2.5 always appears as 2.5 and never as 2,5.
                        owner.updateArguments = ResourceStrings.aac(-1623163998) + directory + ResourceStrings.aac(-1623163974) + owner.settingsPath + ResourceStrings.aac(-1623163974) + Version.ToString(System.Globalization.CultureInfo.InvariantCulture) + ResourceStrings.aac(-1623163998);
                        if (hasUpdate) {
                            try {
                                owner.SaveVersionInfo(info);
                                if (ShowProgress) {
                                    owner.Dispatcher.Invoke(new System.Action(owner.ShowStatusFailed));
                                }

                                // StartUpdate is set before launching, so the website process
                                // object already has the flag when the update starts.
                                owner.websiteProcess.StartUpdate = true;
                                string exePath = owner.webRootPath;
                                string workDir = System.IO.Path.GetDirectoryName(exePath);
                                string error = string.Empty;
                                // A normal start is tried first and its error text is logged
                                // either way. Only when it fails is the admin start tried, and
                                // that result is not checked.
                                bool started = owner.websiteProcess.TryStartProcessNormal(exePath, workDir, owner.updateArguments, out error);
                                CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623163984) + error, CalteTra.Model.LogType.UpdateInfo);
                                if (!started) {
                                    CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623163947), CalteTra.Model.LogType.UpdateInfo);
                                    owner.websiteProcess.StartProcessAsAdmin(exePath, workDir, owner.updateArguments);
                                }

                                CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623164386), CalteTra.Model.LogType.UpdateInfo);
                                // OnTrayMenuAsync is called without being awaited. Reaching this
                                // line marks the update as launched.
                                owner.OnTrayMenuAsync();
                                launched = true;
                            } catch (System.Exception ex) {
                                Failure = ex;
                                failed = true;
                            }

                            if (failed) {
                                if (ShowProgress) {
                                    owner.Dispatcher.Invoke(new System.Action(owner.ShowStatusCancelled));
                                }

                                // The exception text is submitted as a report. Suspension stores
                                // state 1 so that resumption reaches the logging step.
                                report = CalteTra.Utils.ApiUtil.SubmitWinformReportAsync(ResourceStrings.aac(-1623164361), Failure.ToString()).GetAwaiter();
                                if (!report.IsCompleted) {
                                    State = 1;
                                    ReportAwaiter = report;
                                    Builder.AwaitUnsafeOnCompleted(ref report, ref this);
                                    return;
                                }
                            }
                        }
                    } else {
                        report = ReportAwaiter;
                        ReportAwaiter = default(System.Runtime.CompilerServices.TaskAwaiter<string>);
                        State = -1;
                        // Resuming at 1 always means a failure is being reported, so failed is set
                        // again for the branch below.
                        failed = true;
                    }

                    if (failed) {
                        // Observes the submission result, so a failed submission also faults this
                        // method.
                        report.GetResult();
                        CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623164328) + Failure.ToString(), CalteTra.Model.LogType.LogErr);
                        // Failure is cleared after logging so the stored exception is released.
                        Failure = null;
                    }

                    // The not-launched path covers both "no update found" and "launch failed".
                    // With ShowProgress set, it starts PeriodicRefreshAsync without awaiting it.
                    if (!launched && ShowProgress) {
                        CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.aac(-1623164295), CalteTra.Model.LogType.UpdateInfo);
                        owner.PeriodicRefreshAsync();
                    }
                } catch (System.Exception ex) {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }

                State = -2;
                Builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(System.Runtime.CompilerServices.IAsyncStateMachine stateMachine) {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Holds a captured list of files, an array of paths and the owning window.
        /// </summary>
        private sealed class FileListHolder {
            public System.Collections.Generic.List<string> Files;
            public string[] Paths;
            public MainWindow3 Owner;
            public FileListHolder() {
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private partial struct LaunchStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine {
            /// <summary>
            /// Fields of an async-void worker that keeps a ProcessContext and a non-generic task
            /// awaiter in fields between steps, with State marking where to resume.
            /// </summary>
            public int State;
            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder Builder;
            public MainWindow3 Owner;
            private ProcessContext Context;
            private System.Runtime.CompilerServices.TaskAwaiter Awaiter;
        }
    }
}
