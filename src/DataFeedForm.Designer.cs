using System;
using System.Threading;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using System.Net.NetworkInformation;
using RenneBex.objects;
using System.Collections.Generic;
using RenneBex.encrypt;
using System.Windows.Forms;
using System.Diagnostics;
using System.Globalization;
using RenneBex.io;

namespace RenneBex
{
    public partial class DataFeedForm : System.Windows.Forms.Form
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.nameTB = new System.Windows.Forms.Label();
            this.vipTB = new System.Windows.Forms.Label();
            this.versionLB = new System.Windows.Forms.Label();
            this.minimizeBT = new System.Windows.Forms.Button();
            this.CloseBT = new System.Windows.Forms.Button();
            this.savePathLB = new System.Windows.Forms.Label();
            this.folderPathTextBox = new System.Windows.Forms.TextBox();
            this.selectBT = new System.Windows.Forms.Button();
            this.settingBtn = new System.Windows.Forms.Button();
            this.startButton = new System.Windows.Forms.Button();
            this.logoutBt = new System.Windows.Forms.Button();
            this.askBT = new System.Windows.Forms.Button();
            this.websiteBT = new System.Windows.Forms.Button();
            this.chatBT = new System.Windows.Forms.Button();
            this.amiBt = new System.Windows.Forms.Button();
            this.statusLB = new System.Windows.Forms.Label();
            this.sttIntradayLb = new System.Windows.Forms.Label();
            this.amiLabel = new System.Windows.Forms.Label();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.cbLabel = new System.Windows.Forms.Label();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.SuspendLayout();
            this.pictureBox1.Bounds = new System.Drawing.Rectangle(15, 12, 48, 48);
            this.nameTB.Bounds = new System.Drawing.Rectangle(75, 12, 380, 22);
            this.nameTB.Font = new System.Drawing.Font(this.Font.FontFamily, 11F, System.Drawing.FontStyle.Bold);
            this.nameTB.Name = "nameTB";
            this.vipTB.Bounds = new System.Drawing.Rectangle(75, 38, 480, 20);
            this.vipTB.Cursor = System.Windows.Forms.Cursors.Hand;
            this.vipTB.Name = "vipTB";
            this.vipTB.Click += new System.EventHandler(this.vipTB_Click);
            this.versionLB.Bounds = new System.Drawing.Rectangle(470, 14, 80, 20);
            this.versionLB.Name = "versionLB";
            this.minimizeBT.Bounds = new System.Drawing.Rectangle(560, 8, 32, 28);
            this.minimizeBT.Text = "_";
            this.minimizeBT.Click += new System.EventHandler(this.minimizeBT_Click);
            this.CloseBT.Bounds = new System.Drawing.Rectangle(596, 8, 32, 28);
            this.CloseBT.Text = "X";
            this.CloseBT.Click += new System.EventHandler(this.CloseBT_Click);
            this.savePathLB.Bounds = new System.Drawing.Rectangle(15, 75, 110, 22);
            this.savePathLB.Text = "Thư mục dữ liệu";
            this.folderPathTextBox.Bounds = new System.Drawing.Rectangle(130, 72, 300, 22);
            this.folderPathTextBox.Name = "folderPathTextBox";
            this.folderPathTextBox.ReadOnly = true;
            this.folderPathTextBox.Text = "profindat";
            this.folderPathTextBox.MouseHover += new System.EventHandler(this.folderPathTextBox_MouseHover);
            this.selectBT.Bounds = new System.Drawing.Rectangle(440, 70, 90, 26);
            this.selectBT.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.selectBT.Text = "Chọn thư mục";
            this.selectBT.Click += new System.EventHandler(this.selectBT_Click);
            this.settingBtn.Bounds = new System.Drawing.Rectangle(535, 70, 90, 26);
            this.settingBtn.Name = "settingBtn";
            this.settingBtn.Text = "Cài đặt";
            this.settingBtn.Click += new System.EventHandler(this.settingBtn_Click);
            this.startButton.Bounds = new System.Drawing.Rectangle(15, 105, 100, 30);
            this.startButton.Text = "Tải lại";
            this.startButton.Click += new System.EventHandler(this.startButton_Click);
            this.logoutBt.Bounds = new System.Drawing.Rectangle(120, 105, 100, 30);
            this.logoutBt.Name = "logoutBt";
            this.logoutBt.Text = "Đăng xuất";
            this.logoutBt.Click += new System.EventHandler(this.logoutBt_Click);
            this.askBT.Bounds = new System.Drawing.Rectangle(225, 105, 100, 30);
            this.askBT.Text = "Hỏi đáp";
            this.askBT.Click += new System.EventHandler(this.askBT_Click);
            this.websiteBT.Bounds = new System.Drawing.Rectangle(330, 105, 100, 30);
            this.websiteBT.Text = "Trang chủ";
            this.websiteBT.Click += new System.EventHandler(this.websiteBT_Click);
            this.chatBT.Bounds = new System.Drawing.Rectangle(435, 105, 100, 30);
            this.chatBT.Text = "Hỗ trợ";
            this.chatBT.Click += new System.EventHandler(this.chatBT_Click);
            this.amiBt.Bounds = new System.Drawing.Rectangle(540, 105, 85, 30);
            this.amiBt.Text = "AmiBroker";
            this.amiBt.Click += new System.EventHandler(this.amiBt_Click);
            this.statusLB.Bounds = new System.Drawing.Rectangle(15, 145, 610, 22);
            this.statusLB.Name = "statusLB";
            this.sttIntradayLb.Bounds = new System.Drawing.Rectangle(15, 168, 610, 22);
            this.sttIntradayLb.Name = "sttIntradayLb";
            this.amiLabel.Bounds = new System.Drawing.Rectangle(15, 191, 610, 22);
            this.amiLabel.Name = "amiLabel";
            this.pictureBox2.Bounds = new System.Drawing.Rectangle(15, 220, 20, 20);
            this.cbLabel.Bounds = new System.Drawing.Rectangle(40, 222, 200, 20);
            this.cbLabel.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
            this.cbLabel.Text = "TIN TỨC";
            this.notifyIcon.Text = "ProFinDat Client";
            this.notifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon_MouseDoubleClick);
            this.Controls.AddRange(new System.Windows.Forms.Control[] { this.pictureBox1, this.nameTB, this.vipTB, this.versionLB, this.minimizeBT, this.CloseBT, this.savePathLB, this.folderPathTextBox, this.selectBT, this.settingBtn, this.startButton, this.logoutBt, this.askBT, this.websiteBT, this.chatBT, this.amiBt, this.statusLB, this.sttIntradayLb, this.amiLabel, this.pictureBox2, this.cbLabel });
            for (int i = 0; i < 5; i++)
            {
                System.Windows.Forms.Label newsTitleLabel = new System.Windows.Forms.Label();
                newsTitleLabel.Bounds = new System.Drawing.Rectangle(15, 245 + 24 * i, 610, 22);
                newsTitleLabel.Cursor = System.Windows.Forms.Cursors.Hand;
                newsTitleLabel.Name = i.ToString();
                newsTitleLabel.Click += new System.EventHandler(this.newsTitleLabel_Click);
                this.newsTitleLabelList.Add(newsTitleLabel);
                this.Controls.Add(newsTitleLabel);
            }
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(640, 370);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "DataFeedForm";
            this.Text = "ProFinDat Client";
            this.Resize += new System.EventHandler(this.DataFeedForm_Resize);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.DataFeedForm_FormClosed);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.DataFeedForm_MouseDown);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void WriteEodData()
        {
           

            while (companies == null)
            {
                Thread.Sleep(1000);
            }
            while (checksum != "")
            {
                updateEODRealtime(ref companies, folderPathTextBox.Text + "/AmiBroker");
                SetControlPropertyThreadSafe(statusLB,
                   "Text", STT_UPDATING_REALTIME_PRICE + " " + System.DateTime.Now.ToString("HH:mm"));
                Thread.Sleep(1000);

                if (changedPath) return;
            }
        }

        /// <summary>
        /// Writes today's bar of each company from the server into its EOD file: the last record
        /// is replaced when it has the same date, else the bar is appended.
        /// </summary>
        private void updateEODRealtime(ref List<Company> companies, string path)
        {
            try
            {
                JObject eod = JObject.Parse(DownloadString(URL_EOD_REALTIME));
                float date = DatFile.toDate(eod["date"].ToString());
                JObject bars = eod.Value<JObject>("data");
                foreach (Company company in companies)
                {
                    string file;
                    JToken bar = bars[company.symbol];
                    if (bar == null || !company.datFiles.TryGetValue(MasterDataType.EOD, out file))
                        continue;
                    setStatusCompany(company.symbol);
                    float[] record = new float[7];
                    record[0] = date;
                    for (int i = 0; i < 5; i++)
                    {
                        record[i + 1] = float.Parse(bar[i].ToString(), CultureInfo.InvariantCulture);
                    }
                    int count = DatFile.recordCount(file);
                    DatFile.writeRecord(file, count > 1 && DatFile.readRecord(file, count - 1)[0] == date ? count - 1 : count, record);
                }
            }
            catch (Exception e)
            {
                logToFile("updateEODRealtime", e.Message, false);
            }
        }

        private void WriteIntradayData()
        {
           

            while (companies == null)
            {
                Thread.Sleep(1000);
            }
            while (checksum != "")
            {
                string contentS = "";
                try
                {
                    DateTime start_write_file = System.DateTime.Now;
                    contentS = DownloadString(string.Format(URL_INTRADAY_REALTIME, lastIntradayDate));

                    DateTime end_get_file = System.DateTime.Now;
                    JObject o = JObject.Parse(contentS);
                    String dateStr = o["date"].ToString();

                    DateTime start_write_file_company = System.DateTime.Now;
                    JObject pairs = o.Value<JObject>("data");

                    foreach (KeyValuePair<string, JToken> pair in pairs)
                    {
                        string key = pair.Key;
                        dynamic dyn = pair.Value;
                        for (int i = 0; i < companies.Count; i++)
                        {
                            Company company = companies[i];
                            if (company.symbol == key)
                            {
                                string[] dataArr = new string[dyn.Count];
                                for (int j = 0; j < dyn.Count; j++)
                                {
                                    dataArr[j] = (string)dyn[j];
                                }
                                if (start_write_file.Hour > 1 && start_write_file.Hour < 23) writeDATMetaStockIntraday(ref company, dateStr, dataArr);// modification 3.0.3.0
                                break;
                            }
                        }

                    }
                    DateTime end_write_file_company = System.DateTime.Now;

                    Process[] processlist = Process.GetProcesses();
                    foreach (Process process in processlist)
                    {
                        if (process.ProcessName.Contains("AmiBroker"))
                            NativeMethod.SendMessage(process.Handle, 14024, IntPtr.Zero, IntPtr.Zero);
                        process.Dispose();
                    }

                    SetControlPropertyThreadSafe(sttIntradayLb,
                    "Text", STT_UPDATING_INTRADAY);
                    logToFile("Check_Write_Intraday", String.Format("{0}-{1}-{2}-{3}", start_write_file.ToString(), end_get_file.ToString(), start_write_file_company.ToString(), end_write_file_company.ToString()), false);
                }
                catch (Exception e)
                {
                    SetControlPropertyThreadSafe(sttIntradayLb, "Text", STT_UPDATING_INTRADAY);
                    // chưa có kết nối mạng
                    logToFile("WriteIntradayData", e.Message, true);
                    Thread.Sleep(1000);
                    continue;
                }
                
            }
        }

        /// <summary>
        /// Appends each tick ("HHmmss,price,volume") later than the last one written to the
        /// company's Intraday file and folds it into its IntradayM one-minute candles.
        /// </summary>
        private void writeDATMetaStockIntraday(ref Company company, string dateStr, string[] dataArr)
        {
            string intradayFile, minuteFile;
            company.datFiles.TryGetValue(MasterDataType.INTRADAY, out intradayFile);
            company.datFiles.TryGetValue(MasterDataType.INTRADAY_M, out minuteFile);
            float date = DatFile.toDate(dateStr);
            foreach (string tick in dataArr)
            {
                string[] fields = tick.Split(',');
                if (string.CompareOrdinal(fields[0], company.lastTimeMetastockIntraday) <= 0)
                    continue;
                float price = float.Parse(fields[1], CultureInfo.InvariantCulture);
                float volume = float.Parse(fields[2], CultureInfo.InvariantCulture);
                if (intradayFile != null)
                    DatFile.writeRecord(intradayFile, DatFile.recordCount(intradayFile), new float[] { date, int.Parse(fields[0]), price, price, price, price, volume });
                if (minuteFile != null)
                {
                    int minute = int.Parse(fields[0].Substring(0, 4));
                    int count = DatFile.recordCount(minuteFile);
                    if (minute == company.intradayM1LastCandle && count > 1)
                    {
                        float[] candle = DatFile.readRecord(minuteFile, count - 1);
                        candle[3] = Math.Max(candle[3], price);
                        candle[4] = Math.Min(candle[4], price);
                        candle[5] = price;
                        candle[6] += volume;
                        DatFile.writeRecord(minuteFile, count - 1, candle);
                    }
                    else
                    {
                        DatFile.writeRecord(minuteFile, count, new float[] { date, minute * 100, price, price, price, price, volume });
                        company.intradayM1LastCandle = minute;
                    }
                }
                company.lastTimeMetastockIntraday = fields[0];
            }
        }


        private void WriteStockData()
        {       
          
            try { 
                SetControlPropertyThreadSafe(statusLB, "Text", STT_UPDATING_COMPANY_NAME);

                if (companies != null)
                    companies.Clear();
                companies = getAllCompany();
                lastIntradayDate = "000000";
                lastEODDate = "000000";
                     

                if (companies != null)
                {
                    //refresh METASTOCK_intraday data
                    for (int i = 0; i < companies.Count; i++)
                    {
                       
                        companies[i].lastTimeMetastockIntraday = "000000";
                        companies[i].intradayM1LastCandle = 0;
                    }
                }

                if (package_name.ToUpper() == "FREE" || expiredDate == 0)
                {
                    SetControlPropertyThreadSafe(startButton, "Enabled", true);
                    SetControlPropertyThreadSafe(settingBtn, "Enabled", true);
                    WriteBigData();
                    return;
                }
                SetControlPropertyThreadSafe(amiLabel, "Text", "Đang cập nhật thông tin cơ bản...");
                amiThread = new Thread(WriteAmiData);
                amiThread.IsBackground = true;
                amiThread.Start();
                WriteBigData();
                if (package_name == "PROFESSIONAL")
                {
                    intradayThread = new Thread(WriteIntradayData);
                    intradayThread.IsBackground = true;
                    intradayThread.Start();
                }
                eodThread = new Thread(WriteEodData);
                eodThread.IsBackground = true;
                eodThread.Start();
                SetControlPropertyThreadSafe(startButton, "Enabled", true);
                SetControlPropertyThreadSafe(settingBtn, "Enabled", true);
                
            }catch(Exception e)
            {
                logToFile("WriteStockData  ", e.Message, true);
            }


        }

       
        private void setStatusCompany(String company)
        {
            SetControlPropertyThreadSafe(statusLB, "Text", STT_UPDATING_PROGRESS + company);
        }

        private void setStatusCompanyDC(String company)
        {
            SetControlPropertyThreadSafe(statusLB, "Text", STT_UPDATING_DC__PROGRESS + company);
        }



        public static void SetControlPropertyThreadSafe(Control control, string propertyName, object propertyValue)
        {
            if (control.InvokeRequired)
            {

                control.Invoke(new SetControlPropertyThreadSafeDelegate
                (SetControlPropertyThreadSafe),
                new object[] { control, propertyName, propertyValue });
            }
            else
            {

                control.GetType().InvokeMember(
                propertyName,
                System.Reflection.BindingFlags.SetProperty,
                null,
                control,
                new object[] { propertyValue });
            }
        }

        void DataFeedForm_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            Application.Exit();
        }

        void CloseBT_Click(object sender, System.EventArgs e)
        {
            Application.Exit();
        }



        void selectBT_Click(object sender, System.EventArgs e)
        {
            using (var fbd = new FolderBrowserDialog())
            {
                DialogResult result = fbd.ShowDialog();
                if (result == DialogResult.OK)
                {
                    if (folderPathTextBox.Text != fbd.SelectedPath)
                    {
                        folderPathTextBox.Text = fbd.SelectedPath;
                        setSavePath(folderPathTextBox.Text);
                        FILE_LOG = folderPathTextBox.Text + "\\\\log.data";

                        if (eodThread != null)
                        {
                            eodThread.Abort();
                            eodThread = null;
                        }

                        if (intradayThread != null)
                        {
                            intradayThread.Abort();
                            intradayThread = null;
                        }

                        if (startThread != null)
                        {
                            startThread.Abort();
                            startThread = null;
                            startThread = new Thread(WriteStockData);
                            startThread.IsBackground = true;
                            startThread.Start();
                        }
                    }

                }
            }
        }

        void chatBT_Click(object sender, System.EventArgs e)
        {
            System.Diagnostics.Process.Start(WEBSITE);
        }

        void askBT_Click(object sender, System.EventArgs e)
        {
            System.Diagnostics.Process.Start(WEBSITE);
        }

        void minimizeBT_Click(object sender, System.EventArgs e)
        {
            this.WindowState = FormWindowState.Minimized;
        }

        private void DataFeedForm_Resize(object sender, System.EventArgs e)
        {
            //When you click minimize, hide from task bar and display in system tray
            notifyIcon.BalloonTipTitle = "ProFinDat Client";
            notifyIcon.BalloonTipText = "Bạn có thể bật lại ProFinDat Client từ khay hệ thống";
            if (FormWindowState.Minimized == this.WindowState)
            {
                notifyIcon.Visible = true;
                notifyIcon.ShowBalloonTip(500);
                this.Hide();
            }

            else if (this.WindowState == FormWindowState.Normal)
            {
                this.notifyIcon.Visible = false;
            }
        }

        private void notifyIcon_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            //Bring back your app normally
            this.Show();
            this.WindowState = FormWindowState.Normal;
        }

        private void folderPathTextBox_MouseHover(object sender, EventArgs e)
        {
            toolTip1.AutoPopDelay = 5000;
            toolTip1.InitialDelay = 1000;
            toolTip1.ReshowDelay = 500;
            // Force the ToolTip text to be displayed whether or not the form is active.
            toolTip1.ShowAlways = true;

            toolTip1.SetToolTip(this.folderPathTextBox, this.folderPathTextBox.Text);
        }

        private void logoutBt_Click(object sender, EventArgs e)
        {
            parentForm.backToParentForm("");            
        }

        private void amiBt_Click(object sender, EventArgs e)
        {

        }

        private void settingBtn_Click(object sender, EventArgs e)
        {
            using (Form settingForm = new Form())
            {
                FlowLayoutPanel pathPanel = new FlowLayoutPanel();
                pathPanel.Dock = DockStyle.Fill;
                pathPanel.FlowDirection = FlowDirection.TopDown;
                foreach (var item in ZIP_URLS)
                {
                    CheckBox pathBox = new CheckBox();
                    pathBox.Text = item.path.ToString();
                    pathBox.Checked = getDirDownload(pathBox.Text);
                    pathPanel.Controls.Add(pathBox);
                }
                settingForm.Text = "Cài đặt";
                settingForm.ClientSize = new System.Drawing.Size(220, 110);
                settingForm.StartPosition = FormStartPosition.CenterParent;
                settingForm.Controls.Add(pathPanel);
                settingForm.ShowDialog(this);
                foreach (CheckBox pathBox in pathPanel.Controls)
                {
                    setDirDownload(pathBox.Text, pathBox.Checked);
                }
            }
        }

        private void vipTB_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(WEBSITE_BANGGIA);
        }

        private void websiteBT_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(WEBSITE);
        }
    }
}
