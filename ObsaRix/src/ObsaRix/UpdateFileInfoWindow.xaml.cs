using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix
{
    public partial class UpdateFileInfoWindow : Window
    {
        private SystemInfoBLL mSystemInfoBLL;

        private FloderListBLL mFloderListBLL;

        private FileDAL mFileDAL;

        private WebsiteRecordBLL mWebsiteRecordBLL;

        private FileBLL mFileBLL;


        private ProgressBar pbUnzipProgress;
        private Label labProgressPersent;

        private Grid mainGrid;
        private Grid zipGrid;
        /// <summary>
        /// Layout cursor used only by CreateUI: top grows downward as each block is placed, and h
        /// and w hold the size of the block being placed.
        /// </summary>
        private double left;
        private double right;
        private double top;
        private double w;
        private double h;
        private double bottom;

        private Label Lab_FileCount;

        private Label Lab_ScanCount;

        private Label Lab_NewCount;

        // 窗体宽度
        private static double Margin = 20;
        /// <summary>
        /// FormHeight is only the starting height and the base of the first offset; CreateUI
        /// replaces Height with the stacked total at the end.
        /// </summary>
        private static double FormWidth = 800;
        private static double FormHeight = 200;
        private static double TitleHeight = 50;
        private static double WordsHeight = 28;
        private string ColorBlack = "#000000";

        /// <summary>
        /// Set by the constructor; UpdateFolderInfo needs WebsiteUploadsPath to be an exact prefix
        /// of every folder path it receives.
        /// </summary>
        private string WebSitePath = "";

        private string DbPath = "";

        /// <summary>
        /// Hold the top-level folder the load handler is currently processing.
        /// </summary>
        private string selectedPath = "";

        private string ToDatabaseFloderName = "";

        private string WebsiteUploadsPath = "";

        /// <summary>
        /// totalFileCount is the denominator of the progress percentage; ScanCount and NewCount are
        /// changed on the UI thread only, either directly by the load handler or by the worker
        /// through Dispatcher.Invoke.
        /// </summary>
        private int totalFileCount = 0;

        private int ScanCount = 0;
        private int NewCount = 0;

        public UpdateFileInfoWindow()
        {
            // Every path hangs off the executable's base directory, so the uploads folder and the
            // database move with the install.
            WebSitePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Website");
            WebsiteUploadsPath = WebSitePath + "\\wwwroot\\uploads";
            DbPath = WebSitePath + "\\ObsaRix.db";

            // One data helper is shared by every business-layer object, so all reads and writes go
            // to the same database file.
            DataHelper20251029 mDataHelper = new DataHelper20251029(DbPath);
            this.mSystemInfoBLL = new SystemInfoBLL(mDataHelper);
            this.mFloderListBLL = new FloderListBLL(mDataHelper);
            this.mWebsiteRecordBLL = new WebsiteRecordBLL(mDataHelper);
            this.mFileDAL = new FileDAL(mDataHelper);
            this.mFileBLL = new FileBLL(mDataHelper);

            InitializeComponent();

            // CreateUI must run before the next two lines, which use the progress controls it
            // creates.
            CreateUI();
            pbUnzipProgress.Value = 0;
            labProgressPersent.Content = "正在获取文件信息...";

            // The scan starts from Loaded, not here, so the window is on screen before the work
            // begins.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Places controls by hand inside one grid and positions each block by its top margin, not
        /// by rows: the running top value advances by each block's height plus a gap.
        /// </summary>
        private void CreateUI()
        {
            Title = "文件入库";
            Width = FormWidth;
            Height = FormHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // 创建主网格
            mainGrid = new Grid();
            Content = mainGrid;

            // 创建压缩网格
            zipGrid = new Grid();
            mainGrid.Children.Add(zipGrid);

            // The first block starts at 20% of 200, which is 40 units down.
            top = FormHeight * 0.2f;
            left = 0;
            right = 0;
            bottom = 0;

            // 3列
            h = TitleHeight + WordsHeight;
            // Three auto-width columns hold the file, scanned and new counts; row 0 holds the big
            // numbers and row 1 their captions, and the third row stays empty.
            Grid infoGrid = new Grid
            {
                Width = double.NaN,
                Height = h,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(left, top, right, bottom),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            zipGrid.Children.Add(infoGrid);
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            infoGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            infoGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto //  设置行高
            });
            infoGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto //  设置行高
            });
            infoGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = GridLength.Auto //  设置行高
            });
            // The big counter labels are kept as fields because the load handler and the worker
            // update their Content.
            Lab_FileCount = new Label
            {
                Height = TitleHeight,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 38, // 设置字体大小
                FontWeight = FontWeights.Bold, // 设置字体为黑体样式,
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorBlack), // 使用 BrushConverter 设置颜色,
                Content = 0.ToString()
            };
            Grid.SetRow(Lab_FileCount, 0);
            Grid.SetColumn(Lab_FileCount, 0);
            infoGrid.Children.Add(Lab_FileCount);
            Lab_ScanCount = new Label
            {
                Height = TitleHeight,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 38, // 设置字体大小
                FontWeight = FontWeights.Bold, // 设置字体为黑体样式,
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorBlack), // 使用 BrushConverter 设置颜色,
                Content = 0.ToString()
            };
            Grid.SetRow(Lab_ScanCount, 0);
            Grid.SetColumn(Lab_ScanCount, 1);
            infoGrid.Children.Add(Lab_ScanCount);
            Lab_NewCount = new Label
            {
                Height = TitleHeight,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 38, // 设置字体大小
                FontWeight = FontWeights.Bold, // 设置字体为黑体样式,
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorBlack), // 使用 BrushConverter 设置颜色,
                Content = 0.ToString()
            };
            Grid.SetRow(Lab_NewCount, 0);
            Grid.SetColumn(Lab_NewCount, 2);
            infoGrid.Children.Add(Lab_NewCount);

            // Caption labels are local because their text never changes after creation.
            Label labFileCount = new Label
            {
                Height = WordsHeight,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 14, // 设置字体大小 
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorBlack), // 使用 BrushConverter 设置颜色,
                Content = "文件数量"
            };
            Grid.SetRow(labFileCount, 1);
            Grid.SetColumn(labFileCount, 0);
            infoGrid.Children.Add(labFileCount);
            Label labScanCount = new Label
            {
                Height = WordsHeight,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 14, // 设置字体大小 
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorBlack), // 使用 BrushConverter 设置颜色,
                Content = "扫描数量"
            };
            Grid.SetRow(labScanCount, 1);
            Grid.SetColumn(labScanCount, 1);
            infoGrid.Children.Add(labScanCount);
            Label labNewCount = new Label
            {
                Height = WordsHeight,
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 14, // 设置字体大小 
                Foreground = (Brush)new BrushConverter().ConvertFrom(ColorBlack), // 使用 BrushConverter 设置颜色,
                Content = "入库数量"
            };
            Grid.SetRow(labNewCount, 1);
            Grid.SetColumn(labNewCount, 2);
            infoGrid.Children.Add(labNewCount);

            // Inside this class, Margin means the static 20, which hides the inherited
            // Window.Margin property: 40 + 78 + 20 puts the progress bar at 138.
            top = top + h + Margin;

            h = 5;
            // The bar is 60% of 800, so it is 480 wide and 5 high, centred.
            w = FormWidth * 0.6; ; ;
            pbUnzipProgress = new ProgressBar
            {
                Name = "pb_unzip_progress",
                Height = h,
                Width = w,
                Margin = new Thickness(left, top, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                BorderThickness = new Thickness(0),
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF00A0E9"), // 使用 BrushConverter 设置颜色
                Background = Brushes.WhiteSmoke,
                Value = 0
            };
            zipGrid.Children.Add(pbUnzipProgress);
            // The percent label sits 2 below the bar: 138 + 5 + 2 = 145.
            top = top + h + 2;

            w = FormWidth;
            h = 30;
            labProgressPersent = new Label
            {
                Content = "0%",
                Height = h,
                Width = w,
                Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF999999"), // 使用 BrushConverter 设置颜色
                FontSize = 12,
                Margin = new Thickness(left, top, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            zipGrid.Children.Add(labProgressPersent);

            // The final height is 145 + 30 + 100 = 275, which replaces the 200 set earlier.
            top = top + h + 100;
            Height = top;
        }

        /// <summary>
        /// Runs once when the window loads. The first part runs on the UI thread and touches
        /// controls directly; only the per-folder work moves to a worker.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            labProgressPersent.Content = "正在入库";
            
            // A missing uploads folder is created and the run stops with a prompt, because there
            // is nothing to record yet.
            if (!Directory.Exists(WebsiteUploadsPath))
            {
                Directory.CreateDirectory(WebsiteUploadsPath);
                MessageBox.Show("uploads文件夹内暂无文件或文件夹，请点击  打开网盘文件夹 按钮，向文件夹内粘贴文件", "提示", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            bool submit = true;
            // Counts every file at any depth, then removes the files under the top-level SmallPic
            // and ConvertVideo folders, which are skipped below. Example: 120 files with 20 in
            // SmallPic and 10 in ConvertVideo gives 90.
            string[] entries = Directory.GetFiles(WebsiteUploadsPath, "*", SearchOption.AllDirectories);
            totalFileCount = entries.Length;
            string SmallPicPath = Path.Combine(WebsiteUploadsPath, "SmallPic");
            if (Directory.Exists(SmallPicPath))
            {
                var SmallPicPathFileCount = Directory.GetFiles(SmallPicPath, "*", SearchOption.AllDirectories);
                totalFileCount -= SmallPicPathFileCount.Length;
            }
            string ConvertVideoPath = Path.Combine(WebsiteUploadsPath, "ConvertVideo");
            if (Directory.Exists(ConvertVideoPath))
            {
                var ConvertVideoPathFileCount = Directory.GetFiles(ConvertVideoPath, "*", SearchOption.AllDirectories);
                totalFileCount -= ConvertVideoPathFileCount.Length;
            }

            Lab_FileCount.Content = totalFileCount;
            // This handler is already on the UI thread, so Invoke runs inline. ScanCount is still
            // 0 here, so the label shows 0%; the else branch avoids dividing by a zero total.
            this.Dispatcher.Invoke(() =>
            {
                // 更新进度条和百分比
                if (totalFileCount > 0)
                {
                    pbUnzipProgress.Value = (double)(ScanCount) / (double)totalFileCount * 100;
                    labProgressPersent.Content = pbUnzipProgress.Value.ToString("F0") + "%";
                }
                else
                {
                    pbUnzipProgress.Value = 0;
                    labProgressPersent.Content = pbUnzipProgress.Value.ToString("F0") + "%";
                }
            });

            // 更新文件
            string[] files = Directory.GetFiles(WebsiteUploadsPath);
            // Only files directly in uploads are handled here, with route "/", the same value
            // UpdateFolderInfo computes as the parent of a top-level folder. This loop raises the
            // counters but leaves the progress bar as it is.
            foreach (string fileName in files)
            {
                FileInfo fileInfo = new FileInfo(fileName);

                // 更新扫描信息
                // ProgressBar和百分比
                ScanCount++;
                Lab_ScanCount.Content = ScanCount;

                string name = fileInfo.Name;
                string FileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                string extensions = fileInfo.Extension;
                long size = fileInfo.Length;
                string type = FileType.GetTypeName(extensions);

                JiaMi m_jiami = new JiaMi();
                // 相同姓名文件不做添加处理
                if (mFileBLL.GetModel("/", name) == null)
                {
                    // Reached only when GetModel finds no record with route "/" and this name, so
                    // a rerun skips files already recorded and leaves their stored size and type
                    // unchanged.
                    NewCount++;
                    Lab_NewCount.Content = NewCount;

                    string ImgName = "";

                    // 填充数据
                    FileModel fileModel = new FileModel();
                    // Records belong to user 1, and the stored name and the real name are the
                    // same.
                    fileModel.f_user_id = 1;
                    fileModel.f_files_name = name;
                    fileModel.f_files_rel_name = name;
                    fileModel.f_file_extensions = extensions;
                    fileModel.f_files_size = size;
                    fileModel.f_type = type;
                    fileModel.f_route = "/";
                    fileModel.FileNameWithoutExt = FileNameWithoutExt;
                    fileModel.f_files_img = "";
                    if (ImgName == "")
                    {
                        Console.WriteLine(mFileBLL.Insert(fileModel));
                    }
                }
            }

            // 向数据库中复制数据数据
            string[] directories = Directory.GetDirectories(WebsiteUploadsPath);
            int folderCount = directories.Length;

            // Folders are awaited one after another, so only one worker runs at a time. Top-level
            // SmallPic and ConvertVideo are skipped by name; folders with those names deeper down
            // are still processed.
            foreach (string directory in directories)
            {
                selectedPath = directory;
                ToDatabaseFloderName = Path.GetFileName(selectedPath);
                if (ToDatabaseFloderName != "SmallPic" && ToDatabaseFloderName != "ConvertVideo")
                {
                    try
                    {
                        // A false result stops the loop, so later folders are not processed, and
                        // it suppresses the success message.
                        bool copyFolderResult = await CopyFolderAsync(selectedPath);
                        if (!copyFolderResult)
                        {
                            submit = false;
                            MessageBox.Show("文件复制失败，请检查路径和权限。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception here is reported but leaves submit true, and the loop moves
                        // on to the next folder.
                        MessageBox.Show("遍历文件夹时出错: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            if (submit)
            {
                MessageBox.Show("入库成功！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }            
        }

        /// <summary>
        /// Runs UpdateFolderInfo on a thread-pool thread so the window stays responsive; anything
        /// it does on screen therefore has to go through the Dispatcher.
        /// </summary>
        public async Task<bool> CopyFolderAsync(string sourcePath)
        {
            return await Task.Run(() =>
                {
                    return UpdateFolderInfo(sourcePath);
                });
        }

        /// <summary>
        /// Records one folder and everything under it, keyed by its path relative to uploads,
        /// written with forward slashes and a trailing slash. That key is used for folder lookups
        /// and as the route of the folder's files. Returns false when this folder's own steps
        /// throw; the values returned by the recursive calls for subfolders are not read.
        /// </summary>
        public bool UpdateFolderInfo(string sourceFolder)
        {
            bool issubmit = true;
            string f_preid = "";
            string f_id = "";
            string localFolder = "";
            try
            {
                // 获取相对路径
                string[] localFolderArr = System.Text.RegularExpressions.Regex.Split(sourceFolder, "uploads");
                localFolder = sourceFolder.Substring(WebsiteUploadsPath.Length);
                localFolder = localFolder.Replace(@"\", "/");
                localFolder = localFolder + "/";

                // step0向floderList中添加数据
                string preFloder = "";
                // Drops the last name and the empty tail to get the parent path. "/A/B/" splits
                // into "", "A", "B", "" and keeps the first two, giving "/A/"; for "/A/" only ""
                // is kept, giving "/".
                string[] preFloderArr = localFolder.Split('/');
                string[] result = new string[preFloderArr.Length - 2];
                Array.Copy(preFloderArr, result, preFloderArr.Length - 2);
                preFloder = string.Join("/", result) + "/";

                // 取出fl_id
                int mid = mFloderListBLL.GetId(preFloder);

                // The parent's id is looked up by that path. For nested folders, the parent's
                // record was inserted by the call that recursed into this one.
                f_preid = mid.ToString();

                // 把Id写入对象
                f_id = localFolder;
                // An id of 0 is taken to mean the folder is not recorded yet; an existing folder
                // record is left as it is.
                if (mFloderListBLL.GetId(localFolder) == 0)
                {
                    FloderListModel floderListModel = new FloderListModel();
                    floderListModel.fl_path = localFolder;
                    floderListModel.fl_name = Path.GetFileName(sourceFolder);
                    floderListModel.fl_preId = f_preid;
                    floderListModel.fl_userId = 1;
                    mFloderListBLL.Insert(floderListModel);
                }

                // step02.添加或修改文件信息
                string[] files = Directory.GetFiles(sourceFolder);
                foreach (string fileName in files)
                {
                    // Counter and label updates are sent to the UI thread, and the inner Invoke is
                    // issued from that thread, so it runs inline. Example: 45 of 90 files scanned
                    // shows 50%.
                    this.Dispatcher.Invoke(() =>
                    {
                        // 更新扫描信息
                        // ProgressBar和百分比
                        ScanCount++;
                        Lab_ScanCount.Content = ScanCount;
                        this.Dispatcher.Invoke(() =>
                        {
                            // 更新进度条和百分比
                            pbUnzipProgress.Value = (double)(ScanCount) / (double)totalFileCount * 100;
                            labProgressPersent.Content = pbUnzipProgress.Value.ToString("F0") + "%";
                        });
                    });

                    FileInfo fileInfo = new FileInfo(fileName);
                    string name = fileInfo.Name;
                    string FileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
                    string extensions = fileInfo.Extension;
                    long size = fileInfo.Length;
                    string type = FileType.GetTypeName(extensions);

                    JiaMi m_jiami = new JiaMi();
                    // 相同姓名文件不做添加处理
                    if (mFileBLL.GetModel(localFolder, name) == null)
                    {
                        // 更新数据显示
                        this.Dispatcher.Invoke(() =>
                        {
                            // Uses the same duplicate rule as the root loop, but keyed on this
                            // folder's route, so files with the same name in different folders are
                            // each recorded.
                            NewCount++;
                            Lab_NewCount.Content = NewCount;
                        });
                        string ImgName = "";

                        // 填充数据
                        FileModel fileModel = new FileModel();
                        fileModel.f_user_id = 1;
                        fileModel.f_files_name = name;
                        fileModel.f_files_rel_name = name;
                        fileModel.f_file_extensions = extensions;
                        fileModel.f_files_size = size;
                        fileModel.f_type = type;
                        // The route links the file to the folder record inserted above.
                        fileModel.f_route = localFolder;
                        fileModel.FileNameWithoutExt = FileNameWithoutExt;
                        fileModel.f_files_img = "";
                        if (ImgName == "")
                        {
                            Console.WriteLine(mFileBLL.Insert(fileModel));
                        }
                        else
                        {
                            issubmit = false;
                        }
                    }
                }

                // step01.遍历子文件夹
                // 子文件夹信息
                string[] subFolder = Directory.GetDirectories(sourceFolder);
                int mSubFloderId = mFloderListBLL.GetId(f_id);
                f_preid = mSubFloderId.ToString();
                // Subfolders are handled after this folder's record and files exist, so each child
                // finds its parent's id when it looks up its own parent path.
                foreach (string subDirectory in subFolder)
                {
                    UpdateFolderInfo(subDirectory);
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as an unreadable file or directory, ends this folder's work at
                // that point; records already inserted remain.
                issubmit = false;
                Console.WriteLine("复制文件时出错: " + ex.Message);
            }
            return issubmit;
        }

    }

}
