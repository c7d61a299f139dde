/*
 * Declares a tracking-record window whose constructor only runs InitializeComponent, so every
 * field below stays at its default null.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using CalteTra.BLL;
using CalteTra.Model;
using ObsaRix.Utils;
using System.Timers;

namespace App
{
    /// <summary>
    /// 追踪记录窗口
    /// </summary>
    public sealed partial class TrackingRecordWindow : Window
    {
        private List<TrackingRecordModel> records;
        /// <summary>
        /// The full name is needed because System.Threading and System.Timers are both imported and
        /// both define Timer.
        /// </summary>
        private System.Timers.Timer refreshTimer;
        private HttpClient httpClient;
        private Dictionary<string, CancellationTokenSource> cancellationSources;
        private string currentKey;
        private string currentValue;

        private ListView recordListView;
        private TextBlock statusTextBlock;
        private TrackingRecordBLL trackingRecordBll;

        public TrackingRecordWindow()
        {
            InitializeComponent();
        }
    }
}
