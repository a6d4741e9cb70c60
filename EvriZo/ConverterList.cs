/*
 * Keeps a queue of slide conversion jobs, each shown as a row Grid in a StackPanel with a
 * SlideConverter as its DataContext. ConverterList builds the rows, runs at most one job at a time
 * and exposes four counters that it raises through PropertyChanged for binding. Job status is read
 * by comparing each converter's strState with entries of GlobalVariable.listCurrentLanguage: 151
 * converting, 152 stopped, 153 completed and 154 waiting, as the code's own comments and uses
 * show. The queue moves forward when a row's progress bar reaches its maximum, after a deletion,
 * or when StartConverter is called. Scans cast every panel child to Grid and look up its "cbRadio"
 * checkbox, so the panel must hold only rows built by CreateListItem.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;

using SliceInterface;
using EvriZo.Common;
using CommonClassLibrary;


namespace EvriZo
{
    /// <summary>
    /// Base class that lets subclasses notify bindings when a property value changes.
    /// </summary>
    class PropertyChangedBaseClass : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged with the given property name, and does nothing when no handler is
        /// attached.
        /// </summary>
        protected void RaisePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }



    /// <summary>
    /// Apart from the four counters, all queue state lives in the rows themselves: each Grid's
    /// DataContext and its named child controls.
    /// </summary>
    class ConverterList : PropertyChangedBaseClass
    {
        #region ==========Field Members==========
        /// <summary>
        /// These backing fields change only through the properties below, and UpdateCount is the
        /// only method that sets them.
        /// </summary>
        private int _iTotalCount = 0;
        private int _iSelectedCount = 0;
        private int _iCompletedCount = 0;
        private int _iUnCompletedCount = 0;
        /// <summary>
        /// Panel whose children are the row Grids; a child's index is its place in the queue.
        /// </summary>
        private StackPanel sConverterListBox;
        #endregion

        #region ==========Constructors==========
        public ConverterList(StackPanel sConverterListBox)
        {
            this.sConverterListBox = sConverterListBox;
        }
        #endregion

        #region ==========Property==========
        /// <summary>
        /// Each setter raises PropertyChanged even when the new value equals the old one.
        /// </summary>
        public int iTotalCount
        {
            get
            {
                return _iTotalCount;
            }
            set
            {
                _iTotalCount = value;
                RaisePropertyChanged("iTotalCount");
            }
        }
        public int iSelectedCount
        {
            get
            {
                return _iSelectedCount;
            }
            set
            {
                _iSelectedCount = value;
                RaisePropertyChanged("iSelectedCount");
            }
        }
        public int iCompletedCount
        {
            get
            {
                return _iCompletedCount;
            }
            set
            {
                _iCompletedCount = value;
                RaisePropertyChanged("iCompletedCount");
            }
        }
        public int iUnCompletedCount
        {
            get
            {
                return _iUnCompletedCount;
            }
            set
            {
                _iUnCompletedCount = value;
                RaisePropertyChanged("iUnCompletedCount");
            }
        } 
        #endregion

        #region ==========Methods==========
        /// <summary>
        /// Rebuilds all four counters from the rows. For example, 5 rows with 2 completed and 1
        /// checked give total 5, selected 1, completed 2 and uncompleted 3; the uncompleted figure
        /// includes waiting, stopped and running jobs.
        /// </summary>
        private void UpdateCount() //更新状态栏
        {
            iTotalCount = sConverterListBox.Children.Count;
            // Reset before the loop because the loop increments through the property setters,
            // which raise PropertyChanged on every step.
            iSelectedCount = 0;
            iCompletedCount = 0;

            foreach (Grid gItem in sConverterListBox.Children)
            {
                CheckBox cbCheckBox = gItem.FindName("cbRadio") as CheckBox;
                if(cbCheckBox.IsChecked==true)
                {
                    iSelectedCount++;

                }
                SlideConverter scItem = gItem.DataContext as SlideConverter;
                if (scItem.strState == GlobalVariable.listCurrentLanguage[153])
                {
                    iCompletedCount++;
                }
            }

            iUnCompletedCount = iTotalCount - iCompletedCount;
        }

        /// <summary>
        /// Adds one row per slide and sets the export folder and format on the object returned by
        /// Clone, not on the list item. If nothing is converting, it begins the first newly added
        /// row.
        /// </summary>
        public void CreateConverterList(List<SlideConverter> listCheckedSlide, string strExportFolderPath, ResourceDictionary rdDirectory, string strExportFormat)     //创建队列
        {
            // Index of the first new row. It expects at least one slide, because with none added
            // this index equals the child count and the lookup below throws.
            int iOldCount = sConverterListBox.Children.Count;                    //列表中旧文件数量

            foreach (SlideConverter Item in listCheckedSlide)
            {
                SlideConverter scCopyItem = Item.Clone();

                scCopyItem.strExportFolderPath = strExportFolderPath;
                scCopyItem.strExportFormat = strExportFormat;

                sConverterListBox.Children.Add(CreateListItem(scCopyItem, rdDirectory));    //向图像解析列表中添加几项
            }

            // Resyncs the select-all box, since new rows start unchecked.
            UpdateSelectAllState();

            if (!CheckBoolConverting())                                             //没开始解析的时候
            {
                //获取新加入文件的第一个的SlideConverter类，并解析
                SlideConverter sItem = (sConverterListBox.Children[iOldCount] as Grid).DataContext as SlideConverter;
                BeginConverter(sItem, strExportFormat);
            }

            // Counts are refreshed last, so they include the new rows.
            UpdateCount();
        }


        /// <summary>
        /// Finds the row whose DataContext is this same converter object, then chooses the start
        /// method by format. "tiled svs" and "dicom" have their own methods, and any other format
        /// uses Start. g1 stays null if no row matches.
        /// </summary>
        public void BeginConverter(SlideConverter scItem,string strExportFormat)
        {
            Grid g1 = null;
            foreach (Grid g in sConverterListBox.Children)
                if (scItem == g.DataContext as SlideConverter)
                {
                    g1 = g;
                    break;
                }
            switch (strExportFormat)
            {
                case "tiled svs":
                    scItem.StartSVS(g1);  //判断格式，开始解析
                    break;
                case "dicom":
                    scItem.DicomStart(g1);  //判断格式，开始解析
                    break;
                default:
                    scItem.Start(g1);  //判断格式，开始解析
                    break;
            }
            
        }


        /// <summary>
        /// 生成Grid
        /// </summary>
        /// <param name="csiItem">图像信息对象</param>
        /// <param name="rdDirectory">资源目录</param>
        /// <returns></returns>
        public Grid CreateListItem(SlideConverter csiItem, ResourceDictionary rdDirectory)
        {
            // Builds one queue row. The DataContext set here is what every handler and every queue
            // scan later reads back.
            Grid gItem = new Grid();
            gItem.Height = 30;
            gItem.DataContext = csiItem;

            #region 鼠标事件
            // Hover highlight. MouseLeave clears it only when the row is unchecked, so checked
            // rows stay highlighted.
            gItem.MouseMove += (sender, e) =>
            {
                Grid gTemp = sender as Grid;
                gTemp.Background = new SolidColorBrush(Color.FromRgb(245, 245, 245));
            };
            gItem.MouseLeave += (sender, e) =>
            {
                Grid gTemp = sender as Grid;

                CheckBox cbCheckBox = gTemp.FindName("cbRadio") as CheckBox;
                if (cbCheckBox.IsChecked == true)
                {
                }
                else
                    gTemp.Background = new SolidColorBrush();
            };
            // A click anywhere on the row toggles its checkbox, which then fires the Checked or
            // Unchecked handler below.
            gItem.MouseLeftButtonDown += (sender, e) =>
            {
                Grid gTemp = sender as Grid;

                CheckBox cbCheckBox = gTemp.FindName("cbRadio") as CheckBox;
                if (cbCheckBox != null && cbCheckBox.IsChecked == false)
                {
                    cbCheckBox.IsChecked = true;
                }
                else
                {
                    cbCheckBox.IsChecked = false;
                }
            };
            #endregion

            #region 列定义
            // Four columns: checkbox, source path, export folder, and state with progress.
            ColumnDefinition cdrFirstColumn = new ColumnDefinition();
            ColumnDefinition cdrColumn0 = new ColumnDefinition();
            ColumnDefinition cdrColumn1 = new ColumnDefinition();
            ColumnDefinition cdrColumn2 = new ColumnDefinition();

            cdrFirstColumn.SetValue(FrameworkElement.StyleProperty, rdDirectory["ListFirstColumnDefinition"]);
            cdrColumn0.SetValue(FrameworkElement.StyleProperty, rdDirectory["ListColumnDefinition"]);
            cdrColumn1.SetValue(FrameworkElement.StyleProperty, rdDirectory["ListColumnDefinition"]);
            cdrColumn2.SetValue(FrameworkElement.StyleProperty, rdDirectory["ListColumnDefinition"]);

            gItem.ColumnDefinitions.Add(cdrFirstColumn);
            gItem.ColumnDefinitions.Add(cdrColumn0);
            gItem.ColumnDefinitions.Add(cdrColumn1);
            gItem.ColumnDefinitions.Add(cdrColumn2);
            #endregion

            #region 选择列
            CheckBox cbRadio = new CheckBox();
            cbRadio.SetValue(FrameworkElement.StyleProperty, rdDirectory["ListCheckBox"]);
            // The checkbox DataContext serves as a flag. The handlers below skip the select-all
            // update when its string form is "2", and 1 is the normal value.
            cbRadio.DataContext = 1;
            Grid.SetColumn(cbRadio, 0);

            // Checking a row highlights it, recounts and resyncs the select-all box, unless the
            // flag is "2".
            cbRadio.Checked += (sender, e) =>
            {
                CheckBox cbTemp = sender as CheckBox;
                Grid gTemp = cbTemp.Parent as Grid;
                SlideConverter scItem = gTemp.DataContext as SlideConverter;

                gTemp.Background = new SolidColorBrush(Color.FromRgb(245, 245, 245));

                UpdateCount();

                if (cbRadio.DataContext.ToString() == "2")
                { }
                else
                    UpdateSelectAllState();            //判断全选的勾选框状态
            };
            // Unchecking recounts but leaves the background as it is; the MouseLeave handler
            // clears it.
            cbRadio.Unchecked += (sender, e) =>
            {
                CheckBox cbTemp = sender as CheckBox;
                Grid gTemp = cbTemp.Parent as Grid;
                SlideConverter scItem = gTemp.DataContext as SlideConverter;

                UpdateCount();

                if (cbRadio.DataContext.ToString() == "2")
                { }
                else
                    UpdateSelectAllState();            //判断全选的勾选框状态
            };
            #endregion

            #region 文件地址列
            Label lFilePath = new Label();
            lFilePath.SetValue(FrameworkElement.StyleProperty, rdDirectory["ListItem"]);
            Grid.SetColumn(lFilePath, 1);

            // The source path is copied once rather than bound, so a later change to strSlidePath
            // does not show here.
            lFilePath.Content = csiItem.strSlidePath;
            lFilePath.ToolTip = csiItem.strSlidePath;
            #endregion

            #region 文件夹选择
            Label lFolderPath = new Label();
            lFolderPath.SetValue(FrameworkElement.StyleProperty, rdDirectory["ListItem"]);
            Grid.SetColumn(lFolderPath, 2);

            // The export folder is bound to the converter, and the same binding feeds both the
            // label content and its tooltip.
            Binding bindingFolder = new Binding();
            bindingFolder.Source = csiItem;
            bindingFolder.Path = new PropertyPath("strExportFolderPath");

            lFolderPath.SetBinding(Label.ContentProperty, bindingFolder);
            lFolderPath.SetBinding(Label.ToolTipProperty, bindingFolder);
            #endregion

            #region 状态、进度列
            Label lState = new Label();
            lState.SetValue(FrameworkElement.StyleProperty, rdDirectory["ListItem"]);
            Grid.SetColumn(lState, 3);
            // The state text is set once here. The label is registered as "lState" so it can be
            // found by name on the row.
            lState.Content = csiItem.strState;

            ProgressBar pb = new ProgressBar();
            pb.SetValue(FrameworkElement.StyleProperty, rdDirectory["ConverterProgressBar"]);
            // The progress bar shares column 3 with the state label and is added after it, so it
            // is drawn on top of it.
            Grid.SetColumn(pb, 3);

            // A bar at its Maximum counts as a finished job. The counts refresh and the first
            // waiting row, if any, is begun, which is how the queue moves forward without user
            // action.
            pb.ValueChanged += (o, e) =>
            {
                ProgressBar pbTemp = o as ProgressBar;
                if (pbTemp.Value == pbTemp.Maximum)
                {
                    UpdateCount();

                    SlideConverter sItem = GetWaitingSlide();
                    if (sItem != null)
                    {
                        BeginConverter(sItem, sItem.strExportFormat);
                    }
                }
            };
            #endregion

            #region 注册名字
            // Each row gets its own NameScope, so every row can register the same names and
            // FindName on a row returns that row's own controls.
            NameScope.SetNameScope(gItem, new NameScope());

            gItem.RegisterName("cbRadio", cbRadio);
            gItem.RegisterName("lState", lState);
            gItem.RegisterName("pbProgress", pb);
            #endregion

            #region 加子元素

            gItem.Children.Add(cbRadio);
            gItem.Children.Add(lFilePath);
            gItem.Children.Add(lFolderPath);
            gItem.Children.Add(lState);
            gItem.Children.Add(pb);
            #endregion

            return gItem;
        }

        /// <summary>
        /// 更新全选框状态
        /// </summary>
        public void UpdateSelectAllState()
        {
            // Starts as true, so an empty panel counts as all checked.
            bool bAllState = true;

            foreach (Grid gItem in sConverterListBox.Children)
            {
                CheckBox cbItem = gItem.FindName("cbRadio") as CheckBox;

                if (cbItem.IsChecked == false)
                {
                    bAllState = false;
                    break;
                }
            }

            // Reaches the select-all box through a fixed layout: the panel sits in a ScrollViewer,
            // which sits in a StackPanel whose first child Grid holds "cbConverterListAll".
            // Changing that layout breaks this lookup.
            ScrollViewer gTemp = sConverterListBox.Parent as ScrollViewer;
            StackPanel sTemp = gTemp.Parent as StackPanel;
            Grid g = sTemp.Children[0] as Grid;

            CheckBox cb = g.FindName("cbConverterListAll") as CheckBox;
            if (bAllState)  //勾选全选框
            {
                // The box's DataContext is 2 only while IsChecked changes, then goes back to 1.
                // This is the same flag the row checkboxes use to tell their handlers to skip
                // work.
                cb.DataContext = 2;
                cb.IsChecked = true;
                cb.DataContext = 1;
            }
            else            //取消全选框勾选
            {
                cb.DataContext = 2;
                cb.IsChecked = false;
                cb.DataContext = 1;
            }
            // An empty list disables the select-all box, and nothing in this method enables it
            // again.
            if (sConverterListBox.Children.Count == 0)
            {
                cb.IsEnabled = false;
            }
        }

        /// <summary>
        /// True if any row is converting. This keeps new jobs from starting while one runs.
        /// </summary>
        private bool CheckBoolConverting()
        {
            foreach (Grid gItem in sConverterListBox.Children)
            {
                SlideConverter scItem = gItem.DataContext as SlideConverter;
                if (scItem.strState == GlobalVariable.listCurrentLanguage[151])
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first waiting converter in panel order, or null if none is waiting.
        /// </summary>
        private SlideConverter GetWaitingSlide()
        {
            foreach (Grid gItem in sConverterListBox.Children)
            {
                SlideConverter scItem = gItem.DataContext as SlideConverter;
                if (scItem.strState == GlobalVariable.listCurrentLanguage[154])
                {
                    return scItem;
                }
            }

            return null;
        }

        /// <summary>
        /// 删除选中
        /// </summary>
        public void DeleteSelected()
        {
            // Removing a row shifts the later indexes, so after the first removal the method calls
            // itself to rescan from the start, then returns. With n checked rows there are n+1
            // nested calls, and only the last one reaches the refresh and start-next steps.
            int iOldCount = sConverterListBox.Children.Count;
            for (int i = 0; i < sConverterListBox.Children.Count; i++)
            {
                Grid gTemp = sConverterListBox.Children[i] as Grid;
                SlideConverter scItem = gTemp.DataContext as SlideConverter;
                CheckBox cbCheckBox = gTemp.FindName("cbRadio") as CheckBox;

                if (cbCheckBox.IsChecked == true)
                {
                    sConverterListBox.Children.Remove(gTemp);
                    // A converting row is stopped only after it has been removed from the panel.
                    if (scItem.strState == GlobalVariable.listCurrentLanguage[151])
                    {
                        scItem.Stop();
                    }
                }

                if (sConverterListBox.Children.Count != iOldCount)
                {
                    DeleteSelected();

                    return;
                }
            }

            UpdateSelectAllState();
            UpdateCount();

            //开始解析队列中的下一张
            if (!CheckBoolConverting())
            {
                SlideConverter sItem = GetWaitingSlide();
                if (sItem != null)
                {
                    BeginConverter(sItem, sItem.strExportFormat);
                }
            }
        }

        /// <summary>
        /// 清除已完成
        /// </summary>
        public void DeleteCompleted()
        {
            // Uses the same restart-after-removal pattern as DeleteSelected, keyed on state 153,
            // and does not start any job.
            int iOldCount = sConverterListBox.Children.Count;
            for (int i = 0; i < sConverterListBox.Children.Count; i++)
            {
                Grid gTemp = sConverterListBox.Children[i] as Grid;
                SlideConverter scItem = gTemp.DataContext as SlideConverter;

                if (scItem.strState == GlobalVariable.listCurrentLanguage[153])
                {
                    sConverterListBox.Children.Remove(gTemp);
                }

                if (sConverterListBox.Children.Count != iOldCount)
                {
                    DeleteCompleted();

                    return;
                }
            }

            UpdateSelectAllState();
            UpdateCount();
        }

        /// <summary>
        /// 清空
        /// </summary>
        public void DeleteAll()
        {
            // Stops only the first converting row found, since at most one runs at a time, before
            // every row is cleared.
            for (int i = 0; i < sConverterListBox.Children.Count; i++)
            {
                Grid gTemp = sConverterListBox.Children[i] as Grid;
                SlideConverter scItem = gTemp.DataContext as SlideConverter;
                if (scItem.strState == GlobalVariable.listCurrentLanguage[151])
                {
                    scItem.Stop();

                    break;
                }
            }

            sConverterListBox.Children.Clear();

            // With the panel empty, the select-all box ends up checked and disabled, and all
            // counters read zero.
            UpdateSelectAllState();
            UpdateCount();
        }


        /// <summary>
        /// 开始解析
        /// </summary>
        public void StartConverter()
        {
            // A job stopped earlier (state 152) is resumed before any waiting job (state 154) is
            // begun. Only one job is started per call, and the first match wins; none while a job
            // is converting, so one runs at a time.
            if (CheckBoolConverting())
            {
                return;
            }
            for (int i = 0; i < sConverterListBox.Children.Count; i++)//已开始解析的
            {
                Grid gTemp = sConverterListBox.Children[i] as Grid;
                SlideConverter scItem = gTemp.DataContext as SlideConverter;


                // Uses the same format dispatch as BeginConverter but passes the row directly
                // instead of searching for it.
                if (scItem.strState == GlobalVariable.listCurrentLanguage[152]) //已停止
                {
                    //创建解析任务，执行
                    if (scItem.strExportFormat == "tiled svs")
                    {
                        scItem.StartSVS(gTemp);
                    }
                    else if (scItem.strExportFormat == "dicom")
                    {
                        scItem.DicomStart(gTemp);
                    }
                    else
                    {
                        scItem.Start(gTemp);
                    }
                    return;
                }
            }
            // This pass is reached only when no row is in the stopped state.
            for (int i = 0; i < sConverterListBox.Children.Count; i++)//待开始解析的
            {
                Grid gTemp = sConverterListBox.Children[i] as Grid;
                SlideConverter scItem = gTemp.DataContext as SlideConverter;

                if (scItem.strState == GlobalVariable.listCurrentLanguage[154]) //待开始解析
                {
                    //创建解析任务，执行
                    if(scItem.strExportFormat=="tiled svs")
                    { 
                        scItem.StartSVS(gTemp);
                    }
                    else if(scItem.strExportFormat=="dicom")
                    { 
                        scItem.DicomStart(gTemp); 
                    }
                    else
                    {
                        scItem.Start(gTemp);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// 停止解析
        /// </summary>
        public void StopConverter()
        {
            // Stops the first converting job and starts no other one; StartConverter must be
            // called to run anything further.
            for (int i = 0; i < sConverterListBox.Children.Count; i++)
            {
                Grid gTemp = sConverterListBox.Children[i] as Grid;
                SlideConverter scItem = gTemp.DataContext as SlideConverter;

                if (scItem.strState == GlobalVariable.listCurrentLanguage[151]) //解析中
                {
                    scItem.Stop();
                    return;
                }
            }
        }
        #endregion
    }
}
