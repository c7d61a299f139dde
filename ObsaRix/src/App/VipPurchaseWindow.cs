/*
 * Shows a membership purchase window that asks a remote API for a payment QR code for the selected
 * plan, draws it, and polls a transaction endpoint every three seconds until the order is paid or
 * the code is five minutes old. RefreshBuyCodeAsync obtains each code. The Loaded event, a
 * plan-card change and the refresh button all call it. Each run takes a generation number, and
 * results from runs that a newer one has replaced are dropped. Validated responses are cached per
 * plan, together with the user token and the fetch time, and a semaphore serialises the
 * cache-or-fetch step. After payment is confirmed, a second request fetches the new expiry time,
 * writes it to the local store and updates the status line. The layout switches between two
 * columns and a stacked form depending on the grid's width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Newtonsoft.Json;
using ObsaRix.Config;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
namespace App;
/// <summary>
/// 会员购买窗口：选择年费或终身方案，获取支付二维码，轮询支付结果并在支付成功后同步本地会员到期时间。
/// </summary>
public sealed partial class VipPurchaseWindow : Window
{
    /// <summary>
    /// Plan identifiers. The selected one is sent in the buy-code request, serves as the cache key,
    /// and is stored as the Tag of its radio button, where OnSelectionChanged reads it back.
    /// </summary>
    private static readonly string MembershipPlanAnnual = StringTable.aac(-1623187420);
    private static readonly string MembershipPlanLifetimeRenew = StringTable.aac(-1623187401);
    /// <summary>
    /// Lets one holder in at a time. It guards the cache lookup and the HTTP fetch in
    /// RefreshBuyCodeAsync, so overlapping refreshes cannot both fetch and write the cache at once.
    /// </summary>
    private readonly SemaphoreSlim _buyCodeGate = new(1, 1);
    /// <summary>
    /// The token that the displayed code was fetched with. Poll ticks send it and pass it to
    /// IsCurrentBuyCodeRequest, which compares it with the token now in the local store.
    /// </summary>
    private string _activeUserToken = string.Empty;
    /// <summary>
    /// Starts as annual, matching the radio button that CreateSelectionCards checks before it
    /// attaches the Checked handlers.
    /// </summary>
    private string _selectedMembershipPlan = MembershipPlanAnnual;
    private readonly SystemInfoBLL _systemInfoBll;
    private readonly UserInfoBLL _userInfoBll;
    /// <summary>
    /// The client used for every request. The parameterless constructor passes the shared static
    /// instance here.
    /// </summary>
    private readonly HttpClient _httpClientOwner;
    /// <summary>
    /// Loaded once in CreateStatusCard. When no user row exists it is null, and the user name then
    /// shows as empty.
    /// </summary>
    private UserInfoModel? _currentUser;
    /// <summary>
    /// These UI fields use null! because the Create* methods assign them during construction,
    /// before any handler or async path can read them.
    /// </summary>
    private TextBlock _statusText = null!;
    private TextBlock _annualPriceText = null!;
    private TextBlock _annualNoteText = null!;
    private TextBlock _lifetimePriceText = null!;
    private TextBlock _lifetimeNoteText = null!;
    private TextBlock _amountText = null!;
    private TextBlock _qrCodeFallbackText = null!;
    private Image _qrImage = null!;
    private Border _annualYearCard = null!;
    private Border _lifetimeRenewCard = null!;
    private RadioButton _annualYearButton = null!;
    private RadioButton _lifetimeRenewButton = null!;
    /// <summary>
    /// Null whenever no polling is active. StopBuyCodeRefreshTimer resets it, and tick handlers
    /// compare their sender with it to ignore timers that have been replaced.
    /// </summary>
    private DispatcherTimer? _pollTimer;
    /// <summary>
    /// Order number of the code on screen. An empty value means no order is active, and
    /// StartPollTimer then refuses to start.
    /// </summary>
    private string _activeOrderId = string.Empty;
    /// <summary>
    /// Set from the cache time, not the display time, so a code served from cache keeps counting
    /// toward the same five-minute limit. For example, a code cached at minute 0 and shown again at
    /// minute 3 expires on the first tick after minute 5.
    /// </summary>
    private DateTime _qrGeneratedTimeUtc;
    /// <summary>
    /// Incremented by every refresh and by OnClosed. Any async continuation whose captured
    /// generation no longer matches discards its result.
    /// </summary>
    private int _queryGeneration;
    /// <summary>
    /// Makes the Loaded handler fetch only once. Until it is set, plan changes only restyle the
    /// cards and do not start a fetch.
    /// </summary>
    private bool _hasBootstrappedBuyCode;
    /// <summary>
    /// Set in OnClosed. Async paths check it before they touch the UI or start timers.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Keyed by plan identifier. An entry is reused only when its token matches and it is under
    /// five minutes old. The whole cache is cleared after payment and on close; a single plan's
    /// entry is removed on a refresh click or on expiry.
    /// </summary>
    private readonly Dictionary<string, (BuyWPFVipResponse Data, DateTime CachedTimeUtc, string UserToken)> _buyCodeResponseCache = new();
    private Grid _layoutGrid = null!;
    private Border _leftPopup = null!;
    private Border _rightPopup = null!;
    private WrapPanel _priceWrap = null!;
    /// <summary>
    /// Builds a data helper from a path under the application base directory and reuses the static
    /// shared HttpClient for every window instance.
    /// </summary>
    public VipPurchaseWindow() : this(new DataHelper20251029(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringTable.aac(-1623130445), StringTable.aac(-1623132927))), _httpClient)
    { }
    internal VipPurchaseWindow(DataHelper20251029 dataHelper, HttpClient httpClient)
    {
        // Both checks run before any field is assigned, so a null argument fails fast without
        // building any UI.
        ArgumentNullException.ThrowIfNull(dataHelper);
        ArgumentNullException.ThrowIfNull(httpClient);
        _httpClientOwner = httpClient;
        _systemInfoBll = new(dataHelper);
        _userInfoBll = new(dataHelper);
        Title = StringTable.aac(-1623171982);
        // Width is the work area minus 32, clamped to 320..960. A 1366-wide work area gives 960,
        // and a 600-wide one gives 568. Height works the same way within 360..720.
        Width = Math.Min(960, Math.Max(320, SystemParameters.WorkArea.Width - 32));
        Height = Math.Min(720, Math.Max(360, SystemParameters.WorkArea.Height - 32));
        // The minimum never exceeds the computed size. On a 568-wide window MinWidth becomes 568
        // instead of 680.
        MinWidth = Math.Min(680, Width);
        MinHeight = Math.Min(520, Height);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = PageSurface;
        Foreground = TextPrimary;
        FontFamily = new FontFamily(StringTable.aac(-1623132993));
        UseLayoutRounding = true;
        ThemeHelper.ri(this);
        // The grid is created before the cards because each card sets its own Grid column.
        // CreateLeftPriceCard also assigns _priceWrap, which ApplyResponsiveLayout reads.
        _layoutGrid = CreateLayout();
        _leftPopup = CreateLeftPriceCard();
        // Building the right card also builds the status, selection and order panels. Those panels
        // assign the text and image fields that RefreshBuyCodeAsync writes, and they read the
        // local system and user rows.
        _rightPopup = CreateRightOrderCard();
        _layoutGrid.Children.Add(_leftPopup);
        _layoutGrid.Children.Add(_rightPopup);
        ScrollViewer scrollViewer = new()
        {
            Content = _layoutGrid,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = PageSurface,
            Resources = { { typeof(ScrollBar), BrushHelper.py() } }
        };
        Content = scrollViewer;
        _layoutGrid.SizeChanged += OnLayoutSizeChanged;
        // ActualWidth is still zero before the first layout pass, so the first layout uses the
        // window width minus 48, the grid's 24 margin on each side. It must run after both cards
        // exist because it moves _rightPopup and resizes _priceWrap.
        ApplyResponsiveLayout(Width - 48d);
        // The first fetch waits for Loaded. Until then the window only builds its controls.
        Loaded += OnInitialDataLoaded;
    }
    /// <summary>
    /// A single client shared by all instances. CreateHttpClient sets its timeout and user agent
    /// once.
    /// </summary>
    private static readonly HttpClient _httpClient = CreateHttpClient();
    private static readonly Brush PageSurface = BrushHelper.dbl("#FFFFFFFF");
    private static readonly Brush CardSurface1 = BrushHelper.dbl("#FF14262C");
    private static readonly Brush ElevatedSurface = BrushHelper.dbl("#FFE8F3F2");
    private static readonly Brush TextPrimary = BrushHelper.dbl(StringTable.aac(-1623186878));
    private static readonly Brush TextMuted = BrushHelper.dbl("#FF8CE9CA");
    private static readonly Brush OutlineBrush = BrushHelper.dbl("#FF8CE9CA");
    private static readonly Brush AccentBrush = BrushHelper.dbl("#FF007F74");
    /// <summary>
    /// A precomputed blend of 10% accent over the card colour. It relies on AccentBrush and
    /// CardSurface1 being set already, which holds because static fields initialise in declaration
    /// order.
    /// </summary>
    private static readonly Brush SelectedCardSurface = Blend(0.10, CardSurface1);
    /// <summary>
    /// The flag is set before the await. Loaded can be raised more than once, and a second event
    /// then returns at once instead of starting a parallel fetch.
    /// </summary>
    private async void OnInitialDataLoaded(object sender, RoutedEventArgs e)
    {
        if (_hasBootstrappedBuyCode || _isClosing)
        {
            return;
        }
        _hasBootstrappedBuyCode = true;
        await RefreshBuyCodeAsync();
    }
    /// <summary>
    /// A request counts as current only if the window is open, no newer refresh or close has bumped
    /// the generation, and the token stored locally still equals the one the request used. A logout
    /// or an account switch therefore voids in-flight results.
    /// </summary>
    private bool IsCurrentBuyCodeRequest(int generation, string userToken)
    {
        return !_isClosing && generation == _queryGeneration && _systemInfoBll.GetTop1Model()?.si_ui_token == userToken;
    }
    private async Task RefreshBuyCodeAsync()
    {
        if (_isClosing)
        {
            return;
        }
        // Generation and plan are captured before any await, so later checks and the cache key
        // refer to this run even if the user switches plans meanwhile.
        int generation = ++_queryGeneration;
        string membershipPlan = _selectedMembershipPlan;
        // The old timer is stopped and the order id cleared first, so the previous code's poll
        // cannot report a payment for a code that is no longer shown.
        StopBuyCodeRefreshTimer();
        _activeOrderId = string.Empty;
        _qrImage.Source = null;
        _qrImage.Visibility = Visibility.Collapsed;
        _qrCodeFallbackText.Visibility = Visibility.Visible;
        _qrCodeFallbackText.Text = StringTable.aac(-1623186995);
        _amountText.Text = StringTable.aac(-1623186986);
        string userToken = string.Empty;
        try
        {
            // The token is read fresh from the local store on every run. An empty or whitespace
            // token throws, and the catch below shows that message in the fallback text.
            userToken = _systemInfoBll.GetTop1Model()?.si_ui_token ?? string.Empty;
            if (string.IsNullOrWhiteSpace(userToken))
            {
                throw new InvalidOperationException(StringTable.aac(-1623186963));
            }
            // A second refresh waits here and then rechecks currency. If a newer run has
            // superseded it, it returns without fetching.
            await _buyCodeGate.WaitAsync();
            BuyWPFVipResponse response;
            DateTime cachedTimeUtc;
            try
            {
                if (!IsCurrentBuyCodeRequest(generation, userToken))
                {
                    return;
                }
                // On a cache hit no request is sent. An annual code fetched three minutes ago
                // under the same token is reused; at five minutes, or under another token, it is
                // fetched again.
                if (_buyCodeResponseCache.TryGetValue(membershipPlan, out var cached) && cached.UserToken == userToken && DateTime.UtcNow - cached.CachedTimeUtc < TimeSpan.FromMinutes(5))
                {
                    response = cached.Data;
                    cachedTimeUtc = cached.CachedTimeUtc;
                }
                else
                {
                    // The request body carries the token, the constant 2 and the plan identifier.
                    string json = JsonConvert.SerializeObject(new TokenPlanRequest<string, int, string>(userToken, 2, membershipPlan));
                    using StringContent content = new(json, Encoding.UTF8, StringTable.aac(-1623186956));
                    using HttpResponseMessage httpResponse = await _httpClientOwner.PostAsync(ApiConfig.Api_BuyWPFVip(), content);
                    httpResponse.EnsureSuccessStatusCode();
                    var result = JsonConvert.DeserializeObject<JsonDetailResponse<BuyWPFVipResponse>>(await httpResponse.Content.ReadAsStringAsync());
                    // Checked again after the awaits, because a newer refresh or a close may have
                    // happened while the request was in flight.
                    if (!IsCurrentBuyCodeRequest(generation, userToken))
                    {
                        return;
                    }
                    // A token error sends the user to login instead of showing an error. Nothing
                    // is cached for this run.
                    if (result?.Status == ApiStatusCode.Status_Token_Err)
                    {
                        ShowLoginRequired();
                        return;
                    }
                    if (result?.Status != ApiStatusCode.Status_Success || result.obj == null)
                    {
                        throw new InvalidOperationException(result?.Message ?? StringTable.aac(-1623187427));
                    }
                    response = result.obj;
                    bool planMatches;
                    // The server's answer must match the plan that was asked for. Annual requires
                    // an empty or annual plan id, a positive annual price and a charged amount
                    // equal to it: 99 charged against an annual price of 99 passes, 365 against 99
                    // fails. Lifetime renewal requires the exact plan id and a charged amount of
                    // exactly 365.
                    if (membershipPlan == MembershipPlanAnnual)
                    {
                        bool isAnnualPlan = string.IsNullOrEmpty(response.membership_plan) || response.membership_plan == MembershipPlanAnnual;
                        bool hasAnnualPrice = response.annual_vip_money > 0m;
                        bool priceMatches = response.wpf_vip_money == response.annual_vip_money;
                        planMatches = isAnnualPlan & hasAnnualPrice & priceMatches;
                    }
                    else
                    {
                        planMatches = response.membership_plan == MembershipPlanLifetimeRenew && response.wpf_vip_money == 365m;
                    }
                    if (!planMatches)
                    {
                        throw new InvalidOperationException(membershipPlan == MembershipPlanAnnual ? StringTable.aac(-1623187319) : StringTable.aac(-1623187392));
                    }
                    // A payable code also needs a positive amount, an order number to poll and a
                    // payment URL to encode. Without any of these nothing can be shown or tracked.
                    if (response.wpf_vip_money <= 0m || string.IsNullOrWhiteSpace(response.td_num) || string.IsNullOrWhiteSpace(response.wx_pay_code_url))
                    {
                        throw new InvalidOperationException(StringTable.aac(-1623187274));
                    }
                    // Only validated responses reach the cache. They are stored with this fetch
                    // time, which later drives the expiry.
                    cachedTimeUtc = DateTime.UtcNow;
                    _buyCodeResponseCache[membershipPlan] = (response, cachedTimeUtc, userToken);
                }
            }
            finally
            {
                // The gate is released in finally, so a failed fetch or an early return still lets
                // a waiting refresh proceed.
                _buyCodeGate.Release();
            }
            if (!IsCurrentBuyCodeRequest(generation, userToken))
            {
                return;
            }
            // Status and prices are updated first, then the amount and the QR image. Order id,
            // token and time are committed last because StartPollTimer needs _activeOrderId to be
            // set.
            ApplyBuyCodeResponse(response);
            _amountText.Text = StringTable.aac(-1623187221) + response.wpf_vip_money.ToString(StringTable.aac(-1623187230), CultureInfo.InvariantCulture);
            // The QR image encodes the payment URL that the server returned.
            _qrImage.Source = CreateQrBitmap(response.wx_pay_code_url);
            _qrImage.Visibility = Visibility.Visible;
            _qrCodeFallbackText.Visibility = Visibility.Collapsed;
            _activeOrderId = response.td_num;
            _activeUserToken = userToken;
            _qrGeneratedTimeUtc = cachedTimeUtc;
            StartPollTimer();
        }
        catch (Exception ex)
        {
            // Errors from superseded runs are dropped. Network failures and timeouts, which
            // HttpClient reports as TaskCanceledException, show a fixed message; other exceptions
            // show their own message.
            if (!_isClosing && generation == _queryGeneration)
            {
                _qrCodeFallbackText.Text = ex is HttpRequestException or TaskCanceledException ? StringTable.aac(-1623187201) : ex.Message;
            }
        }
    }
    private void ApplyBuyCodeResponse(BuyWPFVipResponse response)
    {
        string userName = _currentUser?.ui_name ?? string.Empty;
        // When the expiry parses with the invariant culture it is shown as a short date in the
        // current culture; otherwise the raw server string is shown.
        string expireText = DateTime.TryParse(response.vip_endtime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsedTime) ? parsedTime.ToShortDateString() : response.vip_endtime;
        // The level suffix is added only when the server sends a level name.
        string levelSuffix = string.IsNullOrWhiteSpace(response.membership_level_name) ? string.Empty : StringTable.aac(-1623167390) + response.membership_level_name + StringTable.aac(-1623167427);
        _statusText.Text = StringTable.aac(-1623186834) + userName + levelSuffix + StringTable.aac(-1623186823) + expireText;
        // A price text is overwritten only when the server gives a positive price, so zero or a
        // missing value keeps the previous text. The annual note is reset every time.
        if (response.annual_vip_money > 0m)
        {
            _annualPriceText.Text = StringTable.aac(-1623171974) + response.annual_vip_money.ToString(StringTable.aac(-1623133213), CultureInfo.InvariantCulture) + StringTable.aac(-1623186804);
        }
        _annualNoteText.Text = StringTable.aac(-1623186791);
        if (response.lifetime_vip_money > 0m)
        {
            _lifetimePriceText.Text = StringTable.aac(-1623171974) + response.lifetime_vip_money.ToString(StringTable.aac(-1623187230), CultureInfo.InvariantCulture);
        }
    }
    /// <summary>
    /// Runs after a confirmed payment. It posts the token and a fixed action to the buy endpoint,
    /// parses vip_endtime, writes it to the local store, then refreshes the status line. It returns
    /// false with no side effects when the request has been superseded. A failure status, an
    /// unparseable date or an update that changes no rows throws into OnPollTimerTick's catch, and
    /// the next tick tries again.
    /// </summary>
    private async Task<bool> SyncWalletExpireTimeAfterPaymentAsync(int generation, string userToken)
    {
        string json = JsonConvert.SerializeObject(new TwoFieldRequest<string, string>(userToken, StringTable.aac(-1623186553)));
        using StringContent content = new(json, Encoding.UTF8, StringTable.aac(-1623186956));
        using HttpResponseMessage httpResponse = await _httpClientOwner.PostAsync(ApiConfig.Api_BuyWPFVip(), content);
        httpResponse.EnsureSuccessStatusCode();
        var result = JsonConvert.DeserializeObject<JsonDetailResponse<BuyWPFVipResponse>>(await httpResponse.Content.ReadAsStringAsync());
        if (!IsCurrentBuyCodeRequest(generation, userToken))
        {
            return false;
        }
        if (result?.Status != ApiStatusCode.Status_Success || result.obj == null)
        {
            throw new InvalidOperationException(result?.Message ?? StringTable.aac(-1623186517));
        }
        if (!DateTime.TryParse(result.obj.vip_endtime, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime endTime))
        {
            throw new InvalidOperationException(StringTable.aac(-1623186510));
        }
        // An update count of zero or less is treated as failure, so the window never reports
        // success while the local expiry is unchanged.
        if (_systemInfoBll.UpdateEndTime(endTime) <= 0)
        {
            throw new InvalidOperationException(StringTable.aac(-1623186453));
        }
        // The status line is rebuilt from the post-payment response, so the new expiry shows
        // immediately.
        ApplyBuyCodeResponse(result.obj);
        return true;
    }
    /// <summary>
    /// Any existing timer is always stopped first, so at most one poll timer exists. No timer
    /// starts without an order id or after close.
    /// </summary>
    private void StartPollTimer()
    {
        StopBuyCodeRefreshTimer();
        if (_isClosing || string.IsNullOrEmpty(_activeOrderId))
        {
            return;
        }
        // DispatcherTimer ticks on the UI thread, so the tick handler can touch fields and
        // controls without marshalling.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _pollTimer.Tick += OnPollTimerTick;
        _pollTimer.Start();
    }
    private void StopBuyCodeRefreshTimer()
    {
        // With no timer this does nothing. Otherwise the handler is unhooked and the field nulled,
        // so a tick already queued fails the ReferenceEquals check in OnPollTimerTick.
        if (_pollTimer is not { } timer)
        {
            return;
        }
        timer.Stop();
        timer.Tick -= OnPollTimerTick;
        _pollTimer = null;
    }
    private async void OnPollTimerTick(object? sender, EventArgs e)
    {
        // Ticks from a timer that has been replaced or stopped are ignored.
        if (sender is not DispatcherTimer timer || !ReferenceEquals(timer, _pollTimer))
        {
            return;
        }
        // State is captured before the await, so the checks after it can tell whether a refresh
        // replaced the order meanwhile.
        int generation = _queryGeneration;
        string orderId = _activeOrderId;
        string userToken = _activeUserToken;
        // The timer is stopped while the request runs, so a slow response never overlaps a second
        // tick. It is restarted at the end only if still current.
        timer.Stop();
        // Same 5-minute lifetime as the cache. The payment status is still checked on this tick,
        // so a payment made just before expiry is not missed.
        bool expired = DateTime.UtcNow - _qrGeneratedTimeUtc >= TimeSpan.FromMinutes(5);
        bool paid = false;
        try
        {
            string json = JsonConvert.SerializeObject(new ThreeFieldRequest<string, string, string>(userToken, StringTable.aac(-1623186639), orderId));
            using StringContent content = new(json, Encoding.UTF8, StringTable.aac(-1623186956));
            using HttpResponseMessage httpResponse = await _httpClientOwner.PostAsync(ApiConfig.Api_TransactionDetailManage(), content);
            httpResponse.EnsureSuccessStatusCode();
            var result = JsonConvert.DeserializeObject<JsonDetailResponse<TransactionDetailModel>>(await httpResponse.Content.ReadAsStringAsync());
            // The order id is compared as well, because a refresh can replace the order while the
            // token and generation checks still pass.
            if (!IsCurrentBuyCodeRequest(generation, userToken) || orderId != _activeOrderId)
            {
                return;
            }
            // A payment counts only when the call succeeded, the transaction status is success and
            // the returned order number equals the one that was polled.
            paid = result?.Status == ApiStatusCode.Status_Success
                && result.obj?.td_status == TransactionDetailStatus.Status_Success
                && result.obj.td_num == orderId;
            if (paid && await SyncWalletExpireTimeAfterPaymentAsync(generation, userToken))
            {
                // The whole cache is cleared, not just the selected plan, so the next refresh
                // fetches new codes for either plan after the purchase.
                StopBuyCodeRefreshTimer();
                _buyCodeResponseCache.Clear();
                _qrImage.Visibility = Visibility.Collapsed;
                _qrCodeFallbackText.Text = StringTable.aac(-1623186623);
                _qrCodeFallbackText.Visibility = Visibility.Visible;
                DarkMessageBox.Show(StringTable.aac(-1623186592), StringTable.aac(-1623130117), MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                return;
            }
        }
        catch
        {
        }
        // The cached entry for the plan is dropped so the next refresh fetches a new code instead
        // of redisplaying the expired one. A paid order keeps polling until its sync succeeds.
        if (expired && !paid && IsCurrentBuyCodeRequest(generation, userToken) && ReferenceEquals(timer, _pollTimer))
        {
            StopBuyCodeRefreshTimer();
            _buyCodeResponseCache.Remove(_selectedMembershipPlan);
            _qrImage.Visibility = Visibility.Collapsed;
            _qrCodeFallbackText.Text = StringTable.aac(-1623186660);
            _qrCodeFallbackText.Visibility = Visibility.Visible;
            return;
        }
        // The timer is restarted only while the request is current and this timer is still the
        // active one; otherwise the tick ends with it stopped.
        if (IsCurrentBuyCodeRequest(generation, userToken) && ReferenceEquals(timer, _pollTimer))
        {
            timer.Start();
        }
    }
    /// <summary>
    /// Stops polling, warns the user, opens a login window flagged to open the next window, then
    /// closes every other window. MainWindow3 instances are hidden instead of closed. This window
    /// is among those closed, so OnClosed runs.
    /// </summary>
    private void ShowLoginRequired()
    {
        StopBuyCodeRefreshTimer();
        DarkMessageBox.Show(StringTable.aac(-1623186776), StringTable.aac(-1623130117), MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.None);
        LoginWindow loginWindow = new();
        loginWindow.SetOpenNextWindow(true);
        loginWindow.Show();
        // The window list is copied with ToList because closing windows changes
        // Application.Windows while it is being enumerated.
        foreach (Window window in Application.Current.Windows.Cast<Window>().ToList())
        {
            if (!ReferenceEquals(window, loginWindow))
            {
                if (window is MainWindow3)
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
    /// The generation is bumped so every in-flight request fails its currency check when it
    /// resumes. Clearing the cache and unhooking Loaded means a closed window keeps no codes and
    /// starts no fetch.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _isClosing = true;
        _queryGeneration++;
        StopBuyCodeRefreshTimer();
        _buyCodeResponseCache.Clear();
        Loaded -= OnInitialDataLoaded;
        base.OnClosed(e);
    }
    /// <summary>
    /// Encodes the text as a 200 by 200 QR code with a one-module margin and error-correction level
    /// Q, with the character set taken from the string table.
    /// </summary>
    private BitmapSource CreateQrBitmap(string content)
    {
        ZXing.BarcodeWriterPixelData writer = new()
        {
            Format = ZXing.BarcodeFormat.QR_CODE,
            Options = new ZXing.QrCode.QrCodeEncodingOptions { Height = 200, Width = 200, Margin = 1, CharacterSet = StringTable.aac(-1623186737), ErrorCorrection = ZXing.QrCode.Internal.ErrorCorrectionLevel.Q }
        };
        var pixelData = writer.Write(content);
        // The pixel data is BGRA, four bytes per pixel, so the stride is width times 4: a
        // 200-pixel-wide result gives 800 bytes per row.
        var bitmap = BitmapSource.Create(pixelData.Width, pixelData.Height, 96, 96, PixelFormats.Bgra32, null, pixelData.Pixels, pixelData.Width * 4);
        // Freezing makes the bitmap immutable and usable from any thread.
        bitmap.Freeze();
        return bitmap;
    }
    private static HttpClient CreateHttpClient()
    {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
        // An HTTP request that runs past 15 seconds surfaces as TaskCanceledException, which
        // RefreshBuyCodeAsync turns into its network message.
        var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.aac(-1623186725));
        return httpClient;
    }
    /// <summary>
    /// Two columns, 240 fixed and star, and two auto rows. ApplyResponsiveLayout rewrites the
    /// column widths and moves the right card between them.
    /// </summary>
    private Grid CreateLayout()
    {
        Grid grid = new()
        {
            Margin = new Thickness(24),
            Background = PageSurface
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(240)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        grid.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });
        return grid;
    }
    private void ApplyResponsiveLayout(double totalWidth)
    {
        // Below 700 the layout stacks. At 650: column 0 becomes star, column 1 becomes zero and
        // the right card moves to row 1 under the left card; leftWidth is 650-42=608, and since
        // 650≥500 each feature item is floor(304)=304, giving two feature columns. At 480 the
        // items are 438 wide, one per row. When wide, each item is 220-42=178.
        bool stacked = totalWidth < 700;
        _layoutGrid.ColumnDefinitions[0].Width = stacked ? new GridLength(1, GridUnitType.Star) : new GridLength(240);
        _layoutGrid.ColumnDefinitions[1].Width = stacked ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        Grid.SetColumn(_rightPopup, stacked ? 0 : 1);
        Grid.SetRow(_rightPopup, stacked ? 1 : 0);
        _leftPopup.Margin = stacked ? new Thickness(0, 0, 0, 20) : new Thickness(0, 0, 20, 0);
        // Math.Max keeps ItemWidth at least 1 even when the grid width is tiny or zero.
        double leftWidth = Math.Max(1, (stacked ? totalWidth : 220) - 42);
        _priceWrap.ItemWidth = stacked && totalWidth >= 500 ? Math.Floor(leftWidth / 2) : leftWidth;
    }
    /// <summary>
    /// Builds the feature card: heading, subtitle, a one-pixel divider, a label, then twelve
    /// check-marked lines in _priceWrap, whose item width ApplyResponsiveLayout controls.
    /// </summary>
    private Border CreateLeftPriceCard()
    {
        Border border = CreateCardBorder(new Thickness(20));
        border.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetColumn(border, 0);
        StackPanel content = new();
        content.Children.Add(CreateAccentText(StringTable.aac(-1623186711), 22, ((SolidColorBrush)AccentBrush).Color));
        content.Children.Add(CreateMutedText(StringTable.aac(-1623186694), 13, ((SolidColorBrush)TextMuted).Color));
        content.Children.Add(CreateDivider(0, 1, OutlineBrush));
        content.Children.Add(CreateAccentText(StringTable.aac(-1623188215), 14, ((SolidColorBrush)TextPrimary).Color));
        _priceWrap = new WrapPanel
        {
            Margin = new Thickness(0, 4, 0, 0)
        };
        string[] items = [StringTable.aac(-1623188198), StringTable.aac(-1623188181), StringTable.aac(-1623188164), StringTable.aac(-1623188159),
            StringTable.aac(-1623188120), StringTable.aac(-1623188107), StringTable.aac(-1623188066), StringTable.aac(-1623188057),
            StringTable.aac(-1623188024), StringTable.aac(-1623188015), StringTable.aac(-1623187974), StringTable.aac(-1623188473)];
        foreach (string item in items)
        {
            _priceWrap.Children.Add(CreateFeatureText(item, ((SolidColorBrush)TextPrimary).Color));
        }
        content.Children.Add(_priceWrap);
        border.Child = content;
        return border;
    }
    private Border CreateRightOrderCard()
    {
        Border border = new();
        Grid.SetColumn(border, 1);

        StackPanel content = new()
        {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(0)
        };

        content.Children.Add(CreateStatusCard());
        content.Children.Add(CreateSelectionCards());
        content.Children.Add(CreateNoticeText());
        content.Children.Add(CreateOrderPanel());
        border.Child = content;
        return border;
    }
    /// <summary>
    /// Reads the local wallet and user rows. The status line first shows the stored expiry;
    /// ApplyBuyCodeResponse replaces it once the server answers.
    /// </summary>
    private Border CreateStatusCard()
    {
        SystemInfoModel currentWallet = _systemInfoBll.GetTop1Model();
        _currentUser = _userInfoBll.GetTop1Model(string.Empty);
        Grid contentGrid = new();
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        Ellipse ellipse = new()
        {
            Width = 20,
            Height = 20,
            Fill = AccentBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        contentGrid.Children.Add(ellipse);
        string members = StringTable.aac(-1623186834);
        if (_currentUser != null)
        {
            members += _currentUser.ui_name + StringTable.aac(-1623134809);
        }
        _statusText = new TextBlock
        {
            Text = members + StringTable.aac(-1623188460) + Convert.ToDateTime(currentWallet.si_etime).ToShortDateString(),
            FontSize = 13,
            Foreground = TextPrimary,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(_statusText, 1);
        contentGrid.Children.Add(_statusText);
        Border statusBorder = CreateCardBorder(new Thickness(18, 14, 18, 14));
        statusBorder.Child = contentGrid;
        return statusBorder;
    }
    private Grid CreateSelectionCards()
    {
        Grid grid = new()
        {
            Margin = new Thickness(0, 20, 0, 12)
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        // Each card carries its plan id as Tag. The empty originalPriceNotice means no
        // strikethrough line is added, and the out parameters hand back the price, note and button
        // controls for later updates.
        _annualYearCard = CreateSelectCard(MembershipPlanAnnual, StringTable.aac(-1623188423), StringTable.aac(-1623188406), string.Empty, StringTable.aac(-1623186791), out _annualPriceText, out _annualNoteText, out _annualYearButton);
        _lifetimeRenewCard = CreateSelectCard(MembershipPlanLifetimeRenew, StringTable.aac(-1623188391), StringTable.aac(-1623188374), string.Empty, StringTable.aac(-1623188377), out _lifetimePriceText, out _lifetimeNoteText, out _lifetimeRenewButton);
        _annualYearCard.Margin = new Thickness(0, 0, 8, 0);
        _lifetimeRenewCard.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(_lifetimeRenewCard, 1);
        grid.Children.Add(_annualYearCard);
        grid.Children.Add(_lifetimeRenewCard);
        // The annual card is checked before the Checked handlers are attached, so this initial
        // selection does not run OnSelectionChanged.
        _annualYearButton.IsChecked = true;
        // UpdateCardState runs here once so the cards show the starting selection before any user
        // input.
        UpdateCardState();
        _annualYearButton.Checked += OnSelectionChanged;
        _lifetimeRenewButton.Checked += OnSelectionChanged;
        return grid;
    }
    /// <summary>
    /// Both buttons share a group name, so only the newly checked one raises Checked. Before the
    /// first load only the card styling changes.
    /// </summary>
    private async void OnSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string membershipPlan } || _isClosing)
        {
            return;
        }
        _selectedMembershipPlan = membershipPlan;
        UpdateCardState();
        if (_hasBootstrappedBuyCode)
        {
            await RefreshBuyCodeAsync();
        }
    }
    private TextBlock CreateNoticeText()
    {
        return new TextBlock
        {
            Text = StringTable.aac(-1623188315),
            FontSize = 12,
            Foreground = TextMuted,
            TextWrapping = TextWrapping.Wrap
        };
    }
    /// <summary>
    /// Builds the payment panel. The fallback text and the QR image overlap in one 120 by 120 grid
    /// and take turns being visible; RefreshBuyCodeAsync and the poll tick flip them.
    /// </summary>
    private Border CreateOrderPanel()
    {
        Border orderBorder = CreateCardBorder(new Thickness(20));
        orderBorder.Margin = new Thickness(0, 18, 0, 0);
        StackPanel content = new()
        {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(0)
        };
        content.Children.Add(new TextBlock
        {
            Text = StringTable.aac(-1623188264),
            FontSize = 15,
            Foreground = TextPrimary,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0)
        });
        Grid payGrid = new()
        {
            Margin = new Thickness(0, 18, 0, 0)
        };
        payGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });
        payGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        Grid qrGrid = new()
        {
            Width = 120,
            Height = 120
        };
        _qrCodeFallbackText = new TextBlock
        {
            Text = StringTable.aac(-1623188249),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = BrushHelper.dbl(StringTable.aac(-1623187700)),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(6),
            FontSize = 12
        };
        _qrImage = new Image
        {
            Stretch = Stretch.Uniform,
            Visibility = Visibility.Collapsed
        };
        // Nearest-neighbour scaling keeps the QR modules sharp when the 200-pixel bitmap is shrunk
        // to fit the 120-pixel area.
        RenderOptions.SetBitmapScalingMode(_qrImage, BitmapScalingMode.NearestNeighbor);
        // The fallback text sits in a ScrollViewer so a long error message can scroll inside the
        // fixed square.
        qrGrid.Children.Add(new ScrollViewer
        {
            Content = _qrCodeFallbackText,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        qrGrid.Children.Add(_qrImage);
        Border qrBorder = new()
        {
            Name = StringTable.aac(-1623187682),
            Width = 136,
            Height = 136,
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 20, 0),
            Background = Brushes.White,
            Child = qrGrid
        };
        payGrid.Children.Add(qrBorder);
        StackPanel amountPanel = new()
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(amountPanel, 1);
        amountPanel.Children.Add(new TextBlock
        {
            Text = StringTable.aac(-1623187674),
            FontSize = 12,
            Foreground = TextMuted,
            Margin = new Thickness(0, 0, 0, 6)
        });
        Grid amountGrid = new();
        _amountText = new TextBlock
        {
            Text = StringTable.aac(-1623187657),
            FontSize = 30,
            FontWeight = FontWeights.SemiBold,
            Foreground = AccentBrush,
            TextWrapping = TextWrapping.Wrap
        };
        amountGrid.Children.Add(_amountText);
        amountPanel.Children.Add(amountGrid);
        Button refreshButton = new()
        {
            Content = StringTable.aac(-1623187633),
            Style = CreateButtonStyle(),
            FontSize = 13,
            MinHeight = 36,
            MinWidth = 112,
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 12, 0, 0),
            Cursor = Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The button forces a new request for the selected plan through RefreshButton_Click.
        refreshButton.Click += RefreshButton_Click;
        amountPanel.Children.Add(refreshButton);
        payGrid.Children.Add(amountPanel);
        content.Children.Add(payGrid);
        TextBlock linkText = new()
        {
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 18, 0, 0)
        };
        Hyperlink link = new(new Run(StringTable.aac(-1623187618)))
        {
            Foreground = AccentBrush
        };
        linkText.Inlines.Add(link);
        link.Click += OnHelpLinkClick;
        content.Children.Add(linkText);
        orderBorder.Child = content;
        return orderBorder;
    }
    /// <summary>
    /// Wraps a custom-templated RadioButton in a card Border. The strikethrough line is added only
    /// when originalPriceNotice is not blank, and the out parameters return the controls that
    /// ApplyBuyCodeResponse and UpdateCardState change later.
    /// </summary>
    private Border CreateSelectCard(string membershipPlan, string title, string priceNotice, string originalPriceNotice, string richContentNote, out TextBlock priceText, out TextBlock noteText, out RadioButton radioButton)
    {
        Border cardBorder = CreateCardBorder(new Thickness(0));
        cardBorder.MinHeight = 172d;
        StackPanel content = new();
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            Foreground = TextPrimary,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        priceText = new TextBlock
        {
            Text = priceNotice,
            FontSize = 28,
            FontWeight = FontWeights.SemiBold,
            Foreground = AccentBrush,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 14, 0d, 0d)
        };
        content.Children.Add(priceText);
        if (!string.IsNullOrWhiteSpace(originalPriceNotice))
        {
            content.Children.Add(new TextBlock
            {
                Text = originalPriceNotice,
                FontSize = 12,
                Foreground = TextMuted,
                TextDecorations = TextDecorations.Strikethrough,
                Margin = new Thickness(0, 6, 0d, 0d)
            });
        }
        noteText = new TextBlock
        {
            Text = richContentNote,
            FontSize = 12,
            Foreground = TextMuted,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0d, 0d)
        };
        content.Children.Add(noteText);
        RadioButton card = new()
        {
            Tag = membershipPlan,
            GroupName = StringTable.aac(-1623188338),
            Content = content,
            Foreground = TextPrimary,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            Cursor = Cursors.Hand,
            Style = CreateSelectCardStyle()
        };
        radioButton = card;
        // The automation name is the card title, so assistive tools announce the plan rather than
        // the whole content tree.
        AutomationProperties.SetName(radioButton, title);
        cardBorder.Child = radioButton;
        return cardBorder;
    }
    /// <summary>
    /// Reapplies the layout on every size change of the grid, using its actual width.
    /// </summary>
    private void OnLayoutSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ApplyResponsiveLayout(_layoutGrid.ActualWidth);
    }
    /// <summary>
    /// The selected card gets the accent border and the blended surface; the other gets the outline
    /// and the plain surface.
    /// </summary>
    private void UpdateCardState()
    {
        _annualYearCard.BorderBrush = _selectedMembershipPlan == MembershipPlanAnnual ? AccentBrush : OutlineBrush;
        _annualYearCard.Background = _selectedMembershipPlan == MembershipPlanAnnual ? SelectedCardSurface : CardSurface1;
        _lifetimeRenewCard.BorderBrush = _selectedMembershipPlan == MembershipPlanLifetimeRenew ? AccentBrush : OutlineBrush;
        _lifetimeRenewCard.Background = _selectedMembershipPlan == MembershipPlanLifetimeRenew ? SelectedCardSurface : CardSurface1;
    }
    private static Border CreateCardBorder(Thickness padding)
    {
        return new Border
        {
            Background = CardSurface1,
            BorderBrush = OutlineBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = padding
        };
    }
    private TextBlock CreateMutedText(string text, double size, Color color)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = new SolidColorBrush(color),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0)
        };
    }
    private Border CreateDivider(double marginX, double height, Brush background)
    {
        return new Border
        {
            Height = height,
            Background = background,
            Margin = new Thickness(marginX, 18, marginX, 18)
        };
    }
    private TextBlock CreateAccentText(string text, double size, Color color)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = new SolidColorBrush(color),
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        };
    }
    /// <summary>
    /// Blends each channel linearly as accent×amount + base×(1−amount), rounded, and the result is
    /// always opaque. With 0.10 over the card colour, red is 0×0.1 + 20×0.9 = 18.
    /// </summary>
    private static Brush Blend(double amount, Brush color)
    {
        Color accent = ((SolidColorBrush)AccentBrush).Color;
        Color baseColor = ((SolidColorBrush)color).Color;
        SolidColorBrush result = new(Color.FromRgb((byte)Math.Round((accent.R * amount) + (baseColor.R * (1 - amount))), (byte)Math.Round((accent.G * amount) + (baseColor.G * (1 - amount))), (byte)Math.Round((accent.B * amount) + (baseColor.B * (1 - amount)))));
        result.Freeze();
        return result;
    }
    /// <summary>
    /// The template is a rounded Border holding the content and a 10-pixel ring marker at the top
    /// right. The marker has a name so the checked trigger can fill and stroke it with the accent;
    /// hover changes the background and keyboard focus sets the accent border.
    /// </summary>
    private static Style CreateSelectCardStyle()
    {
        Style style = new(typeof(RadioButton));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, Brushes.Transparent));
        ControlTemplate template = new(typeof(RadioButton));
        FrameworkElementFactory borderFactory = new(typeof(Border));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(11));
        borderFactory.SetValue(Border.PaddingProperty, new Thickness(16));
        borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        FrameworkElementFactory gridFactory = new(typeof(Grid));
        FrameworkElementFactory contentFactory = new(typeof(ContentPresenter));
        contentFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 14, 0));
        gridFactory.AppendChild(contentFactory);
        FrameworkElementFactory markerFactory = new(typeof(Ellipse), StringTable.aac(-1623188335));
        markerFactory.SetValue(FrameworkElement.WidthProperty, 10d);
        markerFactory.SetValue(FrameworkElement.HeightProperty, 10d);
        markerFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        markerFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        markerFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 0));
        markerFactory.SetValue(Shape.StrokeProperty, TextMuted);
        markerFactory.SetValue(Shape.StrokeThicknessProperty, 1.5);
        markerFactory.SetValue(Shape.FillProperty, Brushes.Transparent);
        gridFactory.AppendChild(markerFactory);
        borderFactory.AppendChild(gridFactory);
        template.VisualTree = borderFactory;
        Trigger checkedTrigger = new()
        {
            Property = ToggleButton.IsCheckedProperty,
            Value = true
        };
        checkedTrigger.Setters.Add(new Setter(Shape.FillProperty, AccentBrush, StringTable.aac(-1623188335)));
        checkedTrigger.Setters.Add(new Setter(Shape.StrokeProperty, AccentBrush, StringTable.aac(-1623188335)));
        template.Triggers.Add(checkedTrigger);
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        Trigger mouseOverTrigger = new()
        {
            Property = UIElement.IsMouseOverProperty,
            Value = true
        };
        mouseOverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, ElevatedSurface));
        style.Triggers.Add(mouseOverTrigger);
        Trigger focusWithin = new()
        {
            Property = UIElement.IsKeyboardFocusWithinProperty,
            Value = true
        };
        focusWithin.Setters.Add(new Setter(Control.BorderBrushProperty, AccentBrush));
        style.Triggers.Add(focusWithin);
        return style;
    }
    /// <summary>
    /// Accent button with white text. Hover and pressed mix 88% and 78% accent into white, focus
    /// thickens the border to 2, and disabled drops the opacity to 0.45.
    /// </summary>
    private static Style CreateButtonStyle()
    {
        Style style = new(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, AccentBrush));
        style.Setters.Add(new Setter(Control.ForegroundProperty, PageSurface));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, AccentBrush));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
        ControlTemplate template = new(typeof(Button));
        FrameworkElementFactory borderFactory = new(typeof(Border));
        borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        FrameworkElementFactory contentFactory = new(typeof(ContentPresenter));
        contentFactory.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
        contentFactory.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        contentFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        borderFactory.AppendChild(contentFactory);
        template.VisualTree = borderFactory;
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        (DependencyProperty property, Brush background)[] triggers = [(UIElement.IsMouseOverProperty, Blend(0.88, PageSurface)), (ButtonBase.IsPressedProperty, Blend(0.78, PageSurface))
        ];
        foreach (var trigger in triggers)
        {
            Trigger buttonTrigger = new()
            {
                Property = trigger.property,
                Value = true
            };
            buttonTrigger.Setters.Add(new Setter(Control.BackgroundProperty, trigger.background));
            style.Triggers.Add(buttonTrigger);
        }
        Trigger focusWithin = new()
        {
            Property = UIElement.IsKeyboardFocusWithinProperty,
            Value = true
        };
        focusWithin.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(2)));
        style.Triggers.Add(focusWithin);
        Trigger disabled = new()
        {
            Property = UIElement.IsEnabledProperty,
            Value = false
        };
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45));
        style.Triggers.Add(disabled);
        return style;
    }
    /// <summary>
    /// Only the selected plan's cache entry is dropped to force a new request; the other plan's
    /// entry is kept.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isClosing)
        {
            return;
        }
        _buyCodeResponseCache.Remove(_selectedMembershipPlan);
        await RefreshBuyCodeAsync();
    }
    /// <summary>
    /// A feature row: a 22-pixel column holding a check mark drawn from a path geometry in the
    /// string table, then wrapped text in the star column.
    /// </summary>
    private Grid CreateFeatureText(string text, Color color)
    {
        Grid featureGrid = new()
        {
            Margin = new Thickness(0, 7, 0, 7)
        };
        featureGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(22)
        });
        featureGrid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        System.Windows.Shapes.Path check = new()
        {
            Data = Geometry.Parse(StringTable.aac(-1623187585)),
            Stroke = AccentBrush,
            StrokeThickness = 2,
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 1, 0, 0)
        };
        featureGrid.Children.Add(check);
        TextBlock textBlock = new()
        {
            Text = text,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 19,
            Foreground = new SolidColorBrush(color)
        };
        Grid.SetColumn(textBlock, 1);
        featureGrid.Children.Add(textBlock);
        return featureGrid;
    }
}
