using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalteTra.Model
{
    /// <summary>
    /// Observable download row. Unlike ActionStepsModel, every setter raises a change even when the
    /// value is unchanged.
    /// </summary>
    public class DownloadItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Placeholder shown until a real name is assigned.
        /// </summary>
        private string _fileName = "正在解析文件名...";
        private double _progress;
        private string _speed;
        private string _sizeDisplay;
        private string _timeRemaining;
        private string _status = "";
        private string _statusText;
        private bool _isStateChanging;
        private string _sourceAddress = "";
        private string _primaryFilePath = "";
        private List<string> _filePaths = new List<string>();
        private string _completedTime;

        /// <summary>
        /// Plain auto-property: changing Gid raises no notification.
        /// </summary>
        public string Gid { get; set; } // Aria2 任务准确 ID (Gid)

        // 🧠 强制属性变动返回时通知 UI 重新渲染
        public string FileName { get => _fileName; set { _fileName = value; OnPropertyChanged(); } }
        public double Progress { get => _progress; set { _progress = value; OnPropertyChanged(); } }
        public string Speed { get => _speed; set { _speed = value; OnPropertyChanged(); } }
        public string SizeDisplay { get => _sizeDisplay; set { _sizeDisplay = value; OnPropertyChanged(); } }
        public string TimeRemaining { get => _timeRemaining; set { _timeRemaining = value; OnPropertyChanged(); } }

        /// <summary>
        /// aria2's own state word (active, waiting, paused, error, complete, removed). IsCompleted and
        /// IsPaused follow it, so their notifications are raised with it.
        /// </summary>
        public string Status { get => _status; set { _status = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsCompleted)); OnPropertyChanged(nameof(IsPaused)); } }
        public bool IsCompleted => Status == "complete";
        public bool IsPaused => Status == "paused";
        public string StatusText { get => _statusText; set { _statusText = value; OnPropertyChanged(); } }
        /// <summary>A pause or resume started from the window is in flight.</summary>
        public bool IsStateChanging { get => _isStateChanging; set { _isStateChanging = value; OnPropertyChanged(); } }
        /// <summary>The magnet link or URL the task was created from.</summary>
        public string SourceAddress { get => _sourceAddress; set { _sourceAddress = value; OnPropertyChanged(); } }
        public string PrimaryFilePath { get => _primaryFilePath; set { _primaryFilePath = value; OnPropertyChanged(); } }
        public List<string> FilePaths { get => _filePaths; set { _filePaths = value; OnPropertyChanged(); } }
        /// <summary>Local time of the first refresh that saw the task complete, "yyyy-MM-dd HH:mm".</summary>
        public string CompletedTime { get => _completedTime; set { _completedTime = value; OnPropertyChanged(); } }
        /// <summary>The row belongs to a registered download task record; such a row wins over a duplicate.</summary>
        public bool IsRegistered { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
