/*
 * Declares the tracking window's state: a record list, a refresh timer, an HTTP client, per-key
 * cancellation sources, two path strings, a list view, a status text and a TrackingRecordBLL; the
 * constructor only loads the paired XAML.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using System.Data.SqlClient;
using Newtonsoft.Json;

using System.Net.Http;
using System.Windows.Threading;
using System.Web;
using CalteTra.Model;
using CalteTra.BLL;
using System.Timers;
using ZXing;
using ZXing.Common;
using System.Drawing.Imaging;
using System.Threading;
using System.Media;




namespace ObsaRix
{
	/// <summary>
	/// 跟踪信息窗口类。
	/// </summary>
	public partial class TrackingInfoWindow : Window
	{
		// 存储跟踪记录数据
		private List<TrackingRecordModel> _trackingRecords;
		// 定时器用于定期刷新数据
		private System.Timers.Timer _refreshTimer;
		// HTTP客户端用于发送网络请求
		private HttpClient _httpClient;
		// 下载任务取消令牌源字典，用于取消下载任务
		private Dictionary<string, CancellationTokenSource> _downloadCancellationTokens;
        string WebSitePath;
        string DbPath;

        private ListView _listView;
        private TextBlock _statusText;
        private TrackingRecordBLL mTrackingRecordBLL;
		/// <summary>
		/// 初始化跟踪信息窗口类的新实例。
		/// </summary>
		public TrackingInfoWindow()
		{
			// InitializeComponent builds the elements declared in the window's XAML; nothing else
			// is set up here.
			InitializeComponent();
        }


    }
}
