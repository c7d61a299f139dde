/*
 * Wires the click handlers of dashboard controls that are loaded at runtime, and restores the
 * dashboard's disk chart and website buttons from cached state. BindDynamicControlEvents detaches
 * and then attaches each handler, so calling it again after a reload does not stack duplicate
 * subscriptions. Any control that is still null is skipped. RestoreDashboardDisplay writes the
 * last rendered used and free gigabytes into the first point of the two chart series, then sets
 * the website buttons from _websiteStarted.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using LiveCharts;
using LiveCharts.Defaults;
using LiveCharts.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Threading;
using ObsaRix.Config;
using ObsaRix.Data;
using Point = System.Windows.Point;

namespace ObsaRix
{
    public partial class MainWindow : Window
    {
        // ==================== 核心流程：按启动→动态加载→绑定的顺序 ====================
        private void BindDynamicControlEvents()
        {
            // Removing each handler before adding it keeps repeated calls from piling up handlers:
            // removing a handler that was never attached does nothing, and one attached earlier is
            // dropped, so the later += leaves a single copy.
            if (rechargePanel != null)
                rechargePanel.MouseLeftButtonUp -= Recharge_Click;

            if (Btn_StartWebSite != null)
                Btn_StartWebSite.Click -= Btn_StartWebSite_Click;
            if (Btn_StopWebSite != null)
                Btn_StopWebSite.Click -= Btn_StopWebSite_Click;
            if (Btn_FloderToDatabase != null)
                Btn_FloderToDatabase.Click -= Btn_FloderToDatabase_Click;
            if (Btn_FullAmountAddFile != null)
                Btn_FullAmountAddFile.Click -= Btn_FullAmountAddFile_Click;
            if (Btn_ImportBrowserBookmarks != null)
                Btn_ImportBrowserBookmarks.Click -= Btn_ImportBrowserBookmarks_Click;
            if (Btn_OpenAI != null)
                Btn_OpenAI.Click -= Btn_OpenAI_Click;
            if (btn_reset_count != null)
                btn_reset_count.Click -= Btn_ResetCount_Click;
            if (btn_open_website != null)
                btn_open_website.Click -= BtnOpenWebsite_Click;
            // The permission button is routed to the download-tool handler, so the removal here
            // and the addition below must name that same handler, or the earlier subscription
            // would survive.
            if (btn_manage_permission != null)
                btn_manage_permission.Click -= Btn_DownloadTool_Click; // 注意事件类型
            if (btn_enable_public_network_user != null)
                btn_enable_public_network_user.Click -= Btn_EnablePublicNetwork_Click;

            if (rechargePanel != null)
                rechargePanel.MouseLeftButtonUp += Recharge_Click;

            if (Btn_StartWebSite != null)
                Btn_StartWebSite.Click += Btn_StartWebSite_Click;
            if (Btn_StopWebSite != null)
                Btn_StopWebSite.Click += Btn_StopWebSite_Click;
            if (Btn_FloderToDatabase != null)
                Btn_FloderToDatabase.Click += Btn_FloderToDatabase_Click;
            if (Btn_FullAmountAddFile != null)
                Btn_FullAmountAddFile.Click += Btn_FullAmountAddFile_Click;
            if (Btn_ImportBrowserBookmarks != null)
                Btn_ImportBrowserBookmarks.Click += Btn_ImportBrowserBookmarks_Click;
            if (Btn_OpenAI != null)
                Btn_OpenAI.Click += Btn_OpenAI_Click;
            if (btn_reset_count != null)
                btn_reset_count.Click += Btn_ResetCount_Click;
            if (btn_open_website != null)
                btn_open_website.Click += BtnOpenWebsite_Click;
            if (btn_manage_permission != null)
                btn_manage_permission.Click += Btn_DownloadTool_Click; // 注意事件类型
            if (btn_enable_public_network_user != null)
                btn_enable_public_network_user.Click += Btn_EnablePublicNetwork_Click;
        }

        private void RestoreDashboardDisplay()
        {
            // Chart values are restored only when both series exist and both cached values are
            // finite, so NaN or infinity never reaches the chart; otherwise the chart keeps what
            // it already shows.
            if (_usedSeries != null && _freeSeries != null &&
                double.IsFinite(_lastRenderedUsedGB) && double.IsFinite(_lastRenderedFreeGB))
            {
                // An empty series gets a new point; otherwise its first point is updated in place,
                // which assumes that point is an ObservableValue.
                if (_usedSeries.Values.Count == 0)
                {
                    _usedSeries.Values.Add(new ObservableValue(_lastRenderedUsedGB));
                }
                else
                {
                    ((ObservableValue)_usedSeries.Values[0]).Value = _lastRenderedUsedGB;
                }

                if (_freeSeries.Values.Count == 0)
                {
                    _freeSeries.Values.Add(new ObservableValue(_lastRenderedFreeGB));
                }
                else
                {
                    ((ObservableValue)_freeSeries.Values[0]).Value = _lastRenderedFreeGB;
                }

                // Only the free series title carries the number, rounded to two decimals, so
                // 12.3456 becomes "剩余( 12.35 GB)".
                _freeSeries.Title = $"剩余( {_lastRenderedFreeGB:F2} GB)";
            }

            // This runs even when the chart step is skipped, so the website buttons are restored
            // on every call.
            SetWebSiteControlBtn(_websiteStarted);
        }

    }
}
