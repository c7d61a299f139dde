/*
 * Holds one voice-log entry for a bound WPF view: a status text, a keyword, and bind and unbind
 * visibilities, which are the only values that notify the view when they change.
 */
namespace ObsaRix
{
    using System.ComponentModel;
    using System.Runtime.CompilerServices;
    using System.Windows;

    public class VoiceLogItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Both fields default to Visibility.Visible, the enum's zero value, until set.
        /// </summary>
        private Visibility _bindVisibility;
        private Visibility _unbindVisibility;

        /// <summary>
        /// 日志显示文本（匹配状态）
        /// </summary>
        public string DisplayText { get; set; }

        /// <summary>
        /// 绑定关系数据绑定显示可见性
        /// </summary>
        public Visibility BindVisibility
        {
            get { return _bindVisibility; }
            // Raises PropertyChanged on every set, even when the value is unchanged.
            set { _bindVisibility = value; OnPropertyChanged(nameof(BindVisibility)); }
        }

        /// <summary>
        /// 解绑关系数据绑定显示可见性
        /// </summary>
        public Visibility UnbindVisibility
        {
            get { return _unbindVisibility; }
            set { _unbindVisibility = value; OnPropertyChanged(nameof(UnbindVisibility)); }
        }

        /// <summary>
        /// 日志显示文本（唤醒词文本）
        /// </summary>
        public string Keyword { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // With no handler attached, the null-conditional call does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }


}
