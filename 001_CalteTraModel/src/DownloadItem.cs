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

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
