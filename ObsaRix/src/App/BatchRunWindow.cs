/*
 * Lets the user pick several files and runs one ConversionJob per file, writing each output beside
 * its input with a changed extension. The constructor builds the whole layout in code. A run
 * creates a new cancellation source, builds a list item and job per file, collects the task from
 * each job's rz call, and awaits them all together. Process callbacks handed to rz add to or
 * remove from a list that every later access guards with processLock. Cancel and window closing
 * both trigger the token, and closing also kills every process still in the list.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace App
{
    public sealed partial class BatchRunWindow : Window
    {
        private Button openButton;

        private Button cancelButton;

        private ListBox fileList;

        private ProgressBar overallProgress;

        private TextBlock statusText;

        /// <summary>
        /// Replaced at the start of each run and null before the first one, hence the
        /// null-conditional calls in the cancel and closing handlers.
        /// </summary>
        private CancellationTokenSource cancellationSource;

        /// <summary>
        /// Lays out a button row, a 300-high file list, a progress bar from 0 to 100 and a status
        /// line in one vertical stack.
        /// </summary>
        public BatchRunWindow()
        {
            runningProcesses = new List<Process>();
            processLock = new object();
            InitializeComponent();
            base.Title = ResourceStrings.aac(-1623070068);
            base.Width = 600.0;
            base.Height = 500.0;
            base.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            StackPanel stackPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(10.0)
            };
            StackPanel stackPanel2 = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
            };
            Button button = new Button();
            button.Content = ResourceStrings.aac(-1623070041);
            button.Margin = new Thickness(0.0, 0.0, 10.0, 0.0);
            openButton = button;
            openButton.Click += OnOpenFilesClick;
            Button button2 = new Button();
            button2.Content = ResourceStrings.aac(-1623070002);
            // Cancel stays disabled until a run starts.
            button2.IsEnabled = false;
            cancelButton = button2;
            cancelButton.Click += OnCancelClick;
            stackPanel2.Children.Add(openButton);
            stackPanel2.Children.Add(cancelButton);
            fileList = new ListBox
            {
                Height = 300.0,
                Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
            };
            ProgressBar progressBar = new ProgressBar();
            progressBar.Height = 20.0;
            progressBar.Minimum = 0.0;
            progressBar.Maximum = 100.0;
            progressBar.Value = 0.0;
            overallProgress = progressBar;
            statusText = new TextBlock
            {
                Text = ResourceStrings.aac(-1623069997),
                Margin = new Thickness(0.0, 10.0, 0.0, 0.0)
            };
            stackPanel.Children.Add(stackPanel2);
            stackPanel.Children.Add(fileList);
            stackPanel.Children.Add(overallProgress);
            stackPanel.Children.Add(statusText);
            base.Content = stackPanel;
            base.Closing += OnWindowClosing;
        }

        /// <summary>
        /// After construction, each read or change of this list happens inside a lock on
        /// processLock.
        /// </summary>
        private List<Process> runningProcesses;

        private readonly object processLock;

        /// <summary>
        /// Closing is never blocked: the token is cancelled and remaining processes are killed
        /// while the window closes.
        /// </summary>
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            cancellationSource?.Cancel();
            KillRunningProcesses();
        }

        private void KillRunningProcesses()
        {
            // Copies and clears the list under the lock, then kills outside it, so the Kill and
            // wait calls never run while the lock is held.
            List<Process> list;
            lock (processLock)
            {
                list = new List<Process>(runningProcesses);
                runningProcesses.Clear();
            }

            foreach (Process item in list)
            {
                // Errors for one process are swallowed so the loop still reaches the rest.
                try
                {
                    if (!item.HasExited)
                    {
                        item.Kill();
                        // Waits at most 500 ms per process.
                        item.WaitForExit(500);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    // Dispose has its own try so a failure there also cannot stop the loop.
                    try
                    {
                        item.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Passed to rz together with UnregisterProcess as callbacks.
        /// </summary>
        private void RegisterProcess(Process process)
        {
            lock (processLock)
            {
                runningProcesses.Add(process);
            }
        }

        private void UnregisterProcess(Process process)
        {
            lock (processLock)
            {
                runningProcesses.Remove(process);
            }
        }

        private async void OnOpenFilesClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Multiselect = true
            };
            openFileDialog.Filter = ResourceStrings.aac(-1623069703);
            // ShowDialog returns a nullable bool, and GetValueOrDefault treats null like false, so
            // a dismissed dialog starts nothing.
            if (!openFileDialog.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            // The button states are swapped for the run and restored on both the success path and
            // the failure path.
            openButton.IsEnabled = false;
            cancelButton.IsEnabled = true;
            statusText.Text = ResourceStrings.aac(-1623070136);
            cancellationSource = new CancellationTokenSource();
            string[] fileNames = openFileDialog.FileNames;
            try
            {
                // Cancellation is absorbed inside RunAllAsync, so only other failures reach the
                // catch below and appear as the exception message.
                await RunAllAsync(fileNames, cancellationSource.Token);
            }
            catch (Exception ex)
            {
                openButton.IsEnabled = true;
                cancelButton.IsEnabled = false;
                statusText.Text = ex.Message;
                return;
            }
            openButton.IsEnabled = true;
            cancelButton.IsEnabled = false;
            // The final status depends on whether the token was cancelled, whether by the cancel
            // button or during closing.
            statusText.Text = (cancellationSource.IsCancellationRequested ? ResourceStrings.aac(-1623070112) : ResourceStrings.aac(-1623070115));
        }

        /// <summary>
        /// Disabling the button blocks repeated clicks; the open button is re-enabled only when the
        /// awaited run returns.
        /// </summary>
        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            cancellationSource?.Cancel();
            cancelButton.IsEnabled = false;
            statusText.Text = ResourceStrings.aac(-1623069978);
        }

        private async Task RunAllAsync(IEnumerable<string> files, CancellationToken token)
        {
            // One BatchCapture holds the window and job list shared by every item capture of this
            // run.
            BatchCapture batch = new BatchCapture();
            batch.Window = this;
            List<Task> list = new List<Task>();
            batch.Jobs = new List<ConversionJob>();
            foreach (string current in files)
            {
                ItemCapture capture = new ItemCapture();
                capture.Batch = batch;
                // Path.ChangeExtension swaps only the last extension, so an input named clip.mov
                // gives clip plus the extension from the resource string, in the same folder.
                string changeExtension = Path.ChangeExtension(current, ResourceStrings.aac(-1623070089));
                capture.Job = new ConversionJob(current, changeExtension);
                capture.Item = new ListBoxItem
                {
                    Content = capture.Job.sc(),
                    Tag = capture.Job
                };
                Dispatcher.Invoke(new Action(capture.clx));
                // The task is stored without being awaited here, and all tasks are awaited
                // together after the loop.
                Task item = capture.Job.rz(new Action<double>(capture.clx), token, RegisterProcess, UnregisterProcess);
                list.Add(item);
            }

            try
            {
                // If no task faults but one is cancelled, the await throws
                // OperationCanceledException, which ends the run quietly; any other failure
                // propagates to the caller.
                await Task.WhenAll(list);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void UpdateOverallProgress(List<ConversionJob> jobs)
        {
            // An empty list is skipped to avoid dividing by zero; otherwise the mean of each job's
            // sb() is shown, e.g. values 100, 50 and 0 give 50.
            if (jobs.Count != 0)
            {
                double value = jobs.Sum((ConversionJob job) => job.sb()) / (double)jobs.Count;
                overallProgress.Value = value;
            }
        }

        private sealed partial class ItemCapture
        {
            /// <summary>
            /// Each capture ties one list item to its job and to the shared batch.
            /// </summary>
            public ListBoxItem Item;

            public ConversionJob Job;

            public BatchCapture Batch;

            public Action Callback;
        }

        private sealed class BatchCapture
        {
            public BatchRunWindow Window;

            public List<ConversionJob> Jobs;
        }
    }
}
