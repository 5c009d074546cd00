/*
 * The form reads its service URLs from a pipe-separated endpoint list and a JSON cache manifest
 * while it is being built, picks the zip URL set that matches the account's package and expiry,
 * and shows the account status. It then starts background threads for news and a periodic check,
 * and onStart launches the stock-data writer thread. Settings such as the first-use flag, per-path
 * download flags and the save folder live under one registry key, and each getter falls back to a
 * default when a value is missing or cannot be parsed. All network text goes through
 * DownloadString, which retries once a second and strips BOM, NUL and zero-width characters.
 * WndProc and the mouse-down handler let the user drag and resize the window by hand, and
 * logToFile appends timestamped entries in the chosen data folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using RenneBex.objects;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization.Json;
using System.Net.Sockets;
using Newtonsoft.Json.Serialization;
using System.Diagnostics;
using ProFinDatClient2;
using System.IO.Compression;

namespace RenneBex {
    public partial class DataFeedForm:Form {

        /// <summary>
        /// DataFeedForm_MouseDown passes these to SendMessage so that a left press anywhere on the
        /// form is handled as a press on the caption, which starts a window drag.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;
        [DllImportAttribute("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();


        /// <summary>
        /// onStart aborts and clears startThread, eodThread and intradayThread before it creates a
        /// new startThread. startButton_Click treats a non-null startThread as an update that is
        /// still running.
        /// </summary>
        Thread startThread = null;
        Thread newsThread = null;
        Thread intradayThread = null;
        Thread eodThread = null;
        Thread amiThread = null;
        Thread checkThread = null;
        public LoginForm parentForm;
        /// <summary>
        /// Adds one extra bit to the class style of the base window parameters, leaving the other
        /// creation parameters unchanged.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x00020000;
                return cp;
            }
        }

            // Text constants for updating thread status
        string STT_UPDATING_REALTIME_PRICE = "ĐANG CẬP NHẬT GIÁ EOD TỨC THỜI";
        string STT_UPDATING_COMPANY_NAME = "ĐANG LẤY DANH SÁCH CÔNG TY";
        string STT_UPDATING_HISTORY_PRICE = "ĐANG LẤY GIÁ QUÁ KHỨ";
        string STT_DOWNLOADING_PROGRESS = "ĐANG TẢI GIÁ EOD";
        string STT_UPDATING_PROGRESS = "ĐANG CẬP NHẬT GIÁ EOD MÃ ";
        string STT_UPDATING_DC__PROGRESS = "ĐANG ĐIỀU CHỈNH GIÁ EOD MÃ ";
        string STT_UPDATING_INTRADAY_PROGRESS = "ĐANG CẬP NHẬT GIÁ INTRADAY MÃ {0}";
        string STT_UPDATING_INTRADAY = "ĐANG CẬP NHẬT INTRADAY TỨC THỜI";
        string LOGIN_FROM_OTHER_IP = "Tài khoản bạn đã được đăng nhập từ máy khác";
        //End here

        string ENDPOINTS_URL = "https://endpoints-host.example/cache/endpoints.php";

        /// <summary>
        /// These stay empty until the constructor fills them from fields 0 to 12 of the endpoint
        /// response, in the order they are declared here.
        /// </summary>
        string GET_NEWS_URL = "";
        string URL_INTRADAY_REALTIME = "";
        string URL_EOD_REALTIME = "";
        string COMPANY_NAME_URL = "";
        string URL_MARKET = "";
        string CACHE_URL = "";
        string ICB_URL = "";
        /// <summary>
        /// Declared dynamic because the constructor replaces the string with a JSON token taken
        /// from the cache manifest.
        /// </summary>
        dynamic ZIP_URLS = "";
        string WEBSITE = "";
        string WEBSITE_HUONGDAN = "";
        string WEBSITE_BANGGIA = "";
        string WEBSITE_LIENHE = "";
        string WEBSITE_HUONGDANAMI = "";
        string CHECK1P_URL = "";

        string FILE_FORMAT = AppDomain.CurrentDomain.BaseDirectory + "/ift.data";
        /// <summary>
        /// The constructor points this at log.data inside the chosen data folder before the first
        /// log entry is written.
        /// </summary>
        string FILE_LOG = AppDomain.CurrentDomain.BaseDirectory + "/log.data";
        string FILE_7DAYS = AppDomain.CurrentDomain.BaseDirectory + "/log.data2";

        string lastIntradayDate = "000000";
        string lastEODDate = "000000";

        List<Company> companies = null;
        Hashtable dcPrices = new Hashtable();
        bool changedPath = false;

        public string checksum = "";
        public long expiredDate = 0;
        private string KEY_NAME = @"HKEY_CURRENT_USER\PROFINCDATLIENT";
        /// <summary>
        /// The constructor appends the application version to this value name, so setFirstUse and
        /// getFirstUse keep a separate first-use flag for each version.
        /// </summary>
        private string KEY_NAME_NAME = "LONGLIVEPROFINCDAT";
        public string package_name = "FREE";
        private string KEY_NAME_NAME_SAVE_PATH = "SAVEPATHPROFINCDAT";

        // NEWS
        ArrayList newsTitleLabelList = new ArrayList();
        ArrayList newsTimeLabelList = new ArrayList();
        ArrayList leftLabelList = new ArrayList();
        bool showing = false; 
        NotiForm notiF = null;
        ArrayList newsList = new ArrayList();
        // END NEWS
        

        // GET ACCOUNT
        string KEY_USERNAME_NAME = "HKEY_CURRENT_USER\\Mubju5ICkX";
        private string KEY_USERNAME_NAME_NAME = "vF7OUPBndl";
        // END GET ACCOUNT

        private void setFirstUse() {
            Registry.SetValue(KEY_NAME, KEY_NAME_NAME, "1");
        }
        private bool getFirstUse() {
            try {
                // A missing value defaults to "0", so the check reports first use. A value that is
                // not a numeric string throws, and the catch also reports first use. Only a stored
                // "1" returns false.
                return int.Parse((string)Registry.GetValue(KEY_NAME, KEY_NAME_NAME, "0")) != 1;
            } catch (Exception e) {
                return true;
            }
        }
        private void setDirDownload(string path,bool download) {
            if (!download) {
                // The folder path itself is used as the registry value name, so each path has its
                // own "0" or "1" flag.
                Registry.SetValue(KEY_NAME, path, "0");
            } else {
                Registry.SetValue(KEY_NAME, path, "1");
            }
        }
        private bool getDirDownload(string path) {
            try {
                // The default is "1", so a path that was never set counts as enabled, and parse
                // failures also return true.
                return int.Parse((string)Registry.GetValue(KEY_NAME, path, "1"))==1;
            } catch (Exception e) {
                return true;
            }
        }
        private void setSavePath(string newPath) {
            Registry.SetValue(KEY_NAME, KEY_NAME_NAME_SAVE_PATH, newPath);
        }
        private string getSavePath() {
            try {
                // Registry.GetValue returns null when the key itself does not exist, which is why
                // setDataPath tests for both null and "".
                return (string)Registry.GetValue(KEY_NAME, KEY_NAME_NAME_SAVE_PATH, "");
            } catch (Exception e) {
                return "";
            }
        }

        Hashtable hashStockExchange = new Hashtable();
        Hashtable hashStockIcb = new Hashtable();
        Hashtable hashStockName = new Hashtable();
        Hashtable hashStockBookValuePerShare = new Hashtable();
        Hashtable hashStockForwardEPS = new Hashtable();
        Hashtable hashStockEPS = new Hashtable();
        Hashtable hashStockEPSEstCurrentYear = new Hashtable();
        Hashtable hashStockEPSEstNextYear = new Hashtable();
        Hashtable hashStockEPSEstNextQuarter = new Hashtable();
        Hashtable hashStockProfitMargin = new Hashtable();
        Hashtable hashStockReturnOnAssets = new Hashtable();
        Hashtable hashStockReturnOnEquity = new Hashtable();

        private string RemoveBom(string p) {
            if (p.Length == 0)
                return "";
            return p.Replace("\0", "").Trim(new char[] { '\uFEFF', '\u200B' });
        }

        // Retries a second apart; after tryLimit failed tries the last error is thrown.
        private string DownloadString(string link, int tryLimit = int.MaxValue) {
            string data = "";
            int tryCounter = 0;
            while (true) {
                try {
                    using (WebClient client = new WebClient()) {
                        client.Encoding = Encoding.UTF8;
                        data = client.DownloadString(link);
                        break;
                    }
                }
                catch (Exception e) {
                    // With tryLimit 3 the sequence is fail, wait, fail, wait, fail and rethrow, so
                    // there are at most three attempts and about two seconds of waiting. The
                    // default int.MaxValue keeps retrying practically without end.
                    if (++tryCounter == tryLimit)
                        throw;
                    Thread.Sleep(1000);
                }
            }
            return RemoveBom(data);
        }

        private void downloadFile(string link, string path) {
            // Writes the cleaned text, not the raw bytes, and replaces any existing file.
            File.WriteAllText(path, DownloadString(link));
        }
        Random random = new Random();

        private IContainer components = null;

        private Label cbLabel;
        private Button CloseBT;
        private Button selectBT;
        private Label statusLB;

        // New GUI CODE
        [DllImport("Gdi32.dll", EntryPoint = "CreateRoundRectRgn")]
        private static extern IntPtr CreateRoundRectRgn
        (
          int nLeftRect,     // x-coordinate of upper-left corner
          int nTopRect,      // y-coordinate of upper-left corner
          int nRightRect,    // x-coordinate of lower-right corner
          int nBottomRect,   // y-coordinate of lower-right corner
          int nWidthEllipse, // width of ellipse
          int nHeightEllipse // height of ellipse
        );

        private TextBox folderPathTextBox;
        private Button startButton;
        private Button minimizeBT;
        private NotifyIcon notifyIcon;
        private ToolTip toolTip1;
        private Label sttIntradayLb;
        private Label vipTB;
        private Label nameTB;
        private Label versionLB;
        private PictureBox pictureBox1;
        private Label savePathLB;
        private PictureBox pictureBox2;
        private Button logoutBt;
        private Button askBT;
        private Button amiBt;
        private Button websiteBT;
        private Button settingBtn;
        private Label amiLabel;
        private Button chatBT;

        protected override void WndProc(ref Message m) {
            switch (m.Msg) {
                // 0x84 is WM_NCHITTEST. The base handler computes the default hit result first,
                // and it is rewritten only when it reports the client area (1).
                case 0x00000084:
                base.WndProc(ref m);
                if ((int)m.Result == 0x1)
                {
                    // LParam holds screen coordinates, which are converted so they can be compared
                    // with the 10-pixel edge bands.
                    Point screenPoint = new Point(m.LParam.ToInt32());
                    Point clientPoint = this.PointToClient(screenPoint);
                    // Within 10 pixels of an edge the result becomes a Win32 resize code (10 to 17
                    // for the edges and corners), and everywhere else it becomes the caption. For
                    // example, on a 400 by 300 form the point (5, 150) is in the middle band with
                    // X at most 10, so it returns 10, the left edge.
                    if (clientPoint.Y <= 10) {
                        if (clientPoint.X <= 10)
                            m.Result = (IntPtr)13;
                        else if (clientPoint.X < (Size.Width - 10))
                            m.Result = (IntPtr)12;
                        else m.Result = (IntPtr)14;
                    }
                    else if (clientPoint.Y <= (Size.Height - 10)) {
                        if (clientPoint.X <= 10)
                            m.Result = (IntPtr)10;
                        else if (clientPoint.X < (Size.Width - 10))
                            m.Result = (IntPtr)HT_CAPTION;
                        else m.Result = (IntPtr)11;
                    }
                    else ////Bottom bar
                      {
                        if (clientPoint.X <= 10)
                            m.Result = (IntPtr)16;
                        else if (clientPoint.X < (Size.Width - 10))
                            m.Result = (IntPtr)15;
                        else m.Result = (IntPtr)17;
                    }
                }
                break;
                default:
                base.WndProc(ref m);
                break;
            }
        }
        // END OF GUI CODE

        private void setDataPath() {
            // A saved path always wins. Otherwise a default is chosen once and written back to the
            // registry, so later runs reuse it.
            string savePath = getSavePath();
            if (savePath != null && savePath != "") {
                folderPathTextBox.Text = savePath;
            }
            else {
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                // The loop keeps the last fixed drive whose name does not start with "C". For
                // example, with fixed drives C:\, D:\ and E:\ the result is "E:\profindat".
                foreach (DriveInfo d in allDrives) {
                    if (d.DriveType == DriveType.Fixed && !d.Name.StartsWith("C")) {
                        folderPathTextBox.Text = d.Name + "profindat";
                    }
                }
                // The path is replaced with the C: folder only when the text is exactly
                // "profindat".
                if (folderPathTextBox.Text == "profindat")
                    folderPathTextBox.Text = "C:\\profindat";
                setSavePath(folderPathTextBox.Text);
            }
        }

        public DataFeedForm(string nameOfUser,LoginForm parentForm,long expiredDate,string checksum,string version,string package_name) {
            ServicePointManager.Expect100Continue = true;
            // These global ServicePointManager settings affect every WebClient created afterwards,
            // including the two downloads below.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            InitializeComponent();
            // An ENDPOINTS_URL environment variable overrides the built-in address.
            ENDPOINTS_URL = Environment.GetEnvironmentVariable("ENDPOINTS_URL") ?? ENDPOINTS_URL;
            // Only three attempts are made, so if the endpoint service cannot be reached the
            // constructor throws instead of waiting.
            string endpointsResults = DownloadString(ENDPOINTS_URL+"?email="+Uri.EscapeDataString(getUsername())+"&v="+LoginForm.version, 3);
            // The response must hold at least 13 pipe-separated fields, because indexes 0 to 12
            // are read by position.
            string[] endpoints = endpointsResults.Split(new string[] { "|" }, StringSplitOptions.None);
            GET_NEWS_URL = endpoints[0];
            URL_INTRADAY_REALTIME = endpoints[1];
            URL_EOD_REALTIME = endpoints[2];
            COMPANY_NAME_URL = endpoints[3];
            URL_MARKET = endpoints[4];
            CACHE_URL = endpoints[5];
            ICB_URL = endpoints[6];
            WEBSITE = endpoints[7];
            WEBSITE_HUONGDAN = endpoints[8];
            WEBSITE_BANGGIA = endpoints[9];
            WEBSITE_LIENHE = endpoints[10];
            WEBSITE_HUONGDANAMI = endpoints[11];
            CHECK1P_URL = endpoints[12];

            notiF = new NotiForm("title","create_at","link");
            // Both threads are background threads, so they do not keep the process alive after the
            // form closes.
            newsThread = new Thread(getRealTimeNews);
            newsThread.IsBackground = true;
            newsThread.Start();
            checkThread = new Thread(CheckThreadFunction);
            checkThread.IsBackground = true;
            checkThread.Start();

            this.expiredDate = expiredDate;
            this.checksum = checksum;
            this.package_name = package_name.ToUpper();
            nameTB.Text = nameOfUser;
            KEY_NAME_NAME += version;
            
            string URL_CACHE = CACHE_URL+"?email=" + Uri.EscapeDataString(getUsername())+"&v="+LoginForm.version;
            string RES_CACHE = DownloadString(URL_CACHE, 3);
            // The manifest is expected to be a JSON object with FREE, BASIC and PROFESSIONAL
            // members holding the zip URL sets.
            dynamic dynObj = JObject.Parse(RES_CACHE); 
            ZIP_URLS = dynObj.FREE;
            // FREE is the fallback. BASIC or PROFESSIONAL is chosen only when expiredDate is
            // positive, so a PROFESSIONAL account with expiredDate 0 keeps the FREE set.
            if (this.expiredDate > 0) {
                if (this.package_name == "BASIC") {
                    ZIP_URLS = dynObj.BASIC;
                }
                else if (this.package_name == "PROFESSIONAL") {
                    ZIP_URLS = dynObj.PROFESSIONAL;
                }
            }

            // Parameters are appended with "&", so these endpoint URLs must already contain a
            // query string.
            URL_EOD_REALTIME = URL_EOD_REALTIME + "&v=" + LoginForm.version+"&email="+Uri.EscapeDataString(getUsername());
            URL_INTRADAY_REALTIME = URL_INTRADAY_REALTIME + "&v=" + LoginForm.version+"&email="+Uri.EscapeDataString(getUsername());
            versionLB.Text = LoginForm.version.ToString();
            // expiredDate is counted in seconds from the Unix epoch, and this value is the base
            // for turning it into a display date.
            DateTime d = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            vipTB.Text = "Tài khoản là " + package_name + " tới " + d.AddSeconds(expiredDate).ToString("dd/MM/yyyy");
            // An expiredDate of 0 on a paid package replaces the date text with an expired notice.
            if (expiredDate == 0 && package_name.ToUpper() != "FREE") {
                vipTB.Text = "Tài khoản là " + package_name + " đã hết hạn";
            }
            // Remaining seconds are expiredDate minus the current Unix time. Anything below 604800
            // (seven days), including negative values for expired accounts, turns the label red
            // and adds the renewal prompt on paid packages.
            if ((this.expiredDate - (long)System.DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds<7*24*60*60) && this.package_name != "FREE") {
                vipTB.Text += " | Click để gia hạn.";
                vipTB.ForeColor = Color.Red;
            }
            this.parentForm = parentForm;
            this.StartPosition = FormStartPosition.CenterScreen;
            setDataPath();
            // Set after setDataPath, because the log location depends on the folder shown in the
            // text box.
            FILE_LOG = folderPathTextBox.Text + "\\\\log.data";
            logToFile("START","Bat dau chuong trinh",true);
            versionLB.BackColor = Color.Transparent;
            statusLB.BackColor = Color.Transparent;
            sttIntradayLb.BackColor = Color.Transparent;
            selectBT.FlatAppearance.BorderColor = Color.FromArgb(0, 255, 255, 255);
            // Called last, so the worker thread starts only after the URLs, the package and the
            // data folder are all set.
            onStart();
        }

        private void newsTitleLabel_Click(object sender, EventArgs e) {
            // Each news label's Name holds its index in newsList. A click on an index beyond the
            // list does nothing.
            int labelIndex = int.Parse(((Label)sender).Name);
            if (newsList.Count > labelIndex) {
                string link = ((News)newsList[labelIndex]).link;
                Uri linkUri;
                // Only absolute http or https links are passed to Process.Start, and any other
                // scheme is ignored.
                if (Uri.TryCreate(link, UriKind.Absolute, out linkUri)
                    && (linkUri.Scheme == Uri.UriSchemeHttp || linkUri.Scheme == Uri.UriSchemeHttps)) {
                    System.Diagnostics.Process.Start(linkUri.AbsoluteUri);
                }
            }
        }

        

        private void DataFeedForm_MouseDown(object sender, MouseEventArgs e) {

            if (e.Button == MouseButtons.Left) {
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        //Check first
        private int onStart(int dump=0) {
            // Running EOD, intraday and start threads are aborted, so a restart always begins a
            // fresh WriteStockData run.
            if (eodThread != null) {
                eodThread.Abort();
                eodThread = null;
            }
            if (intradayThread != null) {
                intradayThread.Abort();
                intradayThread = null;
            }
            if (startThread != null) {
                startThread.Abort();
                startThread = null;
            }
            if (startThread == null) {
                // The start and settings buttons are disabled from this method and stay disabled
                // in the code shown here.
                SetControlPropertyThreadSafe(startButton, "Enabled", false);
                SetControlPropertyThreadSafe(settingBtn, "Enabled", false);
                startThread = new Thread(WriteStockData);
                startThread.IsBackground = true;
                startThread.Start();
            }
            return 1410;
        }

        private void startButton_Click(object sender, EventArgs e) {
            // Confirmation is asked only while an update thread exists. The showing flag is true
            // while the dialog is open, and choosing No leaves the current run untouched.
            if (startThread != null) {
                showing = true;
                string message = "Phần mềm đang cập nhật dữ liệu. Bạn muốn tải lại từ đầu ?";
                string title = "Thông báo";
                MessageBoxButtons buttons = MessageBoxButtons.YesNo;
                DialogResult result = MessageBox.Show(message, title, buttons);
                if (result == DialogResult.No) {
                    showing = false;
                    return;
                }
                showing = false;
            }
            onStart();
        }

        private void logToFile(string functionname,string errMess,bool firstTime=false) {
            try {
                // The directory and file are created on demand, and every exception is swallowed
                // so that a failed log write never interrupts the caller.
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(FILE_LOG));
                if (!File.Exists(FILE_LOG))
                    File.Create(FILE_LOG).Close();
                // Each entry has the form "name --- local time --- message", followed by a blank
                // line.
                File.AppendAllText(FILE_LOG, functionname +" --- "+ DateTime.Now.ToString()+" --- " + errMess + Environment.NewLine + Environment.NewLine);
            } catch (Exception e) { }
        }
    }
}
