/*
 * Builds a small progress window that, once loaded, walks the Root directory under the
 * application's data folder and registers the files and subfolders it finds into the database
 * through the folder and file business layers. Start runs on the UI thread. It loads the sets of
 * already registered file and folder paths, counts the files to process, and imports the files
 * lying directly in Root. It then hands each top-level subfolder, except two named ones, to
 * ScanFolderAsync, which recurses on a pool thread. Stored paths are Root-relative with forward
 * slashes: folders look like "/A/B/" and files are a route plus a name. processedCount and
 * importedCount are shared by the UI thread and the background scan, so label updates from the
 * scan go through Dispatcher.Invoke.
 */
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;
using DarkMessageBox = ObsaRix.Utils.DarkMessageBox;

namespace App
{
    /// <summary>
    /// 数据迁移窗口 - 将旧版本(V1)目录中的文件登记到新版本(V2)数据库
    /// </summary>
    public sealed partial class ScanWindow : Window
    {
        /// <summary>
        /// ARGB hex string that BrushConverter parses into the foreground brush of the three
        /// counters and their captions.
        /// </summary>
        string deepcolor = "#FFffaa33";

        private SystemInfoBLL bLL_SysPath;       // V2 系统信息BLL
        private FloderListBLL bLL_FloderList;     // V2 文件夹BLL
        private FileDAL bLL_file;                 // V2 文件DAL
        private WebsiteRecordBLL bLL_WebsiteRecord; // V2 网站运行记录BLL
        private FileBLL bLL_FileBLL;              // V2 文件BLL

        ProgressBar progressBar;
        Label statusLabel;                          // 状态文字
        Grid rootGrid;
        Grid contentGrid;
        /// <summary>
        /// Layout constants read by WindowData; windowHeight only seeds the first offset, because
        /// the final height is computed from the stacked controls.
        /// </summary>
        static double spacing = 20;                 // 边距
        static double windowWidth = 800;            // 窗口宽度
        static double windowHeight = 200;           // 窗口高度
        static double countHeight = 50;
        static double captionHeight = 28;
        double marginLeft = 0;
        double marginRight = 0;
        /// <summary>
        /// Running Y offset: each control is placed at the current value, then the offset is
        /// advanced past it, and the final value becomes the window height.
        /// </summary>
        double marginTop = 0;                       // 当前Y位置
        double marginBottom = 0;
        double itemWidth = 0;
        double itemHeight = 0;
        Label totalLabel, processedLabel, importedLabel;  // 进度统计标签

        /// <summary>
        /// totalCount is fixed once in Start; the other two counters grow during the scan, and
        /// processedCount is also written from the background thread.
        /// </summary>
        int totalCount = 0;                         // 总文件数
        int processedCount = 0;                     // 已处理文件数
        int importedCount = 0;                      // 已导入文件数

        private string dataFolder = string.Empty;
        private string rootPath = string.Empty;
        private string dbPath = string.Empty;
        private string currentFolderPath = string.Empty;
        private string currentFolderName = string.Empty;

        // 已入库的文件集合（相对路径，以/开头）
        private HashSet<string> existingFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 已入库的文件夹集合（相对路径，以/开头且以/结尾）
        private HashSet<string> existingFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ScanWindow()
        {
            // Every path is derived from the executable's directory, so the Root folder and the
            // database file are expected to sit beside the application.
            this.dataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "YOU120");
            this.rootPath = this.dataFolder + "\\Root";
            this.dbPath = this.dataFolder + "\\DBYD\\ydDataBase";
            // One helper over dbPath is shared by all five business and data objects below.
            DataHelper20251029 dh = new DataHelper20251029(this.dbPath);

            // 系统信息BLL
            bLL_SysPath = new SystemInfoBLL(dh);

            // 文件夹BLL
            bLL_FloderList = new FloderListBLL(dh);

            // 网站运行记录BLL
            bLL_WebsiteRecord = new WebsiteRecordBLL(dh);

            // 文件DAL
            bLL_file = new FileDAL(dh);

            // 文件BLL
            bLL_FileBLL = new FileBLL(dh);

            InitializeComponent();

            // Must run before the next two lines, because WindowData is what creates progressBar
            // and statusLabel; without it they would still be null here.
            WindowData();
            this.progressBar.Value = 0.0;
            this.statusLabel.Content = "";
            // The migration starts only once the window has loaded, so the progress controls are
            // already visible when counting begins.
            base.Loaded += new RoutedEventHandler(this.Start);
        }

        /// <summary>
        /// 窗口数据 - 构建UI界面
        /// </summary>
        private void WindowData()
        {
            base.Title = "数据迁移工具 - 旧版本(V1) → 新版本(V2)";
            base.Width = windowWidth;
            base.Height = windowHeight;
            base.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            this.rootGrid = new Grid();
            base.Content = this.rootGrid;
            this.contentGrid = new Grid();
            this.rootGrid.Children.Add(this.contentGrid);
            // 200 × 0.2f gives an offset of about 40 for the statistics panel.
            this.marginTop = windowHeight * 0.2f;
            this.marginLeft = 0.0;
            this.marginRight = 0.0;
            this.marginBottom = 0.0;
            // A counter row plus a caption row: 50 + 28 = 78.
            this.itemHeight = countHeight + captionHeight;

            // 统计面板
            Grid grid = new Grid
            {
                Width = double.NaN,
                Height = this.itemHeight,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(this.marginLeft, this.marginTop, this.marginRight, this.marginBottom),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // Three auto-width columns hold the counters side by side; row 0 holds the numbers and
            // row 1 holds the captions.
            this.contentGrid.Children.Add(grid);
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            grid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto
            });
            // Row 0, column 0 shows totalCount; processedLabel and importedLabel fill columns 1
            // and 2 the same way.
            this.totalLabel = new Label
            {
                Height = countHeight,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 38.0,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)new BrushConverter().ConvertFrom(deepcolor),
                Content = 0
            };
            Grid.SetRow(this.totalLabel, 0);
            Grid.SetColumn(this.totalLabel, 0);
            grid.Children.Add(this.totalLabel);
            this.processedLabel = new Label
            {
                Height = countHeight,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 38.0,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)new BrushConverter().ConvertFrom(deepcolor),
                Content = 0
            };
            Grid.SetRow(this.processedLabel, 0);
            Grid.SetColumn(this.processedLabel, 1);
            grid.Children.Add(this.processedLabel);
            this.importedLabel = new Label
            {
                Height = countHeight,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 38.0,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)new BrushConverter().ConvertFrom(deepcolor),
                Content = 0
            };
            Grid.SetRow(this.importedLabel, 0);
            Grid.SetColumn(this.importedLabel, 2);
            grid.Children.Add(this.importedLabel);
            grid.Children.Add(new Label
            {
                Height = captionHeight,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 14.0,
                Foreground = (Brush)new BrushConverter().ConvertFrom(deepcolor),
                Content = "迁移进度"
            });
            // Children[Count - 1] is the label added just above, so each caption is positioned
            // right after it is added.
            Grid.SetRow(grid.Children[grid.Children.Count - 1], 1);
            Grid.SetColumn(grid.Children[grid.Children.Count - 1], 0);
            grid.Children.Add(new Label
            {
                Height = captionHeight,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 14.0,
                Foreground = (Brush)new BrushConverter().ConvertFrom(deepcolor),
                Content = "总文件数"
            });
            Grid.SetRow(grid.Children[grid.Children.Count - 1], 1);
            Grid.SetColumn(grid.Children[grid.Children.Count - 1], 1);
            grid.Children.Add(new Label
            {
                Height = captionHeight,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 14.0,
                Foreground = (Brush)new BrushConverter().ConvertFrom(deepcolor),
                Content = "已导入"
            });
            Grid.SetRow(grid.Children[grid.Children.Count - 1], 1);
            Grid.SetColumn(grid.Children[grid.Children.Count - 1], 2);

            // 进度条
            this.marginTop += this.itemHeight + spacing;
            this.itemWidth = windowWidth * 0.6;
            this.itemHeight = 5.0;
            this.progressBar = new ProgressBar
            {
                Name = "pg1",
                Height = this.itemHeight,
                Width = this.itemWidth,
                Margin = new Thickness(this.marginLeft, this.marginTop, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(0),
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFffa500"),
                Background = Brushes.WhiteSmoke,
                Value = 0.0
            };
            this.contentGrid.Children.Add(this.progressBar);

            // 状态文字
            this.marginTop += this.itemHeight + 2.0;
            this.itemWidth = windowWidth;
            this.itemHeight = 30.0;
            this.statusLabel = new Label
            {
                Content = "",
                Height = this.itemHeight,
                Width = this.itemWidth,
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#4f4f4f"),
                FontSize = 12.0,
                Margin = new Thickness(this.marginLeft, this.marginTop, 0.0, 0.0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            this.contentGrid.Children.Add(this.statusLabel);

            // 调整窗口高度
            this.marginTop += this.itemHeight + 100.0;
            // The height ends at 145 + 30 + 100 = 275, which replaces the initial 200.
            base.Height = this.marginTop;
        }

        /// <summary>
        /// 启动迁移
        /// </summary>
        private async void Start(object sender, RoutedEventArgs e)
        {
            statusLabel.Content = "初始化环境...";

            // When Root is missing, the method creates an empty Root, shows the missing-files
            // notice and returns without touching the database.
            if (!Directory.Exists(rootPath))
            {
                Directory.CreateDirectory(rootPath);
                DarkMessageBox.Show("软件升级完,由于旧版本软件的相关文件缺失,软件可继续运行,但会影响旧版本的部分功能。", "文件缺失", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                return;
            }
            try
            {

                // 去重数据
                existingFiles = bLL_FileBLL.GetRecycledFilePathsForScan();
                // Both assignments replace the OrdinalIgnoreCase sets built by the field
                // initialisers, so lookups use whatever comparer the returned sets carry. File
                // keys look like "/name" or "/A/B/name"; folder keys look like "/A/B/".
                existingFolders = bLL_FloderList.GetRecycledFolderPathsForScan();

                // Stays true unless a folder scan fails or throws, and it decides whether the
                // completion message appears.
                bool success = true;

                // === 先计算总文件数 ===
                string[] number = Directory.GetFiles(rootPath, "*", SearchOption.AllDirectories);
                // Counts every file under Root at any depth, including the files lying directly in
                // Root.
                this.totalCount = number.Length;
                // 可恢复（无配置档）
                string incomingPath = Path.Combine(rootPath, "我的下载");
                // The files in the two folders that the folder loop skips are subtracted here, so
                // the total matches the work done. Example: 100 files, 30 under 我的下载 and 10 under
                // NewTudou, give a total of 60.
                if (Directory.Exists(incomingPath))
                {
                    string[] arr = Directory.GetFiles(incomingPath, "*", SearchOption.AllDirectories);
                    this.totalCount -= arr.Length;
                }
                // 可恢复媒体库（无配置档）
                string arr2Path = Path.Combine(rootPath, "NewTudou");
                if (Directory.Exists(arr2Path))
                {
                    string[] arr2 = Directory.GetFiles(arr2Path, "*", SearchOption.AllDirectories);
                    this.totalCount -= arr2.Length;
                }
                this.totalLabel.Content = this.totalCount;

                // 更新显示
                UpdateProgressDisplay();

                // === 先迁移所有文件 ===
                foreach (string filePath in Directory.GetFiles(rootPath))
                {
                    // Counted before either duplicate check, so skipped files still advance the
                    // progress bar.
                    this.processedCount++;
                    UpdateProgressDisplay();

                    // 去重检查：V2中是否已有此文件
                    if (existingFiles.Contains("/" + System.IO.Path.GetFileName(filePath)))
                        continue;

                    // Only files lying directly in Root reach this point; all of them get the
                    // route "/".
                    FileInfo fileInfo = new FileInfo(filePath);
                    string f_files_name = fileInfo.Name;
                    string nameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
                    string f_file_extensions = fileInfo.Extension;
                    long f_files_size = fileInfo.Length;
                    // The type name is derived only from the extension.
                    string typeName = FileType.GetTypeName(f_file_extensions);

                    JiaMi jiaMi = new JiaMi();
                    // A second duplicate check, against the database itself, by route "/" and file
                    // name; it catches records that are not in the preloaded set.
                    if (bLL_FileBLL.GetModel("/", f_files_name) != null)
                    {
                        continue;
                    }

                    // importedCount grows before Insert runs, whatever Insert returns. This loop
                    // is on the UI thread, so the label is set directly.
                    this.importedCount++;
                    this.importedLabel.Content = this.importedCount;

                    FileModel model = new FileModel
                    {
                        f_user_id = 1,
                        f_files_name = f_files_name,
                        f_files_rel_name = f_files_name,
                        f_file_extensions = f_file_extensions,
                        f_files_size = f_files_size,
                        f_type = typeName,
                        f_route = "/",
                        FileNameWithoutExt = nameWithoutExt,
                        f_files_img = string.Empty
                    };
                    // The insert result is only written to the console; it does not affect the
                    // counters.
                    Console.WriteLine(bLL_FileBLL.Insert(model));
                }

                // === 再处理文件夹 ===
                string[] directories = Directory.GetDirectories(rootPath);
                // Each top-level subfolder is scanned in turn, except 我的下载 and NewTudou, whose
                // files were excluded from the total.
                if (directories.Length > 0)
                {
                    foreach (string folderPath in directories)
                    {
                        this.currentFolderPath = folderPath;
                        this.currentFolderName = Path.GetFileName(this.currentFolderPath);
                        if (!(this.currentFolderName == "我的下载") && !(this.currentFolderName == "NewTudou"))
                        {
                            try
                            {
                                // The scan itself runs on a pool thread; after the await,
                                // execution resumes on the UI thread, so the message boxes below
                                // are shown from there.
                                bool flag = await this.ScanFolderAsync(this.currentFolderPath);
                                if (!flag)
                                {
                                    // A false result means ScanFolder caught an exception. The
                                    // flag is cleared and the break skips all remaining top-level
                                    // folders.
                                    success = false;
                                    DarkMessageBox.Show(ResourceStrings.aac(-1623093034), "错误", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Unlike a false result, an exception thrown out of the task shows
                                // its message and lets the loop go on to the next folder.
                                success = false;
                                DarkMessageBox.Show(ResourceStrings.aac(-1623092475) + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                            }
                        }
                    }
                }

                // 迁移完成提示
                if (success)
                {
                    // Shown only when no folder failed and none threw.
                    DarkMessageBox.Show(ResourceStrings.aac(-1623092446), ResourceStrings.aac(-1623130503), MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the folder loop, such as the set loading or the
                // directory enumeration, and shows the exception message.
                DarkMessageBox.Show("程序处理出现错误：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// 更新进度显示
        /// </summary>
        private void UpdateProgressDisplay()
        {
            // Invoke is synchronous and marshals to the UI thread, so ScanFolder can call this
            // from its pool thread.
            Dispatcher.Invoke(new Action(delegate
            {
                processedLabel.Content = this.processedCount;
                // The percentage is capped at 100, and the bar stays at 0 when the total is 0.
                // Example: 3 processed of 8 gives 37.5, shown as "37.50%".
                this.progressBar.Value = (this.totalCount > 0) ? Math.Min(100.0, (double)this.processedCount / (double)this.totalCount * 100.0) : 0.0;
                statusLabel.Content = progressBar.Value.ToString("F2") + "%";
            }));
        }

        /// <summary>
        /// 已导入数量加一并刷新显示
        /// </summary>
        private void IncrementImportedCount()
        {
            // Touches a UI label, so it must run on the UI thread; ScanFolder reaches it through
            // Dispatcher.Invoke.
            this.importedCount++;
            this.importedLabel.Content = this.importedCount;
        }

        #region 文件夹递归处理

        /// <summary>
        /// 在后台线程中递归迁移文件夹
        /// </summary>
        public async Task<bool> ScanFolderAsync(string folderPath)
        {
            // Moves the whole recursive scan of one top-level folder off the UI thread and returns
            // its success flag.
            return await Task.Run(() => ScanFolder(folderPath));
        }

        /// <summary>
        /// 递归迁移文件夹：登记文件夹及其中的文件
        /// </summary>
        public bool ScanFolder(string folderPath)
        {
            // Becomes false only in the catch below; a failing subfolder returns false directly.
            bool result = true;
            string parentId = string.Empty;
            string relativePath = string.Empty;
            try
            {
                // The path always starts and ends with "/", for example "/A/B/" for Root\A\B.
                relativePath = ComputeRelativePath(rootPath, folderPath);

                // 已入库的文件夹：只计入进度
                if (existingFolders.Contains(relativePath.TrimEnd('/') + "/"))
                {
                    // For a folder that is already registered, every file under it at any depth is
                    // added to progress, and the method returns without descending. Its subfolders
                    // are therefore never checked one by one.
                    this.processedCount += Directory.GetFiles(folderPath, "*", SearchOption.AllDirectories).Length;
                    UpdateProgressDisplay();
                    return true;
                }

                // Drops the last name and the trailing empty part. "/A/B/" splits into ["", "A",
                // "B", ""], keeps ["", "A"], and gives "/A/"; "/A/" gives "/".
                string[] parts = relativePath.Split('/', StringSplitOptions.None);
                string[] parentParts = new string[parts.Length - 2];
                Array.Copy(parts, parentParts, parts.Length - 2);
                string parentPath = string.Join("/", parentParts) + "/";
                // The parent's id is looked up by path. Subfolders are scanned after their parent,
                // so the parent row is normally inserted first.
                parentId = bLL_FloderList.GetId(parentPath).ToString();

                // A GetId result of 0 is treated as "not registered", and only then is a folder
                // row inserted.
                if (bLL_FloderList.GetId(relativePath) == 0)
                {
                    FloderListModel folder = new FloderListModel
                    {
                        fl_path = relativePath,
                        fl_name = Path.GetFileName(folderPath),
                        fl_preId = parentId,
                        fl_userId = 1
                    };
                    bLL_FloderList.Insert(folder);
                }

                // Only the files directly inside this folder are handled here; nested folders are
                // handled by the recursion below.
                foreach (string filePath in Directory.GetFiles(folderPath))
                {
                    // Runs on the pool thread; only the display refresh is marshalled to the UI
                    // thread, not the increment itself.
                    this.processedCount++;
                    UpdateProgressDisplay();

                    // 去重检查：V2中是否已有此文件
                    if (existingFiles.Contains(relativePath.TrimEnd('/') + "/" + Path.GetFileName(filePath)))
                        continue;

                    FileInfo fileInfo = new FileInfo(filePath);
                    string f_files_name = fileInfo.Name;
                    string nameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
                    string f_file_extensions = fileInfo.Extension;
                    long f_files_size = fileInfo.Length;
                    string typeName = FileType.GetTypeName(f_file_extensions);

                    JiaMi jiaMi = new JiaMi();
                    // Checks the database by this folder's route and file name, after the
                    // preloaded set check above.
                    if (bLL_FileBLL.GetModel(relativePath, f_files_name) != null)
                    {
                        continue;
                    }

                    // Counted before Insert, as in the Root loop.
                    Dispatcher.Invoke(new Action(IncrementImportedCount));

                    FileModel model = new FileModel
                    {
                        f_user_id = 1,
                        f_files_name = f_files_name,
                        f_files_rel_name = f_files_name,
                        f_file_extensions = f_file_extensions,
                        f_files_size = f_files_size,
                        f_type = typeName,
                        f_route = relativePath,
                        FileNameWithoutExt = nameWithoutExt,
                        f_files_img = string.Empty
                    };
                    // The route is the folder's relative path, such as "/A/B/", and the file name
                    // is stored separately.
                    Console.WriteLine(bLL_FileBLL.Insert(model));
                }

                // Depth-first: each subfolder is entered only after its parent's row and files
                // have been registered.
                foreach (string subFolder in Directory.GetDirectories(folderPath))
                {
                    // A false result from any depth ends this level at once, so the folder's
                    // remaining siblings are not scanned.
                    if (!ScanFolder(subFolder))
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in this folder, including one thrown by ComputeRelativePath, is
                // logged to the console and turned into a false result.
                result = false;
                Console.WriteLine(ResourceStrings.aac(-1623092241) + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// 计算相对于基础路径的相对路径
        /// </summary>
        private static string ComputeRelativePath(string basePath, string fullPath)
        {
            // Both paths are normalised to absolute form before comparison, so relative segments
            // do not affect the result.
            string fullPath2 = Path.GetFullPath(basePath);
            string fullPath3 = Path.GetFullPath(fullPath);

            // A result of "." means the two paths are the same; a leading ".." or a rooted result
            // means fullPath lies outside basePath.
            string relativePath = Path.GetRelativePath(fullPath2, fullPath3);

            // 如果相对路径包含 ".." 或者不是真正的相对路径（比如它返回了绝对路径），则抛出异常
            if (Path.IsPathRooted(relativePath) || relativePath == ".." ||
                relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
            {
                // Rejects any path outside basePath, which ScanFolder's catch turns into a false
                // result.
                throw new ArgumentException("fullPath 不在 basePath 目录之下。", ResourceStrings.aac(-1623092262));
            }

            // 如果相对路径恰好是 "."，说明 fullPath 和 basePath 相同
            if (relativePath == ".")
            {
                // basePath itself maps to the Root route "/".
                return "/";
            }

            // 替换路径分隔符为统一的格式（通常使用正斜杠）
            string result = "/" + relativePath.Replace(Path.DirectorySeparatorChar, '/').Trim('/') + "/";
            // Example: "A\B" becomes "/A/B/". Both Windows separators become "/", and the stray
            // slashes are trimmed before the outer ones are added.
            return result;
        }

        #endregion
    }
}
