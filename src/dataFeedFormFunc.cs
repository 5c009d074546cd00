/*
 * Runs the form's background loops and its file-cleanup helpers. A news loop first warns once if
 * the subscription ends within seven days. It then downloads a JSON news list every minute and
 * shows up to five headlines. A check loop runs every three seconds: before 8 o'clock it resets
 * the intraday markers, and it compares a server checksum for the registry-stored username with
 * the cached one. Each delete helper retries up to three times when an exception is thrown.
 */
using RenneBex.objects;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RenneBex
{
    public partial class DataFeedForm : Form
    {
        private void getRealTimeNews()
        {
            // expiredDate is in Unix seconds. For example, if it is 500,000 seconds away, that is
            // under 604,800 (seven days), so the prompt shows unless package_name is "FREE".
            if (expiredDate - (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds < 7 * 24 * 3600 && package_name != "FREE")
            {
                String text = "Tài khoản sắp hết hạn hoặc đang FREE. Gia hạn ngay để được thêm 1 tháng sử dụng.";
                string title = "Gia hạn";
                MessageBoxButtons buttons = MessageBoxButtons.YesNo;
                DialogResult dialog = MessageBox.Show(text, title, buttons);
                if(dialog == DialogResult.Yes) {
                    Process.Start(WEBSITE_BANGGIA);
                }
            }
            // This loop never returns, so it needs its own thread; labels are updated through
            // SetControlPropertyThreadSafe for that reason.
            while (true)
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        var json = client.DownloadString(GET_NEWS_URL);
                        dynamic newsItems = JArray.Parse(json);
                        // The list is cleared only after the JSON parses, so a failed download or
                        // parse leaves the previous headlines in place.
                        newsList.Clear();
                        // The limit of five also keeps the index within the labels that
                        // newsTitleLabelList is expected to hold.
                        for (int i = 0; i < newsItems.Count && i < 5; i++)
                        {
                            String title = newsItems[i].title.rendered.ToString();
                            String link = newsItems[i].link.ToString();
                            newsList.Add(new News(title, link));
                            // A title longer than 55 characters is cut to 55 characters plus
                            // "...".
                            SetControlPropertyThreadSafe(newsTitleLabelList[i] as Label, "Text", ">   " + (title.Length > 55 ? title.Substring(0, 55) + "..." : title));
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged and the loop carries on after the usual one-minute wait.
                    logToFile("getRealTimeNews", e.Message, false);
                }
                Thread.Sleep(60000);
            }
            
        }

        private void CheckThreadFunction()
        {
            while (true)
            {   
                // This uses local time, while the expiry check above uses UTC; the reset repeats
                // on every pass before 8.
                if(DateTime.Now.Hour < 8)
                {
                    lastIntradayDate = "000000";
                    if(companies != null)
                    {
                        for (int i = 0; i < companies.Count; i++)
                        {
                            companies[i].lastTimeMetastockIntraday = "000000";
                        }
                    }
                }
                    
                var url = CHECK1P_URL + "?email=" + Uri.EscapeDataString(getUsername());
                
                var c1p = DownloadString(url);
                // An empty cached checksum or an empty response never triggers a logout. Clearing
                // checksum afterwards means the parent is signalled only once until checksum is
                // set again.
                if (c1p != checksum && checksum != "" && c1p != "")
                {
                    parentForm.backToParentForm(LOGIN_FROM_OTHER_IP);
                    checksum = "";
                }
                
                Thread.Sleep(3000);
            }
        }

        private String getUsername() 
        {
            try
            {
                // If the value is absent, GetValue can return null; ToString then throws, and the
                // catch turns that into "".
                return Registry.GetValue(KEY_USERNAME_NAME, KEY_USERNAME_NAME_NAME, "").ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        private void deleteDirectory(String path) 
        {
            int tryCounter = 0;
            // Only failures raise the counter; success breaks out at once, and after three
            // failures the helper gives up without reporting.
            while (tryCounter < 3)
            {
                try
                {
                    if (Directory.Exists(path))
                        Directory.Delete(path, true);
                }
                catch (Exception)
                {
                    tryCounter++;
                    continue;
                }
                break;
            }
        }

        private void clearDirectory(String path)
        {
            int tryCounter = 0;
            while (tryCounter < 3)
            {
                try
                {
                    // Only subdirectories are removed; files directly inside path stay.
                    DirectoryInfo di = new DirectoryInfo(path);
                    foreach (DirectoryInfo dir in di.GetDirectories())
                    {
                        dir.Delete(true);
                    }
                }
                catch (Exception)
                {
                    tryCounter++;
                    continue;
                }
                break;
            }
        }

        private void deleteFile(String path)
        {
            int tryCounter = 0;
            while (tryCounter < 3)
            {
                try
                {
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch (Exception)
                {
                    tryCounter++;
                    continue;
                }
                break;
            }
        }
    }
}
