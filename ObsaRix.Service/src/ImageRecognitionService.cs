/*
 * Runs one batch of picture tagging. It checks a stored on/off state, fetches up to 20 pictures
 * still waiting for tags, and runs an ONNX YOLO detector on each one on a worker thread. Detected
 * class names are turned into Chinese display names through the lookup table, and each picture's
 * comma-joined tags are written back. The isRunning flag keeps a second batch from starting while
 * one is in progress. The result is true only when no picture is left pending after the batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;
using YoloDotNet.Models;

namespace ObsaRix.Service {
    /// <summary>
    /// 图像识别服务
    /// </summary>
    public class ImageRecognitionService {
        /// <summary>
        /// Set for the length of one batch and cleared in the finally block, so a call made while a
        /// batch is running returns false at once.
        /// </summary>
        private volatile bool isRunning;
        private readonly string uploadDirectory;
        private readonly DataHelper20251029 dataHelper;
        private readonly string modelPath;

        // 标签中文(类型)映射字典
        private readonly Dictionary<string, string> labelNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            // 食物
            { "avocado", "鳄梨" }, { "broccoli", "花椰菜" }, { "carrot", "胡萝卜" }, { "cake", "蛋糕" }, { "cucumber", "黄瓜" }, { "cupcake", "纸杯蛋糕" }, { "custardapple", "释迦果" }, { "hamburger", "汉堡" }, { "hot_dog", "热狗" }, { "orange", "橘子" }, { "pepper", "番椒" }, { "pizza", "比萨" }, { "pomegranate", "石榴" }, { "potato", "土豆" }, { "pretzel", "椒盐脆饼" }, { "sandwich", "三明治" },
            // 交通工具
            { "airplane", "飞机" }, { "ambulance", "救护车" }, { "auto", "轿车" }, { "bicycle", "自行车" }, { "bus", "公交车" }, { "jeep", "吉普" }, { "motorcycle", "摩托车" }, { "motorcycle_v2", "摩托车V2" }, { "tank", "坦克" }, { "taxi", "出租车" }, { "train", "火车" }, { "truck", "卡车" }, { "V1", "轿车V1" }, { "V10", "轿车V10" }, { "V11", "轿车V11" }, { "V12", "轿车V12" }, { "V13", "轿车V13" }, { "V14", "轿车V14" }, { "V15", "轿车V15" }, { "V16", "轿车V16" }, { "V17", "轿车V17" }, { "V18", "轿车V18" }, { "V19", "轿车V19" }, { "V2", "轿车V2" }, { "V20", "轿车V20" }, { "V21", "轿车V21" }, { "V22", "轿车V22" }, { "V23", "轿车V23" }, { "V24", "轿车V24" }, { "V25", "轿车V25" }, { "V26", "轿车V26" }, { "V27", "轿车V27" }, { "V28", "轿车V28" }, { "V29", "轿车V29" }, { "V3", "轿车V3" }, { "V30", "轿车V30" }, { "V31", "轿车V31" }, { "V32", "轿车V32" }, { "V33", "轿车V33" }, { "V34", "轿车V34" }, { "V35", "轿车V35" }, { "V36", "轿车V36" }, { "V37", "轿车V37" }, { "V38", "轿车V38" }, { "V4", "轿车V4" }, { "V5", "轿车V5" }, { "V6", "轿车V6" }, { "V7", "轿车V7" }, { "V8", "轿车V8" }, { "V9", "轿车V9" }, { "van", "面包车" },
            // 动物
            { "animals-fish", "动物鱼" }, { "Big_Cart", "大型电瓶车" }, { "bison", "野牛" }, { "snake", "野生蛇" },
            // 服饰
            { "bow_tie", "领结" }, { "hat_with_a_wide_brim", "宽檐帽" }, { "toga", "托加长袍" }, { "wedding_gown", "婚纱" },
            // 运动
            { "arena_volleyball", " 室内排球场" }, { "blood_pressure_cuff", " 血压袖带" }, { "blow_dryer", " 吹风机" }, { "blowgun", " 吹箭枪" }, { "dumbbell", " 哑铃" }, { "helmet", " 戴头盔" }, { "iPod", " iPod播放器" }, { "iPod_classic", " 经典iPod播放器" }, { "iPod_mini", " iPod迷你播放器" }, { "iPod_nano", " iPod纳米播放器" }, { "iPod_shuffle", " iPod随机播放器" }, { "iPod_touch", " iPod触控播放器" }, { "MP3_player", " MP3播放器" }, { "MP3PLAYER", " MP3播放器" }, { "pickelball", " 匹克球" }, { "pickleball", " 匹克球" }, { "pickleballs", " 匹克球们" }, { "pickleballs.", " 匹克球们" }, { "pickle_balls", " 匹克球们" }, { "pinball", " 弹珠机" }, { "pinball_machine", " 弹珠机" }, { "pinball_table", " 弹珠机台" }, { "portable_media_player", " 便携式媒体播放器" }, { "punchingball", " 拳击沙袋" }, { "punching_pad", " 拳击垫" }, { "punching_platform", " 拳击平台" }, { "punching_stand", " 拳击站立器" }, { "rugby_ball", " 橄榄球" }, { "sleeping_bag", " 睡袋" }, { "soccerball", " 足球" }, { "target_shooting_stand", " 射击靶架" }, { "tether_ball", " 拉索球" }, { "tether_ball1", " 拉索球1号" }, { "tether_ball2", " 拉索球2号" }, { "tether_ball2tether_ball", " 拉索球2/拉索球" }, { "tether_ball3", " 拉索球3号" }, { "tootball", " 足球(笔误)" }, { "volleyball", " 排球" },
            // 邮政快递
            { "asiabbwny-express-truck-us-postal-service-100896927", " 美国邮政快递货车" }, { "DPD European Van in Helsinki", " 赫尔辛基DPD欧洲面包车" }, { "fedex-package-delivery-travel-vehicle-post-service", " 联邦快递包裹配送车辆" }, { "Fedex-truck", " 联邦快递货车" }, { "FEDEX_maxlink_cs-105", " 联邦快递MaxLink货车" }, { "fedex_trucks", " 联邦快递货车们" }, { "fedex truck", " 联邦快递货车" }, { "fedex-truck1", " 联邦快递货车1号" }, { "fedex-truck-2005-1419632693jIg", " 2005款联邦快递货车" }, { "ft-truck", " FT货车" }, { "FTTruck", " FT货车" }, { "Fuel_delivery_truck", " 燃料配送车" }, { "fuel_truck", " 燃料车" }, { "mai courier", " 信使" }, { "MAIL", " 邮件" }, { "real_mail", " 真实邮件" }, { "the_mail.", " 邮件r" }, { "UPS", " 美国联合包裹服务" }, { "UPS-truck", " 美国联合包裹服务货车" }, { "ups28221117090503", " 美国联合包裹服务28221117090503" }
        };

        /// <summary>
        /// 构造函数
        /// </summary>
        public ImageRecognitionService(string webSitePath) {
            // The database file sits under the site's Data folder, and uploaded pictures are
            // looked up under Static/upLoadFile/upload.
            this.dataHelper = new DataHelper20251029(Path.Combine(webSitePath, "Data/ObsaRix.db"));
            this.uploadDirectory = Path.Combine(webSitePath, "Static/upLoadFile", "upload");
            string baseDirectory = AppContext.BaseDirectory;
            // The model is found next to the running application, not under the web site path;
            // only the path is built here, and its existence is checked on each batch.
            this.modelPath = Path.Combine(baseDirectory, "Resource", "smartTags-n.onnx");
            LogUtils.LogInfo("初始化onnx路径：" + this.modelPath, LogType.GetPicTags);
        }

        /// <summary>
        /// Null or blank labels give an empty string. Keys are trimmed and matched
        /// case-insensitively, so " BUS " gives "公交车". An unknown label such as "kite" comes back
        /// unchanged and untrimmed. Many stored names begin with a space, and that space ends up in
        /// the saved tags.
        /// </summary>
        private string GetLabelName(string label) {
            if (string.IsNullOrWhiteSpace(label)) {
                return string.Empty;
            }
            string name;
            if (!this.labelNames.TryGetValue(label.Trim(), out name)) {
                return label;
            }
            return name;
        }

        /// <summary>
        /// 图像识别
        /// </summary>
        public async Task<bool> SetWaitSetTagsPicAsync() {
            // A busy service answers false, the same value as a failed or disabled run.
            if (this.isRunning) {
                return false;
            }
            this.isRunning = true;
            try {
                SystemInfoBLL systemInfo = new SystemInfoBLL(this.dataHelper);
                // Any state other than 1 counts as disabled; the finally block still clears the
                // running flag.
                if (systemInfo.GetImageRecognitionState() != 1) return false;

                FileBLL fileService = new FileBLL(this.dataHelper);
                // At most 20 pictures are handled per call, so a caller keeps calling until the
                // result is true.
                List<FileModel> pendingPics = fileService.GetWaitSetTagsPic(20);
                if (pendingPics == null || pendingPics.Count == 0) {
                    // A null or empty list means nothing is waiting, which counts as success.
                    return true;
                }
                // The model file is only checked once there is work, so an idle service logs
                // nothing about a missing model.
                if (!File.Exists(modelPath)) {
                    LogUtils.LogInfo("模型文件不存在：" + modelPath, LogType.GetPicTags);
                    return false;
                }

                // The synchronous detection runs off the calling thread. The model is loaded once
                // per batch and disposed after the last picture.
                await Task.Run(() => {
                    using (Yolov8 yolo = new Yolov8(modelPath)) {
                        foreach (FileModel file in pendingPics) {
                            // Leading slashes are trimmed because Path.Combine returns a rooted
                            // second part on its own and would drop the upload directory. For
                            // example, route "/img/" plus "a.jpg" becomes "img/a.jpg" under the
                            // upload folder.
                            string filePath = Path.Combine(this.uploadDirectory, (file.f_route + file.f_files_rel_name).TrimStart('/'));
                            // A picture whose file is missing is marked "无", so it leaves the
                            // pending query and does not hold back the pictures after it.
                            if (!File.Exists(filePath)) {
                                // If f_id cannot be converted to an int, the exception reaches the
                                // outer catch and ends the whole batch.
                                fileService.UpdateTags("无", Convert.ToInt32(file.f_id));
                                continue;
                            }
                            List<ObjectDetection> detections;
                            try {
                                detections = yolo.Detect(filePath);
                            } catch (Exception detectEx) {
                                LogUtils.LogInfo("图像识别失败：" + filePath + " -> " + detectEx.Message, LogType.GetPicTags);
                                fileService.UpdateTags("无", Convert.ToInt32(file.f_id));
                                continue;
                            }
                            List<string> labels = new List<string>();
                            foreach (ObjectDetection detection in detections) {
                                // Each detection gives one label in detection order; the later
                                // Distinct keeps the first occurrence of each name.
                                string label = this.GetLabelName(detection);
                                labels.Add(label);
                            }
                            // Several objects of the same class give one tag, e.g. two "bus"
                            // detections store a single "公交车". No detection stores "无".
                            string tags = labels.Count > 0 ? string.Join(',', labels.Distinct().ToArray()) : "无";
                            fileService.UpdateTags(tags, Convert.ToInt32(file.f_id));
                        }
                    }
                });

                // A one-row query after the batch tells whether anything is still pending,
                // including pictures added while this batch ran.
                return fileService.GetWaitSetTagsPic(1).Count == 0;
            } catch (Exception ex) {
                // Only the direct inner exception's message is added; deeper causes are not
                // included.
                string message = ex.Message;
                if (ex.InnerException != null) {
                    message += " 原因: " + ex.InnerException.Message;
                }
                LogUtils.LogInfo("图像识别 onnx 模型报错 -> " + message, LogType.GetPicTags);
                return false;
            } finally {
                // Runs on every exit path, including the early returns and caught exceptions, so
                // the next call is not blocked.
                this.isRunning = false;
            }
        }

        /// <summary>
        /// Passes the detection's class name to the string lookup, so trimming, case-insensitive
        /// matching and the unknown-label fallback all apply.
        /// </summary>
        private string GetLabelName(ObjectDetection detection) {
            return GetLabelName(detection.Label.Name);
        }
    }
}
