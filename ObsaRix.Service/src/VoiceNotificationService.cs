/*
 * Shows topmost notification windows stacked down the right edge of the work area for notice
 * records read through RequiredMattersBLL, and plays their audio in a loop through one hidden
 * MediaElement. CreatePlayerUI must run first, because every playback and close step uses that
 * element. GetVoiceSecretary is the entry point: each call opens a window and adds a playlist
 * entry for every id not yet shown, starts playback once, and closes the windows whose ids the
 * store no longer returns. The window buttons finish or delay a record and then fade its window
 * out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;

namespace ObsaRix.Service
{
    public class VoiceNotificationService
    {   
        private string DbPath = "";        
        /// <summary>
        /// The playlist, which also serves as the record of ids already shown. GetVoiceSecretary
        /// changes it only through the dispatcher.
        /// </summary>
        private List<RequiredMattersModel> RequiredMattersModelList = new List<RequiredMattersModel>();
        /// <summary>
        /// Re-entrancy guard for GetVoiceSecretary. It is true while a pass runs, so an overlapping
        /// call returns without doing anything.
        /// </summary>
        private bool ReadRequiredMatters = false;
        /// <summary>
        /// Set when playback first starts and cleared only when the playlist empties. This keeps
        /// GetVoiceSecretary from restarting a clip that is already playing.
        /// </summary>
        private bool Playing = false;
        /// <summary>
        /// Index of the clip being played. DelAudioItem shifts it back so that it follows the same
        /// clip after a removal.
        /// </summary>
        int currentIndex = 0;
        private MediaElement mediaElement;
        /// <summary>
        /// Window size in device-independent units, and the top edge of the next window. Each
        /// record moves the top edge down by h, giving tops of 10, 108, 206 and so on.
        /// </summary>
        int w = 330, h = 98, NoticeWindowY = 10;
        /// <summary>
        /// The record currently being processed. CreateNotificationWindow reads its fields, so it
        /// must be assigned before that call.
        /// </summary>
        RequiredMattersModel mRequiredMattersModel;

        public VoiceNotificationService()
        {
            string rootPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Website");
            // The database path resolves to <base directory>\Website\ObsaRix.db.
            DbPath = rootPath + "\\ObsaRix.db";
        }
        /// <summary>
        /// With the Manual behaviour, the element plays only when Play is called. It has zero
        /// height and sits in its own panel in mainGrid.
        /// </summary>
        public void CreatePlayerUI(Grid mainGrid)
        {
            // StackPanel容器
            var stack = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0) };

            // 不可见MediaElement
            mediaElement = new MediaElement { Height = 0, LoadedBehavior = MediaState.Manual };
            stack.Children.Add(mediaElement);
            // Ending a clip advances to the next one, and PlayNext wraps around, so the list plays
            // in a loop.
            mediaElement.MediaEnded += MediaElement_MediaEnded;
            mediaElement.MediaOpened += MediaElement_MediaOpened;
            mediaElement.MediaFailed += MediaElement_MediaFailed;
            mainGrid.Children.Add(stack);
           
        }
        private void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
        {
            PlayNext();
        }
        private void MediaElement_MediaOpened(object sender, RoutedEventArgs e)
        {
        }

        private void MediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // 简单策略：播放下一个
            PlayNext();
        }

        // 播放当前索引的音频
        private void PlayCurrent()
        {
            // An empty list would make the indexer below throw.
            if (RequiredMattersModelList.Count == 0)
                return;
            // Invoke runs on the UI thread that owns mediaElement and blocks the caller until the
            // clip starts. If the Uri is malformed or Play throws, PlayNext is queued at
            // Background priority instead of being called directly, so the skip runs after the
            // current dispatcher work.
            Application.Current.Dispatcher.Invoke(() =>
            {
                try
                {
                    // GetVoiceSecretary fills in voice_url before the item is added.
                    string audioUrl = RequiredMattersModelList[currentIndex].voice_url;
                    mediaElement.Source = new Uri(audioUrl);                    
                    mediaElement.Play();
                }
                catch (Exception ex)
                {
                    // 简单策略：播放下一个
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(PlayNext));
                }
            });
            
        }

        // 播放下一个音频
        private void PlayNext()
        {
            if (RequiredMattersModelList.Count == 0)
                return;

            // The index wraps around: with 3 items, index 2 goes to 0. With a single item it stays
            // 0 and the same clip replays.
            currentIndex = (currentIndex + 1) % RequiredMattersModelList.Count;
            PlayCurrent();
        }

        /// <summary>
        /// Removes the first item whose rm_id matches id and keeps currentIndex on the same clip.
        /// For [A,B,C] with index 2, removing B gives [A,C] with index 1, still C. Removing the
        /// item at index 0 while index is 0 leaves the index at 0, which then points to the item
        /// that followed.
        /// </summary>
        private void DelAudioItem( int id )
        {
            int del_index = -1;
            for( int i = 0; i<RequiredMattersModelList.Count;i++ ) {
                RequiredMattersModel mm = RequiredMattersModelList[i];
                // rm_id is a string, so it is compared against the plain decimal form of id.
                if( mm.rm_id== id.ToString() ) 
                {
                    del_index = i;
                    break;
                }
            }

            // del_index stays -1 when no item matches, and then nothing changes.
            if (del_index >= 0 && del_index < RequiredMattersModelList.Count)
            {
                if (del_index == currentIndex)
                {
                    // The element is stopped only when the removed item is the clip being played.
                    mediaElement.Stop();
                }
                // After the removal, currentIndex is decremented if it was at or after the removed
                // slot and not already 0.
                RequiredMattersModelList.RemoveAt(del_index);                

                // 更新当前索引
                if (currentIndex >= del_index && currentIndex > 0)
                    currentIndex--;
            }
        }

        /// <summary>
        /// WebsiteUrl is used as a prefix for every audio path. Any exception from the store or
        /// from Convert.ToInt32 propagates to the caller after the guard is reset.
        /// </summary>
        public void GetVoiceSecretary(string WebsiteUrl)
        {
            if (!ReadRequiredMatters)
            {
                RequiredMattersBLL requiredMattersBLL = new RequiredMattersBLL(new DataHelper20251029(DbPath));
                ReadRequiredMatters = true;
                try
                {
                // A new BLL and data helper are created on each call. sublist is the current set
                // of notices to show.
                List<RequiredMattersModel> sublist = requiredMattersBLL.GetNoticeList();
                if (sublist.Count > 0)
                {
                    for (int i = 0; i < sublist.Count; i++)
                    {
                        // The stacking position restarts at the top on each pass. Because
                        // NoticeWindowY advances for every record, shown or new, each record's
                        // slot follows its position in sublist.
                        if (i == 0)
                            NoticeWindowY = 10;
                        mRequiredMattersModel = sublist[i];                       
                        // Invoke is synchronous, so the lambda sees this iteration's
                        // mRequiredMattersModel.
                        bool isExists = Application.Current.Dispatcher.Invoke(() => RequiredMattersModelList.Any(item => item.rm_id == this.mRequiredMattersModel.rm_id));
                        int currentId = Convert.ToInt32(this.mRequiredMattersModel.rm_id);
                        // Both checks are needed. A closed item leaves the playlist at once, but
                        // its window stays open for the 0.3 s fade-out, and a new window opened in
                        // that gap would duplicate it.
                        bool existsWindow = Application.Current.Dispatcher.Invoke(() => FindWindowByTag(currentId) != null);
                        if (!isExists && !existsWindow)
                        {

                            // CreateNotificationWindow must run on the UI thread. It reads
                            // mRequiredMattersModel and NoticeWindowY.
                            Application.Current.Dispatcher.Invoke(() =>
                            {                             
                                CreateNotificationWindow();
                            });

                            string audio_url = "";
                            // The two strings are joined with no separator, so rm_voice must begin
                            // with '/' or WebsiteUrl must end with one. A record without its own
                            // audio gets the ring.wav clip instead.
                            if (!String.IsNullOrEmpty(mRequiredMattersModel.rm_voice))
                            {
                                audio_url = WebsiteUrl + mRequiredMattersModel.rm_voice;
                                mRequiredMattersModel.voice_url = audio_url;
                            }
                            else
                            {
                                audio_url = WebsiteUrl + "/audio/ring.wav";
                                mRequiredMattersModel.voice_url = audio_url;
                            }
                            Application.Current.Dispatcher.Invoke(() => RequiredMattersModelList.Add(mRequiredMattersModel));
                            
                        }                      

                        // The position advances by one window height per record, including records
                        // that were skipped.
                        NoticeWindowY += h;
                    }
                    // Playback starts only once. Items added later simply join the running loop.
                    if (!Playing)
                    {
                        Playing = true;
                        PlayCurrent();
                    }
                }
                if (RequiredMattersModelList != null)
                {
                    // The list is copied on the UI thread, which changes it, and the copy is walked.
                    foreach (RequiredMattersModel rm in Application.Current.Dispatcher.Invoke(() => RequiredMattersModelList.ToList()))
                    {
                        bool isExists = false;
                        // Any playlist id that is missing from the fresh list is treated as no
                        // longer pending.
                        foreach (RequiredMattersModel item in sublist)
                        {
                            if (rm.rm_id == item.rm_id)
                            {
                                isExists = true;
                                break;
                            }

                        }
                        if (!isExists)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // If no window is found, CloseNotificationWithAnimation still
                                // drops the item from the playlist and skips the animation.
                                Window window = FindWindowByTag(Convert.ToInt32(rm.rm_id));
                                // This removes the item from RequiredMattersModelList, not from the
                                // copy that the loop walks.
                                CloseNotificationWithAnimation(window, Convert.ToInt32(rm.rm_id));
                            });

                        }
                    }
                }


                }
                finally
                {
                    // Resetting the guard here means a thrown exception cannot block every later
                    // pass.
                    ReadRequiredMatters = false;
                }
            }
        }


        /// <summary>
        /// Tag holds a boxed int, so only windows whose Tag is an int of equal value match. The
        /// method returns the first match, or null.
        /// </summary>
        public Window FindWindowByTag(int tag)
        {
            foreach (Window window in Application.Current.Windows)
            {
                if (window.Tag != null && window.Tag.Equals(tag))
                {
                    return window;
                }
            }
            return null;
        }

        public void CreateNotificationWindow()
        {
            int id = Convert.ToInt32(mRequiredMattersModel.rm_id);
            // 计算窗口位置
            double left = SystemParameters.WorkArea.Width - w - 10;

            // AllowsTransparency requires WindowStyle.None. Left puts the window 10 units in from
            // the right edge of the work area: on a 1920-wide work area it is 1920 - 330 - 10 =
            // 1580. Tag = id is what FindWindowByTag matches on.
            Window notificationWindow = new Window
            {
                Width = w,
                Height = h,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                Top = NoticeWindowY,
                Left = left,
                ShowInTaskbar = false,
                Topmost = true,
                Tag = id
            };

            // 创建内部容器
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 20,
                    Opacity = 0.3,
                    ShadowDepth = 2
                }
            };

            // 创建内容
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // 形象图
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // 文字
            // The third column holds the action buttons.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            grid.Margin = new Thickness(15, 10, 15, 10);

            // 助手形象（圆头像）
            var avatar = new Image
            {
                Width = 40,
                Height = 40,
                Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/ObsaRix;component/Resource/icon_notification.png", UriKind.Absolute)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(avatar, 0);

            // 通知内容
            var textPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };

            // The title comes from rm_tt and the body text from rm_ct.
            var titleText = new TextBlock
            {
                Text = mRequiredMattersModel.rm_tt,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(50, 50, 50))
            };

            var contentText = new TextBlock
            {
                Text = mRequiredMattersModel.rm_ct,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 100, 100)),
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis, // 超出截断
                LineHeight = 16, // 行距
                MaxHeight = 32,  // 最多两行（高度 = 行距*2 + 一点余量）
                Margin = new Thickness(0, 2, 0, 0),
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight // 行高由 LineHeight 控制
            };

            textPanel.Children.Add(titleText);
            textPanel.Children.Add(contentText);
            Grid.SetColumn(textPanel, 1);

            // 透明按钮样式
            Style transparentButtonStyle = new Style(typeof(Button));
            transparentButtonStyle.Setters.Add(new Setter(Button.BackgroundProperty, Brushes.Transparent));
            transparentButtonStyle.Setters.Add(new Setter(Button.BorderThicknessProperty, new Thickness(0)));
            transparentButtonStyle.Setters.Add(new Setter(Button.FocusVisualStyleProperty, null)); // 去掉获得焦点时的虚线框

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0)
            };

            // 完成按钮样式（着色按钮）
            var completeBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(66, 133, 244)),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 0, 5)
            };

            // Both buttons carry the id in Tag, and their click handlers parse it back.
            var completeButton = new Button
            {
                Content = "完成",
                Background = Brushes.Transparent,
                Style = transparentButtonStyle,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 5, 8, 5),
                FontSize = 11,
                Tag = id
            };

            completeBorder.Child = completeButton;

            // 延迟按钮样式（透明背景，蓝色边框和文字）
            var delayBorder = new Border
            {
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(66, 133, 244))
            };

            var delayButton = new Button
            {
                Content = "延迟",
                Background = Brushes.Transparent,
                Style = transparentButtonStyle,
                Foreground = new SolidColorBrush(Color.FromRgb(66, 133, 244)),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(8, 4, 8, 4),
                FontSize = 11,
                Tag = id,
            };

            delayBorder.Child = delayButton;

            // 添加点击事件
            completeButton.Click += (s, args) =>
            {
                int nid = Convert.ToInt32(completeButton.Tag.ToString());
                // The window closes only when Finish reports more than zero. Otherwise it stays
                // open.
                if (FinishRequiredMatters(nid) > 0)
                    CloseNotificationWithAnimation(notificationWindow, nid);
            };


            delayButton.Click += (s, args) =>
            {
                int nid = Convert.ToInt32(delayButton.Tag.ToString());
                // The window and its playlist entry go away before the delay is stored, whatever
                // the delay call returns.
                CloseNotificationWithAnimation(notificationWindow, nid);
                DelayRequiredMatters(nid);
            };

            
            buttonPanel.Children.Add(completeBorder);
            buttonPanel.Children.Add(delayBorder);
            Grid.SetColumn(buttonPanel, 2);


            grid.Children.Add(avatar);
            grid.Children.Add(textPanel);
            grid.Children.Add(buttonPanel);

            border.Child = grid;
            notificationWindow.Content = border;

            // 动画效果
            notificationWindow.Opacity = 0;
            // Opacity is set to 0 before Show so the window appears only through the fade-in.
            notificationWindow.Show();

            var fadeInAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.3)
            };
            notificationWindow.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
        }



        private int FinishRequiredMatters(int id)
        {
            RequiredMattersBLL requiredMattersBLL = new RequiredMattersBLL(new DataHelper20251029(DbPath));
            // Returns the count that Finish reports, which the complete button tests against 0.
            return requiredMattersBLL.Finish(id);
        }
        private void DelayRequiredMatters(int id)
        {
            RequiredMattersBLL requiredMattersBLL = new RequiredMattersBLL(new DataHelper20251029(DbPath));
            // The full record is loaded by id and passed to Delay.
            RequiredMattersModel requiredMattersModel = requiredMattersBLL.GetModel(id);
            requiredMattersBLL.Delay(requiredMattersModel);
        }

        private void CloseNotificationWithAnimation(Window notificationWindow, int id)
        {
            // Calls DelAudioItem, which stops the clip if it is playing and shifts the index, and
            // then removes the item from the playlist if it is still there.
            for(int i = 0;i< RequiredMattersModelList.Count; i++)
            {
                RequiredMattersModel rm = RequiredMattersModelList[i];
                if(id == Convert.ToInt32(rm.rm_id))
                {
                    // This is captured before DelAudioItem, because that call moves currentIndex.
                    bool removesCurrent = i == currentIndex;
                    DelAudioItem(id);
                    RequiredMattersModelList.Remove(rm);
                    // DelAudioItem stopped the removed clip; playback goes on with the clip that
                    // followed it (index 0 stays put, otherwise currentIndex was moved back by one).
                    if (removesCurrent && Playing && RequiredMattersModelList.Count > 0)
                    {
                        if (i == 0) PlayCurrent(); else PlayNext();
                    }
                    break;
                }
            }
            // When the list is empty, Playing is cleared so the next GetVoiceSecretary pass starts
            // playback again.
            if (RequiredMattersModelList.Count == 0)
            {
                mediaElement.Stop();
                Playing = false;
            }
            var fadeOutAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.3)
            };

            // The window closes only after the 0.3 s fade ends. Until then FindWindowByTag still
            // finds it.
            fadeOutAnimation.Completed += (s, args) => notificationWindow.Close();
            // The animation starts through the dispatcher. A null window, as passed when
            // FindWindowByTag found nothing, is skipped.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (notificationWindow != null)
                {
                    notificationWindow.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
                }
            });
        }


    }
}
