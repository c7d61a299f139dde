/*
 * Handlers and helpers for the main window. A clock-tamper check compares local time with
 * server_time and with the last-run ticks stored through SysGuardBLL, and on a mismatch it stops
 * the timer and the website process and shuts the application down. Button handlers open child
 * windows, start the website process, clear the Logs folder in the background, or open the user
 * manage page in the browser. GenSmallPic, guarded by _isGettingThumbnail against overlapping
 * runs, builds thumbnails and OCR text for files lacking them; when none are pending it runs image
 * tagging and film info lookups instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Windows.Storage.Streams;
using ObsaRix.Service;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 判断软件时间有无作弊
        /// <summary>
        /// Makes two checks. The first locks only when the server clock is ahead of local time by
        /// more than 86400 seconds, so a server time two days ahead (172800) locks while any local
        /// clock ahead of the server passes. The second locks when the current ticks are below the
        /// stored LastRunTicks. Only when both pass are the current ticks saved. A lock returns
        /// first, so the stored value is not overwritten.
        /// </summary>
        private void CheckTimeAndRecord()
        {
            try
            {
                var sysGuardBll = new SysGuardBLL(new DataHelper20251029(DbPath));
                long currTicks = DateTime.Now.Ticks;
                if (!string.IsNullOrEmpty(server_time))
                {
                    DateTime serverTime = DateTime.Parse(server_time);
                    TimeSpan diff = serverTime - DateTime.Now;
                    if (diff.TotalSeconds > 24 * 3600)
                    {
                        TriggerCheatLock("检测到系统时间与服务器时间偏差过大，请修正系统时间。");
                        return;
                    }
                }
                var lastTickModel = sysGuardBll.GetModel("LastRunTicks");
                // A missing or unparsable stored value skips the rollback check and is then
                // replaced by the current ticks.
                if (lastTickModel != null && !string.IsNullOrEmpty(lastTickModel.sg_value) && long.TryParse(lastTickModel.sg_value, out long lastTicks))
                {
                    if (currTicks < lastTicks)
                    {
                        TriggerCheatLock("检测到系统时间被恶意回拨，软件已锁定。");
                        return;
                    }
                }
                sysGuardBll.SaveOrUpdate("LastRunTicks", currTicks.ToString());
            }
            catch (Exception ex)
            {
                // An unparsable server_time makes DateTime.Parse throw, landing here, so neither
                // lock nor save happens on that call.
                LogUtils.LogInfo("防作弊心跳异常: " + ex.Message, LogType.LogErr);
            }
        }
        /// <summary>
        /// Stops the timer on the calling thread, then uses Dispatcher.Invoke for the UI work so
        /// this can be called from a background thread.
        /// </summary>
        private void TriggerCheatLock(string message)
        {
            _timer?.Stop();
            this.Dispatcher.Invoke(() =>
            {
                LogUtils.LogInfo($"警告：{message}", LogType.LogErr);
                mWebsiteProcessManager?.StopWebsite();
                // Set before Shutdown so the flag is already true while the window closes.
                _isForceExit = true;
                System.Windows.MessageBox.Show(message, "警告", MessageBoxButton.OK, MessageBoxImage.Error);
                System.Windows.Application.Current.Shutdown();
            });
        }
        #endregion
        /// <summary>
        /// Opens a non-modal window and returns at once; nothing here is awaited.
        /// </summary>
        private async void Btn_FullAmountAddFile_Click(object sender, RoutedEventArgs e)
        {
            UpdateFileInfoWindow uploadWindow = new UpdateFileInfoWindow();
            uploadWindow.Show();
        }

        public void Btn_ResetCount_Click(object sender, EventArgs e)
        {
            ResetManagerCountWindow resetManagerCountWindow = new ResetManagerCountWindow();
            resetManagerCountWindow.Show();
        }
        public void BtnOpenWebsite_Click(object sender, EventArgs e)
        {
            // The first callback passes false to SetWebSiteControlBtn and shows the progress
            // message on Btn_StartWebSite; the second passes true.
            mWebsiteProcessManager.StartWebsite(uploadGui: true, fromFunc: nameof(BtnOpenWebsite_Click), setControlContent: message =>
            {
                SetWebSiteControlBtn(false);
                Btn_StartWebSite.Content = message;
            }, setControlColorNormal: () =>
            {
                SetWebSiteControlBtn(true);
            });
        }

        public void Btn_ManagePermission_Click(object sender, EventArgs e)
        {
            // The deletion runs on the thread pool, so this message appears without waiting for it
            // to finish.
            DeleteLogFolderAsync();
            System.Windows.MessageBox.Show("缓存清理完成！", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        private void DeleteLogFolderAsync()
        {
            // 启动异步任务
            Task.Run(() =>
            {
                try
                {
                    string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    string logFolderPath = Path.Combine(currentDirectory, "Logs"); // 设置Logs文件夹的完整路径
                    if (Directory.Exists(logFolderPath))
                    {
                        // Recursive delete; any exception, such as a log file still open, is
                        // swallowed by the empty catch.
                        Directory.Delete(logFolderPath, true); // 删除Logs文件夹及其所有内容
                    }
                }
                catch (Exception)
                {
                }

            });
        }

        public void Btn_ManageUser_Click(object sender, EventArgs e)
        {
            // UseShellExecute hands the URL to the system's default browser.
            Process.Start(new ProcessStartInfo(mWebsiteProcessManager.WebsiteUrl + "/UserManage") { UseShellExecute = true });
        }
        #region SeparateWebsiteCreation
        /// <summary>
        /// Each call adds every handler again, so calling it twice runs each handler twice per
        /// event.
        /// </summary>
        void AddEventHandlers()
        {
            this.Initialized += new EventHandler(Window_Initialized);
            this.Loaded += new RoutedEventHandler(Window_Loaded);
            this.Unloaded += new RoutedEventHandler(Window_Unloaded);
            this.Activated += new EventHandler(Window_Activated);
            this.Deactivated += new EventHandler(Window_Deactivated);
            this.Closing += new System.ComponentModel.CancelEventHandler(Window_Closing);
            this.Closed += new EventHandler(Window_Closed);
            this.SizeChanged += new SizeChangedEventHandler(Window_SizeChanged);
            this.LocationChanged += new EventHandler(Window_LocationChanged);
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(Window_IsVisibleChanged);
        }
        #endregion
        #region MenuButtonPageChanges
        const double Margin = 20;
        const double FormWidth = 330;
        const double FormHeight = 738;

        /// <summary>
        /// (330 - 2 * 20) / 3 * 0.4 = 290 / 3 * 0.4, about 38.67.
        /// </summary>
        const double MenuIconHeight = (FormWidth - Margin * 2) / 3 * 0.4;
        const double MenuTitleHeight = 32;
        const double MenuProgreedHeight = 5;

        #endregion

        #region 缩略图
        public async Task GenSmallPic()
        {
            // Returns at once if a previous run is still going.
            if (_isGettingThumbnail) // 已经在生成
            {
                return;
            }
            try
            {
                _isGettingThumbnail = true; // 开始生成

                List<FileModel> noThumbnailFiles = mFileBLL.GetNoThumbnailFiles();
                if (noThumbnailFiles.Count > 0)
                {
                    foreach (FileModel item in noThumbnailFiles)
                    {
                        try
                        {
                            #region 获取缩略图
                            // f_route and f_files_rel_name are appended after wwwroot/uploads, and
                            // forward slashes become backslashes before joining with WebSitePath.
                            string filemkvRelName = $"wwwroot/uploads" + item.f_route + item.f_files_rel_name;
                            string filemkvPath = Path.Combine(WebSitePath, filemkvRelName.Replace("/", "\\"));
                            string smallfileRelName = "wwwroot/uploads/SmallPic/";
                            var fileeName = Path.GetFileNameWithoutExtension(filemkvPath);
                            // The seconds-precision timestamp passed to Pwd makes the name differ
                            // from one run to the next for the same file.
                            var omgRalName = new JiaMi().Pwd(fileeName + DateTime.Now.ToString("yyyyMMddHHmmss")) + "_small" + ".jpg";
                            smallfileRelName += omgRalName;
                            string smallFilePath = Path.Combine(WebSitePath, smallfileRelName.Replace("/", "\\"));
                            (string newSmallThubName, string VideoWatermarkRel) = await FileUtil.GetFileImgAsync(WebSitePath, item, filemkvPath, smallFilePath);

                            // Stays empty for non-images, when no OCR engine can be created, or
                            // when OCR fails; the thumbnail is saved either way.
                            string OcrText = "";
                            try
                            {
                                string ext = System.IO.Path.GetExtension(filemkvPath).ToLower();
                                // 判断是否为图片
                                if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp")
                                {
                                    // 初始化系统 OCR 引擎 (优先使用用户系统配置的语言，比如中文简体或繁体)
                                    var ocrEngine = Windows.Media.Ocr.OcrEngine.TryCreateFromUserProfileLanguages();
                                    if (ocrEngine != null)
                                    {
                                        // The image is loaded with System.Drawing, re-encoded as
                                        // BMP in memory and copied into a WinRT stream so
                                        // BitmapDecoder can read it.
                                        using var bmp = new System.Drawing.Bitmap(filemkvPath);
                                        using var ms = new MemoryStream();
                                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                                        var data = ms.ToArray();
                                        var randomStream = new InMemoryRandomAccessStream();
                                        using (var writer = new Windows.Storage.Streams.DataWriter(randomStream.GetOutputStreamAt(0)))
                                        {
                                            writer.WriteBytes(data);
                                            await writer.StoreAsync();
                                        }
                                        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(randomStream);
                                        var softwareBitmap = await decoder.GetSoftwareBitmapAsync();
                                        var ocrResult = await ocrEngine.RecognizeAsync(softwareBitmap);
                                        if (ocrResult != null && !string.IsNullOrEmpty(ocrResult.Text))
                                        {
                                            // Removes spaces, tabs and ideographic spaces that
                                            // follow or precede a character outside 0x00–0xFF. For
                                            // example, "中 文 abc" becomes "中文abc", while "ab cd" is
                                            // unchanged.
                                            var cleanText = System.Text.RegularExpressions.Regex.Replace(ocrResult.Text, @"(?<=[^\x00-\xff])[ \t\u3000]+|[ \t\u3000]+(?=[^\x00-\xff])", "");
                                            OcrText = cleanText;
                                        }
                                    }
                                }
                            }
                            catch (Exception ocrEx)
                            {
                                // OCR errors go only to the console and do not stop the thumbnail
                                // from being saved.
                                Console.WriteLine("[OCR 异常] 提取文件 " + item.f_files_name + " 时报错：" + ocrEx.Message);
                            }

                            #endregion
                            // Stores the new thumbnail name and the OCR text for this file id.
                            mFileBLL.RenameSmallPic(Convert.ToInt32(item.f_id), newSmallThubName, OcrText);
                        }
                        catch (Exception ex)
                        {
                            // Any other failure for a file records the generic image icon with
                            // empty text, and the SQL result is logged.
                            int updateResult = mFileBLL.RenameSmallPic(Convert.ToInt32(item.f_id), "/images/file_extension_img/img.png", "");
                            LogUtils.LogInfo("生成文件 " + item.f_files_name + " 缩略图时异常,执行SQL结果 :" + updateResult.ToString() + ": " + ex.Message, LogType.LogErr);
                        }
                    }
                    // Written even when some files fell back to the generic icon.
                    LogUtils.LogInfo("缩略图已全部生成" + DateTime.Now.ToString(), LogType.Debug);
                }
                else
                {
                    // Tagging and film lookups run only on a pass that finds no pending
                    // thumbnails.
                    await mImageRecognitionService.SetWaitSetTagsPicAsync(); //设置图片标签
                    await mFilmService.GetFilmInfoAsync();
                }
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("生成文件  缩略图时异常, : " + ex.Message, LogType.LogErr);
            }
            finally
            {
                // Runs even after an exception, so both the stored wait flag and the local guard
                // are cleared for the next run.
                mSystemInfoBLL.SetWaitGetThumbnail(false);
                _isGettingThumbnail = false;
            }
        }
        #endregion

       

        private async void OpenNASFileFolderAsync()
        {
            try
            {
                // Shell execute opens the uploads folder in the system file browser; a failure is
                // logged in full and shown to the user.
                Process.Start(new ProcessStartInfo
                {
                    FileName = WebsiteUploadsPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("打开NAS文件夹失败，原因：" + ex.ToString(), LogType.LogErr);
                System.Windows.MessageBox.Show($"打开文件夹时出错: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
