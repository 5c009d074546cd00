/*
 * Fills the shared companies collection from MetaStock-style MASTER index files that ship inside
 * ZIP archives fetched from the web, keeping one extracted folder per archive entry under the path
 * typed into the form. Every archive is saved to the same temp file, which is overwritten for each
 * entry and removed when the work ends. Status text reaches statusLB only through
 * SetControlPropertyThreadSafe. A failed pass is logged, stops the eodThread and intradayThread
 * workers if they are set, and counts toward a limit of three attempts.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using RenneBex.io;
using System.Windows.Forms;
using RenneBex.objects;
using System.IO.Compression;
using System.Threading;

namespace RenneBex
{
    public partial class DataFeedForm : Form
    {
        /// <summary>
        /// Downloads each archive in ZIP_URLS, unpacks it into its own folder under the chosen
        /// path and reads the MASTER index files into companies; the whole pass repeats, a second
        /// apart, until one run finishes without an exception or three runs have failed.
        /// </summary>
        private void WriteBigData()
            {

                // The temp folder must exist before the first download, because DownloadFile does
                // not create missing directories.
                Directory.CreateDirectory(String.Format("{0}/temp",folderPathTextBox.Text));
                SetControlPropertyThreadSafe(statusLB, "Text", "Đang tải dữ liệu");


                // A failure anywhere in the pass restarts it from the first archive, so archives
                // that already succeeded are fetched again, up to three passes.
                int tryCounter = 0;
                // tryCounter rises only in the catch block, so it counts failed passes. A
                // successful pass leaves the loop through the break with the counter still below
                // three.
                while (tryCounter < 3)
                {
                    try
                    {
                        // One WebClient serves every download in a pass. The using block disposes
                        // it when the pass ends or when an exception leaves the pass.
                        using (WebClient wc = new WebClient())
                        {
                        wc.Encoding = Encoding.UTF8;
                        foreach (var item in ZIP_URLS)
                        {

                            string TODAY_MKT_FOLDER = String.Format("{0}/{1}",
                                                            folderPathTextBox.Text, 
                                                            item.path.ToString());
                        // When getDirDownload returns false for an entry's path, that entry's old
                        // folder is deleted and nothing is fetched for it.
                        if(!getDirDownload(item.path.ToString()))
                            {

                                deleteDirectory(TODAY_MKT_FOLDER);
                            }
                            else
                            {
                                string ZIP_URL = item.url.ToString();
                                // The same file name is used for every entry, so each download
                                // replaces the archive from the previous entry.
                                string dest = String.Format("{0}/temp/MetaStock.zip",folderPathTextBox.Text);
                                wc.DownloadFile(ZIP_URL, dest);


                                // Clearing the target folder first matters because
                                // ExtractToDirectory throws when a file it would write already
                                // exists.
                                deleteDirectory(TODAY_MKT_FOLDER);
                                SetControlPropertyThreadSafe(statusLB, "Text", "Đang chuẩn bị dữ liệu "+ item.path);
                                // An extraction failure fails the pass like a download failure.
                                ZipFile.ExtractToDirectory(dest, TODAY_MKT_FOLDER);
                                // The EOD folder is looked up directly under the chosen path, not
                                // inside the folder just extracted. If it exists, it is scanned
                                // after every archive.
                                string PATH_EOD = String.Format("{0}/EOD", folderPathTextBox.Text);
                                if (Directory.Exists(PATH_EOD))
                                {
                                    // The pattern has no wildcard, so only files named exactly
                                    // MASTER match, at any depth.
                                    foreach (string newFilename in Directory.EnumerateFiles(PATH_EOD, "MASTER", SearchOption.AllDirectories))
                                    {
                                        // Each read is wrapped on its own, so an unreadable MASTER
                                        // file is skipped without failing the pass.
                                        try
                                        {
                                            // companies is passed by ref, so the reader may
                                            // replace the collection instead of only adding to it.
                                            Master.readOldMasterMetaStock(ref companies, newFilename, MasterDataType.EOD);
                                        }
                                        catch (Exception ex)
                                        {

                                        }


                                    }
                                }
                                // Intraday MASTER files are read the same way but tagged as
                                // INTRADAY data.
                                string PATH_INTRADAY = String.Format("{0}/Intraday", folderPathTextBox.Text);
                                if (Directory.Exists(PATH_INTRADAY))
                                {
                                    foreach (string newFilename in Directory.EnumerateFiles(PATH_INTRADAY, "MASTER", SearchOption.AllDirectories))
                                    {
                                        try
                                        {
                                            Master.readOldMasterMetaStock(ref companies, newFilename, MasterDataType.INTRADAY);

                                        }
                                        catch (Exception ex)
                                        {

                                        }
                                    }
                                }
                                // IntradayM files follow the same steps with the INTRADAY_M tag.
                                string PATH_INTRADAY_M = String.Format("{0}/IntradayM", folderPathTextBox.Text);
                                if (Directory.Exists(PATH_INTRADAY_M))
                                {
                                    foreach (string newFilename in Directory.EnumerateFiles(PATH_INTRADAY_M, "MASTER", SearchOption.AllDirectories))
                                    {
                                        try
                                        {
                                            Master.readOldMasterMetaStock(ref companies, newFilename, MasterDataType.INTRADAY_M);
                                        }
                                        catch (Exception ex)
                                        {

                                        }

                                    }
                                }
                            }
                        }
                        // The break is reached only after every entry has been handled without an
                        // exception escaping.
                        break;
                        }
                    }
                    catch (Exception ex)
                    {
                        logToFile("WriteFreeData ", ex.Message, true);
                        
                        // Each worker thread that is set is aborted and its field cleared before
                        // the next attempt.
                        if (eodThread !=null)
                        {
                            eodThread.Abort();
                            eodThread = null;
                        }
                        if (intradayThread != null)
                        {
                            intradayThread.Abort();
                            intradayThread = null;
                        }
                        tryCounter++;
                        // The one-second pause also happens after the third failure, just before
                        // the loop ends.
                        Thread.Sleep(1000);
                    }
                    
                }  
                // Removes the shared download file, then tells whether a full pass succeeded.
                deleteDirectory(String.Format("{0}/temp", folderPathTextBox.Text));
                // For example, two failures followed by a success leave tryCounter at 2, which
                // shows the finished message. Three failures leave it at 3, which shows the error
                // message.
                SetControlPropertyThreadSafe(statusLB, "Text", tryCounter < 3 ? "Đã tải xong dữ liệu" : "Lỗi tải dữ liệu");
            }            
        
    }
}
