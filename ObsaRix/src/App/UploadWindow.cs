/*
 * Lets the user browse stored virtual folders and add local files or whole folders into the one
 * being viewed. Each file is copied into a storage directory under the application folder and
 * recorded in a database, and each folder becomes a folder row. Three page grids share one cell of
 * RootGrid, and ShowPage shows exactly one of them. An upload runs as follows: a dialog or drop
 * fills _selectedFiles, then UploadFiles calls StartUpload. StartUpload counts the files on a
 * background task, then runs ProcessFilesQueue, ProcessFolder and UploadSingleFile there too, and
 * pushes counter updates back to the UI through Dispatcher.Invoke. The token source, the
 * _isCancelled flag, the three counters and _currentPath, which is the upload target, are shared
 * between the UI and that background work.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObsaRix.Utils;
using ObsaRix.View;
using CalteTra.BLL;
using CalteTra.Model;
using CalteTra.DAL;

namespace App
{
    /// <summary>
    /// 添加文件窗口
    /// 使用后台线程计数和处理文件，显示实时进度
    /// </summary>
    public sealed class UploadWindow : Window
    {
        /// <summary>
        /// Both business objects wrap the same data helper, created in the constructor, so folder
        /// rows and file rows go to the one database at dbPath.
        /// </summary>
        private FloderListBLL _Floderbll;
        private FileBLL _Filebll;

        /// <summary>
        /// These controls are only assigned in the Build methods, which must run before ShowPage or
        /// LoadFolder, because both dereference them.
        /// </summary>
        private ProgressBar MainProgressBar;
        private Label ProgressText;
        private Label TotalCountText;
        private Label ProcessedCountText;
        private Label UploadedCountText;
        private StackPanel BreadcrumbPanel;
        private StackPanel FileListPanel;
        private Button SelectFilesButton;
        private Grid RootGrid;
        private Grid MainSelect;
        private Grid FileSelect;
        /// <summary>
        /// Grid of the progress page: counters, progress bar, status text and cancel button.
        /// </summary>
        private Grid oadFileing;

        /// <summary>
        /// Exists only while StartUpload runs; its finally block disposes it and sets it back to
        /// null, so null here means no upload is in progress.
        /// </summary>
        private System.Threading.CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Set only when the window is closing and never reset. Once true it suppresses counter
        /// updates, dialogs and page changes, so background work stops touching the window.
        /// </summary>
        private bool _isCancelled;
        /// <summary>
        /// _totalFiles comes from CountFiles. _processedFiles is incremented on the background
        /// thread in AdvanceProcessed. _uploadedCount is incremented only on the UI thread in
        /// UpdateUploadedCount.
        /// </summary>
        private int _totalFiles;
        private int _processedFiles;
        private int _uploadedCount;
        /// <summary>
        /// Local paths of the last selection; each entry may be a file or a directory.
        /// </summary>
        private string[] _selectedFiles;

        /// <summary>
        /// Virtual path of the folder being viewed, "/" for the root. Uploads target it, and child
        /// paths are formed by appending a name and "/", e.g. "/docs/" becomes "/docs/photos/".
        /// </summary>
        private string _currentPath = "/";
        /// <summary>
        /// Filled in the constructor; the storage and database paths are built from dataDirectory.
        /// </summary>
        private string dataDirectory = string.Empty;
        private string dbPath = string.Empty;
        private string cloudStoragePath = string.Empty;

        /// <summary>
        /// Layout sizes in device-independent units. ListHeight is overwritten in BuildMainPage
        /// with the space left for the folder list.
        /// </summary>
        private static double TitleBarHeight = 32d;
        private static double Spacing = 20d;
        private static double WindowWidth = 800d;
        private static double WindowHeight = 450d;
        private static double ButtonHeight = 50d;
        private static double HeaderHeight = 50d;
        private static double BreadcrumbHeight = 32d;
        private static double ListHeight = 50d;

        /// <summary>
        /// Pages that ShowPage switches between: folder browsing, file selection and upload
        /// progress.
        /// </summary>
        private enum UploadPage
        {
            Folders,
            SelectFiles,
            Progress
        }

        #region 构造函数和初始化

        /// <summary>
        /// The order matters. The paths must exist before the data helper, and the business objects
        /// must exist before ShowPage(Folders), because that calls LoadFolder, which queries
        /// _Floderbll.
        /// </summary>
        public UploadWindow()
        {
            // The storage and database paths are appended to dataDirectory by plain string
            // concatenation rather than Path.Combine, so any separator comes from the suffix
            // strings.
            dataDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ResourceStrings.aac(-1623130445));
            cloudStoragePath = dataDirectory + ResourceStrings.aac(-1623130419);
            dbPath = dataDirectory + ResourceStrings.aac(-1623130410);

            var data = new CalteTra.DAL.DataHelper20251029(dbPath);
            _Filebll = new FileBLL(data);
            _Floderbll = new FloderListBLL(data);

            BuildLayout();
            ShowPage(UploadPage.Folders);

            // The storage directory is created on Loaded, and closing cancels any running upload.
            Loaded += Window_Loaded;
            Closing += Window_Closing;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Ensures the storage root exists; UploadSingleFile separately creates each target
            // subdirectory as needed.
            if (!Directory.Exists(cloudStoragePath))
            {
                Directory.CreateDirectory(cloudStoragePath);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The flag is set before cancelling, so that the catch blocks in StartUpload and the
            // checks in UploadSingleFile see it and skip UI work on a closing window.
            _isCancelled = true;
            _cancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// 构建窗口界面
        /// </summary>
        private void BuildLayout()
        {
            // The window size is fixed to WindowWidth by WindowHeight, and minimize is the only
            // resize allowed, so the sizes computed from these constants stay valid.
            Title = ResourceStrings.aac(-1623130395);
            Width = WindowWidth;
            Height = WindowHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.White;
            ResizeMode = ResizeMode.CanMinimize;

            RootGrid = new Grid();
            Content = RootGrid;

            // All three page grids are added to the same single cell of RootGrid and overlap. The
            // progress grid starts collapsed, and ShowPage in the constructor collapses the others
            // except the folder page.
            BuildProgressPage();
            BuildSelectPage();
            BuildMainPage();
        }

        /// <summary>
        /// 构建文件夹浏览页面
        /// </summary>
        private void BuildMainPage()
        {
            double left = 20d;
            double right = 20d;
            // With the current constants this gives 450 - 32 - 50 - 32 - 20 - 50 - 20 = 246 units
            // for the folder list.
            ListHeight = WindowHeight - TitleBarHeight - HeaderHeight - BreadcrumbHeight - Spacing - ButtonHeight - Spacing;

            MainSelect = new Grid();
            // Four auto-sized rows, in order: title, breadcrumb bar, scrolling folder list and add
            // button.
            MainSelect.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            MainSelect.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            MainSelect.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            MainSelect.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RootGrid.Children.Add(MainSelect);

            // 标题
            Label headerLabel = new Label
            {
                Content = ResourceStrings.aac(-1623130378),
                Margin = new Thickness(0, 0, right, 0),
                Height = HeaderHeight,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Bottom,
                Foreground = Brushes.Black,
                FontSize = 18,
                FontWeight = FontWeights.Bold
            };
            Grid.SetRow(headerLabel, 0);
            MainSelect.Children.Add(headerLabel);

            // 面包屑导航
            BreadcrumbPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(Spacing, 0, Spacing, 0),
                Height = BreadcrumbHeight
            };
            Grid.SetRow(BreadcrumbPanel, 1);
            MainSelect.Children.Add(BreadcrumbPanel);

            // 文件夹列表
            ScrollViewer scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            FileListPanel = new StackPanel
            {
                Margin = new Thickness(left, 0, right, 0)
            };
            // A fixed height is needed because an Auto row would grow to fit every folder, and the
            // ScrollViewer would then never scroll.
            scrollViewer.Height = ListHeight;
            scrollViewer.Content = FileListPanel;
            Grid.SetRow(scrollViewer, 2);
            MainSelect.Children.Add(scrollViewer);

            // 添加文件按钮
            StackPanel buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(left, 0, right, 0)
            };
            // Opens the selection page; the upload target stays the folder currently shown.
            Button addButton = new Button
            {
                Content = ResourceStrings.aac(-1623131885),
                Width = 180,
                Height = ButtonHeight,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(left, Spacing, right, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Foreground = Brushes.White,
                BorderBrush = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorBasic, 8, 1, 8),
                BorderThickness = new Thickness(0)
            };
            addButton.Click += AddFile_Click;
            buttonPanel.Children.Add(addButton);
            Grid.SetRow(buttonPanel, 3);
            MainSelect.Children.Add(buttonPanel);
        }

        /// <summary>
        /// 构建文件选择页面
        /// </summary>
        private void BuildSelectPage()
        {
            // A single-row grid where each child is placed by its top margin. The running value
            // top stacks the children vertically instead of using separate rows.
            FileSelect = new Grid
            {
                Height = WindowHeight - TitleBarHeight,
                VerticalAlignment = VerticalAlignment.Top
            };
            // Dropped files or folders start an upload straight away through FileDropArea_Drop.
            FileSelect.AllowDrop = true;
            FileSelect.Drop += FileDropArea_Drop;
            FileSelect.RowDefinitions.Add(new RowDefinition());

            double left = Spacing;
            double top = 0;
            // Width is 800 - 2 × 20 = 760, so the back button and the drop panel span the window,
            // leaving 20 on each side.
            double width = WindowWidth - 2 * Spacing;
            double height = HeaderHeight;

            // 返回按钮
            Button backButton = new Button
            {
                Content = ResourceStrings.aac(-1623131844),
                Width = width,
                Height = height,
                Margin = new Thickness(left, top, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent,
                Foreground = Brushes.Gray,
                BorderThickness = new Thickness(0)
            };
            backButton.Click += SelectBackButton_Click;
            Grid.SetRow(backButton, 0);
            FileSelect.Children.Add(backButton);

            // 拖放提示区域
            top += height;
            // top is now 50, below the back button, so the drop hint panel covers 50 to 250.
            height = 200;
            StackPanel dropPanel = new StackPanel
            {
                Width = width,
                Height = height,
                Margin = new Thickness(left, top, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Label dropTitle = new Label
            {
                Content = ResourceStrings.aac(-1623131815),
                FontSize = 28,
                Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Label dropHint = new Label
            {
                Content = ResourceStrings.aac(-1623131804),
                FontSize = 14,
                Foreground = Brushes.LightGray,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            dropPanel.Children.Add(dropTitle);
            dropPanel.Children.Add(dropHint);
            Grid.SetRow(dropPanel, 0);
            FileSelect.Children.Add(dropPanel);

            // 选择文件 / 选择文件夹按钮
            top += height;
            // top is now 250. The width of 340 holds two 160-wide buttons plus the 20-unit right
            // margin of the first one.
            width = 320 + Spacing;
            height = 50;
            StackPanel selectPanel = new StackPanel
            {
                Width = width,
                Height = height,
                Margin = new Thickness(left, top, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Opens a multi-select file dialog; the chosen files are uploaded into _currentPath.
            Button fileButton = new Button
            {
                Content = ResourceStrings.aac(-1623131775),
                FontSize = 18,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = (Brush)new BrushConverter().ConvertFrom(ResourceStrings.aac(-1623131758)),
                Width = 160,
                Height = height,
                Margin = new Thickness(0, 0, 20, 0),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0)
            };
            fileButton.Click += NewFile_Click;
            // Opens a folder picker; the chosen folder is recreated under _currentPath with its
            // whole subtree.
            Button folderButton = new Button
            {
                Content = ResourceStrings.aac(-1623131732),
                FontSize = 18,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = (Brush)new BrushConverter().ConvertFrom(ResourceStrings.aac(-1623131725)),
                Width = 160,
                Height = height,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0)
            };
            folderButton.Click += NewFolder_Click;
            selectPanel.Children.Add(fileButton);
            selectPanel.Children.Add(folderButton);
            Grid.SetRow(selectPanel, 0);
            FileSelect.Children.Add(selectPanel);

            RootGrid.Children.Add(FileSelect);
        }

        /// <summary>
        /// 构建上传进度页面
        /// </summary>
        private void BuildProgressPage()
        {
            // Starts collapsed; ShowPage(Progress) makes it visible when an upload begins.
            oadFileing = new Grid();
            oadFileing.Visibility = Visibility.Collapsed;
            RootGrid.Children.Add(oadFileing);

            // Content is centred at 80% of the window width, i.e. 640 units.
            StackPanel contentPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Width = WindowWidth * 0.8
            };

            // 统计信息
            Grid statsGrid = new Grid();
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // CreateStatItem returns only the number label, which StartUpload and the update
            // methods then rewrite.
            TotalCountText = CreateStatItem("0", statsGrid, 0, ResourceStrings.aac(-1623131699));
            ProcessedCountText = CreateStatItem("0", statsGrid, 1, ResourceStrings.aac(-1623131682));
            UploadedCountText = CreateStatItem("0", statsGrid, 2, ResourceStrings.aac(-1623131671));
            contentPanel.Children.Add(statsGrid);

            // 进度条
            MainProgressBar = new ProgressBar
            {
                Height = 10,
                Margin = new Thickness(0, 40, 0, 0),
                Foreground = (Brush)new BrushConverter().ConvertFrom(ResourceStrings.aac(-1623131758)),
                Background = Brushes.WhiteSmoke,
                BorderThickness = new Thickness(0),
                Value = 0,
                Maximum = 100
            };
            contentPanel.Children.Add(MainProgressBar);

            // 进度文字
            ProgressText = new Label
            {
                Content = ResourceStrings.aac(-1623131654),
                FontSize = 14,
                Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            contentPanel.Children.Add(ProgressText);

            // 取消按钮
            Button cancelButton = new Button
            {
                Content = ResourceStrings.aac(-1623132145),
                Width = 120,
                Height = 35,
                Background = Brushes.LightGray,
                BorderThickness = new Thickness(0),
                Margin = new Thickness(0, 30, 0, 0)
            };
            cancelButton.Click += CancelButton_Click;
            contentPanel.Children.Add(cancelButton);

            oadFileing.Children.Add(contentPanel);
        }

        /// <summary>
        /// 创建统计项，返回数值标签
        /// </summary>
        private Label CreateStatItem(string value, Grid grid, int column, string caption)
        {
            // Stacks a large number above a grey caption, puts the stack in the given column and
            // hands back the number label for later updates.
            StackPanel itemPanel = new StackPanel();
            Label valueLabel = new Label
            {
                Content = value,
                FontSize = 40,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Label captionLabel = new Label
            {
                Content = caption,
                FontSize = 14,
                Foreground = Brushes.Gray,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            itemPanel.Children.Add(valueLabel);
            itemPanel.Children.Add(captionLabel);
            Grid.SetColumn(itemPanel, column);
            grid.Children.Add(itemPanel);
            return valueLabel;
        }

        /// <summary>
        /// 切换显示的页面
        /// </summary>
        private void ShowPage(UploadPage page)
        {
            // Collapses all three pages first, so exactly one is visible after the switch.
            MainSelect.Visibility = Visibility.Collapsed;
            FileSelect.Visibility = Visibility.Collapsed;
            oadFileing.Visibility = Visibility.Collapsed;

            // Any page change cancels a running upload. StartUpload switches to Progress before it
            // creates its new source, so this only cancels an earlier one.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
            }

            switch (page)
            {
                case UploadPage.Folders:
                    MainSelect.Visibility = Visibility.Visible;
                    // Rebuilds the list from the database, so folders created by an upload appear,
                    // and drops the previous selection.
                    LoadFolder(_currentPath);
                    _selectedFiles = null;
                    if (SelectFilesButton != null)
                    {
                        SelectFilesButton.Visibility = Visibility.Collapsed;
                    }
                    break;
                case UploadPage.SelectFiles:
                    FileSelect.Visibility = Visibility.Visible;
                    break;
                case UploadPage.Progress:
                    oadFileing.Visibility = Visibility.Visible;
                    break;
            }
        }

        #endregion

        #region 面包屑导航相关方法

        /// <summary>
        /// 更新面包屑导航
        /// </summary>
        /// <param name="path">当前虚拟路径</param>
        public void LoadFolder(string path)
        {
            // 确保路径不为空
            if (string.IsNullOrEmpty(path))
            {
                // A null or empty path is treated as the root.
                path = "/";
            }

            // 保存当前路径
            _currentPath = path;

            // Both panels are rebuilt from scratch on every navigation; without clearing, old
            // entries would pile up.
            BreadcrumbPanel.Children.Clear();
            FileListPanel.Children.Clear();

            // 返回上级按钮（如果不在根目录）
            if (path != "/")
            {
                // Offered only below the root; it goes to the path GetParentPath computes from
                // _currentPath.
                Button backButton = new Button
                {
                    Content = "← 返回上级",
                    Height = 32,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = (Brush)new BrushConverter().ConvertFrom(ResourceStrings.aac(-1623131758)),
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                backButton.Click += BackButton_Click;
                BreadcrumbPanel.Children.Add(backButton);

                // 分隔符
                Label separator = new Label
                {
                    Content = "|",
                    Foreground = Brushes.LightGray,
                    Height = 32,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                BreadcrumbPanel.Children.Add(separator);
            }

            // 根目录
            Label rootLabel = new Label
            {
                Content = "根目录",
                Height = 32,
                VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = path == "/" ? Brushes.Black : (Brush)new BrushConverter().ConvertFrom(ResourceStrings.aac(-1623131758)),
                Cursor = Cursors.Hand
            };
            // Black when already at the root, accent colour otherwise. Clicking it always loads
            // "/".
            rootLabel.MouseLeftButtonUp += RootLabel_MouseLeftButtonUp;
            BreadcrumbPanel.Children.Add(rootLabel);

            // 路径部分
            if (path != "/")
            {
                // 分割为各段，跳过空字符串和根路径
                string[] parts = path.Trim('/').Split('/');
                // Example: "/a/b/" trims to "a/b", giving parts "a" and "b" and navigation paths
                // "/a/" and "/b/"'s full form "/a/b/". Only the part whose path equals the current
                // path is black, so a path without a trailing slash highlights none.
                string currentPath = "";

                foreach (var part in parts)
                {
                    // Doubled slashes produce empty parts, which are skipped so no blank crumb is
                    // shown.
                    if (string.IsNullOrEmpty(part)) continue;

                    // 构建当前路径，并确保以 / 结尾用于导航
                    currentPath += "/" + part;
                    string pathForNavigation = currentPath + "/";

                    // 分隔符
                    Label separator = new Label
                    {
                        Content = "›",
                        Height = 32,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Foreground = Brushes.Gray,
                        Margin = new Thickness(5, 0, 0, 0)
                    };
                    BreadcrumbPanel.Children.Add(separator);

                    // 路径部分（当前目录用黑色高亮，其他可点击）
                    Label partLabel = new Label
                    {
                        Content = part,
                        Height = 32,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Foreground = pathForNavigation == path ?
                            Brushes.Black :
                            (Brush)new BrushConverter().ConvertFrom(ResourceStrings.aac(-1623131758)),
                        Cursor = Cursors.Hand
                    };
                    // PathLabel_MouseLeftButtonUp reads this Tag to know where to navigate.
                    partLabel.Tag = pathForNavigation;
                    partLabel.MouseLeftButtonUp += PathLabel_MouseLeftButtonUp;
                    BreadcrumbPanel.Children.Add(partLabel);
                }
            }

            // 获取当前文件夹下的子文件夹列表
            var folderList = _Floderbll.GetSubFolderList(path, string.Empty, 1, 1, true, true);

            // 显示文件列表
            if (folderList != null && folderList.Count > 0)
            {
                // Each subfolder becomes a clickable row showing its fl_name.
                foreach (var folder in folderList)
                {
                    // 文件夹项
                    Grid folderBorder = new Grid
                    {
                        Height = 60,
                        Background = Brushes.WhiteSmoke,
                        Cursor = Cursors.Hand,
                        Margin = new Thickness(0, 5, 0, 5)
                    };
                    folderBorder.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    folderBorder.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    // 文件夹图标
                    Label folderIconLight = new Label
                    {
                        Content = "🗀",
                        FontSize = 28,
                        Margin = new Thickness(10, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    Grid.SetColumn(folderIconLight, 0);    
                    folderBorder.Children.Add(folderIconLight);

                    // 文件夹名称
                    Label folderNameLabel = new Label
                    {
                        Content = folder.fl_name,
                        FontSize = 16,
                        VerticalAlignment = VerticalAlignment.Center,
                        FontWeight = FontWeights.SemiBold
                    };
                    Grid.SetColumn(folderNameLabel, 1);
                    folderBorder.Children.Add(folderNameLabel);

                    // The foreach variable is fresh for each iteration, so every row's handler
                    // loads its own folder's fl_path.
                    folderBorder.MouseLeftButtonUp += (s, e) => LoadFolder(folder.fl_path);

                    FileListPanel.Children.Add(folderBorder);
                }
            }
            else
            {
                // 空文件夹
                Label emptyLabel = new Label
                {
                    Content = "当前文件夹为空",
                    Foreground = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 50, 0, 0)
                };
                // Shown when the query returns null or an empty list.
                FileListPanel.Children.Add(emptyLabel);
            }
        }

        /// <summary>
        /// 返回上级按钮点击事件
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            // Example: from "/a/b/" this goes to "/a/".
            string parentPath = GetParentPath(_currentPath);
            LoadFolder(parentPath);
        }

        /// <summary>
        /// 根目录链接点击事件
        /// </summary>
        private void RootLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            LoadFolder("/");
        }

        /// <summary>
        /// 路径部分链接点击事件 - 点击面包屑中的路径导航到对应目录
        /// </summary>
        private void PathLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only labels carrying a string Tag, which LoadFolder sets on path crumbs, trigger
            // navigation.
            if (sender is Label label && label.Tag is string path)
            {
                LoadFolder(path);
            }
        }

        /// <summary>
        /// 获取上级虚拟路径
        /// </summary>
        private string GetParentPath(string path)
        {
            // Drops trailing slashes and cuts at the last remaining one. "/a/b/" becomes "/a/b"
            // and cuts at index 2, giving "/a/". "/a/" becomes "/a", index 0, giving "/". "/"
            // becomes "", index -1, giving "/".
            string trimmed = path.TrimEnd('/');
            int index = trimmed.LastIndexOf('/');
            if (index <= 0)
            {
                return "/";
            }
            return trimmed.Substring(0, index) + "/";
        }

        #endregion

        #region 文件上传相关方法

        /// <summary>
        /// Moves to the selection page; _currentPath is kept as the target.
        /// </summary>
        private void AddFile_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(UploadPage.SelectFiles);
        }

        /// <summary>
        /// Returns to browsing, which also reloads the folder list and clears _selectedFiles.
        /// </summary>
        private void SelectBackButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(UploadPage.Folders);
        }

        private void NewFile_Click(object sender, RoutedEventArgs e)
        {
            // With Multiselect, FileNames holds the full path of every file chosen.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Multiselect = true,
                Title = "选择文件或文件夹"
            };

            if (dialog.ShowDialog() == true)
            {
                _selectedFiles = dialog.FileNames;
                UploadFiles();
            }
        }

        private void NewFolder_Click(object sender, RoutedEventArgs e)
        {
            // The Windows Forms picker returns one folder. Wrapping it in an array lets
            // ProcessFilesQueue treat it as a directory and recreate it by name under
            // _currentPath.
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "选择文件夹"
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _selectedFiles = new string[] { dialog.SelectedPath };
                UploadFiles();
            }
        }

        private void FileDropArea_Drop(object sender, DragEventArgs e)
        {
            // The FileDrop data is an array of full paths that may mix files and directories;
            // later steps handle both kinds.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    _selectedFiles = files;
                    if (SelectFilesButton != null)
                    {
                        SelectFilesButton.Visibility = Visibility.Visible;
                    }
                    UploadFiles();
                }
            }
        }

        /// <summary>
        /// 检查所选文件并开始上传
        /// </summary>
        private void UploadFiles()
        {
            // Guards against an empty selection before any page switch or background work.
            if (_selectedFiles == null || _selectedFiles.Length == 0)
            {
                DarkMessageBox.Show("请选择文件", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The target is whatever folder was being viewed when the selection was made.
            StartUpload(_selectedFiles, _currentPath);
        }

        /// <summary>
        /// 先显示准备信息，再后台计数和上传
        /// </summary>
        private async void StartUpload(string[] paths, string targetPath)
        {
            // 显示上传进度界面
            ShowUploadProgress();

            // 创建取消令牌
            _cancellationTokenSource = new System.Threading.CancellationTokenSource();
            // The token is copied to a local, so the background lambdas keep it after the finally
            // block disposes the source and clears the field.
            System.Threading.CancellationToken cancellationToken = _cancellationTokenSource.Token;

            // Progress starts indeterminate because the total is not known until CountFiles
            // finishes.
            try
            {
                // 第一步：快速统计文件总数（使用后台线程）
                ProgressText.Content = "正在准备...（首次上传可能需要创建数据库）";
                MainProgressBar.IsIndeterminate = true; // 使用不确定进度条

                // Passing the token to Task.Run means an already-cancelled token stops the task
                // from starting, and the await then throws OperationCanceledException.
                int total = await Task.Run(() => CountFiles(paths, cancellationToken), cancellationToken);

                // Counters are reset on the UI thread before processing begins; after this point
                // _processedFiles is written from the background thread.
                _totalFiles = total;
                _processedFiles = 0;
                _uploadedCount = 0;

                // 更新总数显示
                TotalCountText.Content = _totalFiles.ToString();
                ProcessedCountText.Content = "0";
                UploadedCountText.Content = "0";

                // 如果文件数为0，提示并返回
                if (_totalFiles == 0)
                {
                    // An empty count returns the user to the selection page instead of showing a
                    // progress page that would never move.
                    DarkMessageBox.Show("没有找到可上传的文件", "提示", MessageBoxButton.OK, MessageBoxImage.None);
                    ShowPage(UploadPage.SelectFiles);
                    return;
                }

                // 切换到确定进度模式，显示准备开始上传
                ProgressText.Content = $"准备上传 {_totalFiles} 个文件...";
                // Switching to determinate mode lets UpdateProgress drive Value as a percentage.
                MainProgressBar.IsIndeterminate = false;
                MainProgressBar.Value = 0;

                // 开始上传（使用后台线程，避免UI卡顿）
                await Task.Run(() => ProcessFilesQueue(paths, targetPath, cancellationToken), cancellationToken);

                // 全部完成
                if (!_isCancelled && !cancellationToken.IsCancellationRequested)
                {
                    // Runs only if neither the window is closing nor the token was cancelled. A
                    // cancel arriving after the last file still skips the report. The bar is set
                    // to 100 because the processed count can stay below the total when individual
                    // files fail.
                    MainProgressBar.Value = 100;
                    ProgressText.Content = "上传完成";

                    // 构建详细报告
                    var report = new System.Text.StringBuilder();
                    report.AppendLine($"扫描文件总数: {_totalFiles}");
                    report.AppendLine($"上传成功文件数: {_uploadedCount}");
                    // Computed as total minus inserted; e.g. 10 scanned and 7 inserted reports 3.
                    report.AppendLine($"重复文件数（未上传）: {_totalFiles - _uploadedCount}");

                    DarkMessageBox.Show(report.ToString(), "上传报告", MessageBoxButton.OK, MessageBoxImage.Information);
                    ShowPage(UploadPage.Folders);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the cancel button, a page change or closing ends up here. Page
                // switching is skipped when the window is closing.
                Console.WriteLine("上传任务已被取消");
                if (!_isCancelled)
                {
                    ShowPage(UploadPage.Folders);
                }
            }
            catch (Exception ex)
            {
                // Exceptions not absorbed per file, such as one from GetDirectories in
                // ProcessFolder, end the whole upload here with an error dialog.
                if (!_isCancelled)
                {
                    DarkMessageBox.Show($"上传失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    ShowPage(UploadPage.Folders);
                }
            }
            finally
            {
                // Clearing the field tells CancelButton_Click and ShowPage that no upload is
                // running.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// 显示上传进度界面
        /// </summary>
        private void ShowUploadProgress()
        {
            // Switches to the progress page; ShowPage also cancels any earlier token source still
            // set.
            ShowPage(UploadPage.Progress);
        }

        /// <summary>
        /// 快速统计文件总数 - 只遍历计数，不做任何处理
        /// </summary>
        private int CountFiles(string[] paths, System.Threading.CancellationToken cancellationToken)
        {
            // Counts each path that is a file as one, and each directory as the number of files in
            // its whole subtree. A path that is neither adds nothing. Example: one file plus a
            // folder holding three files across subfolders gives 4.
            int count = 0;

            foreach (string path in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();

                if (File.Exists(path))
                {
                    count++;
                }
                else if (Directory.Exists(path))
                {
                    try
                    {
                        // 递归计数所有文件
                        count += Directory.GetFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }).Length;
                    }
                    catch
                    {
                        // 无法访问的目录不计入
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// 处理文件队列 - 在后台线程中执行
        /// </summary>
        private void ProcessFilesQueue(string[] paths, string targetPath, System.Threading.CancellationToken cancellationToken)
        {
            // Loose files go straight into targetPath. A directory gets its own name appended,
            // e.g. "/docs/" plus "photos" gives "/docs/photos/". For a path ending in a separator,
            // such as a drive root, GetFileName returns an empty string.
            foreach (string path in paths)
            {
                // 检查是否取消
                cancellationToken.ThrowIfCancellationRequested();

                if (File.Exists(path))
                {
                    // 单个文件
                    UploadSingleFile(path, targetPath, cancellationToken);
                }
                else if (Directory.Exists(path))
                {
                    // 文件夹 - 递归处理
                    string folderName = Path.GetFileName(path);
                    string newTargetPath = targetPath + folderName + "/";
                    ProcessFolder(path, newTargetPath, cancellationToken);
                }
            }
        }

        /// <summary>
        /// 处理文件夹中的所有文件
        /// </summary>
        private void ProcessFolder(string folderPath, string targetPath, System.Threading.CancellationToken cancellationToken)
        {
            // 检查是否取消
            cancellationToken.ThrowIfCancellationRequested();

            // A directory removed after selection is silently skipped.
            DirectoryInfo directory = new DirectoryInfo(folderPath);
            if (!directory.Exists)
            {
                return;
            }

            // 在文件管理数据库中创建云端文件夹
            CreateCloudFolder(folderPath, targetPath);

            // 遍历当前目录的所有文件
            FileInfo[] files;
            // Only UnauthorizedAccessException is caught here. The folder row was already created,
            // so an unreadable directory stays in the database as an empty folder.
            try
            {
                files = directory.GetFiles();
            }
            catch (UnauthorizedAccessException)
            {
                // 无法访问的目录跳过
                return;
            }
 
            foreach (FileInfo file in files)
            {
                // 检查是否取消
                cancellationToken.ThrowIfCancellationRequested();

                UploadSingleFile(file.FullName, targetPath, cancellationToken);
            }

            // 遍历所有子目录，递归处理
            DirectoryInfo[] directories = directory.GetDirectories();
            // Recurses depth-first, building each child's virtual path from the parent's path plus
            // the directory name and a slash.
            foreach (DirectoryInfo dir in directories)
            {
                // 检查是否取消
                cancellationToken.ThrowIfCancellationRequested();

                string newTargetPath = targetPath + dir.Name + "/";
                ProcessFolder(dir.FullName, newTargetPath, cancellationToken);
            }
        }

        /// <summary>
        /// 上传单个文件
        /// </summary>
        private void UploadSingleFile(string filePath, string targetPath, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                // 检查是否取消
                cancellationToken.ThrowIfCancellationRequested();

                // A file already recorded under the same virtual folder and name is neither copied
                // nor inserted, but is still counted as processed.
                FileInfo fileInfo = new FileInfo(filePath);
                string originalFileName = fileInfo.Name;

                // 检查是否重复，重复文件不再上传
                CalteTra.Model.FileModel FileModel = _Filebll.GetModel(targetPath, originalFileName);

                if (FileModel == null)
                {
                    // 将虚拟路径转换为存储目录下的物理路径
                    string cloudPath = targetPath.TrimStart('/').Replace('/', '\\');
                    // The virtual path is mapped to a path under the storage directory. Example:
                    // "/docs/photos/" becomes "docs\photos\" and is combined with
                    // cloudStoragePath, then with the file name.
                    string physicalTargetDir = Path.Combine(cloudStoragePath, cloudPath);
                    string physicalFilePath = Path.Combine(physicalTargetDir, originalFileName);

                    // 确保目标目录存在
                    if (!Directory.Exists(physicalTargetDir))
                    {
                        Directory.CreateDirectory(physicalTargetDir);
                    }

                    // 复制文件
                    File.Copy(filePath, physicalFilePath, true);

                    // 保存到数据库（虚拟路径使用 / 格式，存储时不包含文件名）
                    CalteTra.Model.FileModel FileModels = new CalteTra.Model.FileModel
                    {
                        f_user_id = 1,
                        f_files_name = fileInfo.Name,
                        f_files_rel_name = fileInfo.Name,
                        f_file_extensions = fileInfo.Extension,
                        f_files_size = fileInfo.Length,
                        f_type = FileType.GetTypeName(fileInfo.Extension),
                        f_route = targetPath,
                        FileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath),  // 文件名（无扩展名）
                        f_files_img = "",  // 图片路径，暂时为空
                    };

                    // The insert happens only after a successful copy. If the copy throws, the
                    // file is neither inserted nor counted as processed.
                    _Filebll.Insert(FileModels);

                    if (!_isCancelled)
                    {
                        // Dispatcher.Invoke runs UpdateUploadedCount synchronously on the UI
                        // thread, so _uploadedCount is only ever changed there.
                        Dispatcher.Invoke(UpdateUploadedCount);
                    }
                }

                // 更新已处理计数
                if (!_isCancelled)
                {
                    AdvanceProcessed();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the loops in ProcessFolder and ProcessFilesQueue
                // stop. Every other error is logged and skipped, so one bad file does not end the
                // batch.
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"上传文件 {filePath} 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 创建云端文件夹
        /// </summary>
        private void CreateCloudFolder(string localPath, string targetPath)
        {
            // 检查是否已存在
            if (_Floderbll.GetId(targetPath) == 0)
            {
                // 查找父文件夹的 ID
                string parentPath = GetParentPath(targetPath);

                // GetId returning 0 is treated as "not present". The parent's id is stored as a
                // string in fl_preId, e.g. "/docs/photos/" looks up "/docs/". The name comes from
                // the local folder, not from the virtual path.
                string preId = _Floderbll.GetId(parentPath).ToString();

                _Floderbll.Insert(new CalteTra.Model.FloderListModel
                {
                    fl_userId = 1,
                    fl_path = targetPath,
                    fl_name = Path.GetFileName(localPath),
                    fl_preId = preId
                });
            }
        }

        /// <summary>
        /// 更新已上传文件计数
        /// </summary>
        private void UpdateUploadedCount()
        {
            // Runs only on the UI thread through Dispatcher.Invoke, so the increment and the label
            // update stay together.
            _uploadedCount++;
            UploadedCountText.Content = _uploadedCount.ToString();
        }

        /// <summary>
        /// 更新已处理文件计数
        /// </summary>
        private void AdvanceProcessed()
        {
            // Called from the background thread. It increments there, then blocks on
            // Dispatcher.Invoke until the UI has shown the new value.
            if (_isCancelled)
            {
                return;
            }
            _processedFiles++;
            Dispatcher.Invoke(UpdateProgress);
        }

        /// <summary>
        /// 更新进度条显示
        /// </summary>
        private void UpdateProgress()
        {
            ProcessedCountText.Content = _processedFiles.ToString();
            // Skips the percentage when the total is zero, avoiding a division by zero;
            // StartUpload returns before processing in that case anyway.
            if (_totalFiles > 0)
            {
                // Example: 3 of 12 processed gives 3 / 12 × 100 = 25.
                double percent = (double)_processedFiles / _totalFiles * 100;
                MainProgressBar.Value = percent;

                ProgressText.Content = $"已处理: {_processedFiles}/{_totalFiles} 文件";
            }
        }

        #region 取消按钮

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling makes the next ThrowIfCancellationRequested throw on the background
            // thread. ShowPage also cancels, and StartUpload's catch later calls ShowPage(Folders)
            // again, because _isCancelled is still false.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
            }
            ShowPage(UploadPage.Folders);
        }

        #endregion 取消按钮

        #endregion 文件上传相关方法
    }
}
