/*
 * Builds the main editor window for three spreadsheet tables (item, monster and magic), which are
 * read from a data directory, shown in one grid tab each and written back as .xls files. Each grid
 * is owned by its own manager object. Menu, toolbar and hide-column commands go through
 * WithCurrentManager, so they act on whichever tab is selected, and each manager's Modified event
 * refreshes the title and the status bar. Opening a folder uses FindDataDir to locate
 * cfg_item.xls, reads each table file that exists through ExcelHelper, and then resets the search
 * and category controls. The left panel changes with the tab: the item tab gets item details or a
 * notice page plus StdMode category filters, and the monster tab gets a drop-rate editor pointed
 * at a MonItems directory. The shared _isLoading flag silences the selection and checkbox handlers
 * while data loads or while checkboxes are changed in bulk.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace DbEditor
{
    /// <summary>
    /// The single main window. Tab index 0, 1 and 2 select the item, monster and magic table
    /// everywhere in this class.
    /// </summary>
    public class MainForm : Form
    {
        // ============================================================
        // 控件
        // ============================================================

        private MenuStrip _menuStrip;
        private ToolStrip _toolStrip;
        private StatusStrip _statusStrip;
        /// <summary>
        /// Stretches to fill the strip. UpdateStatus overwrites its text, and so do the load, save,
        /// export and import paths.
        /// </summary>
        private ToolStripStatusLabel _statusLabel;
        /// <summary>
        /// Shows "visible / total" rows for the selected tab, as computed by UpdateStatus.
        /// </summary>
        private ToolStripStatusLabel _rowCountLabel;
        private ToolStripStatusLabel _versionLabel;

        /// <summary>
        /// Docked on the left at LEFT_PANEL_WIDTH. It holds the search, hide-column, item-info and
        /// category or drop-rate groups.
        /// </summary>
        private Panel _leftPanel;
        /// <summary>
        /// Fills the space the left panel leaves and holds only _tabControl.
        /// </summary>
        private Panel _rightPanel;
        private TabControl _tabControl;
        /// <summary>
        /// All three grids are created as FastDataGridView in CreateTabControl and are handed to
        /// their managers there.
        /// </summary>
        private DataGridView _itemGrid;
        private DataGridView _monsterGrid;
        private DataGridView _magicGrid;

        // 三个独立 Manager
        private ItemGridManager _itemManager;
        /// <summary>
        /// GetCurrentManager returns these by tab index. Their order must match the order of the
        /// tab pages added in CreateTabControl.
        /// </summary>
        private MonsterGridManager _monsterManager;
        /// <summary>
        /// The magic table has no dedicated manager class. It uses the generic one, told its table
        /// type through DbType.Magic.
        /// </summary>
        private SimpleGridManager _magicManager;

        // 搜索/过滤控件
        private TextBox _txtSearch;
        /// <summary>
        /// Index 0 means search by name; any other index means search by Idx (see ApplyFilter).
        /// </summary>
        private ComboBox _cboSearchType;
        private ComboBox _cboSearchMode;
        /// <summary>
        /// The text is passed unparsed to the current manager's ApplyHideColumns when the apply
        /// button is clicked.
        /// </summary>
        private TextBox _txtHideCols;
        private Button _btnApplyHide;
        /// <summary>
        /// Sets every category checkbox at once. Its handler returns early while _isLoading is
        /// true, so bulk updates elsewhere do not re-enter it.
        /// </summary>
        private CheckBox _chkSelectAll;
        private Panel _categoryPanel;
        /// <summary>
        /// One checkbox per StdModeCategory. Each checkbox's Tag holds its category object, which
        /// ApplyFilter reads back.
        /// </summary>
        private List<CheckBox> _categoryCheckboxes;

        // 物品信息面板
        private ItemInfoPanel _itemInfoPanel;
        /// <summary>
        /// Docked at the top of the left panel. Its height grows with the item details, never below
        /// ITEM_INFO_MIN_HEIGHT (see ResizeItemInfoGroup).
        /// </summary>
        private GroupBox _itemInfoGroup;
        /// <summary>
        /// Shares _itemInfoGroup with _noticeWebBrowser. ShowNotice and ShowItemInfo keep exactly
        /// one of the two visible.
        /// </summary>
        private Panel _infoScrollPanel;

        // GroupBox 容器（控制显示/隐藏）
        private WebBrowser _noticeWebBrowser;
        /// <summary>
        /// Both this group and _monItemsGroup are Fill-docked in the left panel.
        /// TabControl_SelectedIndexChanged shows exactly one of them.
        /// </summary>
        private GroupBox _catGroup;
        private GroupBox _monItemsGroup; // 暴率编辑 GroupBox
        private MonItemsEditor _monItemsEditor;
        /// <summary>
        /// Apart from about:blank, this is the only address the embedded browser may load.
        /// NoticeWebBrowser_Navigating cancels every other navigation.
        /// </summary>
        private const string NOTICE_URL = "http://notice.example/wuji.html";

        /// <summary>
        /// The folder the user picked. It drives the window title and decides whether SaveFile can
        /// save in place or must ask for a folder.
        /// </summary>
        private string _currentDirectory;
        /// <summary>
        /// The directory that actually holds the table files, found by FindDataDir. Saves go here,
        /// and UpdateMonItemsDir derives the drop-list folder from it.
        /// </summary>
        private string _currentDataDir;
        /// <summary>
        /// Set while grids are refilled or checkboxes are changed in bulk. The grid selection
        /// handlers and the checkbox handlers return early while it is true, so no filter or detail
        /// refresh runs on half-built state.
        /// </summary>
        private bool _isLoading;

        // ============================================================
        // 布局常量
        // ============================================================

        private const int LEFT_PANEL_WIDTH = 350;
        private const int ITEM_INFO_MIN_HEIGHT = 200;
        /// <summary>
        /// Windows edit-control message that sets the grey placeholder (cue banner) text.
        /// SetCueBanner sends it through the SendMessage import below.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        // ============================================================
        // 构造
        // ============================================================

        public MainForm()
        {
            // 标题栏显示版本号和联系方式
            this.Text = "996免费仿无极编辑器V1.3 - 冰风QQ：123456789";
            // The title set here is replaced by UpdateTitle once the controls exist.
            this.Size = new Size(1190, 900);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.White;
            this.Font = new Font("微软雅黑", 9f);

            // 加载内嵌图标
            try
            {
                // Loads the window icon from an embedded resource. If the resource is missing or
                // unreadable, the form keeps its default icon; the empty catch absorbs any
                // failure.
                System.Reflection.Assembly asm = System.Reflection.Assembly.GetExecutingAssembly();
                using (Stream iconStream = asm.GetManifestResourceStream("ice_icon.ico"))
                {
                    if (iconStream != null)
                        Icon = new Icon(iconStream);
                }
            }
            catch { }

            // Must run before UpdateTitle and UpdateStatus, because both read the managers and the
            // status labels that it creates.
            BuildAllControls();
            UpdateTitle();
            UpdateStatus();
        }

        /// <summary>
        /// Creates every control and then adds them to the form. CreateTabControl must run before
        /// CreateRightPanel, which places _tabControl. CreateTabControl also builds the managers
        /// that the left-panel handlers use.
        /// </summary>
        private void BuildAllControls()
        {
            CreateMenuStrip();
            CreateToolStrip();
            CreateStatusStrip();
            CreateTabControl();
            CreateLeftPanel();
            CreateRightPanel();

            // The add order matters for docking: controls later in the collection are docked
            // first. So the menu takes the top edge, the toolbar sits beneath it, the status strip
            // takes the bottom, the left panel takes the left edge, and the right panel fills what
            // remains.
            this.Controls.Add(_rightPanel);
            this.Controls.Add(_leftPanel);
            this.Controls.Add(_statusStrip);
            this.Controls.Add(_toolStrip);
            this.Controls.Add(_menuStrip);

            // Registering the strip as the form's main menu lets the Alt key and the &-mnemonics
            // in the item texts reach it.
            this.MainMenuStrip = _menuStrip;
        }

        // ============================================================
        // 菜单栏
        // ============================================================

        private void CreateMenuStrip()
        {
            // Builds the File, Edit and Help menus. The File items act on the whole directory; the
            // Edit items are routed to the selected tab's manager.
            _menuStrip = new MenuStrip();
            _menuStrip.Dock = DockStyle.Top;
            _menuStrip.Font = new Font("微软雅黑", 9f);
            _menuStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;

            // 文件
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("文件(&F)");
            fileMenu.DropDownItems.Add("打开目录(&O)", null, (s, e) => OpenFile());
            fileMenu.DropDownItems.Add("保存(&S)", null, (s, e) => SaveFile());
            fileMenu.DropDownItems.Add("另存到目录(&A)...", null, (s, e) => SaveFileAs());
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add("快速目录(&Q)", null, (s, e) => ShowQuickDir());
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add("关闭(&C)", null, (s, e) => CloseCurrentTab());
            fileMenu.DropDownItems.Add("退出(&X)", null, (s, e) => Close());
            _menuStrip.Items.Add(fileMenu);

            // 编辑 - 动态根据当前选中标签页
            ToolStripMenuItem editMenu = new ToolStripMenuItem("编辑(&E)");
            // Each Edit command calls WithCurrentManager, so it goes to the manager of the tab
            // shown at click time and does nothing when no tab is selected.
            editMenu.DropDownItems.Add("撤销(&U)", null, (s, e) => WithCurrentManager(m => m.Undo()));
            editMenu.DropDownItems.Add(new ToolStripSeparator());
            editMenu.DropDownItems.Add("复制(&C)", null, (s, e) => WithCurrentManager(m => m.CopySelectedCells()));
            editMenu.DropDownItems.Add("粘贴(&P)", null, (s, e) => WithCurrentManager(m => m.PasteFromClipboard()));
            editMenu.DropDownItems.Add("清空(&D)", null, (s, e) => WithCurrentManager(m => m.ClearSelectedCells()));
            editMenu.DropDownItems.Add(new ToolStripSeparator());
            editMenu.DropDownItems.Add("新增行(&N)", null, (s, e) => WithCurrentManager(m => m.AddRow()));
            editMenu.DropDownItems.Add("删除行(&L)", null, (s, e) => WithCurrentManager(m => m.DeleteSelectedRows()));
            editMenu.DropDownItems.Add("IDX重排(&R)", null, (s, e) => WithCurrentManager(m => m.IdxReorder()));
            _menuStrip.Items.Add(editMenu);

            // 帮助
            ToolStripMenuItem helpMenu = new ToolStripMenuItem("帮助(&H)");
            helpMenu.DropDownItems.Add("关于(&A)...", null, (s, e) => ShowAbout());
            _menuStrip.Items.Add(helpMenu);
        }

        // ============================================================
        // 工具栏
        // ============================================================

        private void CreateToolStrip()
        {
            // Builds the toolbar. Its buttons call the same methods as the menus, so both paths
            // behave the same.
            _toolStrip = new ToolStrip();
            _toolStrip.Dock = DockStyle.Top;
            _toolStrip.Font = new Font("微软雅黑", 9f);
            _toolStrip.GripStyle = ToolStripGripStyle.Hidden;
            _toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            _toolStrip.ShowItemToolTips = true;

            _toolStrip.Items.Add(new ToolStripButton("打开", null, (s, e) => OpenFile()));
            ToolStripButton saveBtn = new ToolStripButton("保存", null, (s, e) => SaveFile());
            saveBtn.ToolTipText = "保存 (Ctrl+S)";
            _toolStrip.Items.Add(saveBtn);
            _toolStrip.Items.Add(new ToolStripSeparator());
            // The tooltip names Ctrl+Z, but ProcessCmdKey in this form handles only Ctrl+S.
            ToolStripButton undoBtn = new ToolStripButton("撤销", null, (s, e) => WithCurrentManager(m => m.Undo()));
            undoBtn.ToolTipText = "撤销 (Ctrl+Z)";
            _toolStrip.Items.Add(undoBtn);
            _toolStrip.Items.Add(new ToolStripSeparator());
            _toolStrip.Items.Add(new ToolStripButton("新增行", null, (s, e) => WithCurrentManager(m => m.AddRow())));
            _toolStrip.Items.Add(new ToolStripButton("删除行", null, (s, e) => WithCurrentManager(m => m.DeleteSelectedRows())));
            _toolStrip.Items.Add(new ToolStripButton("IDX重排", null, (s, e) => WithCurrentManager(m => m.IdxReorder())));
            _toolStrip.Items.Add(new ToolStripSeparator());
            // 快速目录按钮
            ToolStripButton quickDirBtn = new ToolStripButton("快速目录");
            quickDirBtn.ForeColor = Color.Red;
            quickDirBtn.Font = new Font("微软雅黑", 10, FontStyle.Bold);
            quickDirBtn.Click += (s, e) => ShowQuickDir();
            _toolStrip.Items.Add(quickDirBtn);
            // 占位使导出/导入按钮靠右
            ToolStripLabel rightSpacer = new ToolStripLabel();
            rightSpacer.Text = "";
            rightSpacer.AutoSize = false;
            rightSpacer.Width = 450;
            _toolStrip.Items.Add(rightSpacer);
            _toolStrip.Items.Add(new ToolStripSeparator());
            // 导出/导入按钮靠右
            ToolStripButton exportBtn = new ToolStripButton("导出TXT");
            exportBtn.ForeColor = Color.Blue;
            // Export and import work on the selected tab's table only (see ExportTxt and
            // ImportTxt).
            exportBtn.Click += (s, e) => ExportTxt();
            _toolStrip.Items.Add(exportBtn);
            ToolStripButton importBtn = new ToolStripButton("导入TXT");
            importBtn.ForeColor = Color.Green;
            importBtn.Click += (s, e) => ImportTxt();
            _toolStrip.Items.Add(importBtn);
        }

        // ============================================================
        // 状态栏
        // ============================================================

        private void CreateStatusStrip()
        {
            // Builds the status bar: a stretching message label, then the row count, then a fixed
            // version label.
            _statusStrip = new StatusStrip();
            _statusStrip.Dock = DockStyle.Bottom;
            _statusStrip.Font = new Font("微软雅黑", 9f);

            _statusLabel = new ToolStripStatusLabel();
            _statusLabel.Text = "就绪";
            // With Spring set, the message label takes all the width the two auto-sized labels
            // leave.
            _statusLabel.Spring = true;
            _statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            _statusStrip.Items.Add(_statusLabel);

            _rowCountLabel = new ToolStripStatusLabel();
            _rowCountLabel.Text = "行：0";
            _rowCountLabel.AutoSize = true;
            _statusStrip.Items.Add(_rowCountLabel);

            _versionLabel = new ToolStripStatusLabel();
            _versionLabel.Text = "V1.3";
            _versionLabel.AutoSize = true;
            _statusStrip.Items.Add(_versionLabel);
        }

        // ============================================================
        // 右侧面板
        // ============================================================

        private void CreateRightPanel()
        {
            // Only a host for the tab control, filling the area right of the left panel.
            _rightPanel = new Panel();
            _rightPanel.Dock = DockStyle.Fill;
            _rightPanel.BackColor = Color.White;

            _rightPanel.Controls.Add(_tabControl);
        }

        // ============================================================
        // 左侧面板（包含所有控件）
        // ============================================================

        private void CreateLeftPanel()
        {
            // Builds every group in the left panel. AutoScroll is off, so the groups must fit by
            // docking, and the category list scrolls inside its own panel.
            _leftPanel = new Panel();
            _leftPanel.Dock = DockStyle.Left;
            _leftPanel.Width = LEFT_PANEL_WIDTH;
            _leftPanel.BackColor = Color.FromArgb(245, 245, 245);
            _leftPanel.AutoScroll = false;

            // ---- StdMode 分类过滤 ----
            _catGroup = new GroupBox();
            // Added first, so it is docked last. The Top-docked groups added later stack from the
            // top (search, then hide columns, then item info), and this Fill group takes the space
            // left below them.
            _catGroup.Text = "StdMode 分类";
            _catGroup.Dock = DockStyle.Fill;
            _catGroup.Font = new Font("微软雅黑", 9f, FontStyle.Bold);
            _leftPanel.Controls.Add(_catGroup);

            _chkSelectAll = new CheckBox();
            _chkSelectAll.Text = "全选";
            _chkSelectAll.Location = new Point(10, 20);
            _chkSelectAll.AutoSize = true;
            _chkSelectAll.Font = new Font("微软雅黑", 9f, FontStyle.Bold);
            _chkSelectAll.Checked = false;
            _chkSelectAll.CheckedChanged += ChkSelectAll_CheckedChanged;
            _catGroup.Controls.Add(_chkSelectAll);

            Button btnInvert = new Button();
            btnInvert.Text = "反选";
            btnInvert.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnInvert.Size = new Size(55, 23);
            // The position is computed from the group's width at creation time. The Right anchor
            // then keeps the same gap to the right edge as the group resizes.
            btnInvert.Location = new Point(_catGroup.Width - 65, 17);
            btnInvert.Font = new Font("微软雅黑", 9f);
            btnInvert.Click += (s, e) => InvertCategorySelection();
            _catGroup.Controls.Add(btnInvert);

            _categoryPanel = new Panel();
            _categoryPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _categoryPanel.Location = new Point(8, 45);
            // The size is derived from the group's size at creation (8 px in from each side,
            // starting 45 px down). Anchoring on all four sides makes it stretch with the group.
            _categoryPanel.Size = new Size(_catGroup.Width - 16, _catGroup.Height - 53);
            _categoryPanel.AutoScroll = true;
            _categoryPanel.BackColor = Color.White;
            _catGroup.Controls.Add(_categoryPanel);

            // Must follow the creation of _categoryPanel, which receives the checkboxes.
            BuildCategoryCheckboxes();

            // ---- 怪物掉落编辑 ----
            _monItemsGroup = new GroupBox();
            // Hidden until the monster tab is selected. It occupies the same Fill slot as
            // _catGroup.
            _monItemsGroup.Text = "暴率编辑";
            _monItemsGroup.Dock = DockStyle.Fill;
            _monItemsGroup.Font = new Font("微软雅黑", 9f, FontStyle.Bold);
            _monItemsGroup.Visible = false;
            _leftPanel.Controls.Add(_monItemsGroup);

            Panel monCtnPanel = new Panel();
            monCtnPanel.Dock = DockStyle.Fill;
            _monItemsGroup.Controls.Add(monCtnPanel);

            // The editor builds its controls inside the given panel. UpdateMonItemsDir and the
            // monster-grid selection handler feed it later.
            _monItemsEditor = new MonItemsEditor(monCtnPanel);

            // ---- 物品信息 ----
            _itemInfoGroup = new GroupBox();
            _itemInfoGroup.Text = "物品信息";
            _itemInfoGroup.Dock = DockStyle.Top;
            _itemInfoGroup.Height = ITEM_INFO_MIN_HEIGHT;
            _itemInfoGroup.Font = new Font("微软雅黑", 9f, FontStyle.Bold);
            _leftPanel.Controls.Add(_itemInfoGroup);

            // WebBrowser 内置浏览器
            _noticeWebBrowser = new WebBrowser();
            _noticeWebBrowser.Dock = DockStyle.Fill;
            _noticeWebBrowser.ScrollBarsEnabled = true;
            // Page script errors are suppressed so no error dialogs pop up over the editor.
            _noticeWebBrowser.ScriptErrorsSuppressed = true;
            _noticeWebBrowser.IsWebBrowserContextMenuEnabled = false;
            _noticeWebBrowser.AllowWebBrowserDrop = false;
            // This handler confines the browser to the notice page and hands web links to the
            // system instead (see NoticeWebBrowser_Navigating).
            _noticeWebBrowser.Navigating += NoticeWebBrowser_Navigating;
            _itemInfoGroup.Controls.Add(_noticeWebBrowser);

            // 物品信息滚动面板（与广告互斥显示）
            _infoScrollPanel = new Panel();
            _infoScrollPanel.Dock = DockStyle.Fill;
            _infoScrollPanel.AutoScroll = true;
            _infoScrollPanel.BackColor = Color.FromArgb(248, 255, 248);
            // Starts hidden, so the notice page is what the item-info group shows until an item
            // row is selected.
            _infoScrollPanel.Visible = false;
            _itemInfoGroup.Controls.Add(_infoScrollPanel);

            _itemInfoPanel = new ItemInfoPanel(_infoScrollPanel);
            // The first navigation waits for the form's Load event, after the window and its
            // handles exist.
            this.Load += (s, e) => { _noticeWebBrowser.Navigate(NOTICE_URL); };

            // ---- 隐藏列 ----
            GroupBox hideGroup = new GroupBox();
            hideGroup.Text = "隐藏列";
            hideGroup.Dock = DockStyle.Top;
            hideGroup.Height = 58;
            hideGroup.Font = new Font("微软雅黑", 9f, FontStyle.Bold);
            _leftPanel.Controls.Add(hideGroup);

            _txtHideCols = new TextBox();
            _txtHideCols.Location = new Point(10, 20);
            _txtHideCols.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // The width leaves about 85 px on the right for the apply button. The Right anchor
            // stretches the box with the group.
            _txtHideCols.Width = hideGroup.Width - 85;
            _txtHideCols.Font = new Font("微软雅黑", 9f);
            hideGroup.Controls.Add(_txtHideCols);
            // Reading tb.Handle inside SetCueBanner creates the handle if it does not exist yet,
            // so the hint can be set before the form is shown.
            SetCueBanner(_txtHideCols, "例如：7,10,15-23");

            _btnApplyHide = new Button();
            _btnApplyHide.Text = "应用";
            _btnApplyHide.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _btnApplyHide.Size = new Size(60, 25);
            _btnApplyHide.Location = new Point(hideGroup.Width - 70, 19);
            _btnApplyHide.Font = new Font("微软雅黑", 9f);
            // Reads the text box at click time. The button stays enabled on every tab, so column
            // hiding works for all three tables.
            _btnApplyHide.Click += (s, e) => WithCurrentManager(m => m.ApplyHideColumns(_txtHideCols.Text));
            hideGroup.Controls.Add(_btnApplyHide);

            // ---- 搜索 ----
            GroupBox searchGroup = new GroupBox();
            searchGroup.Text = "搜索";
            searchGroup.Dock = DockStyle.Top;
            searchGroup.Height = 100;
            searchGroup.Font = new Font("微软雅黑", 9f, FontStyle.Bold);
            _leftPanel.Controls.Add(searchGroup);

            Label lblKeyword = new Label();
            lblKeyword.Text = "关键字：";
            lblKeyword.Location = new Point(10, 22);
            lblKeyword.AutoSize = true;
            lblKeyword.Font = new Font("微软雅黑", 9f);
            searchGroup.Controls.Add(lblKeyword);

            _txtSearch = new TextBox();
            _txtSearch.Location = new Point(10, 40);
            _txtSearch.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _txtSearch.Width = searchGroup.Width - 20;
            _txtSearch.Font = new Font("微软雅黑", 9f);
            // Enter runs the filter. SuppressKeyPress stops the key from reaching the single-line
            // box, which would otherwise beep.
            _txtSearch.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { ApplyFilter(); e.SuppressKeyPress = true; } };
            searchGroup.Controls.Add(_txtSearch);

            Label lblType = new Label();
            lblType.Text = "类型：";
            lblType.Location = new Point(10, 68);
            lblType.AutoSize = true;
            lblType.Font = new Font("微软雅黑", 9f);
            searchGroup.Controls.Add(lblType);

            _cboSearchType = new ComboBox();
            _cboSearchType.DropDownStyle = ComboBoxStyle.DropDownList;
            // The order of these entries is what ApplyFilter relies on: index 0 means name.
            _cboSearchType.Items.AddRange(new string[] { "按名称", "按Idx" });
            _cboSearchType.SelectedIndex = 0;
            _cboSearchType.Location = new Point(55, 65);
            _cboSearchType.Size = new Size(70, 23);
            _cboSearchType.Font = new Font("微软雅黑", 9f);
            searchGroup.Controls.Add(_cboSearchType);

            _cboSearchMode = new ComboBox();
            _cboSearchMode.DropDownStyle = ComboBoxStyle.DropDownList;
            // Index 0 maps to ShowOnly and any other index to JumpTo.
            _cboSearchMode.Items.AddRange(new string[] { "仅显示", "跳转行" });
            _cboSearchMode.SelectedIndex = 0;
            _cboSearchMode.Location = new Point(130, 65);
            _cboSearchMode.Size = new Size(80, 23);
            _cboSearchMode.Font = new Font("微软雅黑", 9f);
            searchGroup.Controls.Add(_cboSearchMode);
        }

        // ============================================================
        // StdMode 分类多选面板构建
        // ============================================================

        private void BuildCategoryCheckboxes()
        {
            // Lays the checkboxes out three per row in 106-pixel columns and 24-pixel rows. For
            // example, the fifth category (col 1 on the second row) lands at x = 5 + 106 = 111, y
            // = 5 + 24 = 29.
            _categoryCheckboxes = new List<CheckBox>();
            int colWidth = 106;
            int col = 0;
            int y = 5;
            int rowHeight = 24;

            foreach (StdModeCategory cat in MappingConfig.StdModeCategories)
            {
                CheckBox chk = new CheckBox();
                chk.Text = cat.Name;
                chk.Tag = cat;
                chk.Location = new Point(5 + col * colWidth, y);
                chk.AutoSize = true;
                chk.Font = new Font("微软雅黑", 9f);
                chk.Checked = false;
                // Each single toggle reapplies the filter. Bulk changes set _isLoading first, so
                // they trigger one ApplyFilter at the end instead of one per box.
                chk.CheckedChanged += (s, e) => { if (!_isLoading) ApplyFilter(); };
                _categoryPanel.Controls.Add(chk);
                _categoryCheckboxes.Add(chk);

                col++;
                if (col >= 3)
                {
                    col = 0;
                    y += rowHeight;
                }
            }
        }

        // ============================================================
        // 标签页
        // ============================================================

        private void CreateTabControl()
        {
            // Creates the three tabs and grids, the managers that own them, and the selection
            // handlers that drive the left panel.
            _tabControl = new TabControl();
            _tabControl.Dock = DockStyle.Fill;
            _tabControl.Font = new Font("微软雅黑", 9f);
            // Subscribed before the pages are added. The handler guards against running before
            // CreateLeftPanel has built its controls.
            _tabControl.SelectedIndexChanged += TabControl_SelectedIndexChanged;

            // 物品
            TabPage tabItem = new TabPage("物品");
            tabItem.UseVisualStyleBackColor = false;
            tabItem.BackColor = Color.White;
            _itemGrid = new FastDataGridView();
            _itemGrid.Dock = DockStyle.Fill;
            // Without the built-in blank "new row", rows are added only through the manager's
            // AddRow command.
            _itemGrid.AllowUserToAddRows = false;
            tabItem.Controls.Add(_itemGrid);
            _tabControl.TabPages.Add(tabItem);

            // 怪物
            TabPage tabMonster = new TabPage("怪物");
            tabMonster.UseVisualStyleBackColor = false;
            tabMonster.BackColor = Color.White;
            _monsterGrid = new FastDataGridView();
            _monsterGrid.Dock = DockStyle.Fill;
            _monsterGrid.AllowUserToAddRows = false;
            tabMonster.Controls.Add(_monsterGrid);
            _tabControl.TabPages.Add(tabMonster);

            // 技能
            TabPage tabMagic = new TabPage("技能");
            tabMagic.UseVisualStyleBackColor = false;
            tabMagic.BackColor = Color.White;
            _magicGrid = new FastDataGridView();
            _magicGrid.Dock = DockStyle.Fill;
            _magicGrid.AllowUserToAddRows = false;
            tabMagic.Controls.Add(_magicGrid);
            _tabControl.TabPages.Add(tabMagic);

            // 初始化 Managers
            _itemManager = new ItemGridManager(_itemGrid);
            // Any change a manager reports refreshes the title marker and the status labels. The
            // same wiring is repeated for the other two managers.
            _itemManager.Modified += (s, e) => { UpdateTitle(); UpdateStatus(); };

            // 物品表选中行 → 更新物品信息面板
            _itemGrid.SelectionChanged += (s, e) =>
            {
                if (_isLoading) return;
                if (_itemInfoPanel == null) return;
                if (_itemManager == null || _itemManager.Table == null) return;
                // With no current cell, the details are cleared, the group shrinks back and the
                // notice page returns.
                if (_itemGrid.CurrentCell == null) { _itemInfoPanel.Clear(); ResizeItemInfoGroup(); ShowNotice(); }
                else
                {
                    int row = _itemGrid.CurrentCell.RowIndex;
                    if (row < 0 || row >= _itemGrid.Rows.Count) return;
                    if (_itemGrid.Rows[row].Tag == null) return;
                    // The row's Tag, not its grid position, identifies the table row passed to the
                    // details panel. Rows without a Tag are ignored.
                    int srcIdx = (int)_itemGrid.Rows[row].Tag;
                    _itemInfoPanel.UpdateInfo(_itemManager.Table, srcIdx);
                    ResizeItemInfoGroup();
                    // Resizing happens before the details panel is brought forward, so it appears
                    // at its final height.
                    ShowItemInfo();
                }
            };

            _monsterManager = new MonsterGridManager(_monsterGrid);
            _monsterManager.Modified += (s, e) => { UpdateTitle(); UpdateStatus(); };
            _monsterGrid.SelectionChanged += (s, e) =>
            {
                if (_isLoading) return;
                if (_monItemsEditor == null) return;
                if (_monsterManager == null || _monsterManager.Table == null) return;
                if (_monsterGrid.CurrentCell == null)
                {
                    // Losing the current cell empties the drop-rate editor rather than leaving the
                    // previous monster's list shown.
                    _monItemsEditor.Clear();
                }
                else
                {
                    int row = _monsterGrid.CurrentCell.RowIndex;
                    if (row < 0 || row >= _monsterGrid.Rows.Count) return;
                    if (_monsterGrid.Rows[row].Tag == null) return;
                    int srcIdx = (int)_monsterGrid.Rows[row].Tag;
                    // The monster name read from the table row selects which drop list the editor
                    // loads from its MonItems directory.
                    string monName = _monsterManager.GetMonsterName(srcIdx);
                    _monItemsEditor.LoadFile(monName);
                }
            };

            _magicManager = new SimpleGridManager(_magicGrid, DbType.Magic);
            _magicManager.Modified += (s, e) => { UpdateTitle(); UpdateStatus(); };
        }

        // ============================================================
        // 物品信息面板高度自动调整
        // ============================================================

        private void ResizeItemInfoGroup()
        {
            // Sizes the item-info group to its content plus 30 px for the title and padding, with
            // a floor of ITEM_INFO_MIN_HEIGHT. For example, content of 350 gives 380, while
            // content of 120 gives 150, which is raised to 200.
            if (_itemInfoGroup == null || _itemInfoPanel == null) return;
            int contentH = _itemInfoPanel.ContentHeight;
            int neededH = contentH + 30; // GroupBox title + padding
            _itemInfoGroup.Height = Math.Max(ITEM_INFO_MIN_HEIGHT, neededH);
        }

        // ============================================================
        // 物品信息面板 — 初始显示广告，选中物品时切换
        // ============================================================

        private void ShowNotice()
        {
            // Shows the notice browser and hides the details panel. BringToFront puts the browser
            // above its Fill-docked sibling so it is the one drawn.
            if (_noticeWebBrowser == null || _infoScrollPanel == null) return;
            _noticeWebBrowser.Visible = true;
            _infoScrollPanel.Visible = false;
            _noticeWebBrowser.BringToFront();
        }

        private void ShowItemInfo()
        {
            // The reverse of ShowNotice, used once an item row is selected.
            if (_noticeWebBrowser == null || _infoScrollPanel == null) return;
            _noticeWebBrowser.Visible = false;
            _infoScrollPanel.Visible = true;
            _infoScrollPanel.BringToFront();
        }

        /// <summary>
        /// Allows only the notice address and about:blank, compared as exact strings. Any other
        /// URL, including a redirect of the notice page, is cancelled. Cancelled http and https
        /// links are passed to Process.Start so the shell opens them. Other schemes are dropped,
        /// and launch failures are ignored.
        /// </summary>
        private void NoticeWebBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            // 允许初始导航（Load 事件中的主页 URL）
            if (e.Url.ToString() == NOTICE_URL) return;
            if (e.Url.ToString() == "about:blank") return;
            e.Cancel = true; // 阻止链接跳转
            // 只用系统浏览器打开网页链接
            if (e.Url.Scheme != Uri.UriSchemeHttp && e.Url.Scheme != Uri.UriSchemeHttps) return;
            try { System.Diagnostics.Process.Start(e.Url.ToString()); } catch { }
        }
        // ============================================================
        // 标签页切换时更新搜索控件状态
        // ============================================================

        private void TabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Returns early if the left-panel controls do not exist yet, because CreateTabControl
            // runs before CreateLeftPanel.
            if (_txtSearch == null || _itemInfoGroup == null) return;
            bool isItemTab = _tabControl.SelectedIndex == 0;
            bool isMonTab = _tabControl.SelectedIndex == 1;
            // Searching and category filtering apply only to the item table, so their controls are
            // enabled only on the item tab.
            _txtSearch.Enabled = isItemTab;
            _cboSearchType.Enabled = isItemTab;
            _cboSearchMode.Enabled = isItemTab;
            // Column hiding is available on every tab.
            _txtHideCols.Enabled = true;
            _btnApplyHide.Enabled = true;
            _chkSelectAll.Enabled = isItemTab;
            foreach (CheckBox chk in _categoryCheckboxes)
                chk.Enabled = isItemTab;
            // 只在物品标签页显示物品信息
            _itemInfoGroup.Visible = isItemTab;
            // Leaving the item tab also clears the item details, so stale details never show when
            // returning.
            if (!isItemTab && _itemInfoPanel != null)
                _itemInfoPanel.Clear();

            // 怪物标签页显示暴率编辑，其余标签页显示 StdMode 分类
            _catGroup.Visible = !isMonTab;
            _monItemsGroup.Visible = isMonTab;
            // Leaving the monster tab clears the drop-rate editor for the same reason.
            if (!isMonTab && _monItemsEditor != null) _monItemsEditor.Clear();
            // 切到怪物标签页时，重算清单目录
            if (isMonTab) UpdateMonItemsDir();
            // The row count and version text follow the newly selected tab.
            UpdateStatus();
        }

        // ============================================================
        // 获取当前活动的 Manager
        // ============================================================

        private GridManagerBase GetCurrentManager()
        {
            // Maps tab index to manager, matching the page order in CreateTabControl. It returns
            // null when no tab is selected (index -1).
            switch (_tabControl.SelectedIndex)
            {
                case 0: return _itemManager;
                case 1: return _monsterManager;
                case 2: return _magicManager;
                default: return null;
            }
        }

        /// <summary>
        /// Null when there is no current manager or its table has not been loaded.
        /// </summary>
        private DataTable GetCurrentTable()
        {
            GridManagerBase mgr = GetCurrentManager();
            return mgr != null ? mgr.Table : null;
        }

        /// <summary>
        /// Same index mapping as GetCurrentManager, but returns the grid.
        /// </summary>
        private DataGridView GetCurrentGrid()
        {
            switch (_tabControl.SelectedIndex)
            {
                case 0: return _itemGrid;
                case 1: return _monsterGrid;
                case 2: return _magicGrid;
                default: return null;
            }
        }

        /// <summary>
        /// Runs the action only when a tab is selected. Every menu, toolbar and hide-column command
        /// goes through here.
        /// </summary>
        private void WithCurrentManager(Action<GridManagerBase> action)
        {
            GridManagerBase mgr = GetCurrentManager();
            if (mgr != null) action(mgr);
        }

        /// <summary>
        /// 根据当前数据目录派生怪物掉落清单目录：data 的父目录下的 MonItems。
        /// 例如 data=Mir200/Envir/data → Mir200/Envir/MonItems。
        /// </summary>
        private void UpdateMonItemsDir()
        {
            // Clears the editor's folder when no data directory is open. For example, a data
            // directory of C:\Game\data gives C:\Game\MonItems. A data directory at a drive root
            // such as C:\ has no parent, so the folder is cleared too.
            if (_monItemsEditor == null) return;
            if (string.IsNullOrEmpty(_currentDataDir))
            {
                _monItemsEditor.MonItemsDir = null;
                return;
            }
            string envirDir = Path.GetDirectoryName(_currentDataDir);
            if (string.IsNullOrEmpty(envirDir))
            {
                _monItemsEditor.MonItemsDir = null;
                return;
            }
            string monDir = Path.Combine(envirDir, "MonItems");
            _monItemsEditor.MonItemsDir = monDir;
        }

        // ============================================================
        // 打开版本（自动检测版本根目录）
        // ============================================================

        private void OpenFile()
        {
            // Asks for a folder and hands it to OpenFromDirectory. Cancelling the dialog changes
            // nothing.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择数据库目录（包含 cfg_item.xls / cfg_monster.xls / cfg_magic.xls）";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    OpenFromDirectory(dialog.SelectedPath);
                }
            }
        }

        /// <summary>
        /// 从选中的目录查找 Envir/data 子目录
        /// </summary>
        private string FindDataDir(string baseDir)
        {
            // 1. 如果选中的是版本根目录，拼接 Mir200/Envir/data
            string fromRoot = Path.Combine(baseDir, "Mir200", "Envir", "data");
            // The layouts are tried in order and the first match wins. Each check keys only on
            // cfg_item.xls, so the monster and magic files are not needed to locate the directory.
            // For example, picking D:\Server with D:\Server\Mir200\Envir\data\cfg_item.xls present
            // matches the first case.
            if (Directory.Exists(fromRoot) && File.Exists(Path.Combine(fromRoot, "cfg_item.xls")))
                return fromRoot;

            // 2. 直接拼接 Envir/data
            string fromEnvir = Path.Combine(baseDir, "Envir", "data");
            if (Directory.Exists(fromEnvir) && File.Exists(Path.Combine(fromEnvir, "cfg_item.xls")))
                return fromEnvir;

            // 3. 直接拼接 data
            string fromData = Path.Combine(baseDir, "data");
            if (Directory.Exists(fromData) && File.Exists(Path.Combine(fromData, "cfg_item.xls")))
                return fromData;

            // 4. 选中直接是 data 目录
            if (File.Exists(Path.Combine(baseDir, "cfg_item.xls")))
                return baseDir;

            // 5. 递归搜索最多 3 层
            string found = SearchDataDir(baseDir, 0);
            // The recursive search runs only after all four fixed layouts fail. Null tells the
            // caller that nothing was found.
            if (found != null) return found;

            return null;
        }

        /// <summary>
        /// Depth-first search. The starting folder is depth 0, and folders down to depth 3 are
        /// checked, so base\a\b\c\cfg_item.xls is found but base\a\b\c\d\cfg_item.xls is not.
        /// Subfolders are tried in the order Directory.GetDirectories returns them, and the first
        /// hit is returned.
        /// </summary>
        private string SearchDataDir(string dir, int depth)
        {
            if (depth > 3) return null;
            if (File.Exists(Path.Combine(dir, "cfg_item.xls"))) return dir;
            try
            {
                foreach (string subDir in Directory.GetDirectories(dir))
                {
                    string result = SearchDataDir(subDir, depth + 1);
                    if (result != null) return result;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Validates the folder, finds the data directory, asks about unsaved changes, and only
        /// then reads the tables.
        /// </summary>
        private void OpenFromDirectory(string dirPath)
        {
            if (!Directory.Exists(dirPath))
            {
                MessageBox.Show(this, "目录不存在：" + dirPath, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string dataDir = FindDataDir(dirPath);
            if (string.IsNullOrEmpty(dataDir))
            {
                MessageBox.Show(this, "该目录下没有找到数据库文件\n（需要 cfg_item.xls、cfg_monster.xls、cfg_magic.xls）\n\n标准路径：版本根目录\\Mir200\\Envir\\data\\",
                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string itemPath = Path.Combine(dataDir, "cfg_item.xls");
            string monsterPath = Path.Combine(dataDir, "cfg_monster.xls");
            string magicPath = Path.Combine(dataDir, "cfg_magic.xls");

            // Counts which of the three table files exist. Each one is loaded only if present.
            int found = 0;
            if (File.Exists(itemPath)) found++;
            if (File.Exists(monsterPath)) found++;
            if (File.Exists(magicPath)) found++;

            if (found == 0)
            {
                MessageBox.Show(this, "该目录下没有找到数据库文件", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // 已打开的表有未保存的修改时先询问，取消则保留原表
            if (!CheckCanClose("有未保存的修改，是否先保存再打开？")) return;

            try
            {
                this.Cursor = Cursors.WaitCursor;
                _statusLabel.Text = "正在加载...";
                // Forces the status text to repaint before the blocking read starts.
                _statusStrip.Update();

                // Set before any grid is refilled so the selection handlers do not react to rows
                // appearing.
                _isLoading = true;

                // 逐个读取表格
                DataTable dt;
                if (File.Exists(itemPath))
                {
                    // An item file in the new directory replaces the item table. The monster and
                    // magic tables below are also cleared when their file is absent.
                    dt = ExcelHelper.ReadXls(itemPath, DbType.Item);
                    _itemManager.LoadData(dt);
                }
                if (File.Exists(monsterPath))
                {
                    dt = ExcelHelper.ReadXls(monsterPath, DbType.Monster);
                    _monsterManager.LoadData(dt);
                }
                // 新目录没有的表不再沿用上一个目录的
                else { _monsterGrid.Rows.Clear(); _monsterGrid.Columns.Clear(); _monsterManager.Table = null; }
                if (File.Exists(magicPath))
                {
                    dt = ExcelHelper.ReadXls(magicPath, DbType.Magic);
                    _magicManager.LoadData(dt);
                }
                else { _magicGrid.Rows.Clear(); _magicGrid.Columns.Clear(); _magicManager.Table = null; }

                // The directory fields are updated only after every read has succeeded. If a read
                // throws, they keep their previous values.
                _currentDirectory = dirPath;
                _currentDataDir = dataDir;
                // Cleared before the reset below, which sets and clears the flag itself, so no
                // filter runs during the reset.
                _isLoading = false;

                // 装入怪物掉落清单目录（与 data 同级的 MonItems 子目录）
                UpdateMonItemsDir();

                // 重置搜索控件
                _txtSearch.Text = "";
                _txtHideCols.Text = "";
                // Unchecks every category under _isLoading, so the reset itself triggers no
                // ApplyFilter.
                ResetCategoryCheckboxes();

                UpdateTitle();
                UpdateStatus();
                _statusLabel.Text = "加载完成：" + Path.GetFileName(dirPath);
            }
            catch (Exception ex)
            {
                // Any table loaded before the failing read stays in its manager. The directory
                // fields still name the previous folder.
                _isLoading = false;
                MessageBox.Show(this, "加载失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        // ============================================================
        // 保存（保存当前表到当前数据目录）
        // ============================================================

        private void SaveFile()
        {
            // With no folder open, saving falls back to choosing one. Otherwise only the selected
            // tab's table is written to _currentDataDir.
            if (string.IsNullOrEmpty(_currentDirectory))
            {
                SaveFileAs();
                return;
            }

            DoSave(_currentDataDir);
        }

        private void SaveFileAs()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择保存目录（版本根目录）";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Reuses an existing data directory inside the chosen folder. If there is
                    // none, it creates Mir200\Envir\data under the folder and saves there.
                    string dataDir = FindDataDir(dialog.SelectedPath);
                    if (string.IsNullOrEmpty(dataDir))
                    {
                        dataDir = Path.Combine(dialog.SelectedPath, "Mir200", "Envir", "data");
                        Directory.CreateDirectory(dataDir);
                    }
                    DoSave(dataDir);
                    // The chosen folder becomes the current directory after the save call, so a
                    // later Ctrl+S writes to the same data directory.
                    _currentDirectory = dialog.SelectedPath;
                    _currentDataDir = dataDir;
                    UpdateTitle();
                }
            }
        }

        /// <summary>
        /// 根据 DbType 获取对应的 Excel 文件名
        /// </summary>
        private static string GetFileNameByType(DbType dbType)
        {
            // Target file name for each table type. Null makes DoSave refuse the save.
            switch (dbType)
            {
                case DbType.Item: return "cfg_item.xls";
                case DbType.Monster: return "cfg_monster.xls";
                case DbType.Magic: return "cfg_magic.xls";
                default: return null;
            }
        }

        /// <summary>
        /// 根据 DbType 获取表的显示名称
        /// </summary>
        private static string GetTypeName(DbType dbType)
        {
            // Display name used in the save status messages.
            switch (dbType)
            {
                case DbType.Item: return "物品表";
                case DbType.Monster: return "怪物表";
                case DbType.Magic: return "技能表";
                default: return "未知表";
            }
        }

        /// <summary>
        /// Writes the selected tab's table into dirPath under its standard file name.
        /// </summary>
        private void DoSave(string dirPath)
        {
            GridManagerBase mgr = GetCurrentManager();
            if (mgr == null || mgr.Table == null)
            {
                MessageBox.Show(this, "没有数据可保存", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                this.Cursor = Cursors.WaitCursor;
                _statusLabel.Text = "正在保存" + GetTypeName(mgr.Table.DbType) + "...";
                _statusStrip.Update();

                string fileName = GetFileNameByType(mgr.Table.DbType);
                if (fileName == null)
                {
                    MessageBox.Show(this, "未知的表类型", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Returning inside the try still runs the finally block, so the cursor is
                    // restored.
                    return;
                }

                string savePath = Path.Combine(dirPath, fileName);
                // WriteXls receives only the table, so the target path is stored on the table
                // first.
                mgr.Table.FilePath = savePath;
                // The backup is made before the file is overwritten.
                ExcelHelper.BackupFile(savePath);
                ExcelHelper.WriteXls(mgr.Table);
                // The modified flag is cleared only after the write returns without throwing. A
                // failed save leaves the table marked as changed, which CheckCanClose relies on.
                mgr.Table.IsModified = false;
                UpdateTitle();
                _statusLabel.Text = string.Format("{0}保存成功（{1}）", GetTypeName(mgr.Table.DbType), fileName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        // ============================================================
        // 导出 TXT
        // ============================================================

        private void ExportTxt()
        {
            // Exports the selected tab's table. The suggested file name depends on the table type,
            // and the dialog opens in the program's startup folder.
            GridManagerBase mgr = GetCurrentManager();
            if (mgr == null || mgr.Table == null)
            {
                MessageBox.Show(this, "请先打开数据库", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string defaultName = GetTxtFileNameByType(mgr.Table.DbType);
            string startDir = System.Windows.Forms.Application.StartupPath;

            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                dlg.FileName = defaultName;
                dlg.InitialDirectory = startDir;
                dlg.Title = "导出为TXT";

                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    this.Cursor = Cursors.WaitCursor;
                    // The manager writes the file and returns the number of rows written, which
                    // both messages report.
                    int count = mgr.ExportTxt(dlg.FileName);
                    _statusLabel.Text = string.Format("导出成功：{0}（{1} 行）", Path.GetFileName(dlg.FileName), count);
                    MessageBox.Show(this, string.Format("导出成功！\n共 {0} 行数据已导出到：\n{1}", count, dlg.FileName),
                        "导出成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "导出失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
            }
        }

        // ============================================================
        // 导入 TXT
        // ============================================================

        private void ImportTxt()
        {
            // Imports happen in two steps. A preview validates the file and reports the line count
            // and the first IDX, then the user confirms before anything is changed.
            GridManagerBase mgr = GetCurrentManager();
            if (mgr == null || mgr.Table == null)
            {
                MessageBox.Show(this, "请先打开数据库", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string startDir = System.Windows.Forms.Application.StartupPath;

            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
                dlg.InitialDirectory = startDir;
                dlg.Title = "导入TXT";

                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                // 预览
                int linesCount, startIdx;
                string error = mgr.PreviewImportTxt(dlg.FileName, out linesCount, out startIdx);
                // A non-empty error string from the preview aborts before the table is touched.
                if (!string.IsNullOrEmpty(error))
                {
                    MessageBox.Show(this, error, "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 确认
                string msg = string.Format("即将导入 {0} 行数据到当前表尾部。\nIDX 将从 {1} 开始自动重新编号。\n\n是否继续？",
                    linesCount, startIdx);
                if (MessageBox.Show(this, msg, "确认导入", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                try
                {
                    this.Cursor = Cursors.WaitCursor;
                    mgr.ImportTxt(dlg.FileName);
                    UpdateTitle();
                    _statusLabel.Text = string.Format("导入成功：{0} 行", linesCount);
                    // The reported IDX range is startIdx through startIdx + linesCount - 1. For
                    // example, 5 lines starting at 100 give 100 ~ 104.
                    MessageBox.Show(this, string.Format("导入成功！\n共 {0} 行数据已追加到表尾。\nIDX 范围：{1} ~ {2}", linesCount, startIdx, startIdx + linesCount - 1),
                        "导入成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "导入失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    this.Cursor = Cursors.Default;
                }
            }
        }

        /// <summary>
        /// Default export file name per table type, with a generic name for any other value.
        /// </summary>
        private string GetTxtFileNameByType(DbType dbType)
        {
            switch (dbType)
            {
                case DbType.Item: return "996物品.txt";
                case DbType.Monster: return "996怪物.txt";
                case DbType.Magic: return "996技能.txt";
                default: return "996数据.txt";
            }
        }

        // ============================================================
        // 关闭已打开的表
        // ============================================================

        private void CloseCurrentTab()
        {
            // Does nothing when no table is open. On Yes, the current table is saved through
            // SaveFile before clearing; Cancel leaves everything open.
            GridManagerBase mgr = GetCurrentManager();
            if (mgr == null || mgr.Table == null) return;

            if (mgr.Table.IsModified)
            {
                DialogResult dr = MessageBox.Show(this, "当前表有修改，是否保存？", "提示",
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (dr == DialogResult.Cancel) return;
                if (dr == DialogResult.Yes) SaveFile();
            }

            // 清空所有表格
            _itemGrid.Rows.Clear(); _itemGrid.Columns.Clear();
            // All three grids are emptied, together with their tables below.
            _monsterGrid.Rows.Clear(); _monsterGrid.Columns.Clear();
            _magicGrid.Rows.Clear(); _magicGrid.Columns.Clear();
            // 关闭后不再保留已打开的表（否则编辑操作作用于空表格，退出时仍提示保存）
            _itemManager.Table = _monsterManager.Table = _magicManager.Table = null;
            // With the directory cleared, the next save goes through Save As.
            _currentDirectory = null;
            _currentDataDir = null;
            UpdateTitle();
            UpdateStatus();
        }

        // ============================================================
        // 关闭窗口前检查
        // ============================================================

        private bool CheckCanClose(string question = "有未保存的修改，是否保存后退出？")
        {
            // The question is asked once if any of the three tables is modified. No returns true,
            // which lets the caller close or reopen without saving.
            bool hasData = false;
            if (_itemManager.Table != null && _itemManager.Table.IsModified) hasData = true;
            if (_monsterManager.Table != null && _monsterManager.Table.IsModified) hasData = true;
            if (_magicManager.Table != null && _magicManager.Table.IsModified) hasData = true;

            if (hasData)
            {
                DialogResult dr = MessageBox.Show(this, question, "提示",
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (dr == DialogResult.Cancel) return false;
                // SaveFile writes only the current tab's table, so each modified table's tab is
                // selected in turn. A table still modified afterwards (failed or cancelled save)
                // stops the close.
                if (dr == DialogResult.Yes)
                {
                    GridManagerBase[] managers = { _itemManager, _monsterManager, _magicManager };
                    for (int i = 0; i < managers.Length; i++)
                    {
                        if (managers[i].Table == null || !managers[i].Table.IsModified) continue;
                        // Changing the selected tab raises TabControl_SelectedIndexChanged, so the
                        // left panel switches as each table is saved.
                        _tabControl.SelectedIndex = i;
                        SaveFile();
                        if (managers[i].Table.IsModified) return false;
                    }
                }
            }
            return true;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Handled at form level, so Ctrl+S saves whichever control has focus. Returning true
            // stops the key from going further.
            if (keyData == (Keys.S | Keys.Control))
            {
                SaveFile();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // base.OnFormClosing, which raises the FormClosing event, is called only when closing
            // goes ahead.
            if (!CheckCanClose())
                e.Cancel = true;
            else
                base.OnFormClosing(e);
        }

        // ============================================================
        // 搜索 / 过滤
        // ============================================================

        private void ApplyFilter()
        {
            // Filters only the item table. Category choices become a set of StdMode codes plus a
            // flag for the miscellaneous category.
            if (_itemManager == null || _itemManager.Table == null) return;

            string keyword = _txtSearch.Text.Trim();
            bool isNameSearch = _cboSearchType.SelectedIndex == 0;
            SearchMode mode = _cboSearchMode.SelectedIndex == 0 ? SearchMode.ShowOnly : SearchMode.JumpTo;

            // 分类过滤统一走主界面：单选/多选都当作多选处理（无勾选 = 全部）
            HashSet<int> stdModes = new HashSet<int>();
            bool isMisc = false;
            int checkedCount = 0;
            foreach (CheckBox chk in _categoryCheckboxes)
            {
                if (!chk.Checked) continue;
                checkedCount++;
                StdModeCategory cat = (StdModeCategory)chk.Tag;
                // A miscellaneous category adds no codes; it only sets the flag passed as the last
                // argument.
                if (cat.IsMisc)
                {
                    isMisc = true;
                }
                else if (cat.StdModes != null)
                {
                    foreach (int code in cat.StdModes)
                        stdModes.Add(code);
                }
            }
            // 没有选中任何分类 = 显示全部（等同于一键恢复）
            HashSet<int> stdModesArg = checkedCount == 0 ? null : stdModes;
            // With nothing checked, the code set is null and the flag is true, meaning everything
            // is shown. For example, checking two categories with codes {5,6} and {6,10} gives
            // {5,6,10} (duplicates collapse) and false.
            bool miscArg = checkedCount == 0 ? true : isMisc;

            _itemManager.ApplyFilter(
                keyword, isNameSearch, mode,
                stdModesArg,
                miscArg);

            UpdateStatus();
        }

        // ============================================================
        // StdMode 分类按钮事件
        // ============================================================

        private void ChkSelectAll_CheckedChanged(object sender, EventArgs e)
        {
            // The guard stops re-entry when other bulk updates set this checkbox under _isLoading.
            // The flag is then held while every box is set, so one filter pass runs at the end.
            if (_isLoading) return;
            _isLoading = true;
            foreach (CheckBox chk in _categoryCheckboxes)
                chk.Checked = _chkSelectAll.Checked;
            _isLoading = false;
            ApplyFilter();
        }

        private void InvertCategorySelection()
        {
            // Flips every box under _isLoading, then syncs the select-all box, then filters once.
            _isLoading = true;
            foreach (CheckBox chk in _categoryCheckboxes)
                chk.Checked = !chk.Checked;

            // 更新全选复选框状态（仍在 _isLoading 下，免得全选的处理把反选结果改掉）
            bool allChecked = true;
            foreach (CheckBox chk in _categoryCheckboxes)
            {
                if (!chk.Checked) { allChecked = false; break; }
            }
            _chkSelectAll.Checked = allChecked;
            _isLoading = false;
            ApplyFilter();
        }

        private void ResetCategoryCheckboxes()
        {
            // Unchecks everything without running a filter. Only OpenFromDirectory calls it, right
            // after loading.
            _isLoading = true;
            _chkSelectAll.Checked = false;
            foreach (CheckBox chk in _categoryCheckboxes)
                chk.Checked = false;
            _isLoading = false;
        }

        private void ShowQuickDir()
        {
            // Opens the chosen folder only when the dialog returns OK with a non-empty path.
            using (QuickDirForm form = new QuickDirForm())
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    string dir = form.SelectedDir;
                    if (!string.IsNullOrEmpty(dir))
                    {
                        OpenFromDirectory(dir);
                    }
                }
            }
        }

        // ============================================================
        // 关于
        // ============================================================

        private void ShowAbout()
        {
            // The version text appears as separate literals here, in the constructor, in
            // UpdateTitle and in the status strip, so changing it means editing each one.
            MessageBox.Show(this, "996免费仿无极编辑器V1.3\n冰风QQ：123456789\n\n非虚拟模式 + 模块化架构\n支持物品/怪物/技能三张表", "关于",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static void SetCueBanner(TextBox tb, string text)
        {
            // A wParam of 1 keeps the hint visible while the box has focus and is empty.
            SendMessage(tb.Handle, EM_SETCUEBANNER, (IntPtr)1, text);
        }

        // ============================================================
        // UI 更新
        // ============================================================

        private void UpdateTitle()
        {
            // Trailing separators are trimmed so GetFileName returns the last folder name. For
            // example, D:\Server\ gives Server.
            string dirName = string.IsNullOrEmpty(_currentDirectory)
                ? "未打开"
                : Path.GetFileName(_currentDirectory.TrimEnd(Path.DirectorySeparatorChar));

            // The title gets a " *" when any of the three tables is modified, not only the
            // selected one.
            bool modified = false;
            if (_itemManager.Table != null && _itemManager.Table.IsModified) modified = true;
            if (_monsterManager.Table != null && _monsterManager.Table.IsModified) modified = true;
            if (_magicManager.Table != null && _magicManager.Table.IsModified) modified = true;

            this.Text = string.Format("{0}{1} - 996免费仿无极编辑器V1.3 - 冰风QQ：123456789", dirName, modified ? " *" : "");
        }

        /// <summary>
        /// Shows visible rows against the table's total row count, and shows the table's version
        /// when it has one. With no table open, only the row label is reset.
        /// </summary>
        private void UpdateStatus()
        {
            DataTable table = GetCurrentTable();
            if (table == null)
            {
                _rowCountLabel.Text = "行：0";
                return;
            }

            int visibleCount = 0;
            DataGridView grid = GetCurrentGrid();
            if (grid != null)
            {
                // Counts rows the grid currently shows. For example, a 1000-row table filtered
                // down to 37 rows displays 37 / 1000.
                for (int i = 0; i < grid.Rows.Count; i++)
                    if (grid.Rows[i].Visible) visibleCount++;
            }
            else
            {
                visibleCount = table.RowCount;
            }

            _rowCountLabel.Text = string.Format("行：{0} / {1}", visibleCount, table.RowCount);

            string status = table.IsModified ? "（已修改）" : "";
            if (!string.IsNullOrEmpty(table.Version))
                _statusLabel.Text = string.Format("版本：{0}{1}", table.Version, status);
            else
                _statusLabel.Text = "就绪" + status;
        }
    }
}
