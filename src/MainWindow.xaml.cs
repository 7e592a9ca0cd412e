using log4net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Form = System.Windows.Forms;

namespace JetFiler
{
    public partial class MainWindow : Window
    {


        /// <summary>
        /// One static log4net logger for the class. MenuItemLog_Click shuts logging down while it
        /// zips the data folder and then restarts it through App.StartLog.
        /// </summary>
        public static ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A picture smaller than these bounds in both width and height is shown unstretched
        /// instead of being scaled up. The values match the smallest tile size that
        /// SetThumbnailSize produces (4 × 40 by 4 × 30).
        /// </summary>
        public static readonly int MIN_THUMBNAIL_WIDTH = 160;
        public static readonly int MIN_THUMBNAIL_HEIGHT = 120;

        /// <summary>
        /// These are slot indexes into filterClause. ApplyFilter joins the slots in index order, so
        /// the order only decides where each clause sits in the combined expression, not what the
        /// expression means.
        /// </summary>
        const int FILTER_DRIVE = 0;
        const int FILTER_QUICK = 1;
        const int FILTER_RATE = 2;
        const int FILTER_CATEGORY = 3;
        const int FILTER_TAG = 4;
        const int FILTER_TITLE = 5;
        const int FILTER_DATE = 6;
        /// <summary>
        /// Seven filter fragments in DataView RowFilter syntax, one per FILTER_* slot. A null or
        /// empty slot means that filter is off.
        /// </summary>
        string[] filterClause;
        /// <summary>
        /// The SQL of the active quick-list query, or null when the full table is loaded. Reload
        /// keeps it so that the cleanup reload can reuse the same query.
        /// </summary>
        string reloadSql;

        /// <summary>
        /// The modifier keys are captured at mouse-enter, because the preview callback runs later
        /// on a timer thread where the keyboard state can no longer be read reliably.
        /// </summary>
        ModifierKeys keyboardModifier;
        /// <summary>
        /// This object is shared between the UI thread and the timer callback thread, and every
        /// access to it is wrapped in lock(previewCtrl).
        /// </summary>
        PreviewControl previewCtrl;

        /// <summary>
        /// The player windows are created on first use by Play and then reused for later files.
        /// Window_Closed closes each one that exists.
        /// </summary>
        WmpWindow wmpWindow;
        FlashWindow flashWindow;
        QtWindow qtWindow;
        VlcWindow vlcWindow;
        SplashForm splashForm;

        /// <summary>
        /// The settings are static so that ToDriveMediaName and other code can reach them without a
        /// window instance. LoadTables replaces the object on each call.
        /// </summary>
        public static SettingInfo setting;

        /// <summary>
        /// Holds the content table that both list views display. LoadTables creates it again when
        /// the log export reloads everything.
        /// </summary>
        public MyDataSet myDataSet;
        /// <summary>
        /// The volume list is static and shared. It maps volume serials to drive letters for path
        /// building and feeds the drive list view.
        /// </summary>
        public static Volumes volumes;
        /// <summary>
        /// The DefaultView of the content table. Both list views bind to it, so its default
        /// collection view carries the shared sort and filter.
        /// </summary>
        private DataView dataView;
        /// <summary>
        /// Whichever of the detail or thumbnail list views is on the selected tab. Selection,
        /// refresh and context-menu actions go through it.
        /// </summary>
        private ListView currentListView;

        /// <summary>
        /// Raises the arrival and removal events that keep the volume list and the drive list view
        /// current.
        /// </summary>
        private DriveDetector driveDetector;
        /// <summary>
        /// Cached lists of categories and keywords read from the dataset. The refresh methods
        /// rebuild the combo and list boxes from these caches, so the caches must be re-read first
        /// after a change.
        /// </summary>
        private List<string> currentCategories;
        private List<string> currentKeywords;

        /// <summary>
        /// While this is true, selection changes are being made by code during a tab switch.
        /// ContentsView_SelectionChanged then skips the save-and-load of metadata.
        /// </summary>
        private bool internalViewChange;
        /// <summary>
        /// While this is true, controls are being filled by code. EnableMetadataUpdate then ignores
        /// requests to enable the update buttons, so a refresh does not count as an edit.
        /// </summary>
        private bool internalEditChange;

        /// <summary>
        /// Remembers the last sorted header and its direction. A second click on the same header
        /// flips the direction, and a click on a new header starts from that column's default.
        /// </summary>
        private GridViewColumnHeader lastHeaderClicked = null;
        private ListSortDirection lastDirection = ListSortDirection.Ascending;

        /// <summary>
        /// Runs the synchronous part of startup. The licence, password and content display wait for
        /// the splash timer tick in dispatcherTimer_Tick.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            internalViewChange = false;
            internalEditChange = false;

            // Log cleanup runs first. The filter array must exist before any control event can
            // call ApplyFilter.
            this.SetupLog();
            this.InitializeFilter();
            this.InitializePreview();

            // The splash window and its timer start before the tables load. The tick fires only
            // after this constructor returns and the dispatcher runs.
            this.ShowSplashWindow();
            this.LoadTables();
        }

        /// <summary>
        /// Settings load first because the window geometry and column layout come from them.
        /// Categories and keywords are read only after LoadContentTable, and the extension table
        /// needs the dataset to exist. Any exception is only logged, so fields set after the
        /// failing step stay unset.
        /// </summary>
        private void LoadTables()
        {
            try
            {
                setting = new SettingInfo();
                // When the saved state is maximised, the saved bounds are not applied. The window
                // then keeps its default restore bounds.
                WindowState = setting.xmlRoot.Main.state;
                if (setting.xmlRoot.Main.state != WindowState.Maximized)
                {
                    Left = setting.xmlRoot.Main.Left;
                    Top = setting.xmlRoot.Main.Top;
                    Width = setting.xmlRoot.Main.Width;
                    Height = setting.xmlRoot.Main.Height;
                }
                // Reorders the detail-view columns to the saved order and widths before any data
                // is bound.
                ReorderColumn();

                myDataSet = new MyDataSet();
                myDataSet.CreateTables();

                // The three quick-list entries follow the same order as the case indexes in
                // QuickListBox_SelectionChanged. Each label shows topCount, for example 20, as the
                // number of rows its query returns.
                QuickListBox.Items.Clear();
                QuickListBox.Items.Add(string.Format("再生回数トップ{0}", setting.xmlRoot.topCount));
                QuickListBox.Items.Add(string.Format("最近見た動画トップ{0}", setting.xmlRoot.topCount));
                QuickListBox.Items.Add(string.Format("最近登録した動画トップ{0}", setting.xmlRoot.topCount));

                myDataSet.LoadContentTable();

                // These caches are filled here and re-read only by UpdateMetadata when a category
                // or keyword actually changed.
                currentCategories = myDataSet.GetCategories();
                currentKeywords = myDataSet.GetKeywords();

                volumes = new Volumes(this);
                setting.LoadExtensionTable(myDataSet);

                // The detector is created again on every LoadTables call. Its events add or remove
                // volumes and refresh the drive list.
                driveDetector = new DriveDetector();
                driveDetector.DeviceArrived += new DriveDetectorEventHandler(OnDriveArrived);
                driveDetector.DeviceRemoved += new DriveDetectorEventHandler(OnDriveRemoved);
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// Runs the shutdown steps that must happen before the data folder is zipped: it saves the
        /// layout and window state, unloads the dataset and flushes and closes all log4net
        /// appenders.
        /// </summary>
        private void Unload()
        {
            SaveColumnWidths();
            setting.SerializeWindowState(this);
            myDataSet.Unload();
            LogManager.Shutdown();
        }

        /// <summary>
        /// The splash window stays up for 3 seconds. The timer's tick handler then closes it and
        /// continues startup.
        /// </summary>
        private void ShowSplashWindow()
        {
            splashForm = new SplashForm();
            splashForm.Show();
            // A DispatcherTimer ticks on the UI thread, so the tick handler can show dialogs and
            // touch controls directly.
            DispatcherTimer dispatcherTimer = new DispatcherTimer(DispatcherPriority.Normal);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 3);
            dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
            dispatcherTimer.Start();
        }

        /// <summary>
        /// Stopping the timer first makes this a one-shot handler. The checks run in this order:
        /// trial or licence, then password, then showing contents and the tutorial. Each
        /// Close()/return exits early and leaves the contents unbound.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            ((DispatcherTimer)sender).Stop();
            splashForm.Close();
            splashForm = null;

            // An empty id means no licence key is stored yet. freeDays is the remaining trial
            // length, starting from 7.
            if (setting.xmlRoot.id.Length == 0)
            {
                // まだライセンスキーを登録していない場合
                // 体験期間を計算する
                int freeDays = 7;
                // On the first run an empty database starts the trial. A database that already
                // holds rows sets hash to 0 and leaves isFreeMode false, so the next check treats
                // the trial as expired.
                var isFreeMode = false;
                if (setting.firstRun)
                {
                    // 初回起動の場合、DBが空なら体験版
                    if (myDataSet.contentTable.Rows.Count == 0)
                    {
                        isFreeMode = true;
                    }
                    else
                    {
                        // 途中から登録すると同じことなので、
                        // 体験版の期限切れにしておく
                        setting.xmlRoot.hash = 0;
                    }
                }
                else if (setting.xmlRoot.hash != 0)
                {
                    // ２回以降の起動の場合、初回登録日からの日数を数える
                    DateTime firstDateTime = DateTime.FromBinary(setting.xmlRoot.hash);
                    // hash holds a DateTime in binary form. For example, 3 whole days since that
                    // time gives 7 − 3 = 4 days left and trial mode; 7 or more days gives 0 or
                    // less and expiry. A hash of 0 skips this branch and counts as expired.
                    freeDays -= (DateTime.Now - firstDateTime).Days;
                    isFreeMode = freeDays > 0;
                }
                // When the trial is over, the window closes and the tick handler returns before
                // the password check and before the contents are shown.
                if (!isFreeMode)
                {
                    // 期限切れの場合、使用できないので終了する
                    System.Windows.Forms.MessageBox.Show("体験版の有効期限が切れました。終了します。", "Error", Form.MessageBoxButtons.OK, Form.MessageBoxIcon.Hand);
                    Close();
                    return;
                }

                // On the first run only, the user guide page opens in the default browser through
                // the shell.
                if (setting.firstRun)
                {
                    System.Diagnostics.Process.Start("http://vendor.example/user.html");
                }

                // ライセンスキー入力ダイアログを表示する
                var licenseForm = new LicenseForm(freeDays);
                // The licence dialog gets the remaining days. Only a true dialog result stores its
                // licenseHash as the id, so cancelling keeps the trial state and the check runs
                // again at the next start.
                licenseForm.Owner = this;
                var bResult = licenseForm.ShowDialog();
                if (bResult.Equals(true))
                {
                    setting.xmlRoot.id = licenseForm.licenseHash;
                }
            }

            // A non-empty stored password turns on the prompt. SetPassword stores an empty string
            // when the user enters a blank password, which turns the prompt off.
            if (setting.xmlRoot.password.Length > 0)
            {
                // パスワードを要求する
                var checkPassword = new CheckPassword(setting.xmlRoot.password, setting.xmlRoot.id);
                // The dialog gets both the stored password and the id. Any result other than true
                // closes the window before the contents are bound.
                checkPassword.Owner = this;
                if (!checkPassword.ShowDialog().Equals(true))
                {
                    Close();
                    return;
                }

                // When the dialog reports a reset, the stored password is cleared first, so
                // SetPassword opens in "set" mode instead of "change" mode.
                if (checkPassword.ResetPassword)
                {
                    // パスワードを更新させる
                    setting.xmlRoot.password = "";
                    SetPassword();
                }
            }

            // Binding happens only here, after every check has passed, so an early Close leaves
            // the lists empty.
            ShowContentsView();

            ShowTutorial();
        }

        /// <summary>
        /// Both views bind to the same DataView, so they share one default collection view and one
        /// filter and sort. The refresh calls then fill the side panels from the cached lists and
        /// the volume list.
        /// </summary>
        private void ShowContentsView()
        {
            try
            {
                dataView = myDataSet.contentTable.DefaultView;
                ContentsDetailView.ItemsSource = dataView;
                ContentsThumbnailView.ItemsSource = dataView;

                RefreshCategoryComboBox();
                RefreshKeywordListBox();
                RefreshDriveListView();
                RefreshCategoryComboBox();
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
            }
        }

        /// <summary>
        /// The tutorial is shown only while the setting flag is on. The flag stays on only when the
        /// user asks to see it again and the table is still empty; once any content exists it is
        /// turned off.
        /// </summary>
        private void ShowTutorial()
        {
            if (setting.xmlRoot.tutorial)
            {
                var tutorialForm = new TutorialForm(this);
                tutorialForm.Owner = this;
                tutorialForm.ShowDialog();

                var bShow = tutorialForm.ShowMe;
                if (bShow)
                {
                    if (myDataSet.contentTable.Rows.Count > 0)
                    {
                        // コンテンツが登録されていたら表示しない
                        bShow = false;
                    }
                }
                setting.xmlRoot.tutorial = bShow;
            }
        }

        /// <summary>
        /// Only player windows that were created are closed. The column layout and window state are
        /// then saved into the settings object.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            if (wmpWindow != null)
            {
                wmpWindow.CloseActual();
            }
            if (flashWindow != null)
            {
                flashWindow.CloseActual();
            }
            if (qtWindow != null)
            {
                qtWindow.CloseActual();
            }
            if (vlcWindow != null)
            {
                vlcWindow.CloseActual();
            }

            SaveColumnWidths();
            setting.SerializeWindowState(this);
        }

        /// <summary>
        /// Each row is a four-string array: icon source, mount point, volume label, serial.
        /// DriveListView_SelectionChanged reads index 3 and falls back to index 1, so this order
        /// must not change.
        /// </summary>
        private void RefreshDriveListView()
        {
            DriveListView.Items.Clear();
            for (var i = 0; i < volumes.Count; i++)
            {
                VolumeItem item = volumes[i];
                var imgSource = Common.FindImageSource(this, item.driveType);
                DriveListView.Items.Add(new string[] { imgSource, item.mountPoint, item.volumeLabel, item.volumeSerial });
            }
        }

        /// <summary>
        /// The guard flag keeps the combo-box text reset from looking like a user edit. The text
        /// shown before the clear is put back afterwards, so an unsaved category typed by the user
        /// is kept.
        /// </summary>
        private void RefreshCategoryComboBox()
        {
            // 表示中のジャンルを残し、編集したことにしない
            internalEditChange = true;
            var shownCategory = CategoryCB.Text;
            CategoryCB.Items.Clear();
            CategoryListBox.Items.Clear();
            foreach (var category in currentCategories)
            {
                CategoryCB.Items.Add(category);
                CategoryListBox.Items.Add(category);
            }
            CategoryCB.Text = shownCategory;
            internalEditChange = false;
        }

        /// <summary>
        /// Rebuilds the tag list from currentKeywords. The caller must re-read that cache first for
        /// the list to show new keywords.
        /// </summary>
        private void RefreshKeywordListBox()
        {
            TagListBox.Items.Clear();
            foreach (var keyword in currentKeywords)
            {
                TagListBox.Items.Add(keyword);
            }
        }

        /// <summary>
        /// Splits a command line at the first space that is outside double quotes. For `"C:\My
        /// Player\p.exe" -x file` the quotes toggle off the space inside the path, giving cmd
        /// `"C:\My Player\p.exe"` (quotes kept) and args `-x file`.
        /// </summary>
        private void SplitCommand(string text, out string cmd, out string args)
        {
            // Each double quote toggles the quoted state, so a space between a pair of quotes is
            // skipped.
            bool isQuoted = false;
            var spacePos = -1;
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (ch == ' ' && !isQuoted)
                {
                    spacePos = i;
                    break;
                }
                else if (ch == '"')
                {
                    isQuoted = !isQuoted;
                }
            }
            // The check is > 0 rather than ≥ 0, so a line with no space, or one that starts with a
            // space, becomes cmd in full with empty args.
            if (spacePos > 0)
            {
                cmd = text.Substring(0, spacePos);
                args = text.Substring(spacePos + 1);
            }
            else
            {
                cmd = text;
                args = "";
            }
        }

        #region Drive & List & Tags

        /// <summary>
        /// Selecting one drive row filters by its serial; clearing the selection, which the
        /// collapse handler does, removes the drive filter. Items that are not four-string arrays
        /// are ignored.
        /// </summary>
        private void DriveListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 1)
            {
                // Only items added by RefreshDriveListView have this shape; anything else leaves
                // the filter unchanged.
                if (e.AddedItems[0].GetType() == typeof(string[]))
                {
                    var strArray = (string[])(e.AddedItems[0]);
                    if (strArray.Length >= 4)
                    {
                        // 絞込み条件を生成する
                        var serial = strArray[3];
                        // When the serial is empty, the mount point in index 1 is compared with
                        // volumeserial instead.
                        if (serial.Length == 0)
                        {
                            serial = strArray[1];
                        }

                        // The serial is put between single quotes without escaping, so this relies
                        // on serials and mount points not containing a quote.
                        filterClause[FILTER_DRIVE] = String.Format("volumeserial='{0}'", serial);
                        ApplyFilter();
                    }
                }
            }
            else if (e.RemovedItems.Count > 0)
            {
                // 絞込みを解除する
                filterClause[FILTER_DRIVE] = null;
                ApplyFilter();
            }
        }

        /// <summary>
        /// Clearing the selection raises SelectionChanged with only removed items, and that handler
        /// removes the drive filter.
        /// </summary>
        private void DriveExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            DriveListView.SelectedIndex = -1;
        }

        /// <summary>
        /// Quick lists work by reloading the table with a query instead of filtering it. Index 0 is
        /// the most played, 1 the most recently played and 2 the most recently registered, each
        /// limited to topCount rows; with topCount 20, case 1 runs ORDER BY lastplay DESC LIMIT 20.
        /// The other filters still apply on top of the reloaded rows.
        /// </summary>
        private void QuickListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 1)
            {
                // DB 再読み込みが必要
                var index = ((ListBox)sender).SelectedIndex;
                switch (index)
                {
                    case 0:
                        Reload(String.Format("SELECT * FROM content ORDER BY playcount DESC LIMIT {0}", setting.xmlRoot.topCount));
                        // The quick-list filter slot is always cleared, because the query itself
                        // does the narrowing. ApplyFilter is still called so the view is refreshed
                        // over the reloaded rows.
                        filterClause[FILTER_QUICK] = null;
                        ApplyFilter();
                        break;
                    case 1:
                        Reload(String.Format("SELECT * FROM content ORDER BY lastplay DESC LIMIT {0}", setting.xmlRoot.topCount));
                        filterClause[FILTER_QUICK] = null;
                        ApplyFilter();
                        break;
                    case 2:
                        Reload(String.Format("SELECT * FROM content ORDER BY registered DESC LIMIT {0}", setting.xmlRoot.topCount));
                        filterClause[FILTER_QUICK] = null;
                        ApplyFilter();
                        break;
                }
            }
            else if (e.RemovedItems.Count > 0)
            {
                // すべてのデータを再読み込みする
                Reload(null);
                // 絞込みを解除する
                filterClause[FILTER_QUICK] = null;
                // Reload(null) reloads the full table only when a quick-list query was active, so
                // deselecting does nothing extra when none was.
                ApplyFilter();
            }
        }

        /// <summary>
        /// Setting the index to −1 deselects, and QuickListBox_SelectionChanged then restores the
        /// full table.
        /// </summary>
        private void QuickExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            QuickListBox.SelectedIndex = -1;
        }

        #endregion

        #region Rate

        /// <summary>
        /// The check box has already changed its own state when clicked, so this only rebuilds the
        /// rating filter.
        /// </summary>
        private void RateCB_Click(object sender, RoutedEventArgs e)
        {
            RateFilterChanged();
        }

        /// <summary>
        /// The star images act as larger targets for the check box beside them. Each one toggles
        /// the matching check box through ToggleRateFilter.
        /// </summary>
        private void RateImg5_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 星５クリック
            ToggleRateFilter(Rate5CB);
        }

        private void RateImg4_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 星４クリック
            ToggleRateFilter(Rate4CB);
        }

        private void RateImg3_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 星３クリック
            ToggleRateFilter(Rate3CB);
        }

        private void RateImg2_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 星２クリック
            ToggleRateFilter(Rate2CB);
        }

        private void RateImg1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 星１クリック
            ToggleRateFilter(Rate1CB);
        }

        private void RateImg0_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 星０クリック
            ToggleRateFilter(Rate0CB);
        }

        /// <summary>
        /// Setting IsChecked in code does not raise the check box's Click event, so the filter is
        /// rebuilt here directly.
        /// </summary>
        private void ToggleRateFilter(CheckBox cb)
        {
            // 星クリック
            if (cb.IsChecked.Equals(true))
            {
                cb.IsChecked = false;
            }
            else
            {
                cb.IsChecked = true;
            }
            RateFilterChanged();
        }

        /// <summary>
        /// Each checked box adds one exact rating value, mapped as 5→99, 4→75, 3→50, 2→25, 1→1,
        /// 0→0. For example, 5 and 3 checked give "(rating=99 OR rating=50)". With none checked the
        /// slot becomes an empty string, which ApplyFilter skips.
        /// </summary>
        private void RateFilterChanged()
        {
            var filter = "";
            var ratingList = new List<int>();
            if (Rate5CB.IsChecked.Equals(true))
            {
                ratingList.Add(99);
            }
            if (Rate4CB.IsChecked.Equals(true))
            {
                ratingList.Add(75);
            }
            if (Rate3CB.IsChecked.Equals(true))
            {
                ratingList.Add(50);
            }
            if (Rate2CB.IsChecked.Equals(true))
            {
                ratingList.Add(25);
            }
            if (Rate1CB.IsChecked.Equals(true))
            {
                ratingList.Add(1);
            }
            if (Rate0CB.IsChecked.Equals(true))
            {
                ratingList.Add(0);
            }

            // The values are joined with OR and put in parentheses, so the group stays together
            // when ApplyFilter joins the slots with AND.
            foreach (var rating in ratingList)
            {
                if (filter.Length > 0)
                {
                    filter += " OR ";
                }
                filter += string.Format("rating={0}", rating);
            }
            if (filter.Length > 0)
            {
                filter = "(" + filter + ")";
            }

            filterClause[FILTER_RATE] = filter;
            ApplyFilter();
        }

        /// <summary>
        /// Unchecking the boxes in code raises no Click event, so the rating slot is cleared here.
        /// The view is refreshed only when the slot held a value.
        /// </summary>
        private void RateExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            Rate5CB.IsChecked = false;
            Rate4CB.IsChecked = false;
            Rate3CB.IsChecked = false;
            Rate2CB.IsChecked = false;
            Rate1CB.IsChecked = false;
            Rate0CB.IsChecked = false;

            if (filterClause[FILTER_RATE] != null)
            {
                filterClause[FILTER_RATE] = null;
                ApplyFilter();
            }
        }

        #endregion
 
        #region Category & tags
        
        /// <summary>
        /// The category text is put between quotes with any single quotes doubled by EscapeQuote,
        /// so a name like Rock'n gives category='Rock''n'.
        /// </summary>
        private void CategoryListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 1)
            {
                filterClause[FILTER_CATEGORY] = String.Format("category='{0}'", EscapeQuote(e.AddedItems[0].ToString()));
                ApplyFilter();
            }
            else if (e.RemovedItems.Count > 0)
            {
                filterClause[FILTER_CATEGORY] = null;
                ApplyFilter();
            }
        }

        /// <summary>
        /// Clearing the selection raises SelectionChanged with only removed items, and that removes
        /// the category filter.
        /// </summary>
        private void CategoryExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            CategoryListBox.SelectedIndex = -1;
        }

        /// <summary>
        /// The pattern puts a newline on each side of the keyword, so it matches only a keyword
        /// that sits between two newline characters in the keywords column, not part of a longer
        /// keyword.
        /// </summary>
        private void TagListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 1)
            {
                // EscapeLikeClause brackets the wildcard characters, so a tag containing * or % is
                // matched literally.
                filterClause[FILTER_TAG] = String.Format("keywords LIKE '%\n{0}\n%'", EscapeLikeClause(e.AddedItems[0].ToString()));
                ApplyFilter();
            }
            else if (e.RemovedItems.Count > 0)
            {
                filterClause[FILTER_TAG] = null;
                ApplyFilter();
            }
        }

        private void TagExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            TagListBox.SelectedIndex = -1;
        }

        #endregion

        #region Title

        /// <summary>
        /// An empty keyword clears the text filter. Any other keyword is matched as a substring of
        /// title, subtitle or comment, or as a whole keyword between newlines. For "cat" the slot
        /// becomes "((title LIKE '%cat%') OR … (keywords LIKE '%\ncat\n%'))".
        /// </summary>
        private void SearchTB_OnSearch(object sender, RoutedEventArgs e)
        {
            var t = ((SearchEventArgs)e).Keyword;
            if (t.Length == 0)
            {
                filterClause[FILTER_TITLE] = null;
            }
            else
            {
                // Each {0} is the same escaped text. The \n in this C# literal is a real newline
                // character, which matches the newline-bounded keyword form.
                filterClause[FILTER_TITLE] = String.Format(
                    "((title LIKE '%{0}%') OR (subtitle LIKE '%{0}%') OR (comment LIKE '%{0}%') OR (keywords LIKE '%\n{0}\n%'))",
                    EscapeLikeClause(t));
            }
            ApplyFilter();
        }

        #endregion

        #region Date

        /// <summary>
        /// The search runs only when a date is already chosen. Changing the date column with no
        /// dates set does nothing.
        /// </summary>
        private void DateSearchCB_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null checks cover calls made while the window is still being built, before the
            // date pickers exist.
            if (StartDT != null && EndDT != null)
            {
                if (StartDT.SelectedDate != null || EndDT.SelectedDate != null)
                {
                    SearchDate();
                }
            }
        }

        /// <summary>
        /// Date picks are ignored while the expander is closed. The collapse handler's own resets
        /// therefore do not start a new search.
        /// </summary>
        private void Common_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DateExpander.IsExpanded)
            {
                SearchDate();
            }
        }

        /// <summary>
        /// Both pickers and the slot are always cleared, but the view is refreshed only when a date
        /// had been set.
        /// </summary>
        private void DateExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            // This is read before the reset below, because the reset would make both pickers null.
            bool bApplyFilterNeeded = StartDT.SelectedDate != null || EndDT.SelectedDate != null;

            StartDT.SelectedDate = null;
            EndDT.SelectedDate = null;
            filterClause[FILTER_DATE] = null;

            if (bApplyFilterNeeded)
            {
                ApplyFilter();
            }
        }

        /// <summary>
        /// Maps the combo index to the date column: 0 created, 1 modified, 2 registered, 3
        /// lastplay. Any other index, including −1, does nothing. The bounds are compared as binary
        /// date values, so the column must hold the same encoding.
        /// </summary>
        private void SearchDate()
        {
            string sqlColumn = null;
            switch (DateSearchCB.SelectedIndex)
            {
                case 0:
                    sqlColumn = "created";
                    break;
                case 1:
                    sqlColumn = "modified";
                    break;
                case 2:
                    sqlColumn = "registered";
                    break;
                case 3:
                    sqlColumn = "lastplay";
                    break;
                default:
                    break;
            }
            if (sqlColumn != null)
            {
                string dateFilter = "";
                // A result of 0 means no bound. The start bound is inclusive (>=) and the end
                // bound exclusive (<), with the end converted using argument 1 instead of 0.
                long binaryStartDate = Common.DateTimeToBinary(StartDT.SelectedDate, 0);
                long binaryEndDate = Common.DateTimeToBinary(EndDT.SelectedDate, 1);
                if (binaryStartDate != 0)
                {
                    dateFilter = String.Format("{0} >= {1}", sqlColumn, binaryStartDate);
                }
                if (binaryEndDate != 0)
                {
                    if (dateFilter.Length > 0)
                    {
                        dateFilter += " AND ";
                    }
                    dateFilter += String.Format("{0} < {1}", sqlColumn, binaryEndDate);
                }
                // With neither bound set, the slot is cleared instead of holding an empty string.
                if (dateFilter.Length == 0)
                {
                    filterClause[FILTER_DATE] = null;
                }
                else
                {
                    filterClause[FILTER_DATE] = dateFilter;
                }
                ApplyFilter();
            }
        }

        #endregion

        #region Filter

        /// <summary>
        /// One slot per FILTER_* constant, so the array length must match the highest index + 1. No
        /// quick-list query is active at startup.
        /// </summary>
        private void InitializeFilter()
        {
            filterClause = new string[7];
            reloadSql = null;
        }

        /// <summary>
        /// Joins every non-empty slot with AND in index order. A drive slot volumeserial='X' and a
        /// rating slot (rating=99) give "volumeserial='X' AND (rating=99)". A bad expression is
        /// logged and shown in a message box, and the view is not refreshed.
        /// </summary>
        private void ApplyFilter()
        {
            try
            {
                var filter = "";
                foreach (var subFilter in filterClause)
                {
                    if (!string.IsNullOrEmpty(subFilter))
                    {
                        if (filter.Length > 0)
                        {
                            filter += " AND ";
                        }
                        filter += subFilter;
                    }
                }

                // The default view of a DataView is a BindingListCollectionView. CustomFilter on
                // it takes a RowFilter expression, and both list views see the result because they
                // share this view.
                var cv = (BindingListCollectionView)CollectionViewSource.GetDefaultView(ContentsDetailView.ItemsSource);
                // A null CustomFilter clears filtering. An empty string is not passed.
                if (filter.Length == 0)
                {
                    cv.CustomFilter = null;
                }
                else
                {
                    cv.CustomFilter = filter;
                }
                cv.Refresh();
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
                System.Windows.MessageBox.Show(e.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Doubles each single quote so the text can sit inside a quoted RowFilter literal, for
        /// example O'Neil → O''Neil.
        /// </summary>
        private string EscapeQuote(string txt)
        {
            return txt.Replace("'", "''");
        }

        /// <summary>
        /// Escapes text for a RowFilter LIKE pattern. *, % and the brackets themselves are wrapped
        /// in brackets so they match literally, and single quotes are doubled. For example, "50%
        /// [x]" becomes "50[%] [[]x[]]".
        /// </summary>
        private string EscapeLikeClause(string txt)
        {
            var buf = "";
            foreach (char c in txt)
            {
                if (c == '[')
                {
                    buf += "[[]";
                }
                else if (c == ']')
                {
                    buf += "[]]";
                }
                else if (c == '*')
                {
                    buf += "[*]";
                }
                else if (c == '%')
                {
                    buf += "[%]";
                }
                else if (c == '\'')
                {
                    buf += "''";
                }
                else
                {
                    buf += c;
                }
            }

            return buf;
        }

        #endregion

        /// <summary>
        /// A null query means "full table" and triggers a reload only if a quick-list query was
        /// active. A non-null query is always run and remembered in reloadSql for the cleanup
        /// reload.
        /// </summary>
        private void Reload(string sql)
        {
            if (sql == null)
            {
                if (reloadSql != null)
                {
                    reloadSql = null;
                    myDataSet.ReloadContentTable(null, false);
                }
            }
            else
            {
                reloadSql = sql;
                myDataSet.ReloadContentTable(sql, false);
            }
        }

        /// <summary>
        /// Deletes log files whose names sort below the yyyyMMdd string for 7 days before today.
        /// Names that start with an older date of that form sort lower and are removed. Any
        /// failure, such as a missing folder or a locked file, is silently ignored.
        /// </summary>
        private void SetupLog()
        {
            try
            {
                var dtLimit = DateTime.Today.AddDays(-7);
                var strLimit = dtLimit.ToString("yyyyMMdd");
                var strLogFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\DORDENO\JetFiler\Logs";
                foreach (var path in Directory.GetFiles(strLogFolder))
                {
                    var filename = System.IO.Path.GetFileName(path);
                    // This is a plain string comparison of the whole file name against the 8-digit
                    // limit, so only names that begin with such a date are compared in a
                    // meaningful way.
                    if (filename.CompareTo(strLimit) < 0)
                    {
                        System.IO.File.Delete(path);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #region Preview

        // サムネイルをマウスでなぞった際に、クリックと誤認しないように、
        // 一定時間静止した場合にマウスオーバーとするために
        // タイマー制御クラス

        public void InitializePreview()
        {
            // The timer callback is OnMouseOver, and it runs on a thread-pool thread, not the UI
            // thread.
            previewCtrl = new PreviewControl(new TimerCallback(OnMouseOver));
        }

        // マウスが入ってきたタイマーをスタートする
        private void ThumbnailImage_MouseEnter(object sender, MouseEventArgs e)
        {
            // Only video items start the hover timer; other media types never preview.
            var item = (ImageEx)sender;
            // キーボードがマウスイベントより相当時間後に返ってくることがあるので、
            // 前もって保持しておくことにする
            keyboardModifier = Keyboard.Modifiers;
            // The modifier keys are captured before the type check, so they are updated on every
            // mouse-enter.
            if (item.MediaType == (int)MediaType.MEDIA_VIDEO)
            {
                // The lock matches the one in OnMouseOver, because the timer thread may be reading
                // or stopping the same PreviewControl.
                lock (previewCtrl)
                { 
                    previewCtrl.StartTimer(item.Guid);
                }
            }
        }

        // マウスが出ていったのでタイマーを止める
        private void ThumbnailImage_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the thumbnail before 500 ms cancels the pending preview.
            lock (previewCtrl)
            {
                previewCtrl.StopTimer();
            }
        }

        // マウスオーバー処理
        private void OnMouseOver(object obj)
        {
            // Maps the modifier keys captured at mouse-enter to a pane code: none → 1, Shift → 2,
            // Ctrl → 3, Alt → 4. Any combination stays −1. Preview runs only when the code equals
            // the autoPreview setting, so for example autoPreview 2 previews only while Shift was
            // held.
            int previewPane = -1;        // -1:無し 0>:あり
            if (keyboardModifier == ModifierKeys.None)
            {
                previewPane = 1;
            }
            else if (keyboardModifier == ModifierKeys.Shift)
            {
                previewPane = 2;
            }
            else if (keyboardModifier == ModifierKeys.Control)
            {
                previewPane = 3;
            }
            else if (keyboardModifier == ModifierKeys.Alt)
            {
                previewPane = 4;
            }

            // An autoPreview value that no code maps to, such as 0, never matches, which turns
            // hover preview off.
            if (setting.xmlRoot.autoPreview == previewPane)
            {
                string guid = null;
                // Get returns the pending guid and stops the timer in one locked step, so a
                // concurrent mouse-leave cannot leave a half-updated state.
                lock (previewCtrl)
                {
                    // タイマーが切れたので再生準備する
                    guid = previewCtrl.Get();
                }
                // A null guid means the mouse left before the timer fired.
                if (guid != null)
                {
                    try
                    {
                        // デリゲートで再生する (テーブルは UI スレッドでだけ読む)
                        this.Dispatcher.Invoke(new Action(() =>
                        {
                            // The row lookup and Play both touch the bound table and create
                            // windows, so they run on the UI thread through Invoke, which blocks
                            // this timer thread until they finish.
                            var row = myDataSet.contentTable.Rows.Find(guid);
                            Play(row, false);
                        }));
                    }
                    catch (Exception e)
                    {
                        logger.Error(e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Each thumbnail loads its picture once its element is loaded, using the media type and
        /// guid bound to the ImageEx.
        /// </summary>
        private void ThumbnailImage_Loaded(object sender, RoutedEventArgs e)
        {
            var item = (ImageEx)e.Source;
            SetImageSource(item, (MediaType)item.MediaType, item.Guid);
        }

        // メディアの種類に応じた画像を表示する
        private void SetImageSource(Image image, MediaType mediaType, string guid)
        {
            // Chooses the picture by media type. Images show the file itself and videos show their
            // saved thumbnail. Audio shows an embedded picture or a music icon. Anything else
            // tries an embedded picture, then the shell's file icon, then a stop icon. Errors are
            // only logged, and the previous source is kept.
            try
            {
                DataRow row;
                switch (mediaType)
                {
                    // GetContentPath is called without messages and returns null when the drive is
                    // missing or the file is gone.
                    case MediaType.MEDIA_IMAGE:
                        // 画像ファイルそのものを表示する
                        row = myDataSet.contentTable.Rows.Find(guid);
                        SetImageSource(image, GetContentPath(row, false));
                        break;
                    // Video thumbnails are read from the path derived from the guid.
                    // SetImageSource(Image, string) shows the stop icon when that file does not
                    // exist.
                    case MediaType.MEDIA_VIDEO:
                        // 作成済みのサムネイルを表示する
                        SetImageSource(image, setting.GetThumbnailPath(guid));
                        break;
                    // Falls back to the music icon, drawn at its own size, when the row has no
                    // embedded picture or it cannot be read.
                    case MediaType.MEDIA_AUDIO:
                        row = myDataSet.contentTable.Rows.Find(guid);
                        if (!SetIncludedPicture(row, image))
                        {
                            image.Source = ((Image)FindResource("imgMusic")).Source;
                            image.Stretch = Stretch.None;
                        }
                        break;
                    // The shell icon and stop icon are small, so Stretch.None keeps them at their
                    // own size.
                    default:
                        row = myDataSet.contentTable.Rows.Find(guid);
                        if (!SetIncludedPicture(row, image))
                        {
                            if (!SetShellIcon(image, GetContentPath(row, false)))
                            {
                                image.Source = ((Image)FindResource("imgStop")).Source;
                            }
                            image.Stretch = Stretch.None;
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                logger.Error(e.Message);
            }
        }

        // ファイルに埋め込まれた画像を表示する
        private bool SetIncludedPicture(DataRow row, Image image)
        {
            // Tries this only when the haspicture column equals a boxed long 1; a value of another
            // numeric type does not match. A picture loaded here that is smaller than both minimum
            // bounds is shown unstretched.
            var result = false;
            if (row["haspicture"].Equals(1L))
            {
                var path = GetContentPath(row, false);
                // image is passed by ref to match the called method's signature, and the method
                // sets the image source on success.
                result = Metadata.SetPictureStream(path, ref image);
                if (result && image.Source.Width < MIN_THUMBNAIL_WIDTH && image.Source.Height < MIN_THUMBNAIL_HEIGHT)
                {
                    image.Stretch = Stretch.None;
                }
            }
            return result;
        }

        /// <summary>
        /// An empty path leaves the image unchanged. A missing file shows the stop icon.
        /// </summary>
        private void SetImageSource(Image image, string imagePath)
        {
            if (imagePath.Length > 0)
            {
                if (!File.Exists(imagePath))
                {
                    image.Source = ((Image)FindResource("imgStop")).Source;
                    image.Stretch = Stretch.None;
                }
                else
                {
                    // The stream is opened read-only and closed by the using block once the bitmap
                    // is built.
                    using (var stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read))
                    {
                        var frame = BitmapFrame.Create(stream);
                        // Copies the decoded frame into a new bitmap before the stream closes, so
                        // the shown picture no longer reads from the file. Freeze makes the bitmap
                        // read-only.
                        image.Source = new WriteableBitmap(frame);
                        image.Source.Freeze();
                        // Both dimensions must fall below the minimums for Stretch.None to apply.
                        // A 100×200 image is still stretched, because its height is not below 120.
                        if (image.Source.Width < MIN_THUMBNAIL_WIDTH && image.Source.Height < MIN_THUMBNAIL_HEIGHT)
                        {
                            image.Stretch = Stretch.None;
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Registers one file and returns whether a row was inserted or, for a duplicate that is
        /// kept, whether its thumbnail was rebuilt. currentAddMode carries the user's duplicate
        /// choice from file to file within a batch. With workerThread true, dialogs and inserts are
        /// sent to the UI thread.
        /// </summary>
        public bool AddContent(string volumeSerial, string path, ref AddMode currentAddMode, bool workerThread)
        {
            // bSkip means "do not insert a row", which is used for duplicates the user chose to
            // keep. bResult ends as the insert result or, when no insert runs, the thumbnail
            // result.
            var bResult = false;
            var bSkip = false;

            // ContentItem に格納するメタデータを取得
            var item = new ContentItem();
            // Metadata read from the file fills item before the path-derived fields below
            // overwrite their parts.
            Metadata.GetMetadata(path, ref item);

            // GUID を決定する
            item.guid = Guid.NewGuid();

            // パスからドライブ、フォルダ、ファイル名を取り出す
            string drive;
            string folder;
            string filename;
            // For C:\v\a.mp4, drive is null, folder is \v and filename is a.mp4. For
            // \\srv\share\a.mp4, drive is srv, folder is \share and filename is a.mp4.
            SplitPath(path, out drive, out folder, out filename);

            // ボリューム識別子がドライブ以外の場合は、
            // ドライブではなくネットワークコンピュータ名が返る
            if (drive == null)
            {
                item.volumeserial = volumeSerial;
            }
            else
            {
                // A UNC path is keyed by its computer name instead of the volume serial passed in.
                item.volumeserial = drive;
            }

            item.folder = folder;
            item.filename = filename;

            // The leading dot is removed and the text lower-cased, so "Clip.MP4" stores the format
            // as "mp4".
            var extension = Path.GetExtension(path).ToLower();
            if (extension.Length > 0 && extension[0] == '.')
            {
                extension = extension.Substring(1);
            }
            item.format = extension;

            var info = new FileInfo(path);
            item.fileSize = info.Length;

            // The local file times and the current time are only labelled as UTC; SpecifyKind does
            // not convert them.
            item.created = DateTime.SpecifyKind(info.CreationTime, DateTimeKind.Utc);
            item.modified = DateTime.SpecifyKind(info.LastWriteTime, DateTimeKind.Utc);
            item.registered = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Utc);

            // サムネイル画像のパスを決定する
            var thumbnailPath = setting.GetThumbnailPath(item.guid.ToString());

            // 該当するファイルがあるか問い合わせる
            var hitGuid = myDataSet.FindGuid(item);
            // A match means the file is already registered. Its existing guid is then used for the
            // thumbnail path, so a rebuilt thumbnail replaces the old one instead of creating an
            // orphan file.
            if (hitGuid != null)
            {
                // In ADD_ALL mode duplicates are neither asked about nor inserted again; only
                // their thumbnail is rebuilt.
                if (currentAddMode == AddMode.ADD_ALL)
                {
                    // ADD ALL モードで登録済みファイルを発見した場合、
                    // レコードは追加しない
                    bSkip = true;
                }
                else
                {
                    // SKIP_ALL acts like a dialog that was already answered, so the switch below
                    // returns false without asking.
                    var dlgResult = false;
                    if (currentAddMode == AddMode.SKIP_ALL)
                    {
                        dlgResult = true;
                    }
                    else
                    {
                        // A ref parameter cannot be captured by a lambda, so the dialog's choice
                        // is copied through the local newMode and written back after Invoke
                        // returns. Invoke blocks the worker until the dialog closes.
                        if (workerThread)
                        {
                            // 別スレッドで動いているのでメインスレッドでダイアログを起動する
                            AddMode newMode = currentAddMode;
                            // The dialog must be owned by this window and run on its thread, so it
                            // is shown through the dispatcher.
                            this.Dispatcher.Invoke(new Action(() =>
                            {
                                var skipForm = new SkipForm(path);
                                skipForm.Owner = this;
                                dlgResult = skipForm.ShowDialog().Equals(true);
                                newMode = skipForm.addMode;
                            }));
                            // The mode chosen here, such as SKIP_ALL, carries on to the remaining
                            // files of the batch through the ref parameter.
                            currentAddMode = newMode;
                        }
                        else
                        {
                            // メインスレッドで動いているので
                            var skipForm = new SkipForm(path);
                            skipForm.Owner = this;
                            dlgResult = skipForm.ShowDialog().Equals(true);
                            currentAddMode = skipForm.addMode;
                        }
                    }
                    // SKIP and SKIP_ALL return false with no thumbnail work. ADD and ADD_ALL keep
                    // going but set bSkip, so only the thumbnail is rebuilt.
                    if (dlgResult)
                    {
                        // Any other mode value falls through with bSkip unchanged, which leads to
                        // a new row for the duplicate.
                        switch (currentAddMode)
                        {
                            case AddMode.SKIP:
                            case AddMode.SKIP_ALL:
                                logger.Info("SkipContent: " + path);
                                return false;
                            case AddMode.ADD:
                            case AddMode.ADD_ALL:
                                bSkip = true;
                                break;
                        }
                    }
                    else
                    {
                        // ダイアログを閉じた場合は飛ばす (登録済みの行を二重に追加しない)
                        logger.Info("SkipContent: " + path);
                        return false;
                    }
                }
                // サムネイルは既存を使用する
                thumbnailPath = setting.GetThumbnailPath(hitGuid);
            }
            // Skipped duplicates have already returned, so this logs both new files and kept
            // duplicates.
            logger.Info("AddContent: " + path);

            var results = "";
            // Undefined media types also get a thumbnail attempt. When a thumbnail file then
            // exists, the file is treated as video.
            if (item.mediaType == MediaType.MEDIA_VIDEO || item.mediaType == MediaType.MEDIA_UNDEFINED)
            {
                // ffmpeg.exe でサムネイルを作成します
                if (CreateThumbnail(path, false, thumbnailPath, out results))
                {
                    bResult = true;
                    // Both conditions are needed: ffmpeg must succeed and the output file must be
                    // present before the type is promoted to video.
                    if (item.mediaType == MediaType.MEDIA_UNDEFINED && File.Exists(thumbnailPath))
                    {
                        item.mediaType = MediaType.MEDIA_VIDEO;
                    }
                }
            }
            // Only new files reach the insert. For duplicates, bResult stays the thumbnail result
            // from above.
            if (!bSkip)
            {
                // results is non-empty only when CreateThumbnail ran with getMetadata true. The
                // ffmpeg stream text then overrides title, duration and video size.
                if (results.Length > 0)
                {
                    ParseFFMpegResult(ref item, results);
                }
                // The table is bound to the list views, so rows must be added on the UI thread;
                // Invoke blocks the worker until the insert ends.
                if (workerThread)
                {
                    // 一覧に結び付いたテーブルなので、行の追加はメインスレッドで行う
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        bResult = myDataSet.InsertContentRow(item);
                    }));
                }
                else
                {
                    bResult = myDataSet.InsertContentRow(item);
                }
                // When the insert fails, the thumbnail just created under the new guid is deleted,
                // so it does not stay behind with no row.
                if (!bResult && item.mediaType == MediaType.MEDIA_VIDEO)
                {
                    try
                    {
                        System.IO.File.Delete(thumbnailPath);
                    }
                    catch (Exception)
                    {
                        // 仕掛かり中でもなるべく削除したいので
                        // 失敗しても知らんぷりします
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// Runs the ffmpeg executable from the app folder to write one frame about 1 second into
        /// the file, scaled to 160 pixels wide with the height keeping the aspect ratio (-1). -y
        /// overwrites an existing thumbnail. Returns true only for exit code 0. Launch failures are
        /// logged and give false.
        /// </summary>
        private bool CreateThumbnail(string contentPath, bool getMetadata, string thumbnailPath, out string results)
        {
            var result = false;
            results = "";

            var psi = new ProcessStartInfo();
            // The executable is expected beside the application in appFolder. A missing file makes
            // Start throw, which the catch below logs.
            psi.FileName = setting.appFolder + @"\ffmpeg.exe";
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = false;
            psi.RedirectStandardOutput = false;
            // Standard error is redirected only when metadata is wanted, because ffmpeg prints the
            // stream description there.
            psi.RedirectStandardError = getMetadata;
            if (getMetadata)
            {
                psi.StandardErrorEncoding = Encoding.UTF8;
            }
            psi.CreateNoWindow = true;
            // The paths are put in double quotes so spaces survive. A path that contains a double
            // quote would break the argument list.
            psi.Arguments = string.Format("-y -i \"{0}\" -f image2 -ss 1 -frames 1 -vf scale=160:-1 \"{1}\"",
                contentPath, thumbnailPath);
            try
            {
                var process = new Process();
                process.StartInfo = psi;
                if (!process.Start())
                {
                    logger.Error("ffmpeg.exeの起動に失敗しました。");
                }
                else
                {
                    if (getMetadata)
                    {
                        // Standard error is read to the end before WaitForExit. Waiting first
                        // could block forever once the redirected pipe's buffer fills.
                        results = process.StandardError.ReadToEnd();
                    }
                    process.WaitForExit();
                    var retCode = process.ExitCode;
                    process.Close();
                    // Any non-zero exit code, for an unsupported format or a denied access, counts
                    // as failure and is logged with the path.
                    result = retCode == 0;
                    if (!result)
                    {
                        logger.Error("サポートしていない動画、またはアクセス権限がありません: " + contentPath);
                    }
                }
            }
            catch (Exception x)
            {
                logger.Error(x.Message);
            }

            return result;
        }

        // パスをドライブ、フォルダ、ファイル名に分割する

        public void SplitPath(string path, out string drive, out string folder, out string filename)
        {
            // drive is set only for UNC paths; local paths lose their "X:" prefix and keep drive
            // null. Paths of 2 characters or fewer become the filename with an empty folder.
            drive = null;
            // The length check comes before path[1] is read, so "C:" alone does not reach the
            // index test.
            if (path.Length > 2)
            {
                // Only the two-character drive prefix is dropped, so folder starts with a
                // backslash, for example \videos.
                if (path[1] == ':')
                {
                    // ローカルドライブ
                    path = path.Substring(2);
                }
                else if (path.StartsWith(@"\\"))
                {
                    // ネットワークコンピュータ
                    var posSlash = path.IndexOf('\\', 2);
                    // A UNC path with no backslash after the computer name is left whole and drive
                    // stays null.
                    if (posSlash > 0)
                    {
                        drive = path.Substring(2, posSlash - 2);
                        path = path.Substring(posSlash);
                    }
                }
                // For a file in the root of a drive, such as "\a.mp4", GetDirectoryName returns
                // "\".
                folder = Path.GetDirectoryName(path);
                filename = Path.GetFileName(path);
            }
            else
            {
                folder = "";
                filename = path;
            }
        }

        /// <summary>
        /// Reads only the lines after "Input #0" and stops at "Output #0", so output stream lines
        /// never override input values. Each line is tried as a title, then as a duration, then as
        /// a video size, and the first non-empty match wins. A later matching line overwrites an
        /// earlier value.
        /// </summary>
        private void ParseFFMpegResult(ref ContentItem item, string results)
        {
            var bInput = false;
            var lines = results.Split('\n');
            foreach (var text in lines)
            {
                var line = text.Trim();
                // The lines are trimmed first, so the indented metadata lines still match by
                // prefix.
                if (line.StartsWith("Input #0"))
                {
                    bInput = true;
                }
                else if (line.StartsWith("Output #0"))
                {
                    break;
                }
                else if (bInput)
                {
                    // Only a line that starts with "title" matches. The value is everything after
                    // the first colon.
                    var strMeta = ExtractMeta(line, "title");
                    if (strMeta != null)
                    {
                        item.title = strMeta;
                    }
                    else
                    {
                        // A duration of 0 counts as "not a duration line". A file whose true
                        // length is 0 therefore leaves item.duration unchanged.
                        var duration = ExtractDuration(line);
                        if (duration != 0)
                        {
                            item.duration = duration;
                        }
                        else
                        {
                            var videoSize = ExtractVideoSize(line);
                            if (videoSize != 0)
                            {
                                item.videoSize = videoSize;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the trimmed text after the first colon of a line that starts with key, or null.
        /// "title           : Foo" gives "Foo". The colon is the first one in the whole line, so
        /// the key itself must not contain a colon before its value.
        /// </summary>
        private string ExtractMeta(string line, string key)
        {
            if (line.StartsWith(key))
            {
                // With key "Stream #0:", the first colon found is the one inside the key, so the
                // result starts with the stream index.
                var pos = line.IndexOf(':');
                if (pos > 0)
                {
                    return line.Substring(pos + 1).Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Converts "hh:mm:ss.cc" into milliseconds and returns 0 when the text does not fit.
        /// "00:00:11.72" gives ((0·3600)+(0·60)+11)·1000 + 72·10 = 11720.
        /// </summary>
        private int ExtractDuration(string line)
        {
            var strDuration = ExtractMeta(line, "Duration");
            if (strDuration != null)
            {
                // Duration: 00:00:11.72, start: 0.086667, bitrate: 632 kb/s
                if (strDuration.Length >= 11 && strDuration[2] == ':' && strDuration[5] == ':' && strDuration[8] == '.')
                {
                    try
                    {
                        // The fixed positions 2, 5 and 8 were checked above, so each substring
                        // here is exactly two digits wide.
                        var hh = int.Parse(strDuration.Substring(0, 2));
                        var mm = int.Parse(strDuration.Substring(3, 2));
                        var ss = int.Parse(strDuration.Substring(6, 2));
                        // Two digits of hundredths are multiplied by 10 to get milliseconds.
                        var cc = int.Parse(strDuration.Substring(9, 2)) * 10;

                        // Int arithmetic overflows only above about 596 hours, which a two-digit
                        // hour field cannot reach.
                        return ((hh * 60 * 60) + (mm * 60) + ss) * 1000 + cc;
                    }
                    catch (Exception e)
                    {
                        logger.Warn(e.Message);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Takes the third comma-separated part after "Video:" and parses its WIDTHxHEIGHT into one
        /// int with the width in the upper 16 bits. "640x360" gives (640&lt;&lt;16)+360 = 41943400.
        /// Audio streams and any parse error give 0.
        /// </summary>
        private int ExtractVideoSize(string line)
        {
            var result = 0;
            try
            {
                // Stream #0:0(eng): Video: h264 (High) (avc1 / 0x31637661), yuv420p, 640x360, 465 kb/s, 29.92 fps, 29.92 tbr, 600 tbn, 59.83 tbc (default)
                // Stream #0:0(und): Video: mpeg4 (Simple Profile) (mp4v / 0x7634706D), yuv420p, 1280x720 [SAR 1:1 DAR 16:9], 3087 kb/s, 30 fps, 30 tbr, 30 tbn, 30 tbc (default)
                var strVideoInfo = ExtractMeta(line, "Stream #0:");
                // found must be above 0, so "Video:" cannot start the text. After ExtractMeta the
                // text starts with the stream index, such as "0(eng): Video: …".
                if (strVideoInfo != null)
                {
                    var found = strVideoInfo.IndexOf("Video:");
                    if (found > 0)
                    {
                        // カンマで分割して、３つ目の部分を見る
                        var splittedString = strVideoInfo.Substring(found + 1).Split(',');
                        // Splitting starts one character after "Video:", so the first part is the
                        // codec description. With the sample line, the parts are the codec, "
                        // yuv420p" and " 640x360".
                        if (splittedString.Length >= 3)
                        {
                            // Anything after the first space is cut off, so "1280x720 [SAR 1:1 DAR
                            // 16:9]" becomes "1280x720" and packs to 83886800.
                            var strSize = splittedString[2].Trim();
                            found = strSize.IndexOf(' ');
                            if (found > 0)
                            {
                                strSize = strSize.Substring(0, found);
                            }
                            // found must be above 0, so a value that starts with 'x' gives no
                            // size.
                            found = strSize.IndexOf('x');
                            if (found > 0)
                            {
                                var width = Int32.Parse(strSize.Substring(0, found));
                                var height = Int32.Parse(strSize.Substring(found + 1));
                                // The height is added, not ORed, so a height of 65536 or more
                                // would spill into the width bits.
                                result = (width << 16) + height;
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
            }
            return result;
        }

        // ローカル・メディア・ドライブに動画を登録する

        private void MenuItemFile_Click(object sender, RoutedEventArgs e)
        {
            // Multi-select lets the user pick several files. The chosen files go through the same
            // AddFiles path as a drag-and-drop.
            var dlg = new Form.OpenFileDialog();
            dlg.FileName = "";
            dlg.InitialDirectory = "";
            dlg.Multiselect = true;
            // Filter index 1 limits the dialog to the video extensions; the second entry shows all
            // files.
            dlg.Filter = "動画ファイル(*.mp4;*.wmv;*.mov)|*.mp4;*.wmv;*mov|すべてのファイル(*.*)|*.*";
            dlg.FilterIndex = 1;
            dlg.Title = "追加するファイルを選択してください";
            dlg.RestoreDirectory = true;
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;

            // Form.DialogResult.OK is the Windows Forms result. Cancel adds nothing.
            if (dlg.ShowDialog() == Form.DialogResult.OK)
            {
                AddFiles(dlg.FileNames);
            }
        }

        /// <summary>
        /// The duplicate mode starts as ADD for each batch, so a SKIP_ALL or ADD_ALL choice lasts
        /// only until the batch ends. Files whose volume cannot be resolved are ignored without a
        /// message.
        /// </summary>
        private void AddFiles(string[] files)
        {
            var currentMode = AddMode.ADD;
            // The volume list is reloaded first, so newly attached drives can resolve paths. The
            // drive list view is rebuilt only when the list changed.
            if (volumes.Reload())
            {
                RefreshDriveListView();
            }
            foreach (string path in files)
            {
                // The volume is registered before its content, so a row's serial always has a
                // matching volume entry.
                var volume = volumes.PathToVolume(path);
                if (volume != null)
                {
                    // ファイルごとにそのボリュームを登録する (登録済みならそのまま)
                    volumes.AddToVolumeTable(volume);
                    // SKIP_ALL は登録済みのファイルを飛ばすだけで、残りのファイルは追加する
                    AddContent(volume.volumeSerial, path, ref currentMode, false);
                }
            }

            // The table is written back once after the whole batch, not after each file.
            myDataSet.UpdateContentTable();
            currentListView.Items.Refresh();
        }

        // ドライブを走査して新しい動画が見つかった場合に登録する

        public void MenuItemScan_Click(object sender, RoutedEventArgs e)
        {
            // The scan dialog is modal and adds contents itself. The views are refreshed only when
            // it reports a change.
            var scanDrive = new ScanDrive(this);
            scanDrive.Owner = this;
            scanDrive.ShowDialog();
            if (scanDrive.modified)
            {
                RefreshDriveListView();
                currentListView.Items.Refresh();
            }
        }

        #region Cleanup

        /// <summary>
        /// After a cleanup that changed data, the table is reloaded with the active quick-list
        /// query, if any, and the current filters are applied again.
        /// </summary>
        private void MenuItemClean_Click(object sender, RoutedEventArgs e)
        {
            var cleanup = new Cleanup(this);
            cleanup.Owner = this;
            cleanup.ShowDialog();
            if (cleanup.modified)
            {
                // reloadSql is passed, so a quick list that is showing stays in effect after the
                // reload.
                myDataSet.ReloadContentTable(reloadSql, true);
                ApplyFilter();
            }
        }

        #endregion

        #region Setting

        /// <summary>
        /// The settings dialog edits the extension table loaded from the dataset. Afterwards the
        /// category combo is rebuilt from the cached category list.
        /// </summary>
        public void MenuItemSetting_Click(object sender, RoutedEventArgs e)
        {
            var settingForm = new SettingForm(this.myDataSet);
            settingForm.LoadTable(setting.extensions);
            settingForm.Owner = this;
            settingForm.ShowDialog();
            RefreshCategoryComboBox();
        }

        /// <summary>
        /// Opens the same set/change password flow that the startup reset uses.
        /// </summary>
        public void MenuItemPassword_Click(object sender, RoutedEventArgs e)
        {
            SetPassword();
        }

        /// <summary>
        /// A non-empty entry is stored as its MD5 hash string. An empty entry is stored as "",
        /// which turns the startup password prompt off. Cancelling changes nothing.
        /// </summary>
        private void SetPassword()
        {
            // The dialog runs in change mode when a password is already stored.
            var bChangePassword = setting.xmlRoot.password.Length > 0;
            var setPassword = new SetPassword(bChangePassword);
            setPassword.Owner = this;
            if (setPassword.ShowDialog().Equals(true))
            {
                var strPassword = setPassword.Pass1Edit.Password;
                if (strPassword.Length > 0)
                {
                    strPassword = Common.MD5Hash(strPassword);
                }
                setting.xmlRoot.password = strPassword;
            }
        }
        #endregion

        #region Utility

        /// <summary>
        /// Shows the version dialog modally.
        /// </summary>
        private void MenuItemVersion_Click(object sender, RoutedEventArgs e)
        {
            var versionForm = new VersionForm();
            versionForm.Owner = this;
            versionForm.ShowDialog();
        }

        /// <summary>
        /// Zips the whole app data folder to a file the user chooses. Logging and the dataset are
        /// unloaded first, so their files are closed while the archive is built. Everything is then
        /// started and loaded again, including the content view.
        /// </summary>
        private void MenuItemLog_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Form.SaveFileDialog();
            // The suggested file name includes today's date in yyyyMMdd form.
            dlg.FileName = String.Format("JetFiler_{0}.zip", DateTime.Today.ToString("yyyyMMdd"));
            dlg.Filter = "ZIPファイル(*.zip)|*.zip";
            dlg.FilterIndex = 1;
            dlg.Title = "保存先のファイルを選択してください";
            if (dlg.ShowDialog() == Form.DialogResult.OK)
            {
                // ログファイルの書き込みを禁止する
                Unload();

                // A failed zip, such as a file that already exists or an unwritable target, is
                // reported, but the reload below still runs.
                try
                {
                    // Logging has been shut down by this point, so this logger call writes nothing
                    // until App.StartLog runs.
                    ZipFile.CreateFromDirectory(setting.appDataFolder, dlg.FileName);
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                    System.Windows.MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }

                // もういちどログを始めて、テーブルをロードする
                App.StartLog();
                // LoadTables creates new settings, dataset, volume and detector objects, and
                // ShowContentsView binds the views again. The licence and password checks do not
                // run again.
                LoadTables();
                ShowContentsView();
            }
        }

        /// <summary>
        /// Closing goes through Window_Closed, which closes the player windows and saves the
        /// layout.
        /// </summary>
        private void MenuItemExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion

        #region ContextMenu

        /// <summary>
        /// Plays the selection the way a hover preview does: the dedicated player in a normal
        /// window, with no play count update.
        /// </summary>
        private void MenuPreview_Click(object sender, RoutedEventArgs e)
        {
            Play(false);
        }

        /// <summary>
        /// A manual play follows the play-mode setting and records the play.
        /// </summary>
        private void MenuPlay_Click(object sender, RoutedEventArgs e)
        {
            Play(true);
        }

        /// <summary>
        /// Rebuilds the thumbnail for the selected video. With error messages on, GetContentPath
        /// reports a missing drive or file. A successful ffmpeg run overwrites the old thumbnail,
        /// and the list is refreshed to show it.
        /// </summary>
        private void MenuRecreate_Click(object sender, RoutedEventArgs e)
        {
            var row = (DataRowView)currentListView.SelectedItem;
            if (row != null)
            {
                // Only video rows have ffmpeg thumbnails. Other media types are ignored here.
                var mediaType = (MediaType)Common.ToInt32(row["mediatype"]);
                if (mediaType == MediaType.MEDIA_VIDEO)
                {
                    var path = GetContentPath(row.Row, true);
                    if (path != null)
                    {
                        string results;
                        var id = row["guid"].ToString();
                        var thumbnailPath = setting.GetThumbnailPath(id);
                        // Metadata is not requested, so only the thumbnail changes and the row is
                        // left as it is.
                        if (CreateThumbnail(path, false, thumbnailPath, out results))
                        {
                            currentListView.Items.Refresh();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Asks for confirmation once for the whole selection, then deletes item by item and stops
        /// at the first failure after showing its error. The items before the failure stay deleted.
        /// </summary>
        private void MenuDelete_Click(object sender, RoutedEventArgs e)
        {
            var count = currentListView.SelectedItems.Count;
            if (count > 0)
            {
                var confirm = new DeleteForm(count);
                confirm.Owner = this;
                if (confirm.ShowDialog().Equals(true))
                {
                    // The selection is copied into a list first, because removing rows changes
                    // SelectedItems while it would be enumerated.
                    var list = new List<DeleteItem>();
                    var deleteAll = confirm.DeleteAll;
                    foreach (DataRowView row in currentListView.SelectedItems)
                    {
                        var item = new DeleteItem();
                        item.guid = row["guid"].ToString();
                        // The drive letter is resolved now. An unmounted volume gives an empty
                        // string, which DeleteContent rejects when files are to be deleted.
                        item.drive = volumes.SerialToDriveLetter(row["volumeserial"].ToString());
                        item.folder = row["folder"].ToString();
                        item.filename = row["filename"].ToString();
                        list.Add(item);
                    }
                    foreach (var item in list)
                    {
                        string errMsg;
                        if (!DeleteContent(item, deleteAll, out errMsg))
                        {
                            var msg = String.Format("次のコンテンツは削除できません。\n　ドライブ: {0}\n　ファイル: {1}\\{2}\n\n{3}",
                                item.drive, item.folder, item.filename, errMsg);
                            System.Windows.MessageBox.Show(msg, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            // break stops the loop, so the remaining items are kept after the
                            // first error.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// With deleteAll, the media file is deleted first, and a failure returns before the row is
        /// touched. The row is then removed. When that succeeds, the table is saved and the
        /// thumbnail deleted, and a failure in either returns false after the row is already gone.
        /// errMsg is always set.
        /// </summary>
        private bool DeleteContent(DeleteItem item, bool deleteAll, out string errMsg)
        {
            // Without deleteAll only the catalogue entry and its thumbnail go; the media file
            // stays on disk.
            if (deleteAll)
            {
                // 動画ファイルを削除する
                if (item.drive.Length == 0)
                {
                    errMsg = "ドライブ/メディアが未接続/挿入されていないので削除できません。";
                    return false;
                }
                // The path is rebuilt as drive + folder + "\" + filename, the same form
                // GetContentPath uses.
                var path = String.Format("{0}{1}\\{2}", item.drive, item.folder, item.filename);
                try
                {
                    System.IO.File.Delete(path);
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                    errMsg = ex.Message;
                    return false;
                }
            }
            // テーブルのレコードを削除する
            if (myDataSet.DeleteContentRow(item.guid))
            {
                // サムネイル画像ファイルを削除する
                try
                {
                    // The table is written back before the thumbnail is deleted. A save failure is
                    // reported through errMsg.
                    myDataSet.UpdateContentTable();
                    var strPath = setting.GetThumbnailPath(item.guid);
                    // File.Delete does not throw for a file that does not exist, so a video that
                    // never had a thumbnail still succeeds here.
                    System.IO.File.Delete(strPath);
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                    errMsg = ex.Message;
                    return false;
                }
            }
            errMsg = "";
            return true;
        }

        /// <summary>
        /// Opens the folder of the selected file through the shell, only when its drive is mounted
        /// and the file exists. Otherwise GetContentPath shows why.
        /// </summary>
        private void MenuOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            var row = (DataRowView)currentListView.SelectedItem;
            if (row != null)
            {
                var path = GetContentPath(row.Row, true);
                if (path != null)
                {
                    Process.Start(Path.GetDirectoryName(path));
                }
            }
        }

        /// <summary>
        /// Copies the full path to the clipboard without checking that it exists. For an unmounted
        /// volume the drive part is empty, so the text starts with the folder.
        /// </summary>
        private void MenuCopyPath_Click(object sender, RoutedEventArgs e)
        {
            var row = (DataRowView)currentListView.SelectedItem;
            if (row != null)
            {
                var data = row.Row;
                var serial = data["volumeserial"].ToString();
                var drive = volumes.SerialToDriveLetter(serial);
                var path = String.Format("{0}{1}\\{2}", drive, row.Row["folder"].ToString(), data["filename"].ToString());
                System.Windows.Clipboard.SetDataObject(path);
            }
        }

        #endregion

        #region LV/TV

        /// <summary>
        /// Double-clicking a row or tile plays it manually.
        /// </summary>
        private void ContentsView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Play(true);
        }
        #endregion

        #region Preview

        /// <summary>
        /// Only a left double-click on the preview image plays the item.
        /// </summary>
        private void PropThumbnailImg_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (e.ClickCount == 2)
                {
                    // プレビュー画面上をダブルクリックしたので、
                    // 再生する
                    Play(true);
                }
            }
        }

        /// <summary>
        /// Plays the selected row. After a successful manual play, the property panel is reloaded
        /// so the new play count and last-play time show.
        /// </summary>
        private void Play(bool manual)
        {
            var row = (DataRowView)currentListView.SelectedItem;
            // Play runs only when a row is selected. SetMetadata runs only when Play reports
            // success.
            if (row != null && Play(row.Row, manual))
            {
                if (manual)
                {
                    SetMetadata(row);
                }
            }
        }

        /// <summary>
        /// Resolves the row's path, then opens it. A manual play in DEFAULT mode uses the shell's
        /// associated application. Otherwise the file's extension picks a player from the extension
        /// table. A manual success updates the play record. Returns false for a missing file, an
        /// unknown extension, or a launch error.
        /// </summary>
        public bool Play(DataRow row, bool manual)
        {
            var result = false;

            // Messages are shown only for manual plays, so a hover preview of a missing file fails
            // without a message.
            var path = GetContentPath(row, manual);
            if (path != null)
            {
                // 既定のプレイヤーで再生する
                if (manual && setting.xmlRoot.playMode == (int)PlayMode.DEFAULT)
                {
                    // UseShellExecute opens the file with whatever application the system
                    // associates with it.
                    var psi = new ProcessStartInfo(path);
                    psi.RedirectStandardError = false;
                    psi.RedirectStandardOutput = false;
                    psi.UseShellExecute = true;
                    var process = new Process();
                    process.StartInfo = psi;
                    try
                    {
                        process.Start();
                        result = true;
                    }
                    catch (Exception x)
                    {
                        logger.Error(x.Message);
                    }
                }
                else
                {
                    // A file with no extension plays nothing, and the method returns false.
                    var extension = Path.GetExtension(path).ToLower();
                    if (extension.Length > 0)
                    {
                        if (extension[0] == '.')
                        {
                            extension = extension.Substring(1);
                        }

                        PlayerType playerType;
                        string playerArgs;
                        // An extension that is not in the table leaves result false, so nothing
                        // plays.
                        if (setting.FindExtensionInfo(extension, out playerType, out playerArgs))
                        {
                            // Previews always open in a normal window. FULLSCREEN maximises the
                            // player only for manual plays.
                            var state = WindowState.Normal;
                            if (manual)
                            {
                                if (setting.xmlRoot.playMode == (int)PlayMode.FULLSCREEN)
                                {
                                    state = WindowState.Maximized;
                                }
                            }
                            // 専用プレヤーで再生する
                            switch (playerType)
                            {
                                // Each dedicated player window is created once, then shown, sized
                                // and given the file. The same instance is reused for later plays
                                // of that player type.
                                case PlayerType.PLAYER_WMP:
                                    if (wmpWindow == null)
                                    {
                                        wmpWindow = new WmpWindow();
                                    }
                                    wmpWindow.Owner = this;
                                    wmpWindow.Show();
                                    wmpWindow.WindowState = state;
                                    wmpWindow.Play(path);
                                    result = true;
                                    break;
                                case PlayerType.PLAYER_FLASH:
                                    if (flashWindow == null)
                                    {
                                        flashWindow = new FlashWindow();
                                    }
                                    flashWindow.Owner = this;
                                    flashWindow.Show();
                                    flashWindow.WindowState = state;
                                    flashWindow.Play(path);
                                    result = true;
                                    break;
                                case PlayerType.PLAYER_QT:
                                    if (qtWindow == null)
                                    {
                                        qtWindow = new QtWindow();
                                    }
                                    qtWindow.Owner = this;
                                    qtWindow.Show();
                                    qtWindow.WindowState = state;
                                    qtWindow.Play(path);
                                    result = true;
                                    break;
                                case PlayerType.PLAYER_VLC:
                                    if (vlcWindow == null)
                                    {
                                        vlcWindow = new VlcWindow();
                                    }
                                    vlcWindow.Owner = this;
                                    vlcWindow.Show();
                                    vlcWindow.WindowState = state;
                                    vlcWindow.Play(path);
                                    result = true;
                                    break;
                                // The user's command template has %1 replaced by the path and is
                                // then split at the first unquoted space. The template
                                // `"C:\p\x.exe" "%1"` gives cmd `"C:\p\x.exe"` and args
                                // `"D:\v\a.mp4"`.
                                case PlayerType.PLAYER_OTHER:
                                    try
                                    {
                                        string cmd;
                                        string args;
                                        SplitCommand(playerArgs.Replace("%1", path), out cmd, out args);
                                        System.Diagnostics.Process.Start(cmd, args);
                                        result = true;
                                    }
                                    catch (Exception x)
                                    {
                                        logger.Error(x.Message);
                                    }
                                    break;
                            }
                        }
                    }
                }
                // Only a manual play that started records the play count and time, then refreshes
                // the list.
                if (manual)
                {
                    if (result)
                    {
                        myDataSet.UpdatePlayRecord(row);
                        currentListView.Items.Refresh();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Builds drive + folder + "\" + filename from the row's volume serial and returns null
        /// when the row is null, the volume is not mounted or the file does not exist. With
        /// showErrorMsg true, the last two cases show a message. If the drive letter is "D:",
        /// folder \v and file a.mp4 give D:\v\a.mp4.
        /// </summary>
        private string GetContentPath(DataRow row, bool showErrorMsg)
        {
            string path = null;
            if (row != null)
            {
                var serial = row["volumeserial"].ToString();
                var drive = volumes.SerialToDriveLetter(serial);
                // An empty drive letter means the volume is not attached. The message names the
                // serial and its stored label so the user can find the media.
                if (drive.Length == 0)
                {
                    // ドライブがマウントされていない場合
                    if (showErrorMsg)
                    {
                        var msg = string.Format("ドライブ/メディアを参照できません。\n次のドライブ/メディアを接続/挿入してから再度実行してください。\n　シリアル: {0}\n　ラベル　: {1}", serial, volumes.GetVolumeLabel(serial));
                        Form.MessageBox.Show(msg, "Error", Form.MessageBoxButtons.OK, Form.MessageBoxIcon.Hand);
                    }
                }
                else
                {
                    path = String.Format("{0}{1}\\{2}", drive, row["folder"].ToString(), row["filename"].ToString());
                    // The file must exist for a path to be returned, so callers can use a non-null
                    // result directly.
                    if (!File.Exists(path))
                    {
                        if (showErrorMsg)
                        {
                            var msg = String.Format("ファイル \"{0}\" が見つかりません。", path);
                            Form.MessageBox.Show(msg, "Error", Form.MessageBoxButtons.OK, Form.MessageBoxIcon.Hand);
                        }
                        path = null;
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// Returns the first column of the selected row as the guid, or null when nothing is
        /// selected. This relies on guid being column 0 of the content table.
        /// </summary>
        private string GetCurrentGuid()
        {
            var data = (DataRowView)currentListView.SelectedItem;
            if (data == null)
            {
                return null;
            }
            return data.Row.ItemArray[0].ToString();
        }
        #endregion

        #region Metadata

        /// <summary>
        /// Ignored while a tab switch sets the selection. Otherwise the row being left is saved
        /// first: UpdateMetadata writes only when edits are pending. The panel is then loaded for a
        /// single selection and cleared and disabled for none or several.
        /// </summary>
        private void ContentsView_SelectionChanged(object sender, SelectionChangedEventArgs evnt)
        {
            if (!internalViewChange)
            {
                // Only the first removed row is saved, since the panel only ever edits one row.
                if (evnt.RemovedItems.Count > 0)
                {
                    UpdateMetadata((DataRowView)evnt.RemovedItems[0]);
                }
                if (currentListView.SelectedItems.Count == 1)
                {
                    PropertyPanel.IsEnabled = true;
                    SetMetadata((DataRowView)currentListView.SelectedItem);
                }
                else
                {
                    PropertyPanel.IsEnabled = false;
                    SetMetadata(null);
                }
            }
        }

        /// <summary>
        /// The five property boxes act as a cumulative star rating. Checking star n checks every
        /// lower star, and unchecking star n unchecks every higher one. Unchecking star 1 clears
        /// all five, which is a rating of 0.
        /// </summary>
        private void PropertyRate1CB_Click(object sender, RoutedEventArgs e)
        {
            // Checking star 1 needs no other change, because no star is lower.
            if (!PropertyRate1CB.IsChecked.Equals(true))
            {
                PropertyRate2CB.IsChecked = false;
                PropertyRate3CB.IsChecked = false;
                PropertyRate4CB.IsChecked = false;
                PropertyRate5CB.IsChecked = false;
            }
            EnableMetadataUpdate(true);
        }

        private void PropertyRate2CB_Click(object sender, RoutedEventArgs e)
        {
            // Star 2 checked implies star 1. Unchecked clears stars 3 to 5.
            if (PropertyRate2CB.IsChecked.Equals(true))
            {
                PropertyRate1CB.IsChecked = true;
            }
            else
            {
                PropertyRate3CB.IsChecked = false;
                PropertyRate4CB.IsChecked = false;
                PropertyRate5CB.IsChecked = false;
            }
            EnableMetadataUpdate(true);
        }

        private void PropertyRate3CB_Click(object sender, RoutedEventArgs e)
        {
            if (PropertyRate3CB.IsChecked.Equals(true))
            {
                PropertyRate1CB.IsChecked = true;
                PropertyRate2CB.IsChecked = true;
            }
            else
            {
                PropertyRate4CB.IsChecked = false;
                PropertyRate5CB.IsChecked = false;
            }
            EnableMetadataUpdate(true);
        }

        private void PropertyRate4CB_Click(object sender, RoutedEventArgs e)
        {
            if (PropertyRate4CB.IsChecked.Equals(true))
            {
                PropertyRate1CB.IsChecked = true;
                PropertyRate2CB.IsChecked = true;
                PropertyRate3CB.IsChecked = true;
            }
            else
            {
                PropertyRate5CB.IsChecked = false;
            }
            EnableMetadataUpdate(true);
        }

        /// <summary>
        /// Star 5 has no higher stars, so unchecking it changes nothing else.
        /// </summary>
        private void PropertyRate5CB_Click(object sender, RoutedEventArgs e)
        {
            if (PropertyRate5CB.IsChecked.Equals(true))
            {
                PropertyRate1CB.IsChecked = true;
                PropertyRate2CB.IsChecked = true;
                PropertyRate3CB.IsChecked = true;
                PropertyRate4CB.IsChecked = true;
            }
            EnableMetadataUpdate(true);
        }

        /// <summary>
        /// Any typing, selection or key press in the property panel marks it as edited. SetMetadata
        /// fills the fields under internalEditChange, so its own changes do not count.
        /// </summary>
        private void Common_TextChanged(object sender, TextChangedEventArgs e)
        {
            EnableMetadataUpdate(true);
        }

        private void Common_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            EnableMetadataUpdate(true);
        }

        private void Common_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            EnableMetadataUpdate(true);
        }

        private void Common_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            EnableMetadataUpdate(true);
        }

        /// <summary>
        /// Saves the panel into the selected row. UpdateMetadata writes only if the buttons were
        /// enabled, meaning an edit is pending.
        /// </summary>
        private void UpdateMetaBtn_Click(object sender, RoutedEventArgs e)
        {
            UpdateMetadata((DataRowView)currentListView.SelectedItem);
        }

        /// <summary>
        /// Reloads the row's saved values over the edits, then disables the buttons.
        /// </summary>
        private void CancelMetaBtn_Click(object sender, RoutedEventArgs e)
        {
            SetMetadata((DataRowView)currentListView.SelectedItem);
            EnableMetadataUpdate(false);
        }

        /// <summary>
        /// Enables or disables the update and cancel buttons and returns whether they were enabled
        /// before. Requests to enable are ignored during a programmatic fill, but disabling always
        /// applies. UpdateMetadata uses the return value as its "edits pending" test.
        /// </summary>
        private bool EnableMetadataUpdate(bool enable)
        {
            // The previous state is read before any change, so a disable call returns whether
            // edits were pending.
            var wasEnabled = UpdateMetaBtn.IsEnabled;
            // While internalEditChange is true, only enable = false gets past this check.
            if (!internalEditChange || !enable)
            {
                UpdateMetaBtn.IsEnabled = enable;
                CancelMetaBtn.IsEnabled = enable;
            }
            return wasEnabled;
        }

        /// <summary>
        /// Fills every panel field from the row, or clears them all for null. The guard flag is set
        /// for the whole method, so the resulting change events do not enable the update buttons.
        /// Any error while reading the row is logged and leaves the fields filled so far.
        /// </summary>
        private void SetMetadata(DataRowView view)
        {
            // The flag is reset at the end on both paths. The catch inside keeps an exception from
            // skipping the reset.
            internalEditChange = true;
            if (view != null)
            {
                try
                {
                    // Box n is checked when the converted rating is at least n, so a rating of 3
                    // checks boxes 1 to 3.
                    var nRate = Common.ToRating(view["rating"]);
                    PropertyRate1CB.IsChecked = (nRate >= 1);
                    PropertyRate2CB.IsChecked = (nRate >= 2);
                    PropertyRate3CB.IsChecked = (nRate >= 3);
                    PropertyRate4CB.IsChecked = (nRate >= 4);
                    PropertyRate5CB.IsChecked = (nRate >= 5);
                    TitleEdit.Text = view["title"].ToString();
                    SubtitleEdit.Text = view["subtitle"].ToString();
                    CommentEdit.Text = view["comment"].ToString();
                    CategoryCB.Text = view["category"].ToString();
                    DurationEdit.Text = Common.ToDuration(view["duration"]);
                    var strVideoInfo = new string[] { Common.VideoSizeToString(view["videosize"]), Common.FrameRateToString(view["videoframerate"]), Common.BitRateToString(view["videobitrate"]) };
                    VideoInfoEdit.Text = Common.StringArrayToCommaString(strVideoInfo);
                    var strAudioInfo = new string[] { Common.ChannelsToString(view["audiochannels"]), Common.SamplingRateToString(view["audiosamplingrate"]), Common.BitRateToString(view["audiobitrate"]) };
                    AudioInfoEdit.Text = Common.StringArrayToCommaString(strAudioInfo);
                    // The cast requires filesize to hold a long. The format adds thousands
                    // separators, so 1234567 becomes 1,234,567.
                    FileSizeEdit.Text = String.Format("{0:#,0}", (Int64)view["filesize"]);
                    CreatedTimeEdit.Text = Common.ToDateTime(view["created"]);
                    ModifiedTimeEdit.Text = Common.ToDateTime(view["modified"]);
                    RegisteredTimeEdit.Text = Common.ToDateTime(view["registered"]);
                    KeywordSelectListBox.Items.Clear();
                    // Keywords are stored separated by newlines. Empty pieces from leading,
                    // trailing or doubled newlines are skipped.
                    foreach (var keyword in view["keywords"].ToString().Split('\n'))
                    {
                        if (keyword.Length > 0)
                        {
                            var textBlock = new TextBlock();
                            textBlock.Text = keyword;
                            KeywordSelectListBox.Items.Add(textBlock);
                        }
                    }
                    // The drive field shows a readable volume name instead of the raw serial.
                    DriveEdit.Text = ToDriveMediaName(view);
                    FolderEdit.Text = view["folder"].ToString();
                    FilenameEdit.Text = view["filename"].ToString();
                    PlayCountEdit.Text = view["playcount"].ToString();
                    LastPlayEdit.Text = Common.ToDateTime(view["lastplay"]);
                    // The preview image uses the same media-type rules as the thumbnails.
                    SetImageSource(PropThumbnailImg, (MediaType)Common.ToInt32(view["mediatype"]), view["guid"].ToString());
                }
                catch (Exception e)
                {
                    logger.Error(e.Message);
                }
            }
            else
            {
                // With no row, every field is cleared and the preview image removed.
                PropertyRate1CB.IsChecked = false;
                PropertyRate2CB.IsChecked = false;
                PropertyRate3CB.IsChecked = false;
                PropertyRate4CB.IsChecked = false;
                PropertyRate5CB.IsChecked = false;
                PropThumbnailImg.Source = null;
                TitleEdit.Text = "";
                SubtitleEdit.Text = "";
                CommentEdit.Text = "";
                CategoryCB.Text = "";
                DurationEdit.Text = "";
                VideoInfoEdit.Text = "";
                AudioInfoEdit.Text = "";
                FileSizeEdit.Text = "";
                CreatedTimeEdit.Text = "";
                ModifiedTimeEdit.Text = "";
                RegisteredTimeEdit.Text = "";
                KeywordSelectListBox.Items.Clear();
                DriveEdit.Text = "";
                FolderEdit.Text = "";
                FilenameEdit.Text = "";
                PlayCountEdit.Text = "";
                LastPlayEdit.Text = "";
            }
            internalEditChange = false;
        }

        /// <summary>
        /// Network entries show as \\name. Fixed drives show their mount point. Other volumes show
        /// "mount (label:serial)", or "未接続 (label:serial)" when not attached. An unknown serial
        /// that is not a network name gives an empty string.
        /// </summary>
        private static string ToDriveMediaName(DataRowView view)
        {
            var strMediaName = "";
            var strSerial = view["volumeserial"].ToString();
            // FindVolume returns null for serials with no volume entry. Network computer names are
            // stored as such serials.
            var volume = volumes.FindVolume(strSerial);
            if (volume == null)
            {
                // ネットワークコンピュータの場合
                if (volumes.IsNetworkDrive(strSerial))
                {
                    strMediaName = "\\\\" + strSerial;
                }
            }
            else if (volume.driveType == DriveType.Fixed)
            {
                // Fixed drives show only their mount point, with no label or serial.
                strMediaName = volume.mountPoint;
            }
            else
            {
                // An empty or null mount point means the removable volume is not attached.
                if (volume.mountPoint == null || volume.mountPoint.Length == 0)
                {
                    strMediaName = String.Format("未接続 ({0}:{1})", volume.volumeLabel, volume.volumeSerial);
                }
                else
                {
                    strMediaName = String.Format("{0} ({1}:{2})", volume.mountPoint, volume.volumeLabel, volume.volumeSerial);
                }
            }
            return strMediaName;
        }

        /// <summary>
        /// Writes the panel back only when edits were pending, then disables the buttons. The row
        /// fields are set, the table is saved, and only after a successful save are the tags and
        /// fields written into the media file. The category and keyword lists are refreshed when
        /// those values changed. Errors are logged.
        /// </summary>
        private void UpdateMetadata(DataRowView view)
        {
            // EnableMetadataUpdate(false) runs first and reports whether edits were pending, so
            // the buttons are disabled even when view is null.
            if (EnableMetadataUpdate(false) && view != null)
            {
                try
                {
                    // Editコントロールの内容を一旦 item に入れる
                    var item = new ContentItem();

                    // The highest checked star sets the stored value: 5→99, 4→75, 3→50, 2→25, 1→1,
                    // none→0. These are the same values the rating filter matches.
                    var rating = 0;
                    if (PropertyRate5CB.IsChecked.Equals(true))
                    {
                        rating = 99;
                    }
                    else if (PropertyRate4CB.IsChecked.Equals(true))
                    {
                        rating = 75;
                    }
                    else if (PropertyRate3CB.IsChecked.Equals(true))
                    {
                        rating = 50;
                    }
                    else if (PropertyRate2CB.IsChecked.Equals(true))
                    {
                        rating = 25;
                    }
                    else if (PropertyRate1CB.IsChecked.Equals(true))
                    {
                        rating = 1;
                    }
                    item.rating = rating;
                    item.title = TitleEdit.Text;
                    item.subtitle = SubtitleEdit.Text;
                    item.comment = CommentEdit.Text;
                    item.category = CategoryCB.Text;
                    // A tag still being typed in the top text box is committed first, so
                    // GetKeywords includes it.
                    AddTagActual();
                    item.keywords = GetKeywords();

                    // Each change test compares against the row's stored value before it is
                    // overwritten below.
                    var updateCategory = !item.category.Equals(view["category"].ToString());
                    var updateKeywords = !item.keywords.Equals(view["keywords"].ToString());

                    // Title, subtitle, comment and rating are always written. Category and
                    // keywords are written only when they differ.
                    view["title"] = item.title;
                    view["subtitle"] = item.subtitle;
                    view["comment"] = item.comment;
                    if (updateCategory)
                    {
                        view["category"] = item.category;
                    }
                    if (updateKeywords)
                    {
                        view["keywords"] = item.keywords;
                    }
                    view["rating"] = item.rating;
                    // The file's metadata is written only after the table save succeeds.
                    // GetContentPath may return null here when the drive or file is missing.
                    if (myDataSet.UpdateContentTable())
                    {
                        var path = GetContentPath(view.Row, false);
                        Metadata.SetMetadata(path, item);

                        // The cached lists are re-read before the refresh, because the refresh
                        // methods build from the caches.
                        if (updateCategory)
                        {
                            currentCategories = myDataSet.GetCategories();
                            RefreshCategoryComboBox();
                        }
                        if (updateKeywords)
                        {
                            currentKeywords = myDataSet.GetKeywords();
                            RefreshKeywordListBox();
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e.Message);
                }
            }
        }

        /// <summary>
        /// Commits any tag already being typed, then puts a new empty text box at the top. Only
        /// index 0 can ever hold the editing text box, which is the position AddTagActual checks.
        /// </summary>
        private void TagAddBtn_Click(object sender, RoutedEventArgs e)
        {
            // Committing first keeps two text boxes from stacking at the top of the list.
            AddTagActual();

            var textBox = new TextBox();
            textBox.KeyDown += new KeyEventHandler(TagEdit_KeyDown);
            // Adding an empty box already counts as an edit, even before any text is typed.
            KeywordSelectListBox.Items.Insert(0, textBox);
            EnableMetadataUpdate(true);
        }

        /// <summary>
        /// Removes the selected tag and marks the panel edited. Nothing happens when no tag is
        /// selected.
        /// </summary>
        private void TagDelBtn_Click(object sender, RoutedEventArgs e)
        {
            var index = KeywordSelectListBox.SelectedIndex;
            if (index >= 0)
            {
                KeywordSelectListBox.Items.RemoveAt(index);
                EnableMetadataUpdate(true);
            }
        }

        /// <summary>
        /// Return commits the tag being typed. Other keys only mark the panel edited through the
        /// common key handler.
        /// </summary>
        private void TagEdit_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                AddTagActual();
            }
        }

        /// <summary>
        /// When the first item is the editing text box, it is replaced with a TextBlock holding its
        /// text, or simply removed when empty. The list is unchanged when the first item is already
        /// a tag.
        /// </summary>
        private void AddTagActual()
        {
            if (KeywordSelectListBox.Items.Count > 0)
            {
                var item = KeywordSelectListBox.Items[0];
                // The exact type is compared, so only the text box added by TagAddBtn_Click
                // matches.
                if (item.GetType() == typeof(TextBox))
                {
                    var text = ((TextBox)item).Text;
                    KeywordSelectListBox.Items.RemoveAt(0);
                    if (text.Length > 0)
                    {
                        var textBlock = new TextBlock();
                        textBlock.Text = text;
                        KeywordSelectListBox.Items.Insert(0, textBlock);
                    }
                }
            }
        }

        /// <summary>
        /// Collects the committed tags, skipping any text box, sorts them and joins them with
        /// Common.StringListToString. Sorting gives one order for the same set of tags. An empty
        /// list gives "".
        /// </summary>
        private string GetKeywords()
        {
            if (KeywordSelectListBox.Items.Count > 0)
            {
                var list = new List<string>();
                foreach (var item in KeywordSelectListBox.Items)
                {
                    // A text box still in the list is left out here, so callers commit it with
                    // AddTagActual first.
                    if (item.GetType() == typeof(TextBlock))
                    {
                        list.Add(((TextBlock)item).Text);
                    }
                }
                list.Sort();

                return Common.StringListToString(list);
            }
            return "";
        }

        #endregion

        #region DriveDetector

        /// <summary>
        /// The drive list is redrawn only when the volume list reports that it changed.
        /// </summary>
        private void OnDriveArrived(object sender, DriveDetectorEventArgs e)
        {
            if (volumes.AddDrive(e.Drive))
            {
                RefreshDriveListView();
            }
        }

        /// <summary>
        /// Same as arrival: the list view is rebuilt only when a volume was actually removed.
        /// </summary>
        private void OnDriveRemoved(object sender, DriveDetectorEventArgs e)
        {
            if (volumes.RemoveDrive(e.Drive))
            {
                RefreshDriveListView();
            }
        }

        #endregion

        #region View

        /// <summary>
        /// Steps the size slider down one, stopping at 1. The larger button stops at 5, so these
        /// buttons keep the slider between 1 and 5.
        /// </summary>
        private void TileSmallImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var pos = ThumbnailSizeSlider.Value;
            if (pos > 1)
            {
                ThumbnailSizeSlider.Value = pos - 1;
            }
        }

        /// <summary>
        /// The limit of 5 gives the largest tile, 8 × 40 by 8 × 30 = 320×240.
        /// </summary>
        private void TileLargeImage_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var pos = ThumbnailSizeSlider.Value;
            if (pos < 5)
            {
                ThumbnailSizeSlider.Value = pos + 1;
            }
        }

        /// <summary>
        /// Resizes the tiles whenever the slider moves, including during window construction, when
        /// the view may not exist yet.
        /// </summary>
        private void ThumbnailSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            SetThumbnailSize();
        }

        /// <summary>
        /// Tile size is (slider + 3) × 40 by (slider + 3) × 30, keeping a 4:3 shape. A slider value
        /// of 2 gives 5, so tiles are 200×150.
        /// </summary>
        private void SetThumbnailSize()
        {
            if (ContentsThumbnailView != null)
            {
                // The cast truncates, so a fractional slider value such as 2.7 gives 5, not 6.
                var size = (int)(ThumbnailSizeSlider.Value + 3);
                ((PlainView)ContentsThumbnailView.View).ItemWidth = size * 40;
                ((PlainView)ContentsThumbnailView.View).ItemHeight = size * 30;
            }
        }

        #endregion

        #region ListView Header

        /// <summary>
        /// Moves the selected index from the old view to the new one when the tab changes. The
        /// index means the same row in both, because the two views share one sorted and filtered
        /// collection view. The guard keeps this change from saving or loading metadata.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // e.AddedItems also fills for selection changes inside the tab content that bubble up
            // here. The guard flag and the count check limit this to real tab changes.
            if (internalViewChange == false && e.AddedItems.Count > 0)
            {
                // −1 is used before any view was chosen, which leaves the new view with no
                // selection.
                int currentIndex;
                if (currentListView == null)
                {
                    currentIndex = -1;
                }
                else
                {
                    // 切り替える前の選択レコードを覚えておく
                    currentIndex = currentListView.SelectedIndex;
                }
                // ぜんぶ選択し直さないとバグる
                switch (ContentsTab.SelectedIndex)
                {
                    // Tab 0 is the detail grid and tab 1 the thumbnail view. Selecting the
                    // thumbnail view also applies the current tile size.
                    case 0:
                        currentListView = ContentsDetailView;
                        break;
                    case 1:
                        currentListView = ContentsThumbnailView;
                        SetThumbnailSize();
                        break;
                }
                // The flag is set only around the index assignment, so
                // ContentsView_SelectionChanged ignores just this one change.
                internalViewChange = true;
                currentListView.SelectedIndex = currentIndex;
                internalViewChange = false;
            }
        }

        /// <summary>
        /// Sorts the shared collection view by the clicked column. Numeric and date columns start
        /// descending and text columns ascending. A repeat click on the same header flips the
        /// direction. The header gets an arrow template, and the previous header's arrow is
        /// removed.
        /// </summary>
        private void ListViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            var headerClicked = e.OriginalSource as GridViewColumnHeader;
            // Padding headers, which are the empty space right of the last column, are ignored.
            if (headerClicked != null && headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                var headerName = headerClicked.Column.Header as string;
                if (headerName != null)
                {
                    string sqlColumn = null;
                    bool descending = false;
                    // 数字や日時の列は、最初は大きい順に並べる
                    headerName = headerName.Trim();
                    // Each displayed header text is mapped to its table column. A header that is
                    // not listed leaves sqlColumn null and changes nothing.
                    if (headerName.Equals("お気に入り"))
                    {
                        sqlColumn = "star";
                        descending = true;
                    }
                    else if (headerName.Equals("ジャンル"))
                    {
                        sqlColumn = "category";
                    }
                    else if (headerName.Equals("タイトル"))
                    {
                        sqlColumn = "title";
                    }
                    else if (headerName.Equals("サブタイトル"))
                    {
                        sqlColumn = "subtitle";
                    }
                    else if (headerName.Equals("コメント"))
                    {
                        sqlColumn = "comment";
                    }
                    else if (headerName.Equals("評価"))
                    {
                        sqlColumn = "rating";
                        descending = true;
                    }
                    else if (headerName.Equals("作成日時"))
                    {
                        sqlColumn = "created";
                        descending = true;
                    }
                    else if (headerName.Equals("更新日時"))
                    {
                        sqlColumn = "modified";
                        descending = true;
                    }
                    else if (headerName.Equals("登録日時"))
                    {
                        sqlColumn = "registered";
                        descending = true;
                    }
                    else if (headerName.Equals("形式"))
                    {
                        sqlColumn = "format";
                    }
                    else if (headerName.Equals("時間"))
                    {
                        sqlColumn = "duration";
                        descending = true;
                    }
                    else if (headerName.Equals("画像サイズ"))
                    {
                        sqlColumn = "videosize";
                        descending = true;
                    }
                    else if (headerName.Equals("ファイルサイズ"))
                    {
                        sqlColumn = "filesize";
                        descending = true;
                    }
                    else if (headerName.Equals("キーワード"))
                    {
                        sqlColumn = "keywords";
                    }
                    else if (headerName.Equals("再生回数"))
                    {
                        sqlColumn = "playcount";
                        descending = true;
                    }
                    else if (headerName.Equals("最後の再生日時"))
                    {
                        sqlColumn = "lastplay";
                        descending = true;
                    }
                    else if (headerName.Equals("ファイル名"))
                    {
                        sqlColumn = "filename";
                    }
                    else if (headerName.Equals("フォルダ"))
                    {
                        sqlColumn = "folder";
                    }
                    // For example, a first click on 評価 sorts rating descending and a second click
                    // sorts it ascending. Clicking ジャンル next sorts category ascending.
                    if (sqlColumn != null)
                    {
                        ListSortDirection direction;
                        // Headers are compared by object identity. A click on a different header
                        // always starts from its default direction, whatever the last direction
                        // was.
                        if (headerClicked != lastHeaderClicked)
                        {
                            if (descending)
                            {
                                direction = ListSortDirection.Descending;
                            }
                            else
                            {
                                direction = ListSortDirection.Ascending;
                            }
                        }
                        else
                        {
                            if (lastDirection == ListSortDirection.Ascending)
                            {
                                direction = ListSortDirection.Descending;
                            }
                            else
                            {
                                direction = ListSortDirection.Ascending;
                            }
                        }

                        // This is the same default view that ApplyFilter filters, so sorting and
                        // filtering combine and both list views follow.
                        var collectionView = CollectionViewSource.GetDefaultView(dataView);
                        collectionView.SortDescriptions.Clear();
                        var sortDescription = new SortDescription(sqlColumn, direction);
                        collectionView.SortDescriptions.Add(sortDescription);
                        collectionView.Refresh();

                        // The up arrow marks ascending and the down arrow descending. The
                        // templates come from the window's resources.
                        if (direction == ListSortDirection.Ascending)
                        {
                            headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowUp"] as DataTemplate;
                        }
                        else
                        {
                            headerClicked.Column.HeaderTemplate = Resources["HeaderTemplateArrowDown"] as DataTemplate;
                        }
                        // The previous header loses its arrow only when it differs from this one;
                        // the current header's template was just set above.
                        if (lastHeaderClicked != null && lastHeaderClicked != headerClicked)
                        {
                            lastHeaderClicked.Column.HeaderTemplate = null;
                        }
                        lastHeaderClicked = headerClicked;
                        lastDirection = direction;
                    }
                }
            }
        }

        #endregion

        #region Column

        // 保存された列の順番と幅を反映する
        private void ReorderColumn()
        {
            // Columns are moved into positions 1, 2, 3 … in the saved order and given their saved
            // widths. Column 0 is never moved, because an index of 0 is treated like "not found".
            // Columns not in the settings end up after the saved ones.
            var newIndex = 1;
            var gridView = (GridView)ContentsDetailView.View;
            // Saved names that no longer match any header are skipped, and newIndex does not
            // advance for them.
            foreach (var columnInfo in setting.xmlRoot.ColumnInfo)
            {
                var index = FindViewColumn(gridView, columnInfo.Name);
                // For example, with saved order [B, A] over columns [X, A, B], B moves to 1 and
                // then A to 2, giving [X, B, A].
                if (index > 0)
                {
                    gridView.Columns[index].Width = columnInfo.Width;
                    gridView.Columns.Move(index, newIndex);
                    ++newIndex;
                }
            }
        }

        /// <summary>
        /// Finds a column by its trimmed header text and returns −1 when no column matches. Headers
        /// that are not text compare by their ToString value.
        /// </summary>
        private int FindViewColumn(GridView gv, string headerName)
        {
            var count = gv.Columns.Count;
            for (var i = 0; i < count; i++)
            {
                var column = gv.Columns[i];
                // The header text is trimmed to match the trimmed names stored by
                // SaveColumnWidths.
                if (column.Header != null && headerName.Equals(column.Header.ToString().Trim()))
                {
                    return i;
                }
            }
            return -1;
        }

        // 列の順番と幅を設定に保存する
        private void SaveColumnWidths()
        {
            // Rebuilds the saved column list in the current display order, so ReorderColumn can
            // restore both order and width. Columns without a header are not saved.
            setting.xmlRoot.ColumnInfo.Clear();
            var gridView = (GridView)ContentsDetailView.View;
            foreach (var column in gridView.Columns)
            {
                var columnInfo = new ContentColumnInfo();
                // A hidden column has width 0, which is saved as is and shows as unchecked in the
                // column menu.
                if (column.Header != null)
                {
                    columnInfo.Name = column.Header.ToString().Trim();
                    var width = column.ActualWidth;
                    // An ActualWidth that is not a number is saved as 50.
                    if (double.IsNaN(width))
                    {
                        columnInfo.Width = 50;
                    }
                    else
                    {
                        columnInfo.Width = width;
                    }
                    setting.xmlRoot.ColumnInfo.Add(columnInfo);
                }
            }
        }

        /// <summary>
        /// A right click within the top 22 device-independent pixels of the grid counts as a click
        /// on the header row. It opens the column menu, and Handled stops the row context menu.
        /// </summary>
        private void ContentsDetailView_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var pos = Mouse.GetPosition(ContentsDetailView);
            if (e.ChangedButton == MouseButton.Right && pos.Y <= 22)
            {
                // ヘッダ上で右クリックしたので、列の選択メニューを表示する
                e.Handled = true;
                ShowColumnSelectionMenu();
            }
        }

        /// <summary>
        /// Takes a fresh snapshot of the columns first, so each menu item's check mark reflects the
        /// current width: a width above 0 means shown. The choices are applied when the menu
        /// closes.
        /// </summary>
        private void ShowColumnSelectionMenu()
        {
            SaveColumnWidths();
            var menu = new ContextMenu();
            foreach (var columnInfo in setting.xmlRoot.ColumnInfo)
            {
                var menuItem = new MenuItem();
                menuItem.Header = columnInfo.Name;
                menuItem.IsCheckable = true;
                // Hidden columns are those with width exactly 0, which OnColumnSelectionMenuClosed
                // sets.
                menuItem.IsChecked = columnInfo.Width > 0;
                menu.Items.Add(menuItem);
            }
            // All changes wait until the menu closes, so several items can be toggled in one
            // opening.
            menu.Closed += new RoutedEventHandler(OnColumnSelectionMenuClosed);
            menu.IsOpen = true;
        }

        /// <summary>
        /// Applies the menu choices. A checked column narrower than 40 is widened to 80, and an
        /// unchecked column is set to width 0 to hide it. Column 0 is always left out because
        /// FindViewColumn's 0 fails the &gt; 0 test.
        /// </summary>
        private void OnColumnSelectionMenuClosed(object sender, RoutedEventArgs e)
        {
            var gridView = (GridView)ContentsDetailView.View;
            var menu = (ContextMenu)sender;
            foreach (MenuItem menuItem in menu.Items)
            {
                var index = FindViewColumn(gridView, menuItem.Header.ToString());
                // An index of 0 is skipped, so the first column can never be hidden from this
                // menu.
                if (index > 0)
                {
                    if (menuItem.IsChecked)
                    {
                        // 表示する列が狭すぎる場合は広げる
                        if (gridView.Columns[index].Width < 40)
                        {
                            // Reshowing a hidden column at width 0 would leave it invisible, so it
                            // gets a usable 80.
                            gridView.Columns[index].Width = 80;
                        }
                    }
                    else
                    {
                        // A width of 0 hides the column but keeps it in the layout, so it can be
                        // shown again later.
                        gridView.Columns[index].Width = 0;
                    }
                }
            }
        }

        #endregion

        #region Drag & Drop

        /// <summary>
        /// Dropped files take the same path as files picked in the dialog. A drop without a file
        /// list, such as plain text, is ignored.
        /// </summary>
        private void ContentsView_Drop(object sender, DragEventArgs e)
        {
            // Dropped folders are not expanded, so they reach AddFiles as plain paths.
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null)
            {
                return;
            }

            AddFiles(files);
        }

        #endregion

        #region Win32 API

/// <summary>
/// Flag values for the shell's SHGetFileInfo call. SHGFI_ICON asks for an icon handle in hIcon;
/// with no size flag, the large icon is returned.
/// </summary>
private const uint SHGFI_ICON = 0x000000100;     // get icon
private const uint SHGFI_LARGEICON = 0x000000000; // get large icon
private const uint SHGFI_SMALLICON = 0x000000001; // get small icon
private const uint SHGFI_TYPENAME = 0x000000400;    // get type name

/// <summary>
/// The path is passed as a normal string with no attributes, so the shell looks at the real file.
/// </summary>
[DllImport("shell32.dll")]
private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

/// <summary>
/// Every icon handle returned by SHGetFileInfo must be released with this call, or the handle is
/// leaked.
/// </summary>
[DllImport("user32.dll")]
private static extern bool DestroyIcon(IntPtr hIcon);

/// <summary>
/// Managed layout of the shell's file-info structure. Field order and the fixed string sizes must
/// match the native definition, because Marshal.SizeOf(sh) is passed as its size.
/// </summary>
private struct SHFILEINFO
{
public IntPtr hIcon;
public IntPtr iIcon;
public uint dwAttributes;
/// <summary>
/// 260 characters is the Windows maximum path length; the type-name field holds 80.
/// </summary>
[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
public string szDisplayName;
[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
public string szTypeName;
}
#endregion

#region 拡張子の標準アイコン実装
/// <summary>
/// Sets the image to the shell's icon for the file at path and returns true, or returns false and
/// leaves the image unchanged when the shell call fails.
/// </summary>
public bool SetShellIcon(System.Windows.Controls.Image image, string path)
{
SHFILEINFO sh = new SHFILEINFO();
// A return value of zero means failure. SHGFI_ICON fills sh.hIcon on success.
IntPtr res = SHGetFileInfo(path, 0, ref sh, (uint)Marshal.SizeOf(sh), SHGFI_ICON);
if (res != IntPtr.Zero)
{
    ImageSource source = Imaging.CreateBitmapSourceFromHIcon(sh.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
    // The icon handle is destroyed right after conversion, so no icon handle stays open after each
    // call.
    DestroyIcon(sh.hIcon);
    image.Source = source;
    return true;
}
// False lets SetImageSource fall back to the stop icon.
return false;
}

#endregion

        /// <summary>
        /// Holds the hover preview state: the guid waiting for its 500 ms delay, the last guid
        /// previewed and when. Re-entering the same item within 10 seconds of its preview starts no
        /// timer. Callers lock the instance around every call, because the timer fires on another
        /// thread.
        /// </summary>
        class PreviewControl
        {
            /// <summary>
            /// requestGuid is the guid waiting for its timer. It is null once the mouse leaves or
            /// Get takes it.
            /// </summary>
            string requestGuid;
            /// <summary>
            /// shownGuid and lastShown record the last item actually previewed, for the 10-second
            /// repeat check in StartTimer.
            /// </summary>
            string shownGuid;
            DateTime lastShown;
            public TimerCallback timerDelegate;
            /// <summary>
            /// One-shot timer. It is disposed and cleared by StopTimer, including from Get.
            /// </summary>
            System.Threading.Timer mouseOverTimer;

            /// <summary>
            /// The callback is stored and passed to each new timer.
            /// </summary>
            public PreviewControl(TimerCallback target)
            {
                timerDelegate = target;
            }

            /// <summary>
            /// A null guid is ignored. A new timer replaces the field without disposing the
            /// previous one, so a pending earlier timer can still fire, but by then requestGuid
            /// names the new item.
            /// </summary>
            public void StartTimer(string guid)
            {
                if (guid != null)
                {
                    bool bStart = true;
                    // The same item hovered within 10 seconds of its last preview does not
                    // restart, so moving across it again does not replay it. After 10 seconds it
                    // can preview again.
                    if (guid.Equals(shownGuid))
                    {
                        // Only the repeat of the last-shown item is limited. A different item
                        // always starts the timer.
                        bStart = ((DateTime.Now - lastShown).TotalSeconds > 10);
                    }
                    if (bStart)
                    {
                        requestGuid = guid;
                        // 500 ms delay with period −1, which is Timeout.Infinite, so the callback
                        // fires once.
                        mouseOverTimer = new System.Threading.Timer(timerDelegate, null, 500, -1);
                    }
                }
            }

            /// <summary>
            /// Clears the pending guid so a timer that already fired gets null from Get. Then
            /// disposes the timer.
            /// </summary>
            public void StopTimer()
            {
                requestGuid = null;
                if (mouseOverTimer != null)
                {
                    mouseOverTimer.Dispose();
                    mouseOverTimer = null;
                }
            }

            /// <summary>
            /// Returns the pending guid and marks it as shown now, then stops the timer. After a
            /// mouse-leave, requestGuid is null, so this returns null and records nothing.
            /// </summary>
            public string Get()
            {
                string guid = requestGuid;
                if (requestGuid != null)
                {
                    // The shown time is set only when a preview is about to play, which starts the
                    // 10-second window used by StartTimer.
                    lastShown = DateTime.Now;
                    shownGuid = requestGuid;
                }
                // StopTimer clears requestGuid, so a second Get before a new hover returns null.
                StopTimer();
                return guid;
            }
        }
    }
}
