using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using ObsaRix.Utils;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using ObsaRix.View;
using SQLitePCL;
using ObsaRix.BLL;
using ObsaRix.Service;
using ObsaRix.Config;

namespace ObsaRix
{
    public partial class AddFilesWindow : Window
    {
        /// <summary>
        /// Virtual route currently browsed in step 1 and used as the import target; "/" is the
        /// root, and routes built by the breadcrumb and GetParentPath end with "/".
        /// </summary>
        private string CurrentDbPath = "/";
        private string WebSitePath = "";
        private string DbPath = "";
        /// <summary>
        /// Physical root that mirrors virtual routes: ImportSingleFile joins it with a route to get
        /// a file's copy folder.
        /// </summary>
        private string WebsiteUploadsPath = "";
        private FloderListBLL mFloderListBLL;
        private FileBLL mFileBLL;
        private static double TitlebarHeight = 32;
        /// <summary>
        /// Inside this class the bare name Margin resolves to this 20-unit double, while
        /// initializer targets such as Margin = new Thickness(...) still set the control's own
        /// property.
        /// </summary>
        private static double Margin = 20;
        private static double FormWidth = 800;
        private static double FormHeight = 450;
        private static double BtnStepHeight = 50;
        private static double TitleHeight = 50;
        private static double NavHeight = 32;
        /// <summary>
        /// Recomputed in CreateSelectFolderUI as the space left for the folder list; being static,
        /// the value is shared by every window instance.
        /// </summary>
        private static double ListHeight = 50;

        /// <summary>
        /// One value per panel; SwitchToStep shows exactly the panel for the given value.
        /// </summary>
        private enum ImportStep
        {
            Step1_SelectTargetFolder,
            Step2_SelectSourceFiles,
            Step3_Progress
        }

        // 控件引用
        private ProgressBar pbProgress;
        private System.Windows.Controls.Label labProgressText;
        private System.Windows.Controls.Label Lab_FileCount, Lab_ScanCount, Lab_NewCount;
        private StackPanel NavigationPanel, FolderListPanel;
        private Button btnConfirmImport;

        // 布局容器
        private Grid mainGrid;
        private Grid selectFolderGrid;
        private Grid selectionGrid;
        private Grid progressGrid;

        /// <summary>
        /// Cancellation source of the import run in progress, or null between runs; SwitchToStep,
        /// the Cancel button and Closing all cancel it.
        /// </summary>
        private System.Threading.CancellationTokenSource _cts;

        // 优化：用于解决快速关闭窗口时数据库操作冲突的问题
#pragma warning disable CS0436 // 类型与导入类型冲突
        private bool _isClosing = false;
#pragma warning restore CS0436 // 类型与导入类型冲突

        /// <summary>
        /// Per-run counters, reset after counting; processedCount and failedCount change on the
        /// worker thread, newAddedCount inside Dispatcher.Invoke on the UI thread.
        /// </summary>
        private int totalFilesToProcess = 0;
        private int processedCount = 0;
        private int newAddedCount = 0;
        private int failedCount = 0;
        /// <summary>
        /// Sources picked in step 2; set by the dialogs or a drop and cleared each time step 1 is
        /// shown.
        /// </summary>
        private string[] pendingInputPaths;

        public AddFilesWindow()
        {
            WebSitePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website");
            WebsiteUploadsPath = WebSitePath + @"\wwwroot\uploads";
            DbPath = WebSitePath + @"\ObsaRix.db";
            // A single helper instance backs both BLL objects, so files and folders go through the
            // same database file.
            DataHelper20251029 dbHelper = new DataHelper20251029(DbPath);
            mFileBLL = new FileBLL(dbHelper);
            mFloderListBLL = new FloderListBLL(dbHelper);
            // The BLL objects must exist before this call, because the SwitchToStep below reaches
            // LoadFolderList, which queries mFloderListBLL and fills panels that CreateUI creates.
            CreateUI();
#pragma warning disable CS0436 // 类型与导入类型冲突
            SwitchToStep(ImportStep.Step1_SelectTargetFolder);
#pragma warning restore CS0436 // 类型与导入类型冲突
            this.Loaded += MainWindow_Loaded;
            this.Closing += AddFilesWindow_Closing;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // CreateDirectory also creates any missing parents of the uploads folder;
            // ImportSingleFile creates deeper route folders on its own.
            if (!Directory.Exists(WebsiteUploadsPath))
            {
                Directory.CreateDirectory(WebsiteUploadsPath);
            }
        }

        private void AddFilesWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The flag is raised before cancelling so worker code that has not reached its next
            // cancellation check already skips its Dispatcher updates.
            _isClosing = true;
            _cts?.Cancel();
        }
        private void CreateUI()
        {
            this.Title = "文件入库";
            this.Width = FormWidth;
            this.Height = FormHeight;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.Background = Brushes.White;
            this.ResizeMode = ResizeMode.CanMinimize;

            // All three panels go into the single cell of this grid and overlap; SwitchToStep
            // decides which one is visible.
            mainGrid = new Grid();
            this.Content = mainGrid;

            // Order sets the children order in mainGrid, so the folder panel added last is on top;
            // only progressGrid starts collapsed, and the constructor's SwitchToStep hides the
            // selection panel.
            CreateProgressUI();
            CreateSelectionUI();
            CreateSelectFolderUI();
        }
        /// <summary>
        /// 选择文件夹UI
        /// </summary>
        private void CreateSelectFolderUI()
        {
            double leftMargin = 20;
            double rightMargin = 20;
            // Height left for the list after the titlebar, title, breadcrumb, button and two
            // margins: 450 − 32 − 50 − 32 − 20 − 50 − 20 = 246.
            ListHeight = FormHeight - TitlebarHeight - TitleHeight - NavHeight - Margin - BtnStepHeight - Margin;
            selectFolderGrid = new Grid();
            // Four auto rows hold, in order, the title, the breadcrumb, the scrolling folder list
            // and the next-step button.
            selectFolderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            selectFolderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            selectFolderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            selectFolderGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mainGrid.Children.Add(selectFolderGrid);

            System.Windows.Controls.Label lblTarget = new System.Windows.Controls.Label { Content = "请选择要入库的文件夹", Margin = new Thickness(0, 0, rightMargin, 0), Height = TitleHeight, HorizontalAlignment = HorizontalAlignment.Center, VerticalContentAlignment = System.Windows.VerticalAlignment.Bottom, Foreground = Brushes.Black, FontSize = 18, FontWeight = FontWeights.Bold };
            System.Windows.Controls.Grid.SetRow(lblTarget, 0);
            selectFolderGrid.Children.Add(lblTarget);


            // Breadcrumb holder; LoadFolderList clears and rebuilds it on every navigation.
            NavigationPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(Margin, 0, Margin, 0) };
            NavigationPanel.Height = NavHeight;
            System.Windows.Controls.Grid.SetRow(NavigationPanel, 1);
            selectFolderGrid.Children.Add(NavigationPanel);

            var folderScroll = new System.Windows.Controls.ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            FolderListPanel = new StackPanel { Margin = new Thickness(leftMargin, 0, rightMargin, 0) };
            // An auto row gives its content unlimited height, so the ScrollViewer needs this fixed
            // height to scroll instead of growing.
            folderScroll.Height = ListHeight;
            folderScroll.Content = FolderListPanel;
            System.Windows.Controls.Grid.SetRow(folderScroll, 2);
            selectFolderGrid.Children.Add(folderScroll);

            var stepActionPanel = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(leftMargin, 0, rightMargin, 0)
            };

            Button btnNextStepFromList = new Button
            {
                Content = "选择入库文件 (下一步)",
                Width = 180,
                Height = BtnStepHeight,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(leftMargin, Margin, rightMargin, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Background = (SolidColorBrush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Foreground = Brushes.White,
                BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic),
                Template = StyleHelper.GetButtonStyle(ColorManager.ColorBasic, 8, 1, 8),
                BorderThickness = new Thickness(0)
            };
            // Only changes panels; the import target stays whatever CurrentDbPath holds at that
            // moment.
            btnNextStepFromList.Click += BtnToStep2_Click;
            stepActionPanel.Children.Add(btnNextStepFromList);
            System.Windows.Controls.Grid.SetRow(stepActionPanel, 3);
            selectFolderGrid.Children.Add(stepActionPanel);
        }

        private void CreateSelectionUI()
        {
            // Uses one row only; each child is placed by a top margin from the running y, giving
            // the back button y = 0, the drop hint y = 50 and the buttons y = 250.
            selectionGrid = new Grid
            {
                Height = FormHeight - TitlebarHeight,
                VerticalAlignment = VerticalAlignment.Top
            };
            // AllowDrop is required for Drop to fire on this grid.
            selectionGrid.AllowDrop = true;
            selectionGrid.Drop += SelectionGrid_Drop;
            selectionGrid.RowDefinitions.Add(new RowDefinition());

            double x = Margin;
            double y = 0;
            double width = FormWidth - Margin * 2;
            double height = TitleHeight;
            Button btnBack = new Button
            {
                Content = "◀ 返回目标路径选择",
                Width = width,
                Height = height,
                Margin = new Thickness(x, y, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.Transparent,
                Foreground = Brushes.Gray,
                BorderThickness = new Thickness(0)
            };
            // Going back shows step 1, which reloads the current folder list and clears
            // pendingInputPaths.
            btnBack.Click += (s, e) => SwitchToStep(ImportStep.Step1_SelectTargetFolder);
            Grid.SetRow(btnBack, 0);
            selectionGrid.Children.Add(btnBack);
            y += height;
            height = 200;
            StackPanel dropHint = new StackPanel
            {
                Width = width,
                Height = height,
                Margin = new Thickness(x, y, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Label dropLabel = new Label { Content = "拖拽文件或文件夹到此处", FontSize = 28, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center };
            Label tipLabel = new Label { Content = "或者点击下方按钮选择", FontSize = 14, Foreground = Brushes.LightGray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
            dropHint.Children.Add(dropLabel);
            dropHint.Children.Add(tipLabel);
            Grid.SetRow(dropHint, 0);
            selectionGrid.Children.Add(dropHint);
            y += height;
            // Room for two 160-wide buttons plus the 20-unit gap after the first: 320 + 20 = 340.
            width = 320 + Margin;
            height = 50;
            StackPanel btnPanel = new StackPanel
            {
                Width = width,
                Height = height,
                Margin = new Thickness(x, y, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            ////第1个按钮设置-文件选择
            Button btnSelectFiles = new Button { Content = "选择文件", FontSize = 18, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center, Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#00A0E9"), Width = 160, Height = height, Margin = new Thickness(0, 0, 20,0),Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new Thickness(0) };
            // Choosing files starts the import at once, see BtnSelectFiles_Click.
            btnSelectFiles.Click += new RoutedEventHandler(BtnSelectFiles_Click);
            ////第2个按钮设置-文件夹选择
            Button btnSelectFolder = new Button { Content = "选择文件夹", FontSize = 18, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center, Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#00C78C"), Width = 160, Height = height, Cursor = System.Windows.Input.Cursors.Hand, BorderThickness = new Thickness(0) };
            // Choosing a folder also starts the import at once, see BtnSelectFolder_Click.
            btnSelectFolder.Click += new RoutedEventHandler(BtnSelectFolder_Click);

            //将两个按钮添加到按钮容器中
            btnPanel.Children.Add(btnSelectFiles);
            btnPanel.Children.Add(btnSelectFolder);
            Grid.SetRow(btnPanel, 0);
            //将按钮容器添加到根容器上
            selectionGrid.Children.Add(btnPanel);
            mainGrid.Children.Add(selectionGrid);
        }

        /// <summary>
        /// Progress panel, collapsed until ProcessInputPaths switches to step 3.
        /// </summary>
        private void CreateProgressUI()
        {
            progressGrid = new Grid();
            progressGrid.Visibility = Visibility.Collapsed;
            mainGrid.Children.Add(progressGrid);
            StackPanel container = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            Width = FormWidth * 0.8};
            Grid statGrid = new Grid();
            statGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // CreateStatLabel returns only the big number label, so these fields can be updated
            // while the titles stay fixed.
            Lab_FileCount = CreateStatLabel("0", statGrid, 0, "选中总数");
                                                      
            Lab_ScanCount = CreateStatLabel("0", statGrid, 1, "已处理");
            Lab_NewCount = CreateStatLabel("0", statGrid, 2, "实际入库");
            container.Children.Add(statGrid);
            // Maximum is 100 because UpdateProgress writes a percentage rather than a file count.
            pbProgress = new ProgressBar { Height = 10, Margin = new Thickness(0, 40, 0, 0), Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#00A0E9"), Background = Brushes.WhiteSmoke, BorderThickness = new Thickness(0), Value = 0, Maximum = 100 };
            container.Children.Add(pbProgress);
            labProgressText = new System.Windows.Controls.Label { Content = "准备中...", FontSize = 14, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 0) };
            container.Children.Add(labProgressText);
            Button btnCancel = new Button { Content = "取消并返回", Width = 120, Height = 35, Background = Brushes.LightGray, BorderThickness = new Thickness(0), Margin = new Thickness(0, 30, 0, 0) };
            btnCancel.Click += (s, e) =>
            {
                // Cancelling makes the running task throw OperationCanceledException at its next
                // token check, which ProcessInputPaths catches.
                _cts?.Cancel();
#pragma warning disable CS0436 // 类型与导入类型冲突
                SwitchToStep(ImportStep.Step1_SelectTargetFolder);
#pragma warning restore CS0436 // 类型与导入类型冲突
            };
            container.Children.Add(btnCancel);
            progressGrid.Children.Add(container);
        }

        /// <summary>
        /// Adds a number-over-title pair to the given grid column and returns the number label for
        /// later updates.
        /// </summary>
        private System.Windows.Controls.Label CreateStatLabel(string initialVal, Grid parent, int col, string title)
        {
            StackPanel sp = new StackPanel();
            System.Windows.Controls.Label valLabel = new System.Windows.Controls.Label { Content = initialVal, FontSize = 40, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };

            System.Windows.Controls.Label titleLabel = new System.Windows.Controls.Label { Content = title, FontSize = 14, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center };
            sp.Children.Add(valLabel);
            sp.Children.Add(titleLabel);
            Grid.SetColumn(sp, col);
            parent.Children.Add(sp);
            return valLabel;
        }

        private void SwitchToStep(ImportStep step)
        {
            // Every panel is hidden first, so exactly one ends up visible after the switch.
            selectFolderGrid.Visibility = Visibility.Collapsed;
            selectionGrid.Visibility = Visibility.Collapsed;
            progressGrid.Visibility = Visibility.Collapsed;
            // Any run still owning _cts is cancelled on every switch; ProcessInputPaths therefore
            // switches to step 3 before creating its own source, so that switch cancels only an
            // older run.
            _cts?.Cancel();
            switch (step)
            {
                case ImportStep.Step1_SelectTargetFolder:
                    selectFolderGrid.Visibility = Visibility.Visible;
                    // Reloads from CurrentDbPath, so step 1 reopens at the last browsed route
                    // rather than the root.
                    LoadFolderList(CurrentDbPath);
                    pendingInputPaths = null;
                    if (btnConfirmImport != null) btnConfirmImport.Visibility = Visibility.Collapsed;
                    break;
                case ImportStep.Step2_SelectSourceFiles:
                    selectionGrid.Visibility = Visibility.Visible;
                    break;
                case ImportStep.Step3_Progress:
                    progressGrid.Visibility = Visibility.Visible;
                    break;
            }
        }

        #region 1. 选择目标文件夹逻辑

        public void LoadFolderList(string path)
        {
            // Null or empty input is treated as the root route.
            if (string.IsNullOrEmpty(path))
            {
                path = "/";
            }
            this.CurrentDbPath = path;
            NavigationPanel.Children.Clear();
            FolderListPanel.Children.Clear();
            // Subfolders of the route, fetched before the panels are rebuilt; the arguments other
            // than path are passed as they stand.
            var folders = mFloderListBLL.GetSubFolderList(path, "", 1, 1, true, true);
            // The up button and its separator appear only below the root.
            if (path != "/")
            {
                Button upBtn = new Button
                {
                    Content = "返回上一级",
                    Height = NavHeight,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#00A0E9"),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                upBtn.Click += (s, e) =>
                {
                    // Reads CurrentDbPath at click time; since every load rebuilds this button, it
                    // matches the route the button was built for.
                    string parentPath = GetParentPath(CurrentDbPath);
                    LoadFolderList(parentPath);
                };
                NavigationPanel.Children.Add(upBtn);
                System.Windows.Controls.Label sepLabel = new System.Windows.Controls.Label { Content = "|", Foreground = Brushes.LightGray, Height = NavHeight, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
                NavigationPanel.Children.Add(sepLabel);
            }
            // "全部" always leads the breadcrumb and returns to the root; it is black only when the
            // root is current.
            System.Windows.Controls.Label rootLabel = new System.Windows.Controls.Label
            {
                Content = "全部",
                Height = NavHeight,
                VerticalContentAlignment = VerticalAlignment.Center,
                Foreground = path == "/" ? Brushes.Black : (SolidColorBrush)new BrushConverter().ConvertFrom("#00A0E9"),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            rootLabel.MouseLeftButtonUp += (s, e) => LoadFolderList("/");
            NavigationPanel.Children.Add(rootLabel);
            if (path != "/")
            {
                string currentAccumulatePath = "";
                // For "/A/B/", trimming slashes and splitting yields "A" and "B", producing nodes
                // for "/A/" and "/A/B/"; empty parts from doubled slashes are skipped.
                var parts = path.Trim('/').Split('/');
                foreach (var part in parts)
                {
                    if (string.IsNullOrEmpty(part))
                    {
                        continue;
                    }
                    currentAccumulatePath += "/" + part;
                    string fullPath = currentAccumulatePath + "/";
                    System.Windows.Controls.Label arrowLabel = new System.Windows.Controls.Label { Content = ">", Height = NavHeight, VerticalContentAlignment = VerticalAlignment.Center, Foreground = Brushes.Gray, Margin = new Thickness(5, 0, 0, 0) };
                    NavigationPanel.Children.Add(arrowLabel);

                    System.Windows.Controls.Label pathNode = new System.Windows.Controls.Label
                    {
                        Content = part,
                        Height = NavHeight,
                        VerticalContentAlignment = VerticalAlignment.Center,
                        Foreground = fullPath == CurrentDbPath ? Brushes.Black : (SolidColorBrush)new BrushConverter().ConvertFrom("#00A0E9"),
                        Cursor = System.Windows.Input.Cursors.Hand,
                        Tag = fullPath
                    };
                    // The click reloads the route stored in the clicked node's Tag.
                    pathNode.MouseLeftButtonUp += (s, e) => LoadFolderList((string)((System.Windows.Controls.Label)s).Tag);
                    NavigationPanel.Children.Add(pathNode);
                }
            }
            // A null or empty result shows a placeholder and returns before the list loop.
            if (folders == null || folders.Count <= 0)
            {
                System.Windows.Controls.Label noData = new System.Windows.Controls.Label
                {
                    Content = "该目录下暂无子文件夹。",
                    Foreground = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 50, 0, 0)
                };
                FolderListPanel.Children.Add(noData);
                return;
            }
            foreach (var folder in folders)
            {
                Grid itemGrid = new Grid
                {
                    Height = 60,
                    Margin = new Thickness(0, 5, 0, 5),
                    Background = Brushes.WhiteSmoke,
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                itemGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                System.Windows.Controls.Label icon = new System.Windows.Controls.Label { Content = "📁", FontSize = 28, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(icon, 0);
                itemGrid.Children.Add(icon);
                System.Windows.Controls.Label nameLabel = new System.Windows.Controls.Label { Content = folder.fl_name, FontSize = 16, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold };
                Grid.SetColumn(nameLabel, 1);
                itemGrid.Children.Add(nameLabel);
                // The foreach variable is fresh per iteration, so each item opens its own folder's
                // fl_path.
                itemGrid.MouseLeftButtonUp += (s, e) => LoadFolderList(folder.fl_path);
                FolderListPanel.Children.Add(itemGrid);
            }
        }

        #endregion
        #region 3. 数据库逻辑
        private void ToDatabase()
        {
            // Nothing selected shows a warning and starts no run.
            if (pendingInputPaths == null || pendingInputPaths.Length == 0)
            {
                System.Windows.MessageBox.Show("请先选择要入库的文件或文件夹。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Imports into the route browsed in step 1, not a route fixed when step 2 opened.
            ProcessInputPaths(pendingInputPaths, this.CurrentDbPath);
        }
        #endregion

        /// <summary>
        /// Runs an import end to end from the UI thread: count, reset counters, import on a worker,
        /// then report and return to step 1. The local cts lets the handlers tell whether this run
        /// still owns _cts or a newer run has replaced it.
        /// </summary>
        private async void ProcessInputPaths(string[] paths, string targetDbRoute = "/")
        {
            // Called before the new source exists, so this switch cancels only a previous run,
            // never this one.
            SwitchToStep(ImportStep.Step3_Progress);
            var cts = new System.Threading.CancellationTokenSource();
            _cts = cts;
            var token = cts.Token;
            try
            {
                labProgressText.Content = "正在统计文件数量...";
                pbProgress.IsIndeterminate = true;
                // Passing the token to Task.Run too makes the await throw at once if cancellation
                // came before the task started.
                totalFilesToProcess = await Task.Run(() => CalcTotalSourceFiles(paths, token), token);
                processedCount = 0;
                newAddedCount = 0;
                failedCount = 0;
                Lab_FileCount.Content = totalFilesToProcess;
                Lab_ScanCount.Content = "0";
                Lab_NewCount.Content = "0";
                // No existing file under any source (missing paths and unreadable folders add
                // nothing) sends the user back to step 2.
                if (totalFilesToProcess == 0)
                {
                    System.Windows.MessageBox.Show("未找到有效文件");
#pragma warning disable CS0436 // 类型与导入类型冲突
                    SwitchToStep(ImportStep.Step2_SelectSourceFiles);
#pragma warning restore CS0436 // 类型与导入类型冲突
                    return;
                }
                labProgressText.Content = "正在智能比对并入库...";
                pbProgress.IsIndeterminate = false;
                pbProgress.Value = 0;
                // The worker pushes UI changes through Dispatcher.Invoke, while awaiting here
                // keeps the UI thread free to run them.
                await Task.Run(() =>
                {
                    // 传入初始路由
                    ImportInputsRecursive(paths, targetDbRoute, token);
                }, token);
                // A run cancelled after the last file, or a closed window, gets no summary and no
                // panel switch.
                if (!_isClosing && !token.IsCancellationRequested)
                {
                    pbProgress.Value = 100;
                    labProgressText.Content = "处理完成";
                    // Skipped is derived as total minus new minus failed, covering files that
                    // already existed. For example, 10 selected with 7 new and 1 failed reports 2 skipped.
                    System.Windows.MessageBox.Show($"操作完成！\n总文件数：{totalFilesToProcess}\n实际新增：{newAddedCount}\n已跳过重复文件：{totalFilesToProcess - newAddedCount - failedCount}\n处理失败：{failedCount}", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
#pragma warning disable CS0436 // 类型与导入类型冲突
                    SwitchToStep(ImportStep.Step1_SelectTargetFolder);
#pragma warning restore CS0436 // 类型与导入类型冲突
                }
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine("用户操作取消。");
                // Returns to step 1 only if the window is open and no newer run has taken over
                // _cts, so a newer run's panel is left alone.
                if (!_isClosing && _cts == cts)
                {
#pragma warning disable CS0436 // 类型与导入类型冲突
                    SwitchToStep(ImportStep.Step1_SelectTargetFolder);
#pragma warning restore CS0436 // 类型与导入类型冲突
                }
            }
            catch (Exception ex)
            {
                // Other failures, such as a database error from EnsureFolderInDb, end the whole
                // run; the message is shown only under the same ownership check as cancellation.
                if (!_isClosing && _cts == cts)
                {
                    System.Windows.MessageBox.Show("处理异常: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
#pragma warning disable CS0436 // 类型与导入类型冲突
                    SwitchToStep(ImportStep.Step1_SelectTargetFolder);
#pragma warning restore CS0436 // 类型与导入类型冲突
                }
            }
            finally
            {
                // Releases this run's source and, if no newer run has replaced it, clears the field
                // so that later calls to SwitchToStep or
                // Closing find null and skip Cancel through the null-conditional operator.
                cts.Dispose();
                if (_cts == cts) _cts = null;
            }
        }


        /// <summary>
        /// 区分“文件”和“文件夹”，确保源文件夹本身被包含在数据库路由中
        /// </summary>
        private void ImportInputsRecursive(string[] paths, string baseDbRoute, System.Threading.CancellationToken token)
        {
            // Each selected path is handled by kind: a file lands directly in baseDbRoute, a
            // folder becomes a subroute under it, and a path that is neither is skipped, as in
            // CalcTotalSourceFiles.
            foreach (var path in paths)
            {
                token.ThrowIfCancellationRequested();
                if (System.IO.File.Exists(path))
                {
                    // 情况1：用户直接选了单个文件
                    // 它应该直接落在当前目录下，不创建新子目录
                    // 例如：当前 "/A/"，选了 "1.txt" -> 入库 "/A/1.txt"
                    ImportSingleFile(path, baseDbRoute, token);
                }
                else if (System.IO.Directory.Exists(path))
                {
                    // 情况2：用户选了文件夹
                    // 同样，它应该作为一个子目录落在当前目录下
                    // 例如：当前 "/A/"，选了 "Photos/"
                    // -> 数据库应该变成 "/A/Photos/"，里面的文件就是 "/A/Photos/1.jpg"

                    string folderName = System.IO.Path.GetFileName(path);
                    // Routes are joined by plain concatenation, so baseDbRoute must end with "/":
                    // "/A/" plus "Photos" gives "/A/Photos/".
                    string subDbRoute = baseDbRoute + folderName + "/";

                    // 开始递归处理这个文件夹
                    ImportFolderRecursive(path, subDbRoute, token);
                }
            }
        }

        /// <summary>
        /// 递归处理文件夹（现在只负责处理【文件夹】内部的内容）
        /// </summary>
        /// <param name="sourceDir">源文件夹</param>
        /// <param name="targetDbRoute">该文件夹对应的数据库路径（已经包含自身名字）</param>
        private void ImportFolderRecursive(string sourceDir, string targetDbRoute, System.Threading.CancellationToken token)
        {
            // Stops at once on cancellation, and returns quietly if the folder disappeared between
            // counting and importing.
            token.ThrowIfCancellationRequested();
            var dirInfo = new System.IO.DirectoryInfo(sourceDir);
            if (!dirInfo.Exists) return;

            // 确保这个文件夹在数据库里存在记录
            EnsureFolderInDb(sourceDir, targetDbRoute);
            //处理当前文件夹下的所有文件
            // A folder that cannot be read is skipped, as CountFilesSafe skips it in the count.
            System.IO.FileInfo[] dirFiles;
            // Only access and IO errors are turned into an empty list; any other exception ends
            // the run.
            try { dirFiles = dirInfo.GetFiles(); } catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.IO.IOException) { dirFiles = Array.Empty<System.IO.FileInfo>(); }
            foreach (var file in dirFiles)
            {
                token.ThrowIfCancellationRequested();
                // 这些文件属于 targetDbRoute
                ImportSingleFile(file.FullName, targetDbRoute, token);
            }
            //递归处理子文件夹
            System.IO.DirectoryInfo[] subDirs;
            try { subDirs = dirInfo.GetDirectories(); } catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.IO.IOException) { subDirs = Array.Empty<System.IO.DirectoryInfo>(); }
            foreach (var subDir in subDirs)
            {
                token.ThrowIfCancellationRequested();
                // 构建下一级的虚拟路径：当前路径 + 子文件夹名 + /
                string nextDbRoute = targetDbRoute + subDir.Name + "/";
                ImportFolderRecursive(subDir.FullName, nextDbRoute, token);
            }
        }



        // 处理单文件的辅助方法（复用之前的智能比对逻辑）
        private void ImportSingleFile(string sourceFilePath, string dbRoute, System.Threading.CancellationToken token)
        {
            // Copies one file and records it unless mFileBLL.GetModel finds a model for the route
            // and name; the file counts toward progress in both cases, and any failure other than
            // cancellation counts as failed and as processed.
            try
            {
                token.ThrowIfCancellationRequested();
                var fileInfo = new System.IO.FileInfo(sourceFilePath);
                string fileName = fileInfo.Name;
                // 1. 检查是否存在
                var existFile = mFileBLL.GetModel(dbRoute, fileName);
                if (existFile == null)
                {
                    // --- 不存在，执行复制 ---

                    // 计算全物理目录：wwwroot/uploads + dbRoute
                    // Server.MapPath 的逆向操作
                    string relativePath = dbRoute.TrimStart('/').Replace('/', System.IO.Path.DirectorySeparatorChar);
                    string targetDir = System.IO.Path.Combine(WebsiteUploadsPath, relativePath);

                    if (!System.IO.Directory.Exists(targetDir))
                        System.IO.Directory.CreateDirectory(targetDir);

                    string destDbRoute_Full = System.IO.Path.Combine(targetDir, fileName);

                    // 物理复制
                    System.IO.File.Copy(sourceFilePath, destDbRoute_Full, true);

                    // 入库
                    var newDb = new FileModel
                    {
                        f_user_id = 1,
                        f_files_name = fileInfo.Name,
                        f_files_rel_name = fileInfo.Name,
                        f_file_extensions = fileInfo.Extension,
                        f_files_size = fileInfo.Length,
                        f_type = FileType.GetTypeName(fileInfo.Extension),
                        f_route = dbRoute,
                        FileNameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(sourceFilePath),
                        f_files_img = ""
                    };

                    // The record is inserted only after the copy succeeds, so a failed copy leaves
                    // no record.
                    mFileBLL.Insert(newDb);

                    // UI 更新
                    if (!_isClosing)
                    {
                        // Invoke is synchronous, so the worker waits until the UI thread has
                        // incremented and shown the count.
                        this.Dispatcher.Invoke(() =>
                        {
                            newAddedCount++;
                            Lab_NewCount.Content = newAddedCount;
                        });
                    }
                }

                // 2. 无论存在与否，进度 +1
                if (!_isClosing) UpdateProgress();
            }
            catch (OperationCanceledException)
            {
                // 向上传播取消异常，确保任务主流程能捕获到并退出
                throw;
            }
            catch (Exception ex)
            {
                // failedCount feeds the summary, where skipped files are derived as total minus
                // new minus failed.
                System.Console.WriteLine("处理文件出错 " + sourceFilePath + ": " + ex.Message);
                failedCount++;
                if (!_isClosing) UpdateProgress();
            }
        }

        // 确保文件夹在数据库里有记录
        private void EnsureFolderInDb(string sourcePhysicalPath, string dbPath)
        {
            // 逻辑：检查该路由是否已存在；不存在则创建
            var id = mFloderListBLL.GetId(dbPath);
            // An id of 0 is taken to mean the route has no record yet; existing routes are left
            // untouched.
            if (id == 0)
            {
                // The parent is looked up by route, e.g. "/A/Photos/" has parent "/A/", and its id
                // is stored as text in fl_preId.
                string parentRoute = GetParentPath(dbPath);

                string parentId = mFloderListBLL.GetId(parentRoute).ToString();

                mFloderListBLL.Insert(new FloderListModel
                {
                    fl_userId = 1,
                    fl_path = dbPath,
                    fl_name = System.IO.Path.GetFileName(sourcePhysicalPath),
                    fl_preId = parentId
                });
            }
        }
        private void UpdateProgress()
        {
            // Checked again here because the caller's check and this call are not atomic with
            // Closing.
            if (_isClosing) return; // 窗口关闭时，不再更新 UI 进度
            // Incremented on the worker thread before Invoke, so the UI reads the value for this
            // file; 3 of 12 processed gives 25 percent.
            processedCount++;
            this.Dispatcher.Invoke(() =>
            {
                Lab_ScanCount.Content = processedCount;

                // Guards the division; counting ends the run early when the total is zero.
                if (totalFilesToProcess > 0)
                {
                    double percentage = (double)processedCount / totalFilesToProcess * 100;
                    pbProgress.Value = percentage;
                    labProgressText.Content = $"正在处理 ({processedCount}/{totalFilesToProcess})...";
                }
#pragma warning disable CS0436 // 类型与导入类型冲突
            });
#pragma warning restore CS0436 // 类型与导入类型冲突
        }

        #region 辅助函数

        // 正确处理 "/" 情况，确保返回 "/" 而不是空
        private string GetParentPath(string path)
        {
            // 去除末尾斜杠
            string cleanPath = path.TrimEnd('/');

            // 找到最后一个斜杠
            int lastSlashIndex = cleanPath.LastIndexOf('/');

            // 如果找不到，或者是根节点(/)，返回 /
            if (lastSlashIndex <= 0)
            {
                // Covers roots and one-level routes: "/" trims to "" with no slash and "/A/" trims
                // to "/A" with its slash at index 0, both giving "/"; "/folder/sub/" gives
                // "/folder/".
                return "/";
            }

            // 截取父级路径
            // 例如 "/folder/sub" -> "/folder" -> "/folder/"
            string parent = cleanPath.Substring(0, lastSlashIndex);

            // 确保父级路径末尾带斜杠
            return parent + "/";
        }

        private void BtnToStep2_Click(object sender, RoutedEventArgs e)
        {
#pragma warning disable CS0436 // 类型与导入类型冲突
            // Moves to source selection without reading the selected target; the target stays
            // CurrentDbPath.
            SwitchToStep(ImportStep.Step2_SelectSourceFiles);
#pragma warning restore CS0436 // 类型与导入类型冲突
        }
        private void BtnSelectFiles_Click(object sender, RoutedEventArgs e)
        {
            // Several files can be picked; each lands directly in the current route.
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = "选择文件（可多选）" };
            if (dlg.ShowDialog() == true)
            {
                pendingInputPaths = dlg.FileNames;
                ToDatabase();
            }
        }

        private void BtnSelectFolder_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms dialog allows one folder only, which becomes a single source subroute.
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "请选择文件夹"
            };
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                pendingInputPaths = new string[] { dlg.SelectedPath };
                ToDatabase();
            }
        }

        private void SelectionGrid_Drop(object sender, System.Windows.DragEventArgs e)
        {
            // Only file-system drops are taken; other data formats are ignored.
            if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(System.Windows.DataFormats.FileDrop);
                if (files != null && files.Length > 0)
                {
                    // The dropped paths are only stored; this handler starts no import, and the
                    // next switch to step 1 clears them.
                    pendingInputPaths = files;
                    if (btnConfirmImport != null) btnConfirmImport.Visibility = Visibility.Visible;
                }
            }
        }
        // 统计源文件/文件夹中总文件数
        private int CalcTotalSourceFiles(string[] paths, System.Threading.CancellationToken token)
        {
            // Counts with the same rules as the import walk: direct files count one, folders count
            // recursively, other paths count zero, so the total matches what ImportInputsRecursive
            // visits.
            int count = 0;
            foreach (var path in paths)
            {
                token.ThrowIfCancellationRequested();

                if (System.IO.File.Exists(path))
                {
                    count++;
                }
                else if (System.IO.Directory.Exists(path))
                {
                    try
                    {
                        // 核心：递归统计该文件夹下的所有文件
                        count += CountFilesSafe(path, token);
                    }
                    catch { /* 忽略无权限访问的文件夹 */ }
                }
            }
            return count;
        }

        /// <summary>
        /// Counts every file under dir recursively; unreadable file lists add nothing, and an
        /// unreadable subfolder list returns the files counted so far, as the import skips those
        /// parts too.
        /// </summary>
        private static int CountFilesSafe(string dir, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            int count = 0;
            try { count += System.IO.Directory.GetFiles(dir).Length; } catch { }
            string[] subDirs;
            try { subDirs = System.IO.Directory.GetDirectories(dir); } catch { return count; }
            foreach (var sub in subDirs)
            {
                count += CountFilesSafe(sub, token);
            }
            return count;
        }
        #endregion
    }
}
