/*
 * Lets the user pick a folder, runs YOLO object detection on every top-level image in it on a
 * background thread, and lists the results in a grid. The click handler checks for the model file,
 * collects the image paths, and disables its button while the batch runs. RunYoloAnalysis loads
 * the model once, reads each image without changing the file, and builds one row per decoded
 * image. Each row holds the distinct detected labels, translated to Chinese through the static
 * map, and a timestamp. Progress is reported per file back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SkiaSharp;
using ObsaRix.Utils;
using YoloDotNet;
using YoloDotNet.ExecutionProvider.Cpu;
using YoloDotNet.Models;

namespace App;

/// <summary>
/// 图片标签识别窗口。
/// 选中文件夹后使用 YOLO 识别每张图片里的物体，保持原文件不变。
/// </summary>
public sealed partial class PhotoTaggerWindow : Window
{
    /// <summary>
    /// Lookup ignores case, so "car" or "CAR" from the model still maps to "小汽车"; apart from case,
    /// a raw label must match a key exactly after trimming.
    /// </summary>
    private static readonly Dictionary<string, string> ChineseLabelMap = new(StringComparer.OrdinalIgnoreCase)
    {
        {"Bicycle", "自行车"},
        {"Car", "小汽车"},
        {"Motorcycle", "摩托车"},
        {"Airplane", "飞机"},
        {"Bus", "公交车"},
        {"Train", "火车"},
        {"Truck", "卡车"},
        {"Boat", "船"},
        {"Traffic Light", "红绿灯"},
        {"Fire Hydrant", "消防栓"},
        {"Stop Sign", "停止标志"},
        {"Parking Meter", "停车计时器"},
        {"Bench", "长椅"},
        {"Bird", "鸟类"},
        {"Cat", "猫"},
        {"Dog", "狗"},
        {"Horse", "马"},
        {"Sheep", "绵羊"},
        {"Cow", "奶牛"},
        {"Elephant", "大象"},
        {"Bear", "熊"},
        {"Zebra", "斑马"},
        {"Giraffe", "长颈鹿"},
        {"Backpack", "背包"},
        {"Umbrella", "雨伞"},
        {"Handbag", "手提包"},
        {"Tie", "领带"},
        {"Suitcase", "行李箱"},
        {"Frisbee", "飞盘"},
        {"Skis", "滑雪板"},
        {"Snowboard", "单板滑雪板"},
        {"Sports Ball", "运动球"},
        {"Kite", "风筝"},
        {"Baseball Bat", "棒球棒"},
        {"Baseball Glove", "棒球手套"},
        {"Skateboard", "滑板"},
        {"Surfboard", "冲浪板"},
        {"Tennis Racket", "网球拍"},
        {"Bottle", "瓶子"},
        {"Wine Glass", "酒杯"},
        {"Cup", "杯子"},
        {"Fork", "叉子"},
        {"Knife", "刀"},
        {"Spoon", "勺子"},
        {"Bowl", "碗"},
        {"Banana", "香蕉"},
        {"Apple", "苹果"},
        {"Sandwich", "三明治"},
        {"Orange", "橙子"},
        {"Broccoli", "西兰花"},
        {"Carrot", "胡萝卜"},
        {"Hot Dog", "热狗"},
        {"Pizza", "披萨"},
        {"Donut", "甜甜圈"},
        {"Cake", "蛋糕"},
        {"Chair", "椅子"},
        {"Couch", "沙发"},
        {"Potted Plant", "盆栽植物"},
        {"Bed", "床"},
        {"Dining Table", "餐桌"},
        {"Toilet", "马桶"},
        {"TV", "电视"},
        {"Laptop", "笔记本电脑"},
        {"Mouse", "鼠标"},
        {"Remote", "遥控器"},
        {"Keyboard", "键盘"},
        {"Cell Phone", "手机"},
        {"Microwave", "微波炉"},
        {"Oven", "烤箱"},
        {"Toaster", "烤面包机"},
        {"Sink", "水槽"},
        {"Refrigerator", "冰箱"},
        {"Book", "书"},
        {"Clock", "时钟"},
        {"Vase", "花瓶"},
        {"Scissors", "剪刀"},
        {"Teddy Bear", "泰迪熊"},
        {"Hair Drier", "吹风机"},
        {"Toothbrush", "牙刷"},
        {"Others", "其他物体"}
    };

    public PhotoTaggerWindow()
    {
        InitializeComponent();
        // This check only warns and the window still opens; the click handler tests for the file
        // again before any work starts.
        CheckModelFile();
    }

    private void CheckModelFile()
    {
        // The relative name resolves against the process's current directory, and GetFullPath
        // shows that resolved location in the message.
        if (!File.Exists("yolov8n.onnx"))
        {
            DarkMessageBox.Show("未找到模型文件：" + Path.GetFullPath("yolov8n.onnx"), "缺少模型",
                MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
        }
    }

    private async void BtnStartAnalysis_Click(object? sender, RoutedEventArgs? e)
    {
        if (!File.Exists("yolov8n.onnx"))
        {
            DarkMessageBox.Show("未找到 yolov8n.onnx 模型文件。请将模型文件放到程序目录后再开始识别。", "提示",
                MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
            return;
        }

        var dialog = new OpenFolderDialog { Title = "选择需要识别的图片文件夹" };
        if (dialog.ShowDialog() != true)
            return;

        StatusText.Text = dialog.FolderName;

        // Each pattern is enumerated separately and the results concatenated, so files come out
        // grouped by extension in this order, not sorted by name.
        string[] extensions = ["*.jpg", "*.jpeg", "*.png", "*.webp", "*.bmp"];
        List<string> files;
        try
        {
            // ToList forces enumeration inside the try, so an inaccessible or missing folder is
            // caught here rather than during the batch.
            files = extensions
                .SelectMany(ext => Directory.EnumerateFiles(dialog.FolderName, ext, SearchOption.TopDirectoryOnly))
                .ToList();
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show("无法读取文件夹：" + ex.Message, "错误",
                MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            return;
        }

        if (files.Count == 0)
        {
            DarkMessageBox.Show("所选文件夹里没有图片文件。", "没有图片",
                MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
            return;
        }

        // The sending button is disabled for the run so a second click cannot start an overlapping
        // batch, and finally turns it back on even when recognition throws.
        var btn = (Button)sender!;
        btn.IsEnabled = false;
        try
        {
            ScanProgress.Maximum = files.Count;
            ScanProgress.Value = 0;

            // Progress is created on the UI thread, so its callback runs there and may update the
            // bar while the loop runs on a pool thread.
            var progress = new Progress<int>(v => ScanProgress.Value = v);
            // Errors outside the per-file catch, such as a model that fails to load, surface
            // through the await into the catch below.
            var results = await Task.Run(() => RunYoloAnalysis(files, progress));

            ResultsGrid.ItemsSource = results;
            // The count covers only images that produced a row, so it can be lower than the
            // progress maximum.
            CountText.Text = $"已识别 {results.Count} 张图片。原图已保留，标签写入识别表。";
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show("识别失败：" + ex.Message, "错误",
                MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
        }
        finally
        {
            btn.IsEnabled = true;
        }
    }

    private List<TagResult> RunYoloAnalysis(List<string> files, IProgress<int> progress)
    {
        var results = new List<TagResult>();

        // One model instance serves the whole batch and is disposed when the method returns.
        using var yolo = new Yolo(new YoloOptions
        {
            ExecutionProvider = new CpuExecutionProvider("yolov8n.onnx")
        });

        var processed = 0;
        foreach (var file in files)
        {
            try
            {
                using var bitmap = SKBitmap.Decode(file);
                // Data that cannot be decoded gives null, and the file is skipped without a row;
                // finally still advances progress.
                if (bitmap == null)
                    continue;

                // 文件只读取、不移动、不删除、不改名。
                var detections = yolo.RunObjectDetection(bitmap, confidence: 0.35, iou: 0.7);
                // Distinct runs after translation, so repeated detections of one class collapse
                // into one tag: two cars and a dog give "小汽车、狗".
                var labels = detections
                    .Select(d => TranslateLabel(d.Label.Name))
                    .Distinct()
                    .ToList();

                var tags = labels.Any() ? string.Join("、", labels) : "无明显物体";
                // Local time at which each image finished, stored as text for display.
                var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                results.Add(new TagResult
                {
                    FilePath = file,
                    Tags = tags,
                    ProcessedTime = now
                });
            }
            catch
            {
                // 单张文件读取或识别失败时跳过，不影响整个批次。
            }
            finally
            {
                // Counting in finally lets progress reach files.Count even when files are skipped
                // or fail, matching ScanProgress.Maximum.
                processed++;
                progress.Report(processed);
            }
        }

        return results;
    }

    private string TranslateLabel(string raw)
    {
        // Blank labels become an empty string; unmapped labels are returned as given, without
        // trimming.
        if (string.IsNullOrWhiteSpace(raw))
            return string.Empty;

        return ChineseLabelMap.TryGetValue(raw.Trim(), out var translated)
            ? translated
            : raw;
    }

    /// <summary>
    /// Row type shown in ResultsGrid; every property starts as an empty string rather than null.
    /// </summary>
    public sealed class TagResult
    {
        public string FilePath { get; set; } = string.Empty;
        public string Tags { get; set; } = string.Empty;
        public string ProcessedTime { get; set; } = string.Empty;
    }
}
