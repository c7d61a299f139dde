/*
 * Builds a grid of six clickable menu tiles for the window and keeps several of their child
 * elements in fields, recolors one tile when it is hovered or focused, and saves a version record
 * as JSON that a later call reads back to show release notes. BuildLayout has to assign
 * cardBorder, arrowPath and titleLabel before RefreshHoverState can paint anything, because that
 * method returns early while any of them is null. SaveVersionInfo and NotifyIfNewerVersion share
 * the file at GetDefaultDataPath(): the first writes it, and the second deletes it once its
 * message has been shown.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Newtonsoft.Json;
using ObsaRix.Utils;
using CalteTra.Model;
using Path = System.Windows.Shapes.Path;

namespace App {
    public sealed partial class MainWindow3 : Window, IComponentConnector {
        /// <summary>
        /// Returns a grid placed by its top-left margin. The three star columns split the width
        /// that remains after the two 12-unit gaps, so a width of 624 gives three columns of 200
        /// each.
        /// </summary>
        private Grid BuildLayout(double left, double top, double columnWidth, double rowHeight, double width, double height) {
            Grid grid = new Grid {
                Width = width,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(left, top, 0.0, 0.0)
            };
            var gap = 12.0;
            // The rows are content, then a fixed 16-unit spacer, then content, and the columns
            // alternate star cells with gaps, so tiles can only sit in rows 0 and 2 and columns 0,
            // 2 and 4.
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16.0) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });

            StackPanel convertPanel;
            // The first two arguments line up with those content cells, and the panel returned
            // through out is where each caption and extra element is added.
            Border convertTile = CreateMenuTile(0, 0, ResourceStrings.Get(-1623171201), new Action<object, MouseButtonEventArgs>(ConvertAllVideos), out convertPanel, null);
            subtitleLabel = CreateCaptionLabel(ResourceStrings.Get(-1623171568), null);
            convertPanel.Children.Add(subtitleLabel);
            // The progress bar starts at 0 and, like subtitleLabel, is kept in a field rather than
            // a local, so other members of the class can reach it after the layout is built.
            downloadProgress = new ProgressBar {
                Height = 4.0,
                Width = 60.0,
                Margin = new Thickness(0.0, 4.0, 0.0, 0.0),
                BorderThickness = new Thickness(0.0),
                Foreground = (Brush)new BrushConverter().ConvertFrom(ResourceStrings.Get(-1623157810)),
                Background = (Brush)new BrushConverter().ConvertFrom(ResourceStrings.Get(-1623171551)),
                Value = 0.0
            };
            convertPanel.Children.Add(downloadProgress);
            grid.Children.Add(convertTile);

            StackPanel togglePanel;
            // This tile and its caption are the only ones given the accent brush; every other tile
            // passes null.
            Border toggleTile = CreateMenuTile(0, 2, ResourceStrings.Get(-1623171533), new Action<object, MouseButtonEventArgs>(MarkHandledAndToggle), out togglePanel, ResourceFactory.AccentBrush());
            togglePanel.Children.Add(CreateCaptionLabel(ResourceStrings.Get(-1623171433), ResourceFactory.AccentBrush()));
            grid.Children.Add(toggleTile);

            StackPanel watchPanel;
            Border watchTile = CreateMenuTile(0, 4, ResourceStrings.Get(-1623171424), new Action<object, MouseButtonEventArgs>(OpenWatchFolderWindow), out watchPanel, null);
            watchPanel.Children.Add(CreateCaptionLabel(ResourceStrings.Get(-1623172831), null));
            grid.Children.Add(watchTile);

            StackPanel cardPanel;
            Border cardTile = CreateMenuTile(2, 0, ResourceStrings.Get(-1623172814), new Action<object, MouseButtonEventArgs>(HandleMouseDownAsync), out cardPanel, null);
            titleLabel = CreateCaptionLabel(ResourceStrings.Get(-1623166975), null);
            cardPanel.Children.Add(titleLabel);
            // These three assignments must come before the RefreshHoverState call below. arrowPath
            // is the first Path already in the tile's panel; if the panel has none, arrowPath
            // stays null and hover painting is skipped.
            cardBorder = cardTile;
            arrowPath = cardPanel.Children.OfType<Path>().FirstOrDefault();
            // The image is added collapsed, so it takes no space in the panel until its Visibility
            // is changed.
            badgeImage = new Image {
                Visibility = Visibility.Collapsed
            };
            cardPanel.Children.Add(badgeImage);
            // Paints the colors for the not-hovered state once, passing false so the current mouse
            // position is ignored.
            RefreshHoverState(false);
            grid.Children.Add(cardTile);

            StackPanel localPanel;
            Border localTile = CreateMenuTile(2, 2, ResourceStrings.Get(-1623172611), new Action<object, MouseButtonEventArgs>(RunLocalAction), out localPanel, null);
            localPanel.Children.Add(CreateCaptionLabel(ResourceStrings.Get(-1623173037), null));
            grid.Children.Add(localTile);

            StackPanel detailPanel;
            Border detailTile = CreateMenuTile(2, 4, ResourceStrings.Get(-1623173024), new Action<object, MouseButtonEventArgs>(OpenDetailWindow), out detailPanel, null);
            detailPanel.Children.Add(CreateCaptionLabel(ResourceStrings.Get(-1623172330), null));
            grid.Children.Add(detailTile);

            return grid;
        }

        /// <summary>
        /// A non-null hovered value overrides the live mouse state, and null falls back to
        /// cardBorder.IsMouseOver. Keyboard focus inside the tile highlights it in either case.
        /// </summary>
        private void RefreshHoverState(bool? hovered) {
            if (cardBorder == null || arrowPath == null || titleLabel == null) {
                return;
            }
            bool? flag = hovered;
            var highlighted = (!(flag ?? cardBorder.IsMouseOver) && !cardBorder.IsKeyboardFocusWithin) ? false : true;
            // pendingExit takes priority over hover for the foreground and turns the arrow and
            // title the ColorManager.ColorFolder color, while the background below still follows
            // the highlight.
            Brush brush = (pendingExit ? ((Brush)new BrushConverter().ConvertFrom(ColorManager.ColorFolder)) : (highlighted ? ResourceFactory.HoverForegroundBrush() : ResourceFactory.NormalForegroundBrush()));
            arrowPath.Fill = brush;
            titleLabel.Foreground = brush;
            cardBorder.Background = (highlighted ? ResourceFactory.HoverBackgroundBrush() : Brushes.Transparent);
        }

        private void SaveVersionInfo(AppVersionInfo versionInfo) {
            // When the data path is empty, the directory is null and no folder is created.
            // CreateDirectory does nothing if the folder already exists.
            string directory = string.IsNullOrEmpty(GetDefaultDataPath()) ? null : System.IO.Path.GetDirectoryName(GetDefaultDataPath());
            if (!string.IsNullOrWhiteSpace(directory)) {
                Directory.CreateDirectory(directory);
            }
            // The indented JSON is written as UTF-8 and fully replaces any earlier file.
            string json = JsonConvert.SerializeObject(versionInfo, Formatting.Indented);
            File.WriteAllText(GetDefaultDataPath(), json, Encoding.UTF8);
        }

        private void NotifyIfNewerVersion() {
            if (!File.Exists(GetDefaultDataPath())) {
                return;
            }
            try {
                AppVersionInfo cached = JsonConvert.DeserializeObject<AppVersionInfo>(File.ReadAllText(GetDefaultDataPath(), Encoding.UTF8));
                // The method ends silently if the cached record is null, its version is blank, or
                // either version string fails Version.TryParse.
                string current = Convert.ToString(ConfigurationManager.AppSettings[ResourceStrings.Get(-1623164124)]);
                if (cached == null || string.IsNullOrWhiteSpace(cached.Version)) {
                    return;
                }
                if (!(Version.TryParse(current, out Version currentVersion) && currentVersion != null)) {
                    return;
                }
                if (!(Version.TryParse(cached.Version, out Version cachedVersion) && cachedVersion != null)) {
                    return;
                }
                // The message is shown only when the running version is equal to or later than the
                // cached one. For example, current 2.1.0 against cached 2.1.0 shows it, while
                // current 2.0.9 against cached 2.1.0 returns and keeps the file.
                if (currentVersion.CompareTo(cachedVersion) < 0) {
                    return;
                }
                // Blank release notes are replaced by a fixed resource string.
                string notes = (string.IsNullOrWhiteSpace(cached.ReleaseNotes) ? ResourceStrings.Get(-1623172313) : cached.ReleaseNotes);
                DarkMessageBox.Show(ResourceStrings.Get(-1623172288) + cached.Version + ResourceStrings.Get(-1623172243) + notes, ResourceStrings.Get(-1623172236), MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                // The file is deleted only after the dialog, so an exception from Show leaves the
                // file in place for a later call.
                File.Delete(GetDefaultDataPath());
            } catch (Exception ex) {
                // Any failure, such as bad JSON or a failed delete, is logged as an error instead
                // of being thrown to the caller.
                CalteTra.Utils.LogUtils.LogInfo(ResourceStrings.Get(-1623172219) + ex, LogType.LogErr);
            }
        }
    }
}
