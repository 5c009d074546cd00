using System.Collections.Generic;
using System.IO;
using System.Text;
using RenneBex.objects;

namespace RenneBex.io
{
    public enum MasterDataType { EOD, INTRADAY, INTRADAY_M }

    public static class Master
    {
        const int RECORD_LENGTH = 53;

        /// <summary>
        /// Reads an old-style MetaStock MASTER and links each listed symbol to its F&lt;n&gt;.DAT file
        /// for this type; a symbol that no company has is added under its issue name.
        /// </summary>
        public static void readOldMasterMetaStock(ref List<Company> companies, string masterFile, MasterDataType type)
        {
            byte[] master = File.ReadAllBytes(masterFile);
            int files = master[0] | master[1] << 8;
            string folder = Path.GetDirectoryName(Path.GetFullPath(masterFile));
            for (int i = 1; i <= files && (i + 1) * RECORD_LENGTH <= master.Length; i++)
            {
                int offset = i * RECORD_LENGTH;
                string symbol = Encoding.ASCII.GetString(master, offset + 36, 14).Trim(' ', '\0');
                string issueName = Encoding.ASCII.GetString(master, offset + 7, 16).Trim(' ', '\0');
                Company company = companies.Find(c => c.symbol == symbol);
                if (company == null)
                {
                    company = new Company(symbol, issueName);
                    companies.Add(company);
                }
                company.datFiles[type] = Path.Combine(folder, "F" + master[offset] + ".DAT");
            }
        }
    }
}
