/*
 * Hands out the lines of a text file one at a time. Two sidecar files make progress last across
 * runs: FilePath + ".ln" holds a starting line index, and FilePath + ".backup" lists every line
 * already handed out. GetInstance keeps one instance per path, so callers that share a file also
 * share its write lock. GetLine reads the candidate line, skips it by advancing .ln if it already
 * appears in .backup, and appends the line it returns to .backup. It returns an empty string when
 * lines run out or on any error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using log4net;
using System.Threading;

namespace FirmUpdate
{
    public class UpdateResult
    {
        public string OldMAC { get; set; }
        public string NewMAC { get; set; }
        public bool result { get; set; }
        public override string ToString()
        {
            return NewMAC;
        }
    }

    public class LocalDataHelper
    {
        /// <summary>
        /// Registry of instances keyed by FilePath, searched and extended under lock(_list); the
        /// match is an exact string comparison, so two different spellings of one path get separate
        /// instances.
        /// </summary>
        private static List<LocalDataHelper> _list = new List<LocalDataHelper>();
        /// <summary>
        /// Taken in write mode by GetLine because each call may rewrite .ln and append to .backup.
        /// </summary>
        private ReaderWriterLockSlim _readerWriterLockSlim = new ReaderWriterLockSlim();
        private LocalDataHelper() { }
        private ILog log = LogManager.GetLogger("LocalDataHelper");

        public string FilePath { get; set; }

        public static LocalDataHelper GetInstance(string filePath)
        {
            LocalDataHelper inst = null;
            lock (_list)
            {
                foreach (LocalDataHelper temp in _list)
                {
                    if (temp.FilePath == filePath)
                    {
                        inst = temp;
                        break;
                    }
                }
                if (inst == null)
                {
                    inst = new LocalDataHelper();
                    inst.FilePath = filePath;
                    _list.Add(inst);
                }
            }

            return inst;
        }

        public string GetLine()
        {
            return this.GetLine(0, 1);
        }

        /// <summary>
        /// index is added to the stored .ln value but never saved; count is the step added to .ln
        /// each time a line proves already handed out.
        /// </summary>
        public string GetLine(long index, int count)
        {
            string aLine = "";
            long line = 0;
            try
            {
                _readerWriterLockSlim.EnterWriteLock();
                string lineFilePath = FilePath + ".ln";
                if (File.Exists(lineFilePath))
                {
                    using (StreamReader lineFile = new StreamReader(lineFilePath))
                    {
                        string line_str = lineFile.ReadLine();
                        // An empty or non-numeric .ln makes long.Parse throw, which the catch
                        // below turns into an empty result.
                        line = long.Parse(line_str);
                        lineFile.Close();
                    }
                }
                while (true)
                {
                    long lineNum = 0;
                    StreamReader rdr = new StreamReader(this.FilePath);
                    while ((aLine = rdr.ReadLine()) != null)
                    {
                        // Zero-based. With .ln holding 2 and index 0, the loop stops on the third
                        // line of the file; a shorter file leaves aLine null.
                        if (lineNum++ == (line + index))
                        {
                            break;
                        }
                    }
                    rdr.Close();
                    // An empty line in the file is treated the same as the end of the file.
                    if (string.IsNullOrEmpty(aLine))
                    {
                        aLine = "";
                        log.Error("Has no more data line!");
                        break;
                    }

                    string backupFilePath = this.FilePath + ".backup";
                    if (File.Exists(backupFilePath))
                    {
                        StreamReader backupFile = new StreamReader(backupFilePath);
                        string backupAline;
                        while ((backupAline = backupFile.ReadLine()) != null)
                        {
                            if (aLine == backupAline)
                            {
                                break;
                            }
                        }
                        backupFile.Close();
                        // When no backup line matched, backupAline is null and the line is handed
                        // out.
                        if (aLine == backupAline)
                        {
                            lineFilePath = this.FilePath + ".ln";
                            // This is the only place .ln advances. A newly handed-out line goes
                            // into .backup instead, so the next call finds it there and steps past
                            // it. Example: .ln holds 5 and the sixth line is already in .backup,
                            // so .ln becomes 6 and the file is read again from the top.
                            line += count;

                            FileStream aFile = new FileStream(lineFilePath, FileMode.Create);
                            StreamWriter sw = new StreamWriter(aFile);
                            sw.WriteLine(line);
                            sw.Flush();
                            sw.Close();
                            aFile.Close();
                            continue;
                        }
                        break;
                    }
                    // No .backup file exists yet, so the first line found is handed out unchecked.
                    break;
                }

                if (!string.IsNullOrEmpty(aLine))
                {
                    //将改变后的MAC地址写入到文件中
                    FileStream bFile = new FileStream(this.FilePath + ".backup", FileMode.Append);
                    StreamWriter bsw = new StreamWriter(bFile);
                    bsw.WriteLine(aLine);
                    bsw.Flush();
                    bsw.Close();
                    bFile.Close();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
                // On a failure no line is handed out, so none goes out unrecorded in .backup.
                aLine = "";
            }
            finally
            {
                // The lock is released even when reading or writing a sidecar throws.
                _readerWriterLockSlim.ExitWriteLock();
            }

            log.Info("LocalDataHelper read line: " + aLine);

            return aLine;
        }
    }
}
