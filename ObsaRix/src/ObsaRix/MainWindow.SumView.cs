/*
 * Builds the main window's summary panel, a fixed grid of clickable icons with captions and status
 * bars, and also unpacks a bundled update archive and routes spoken keywords to scripts.
 * CreateSumView places each widget by matching a (row, column) pair inside a nested loop. It keeps
 * a few controls in window fields (_labConvertVideoStatus, _progressBarConvertVideo,
 * btn_speech_recognition, lab_voice_lisener) so other MainWindow code can update them after the
 * grid is built. Click handlers hand their work to services and BLL objects the window already
 * holds. CheckAndExtractUpdateZipAsync does its extraction on a worker thread and sends progress
 * back through the Dispatcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ObsaRix.Service;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a new, unattached grid: l, t, r and b become its margin, and w and h its fixed
        /// size. Each call creates fresh controls and reassigns the shared fields, so afterwards
        /// those fields refer to the controls of the most recently built grid.
        /// </summary>
        private Grid CreateSumView(double l, double t, double r, double b, double w, double h)
        {
            Grid sw = new Grid
            {
                Width = w,
                Height = h,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(l, t, r, b),
            };
            // All six rows are Auto height, and rows 2 and 5 receive no children, so they collapse
            // to zero height. The visible layout is icons in row 0, labels with progress bars in
            // row 1, icons in row 3 and captions in row 4.
            for (int i = 0; i < 6; i++)
            {
                RowDefinition firstRowDef = new RowDefinition();
                firstRowDef.Height = GridLength.Auto;
                sw.RowDefinitions.Add(firstRowDef);
            }
            // The three star columns split w equally, so each column is w/3 wide. That is why the
            // progress bars below use w / 3 * 0.4, which is 40% of one column; for example, w =
            // 600 gives bars 80 wide.
            for (int i = 0; i < 3; i++)
            {
                ColumnDefinition secondColDef = new ColumnDefinition();
                secondColDef.Width = new GridLength(1, GridUnitType.Star);
                sw.ColumnDefinitions.Add(secondColDef);
            }
            // Here x is the row index and y the column index. The loop visits all 18 cells, but
            // only the pairs matched by the if blocks get content. Any other pair, such as (2, 1),
            // is passed over.
            for (int x = 0; x < 6; x++)
            {
                for (int y = 0; y < 3; y++)
                {
                    // === 视频转换面板 ===
                    if (x == 0 && y == 0)
                    {
                        // This pack URI loads the PNG compiled as a resource into the ObsaRix
                        // assembly, not a file on disk.
                        string videoIconUri = $"pack://application:,,,/ObsaRix;component/Resource/icon_video.png";
                        Image value = new Image
                        {
                            Height = MenuIconHeight,
                            Width = MenuIconHeight,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Source = new BitmapImage(new Uri(videoIconUri))
                        };
                        // The bulk conversion starts only after the user confirms with Yes;
                        // choosing No closes the dialog and nothing else happens.
                        value.MouseLeftButtonDown += (object sender, MouseButtonEventArgs e) =>
                        {
                            MessageBoxResult q = MessageBox.Show("是否要把全部视频转换成兼容性更好的MP4格式？\r\n注意：转换不会删除你的旧文件，但会耗费大量CPU和生成新文件，建议晚上睡觉前转换！", "更新提示", MessageBoxButton.YesNo);
                            if (q == MessageBoxResult.Yes)
                            {
                                // ConverAllToMP4 returns a count. Only a positive result starts
                                // the transcoding service, with UpdateConvertUI passed as its
                                // argument. A zero or negative count shows the "nothing to
                                // convert" message instead.
                                if (mFileBLL.ConverAllToMP4() > 0)
                                {
                                    mVideoTranscodingService.GetWaitConvertVideoAsync(UpdateConvertUI);
                                    MessageBox.Show("视频转换中...");
                                }
                                else
                                {
                                    MessageBox.Show("没有视频需要转换");
                                }
                            }
                        };
                        Grid.SetRow(value, x);
                        Grid.SetColumn(value, y);
                        sw.Children.Add(value);
                    }

                    if (x == 0 && y == 1)
                    {
                        string spiderIconUri = $"pack://application:,,,/ObsaRix;component/Resource/icon_spider.png";
                        Image value = new Image
                        {
                            Height = MenuIconHeight,
                            Width = MenuIconHeight,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Source = new BitmapImage(new Uri(spiderIconUri))
                        };
                        value.MouseLeftButtonDown += (object sender, MouseButtonEventArgs e) =>
                        {
                            try
                            {
                                // Opens the site's /Tracker page in the default browser.
                                // UseShellExecute = true is needed on modern .NET for
                                // Process.Start to hand a URL to the shell instead of treating it
                                // as an executable.
                                Process.Start(new ProcessStartInfo(mWebsiteProcessManager.WebsiteUrl + "/Tracker") { UseShellExecute = true });
                            }
                            catch (System.Exception ex)
                            {
                                // A failed launch, such as no registered browser or a malformed
                                // WebsiteUrl, is logged with the full exception. The user sees
                                // only the message text.
                                LogUtils.LogInfo("打开浏览器失败，原因：" + ex.ToString(), LogType.LogErr);
                                MessageBox.Show("打开浏览器时出错: " + ex.Message);
                            }
                        };
                        Grid.SetRow(value, x);
                        Grid.SetColumn(value, y);
                        sw.Children.Add(value);
                    }

                    if (x == 0 && y == 2)
                    {
                        string rocketIconUri = $"pack://application:,,,/ObsaRix;component/Resource/icon_rocket.png";
                        Image value = new Image
                        {
                            Height = MenuIconHeight,
                            Width = MenuIconHeight,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Source = new BitmapImage(new Uri(rocketIconUri))
                        };
                        value.MouseLeftButtonDown += (object sender, MouseButtonEventArgs e) =>
                        {
                            // Each click opens a new, modeless window with no owner, so several
                            // can be open at the same time.
                            SetAutoToDatabaseWindow mBrowserWindow = new SetAutoToDatabaseWindow();
                            // After a watch folder is added or removed, the file watcher's folder
                            // list is reloaded so the change takes effect. The string passed to
                            // the callback is ignored.
                            mBrowserWindow.AddOrDeleteWatchFolderCallback = (string mes) =>
                            {
                                mFileWatcherService.LoadWatchFolderList();
                            };
                            mBrowserWindow.Show();
                        };
                        Grid.SetRow(value, x);
                        Grid.SetColumn(value, y);
                        sw.Children.Add(value);
                    }

                    // === 视频转换进度块 ===
                    if (x == 1 && y == 0)
                    {
                        // Kept in a field so conversion progress can change this label's text
                        // after the grid is built.
                        _labConvertVideoStatus = new Label
                        {
                            Height = MenuTitleHeight,
                            VerticalAlignment = VerticalAlignment.Top,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            FontSize = 12,
                            Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                            Content = "视频转换",
                        };
                        Grid.SetRow(_labConvertVideoStatus, x);
                        Grid.SetColumn(_labConvertVideoStatus, y);
                        sw.Children.Add(_labConvertVideoStatus);

                        // Shares row 1 with the label above. Both are top-aligned, so the 22-unit
                        // top margin is what pushes the bar below the caption text. It is also
                        // stored in a field for progress updates.
                        _progressBarConvertVideo = new ProgressBar
                        {
                            Width = w / 3 * 0.4,
                            Height = MenuProgreedHeight,
                            VerticalAlignment = VerticalAlignment.Top,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            BorderThickness = new Thickness(0),
                            Margin = new Thickness(0, 22, 0, 0),
                            Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ColorManager.ColorF2),
                            Value = 0
                        };
                        Grid.SetRow(_progressBarConvertVideo, x);
                        Grid.SetColumn(_progressBarConvertVideo, y);
                        sw.Children.Add(_progressBarConvertVideo);
                    }

                    if (x == 1 && y == 1)
                    {
                        // Local label: unlike the conversion column, this caption and its bar are
                        // reachable only through the grid's children.
                        Label lab_conver_voice = new Label
                        {
                            Height = MenuTitleHeight,
                            VerticalAlignment = VerticalAlignment.Top,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            FontSize = 12,
                            Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                            Content = "素材追踪",
                        };
                        Grid.SetRow(lab_conver_voice, x);
                        Grid.SetColumn(lab_conver_voice, y);
                        sw.Children.Add(lab_conver_voice);

                        // Uses ColorCCC as its foreground, while the conversion bar uses
                        // ColorBasic. It starts at 0 and is not stored in any field.
                        ProgressBar progressBar = new ProgressBar
                        {
                            Width = w / 3 * 0.4,
                            Height = MenuProgreedHeight,
                            VerticalAlignment = VerticalAlignment.Top,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            BorderThickness = new Thickness(0),
                            Margin = new Thickness(0, 22, 0, 0),
                            Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ColorManager.ColorCCC),
                            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ColorManager.ColorF2),
                            Value = 0
                        };
                        Grid.SetRow(progressBar, x);
                        Grid.SetColumn(progressBar, y);
                        sw.Children.Add(progressBar);
                    }

                    if (x == 1 && y == 2)
                    {
                        Label lab_auto_input = new Label
                        {
                            Height = MenuTitleHeight,
                            VerticalAlignment = VerticalAlignment.Top,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            FontSize = 12,
                            Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                            Content = "自动入库",
                        };
                        Grid.SetRow(lab_auto_input, x);
                        Grid.SetColumn(lab_auto_input, y);
                        sw.Children.Add(lab_auto_input);

                        // Same layout as the other row-1 bars: 40% of one column wide, with a
                        // 22-unit top offset under its label.
                        ProgressBar progressBar = new ProgressBar
                        {
                            Width = w / 3 * 0.4,
                            Height = MenuProgreedHeight,
                            VerticalAlignment = VerticalAlignment.Top,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            BorderThickness = new Thickness(0),
                            Margin = new Thickness(0, 22, 0, 0),
                            Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ColorManager.ColorCCC),
                            Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ColorManager.ColorF2),
                            Value = 0
                        };
                        Grid.SetRow(progressBar, x);
                        Grid.SetColumn(progressBar, y);
                        sw.Children.Add(progressBar);
                    }

                    // === 开关语音 ===
                    // X=3, Y=0: 开语音助手
                    if (x == 3 && y == 0)
                    {
                        string voiceIconUri = $"pack://application:,,,/ObsaRix;component/Resource/icon_voice.png";
                        // Stored in btn_speech_recognition so the voice toggle code can reach this
                        // icon later.
                        btn_speech_recognition = new Image
                        {
                            Height = MenuIconHeight,
                            Width = MenuIconHeight,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Source = new BitmapImage(new Uri(voiceIconUri))
                        };
                        // The Image was just created, so there is no earlier subscription. The
                        // removal does nothing and the following line leaves exactly one handler
                        // attached.
                        btn_speech_recognition.MouseLeftButtonDown -= Iv_video_VoiceToggle_Click;
                        btn_speech_recognition.MouseLeftButtonDown += Iv_video_VoiceToggle_Click;
                        Grid.SetRow(btn_speech_recognition, x);
                        Grid.SetColumn(btn_speech_recognition, y);
                        sw.Children.Add(btn_speech_recognition);
                    }
                    
                    // X=3, Y=1: 视频文件夹管理
                    if (x == 3 && y == 1)
                    {
                        string folderIconUri = $"pack://application:,,,/ObsaRix;component/Resource/icon_folder.png";
                        Image value = new Image
                        {
                            Height = MenuIconHeight,
                            Width = MenuIconHeight,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Source = new BitmapImage(new Uri(folderIconUri))
                        };
                        value.MouseLeftButtonDown += (object sender, MouseButtonEventArgs e) => { };
                        Grid.SetRow(value, x);
                        Grid.SetColumn(value, y);
                        // Passes the click's sender and event args straight on to
                        // BtnOpenWebSiteUploadsPath_ClickAsync.
                        value.MouseLeftButtonDown += (object sender, MouseButtonEventArgs e) =>
                        {
                            BtnOpenWebSiteUploadsPath_ClickAsync(sender, e);
                        };
                        sw.Children.Add(value);
                    }

                    if (x == 3 && y == 2)
                    {
                        string remoteIconUri = $"pack://application:,,,/ObsaRix;component/Resource/icon_remote_connection.png";
                        Image value = new Image
                        {
                            Height = MenuIconHeight,
                            Width = MenuIconHeight,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Source = new BitmapImage(new Uri(remoteIconUri))
                        };
                        value.MouseLeftButtonDown += (object sender, MouseButtonEventArgs e) =>
                        {
                            // Keeps a single AutoMacroWindow. Inside this lambda, w is the found
                            // window and shadows the method's width parameter.
                            var w = Application.Current.Windows.OfType<AutoMacroWindow>().FirstOrDefault();
                            if (w != null)
                            {
                                // A minimized window is restored first, because Activate alone
                                // does not un-minimize it.
                                if (w.WindowState == WindowState.Minimized)
                                {
                                    w.WindowState = WindowState.Normal;
                                }
                                w.Activate();
                                return;
                            }
                            else
                            {
                                // Owner must be set for CenterOwner to place the window over the
                                // main window. Being owned also ties its minimizing and closing to
                                // the main window.
                                AutoMacroWindow mBrowserWindow = new AutoMacroWindow();
                                mBrowserWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                                mBrowserWindow.Owner = this;
                                mBrowserWindow.Show();
                            }
                        };
                        Grid.SetRow(value, x);
                        Grid.SetColumn(value, y);
                        sw.Children.Add(value);
                    }


                    // === 语音状态 ===
                    if (x == 4 && y == 0)
                    {
                        // Kept in lab_voice_lisener so the voice toggle can change this caption;
                        // it starts with the "turn on" prompt.
                        lab_voice_lisener = new Label
                        {
                            Height = MenuTitleHeight,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            FontSize = 12,
                            Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                            Content = "开语音助手",
                        };
                        Grid.SetRow(lab_voice_lisener, x);
                        Grid.SetColumn(lab_voice_lisener, y);
                        sw.Children.Add(lab_voice_lisener);
                    }
                    if (x == 4 && y == 1)
                    {
                        // Fixed caption under the folder icon in row 3; nothing else refers to it.
                        Label label = new Label
                        {
                            Height = MenuTitleHeight,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            FontSize = 12,
                            Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                            Content = "NAS文件夹",
                        };
                        Grid.SetRow(label, x);
                        Grid.SetColumn(label, y);
                        sw.Children.Add(label);
                    }
                    if (x == 4 && y == 2)
                    {
                        // Fixed caption under the remote-connection icon in row 3.
                        Label label = new Label
                        {
                            Height = MenuTitleHeight,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            FontSize = 12,
                            Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                            Content = "脚本引擎",
                        };
                        Grid.SetRow(label, x);
                        Grid.SetColumn(label, y);
                        sw.Children.Add(label);
                    }
                }
            }
            return sw;
        }

        // 检查并解压更新包
        private async Task CheckAndExtractUpdateZipAsync()
        {
            // Looks for Resource/Update.zip under the application base directory, not the working
            // directory, and does nothing if it is absent. The success.txt marker is written only
            // after every step before it has finished.
            try
            {
                string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                string zipFilePath = Path.Combine(exeDir, "Resource", "Update.zip");
                string updateDirPath = Path.Combine(exeDir, "Update");
                string successFilePath = Path.Combine(updateDirPath, "success.txt");

                if (File.Exists(zipFilePath))
                {
                    LogUtils.LogInfo("发现 Resource 目录下的 Update.zip，开始解压...", LogType.UpdateInfo);

                    if (!Directory.Exists(updateDirPath))
                    {
                        Directory.CreateDirectory(updateDirPath);
                    }

                    // Dispatcher.Invoke lets these UI controls be reset whatever thread the method
                    // is running on.
                    Dispatcher.Invoke(() =>
                    {
                        pbUnzipProgress.Value = 0;
                        labProgressPersent.Content = "准备解压更新包...";
                    });

                    // Extraction runs on a thread-pool thread so the UI stays responsive. Each
                    // per-entry update goes through Dispatcher.Invoke, which makes the worker wait
                    // until the UI thread has applied it.
                    await Task.Run(() =>
                    {
                        using (ZipArchive archive = ZipFile.OpenRead(zipFilePath))
                        {
                            // The count includes directory entries, which advance progress just as
                            // files do. With zero entries the loop body never runs, so no division
                            // takes place.
                            int totalItems = archive.Entries.Count;
                            int extractedItems = 0;

                            foreach (ZipArchiveEntry entry in archive.Entries)
                            {
                                // GetFullPath resolves ".." segments. The following StartsWith
                                // check then lets an entry through only if its resolved path
                                // begins with the Update folder's path; any other entry is skipped
                                // without being extracted or counted.
                                string destinationPath = Path.GetFullPath(Path.Combine(updateDirPath, entry.FullName));

                                if (destinationPath.StartsWith(Path.GetFullPath(updateDirPath), StringComparison.OrdinalIgnoreCase))
                                {
                                    // An entry with an empty Name is a directory entry, whose
                                    // FullName ends in a slash, so it only creates a folder.
                                    if (string.IsNullOrEmpty(entry.Name))
                                    {
                                        Directory.CreateDirectory(destinationPath);
                                    }
                                    else
                                    {
                                        // ExtractToFile does not create missing folders, so the
                                        // parent directory is created first. The true argument
                                        // overwrites any existing file from an earlier extraction.
                                        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                                        entry.ExtractToFile(destinationPath, true);
                                    }

                                    extractedItems++;
                                    // The value is captured in a fresh local on each pass, so
                                    // every Invoke call shows its own figure. For example, 3 of 8
                                    // entries gives 37.5, displayed as "37.5%" by the F1 format.
                                    double progress = (double)extractedItems / totalItems * 100;

                                    Dispatcher.Invoke(() =>
                                    {
                                        pbUnzipProgress.Value = progress;
                                        labProgressPersent.Content = $"正在解压资源... {progress:F1}%";
                                    });
                                }
                            }
                        }

                        // This runs after the using block has disposed the archive; on Windows, an
                        // open handle would block the delete.
                        File.Delete(zipFilePath);

                        // The marker is written only after extraction and deletion succeed. An
                        // exception earlier leaves no success.txt and, if it happened before the
                        // delete, leaves the zip in place, so a later call tries again.
                        File.WriteAllText(successFilePath, "success");
                    });

                    LogUtils.LogInfo("Update.zip 解压完成，已生成 success.txt 并清理了原压缩包。", LogType.UpdateInfo);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the worker come back through the await and are caught here. The
                // full exception is logged and the label shows a failure text, while the progress
                // bar keeps its last value.
                LogUtils.LogInfo("解压 Update.zip 过程中发生异常：" + ex.ToString(), LogType.LogErr);
                Dispatcher.Invoke(() =>
                {
                    labProgressPersent.Content = "解压失败，请联系客服处理！";
                });
            }
        }

        // --- 语音指令触发脚本 ---
        private async Task TriggerScriptByVoiceAsync(string keyword)
        {
            // Null, blank and one-character keywords are ignored without calling the scripts BLL.
            if (string.IsNullOrWhiteSpace(keyword) || keyword.Length < 2) return;

            try
            {
                // SetWaitRunByVoiceKw returns a count. Only 0, meaning no script matched, produces
                // a message, and only when ShowVoiceNoiceWindow is true; any other value passes
                // silently.
                int result = mScriptsBLL.SetWaitRunByVoiceKw(keyword);

                if (result == 0)
                {
                    if (ShowVoiceNoiceWindow == true)
                        AppendLogMessage($"无关联脚本（{keyword}）", false);
                }
            }
            catch (Exception ex)
            {
                // Only ex.Message is logged here, not the stack trace. The log window gets the
                // keyword and message with true as the second argument, where the no-match case
                // passes false.
                LogUtils.LogInfo($"语音指令 '{keyword}' 执行失败: {ex.Message}", LogType.LogErr);
                if (ShowVoiceNoiceWindow == true)
                    AppendLogMessage($"（{keyword}）{ex.Message}", true);
            }
        }
    }
}
