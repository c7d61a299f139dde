	/*
	 * Implements MainWindow3's asynchronous handlers as explicit IAsyncStateMachine structs,
	 * alongside small holder classes that carry values into delegates. The handlers launch a
	 * helper executable and recheck auto-start, check the firewall rule for the website port,
	 * toggle the voice command service, dispatch a voice command, run a guarded background poll,
	 * open the download folder, show an upload window, and run the startup sequence that prepares
	 * and migrates the database. Each MoveNext that awaits reads State, where a number from 0 to 3
	 * means it is resuming after that await and any other value means a fresh start. Before
	 * suspending, it stores State and the awaiter and returns; it sets State to -1 on resume and
	 * -2 when finished. Cleanup in finally blocks checks num < 0, so it runs only when the body
	 * really exits and not when it merely suspends.
	 */
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;
	using System.Threading;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Media;

	using Newtonsoft.Json;

	using SystemInfoUtil = ObsaRix.Utils.SystemInfoUtil;
	using SystemInfoModel = CalteTra.Model.SystemInfoModel;
	using DarkMessageBox = ObsaRix.Utils.DarkMessageBox;
	using WebsiteFirewallAccess = ObsaRix.Utils.WebsiteFirewallAccess;
	using WebsiteFirewallRuleState = ObsaRix.Utils.WebsiteFirewallRuleState;
	using WebsiteProcessManager = ObsaRix.Service.WebsiteProcessManager;
	using DatabaseBackupLifecycle = ObsaRix.Service.DatabaseBackupLifecycle;
	using DatabaseMigrationService = ObsaRix.Service.DatabaseMigrationService;
	using AutomationExecutionControl = ObsaRix.BLL.AutomationExecutionControl;
	using LogUtils = CalteTra.Utils.LogUtils;
	using LogType = CalteTra.Model.LogType;
	using ScriptsModel = CalteTra.Model.ScriptsModel;
	using ActionStepsModel = CalteTra.Model.ActionStepsModel;
	using DataHelper20251029 = CalteTra.DAL.DataHelper20251029;

	namespace App
	{
		public sealed partial class MainWindow3 : Window
		{
			private partial struct LaunchStateMachine : IAsyncStateMachine
			{
				/// <summary>
				/// Drives the launch flow. On a fresh start it checks auto-start, verifies that the
				/// executable exists and asks for confirmation. It then starts the process and
				/// awaits Context.bhd on the thread pool with the window disabled, and afterwards
				/// reports whether auto-start is now enabled.
				/// </summary>
				void IAsyncStateMachine.MoveNext()
				{
					string text = default(string);
					int num = State;
					MainWindow3 owner = Owner;
					try
					{
						bool proceed = true;
						// The checks run only on a fresh start. On resume num is 0, so proceed
						// stays true and execution goes straight to the pending await.
						if (num != 0)
						{
							// If auto-start is already enabled, nothing is launched and the method
							// completes without any dialog.
							if (owner.IsAutoStartEnabled())
							{
								proceed = false;
							}
							else
							{
								// The executable path is built from the application base directory
								// plus two StringTable parts. It is used only on a fresh start, so
								// text stays null on resume without harm.
								text = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.aac(-1623150439), StringTable.aac(-1623163759));
								if (!File.Exists(text))
								{
									DarkMessageBox.Show(StringTable.aac(-1623163719), StringTable.aac(-1623163130), MessageBoxButton.OK, MessageBoxImage.Warning);
									proceed = false;
								}
								else if (DarkMessageBox.Show(StringTable.aac(-1623163113), StringTable.aac(-1623162882), MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK)
								{
									proceed = false;
								}
							}
						}
						if (proceed)
						{
							try
							{
								try
								{
									if (num != 0)
									{
										// UseShellExecute is required because a Verb is set, and
										// it lets the shell pick how to run the file. Arguments
										// and Verb come from the StringTable.
										ProcessStartInfo startInfo = new ProcessStartInfo
										{
											FileName = text,
											Arguments = StringTable.aac(-1623163389),
											UseShellExecute = true,
											Verb = StringTable.aac(-1623163360)
										};
										// A new ProcessContext is created for each launch so the
										// background delegate and the finally below share the same
										// Process reference.
										Context = new ProcessContext();
										Context.LaunchedProcess = Process.Start(startInfo);
									}
									try
									{
										TaskAwaiter awaiter;
										if (num != 0)
										{
											// The window stays disabled from here until the outer
											// finally runs on real exit, so the user cannot start
											// a second launch while the first is pending.
											owner.IsEnabled = false;
											awaiter = Task.Run(Context.bhd).GetAwaiter();
											if (!awaiter.IsCompleted)
											{
												// Suspending sets State to 0 and keeps the awaiter
												// in a field. The finally blocks see num == 0 and
												// skip their cleanup.
												int num2 = (State = 0);
												num = num2;
												Awaiter = awaiter;
												Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
												return;
											}
										}
										else
										{
											awaiter = Awaiter;
											Awaiter = default(TaskAwaiter);
											int num3 = (State = -1);
											num = num3;
										}
										// GetResult rethrows any exception from Context.bhd, so it
										// reaches the catch clauses below.
										awaiter.GetResult();
									}
									finally
									{
										// The process handle is disposed only on real exit. The
										// null check matters because Process.Start can return null
										// when the shell does not create a new process.
										if (num < 0 && Context.LaunchedProcess != null)
										{
											Context.LaunchedProcess.Dispose();
										}
									}
									Context = null;
									// Auto-start is checked again after the helper has run. If it
									// is still off, a warning is shown; otherwise the export
									// button is hidden and a success message is shown.
									if (!owner.IsAutoStartEnabled())
									{
										DarkMessageBox.Show(StringTable.aac(-1623163332), StringTable.aac(-1623130117), MessageBoxButton.OK, MessageBoxImage.Warning);
									}
									else
									{
										owner.exportButton.Visibility = Visibility.Collapsed;
										DarkMessageBox.Show(StringTable.aac(-1623163293), StringTable.aac(-1623163242), MessageBoxButton.OK, MessageBoxImage.Information);
									}
								}
								catch (Win32Exception)
								{
									// A Win32Exception from starting the process or from the
									// awaited work gets its own message and is not logged.
									DarkMessageBox.Show(StringTable.aac(-1623163225), StringTable.aac(-1623130117));
								}
								catch (Exception ex)
								{
									// Any other failure is logged with its message and also shown
									// to the user.
									LogUtils.LogInfo(StringTable.aac(-1623163174) + ex.Message, LogType.LogErr);
									DarkMessageBox.Show(StringTable.aac(-1623163149) + ex.Message, StringTable.aac(-1623130450));
								}
							}
							finally
							{
								// The window is re-enabled on every real exit, whether through
								// success, a dialog message or a caught exception.
								if (num < 0)
								{
									owner.IsEnabled = true;
								}
							}
						}
					}
					catch (Exception exception)
					{
						// Only exceptions that escape the inner handlers fault the task, through
						// Builder.SetException.
						State = -2;
						Builder.SetException(exception);
						return;
					}
					State = -2;
					Builder.SetResult();
				}

				[DebuggerHidden]
				void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine f)
				{
					// Passes the boxed copy to the builder so that later resumes run against that
					// single instance.
					Builder.SetStateMachine(f);
				}
			}

			/// <summary>
			/// Computes a three-state answer about the firewall rule for the current website port.
			/// True means the rule is present, false means it is missing or points to the wrong
			/// program, and null means unknown or no longer relevant.
			/// </summary>
			[StructLayout(LayoutKind.Auto)]
			private struct ConnectivityCheckState : IAsyncStateMachine
			{
				public int State;

				public AsyncTaskMethodBuilder<bool?> Builder;

				public MainWindow3 Owner;

				/// <summary>
				/// The port is kept in a field because it must survive the await and be compared
				/// with the live port afterwards.
				/// </summary>
				private int port;

				private TaskAwaiter<WebsiteFirewallRuleState> ruleAwaiter;

				void IAsyncStateMachine.MoveNext()
				{
					bool? result = null;
					int num = State;
					MainWindow3 owner = Owner;
					try
					{
						bool inRange = true;
						TaskAwaiter<WebsiteFirewallRuleState> awaiter = default(TaskAwaiter<WebsiteFirewallRuleState>);
						if (num != 0)
						{
							WebsiteProcessManager websiteProcessManager = owner.websiteProcess;
							int num2;
							// Without a running WebsiteProcessManager, importSourceId is used as
							// the port value.
							if (websiteProcessManager == null)
							{
								num2 = owner.importSourceId;
							}
							else
							{
								num2 = websiteProcessManager.WebsitePort;
							}
							port = num2;
							// A port outside 1 to 65535 skips the check entirely, leaving inRange
							// false and the result null. For example, 0 or 70000 gives null.
							if (port < 1 || port > 65535)
							{
								inRange = false;
							}
							else
							{
								// The check takes the port and a path combined from dataDirectory
								// and defaultLabel. It suspends with State 0 if it has not
								// completed.
								awaiter = WebsiteFirewallAccess.CheckAsync(port, Path.Combine(owner.dataDirectory, owner.defaultLabel)).GetAwaiter();
								if (!awaiter.IsCompleted)
								{
									int num3 = (State = 0);
									num = num3;
									ruleAwaiter = awaiter;
									Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
									return;
								}
							}
						}
						else
						{
							awaiter = ruleAwaiter;
							ruleAwaiter = default(TaskAwaiter<WebsiteFirewallRuleState>);
							int num4 = (State = -1);
							num = num4;
						}
						// inRange starts as true and is cleared only on a fresh start, so a
						// resumed call always reads the awaited result.
						if (inRange)
						{
							WebsiteFirewallRuleState ruleState = awaiter.GetResult();
							// The result is discarded as null if the port changed while awaiting
							// or the window is shutting down or closed. For example, if the check
							// began for 8080 and the port is now 8081, the answer is null.
							if (port != (owner.websiteProcess?.WebsitePort ?? owner.importSourceId) || owner.shuttingDown || owner.closed)
							{
								result = null;
							}
							else
							{
								// The switch maps rule states to the result. Present gives true,
								// Missing and WrongProgram both give false, and any other state
								// gives null.
								switch (ruleState)
								{
								case WebsiteFirewallRuleState.Present:
									result = true;
									break;
								case WebsiteFirewallRuleState.Missing:
									result = false;
									break;
								case WebsiteFirewallRuleState.WrongProgram:
									result = false;
									break;
								default:
									result = null;
									break;
								}
							}
						}
					}
					catch (Exception exception)
					{
						State = -2;
						Builder.SetException(exception);
						return;
					}
					State = -2;
					Builder.SetResult(result);
				}

				[DebuggerHidden]
				void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine f)
				{
					Builder.SetStateMachine(f);
				}
			}

			/// <summary>
			/// Holds a border, its fill brush, an icon path, a panel and a click handler together
			/// with the owning window, so that one delegate can reach them all.
			/// </summary>
			private sealed class ToggleContext
			{
				public Border HostBorder;

				public Brush Fill;

				public System.Windows.Shapes.Path IconPath;

				public StackPanel ItemsPanel;

				public Action<object, MouseButtonEventArgs> ClickHandler;

				public MainWindow3 Owner;

				public ToggleContext()
				{
				}
			}

			/// <summary>
			/// Toggles the voice command service. pendingExit is true while the service is running,
			/// so each click either stops it or starts it, creating it first through ReloadState if
			/// needed.
			/// </summary>
			[StructLayout(LayoutKind.Auto)]
			private struct MouseDownState : IAsyncStateMachine
			{
				public int State;

				public AsyncVoidMethodBuilder Builder;

				public MainWindow3 Owner;

				private TaskAwaiter pendingAwaiter;

				void IAsyncStateMachine.MoveNext()
				{
					int num = State;
					MainWindow3 owner = Owner;
					try
					{
						// badgeImage is disabled for the duration of the toggle to block repeated
						// clicks. It is re-enabled in the finally only on real exit.
						if (num != 0 && owner.badgeImage != null)
						{
							owner.badgeImage.IsEnabled = false;
						}
						try
						{
							// When the service is running, it is stopped without any await, the
							// title is reset and pendingExit is cleared.
							if (num != 0 && owner.pendingExit)
							{
								owner.voiceCommandService?.Stop();
								owner.titleLabel.Content = StringTable.aac(-1623166975);
								owner.pendingExit = false;
							}
							else
							{
								TaskAwaiter awaiter;
								if (num != 0)
								{
									owner.titleLabel.Content = StringTable.aac(-1623166960);
									// ReloadState runs on the thread pool only when no service
									// exists yet, and is awaited with State 0.
									if (owner.voiceCommandService == null)
									{
										awaiter = Task.Run(owner.ReloadState).GetAwaiter();
										if (!awaiter.IsCompleted)
										{
											int num2 = (State = 0);
											num = num2;
											pendingAwaiter = awaiter;
											Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
											return;
										}
										awaiter.GetResult();
									}
								}
								else
								{
									awaiter = pendingAwaiter;
									pendingAwaiter = default(TaskAwaiter);
									int num3 = (State = -1);
									num = num3;
									awaiter.GetResult();
								}
								// If voiceCommandService is still null here, this call throws and
								// the catch resets the title and pendingExit, leaving the toggle
								// off.
								owner.voiceCommandService.Start();
								owner.titleLabel.Content = StringTable.aac(-1623166925);
								owner.pendingExit = true;
							}
						}
						catch (Exception ex)
						{
							// On failure the error is logged and shown, and the toggle is put back
							// into its stopped state.
							LogUtils.LogInfo(StringTable.aac(-1623166910) + ex.Message, LogType.LogErr);
							DarkMessageBox.Show(StringTable.aac(-1623166865) + ex.Message, StringTable.aac(-1623166822));
							owner.titleLabel.Content = StringTable.aac(-1623166975);
							owner.pendingExit = false;
						}
						finally
						{
							// On real exit the badge is re-enabled and the hover visuals are
							// refreshed with a null argument.
							if (num < 0)
							{
								if (owner.badgeImage != null)
								{
									owner.badgeImage.IsEnabled = true;
								}
								owner.RefreshHoverState(null);
							}
						}
					}
					catch (Exception exception)
					{
						State = -2;
						Builder.SetException(exception);
						return;
					}
					State = -2;
					Builder.SetResult();
				}

				[DebuggerHidden]
				void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine f)
				{
					Builder.SetStateMachine(f);
				}
			}

			/// <summary>
			/// Carries a progress value and message together with the owning window into a
			/// delegate.
			/// </summary>
			private sealed class ProgressUpdateContext
			{
				public MainWindow3 Owner;

				public double Progress;

				public string Message;

				public ProgressUpdateContext()
				{
				}
			}

			/// <summary>
			/// Handles one recognised voice command synchronously, since nothing is awaited. A
			/// special command stops all automations; any other command marks matching scripts to
			/// run.
			/// </summary>
			[StructLayout(LayoutKind.Auto)]
			private struct LoadState : IAsyncStateMachine
			{
				public int State;

				public AsyncTaskMethodBuilder Builder;

				public MainWindow3 Owner;

				public string Command;

				void IAsyncStateMachine.MoveNext()
				{
					MainWindow3 owner = Owner;
					try
					{
						// Commands are ignored while userInfoBll reports an active voice write, or
						// when the command is blank or shorter than two characters. The length is
						// measured before trimming, so " a" passes this check.
						if (!owner.userInfoBll.HasActiveVoiceWrite() && !string.IsNullOrWhiteSpace(Command) && Command.Length >= 2)
						{
							// The command is compared after trimming, with an ordinal comparison,
							// so the match is exact and case-sensitive.
							if (string.Equals(Command.Trim(), StringTable.aac(-1623167072), StringComparison.Ordinal))
							{
								int num = AutomationExecutionControl.StopAll();
								// StopAll returns a count. A count of 0 or less selects the fixed
								// message; for example, a count of 3 gives the prefix, then 3,
								// then the suffix.
								string text = ((num <= 0) ? StringTable.aac(-1623167055) : (StringTable.aac(-1623167002) + num + StringTable.aac(-1623167483)));
								string text2 = text;
								LogUtils.LogInfo(text2, LogType.VoiceRecord);
								// Notices are shown only while isMonitoring is set, but the
								// message is always logged.
								if (owner.isMonitoring)
								{
									owner.ShowNotice(text2, false);
								}
							}
							else
							{
								try
								{
									// A return of 0 from SetWaitRunByVoiceKw produces a notice
									// naming the command when monitoring is on.
									if (owner.scriptsBll.SetWaitRunByVoiceKw(Command) == 0 && owner.isMonitoring)
									{
										owner.ShowNotice(StringTable.aac(-1623167448) + Command + StringTable.aac(-1623167427), false);
									}
								}
								catch (Exception ex)
								{
									// A failure is logged with the command and error. The notice
									// uses true as its second argument here, while the other
									// notices pass false.
									LogUtils.LogInfo(StringTable.aac(-1623167436) + Command + StringTable.aac(-1623167399) + ex.Message, LogType.LogErr);
									if (owner.isMonitoring)
									{
										owner.ShowNotice(StringTable.aac(-1623167390) + Command + StringTable.aac(-1623167427) + ex.Message, true);
									}
								}
							}
						}
					}
					catch (Exception exception)
					{
						State = -2;
						Builder.SetException(exception);
						return;
					}
					State = -2;
					Builder.SetResult();
				}

				[DebuggerHidden]
				void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine f)
				{
					Builder.SetStateMachine(f);
				}
			}

			/// <summary>
			/// Runs one poll tick. A tick either relaunches after a backup or runs the shutdown
			/// check, startup tasks and throttled refreshes. pollAttempts acts as a busy flag, so
			/// ticks that arrive while one is running are dropped, not queued.
			/// </summary>
			[StructLayout(LayoutKind.Auto)]
			private struct BackgroundLoopStateMachine : IAsyncStateMachine
			{
				public int State;

				public AsyncVoidMethodBuilder Builder;

				public MainWindow3 Owner;

				private TaskAwaiter<bool> checkAwaiter;

				private TaskAwaiter taskAwaiter;

				void IAsyncStateMachine.MoveNext()
				{
					int num = State;
					MainWindow3 owner = Owner;
					try
					{
						// Resumes (State 0 to 3) skip the guard. A fresh tick runs only if it
						// moves pollAttempts from 0 to 1; otherwise it ends at once.
						if ((num >= 0 && num <= 3) || Interlocked.CompareExchange(ref owner.pollAttempts, 1, 0) == 0)
						{
							try
							{
								bool relaunch = false;
								// The backup check is skipped when resuming at await 1, 2 or 3,
								// because those awaits come after it.
								if (num != 1 && num != 2 && num != 3)
								{
									TaskAwaiter<bool> awaiter;
									if (num != 0)
									{
										// CheckAsync on connectionString decides whether to
										// relaunch. A true result takes the relaunch branch
										// instead of the normal tick work.
										awaiter = DatabaseBackupLifecycle.CheckAsync(owner.connectionString).GetAwaiter();
										if (!awaiter.IsCompleted)
										{
											int num2 = (State = 0);
											num = num2;
											checkAwaiter = awaiter;
											Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
											return;
										}
									}
									else
									{
										awaiter = checkAwaiter;
										checkAwaiter = default(TaskAwaiter<bool>);
										num = (State = -1);
									}
									relaunch = awaiter.GetResult();
								}
								if (relaunch || num == 1)
								{
									TaskAwaiter awaiter2;
									if (num != 1)
									{
										// RelaunchAfterBackup is run on the UI dispatcher and
										// awaited with State 1.
										awaiter2 = owner.Dispatcher.InvokeAsync(owner.RelaunchAfterBackup).GetAwaiter();
										if (!awaiter2.IsCompleted)
										{
											int num3 = (State = 1);
											num = num3;
											taskAwaiter = awaiter2;
											Builder.AwaitUnsafeOnCompleted(ref awaiter2, ref this);
											return;
										}
									}
									else
									{
										awaiter2 = taskAwaiter;
										taskAwaiter = default(TaskAwaiter);
										num = (State = -1);
									}
									awaiter2.GetResult();
								}
								else
								{
									TaskAwaiter awaiter3;
									if (num != 3)
									{
										if (num != 2)
										{
											// CheckShutdownStatus (State 2) must finish before
											// RunStartupTasksAsync (State 3) starts. Resuming at 3
											// skips both starts.
											awaiter3 = owner.CheckShutdownStatus().GetAwaiter();
											if (!awaiter3.IsCompleted)
											{
												int num3 = (State = 2);
												num = num3;
												taskAwaiter = awaiter3;
												Builder.AwaitUnsafeOnCompleted(ref awaiter3, ref this);
												return;
											}
										}
										else
										{
											awaiter3 = taskAwaiter;
											taskAwaiter = default(TaskAwaiter);
											num = (State = -1);
										}
										awaiter3.GetResult();
										awaiter3 = owner.RunStartupTasksAsync().GetAwaiter();
										if (!awaiter3.IsCompleted)
										{
											int num3 = (State = 3);
											num = num3;
											taskAwaiter = awaiter3;
											Builder.AwaitUnsafeOnCompleted(ref awaiter3, ref this);
											return;
										}
									}
									else
									{
										awaiter3 = taskAwaiter;
										taskAwaiter = default(TaskAwaiter);
										num = (State = -1);
									}
									awaiter3.GetResult();
									DateTime utcNow = DateTime.UtcNow;
									// The IP refresh runs at most once per 30 seconds. A tick at
									// time t sets api to t+30s, so ticks before then skip it.
									if (utcNow >= owner.api)
									{
										owner.api = utcNow.AddSeconds(30.0);
										owner.RefreshIpAddresses();
									}
									// EnforceSysGuard is throttled the same way through
									// lastCheckTime, independently of the IP refresh.
									if (utcNow >= owner.lastCheckTime)
									{
										owner.lastCheckTime = utcNow.AddSeconds(30.0);
										owner.EnforceSysGuard();
									}
								}
							}
							catch (Exception ex)
							{
								// Every failure in the tick is logged and swallowed, so the async
								// void method does not fault.
								LogUtils.LogInfo(StringTable.aac(-1623164129) + ex.Message, LogType.LogErr);
							}
							finally
							{
								// The busy flag is cleared on real exit only, so it stays set
								// across awaits and the next tick can run after this one ends.
								if (num < 0)
								{
									Volatile.Write(ref owner.pollAttempts, 0);
								}
							}
						}
					}
					catch (Exception exception)
					{
						State = -2;
						Builder.SetException(exception);
						return;
					}
					State = -2;
					Builder.SetResult();
				}

				[DebuggerHidden]
				void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine f)
				{
					Builder.SetStateMachine(f);
				}
			}

			/// <summary>
			/// Carries a script, its name, its steps and the owning window into a delegate.
			/// </summary>
			private sealed class ScriptRunContext
			{
				public ScriptsModel Script;

				public string ScriptName;

				public List<ActionStepsModel> Steps;

				public MainWindow3 Owner;

				public ScriptRunContext()
				{
				}
			}

			/// <summary>
			/// Shows the upload window with no await, so it finishes within one MoveNext.
			/// </summary>
			[StructLayout(LayoutKind.Auto)]
			private struct ShowOwnedWindowStateMachine : IAsyncStateMachine
			{
				public int State;

				public AsyncVoidMethodBuilder Builder;

				public MainWindow3 Owner;

				void IAsyncStateMachine.MoveNext()
				{
					MainWindow3 owner = Owner;
					try
					{
						// Passes a new UploadWindow and this window to WindowHelper.mn.
						WindowHelper.mn(new UploadWindow(), owner);
					}
					catch (Exception exception)
					{
						State = -2;
						Builder.SetException(exception);
						return;
					}
					State = -2;
					Builder.SetResult();
				}

				[DebuggerHidden]
				void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine f)
				{
					Builder.SetStateMachine(f);
				}
			}

			/// <summary>
			/// Opens downloadDirectory through the shell. Errors are reported to the user, not
			/// thrown.
			/// </summary>
			[StructLayout(LayoutKind.Auto)]
			private struct OpenLinkStateMachine : IAsyncStateMachine
			{
				public int State;

				public AsyncVoidMethodBuilder Builder;

				public MainWindow3 Owner;

				void IAsyncStateMachine.MoveNext()
				{
					MainWindow3 owner = Owner;
					try
					{
						try
						{
							// With UseShellExecute set, the shell opens the path with its
							// associated handler instead of running it as a program.
							Process.Start(new ProcessStartInfo
							{
								FileName = owner.downloadDirectory,
								UseShellExecute = true
							});
						}
						catch (Exception ex)
						{
							// The log gets the full exception text, while the dialog shows only
							// its Message with the Hand icon.
							LogUtils.LogInfo(StringTable.aac(-1623166460) + ex.ToString(), LogType.LogErr);
							DarkMessageBox.Show(StringTable.aac(-1623166407) + ex.Message, StringTable.aac(-1623130450), MessageBoxButton.OK, MessageBoxImage.Hand);
						}
					}
					catch (Exception exception)
					{
						State = -2;
						Builder.SetException(exception);
						return;
					}
					State = -2;
					Builder.SetResult();
				}

				[DebuggerHidden]
				void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine f)
				{
					Builder.SetStateMachine(f);
				}
			}

			private sealed partial class ProcessContext
			{
				/// <summary>
				/// The started process, shared by the launch state machine and its background
				/// delegate. It is disposed by the launcher once the delegate finishes.
				/// </summary>
				public Process LaunchedProcess;

				public ProcessContext()
				{
				}
			}

			/// <summary>
			/// Runs the startup upgrade sequence. It gathers system info, stops the website,
			/// prepares the database file, runs the migration from a version stored in
			/// upgradeContext.Scale, then awaits three background steps. Finally it saves the
			/// system info and updates the UI.
			/// </summary>
			[StructLayout(LayoutKind.Auto)]
			private struct PeriodicRefreshState : IAsyncStateMachine
			{
				public int State;

				public AsyncVoidMethodBuilder Builder;

				public MainWindow3 Owner;

				/// <summary>
				/// Holds the version being migrated from, plus the owner, for delegates that run on
				/// other threads.
				/// </summary>
				private ScaleHolder upgradeContext;

				private SystemInfoModel systemInfo;

				private TaskAwaiter<double> versionAwaiter;

				private TaskAwaiter pendingAwaiter;

				private TaskAwaiter<bool> checkAwaiter;

				void IAsyncStateMachine.MoveNext()
				{
					int num = State;
					MainWindow3 owner = Owner;
					try
					{
						try
						{
							// The first block (collect, prepare, migrate) is skipped when resuming
							// at awaits 1 to 3.
							if (num != 1 && num != 2 && num != 3)
							{
								TaskAwaiter<double> awaiter;
								if (num != 0)
								{
									// Fresh start: upgradeContext and systemInfo are created here
									// and cleared only after everything succeeds.
									upgradeContext = new ScaleHolder();
									upgradeContext.Owner = owner;
									string text = string.Empty;
									string text2 = string.Empty;
									string text3 = string.Empty;
									string text4 = string.Empty;
									// Any failure while reading system info is logged, and the
									// remaining fields keep their empty strings.
									try
									{
										text = SystemInfoUtil.GetOsInfo();
										text2 = SystemInfoUtil.GetMemoryInfo().ToString();
										text3 = SystemInfoUtil.GetCpuInfo();
										text4 = SystemInfoUtil.GetMacAddress();
									}
									catch (Exception arg)
									{
										LogUtils.LogInfo(StringTable.aac(-1623160647) + arg.Message, LogType.UpdateInfo);
									}
									systemInfo = new SystemInfoModel();
									// si_version is recorded from addressCount and saved at the
									// end through systemInfoBll.Update.
									systemInfo.si_version = owner.addressCount.ToString();
									systemInfo.si_windows_version = text;
									systemInfo.si_windows_memory = text2;
									systemInfo.si_windows_cpu_info = text3;
									systemInfo.si_mac_address = text4;
									systemInfo.si_start_time = DateTime.Now.ToString();
									// 1.1 is the starting value, kept if no later branch replaces
									// it.
									upgradeContext.Scale = 1.1;
									// The website is stopped and the status is set to false before
									// the database file is touched.
									owner.websiteProcess.StopWebsite();
									owner.ApplyStatus(false);
									// When the tempDirectory file exists and logFilePath does not,
									// the database file is deleted so that it is recreated below.
									// In that case the temp file still exists, so Scale stays 1.1.
									if (File.Exists(owner.tempDirectory))
									{
										LogUtils.LogInfo(StringTable.aac(-1623168184) + owner.tempDirectory, LogType.UpdateInfo);
										if (!File.Exists(owner.logFilePath))
										{
											LogUtils.LogInfo(StringTable.aac(-1623168171), LogType.UpdateInfo);
											if (File.Exists(owner.connectionString))
											{
												LogUtils.LogInfo(StringTable.aac(-1623168144), LogType.UpdateInfo);
												File.Delete(owner.connectionString);
											}
										}
									}
									// connectionString is used as a file path here, both for
									// File.Exists and for the data helper.
									DataHelper20251029 dataHelper20251029 = new DataHelper20251029(owner.connectionString);
									// When no database file exists, it is created and WAL is
									// opened. If there is no temp file either, Scale becomes
									// addressCount.
									if (!File.Exists(owner.connectionString))
									{
										LogUtils.LogInfo(StringTable.aac(-1623168083), LogType.UpdateInfo);
										owner.InitializeDatabase();
										dataHelper20251029.OpenWAL();
										if (!File.Exists(owner.tempDirectory))
										{
											upgradeContext.Scale = owner.addressCount;
											LogUtils.LogInfo(StringTable.aac(-1623168052) + upgradeContext.Scale.ToString(), LogType.UpdateInfo);
										}
									}
									else
									{
										dataHelper20251029.OpenWAL();
										// For an existing database, the stored version is read. A
										// null or empty value gives 1.2, and a value such as "1.3"
										// gives 1.3. Parsing uses the current culture, and text
										// that does not parse throws into the catch below.
										SystemInfoModel systemInfoModel = owner.systemInfoBll.GetVersion();
										if (systemInfoModel == null || string.IsNullOrEmpty(systemInfoModel.si_version))
										{
											upgradeContext.Scale = 1.2;
										}
										else
										{
											upgradeContext.Scale = double.Parse(systemInfoModel.si_version);
										}
										LogUtils.LogInfo(StringTable.aac(-1623168052) + upgradeContext.Scale.ToString(), LogType.UpdateInfo);
									}
									LogUtils.LogInfo(StringTable.aac(-1623168019), LogType.UpdateInfo);
									// The migration starts from Scale and reports progress through
									// UpdateProgressStatus. Its double result replaces Scale for
									// the later steps.
									awaiter = DatabaseMigrationService.MigrateDataAsync(dataHelper20251029, upgradeContext.Scale, owner.UpdateProgressStatus).GetAwaiter();
									if (!awaiter.IsCompleted)
									{
										int num2 = (State = 0);
										num = num2;
										versionAwaiter = awaiter;
										Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
										return;
									}
								}
								else
								{
									awaiter = versionAwaiter;
									versionAwaiter = default(TaskAwaiter<double>);
									num = (State = -1);
								}
								double result = awaiter.GetResult();
								upgradeContext.Scale = result;
							}
							if (num != 2 && num != 3)
							{
								TaskAwaiter awaiter2;
								if (num != 1)
								{
									// upgradeContext.beh runs on the thread pool, awaited with
									// State 1.
									awaiter2 = Task.Run(upgradeContext.beh).GetAwaiter();
									if (!awaiter2.IsCompleted)
									{
										int num3 = (State = 1);
										num = num3;
										pendingAwaiter = awaiter2;
										Builder.AwaitUnsafeOnCompleted(ref awaiter2, ref this);
										return;
									}
								}
								else
								{
									awaiter2 = pendingAwaiter;
									pendingAwaiter = default(TaskAwaiter);
									num = (State = -1);
								}
								awaiter2.GetResult();
							}
							if (num != 3)
							{
								TaskAwaiter<bool> awaiter3;
								if (num != 2)
								{
									// MergeNasAddresses runs next with State 2, and its bool
									// result is not used.
									awaiter3 = Task.Run(owner.MergeNasAddresses).GetAwaiter();
									if (!awaiter3.IsCompleted)
									{
										int num4 = (State = 2);
										num = num4;
										checkAwaiter = awaiter3;
										Builder.AwaitUnsafeOnCompleted(ref awaiter3, ref this);
										return;
									}
								}
								else
								{
									awaiter3 = checkAwaiter;
									checkAwaiter = default(TaskAwaiter<bool>);
									num = (State = -1);
								}
								awaiter3.GetResult();
							}
							TaskAwaiter awaiter4;
							if (num != 3)
							{
								// EnsureImageRecognition runs last with State 3. Each step starts
								// only after the previous one has completed.
								awaiter4 = Task.Run(owner.EnsureImageRecognition).GetAwaiter();
								if (!awaiter4.IsCompleted)
								{
									int num4 = (State = 3);
									num = num4;
									pendingAwaiter = awaiter4;
									Builder.AwaitUnsafeOnCompleted(ref awaiter4, ref this);
									return;
								}
							}
							else
							{
								awaiter4 = pendingAwaiter;
								pendingAwaiter = default(TaskAwaiter);
								num = (State = -1);
							}
							awaiter4.GetResult();
							// A non-positive update count throws, so the failure path below runs
							// instead of the UI update.
							if (owner.systemInfoBll.Update(systemInfo) <= 0)
							{
								throw new InvalidOperationException(StringTable.aac(-1623168498));
							}
							LogUtils.LogInfo(StringTable.aac(-1623168433) + JsonConvert.SerializeObject(systemInfo), LogType.UpdateInfo);
							// ShowUpdatingState runs synchronously on the UI thread before
							// isRefreshEnabled is set and the website status is checked.
							owner.Dispatcher.Invoke(owner.ShowUpdatingState);
							owner.isRefreshEnabled = true;
							LogUtils.LogInfo(StringTable.aac(-1623168388), LogType.UpdateInfo);
							owner.CheckWebsiteStatus();
							upgradeContext = null;
							systemInfo = null;
						}
						catch (Exception ex)
						{
							// The exception is wrapped in a holder so that its delegate can run on
							// the UI thread through Dispatcher.Invoke after the error is logged.
							ExceptionHolder holder = new ExceptionHolder();
							holder.Error = ex;
							LogUtils.LogInfo(StringTable.aac(-1623168383) + holder.Error.ToString(), LogType.LogErr);
							owner.Dispatcher.Invoke(holder.ayh);
						}
					}
					catch (Exception exception)
					{
						State = -2;
						Builder.SetException(exception);
						return;
					}
					State = -2;
					Builder.SetResult();
				}

				[DebuggerHidden]
				void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine f)
				{
					Builder.SetStateMachine(f);
				}
			}
		}
	}
