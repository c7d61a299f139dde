/*
 * Scans a chosen folder tree for image files, runs YOLO object detection on each one, and shows
 * one row per decoded image listing its distinct detected labels in Chinese. The click handler
 * checks for the model file, gathers the paths, disables its button and awaits the pipeline on a
 * worker thread. The pipeline reports a running count through a Progress<int>, which updates the
 * bar and status text on the UI thread. Each detection label passes through TranslateLabel, which
 * uses the case-insensitive dictionary and falls back to the English text. The grid is bound only
 * once the whole list has been built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using YoloDotNet;
using YoloDotNet.ExecutionProvider.Cpu;
using YoloDotNet.Models;
using SkiaSharp;
using YoloDotNet.Extensions;

namespace ObsaRix.Test
{
    public partial class ImageRecognitionWindow : Window
    {
        /// <summary>
        /// Relative path, so it is resolved against the process's current working directory rather
        /// than the executable's folder; the warning at startup prints the resolved absolute path.
        /// </summary>
        private const string ModelPath = "Model/yolov8n-oiv7.onnx";

        // 专职的 OIV7 作战词库本地化英译中汇总矩阵
        private readonly Dictionary<string, string> _oiv7Translator = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // 人体与拥挤度关联字典
            {"Man", "男人"}, {"Woman", "女人"}, {"Boy", "男孩"}, {"Girl", "女孩"}, {"Person", "人"},
            {"Human face", "人脸"}, {"Human head", "人头"}, {"Human eye", "眼睛"}, {"Human nose", "鼻子"}, {"Human mouth", "嘴巴"}, {"Human ear", "耳朵"}, {"Human hair", "头发"}, {"Human arm", "手臂"}, {"Human hand", "手"}, {"Human leg", "腿"}, {"Human foot", "脚"},

            // 服饰、穿搭、配饰
            {"Clothing", "衣服"}, {"Footwear", "鞋子"}, {"Trousers", "裤子"}, {"Dress", "连衣裙"}, {"Shirt", "衬衫"}, {"Skirt", "裙子"}, {"Suit", "西装"}, {"Jacket", "夹克"}, {"Coat", "外套"}, {"Jeans", "牛仔裤"}, {"Hat", "帽子"}, {"Helmet", "头盔"}, {"Glove", "手套"}, {"Scarf", "围巾"}, {"Socks", "袜子"}, {"Glasses", "眼镜"}, {"Sunglasses", "墨镜"}, {"Watch", "手表"}, {"Bag", "包"}, {"Backpack", "背包"}, {"Handbag", "手提包"}, {"Suitcase", "行李箱"}, {"Umbrella", "雨伞"}, {"Tie", "领带"}, {"Swimwear", "泳装"},

            // 动物
            {"Dog", "狗"}, {"Cat", "猫"}, {"Bird", "鸟"}, {"Fish", "鱼"}, {"Insect", "昆虫"}, {"Butterfly", "蝴蝶"}, {"Horse", "马"}, {"Pig", "猪"}, {"Cow", "牛"}, {"Sheep", "羊"}, {"Chicken", "鸡"}, {"Duck", "鸭"}, {"Goose", "鹅"}, {"Elephant", "大象"}, {"Bear", "熊"}, {"Lion", "狮子"}, {"Tiger", "老虎"}, {"Monkey", "猴子"}, {"Rabbit", "兔子"}, {"Snake", "蛇"}, {"Frog", "青蛙"}, {"Turtle", "乌龟"}, {"Spider", "蜘蛛"}, {"Dinosaur", "恐龙(玩具)"},

            // 自然风景
            {"Plant", "植物"}, {"Tree", "树"}, {"Flower", "花"}, {"Houseplant", "盆栽"}, {"Grass", "草"}, {"Mountain", "山"}, {"Snow", "雪"}, {"Cloud", "云"}, {"Sky", "天空"}, {"Sun", "太阳"}, {"Water", "水"},

            // 交通工具
            {"Car", "汽车"}, {"Vehicle", "车辆"}, {"Motorcycle", "摩托车"}, {"Bicycle", "自行车"}, {"Airplane", "飞机"}, {"Helicopter", "直升机"}, {"Bus", "公交车"}, {"Truck", "卡车"}, {"Boat", "小船"}, {"Ship", "轮船"}, {"Train", "火车"}, {"Wheel", "车轮"}, {"Tire", "轮胎"}, {"Traffic light", "红绿灯"},

            // 数码家电
            {"Mobile phone", "手机"}, {"Computer monitor", "显示器"}, {"Computer keyboard", "键盘"}, {"Computer mouse", "鼠标"}, {"Laptop", "笔记本电脑"}, {"Tablet computer", "平板电脑"}, {"Camera", "相机"}, {"Television", "电视"}, {"Headphones", "耳机"}, {"Microphone", "麦克风"}, {"Speaker", "音箱"}, {"Telephone", "电话"}, {"Refrigerator", "冰箱"}, {"Oven", "烤箱"}, {"Microwave oven", "微波炉"}, {"Washing machine", "洗衣机"}, {"Toaster", "烤面包机"}, {"Blender", "搅拌机"},

            // 家居环境
            {"Building", "建筑"}, {"House", "房子"}, {"Window", "窗户"}, {"Door", "门"}, {"Desk", "书桌"}, {"Chair", "椅子"}, {"Table", "桌子"}, {"Bed", "床"}, {"Couch", "沙发"}, {"Cabinet", "柜子"}, {"Shelf", "架子"}, {"Mirror", "镜子"}, {"Lamp", "灯"}, {"Clock", "时钟"}, {"Vase", "花瓶"}, {"Toilet", "马桶"}, {"Bathtub", "浴缸"}, {"Sink", "水槽"}, {"Poster", "海报"},

            // 餐饮
            {"Food", "食物"}, {"Drink", "饮料"}, {"Bottle", "瓶子"}, {"Wine glass", "高脚杯"}, {"Coffee cup", "咖啡杯"}, {"Cup", "杯子"}, {"Plate", "盘子"}, {"Bowl", "碗"}, {"Spoon", "勺子"}, {"Fork", "叉子"}, {"Knife", "刀"}, {"Apple", "苹果"}, {"Banana", "香蕉"}, {"Orange", "橘子"}, {"Lemon", "柠檬"}, {"Strawberry", "草莓"}, {"Grape", "葡萄"}, {"Watermelon", "西瓜"}, {"Bread", "面包"}, {"Cake", "蛋糕"}, {"Pizza", "披萨"}, {"Hamburger", "汉堡"}, {"French fries", "薯条"}, {"Ice cream", "冰淇淋"}, {"Candy", "糖果"}, {"Cheese", "奶酪"}, {"Mushroom", "蘑菇"},

            // 办公文具
            {"Book", "书"}, {"Pen", "钢笔"}, {"Pencil", "铅笔"}, {"Paper", "纸"}, {"Box", "盒子"},

            // 乐器
            {"Guitar", "吉他"}, {"Piano", "钢琴"}, {"Drum", "架子鼓"}, {"Violin", "小提琴"},

            // 玩具与运动
            {"Toy", "玩具"}, {"Ball", "球"}, {"Balloon", "气球"}, {"Teddy bear", "泰迪熊"}, {"Sports equipment", "运动器材"}, {"Tennis racket", "网球拍"}, {"Baseball glove", "棒球手套"}, {"Coin", "硬币"}, {"Skateboard", "滑板"}, {"Surfboard", "冲浪板"}, {"Snowboard", "滑雪板"}
        };

        public ImageRecognitionWindow()
        {
            InitializeComponent();
            // Only warns: the window still opens without a model, and the folder button checks
            // again before starting any work.
            EnsureEnvironment();
        }

        private void EnsureEnvironment()
        {
            if (!File.Exists(ModelPath))
            {
                MessageBox.Show($"严重警告：找不到模型文件！\n请确保已导出 oiv7 模型，并放置在：\n{Path.GetFullPath(ModelPath)}",
                                "环境缺失", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// 核心分类引擎：将大模型输出的英文特征进行双语映射
        /// </summary>
        private string TranslateLabel(string? englishLabel)
        {
            // Null, empty or whitespace labels become an empty string rather than null, so
            // string.Join never receives null.
            if (string.IsNullOrWhiteSpace(englishLabel))
                return "";

            // Trimming lets " Dog " match, and the dictionary's OrdinalIgnoreCase comparer maps
            // "dog" to "狗" as well.
            if (_oiv7Translator.TryGetValue(englishLabel.Trim(), out string? translatedLabel))
            {
                return translatedLabel; // 命中内置词表，输出标准业务中文
            }

            // A label missing from the table, such as "Tank", comes back unchanged and untrimmed,
            // so results can mix Chinese and English tags.
            return englishLabel; // 未命中词表时保留原英文标签
        }

        private async void BtnSelectFolder_Click(object sender, RoutedEventArgs e)
        {
            // 1. 前置环境探测
            if (!File.Exists(ModelPath))
            {
                MessageBox.Show("缺少模型文件，无法启动任务。", "错误");
                return;
            }

            // 2. 目录浏览与遍历
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "选择需要扫描的图库目录" };

            if (dialog.ShowDialog() == true)
            {
                string selectedPath = dialog.FolderName;
                TxtFolderPath.Text = selectedPath;

                string[] supportedExtensions = { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.webp" };
                // Each pattern is searched on its own and the results are joined, so a file that
                // matches two patterns would be listed twice. Folders that cannot be read are
                // skipped.
                var enumOptions = new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = 0,
                    MatchType = MatchType.Win32
                };
                // AttributesToSkip is 0, so hidden and system files and folders are scanned too,
                // which the EnumerationOptions default would skip; ToList materializes every match
                // before the count check.
                var imageFiles = supportedExtensions
                    .SelectMany(pattern => Directory.GetFiles(selectedPath, pattern, enumOptions))
                    .ToList();

                // Returning here happens before the button is disabled, so nothing needs
                // restoring.
                if (imageFiles.Count == 0)
                {
                    MessageBox.Show("未找到受支持的图片文件。", "提示");
                    return;
                }

                // 3. UI 进度初始化
                Button btn = (Button)sender;
                // Keeps a second run from starting while this one is awaited; the finally block
                // re-enables the button even when the pipeline throws.
                btn.IsEnabled = false;
                // The maximum counts every file found, including ones later skipped, and each file
                // reports once, so the bar still reaches its end.
                PrgBar.Maximum = imageFiles.Count;
                PrgBar.Value = 0;

                // Progress<T> captures the UI synchronization context when it is created here, so
                // this callback can touch controls even though Report is called from the worker
                // thread.
                var progressIndicator = new Progress<int>(report => {
                    PrgBar.Value = report;
                    TxtStatus.Text = $"处理中: {report} / {imageFiles.Count}";
                });

                // 4. 异步执行识别管道
                try
                {
                    // Decoding and inference run off the UI thread; an exception escaping the
                    // pipeline, such as a model load failure, is rethrown by the await and caught
                    // below.
                    var results = await Task.Run(() => ProcessImagesPipeline(imageFiles, progressIndicator));

                    // 5. 绑定结果
                    DgResults.ItemsSource = results;
                    // Counts only processed images, so it can be below the bar maximum: 10 files
                    // with 2 undecodable gives 8.
                    TxtStatus.Text = $"处理完成！成功解析 {results.Count} 张图片。";
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"识别任务失败：{ex.Message}", "错误");
                }
                finally
                {
                    btn.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// 数据预处理与流水线推理主逻辑 (已整合中文词库转换)
        /// </summary>
        private List<ImageTagResult> ProcessImagesPipeline(List<string> filePaths, IProgress<int> progress)
        {
            // Holds successful images only, in the order the paths were given.
            var finalData = new List<ImageTagResult>();

            // 挂载 OIV7 模型的专属执行器
            var options = new YoloOptions
            {
                ExecutionProvider = new CpuExecutionProvider(ModelPath)
            };

            // The model is loaded once per run on the worker thread and released when the using
            // block ends.
            using (var yolo = new Yolo(options))
            {
                int currentCount = 0;
                foreach (var filePath in filePaths)
                {
                    try
                    {
                        // Decode returns null for unreadable or unsupported data, and the continue
                        // still runs the finally block below, so the file is counted.
                        using (SKBitmap image = SKBitmap.Decode(filePath))
                        {
                            if (image == null) continue;

                            // Detections below 0.35 confidence are dropped, and 0.7 is the overlap
                            // threshold for suppressing duplicate boxes.
                            var detections = yolo.RunObjectDetection(image, 0.35, 0.7);

                            // 提取命中的不重复的特征，并立即调用本地字典进行转解析为业务中文字符串
                            var cleanTags = detections
                                .Select(r => TranslateLabel(r.Label.Name))
                                .Distinct();

                            // cleanTags is a lazy query evaluated by both Any and Join; Distinct
                            // runs after translation, so Man, Man, Dog gives "男人, 狗", and no
                            // detections gives "未分类".
                            string tagsChinese = cleanTags.Any() ? string.Join(", ", cleanTags) : "未分类";
                            // Wall-clock time when this image finished, with no date part.
                            string timeNow = DateTime.Now.ToString("HH:mm:ss");

                            finalData.Add(new ImageTagResult
                            {
                                FilePath = filePath,
                                Tags = tagsChinese,
                                ProcessedTime = timeNow
                            });
                        }
                    }
                    catch (Exception)
                    {
                        // An exception on one file drops that file without a row and lets the loop
                        // go on.
                        continue;
                    }
                    finally
                    {
                        // Placed in finally so every file advances the count exactly once, whether
                        // it succeeded, decoded to null or threw.
                        currentCount++;
                        progress.Report(currentCount);
                    }
                }
            }
            return finalData;
        }

        /// <summary>
        /// Row type bound to DgResults; its properties raise no change notifications, so the grid
        /// shows the values set when each row was built.
        /// </summary>
        public class ImageTagResult
        {
            public string? FilePath { get; set; }
            public string? Tags { get; set; }
            public string? ProcessedTime { get; set; }
        }
    }
}
