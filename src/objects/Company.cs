using System.Collections.Generic;
using RenneBex.io;

namespace RenneBex.objects
{
    public class Company
    {
        public string symbol;
        public string name;
        // Time of the last intraday tick written, "HHmmss".
        public string lastTimeMetastockIntraday = "000000";
        // Minute of the last IntradayM candle written, HHmm.
        public int intradayM1LastCandle = 0;
        // Full path of the company's F<n>.DAT file for each MASTER it is listed in.
        public Dictionary<MasterDataType, string> datFiles = new Dictionary<MasterDataType, string>();

        public Company(string symbol, string name)
        {
            this.symbol = symbol;
            this.name = name;
        }
    }
}
