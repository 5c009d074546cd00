/*
 * Shares the stub server and UI helpers among the test classes. StubServer runs a Python stub on a
 * free local port and points the ENDPOINTS_URL and LOGIN_URL variables the program reads at it, so
 * it must be up before any LoginForm is built. The helpers fill in and click the forms and wait
 * for results while pumping the UI. Tests run one at a time because they share the registry key
 * and these variables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ProFinDatClient2;
using RenneBex;
using RenneBex.objects;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataFeedClient.Tests
{
    /// <summary>Starts stubs/server.py on a free port and points the program's settings at it.</summary>
    public class StubServer : IDisposable
    {
        public readonly string url;
        readonly Process server;

        public StubServer()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries until it finds the stub; a trailing '/' is trimmed
            // so each step reaches the parent.
            while (!File.Exists(Path.Combine(root, "stubs", "server.py")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, which is released again for the stub to
            // bind.
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            server = Process.Start(new ProcessStartInfo("python3", "stubs/server.py " + port) { WorkingDirectory = root, UseShellExecute = false });
            url = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("ENDPOINTS_URL", url + "/cache/endpoints.php");
            Environment.SetEnvironmentVariable("LOGIN_URL", url + "/login");
            // A WebException means the stub is not listening yet; the wait fails after 30 seconds.
            Client.waitFor(() => { try { get("/market"); return true; } catch (WebException) { return false; } });
        }

        public string get(string path)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = System.Text.Encoding.UTF8;
                return client.DownloadString(url + path);
            }
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    [CollectionDefinition("client")]
    public class ClientCollection : ICollectionFixture<StubServer> { }

    static class Client
    {
        /// <summary>
        /// The registry key where the program keeps its data folder and EOD setting.
        /// </summary>
        public const string KEY_NAME = @"HKEY_CURRENT_USER\PROFINCDATLIENT";

        /// <summary>Pumps the UI until the condition holds; fails after the timeout.</summary>
        public static void waitFor(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                // Pumping lets the forms, which live on the test thread, run work the window's
                // threads hand over with Invoke; a plain blocking wait would stall them.
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        /// <summary>Pumps the UI for a while, so the window's threads can run their passes.</summary>
        public static void pump(int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The limit is one second past the span so the wait ends on time instead of timing
            // out.
            waitFor(() => DateTime.Now > end, seconds + 1);
        }

        public static List<Company> companiesOf(DataFeedForm window)
        {
            // Reads the window's private companies list by reflection.
            return (List<Company>)typeof(DataFeedForm).GetField("companies", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        }

        public static T find<T>(Form form, string name) where T : Control
        {
            // Searches nested controls too and throws if none has that name.
            return (T)form.Controls.Find(name, true)[0];
        }

        /// <summary>A new data folder, chosen as the user's.</summary>
        public static string useDataFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "profindat-" + Guid.NewGuid().ToString("N"));
            // The folder is only named here, not created.
            Registry.SetValue(KEY_NAME, "SAVEPATHPROFINCDAT", folder);
            Registry.SetValue(KEY_NAME, "EOD", "1");
            return folder;
        }

        public static LoginForm signIn(string email, string password = "secret")
        {
            LoginForm login = new LoginForm();
            login.Show();
            find<TextBox>(login, "emailTB").Text = email;
            find<TextBox>(login, "passwordTB").Text = password;
            // The click runs the sign-in synchronously, so on return either a data window is open
            // or the message label is set.
            find<Button>(login, "loginBT").PerformClick();
            return login;
        }

        public static DataFeedForm dataWindow()
        {
            // Earlier data windows may still be listed, so the newest is taken.
            return Application.OpenForms.OfType<DataFeedForm>().Last();
        }

        public static void waitForStatus(DataFeedForm window, string status)
        {
            waitFor(() => find<Label>(window, "statusLB").Text == status);
        }
    }
}
