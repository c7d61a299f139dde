/*
 * Tags uploaded pictures with object labels from a YOLO ONNX model. SetWaitSetTagsPicAsync is the
 * entry point. It checks the recognition switch and fetches up to 20 untagged files through
 * FileBLL. It then loads the model once on a thread-pool thread, decodes each image with SkiaSharp
 * and runs detection. TranslateLabel maps each English label to Chinese through the
 * _oiv7Translator table, and the joined result is written back for each file. Missing, undecodable
 * or failing images get the tag 无, so every fetched file receives a value. The return value
 * reports whether any file is still waiting.
 */
using Newtonsoft.Json;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using YoloDotNet;
using YoloDotNet.ExecutionProvider.Cpu;
using YoloDotNet.Models;



namespace ObsaRix.Service
{
    /// <summary>
    /// Holds one database helper and paths fixed at construction. The only state that changes
    /// between calls is the _isProcessing flag.
    /// </summary>
    public class ImageRecognitionService
    {
        /// <summary>
        /// Opened on ObsaRix.db under the website root; every batch builds its BLL objects on this
        /// one helper.
        /// </summary>
        private readonly DataHelper20251029 _dataHelper;
        /// <summary>
        /// Volatile so that a call on another thread sees the flag set by a running batch. The
        /// finally block clears it whatever the outcome.
        /// </summary>
        private volatile bool _isProcessing = false;
        private readonly string _websiteUploadsPath;
        /// <summary>
        /// The model is read from the application's own directory, not from the website, so it has
        /// to sit next to the executable.
        /// </summary>
        private readonly string _modelPath;
        /// <summary>
        /// 构造函数注入配置
        /// </summary>
        public ImageRecognitionService(string webSitePath)
        {
            _dataHelper = new DataHelper20251029(Path.Combine(webSitePath, "ObsaRix.db"));
            _websiteUploadsPath = Path.Combine(webSitePath, "wwwroot", "uploads");
            _modelPath = Path.Combine(AppContext.BaseDirectory, "Model", "yolov8n-oiv7.onnx");
            LogUtils.LogInfo("模型路径：" + _modelPath, LogType.GetPicTags);
        }

        // 定义 OIV7 专属的英文到中文字典
        private readonly Dictionary<string, string> _oiv7Translator = new(StringComparer.OrdinalIgnoreCase)
        {
            // 常见人物与衣着
            { "Man", "男人" }, { "Woman", "女人" }, { "Boy", "男孩" }, { "Girl", "女孩" }, { "Person", "人" },
            { "Human face", "人脸" }, { "Human head", "人头" }, { "Human eye", "眼睛" }, { "Human nose", "鼻子" },
            { "Human mouth", "嘴巴" }, { "Human ear", "耳朵" }, { "Human hair", "头发" },
            { "Human arm", "手臂" }, { "Human hand", "手" }, { "Human leg", "腿" }, { "Human foot", "脚" },
            { "Clothing", "衣服" }, { "Footwear", "鞋子" }, { "Trousers", "裤子" }, { "Dress", "连衣裙" },
            { "Shirt", "衬衫" }, { "Skirt", "裙子" }, { "Suit", "西装" }, { "Jacket", "夹克" },
            { "Coat", "外套" }, { "Jeans", "牛仔裤" }, { "Hat", "帽子" }, { "Helmet", "头盔" },
            { "Glove", "手套" }, { "Scarf", "围巾" }, { "Socks", "袜子" }, { "Glasses", "眼镜" },
            { "Sunglasses", "墨镜" }, { "Watch", "手表" }, { "Bag", "包" }, { "Backpack", "背包" },
            { "Handbag", "手提包" }, { "Suitcase", "行李箱" }, { "Umbrella", "雨伞" }, { "Tie", "领带" },
            { "Swimwear", "泳装" },

            // 常见动物
            { "Dog", "狗" }, { "Cat", "猫" }, { "Bird", "鸟" }, { "Fish", "鱼" }, { "Insect", "昆虫" },
            { "Butterfly", "蝴蝶" }, { "Horse", "马" }, { "Pig", "猪" }, { "Cow", "牛" }, { "Sheep", "羊" },
            { "Chicken", "鸡" }, { "Duck", "鸭" }, { "Goose", "鹅" }, { "Elephant", "大象" }, { "Bear", "熊" },
            { "Lion", "狮子" }, { "Tiger", "老虎" }, { "Monkey", "猴子" }, { "Rabbit", "兔子" },
            { "Snake", "蛇" }, { "Frog", "青蛙" }, { "Turtle", "乌龟" }, { "Spider", "蜘蛛" },
            { "Dinosaur", "恐龙(玩具)" }, { "Parrot", "鹦鹉" },

            // 植物环境
            { "Plant", "植物" }, { "Tree", "树" }, { "Flower", "花" }, { "Houseplant", "盆栽" },
            { "Grass", "草" }, { "Mountain", "山" }, { "Snow", "雪" }, { "Cloud", "云" },
            { "Sky", "天空" }, { "Sun", "太阳" }, { "Water", "水" },

            // 交通工具
            { "Car", "汽车" }, { "Vehicle", "车辆" }, { "Motorcycle", "摩托车" }, { "Bicycle", "自行车" },
            { "Airplane", "飞机" }, { "Helicopter", "直升机" }, { "Bus", "公交车" }, { "Truck", "卡车" },
            { "Boat", "小船" }, { "Ship", "轮船" }, { "Train", "火车" }, { "Wheel", "车轮" },
            { "Tire", "轮胎" }, { "Traffic light", "红绿灯" },

            // 电子与家具
            { "Mobile phone", "手机" }, { "Computer monitor", "显示器" }, { "Computer keyboard", "键盘" },
            { "Computer mouse", "鼠标" }, { "Laptop", "笔记本电脑" }, { "Tablet computer", "平板电脑" },
            { "Camera", "相机" }, { "Television", "电视" }, { "Headphones", "耳机" },
            { "Microphone", "麦克风" }, { "Speaker", "音箱" }, { "Telephone", "电话" },
            { "Refrigerator", "冰箱" }, { "Oven", "烤箱" }, { "Microwave oven", "微波炉" },
            { "Washing machine", "洗衣机" }, { "Toaster", "烤面包机" }, { "Blender", "搅拌机" },
            { "Building", "建筑" }, { "House", "房子" }, { "Window", "窗户" }, { "Door", "门" },
            { "Desk", "书桌" }, { "Chair", "椅子" }, { "Table", "桌子" }, { "Bed", "床" },
            { "Couch", "沙发" }, { "Cabinet", "柜子" }, { "Shelf", "架子" }, { "Mirror", "镜子" },
            { "Lamp", "灯" }, { "Clock", "时钟" }, { "Vase", "花瓶" }, { "Toilet", "马桶" },
            { "Bathtub", "浴缸" }, { "Sink", "水槽" }, { "Poster", "海报" },

            // 食物
            { "Food", "食物" }, { "Drink", "饮料" }, { "Bottle", "瓶子" }, { "Wine glass", "高脚杯" },
            { "Coffee cup", "咖啡杯" }, { "Cup", "杯子" }, { "Plate", "盘子" }, { "Bowl", "碗" },
            { "Spoon", "勺子" }, { "Fork", "叉子" }, { "Knife", "刀" },
            { "Apple", "苹果" }, { "Banana", "香蕉" }, { "Orange", "橘子" }, { "Lemon", "柠檬" },
            { "Strawberry", "草莓" }, { "Grape", "葡萄" }, { "Watermelon", "西瓜" },
            { "Bread", "面包" }, { "Cake", "蛋糕" }, { "Pizza", "披萨" }, { "Hamburger", "汉堡" },
            { "French fries", "薯条" }, { "Ice cream", "冰淇淋" }, { "Candy", "糖果" },
            { "Cheese", "奶酪" }, { "Mushroom", "蘑菇" },

            // 办公与运动
            { "Book", "书" }, { "Pen", "钢笔" }, { "Pencil", "铅笔" }, { "Paper", "纸" }, { "Box", "盒子" },
            { "Guitar", "吉他" }, { "Piano", "钢琴" }, { "Drum", "架子鼓" }, { "Violin", "小提琴" },
            { "Toy", "玩具" }, { "Ball", "球" }, { "Balloon", "气球" }, { "Teddy bear", "泰迪熊" },
            { "Sports equipment", "运动器材" }, { "Tennis racket", "网球拍" }, { "Baseball glove", "棒球手套" },
            { "Coin", "硬币" }, { "Skateboard", "滑板" }, { "Surfboard", "冲浪板" }, { "Snowboard", "滑雪板" }
        };

        /// <summary>
        /// 安全翻译标签，未命中则保留原英文
        /// </summary>
        private string TranslateLabel(string englishLabel)
        {
            // Null, empty or whitespace-only labels become an empty string, which Distinct then
            // treats like any other value.
            if (string.IsNullOrWhiteSpace(englishLabel))
                return "";

            // The lookup trims the label and ignores case, so " human face " finds 人脸. A miss
            // returns the original label, untrimmed.
            if (_oiv7Translator.TryGetValue(englishLabel.Trim(), out string chineseLabel))
            {
                return chineseLabel; // 查到了，返回中文
            }

            // 兜底：查不到字典（或者是 OIV7 以外的标签），保留原英文
            return englishLabel;
        }

        /// <summary>
        /// 异步扫描并更新待打标签的图片
        /// </summary>
        public async Task<bool> SetWaitSetTagsPicAsync()
        {
            // 防止并发重叠执行
            if (_isProcessing) return false;
            // Set only after the check above. Every path out of the try below, including the early
            // returns, clears it in finally.
            _isProcessing = true;

            try
            {
                // 只有AI识图开关为1时才识别
                if (new SystemInfoBLL(_dataHelper).GetImageRecognitionState() != 1) return false;
                var mFileBLL = new FileBLL(_dataHelper);
                // A batch is capped at 20 files, so one call tags at most 20 images. The caller
                // has to call again while the result is false.
                List<FileModel> waitFile = mFileBLL.GetWaitSetTagsPic(20);

                // An empty queue counts as done and returns true before the model file is even
                // checked.
                if (waitFile == null || waitFile.Count == 0) return true;
                // A missing model returns false without touching any file, so the fetched files
                // keep their waiting state.
                if (!File.Exists(_modelPath))
                {
                    LogUtils.LogInfo($"[ImageRecognitionService] 错误：找不到模型文件，路径: {_modelPath}", LogType.GetPicTags);
                    return false;
                }

                // 在后台线程池中执行极其繁重的 ONNX 推理
                await Task.Run(() =>
                {
                    // 使用 YOLOv8n Open Images V7 的 ONNX 模型
                    var options = new YoloOptions
                    {
                        ExecutionProvider = new CpuExecutionProvider(_modelPath)
                    };
                    // The model is loaded once per batch and shared by all images in it, then
                    // disposed when the lambda ends.
                    using var yolo = new Yolo(options);

                    LogUtils.LogInfo($"有{waitFile.Count}张图片要用AI打标签", LogType.GetPicTags);
                    for (int i = 0; i < waitFile.Count; i++)
                    {
                        var mFile = waitFile[i];

                        // Removes the /uploads/ segment wherever it occurs and normalises both
                        // slash kinds. For example, /uploads/img/a.jpg becomes img\a.jpg on
                        // Windows.
                        string f_files_img = mFile.f_files_img
                            .Replace("/uploads/", "")
                            .Replace('/', Path.DirectorySeparatorChar)
                            .Replace('\\', Path.DirectorySeparatorChar);
                        // The leading separator is trimmed because Path.Combine treats a rooted
                        // second part as absolute and would drop the uploads root.
                        string selPath = Path.Combine(_websiteUploadsPath, f_files_img.TrimStart(Path.DirectorySeparatorChar));

                        LogUtils.LogInfo($"[ImageRecognitionService] 1 识别图片路径: {selPath}", LogType.GetPicTags);

                        if (!File.Exists(selPath))
                        {
                            LogUtils.LogInfo($"[ImageRecognitionService] 2.1 文件不存在，跳过: {selPath}", LogType.GetPicTags);
                            // A missing file is marked 无 so it still gets a tag value, and the
                            // loop moves on to the next file.
                            mFileBLL.UpdateTags("无", Convert.ToInt32(mFile.f_id));
                            continue;
                        }

                        try
                        {
                            // Decode returns null rather than throwing for data it cannot read,
                            // hence the null check that follows.
                            using var skiaImage = SKBitmap.Decode(selPath);
                            if (skiaImage == null)
                            {
                                LogUtils.LogInfo($"[ImageRecognitionService] 2.2 图片损坏或无法解码: {selPath}", LogType.GetPicTags);
                                mFileBLL.UpdateTags("无", Convert.ToInt32(mFile.f_id));
                                continue;
                            }

                            // Detections below 0.35 confidence are dropped, and boxes overlapping
                            // above 0.7 IoU are suppressed. Labels are translated before
                            // deduplication, so three detected Person boxes yield a single 人.
                            var results = yolo.RunObjectDetection(skiaImage, confidence: 0.35, iou: 0.7)
                                              .Select(r => TranslateLabel(r.Label.Name))
                                              .Distinct();

                            // The stored value is a plain comma-separated list such as 狗,草, not a
                            // JSON array. When nothing is detected, 无 is stored. Any and Join each
                            // enumerate the Select/Distinct chain.
                            string jsonArr = results.Any() ? string.Join(",", results) : "无";
                            mFileBLL.UpdateTags(jsonArr, Convert.ToInt32(mFile.f_id));

                            LogUtils.LogInfo($"[ImageRecognitionService] 2.3 成功识别并入库: {selPath} -> 标签: {jsonArr}", LogType.GetPicTags);
                        }
                        catch (Exception ex)
                        {
                            // 处理单张图片失败时，将标签置为 "无"
                            mFileBLL.UpdateTags("无", Convert.ToInt32(mFile.f_id));
                            // Only the message is logged. The file is already marked 无, and the
                            // loop continues with the next image.
                            LogUtils.LogInfo($"[ImageRecognitionService] 2.4 处理单张图片时发生异常 [{selPath}]: {ex.Message}", LogType.GetPicTags);
                        }
                    }
                });
                // 处理完这一批后没有待识别的图片才返回 true
                return mFileBLL.GetWaitSetTagsPic(1).Count == 0;
            }
            catch (Exception ex)
            {
                // 获取内部异常详细信息，便于定位真正的数据库或路径问题
                string errorMsg = ex.Message;
                // Only one level of inner exception is appended to the message.
                if (ex.InnerException != null)
                {
                    errorMsg += $" | InnerException: {ex.InnerException.Message}";
                }
                LogUtils.LogInfo($"[ImageRecognitionService] 顶层服务发生异常: {errorMsg}", LogType.GetPicTags);
                // Any failure outside the per-image handler, such as a database error while
                // fetching, ends up here and returns false.
                return false;
            }
            finally
            {
                // Cleared even after exceptions, so the next call can start a new batch.
                _isProcessing = false;
            }
        }
    }
}
