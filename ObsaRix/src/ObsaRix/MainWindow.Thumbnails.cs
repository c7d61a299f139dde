/*
 * Handles files that have no thumbnail yet, in batches of up to 20, plus a few window actions. For
 * each file it builds the source path and a new small-image path, generates the thumbnail, and
 * runs Windows OCR on still images. It then saves the thumbnail value and the recognized text
 * through mFileBLL.RenameSmallPic, and fetches film info for videos. Image tag recognition runs
 * only once no thumbnail work remains, and a lock-guarded flag stops two runs in this process from
 * overlapping. The remote-device methods run on the UI thread; each takes a snapshot of the
 * account id, token and login version and checks it again after every await, so a login change
 * ends the call as a cancellation or a failure.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ObsaRix.BLL;
using ObsaRix.Config;
using ObsaRix.Service;
using ObsaRix.Utils;
using ObsaRix.View;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using System.Windows.Forms;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using Path = System.IO.Path;
using MonoTorrent;
using System.Windows.Media.Animation;
using ObsaRix.Setting;
using System.Management;
using System.Windows.Documents;
using MonoTorrent.Client;
using LiveCharts.Wpf;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Charts;
using LiveCharts.Wpf.Charts.Base;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.Media.Ocr;
using Microsoft.VisualBasic;

namespace ObsaRix
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// 自动处理缩略图的逻辑
        /// 引入并发锁
        /// 新增 OCR 图像识别提取功能
        /// </summary>
        private async Task Get_Files_thumbnailAsync()
        {
            // 同一进程加锁防止并发访问冲突
            lock (_thumbnailLock)
            {
                // This return comes before the try block, so the finally below does not clear the
                // flag that belongs to the run already in progress.
                if (_isGettingThumbnail) return;
                _isGettingThumbnail = true;
            }

            // This stays false unless SetWaitSetTagsPicAsync reports work, so a batch that only
            // makes thumbnails never resets the stored wait flag.
            bool processedAnyRecord = false;

            try
            {
                // 每次只获取20条需要处理的数据
                var fileList = mFileBLL.GetNoThumbnailFiles(20);

                if (fileList.Count > 0)
                {
                    // 使用当前用户配置的语言初始化 OCR 引擎
                    OcrEngine ocrEngine = OcrEngine.TryCreateFromUserProfileLanguages();

                    // Each file has its own try block, so one bad file is given a fallback image
                    // and the loop goes on to the next file.
                    foreach (var ent_file in fileList)
                    {
                        try
                        {
                            // f_route and f_files_rel_name are joined with no separator added, so
                            // a route of "/photos/" and a name of "a.png" give
                            // "wwwroot/uploads/photos/a.png".
                            string strFileName = "wwwroot/uploads" + ent_file.f_route + ent_file.f_files_rel_name;
                            string strFilePath = System.IO.Path.Combine(WebSitePath, strFileName.Replace("/", "\\"));
                            string strFileNameSmallUrl = "wwwroot/uploads/SmallPic/";
                            string strFileNameSmallImageName = System.IO.Path.GetFileNameWithoutExtension(strFilePath);
                            // The name passed to Pwd is the base name plus a timestamp to the
                            // second, so the same file processed at a different second gives a
                            // different input; "_small.jpg" is always appended.
                            strFileNameSmallUrl = strFileNameSmallUrl + new JiaMi().Pwd(strFileNameSmallImageName + DateTime.Now.ToString("yyyyMMddHHmmss")) + "_small.jpg";
                            string strPicPath = System.IO.Path.Combine(WebSitePath, strFileNameSmallUrl.Replace("/", "\\"));

                            // 生成视频和图片缩略图
                            var (inputExtension, inputEx) = await FileUtil.GetFileImgAsync(WebSitePath, ent_file, strFilePath, strPicPath);

                            // An error message or an empty extension both count as failure, and
                            // the stored value then falls back to ImgUtils.GetImg for the file's
                            // extension.
                            if (!string.IsNullOrEmpty(inputEx) || string.IsNullOrEmpty(inputExtension))
                            {
                                inputExtension = ImgUtils.GetImg(ent_file.f_file_extensions, "");
                                LogUtils.LogInfo($"生成文件 {ent_file.f_files_name} 缩略图失败：{inputEx}", LogType.LogErr);
                            }

                            // OCR 文字提取逻辑
                            string strOcrText = "";
                            // TryCreateFromUserProfileLanguages returns null when none of the
                            // user's languages can be recognized; OCR is then skipped and empty
                            // text is stored.
                            if (ocrEngine != null)
                            {
                                try
                                {
                                    string fullPath = strFilePath;
                                    // The extension of the source file is checked, not that of the
                                    // thumbnail, and it is lowercased so ".JPG" also matches.
                                    string ext = Path.GetExtension(fullPath).ToLower();

                                    // 仅对静态图片格式执行 OCR，排除视频和动图
                                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp")
                                    {
                                        // The image is re-encoded as BMP in memory so that the
                                        // WinRT BitmapDecoder can read it from a WinRT stream; the
                                        // using blocks release the source file before the database
                                        // update.
                                        using (var originalBitmap = new System.Drawing.Bitmap(fullPath))
                                        using (var memoryStream = new MemoryStream())
                                        {
                                            // 将 System.Drawing.Bitmap 序列化到内存流中
                                            originalBitmap.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Bmp);
                                            byte[] imageBytes = memoryStream.ToArray();

                                            using (var stream = new InMemoryRandomAccessStream())
                                            {
                                                // StoreAsync commits the written bytes to the
                                                // stream, and the writer is disposed, before the
                                                // decoder reads the stream.
                                                using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
                                                {
                                                    // 将内存中读取的 byte 数组写入 WinRT 记忆流
                                                    writer.WriteBytes(imageBytes);
                                                    await writer.StoreAsync();
                                                }

                                                // 解码为 WinRT SoftwareBitmap 图像对象
                                                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                                                using var softwareBitmap = await decoder.GetSoftwareBitmapAsync();

                                                // 执行文字识别
                                                var ocrResult = await ocrEngine.RecognizeAsync(softwareBitmap);
                                                if (ocrResult != null && !string.IsNullOrEmpty(ocrResult.Text))
                                                {
                                                    // 不管是中文还是英文，利用正则表达式精确去除汉字前后连带的可见空格、制表符与全角空格，保留行尾换行符格式
                                                    string rawText = System.Text.RegularExpressions.Regex.Replace(ocrResult.Text, @"(?<=[^\x00-\xff])[ \t\u3000]+|[ \t\u3000]+(?=[^\x00-\xff])", "");
                                                    strOcrText = rawText;
                                                }
                                            }

                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An OCR error is only written to the console; the thumbnail
                                    // result is still saved with empty text.
                                    Console.WriteLine($"[OCR 异常] 提取文件 {ent_file.f_files_name} 时报错：{ex.Message}");
                                }
                            }

                            // 5. 更新获取缩略图后的数据库
                            if (mFileBLL.RenameSmallPic(Convert.ToInt32(ent_file.f_id), inputExtension, strOcrText) > 0)
                            {
                                // 视频缩略图生成成功后获取影片信息
                                if (ent_file.f_type == "视频" && string.IsNullOrEmpty(inputEx) && 
                                    !string.IsNullOrEmpty(inputExtension) && File.Exists(strPicPath))
                                {
                                    // Film info is fetched only when the update changed at least
                                    // one row, the file is a video, its thumbnail was made without
                                    // error, and the thumbnail file exists on disk.
                                    await mFilmService.GetFilmInfoAsync(ent_file.f_id);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception in this file's processing still gives the record the
                            // extension's default image and empty OCR text, and the row count from
                            // that update is logged.
                            string smallPirUrl = ImgUtils.GetImg(ent_file.f_file_extensions, "");
                            int result = mFileBLL.RenameSmallPic(Convert.ToInt32(ent_file.f_id), smallPirUrl, "");
                            LogUtils.LogInfo($"生成文件 {ent_file.f_files_name} 缩略图时异常,执行SQL结果 :{result.ToString()}: {ex.Message}", LogType.LogErr);
                        }
                    }

                    LogUtils.LogInfo($"本批缩略图处理完成，共{fileList.Count}个文件，时间：{DateTime.Now}", LogType.Debug);
                    // 判断数据库是否还有需要处理缩略图的文件
                    if (mFileBLL.GetNoThumbnailFiles(1).Count == 0)
                    {
                        // A one-row query after the batch checks whether the thumbnail queue is
                        // empty; tag recognition starts only when it is.
                        processedAnyRecord = await mImageRecognitionService.SetWaitSetTagsPicAsync();
                    }
                }
                else
                {
                    // 没有需要处理缩略图的文件时处理待识别标签的图片
                    processedAnyRecord = await mImageRecognitionService.SetWaitSetTagsPicAsync();
                }
            }
            catch (Exception ex)
            {
                // An exception from the batch query or from tag recognition is logged here, and
                // the finally block still releases the flag.
                LogUtils.LogInfo($"生成文件  缩略图时异常, : {ex.Message}", LogType.LogErr);
            }
            finally
            {
                // Only a run where tag recognition reported work clears the stored wait flag; an
                // exception thrown before that leaves the flag unchanged.
                if (processedAnyRecord)
                {
                    // 处理了数据时重置等待获取缩略图标记
                    mSystemInfoBLL.SetWaitGetThumbnail(false);
                }

                // 统一释放内存中的并发标记位
                lock (_thumbnailLock)
                {
                    // The flag is cleared under the same lock, even after an exception, so the
                    // next call can start.
                    _isGettingThumbnail = false;
                }
            }
        }

        /// <summary>
        /// 打开 ObsaRix.WebSite 程序的视频、图片文件存储目录
        /// </summary>
        private async void BtnOpenWebSiteUploadsPath_ClickAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the folder path, which cannot be started as
                // a process.
                Process.Start(new ProcessStartInfo
                {
                    FileName = WebsiteUploadsPath,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                LogUtils.LogInfo("打开NAS文件夹失败，原因：" + ex.ToString(), LogType.LogErr);
                DarkMessageBox.Show($"打开文件夹时出错: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);

            }
        }

        /// <summary>
        /// Must run on the UI thread. The account id, version and token are read once, so every
        /// later check compares against the login that started this call.
        /// </summary>
        private async Task<JsonDetailResponse<RemoteDeviceCloudClient.RegistrationData>> RefreshRemoteDeviceCloudStateAsync(
            CancellationToken cancellationToken)
        {
            Dispatcher.VerifyAccess();
            int accountId = _mInt32RemoteDeviceOwnerUserId;
            int accountVersion = _mInt32RemoteDeviceLoginVersion;
            string accountToken = _mStringRemoteDeviceToken;
            cancellationToken.ThrowIfCancellationRequested();
            // If the login is already stale before any await, a token-error result is returned
            // instead of an exception.
            if (!IsRemoteDeviceAccountCurrent(accountId, accountToken, accountVersion))
            {
                return RemoteDeviceHostFailure(ApiStatusCode.Status_Token_Err, "云端登录尚未确认，请等待后重试。");
            }
            // Waits for any pending registration stop to finish first; a login change during that
            // wait is reported as cancellation, not as a failure result.
            await _mTaskRemoteDeviceRegistrationStopping;
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsRemoteDeviceAccountCurrent(accountId, accountToken, accountVersion))
            {
                throw new OperationCanceledException(cancellationToken);
            }
            try
            {
                // The stored system record must still hold the same token, compared ordinally,
                // before the cloud is queried.
                SystemInfoModel systemInfo = mSystemInfoBLL.GetTop1Model();
                if (systemInfo == null ||
                    !string.Equals(systemInfo.si_ui_token, accountToken, StringComparison.Ordinal))
                {
                    return RemoteDeviceHostFailure(ApiStatusCode.Status_Token_Err, "本机登录已变化，请重新验证账号。");
                }

                // The registration service is created lazily and reused; the reference comparison
                // after the await detects that it was replaced while the request ran.
                _mRemoteDeviceRegistrationService ??= new RemoteDeviceRegistrationService(accountId);
                var registrationService = _mRemoteDeviceRegistrationService;
                var response = await registrationService.RefreshCloudStateAsync(
                    accountToken,
                    cancellationToken);
                if (!IsRemoteDeviceAccountCurrent(accountId, accountToken, accountVersion) ||
                    !ReferenceEquals(
                        registrationService,
                        _mRemoteDeviceRegistrationService))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                //判断是否解绑云端平台成功，如果解绑成功停止启动系统内置的云平台DDNS监测器
                if (response.Status == ApiStatusCode.Status_Success
                    && response.obj is { Revoked: true, RemoteEnabled: false })
                {
                    // When the cloud reports the device revoked with remote access off, the local
                    // device id is cleared. The timer stops only if that write changed a row;
                    // otherwise an error result replaces the cloud response.
                    if (mSystemInfoBLL.SetRemoteDeviceId("") <= 0)
                    {
                        return RemoteDeviceHostFailure(
                            ApiStatusCode.Status_Err_Status,
                            "云端已解绑，本机访问状态清理尚未完成，请检查存储后重试。");
                    }
                    RemoteDevice_Timer?.Stop();
                }
                cancellationToken.ThrowIfCancellationRequested();
                return response;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unchanged so callers can tell it apart from a failed
                // refresh.
                throw;
            }
            catch (Exception)
            {
                // Any other exception becomes a generic error result, unless the login changed in
                // the meantime, in which case it is reported as cancellation.
                if (!IsRemoteDeviceAccountCurrent(accountId, accountToken, accountVersion))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
                return RemoteDeviceHostFailure(
                    ApiStatusCode.Status_Err,
                    "云端状态核对尚未完成，请检查登录、存储及网络后重试。");
            }
        }

        /// <summary>
        /// 安全读取身份结果并返回 UI 安全状态。调用方必须运行在 UI 线程。
        /// </summary>
        private async Task<Ipv6RemoteAccessWindow.DeviceState> ReadRemoteDeviceStateAsync(
            CancellationToken cancellationToken)
        {
            // Unlike the refresh method, a stale login here throws AccountNotReadyException, which
            // carries the last account HTTP status read with Volatile.Read.
            Dispatcher.VerifyAccess();
            var accountId = _mInt32RemoteDeviceOwnerUserId;
            var accountVersion = _mInt32RemoteDeviceLoginVersion;
            var accountToken = _mStringRemoteDeviceToken;
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsRemoteDeviceAccountCurrent(accountId, accountToken, accountVersion))
            {
                throw new Ipv6RemoteAccessWindow.AccountNotReadyException(
                    Volatile.Read(
                        ref _mInt32RemoteDeviceAccountHttpStatus));
            }
            RemoteDeviceIdentityStore.Identity identity;
            // The identity loads on the thread pool; the token only stops the load from starting,
            // so the login is checked again after it finishes.
            identity = await Task.Run(new RemoteDeviceIdentityStore(accountId).LoadIfPresent,
                cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsRemoteDeviceAccountCurrent(accountId, accountToken, accountVersion))
            {
                throw new OperationCanceledException(cancellationToken);
            }
            // The pending action is "Unbind" first, then "Rebind" when a rebind authorization
            // version is expected, then the pending report's Act. With no identity, the device id
            // and action are null and all three flags are false.
            return new Ipv6RemoteAccessWindow.DeviceState(
                identity?.DeviceId,
                identity?.RemoteEnabled == true,
                identity?.Revoked == true,
                identity?.UnbindPending == true
                    ? "Unbind"
                    : identity?.RebindExpectedAuthorizationVersion.HasValue == true
                        ? "Rebind"
                        : identity?.PendingReport?.Act);
        }
    }
}
