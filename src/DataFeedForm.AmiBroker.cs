/*
 * Pushes market names and per-ticker reference data into the COM server registered as
 * "Broker.Application", then saves its database. The form's dictionaries (hashStockExchange,
 * hashStockIcb and the others) must already be filled, keyed by trimmed lowercase ticker, before
 * WriteAmiData runs. The method reports each stage through amiLabel with
 * SetControlPropertyThreadSafe, so it can run off the UI thread.
 */
using System;

namespace RenneBex
{
  
    public partial class DataFeedForm : System.Windows.Forms.Form
    {
        private void WriteAmiData()
        {
            try
            {
                // Resolves the COM class by ProgID; the dynamic instance below is late-bound, so
                // member names are only checked at run time.
                Type brokerType = Type.GetTypeFromProgID("Broker.Application");

                dynamic inst = Activator.CreateInstance(brokerType);

                SetControlPropertyThreadSafe(amiLabel, "Text", "Đang cập nhật icb");
                // If no "Broker" process is running, the array is empty and no icb file is
                // downloaded.
                System.Diagnostics.Process[] process = System.Diagnostics.Process.GetProcessesByName("Broker");
                for (int i = 0; i < process.Length; i++)
                {
                    // The target folder is the directory of the first "Broker" process's
                    // executable, and icb.txt is written there.
                    string path = System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetProcessesByName("Broker")[0].MainModule.FileName);
                    downloadFile(ICB_URL, path + "\\icb.txt");
                }

                SetControlPropertyThreadSafe(amiLabel, "Text", "Đang cập nhật market");
                dynamic Version = inst.Version;
                dynamic databasePath = inst.DatabasePath;
                dynamic stocks = inst.Stocks;
                dynamic insMarkets = inst.Markets;
                string stExchange = DownloadString(URL_MARKET);
                // StringSplitOptions.None keeps empty entries, so "A||C" yields three names and
                // market 1 gets an empty name; name i goes to market index i.
                String[] marketNames = stExchange.Split(new[] { "|" }, StringSplitOptions.None);
                for (int i = 0; i < marketNames.Length; i++)
                {
                    insMarkets[i].Name = marketNames[i];
                }

                // stocks.Count is re-read on every pass through the COM object.
                for (int j = 0; j < stocks.Count; j++)
                {
                    SetControlPropertyThreadSafe(amiLabel, "Text", "Đang cập nhật mục information mã " + stocks[j].Ticker.ToLower() + " " + (j + 1) + " /" + stocks.Count.ToString());

                    // Tickers are normalized by Trim and ToLower, so " FPT " looks up "fpt". A
                    // ticker missing from hashStockExchange is left entirely unchanged, even if
                    // other dictionaries hold data for it.
                    if (hashStockExchange.ContainsKey(stocks[j].Ticker.Trim().ToLower()))
                    {
                        // A non-numeric exchange value makes int.Parse throw; the catch then ends
                        // the loop early and SaveDatabase is never called.
                        stocks[j].MarketID = int.Parse(hashStockExchange[stocks[j].Ticker.Trim().ToLower()]);

                        // Each further field is copied only when its own dictionary has the
                        // ticker; otherwise the stock keeps its existing value.
                        if (hashStockIcb.ContainsKey(stocks[j].Ticker.Trim().ToLower()))
                            stocks[j].ICB = hashStockIcb[stocks[j].Ticker.Trim().ToLower()];

                        if (hashStockName.ContainsKey(stocks[j].Ticker.Trim().ToLower()))
                            stocks[j].FullName = hashStockName[stocks[j].Ticker.Trim().ToLower()];

                        if (hashStockBookValuePerShare.ContainsKey(stocks[j].Ticker.Trim().ToLower()))
                            stocks[j].BookValuePerShare = hashStockBookValuePerShare[stocks[j].Ticker.Trim().ToLower()];

                        if (hashStockForwardEPS.ContainsKey(stocks[j].Ticker.Trim().ToLower()))
                            stocks[j].ForwardEPS = hashStockForwardEPS[stocks[j].Ticker.Trim().ToLower()];

                        if (hashStockEPS.ContainsKey(stocks[j].Ticker.Trim().ToLower()))
                            stocks[j].EPS = hashStockEPS[stocks[j].Ticker.Trim().ToLower()];

                        if (hashStockEPSEstCurrentYear.ContainsKey(stocks[j].Ticker.Trim().ToLower()))
                            stocks[j].EPSEstCurrentYear = hashStockEPSEstCurrentYear[stocks[j].Ticker.Trim().ToLower()];

                        if (hashStockEPSEstNextYear.ContainsKey(stocks[j].Ticker.Trim().ToLower()))
                            stocks[j].EPSEstNextYear = hashStockEPSEstNextYear[stocks[j].Ticker.Trim().ToLower()];

                        if (hashStockEPSEstNextQuarter.ContainsKey(stocks[j].Ticker.Trim().ToLower()))
                            stocks[j].EPSEstNextQuarter = hashStockEPSEstNextQuarter[stocks[j].Ticker.Trim().ToLower()];

                        if (hashStockProfitMargin.ContainsKey(stocks[j].Ticker.Trim().ToLower()))
                            stocks[j].ProfitMargin = hashStockProfitMargin[stocks[j].Ticker.Trim().ToLower()];

                        if (hashStockReturnOnAssets.ContainsKey(stocks[j].Ticker.Trim().ToLower()))
                            stocks[j].ReturnOnAssets = hashStockReturnOnAssets[stocks[j].Ticker.Trim().ToLower()];

                        if (hashStockReturnOnEquity.ContainsKey(stocks[j].Ticker.Trim().ToLower()))
                            stocks[j].ReturnOnEquity = hashStockReturnOnEquity[stocks[j].Ticker.Trim().ToLower()];
                    }
                }

                SetControlPropertyThreadSafe(amiLabel, "Text", "Đang lưu vào database");

                // Nothing set above is saved until this call, so a failure anywhere earlier leaves
                // the saved database untouched.
                inst.SaveDatabase();
                SetControlPropertyThreadSafe(amiLabel, "Text", "Xong");
            }
            catch (Exception e)
            {
                // Any exception ends here, is logged and shows "..." instead of "Xong".
                logToFile("WriteAmiData", e.Message, true);
                SetControlPropertyThreadSafe(amiLabel, "Text", "...");
            }
        }
    }
}
