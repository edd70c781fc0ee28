/*
 * Finds the newest schema version from the embedded update script and classifies a database's
 * stored version against it. LatestVersionNumber scans the script backwards from its end for the
 * last line that begins with "IF @CurrentVersion =" and returns that number plus one. CheckVersion
 * reads Version_Table through VersionNumber and compares the stored value with the range from
 * EarliestVersionNumber to the latest version.
 */
#region Using

using System;
using System.IO;
using System.Text;
using Lorrator.Library.Database.Configuration;
using TP.Library.Database;

#endregion

namespace Lorrator.Library.Database.Update
{
    internal class LPAUpdateScript
    {
        public const int EarliestVersionNumber = 16;
        public static int LatestVersionNumber(Stream scriptStream)
        {
            int latest = Int32.MinValue;
            try
            {
                // Blocks of up to 1000 bytes are read from the end towards the start. The partly
                // built line carries over between blocks, so a line split across a block boundary
                // is still joined.
                int offset = (int)scriptStream.Length;
                byte[] block = new byte[1000];
                StringBuilder line = new StringBuilder();
                string testString = null;
                // Disposing the BinaryReader also disposes scriptStream.
                using (BinaryReader ss = new BinaryReader(scriptStream))
                {
                    while ((testString == null) && (offset > 0))
                    {
                        int blocksize;
                        // Read a block of bytes
                        if (offset > 1000)
                        {
                            blocksize = 1000;
                        }
                        else
                        {
                            blocksize = offset;
                        }
                        offset -= blocksize;
                        scriptStream.Seek(offset, SeekOrigin.Begin);
                        int howMany = ss.Read(block, 0, blocksize);
                        if (howMany <= 0)
                        {
                            // Nothing read!
                            break;
                        }

                        // Scan the block backwards reading string from the end of it until we hit a carriage return!
                        for (int i = (howMany - 1); i >= 0; i--)
                        {
                            byte b = block[i];
                            // Bytes are collected in reverse until a carriage return, so a line is
                            // tested only when a CR comes before it. The file's first line, and
                            // files with LF-only line endings, give no candidate. Each byte is
                            // cast directly to char.
                            if (b == (byte)13)
                            {
                                // Here is where we process the string!
                                if (line.Length > 0)
                                {
                                    // Reverse the string:
                                    string testStr = line.ToString();
                                    char[] cs = testStr.ToCharArray();
                                    Array.Reverse(cs);
                                    testStr = new string(cs);

                                    // Lines are tested starting nearest the end, so the last
                                    // matching line in the script wins.
                                    if (testStr.StartsWith("IF @CurrentVersion ="))
                                    {
                                        testString = testStr;
                                        // We're done!
                                        break;
                                    }

                                    line = new StringBuilder();
                                }
                            }
                            else if (b == (byte)10)
                            {
                                // Line feed is ignored
                            }
                            else
                            {
                                line.Append((char)b);
                            }
                        }
                    }
                }
                if (testString != null)
                {
                    int v;
                    // The prefix is 20 characters long, so the rest is the number; for example,
                    // "IF @CurrentVersion = 41" yields 41.
                    if (Int32.TryParse(testString.Substring(20).Trim(), out v))
                    {
                        latest = v;
                    }
                }

            }
            catch
            {
            }
            // Any failure, including a missing line or a number that cannot be parsed, returns -1.
            // Otherwise the found number plus one is returned, so 41 gives 42.
            if (latest == Int32.MinValue)
            {
                latest = -1;
            }
            else
            {
                latest++;
            }
            return latest;
        }

        public enum VersionInfo
        {
            UpToDate,
            Updatable,
            NotUpdatable,
        }

        /// <summary>
        /// Returns NotUpdatable, with currentVersion left at Int32.MinValue, when no version is
        /// stored or it lies outside 16 to latest. Otherwise currentVersion is set, and the result
        /// is UpToDate when it equals latest and Updatable when it is lower. For example, with
        /// latest 42, a stored 20 gives Updatable and 20, and a stored 10 gives NotUpdatable.
        /// </summary>
        public static VersionInfo CheckVersion(IDatabaseInterface databaseInterface, out int currentVersion)
        {
            VersionInfo result = VersionInfo.NotUpdatable;
            currentVersion = Int32.MinValue;

            VersionNumber vn = new VersionNumber(databaseInterface);
            int? v = vn.Read();
            if (v.HasValue)
            {
                int latest = LPAVersion.LatestVersionNumber();
                if ((v.Value >= EarliestVersionNumber) && (v.Value <= latest))
                {
                    result = VersionInfo.Updatable;
                    if (v.Value == latest)
                    {
                        result = VersionInfo.UpToDate;
                    }
                    currentVersion = v.Value;
                }
            }
            return result;
        }
    }
}
