/*
 * Finds a game install folder, then replaces its AutoUpdate.exe, writes a client-build.json and
 * rewrites server addresses in its list files, all from one fixed-size window. On load, a pool
 * thread tries four detection sources in turn and hands the first valid folder back to the UI
 * thread. Typing or browsing revalidates the path and turns the update button on or off. The
 * update button disables input and runs a fixed sequence on a pool thread: stop matching processes
 * in the folder, deploy the executable, write the config, then patch the server lists. Progress
 * and errors return to the UI thread through Invoke, and the window then either launches the new
 * updater and closes or re-enables its controls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;

namespace Jx2UpdaterPatcher
{
    public class MainForm : Form
    {
        private Panel headerPanel;
        private Label lblHeaderTitle;
        private Label lblHeaderSubtitle;
        private Label lblFolderPrompt;
        private TextBox txtPath;
        private Button btnBrowse;
        private Label lblStatus;
        private ProgressBar progressBar;
        private CheckBox chkAutoStart;
        private Button btnUpdate;
        private Button btnClose;

        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds every control in code at fixed pixel positions inside a non-resizable 580×340
        /// dialog. The path box revalidates on every text change, so each keystroke or assignment
        /// in code runs ValidatePath. The update button starts disabled, and the progress bar runs
        /// as a marquee until detection finishes. Load is subscribed last, so the folder scan
        /// begins when the form loads.
        /// </summary>
        private void InitializeComponent()
        {
            // Window Setup
            this.Text = "Võ Lâm Truyền Kỳ II - Cập Nhật Trình AutoUpdate";
            this.Size = new Size(580, 340);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.BackColor = Color.FromArgb(245, 246, 250);
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // Header Panel
            headerPanel = new Panel();
            headerPanel.Dock = DockStyle.Top;
            headerPanel.Height = 70;
            headerPanel.BackColor = Color.FromArgb(138, 28, 28);

            lblHeaderTitle = new Label();
            lblHeaderTitle.Text = "VÕ LÂM TRUYỀN KỲ II";
            lblHeaderTitle.ForeColor = Color.Gold;
            lblHeaderTitle.Font = new Font("Segoe UI", 13F, FontStyle.Bold);
            lblHeaderTitle.Location = new Point(18, 12);
            lblHeaderTitle.AutoSize = true;

            lblHeaderSubtitle = new Label();
            lblHeaderSubtitle.Text = "Công cụ tự động đồng bộ và sửa lỗi cập nhật AutoUpdate";
            lblHeaderSubtitle.ForeColor = Color.WhiteSmoke;
            lblHeaderSubtitle.Font = new Font("Segoe UI", 9.0F);
            lblHeaderSubtitle.Location = new Point(20, 38);
            lblHeaderSubtitle.AutoSize = true;

            headerPanel.Controls.Add(lblHeaderTitle);
            headerPanel.Controls.Add(lblHeaderSubtitle);

            // Content controls
            lblFolderPrompt = new Label();
            lblFolderPrompt.Text = "Thư mục cài đặt game trên máy của bạn:";
            lblFolderPrompt.Location = new Point(20, 85);
            lblFolderPrompt.AutoSize = true;
            lblFolderPrompt.Font = new Font("Segoe UI", 9F, FontStyle.Bold);

            txtPath = new TextBox();
            txtPath.Location = new Point(22, 108);
            txtPath.Size = new Size(425, 25);
            txtPath.Font = new Font("Segoe UI", 9.5F);
            txtPath.TextChanged += (s, e) => ValidatePath(txtPath.Text.Trim());

            btnBrowse = new Button();
            btnBrowse.Text = "Duyệt...";
            btnBrowse.Location = new Point(455, 107);
            btnBrowse.Size = new Size(95, 27);
            btnBrowse.Cursor = Cursors.Hand;
            btnBrowse.Click += BtnBrowse_Click;

            lblStatus = new Label();
            lblStatus.Text = "Đang tự động quét tìm thư mục game...";
            lblStatus.Location = new Point(22, 142);
            lblStatus.Size = new Size(528, 38);
            lblStatus.ForeColor = Color.DarkSlateBlue;

            progressBar = new ProgressBar();
            progressBar.Location = new Point(22, 185);
            progressBar.Size = new Size(528, 20);
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 30;

            chkAutoStart = new CheckBox();
            chkAutoStart.Text = "Tự động mở AutoUpdate và bắt đầu cập nhật game sau khi hoàn tất";
            chkAutoStart.Location = new Point(22, 215);
            chkAutoStart.AutoSize = true;
            chkAutoStart.Checked = true;

            btnUpdate = new Button();
            btnUpdate.Text = "CẬP NHẬT NGAY";
            btnUpdate.Location = new Point(140, 248);
            btnUpdate.Size = new Size(170, 36);
            btnUpdate.BackColor = Color.FromArgb(138, 28, 28);
            btnUpdate.ForeColor = Color.White;
            btnUpdate.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            btnUpdate.Cursor = Cursors.Hand;
            btnUpdate.FlatStyle = FlatStyle.Flat;
            btnUpdate.Enabled = false;
            btnUpdate.Click += BtnUpdate_Click;

            btnClose = new Button();
            btnClose.Text = "Thoát";
            btnClose.Location = new Point(325, 248);
            btnClose.Size = new Size(110, 36);
            btnClose.Cursor = Cursors.Hand;
            btnClose.Click += (s, e) => this.Close();

            // Add controls
            this.Controls.Add(headerPanel);
            this.Controls.Add(lblFolderPrompt);
            this.Controls.Add(txtPath);
            this.Controls.Add(btnBrowse);
            this.Controls.Add(lblStatus);
            this.Controls.Add(progressBar);
            this.Controls.Add(chkAutoStart);
            this.Controls.Add(btnUpdate);
            this.Controls.Add(btnClose);

            this.Load += MainForm_Load;
        }

        /// <summary>
        /// Scanning shortcuts, the registry and every fixed drive can take a while, so the scan
        /// runs on a pool thread and the form stays responsive with the marquee running.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Run detection in background thread
            ThreadPool.QueueUserWorkItem(state =>
            {
                string found = DetectGameDirectory();
                
                // Detection runs on a pool thread, so the result is handed back to the UI thread
                // through Invoke before any control is changed, unless the window is closed by then.
                try
                {
                    this.Invoke((MethodInvoker)delegate
                    {
                        // Switching to Continuous ends the marquee; from then on the bar shows the
                        // 0 to 100 values that the update sets later.
                        progressBar.Style = ProgressBarStyle.Continuous;
                        progressBar.Value = 0;
                        if (!string.IsNullOrEmpty(found))
                        {
                            // Assigning the text fires TextChanged, which runs ValidatePath and
                            // sets its own message; the lines below then replace that message with
                            // the detection wording.
                            txtPath.Text = found;
                            lblStatus.ForeColor = Color.DarkGreen;
                            lblStatus.Text = "✔ Đã tìm thấy thư mục game hợp lệ!\nBấm 'CẬP NHẬT NGAY' để tiến hành đồng bộ.";
                            btnUpdate.Enabled = true;
                        }
                        else
                        {
                            // The update button stays disabled here until the user types or
                            // browses to a folder that exists.
                            lblStatus.ForeColor = Color.DarkRed;
                            lblStatus.Text = "Chưa tự động nhận diện được thư mục game.\nVui lòng bấm nút 'Duyệt...' để chọn thư mục chứa Võ Lâm 2 của bạn.";
                        }
                    });
                }
                catch (InvalidOperationException)
                {
                    // The window was closed meanwhile (ObjectDisposedException is one of these).
                }
            });
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Chọn thư mục cài đặt Võ Lâm 2 (thư mục có chứa game.exe hoặc so2game.exe):";
                // The dialog opens at the current path only when that path exists; otherwise it
                // keeps its default starting location.
                if (!string.IsNullOrEmpty(txtPath.Text) && Directory.Exists(txtPath.Text))
                {
                    fbd.SelectedPath = txtPath.Text;
                }

                // Passing this as owner makes the dialog modal to this window; Cancel leaves the
                // text box unchanged.
                if (fbd.ShowDialog(this) == DialogResult.OK)
                {
                    txtPath.Text = fbd.SelectedPath;
                    ValidatePath(fbd.SelectedPath);
                }
            }
        }

        /// <summary>
        /// Returns true only for a folder that passes IsValidGameFolder, but enables the update
        /// button for any folder that exists. Example: an existing empty folder gets the orange
        /// warning, an enabled button and false, while a path that does not exist disables the
        /// button and also returns false.
        /// </summary>
        private bool ValidatePath(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
            {
                lblStatus.ForeColor = Color.DarkRed;
                lblStatus.Text = "Thư mục không tồn tại. Vui lòng kiểm tra lại.";
                btnUpdate.Enabled = false;
                return false;
            }

            if (IsValidGameFolder(dir))
            {
                lblStatus.ForeColor = Color.DarkGreen;
                lblStatus.Text = "✔ Thư mục game hợp lệ!\nBấm 'CẬP NHẬT NGAY' để tiến hành đồng bộ.";
                btnUpdate.Enabled = true;
                return true;
            }
            else
            {
                lblStatus.ForeColor = Color.DarkOrange;
                lblStatus.Text = "Cảnh báo: Không tìm thấy game.exe hoặc data trong thư mục này.\nHãy chắc chắn bạn đã chọn đúng thư mục game Võ Lâm 2.";
                btnUpdate.Enabled = true; // Allowed with warning
                return false;
            }
        }

        /// <summary>
        /// Only existence is checked at click time, so a folder that produced the orange warning
        /// can still be updated. Input controls are disabled before the worker starts so the path
        /// cannot change mid-update; the success and error branches re-enable them, or the form
        /// closes.
        /// </summary>
        private void BtnUpdate_Click(object sender, EventArgs e)
        {
            string targetDir = txtPath.Text.Trim();
            if (string.IsNullOrEmpty(targetDir) || !Directory.Exists(targetDir))
            {
                MessageBox.Show(this, "Vui lòng chọn thư mục game hợp lệ trước khi cập nhật.", "Thông báo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disable buttons and controls
            btnUpdate.Enabled = false;
            btnBrowse.Enabled = false;
            txtPath.Enabled = false;
            // The values 20, 50 and 100 mark the stages: before stopping processes, before
            // deployment, and after all four steps have finished.
            progressBar.Value = 20;
            lblStatus.ForeColor = Color.DarkBlue;
            lblStatus.Text = "Đang kiểm tra và đóng các tiến trình game đang mở...";

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    // Step 1: Kill active AutoUpdate.exe, game.exe instances
                    KillProcessesInFolder(targetDir);

                    this.Invoke((MethodInvoker)delegate
                    {
                        progressBar.Value = 50;
                        lblStatus.Text = "Đang giải nén và cập nhật AutoUpdate.exe mới...";
                    });

                    // Step 2: Resolve and copy embedded AutoUpdate.exe to game directory
                    string destAutoUpdatePath = Path.Combine(targetDir, "AutoUpdate.exe");
                    // Runs after the processes are stopped, because a running AutoUpdate.exe keeps
                    // its file open and writing over it would fail.
                    DeployAutoUpdateFile(destAutoUpdatePath);

                    // Step 3: Create clean client-build.json pointing directly to correct manifest
                    EnsureClientBuildConfig(targetDir);

                    // Step 4: Direct patch server_list.ini and serverlist.pak to target server IP
                    PatchDirectPaksAndIni(targetDir);

                    this.Invoke((MethodInvoker)delegate
                    {
                        progressBar.Value = 100;
                        lblStatus.ForeColor = Color.DarkGreen;
                        lblStatus.Text = "✔ Cập nhật AutoUpdate & IP máy chủ thành công 100%!";
                    });

                    // Step 5: Start AutoUpdate.exe if checked
                    if (chkAutoStart.Checked)
                    {
                        Thread.Sleep(800);
                        ProcessStartInfo psi = new ProcessStartInfo();
                        psi.FileName = destAutoUpdatePath;
                        psi.WorkingDirectory = targetDir;
                        // Shell execution starts the updater as if it were opened from Explorer;
                        // the working directory is the game folder, so relative paths inside it
                        // resolve there.
                        psi.UseShellExecute = true;
                        Process.Start(psi);

                        this.Invoke((MethodInvoker)delegate
                        {
                            Thread.Sleep(500);
                            this.Close();
                        });
                    }
                    else
                    {
                        this.Invoke((MethodInvoker)delegate
                        {
                            MessageBox.Show(this, "Đã cập nhật AutoUpdate.exe mới thành công!\nBạn có thể mở AutoUpdate trong thư mục game để cập nhật và vào trò chơi.", "Hoàn tất", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            btnUpdate.Enabled = true;
                            btnBrowse.Enabled = true;
                            txtPath.Enabled = true;
                        });
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Both the status label and the message box show ex.Message, which for
                        // patch failures already carries the prefix added in
                        // PatchDirectPaksAndIni.
                        this.Invoke((MethodInvoker)delegate
                        {
                            progressBar.Value = 0;
                            lblStatus.ForeColor = Color.DarkRed;
                            lblStatus.Text = "Lỗi cập nhật: " + ex.Message;
                            btnUpdate.Enabled = true;
                            btnBrowse.Enabled = true;
                            txtPath.Enabled = true;

                            MessageBox.Show(this, "Không thể cập nhật: " + ex.Message + "\n\nVui lòng thử chạy công cụ bằng quyền 'Run as administrator' hoặc đóng các phần mềm diệt virus.", "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        });
                    }
                    catch (InvalidOperationException)
                    {
                        // The window was closed during the update, so there is no one to tell.
                    }
                }
            });
        }

        /// <summary>
        /// Stops running copies of the updater and of both game executables whose image lies under
        /// folder, waiting up to 2 seconds for each to exit so their files are released before
        /// DeployAutoUpdateFile writes AutoUpdate.exe. Processes whose module path cannot be read,
        /// or that cannot be killed, are skipped silently by the empty catches.
        /// </summary>
        private void KillProcessesInFolder(string folder)
        {
            string[] targetProcesses = { "AutoUpdate", "game", "so2game" };
            // Trimming and then appending one separator gives the same prefix for D:\JX2 and for
            // D:\JX2\: both become D:\JX2\.
            string folderPrefix = folder.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            foreach (string pName in targetProcesses)
            {
                try
                {
                    // GetProcessesByName takes names without the .exe extension, so "game" matches
                    // game.exe.
                    Process[] processes = Process.GetProcessesByName(pName);
                    foreach (Process p in processes)
                    {
                        try
                        {
                            string filePath = p.MainModule.FileName;
                            // Only files inside the folder match, not a sibling folder whose
                            // name starts with the same characters.
                            if (filePath.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase))
                            {
                                p.Kill();
                                p.WaitForExit(2000);
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes the new updater to destPath from one of two sources, preferring an AutoUpdate.exe
        /// that sits next to this tool. When that file is the destination itself, as when the tool
        /// runs from inside the game folder, it is passed over because copying a file onto itself
        /// throws, and the embedded resource is used instead.
        /// </summary>
        private void DeployAutoUpdateFile(string destPath)
        {
            // Try copying from installer working folder first
            string currentDirAutoUpdate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoUpdate.exe");
            if (File.Exists(currentDirAutoUpdate) && !string.Equals(Path.GetFullPath(currentDirAutoUpdate), Path.GetFullPath(destPath), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(currentDirAutoUpdate, destPath, true);
                return;
            }

            // Otherwise extract the embedded resource from the assembly
            Assembly asm = Assembly.GetExecutingAssembly();
            string resName = null;
            foreach (string r in asm.GetManifestResourceNames())
            {
                // Takes the first manifest resource whose name ends in AutoUpdate.gz or
                // AutoUpdate.exe, in the order the assembly lists them; any prefix before that
                // suffix is ignored.
                if (r.EndsWith("AutoUpdate.gz", StringComparison.OrdinalIgnoreCase) || r.EndsWith("AutoUpdate.exe", StringComparison.OrdinalIgnoreCase))
                {
                    resName = r;
                    break;
                }
            }

            if (resName != null)
            {
                using (Stream s = asm.GetManifestResourceStream(resName))
                {
                    // A .gz resource is decompressed in 64 KiB chunks, and any other match is
                    // copied as is. FileMode.Create truncates an existing AutoUpdate.exe, so a
                    // larger older file leaves no trailing bytes behind.
                    if (resName.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
                    {
                        using (System.IO.Compression.GZipStream gz = new System.IO.Compression.GZipStream(s, System.IO.Compression.CompressionMode.Decompress))
                        using (FileStream fs = new FileStream(destPath, FileMode.Create, FileAccess.Write))
                        {
                            byte[] buffer = new byte[65536];
                            int i;
                            while ((i = gz.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                fs.Write(buffer, 0, i);
                            }
                        }
                    }
                    else
                    {
                        using (FileStream fs = new FileStream(destPath, FileMode.Create, FileAccess.Write))
                        {
                            s.CopyTo(fs);
                        }
                    }
                }
            }
            else
            {
                // This reaches the worker's catch, which shows the message and re-enables the
                // controls; this branch writes no file before throwing.
                throw new InvalidOperationException("Không tìm thấy dữ liệu AutoUpdate.exe bên trong bộ cài hoặc thư mục hiện tại.");
            }
        }

        /// <summary>
        /// Looks up the update host on the worker thread, once per update, and returns it as dotted
        /// IPv4 text; IPv6 entries are passed over.
        /// </summary>
        private string ResolveTargetServerIp()
        {
            try
            {
                System.Net.IPHostEntry hostEntry = System.Net.Dns.GetHostEntry("update-server.example");
                if (hostEntry != null && hostEntry.AddressList != null)
                {
                    foreach (System.Net.IPAddress addr in hostEntry.AddressList)
                    {
                        if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            string ip = addr.ToString();
                            // The first resolved IPv4 address that is not loopback is returned.
                            // Otherwise, including DNS failure, the fixed address is the fallback.
                            if (!string.IsNullOrEmpty(ip) && !ip.StartsWith("127."))
                            {
                                return ip;
                            }
                        }
                    }
                }
            }
            catch { }
            return "203.0.113.10";
        }

        /// <summary>
        /// Replaces any existing client-build.json entirely with fixed content. UTF8Encoding(false)
        /// writes no byte-order mark, so the file starts directly with the opening brace.
        /// </summary>
        private void EnsureClientBuildConfig(string targetDir)
        {
            string configPath = Path.Combine(targetDir, "client-build.json");
            string json = "{\n  \"manifestUrl\": \"https://update-server.example/client-updates/tauri/manifest.json\",\n  \"protocolVersion\": 320\n}\n";
            File.WriteAllText(configPath, json, new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Rewrites server addresses in up to three server_list.ini files and two .pak files. The
        /// address is resolved once, before any file is touched, so every file receives the same
        /// value.
        /// </summary>
        private void PatchDirectPaksAndIni(string targetDir)
        {
            // A missing list file is skipped. Any other failure, such as a locked or read-only
            // file, reaches the user as an update error instead of the success message.
            try
            {
                string realIp = ResolveTargetServerIp();
                
                // 1. Update server_list.ini (ANSI / Default encoding)
                string[] iniPaths = {
                    Path.Combine(targetDir, "data", "settings", "server_list.ini"),
                    Path.Combine(targetDir, "data_client", "settings", "server_list.ini"),
                    Path.Combine(targetDir, "settings", "server_list.ini")
                };
                foreach (string iniPath in iniPaths)
                {
                    if (File.Exists(iniPath))
                    {
                        // Each file is read and written with the same Encoding.Default, so text
                        // outside ASCII is decoded and encoded the same way. Every existing file
                        // is rewritten, even when nothing in it changed.
                        string content = File.ReadAllText(iniPath, System.Text.Encoding.Default);
                        string orig = content;
                        // Replaces the rest of each line from 0_Address= to the line end. The
                        // pattern has no anchor, so a key such as 10_Address=x also matches and
                        // becomes 10_Address= followed by the new address.
                        content = System.Text.RegularExpressions.Regex.Replace(content, @"0_Address=[^\r\n]+", "0_Address=" + realIp);
                        // The two literal replacements test orig, the text before the regex ran,
                        // and then change every remaining occurrence anywhere in the file, not
                        // only on address lines.
                        if (orig.Contains("203.0.113.20")) content = content.Replace("203.0.113.20", realIp);
                        if (orig.Contains("203.0.113.30") && realIp != "203.0.113.30") content = content.Replace("203.0.113.30", realIp);
                        File.WriteAllText(iniPath, content, System.Text.Encoding.Default);
                    }
                }

                // 2. Binary patch .pak files (ASCII padded to 13 chars)
                string[] pakFiles = {
                    Path.Combine(targetDir, "data", "serverlist.pak"),
                    Path.Combine(targetDir, "data", "settings.pak")
                };
                byte[] newIpBytes = System.Text.Encoding.ASCII.GetBytes(realIp.PadRight(13, ' '));

                byte[][] oldIps = {
                    System.Text.Encoding.ASCII.GetBytes("203.0.113.20"),
                    System.Text.Encoding.ASCII.GetBytes("203.0.113.30")
                };

                foreach (string pakPath in pakFiles)
                {
                    if (File.Exists(pakPath))
                    {
                        // FileShare.ReadWrite lets the file open even while another handle has it
                        // open for reading or writing.
                        using (FileStream fs = new FileStream(pakPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                        {
                            // The whole file is read into memory. The loop repeats Read because
                            // one call may return fewer bytes than asked for, and it stops early
                            // if the stream ends.
                            byte[] buf = new byte[fs.Length];
                            int read = 0;
                            while (read < buf.Length)
                            {
                                int r = fs.Read(buf, read, buf.Length - read);
                                if (r <= 0) break;
                                read += r;
                            }

                            bool changed = false;
                            foreach (byte[] old in oldIps)
                            {
                                // Plain byte search: at each offset i the old address is compared
                                // in full. i stops at buf.Length - old.Length so that i + j stays
                                // in range, and a file shorter than the pattern skips the loop.
                                for (int i = 0; i <= buf.Length - old.Length; i++)
                                {
                                    bool match = true;
                                    for (int j = 0; j < old.Length; j++)
                                    {
                                        if (buf[i + j] != old[j])
                                        {
                                            match = false;
                                            break;
                                        }
                                    }
                                    if (match)
                                    {
                                        // Writes go straight into the file at offset i while
                                        // matching continues over the in-memory copy. buf never
                                        // receives the new bytes; the matched bytes are zeroed in
                                        // memory only.
                                        fs.Seek(i, SeekOrigin.Begin);
                                        fs.Write(newIpBytes, 0, 13);
                                        changed = true;
                                        for (int j = 0; j < old.Length; j++) buf[i + j] = 0;
                                    }
                                }
                            }
                            // Flush pushes the written bytes to disk before the stream is
                            // disposed; a file with no match gets no writes at all.
                            if (changed) fs.Flush();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Wraps any failure and keeps the original as the inner exception, so the message
                // shown to the user starts with this patch-specific prefix, followed by the
                // original message.
                throw new IOException("Không thể cập nhật IP máy chủ: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Tries four sources in a fixed order and returns the first folder that passes
        /// IsValidGameFolder, or null when none does. Each helper already checks validity, and the
        /// result is checked again here. Runs on the pool thread from MainForm_Load and touches no
        /// controls.
        /// </summary>
        private string DetectGameDirectory()
        {
            // 0. Check current executing directory first (if installer is in game folder)
            string currentDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            // Trailing separators are trimmed so the text box shows the path ending in the folder
            // name; for example, C:\JX2\ becomes C:\JX2.
            if (IsValidGameFolder(currentDir)) return currentDir;

            // 1. Try shortcuts
            string fromShortcuts = DetectFromShortcuts();
            if (!string.IsNullOrEmpty(fromShortcuts) && IsValidGameFolder(fromShortcuts))
                return fromShortcuts;

            // 2. Try MuiCache in Registry
            string fromRegistry = DetectFromRegistryMuiCache();
            if (!string.IsNullOrEmpty(fromRegistry) && IsValidGameFolder(fromRegistry))
                return fromRegistry;

            // 3. Check standard directories on all available fixed drives
            string fromStandard = DetectFromStandardDrivePaths();
            if (!string.IsNullOrEmpty(fromStandard) && IsValidGameFolder(fromStandard))
                return fromStandard;

            return null;
        }

        /// <summary>
        /// A folder counts as a game install only when it holds game.exe or so2game.exe and also
        /// has a data subfolder; a folder with the executable but no data folder fails. It has no
        /// side effects, so both the pool thread and the UI thread call it.
        /// </summary>
        private static bool IsValidGameFolder(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
            bool hasExe = File.Exists(Path.Combine(dir, "game.exe")) || File.Exists(Path.Combine(dir, "so2game.exe"));
            bool hasData = Directory.Exists(Path.Combine(dir, "data")) || File.Exists(Path.Combine(dir, "data", "serverlist.pak")) || File.Exists(Path.Combine(dir, "data", "settings.pak"));
            return hasExe && hasData;
        }

        /// <summary>
        /// Late-binds the WScript.Shell COM object through dynamic to read shortcut targets. It
        /// searches the user's and the all-users desktop and Start Menu folders recursively,
        /// filters shortcut file names by lowercase keywords, and returns the folder of the first
        /// target that passes IsValidGameFolder. A failing shortcut is skipped, but an exception
        /// while listing a folder, such as an inaccessible subfolder, ends the whole search with
        /// null.
        /// </summary>
        private string DetectFromShortcuts()
        {
            try
            {
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                if (t == null) return null;
                dynamic shell = Activator.CreateInstance(t);

                var desktops = new System.Collections.Generic.List<string> {
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)
                };

                foreach (string dir in desktops)
                {
                    if (Directory.Exists(dir))
                    {
                        var lnkFiles = Directory.GetFiles(dir, "*.lnk", SearchOption.AllDirectories);
                        foreach (string lnk in lnkFiles)
                        {
                            try
                            {
                                string lower = Path.GetFileName(lnk).ToLower();
                                if (lower.Contains("vo lam") || lower.Contains("volam") || lower.Contains("jx2") || lower.Contains("autoupdate") || lower.Contains("so2game") || lower.Contains("game"))
                                {
                                    dynamic sc = shell.CreateShortcut(lnk);
                                    string target = sc.TargetPath;
                                    if (!string.IsNullOrEmpty(target))
                                    {
                                        // Only the target's containing folder is tested. A
                                        // shortcut to game.exe or AutoUpdate.exe inside the
                                        // install therefore matches, while a shortcut to the
                                        // folder itself tests that folder's parent.
                                        string targetDir = Path.GetDirectoryName(target);
                                        if (IsValidGameFolder(targetDir)) return targetDir;
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reads the current user's MuiCache, whose value names are executable paths followed by a
        /// suffix. Returns the folder of the first listed game or updater executable that still
        /// exists and passes IsValidGameFolder.
        /// </summary>
        private string DetectFromRegistryMuiCache()
        {
            try
            {
                string muiPath = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(muiPath))
                {
                    if (key != null)
                    {
                        foreach (string valName in key.GetValueNames())
                        {
                            string vLower = valName.ToLower();
                            if (vLower.Contains("game.exe") || vLower.Contains("so2game.exe") || vLower.Contains("autoupdate.exe"))
                            {
                                string path = valName;
                                // Example: C:\JX2\game.exe.FriendlyAppName is cut at the suffix to
                                // C:\JX2\game.exe, and its folder C:\JX2 is then tested; a name
                                // with neither suffix is used whole.
                                int idx = path.LastIndexOf(".FriendlyAppName", StringComparison.OrdinalIgnoreCase);
                                if (idx > 0) path = path.Substring(0, idx);
                                idx = path.LastIndexOf(".ApplicationCompany", StringComparison.OrdinalIgnoreCase);
                                if (idx > 0) path = path.Substring(0, idx);
                                if (File.Exists(path))
                                {
                                    string dir = Path.GetDirectoryName(path);
                                    if (IsValidGameFolder(dir)) return dir;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Probes each fixed drive's root joined with each listed subfolder, going through the list
        /// within each drive in drive order, and returns the first valid folder; removable and
        /// network drives are skipped. An error on one candidate is swallowed and the probe moves
        /// on.
        /// </summary>
        private string DetectFromStandardDrivePaths()
        {
            try
            {
                string[] subs = {
                    "VoLam2",
                    "Vo Lam 2",
                    "JX2",
                    @"Games\VoLam2",
                    @"Games\JX2",
                    @"Game\VoLam2",
                    @"Game\JX2",
                    "VL2",
                    @"ElneZoTruyenKy_Client\client",
                    @"Program Files (x86)\VNG\Vo Lam Truyen Ky II",
                    @"Program Files\VNG\Vo Lam Truyen Ky II"
                };
                DriveInfo[] drives = DriveInfo.GetDrives();
                foreach (DriveInfo drive in drives)
                {
                    if (drive.DriveType == DriveType.Fixed)
                    {
                        foreach (string sub in subs)
                        {
                            try
                            {
                                string cand = Path.Combine(drive.RootDirectory.FullName, sub);
                                if (IsValidGameFolder(cand)) return cand;
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
