/*
 * Converts video files the user picks into MP4 files beside them, creating one VideoConversionTask
 * per file and awaiting them together. Progress from each task is marshalled to the UI thread,
 * where it refreshes that task's row and the bar showing the average across tasks. The tasks
 * receive SafeAddProcess and SafeRemoveProcess as callbacks, which maintain a lock-guarded process
 * list. Closing the window cancels the shared token and kills every process still listed, while
 * the cancel button only cancels the token.
 */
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
using Microsoft.Win32;

namespace ObsaRix
{
    public partial class SetupMainWindow : Window
    {
        // UI 控件
        private Button selectButton;
        private Button cancelAllButton;
        private ListBox taskListBox;
        private ProgressBar overallProgressBar;
        private TextBlock statusText;

        /// <summary>
        /// Replaced with a new source at the start of each batch and null until the first one. The
        /// cancel button, window closing and the final status text all read the current instance.
        /// </summary>
        private CancellationTokenSource globalCts;

        /// <summary>
        /// Every access goes through processLock, because the callbacks passed to the tasks and the
        /// closing handler can touch the list from different threads.
        /// </summary>
        private List<Process> runningProcesses = new List<Process>();
        private readonly object processLock = new object();

        public SetupMainWindow()
        {
            InitializeComponent();
            Title = "WPF FFmpeg视频转换器";
            Width = 600;
            Height = 500;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // 创建控件
            var mainPanel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(10) };

            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            selectButton = new Button { Content = "选择视频并开始转换", Margin = new Thickness(0, 0, 10, 0) };
            selectButton.Click += OnSelectVideosClick;
            cancelAllButton = new Button { Content = "取消所有转换", IsEnabled = false };
            cancelAllButton.Click += OnCancelAllClick;
            buttonPanel.Children.Add(selectButton);
            buttonPanel.Children.Add(cancelAllButton);

            taskListBox = new ListBox { Height = 300, Margin = new Thickness(0, 0, 0, 10) };
            overallProgressBar = new ProgressBar { Height = 20, Minimum = 0, Maximum = 100, Value = 0 };
            statusText = new TextBlock { Text = "准备就绪...", Margin = new Thickness(0, 10, 0, 0) };

            mainPanel.Children.Add(buttonPanel);
            mainPanel.Children.Add(taskListBox);
            mainPanel.Children.Add(overallProgressBar);
            mainPanel.Children.Add(statusText);

            // The Closing handler is not cancelled, so the window still closes after requesting
            // cancellation and killing processes.
            Content = mainPanel;

            // 设置窗口关闭事件处理
            Closing += SetupMainWindow_Closing;
        }

        // 窗口关闭时中断所有FFmpeg转换
        private void SetupMainWindow_Closing(object sender, CancelEventArgs e)
        {
            // 请求取消所有转换任务
            globalCts?.Cancel();

            // 强制终止所有FFmpeg进程（防止任务取消延迟）
            SafeKillAllProcesses();
        }

        // 安全终止所有进程
        private void SafeKillAllProcesses()
        {
            // The list is copied and emptied under the lock, then processes are killed outside it.
            // Kill and the wait of up to 500 ms per process therefore never hold the lock that
            // SafeRemoveProcess needs. A later removal of a process already cleared here finds
            // nothing and changes nothing.
            List<Process> processesToKill;

            // 完全锁定集合操作
            lock (processLock)
            {
                // 先保存当前进程的副本
                processesToKill = new List<Process>(runningProcesses);
                // 立即清空原始集合
                runningProcesses.Clear();
            }

            // 在锁外安全地终止进程
            foreach (Process process in processesToKill)
            {
                try
                {
                    // HasExited and Kill can throw for a process that has ended or cannot be
                    // accessed; such errors are ignored and the loop continues with the next
                    // process.
                    if (!process.HasExited)
                    {
                        process.Kill();
                        process.WaitForExit(500); // 等待0.5秒确保进程结束
                    }
                }
                catch (Exception)
                {
                    // 进程可能已经结束或无法访问，忽略错误
                }
                finally
                {
                    try
                    {
                        // Dispose runs whether or not the kill succeeded, since the list no longer
                        // holds the process.
                        process.Dispose();
                    }
                    catch { }
                }
            }
        }

        // 添加进程到监控列表
        private void SafeAddProcess(Process process)
        {
            lock (processLock)
            {
                runningProcesses.Add(process);
            }
        }

        /// 从监控列表中移除进程
        private void SafeRemoveProcess(Process process)
        {
            lock (processLock)
            {
                runningProcesses.Remove(process);
            }
        }

    // 选择视频文件并开始转换
    private async void OnSelectVideosClick(object sender, RoutedEventArgs e)
    {
        // Runs on the UI thread and resumes there after the await, so buttons and status are reset
        // directly; cancelling the dialog changes nothing.
        OpenFileDialog openFileDialog = new OpenFileDialog
        {
            Multiselect = true,
        };
        openFileDialog.Filter = "视频文件|*.mkv;*.avi;*.mov;*.flv|所有文件|*.*";

        if (openFileDialog.ShowDialog() == true)
        {
            // 禁用选择按钮，启用取消按钮
            selectButton.IsEnabled = false;
            cancelAllButton.IsEnabled = true;
            statusText.Text = "转换中...";

            // 重置取消令牌
            globalCts = new CancellationTokenSource();

            // 处理选择的文件
            string[] selectedFiles = openFileDialog.FileNames;
            // selectButton stays disabled during the await, so a second batch cannot replace
            // globalCts mid-run. An exception other than cancellation escapes here and skips the
            // reset below.
            await ProcessVideosAsync(selectedFiles, globalCts.Token);

            // 恢复UI状态
            selectButton.IsEnabled = true;
            cancelAllButton.IsEnabled = false;
            // Reports cancellation whenever this batch's token was cancelled, by the button or by
            // closing, even if every task had already finished.
            statusText.Text = globalCts.IsCancellationRequested ? "转换已取消" : "所有转换完成!";
        }
    }

    // 取消所有转换
    private void OnCancelAllClick(object sender, RoutedEventArgs e)
    {
        // Only signals the token; no process is killed here, so how quickly work stops depends on
        // how each task honours the token.
        globalCts?.Cancel();
        cancelAllButton.IsEnabled = false;
        statusText.Text = "正在取消...";
    }

    // 批量处理视频文件
    private async Task ProcessVideosAsync(IEnumerable<string> videoFiles, CancellationToken cancellationToken)
    {
        // 存储异步任务
        var conversionTasks = new List<Task>();
        // Every change to and read of tasksToMonitor happens on the UI thread, so an early
        // progress update averages only over tasks added so far.
        var tasksToMonitor = new List<VideoConversionTask>();

        // The output sits beside the input with an .mp4 extension; an input that is already
        // .mp4 gets a separate output name so it is never written over.
        foreach (string inputFile in videoFiles)
        {
            // 计算输出文件路径：同一文件夹，后缀为mp4
            string outputFile = Path.ChangeExtension(inputFile, ".mp4");
            // For example, clip.mkv becomes clip.mp4. clip.MP4 maps to clip.mp4, which equals its
            // input ignoring case, so it becomes clip_converted.mp4 in the same folder.
            if (string.Equals(outputFile, inputFile, StringComparison.OrdinalIgnoreCase))
                outputFile = Path.Combine(Path.GetDirectoryName(inputFile) ?? string.Empty, Path.GetFileNameWithoutExtension(inputFile) + "_converted.mp4");

            // 创建转换任务
            var conversionTask = new VideoConversionTask(inputFile, outputFile);

            // 为每个任务创建UI列表项
            var listItem = new ListBoxItem { Content = conversionTask.GetDisplayInfo(), Tag = conversionTask };

            // 在UI线程添加列表项和任务
            Dispatcher.Invoke(() =>
            {
                taskListBox.Items.Add(listItem);
                tasksToMonitor.Add(conversionTask); // 添加到监控列表
            });

            // 启动异步转换
            Task task = conversionTask.StartConversionAsync(
                progress => {
                    // Progress can arrive off the UI thread, so the row text and overall bar are
                    // updated through the dispatcher.
                    Dispatcher.Invoke(() =>
                    {
                        listItem.Content = conversionTask.GetDisplayInfo();
                        UpdateOverallProgress(tasksToMonitor);
                    });
                },
                cancellationToken,
                // 进程注册回调
                process => SafeAddProcess(process),
                // 进程清理回调
                process => SafeRemoveProcess(process)
            );
            conversionTasks.Add(task);
        }

        // 等待所有任务完成
        try
        {
            // A batch ending only in cancellations surfaces an OperationCanceledException, which
            // is swallowed so the caller goes on to reset the UI.
            await Task.WhenAll(conversionTasks);
        }
        catch (OperationCanceledException)
        {
            // 任务被取消，这是正常情况
        }
    }

    // 更新总体进度
    private void UpdateOverallProgress(List<VideoConversionTask> tasks)
    {
        if (tasks.Count == 0) return;

        // Average of the per-task Progress values: with tasks at 40 and 80, the bar shows 60.
        double totalProgress = tasks.Sum(t => t.Progress) / tasks.Count;
        overallProgressBar.Value = totalProgress;
    }
}

}
