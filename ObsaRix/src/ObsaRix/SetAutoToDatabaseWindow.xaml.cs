/*
 * Keeps a list of source folders, stored as one JSON array of strings in the system-info record
 * that SystemInfoBLL reads and writes. The constructor builds the database path under the
 * application folder and builds the whole layout in code. The stored list is read and drawn as
 * rows only once the window has loaded, so the panel it fills already exists. Adding or deleting a
 * folder edits the in-memory PathList, writes the full array back with SetPaths, redraws from
 * storage and calls AddOrDeleteWatchFolderCallback. A flag set on unreadable JSON blocks adding
 * until a later load succeeds.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.BLL;
using ObsaRix.Utils;
using ObsaRix.View;

namespace ObsaRix
{
    public partial class SetAutoToDatabaseWindow : Window
    {
        private SystemInfoBLL mSystemInfoBLL;
        private ProgressBar pbProgress;
        private Label labProgressText;
        private Label Lab_FileCount;
        private Label Lab_ScanCount;
        private Label Lab_NewCount;
        private StackPanel NavigationPanel;
        private StackPanel FolderListPanel;
        private Button btnConfirmImport;
        private Grid mainGrid;
        private Grid selectFolderGrid;
        /// <summary>
        /// Invoked with a short status message after each successful save, on add and on delete;
        /// when it is null, no one is notified.
        /// </summary>
        public Action<string>? AddOrDeleteWatchFolderCallback { get; set; }

        #region 常量
        // 标题占用高度
        static double TitlebarHeight = 32;
        // 外边距
        static double Margin = 20;
        // 窗口宽高
        static double FormWidth = 800;
        /// <summary>
        /// FormHeight is the total that CreateSelectFolderUI divides among the rows. The static
        /// Margin above hides the inherited Margin property, so a bare Margin in this class reads
        /// 20. Margin = ... inside an object initializer still sets that control's own property.
        /// </summary>
        static double FormHeight = 450;
        // 按钮高度
        static double BtnStepHeight = 50;
        // 文件夹标题label高度
        static double TitleHeight = 50;
        // Navigation按钮区域
        static double NavHeight = 32;
        // 文件夹列表组件
        static double ListHeight = 50;

        #endregion

        /// <summary>
        /// 导入步骤枚举
        /// </summary>
        private enum ImportStep
        {
            Step1_SelectTargetFolder,  // 步骤1：选择存放入库文件的文件夹
            Step2_SelectSourceFiles,   // 步骤2：选择用户网盘下载文件夹路径
            Step3_Progress           // 步骤3 ：自动过滤筛选并入库
        }

        // 步骤2得到的存放入库文件的文件夹路径
        private string CurrentDbPath = "/";

        // 网站管理器文件路径
        private string WebSitePath = "";
        // 数据库路径
        private string DbPath = "";

        private string WebsiteUploadsPath = "";
        // 待扫描文件夹list
        List<string> PathList = new List<string>();
        // Set when the stored path list could not be parsed, so an add cannot overwrite it.
        private bool _pathListUnreadable;

        public SetAutoToDatabaseWindow()
        {
            // Every path is rooted at the application's base directory rather than the current
            // working directory, e.g. <base>\Website\ObsaRix.db.
            WebSitePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website");
            WebsiteUploadsPath = WebSitePath + "\\wwwroot\\uploads";
            DbPath = WebSitePath + "\\ObsaRix.db";
            // The BLL is built here, before any handler can run, because LoadPathList and both
            // click handlers read and write through mSystemInfoBLL.
            var dal = new DataHelper20251029(DbPath);
            mSystemInfoBLL = new SystemInfoBLL(dal);
            // CreateUI must run before the Loaded handler: it creates FolderListPanel, which
            // LoadPathList clears and fills, so loading first would hit a null panel.
            CreateUI();

            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 加载路径列表
            LoadPathList();
        }

        // 创建UI界面
        private void CreateUI()
        {

            // 基础窗口设置
            Title = "文件自动入库管理器";
            Width = FormWidth;
            Height = FormHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.White;
            ResizeMode = ResizeMode.NoResize; // 防止用户调整大小

            // 主容器
            mainGrid = new Grid();
            Content = mainGrid;

            CreateSelectFolderUI();
        }

        /// <summary>
        /// Rebuilds the folder rows from the stored record and replaces PathList with the list it
        /// holds. If there is no record, or its paths text is null or empty, the panel stays empty
        /// and PathList keeps its earlier contents. The add and delete handlers then work from
        /// those contents.
        /// </summary>
        private void LoadPathList()
        {
            // 清除之前显示的列表项（如果有）
            FolderListPanel.Children.Clear();
            // Reset on every load, so a later readable record lifts the block on adding.
            _pathListUnreadable = false;
            // 从数据库读取
            SystemInfoModel model = mSystemInfoBLL.GetTop1Model();
            if (model == null)
            {
                return;
            }
            string jsonString = model.si_paths;

            // 2. 确保JSON字符串不为空
            if (!string.IsNullOrEmpty(jsonString))
            {
                // 3. 使用JsonConvert.DeserializeObject方法将字符串转换为List
                try
                {
                    PathList = JsonConvert.DeserializeObject<List<string>>(jsonString);
                    // A stored JSON literal null deserializes to null; swapping in an empty list
                    // keeps the loop below and later Add calls from failing.
                    if (PathList == null)
                    {
                        PathList = new List<string>();
                    }

                    // 创建列表项（带删除按钮的Grid布局）
                    foreach (string path in PathList)
                    {
                        // 主容器（Grid）
                        Grid item = new Grid
                        {
                            Height = 60,
                            Margin = new Thickness(0, 5, 0, 5),
                            Background = Brushes.WhiteSmoke,
                            Cursor = System.Windows.Input.Cursors.Hand
                        };

                        // 定义Grid行列布局
                        item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 图标列（固定宽度）
                        item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // 文本列（自适应剩余宽度）
                        item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 按钮列（固定宽度）

                        // 添加文件夹图标（左侧）
                        Label folderIconLabel = new Label
                        {
                            Content = "📁", // 文件夹图标
                            FontSize = 28,
                            Margin = new Thickness(10, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                        };
                        Grid.SetColumn(folderIconLabel, 0);
                        item.Children.Add(folderIconLabel);

                        // 添加Path文本（居左，自适应宽度）
                        Label pathLabel = new Label
                        {
                            Content = path,
                            FontSize = 16,
                            VerticalAlignment = VerticalAlignment.Center,
                            FontWeight = FontWeights.SemiBold,
                            ToolTip = path
                        };
                        Grid.SetColumn(pathLabel, 1);
                        item.Children.Add(pathLabel);

                        // 添加删除按钮（右侧固定）
                        Button deleteButton = new Button
                        {
                            Content = "删除",
                            Width = 60,
                            Height = 30,
                            Margin = new Thickness(0, 0, 10, 0),
                            Background = Brushes.Transparent,
                            BorderBrush = Brushes.Red,
                            Foreground = Brushes.Red,
                            BorderThickness = new Thickness(1),
                            Cursor = System.Windows.Input.Cursors.Hand,
                            Tag = path // 存储路径
                        };
                        deleteButton.Resources.Add(StyleHelper.GetButtonStyle(ColorManager.ColorRed, 4, 1, 14), typeof(Button));
                        // The row's path travels in Tag, so BtnDelete_Click knows which entry to
                        // remove without a reference to the row itself.
                        deleteButton.Click += BtnDelete_Click; // 绑定删除事件
                        Grid.SetColumn(deleteButton, 2);
                        item.Children.Add(deleteButton);

                        // 把列表项添加到 FolderListPanel 里
                        FolderListPanel.Children.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    // Malformed JSON logs, leaves the panel empty and blocks adding, so the stored
                    // text is not overwritten.
                    Console.WriteLine("转换失败：" + ex.Message);
                    // Only a JsonException sets the block; any other exception caught here is
                    // logged and adding stays allowed. If deserialization throws, PathList keeps
                    // its previous value, and rows drawn before a later failure stay in the panel.
                    _pathListUnreadable = ex is JsonException;
                }
            }
        }

        // 删除路径的事件
        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {

            // Ignores clicks from anything other than a button carrying a path in Tag.
            if (sender is Button deleteBtn && deleteBtn.Tag != null)
            {
                string deletePath = deleteBtn.Tag.ToString();

                // 确认删除
                var result = MessageBox.Show(
                    $"确定要移除该文件夹吗？\n\n{deletePath}",
                    "确认移除",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // Contains compares exactly and case-sensitively, which holds here because the
                    // Tag and the list entry come from the same deserialized list. Remove then
                    // drops only the first equal entry.
                    if (PathList.Contains(deletePath))
                    {
                        // 2. 从全局集合中移除
                        PathList.Remove(deletePath);

                        // 从数据库中删除全局Paths
                        string resultStr = JsonConvert.SerializeObject(PathList);
                        // 保存至数据库
                        mSystemInfoBLL.SetPaths(resultStr);
                        // The owner is notified right after the save and before the reload. A No
                        // answer, or a path no longer in PathList, saves nothing and sends no
                        // notice.
                        AddOrDeleteWatchFolderCallback?.Invoke("通知删除路径成功");

                        // 重新加载列表
                        LoadPathList();
                    }
                }
            }
        }



        // 创建选择资源文件夹ui
        private void CreateSelectFolderUI()
        {
            // 列表左右边距
            double ListLRMargin = 20;
            // 列表与滚动条右间距
            double ListMarginBar = 20;
            // 计算主体高度
            ListHeight = FormHeight - TitlebarHeight - TitleHeight - NavHeight - Margin - BtnStepHeight - Margin;
            // 选择资源文件夹 面板
            selectFolderGrid = new Grid();
            // All four rows size to their content; the list row takes its height only from the
            // fixed-height ScrollViewer added below.
            selectFolderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 标题
            selectFolderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 提示1
            selectFolderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 文件列表
            selectFolderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // 操作按钮
            // selectFolderGrid goes into mainGrid, which CreateUI has already made the window's
            // content.
            mainGrid.Children.Add(selectFolderGrid);

            // 步骤标题
            var title = new Label
            {
                Content = "请选择要自动入库的文件夹",
                Margin = new Thickness(0, 0, ListMarginBar, 0),
                Height = TitleHeight,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Bottom,
                Foreground = Brushes.Black,
                FontSize = 18,
                FontWeight = FontWeights.Bold
            };
            Grid.SetRow(title, 0);
            selectFolderGrid.Children.Add(title);

            // 导航面板
            NavigationPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(Margin, 0, Margin, 0)
            };
            NavigationPanel.Height = NavHeight;
            Grid.SetRow(NavigationPanel, 1);
            selectFolderGrid.Children.Add(NavigationPanel);

            // 导航提示按钮
            var navDesc = new Button
            {
                Content = "文件夹列表",
                Height = NavHeight,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = (Brush)new BrushConverter().ConvertFrom("#00A0E9"),
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(0, 0, 10, 0)
            };
            NavigationPanel.Children.Add(navDesc);

            // 使用滚动条来展示文件夹列表
            var rowScrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // 创建一个StackPanel来容纳文件夹List
            FolderListPanel = new StackPanel
            {
                Margin = new Thickness(ListLRMargin, 0, ListMarginBar, 0)
            };
            // ListHeight, computed above from the constants, fixes the scroll area at 450 − 32 −
            // 50 − 32 − 20 − 50 − 20 = 246. That is the window height left after the title bar,
            // title label, navigation row, button and two margins. A longer list scrolls inside
            // this area instead of pushing the button off the fixed-size window.
            rowScrollViewer.Height = ListHeight;
            rowScrollViewer.Content = FolderListPanel;
            Grid.SetRow(rowScrollViewer, 2);
            selectFolderGrid.Children.Add(rowScrollViewer);

            // 导入操作面板
            var importPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(ListLRMargin, 0, ListMarginBar, 0)
            };

            // 选择文件夹按钮
            var uploadBtn = new Button
            {
                Content = "选择资源文件夹（如网盘下载文件夹）",
                Width = 320,
                Height = BtnStepHeight,
                VerticalAlignment = VerticalAlignment.Top,
                // 距离上方一个Margin像素
                Margin = new Thickness(ListLRMargin, Margin, ListMarginBar, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Foreground = Brushes.White,
                BorderBrush = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorBasic, 8, 1, 8),
                BorderThickness = new Thickness(0)
            };
            // This handler is the only path for adding a folder; it validates, saves and redraws.
            uploadBtn.Click += BtnSelectFolder_Click;
            importPanel.Children.Add(uploadBtn);

            Grid.SetRow(importPanel, 3);
            selectFolderGrid.Children.Add(importPanel);
        }

        /// <summary>
        /// Adds one folder chosen in a dialog. It refuses while the stored list is unreadable and
        /// rejects paths that contain the program's own name or match an existing entry. Otherwise
        /// it appends, saves the whole list as JSON and redraws from storage.
        /// </summary>
        private void BtnSelectFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_pathListUnreadable)
            {
                MessageBox.Show("文件夹列表数据无法读取，暂时不能添加！", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var dialog = new OpenFolderDialog
            {
                Title = "请选择资源文件夹",
                InitialDirectory = "C:\\" // 默认打开C盘
            };

            // ShowDialog returns false or null when the dialog closes without a choice; only true
            // continues.
            if (dialog.ShowDialog() == true)
            {
                // The chosen name is normalized before any check. GetFullPath resolves it and
                // TrimEndingDirectorySeparator drops a trailing separator, so D:\Downloads\
                // becomes D:\Downloads, while a drive root such as C:\ keeps its backslash.
                string selectedPath = dialog.FolderName;

                // 规范化路径（去除末尾斜杠，统一分隔符）
                selectedPath = 
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(selectedPath));

                // ========== 3. 检查是否包含yideng ==========
                if (selectedPath.ToLower().Contains("obsarix"))
                {
                    // The path is lowercased and searched for the name anywhere in it, so both
                    // C:\Apps\ObsaRix\Website and D:\obsarix-backup are refused.
                    MessageBox.Show("请不要选择易等（obsarix）相关的文件夹！", "提示", 
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // ========== 4. 检查路径是否已存在====
                bool exists = false;
                // Stored entries are normalized the same way and compared ignoring case: with
                // D:\Downloads stored, choosing d:\downloads\ counts as a duplicate.
                foreach (string existingPath in PathList)
                {
                    // 规范化列表中的路径，再与新选择的路径对比
                    string normalizedExisting = Path.TrimEndingDirectorySeparator(Path.GetFullPath(existingPath));
                    // 忽略大小写的相等性判断（推荐）
                    if (string.Equals(selectedPath, normalizedExisting, StringComparison.OrdinalIgnoreCase))
                    {
                        exists = true;
                        break; // 找到重复项，立即退出循环
                    }
                }

                if (exists)
                {
                    MessageBox.Show("该文件夹已在列表中", "提示");
                    return;
                }

                // ========== 5. 路径合法且不重复，添加到列表 ==========
                PathList.Add(selectedPath);

                // 序列化为 JSON 并存储
                string result = JsonConvert.SerializeObject(PathList);
                // 保存至数据库
                mSystemInfoBLL.SetPaths(result);
                // 刷新页面上显示的列表
                LoadPathList();
                // Here the notice follows the reload, whereas BtnDelete_Click notifies before
                // reloading.
                AddOrDeleteWatchFolderCallback?.Invoke("通知添加路径成功");
                // 提示添加成功
                MessageBox.Show("已添加路径：" + selectedPath, "选择成功");
            }
        }


    }
}
