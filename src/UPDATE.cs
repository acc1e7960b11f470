/*
 * Runs as a small updater window. On load it takes a named mutex to detect another running copy,
 * then lay_thong_tin picks the executables to refresh: either the name on the first line of
 * Program.txt beside the assembly or, when that file is absent, each of four known programs found
 * in the folder. For each target it asks running copies to close and waits for them to exit,
 * deletes the old file through delete, then update downloads the replacement over HTTP from a
 * worker thread. Fields link, luu and program_up carry the current target from lay_thong_tin to
 * update and the completion handler, and hoanthanh is the flag that ends update's polling loop.
 */
using System;
using System.Windows.Forms;
using System.Net;

using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;

namespace Update
{
    public class UPDATE : Form
    {
         private Label lbl_st;
        private ProgressBar progressBar1;
        private Label lbl_st2;
        private Button button_update;
        private Label lbl_count;
        /// <summary>
        /// Download URL of the current target, set in lay_thong_tin before each update call and
        /// read when the worker thread starts the download.
        /// </summary>
        private string link = "";
        /// <summary>
        /// Full local path the download is written to; it also appears in the titles of error
        /// message boxes.
        /// </summary>
        private string luu = "";
        /// <summary>
        /// File name of the current target; both the completion handler and button_update_Click
        /// start Folder_Path plus this name.
        /// </summary>
        private string program_up = "";
        /// <summary>
        /// Seconds spent waiting for a closing process in End_Tast; shown in lbl_count and reset to
        /// 0 once the wait ends.
        /// </summary>
        private int count = 0;
        /// <summary>
        /// Directory of the running assembly; targets, Program.txt and delete.exe are all resolved
        /// against it.
        /// </summary>
        private string Folder_Path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// Completion flag: update sets it to 0 before starting a download and polls it every
        /// second, and client_DownloadFileCompleted sets it to 1 after a successful download.
        /// </summary>
        private int hoanthanh = 0;
        private System.ComponentModel.IContainer components = null;

        public UPDATE()
        {
            InitializeComponent();
        }

        #region Form event
        private void Form1_Load(object sender, EventArgs e)
        {
            string programName = this.GetType().Name;
            bool onlyInstance;

            // Requests initial ownership of a mutex named after the form's class; onlyInstance
            // comes back false when another process already holds that name, and this copy then
            // closes without updating.
            Mutex mutex = new Mutex(true, programName, out onlyInstance);

            if (!onlyInstance)
            {
                this.Close();
                return;
            }

            // lay_thong_tin is async void, so Load returns while the update sequence is still
            // running.
            lay_thong_tin();
        }

        /// <summary>
        /// WebClient events are handled through BeginInvoke so the controls are touched on the UI
        /// thread. When the server sends no length, TotalBytesToReceive is -1 and the percentage
        /// falls back to 0; with 512000 of 1024000 bytes it is 50, shown as "Downloaded: 50% -
        /// 512000 of 1024000".
        /// </summary>
        private void client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            this.BeginInvoke((MethodInvoker)(() =>
            {

                double bytesIn = e.BytesReceived;
                double totalBytes = e.TotalBytesToReceive;
                double percentage = totalBytes > 0 ? bytesIn / totalBytes * 100 : 0;

                lbl_st2.Text = "Downloaded: " + (int)percentage + "% - " + e.BytesReceived + " of " + e.TotalBytesToReceive;
                progressBar1.Value = (int)percentage;
            }
            ));
        }

        /// <summary>
        /// On error it only shows a message box and leaves hoanthanh unchanged. On success it sets
        /// hoanthanh to 1, starts the new executable and closes the form.
        /// </summary>
        private void client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            this.BeginInvoke((MethodInvoker)(() =>
            {
                if (e.Error != null)
                {
                    MessageBox.Show("Lỗi: E4: " + e.Error.Message + " - " + Folder_Path, "UPDATE " + luu);
                    return;
                }
                hoanthanh = 1;
                Process.Start(Folder_Path + "\\" + program_up);
                this.Close();
            }));


        }
        #endregion

        #region update
        /// <summary>
        /// With Program.txt, only the first line is used as the file name, and an empty file does
        /// nothing. Without it, the four known programs are checked in a fixed order and each one
        /// present is processed. Every step is awaited before the next, so the shared fields hold
        /// one target at a time.
        /// </summary>
        public async void lay_thong_tin()
        {
            string ten = "";
            if (File.Exists(Folder_Path + "\\" + "Program.txt"))
            {
                try
                {
                    string filepath = Folder_Path + "\\" + "Program.txt"; //Your file path
                    string[] result = File.ReadAllLines(filepath);
                    if (result.Length > 0)
                    {
                        ten = result[0];
                        try
                        {
                            program_up = ten;
                            // Strips ".exe" to get the process name that GetProcessesByName
                            // expects; for example "App.exe" becomes "App".
                            Process[] pname = Process.GetProcessesByName(ten.Replace(".exe", ""));
                            if (pname.Length != 0)
                            {
                                await End_Tast(ten.Replace(".exe", ""));
                            }
                        }
                        catch (Exception Ex)
                        {
                            MessageBox.Show("Lỗi: E5: " + Ex.Message + " - " + Folder_Path, "UPDATE");
                        }
                        // luu and link must be set before update runs, because the worker thread
                        // reads them when it starts the download.
                        luu = Folder_Path + "\\" + ten;
                        link = "http://updates.example/UPDATE/" + ten;
                        lbl_st.Text = "CẬP NHẬT PHẦN MỀM " + ten.ToUpper();
                        await delete(ten);
                        await update(ten);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi: E6: " + ex.Message + " - " + Folder_Path, "UPDATE");
                }
            }
            else
            {
                // The four checks below are independent, so one run can update several programs in
                // sequence.
                if (File.Exists(Folder_Path + "\\" + "KiemTraDuLieu130.exe"))
                {
                    ten = "KiemTraDuLieu130.exe";
                    program_up = ten;
                    await End_Tast(ten);
                    await delete(ten);
                    luu = Folder_Path + "\\" + ten;
                    link = "http://updates.example/UPDATE/" + ten;
                    lbl_st.Text = "Thực hiện cập nhật " + ten.ToUpper();
                    // The bare name sends update into its branch that also fetches the
                    // support-file list, because that branch is chosen with Contains.
                    await update("KiemTraDuLieu130");
                }
                // The wildcard matches any file with this stem, such as Xem_gio.exe.config, so the
                // program is updated even when only a related file is present.
                if (Directory.GetFiles(Folder_Path, "Xem_gio.*").Length > 0)
                {
                    ten = "Xem_gio.exe";
                    program_up = ten;
                    await End_Tast(ten);
                    await delete(ten);
                    luu = Folder_Path + "\\" + ten;
                    link = "http://updates.example/UPDATE/" + ten;
                    lbl_st.Text = "CẬP NHẬT PHẦN MỀM " + ten.ToUpper();
                    await update("Xem_gio");
                }

                if (Directory.GetFiles(Folder_Path, "HTML_TO_DATA.*").Length > 0)
                {
                    ten = "HTML_TO_DATA.exe";
                    program_up = ten;
                    await End_Tast(ten);
                    await delete(ten);
                    luu = Folder_Path + "\\" + ten;
                    link = "http://updates.example/UPDATE/" + ten;
                    lbl_st.Text = "CẬP NHẬT PHẦN MỀM " + ten.ToUpper();
                    await update("HTML_TO_DATA");
                }


                if (File.Exists(Folder_Path + "\\" + "QuanLyNhan_luc.exe"))
                {
                    ten = "QuanLyNhan_luc.exe";
                    program_up = ten;
                    await End_Tast(ten);
                    await delete(ten);
                    luu = Folder_Path + "\\" + ten;
                    link = "http://updates.example/UPDATE/" + ten;
                    lbl_st.Text = "Thực hiện cập nhật " + ten.ToUpper();
                    await update("QuanLyNhan_luc");
                }
            }

        }

        /// <summary>
        /// The argument only selects the branch. The URL and the target path come from link and
        /// luu. Names containing KiemTraDuLieu130 first download a list of support files and each
        /// file it names.
        /// </summary>
        public async Task update(string ten_phan_mem)
        {
            if (ten_phan_mem.Contains("KiemTraDuLieu130"))
            {
                try
                {
                    string baseUrl = "http://updates.example/dll/";
                    string localFolder = AppDomain.CurrentDomain.BaseDirectory;


                    // Download file danh sách
                    string danhSachUrl = baseUrl + "danhsachfile.txt";
                    // The list is saved in the application base directory. Each non-blank line is
                    // a file name relative to the same base URL.
                    string localDanhSach = Path.Combine(localFolder, "danhsachfile.txt");

                    using (WebClient wc = new WebClient())
                    {
                        await wc.DownloadFileTaskAsync(danhSachUrl, localDanhSach);
                    }

                    // Đọc danh sách
                    string[] fileList = File.ReadAllLines(localDanhSach);

                    foreach (string fileName in fileList)
                    {
                        if (string.IsNullOrWhiteSpace(fileName)) continue;

                        string fileUrl = baseUrl + fileName.Trim();
                        string localFile = Path.Combine(localFolder, fileName.Trim());
                        // Skips any entry whose full path resolves outside localFolder, such as
                        // one that climbs out through ..\ segments.
                        if (!IsInsideFolder(localFolder, localFile)) continue;
                        lbl_st2.Text = fileName;
                        // The short delay yields so the label can repaint with the current file
                        // name before that download.
                        await Task.Delay(10);
                        // A support file that fails to download is skipped, so the rest of the
                        // list is still fetched.
                        try
                        {
                            using (WebClient wc = new WebClient())
                            {
                                await wc.DownloadFileTaskAsync(fileUrl, localFile);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi khi cập nhật: " + ex.Message, "Update");
                }

                // Reset before starting, so the loop waits for this download rather than seeing
                // the flag left by an earlier one.
                hoanthanh = 0;
                try
                {
                    // The download is started from a new thread. Its progress and completion
                    // handlers marshal back through BeginInvoke, so they work whichever thread
                    // raises the events.
                    Thread thread = new Thread(new ThreadStart(() =>
                    {
                        WebClient client = new WebClient();
                        client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
                        client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);
                        client.DownloadFileAsync(new Uri(link), luu);
                    }));
                    thread.Start();
                    // Polls once per second instead of awaiting the download, so completion is
                    // noticed up to a second after the flag changes.
                    while (hoanthanh == 0)
                    {
                        await Task.Delay(1000);
                    }

                    lbl_st2.Text = "Completed";
                    // Enabling and clicking the button runs button_update_Click, which restarts
                    // program_up if the file exists.
                    button_update.Enabled = true;
                    button_update.PerformClick();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi: E3: " + ex.Message + " - " + Folder_Path, "UPDATE " + luu);
                }
            }
            else
            {
                // Same download and wait sequence as above, without the support-file list.
                hoanthanh = 0;
                try
                {
                    Thread thread = new Thread(new ThreadStart(() =>
                    {
                        WebClient client = new WebClient();
                        client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(client_DownloadProgressChanged);
                        client.DownloadFileCompleted += new AsyncCompletedEventHandler(client_DownloadFileCompleted);
                        client.DownloadFileAsync(new Uri(link), luu);
                    }));
                    thread.Start();
                    while (hoanthanh == 0)
                    {
                        await Task.Delay(1000);
                    }

                    lbl_st2.Text = "Completed";
                    button_update.Enabled = true;
                    button_update.PerformClick();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Lỗi: E3: " + ex.Message + " - " + Folder_Path, "UPDATE " + luu);
                }
            }
        }

        /// <summary>
        /// Adds a trailing separator before the prefix test, so a sibling folder such as C:\App2
        /// does not count as inside C:\App. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string basePath = Path.GetFullPath(folder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts a name with or without ".exe". It sends each matching process a close request
        /// through CloseMainWindow instead of killing it, then waits in one-second steps until none
        /// remain and adds 2 s more. If nothing is running it returns at once and only resets
        /// count.
        /// </summary>
        public async Task End_Tast(string phan_mem)
        {
            try
            {
                Process[] pname = Process.GetProcessesByName(phan_mem.Replace(".exe", ""));
                if (pname.Length != 0)
                {
                    foreach (Process p in pname)
                    {
                        if (p.ProcessName == phan_mem.Replace(".exe", "")) p.CloseMainWindow();
                    }
                    lbl_st.Text = "Thực hiện thoát phần mềm " + phan_mem;
                    while (Process.GetProcessesByName(phan_mem.Replace(".exe", "")).Length != 0)
                    {
                        await Task.Delay(1000);
                        count = count + 1;
                        lbl_count.Text = count.ToString();
                    }
                    await Task.Delay(2000);
                }
                count = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi: E1: " + ex.Message + " - " + Folder_Path, "UPDATE" + phan_mem);
            }
        }


        /// <summary>
        /// Falls back to KiemTraDuLieu130.exe when no target was chosen. It waits 2 s, then starts
        /// the executable only if it exists.
        /// </summary>
        private async void button_update_Click(object sender, EventArgs e)
        {
            if (program_up == "")
            {
                program_up = "KiemTraDuLieu130.exe";
            }
            if (File.Exists(Folder_Path + "\\" + program_up))
            {
                await Task.Delay(2000);
                Process.Start(Folder_Path + "\\" + program_up);
            }
        }

        /// <summary>
        /// Removes the old executable so the download can write a new copy, and for Xem_gio.exe
        /// also removes its .config. If File.Delete throws, it renames the file to delete.exe,
        /// clearing any earlier one, and deletes that. If this also fails it waits 3 s and returns
        /// with the file still in place.
        /// </summary>
        public async Task delete(string file)
        {
            if (file == "Xem_gio.exe")
            {
                string file_name = "Xem_gio.exe.config";
                if (File.Exists(Folder_Path + "\\" + file_name))
                {
                    try
                    {
                        File.Delete(Folder_Path + "\\" + file_name);
                    }
                    catch { }
                }
            }

            try
            {
                if (File.Exists(Folder_Path + "\\" + file))
                {
                    try
                    {
                        File.Delete(Folder_Path + "\\" + file);
                        lbl_st.Text = "Thực hiện cập nhật phần mềm " + file;
                        // Waits until the file has left the directory listing, since a deleted
                        // file can remain while other handles to it are still open.
                        while (File.Exists(Folder_Path + "\\" + file))
                        {
                            await Task.Delay(1000);
                        }
                    }
                    catch
                    {
                        try
                        {
                            if (File.Exists(Folder_Path + "\\" + "delete.exe"))
                            {
                                File.Delete(Folder_Path + "\\" + "delete.exe");
                            }
                            File.Move(Folder_Path + "\\" + file, Folder_Path + "\\" + "delete.exe");
                            File.Delete(Folder_Path + "\\" + "delete.exe");
                        }
                        catch (Exception)
                        {
                            await Task.Delay(3000);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Lỗi: E2.2: " + ex.Message + " - " + Folder_Path, "UPDATE " + file);
            }
        }
        #endregion

        #region Tự code
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed layout: a status label, a progress bar, a second status label, a button
        /// that stays disabled until update enables it, and a seconds counter. It also hooks
        /// Form1_Load, which starts the whole sequence.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UPDATE));
            this.lbl_st = new Label();
            progressBar1 = new ProgressBar();
            this.lbl_st2 = new Label();
            button_update = new Button();
            lbl_count = new Label();
            base.SuspendLayout();
            this.lbl_st.AutoSize = true;
            this.lbl_st.Font = new System.Drawing.Font("Microsoft Sans Serif", 12f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte)0);
            this.lbl_st.ForeColor = System.Drawing.Color.Blue;
            this.lbl_st.Location = new System.Drawing.Point(13, 13);
            this.lbl_st.Name = "lbl_st";
            this.lbl_st.Size = new System.Drawing.Size(194, 20);
            this.lbl_st.TabIndex = 0;
            this.lbl_st.Text = "CẬP NHẬT PHẦN MỀM";
            progressBar1.Location = new System.Drawing.Point(13, 40);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new System.Drawing.Size(429, 23);
            progressBar1.TabIndex = 1;
            this.lbl_st2.AutoSize = true;
            this.lbl_st2.Font = new System.Drawing.Font("Microsoft Sans Serif", 12f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte)0);
            this.lbl_st2.ForeColor = System.Drawing.Color.Blue;
            this.lbl_st2.Location = new System.Drawing.Point(9, 71);
            this.lbl_st2.Name = "lbl_st2";
            this.lbl_st2.Size = new System.Drawing.Size(62, 20);
            this.lbl_st2.TabIndex = 0;
            this.lbl_st2.Text = "Status";
            button_update.Enabled = false;
            button_update.Location = new System.Drawing.Point(185, 91);
            button_update.Name = "button_update";
            button_update.Size = new System.Drawing.Size(75, 23);
            button_update.TabIndex = 2;
            button_update.Text = "Thoát";
            button_update.UseVisualStyleBackColor = true;
            button_update.Click += new EventHandler(button_update_Click);
            this.lbl_count.AutoSize = true;
            this.lbl_count.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
            this.lbl_count.ForeColor = System.Drawing.Color.Red;
            this.lbl_count.Location = new System.Drawing.Point(422, 97);
            this.lbl_count.Name = "lbl_count";
            this.lbl_count.Size = new System.Drawing.Size(22, 16);
            this.lbl_count.TabIndex = 0;
            this.lbl_count.Text = "00";
            base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new System.Drawing.Size(454, 122);
            base.Controls.Add(button_update);
            base.Controls.Add(progressBar1);
            base.Controls.Add(this.lbl_count);
            base.Controls.Add(this.lbl_st2);
            base.Controls.Add(this.lbl_st);
            base.HelpButton = true;
            base.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            base.Name = "UPDATE";
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "CẬP NHẬT";
            base.Load += new EventHandler(Form1_Load);
            base.ResumeLayout(false);
            base.PerformLayout();
        }
        #endregion


    }
}
