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

namespace RenneBex
{
    public partial class DataFeedForm : System.Windows.Forms.Form
    {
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
                    JObject pairs = JObject.Parse(contentS).Value<JObject>("data");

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
                                    dataArr[j] = (string)(dyn[j]);
                                }
                                if (start_write_file.Hour > 1 && start_write_file.Hour < 23) writeDATMetaStockIntraday(ref company, dateStr, dataArr);// modification 3.0.3.0
                                dataArr = null;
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
                    }

                    SetControlPropertyThreadSafe(sttIntradayLb,
                    "Text", string.Format(STT_UPDATING_INTRADAY));
                    logToFile("Check_Write_Intraday", String.Format("{0}-{1}-{2}-{3}", start_write_file.ToString(), end_get_file.ToString(), start_write_file_company.ToString(), end_write_file_company.ToString()), false);
                }
                catch (Exception e)
                {
                    SetControlPropertyThreadSafe(sttIntradayLb, "Text", string.Format(STT_UPDATING_INTRADAY));
                    // chưa có kết nối mạng
                    logToFile("WriteIntradayData", e.Message, true);
                    Thread.Sleep(1000);
                    continue;
                }
                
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

        private void TrayMinimizerForm_Resize(object sender, System.EventArgs e)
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

        private void button1_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start(WEBSITE);
        }
    }
}
