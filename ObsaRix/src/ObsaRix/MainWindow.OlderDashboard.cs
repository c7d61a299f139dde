/*
 * Builds parts of the main window in code. One method stacks a logo, a slogan, an unzip progress
 * bar, a percentage label and a version footer into updateGrid. It places each control below the
 * previous one through the shared top, w, h and left fields, and keeps the bar and percentage
 * label in fields. Another builds a row for one IP address showing the site URL, plus two icons:
 * one opens a help page in the browser and one shows a QR code window. A third reattaches the
 * click handlers of the buttons and panels.
 */
using LiveCharts;
using LiveCharts.Wpf;
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObsaRix;
using ObsaRix.BLL;
using ObsaRix.Config;
using ObsaRix.Service;
using ObsaRix.Utils;
using ObsaRix.View;
using CalteTra.BLL;
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace ObsaRix;

public partial class MainWindow : Window
{
	/// <summary>
	/// Uses top as a running vertical cursor. Each control is placed at Margin.Top = top, then top
	/// advances by that control's height plus a gap, so moving a block means moving its top update
	/// with it. For example, with FormHeight 500 the logo starts near 100 and the slogan at about
	/// 160 plus Margin.
	/// </summary>
	private void CreateUpdateInfoView()
	{
		top = FormHeight * 0.20000000298023224;
		w = 60.0;
		h = 60.0;
		left = 0.0;
		string uriString = "pack://application:,,,/ObsaRix;component/Resource/icon_logo.png";
		Image image = new Image
		{
			Name = "iv_logo",
			Height = w,
			Width = h,
			Margin = new Thickness(left, top, 0.0, 0.0),
			VerticalAlignment = VerticalAlignment.Top,
			Source = new BitmapImage(new Uri(uriString))
		};
		updateGrid.Children.Add(image);
		top += h + Margin;
		w = FormWidth * 0.9;
		h = 30.0;
		Label label = new Label
		{
			Name = "lab_slogan",
			Width = w,
			Height = h,
			Margin = new Thickness(left, top, 0.0, 0.0),
			VerticalAlignment = VerticalAlignment.Top,
			HorizontalContentAlignment = HorizontalAlignment.Center,
			FontSize = 14.0,
			Content = "易等 让您的时间更有价值"
		};
		updateGrid.Children.Add(label);
		top += h + 5.0;
		w = FormWidth * 0.6;
		h = 5.0;
		ProgressBar progressBar = new ProgressBar
		{
			Name = "pb_unzip_progress",
			Height = h,
			Width = w,
			Margin = new Thickness(left, top, 0.0, 0.0),
			VerticalAlignment = VerticalAlignment.Top,
			HorizontalAlignment = HorizontalAlignment.Center,
			BorderThickness = new Thickness(0.0),
			Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF00A0E9"),
			Background = Brushes.WhiteSmoke,
			Value = 0.0
		};
		// The bar and the percentage label are stored in fields so they can be reached after this
		// method returns and updated as unzipping progresses.
		pbUnzipProgress = progressBar;
		updateGrid.Children.Add(pbUnzipProgress);
		top += h + 2.0;
		w = FormWidth;
		h = 30.0;
		Label label2 = new Label
		{
			Name = "lab_progress_persent",
			Content = "0%",
			Height = h,
			Width = w,
			Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF999999"),
			FontSize = 12.0,
			Margin = new Thickness(left, top, 0.0, 0.0),
			VerticalAlignment = VerticalAlignment.Top,
			HorizontalAlignment = HorizontalAlignment.Center,
			HorizontalContentAlignment = HorizontalAlignment.Center
		};
		labProgressPersent = label2;
		updateGrid.Children.Add(labProgressPersent);
		// The footer is anchored to the bottom of the grid with a 20-unit bottom margin instead of
		// the top cursor, so its position does not depend on how far top has advanced.
		Label label3 = new Label
		{
			Width = w,
			Height = h,
			Margin = new Thickness(0.0, 0.0, 0.0, 20.0),
			VerticalAlignment = VerticalAlignment.Bottom,
			HorizontalContentAlignment = HorizontalAlignment.Center,
			Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF999999"),
			FontSize = 10.0,
			Content = "示例科技版权所有 当前版本号：v" + AppVersion.ToString()
		};
		updateGrid.Children.Add(label3);
	}

	/// <summary>
	/// Returns a three-column row. A star column for the URL text takes the remaining width, and
	/// two auto columns are sized to the icons. Icons are 60% of the row height, so a height of 40
	/// gives 24-unit icons.
	/// </summary>
	private Grid CreateIpRow(string ip, double width, double height)
	{
		double iconRatio = 0.6;
		double iconSize = height * iconRatio;
		Grid grid = new Grid
		{
			Width = width,
			Height = height,
			Background = Brushes.White,
			Cursor = Cursors.Hand
		};
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		grid.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		string url = "http://" + ip + ":" + WebSitePort.ToString();
		// A read-only, borderless, transparent TextBox looks like plain text but still lets the
		// user select and copy the URL.
		TextBox textBox = new TextBox
		{
			FontSize = 17.0,
			Text = url,
			FontWeight = FontWeights.Bold,
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Left,
			Padding = new Thickness(0.0),
			BorderThickness = new Thickness(0.0),
			Background = Brushes.Transparent,
			IsReadOnly = true,
			Cursor = Cursors.Arrow
		};
		// If ColorManager.ColorBasic cannot be converted to a brush, the exception is swallowed
		// and the TextBox keeps its default foreground.
		try
		{
			textBox.Foreground = (Brush)new BrushConverter().ConvertFrom(ColorManager.ColorBasic);
		}
		catch
		{
		}
		textBox.SetValue(Grid.ColumnProperty, 0);
		grid.Children.Add(textBox);
		Thickness thickness = new Thickness(0.0, 0.0, 10.0, 0.0);
		string uriString = "pack://application:,,,/ObsaRix;component/Resource/icon_network.png";
		Image networkImage = new Image
		{
			Height = iconSize,
			Width = iconSize,
			Margin = thickness,
			Source = new BitmapImage(new Uri(uriString)),
			Cursor = Cursors.Hand,
			VerticalAlignment = VerticalAlignment.Center
		};
		// Both icon handlers set e.Handled so the click does not also bubble up to the row grid,
		// which has a hand cursor of its own.
		networkImage.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
		{
			Process.Start(new ProcessStartInfo("https://www.product-guide.example/tutorial.html#tag_connection2")
			{
				UseShellExecute = true
			});
			e.Handled = true;
		};
		networkImage.SetValue(Grid.ColumnProperty, 1);
		grid.Children.Add(networkImage);
		string uriString2 = "pack://application:,,,/ObsaRix;component/Resource/icon_scan.png";
		Image scanImage = new Image
		{
			Height = iconSize,
			Width = iconSize,
			Margin = thickness,
			Source = new BitmapImage(new Uri(uriString2)),
			Cursor = Cursors.Hand,
			VerticalAlignment = VerticalAlignment.Center
		};
		scanImage.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
		{
			// Opens a new, non-modal QrCodeWindow for the row's URL with /guide_page.html
			// appended. Each click opens another window.
			new QrCodeWindow(url + "/guide_page.html").Show();
			e.Handled = true;
		};
		scanImage.SetValue(Grid.ColumnProperty, 2);
		grid.Children.Add(scanImage);
		return grid;
	}

	/// <summary>
	/// Removes each handler before adding it back, so repeated calls do not stack duplicate
	/// subscriptions that would run an action several times per click. Removing a handler that was
	/// never attached has no effect, and the null checks skip controls that have not been created
	/// yet.
	/// </summary>
	private void BindDynamicControlEvents()
	{
		if (rechargePanel != null)
		{
			rechargePanel.MouseLeftButtonDown -= Recharge_Click;
		}
		if (exitPanel != null)
		{
			exitPanel.MouseLeftButtonDown -= LoginOut_Click;
		}
		if (Btn_StartWebSite != null)
		{
			Btn_StartWebSite.Click -= Btn_StartWebSite_Click;
		}
		if (Btn_StopWebSite != null)
		{
			Btn_StopWebSite.Click -= Btn_StopWebSite_Click;
		}
		if (Btn_FloderToDatabase != null)
		{
			Btn_FloderToDatabase.Click -= Btn_FloderToDatabase_Click;
		}
		if (Btn_FullAmountAddFile != null)
		{
			Btn_FullAmountAddFile.Click -= Btn_FullAmountAddFile_Click;
		}
		if (Btn_OpenAI != null)
		{
			Btn_OpenAI.Click -= Btn_OpenAI_Click;
		}
		if (btn_reset_count != null)
		{
			btn_reset_count.Click -= Btn_ResetCount_Click;
		}
		if (btn_open_website != null)
		{
			btn_open_website.Click -= BtnOpenWebsite_Click;
		}
		if (btn_manage_permission != null)
		{
			btn_manage_permission.Click -= Btn_ManagePermission_Click;
		}
		if (btn_manage_user != null)
		{
			btn_manage_user.Click -= Btn_ManageUser_Click;
		}
		// This second pass attaches the handlers and mirrors the removal list above, so a control
		// added to one list must be added to the other.
		if (rechargePanel != null)
		{
			rechargePanel.MouseLeftButtonDown += Recharge_Click;
		}
		if (exitPanel != null)
		{
			exitPanel.MouseLeftButtonDown += LoginOut_Click;
		}
		if (Btn_StartWebSite != null)
		{
			Btn_StartWebSite.Click += Btn_StartWebSite_Click;
		}
		if (Btn_StopWebSite != null)
		{
			Btn_StopWebSite.Click += Btn_StopWebSite_Click;
		}
		if (Btn_FloderToDatabase != null)
		{
			Btn_FloderToDatabase.Click += Btn_FloderToDatabase_Click;
		}
		if (Btn_FullAmountAddFile != null)
		{
			Btn_FullAmountAddFile.Click += Btn_FullAmountAddFile_Click;
		}
		if (Btn_OpenAI != null)
		{
			Btn_OpenAI.Click += Btn_OpenAI_Click;
		}
		if (btn_reset_count != null)
		{
			btn_reset_count.Click += Btn_ResetCount_Click;
		}
		if (btn_open_website != null)
		{
			btn_open_website.Click += BtnOpenWebsite_Click;
		}
		if (btn_manage_permission != null)
		{
			btn_manage_permission.Click += Btn_ManagePermission_Click;
		}
		if (btn_manage_user != null)
		{
			btn_manage_user.Click += Btn_ManageUser_Click;
		}
	}
}
