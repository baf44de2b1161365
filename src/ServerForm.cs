/*
 * Runs the server side of a backup tool in a WinForms window. The constructor builds the form,
 * loads the saved settings and sets up a tray icon. When the form is shown, it queues the online
 * banner/ad/update work on a thread-pool thread and then tries to start the service automatically.
 * Toggle checks the inputs, saves them and creates a ServerEngine; Stop disposes of it and unlocks
 * the inputs again. The delete-manager and delete-log dialogs work directly on that same running
 * engine. Entries from the engine are strings whose first two characters mark the type, where a
 * "D:" prefix means a directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace ShortcutToolkit.Tools.BackupTool
{
    public class ServerForm : Form
    {
        /// <summary>
        /// Used as the caption of every message box the main form shows.
        /// </summary>
        private const string Product = "备份工具";
        TextBox folder,port,secret;
        Button browse,toggle;
        CheckBox startup;
        Label status;
        Label bannerLabel;
        PictureBox imageAdBox;
        /// <summary>
        /// Both links start with a default and are replaced by InitOnline once the online data
        /// loads. A click opens a link only when it is non-blank.
        /// </summary>
        string bannerLink = "https://www.backup-vendor.example";
        string imageAdLink = "https://www.backup-vendor.example";
        /// <summary>
        /// Null means the service is stopped. Toggle, Stop and both dialog openers branch on this.
        /// </summary>
        ServerEngine engine;
        NotifyIcon trayIcon;

        public ServerForm()
        {
            Text=AppTitle.Header(Product)+" · 服务端"; ClientSize=new Size(680,372);
            MinimumSize = new Size(600, 360);
            StartPosition=FormStartPosition.CenterScreen; Font=Net35.UIFont(9f);
            BackColor=Color.FromArgb(245,249,252);
            // Any failure while loading the icon is swallowed, and a missing file keeps the
            // default form icon.
            try{string ico=Net35.Combine(Application.StartupPath,"自动备份工具.ico");if(File.Exists(ico))Icon=new Icon(ico);}catch{}

            // 顶部区：标题 + 在线功能条 + 广告位
            var header=new Panel(); header.BackColor=Color.FromArgb(15,118,110); header.SetBounds(0,0,680,48); header.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; Controls.Add(header);
            var title=new Label(); title.Text="备份工具 · 服务端";
            title.Font=Net35.UIFont(14f, FontStyle.Bold); title.ForeColor=Color.White; title.AutoSize=true; title.Location=new Point(18,8); header.Controls.Add(title);
            bannerLabel=new Label(); bannerLabel.Text=OnlineService.DefaultAdText;
            bannerLabel.Font=Net35.UIFont(8.5f); bannerLabel.ForeColor=Color.FromArgb(254,240,138);
            bannerLabel.SetBounds(200,6,260,36); bannerLabel.TextAlign=ContentAlignment.MiddleCenter; bannerLabel.Cursor=Cursors.Hand;
            bannerLabel.Click += (_,__) => { try{ if(!Net35.IsWhite(bannerLink)) Process.Start(bannerLink); }catch{} };
            header.Controls.Add(bannerLabel);

            var aboutBtn=new Button(); aboutBtn.Text="关于"; aboutBtn.FlatStyle=FlatStyle.Flat; aboutBtn.FlatAppearance.BorderColor=Color.FromArgb(20,140,130); aboutBtn.BackColor=Color.FromArgb(13,100,94); aboutBtn.ForeColor=Color.White; aboutBtn.Font=Net35.UIFont(8f); aboutBtn.SetBounds(535,6,55,26); aboutBtn.Click += ShowAbout; header.Controls.Add(aboutBtn);
            // Stops the engine before exiting, so the listener is shut down even though no
            // FormClosing path runs first.
            var exitBtn=new Button(); exitBtn.Text="退出"; exitBtn.FlatStyle=FlatStyle.Flat; exitBtn.FlatAppearance.BorderColor=Color.FromArgb(20,140,130); exitBtn.BackColor=Color.FromArgb(13,100,94); exitBtn.ForeColor=Color.White; exitBtn.Font=Net35.UIFont(8f); exitBtn.SetBounds(595,6,50,26); exitBtn.Click += (_,__)=>{Stop();Application.Exit();}; header.Controls.Add(exitBtn);

            // 配置区（y 从 66 开始）
            int y=66;
            // Rows are laid out by hand. Each step down (37, 43, 40, 67 px) sets where the next
            // row, the status label and the ad area go.
            LabelOf("存储根目录",15,y); folder=TextOf(100,y,430);
            browse=BtnOf("浏览...",540,y-1,105,Browse);
            y+=37;
            LabelOf("监听端口",15,y); port=TextOf(100,y,80);
            LabelOf("共享密钥",200,y); secret=TextOf(285,y,195); secret.UseSystemPasswordChar=true;
            // Switches the masking of the secret box. The button shows the eye while the text is
            // hidden and the lock while it is visible.
            var eye=BtnOf("👁",484,y-1,32,(s,__)=>{secret.UseSystemPasswordChar=!secret.UseSystemPasswordChar;((Button)s).Text=secret.UseSystemPasswordChar?"👁":"🔒";});
            eye.FlatStyle=FlatStyle.Flat;eye.FlatAppearance.BorderColor=Color.FromArgb(148,163,184);eye.Font=Net35.UIFont(9f);
            toggle=BtnOf("启动服务",540,y-1,105,Toggle); toggle.BackColor=Color.FromArgb(22,163,74); toggle.ForeColor=Color.White;
            y+=43;
            var delMgrBtn = BtnOf("删除管理", 285, y - 1, 105, (_, __) => OpenDeleteManager()); delMgrBtn.BackColor = Color.FromArgb(217,119,6); delMgrBtn.ForeColor = Color.White;
            var delLogBtn = BtnOf("删除记录", 395, y - 1, 105, (_, __) => OpenDeleteLog()); delLogBtn.BackColor = Color.FromArgb(37,99,235); delLogBtn.ForeColor = Color.White;
            startup = new CheckBox(); startup.Text = "开机自动启动服务"; startup.SetBounds(100, y, 160, 24); startup.BackColor = BackColor; Controls.Add(startup);
            y+=40;
            status=new Label(); status.Text="就绪 - 设置目录和密钥后启动"; status.SetBounds(15,y,630,28); status.ForeColor=Color.FromArgb(71,85,105); Controls.Add(status);
            var helpLbl = new Label(); helpLbl.Text = "服务端上删除（删除管理 / 客户端删除同步 / 直接手动删除）都会记入删除记录，所有客户端下个周期自动跟随删除；误删可在「删除记录」里撤销。"; helpLbl.SetBounds(15, y + 30, 630, 24); helpLbl.ForeColor = Color.FromArgb(100, 116, 139); Controls.Add(helpLbl);

            // 广告位（底部）
            y+=67;
            var adRegion=new Panel(); adRegion.SetBounds(15,y,650,90); adRegion.BackColor=Color.FromArgb(241,245,249); adRegion.BorderStyle=BorderStyle.None; Controls.Add(adRegion);
            imageAdBox=new PictureBox(); imageAdBox.SetBounds(0,0,650,90); imageAdBox.SizeMode=PictureBoxSizeMode.StretchImage; imageAdBox.BackColor=Color.FromArgb(241,245,249); imageAdBox.Cursor=Cursors.Hand; imageAdBox.Visible=false;
            imageAdBox.Click+=(_,__)=>{try{ if(!Net35.IsWhite(imageAdLink)) Process.Start(imageAdLink); }catch{}}; adRegion.Controls.Add(imageAdBox);
            // 默认占位
            var placeholder = new Label(); placeholder.Text="赤月网络科技有限公司 · 广告位"; placeholder.SetBounds(0,0,650,90); placeholder.TextAlign=ContentAlignment.MiddleCenter; placeholder.ForeColor=Color.FromArgb(180,190,200); placeholder.Font=Net35.UIFont(10f); placeholder.Name="adPlaceholder"; adRegion.Controls.Add(placeholder);

            string f,sec; int p; bool autoStart;
            // Config fills all four values. The startup box is ticked if either the saved flag or
            // an existing startup entry says so.
            Config.LoadServer(out f,out p,out sec,out autoStart);
            folder.Text=f; port.Text=p.ToString(); secret.Text=sec;
            startup.Checked = autoStart || Startup.Enabled("CalvotoBackupServer");

            trayIcon = new NotifyIcon();
            // The tray icon uses the icon file if it exists. Otherwise it falls back to the form
            // icon, or to the system application icon if that is null or loading throws.
            try { string ico=Net35.Combine(Application.StartupPath,"自动备份工具.ico"); trayIcon.Icon = File.Exists(ico) ? new Icon(ico) : (Icon ?? SystemIcons.Application); } catch { trayIcon.Icon = SystemIcons.Application; }
            trayIcon.Text = "赤月网络 · 备份工具（服务端）";
            trayIcon.Visible = true;
            trayIcon.DoubleClick += (_, __) => { Show(); WindowState = FormWindowState.Normal; Activate(); };
            var trayMenu = new ContextMenuStrip();
            trayMenu.Items.Add("显示主窗口", null, (_, __) => { Show(); WindowState = FormWindowState.Normal; Activate(); });
            trayMenu.Items.Add("退出", null, (_, __) => { trayIcon.Visible = false; Stop(); Application.Exit(); });
            trayIcon.ContextMenuStrip = trayMenu;

            // Minimizing hides the window completely. The tray double-click or the "show" menu
            // item is the only way to bring it back.
            Resize += (_, __) => { if (WindowState == FormWindowState.Minimized) Hide(); };
            // Closing the window stops the engine and hides the tray icon before the form goes away.
            FormClosing+=(_,e)=>{Stop();trayIcon.Visible=false;};

            // 初始化在线功能（后台线程，不阻塞 UI）
            Shown += (_, __) => ThreadPool.QueueUserWorkItem(o => InitOnline());

            // Auto-start on open runs Toggle with a null sender. The engine is still null here, so
            // this always tries to start. Bad settings only show the validation message box, and
            // any other exception is swallowed. This handler was added after the online one, so
            // the online work is queued first.
            Shown += (_, __) => { try { Toggle(null, EventArgs.Empty); } catch { } };
        }
        /// <summary>
        /// Appends a full-width colon and shifts the label down 4 px so it lines up with the 25 px
        /// text boxes next to it.
        /// </summary>
        void LabelOf(string t,int x,int y){var l=new Label{Text=t+"：",AutoSize=true,Location=new Point(x,y+4),ForeColor=Color.FromArgb(51,65,85)};Controls.Add(l);}
        TextBox TextOf(int x,int y,int w){var t=new TextBox();t.SetBounds(x,y,w,25);Controls.Add(t);return t;}
        /// <summary>
        /// Buttons are 30 px high and callers place them at y-1 so they sit centered against the
        /// text boxes.
        /// </summary>
        Button BtnOf(string t,int x,int y,int w,EventHandler h){var b=new Button{Text=t};b.SetBounds(x,y,w,30);b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderColor=Color.FromArgb(148,163,184);b.Click+=h;Controls.Add(b);return b;}
        /// <summary>
        /// The folder text changes only when the dialog returns OK.
        /// </summary>
        void Browse(object s,EventArgs e){using(var d=new FolderBrowserDialog{Description="选择服务端文件存储根目录"})if(d.ShowDialog()==DialogResult.OK)folder.Text=d.SelectedPath;}

        /// <summary>
        /// Runs on a thread-pool thread. Label and update-check work is posted to the UI thread
        /// with BeginInvoke. The image loader is given null when no image URL is set.
        /// </summary>
        void InitOnline()
        {
            var d = OnlineService.Load();
            BeginInvoke((Action)(() => { bannerLabel.Text = d.BannerText; bannerLink = d.BannerLink; }));
            if (!Net35.IsWhite(d.ImageAdUrl)) { imageAdLink = d.ImageAdLink ?? "https://www.backup-vendor.example"; OnlineService.LoadImageAsync(d.ImageAdUrl, imageAdBox); }
            else OnlineService.LoadImageAsync(null, imageAdBox);
            BeginInvoke((Action)(() => OnlineService.CheckUpdate(this, d)));
        }

        void ShowAbout(object sender, EventArgs e)
        {
            AboutDialog.Show(this, Color.FromArgb(15,118,110), "服务端");
        }

        /// <summary>
        /// Safe to call from any thread: the engine gets it as a status callback. An off-thread
        /// call re-posts itself to the UI thread and returns without waiting.
        /// </summary>
        void SetStatus(string t)
        {
            if(InvokeRequired){BeginInvoke(new Action<string>(SetStatus),t);return;}
            status.Text=t;
        }

        void OpenDeleteManager()
        {
            // Both dialogs need a live engine, so they are refused while the service is stopped.
            if (engine == null) { MessageBox.Show("请先启动服务，再使用删除管理。", Product); return; }
            using (var dlg = new DeleteManagerDialog(engine)) dlg.ShowDialog(this);
        }

        void OpenDeleteLog()
        {
            if (engine == null) { MessageBox.Show("请先启动服务，再查看删除记录。", Product); return; }
            using (var dlg = new DeleteLogDialog(engine)) dlg.ShowDialog(this);
        }

        /// <summary>
        /// Works as a start/stop switch. If running, it only stops. Otherwise the port must parse
        /// to 1–65535 and the folder and secret must be non-blank, with a secret of at least 8
        /// characters. For example, port "70000" or a 7-character secret shows the message and
        /// nothing starts.
        /// </summary>
        void Toggle(object s,EventArgs e)
        {
            if(engine!=null){Stop();return;}
            try
            {
                int p;
                if(!int.TryParse(port.Text,out p)||p<1||p>65535||Net35.IsWhite(folder.Text)||Net35.IsWhite(secret.Text)||secret.Text.Length<8)
                {MessageBox.Show("请填写存储目录、有效端口和至少 8 位共享密钥。",Product);return;}
                // A startup-registration failure is reported but does not stop the start. Settings
                // are saved before the engine starts, so they persist even if Start throws.
                try { Startup.Set("CalvotoBackupServer", startup.Checked, "--server"); } catch (Exception ex) { MessageBox.Show("设置开机启动失败：" + ex.Message, Product); }
                // The folder is trimmed before saving and starting, but the secret is passed as
                // typed.
                Config.SaveServer(folder.Text.Trim(), p, secret.Text, startup.Checked);
                // The engine is kept only once Start has returned, so a failed start leaves the
                // service stopped.
                var eng=new ServerEngine(folder.Text.Trim(),p,secret.Text,SetStatus); eng.Start(); engine=eng;
                // Inputs are locked while running so the shown settings match what the engine
                // uses.
                toggle.Text="停止服务"; toggle.BackColor=Color.FromArgb(220,38,38); browse.Enabled=startup.Enabled=secret.Enabled=port.Enabled=folder.Enabled=false;
            }
            catch(Exception ex){MessageBox.Show("启动失败："+ex.Message,Product);}
        }

        /// <summary>
        /// Can be called when already stopped. The engine part is skipped, and the buttons and
        /// inputs are reset either way if the toggle control exists.
        /// </summary>
        void Stop()
        {
            if(engine!=null){engine.Stop();engine=null;}
            if(toggle!=null){toggle.Text="启动服务";toggle.BackColor=Color.FromArgb(22,163,74);browse.Enabled=startup.Enabled=secret.Enabled=port.Enabled=folder.Enabled=true;}
        }
    }

    /// <summary>
    /// Modal dialog that shows the storage tree with check boxes. Directories load lazily as they
    /// expand, and each checked top-most entry is deleted through the engine.
    /// </summary>
    internal class DeleteManagerDialog : Form
    {
        readonly ServerEngine engine;
        TreeView tree;
        Label info;

        public DeleteManagerDialog(ServerEngine eng)
        {
            engine = eng;
            Text = "删除管理 - 备份工具";
            ClientSize = new Size(640, 520);
            StartPosition = FormStartPosition.CenterParent;
            Font = Net35.UIFont(9f);
            BackColor = Color.White;
            try { string ico = Net35.Combine(Application.StartupPath, "自动备份工具.ico"); if (File.Exists(ico)) Icon = new Icon(ico); } catch { }

            var help = new Label(); help.Text = "勾选需要删除的文件/文件夹（勾选顶层任务目录将删除整个目录），点「删除选中」：立即移入服务端回收站并记墓碑，所有客户端下次同步自动跟随删除。";
            help.SetBounds(12, 10, 616, 34); help.ForeColor = Color.FromArgb(71, 85, 105); help.Font = Net35.UIFont(8.5f); Controls.Add(help);
            tree = new TreeView(); tree.SetBounds(12, 48, 616, 380); tree.BorderStyle = BorderStyle.FixedSingle; tree.CheckBoxes = true; tree.HideSelection = false;
            tree.BeforeExpand += OnExpand; tree.AfterCheck += OnCheck; Controls.Add(tree);
            var del = new Button(); del.Text = "删除选中"; del.BackColor = Color.FromArgb(220, 38, 38); del.ForeColor = Color.White; del.FlatStyle = FlatStyle.Flat; del.SetBounds(12, 440, 130, 36); del.Click += OnDelete; Controls.Add(del);
            var refresh = new Button(); refresh.Text = "刷新"; refresh.SetBounds(150, 440, 80, 36); refresh.FlatStyle = FlatStyle.Flat; refresh.Click += (_, __) => LoadRoot(); Controls.Add(refresh);
            var close = new Button(); close.Text = "关闭"; close.SetBounds(540, 440, 88, 36); close.FlatStyle = FlatStyle.Flat; close.Click += (_, __) => Close(); Controls.Add(close);
            info = new Label(); info.Text = ""; info.SetBounds(12, 480, 616, 24); info.ForeColor = Color.FromArgb(100, 116, 139); Controls.Add(info);
            LoadRoot();
        }

        /// <summary>
        /// Rebuilds the tree from the engine root. Each node's Tag keeps the full prefixed entry
        /// string, and the first two characters are stripped for display. Directories get a "…"
        /// placeholder child so they show an expand arrow. Errors go to the info label instead of
        /// throwing.
        /// </summary>
        void LoadRoot()
        {
            tree.Nodes.Clear();
            try
            {
                foreach (string item in engine.ListEntries(""))
                {
                    bool isDir = item.StartsWith("D:");
                    string name = item.Substring(2);
                    var node = new TreeNode(isDir ? "📁 " + name : "📄 " + name);
                    node.Tag = item;
                    if (isDir) node.Nodes.Add(new TreeNode("…")); // 占位，展开时懒加载
                    tree.Nodes.Add(node);
                }
                info.Text = "存储根目录：" + engine.RootPath;
            }
            catch (Exception ex) { info.Text = "读取目录失败：" + ex.Message; }
        }

        void OnExpand(object s, TreeViewCancelEventArgs e)
        {
            var node = e.Node;
            if (node.Tag == null || !node.Tag.ToString().StartsWith("D:")) return;
            // Loads children only when the sole child is still the placeholder, so expanding a
            // second time does not reload. The Tag minus its prefix is the relative path passed to
            // ListEntries.
            if (node.Nodes.Count == 1 && node.Nodes[0].Text == "…") { node.Nodes.Clear(); LoadChildren(node, node.Tag.ToString().Substring(2)); }
        }

        void LoadChildren(TreeNode parent, string rel)
        {
            try
            {
                foreach (string item in engine.ListEntries(rel))
                {
                    bool isDir = item.StartsWith("D:");
                    // Child entries carry backslash-separated relative paths, and only the last
                    // part is shown. For example, "D:task\old" displays as "old" but keeps the
                    // full string in Tag.
                    string name = item.Substring(2); int p = name.LastIndexOf('\\'); if (p >= 0) name = name.Substring(p + 1);
                    var node = new TreeNode(isDir ? "📁 " + name : "📄 " + name);
                    node.Tag = item;
                    if (isDir) node.Nodes.Add(new TreeNode("…"));
                    parent.Nodes.Add(node);
                }
            }
            catch (Exception ex) { info.Text = "读取目录失败：" + ex.Message; }
        }

        /// <summary>
        /// Setting child.Checked raises AfterCheck again. This flag makes those nested calls return
        /// at once, so a check change is copied only to direct children. Lazily loaded children
        /// start unchecked.
        /// </summary>
        bool checking;
        void OnCheck(object s, TreeViewEventArgs e)
        {
            if (checking) return; checking = true;
            try { foreach (TreeNode child in e.Node.Nodes) child.Checked = e.Node.Checked; }
            finally { checking = false; }
        }

        void OnDelete(object s, EventArgs e)
        {
            var rels = new List<string>(); var names = new List<string>();
            CollectChecked(tree.Nodes, rels, names);
            if (rels.Count == 0) { MessageBox.Show("请先勾选要删除的文件/文件夹。", "删除管理"); return; }
            // The confirmation lists at most 8 names and adds "…" when there are more. With 10
            // checked items, it shows 8 names plus "…".
            if (MessageBox.Show("确认删除以下 " + rels.Count + " 项？\n\n" + Net35.Join("\n", names.ToArray(), 0, Math.Min(8, names.Count)) + (names.Count > 8 ? "\n…" : "") + "\n\n勾选顶层任务目录将删除整个目录（含所有子项）。删除后所有客户端将自动跟随删除，无法恢复。",
                "删除管理", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            int n = 0;
            // Each entry is deleted on its own. A failure is logged and not counted, so the
            // reported total can be lower than the number checked. The tree is then reloaded from
            // the root, which collapses it.
            foreach (string item in rels)
            {
                try { engine.DeleteEntry(item.Substring(2), item.StartsWith("D:")); n++; } catch (Exception ex) { Logger.Error("删除失败: " + item, ex); }
            }
            MessageBox.Show("已删除 " + n + " 项，客户端将自动同步删除。", "删除管理");
            LoadRoot();
        }

        /// <summary>
        /// Walks the whole tree but skips any checked node that has a checked ancestor, so a
        /// checked folder is deleted once instead of also deleting its contents one by one.
        /// </summary>
        void CollectChecked(TreeNodeCollection nodes, List<string> rels, List<string> names)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Checked)
                {
                    bool ancestorChecked = false;
                    for (TreeNode p = node.Parent; p != null; p = p.Parent) { if (p.Checked) { ancestorChecked = true; break; } }
                    // Node text starts with a two-UTF-16-unit emoji and a space. Substring(2)
                    // removes the emoji and Trim removes the space, leaving the plain name for the
                    // confirmation list.
                    if (!ancestorChecked && node.Tag != null) { rels.Add(node.Tag.ToString()); string n = node.Text; if (n.Length > 2) n = n.Substring(2); names.Add(n.Trim()); }
                }
                CollectChecked(node.Nodes, rels, names);
            }
        }
    }

    /// <summary>
    /// Modal dialog that lists the engine's deletion records. It can add a record by hand for a
    /// path removed outside the tool, or undo a selected record by its list position.
    /// </summary>
    internal class DeleteLogDialog : Form
    {
        readonly ServerEngine engine;
        ListView lv;

        public DeleteLogDialog(ServerEngine eng)
        {
            engine = eng;
            Text = "删除记录 - 备份工具";
            ClientSize = new Size(660, 520);
            StartPosition = FormStartPosition.CenterParent;
            Font = Net35.UIFont(9f);
            BackColor = Color.White;
            try { string ico = Net35.Combine(Application.StartupPath, "自动备份工具.ico"); if (File.Exists(ico)) Icon = new Icon(ico); } catch { }

            var help = new Label(); help.Text = "以下为所有删除动作记录（时间、类型、路径）。若你在服务端电脑上直接删除了文件夹（工具未检测到），可在下方手动补记，客户端将跟随删除残留。";
            help.SetBounds(12, 10, 636, 34); help.ForeColor = Color.FromArgb(71, 85, 105); help.Font = Net35.UIFont(8.5f); Controls.Add(help);
            lv = new ListView(); lv.View = View.Details; lv.FullRowSelect = true; lv.GridLines = true; lv.SetBounds(12, 48, 636, 330);
            lv.Columns.Add("时间", 150); lv.Columns.Add("类型", 70); lv.Columns.Add("路径", 400); Controls.Add(lv);

            var manualLbl = new Label(); manualLbl.Text = "手动补记路径（相对存储根目录，如：任务名\\旧文件夹）：";
            manualLbl.SetBounds(12, 390, 380, 24); manualLbl.ForeColor = Color.FromArgb(71, 85, 105); Controls.Add(manualLbl);
            var manualBox = new TextBox(); manualBox.SetBounds(12, 416, 340, 25); Controls.Add(manualBox);
            var typeBox = new ComboBox(); typeBox.DropDownStyle = ComboBoxStyle.DropDownList; typeBox.Items.Add("文件夹"); typeBox.Items.Add("文件"); typeBox.SelectedIndex = 0; typeBox.SetBounds(360, 416, 90, 25); Controls.Add(typeBox);
            var addBtn = new Button(); addBtn.Text = "补记"; addBtn.BackColor = Color.FromArgb(217, 119, 6); addBtn.ForeColor = Color.White; addBtn.FlatStyle = FlatStyle.Flat; addBtn.SetBounds(460, 414, 80, 30);
            addBtn.Click += (_, __) =>
            {
                // The path is trimmed and is meant to be relative to the storage root. Combo index
                // 0 ("folder") is passed as true, the directory flag.
                string path = manualBox.Text.Trim();
                if (string.IsNullOrEmpty(path)) { MessageBox.Show("请输入要补记的相对路径。", "删除记录"); return; }
                try { engine.AddManualDeletion(path, typeBox.SelectedIndex == 0); MessageBox.Show("补记成功，客户端将自动跟随删除。", "删除记录"); manualBox.Clear(); Reload(); } catch (Exception ex) { MessageBox.Show("补记失败：" + ex.Message, "删除记录"); }
            };
            Controls.Add(addBtn);
            var undoBtn = new Button(); undoBtn.Text = "撤销选中"; undoBtn.BackColor = Color.FromArgb(220, 38, 38); undoBtn.ForeColor = Color.White; undoBtn.FlatStyle = FlatStyle.Flat; undoBtn.SetBounds(548, 414, 100, 30);
            undoBtn.Click += (_, __) =>
            {
                if (lv.SelectedIndices.Count == 0) { MessageBox.Show("请先在上方列表中选中要撤销的删除记录。", "删除记录"); return; }
                // Only the first selected row is used. Its index goes straight to UndoDeletionAt,
                // which works because Reload adds rows in the same order LoadDeletions returns
                // them.
                int idx = lv.SelectedIndices[0];
                if (MessageBox.Show("撤销后：不再拦截该路径的上传，所有客户端也会停止跟随删除。\n\n注意：已经被删掉的文件不会自动恢复，需要客户端重新上传（或本机有副本时同步回去）。\n\n确认撤销这条删除记录？",
                    "删除记录", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                // A false result means nothing was undone. The list is reloaded only on success.
                if (engine.UndoDeletionAt(idx)) { MessageBox.Show("已撤销，客户端下个同步周期起不再跟随删除该路径。", "删除记录"); Reload(); } else MessageBox.Show("撤销失败（记录可能已不存在）。", "删除记录");
            };
            Controls.Add(undoBtn);
            var refreshBtn = new Button(); refreshBtn.Text = "刷新"; refreshBtn.SetBounds(12, 456, 80, 34); refreshBtn.FlatStyle = FlatStyle.Flat; refreshBtn.Click += (_, __) => Reload(); Controls.Add(refreshBtn);
            var close = new Button(); close.Text = "关闭"; close.SetBounds(560, 456, 88, 34); close.FlatStyle = FlatStyle.Flat; close.Click += (_, __) => Close(); Controls.Add(close);
            Reload();
        }

        /// <summary>
        /// Each record is a string array: [0] time, [1] type, [2..] path. If it has more than three
        /// fields, the path was split on "|", so fields from index 2 are joined back. For example,
        /// {"t","D","a","b"} shows path "a|b". The type shows as folder only for "D", and shorter
        /// records leave empty cells.
        /// </summary>
        void Reload()
        {
            lv.Items.Clear();
            try
            {
                foreach (var rec in engine.LoadDeletions())
                {
                    var row = new string[3];
                    Array.Copy(rec, row, Math.Min(3, rec.Length));
                    if (rec.Length > 3) row[2] = Net35.Join("|", rec, 2, rec.Length - 2);
                    if (rec.Length >= 2) row[1] = rec[1] == "D" ? "文件夹" : "文件";
                    lv.Items.Add(new ListViewItem(row));
                }
            }
            catch (Exception ex) { MessageBox.Show("读取删除记录失败：" + ex.Message, "删除记录"); }
        }
    }
}
