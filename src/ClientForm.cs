/*
 * Builds and runs the desktop client window for a folder backup and sync service. The user
 * connects to a server to list its directories, ticks the whole-storage entry or some
 * subdirectories, and maps each to a local folder as a SyncTask kept in items. Starting sync saves
 * the settings through Config, hands items and three progress callbacks to a SyncEngine, and locks
 * the inputs until Stop. Server calls run on thread-pool threads and return to the UI thread
 * through BeginInvoke. After the window is shown, a background load fills the scrolling banner,
 * the image advert and a version notice, and then an update check runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ShortcutToolkit.Tools.BackupTool
{
    /// <summary>客户端窗体。</summary>
    public class ClientForm : Form
    {
        /// <summary>
        /// Product name used as the caption of every message box this form shows.
        /// </summary>
        private const string Product = "备份工具";
        /// <summary>
        /// Display text of item 0 in remoteDirs; RemoteNameAt turns it into the remote path
        /// "&lt;ROOT&gt;", so changing this text only changes what the user sees.
        /// </summary>
        private const string RootLabel = "★ 整个存储目录（全部双向同步）";
        /// <summary>
        /// Set while code is changing check states itself, so the ItemCheck handler does not react
        /// to those nested changes.
        /// </summary>
        private bool checkGuard;
        /// <summary>
        /// The task list, in display order; the constructor replaces it with the list loaded by
        /// Config.LoadClient, and the same list object is handed to the SyncEngine on start.
        /// </summary>
        private List<SyncTask> items = new List<SyncTask>();
        private TextBox ip, port, secret, interval;
        private CheckedListBox remoteDirs;
        private ListBox taskList;
        private Button connectBtn, addTaskBtn;
        private Button toggle;
        private CheckBox startup, deleteSync;
        private NumericUpDown concurrency;
        private Label status, summary;
        private ProgressBar bar;
        private SyncEngine engine;
        private TextBox localPathBase;
        private NotifyIcon trayIcon;
        /// <summary>
        /// Becomes true after the first successful directory fetch and is never reset; it decides
        /// whether Toggle fetches again and whether Stop re-enables the directory controls.
        /// </summary>
        private bool connected;
        private Label bannerLabel;
        private PictureBox imageAdBox;
        /// <summary>
        /// Click targets for the banner and image advert; a click opens them only if they pass
        /// IsWebLink.
        /// </summary>
        private string bannerLink = OnlineService.DefaultAdLink;
        private string imageAdLink = OnlineService.DefaultAdLink;
        private System.Windows.Forms.Timer scrollTimer;
        /// <summary>
        /// Full banner text; ScrollTimer_Tick scrolls it only when it is longer than 25 characters,
        /// so the empty initial value keeps the banner still until SetBannerText runs.
        /// </summary>
        private string scrollText = "";
        /// <summary>
        /// Start index into scrollText for the next tick; negative values mean a pause that shows
        /// the whole text.
        /// </summary>
        private int scrollPos = 0;
        /// <summary>
        /// Set from the online data only when it carries at least one contact; otherwise it stays
        /// null.
        /// </summary>
        private List<ContactInfo> onlineContacts;

        /// <summary>
        /// Builds every control with fixed pixel bounds, loads saved settings into them, and starts
        /// the banner timer; the online content is loaded only after the Shown event.
        /// </summary>
        public ClientForm()
        {
            Text = AppTitle.Header(Product);
            ClientSize = new Size(800, 780);
            MinimumSize = new Size(720, 680);
            StartPosition = FormStartPosition.CenterScreen;
            Font = Net35.UIFont(9f);
            // Fitting happens on Load, after all controls and the client size are set, so it works
            // on the final layout.
            Load += delegate { Net35.FitFormToScreen(this); };

            BackColor = Color.FromArgb(245, 249, 252);

            // 窗口/任务栏图标：取程序目录下与程序同名的 .ico（兼容中文文件名）
            try
            {
                // The icon file is optional: if it is missing nothing is set, and any load error
                // is swallowed so the window still opens.
                string icoPath = Net35.Combine(Application.StartupPath, "自动备份工具.ico");
                if (File.Exists(icoPath)) Icon = new Icon(icoPath);
            }
            catch { }


            // The blue header strip holds the title, the clickable banner and the About and Exit
            // buttons; it is anchored left and right so it stretches when the form widens.
            Panel head = new Panel();
            head.BackColor = Color.FromArgb(37, 99, 235);
            head.SetBounds(0, 0, 780, 48);
            head.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(head);

            Label title = new Label();
            title.Text = "备份工具 · 客户端";
            title.Font = Net35.UIFont(14f, FontStyle.Bold);
            title.ForeColor = Color.White;
            title.AutoSize = true;
            title.Location = new Point(18, 8);
            head.Controls.Add(title);

            bannerLabel = new Label();
            bannerLabel.Text = OnlineService.DefaultAdText;
            bannerLabel.Font = Net35.UIFont(9f);
            bannerLabel.ForeColor = Color.FromArgb(254, 240, 138);
            bannerLabel.SetBounds(230, 6, 380, 36);
            bannerLabel.TextAlign = ContentAlignment.MiddleCenter;
            bannerLabel.Cursor = Cursors.Hand;
            bannerLabel.Click += delegate
            {
                try
                {
                    // Both checks must pass: the link must be non-blank and an absolute http or
                    // https URL, so other schemes and relative text are never passed to
                    // Process.Start.
                    if (!Net35.IsWhite(bannerLink) && IsWebLink(bannerLink)) Process.Start(bannerLink);
                }
                catch { }
            };
            head.Controls.Add(bannerLabel);

            Button about = new Button();
            about.Text = "关于";
            about.FlatStyle = FlatStyle.Flat;
            about.FlatAppearance.BorderColor = Color.FromArgb(59, 130, 246);
            about.BackColor = Color.FromArgb(29, 78, 216);
            about.ForeColor = Color.White;
            about.Font = Net35.UIFont(8f);
            about.SetBounds(655, 6, 55, 26);
            about.Click += new EventHandler(ShowAbout);
            head.Controls.Add(about);

            Button exit = new Button();
            exit.Text = "退出";
            exit.FlatStyle = FlatStyle.Flat;
            exit.FlatAppearance.BorderColor = Color.FromArgb(59, 130, 246);
            exit.BackColor = Color.FromArgb(29, 78, 216);
            exit.ForeColor = Color.White;
            exit.Font = Net35.UIFont(8f);
            exit.SetBounds(715, 6, 50, 26);
            // Exit stops any running engine and hides the tray icon before quitting, so no stale
            // icon stays in the notification area.
            exit.Click += delegate { Stop(); trayIcon.Visible = false; Application.Exit(); };
            head.Controls.Add(exit);

            // 连接设置卡片
            int top = 58;
            // Cards are stacked with a running top value, each placed at the previous top plus
            // that card's height plus a 10 pixel gap: this 100-high card at 58 puts the next card
            // at 168, and 168 + 175 + 10 gives 353 for the task card.
            Panel conn = new Panel();
            conn.SetBounds(10, top, 775, 100);
            conn.BackColor = Color.White;
            conn.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(conn);

            Label lblConn = new Label();
            lblConn.Text = "  服务器连接设置";
            lblConn.SetBounds(8, 2, 200, 20);
            lblConn.ForeColor = Color.FromArgb(37, 99, 235);
            lblConn.Font = Net35.UIFont(9f, FontStyle.Bold);
            conn.Controls.Add(lblConn);

            int row = 28;
            Label l1 = new Label(); l1.Text = "服务器IP："; l1.AutoSize = true; l1.Location = new Point(15, row + 4); l1.ForeColor = Color.FromArgb(51, 65, 85); conn.Controls.Add(l1);
            ip = new TextBox(); ip.SetBounds(95, row, 120, 25); conn.Controls.Add(ip);
            Label l2 = new Label(); l2.Text = "端口："; l2.AutoSize = true; l2.Location = new Point(235, row + 4); l2.ForeColor = Color.FromArgb(51, 65, 85); conn.Controls.Add(l2);
            port = new TextBox(); port.SetBounds(285, row, 55, 25); conn.Controls.Add(port);
            Label l3 = new Label(); l3.Text = "密钥："; l3.AutoSize = true; l3.Location = new Point(360, row + 4); l3.ForeColor = Color.FromArgb(51, 65, 85); conn.Controls.Add(l3);
            secret = new TextBox(); secret.SetBounds(440, row, 150, 25); secret.UseSystemPasswordChar = true; conn.Controls.Add(secret);

            Button peekBtn = new Button();
            peekBtn.Text = "👁";
            peekBtn.SetBounds(594, row - 1, 30, 25);
            peekBtn.FlatStyle = FlatStyle.Flat;
            peekBtn.FlatAppearance.BorderColor = Color.FromArgb(148, 163, 184);
            peekBtn.Font = Net35.UIFont(9f);
            // Flips the password masking of the secret box and swaps the glyph to match the new
            // state.
            peekBtn.Click += delegate(object s, EventArgs e) { secret.UseSystemPasswordChar = !secret.UseSystemPasswordChar; ((Button)s).Text = secret.UseSystemPasswordChar ? "👁" : "🔒"; };
            conn.Controls.Add(peekBtn);

            // BtnOf adds the button to the form itself; the Add into conn below moves it into the
            // card, so its coordinates are relative to the card.
            connectBtn = BtnOf("连接服务器", 640, row - 1, 125, new EventHandler(ConnectToServer));
            connectBtn.FlatAppearance.BorderColor = Color.FromArgb(37, 99, 235);
            connectBtn.BackColor = Color.FromArgb(37, 99, 235);
            connectBtn.ForeColor = Color.White;
            conn.Controls.Add(connectBtn);

            row += 35;
            Label l4 = new Label(); l4.Text = "同步间隔："; l4.AutoSize = true; l4.Location = new Point(15, row + 4); l4.ForeColor = Color.FromArgb(51, 65, 85); conn.Controls.Add(l4);
            interval = new TextBox(); interval.SetBounds(95, row, 50, 25); conn.Controls.Add(interval);
            Label sec = new Label(); sec.Text = "秒"; sec.AutoSize = true; sec.Location = new Point(150, row + 4); sec.ForeColor = Color.FromArgb(100, 116, 139); conn.Controls.Add(sec);
            startup = new CheckBox(); startup.Text = "开机自启"; startup.SetBounds(185, row + 2, 80, 24); conn.Controls.Add(startup);
            // Starts unchecked, and the saved setting later overrides this; the tooltip describes
            // how local and server-side deletes are handled.
            deleteSync = new CheckBox(); deleteSync.Text = "删除同步"; deleteSync.SetBounds(270, row + 2, 85, 24); deleteSync.Checked = false; conn.Controls.Add(deleteSync);
            ToolTip dsTip = new ToolTip();
            dsTip.SetToolTip(deleteSync,
                "【高危选项，确认理解后再勾选】\n"
                + "勾选：本机删除的文件会同步删除服务端（并广播其他客户端跟随删除）。\n"
                + "不勾选：本机删除的文件下个周期会被重新下载回来（防误删）。\n"
                + "无论是否勾选：服务端被删除的文件（含在服务端手动删除）都会广播所有客户端自动跟随删除。\n"
                + "\n"
                + "安全规则：只有当本机「曾经真正拥有过」某文件、现在消失，才会判定为你删除；\n"
                + "下载失败、被占用、命中排除规则、本地目录不可用都不会被当成删除。");
            Label csLbl = new Label(); csLbl.Text = "并发数："; csLbl.AutoSize = true; csLbl.Location = new Point(370, row + 4); csLbl.ForeColor = Color.FromArgb(51, 65, 85); conn.Controls.Add(csLbl);
            // Allowed range is 1 to 10 parallel transfers; the saved value assigned in the
            // constructor must also fall inside this range for NumericUpDown to accept it.
            concurrency = new NumericUpDown(); concurrency.SetBounds(425, row, 48, 25); concurrency.Minimum = 1; concurrency.Maximum = 10; concurrency.Value = 3; conn.Controls.Add(concurrency);
            toggle = new Button();
            toggle.Text = "启动同步";
            toggle.SetBounds(490, row - 1, 120, 30);
            toggle.FlatStyle = FlatStyle.Flat;
            toggle.BackColor = Color.FromArgb(22, 163, 74);
            toggle.ForeColor = Color.White;
            toggle.FlatAppearance.BorderColor = Color.FromArgb(22, 163, 74);
            toggle.Click += new EventHandler(Toggle);
            conn.Controls.Add(toggle);

            // 查看日志按钮
            Button logBtn = new Button();
            logBtn.Text = "查看日志";
            logBtn.SetBounds(625, row - 1, 125, 30);
            logBtn.FlatStyle = FlatStyle.Flat;
            logBtn.BackColor = Color.FromArgb(100, 116, 139);
            logBtn.ForeColor = Color.White;
            logBtn.FlatAppearance.BorderColor = Color.FromArgb(100, 116, 139);
            logBtn.Click += delegate
            {
                try
                {
                    // Opens today's log from the program directory, with the name built as backup_
                    // plus the yyyy-MM-dd date plus .log; if no such file exists, a notice is
                    // shown instead.
                    string logPath = Net35.Combine(Application.StartupPath, "backup_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                    if (File.Exists(logPath)) Process.Start(logPath);
                    else MessageBox.Show("今天还没有日志。", Product);
                }
                catch { }
            };
            conn.Controls.Add(logBtn);

            // 远程目录卡片
            top += 110;
            // Directory card: the checked list stays disabled until a fetch fills it, and the base
            // path box feeds both automatic and manual task creation.
            Panel remote = new Panel();
            remote.SetBounds(10, top, 775, 175);
            remote.BackColor = Color.White;
            remote.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(remote);

            Label lblRemote = new Label();
            lblRemote.Text = "  服务器目录（勾选 ★整个存储目录 = 全部整树同步；或勾选部分目录）";
            lblRemote.SetBounds(8, 2, 700, 20);
            lblRemote.ForeColor = Color.FromArgb(37, 99, 235);
            lblRemote.Font = Net35.UIFont(9f, FontStyle.Bold);
            remote.Controls.Add(lblRemote);

            remoteDirs = new CheckedListBox();
            remoteDirs.SetBounds(10, 26, 545, 110);
            remoteDirs.BackColor = Color.FromArgb(248, 250, 252);
            remoteDirs.BorderStyle = BorderStyle.FixedSingle;
            remoteDirs.Enabled = false;
            remote.Controls.Add(remoteDirs);
            // ★整个存储目录与子目录互斥：勾选★时取消其余子目录，勾选任一子目录时取消★。
            remoteDirs.ItemCheck += delegate(object s, ItemCheckEventArgs ev)
            {
                // ItemCheck fires before the state changes, and every SetItemChecked call below
                // would raise it again; the guard makes those nested events return at once.
                if (checkGuard) return;
                checkGuard = true;
                // Item 0 is the whole-storage entry: checking it unchecks every subdirectory, and
                // checking any subdirectory unchecks item 0, so the two kinds are never checked
                // together. Unchecking an item changes nothing else.
                if (ev.Index == 0)
                {
                    if (ev.NewValue == CheckState.Checked)
                        for (int i = 1; i < remoteDirs.Items.Count; i++) remoteDirs.SetItemChecked(i, false);
                }
                else if (ev.NewValue == CheckState.Checked)
                {
                    remoteDirs.SetItemChecked(0, false);
                }
                checkGuard = false;
            };

            addTaskBtn = new Button();
            addTaskBtn.Text = "＋ 添加同步任务";
            addTaskBtn.SetBounds(568, 26, 195, 38);
            addTaskBtn.FlatStyle = FlatStyle.Flat;
            addTaskBtn.BackColor = Color.FromArgb(37, 99, 235);
            addTaskBtn.ForeColor = Color.White;
            addTaskBtn.Font = Net35.UIFont(9.5f, FontStyle.Bold);
            addTaskBtn.FlatAppearance.BorderColor = Color.FromArgb(37, 99, 235);
            addTaskBtn.Click += new EventHandler(AddTaskFromRemote);
            // Stays disabled until a connection has filled remoteDirs.
            addTaskBtn.Enabled = false;
            remote.Controls.Add(addTaskBtn);

            Button selAll = new Button();
            selAll.Text = "全选 / 取消全选";
            selAll.SetBounds(568, 72, 195, 30);
            selAll.FlatStyle = FlatStyle.Flat;
            selAll.FlatAppearance.BorderColor = Color.FromArgb(148, 163, 184);
            selAll.Click += new EventHandler(ToggleSelectAll);
            remote.Controls.Add(selAll);

            // 本地路径区域
            Label lblLocalBase = new Label();
            lblLocalBase.Text = "本地基础路径：";
            lblLocalBase.SetBounds(10, 143, 100, 22);
            lblLocalBase.ForeColor = Color.FromArgb(71, 85, 105);
            remote.Controls.Add(lblLocalBase);
            localPathBase = new TextBox();
            localPathBase.SetBounds(115, 141, 360, 25);
            localPathBase.Text = "";
            remote.Controls.Add(localPathBase);
            Button browseBase = new Button();
            browseBase.Text = "浏览...";
            browseBase.SetBounds(485, 141, 75, 25);
            browseBase.FlatStyle = FlatStyle.Flat;
            browseBase.FlatAppearance.BorderColor = Color.FromArgb(148, 163, 184);
            browseBase.Click += delegate
            {
                using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                {
                    if (dlg.ShowDialog() == DialogResult.OK) localPathBase.Text = dlg.SelectedPath;
                }
            };
            remote.Controls.Add(browseBase);

            // 任务列表卡片
            top += 185;
            Panel taskCard = new Panel();
            taskCard.SetBounds(10, top, 775, 195);
            taskCard.BackColor = Color.White;
            taskCard.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(taskCard);

            Label lblTask = new Label();
            lblTask.Text = "  同步任务列表（本地 ↔ 远程）";
            lblTask.SetBounds(8, 2, 400, 20);
            lblTask.ForeColor = Color.FromArgb(37, 99, 235);
            lblTask.Font = Net35.UIFont(9f, FontStyle.Bold);
            taskCard.Controls.Add(lblTask);

            taskList = new ListBox();
            taskList.SetBounds(10, 26, 620, 138);
            taskList.BackColor = Color.FromArgb(248, 250, 252);
            taskList.BorderStyle = BorderStyle.FixedSingle;
            taskList.HorizontalScrollbar = true;
            taskCard.Controls.Add(taskList);

            Button removeBtn = new Button();
            removeBtn.Text = "✕ 移除选中任务";
            removeBtn.SetBounds(640, 26, 125, 35);
            removeBtn.FlatStyle = FlatStyle.Flat;
            removeBtn.FlatAppearance.BorderColor = Color.FromArgb(220, 38, 38);
            removeBtn.ForeColor = Color.FromArgb(220, 38, 38);
            removeBtn.Click += new EventHandler(Remove);
            taskCard.Controls.Add(removeBtn);

            Button clearTask = new Button();
            clearTask.Text = "清空所有任务";
            clearTask.SetBounds(640, 68, 125, 30);
            clearTask.FlatStyle = FlatStyle.Flat;
            clearTask.FlatAppearance.BorderColor = Color.FromArgb(148, 163, 184);
            // Clearing changes only the in-memory list; it is saved with the next connect or
            // start.
            clearTask.Click += delegate { items.Clear(); RefreshTasks(); };
            taskCard.Controls.Add(clearTask);

            // 提示说明
            Label noteLbl = new Label();
            noteLbl.Text = "双击任务可打开本地目录  |  提示：填写上方「本地基础路径」后，可直接批量添加";
            noteLbl.SetBounds(10, 170, 600, 20);
            noteLbl.ForeColor = Color.FromArgb(148, 163, 184);
            noteLbl.Font = Net35.UIFont(8f);
            taskCard.Controls.Add(noteLbl);

            // taskList is rebuilt from items in the same order, so the selected index picks the
            // matching SyncTask; errors from opening the folder are ignored.
            taskList.DoubleClick += delegate
            {
                if (taskList.SelectedIndex >= 0)
                    try { Process.Start(items[taskList.SelectedIndex].LocalPath); } catch { }
            };

            // 底部状态区
            top += 205;
            // Bottom area: the progress bar and summary are driven by SetProgress, and the status
            // line by SetStatus, ScanProgress and the button handlers.
            bar = new ProgressBar();
            bar.SetBounds(15, top, 765, 16);
            bar.Style = ProgressBarStyle.Continuous;
            Controls.Add(bar);

            top += 22;
            summary = new Label();
            summary.SetBounds(15, top, 765, 20);
            summary.ForeColor = Color.FromArgb(37, 99, 235);
            Controls.Add(summary);

            top += 24;
            status = new Label();
            status.Text = "就绪 - 请先连接服务器";
            status.SetBounds(15, top, 765, 20);
            status.ForeColor = Color.FromArgb(100, 116, 139);
            Controls.Add(status);

            top += 30;
            Panel adPlace = new Panel();
            adPlace.SetBounds(15, top, 765, 95);
            adPlace.BackColor = Color.FromArgb(241, 245, 249);
            Controls.Add(adPlace);

            imageAdBox = new PictureBox();
            imageAdBox.SetBounds(0, 0, 765, 95);
            imageAdBox.SizeMode = PictureBoxSizeMode.StretchImage;
            imageAdBox.BackColor = Color.FromArgb(241, 245, 249);
            imageAdBox.Cursor = Cursors.Hand;
            imageAdBox.Click += delegate
            {
                try
                {
                    if (!Net35.IsWhite(imageAdLink) && IsWebLink(imageAdLink)) Process.Start(imageAdLink);
                }
                catch { }
            };
            // The picture stays hidden until an image is loaded into it, leaving the placeholder
            // label behind it visible.
            imageAdBox.Visible = false;
            adPlace.Controls.Add(imageAdBox);

            Label adLabel = new Label();
            adLabel.Text = "赤月网络科技有限公司 · 广告位";
            adLabel.SetBounds(0, 0, 765, 95);
            adLabel.TextAlign = ContentAlignment.MiddleCenter;
            adLabel.ForeColor = Color.FromArgb(180, 190, 200);
            adLabel.Font = Net35.UIFont(10f);
            adLabel.Name = "adPlaceholder";
            adPlace.Controls.Add(adLabel);

            top += 102;
            Panel linkPanel = new Panel();
            linkPanel.SetBounds(15, top, 765, 26);
            linkPanel.BackColor = Color.FromArgb(245, 249, 252);
            Controls.Add(linkPanel);

            LinkLabel websiteLink = new LinkLabel();
            websiteLink.Text = "官方网站：www.privenia.example";
            websiteLink.SetBounds(0, 3, 185, 20);
            websiteLink.Font = Net35.UIFont(8f);
            websiteLink.LinkColor = Color.FromArgb(37, 99, 235);
            websiteLink.LinkClicked += delegate
            {
                try { Process.Start("https://www.privenia.example"); } catch { }
            };
            linkPanel.Controls.Add(websiteLink);

            Label divider = new Label();
            divider.Text = "|";
            divider.SetBounds(188, 3, 12, 20);
            divider.Font = Net35.UIFont(8f);
            divider.ForeColor = Color.FromArgb(180, 190, 200);
            linkPanel.Controls.Add(divider);

            Label qqLabel = new Label();
            qqLabel.Text = "官方QQ：100000";
            qqLabel.SetBounds(205, 3, 220, 20);
            qqLabel.Font = Net35.UIFont(8f);
            qqLabel.ForeColor = Color.FromArgb(100, 116, 139);
            linkPanel.Controls.Add(qqLabel);

            trayIcon = new NotifyIcon();
            try
            {
                string icoPath = Net35.Combine(Application.StartupPath, "自动备份工具.ico");
                // Tray icon choice: the same optional .ico file, then the form's own icon, then
                // the system application icon if an exception occurs.
                trayIcon.Icon = File.Exists(icoPath) ? new Icon(icoPath) : (Icon ?? SystemIcons.Application);
            }
            catch { trayIcon.Icon = SystemIcons.Application; }
            trayIcon.Text = "赤月网络 · 备份工具（客户端）";
            trayIcon.Visible = true;
            trayIcon.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); };

            // 托盘右键菜单
            ContextMenuStrip trayMenu = new ContextMenuStrip();
            // Restores a hidden window: Show, then un-minimize, then bring it to the front.
            trayMenu.Items.Add("显示主窗口", null, delegate { Show(); WindowState = FormWindowState.Normal; Activate(); });
            trayMenu.Items.Add("退出", null, delegate { trayIcon.Visible = false; Stop(); Application.Exit(); });
            trayIcon.ContextMenuStrip = trayMenu;

            // 最小化收到托盘，单击不弹窗（用右键菜单或双击恢复）
            Resize += delegate { if (WindowState == FormWindowState.Minimized) Hide(); };
            // Closing the form stops syncing and removes the tray icon, the same as Exit.
            FormClosing += delegate { Stop(); trayIcon.Visible = false; };
            string savedIp, savedSecret;
            int savedPort, savedInterval, savedConcurrency;
            bool savedStartup, savedDeleteSync;
            // Loads every saved client setting in one call; items is replaced by the loaded task
            // list, which RefreshTasks then displays.
            Config.LoadClient(out savedIp, out savedPort, out savedSecret, out savedInterval, out savedStartup, out savedDeleteSync, out savedConcurrency, out items);
            ip.Text = savedIp;
            port.Text = savedPort.ToString();
            secret.Text = savedSecret;
            interval.Text = savedInterval.ToString();
            // The box is shown ticked if either the saved setting or the Startup helper reports
            // the registration as on.
            startup.Checked = savedStartup || Startup.Enabled("CalvotoBackupClient");
            deleteSync.Checked = savedDeleteSync;
            concurrency.Value = savedConcurrency;
            RefreshTasks();

            // 后台加载在线公告、广告与联系方式（不阻塞主流程）。
            Shown += delegate { ThreadPool.QueueUserWorkItem(delegate { InitOnline(); }); };

            // Ticks every 400 ms on the UI thread, so ScrollTimer_Tick can update the label
            // without marshalling.
            scrollTimer = new System.Windows.Forms.Timer();
            scrollTimer.Interval = 400;
            scrollTimer.Tick += new EventHandler(ScrollTimer_Tick);
            scrollTimer.Start();
        }

        private static bool IsWebLink(string link)
        {
            Uri u;
            return Uri.TryCreate(link, UriKind.Absolute, out u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Helper that adds a colon-suffixed caption straight to the form, placed 4 pixels lower
        /// than y to line up with a 25-high text box on the same row.
        /// </summary>
        private void LabelOf(string t, int x, int y)
        {
            Label l = new Label();
            l.Text = t + "：";
            l.AutoSize = true;
            l.Location = new Point(x, y + 4);
            l.ForeColor = Color.FromArgb(51, 65, 85);
            Controls.Add(l);
        }

        /// <summary>
        /// Helper that adds a 25-high text box to the form and returns it so the caller can keep a
        /// reference.
        /// </summary>
        private TextBox TextOf(int x, int y, int w)
        {
            TextBox t = new TextBox();
            t.SetBounds(x, y, w, 25);
            Controls.Add(t);
            return t;
        }

        /// <summary>
        /// Creates a 30-high flat button wired to h, adds it to the form, and returns it so callers
        /// can restyle it or move it into a panel.
        /// </summary>
        private Button BtnOf(string t, int x, int y, int w, EventHandler h)
        {
            Button b = new Button();
            b.Text = t;
            b.SetBounds(x, y, w, 30);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = Color.FromArgb(148, 163, 184);
            b.Click += h;
            Controls.Add(b);
            return b;
        }

        /// <summary>
        /// Rebuilds the list box from items, keeping index i in the list box equal to index i in
        /// items; Remove and the double-click handler rely on this.
        /// </summary>
        private void RefreshTasks()
        {
            taskList.Items.Clear();
            foreach (SyncTask task in items) taskList.Items.Add(task);
        }

        // 连接服务器
        private void ConnectToServer(object s, EventArgs e)
        {
            int p;
            // Returns early once connected, so repeated clicks never start a second fetch.
            if (connected) return;
            if (!int.TryParse(port.Text, out p) || p < 1 || p > 65535)
            {
                MessageBox.Show("请填写有效端口。", Product);
                return;
            }
            // Blank fields get fixed defaults written back into the boxes, so the values used for
            // the fetch stay visible and are the ones saved afterwards.
            if (string.IsNullOrWhiteSpace(ip.Text)) ip.Text = "127.0.0.1";
            if (string.IsNullOrWhiteSpace(secret.Text)) secret.Text = "CHANGE_ME_SECRET";
            connectBtn.Enabled = false;
            connectBtn.Text = "连接中...";
            status.Text = "正在连接服务器...";

            // The fetch runs on a thread-pool thread so the window keeps responding; each outcome
            // goes back to the UI thread via BeginInvoke before any control is touched.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    List<string> dirs = SyncEngine.FetchRemoteDirs(ip.Text.Trim(), p, secret.Text);
                    BeginInvoke(new Action(delegate
                    {
                        connected = true;
                        connectBtn.Text = "已连接 ✓";
                        connectBtn.BackColor = Color.FromArgb(22, 163, 74);
                        remoteDirs.Enabled = true;
                        remoteDirs.Items.Clear();
                        // The list is rebuilt with the whole-storage entry first and already
                        // checked, so index 0 is always the root and RemoteNameAt can rely on it.
                        remoteDirs.Items.Add(RootLabel, true);
                        foreach (string d in dirs) remoteDirs.Items.Add(d, false);
                        addTaskBtn.Enabled = true;
                        status.Text = "已连接，服务器共 " + dirs.Count + " 个目录（另有「整个存储目录」可整树同步），请勾选后添加同步";
                        int si;
                        // A missing or non-numeric interval parses to 0, so the saved interval
                        // falls back to 30 seconds; for example, an entry of "abc" is saved as 30.
                        int.TryParse(interval.Text, out si);
                        Config.SaveClient(ip.Text.Trim(), p, secret.Text, si < 1 ? 30 : si, startup.Checked, deleteSync.Checked, (int)concurrency.Value, items);
                        // Runs after the list is rebuilt, so the default-checked root entry
                        // becomes a task right away when a base path is filled in.
                        TryAutoAddTasks();
                    }));
                }
                catch (Exception ex)
                {
                    BeginInvoke(new Action(delegate
                    {
                        connectBtn.Enabled = true;
                        connectBtn.Text = "连接服务器";
                        status.Text = "连接失败：" + ex.Message;
                    }));
                }
            });
        }

        /// <summary>
        /// If every item is checked, all are unchecked; otherwise only the root is checked and the
        /// subdirectories are cleared. For example, root plus three unchecked subdirectories leaves
        /// the root checked and the rest cleared.
        /// </summary>
        private void ToggleSelectAll(object s, EventArgs e)
        {
            if (remoteDirs.Items.Count == 0) return;
            bool allChecked = true;
            for (int i = 0; i < remoteDirs.Items.Count; i++)
                if (!remoteDirs.GetItemChecked(i)) { allChecked = false; break; }
            bool select = !allChecked;
            // The guard is set for the whole pass so the ItemCheck handler's exclusion rules do
            // not fight these direct changes.
            checkGuard = true;
            if (select)
            {
                remoteDirs.SetItemChecked(0, true);
                for (int i = 1; i < remoteDirs.Items.Count; i++) remoteDirs.SetItemChecked(i, false);
            }
            else
            {
                for (int i = 0; i < remoteDirs.Items.Count; i++) remoteDirs.SetItemChecked(i, false);
            }
            checkGuard = false;
        }

        /// <summary>连接后自动把已勾选目录 + 基础路径转成同步任务（去重、自动建目录）。</summary>
        private void TryAutoAddTasks()
        {
            // Does nothing without a base path. Otherwise each checked directory whose remote path
            // is not already in items becomes a task: the root maps to the base path itself, and a
            // subdirectory such as "Docs" under base D:\Backup maps to that name joined to
            // D:\Backup.
            string prefix = localPathBase != null && !string.IsNullOrWhiteSpace(localPathBase.Text) ? localPathBase.Text.Trim() : null;
            if (string.IsNullOrWhiteSpace(prefix)) return;
            int added = 0;
            for (int i = 0; i < remoteDirs.Items.Count; i++)
            {
                if (remoteDirs.GetItemChecked(i))
                {
                    string rp = RemoteNameAt(i);
                    bool exists = false;
                    foreach (SyncTask task in items)
                        if (task.RemotePath == rp) { exists = true; break; }
                    if (exists) continue;
                    string lp = (rp == "<ROOT>") ? prefix : Net35.Combine(prefix, rp);
                    if (!Directory.Exists(lp))
                    {
                        // If the local folder cannot be created, that directory is skipped
                        // silently rather than added with a path that does not exist.
                        try { Directory.CreateDirectory(lp); } catch { continue; }
                    }
                    items.Add(new SyncTask(lp, rp));
                    added++;
                }
            }
            // Only refreshes and reports when something was added, so a call that finds only
            // duplicates leaves the status text alone.
            if (added > 0)
            {
                RefreshTasks();
                status.Text = "已自动添加 " + added + " 个同步任务，共 " + items.Count + " 个，点击「启动同步」开始";
            }
        }

        /// <summary>
        /// Expects a valid port and an interval of at least 1, checked by Toggle; it saves the
        /// settings, starts the engine, then locks every input that feeds the running engine until
        /// Stop.
        /// </summary>
        private void DoStartSync(int svrPort, int syncIntv)
        {
            // Settings and the task list are saved before the engine starts, so the stored
            // configuration matches what is running.
            Config.SaveClient(ip.Text.Trim(), svrPort, secret.Text, syncIntv, startup.Checked, deleteSync.Checked, (int)concurrency.Value, items);
            // The engine's status, progress and scan callbacks may be called from other threads;
            // each of the three methods marshals itself onto the UI thread.
            engine = new SyncEngine(ip.Text.Trim(), svrPort, secret.Text, syncIntv, deleteSync.Checked, (int)concurrency.Value, items,
                new Action<string>(SetStatus), new Action<int, int>(SetProgress), new Action<string, int>(ScanProgress));
            engine.Start();
            toggle.Text = "停止同步";
            toggle.BackColor = Color.FromArgb(220, 38, 38);
            ip.Enabled = port.Enabled = secret.Enabled = interval.Enabled = false;
            connectBtn.Enabled = false;
            addTaskBtn.Enabled = false;
            remoteDirs.Enabled = false;
            startup.Enabled = false;
            deleteSync.Enabled = concurrency.Enabled = false;
            status.Text = "同步已启动：文件变化自动同步（" + syncIntv + " 秒兜底检查），共 " + items.Count + " 个任务";
        }

        /// <summary>
        /// Maps a list index to a remote path: the whole-storage label becomes "&lt;ROOT&gt;", and
        /// any other item's text is used unchanged.
        /// </summary>
        private string RemoteNameAt(int i)
        {
            string name = remoteDirs.Items[i].ToString();
            return name == RootLabel ? "<ROOT>" : name;
        }

        /// <summary>
        /// Turns the checked directories into tasks. With a base path set, local folders are
        /// derived from it and created when missing; without one, a folder picker is shown for each
        /// directory, and cancelling it skips just that directory.
        /// </summary>
        private void AddTaskFromRemote(object s, EventArgs e)
        {
            List<string> selected = new List<string>();
            for (int i = 0; i < remoteDirs.Items.Count; i++)
                if (remoteDirs.GetItemChecked(i)) selected.Add(RemoteNameAt(i));
            if (selected.Count == 0)
            {
                MessageBox.Show("请先在「服务器目录」中勾选要同步的目录。", Product);
                return;
            }
            string prefix = localPathBase != null && !string.IsNullOrWhiteSpace(localPathBase.Text) ? localPathBase.Text.Trim() : null;
            // The base folder is created first; if that fails the whole action stops after a
            // message, before any task is added.
            if (!string.IsNullOrWhiteSpace(prefix) && !Directory.Exists(prefix))
            {
                try { Directory.CreateDirectory(prefix); }
                catch { MessageBox.Show("本地基础路径「" + prefix + "」无法创建，请检查。", Product); return; }
            }
            foreach (string d in selected)
            {
                string label = d == "<ROOT>" ? "整个存储目录" : d;
                bool exists = false;
                foreach (SyncTask task in items)
                    if (task.RemotePath == d) { exists = true; break; }
                // Duplicate check by remote path: a directory already in items only triggers a
                // notice and is not added a second time.
                if (exists) { MessageBox.Show("「" + label + "」已添加过。", Product); continue; }
                string lp = null;
                if (!string.IsNullOrWhiteSpace(prefix))
                {
                    lp = (d == "<ROOT>") ? prefix : Net35.Combine(prefix, d);
                    if (!Directory.Exists(lp))
                    {
                        // Unlike TryAutoAddTasks, a failed folder creation here does not skip the
                        // task; it is still added with the derived path.
                        try { Directory.CreateDirectory(lp); } catch { }
                    }
                }
                else
                {
                    using (FolderBrowserDialog dlg = new FolderBrowserDialog())
                    {
                        dlg.Description = d == "<ROOT>" ? "选择本地总目录（对应服务器整个存储目录，整树双向同步）" : "选择本地目录对应远程目录「" + d + "」";
                        if (!string.IsNullOrWhiteSpace(localPathBase.Text)) dlg.SelectedPath = localPathBase.Text;
                        if (dlg.ShowDialog() != DialogResult.OK) continue;
                        lp = dlg.SelectedPath;
                    }
                }
                // A blank path, for example from an empty dialog selection, adds nothing.
                if (!string.IsNullOrWhiteSpace(lp)) items.Add(new SyncTask(lp, d));
            }
            RefreshTasks();
            // The count shown is the total number of tasks, not only those added by this click.
            status.Text = "已添加 " + items.Count + " 个同步任务，点击「启动同步」开始";
        }

        private void Remove(object s, EventArgs e)
        {
            if (taskList.SelectedIndex < 0) return;
            // Uses the list box index directly as the index into items, which holds because
            // RefreshTasks mirrors items in order.
            items.RemoveAt(taskList.SelectedIndex);
            RefreshTasks();
        }

        /// <summary>初始扫描进度：显示「正在扫描... 已发现 N 个文件」。</summary>
        private void ScanProgress(string label, int count)
        {
            // Called by the engine from any thread; off the UI thread it re-posts itself with the
            // same arguments through BeginInvoke and returns.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action<string, int>(ScanProgress), new object[] { label, count });
                return;
            }
            status.Text = "正在扫描「" + label + "」... 已发现 " + count + " 个文件";
        }

        private void SetStatus(string t)
        {
            if (this.InvokeRequired) { this.BeginInvoke(new Action<string>(SetStatus), new object[] { t }); return; }
            status.Text = t;
        }
        private void SetProgress(int d, int t)
        {
            if (this.InvokeRequired) { this.BeginInvoke(new Action<int, int>(SetProgress), new object[] { d, t }); return; }
            // Maximum is kept at least 1 and Value is clamped to it, so odd counts cannot throw:
            // done=5, total=0 gives Maximum 1 and Value 1 with the preparing text, and done=12,
            // total=10 gives Value 10.
            bar.Maximum = Math.Max(1, t);
            bar.Value = Math.Min(d, bar.Maximum);
            summary.Text = t > 0
                ? "同步进度：" + d + " / " + t + " 个文件"
                : "正在准备同步...";
        }

        // ---------- 横幅文字更换 ----------
        private void SetBannerText(string text, string link)
        {
            // May be called from InitOnline on a worker thread, so it re-posts itself to the UI
            // thread first.
            if (this.InvokeRequired) { this.BeginInvoke(new Action<string, string>(SetBannerText), new object[] { text, link }); return; }
            scrollText = text;
            bannerLink = link;
            // Resets scrolling to the start, and the label first shows the full new text until the
            // next tick.
            scrollPos = 0;
            bannerLabel.Text = text;

        }

        // 定时滚动横幅文字：仅在文字较长时才滚动；否则静止。
        private void ScrollTimer_Tick(object sender, EventArgs e)
        {
            // Banner texts of 25 characters or fewer never scroll. For a 30-character text,
            // positions 1 to 30 show a sliding window; position 31 wraps to -25, and the next 25
            // ticks show the full text as a pause before scrolling restarts.
            if (string.IsNullOrWhiteSpace(scrollText) || scrollText.Length <= 25) return;
            scrollPos++;
            if (scrollPos > scrollText.Length) scrollPos = -25;
            if (scrollPos < 0)
            {
                bannerLabel.Text = scrollText;
                return;
            }
            string s = scrollText.Substring(scrollPos);
            // Near the end the tail is padded with a separator and the text again so the window
            // never looks short. At position 6 of a 30-character text, the 24-character tail plus
            // 5 separator characters plus 30 gives 59, which is cut to 40.
            if (s.Length < 25) s = s + "  |  " + scrollText;
            if (s.Length > 40) s = s.Substring(0, 40);
            bannerLabel.Text = s;
        }

        #region 在线更新 / 公告 / 图片广告 / 联系方式
        private void InitOnline()
        {
            // Runs on a thread-pool thread from the Shown handler. The banner goes through
            // SetBannerText and the notice through BeginInvoke; the image load is requested with
            // the URL, or with null when there is none.
            OnlineService.OnlineData data = OnlineService.Load();
            SetBannerText(data.BannerText, data.BannerLink);
            // The image link is replaced only when an image URL exists, so without an advert the
            // click target stays the default link.
            if (!Net35.IsWhite(data.ImageAdUrl))
            {
                imageAdLink = data.ImageAdLink;
                OnlineService.LoadImageAsync(data.ImageAdUrl, imageAdBox);
            }
            else
            {
                OnlineService.LoadImageAsync(null, imageAdBox);
            }
            if (!Net35.IsWhite(data.VersionNotice))
            {
                // The version notice takes over the summary line until the next SetProgress call
                // overwrites it.
                this.BeginInvoke(new Action(delegate
                {
                    try { summary.Text = data.VersionNotice; } catch { }
                }));
            }
            // Contacts are kept only when the list is non-empty; the update check is then queued
            // onto the UI thread after everything else here has been posted.
            if (data.Contacts.Count > 0) onlineContacts = data.Contacts;

            // 主窗口出现后再静默检查更新（不阻塞主流程）。
            this.BeginInvoke(new Action(delegate { OnlineService.CheckUpdate(this, data); }));
        }
        #endregion

        /// <summary>
        /// Opens the shared About dialog owned by this form, in the header's blue.
        /// </summary>
        private void ShowAbout(object sender, EventArgs e)
        {
            AboutDialog.Show(this, Color.FromArgb(37, 99, 235), "");
        }

        private void Toggle(object s, EventArgs e)
        {
            try
            {
                // One button does both jobs: while an engine exists, a click stops it and nothing
                // else runs.
                if (engine != null) { Stop(); return; }

                int p;
                if (!int.TryParse(port.Text, out p) || p < 1 || p > 65535) { MessageBox.Show("端口无效，请填写 1-65535 之间的数字。", Product); return; }
                int n;
                if (!int.TryParse(interval.Text, out n) || n < 1) { MessageBox.Show("同步间隔无效，请填写大于 0 的整数（秒）。", Product); return; }
                if (string.IsNullOrWhiteSpace(ip.Text)) ip.Text = "127.0.0.1";
                if (string.IsNullOrWhiteSpace(secret.Text)) secret.Text = "CHANGE_ME_SECRET";
                // The secret must have at least 8 characters. The check runs after a blank secret
                // has been replaced by the default, so only a short secret typed by the user fails
                // here.
                if (secret.Text.Length < 8) { MessageBox.Show("共享密钥至少 8 位，当前 " + secret.Text.Length + " 位。", Product); status.Text = "启动失败：共享密钥至少 8 位"; return; }

                // 已连接状态：直接启动同步
                if (connected)
                {
                    // With no tasks yet, it first tries to build them from the checked directories
                    // and the base path, and refuses to start only if that also yields none.
                    if (items.Count == 0) TryAutoAddTasks();
                    if (items.Count == 0)
                    {
                        MessageBox.Show("尚未添加同步任务。\n\n请在下方「服务器目录」中勾选目录并填写「本地基础路径」，系统会自动创建任务。", Product);
                        status.Text = "启动失败：尚未添加任何同步任务";
                        return;
                    }
                    // Startup registration follows the checkbox; a failure is reported but does
                    // not stop the sync from starting.
                    try { Startup.Set("CalvotoBackupClient", startup.Checked, "--client"); } catch (Exception se) { MessageBox.Show("设置开机启动失败：" + se.Message, Product); }
                    DoStartSync(p, n);
                    return;
                }

                // 未连接：自动连接服务器 → 拉取目录列表 → 自动添加任务 → 启动同步
                toggle.Text = "连接启动中...";
                // While the background connect runs, the toggle and connect buttons are disabled
                // so the same start cannot be requested twice.
                toggle.Enabled = false;
                connectBtn.Enabled = false;
                connectBtn.Text = "连接中...";
                status.Text = "正在连接服务器...";

                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        // Same fetch-and-fill sequence as ConnectToServer, but on success it goes
                        // straight on to auto-add and start, using the port and interval already
                        // checked above.
                        List<string> dirs = SyncEngine.FetchRemoteDirs(ip.Text.Trim(), p, secret.Text);
                        BeginInvoke(new Action(delegate
                        {
                            toggle.Enabled = true;
                            toggle.Text = "启动同步";
                            connected = true;
                            connectBtn.Text = "已连接 ✓";
                            connectBtn.BackColor = Color.FromArgb(22, 163, 74);
                            remoteDirs.Enabled = true;
                            remoteDirs.Items.Clear();
                            remoteDirs.Items.Add(RootLabel, true);
                            foreach (string d in dirs) remoteDirs.Items.Add(d, false);
                            addTaskBtn.Enabled = true;
                            // If no task can be created, the window stays connected with the
                            // directory list filled, so the user only has to add a base path and
                            // click again.
                            if (items.Count == 0) TryAutoAddTasks();
                            if (items.Count == 0)
                            {
                                status.Text = "已连接，请勾选目录并填写本地基础路径后重试";
                                MessageBox.Show("服务器已连接（共 " + dirs.Count + " 个目录），但尚未添加同步任务。\n\n请填写「本地基础路径」并勾选目录，系统会自动创建任务，然后再次点击「启动同步」。", Product);
                                return;
                            }
                            try { Startup.Set("CalvotoBackupClient", startup.Checked, "--client"); } catch (Exception se) { MessageBox.Show("设置开机启动失败：" + se.Message, Product); }
                            DoStartSync(p, n);
                        }));
                    }
                    catch (Exception ex)
                    {
                        BeginInvoke(new Action(delegate
                        {
                            toggle.Enabled = true;
                            toggle.Text = "启动同步";
                            connectBtn.Enabled = true;
                            connectBtn.Text = "连接服务器";
                            status.Text = "连接失败：" + ex.Message;
                            MessageBox.Show("连接服务器失败：" + ex.Message + "\n\n请检查 IP/端口/密钥是否正确。", Product);
                        }));
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches errors thrown synchronously in this handler: any half-started engine is
                // stopped and discarded, and the toggle is reset so a later click tries again.
                MessageBox.Show("启动同步失败：" + ex.Message + "\n\n" + ex.StackTrace, Product);
                status.Text = "启动失败：" + ex.Message;
                if (engine != null) { try { engine.Stop(); } catch { } engine = null; }
                if (toggle != null) { toggle.Enabled = true; toggle.Text = "启动同步"; toggle.BackColor = Color.FromArgb(22, 163, 74); }
            }
        }

        private void Stop()
        {
            // The engine is stopped and dropped before the UI is reset; a null engine afterwards
            // is what Toggle reads as "not running".
            if (engine != null) { engine.Stop(); engine = null; }
            if (toggle != null)
            {
                toggle.Text = "启动同步";
                toggle.BackColor = Color.FromArgb(22, 163, 74);
                ip.Enabled = port.Enabled = secret.Enabled = interval.Enabled = true;
                connectBtn.Enabled = true;
                // The directory list and add button are re-enabled only after a connection, since
                // before that they have nothing to show.
                if (connected) addTaskBtn.Enabled = true;
                if (connected) remoteDirs.Enabled = true;
                startup.Enabled = true;
                deleteSync.Enabled = concurrency.Enabled = true;
            }
        }
    }
}
