/*
 * Checks the data window's archive pass against the stub server: a first sign-in unpacks the EOD
 * archive and links each company to its file, a folder in the archive's way ends the pass with an
 * error, and a path switched off in the settings is removed on the next sign-in. A last test feeds
 * a hand-built MASTER file to Master.readOldMasterMetaStock. Each UI test signs out at the end so
 * no data window stays open.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using RenneBex;
using RenneBex.io;
using RenneBex.objects;
using Xunit;
using static DataFeedClient.Tests.Client;

namespace DataFeedClient.Tests
{
    [Collection("client")]
    public class ArchiveTests
    {
        /// <summary>
        /// Takes the shared stub server only so the collection starts it before these tests run.
        /// </summary>
        public ArchiveTests(StubServer server) { }

        [Fact]
        public void AFreeStartUnpacksTheEodArchiveAndLinksEachCompany()
        {
            string folder = useDataFolder();
            signIn("binh@example.com");
            DataFeedForm window = dataWindow();
            waitForStatus(window, "Đã tải xong dữ liệu");
            Assert.True(File.Exists(Path.Combine(folder, "EOD", "MASTER")));
            // The temp folder used for the download is gone once the pass finishes.
            Assert.False(Directory.Exists(Path.Combine(folder, "temp")));
            Assert.False(Directory.Exists(Path.Combine(folder, "Intraday")));
            var companies = companiesOf(window);
            Assert.Equal(new[] { "VNM", "FPT", "SHB" }, companies.Select(c => c.symbol));
            Assert.All(companies, c => Assert.True(File.Exists(c.datFiles[MasterDataType.EOD])));
            find<Button>(window, "logoutBt").PerformClick();
        }

        [Fact]
        public void AnArchiveThatCannotBeSavedEndsThePassWithAnError()
        {
            string folder = useDataFolder();
            // A directory with the archive's name leaves no room to save the download there.
            Directory.CreateDirectory(Path.Combine(folder, "temp", "MetaStock.zip"));
            signIn("quang@example.com");
            DataFeedForm window = dataWindow();
            waitForStatus(window, "Lỗi tải dữ liệu");
            // The temp folder is removed even when the pass fails.
            Assert.False(Directory.Exists(Path.Combine(folder, "temp")));
            find<Button>(window, "logoutBt").PerformClick();
        }

        [Fact]
        public void APathSwitchedOffInTheSettingsIsRemovedAndNotDownloaded()
        {
            string folder = useDataFolder();
            var login = signIn("thu@example.com");
            DataFeedForm window = dataWindow();
            waitForStatus(window, "Đã tải xong dữ liệu");
            // The EOD box starts ticked because useDataFolder stores "1"; unticking it writes "0".
            Assert.True(answerSettings(window, false));
            Assert.Equal("0", Registry.GetValue(KEY_NAME, "EOD", ""));

            find<Button>(window, "logoutBt").PerformClick();
            // Signing in again from the same hidden sign-in window starts a fresh pass, which
            // removes the EOD folder instead of downloading it.
            find<Button>(login, "loginBT").PerformClick();
            window = dataWindow();
            waitForStatus(window, "Đã tải xong dữ liệu");
            Assert.False(Directory.Exists(Path.Combine(folder, "EOD")));

            // Ticking it back returns false, the state the first answer left.
            Assert.False(answerSettings(window, true));
            Assert.Equal("1", Registry.GetValue(KEY_NAME, "EOD", ""));
            find<Button>(window, "logoutBt").PerformClick();
        }

        // Opens the settings dialog, sets its EOD box and closes it; returns how the box was ticked.
        static bool answerSettings(DataFeedForm window, bool tick)
        {
            bool ticked = false;
            // The settings click only returns once the dialog closes, so the dialog is answered
            // from a timer that keeps firing inside the dialog's message loop.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Cài đặt");
                if (dialog == null)
                    return;
                // Stopped first so a later tick cannot reach another dialog.
                timer.Stop();
                CheckBox box = (CheckBox)dialog.Controls[0].Controls[0];
                ticked = box.Checked;
                box.Checked = tick;
                dialog.Close();
            };
            timer.Start();
            find<Button>(window, "settingBtn").PerformClick();
            return ticked;
        }

        [Fact]
        public void TheMasterReaderLinksFileNumbersAndAddsUnknownSymbolsOnce()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "master-" + System.Guid.NewGuid().ToString("N"))).FullName;
            // A header and two 53-byte records; byte 0 of the header gives the count of 2.
            byte[] master = new byte[53 * 3];
            master[0] = 2;
            masterRecord(master, 1, 7, "Vinamilk", "VNM");
            masterRecord(master, 2, 3, "Hoa Phat", "HPG");
            File.WriteAllBytes(Path.Combine(folder, "MASTER"), master);
            var companies = new List<Company> { new Company("VNM", "Vinamilk") };

            Master.readOldMasterMetaStock(ref companies, Path.Combine(folder, "MASTER"), MasterDataType.INTRADAY);
            // A second read must link the same files without adding HPG again.
            Master.readOldMasterMetaStock(ref companies, Path.Combine(folder, "MASTER"), MasterDataType.INTRADAY);

            Assert.Equal(2, companies.Count);
            Assert.Equal(Path.Combine(folder, "F7.DAT"), companies[0].datFiles[MasterDataType.INTRADAY]);
            Assert.Equal("Hoa Phat", companies[1].name);
            Assert.Equal(Path.Combine(folder, "F3.DAT"), companies[1].datFiles[MasterDataType.INTRADAY]);
            Assert.False(companies[0].datFiles.ContainsKey(MasterDataType.EOD));
        }

        static void masterRecord(byte[] master, int index, byte fileNumber, string issueName, string symbol)
        {
            // Puts the file number at byte 0, the space-padded issue name at bytes 7 to 22 and the
            // symbol at 36 to 49, where the reader looks and trims.
            int offset = index * 53;
            master[offset] = fileNumber;
            Encoding.ASCII.GetBytes(issueName.PadRight(16)).CopyTo(master, offset + 7);
            Encoding.ASCII.GetBytes(symbol.PadRight(14)).CopyTo(master, offset + 36);
        }
    }
}
