/*
 * Shows the list of backup folder paths, stored as a JSON string array in the system-info record
 * of DB.db under Sys, and lets the user add or remove entries. The whole layout is built in code:
 * InitializeUI creates the root grid, and CreateMainContent fills its four rows and assigns
 * _disksList. LoadPaths runs on Loaded and after each change, and it rebuilds one row per stored
 * path. Adds and deletes change the in-memory _configData, save the full list back with SetPaths
 * and then invoke the optional paths-changed callback. _pathsUnreadable blocks adding when the
 * stored text is not valid JSON, so an add cannot replace it.
 */
using System;

using System.Windows;
using System.Windows.Controls;
using CalteTra.Model;
using Microsoft.Win32;
using Newtonsoft.Json;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Utils;
using ObsaRix.Utils;
using System.Windows.Media;
using System.IO;
using System.Windows.Input;
using System.Collections.Generic;
using ObsaRix.View;

namespace App
{
    /// <summary>
    /// SystemPathsWindow.xaml 的交互逻辑
    /// </summary>
    public sealed partial class SystemPathsWindow : Window
    {
        private SystemInfoBLL _systemInfoBLL;
        private ProgressBar _progressBar;
        private Label? _sizeLabel;
        private Label? _usageLabel;
        private Label? _availableStorageLabel;
        private Label? _consumedLabel;
        private StackPanel? _disksPanel;
        /// <summary>
        /// Created in CreateMainContent and cleared and refilled by LoadPaths, so InitializeUI must
        /// run before the first load.
        /// </summary>
        private StackPanel _disksList;
        private Button _openButton;
        private Grid? _content;
        private Grid? _contentGrid;
        /// <summary>
        /// Paths resolve against the executable directory. The database helper exists before the UI
        /// is built, and reading the list waits for Loaded.
        /// </summary>
        public SystemPathsWindow()
        {
            _routerKey = "vpnpass";
            // Starts empty so that adding still works when no record or stored list exists.
            _configData = new List<string>();
            //配置目录：程序目录Sys
            _configFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sys");
            _cibSetUrl = _configFolderPath + @"\SET\set.ini";
            _configfilePath = _configFolderPath + @"\DB.db";
            var helper = new DataHelper20251029(_configfilePath);
            _systemInfoBLL = new SystemInfoBLL(helper);
            InitializeUI();
            Loaded += Login_Loaded;
        }


        private readonly string _routerKey;
        //软件设定目录
        private readonly string _configFolderPath;
        //设定文件名 ，目录
        private readonly string _cibSetUrl;
        //设定数据库目录
        private readonly string _configfilePath;
        /// <summary>
        /// In-memory copy of the stored paths. LoadPaths replaces it, while add and delete change
        /// it and then save the whole list.
        /// </summary>
        private List<string> _configData;
        // Set when the stored path list could not be parsed, so an add cannot overwrite it.
        private bool _pathsUnreadable;
        //默认宽度
        private static double WindowWidth = 800;
        //默认高度
        private static double WindowHeight = 450;
        private static double GridRowInfoHeight = 50;
        private static double HistoriDialogButtonHeight = 32;
        private static double GridRowHistoriMargin = 20;
        private static double WalletContentHeigh = 50;
        private static double WalletContentFontHeigh = 32;

        //容器高度
        private static double ContentHeight = 50;
        /// <summary>
        /// Optional callback that receives a fixed message after each saved add or delete; when it
        /// is null, nobody is notified.
        /// </summary>
        private Action<string> _onDiskAdded;
        /// <summary>
        /// Handlers read the callback through this getter when they run, so a callback set after
        /// the window opens is still called.
        /// </summary>
        public Action<string> GetPathsChanged() { return _onDiskAdded; }
        public void SetPathsChanged(Action<string> value) { _onDiskAdded = value; }
        private void Login_Loaded(object sender, RoutedEventArgs e)
        {
            LoadPaths();
        }


        private void InitializeUI()
        {
            Title = "添加备份网盘位置";
            Width = WindowWidth;
            Height = WindowHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.White;
            ResizeMode = ResizeMode.CanMinimize;
            _content = new Grid();
            this.Content = _content;
            // 创建主内容网格
            CreateMainContent();
        }


        /// <summary>
        /// Clears the rows and the unreadable flag, then reads the top system-info record. A null
        /// record or an empty si_paths value returns early and leaves _configData as it was. Each
        /// path becomes a row with an icon, a label and a delete button.
        /// </summary>
        private void LoadPaths()
        {
            _disksList.Children.Clear();
            _pathsUnreadable = false;
            var tArray = _systemInfoBLL.GetTop1Model();
            if (tArray == null)
            {
                return;
            }
            var jsonString = tArray.si_paths;
            if (!string.IsNullOrEmpty(jsonString))
            {
                try
                {
                    // 解析 JSON 数据
                    _configData = JsonConvert.DeserializeObject<List<string>>(jsonString);
                    // A stored JSON null deserialises to null, so it is replaced with an empty
                    // list that add and delete can use.
                    if (_configData == null)
                    {
                        _configData = new List<string>();
                    }
                    // 将数据填充到列表
                    foreach (var item in _configData)
                    {
                        // Three columns: an auto-width icon, a star-width label that takes the
                        // remaining space, and an auto-width delete button.
                        var rowGrid = new Grid
                        {
                            Height = 60,
                            Background = Brushes.WhiteSmoke,
                            Cursor = Cursors.Hand,
                            Margin = new Thickness(0, 5, 0, 5)
                        };
                        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                        var symbolLabel = new Label
                        {
                            Content = "📁",
                            FontSize = 28,
                            Margin = new Thickness(10, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        Grid.SetColumn(symbolLabel, 0);
                        rowGrid.Children.Add(symbolLabel);

                        // 添加路径名称
                        var pathLabel = new Label
                        {
                            Content = item,
                            FontSize = 16,
                            VerticalAlignment = VerticalAlignment.Center,
                            FontWeight = FontWeights.SemiBold,
                            ToolTip = item
                        };
                        Grid.SetColumn(pathLabel, 1);
                        rowGrid.Children.Add(pathLabel);

                        // 创建按钮（添加删除逻辑）
                        var button = new Button
                        {
                            Content = "删除",
                            Width = 60,
                            Height = 30,
                            Margin = new Thickness(0, 0, 10, 0),
                            Background = Brushes.Transparent,
                            BorderBrush = Brushes.Red,
                            Foreground = Brushes.Red,
                            BorderThickness = new Thickness(1),
                            Cursor = Cursors.Hand,
                            Tag = item
                        };
                        button.Resources.Add(StyleHelper.GetButtonStyle(ColorManager.ColorRed, 4, 1, 14), typeof(Button));
                        button.Click += (s, e) =>
                        {
                            // Tag carries the exact string the row was built from, so the delete
                            // removes that entry.
                            if (s is Button clickedButton && clickedButton.Tag is not null)
                            {
                                var path = clickedButton.Tag.ToString();
                                var result = DarkMessageBox.Show($"确定要删除路径：{path}", "提示", MessageBoxButton.YesNo, MessageBoxImage.Question);
                                if (result == MessageBoxResult.Yes)
                                {
                                    // Contains and Remove compare strings exactly, and Remove
                                    // drops only the first match. After saving, LoadPaths rebuilds
                                    // every row, including the one that holds this button.
                                    if (_configData.Contains(path))
                                    {
                                        _configData.Remove(path);
                                        var updatedJsonString = JsonConvert.SerializeObject(_configData);
                                        _systemInfoBLL.SetPaths(updatedJsonString);
                                        GetPathsChanged()?.Invoke("备份配置文件更改");
                                        LoadPaths();
                                    }
                                }
                            }
                        };
                        Grid.SetColumn(button, 2);
                        rowGrid.Children.Add(button);

                        _disksList.Children.Add(rowGrid);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("解析 JSON 数据时出错: " + ex.Message);
                    // Only a JsonException marks the list unreadable; other exceptions leave
                    // adding allowed. When deserialising throws, _configData keeps its previous
                    // value. Rows added before an exception stay on screen.
                    _pathsUnreadable = ex is JsonException;
                }
            }
        }

        private void CreateMainContent()
        {
            double marginLeft = 20;
            double marginRight = 20;
            // Fills the space left by the fixed heights and margins. With the defaults: 450 - 32 -
            // 50 - 32 - 20 - 50 - 20 = 246, which becomes the scroll viewer height.
            ContentHeight = WindowHeight - WalletContentFontHeigh - GridRowInfoHeight - HistoriDialogButtonHeight - GridRowHistoriMargin - WalletContentHeigh - GridRowHistoriMargin;
            _contentGrid = new Grid();
            // Four auto rows: title, header panel, scrolling path list and add button.
            _contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _contentGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _content.Children.Add(_contentGrid);

            // 标题
            var titleLabel = new Label
            {
                Content = "备份位置列表",
                Margin = new Thickness(0, 0, marginRight, 0),
                Height = GridRowInfoHeight,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Bottom,
                Foreground = Brushes.Black,
                FontSize = 18,
                FontWeight = FontWeights.Bold
            };
            Grid.SetRow(titleLabel, 0);
            _contentGrid.Children.Add(titleLabel);

            _disksPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(GridRowHistoriMargin, 0, GridRowHistoriMargin, 0),
                Height = HistoriDialogButtonHeight
            };
            Grid.SetRow(_disksPanel, 1);
            _contentGrid.Children.Add(_disksPanel);

            var headerButton = new Button
            {
                Content = "已添加的备份目录",
                Height = HistoriDialogButtonHeight,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = (Brush)new BrushConverter().ConvertFrom("#666666"),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 10, 0)
            };
            _disksPanel.Children.Add(headerButton);

            // 路径列表
            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            _disksList = new StackPanel
            {
                Margin = new Thickness(marginLeft, 0, marginRight, 0)
            };
            // A fixed height makes the list scroll inside the window instead of stretching its
            // auto row.
            scrollViewer.Height = ContentHeight;
            scrollViewer.Content = _disksList;
            Grid.SetRow(scrollViewer, 2);
            _contentGrid.Children.Add(scrollViewer);

            // 添加按钮
            var bottomPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(marginLeft, 0, marginRight, 0)
            };
            var addButton = new Button
            {
                Content = "添加备份目录",
                Width = 320,
                Height = WalletContentHeigh,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(marginLeft, GridRowHistoriMargin, marginRight, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Foreground = Brushes.White,
                BorderBrush = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorBasic, 8, 1, 8),
                BorderThickness = new Thickness(0)
            };
            bottomPanel.Children.Add(addButton);
            addButton.Click += ButtonClick;
            Grid.SetRow(bottomPanel, 3);
            _contentGrid.Children.Add(bottomPanel);
        }

        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            // Adding is refused while the stored list could not be parsed, because saving would
            // overwrite it.
            if (_pathsUnreadable)
            {
                DarkMessageBox.Show("备份位置配置数据无法读取，暂时不能添加!", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            OpenFolderDialog openFolderDialog = new OpenFolderDialog
            {
                Title = "请选择备份文件存放地址",
                InitialDirectory = "C:\\"
            };
            // ShowDialog returns a nullable bool; a cancelled dialog returns without any change.
            if (openFolderDialog.ShowDialog() == true)
            {
                string selectedPath = openFolderDialog.FolderName;
                // Normalised so "C:\a\" and "C:\a" are the same entry. A drive root such as C:\ keeps
                // its separator.
                selectedPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(selectedPath));

                // A case-insensitive substring test, so D:\Work, D:\Work\Docs and also
                // D:\Workspace are refused.
                if (selectedPath.ToLower().Contains("d:\\work"))
                {
                    DarkMessageBox.Show("该目录为产品资料目录!不要误把此目录污染了!", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Stored entries are normalised the same way as the new path and compared ignoring
                // case, so entries saved without normalising still match; for example, a stored
                // c:\data\ matches a selected C:\Data.
                bool exists = _configData.Exists(b => string.Equals(selectedPath, Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase));
                if (exists)
                {
                    DarkMessageBox.Show("您已经添加了此目录!不要先太笨!", "提示", MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }
                // Saves the whole list, rebuilds the rows, then notifies the callback and confirms
                // to the user.
                _configData.Add(selectedPath);
                var updatedJsonString = JsonConvert.SerializeObject(_configData);
                _systemInfoBLL.SetPaths(updatedJsonString);
                LoadPaths();
                GetPathsChanged()?.Invoke("备份配置文件更改");
                DarkMessageBox.Show("成功添加：" + selectedPath, "提示", MessageBoxButton.OK, MessageBoxImage.None);

            }

        }

    }
}
