/*
 * Builds a membership renewal window in code, with a privilege list on one side and, on the other,
 * the user's current membership, two plan cards and a payment QR panel. Choosing a plan, pressing
 * refresh or the first Loaded event calls LoadWechatPayQRCodeAsync. That method posts a purchase
 * request, or reuses a cached order under five minutes old, checks the quote, draws the payment
 * URL as a QR image and starts a three-second timer. Each tick asks the transaction endpoint for
 * the order status; once it is paid, RefreshMembershipAsync fetches the server's end time, saves
 * it locally and redraws the membership text. A version counter, raised per load and on close, and
 * the stored login token let every async step drop results that belong to a newer request or a
 * closed window.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Shapes;
using System.Windows.Documents;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using ObsaRix.Utils;

namespace ObsaRix
{
    public partial class MembershipRenewalWindow : Window
    {
        /// <summary>
        /// One client shared by every window built through the parameterless constructor; it is
        /// created during the type's static initialization, before the first window exists.
        /// </summary>
        private static readonly HttpClient _mHttpClientShared = CreateHttpClient();
        private static readonly Brush _mBrushCanvas = MainWindowAppearance.Brush("#111315");
        private static readonly Brush _mBrushSurface = MainWindowAppearance.Brush("#1B1E22");
        private static readonly Brush _mBrushSurfaceSoft = MainWindowAppearance.Brush("#272C32");
        private static readonly Brush _mBrushText = MainWindowAppearance.Brush("#EDF0F3");
        private static readonly Brush _mBrushMuted = MainWindowAppearance.Brush("#A6AFBC");
        private static readonly Brush _mBrushLine = MainWindowAppearance.Brush("#353C45");
        private static readonly Brush _mBrushPrimary = MainWindowAppearance.Brush("#FFF000");
        /// <summary>
        /// Static initializers run in declaration order, so this field must stay below
        /// _mBrushPrimary and _mBrushSurface, because BlendPrimary reads both and would fail on a
        /// null brush.
        /// </summary>
        private static readonly Brush _mBrushSelected = BlendPrimary(0.10, _mBrushSurface);
        /// <summary>
        /// Allows only one order request at a time, so quick plan switches cannot post two
        /// purchases at once or write _mDictionaryPlanOrders together; a waiting caller rechecks
        /// its version once it gets in.
        /// </summary>
        private readonly SemaphoreSlim _mSemaphoreSlimOrderRequest = new(1, 1);
        /// <summary>
        /// The token the shown order was created with; polling sends this one, and IsCurrentPayment
        /// compares it with the token in storage to detect a login change.
        /// </summary>
        private string _mStringPaymentToken = "";
        private const string AnnualPlan = "Annual";
        private const string LifetimePlan = "Lifetime";
        /// <summary>
        /// The plan constants also serve as RadioButton Tag values, as keys of
        /// _mDictionaryPlanOrders and as the Plan field sent to the server.
        /// </summary>
        private string _mStringSelectedPlan = AnnualPlan;
        private readonly SystemInfoBLL _mSystemInfoBLL;
        private readonly UserInfoBLL _mUserInfoBLL;
        private readonly HttpClient _mHttpClient;
        /// <summary>
        /// Read once in CreateUserInfoPanel; when no user row exists it stays null and the greeting
        /// shows no name.
        /// </summary>
        private UserInfoModel? _mUserInfoModel;
        private TextBlock? _mTextBlockUserInfo;
        private TextBlock? _mTextBlockAnnualPrice;
        private TextBlock? _mTextBlockAnnualDiscount;
        private TextBlock? _mTextBlockLifetimePrice;
        private TextBlock? _mTextBlockLifetimeDescription;
        private TextBlock? _mTextBlockPaymentPrice;
        private TextBlock? _mTextBlockQrCodeStatus;
        private Image? _mImageQrCode;
        private Border? _mBorderAnnualPlan;
        private Border? _mBorderLifetimePlan;
        private RadioButton? _mRadioButtonAnnualPlan;
        private RadioButton? _mRadioButtonLifetimePlan;
        /// <summary>
        /// Replaced on every StartPolling; PollingTimer_Tick compares its sender with this
        /// reference so that a timer already stopped and replaced does nothing.
        /// </summary>
        private DispatcherTimer? _mDispatcherTimerPolling;
        /// <summary>
        /// Empty means no order is shown; StartPolling refuses to start a timer then.
        /// </summary>
        private string _mStringCurrentTradeNum = "";
        /// <summary>
        /// Holds the order's creation time in UTC, not the time polling began, so a reused cached
        /// order still expires five minutes after it was created.
        /// </summary>
        private DateTime _mDateTimePollingStart;
        /// <summary>
        /// Orders keyed by plan, each with its UTC creation time and the token used. An entry is
        /// reused only for the same token within five minutes. Refresh and expiry remove one plan's
        /// entry; payment success and close clear them all.
        /// </summary>
        private readonly Dictionary<string, (BuyWPFVipResponse Membership, DateTime CreatedAt, string Token)> _mDictionaryPlanOrders = new();
        /// <summary>
        /// Raised at the start of each load and on close, and captured by every async step.
        /// Example: load A captures 1, the user switches plan and load B captures 2; when A's reply
        /// arrives, IsCurrentPayment(1, …) is false and A returns without touching the UI.
        /// </summary>
        private int _mInt32PaymentVersion;
        /// <summary>
        /// Set by the first Loaded event; it stops a repeated Loaded from reloading and keeps
        /// MembershipPlan_Checked from loading a payment before then.
        /// </summary>
        private bool _mBooleanWindowLoaded;
        /// <summary>
        /// Set in OnClosed and checked by every entry point so nothing updates a closed window.
        /// </summary>
        private bool _mBooleanClosed;
        /// <summary>
        /// Assigned in the constructor before UpdateMembershipLayout first runs; null! only
        /// silences the nullable warning until then.
        /// </summary>
        private Grid _mGridMembershipLayout = null!;
        private Border _mBorderPrivileges = null!;
        private Border _mBorderMembershipContent = null!;
        private WrapPanel _mWrapPanelPrivileges = null!;

        /// <summary>
        /// Loaded can be raised more than once for a window; the flags limit the payment load to
        /// the first time the window is open. Exceptions are handled inside
        /// LoadWechatPayQRCodeAsync, which keeps this async void handler from throwing.
        /// </summary>
        private async void MembershipRenewalWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (_mBooleanWindowLoaded || _mBooleanClosed)
            {
                return;
            }
            _mBooleanWindowLoaded = true;
            await LoadWechatPayQRCodeAsync();
        }

        /// <summary>
        /// True only while the window is open, the version is unchanged, and the token in storage
        /// still equals the request's token. A re-login or logout between send and reply therefore
        /// drops the reply; a missing system row gives null, which never equals a token string.
        /// </summary>
        private bool IsCurrentPayment(int version, string token)
        {
            if (_mBooleanClosed || version != _mInt32PaymentVersion)
            {
                return false;
            }
            return _mSystemInfoBLL.GetTop1Model()?.si_ui_token == token;
        }

        /// <summary>
        /// Shows a payment code for the plan selected at call time. On failure it leaves an error
        /// in the status text, unless a newer load or close has taken over. The UI fields it writes
        /// are created in the constructor, so it must not run before construction finishes.
        /// </summary>
        private async Task LoadWechatPayQRCodeAsync()
        {
            if (_mBooleanClosed)
            {
                return;
            }
            // The increment happens before any await, so every older load in flight fails its next
            // version check at once.
            int version = ++_mInt32PaymentVersion;
            // Captured because _mStringSelectedPlan can change while this call awaits.
            string plan = _mStringSelectedPlan;
            // Polling is stopped before the UI is reset, so a tick for the old trade number cannot
            // report on an order that is no longer shown.
            StopPolling();
            _mStringCurrentTradeNum = "";
            _mImageQrCode!.Source = null;
            _mImageQrCode.Visibility = Visibility.Hidden;
            _mTextBlockQrCodeStatus!.Visibility = Visibility.Visible;
            _mTextBlockQrCodeStatus.Text = "正在获取支付码…";
            _mTextBlockPaymentPrice!.Text = "—";
            string token = "";
            try
            {
                token = _mSystemInfoBLL.GetTop1Model()?.si_ui_token ?? "";
                if (string.IsNullOrWhiteSpace(token))
                {
                    // Caught by the outer catch below, which shows the message in the QR status
                    // text.
                    throw new InvalidOperationException("请先登录云端账号。");
                }

                // Waits outside the inner try so that Release in its finally runs only after the
                // semaphore was really acquired.
                await _mSemaphoreSlimOrderRequest.WaitAsync();
                BuyWPFVipResponse membership;
                DateTime createdAtUtc;
                try
                {
                    // A newer load may have started while this one waited for the semaphore.
                    if (!IsCurrentPayment(version, token))
                    {
                        return;
                    }
                    // Cache rule example: an order created at 12:00:00 UTC is reused by a load at
                    // 12:04:59; a load at 12:05:00 posts a new order, as does any load after a
                    // token change.
                    if (_mDictionaryPlanOrders.TryGetValue(plan, out var prepared)
                        && prepared.Token == token
                        && DateTime.UtcNow - prepared.CreatedAt < TimeSpan.FromMinutes(5))
                    {
                        // 5 分钟内使用已创建的订单二维码重新定位；刷新按钮会先清除该套餐缓存。
                        membership = prepared.Membership;
                        createdAtUtc = prepared.CreatedAt;
                    }
                    else
                    {
                        // The purchase request sends Request as the number 2 together with the
                        // plan name; the other requests in this class send string values.
                        var request = new { Token = token, Request = 2, Plan = plan };
                        string jsonData = JsonConvert.SerializeObject(request);
                        using var content = new StringContent(jsonData, Encoding.UTF8, "application/json");
                        using HttpResponseMessage response = await _mHttpClient.PostAsync(ObsaRix.Config.ApiConfig.Api_BuyWPFVip(), content);
                        // A non-success status throws HttpRequestException, which the outer catch
                        // reports as a network failure.
                        response.EnsureSuccessStatusCode();
                        string responseBody = await response.Content.ReadAsStringAsync();
                        var result = JsonConvert.DeserializeObject<JsonDetailResponse<BuyWPFVipResponse>>(responseBody);
                        // Rechecked after the awaits and before anything is cached or shown, so a
                        // stale reply cannot fill the cache for a newer token.
                        if (!IsCurrentPayment(version, token))
                        {
                            return;
                        }
                        // ShowExpiredLogin closes this window, which runs OnClosed; returning here
                        // shows no further message.
                        if (result?.Status == ApiStatusCode.Status_Token_Err)
                        {
                            ShowExpiredLogin();
                            return;
                        }
                        // A reply that fails to deserialize into an object also lands here,
                        // because a null Status never equals success; the fallback message is used
                        // when there is none from the server.
                        if (result?.Status != ApiStatusCode.Status_Success || result.obj == null)
                        {
                            throw new InvalidOperationException(result?.Message ?? "获取会员订单失败。");
                        }

                        membership = result.obj;
                        bool hasRequestedPlan;
                        // Annual check: the plan must be empty or Annual, the annual price
                        // positive, and the charged amount equal to it. Example: annual 99 and
                        // charged 99 passes; an empty plan with 365 charged fails.
                        if (plan == AnnualPlan)
                        {
                            bool annualQuote = string.IsNullOrEmpty(membership.membership_plan)
                                || membership.membership_plan == AnnualPlan;
                            bool annualPriceValid = membership.annual_vip_money > 0m;
                            bool quoteMatches = membership.wpf_vip_money == membership.annual_vip_money;
                            hasRequestedPlan = annualQuote && annualPriceValid && quoteMatches;
                        }
                        else
                        {
                            // Lifetime needs the server to name the Lifetime plan and charge
                            // exactly 365, the price shown on the lifetime card.
                            hasRequestedPlan = membership.membership_plan == LifetimePlan
                                && membership.wpf_vip_money == 365m;
                        }

                        if (!hasRequestedPlan)
                        {
                            throw new InvalidOperationException(plan == AnnualPlan ? "服务器返回的年费报价与订单金额不一致，请刷新支付码。" : "服务器尚未支持所选会员套餐，请更新服务器后重试。");
                        }
                        // Even a matching quote is refused if the amount, trade number or payment
                        // URL is missing, since the QR code and polling depend on all three.
                        if (membership.wpf_vip_money <= 0 || string.IsNullOrWhiteSpace(membership.td_num) || string.IsNullOrWhiteSpace(membership.wx_pay_code_url))
                        {
                            throw new InvalidOperationException("支付订单数据不完整，请重试。");
                        }
                        // Only orders that passed every check are cached.
                        createdAtUtc = DateTime.UtcNow;
                        _mDictionaryPlanOrders[plan] = (membership, createdAtUtc, token);
                    }
                }
                finally
                {
                    // Released in finally, so an early return or exception does not leave later
                    // loads waiting forever.
                    _mSemaphoreSlimOrderRequest.Release();
                }

                if (!IsCurrentPayment(version, token))
                {
                    return;
                }
                UpdateMembershipDisplay(membership);
                // The amount due is always shown with two decimals and a dot, for example 365
                // becomes 365.00.
                _mTextBlockPaymentPrice!.Text = "￥" + membership.wpf_vip_money.ToString("0.00", CultureInfo.InvariantCulture);
                _mImageQrCode!.Source = GenerateQRCodeImage(membership.wx_pay_code_url);
                _mImageQrCode.Visibility = Visibility.Visible;
                _mTextBlockQrCodeStatus!.Visibility = Visibility.Hidden;
                // The trade number, token and start time must be set before StartPolling, which
                // refuses to run without a trade number and is read by each tick.
                _mStringCurrentTradeNum = membership.td_num;
                _mStringPaymentToken = token;
                _mDateTimePollingStart = createdAtUtc;
                StartPolling();
            }
            catch (Exception ex)
            {
                // A superseded or closed load stays silent so its error cannot overwrite the newer
                // load's status.
                if (_mBooleanClosed || version != _mInt32PaymentVersion)
                {
                    return;
                }
                // TaskCanceledException also comes from the 15-second client timeout, so a hung
                // request is reported as a network failure.
                _mTextBlockQrCodeStatus!.Text = ex is HttpRequestException or TaskCanceledException
                    ? "网络连接失败，请刷新支付码。"
                    : ex.Message;
            }
        }

        /// <summary>
        /// Fills the greeting and plan prices from a server reply. The end time is parsed with the
        /// invariant culture and RoundtripKind, which keeps the Kind the string states, and is
        /// shown in the current culture's short date form; an unparsable value is shown exactly as
        /// received.
        /// </summary>
        private void UpdateMembershipDisplay(BuyWPFVipResponse membership)
        {
            string userName = _mUserInfoModel?.ui_name ?? "";
            string endTime;
            if (DateTime.TryParse(
                membership.vip_endtime,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTime localEnd))
            {
                endTime = localEnd.ToShortDateString();
            }
            else
            {
                endTime = membership.vip_endtime;
            }
            string membershipLevelText = string.IsNullOrWhiteSpace(membership.membership_level_name)
                ? ""
                : "（" + membership.membership_level_name + "）";
            _mTextBlockUserInfo!.Text =
                "您好！" + userName + membershipLevelText + "。会员有效期 " + endTime;

            // Prices are written only when positive, so a zero keeps the card's earlier text. The
            // annual format drops trailing zeros (99.00 shows as 99, 99.5 as 99.5), while the
            // lifetime price keeps two decimals (365.00).
            if (membership.annual_vip_money > 0)
            {
                _mTextBlockAnnualPrice!.Text = "¥" + membership.annual_vip_money.ToString("0.##", CultureInfo.InvariantCulture) + "/年";
            }
            _mTextBlockAnnualDiscount!.Text = "有效期一年";
            if (membership.lifetime_vip_money > 0)
            {
                _mTextBlockLifetimePrice!.Text = "¥" + membership.lifetime_vip_money.ToString("0.00", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns false when the payment was superseded. It throws InvalidOperationException when
        /// the server fails, the end time cannot be parsed or the local save fails;
        /// PollingTimer_Tick catches that through its paymentConfirmed filter. A transport error
        /// instead reaches the tick's general catch, so polling retries the whole check.
        /// </summary>
        private async Task<bool> RefreshMembershipAsync(int version, string token)
        {
            var request = new { Token = token, Request = "GetMembership" };
            var jsonData = JsonConvert.SerializeObject(request);
            using var content = new StringContent(jsonData, Encoding.UTF8, "application/json");
            using var response = await _mHttpClient.PostAsync(ObsaRix.Config.ApiConfig.Api_BuyWPFVip(), content);
            response.EnsureSuccessStatusCode();
            var responseBody = await response.Content.ReadAsStringAsync();
            var result = JsonConvert.DeserializeObject<JsonDetailResponse<BuyWPFVipResponse>>(responseBody);
            if (!IsCurrentPayment(version, token))
            {
                return false;
            }
            if (result?.Status != ApiStatusCode.Status_Success || result.obj == null)
            {
                throw new InvalidOperationException(result?.Message ?? "会员权益同步失败。");
            }
            // The server's end time is saved as the local membership end, so a reply without a
            // parsable time is rejected rather than stored.
            if (!DateTime.TryParse(
                result.obj.vip_endtime,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out DateTime endTimeLocal))
            {
                throw new InvalidOperationException("服务器返回的会员到期时间不正确。");
            }
            // A return of zero or less from UpdateEndTime counts as a failed save, even though the
            // payment went through.
            if (_mSystemInfoBLL.UpdateEndTime(endTimeLocal) <= 0)
            {
                throw new InvalidOperationException("支付已成功，但本机权益保存失败，请重新登录同步。");
            }
            UpdateMembershipDisplay(result.obj);
            return true;
        }

        /// <summary>
        /// Any running timer is stopped first, so at most one polling timer exists; the first tick
        /// comes three seconds after start.
        /// </summary>
        private void StartPolling()
        {
            StopPolling();
            if (_mBooleanClosed || string.IsNullOrEmpty(_mStringCurrentTradeNum))
            {
                return;
            }
            _mDispatcherTimerPolling = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _mDispatcherTimerPolling.Tick += PollingTimer_Tick;
            _mDispatcherTimerPolling.Start();
        }

        /// <summary>
        /// The handler is removed and the field cleared, so a stopped timer can no longer call in
        /// and fails the reference check in PollingTimer_Tick.
        /// </summary>
        private void StopPolling()
        {
            if (_mDispatcherTimerPolling == null)
            {
                return;
            }
            _mDispatcherTimerPolling.Stop();
            _mDispatcherTimerPolling.Tick -= PollingTimer_Tick;
            _mDispatcherTimerPolling = null;
        }

        /// <summary>
        /// Checks one order per tick. The timer is stopped during the request, which can take up to
        /// the 15-second timeout, so ticks never overlap; it is restarted at the end only if this
        /// timer and payment are still current.
        /// </summary>
        private async void PollingTimer_Tick(object? sender, EventArgs e)
        {
            if (sender is not DispatcherTimer timer || !ReferenceEquals(timer, _mDispatcherTimerPolling))
            {
                return;
            }
            // Captured before the await so the checks after it compare against the state this
            // request was made for.
            int version = _mInt32PaymentVersion;
            string tradeNum = _mStringCurrentTradeNum;
            string token = _mStringPaymentToken;
            timer.Stop();
            // Orders expire five minutes after creation. The status is still checked on this tick,
            // so a payment made just before expiry is not missed.
            bool expired = DateTime.UtcNow - _mDateTimePollingStart >= TimeSpan.FromMinutes(5);
            bool paymentConfirmed = false;
            try
            {
                var request = new { Token = token, Request = "GetDetail", TD_NUM = tradeNum };
                string jsonData = JsonConvert.SerializeObject(request);
                using var content = new StringContent(jsonData, Encoding.UTF8, "application/json");
                using HttpResponseMessage response = await _mHttpClient.PostAsync(ObsaRix.Config.ApiConfig.Api_TransactionDetailManage(), content);
                response.EnsureSuccessStatusCode();
                string responseBody = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<JsonDetailResponse<TransactionDetailModel>>(responseBody);
                // A reply for a different trade number, version or token is dropped without
                // restarting the timer.
                if (!IsCurrentPayment(version, token) || tradeNum != _mStringCurrentTradeNum)
                {
                    return;
                }
                // The order's status and its trade number must both match before the payment
                // counts.
                if (result?.Status == ApiStatusCode.Status_Success
                    && result.obj?.td_status == TransactionDetailStatus.Status_Success
                    && result.obj.td_num == tradeNum)
                {
                    paymentConfirmed = true;
                    // 支付状态确认后，仍需以后端权威会员计算结果本机化，而不是盲目累加。
                    if (await RefreshMembershipAsync(version, token))
                    {
                        StopPolling();
                        // All cached orders are dropped because a paid order must never be shown
                        // for payment again.
                        _mDictionaryPlanOrders.Clear();
                        _mImageQrCode!.Visibility = Visibility.Hidden;
                        _mTextBlockQrCodeStatus!.Text = "支付成功，会员权益已更新。";
                        _mTextBlockQrCodeStatus.Visibility = Visibility.Visible;
                        DarkMessageBox.Show("支付成功，会员权益已更新！", "提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                        return;
                    }
                }
            }
            catch (InvalidOperationException ex) when (paymentConfirmed)
            {
                // Payment was confirmed but the membership could not be stored; polling stops so
                // the code is not later shown as expired.
                StopPolling();
                _mDictionaryPlanOrders.Clear();
                _mImageQrCode!.Visibility = Visibility.Hidden;
                _mTextBlockQrCodeStatus!.Text = ex.Message;
                _mTextBlockQrCodeStatus.Visibility = Visibility.Visible;
                return;
            }
            catch
            {
                // 网络波动不影响继续轮询；到期后会自动停止。
            }

            // Polling resumes only if nothing replaced this timer or this payment while the
            // request ran. This includes the failure path, where a thrown transport error leads to
            // a full retry on the next tick.
            if (!IsCurrentPayment(version, token) || !ReferenceEquals(timer, _mDispatcherTimerPolling))
            {
                return;
            }
            // Dropping the cached order of the selected plan makes the next load create a fresh one
            // instead of showing the expired code again. A paid order keeps polling.
            if (expired && !paymentConfirmed)
            {
                StopPolling();
                _mDictionaryPlanOrders.Remove(_mStringSelectedPlan);
                _mImageQrCode!.Visibility = Visibility.Hidden;
                _mTextBlockQrCodeStatus!.Text = "支付码已过期，请刷新支付码。";
                _mTextBlockQrCodeStatus.Visibility = Visibility.Visible;
                return;
            }
            // Restarting here means the next tick comes three seconds after this request ends, not
            // three seconds after the previous tick.
            timer.Start();
        }

        /// <summary>
        /// Opens a login window flagged as coming from renewal, then hides every MainWindow and
        /// closes every other window, this one included. ToList copies the window collection first
        /// because closing windows changes it during the loop.
        /// </summary>
        private void ShowExpiredLogin()
        {
            StopPolling();
            DarkMessageBox.Show("登录身份已过期，请重新登录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
            LoginWindow loginWindow = new LoginWindow
            {
                IsFromRenewal = true
            };
            loginWindow.Show();
            foreach (Window window in Application.Current.Windows.Cast<Window>().ToList())
            {
                if (!ReferenceEquals(window, loginWindow))
                {
                    if (window is MainWindow)
                    {
                        window.Hide();
                    }
                    else
                    {
                        window.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Setting the closed flag and raising the version make every pending await drop its
        /// result; the cache is cleared and Loaded unsubscribed before base cleanup.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _mBooleanClosed = true;
            _mInt32PaymentVersion++;
            StopPolling();
            _mDictionaryPlanOrders.Clear();
            Loaded -= MembershipRenewalWindow_Loaded;
            base.OnClosed(e);
        }

        /// <summary>
        /// ZXing renders the URL as a 200-by-200 QR code with error correction level Q. The pixels
        /// are taken as 4-byte Bgra32, so the stride is Width * 4 (800 bytes per row at 200
        /// pixels). Freezing makes the bitmap immutable before it is assigned to the image.
        /// </summary>
        private BitmapSource GenerateQRCodeImage(string url)
        {
            var writer = new ZXing.BarcodeWriterPixelData
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = new ZXing.QrCode.QrCodeEncodingOptions
                {
                    Height = 200,
                    Width = 200,
                    Margin = 1,
                    CharacterSet = "UTF-8",
                    ErrorCorrection = ZXing.QrCode.Internal.ErrorCorrectionLevel.Q
                }
            };
            var pixelData = writer.Write(url);
            var bitmap = BitmapSource.Create(pixelData.Width, pixelData.Height, 96, 96, PixelFormats.Bgra32, null, pixelData.Pixels, pixelData.Width * 4);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Runs once through the static field initializer. The 15-second timeout bounds every
        /// order, status and membership request this window makes through this client.
        /// </summary>
        private static HttpClient CreateHttpClient()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("ObsaRix/2.86");
            return client;
        }

        /// <summary>
        /// Uses the database file under the application's base directory, in Website\ObsaRix.db,
        /// and the shared HTTP client.
        /// </summary>
        public MembershipRenewalWindow() : this(new DataHelper20251029(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website", "ObsaRix.db")), _mHttpClientShared)
        {
        }

        /// <summary>
        /// Takes the data helper and HTTP client as parameters, so a caller can supply its own. The
        /// panels must be built before UpdateMembershipLayout runs and before Loaded is subscribed,
        /// because both use the fields those panels assign.
        /// </summary>
        internal MembershipRenewalWindow(DataHelper20251029 dataHelper, HttpClient httpClient)
        {
            ArgumentNullException.ThrowIfNull(dataHelper);
            ArgumentNullException.ThrowIfNull(httpClient);
            _mHttpClient = httpClient;
            _mSystemInfoBLL = new SystemInfoBLL(dataHelper);
            _mUserInfoBLL = new UserInfoBLL(dataHelper);

            Title = "会员中心";
            // Size clamps to the work area minus 32. Example: a 1366×728 work area gives Width
            // min(960, max(320, 1334)) = 960 and Height min(720, max(360, 696)) = 696; MinHeight
            // is then min(520, 696) = 520.
            Width = Math.Min(960, Math.Max(320, SystemParameters.WorkArea.Width - 32));
            Height = Math.Min(720, Math.Max(360, SystemParameters.WorkArea.Height - 32));
            MinWidth = Math.Min(680, Width);
            MinHeight = Math.Min(520, Height);
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = _mBrushCanvas;
            Foreground = _mBrushText;
            FontFamily = new FontFamily("Microsoft YaHei UI");
            UseLayoutRounding = true;
            ApplicationDarkTheme.PreserveLocalPalette(this);

            // The privilege panel is built before the content panel because
            // CreateLeftPrivilegePanel assigns _mWrapPanelPrivileges, which UpdateMembershipLayout
            // reads.
            _mGridMembershipLayout = CreateMainGrid();
            _mBorderPrivileges = CreateLeftPrivilegePanel();
            _mBorderMembershipContent = CreateRightContentPanel();
            _mGridMembershipLayout.Children.Add(_mBorderPrivileges);
            _mGridMembershipLayout.Children.Add(_mBorderMembershipContent);

            var scrollViewer = new ScrollViewer
            {
                Content = _mGridMembershipLayout,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = _mBrushCanvas
            };
            scrollViewer.Resources.Add(typeof(ScrollBar), MainWindowAppearance.ScrollBarStyle());
            Content = scrollViewer;

            // Every resize of the grid recomputes stacking and the privilege item width from the
            // grid's actual width.
            _mGridMembershipLayout.SizeChanged += (_, _) => UpdateMembershipLayout(_mGridMembershipLayout.ActualWidth);
            // Width - 48 estimates the grid width before the first layout pass, subtracting its
            // 24-pixel margin on both sides.
            UpdateMembershipLayout(Width - 48);
            Loaded += MembershipRenewalWindow_Loaded;
        }

        /// <summary>
        /// The second row stays empty until the narrow layout moves the content panel into it.
        /// </summary>
        private Grid CreateMainGrid()
        {
            var grid = new Grid
            {
                Margin = new Thickness(24),
                Background = _mBrushCanvas
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(240) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            return grid;
        }

        /// <summary>
        /// Below 700 pixels the panels stack: the first column takes the full width, the second
        /// shrinks to zero and the content moves to row 1. Otherwise they sit side by side and swap
        /// the privilege panel's gap from its bottom to its right side.
        /// </summary>
        private void UpdateMembershipLayout(double width)
        {
            bool stacked = width < 700;
            _mGridMembershipLayout.ColumnDefinitions[0].Width = stacked
                ? new GridLength(1, GridUnitType.Star)
                : new GridLength(240);
            _mGridMembershipLayout.ColumnDefinitions[1].Width = stacked
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);
            Grid.SetColumn(_mBorderMembershipContent, stacked ? 0 : 1);
            Grid.SetRow(_mBorderMembershipContent, stacked ? 1 : 0);
            _mBorderPrivileges.Margin = stacked
                ? new Thickness(0, 0, 0, 20)
                : new Thickness(0, 0, 20, 0);

            // 220 is the 240-pixel column minus the 20-pixel right margin, and 42 removes the
            // card's 20-pixel padding and 1-pixel border on both sides. Math.Max keeps ItemWidth
            // at least 1 on very small widths.
            double privilegeColumnWidth = Math.Max(1, (stacked ? width : 220) - 42);
            // Two privileges per row only when stacked and at least 500 wide. Example: 600 gives
            // floor((600 - 42) / 2) = 279 each; 450 stays one per row at 408.
            _mWrapPanelPrivileges.ItemWidth = stacked && width >= 500
                ? Math.Floor(privilegeColumnWidth / 2)
                : privilegeColumnWidth;
        }

        private Border CreateLeftPrivilegePanel()
        {
            Border leftPanel = CreateSurfaceCard(new Thickness(20));
            leftPanel.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(leftPanel, 0);

            var leftStack = new StackPanel();
            // The palette brushes are cast to SolidColorBrush to get their colors, from which the
            // text helpers make new brushes.
            leftStack.Children.Add(CreateTitleTextBlock("会员权益", 22, ((SolidColorBrush)_mBrushPrimary).Color));
            leftStack.Children.Add(CreateSubTitleTextBlock("享更高特权", 13, ((SolidColorBrush)_mBrushMuted).Color));
            leftStack.Children.Add(CreateSeparator(0, 1, _mBrushLine));

            leftStack.Children.Add(CreateTitleTextBlock("会员特权", 14, ((SolidColorBrush)_mBrushText).Color));
            _mWrapPanelPrivileges = new WrapPanel
            {
                Margin = new Thickness(0, 4, 0, 0)
            };
            string[] privileges =
            {
                "持续更新", "永不涨价（限时）", "支持远程协助", "解锁NAS全部功能", "解锁素材追踪全部功能",
                "解锁主页全部功能", "解锁智库全部功能", "解锁分镜脚本功能", "解锁更多搜索资源",
                "支持视频格式转换", "解锁语音秘书全部功能", "配套软件教程"
            };
            foreach (string privilege in privileges)
            {
                _mWrapPanelPrivileges.Children.Add(CreatePrivilegeItem(privilege, ((SolidColorBrush)_mBrushText).Color));
            }
            leftStack.Children.Add(_mWrapPanelPrivileges);

            leftPanel.Child = leftStack;
            return leftPanel;
        }

        /// <summary>
        /// Children are added top to bottom in display order: user info, plan cards, note, then
        /// payment.
        /// </summary>
        private Border CreateRightContentPanel()
        {
            var rightPanel = new Border();
            Grid.SetColumn(rightPanel, 1);

            var contentStack = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0) };
            contentStack.Children.Add(CreateUserInfoPanel());
            contentStack.Children.Add(CreateMembershipPlansPanel());
            contentStack.Children.Add(CreatePromotionNote());
            contentStack.Children.Add(CreatePaymentPanel());
            rightPanel.Child = contentStack;

            return rightPanel;
        }

        /// <summary>
        /// The first greeting uses the locally stored end time, parsed with Convert.ToDateTime in
        /// the current culture; UpdateMembershipDisplay replaces it with the server's value once an
        /// order loads.
        /// </summary>
        private Border CreateUserInfoPanel()
        {
            var vipInfo = _mSystemInfoBLL.GetTop1Model();
            _mUserInfoModel = _mUserInfoBLL.GetTop1Model("");

            var topGrid = new Grid();
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            topGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var userIcon = new Ellipse
            {
                Width = 20,
                Height = 20,
                Fill = _mBrushPrimary,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            topGrid.Children.Add(userIcon);

            string userName = "您好！";
            if (_mUserInfoModel != null)
            {
                userName += _mUserInfoModel.ui_name + "。";
            }

            _mTextBlockUserInfo = new TextBlock
            {
                Text = userName + "您的会员至 " + Convert.ToDateTime(vipInfo.si_etime).ToShortDateString(),
                FontSize = 13,
                Foreground = _mBrushText,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(_mTextBlockUserInfo, 1);
            topGrid.Children.Add(_mTextBlockUserInfo);

            Border container = CreateSurfaceCard(new Thickness(18, 14, 18, 14));
            container.Child = topGrid;

            return container;
        }

        /// <summary>
        /// The annual RadioButton is checked before the Checked handlers are attached, so this
        /// first selection triggers no load; the first payment load comes from Loaded.
        /// </summary>
        private Grid CreateMembershipPlansPanel()
        {
            var grid = new Grid
            {
                Margin = new Thickness(0, 20, 0, 12)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            _mBorderAnnualPlan = CreateMembershipPlanCard(AnnualPlan, "年费会员", "价格读取中", "",
                "有效期一年", out _mTextBlockAnnualPrice,
                out _mTextBlockAnnualDiscount, out _mRadioButtonAnnualPlan);
            // The lifetime card starts at 365, the amount the lifetime check in
            // LoadWechatPayQRCodeAsync requires.
            _mBorderLifetimePlan = CreateMembershipPlanCard(LifetimePlan, "终身版本", "¥365", "",
                "付款后有效100年", out _mTextBlockLifetimePrice,
                out _mTextBlockLifetimeDescription, out _mRadioButtonLifetimePlan);
            _mBorderAnnualPlan.Margin = new Thickness(0, 0, 8, 0);
            _mBorderLifetimePlan.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(_mBorderLifetimePlan, 1);
            grid.Children.Add(_mBorderAnnualPlan);
            grid.Children.Add(_mBorderLifetimePlan);
            _mRadioButtonAnnualPlan.IsChecked = true;
            UpdatePlanAppearance();
            _mRadioButtonAnnualPlan.Checked += MembershipPlan_Checked;
            // Both buttons share one GroupName, so checking one unchecks the other and only the
            // newly checked one raises Checked.
            _mRadioButtonLifetimePlan.Checked += MembershipPlan_Checked;
            return grid;
        }

        /// <summary>
        /// The RadioButton fills the whole card, so a click anywhere selects the plan, and its Tag
        /// carries the plan name read by MembershipPlan_Checked. Both calls pass an empty
        /// originalPrice, so no strikethrough line is added.
        /// </summary>
        private Border CreateMembershipPlanCard(string plan, string title, string price, string originalPrice, string description,
            out TextBlock priceText, out TextBlock descriptionText, out RadioButton choice)
        {
            Border border = CreateSurfaceCard(new Thickness(0));
            border.MinHeight = 172;
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 16,
                Foreground = _mBrushText,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            priceText = new TextBlock
            {
                Text = price,
                FontSize = 28,
                FontWeight = FontWeights.SemiBold,
                Foreground = _mBrushPrimary,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 14, 0, 0)
            };
            stack.Children.Add(priceText);
            if (!string.IsNullOrWhiteSpace(originalPrice))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = originalPrice,
                    FontSize = 12,
                    Foreground = _mBrushMuted,
                    TextDecorations = TextDecorations.Strikethrough,
                    Margin = new Thickness(0, 6, 0, 0)
                });
            }
            descriptionText = new TextBlock
            {
                Text = description,
                FontSize = 12,
                Foreground = _mBrushMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0)
            };
            stack.Children.Add(descriptionText);

            choice = new RadioButton
            {
                Tag = plan,
                GroupName = "MembershipPlan",
                Content = stack,
                Foreground = _mBrushText,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
                Cursor = Cursors.Hand,
                Style = CreatePlanChoiceStyle()
            };
            // 年费和终身版的差别写入卡片文本；RadioButton 的 AutomationName 必须与可见名称一致。
            AutomationProperties.SetName(choice, title);
            border.Child = choice;
            return border;
        }

        /// <summary>
        /// Selection is drawn on the outer card border: the primary colour for the outline and a 10
        /// percent primary blend for the background.
        /// </summary>
        private void UpdatePlanAppearance()
        {
            _mBorderAnnualPlan!.BorderBrush = _mStringSelectedPlan == AnnualPlan ? _mBrushPrimary : _mBrushLine;
            _mBorderAnnualPlan.Background = _mStringSelectedPlan == AnnualPlan ? _mBrushSelected : _mBrushSurface;
            _mBorderLifetimePlan!.BorderBrush = _mStringSelectedPlan == LifetimePlan ? _mBrushPrimary : _mBrushLine;
            _mBorderLifetimePlan.Background = _mStringSelectedPlan == LifetimePlan ? _mBrushSelected : _mBrushSurface;
        }

        private static Border CreateSurfaceCard(Thickness padding)
        {
            return new Border
            {
                Background = _mBrushSurface,
                BorderBrush = _mBrushLine,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = padding
            };
        }

        /// <summary>
        /// Mixes each channel linearly. Example with weight 0.10, primary FFF000 and surface
        /// 1B1E22: R = 25.5 + 24.3 = 49.8 → 50, G = 24 + 27 = 51, B = 0 + 30.6 → 31. Both brushes
        /// must be SolidColorBrush or the cast throws; the result is frozen so it can be shared.
        /// </summary>
        private static Brush BlendPrimary(double weight, Brush background)
        {
            Color primary = ((SolidColorBrush)_mBrushPrimary).Color;
            Color baseColor = ((SolidColorBrush)background).Color;
            var color = Color.FromRgb(
                (byte)Math.Round(primary.R * weight + baseColor.R * (1 - weight)),
                (byte)Math.Round(primary.G * weight + baseColor.G * (1 - weight)),
                (byte)Math.Round(primary.B * weight + baseColor.B * (1 - weight)));
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// The template lays the content beside a small ellipse named PlanIndicator, which a
        /// template trigger fills with the primary colour when checked. The transparent default
        /// background lets the outer card's selection colour show; hovering replaces it, and
        /// keyboard focus outlines the button.
        /// </summary>
        private static Style CreatePlanChoiceStyle()
        {
            var style = new Style(typeof(RadioButton));
            style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));

            var template = new ControlTemplate(typeof(RadioButton));
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
            root.SetValue(Border.PaddingProperty, new Thickness(16));
            root.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            root.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            var layout = new FrameworkElementFactory(typeof(Grid));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 14, 0));
            layout.AppendChild(content);
            var indicator = new FrameworkElementFactory(typeof(Ellipse), "PlanIndicator");
            indicator.SetValue(FrameworkElement.WidthProperty, 10.0);
            indicator.SetValue(FrameworkElement.HeightProperty, 10.0);
            indicator.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
            indicator.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
            indicator.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 0));
            indicator.SetValue(Shape.StrokeProperty, _mBrushMuted);
            indicator.SetValue(Shape.StrokeThicknessProperty, 1.5);
            indicator.SetValue(Shape.FillProperty, Brushes.Transparent);
            layout.AppendChild(indicator);
            root.AppendChild(layout);
            template.VisualTree = root;

            var selectedTrigger = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
            selectedTrigger.Setters.Add(new Setter(Shape.FillProperty, _mBrushPrimary, "PlanIndicator"));
            selectedTrigger.Setters.Add(new Setter(Shape.StrokeProperty, _mBrushPrimary, "PlanIndicator"));
            template.Triggers.Add(selectedTrigger);
            style.Setters.Add(new Setter(Control.TemplateProperty, template));

            var hoverTrigger = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, _mBrushSurfaceSoft));
            style.Triggers.Add(hoverTrigger);
            var keyboardTrigger = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            keyboardTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, _mBrushPrimary));
            style.Triggers.Add(keyboardTrigger);
            return style;
        }

        /// <summary>
        /// Hover uses an 88 percent primary blend and pressing uses 78 percent. The pressed trigger
        /// is added after hover, and when both are true the later trigger wins. Keyboard focus
        /// thickens the border to 2, and disabling drops opacity to 0.45.
        /// </summary>
        private static Style CreatePaymentButtonStyle()
        {
            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.BackgroundProperty, _mBrushPrimary));
            style.Setters.Add(new Setter(Control.ForegroundProperty, _mBrushCanvas));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, _mBrushPrimary));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));

            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = border }));

            foreach (var (property, brush) in new[]
            {
                (UIElement.IsMouseOverProperty, BlendPrimary(0.88, _mBrushCanvas)),
                (System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, BlendPrimary(0.78, _mBrushCanvas))
            })
            {
                var trigger = new Trigger { Property = property, Value = true };
                trigger.Setters.Add(new Setter(Control.BackgroundProperty, brush));
                style.Triggers.Add(trigger);
            }
            var focusTrigger = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
            focusTrigger.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
            style.Triggers.Add(focusTrigger);
            var disabledTrigger = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabledTrigger.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
            style.Triggers.Add(disabledTrigger);
            return style;
        }

        /// <summary>
        /// The selection and highlight update at once, but a payment load runs only after the
        /// window has loaded; this async void handler relies on LoadWechatPayQRCodeAsync to catch
        /// its own errors.
        /// </summary>
        private async void MembershipPlan_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton radioButton || radioButton.Tag is not string plan || _mBooleanClosed)
            {
                return;
            }
            _mStringSelectedPlan = plan;
            UpdatePlanAppearance();
            if (_mBooleanWindowLoaded)
            {
                await LoadWechatPayQRCodeAsync();
            }
        }

        private TextBlock CreatePromotionNote()
        {
            return new TextBlock
            {
                Text = "会员福利，可获取永不涨价特权。",
                FontSize = 12,
                Foreground = _mBrushMuted,
                TextWrapping = TextWrapping.Wrap
            };
        }

        /// <summary>
        /// The status text and QR image share one 120-pixel grid, and the load path switches them
        /// between Visible and Hidden so only one shows while the layout stays fixed.
        /// </summary>
        private Border CreatePaymentPanel()
        {
            Border container = CreateSurfaceCard(new Thickness(20));
            container.Margin = new Thickness(0, 18, 0, 0);
            var contentStack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new Thickness(0)
            };

            var titleText = new TextBlock
            {
                Text = "支付方式：微信支付",
                FontSize = 15,
                Foreground = _mBrushText,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0)
            };
            contentStack.Children.Add(titleText);

            var contentGrid = new Grid
            {
                Margin = new Thickness(0, 18, 0, 0)
            };
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var qrCodeGrid = new Grid
            {
                Width = 120,
                Height = 120
            };

            _mTextBlockQrCodeStatus = new TextBlock
            {
                Text = "正在获取支付码...",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = MainWindowAppearance.Brush("#626B78"),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(6),
                FontSize = 12
            };
            // The status sits in a scroll viewer so a long server error can scroll inside the
            // square.
            qrCodeGrid.Children.Add(new ScrollViewer
            {
                Content = _mTextBlockQrCodeStatus,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            });

            _mImageQrCode = new Image
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
                Visibility = Visibility.Hidden
            };
            // Nearest-neighbour scaling keeps the QR modules sharp when the 200-pixel bitmap is
            // shrunk to fit 120 pixels.
            RenderOptions.SetBitmapScalingMode(_mImageQrCode, BitmapScalingMode.NearestNeighbor);
            qrCodeGrid.Children.Add(_mImageQrCode);

            var qrCodeBorder = new Border
            {
                Name = "MembershipQrFrame",
                Width = 136,
                Height = 136,
                Padding = new Thickness(8),
                Margin = new Thickness(0, 0, 20, 0),
                Background = Brushes.White,
                Child = qrCodeGrid
            };

            contentGrid.Children.Add(qrCodeBorder);

            var priceStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(priceStack, 1);

            priceStack.Children.Add(new TextBlock
            {
                Text = "应付金额",
                FontSize = 12,
                Foreground = _mBrushMuted,
                Margin = new Thickness(0, 0, 0, 6)
            });
            var priceGrid = new Grid();
            _mTextBlockPaymentPrice = new TextBlock
            {
                Text = "-",
                FontSize = 30,
                FontWeight = FontWeights.SemiBold,
                Foreground = _mBrushPrimary,
                TextWrapping = TextWrapping.Wrap
            };
            priceGrid.Children.Add(_mTextBlockPaymentPrice);
            priceStack.Children.Add(priceGrid);

            var refreshQrCodeButton = new Button
            {
                Content = "刷新支付码",
                Style = CreatePaymentButtonStyle(),
                FontSize = 13,
                MinHeight = 36,
                MinWidth = 112,
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(0, 12, 0, 0),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // There is no lock here; a refresh during a load raises the version, so the older load
            // drops its result.
            refreshQrCodeButton.Click += async (_, _) =>
            {
                if (_mBooleanClosed)
                {
                    return;
                }
                // 刷新按钮明确请求新编号，不复用已缓存的旧支付二维码。
                _mDictionaryPlanOrders.Remove(_mStringSelectedPlan);
                await LoadWechatPayQRCodeAsync();
            };
            priceStack.Children.Add(refreshQrCodeButton);

            contentGrid.Children.Add(priceStack);
            contentStack.Children.Add(contentGrid);

            var noteText = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 18, 0, 0)
            };
            var hyperlink = new Hyperlink(new Run("开通前请阅读《会员协议》"))
            {
                Foreground = _mBrushPrimary
            };
            noteText.Inlines.Add(hyperlink);
            // UseShellExecute lets the system open the agreement page in the default browser; any
            // failure is shown in a message box instead of escaping the click handler.
            hyperlink.Click += (s, e) =>
            {
                try
                {
                    var psi = new System.Diagnostics.ProcessStartInfo("https://www.vendor-site.example/html/membership_agreement.html") { UseShellExecute = true };
                    System.Diagnostics.Process.Start(psi);
                }
                catch (Exception ex)
                {
                    DarkMessageBox.Show("打开浏览器失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            contentStack.Children.Add(noteText);

            container.Child = contentStack;
            return container;
        }

        // ===== 辅助方法 =====

        private TextBlock CreateTitleTextBlock(string text, double fontSize, Color color)
        {
            // Each call makes a new brush from the given colour rather than sharing a palette
            // brush.
            return new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                Foreground = new SolidColorBrush(color),
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            };
        }

        private TextBlock CreateSubTitleTextBlock(string text, double fontSize, Color color)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                Foreground = new SolidColorBrush(color),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 0)
            };
        }

        private Border CreateSeparator(double margin, double thickness, Brush brush)
        {
            // The left and right margin comes from the argument, while the top and bottom are
            // fixed at 18; the one caller passes 0.
            return new Border
            {
                Height = thickness,
                Background = brush,
                Margin = new Thickness(margin, 18, margin, 18)
            };
        }

        private Grid CreatePrivilegeItem(string text, Color color)
        {
            // A fixed 22-pixel column holds the 16-pixel check mark, and the text wraps in the
            // rest; the item's overall width comes from the WrapPanel's ItemWidth set in
            // UpdateMembershipLayout.
            var grid = new Grid
            {
                Margin = new Thickness(0, 7, 0, 7)
            };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var checkMarkPath = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M2,12 L5,15 L13,7"),
                Stroke = _mBrushPrimary,
                StrokeThickness = 2,
                Width = 16,
                Height = 16,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 0, 0)
            };
            grid.Children.Add(checkMarkPath);

            var textBlock = new TextBlock
            {
                Text = text,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19,
                Foreground = new SolidColorBrush(color)
            };
            Grid.SetColumn(textBlock, 1);
            grid.Children.Add(textBlock);

            return grid;
        }
    }
}
