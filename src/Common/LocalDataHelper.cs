/*
 * Hands out the lines of a text file one at a time and skips lines that were already used. Each
 * returned line is appended to "<FilePath>.backup", and later calls skip any line found there.
 * "<FilePath>.ln" keeps a line offset that moves forward past used lines. GetInstance shares one
 * instance, and so one lock, for each path.
 */
using log4net;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace FirmUpdate.Common
{
    public class LocalDataHelper
    {
        /// <summary>
        /// Held in write mode for all of GetLine, since a call may rewrite .ln and append to
        /// .backup.
        /// </summary>
        ReaderWriterLockSlim _readerWriterLockSlim = new ReaderWriterLockSlim();

        private ILog log = LogManager.GetLogger("LocalDataHelper");

        /// <summary>
        /// Holds one entry for each distinct FilePath and is searched and extended under a lock on
        /// the list itself.
        /// </summary>
        private static List<LocalDataHelper> _list = new List<LocalDataHelper>();

        private LocalDataHelper()
        {
        }

        /// <summary>
        /// 文件路径
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// 缓存实例管理
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static LocalDataHelper GetInstance(string filePath)
        {
            LocalDataHelper localData = null;
            // The search and the add share one lock, so a new path gets only one instance even
            // when two threads ask at once.
            lock (_list)
            {
                foreach (LocalDataHelper item in _list)
                {
                    if (item.FilePath == filePath)
                    {
                        localData = item;
                        break;
                    }
                }
                if (localData == null)
                {
                    localData = new LocalDataHelper();
                    localData.FilePath = filePath;
                    _list.Add(localData);
                }
            }
            return localData;
        }

        /// <summary>
        /// 按行读文件
        /// </summary>
        /// <returns></returns>
        public string GetLine()
        {
            return this.GetLine(0, 1);
        }

        /// <summary>
        /// 按行读文件
        /// </summary>
        /// <returns></returns>
        public string GetLine(long index, int count)
        {
            string line = "";
            long lineSeek = 0;
            try
            {
                _readerWriterLockSlim.EnterWriteLock();
                bool hasLine = true;
                // Without a .ln file the offset starts at 0. When the file exists, its first line
                // must parse as a long, or long.Parse throws.
                string path = this.FilePath + ".ln";
                if (File.Exists(path))
                {
                    StreamReader sr1 = new StreamReader(path);
                    string lineStr = sr1.ReadLine();
                    sr1.Close();
                    lineSeek = long.Parse(lineStr);
                }

                while (true)
                {
                    long seek = 0;
                    StreamReader sr = new StreamReader(this.FilePath);
                    while ((line = sr.ReadLine()) != null)
                    {
                        // seek is compared before it is incremented, so the loop stops on
                        // zero-based line lineSeek+index. With lineSeek 3 and index 0 it gives the
                        // fourth line; past the end of the file, line is null.
                        if (seek++ == lineSeek+index)
                        {
                            break;
                        }
                    }
                    sr.Close();

                    // The end of the file and an empty line in it both end the search with "" and
                    // nothing written.
                    if (string.IsNullOrEmpty(line))
                    {
                        line = "";
                        log.Error("Has no more data line!");
                        hasLine = false;
                        break;
                    }
                    path = FilePath + ".backup";
                    // With no .backup file the line counts as unused. Otherwise the scan ends on
                    // an equal line or with backupLine null, and only the null case returns the
                    // line.
                    if (File.Exists(path))
                    {
                        StreamReader sr2 = new StreamReader(path);
                        string backupLine = "";
                        while ((backupLine = sr2.ReadLine()) != null)
                        {
                            if (line == backupLine)
                            {
                                break;
                            }
                        }
                        sr2.Close();
                        if (line != backupLine)
                        {
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                    // The line was already used, so the saved offset moves forward by count, is
                    // written to .ln, and the file is read again from the top.
                    path = FilePath + ".ln";
                    lineSeek = lineSeek + count;
                    FileStream fs = new FileStream(path, FileMode.Create);
                    StreamWriter sw = new StreamWriter(fs);
                    sw.WriteLine(lineSeek);
                    sw.Flush();
                    sw.Close();
                    fs.Close();
                }
                if (hasLine)
                {
                    // path still names .backup here, so the returned line is recorded as used;
                    // FileMode.Append creates the file if it is missing.
                    FileStream fs1 = new FileStream(path, FileMode.Append);
                    StreamWriter sw1 = new StreamWriter(fs1);
                    sw1.WriteLine(line);
                    sw1.Flush();
                    sw1.Close();
                    fs1.Close();
                }
            }
            finally
            {
                _readerWriterLockSlim.ExitWriteLock();
            }
            log.Info("LocalDataHelper read line: " + line);
            return line;
        }
    }
}
