/*
 * Signs a user in: the typed e-mail and password go to the login address, and a JSON reply opens a
 * DataFeedForm with the account's name, expiry, checksum and package while this window hides. The
 * data window later calls backToParentForm, also from its own threads, to be disposed and give way
 * to this window with a message.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using RenneBex;

namespace ProFinDatClient2
{
    public partial class LoginForm : Form
    {
        /// <summary>
        /// Passed to the data window; the tests open their windows with it as well.
        /// </summary>
        public static string version = "3.0.3.0";
        /// <summary>
        /// Read once when the form is built, so the LOGIN_URL environment variable must be set
        /// before any LoginForm is constructed.
        /// </summary>
        string LOGIN_URL = Environment.GetEnvironmentVariable("LOGIN_URL") ?? "https://login-host.example/login";
        /// <summary>
        /// Kept so backToParentForm can hide and dispose the open data window.
        /// </summary>
        DataFeedForm dataFeedForm = null;

        public LoginForm()
        {
            InitializeComponent();
        }

        private void loginBT_Click(object sender, EventArgs e)
        {
            messageLB.Text = "";
            string email = emailTB.Text.Trim();
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    dynamic account = JObject.Parse(client.DownloadString(LOGIN_URL + "?email=" + Uri.EscapeDataString(email) + "&password=" + Uri.EscapeDataString(passwordTB.Text)));
                    // Stored where DataFeedForm.getUsername() reads it.
                    Registry.SetValue("HKEY_CURRENT_USER\\Mubju5ICkX", "vF7OUPBndl", email);
                    dataFeedForm = new DataFeedForm((string)account.name, this, (long)account.expired, (string)account.checksum, version, (string)account.package);
                    dataFeedForm.Show();
                    Hide();
                }
            }
            catch (WebException ex)
            {
                // Catches WebExceptions from the request and from the DataFeedForm constructor
                // alike, showing the server's reply body or, with no reply, the exception text;
                // the registry value is already written by then.
                messageLB.Text = ex.Response == null ? ex.Message : new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
            }
        }

        /// <summary>
        /// Closes the data window without ending the program and shows this window again with the
        /// message; called from the UI thread and from the data window's check thread.
        /// </summary>
        public void backToParentForm(string message)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<string>(backToParentForm), message);
                return;
            }
            dataFeedForm.checksum = "";
            dataFeedForm.Hide();
            dataFeedForm.Dispose();
            messageLB.Text = message;
            Show();
        }
    }
}
