/*
 * Shows a list of slides taken either from a chosen folder or from a message sent by another
 * process, and queues the checked slides into a converter list that exports them in a chosen
 * format to an export folder. If the GetCurrentExeProcess helper finds a process, the constructor
 * exits this instance. Otherwise it builds a SlideList and a ConverterList over two panels and
 * binds button enablement to their counts. On load, language strings are read into GlobalVariable,
 * a native hook for WM_COPYDATA is added, and folders from the last session are restored from
 * Configuration.ini; on close they are saved back. Local and viewer modes differ in where the
 * slides come from and whether "zyp" is offered as a format.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;

using CommonClassLibrary;
using EvriZo.Common;
using MessageBox = System.Windows.MessageBox;

namespace EvriZo
{
	public partial class MainWindow : System.Windows.Window
    {
		/// <summary>
		/// Mirrors the Win32 COPYDATASTRUCT layout so WndProc can read a WM_COPYDATA payload with
		/// Marshal.PtrToStructure. lpData is marshaled as an LPStr, so the sender must pass a
		/// null-terminated ANSI string.
		/// </summary>
		public struct CopyDataStruct
		{
			public IntPtr dwData;
			public int cbData;
			[MarshalAs(UnmanagedType.LPStr)]
			public string lpData;
		}
		/// <summary>
		/// Style dictionary loaded once from the Themes/Style.xaml pack resource. Handlers look up
		/// the SwitchBtn, SwitchBtnActive, StartExport and StopExport styles in it, and it is
		/// passed to both lists when they build rows.
		/// </summary>
		public static System.Windows.ResourceDictionary rdDirectory = new System.Windows.ResourceDictionary() { Source = new Uri("pack://application:,,,/Themes/Style.xaml") };

		/// <summary>
		/// Holds the last message received from the command line or WM_COPYDATA. It stays null
		/// until one arrives, and lViewer_MouseUp replays it to rebuild the viewer list.
		/// </summary>
		private string strCurrentMessage;
		private SlideList slSlideList = null;
		private const int WM_COPYDATA = 0x4A;
		private ConverterList clConverterList = null;

		#region 事件接口
		public MainWindow()
		{
			// When the helper returns a process, this instance ends here with Environment.Exit,
			// before any UI is created.
			Process process = PublicMethods.GetCurrentExeProcess();
			if (process != null)
			{
				IntPtr hwnd = process.MainWindowHandle;		//窗口句柄
				Environment.Exit(0);
			}

			InitializeComponent();

			// Both lists render into panels named in the XAML, so InitializeComponent must run
			// first. Every binding below uses one of the two lists as its source.
			slSlideList = new SlideList(sSlideListContent);
			clConverterList = new ConverterList(sConverterListContent);


			// One converter instance is shared by all single-value bindings. Each binding maps a
			// count property of a list onto IsEnabled, so the buttons follow the lists without
			// handler code.
			ValueConverter.IntToBoolConverter converterBool = new ValueConverter.IntToBoolConverter();

            Binding bindingSlideListAll = new Binding();
            bindingSlideListAll.Source = slSlideList;
            bindingSlideListAll.Path = new PropertyPath("iTotalCount");
            bindingSlideListAll.Converter = converterBool;
            cbSlideListAll.SetBinding(CheckBox.IsEnabledProperty, bindingSlideListAll);

            Binding bindingAddExport = new Binding();
            bindingAddExport.Source = slSlideList;
            bindingAddExport.Path = new PropertyPath("iSelectedCount");

            Binding bindingAddExportText = new Binding();
            bindingAddExportText.Source = tbExportFolderValue;
            bindingAddExportText.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            bindingAddExportText.Path = new PropertyPath("Text");
           
            // The export button depends on two values, the selected-slide count and the export
            // folder text. IntAndStringToBoolConverter receives them in that order.
            MultiBinding bindingAddExportBtnEnable = new MultiBinding();
            bindingAddExportBtnEnable.Bindings.Add(bindingAddExport);
            bindingAddExportBtnEnable.Bindings.Add(bindingAddExportText);
            bindingAddExportBtnEnable.Converter = new ValueConverter.IntAndStringToBoolConverter();
            btnAddExport.SetBinding(Button.IsEnabledProperty, bindingAddExportBtnEnable);



            Binding bindingConverterListAll = new Binding();
            bindingConverterListAll.Source = clConverterList;
            bindingConverterListAll.Path = new PropertyPath("iTotalCount");
            bindingConverterListAll.Converter = converterBool;
            btnDeleteAll.SetBinding(Button.IsEnabledProperty, bindingConverterListAll);

            Binding bindingDeleteSelected = new Binding();
            bindingDeleteSelected.Source = clConverterList;
            bindingDeleteSelected.Path = new PropertyPath("iSelectedCount");
            bindingDeleteSelected.Converter = converterBool;
            btnDeleteSelected.SetBinding(Button.IsEnabledProperty, bindingDeleteSelected);

            Binding bindingDeleteCompleted = new Binding();
            bindingDeleteCompleted.Source = clConverterList;
            bindingDeleteCompleted.Path = new PropertyPath("iCompletedCount");
            bindingDeleteCompleted.Converter = converterBool;
            btnDeleteCompleted.SetBinding(Button.IsEnabledProperty, bindingDeleteCompleted);

            // The start/stop toggle follows the count of entries not yet completed.
            Binding bindingStartEnb = new Binding();
            bindingStartEnb.Source = clConverterList;
            bindingStartEnb.Path = new PropertyPath("iUnCompletedCount");
            bindingStartEnb.Converter = converterBool;
            btnToggleStart.SetBinding(Button.IsEnabledProperty, bindingStartEnb);
        }

		/// <summary>
		/// The hook needs the native window handle, which exists by Loaded. Languages are loaded
		/// before ChangeLanguage because it, and later handlers, index
		/// GlobalVariable.listCurrentLanguage.
		/// </summary>
		private void wWindow_Loaded(object sender, RoutedEventArgs e)
		{
			LoadLanguages();
			ChangeLanguage();

			IntPtr handle = (new WindowInteropHelper(this)).Handle;		//registering wndproc
			HwndSource hwndSource = HwndSource.FromHwnd(handle);
			hwndSource.AddHook(new HwndSourceHook(WndProc));

			string strAppPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

			// Saved folders are read from the Custom section of Configuration.ini in the
			// application folder. A saved folder that no longer exists is ignored.
			string strOldInputPath = IniSetting.GetKey(strAppPath + "/Configuration.ini", "Custom", "OldInputPath");
			string strOldExportPath = IniSetting.GetKey(strAppPath + "/Configuration.ini", "Custom", "OldExportPath");

			bool isLoadDirectory = false;
			if (Directory.Exists(strOldInputPath))
			{
				lCurrentFolderValue.Content = strOldInputPath;
				isLoadDirectory = true;
			}
			if (Directory.Exists(strOldExportPath))
			{
				tbExportFolderValue.Text = strOldExportPath;
			}

			// Arguments after the executable path are joined, each with a leading space: for
			// example, args "a" and "b" give " a b". When such a message exists it takes
			// precedence, and the restored input folder is only displayed, not loaded.
			string[] CmdArgs = Environment.GetCommandLineArgs();
			if (CmdArgs.Length > 1)
			{
				string strMessage = "";
				for (int i = 1; i < CmdArgs.Length; i++)
				{
					strMessage += " " + CmdArgs[i];
				}
				HandleReceivedMessages(strMessage);
			}
			else if(isLoadDirectory)
			{
				slSlideList.CreateSlideListFromFolder(strOldInputPath, rdDirectory);
			}
		}

		/// <summary>
		/// Only non-blank, trimmed paths are written. A field left blank therefore keeps its
		/// previously saved value in the ini file.
		/// </summary>
		private void wWindow_Closed(object sender, EventArgs e)
		{
			string strAppPath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;

			if (lCurrentFolderValue.Content != null && lCurrentFolderValue.Content.ToString().Trim() != "")
			{
				string strOldInputPath = lCurrentFolderValue.Content.ToString().Trim();
				IniSetting.SaveKey(strAppPath + "/Configuration.ini", "Custom", "OldInputPath", strOldInputPath);
			}

			if (tbExportFolderValue.Text.Trim() != "")
			{
				string strOldExportPath = tbExportFolderValue.Text.Trim();
				IniSetting.SaveKey(strAppPath + "/Configuration.ini", "Custom", "OldExportPath", strOldExportPath);
			}
		}

		/// <summary>
		/// Only WM_COPYDATA is acted on. Every message returns zero, and handled is left as
		/// received.
		/// </summary>
		private IntPtr WndProc(IntPtr ipHandle, int iSenderId, IntPtr ipWParam, IntPtr ipLParam, ref bool handled)
		{
			if (iSenderId == WM_COPYDATA)
			{
				// lParam points to the sender's COPYDATASTRUCT, and the marshaler copies lpData
				// into a managed string.
				CopyDataStruct cds = (CopyDataStruct)(Marshal.PtrToStructure(ipLParam, typeof(CopyDataStruct)));

				String strReceivedMessage = cds.lpData;

				// The window is activated before the list is rebuilt, so the result appears in
				// front.
				this.Activate();
				HandleReceivedMessages(strReceivedMessage);
			}

			return(IntPtr.Zero);
		}
		#endregion


		#region 按钮事件处理函数及相关函数
		/// <summary>
		/// Switches into viewer mode by restyling both mode labels, showing lSlideType and
		/// rebuilding the list from the message text. Any exception is discarded, leaving the UI as
		/// far as it got.
		/// </summary>
		private void HandleReceivedMessages(string strMessage)
		{
			try
			{
				lLocal.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtn"]);
				lViewer.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtnActive"]);
				lSlideType.Visibility = Visibility.Visible;
				slSlideList.CreateSlideListFromMessage(strMessage, rdDirectory);

                // The message is stored only after the list is built. A message that throws during
                // building is therefore not remembered for lViewer_MouseUp.
                strCurrentMessage = strMessage;

				// "zyp" is a target format offered only in viewer mode. The local tab removes it
				// by index 3, so it must stay after the three other formats.
				if (cbNewType.Items.Count == 3)
				{
					cbNewType.Items.Add("zyp");
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Cancel, or picking the same folder, leaves the list as it is. Otherwise the label takes
		/// the trimmed path, lSlideType is hidden and the list is rebuilt from the folder.
		/// </summary>
		private void btnChooseFolder_Click(object sender, RoutedEventArgs e)
		{
			string strOldFolder = "";
			if (lCurrentFolderValue.Content != null)
			{
				strOldFolder = lCurrentFolderValue.Content.ToString();
			}

			System.Windows.Forms.FolderBrowserDialog chooseFolder = new System.Windows.Forms.FolderBrowserDialog();
			chooseFolder.Description = GlobalVariable.listCurrentLanguage[14];
			chooseFolder.SelectedPath = strOldFolder;
			System.Windows.Forms.DialogResult drChoose = chooseFolder.ShowDialog();

			if (drChoose == System.Windows.Forms.DialogResult.Cancel)
			{
				return;
			}

			string strNewFolder = chooseFolder.SelectedPath.Trim();
			if (strNewFolder == strOldFolder)
			{
				return;
			}

			lCurrentFolderValue.Content = strNewFolder;
			lSlideType.Visibility = Visibility.Collapsed;
			slSlideList.CreateSlideListFromFolder(strNewFolder, rdDirectory);
		}

		/// <summary>
		/// Rebuilds from the folder in the label whatever the current mode, and unchecks the
		/// select-all box. A null label does nothing, but a blank one is still passed to
		/// CreateSlideListFromFolder.
		/// </summary>
		private void bRefresh_Click(object sender, RoutedEventArgs e)
		{
			if (lCurrentFolderValue.Content == null)
			{
				return;
			}

			string strCurrentFolder = lCurrentFolderValue.Content.ToString().Trim();
			lSlideType.Visibility = Visibility.Collapsed;
			slSlideList.CreateSlideListFromFolder(strCurrentFolder, rdDirectory);

			cbSlideListAll.IsChecked = false;
		}

		/// <summary>
		/// Switches to local mode. The list is cleared first so no viewer entries remain, then
		/// refilled only if a folder is set.
		/// </summary>
		private void lLocal_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			lLocal.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtnActive"]);
			lViewer.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtn"]);

			slSlideList.ClearSlideList();

			if (lCurrentFolderValue.Content != null && lCurrentFolderValue.Content.ToString().Trim() != "")
			{
				string strCurrentFolder = lCurrentFolderValue.Content.ToString().Trim();
				lSlideType.Visibility = Visibility.Collapsed;
				slSlideList.CreateSlideListFromFolder(strCurrentFolder, rdDirectory);
			}

			// Drops the viewer-only "zyp" entry. This assumes it is the only item after the three formats.
			if (cbNewType.Items.Count == 4)
			{
				cbNewType.Items.RemoveAt(3);
			}
		}

		/// <summary>
		/// Only restyles the labels and offers "zyp". The list itself is rebuilt by lViewer_MouseUp
		/// when the button is released.
		/// </summary>
		private void lViewer_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			lLocal.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtn"]);
			lViewer.SetValue(FrameworkElement.StyleProperty, rdDirectory["SwitchBtnActive"]);

			// Adds "zyp" back only once, when just the base items are present.
			if (cbNewType.Items.Count == 3)
			{
				cbNewType.Items.Add("zyp");
			}
		}

		private void lViewer_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (strCurrentMessage != null)
			{
				HandleReceivedMessages(strCurrentMessage);
			}
		}

		private void sList_SizeChanged(object sender, SizeChangedEventArgs e)
		{
		}

		/// <summary>
		/// Follows the same flow as btnChooseFolder_Click, but only the export text box changes.
		/// Its TextChanged handler and the export button's binding react to the new text.
		/// </summary>
		private void btnChooseSaveFolder_Click(object sender, RoutedEventArgs e)
		{
			string strOldFolder = "";
			if (tbExportFolderValue.Text != null)
			{
				strOldFolder = tbExportFolderValue.Text;
			}

			System.Windows.Forms.FolderBrowserDialog chooseFolder = new System.Windows.Forms.FolderBrowserDialog();
			chooseFolder.Description = GlobalVariable.listCurrentLanguage[14];
			chooseFolder.SelectedPath = strOldFolder;
			System.Windows.Forms.DialogResult drChoose = chooseFolder.ShowDialog();

			if (drChoose == System.Windows.Forms.DialogResult.Cancel)
			{
				return;
			}

			string strNewFolder = chooseFolder.SelectedPath.Trim();
			if (strNewFolder == strOldFolder)
			{
				return;
			}

			tbExportFolderValue.Text = strNewFolder;
		}

		/// <summary>
		/// Every checked slide must have a non-blank name. A single blank name shows language entry
		/// 157 and queues nothing.
		/// </summary>
		private void btnAddExport_Click(object sender, RoutedEventArgs e)
		{
			string strOutputFolder = tbExportFolderValue.Text.Trim();

			foreach (SlideConverter scSlide in slSlideList.listCheckedSlide)
			{
				if (scSlide.strSlideName.Trim() == "")
				{
					MessageBox.Show(GlobalVariable.listCurrentLanguage[157]);
					return;
				}
			}

			// cbNewType.Text is the target format, so "zyp" can be queued only while it is in the
			// combo box, that is, in viewer mode.
			clConverterList.CreateConverterList(slSlideList.listCheckedSlide, strOutputFolder, rdDirectory, cbNewType.Text);
			cbConverterListAll.IsEnabled = true;
			slSlideList.listCheckedSlide.Clear();
			cbSlideListAll.IsChecked = false;
			// Setting IsChecked to false raises Unchecked only if the box was checked. The handler
			// is therefore called directly, so every row's check and highlight are cleared in
			// either case.
			cbSlideListAll_Unchecked(cbSlideListAll, new RoutedEventArgs());

			// Gives the toggle the caption and style that btnToggleStart_Click sets after
			// starting, so its next click takes the stop branch.
			btnToggleStart.Content = GlobalVariable.listCurrentLanguage[148];
			btnToggleStart.SetValue(FrameworkElement.StyleProperty, rdDirectory["StopExport"]);
		}

		/// <summary>
		/// Does nothing when the select-all box carries DataContext "2". Each row's cbRadio box is
		/// checked while its DataContext is 2, the same marker this handler skips on, and is then
		/// reset to 1. Rows without a cbRadio element are skipped.
		/// </summary>
		private void cbSlideListAll_Checked(object sender, RoutedEventArgs e)
		{
			if (cbSlideListAll.DataContext.ToString() == "2")
			{
				return;
			}

			for (int i = 0; i < sSlideListContent.Children.Count; ++i)
			{
				Grid title = (Grid)sSlideListContent.Children[i];
				CheckBox checkBox = title.FindName("cbRadio") as CheckBox;
				if (checkBox != null)
				{
					checkBox.DataContext = 2;
					checkBox.IsChecked = true;
					checkBox.DataContext = 1;
				}
			}
		}

		/// <summary>
		/// Works like cbSlideListAll_Checked, but unchecks each row and also resets its background.
		/// </summary>
		private void cbSlideListAll_Unchecked(object sender, RoutedEventArgs e)
		{
			if (cbSlideListAll.DataContext.ToString() == "2")
			{
				return;
			}

			for (int i = 0; i < sSlideListContent.Children.Count; ++i)
			{
				Grid title = (Grid)sSlideListContent.Children[i];
				CheckBox checkBox = title.FindName("cbRadio") as CheckBox;
				if (checkBox != null)
				{
					checkBox.DataContext = 2;
					checkBox.IsChecked = false;
					checkBox.DataContext = 1;
				}
				// A default Color has every channel, alpha included, at zero, so the brush is
				// fully transparent and removes any row highlight.
				Color color = new Color();
				title.Background = new SolidColorBrush(color);
			}
		}

		/// <summary>
		/// The scroll area is the border's height minus 30 for the header. If the border is shorter
		/// than that, WPF rejects the negative Height, the exception is swallowed and the old
		/// height stays.
		/// </summary>
		private void bSlideListBorder_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			try
			{
				sSlideListContentScroll.Height = bSlideListBorder.ActualHeight - 30;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Applies the same sizing rule to the converter list, with 35 allowed for its header.
		/// </summary>
		private void sConverterList_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			try
			{
				sConverterListScroll.Height = sConverterList.ActualHeight - 35;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Uses the same DataContext marker protocol as the slide-list handlers, applied to the
		/// converter rows.
		/// </summary>
		private void cbConverterListAll_Checked(object sender, RoutedEventArgs e)
		{
			if (cbConverterListAll.DataContext.ToString() == "2")
			{
				return;
			}

			for (int i = 0; i < sConverterListContent.Children.Count; ++i)
			{
				Grid title = (Grid)sConverterListContent.Children[i];
				CheckBox checkBox = title.FindName("cbRadio") as CheckBox;
				if (checkBox != null)
				{
					checkBox.DataContext = 2;
					checkBox.IsChecked = true;
					checkBox.DataContext = 1;
				}
			}
		}

		private void cbConverterListAll_Unchecked(object sender, RoutedEventArgs e)
		{
			if (cbConverterListAll.DataContext.ToString() == "2")
			{
				return;
			}

			for (int i = 0; i < sConverterListContent.Children.Count; ++i)
			{
				Grid title = (Grid)sConverterListContent.Children[i];
				CheckBox checkBox = title.FindName("cbRadio") as CheckBox;
				if (checkBox != null)
				{
					checkBox.DataContext = 2;
					checkBox.IsChecked = false;
					checkBox.DataContext = 1;
				}
				Color color = new Color();
				title.Background = new SolidColorBrush(color);
			}
		}

        /// <summary>
        /// The tooltip repeats the full path, so a long path cut off in the box can still be read.
        /// </summary>
        private void tbExportFolderValue_TextChanged(object sender, TextChangedEventArgs e)
        {
			if (tbExportFolderValue.Text != null)
			{
				tbExportFolderValue.ToolTip = tbExportFolderValue.Text;
			}
			else
			{
				tbExportFolderValue.ToolTip = null;
			}
		}

		/// <summary>
		/// Each delete button only delegates to the converter list. Its enabled state comes from
		/// the count bindings set in the constructor.
		/// </summary>
		private void btnDeleteSelected_Click(object sender, RoutedEventArgs e)
		{
			clConverterList.DeleteSelected();
		}

		private void btnDeleteCompleted_Click(object sender, RoutedEventArgs e)
		{
			clConverterList.DeleteCompleted();
		}

		private void btnDeleteAll_Click(object sender, RoutedEventArgs e)
		{
			clConverterList.DeleteAll();
		}

		/// <summary>
		/// The caption doubles as the run state. If it equals language entry 147, conversion starts
		/// and the caption and style switch to entry 148 and StopExport. Any other caption stops
		/// conversion and restores entry 147 and StartExport.
		/// </summary>
		private void btnToggleStart_Click(object sender, RoutedEventArgs e)
		{
			if (btnToggleStart.Content.ToString() == GlobalVariable.listCurrentLanguage[147])
			{
				btnToggleStart.Content = GlobalVariable.listCurrentLanguage[148];
				clConverterList.StartConverter();
				btnToggleStart.SetValue(FrameworkElement.StyleProperty, rdDirectory["StopExport"]);
			}
			else
			{
				btnToggleStart.Content = GlobalVariable.listCurrentLanguage[147];
				clConverterList.StopConverter();
				btnToggleStart.SetValue(FrameworkElement.StyleProperty, rdDirectory["StartExport"]);
			}
		}
		#endregion


		#region 函数
		/// <summary>
		/// Reads every file in the Language folder under the startup path as GBK text and stores
		/// its lines under the file name. listCurrentLanguage[n] is then line n+1 of the chosen
		/// file; for example, entry 0 used in the title is the first line.
		/// </summary>
		private void LoadLanguages()
		{
			string strDefaultLanguageFile = "";

			GlobalVariable.dictionaryLanguage.Clear();

			string strAppPath = System.Windows.Forms.Application.StartupPath;
			DirectoryInfo directory = new DirectoryInfo(strAppPath + "\\Language");
			foreach (FileInfo fileInAll in directory.GetFiles())
			{
				strDefaultLanguageFile = fileInAll.Name;

				using (StreamReader sr = new StreamReader(fileInAll.FullName, Encoding.GetEncoding("GBK")))
				{
					String line;
					List<string> listLanguage = new List<string>();
					while ((line = sr.ReadLine()) != null)
					{
						listLanguage.Add(line);
					}
					GlobalVariable.dictionaryLanguage.Add(fileInAll.Name, listLanguage);
				}
			}

			// An empty Language key falls back to the last file returned by GetFiles, whose order
			// is not guaranteed.
			string strDefaultLanguage = IniSetting.GetKey(strAppPath + "/Configuration.ini", "Custom", "Language");
			if (strDefaultLanguage == "")
			{
				strDefaultLanguage = strDefaultLanguageFile;
			}
			GlobalVariable.listCurrentLanguage = GlobalVariable.dictionaryLanguage[strDefaultLanguage];
		}

		/// <summary>
		/// Captions and tooltips are assigned by fixed line index, so every language file must keep
		/// the same line order. Entry 56 serves both select-all boxes, and the toggle is set to
		/// entry 147, the idle caption that btnToggleStart_Click compares against.
		/// </summary>
		private void ChangeLanguage()
		{
			this.Title = GlobalVariable.listCurrentLanguage[0] + "--" + GlobalVariable.listCurrentLanguage[129];
			lLocal.Content = GlobalVariable.listCurrentLanguage[130];
			lViewer.Content = GlobalVariable.listCurrentLanguage[131];
			btnChooseFolder.ToolTip = GlobalVariable.listCurrentLanguage[14];
			bRefresh.ToolTip = GlobalVariable.listCurrentLanguage[15];

			lCurrentFolderText.Content = GlobalVariable.listCurrentLanguage[18];

			cbSlideListAll.Content = GlobalVariable.listCurrentLanguage[56];
			labelSlideName.Content = GlobalVariable.listCurrentLanguage[132];
      labelExportZoom.Content = GlobalVariable.listCurrentLanguage[133];
			labelPictureDpi.Content = GlobalVariable.listCurrentLanguage[163];
			labelMarkBorder.Content = GlobalVariable.listCurrentLanguage[159];
			lSlideType.Content = GlobalVariable.listCurrentLanguage[134];

			labelExportFormat.Content = GlobalVariable.listCurrentLanguage[135];
			labelFrom.Content = GlobalVariable.listCurrentLanguage[136] + ":";
			labelTo.Content = GlobalVariable.listCurrentLanguage[137] + ":";
			labelExportPosition.Content = GlobalVariable.listCurrentLanguage[138];
			btnChooseSaveFolder.ToolTip = GlobalVariable.listCurrentLanguage[139];
			btnAddExport.Content = GlobalVariable.listCurrentLanguage[140];

			cbConverterListAll.Content = GlobalVariable.listCurrentLanguage[56];
			labelInputSlide.Content = GlobalVariable.listCurrentLanguage[141];
			labelOutputSlide.Content = GlobalVariable.listCurrentLanguage[142];
			labelState.Content = GlobalVariable.listCurrentLanguage[143];
			btnDeleteSelected.Content = GlobalVariable.listCurrentLanguage[144];
			btnDeleteCompleted.Content = GlobalVariable.listCurrentLanguage[145];
			btnDeleteAll.Content = GlobalVariable.listCurrentLanguage[146];
			btnToggleStart.Content = GlobalVariable.listCurrentLanguage[147];
		}
		#endregion
	}
}
