/*
 * Builds and maintains a list of slide rows in a WPF StackPanel, where each row is a Grid whose
 * DataContext is a SlideConverter that the row's controls write their settings into. Rows come
 * either from every .zyp file in a folder (through GetSlideFileList) or from the marks named in a
 * message for one slide, read through ZYPSlice. Both paths clear the panel, add rows with
 * CreateListItem, and then resync the select-all box and the two counts. The SlideConverters of
 * ticked rows are kept in listCheckedSlide, and the counts raise property-change notifications.
 * The select-all box is found by walking up from the panel, so the panel must sit inside that
 * exact layout.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.IO;
using System.Windows.Media;
using System.Windows;
using EvriZo.Common;
using CommonClassLibrary;
using System.Xaml;
using System.Windows.Markup;
using System.Web.Script.Serialization;
using QuavaRio;

namespace EvriZo
{
    /// <summary>
    /// Holds the row panel, the ticked-row list and the counts bound to the UI. The row panel is
    /// given by the caller and is not owned by this class.
    /// </summary>
    class SlideList: PropertyChangedBaseClass
    {
        /// <summary>
        /// Every child must be a Grid made by CreateListItem, because UpdateSelectAllState casts
        /// each child to Grid and looks up "cbRadio" in it.
        /// </summary>
        private StackPanel sSlideListBox;

        #region slide count
        private int _TotalCount = 0;
        private int _iSelectedCount = 0;

        public int iTotalCount
        {
            get { return _TotalCount; }
            set
            {
                _TotalCount = value;
                RaisePropertyChanged("iTotalCount");
            }
        }
        public int iSelectedCount
        {
            get { return _iSelectedCount; }
            set
            {
                _iSelectedCount = value;
                RaisePropertyChanged("iSelectedCount");
            }
        }

        /// <summary>
        /// Rows are added in the Checked handler and removed in the Unchecked handler, so the list
        /// mirrors the ticked rows in the order they were ticked.
        /// </summary>
        public List<SlideConverter> listCheckedSlide = new List<SlideConverter>();
        #endregion
        
        public SlideList(StackPanel sSlideListBox)
        {
            this.sSlideListBox = sSlideListBox;
        }

        /// <summary>
        /// The selected count comes from listCheckedSlide and the total from the panel's children,
        /// so both must be changed together.
        /// </summary>
        private void UpdateCount()
        {
            iSelectedCount = listCheckedSlide.Count;
            iTotalCount = sSlideListBox.Children.Count;
        }

        /// <summary>
        /// Removing children raises no Unchecked events, so the ticked list must be emptied here by
        /// hand or it would keep SlideConverters of rows that no longer exist.
        /// </summary>
        public void ClearSlideList()
        {
            sSlideListBox.Children.Clear();
            listCheckedSlide.Clear();
            UpdateCount();
        }

        /// <summary>
        /// Returns false when the folder is missing (GetSlideFileList has already shown its message
        /// and returned null) or when it holds no .zyp files. It returns true once one row per file
        /// has been added.
        /// </summary>
        public bool CreateSlideListFromFolder(string strFolderPath, ResourceDictionary rdDirectory)
        {
            ClearSlideList();
            // The extension test is an exact, case-sensitive string compare, so a file ending in
            // ".ZYP" is not listed.
            List<string> listSlidePath = GetSlideFileList(strFolderPath, ".zyp");

            if (listSlidePath == null)
            {
                UpdateCount();
                return false;
            }

            if (listSlidePath.Count == 0)
            {
                MessageBox.Show(GlobalVariable.listCurrentLanguage[155] + "!");
                UpdateCount();
                return false;
            }

            foreach (string strSlideItem in listSlidePath)
            {
                SlideConverter csiSlide = new SlideConverter();
                csiSlide.strSlidePath = strSlideItem;
                csiSlide.strSlideName = System.IO.Path.GetFileNameWithoutExtension(strSlideItem);
                sSlideListBox.Children.Add(CreateListItem(csiSlide,rdDirectory));
            }
            // The new rows are unticked, so the select-all box is refreshed with them.
            UpdateSelectAllState();
            UpdateCount();
            return true;
        }

        /// <summary>
        /// The message is a slide path ending in ".zyp", then '?'-separated entries of the form
        /// "id|name". For example, "D:\s1.zyp?7|Tumor?9|" opens "D:\s1.zyp" and asks for mark 7,
        /// named Tumor, and mark 9, which has no name.
        /// </summary>
        public void CreateSlideListFromMessage(string strMessage,ResourceDictionary rdDirectory)
        {
            try
            {
                ClearSlideList();

                // LastIndexOf is used so that an earlier ".zyp" inside a folder name does not cut
                // the path short; the +4 keeps the extension on the path.
                int iPos = strMessage.LastIndexOf(".zyp");
                string strSlidePath = strMessage.Substring(0, iPos + 4);
                // RemoveEmptyEntries drops the empty piece before the first '?' and any empty
                // piece from a doubled '?'.
                string[] strMarkInfo = strMessage.Substring(iPos + 4).Split(new char[] { '?' }, StringSplitOptions.RemoveEmptyEntries);
                int iMarkCount = strMarkInfo.Length;

                SliceInterface.ZYPSlice slice = new SliceInterface.ZYPSlice();
                if (!slice.OpenSlide(strSlidePath))
                {
                    MessageBox.Show(GlobalVariable.listCurrentLanguage[156] + "!");
                    UpdateCount();
                    return;
                }
                // The marks stored in the slide are looked up here; only those whose strId matches
                // an entry in the message become rows.
                List<QuavaRio.MarkInfo> listInfoLayout = slice.GetMark();
                JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
                Mark layoutContent = null;

                // Rows follow the order of the message, not the slide. An id that matches no mark
                // adds nothing, and iMarkOrder is the entry's position, so the numbers in the
                // names can skip. In the example, mark 7 as a Rectangle becomes
                // "s1-Mark0-Tumor-Rectangle" and mark 9 as an Ellipse becomes "s1-Mark1-Ellipse".
                for (int iMarkOrder = 0; iMarkOrder < iMarkCount; iMarkOrder++)
                {
                    foreach (MarkInfo miItem in listInfoLayout)
                    {
                        string[] strIdTypeName = strMarkInfo[iMarkOrder].Split('|');
                        if (strIdTypeName[0] == miItem.strId)
                        {
                            // Deserialized again for each match; the corner ratios, size ratios,
                            // angle and zoom recorded when the mark was added are copied into the
                            // row's SlideConverter.
                            layoutContent = Mark.DeserializeMarkInfo(miItem, javaScriptSerializer, 1.0f);
                            SlideConverter csiSlide = new SlideConverter();
                            csiSlide.strType = miItem.strShape;
                            csiSlide.strSlidePath = strSlidePath;
                            // strIdTypeName[1] requires each entry to contain a '|'. Without one,
                            // the index throws and the outer catch ends the build, leaving only
                            // the rows already added, with the counts refreshed for them.
                            if(strIdTypeName[1] != "")
                            {
                                csiSlide.strSlideName = System.IO.Path.GetFileNameWithoutExtension(strSlidePath) + "-Mark" + iMarkOrder.ToString() + "-" + strIdTypeName[1] + "-" + csiSlide.strType;
                            }
                            else
                            {
                                csiSlide.strSlideName = System.IO.Path.GetFileNameWithoutExtension(strSlidePath) + "-Mark" + iMarkOrder.ToString()+ "-" + csiSlide.strType;
                            }
                            csiSlide.pRatioLeftTop = layoutContent.pRatioLeftTop;
                            csiSlide.pRatioRightTop = layoutContent.pRatioRightTop;
                            csiSlide.pRatioLeftBottom = layoutContent.pRatioLeftBottom;
                            csiSlide.pRatioRightBottom = layoutContent.pRatioRightBottom;
                            csiSlide.dMarkRatioWidth = layoutContent.fRatioWidth;
                            csiSlide.dMarkRatioHeight = layoutContent.fRatioHeight;
                            csiSlide.iSlideAngleWhenAdd = layoutContent.iSlideAngleWhenAdd;
                            csiSlide.fSlideZoomWhenAdd = layoutContent.fSlideZoomWhenAdd;
                            // Only polygons carry a point list and only ellipses a centre. These
                            // casts depend on DeserializeMarkInfo returning the matching subclass
                            // for each shape; otherwise the null access throws into the catch
                            // below.
                            if (miItem.strShape == "Polygon")
                            {
                                PolygonMark polygonMark = layoutContent as PolygonMark;
                                csiSlide.listRatioPoints = polygonMark.listRatioPoints;
                            }
                            else if (miItem.strShape == "Ellipse")
                            {
                                EllipseMark ellipseMark = layoutContent as EllipseMark;
                                csiSlide.pRatioCenter = ellipseMark.pRatioCenter;
                            }
                            sSlideListBox.Children.Add(CreateListItem(csiSlide, rdDirectory));
                        }
                    }
                }
                UpdateSelectAllState();
                UpdateCount();
            }
            catch (Exception)
            {
                // Any exception, from parsing, opening or casting, is swallowed without a message;
                // only the select-all box and the counts are refreshed.
                UpdateSelectAllState();
                UpdateCount();
            }
        }

        /// <summary>
        /// Builds one row with six columns: 0 is the tick box, 1 the editable name, 2 the mark-type
        /// label (marks only, so folder rows leave it empty), 3 the export zoom, 4 the picture DPI
        /// and 5 the border choice. Each control writes its value back into csiItem, which is found
        /// through the row's DataContext.
        /// </summary>
        public Grid CreateListItem(SlideConverter csiItem,ResourceDictionary rdDirectory)
        {
            Grid gridListItem = new Grid();
            gridListItem.Height = 30;
            gridListItem.DataContext = csiItem;
            // The hover shade is added on MouseMove, and MouseLeave removes it only when the row
            // is unticked, so ticked rows stay shaded.
            gridListItem.MouseMove += (sender, e) =>
            {
                Grid gridListCurrentItem = sender as Grid;
                gridListCurrentItem.Background = new SolidColorBrush(Color.FromRgb(245, 245, 245));
            };
            gridListItem.MouseLeave += (sender, e) =>
            {
                Grid gridListCurrentItem = sender as Grid;
                CheckBox cbItemRadio = gridListCurrentItem.FindName("cbRadio") as CheckBox;
                SlideConverter csiSlide = gridListCurrentItem.DataContext as SlideConverter;
                if (csiSlide != null && cbItemRadio.IsChecked == true)
                {
                }
                else
                {
                    gridListCurrentItem.Background = new SolidColorBrush();
                }
            };
            // A left click anywhere on the row toggles its tick box, which in turn fires the
            // Checked or Unchecked handler below.
            gridListItem.MouseLeftButtonDown += (sender, e) =>
            {
                Grid gridListCurrentItem = sender as Grid;
                CheckBox cbItemRadio = gridListCurrentItem.FindName("cbRadio") as CheckBox;
                if (cbItemRadio != null && cbItemRadio.IsChecked == false)
                {
                    cbItemRadio.IsChecked = true;
                }
                else
                {
                    cbItemRadio.IsChecked = false;
                }
            };
            for (int iColumn = 0; iColumn < 6; iColumn++)
            {
                ColumnDefinition colDefinition = new ColumnDefinition();
                if (iColumn == 0)
                {
                    colDefinition.SetValue(Grid.StyleProperty, rdDirectory["ListFirstColumnDefinition"]);
                }
                else if (iColumn == 2)
                {
                    colDefinition.SetValue(Grid.StyleProperty, rdDirectory["ListAutoWidthColumnDefinition"]);
                }
                else if (iColumn == 3)
                {
                    colDefinition.SetValue(Grid.StyleProperty, rdDirectory["ListColumnDefinition"]);
                }
                else if (iColumn == 4)
                {
                    colDefinition.Width = new GridLength(100);
                    colDefinition.SetValue(Grid.StyleProperty, rdDirectory["ListColumnDefinition"]);
                }
                else if (iColumn == 5)
                {
                    colDefinition.Width = new GridLength(100);
                    colDefinition.SetValue(Grid.StyleProperty, rdDirectory["ListColumnDefinition"]);
                }

                gridListItem.ColumnDefinitions.Add(colDefinition);
            }
            CheckBox cbRadio = new CheckBox();
            cbRadio.SetValue(Grid.StyleProperty, rdDirectory["ListCheckBox"]);
            // When this box's DataContext reads "2", its handlers skip UpdateSelectAllState; here
            // it is set to 1, so every tick change resyncs the select-all box.
            cbRadio.DataContext = 1;
            cbRadio.SetValue(Grid.ColumnProperty, 0);
            // On tick, the row is added to listCheckedSlide and the counts are updated before the
            // select-all state is recomputed, because that recomputation reads the boxes and not
            // the list.
            cbRadio.Checked += (sender, e) =>
            {
                CheckBox cbListRadio = sender as CheckBox;
                Grid gridParentItem = cbListRadio.Parent as Grid;
                SlideConverter csiSlide = gridParentItem.DataContext as SlideConverter;
                if (csiSlide != null)
                {
                    listCheckedSlide.Add(csiSlide);
                    UpdateCount();
                }
                gridParentItem.Background = new SolidColorBrush(Color.FromRgb(245, 245, 245));
                if (cbRadio.DataContext.ToString() != "2")
                {
                    UpdateSelectAllState();
                }
            };
            // On untick, the shade is left in place; the MouseLeave handler clears it once the
            // pointer leaves the row.
            cbRadio.Unchecked += (sender, e) =>
            {
                CheckBox cbListRadio = sender as CheckBox;
                Grid gridParentItem = cbListRadio.Parent as Grid;
                SlideConverter csiSlide = gridParentItem.DataContext as SlideConverter;
                if (csiSlide != null)
                {
                    listCheckedSlide.Remove(csiSlide);
                    UpdateCount();
                }
                if (cbRadio.DataContext.ToString() != "2")
                {
                    UpdateSelectAllState();
                }
            };

            TextBox tbSlideName = new TextBox();
            tbSlideName.VerticalAlignment = VerticalAlignment.Center;
            tbSlideName.TextAlignment = TextAlignment.Center;
            Grid.SetColumn(tbSlideName, 1);
            tbSlideName.Text = csiItem.strSlideName;
            tbSlideName.ToolTip = csiItem.strSlideName;
            // Each edit is written straight into strSlideName, so the SlideConverter always holds
            // the displayed name, even when it is empty.
            tbSlideName.TextChanged += (sender, e) =>
            {
                TextBox tbCurrent = sender as TextBox;
                Grid gridParentItem = tbCurrent.Parent as Grid;
                SlideConverter csiSlide = gridParentItem.DataContext as SlideConverter;
                if (csiSlide != null)
                {
                    csiSlide.strSlideName = tbSlideName.Text;
                }
            };
            
            Label lMarkType = null;
            if (csiItem.strType != null)
            {
                lMarkType = new Label();
                lMarkType.Width = 45;
                lMarkType.SetValue(Grid.StyleProperty, rdDirectory["ListItem"]);
                Grid.SetColumn(lMarkType, 2);
                switch (csiItem.strType)
                {
                    case "Rectangle":
                        lMarkType.Content = GlobalVariable.listCurrentLanguage[101];
                        break;
                    case "Ellipse":
                        lMarkType.Content = GlobalVariable.listCurrentLanguage[102];
                        break;
                    case "Polygon":
                        lMarkType.Content = GlobalVariable.listCurrentLanguage[105];
                        break;
                    default:
                        break;
                }
            }

            ComboBox cbExportZoom = new ComboBox();
            Grid.SetColumn(cbExportZoom, 3);
            // The choices are kept as text; SelectionChanged stores the chosen label, such as
            // "1/4", unparsed in strExportZoom.
            cbExportZoom.ItemsSource = new List<string>() { @"1", @"1/2", @"1/4", @"1/8", @"1/16", @"1/32", @"1/64", @"1/128", @"1/256", @"1/512" };
            // SelectedIndex is set before the handler is attached, so the default choice is never
            // written into the SlideConverter; the same holds for the DPI and border boxes.
            cbExportZoom.SelectedIndex = 0;
            cbExportZoom.SetValue(Grid.StyleProperty, rdDirectory["ListItemComboBox"]);
            cbExportZoom.SelectionChanged += (sender, e) =>
            {
                ComboBox cbCurrent = sender as ComboBox;
                Grid gridParentItem = cbCurrent.Parent as Grid;
                SlideConverter csiSlide = gridParentItem.DataContext as SlideConverter;
                if (csiSlide != null)
                {
                    csiSlide.strExportZoom = cbExportZoom.SelectedValue.ToString();
                }
            };
            
            ComboBox cbPictureDpi = new ComboBox();
            Grid.SetColumn(cbPictureDpi, 4);
            cbPictureDpi.ItemsSource = new List<string>() { @"96", @"200", @"300", @"400", @"500", @"600" };
            cbPictureDpi.SelectedIndex = 0;
            cbPictureDpi.SetValue(Grid.StyleProperty, rdDirectory["ListItemComboBox"]);
            cbPictureDpi.SelectionChanged += (sender, e) =>
            {
                ComboBox cbCurrent = sender as ComboBox;
                Grid gridParentItem = cbCurrent.Parent as Grid;
                SlideConverter csiSlide = gridParentItem.DataContext as SlideConverter;
                if (csiSlide != null)
                {
                    // The label is parsed to a float, so choosing "300" stores 300f in
                    // fPictureDpi.
                    csiSlide.fPictureDpi = Convert.ToSingle(cbPictureDpi.SelectedValue.ToString());
                }
            };

            ComboBox cbMarkBorder = new ComboBox();
            Grid.SetColumn(cbMarkBorder, 5);
            // The two extra border choices are offered only for rectangles whose angle when added
            // is a multiple of 90 (0, 90, 180 or -90, for example). An angle of 45, an ellipse or
            // a folder row, whose strType is null, gets only the first choice, so iMarkBorderType
            // can be 0 to 2 only for those rectangles.
            if (csiItem.iSlideAngleWhenAdd % 90 == 0 && csiItem.strType == "Rectangle")
            {
                cbMarkBorder.ItemsSource = new List<string>() { GlobalVariable.listCurrentLanguage[160], GlobalVariable.listCurrentLanguage[28], GlobalVariable.listCurrentLanguage[29] };
            }
            else
            {
                cbMarkBorder.ItemsSource = new List<string>() { GlobalVariable.listCurrentLanguage[160] };
            }
            cbMarkBorder.SelectedIndex = 0;
            cbMarkBorder.SetValue(Grid.StyleProperty, rdDirectory["ListItemComboBox"]);
            cbMarkBorder.SelectionChanged += (sender, e) =>
            {
                ComboBox cbCurrent = sender as ComboBox;
                Grid gridParentItem = cbCurrent.Parent as Grid;
                SlideConverter csiSlide = gridParentItem.DataContext as SlideConverter;
                if (csiSlide != null)
                {
                    csiSlide.iMarkBorderType = cbMarkBorder.SelectedIndex;
                }
            };

            // Each row gets its own name scope, so every row can register the same name "cbRadio"
            // and FindName on a row finds only its own box.
            NameScope.SetNameScope(gridListItem, new NameScope());
            gridListItem.RegisterName("cbRadio", cbRadio);
            // The label is added only for mark rows; its grid column, not the order of children,
            // decides where it shows.
            if (lMarkType != null)
            {
                gridListItem.Children.Add(lMarkType);
            }
            gridListItem.Children.Add(cbRadio);
            gridListItem.Children.Add(tbSlideName);
            gridListItem.Children.Add(cbExportZoom);
            gridListItem.Children.Add(cbPictureDpi);
            gridListItem.Children.Add(cbMarkBorder);
            return gridListItem;
        }

        /// <summary>
        /// Ticks the select-all box only when no row box has IsChecked equal to false. An empty
        /// panel therefore leaves isCheckedAll true and ticks it, and a box in the null state
        /// counts as ticked.
        /// </summary>
        public void UpdateSelectAllState()
        {
            bool isCheckedAll = true;
            foreach (Grid gridListItem in sSlideListBox.Children)
            {
                CheckBox cbList = gridListItem.FindName("cbRadio") as CheckBox;
                if (cbList.IsChecked == false)
                {
                    isCheckedAll = false;
                    break;
                }
            }

            // Relies on the layout panel, then ScrollViewer, then StackPanel, with a Grid holding
            // "cbSlideListAll" as that StackPanel's first child; any other layout makes these
            // casts fail.
            ScrollViewer svList = sSlideListBox.Parent as ScrollViewer;
            StackPanel spParent = svList.Parent as StackPanel;
            Grid gridAllListItem = spParent.Children[0] as Grid;
            CheckBox cbAll = gridAllListItem.FindName("cbSlideListAll") as CheckBox;
            if (isCheckedAll)
            {
                // DataContext is set to 2 around the change in code and then reset to 1, the same
                // flag the row boxes test, so the select-all box's handlers can tell this apart
                // from a user click.
                cbAll.DataContext = 2;
                cbAll.IsChecked = true;
                cbAll.DataContext = 1;
            }
            else
            {
                cbAll.DataContext = 2;
                cbAll.IsChecked = false;
                cbAll.DataContext = 1;
            }
        }

        /// <summary>
        /// Lists only the top level of the folder, with no subfolders, and keeps files whose
        /// extension equals strType exactly. It returns null after a message when the folder does
        /// not exist.
        /// </summary>
        public List<string> GetSlideFileList(string strFolderPath,string strType)
        {
            DirectoryInfo srcdir = new DirectoryInfo(strFolderPath);
            string szCurFilePath = srcdir.FullName;
            if(!srcdir.Exists)
            {
                MessageBox.Show(GlobalVariable.listCurrentLanguage[115] + "!");
                return null;
            }
            List<string> listFilePath = new List<string>();

            try
            {
                DirectoryInfo theFolder = new DirectoryInfo(szCurFilePath);
                FileInfo[] arrFile = theFolder.GetFiles();
                foreach (var i in arrFile)
                {
                    string extension = System.IO.Path.GetExtension(i.Name);
                    if (extension == strType)
                    {
                        listFilePath.Add(i.FullName);
                    }
                }
            }
            catch
            {

            }
            return listFilePath;
        }
    }
}
