/*
 * Checks the paid live-update passes by opening the data window directly with a 30-day expiry and
 * comparing the F<n>.DAT records it writes, read through DatFile, with the stub's data. A BASIC
 * account's EOD file keeps one bar for today that each pass rewrites; a PROFESSIONAL account's
 * intraday files gain ticks and one-minute candles, with times stored as HHmmss numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using ProFinDatClient2;
using RenneBex;
using RenneBex.io;
using RenneBex.objects;
using Xunit;
using static DataFeedClient.Tests.Client;

namespace DataFeedClient.Tests
{
    [Collection("client")]
    public class LiveUpdateTests
    {
        readonly StubServer server;

        public LiveUpdateTests(StubServer server)
        {
            this.server = server;
        }

        // A paid account opened as LoginForm opens it, under an e-mail that has not signed in at
        // the server, so the single-session check leaves the window alone.
        DataFeedForm openPaid(string package, out List<Company> companies)
        {
            useDataFolder();
            // The same registry value LoginForm writes, so the window takes this e-mail as the
            // signed-in user.
            Registry.SetValue(@"HKEY_CURRENT_USER\Mubju5ICkX", "vF7OUPBndl", package + "@example.com");
            // Expiry in seconds since 1970 UTC, as the constructor takes it.
            long expired = (long)(DateTime.UtcNow.AddDays(30) - new DateTime(1970, 1, 1)).TotalSeconds;
            DataFeedForm window = new DataFeedForm("paid", new LoginForm(), expired, "checksum", LoginForm.version, package);
            window.Show();
            waitFor(() => find<System.Windows.Forms.Label>(window, "statusLB").Text.StartsWith("ĐANG CẬP NHẬT"));
            companies = companiesOf(window);
            return window;
        }

        static void close(DataFeedForm window)
        {
            // Clears the checksum before disposing, in the order backToParentForm uses, without
            // showing a sign-in window.
            window.checksum = "";
            window.Dispose();
        }

        [Fact]
        public void ABasicAccountsEodFileEndsWithTodaysBarReplacedOnEachPass()
        {
            List<Company> companies;
            DataFeedForm window = openPaid("BASIC", out companies);
            string file = companies.First(c => c.symbol == "VNM").datFiles[MasterDataType.EOD];
            JObject eod = JObject.Parse(server.get("/eod?"));
            // Today's bar: the stub's date, its VNM values parsed with the invariant culture, and
            // a last field of 0.
            float[] bar = new[] { DatFile.toDate(eod["date"].ToString()) }.Concat(eod["data"]["VNM"].Select(v => float.Parse(v.ToString(), System.Globalization.CultureInfo.InvariantCulture))).Concat(new[] { 0f }).ToArray();
            // Five records are the header, three older bars and today's bar at index 4.
            waitFor(() => DatFile.recordCount(file) == 5);
            waitFor(() => DatFile.readRecord(file, 4).SequenceEqual(bar));
            Assert.Equal(new float[] { 1261211, 61.0f, 61.5f, 60.4f, 60.7f, 1050000, 0 }, DatFile.readRecord(file, 3));
            pump(3);
            // After more passes the count stays 5, so each pass rewrites index 4 instead of
            // appending.
            Assert.Equal(5, DatFile.recordCount(file));
            close(window);
        }

        [Fact]
        public void AProfessionalAccountsIntradayFilesGainTodaysTicksAndCandles()
        {
            List<Company> companies;
            DataFeedForm window = openPaid("PROFESSIONAL", out companies);
            Company vnm = companies.First(c => c.symbol == "VNM");
            string ticks = vnm.datFiles[MasterDataType.INTRADAY], candles = vnm.datFiles[MasterDataType.INTRADAY_M];
            int hour = DateTime.Now.Hour;
            // Outside these hours the test expects each file to hold only its header record.
            if (hour < 2 || hour > 22)
            {
                pump(3);
                Assert.Equal(1, DatFile.recordCount(ticks));
                Assert.Equal(1, DatFile.recordCount(candles));
                close(window);
                return;
            }
            float date = DatFile.toDate(DateTime.Now.ToString("yyyyMMdd"));
            // Polling the files could hold them open while the window writes, so wait for its last tick.
            waitFor(() => vnm.lastTimeMetastockIntraday == "103005");
            Assert.Equal(new float[] { date, 91500, 60.8f, 60.8f, 60.8f, 60.8f, 12000 }, DatFile.readRecord(ticks, 1));
            // Tick fields are date, time, the price four times and the volume; this fifth tick, at
            // 10:30:05, is the one the wait above watched for.
            Assert.Equal(new float[] { date, 103005, 61.3f, 61.3f, 61.3f, 61.3f, 4000 }, DatFile.readRecord(ticks, 5));
            // The 09:15 candle starts at the first tick's 60.8 and takes in more than that tick,
            // as its volume of 20000 exceeds the tick's 12000.
            Assert.Equal(new float[] { date, 91500, 60.8f, 61.1f, 60.6f, 60.6f, 20000 }, DatFile.readRecord(candles, 1));
            Assert.Equal(new float[] { date, 91600, 60.9f, 60.9f, 60.9f, 60.9f, 7000 }, DatFile.readRecord(candles, 2));
            // Candles are stamped at the start of their minute, so the 103005 tick lands in the
            // candle at 103000.
            Assert.Equal(new float[] { date, 103000, 61.3f, 61.3f, 61.3f, 61.3f, 4000 }, DatFile.readRecord(candles, 3));
            if (hour >= 8)
            {
                // Later passes skip the ticks already written.
                pump(3);
                // Header plus five ticks and header plus three candles, unchanged by the extra
                // passes.
                Assert.Equal(6, DatFile.recordCount(ticks));
                Assert.Equal(4, DatFile.recordCount(candles));
            }
            close(window);
        }
    }
}
