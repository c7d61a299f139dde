/*
 * Runs one update pass when the window loads. It asks the updater whether a newer version exists
 * for the installed version, downloads the package over HTTP into a folder under the application
 * directory while driving the progress bar, and runs an extraction step on a worker thread. It
 * then deletes the package, starts the launch target and shuts the application down. The layout is
 * built in code, and later steps update only the status label and the progress bar. An exception
 * from the check, download or extraction is shown in a message box, and shutdown happens on every
 * path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObsaRix.Utils;
using CalteTra.Model;
using CalteTra.Utils;

namespace Updater
{
	public sealed partial class UpdateWindow : Window
	{
		private sealed partial class UpdateContext
		{
			/// <summary>
			/// Carries the state of one update run, so the progress and extraction callbacks can
			/// reach the window, the package path and the extraction progress reporter.
			/// </summary>
			public UpdateWindow Window;

			public string PackagePath;

			public Progress<double> ExtractProgress;

			public UpdateContext()
			{
			}
		}

		/// <summary>
		/// Shared for the life of the process, so repeated downloads reuse one client and its
		/// connections.
		/// </summary>
		private static readonly HttpClient httpClient = new HttpClient();

		private static double spacing = 20d;

		private static double windowWidth = 800d;

		private static double windowHeight = 200d;

		private ProgressBar progressBar;

		private Label statusLabel;

		private Grid rootGrid;

		private Grid contentGrid;

		private double left;

		private double top;

		private double elementWidth;

		private double elementHeight;

		private double currentVersion;

		private readonly AutoUpdater updater = new AutoUpdater();

		/// <summary>
		/// Shown only in the bottom version label; the update check is given currentVersion
		/// instead.
		/// </summary>
		private double updaterVersion = 1.2;

		private string installPath = string.Empty;

		private string launchPath = string.Empty;

		public UpdateWindow()
		{
			SystemInfoModel systemInfo = new SystemInfoModel();
			installPath = UpdaterApp.bn();
			launchPath = UpdaterApp.bo();
			currentVersion = Convert.ToDouble(systemInfo.Version);
			LogUtils.LogInfo(LocalizedStrings.bf(957789862) + launchPath, LogType.UpdateInfo);
			InitializeComponent();
			BuildLayout();
			progressBar.Value = 0d;
			statusLabel.Content = LocalizedStrings.bf(957789767);
			// The update starts from Loaded rather than the constructor, so the window is shown
			// and its controls exist before any progress is reported.
			Loaded += Window_Loaded;
		}

		private void BuildLayout()
		{
			Title = LocalizedStrings.bf(957789804);
			Width = windowWidth;
			Height = windowHeight;
			WindowStartupLocation = WindowStartupLocation.CenterScreen;
			rootGrid = new Grid();
			Content = rootGrid;
			contentGrid = new Grid();
			rootGrid.Children.Add(contentGrid);

			// Elements share one grid cell and are placed by top margins, with top accumulating
			// down the window. With a height of 200, the logo sits at about 40, the progress bar
			// at about 120 (40+60+20) and the status label at about 127.
			top = windowHeight * 0.2f;
			elementWidth = 60d;
			elementHeight = 60d;
			left = 0d;
			string logoUri = LocalizedStrings.bf(957789715);
			Image logo = new Image
			{
				Name = LocalizedStrings.bf(957790165),
				Height = elementHeight,
				Width = elementWidth,
				Margin = new Thickness(left, top, 0d, 0d),
				VerticalAlignment = VerticalAlignment.Top,
				Source = new BitmapImage(new Uri(logoUri))
			};
			contentGrid.Children.Add(logo);

			top += elementHeight + spacing;
			elementWidth = windowWidth * 0.6;
			elementHeight = 5d;
			progressBar = new ProgressBar
			{
				Name = LocalizedStrings.bf(957790151),
				Height = elementHeight,
				Width = elementWidth,
				Margin = new Thickness(left, top, 0d, 0d),
				VerticalAlignment = VerticalAlignment.Top,
				HorizontalAlignment = HorizontalAlignment.Center
			};
			progressBar.BorderThickness = new Thickness(0d);
			progressBar.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(LocalizedStrings.bf(957790191));
			progressBar.Background = Brushes.WhiteSmoke;
			progressBar.Value = 0d;
			contentGrid.Children.Add(progressBar);

			top += elementHeight + 2d;
			elementWidth = windowWidth;
			elementHeight = 30d;
			statusLabel = new Label();
			statusLabel.Name = LocalizedStrings.bf(957790111);
			statusLabel.Content = LocalizedStrings.bf(957790138);
			statusLabel.Height = elementHeight;
			statusLabel.Width = elementWidth;
			statusLabel.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(LocalizedStrings.bf(957790131));
			statusLabel.FontSize = 12d;
			statusLabel.Margin = new Thickness(left, top, 0d, 0d);
			statusLabel.VerticalAlignment = VerticalAlignment.Top;
			statusLabel.HorizontalAlignment = HorizontalAlignment.Center;
			statusLabel.HorizontalContentAlignment = HorizontalAlignment.Center;
			contentGrid.Children.Add(statusLabel);

			top += elementHeight + 10d;
			elementWidth = windowWidth;
			elementHeight = 30d;
			Label versionLabel = new Label();
			versionLabel.Width = elementWidth;
			versionLabel.Height = elementHeight;
			// Anchored to the bottom with a margin of 20, so unlike the other elements it ignores
			// top.
			versionLabel.Margin = new Thickness(0d, 0d, 0d, 20d);
			versionLabel.VerticalAlignment = VerticalAlignment.Bottom;
			versionLabel.HorizontalContentAlignment = HorizontalAlignment.Center;
			versionLabel.Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom(LocalizedStrings.bf(957790131));
			versionLabel.FontSize = 10d;
			versionLabel.Content = LocalizedStrings.bf(957790115) + updaterVersion.ToString();
			contentGrid.Children.Add(versionLabel);

			top += elementHeight + 100d;
			// The final height is about 297 (167 after the status label, plus 30 and 100),
			// replacing the 200 set earlier.
			Height = top;
		}

		private async void Window_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				try
				{
					// Awaits the whole check, download and extraction; an exception in any of them
					// goes to the catch below, and the launch target is then not started.
					if (await CheckForUpdateAsync())
					{
						statusLabel.Content = LocalizedStrings.bf(957788428);
						// A short pause keeps the completed status visible before launch and
						// shutdown.
						await Task.Delay(500);
					}
					else
					{
						statusLabel.Content = LocalizedStrings.bf(957788449);
					}
					// Runs whether or not an update was applied; shell execute lets the path open
					// through its file association.
					if (File.Exists(launchPath))
					{
						Process.Start(new ProcessStartInfo(launchPath) { UseShellExecute = true });
					}
					else
					{
						MessageBox.Show(LocalizedStrings.bf(957789938), LocalizedStrings.bf(957789851), MessageBoxButton.OK, MessageBoxImage.Error);
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(LocalizedStrings.bf(957789834) + ex.Message, LocalizedStrings.bf(957789879), MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}
			finally
			{
				// Runs after success, a missing launch target or an error, so the updater never
				// stays open after one pass.
				Application.Current.Shutdown();
			}
		}

		private async Task<bool> CheckForUpdateAsync()
		{
			LogUtils.LogInfo(LocalizedStrings.bf(957788319), LogType.UpdateInfo);
			(bool, string, AppVersionInfo) result = await updater.CheckForUpdate(currentVersion);
			// The tuple's second item is not used.
			bool hasUpdate = result.Item1;
			AppVersionInfo versionInfo = result.Item3;
			// An update flag without version info is treated as no update; exceptions from
			// applying the update propagate to the caller.
			if (hasUpdate && (object)versionInfo != null)
			{
				LogUtils.LogInfo(LocalizedStrings.bf(957788336) + versionInfo.Url, LogType.UpdateInfo);
				await ApplyUpdateAsync(versionInfo);
				return true;
			}
			LogUtils.LogInfo(LocalizedStrings.bf(957788233), LogType.UpdateInfo);
			return false;
		}

		private async Task ApplyUpdateAsync(AppVersionInfo appVersion)
		{
			UpdateContext context = new UpdateContext();
			context.Window = this;
			// The package folder lives under the updater's own base directory and is created on
			// first use.
			string downloadDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, LocalizedStrings.bf(957788266));
			if (!Directory.Exists(downloadDirectory))
			{
				Directory.CreateDirectory(downloadDirectory);
			}
			context.PackagePath = Path.Combine(downloadDirectory, LocalizedStrings.bf(957788261));
			statusLabel.Content = LocalizedStrings.bf(957788170);
			LogUtils.LogInfo(LocalizedStrings.bf(957788209), LogType.UpdateInfo);
			Progress<double> downloadProgress = new Progress<double>(context.cq);
			await DownloadFileAsync(appVersion.Url, context.PackagePath, downloadProgress);
			LogUtils.LogInfo(LocalizedStrings.bf(957788628), LogType.UpdateInfo);
			// A missing package raises an exception that ends the pass through the caller's
			// message box.
			if (!File.Exists(context.PackagePath))
			{
				LogUtils.LogInfo(LocalizedStrings.bf(957788641), LogType.UpdateInfo);
				throw new FileNotFoundException(LocalizedStrings.bf(957788550));
			}
			progressBar.Value = 0d;
			statusLabel.Content = LocalizedStrings.bf(957788583);
			context.ExtractProgress = new Progress<double>(context.cr);
			// Runs on a thread-pool thread so the UI stays responsive; Progress instances created
			// on the UI thread post their reports back to it.
			await Task.Run(new Action(context.cq));
			LogUtils.LogInfo(LocalizedStrings.bf(957788482), LogType.UpdateInfo);
			// A failed delete is ignored, so a locked or already removed package does not turn a
			// completed update into an error.
			try
			{
				File.Delete(context.PackagePath);
				LogUtils.LogInfo(LocalizedStrings.bf(957788525) + context.PackagePath, LogType.UpdateInfo);
			}
			catch
			{
			}
		}

		private async Task DownloadFileAsync(string downloadUrl, string destinationPath, IProgress<double> progress)
		{
			// ResponseHeadersRead returns once the headers arrive, so the body is streamed in
			// chunks instead of being buffered whole; a non-success status throws.
			using (HttpResponseMessage response = await httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
			{
				response.EnsureSuccessStatusCode();
				// Null when the server sends no Content-Length, in which case no progress is
				// reported.
				long? totalBytes = response.Content.Headers.ContentLength;
				using (Stream contentStream = await response.Content.ReadAsStreamAsync())
				using (FileStream fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
				{
					// The buffer matches the file stream's 8192-byte buffer; FileMode.Create
					// overwrites any earlier package at the path.
					byte[] buffer = new byte[8192];
					long totalRead = 0L;
					int bytesRead;
					while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) != 0)
					{
						await fileStream.WriteAsync(buffer, 0, bytesRead);
						totalRead += bytesRead;
						if (totalBytes.HasValue && progress != null)
						{
							// Reports the percentage of bytes written, e.g. 4096 of 16384 bytes
							// reports 25.
							progress.Report((double)totalRead / (double)totalBytes.Value * 100.0);
						}
					}
				}
			}
		}

		private void ExtractZip(string zipPath, string targetDirectory, IProgress<double> progress)
		{
			using ZipArchive zipArchive = ZipFile.OpenRead(zipPath);
			int count = zipArchive.Entries.Count;
			int num = 0;
			// An empty target means the current directory; the path is made absolute so the prefix
			// check below compares like with like.
			string basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(targetDirectory) ? "." : targetDirectory);
			// A trailing separator makes the prefix check exact: without it, a base of C:\app
			// would accept C:\app2\x.
			if (!basePath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
			{
				basePath += System.IO.Path.DirectorySeparatorChar;
			}
			foreach (ZipArchiveEntry entry in zipArchive.Entries)
			{
				string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(basePath, entry.FullName));
				// Rejects an entry whose resolved path leaves the target, such as a name
				// containing ..; the second test admits an entry that resolves to the target
				// directory itself.
				if (!path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && !string.Equals(path + System.IO.Path.DirectorySeparatorChar, basePath, StringComparison.OrdinalIgnoreCase))
				{
					throw new InvalidDataException("Archive entry lies outside the target directory: " + entry.FullName);
				}
				// An entry with an empty Name is a directory entry, because its full name ends
				// with a slash.
				if (string.IsNullOrEmpty(entry.Name))
				{
					System.IO.Directory.CreateDirectory(path);
				}
				else
				{
					// Parent folders are created first because an archive need not contain
					// directory entries for them.
					System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
					entry.ExtractToFile(path, overwrite: true);
				}
				num++;
				// Progress counts entries, not bytes: the 3rd of 12 entries reports 25. An empty
				// archive never enters the loop, so no division by zero occurs.
				progress?.Report((double)num / (double)count * 100.0);
			}
		}
	}
}
