/*
 * Zips, unzips and reads archives with two libraries (DotNetZip through the Ionic names and
 * SharpZipLib), finds files by pattern, regex or upward search, and streams lines from files, CSV
 * files or a shell command, plus a line and CSV writer. The zip methods share the static
 * EvnovexZipCount and two progress handlers: EvnovexZip and ZipBarFilesCount reset the count,
 * while _EvnovexZip and EvnovexUnZip raise it once per item and call the matching handler. The
 * reader classes open their source when constructed and are consumed by foreach through a
 * GetEnumerator method. EvnovexCat.RowToKvs reads the row the enumeration is currently on, so it
 * only makes sense between yields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using Ionic.Zlib;


namespace GardeTix
{
	/// <summary>
	/// Static helpers that report results as a bool or as a string starting with "ok!" or "err!",
	/// so callers check the prefix instead of catching exceptions, except where a method has no try
	/// block.
	/// </summary>
	public class EvnovexFiles
	{


        #region DotNetZip库的压缩方法 略增运行速度

        /// <summary>
        /// 压缩功能
        /// </summary>
        /// <param name="list">待压缩文件列表</param>
        /// <param name="strZipName">压缩后文件名</param>
        /// <param name="IsDirStruct">是否包含相对路径信息 true 包含 false 不包含只保留单层级文件</param>
        public static bool CompressMulti(List<string> list, string strZipName, bool IsDirStruct)
        {
            try
            {
                // Entry names are written with Encoding.Default, the same encoding Decompression
                // uses to read them back, so names survive a round trip through these two methods.
                using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(Encoding.Default))
                {
                    foreach (string path in list)
                    {
                        string strName = Path.GetFileName(path);
                        if (Directory.Exists(path))
                        {
                            if (IsDirStruct)
                            {
                                // The second argument is the folder name inside the archive, so
                                // "C:\data\logs" puts its contents under "logs/".
                                zip.AddDirectory(path, strName);
                            }
                            else
                            {
                                // With no archive folder given, the folder's contents land at the
                                // archive root, so two folders with equal file names can collide.
                                zip.AddDirectory(path);
                            }
                        }
                        // This check is not an else, so a path is tested as both a folder and a
                        // file. Plain files keep their relative location with IsDirStruct, and go
                        // in at the archive root without it.
                        if (File.Exists(path))
                        {
                            zip.AddFile(path, IsDirStruct ? null : "");
                        }
                    }
                    // Nothing reaches disk until Save, so an error while adding any path leaves no
                    // archive written by this call.
                    zip.Save(strZipName);
                    return true;
                }
            }
            catch (Exception)
            {

                // Every error, whether a missing path, an access failure or a clash of entry
                // names, collapses into false with no message.
                return false;
            }
        }


        /// <summary>
        /// 解压功能(解压压缩文件到指定目录)
        /// </summary>
        /// <param name="strZipPath">待解压的文件路径</param>
        /// <param name="strUnZipPath">解压要存放的路径</param>
        /// <param name="overWrite">是否覆盖已存在文件</param>
        public static bool Decompression(string strZipPath, string strUnZipPath, bool overWrite)
        {
            try
            {
                // Entry names are decoded with Encoding.Default to match how CompressMulti wrote
                // them.
                Ionic.Zip.ReadOptions batch = new Ionic.Zip.ReadOptions();
                batch.Encoding = Encoding.Default;
                using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(strZipPath, batch))
                {
                    foreach (Ionic.Zip.ZipEntry entry in zip)
                    {
                        // Tested inside the loop but only true on the first entry, because the
                        // assignment below fills the variable for every later entry.
                        if (String.IsNullOrEmpty(strUnZipPath))
                        {
                            // An empty target is the zip path without its extension, so
                            // "a.b/c.zip" gives "a.b/c".
                            strUnZipPath = Path.ChangeExtension(strZipPath, null);
                        }
                        // Entries whose names climb out of the target, such as "../x.txt", are
                        // skipped silently rather than failing the whole extraction.
                        if (!IsInsideFolder(strUnZipPath, entry.FileName))
                        {
                            continue;
                        }
                        if (overWrite)
                        {
                            entry.Extract(strUnZipPath, Ionic.Zip.ExtractExistingFileAction.OverwriteSilently);
                        }
                        else
                        {
                            // DoNotOverwrite leaves an existing file untouched and moves on
                            // without raising an error.
                            entry.Extract(strUnZipPath, Ionic.Zip.ExtractExistingFileAction.DoNotOverwrite);
                        }

                    }
                    // True means the archive was read to the end, even if some entries were
                    // skipped or not overwritten.
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 判断压缩包内条目名拼接到目标目录后是否仍在该目录内
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string entryName)
        {
            // An empty folder is taken as the current directory, resolved to a full path so the
            // prefix test below compares like with like.
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator stops a sibling such as "C:\outside" from passing the prefix
            // test for root "C:\out".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments, so root "C:\out\" with entry "../a.txt"
            // resolves to "C:\a.txt", which fails the test.
            string target = Path.GetFullPath(root + entryName);
            // Ordinal comparison is case-sensitive, so a path differing only in letter case from
            // the root is treated as outside.
            return target.StartsWith(root, StringComparison.Ordinal);
        }

        #endregion


        #region 文件处理函数

		/// <summary>
		/// Shared by every caller in the process. EvnovexZip and ZipBarFilesCount reset it to 0,
		/// while EvnovexUnZip only adds to it, so repeated unzips keep counting from the last
		/// value.
		/// </summary>
		static public int EvnovexZipCount = 0;
        /// <summary>
        /// Called by _EvnovexZip after each file is written, with the file's full path as sender
        /// and the running count.
        /// </summary>
        static public EventHandler<int> EvnovexZipEventHandler;
        /// <summary>
        /// Called by EvnovexUnZip for each entry before it is checked or written, with the bare
        /// file name as sender, which is empty for folder entries.
        /// </summary>
        static public EventHandler<int> EvnovexUnZipEventHandler;

        /// <summary>
        /// 获得 路径 文件名 文件名带后缀 扩展名 扩展名(无点)
        /// </summary>
        static public string[] FileName4(string fullPath)
        {

            // Index order of the result: 0 name without extension, 1 folder, 2 name with
            // extension, 3 extension with its dot, 4 extension without it. "C:\a\b.txt" gives
            // {"b","C:\a","b.txt",".txt","txt"}.
            string fileDirName = Path.GetDirectoryName(fullPath);
            string fileName = Path.GetFileName(fullPath);
            string ext = Path.GetExtension(fullPath);
            string _filename = Path.GetFileNameWithoutExtension(fullPath);
            // The dot is cut only when an extension exists, so "README" gives "" instead of
            // failing on Substring(1).
            string[] arr = { _filename, fileDirName, fileName, ext, ext.Length > 0 ? ext.Substring(1) : "" };//.ext => ext
            return arr;
        }


        /// <summary>
        /// 读文件头
        /// </summary>
        static public string Head(string file, int count = 1)
        {
            // Zero returns at once without opening the file.
            if (count == 0)
                return "";

            string tr = "";
            //前 n行
            if (count > 0)
            {
                using (StreamReader sw = new StreamReader(file))
                {
                    // Reading stops at the end of the file, as the negative count does.
                    for (int i = 0; i < count && !sw.EndOfStream; i++)
                    {
                        // Each line gets "\n" appended, even when the file's last line had no line
                        // break.
                        tr = tr + sw.ReadLine() + "\n";
                    }
                }
                return tr;
            }
            else
            {
                //后 n行
                string[] arr = File.ReadAllLines(file);
                for (int i = Math.Max(0, arr.Length + count); i < arr.Length; i++)
                {
                    tr = tr + arr[i] + "\n";
                }
                return tr;
            }
        }


        /// <summary>
        /// 从深层目录往上级递归查找最近顶头文件名
        /// 通过传入  目标目录  和文件名  获得最接近的文件地址
        /// </summary>
        /// <param name="pathfilename">文件名</param>
        /// <param name="isUpFind">true 向上递归查找 false 全目录查找</param>
        static public string FindTopFile(string path, string pathfilename, bool isUpFind = true)
        {
            // Returns null, not an exception, when the start folder is missing.
            if (!Directory.Exists(path))
                return null;

            //去掉绝对路径/
            if (pathfilename.StartsWith(Path.DirectorySeparatorChar.ToString()))
                pathfilename = pathfilename.Substring(1);

            string name = EvnovexPhp.basename(pathfilename);
            string subPath = EvnovexPhp.dirname(pathfilename);

            //不向上递归时  -> 支持正则了
            if (isUpFind == false)
            {
                // Lists every file under the start folder whose bare name matches, including
                // subfolders, sorted by path.
                var arrs = Find(path, name, false, true, true);
                foreach (var p in arrs)
                {
                    // The escaped name anchored with "$" works as a path-suffix test, so
                    // "conf\app.ini" matches "...\x\conf\app.ini" but not "...\conf\app.ini.bak".
                    // The first match in sorted order wins.
                    if (EvnovexPhp.preg_match(Regex.Escape(pathfilename) + "$", p)) return p; //正则查找
                }
                return null;
            }
            else
            {
                // The guard below returns null once deep passes 20, which lets the loop test at
                // most 21 parent folders.
                int deep = 0;
                string parPath = path;
                // The start folder itself is looked at first, then each parent up to the root.
                string _here = Path.Combine(Path.GetFullPath(path), pathfilename);
                if (File.Exists(_here))
                    return _here;
                do
                {
                    // Each pass climbs one level from the folder tested before.
                    parPath = Directory.GetParent(parPath).FullName;
                    string _path = Path.Combine(parPath, pathfilename);
                    if (File.Exists(_path))
                        return _path;

                    deep++;
                    if (deep > 20) //最大深度20
                        return null;

                }
                while (Path.GetPathRoot(path) != parPath); //   直到斗到分区名=> c:\

                return null;
            }
        }



        /// <summary>
        /// 查找文件路径。 由 文件名 查文件路径 或 由部分路径名 查文件路径
        /// Regex 查找 - 如果传入的是/name 如 \55 . 则用正则搜索
        /// </summary>
        /// <param name="path">   目标路径。必须传入完整的物理地址</param>
        /// <param name="name">  ( 参考.netDirectoryInfo.GetFiles(name) ) 
        ///       * - 匹配零个或多个字符; ? - 匹配零个或一个字符; . - 当用于搜索模式的末尾时, 匹配零个或多个字符
        ///       当用于其他地方时 只匹配零个或多个字符。. - 匹配文字句点 它不能为 null, 或者包含两个句点..(..) 不支持冒号(:)。
        /// </param>
        /// <param name="isDir">   查找 - 文件 false; 目录 true </param>
        /// <param name="all">   查找子目录 </param>
        /// <returns></returns>
        static public string[] Find(string path, string name = "*", bool isDir = false, bool all = true, bool sort = true)
        {


            // Callers must handle null for a missing folder as well as an empty array for no
            // matches.
            if (!Directory.Exists(path))
                return null;

            string regex = "";
            // A blank name searches for everything.
            if (string.IsNullOrWhiteSpace(name)) name = "*";
            name = name.Trim();
            // A leading "/" switches to regex mode: the whole string, slash included, becomes the
            // pattern given to EvnovexPhp.preg_match, and the file-system search widens to "*" so
            // every entry is listed and then filtered.
            if (name.Substring(0, 1) == "/")
            {
                regex = name;
                name = "*";
            }

            DirectoryInfo folder = new DirectoryInfo(path);
            SearchOption sopt = SearchOption.TopDirectoryOnly;
            // With all set, subfolders are searched at every depth.
            if (all) { sopt = SearchOption.AllDirectories; }

            // Directories and files both come back as FileSystemInfo, so the rest of the method
            // treats them alike.
            FileSystemInfo[] files = isDir ? folder.GetDirectories(name, sopt) : folder.GetFiles(name, sopt);
            if (files == null)
                return null;
            //let正则匹配
            List<string> _tm = new List<string>();
            foreach (FileSystemInfo file in files)
            {
                // Here find the element
                string item = file.FullName;
                if (!string.IsNullOrWhiteSpace(regex))
                {
                    // The regex is tested against the full path, not just the name, so folder
                    // parts of the path can match too.
                    if (EvnovexPhp.preg_match(regex, item) == false)
                    {
                        continue;
                    }
                }
                _tm.Add(item);
            }
            var _files = _tm.ToArray();

            if (sort)
            {
                // Plain sort orders by full path with the default string comparer.
                System.Array.Sort(_files);
            }
            else
            {
                // 排序回调函数,使用一个用户自定义的比较函数对数组中的元素按文件修改时间进行排序
                System.Array.Sort(_files, delegate (string f1, string f2)
                {
                    // File times are read again on every comparison, so sorting many files costs
                    // several disk lookups per file.
                    DateTime d1 = File.GetLastWriteTime(f1);
                    DateTime d2 = File.GetLastWriteTime(f2);

                    // Newer files sort first; equal times keep no particular order because
                    // Array.Sort is not stable.
                    if (d1 > d2) return -1; //新文件在前
                    else if (d1 < d2) return 1;
                    return 0;
                });
            }
            return _files;
        }

        #endregion

        #region ZIP压缩/解压/取文件内容

        /// <summary>
        /// 解压功能(解压压缩文件到指定目录)
        /// </summary>
        /// <param name="zipFilePath">待解压的文件路径</param>
        /// <param name="unzippath">指定解压目标目录</param>
        static public string EvnovexUnZip(string zipFilePath, string unzippath, string pass = null)
        {
            // 确保为目录路径
            if (!unzippath.EndsWith("\\") && !unzippath.EndsWith("/")) unzippath += Path.DirectorySeparatorChar;
            // The target folder must already exist; this method does not create it.
            if (!Directory.Exists(unzippath)) return "err!解压目录不存在";

            try
            {
                // 解压主体开始
                using ZipInputStream s = new ZipInputStream(File.OpenRead(zipFilePath));
                // 密钥
                if (pass != null) s.Password = pass;

                ZipEntry theEntry;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    string directoryName = unzippath;
                    // Only the last name segment is kept here; folder entries end in "/" and give
                    // an empty name, so they fall through without writing anything.
                    string fileName = Path.GetFileName(theEntry.Name);

                    //回调
                    EvnovexZipCount++;
                    if (EvnovexUnZipEventHandler != null)
                    {
                        // The handler runs before the entry is checked, so it also reports entries
                        // that are never written.
                        EvnovexUnZipEventHandler(fileName, EvnovexZipCount);
                    }

                    // 生成解压目录
                    if (!Directory.Exists(directoryName))
                        Directory.CreateDirectory(directoryName);

                    // 解压文件到指定的目录
                    if (fileName != String.Empty)
                    {

                        //文件为空 只建目录
                        if (theEntry.CompressedSize == 0)
                        {
                            continue;
                        }

                        // Entries whose names climb out of the target folder are skipped without
                        // ending the extraction.
                        if (!IsInsideFolder(unzippath, theEntry.Name))
                        {
                            continue;
                        }


                        // The entry's own folder path is created first, so "a/b/c.txt" gets "a\b"
                        // under the target before the file is written.
                        directoryName = Path.GetDirectoryName(unzippath + Path.DirectorySeparatorChar + theEntry.Name);
                        //解压目录
                        if (!Directory.Exists(directoryName))
                            Directory.CreateDirectory(directoryName);

                        FileStream streamWriter = null;
                        try
                        {
                            //生成文件
                            streamWriter = File.Create(unzippath + Path.DirectorySeparatorChar + theEntry.Name);
                        }
                        catch (Exception)
                        {
                            //文件可能已经存在 或密码错误
                            continue;
                        }

                        int size = 2048;
                        byte[] data = new byte[2048];
                        //解压写到文件, 读出错时也关掉文件
                        using (streamWriter)
                        {
                            while (true)
                            {
                                // Read returns 0 at the end of the current entry's data, not at
                                // the end of the archive, which ends this copy loop.
                                size = s.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }

                    }//文件解压完毕

                }
                s.Close();
                // "ok!" is returned even when some entries were skipped.
                return "ok!";
            }
            catch (Exception e)
            {
                // A wrong password or a damaged archive ends the whole extraction here, and files
                // already written stay on disk.
                return "err! " + e.Message;
            }
        }


        /// <summary>
        /// 取文件压缩包中对应文件内容
        /// </summary>
        /// <param name="zipFile">压缩文件地址</param>
        /// <param name="file">文件名(可相对路径)</param>
        /// <param name="pass">压缩包密钥</param>
        /// <returns>发生错误返回 字符串以err!+Message返回</returns>
        static public string EvnovexUnZipFile2String(string zipFile, string file, string pass = null, Encoding encoding = null)
        {
            // Text defaults to UTF-8 when no encoding is given.
            if (encoding == null) encoding = Encoding.UTF8;

            ZipEntry theEntry = null;
            try
            {
                using (ZipInputStream s = new ZipInputStream(File.OpenRead(zipFile)))
                {

                    if (pass != null) s.Password = pass;
                    while ((theEntry = s.GetNextEntry()) != null)
                    {
                        string fileName = theEntry.Name;
                        // A fresh memory buffer is made for each entry visited, but only filled
                        // for the matching one.
                        Stream outputStream = new MemoryStream();
                        byte[] data = new byte[2048];

                        // Both names are compared with backslashes turned into "/", so "a\b.txt"
                        // finds the entry "a/b.txt". The match is exact and case-sensitive, and a
                        // leading "/" is not stripped.
                        if (fileName.Replace("\\", "/") == file.Replace("\\", "/"))
                        {
                            //输出
                            while (true)
                            {
                                int size = s.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    outputStream.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            // Rewinding is needed because writing left the position at the end,
                            // where the reader would see no text.
                            outputStream.Position = 0;
                            StreamReader streamReader = new StreamReader(outputStream, encoding);
                            string txt = streamReader.ReadToEnd();
                            streamReader.Close();
                            outputStream.Close();
                            // The first matching entry wins; later entries with the same name are
                            // never read.
                            return txt;

                        }
                    }
                }
                // An empty string is returned both for a missing entry and for an empty file, so
                // the two cannot be told apart.
                return "";
            }
            catch (Exception e)
            {
                // Errors come back as "err!" followed directly by the message, with no space,
                // unlike EvnovexUnZip.
                return "err!" + e.Message;
            }
        }

        /// <summary>
        /// 把文件放置到压缩包某一文件夹下
        /// </summary>
        /// <param name="zipFile">压缩文件地址地址</param>
        /// <param name="file">文件地址 不是目录</param>
        /// <param name="dir">压缩包文件夹 可以传入不存在的文件夹 用这个形式 pp => /aa/bb/</param>
        /// <param name="pass">压缩包密码</param>
        /// <returns></returns>
        static public string EvnovexZipAddFile(string zipFile, string file, string dir = null, string pass = null)
        {
            // A null folder becomes "", and backslashes become "/" so the folder matches how entry
            // names are stored.
            dir = (dir ?? "").Replace("\\", "/");

            //首先读想添加的文件以删除,再添加.用DotNetzIp库
            using (Ionic.Zip.ZipFile zip = new Ionic.Zip.ZipFile(zipFile, Encoding.Default))
            {
                Ionic.Zip.ZipEntry en = new Ionic.Zip.ZipEntry();
                // RemoveEntry runs first so the added file replaces an existing entry with the
                // same path instead of clashing. The name is built as the entry is stored: a dir
                // of "/aa/bb/" gives "aa/bb/f.txt".
                en.FileName = dir.Trim('/') + "/" + EvnovexPhp.basename(file);
                zip.RemoveEntry(en);

                // The password applies to entries added after it is set, here just the new file.
                if (pass != null) zip.Password = pass;
                zip.CompressionLevel = CompressionLevel.BestCompression;
                // The second argument is the folder inside the archive where the file goes.
                zip.AddFile(file, dir);
                // Save rewrites the archive in place. There is no try block, so failures reach the
                // caller as exceptions instead of an "err!" string.
                zip.Save();
            }
            return "ok!";
        }

        /// <summary>
        /// 添加到压缩文件(单个文件)  文件压褕功能
        /// </summary>
        /// <param name="sFile">要压缩的文件</param>
        /// <param name="zipFile">要压缩成的文件包</param>
        /// <param name="pass">压缩包密码</param>
        /// <returns>成功返回"ok!" 失败 返回"err!"+Error</returns>
        static public string EvnovexZipFile(string sFile, string zipFile = null, string pass = null)
        {
            //源文件不存在
            if (File.Exists(sFile) == false)
            {
                // A missing source gives an error string and writes no archive.
                return "err!无源文件" + sFile;
            }

            //在源文件目录建立同名Zip
            string fileDirName = EvnovexPhp.dirname(sFile);
            string[] baseName = EvnovexFiles.FileName4(sFile);

            //root 取默认值
            if (zipFile == null)
            {
                // With no target, the archive sits beside the source and takes its name without
                // extension: "C:\d\a.txt" gives "C:\d\a.zip".
                zipFile = fileDirName + Path.DirectorySeparatorChar + baseName[0] + ".zip";
            }
            //传入了指定目录
            else if (Directory.Exists(zipFile))
            {
                // When the target is an existing folder, the archive is named after the source
                // inside it; any other value is used as the archive path itself.
                zipFile = zipFile + Path.DirectorySeparatorChar + baseName[0] + ".zip";
            }

            //压缩后文件名
            using (FileStream s = File.Create(zipFile))
            {
                ZipOutputStream zipstream = new ZipOutputStream(s);
                //读流
                using (FileStream fs = new FileStream(sFile, FileMode.Open, FileAccess.Read))
                {
                    string FileName = EvnovexPhp.basename(sFile);
                    // The entry name is the bare file name, so the archive holds a single file at
                    // its root.
                    ZipEntry entry = new ZipEntry(FileName);
                    //密钥
                    if (pass != null) zipstream.Password = pass;

                    // The entry is opened before the compression level is set; level 6 sits
                    // between the fastest and the smallest output.
                    zipstream.PutNextEntry(entry);
                    zipstream.SetLevel(6);
                    byte[] data = new byte[2048];
                    int r = 0;
                    try
                    {
                        // The loop also writes the last zero-length read, which adds nothing
                        // before the loop condition ends it.
                        do
                        {
                            r = fs.Read(data, 0, data.Length);
                            zipstream.Write(data, 0, r);
                        } while (r > 0);
                    }
                    catch (Exception r_e)
                    {
                        // Returning here skips Finish, and the using blocks still close both file
                        // streams.
                        return "err!" + r_e.Message;
                    }

                    fs.Close();
                }
                // Finish writes the archive's closing directory; without it the output is not a
                // readable zip.
                zipstream.Finish();
                zipstream.Close();
                zipstream.Dispose();
            }

            return "ok!";
        }

        /// <summary>
        /// 添加到压缩文件(目录到同名目录压缩)  文件压缩功能 
        /// </summary>
        /// <param name="strFile">要压缩的目录</param>
        /// <param name="strZip">要压缩成的文件包</param>
        /// <param name="includeBaseDirectory">
        /// true 传入单个目录 则包含目录
        /// 如果 1.zip 有两个文件有文件 a.txt b.txt 
        /// 用 /1/zip/1 为路径压缩时  a b 直接在zip包中
        /// 用 /1 为路径压缩时  a b 会在zip包中 有一个 /1路径
        /// 为真时 相当于压缩同名目录 不会产生 /1/zip/1 目录 只有 compress/1/zip 有目录
        /// </param>  
        /// <returns>成功返回"ok!"; 失败"err!"+Message</returns>
        static public string EvnovexZip(string strFile, string strZip, string pass = null, bool includeBaseDirectory = false)
        {
            // The progress count starts at 0 for each call, so handlers see 1, 2, 3 for this run
            // only.
            EvnovexZipCount = 0;

            if (File.Exists(strFile))
            {
                // A single file goes to EvnovexZipFile, which ignores includeBaseDirectory and
                // follows its own rule for the archive name.
                return EvnovexZipFile(strFile, strZip, pass);
            }

            string baseDir = "";
            if (includeBaseDirectory)
            {
                if (strFile.EndsWith("\\") || strFile.EndsWith("/"))
                {
                    strFile = strFile.Substring(0, strFile.Length - 1);
                }

                // The folder's own name becomes the prefix of every entry, so "C:\data\logs\"
                // stores "a.txt" as "logs" plus separator plus "a.txt".
                baseDir = EvnovexPhp.basename(strFile) + Path.DirectorySeparatorChar;
            }
            // This separator must be present before the recursion, because _EvnovexZip uses its
            // last index to cut entry names down to relative paths.
            if (strFile[strFile.Length - 1] != Path.DirectorySeparatorChar) strFile += Path.DirectorySeparatorChar;

            //压缩后文件夹 (无目录的文件名即当前目录)
            if (EvnovexPhp.dirname(strZip) != "" && !EvnovexPhp.file_exists(EvnovexPhp.dirname(strZip), false))
            {
                return "err!目录不存在 => " + EvnovexPhp.dirname(strZip);
            }
            try
            {
                using ZipOutputStream s = new ZipOutputStream(File.Create(strZip));
                if (pass != null) s.Password = pass;
                s.SetLevel(6);


                //调用压缩函数
                _EvnovexZip(strFile, s, strFile, baseDir);
                s.Finish();
                s.Close();

                return "ok!";
            }
            catch (Exception e)
            {
                // Any error during the walk, such as a locked file, ends the archive here; the
                // partly written file is not removed.
                return "err!" + e.Message;
            }
        }



        /// <summary>
        /// 压缩文件 不用调用它 用WjwZip
        /// </summary>
        /// <param name="strFile"></param>
        /// <param name="s"></param>
        /// <param name="staticFile"></param>
        static private void _EvnovexZip(string strFile, ZipOutputStream s, string staticFile, string subDir)
        {


            // The trailing separator lets recursive calls treat every folder path the same way.
            if (strFile[strFile.Length - 1] != Path.DirectorySeparatorChar) strFile += Path.DirectorySeparatorChar;
            // One CRC object serves every file in this folder and is reset before each use.
            Crc32 crc = new Crc32();
            // Files and subfolders are taken in the order the file system lists them, so entry
            // order is not sorted. Empty folders produce no entries.
            string[] filenames = Directory.GetFileSystemEntries(strFile);
            foreach (string file in filenames)
            {
                if (Directory.Exists(file))
                {
                    // Recursion keeps the same base and prefix, so names stay relative to the top
                    // folder at every depth.
                    _EvnovexZip(file, s, staticFile, subDir);
                }

                else // 否则直接压缩文件
                {
                    //打开压缩文件
                    using (FileStream fs = File.OpenRead(file))
                    {
                        // Each file is read whole into memory before it is written, so memory use
                        // grows with the largest file.
                        byte[] buffer = new byte[fs.Length];
                        fs.Read(buffer, 0, buffer.Length);
                        // The base ends with a separator, so the cut starts right after it: base
                        // "C:\data\" and file "C:\data\sub\a.txt" give "sub\a.txt".
                        string tempFile = file.Substring(staticFile.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                        ZipEntry entry = new ZipEntry(subDir + tempFile);

                        // Entries get the current time, not the file's own modification time.
                        entry.DateTime = DateTime.Now;
                        entry.Size = fs.Length;

                        fs.Close();

                        crc.Reset();
                        crc.Update(buffer);

                        // Size and CRC are set before PutNextEntry so they are stored in the
                        // entry's header.
                        entry.Crc = crc.Value;
                        s.PutNextEntry(entry);

                        s.Write(buffer, 0, buffer.Length);


                        //加入计数
                        EvnovexZipCount++;
                        if (EvnovexZipEventHandler != null)
                        {
                            // The handler gets the full disk path and the running count after the
                            // file's data is written.
                            EvnovexZipEventHandler(file, EvnovexZipCount);
                        }

                    }//关闭压缩文件
                }

            }
        }

        /// <summary>
        /// 返回压缩包中文件数量
        /// </summary>
        /// <param name="strZipPath">包地址</param>
        /// <returns></returns>
        static public int ZipBarFilesCount(string strZipPath)
        {
            // Counting also resets the shared progress count to 0.
            EvnovexZipCount = 0;
            Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(strZipPath);
            // Count covers every entry the archive lists, folder entries included.
            int c = zip.Count;
            zip.Dispose();
            return c;
        }
        
        #endregion




    }










	/// <summary>
	/// 读大文件类
	/// </summary>
	public class EvnovexReadCsv : IDisposable
	{
		/// <summary>
		/// Stays null when the file does not exist, because the constructor returns before opening
		/// it.
		/// </summary>
		private StreamReader reader;
		/// <summary>
		/// Lines that do not match this pattern are skipped; an empty pattern keeps every non-blank
		/// line.
		/// </summary>
		private string Regex = "";
		private string Filename = "";
		private char Part = ',';
		private char Quote = '"';
		private bool IsGbk = false;

		public EvnovexReadCsv(string file, string regex = "", bool isGbk = false, char part = ',', char quote = '"')
		{
			if (!File.Exists(file)) return;
			Filename = file;
			Regex = regex;
			Part = part;
			Quote = quote;
			IsGbk = isGbk;

			Encoding encd = Encoding.UTF8;
			if (IsGbk)
			{
				// On .NET Core this lookup needs a code-page encoding provider registered before
				// it is called.
				encd = Encoding.GetEncoding("GBK");	
			}
			// The reader stays open from construction until Dispose, across any number of
			// enumerations.
			reader = new StreamReader(Filename, encd);

		}

		/// <summary>
		/// A public GetEnumerator is enough for foreach, which is how callers walk the rows.
		/// </summary>
		public IEnumerator<List<string>> GetEnumerator()
		{
			// Each enumeration rewinds the stream and reads it through a new reader, so no text
			// buffered by an earlier pass is left and a BOM is skipped again.
			if (reader.BaseStream.Position != 0)
			{
				reader.BaseStream.Position = 0;
				reader = new StreamReader(reader.BaseStream, reader.CurrentEncoding);
			}

			string csvStr;


			while ((csvStr = reader.ReadLine()) != null)
			{
				// Lines holding only whitespace are skipped before any filter.
				if (csvStr.Trim() == "")
				{
					continue;
				}

				if (string.IsNullOrWhiteSpace(Regex) == false)
				{
					// The pattern is tested on the raw line before it is split, so it can match
					// across column boundaries.
					if (!EvnovexPhp.preg_match(Regex, csvStr)) continue;
				}


				// Each physical line is split on its own, so a quoted field that spans two lines
				// comes back as two rows.
				yield return EvnovexIo.Csv2List(csvStr, Part, Quote);
			}
		}

		public void Dispose()
		{
			reader.Close();
		}
	}


	/// <summary>
	/// 按行搜索文件 
	/// 查找时 文件行数可不限
	/// </summary>
	public class EvnovexReadRows : IDisposable
	{
		StreamReader reader;
		private string Regex = "";
		private bool IsGbk = false;
		private string Filename = "";
		/// <summary>
		/// The default pattern ".+" drops empty lines; passing an empty pattern returns every line,
		/// blank ones included.
		/// </summary>
		public EvnovexReadRows(string file, string regex = @".+", bool isGbk = false)
		{
			if (!File.Exists(file)) return;
			Filename = file;
			Regex = regex;
			IsGbk = isGbk;
			Encoding encd = Encoding.UTF8;
			if (IsGbk)
			{
				encd = Encoding.GetEncoding("GBK");
			}
			reader = new StreamReader(Filename, encd);
		}

		public IEnumerator<string> GetEnumerator()
		{
			// Enumerating again rewinds to the start, just as EvnovexReadCsv does.
			if (reader.BaseStream.Position != 0)
			{
				reader.BaseStream.Position = 0;
				reader = new StreamReader(reader.BaseStream, reader.CurrentEncoding);
			}

			string str;
			while ((str = reader.ReadLine()) != null)
			{
				// A line is kept when there is no pattern or when the pattern matches.
				if ((string.IsNullOrWhiteSpace(Regex) == false) && (EvnovexPhp.preg_match(Regex, str) == false))
					continue;
				yield return str;
			}
		}

		public void Dispose()
		{
			reader.Close();
		}
	}

	/// <summary>
	/// 联合目录打开为一个文件夹
	/// 可文件查找  @"^[a-zA-Z]{5}[0-9]{3}\.log$"
	/// 可行字查找  @"^\s*$" 直接是字符串
	/// </summary>
	public class EvnovexCat
	{
		/// <summary>
		/// For a folder search this is whatever Find returns, which is null when the folder is
		/// missing.
		/// </summary>
		public string[] Files;
		/// <summary>
		/// Holds the header line of the file being read when outRow1 is set; RowToKvs splits it
		/// into column names.
		/// </summary>
		public string Row1_Content = "";//取Row1时用来当标识
		/// <summary>
		/// Set as each file is opened, so during enumeration it names the file the current line
		/// came from.
		/// </summary>
		public string NowFileName = "";//取行时的挂标文件名
		/// <summary>
		/// Total rows counted by finished files, added to after each file is read.
		/// </summary>
		public long RowsCount = 0;
		private Encoding encd;
		//行搜索
		private bool OutRow1 = false;
		private string Regex = "";

		//订单时不用迭时就可取的到结果值
		private string RowTxt = "";
		//当前行访问器
		private EvnovexKvs CsvKvs = null;


		/// <summary>
		/// A string with a comma is a list of files, any other string is a folder searched with
		/// findName, and any other sequence is a list of paths whose items pass only if they are
		/// existing files.
		/// </summary>
		public EvnovexCat(IEnumerable starPath, string findName = "*", string rowRegex = "", bool outRow1 = false, bool isGbk = false)
		{
			OutRow1 = outRow1;
			Regex = rowRegex;

			encd = Encoding.UTF8;
			if (isGbk)
			{
				encd = Encoding.GetEncoding("GBK");
			}

			if (starPath is string)
			{
				string path = starPath.ToString();
				//判断是否是文件?1.txt,2.txt,3.txt看起来是字符串其实是文件列表
				if (path.IndexOf(',') > 0)
				{
					List<string> _fds = EvnovexIo.Csv2List(path);
					// List items that are not existing files are dropped without an error.
					_fds.RemoveAll(fd => !File.Exists(fd));//不是文件或不存在的扔掉
					Files = _fds.ToArray();
				}
				else
				{
					// A folder is searched recursively and sorted by path, so files are read in
					// path order.
					Files = EvnovexFiles.Find(path, findName);
				}
			}
			else
			{
				List<string> _fd = new List<string>();
				foreach (object fd in starPath)
				{
					string p = fd.ToString();
					if (File.Exists(p)) _fd.Add(p);
				}
				Files = _fd.ToArray();
			}
		}

		public IEnumerator<string> GetEnumerator()
		{
			//扫描文件
			foreach (string file in Files)
			{
				// Set before the first line is read, so callers can see which file each yielded
				// line belongs to.
				NowFileName = file;
				using StreamReader reader = new StreamReader(file, encd);
				// Counts yielded lines in this file, plus the header when one is taken.
				long count = 0;
				//扫描一个文件的行
				while ((RowTxt = reader.ReadLine()) != null)
				{
					// With outRow1 set, the first line of each file is kept as the header and not
					// yielded, and the row filter does not apply to it.
					if (OutRow1 && count == 0)
					{
						count++;
						// A blank line resets the count, so the next line is tried as the header:
						// blank, blank, "id,name" makes "id,name" the header.
						if (string.IsNullOrWhiteSpace(RowTxt)) count = 0;
						Row1_Content = RowTxt;
						continue;
					}

					//判断是否包含关键字
					if (!string.IsNullOrWhiteSpace(Regex) && EvnovexPhp.preg_match(Regex, RowTxt) == false)
						continue;

					// Only lines that pass the filter are counted.
					count++;
					yield return RowTxt;
				}
				reader.Close();
				// RowsCount counts only yielded rows plus each header, and it builds up across
				// enumerations. A file left by breaking out early is closed but not counted.
				RowsCount += count;
			}
		}

		/// <summary>
		/// 数组转 复合列名数组(效率不高) 
		/// key => value
		/// </summary>
		/// <param name="headArr">列名数组</param>
		/// <param name="part">默认分隔符,</param>
		/// <param name="quote">默认引用符"</param>
		/// <returns></returns>
		public EvnovexKvs RowToKvs(List<string> headArr, char part = ',', char quote = '"')
		{
			//为扩展插入防 或比较关键字模块加
			if (CsvKvs == null) CsvKvs = new EvnovexKvs(null);

			//初始化
			if (headArr == null) headArr = EvnovexIo.Csv2List(Row1_Content, part, quote);//分解列
			//分解行
			List<string> valArr = EvnovexIo.Csv2List(RowTxt, part, quote);//分解行
			// The same EvnovexKvs instance is returned on every call. With no head list given, the
			// header from Row1_Content is split again on each call.
			CsvKvs.Array_combine(headArr, valArr);

			return CsvKvs;
		}
	}


	/// <summary>
	/// 文本化Append日志 或记录 或CSV类
	/// </summary>
	public class EvnovexWriteLines : IDisposable
	{

		StreamWriter Fsw;
		//分隔符
		char Part = ',';
		char Quote = '"';
		/// <summary>
		/// "gbk" selects GBK, "bom" selects UTF-8 with a byte-order mark, and any other value gives
		/// UTF-8 with no mark; the comparison ignores letter case.
		/// </summary>
		string EncdStr = "utf-8";

		//文件
		string FileCsv = "";


		public EvnovexWriteLines(string filename, bool append = false, string encdStr = "", char part = ',', char quote = '"')
		{
			FileCsv = filename;
			EncdStr = encdStr;
			Part = part;
			Quote = quote;

			//GBK为中文字符
			System.Text.Encoding encd = new System.Text.UTF8Encoding(false);
			// On .NET Core the GBK lookup needs a code-page encoding provider registered
			// beforehand.
			if (EncdStr.ToLower() == "gbk")
			{
				encd = System.Text.Encoding.GetEncoding("GBK");
			}

			//Append
			if (append)
			{
				// Append adds to the end of an existing file or creates it if missing.
				Fsw = new StreamWriter(FileCsv, true, encd);
			}
			else//Create
			{
				// Without append, an existing file is cut to zero length.
				Fsw = new StreamWriter(FileCsv, false, encd);
			}

			//Windows文件格式 BOM
			if (EncdStr.ToLower() == "bom" && !append)
			{
				// The mark is written only for a new or truncated file, so appending never puts
				// one in the middle of a file.
				byte[] UTF8_BOM = { 239, 187, 191 };
				// The writer's UTF-8 writes no BOM of its own, so these bytes go straight to the
				// file, ahead of the first line.
				Fsw.BaseStream.Write(UTF8_BOM, 0, UTF8_BOM.Length);
			}
		}


        //写文件更新时间
        public static int PutLog(string file, string mess, string ymd = "")
        {
            // An empty stamp is replaced by the current time in "Y-m-d H:i:s" form.
            if (ymd == "") ymd = EvnovexPhp.date("Y-m-d H:i:s");
            // "-" is replaced by blank padding as wide as the "Y-m-d H:i:s" stamp, so continuation
            // lines line up under stamped ones.
            if (ymd == "-") ymd = "                   ";
            // Lines end with "\n" on every platform, not the system's line ending.
            string txt = ymd + " " + mess + "\n";
            // AppendAllText creates the file when it does not exist.
            File.AppendAllText(file, txt);
            // The whole file is read back to return its line count after the append, so each call
            // costs a full read of the log.
            return File.ReadAllLines(file).Length;
        }

		/// <summary>
		/// 向写手柄放一行
		/// </summary>
		/// <param name="line"></param>
		public void PutRow(string line)
		{
			// WriteLine ends with the writer's default line ending, which is the platform's,
			// unlike PutLog's fixed "\n".
			Fsw.WriteLine(line);
			Fsw.Flush();//防冲写数据当次没写入
		}



		/// <summary>
		///  向写手柄放一列
		/// </summary>
		/// <param name="str"></param>
		public void PutCol(string str)
		{
			// The value is trimmed and written with no separator or line end, so the caller adds
			// those.
			Fsw.Write(str.Trim());
			Fsw.Flush();//防冲写数据当次没写入
		}


		/// <summary>
		/// 向写手柄放一个数据块 Var to Csv 要写 多列好一次操作
		/// </summary>
		/// <param name="list"></param>
		public void PutCsv(IEnumerable list)
		{
			// The list is joined into one CSV line with this writer's separator and quote
			// characters.
			string line = EvnovexIo.List2Csv(list, Part, Quote);
			Fsw.WriteLine(line);
			Fsw.Flush();//防冲写数据当次没写入
		}

		/// <summary>
		/// 关闭写手柄
		/// </summary>
		/// <param name="setApache">设为真时写完成后需要改变拥有者 windows下无效</param>
		public void Close(bool setApache = false)
		{
			if (setApache)
			{
				try
				{
					// chown is started directly, not through a shell, and each argument goes in as
					// a separate list item, so a path with spaces stays one argument.
					ProcessStartInfo psi = new ProcessStartInfo("chown");
					psi.UseShellExecute = false;
					psi.ArgumentList.Add("apache:apache");
					psi.ArgumentList.Add(FileCsv);
					using (Process p = Process.Start(psi))
					{
						// Waiting makes the ownership change finish before the writer is closed.
						p?.WaitForExit();
					}
				}
				catch (Exception)
				{
				}
			}
			// Every Put method flushes, so all data is already on disk when the owner changes;
			// closing only releases the handle.
			Fsw.Close();
		}


		public void Dispose()
		{
			Fsw.Close();
		}
	}

	/// <summary>
	/// 读shell行
	/// </summary>
	public class EvnovexReadShell
	{
		string Regex = "";
		Process process;
		string Cmd = "";
		/// <summary>
		/// The shell starts and gets the command inside the constructor, so the command runs
		/// whether or not the output is ever enumerated.
		/// </summary>
		public EvnovexReadShell(string cmd, string regex = @".+")
		{
			Cmd = cmd;
			Regex = regex;


			string termialName = "";
			// The first word of the OS version string, such as "Unix" or "Microsoft", decides
			// which shell to start.
			string osVersionStr = System.Environment.OSVersion.VersionString;
			int spW = osVersionStr.IndexOf(" ");
			string osVersionStrHead = osVersionStr.Substring(0, spW);
			if ("Unix" == osVersionStrHead || "Linux" == osVersionStrHead)
			{
				termialName = "bash";
			}
			if ("Windows" == osVersionStrHead || "Microsoft" == osVersionStrHead)
			{
				termialName = "cmd.exe";
			}

			// Any other system name fails construction with an exception.
			if (termialName == "")
				throw new Exception("未知的操作系统(" + osVersionStr + ")!");


			//开始执行
			process = new Process();
			process.StartInfo.FileName = termialName;
			process.StartInfo.UseShellExecute = false;
			process.StartInfo.RedirectStandardInput = true;
			process.StartInfo.RedirectStandardOutput = true;
			process.StartInfo.RedirectStandardError = true;
			process.StartInfo.CreateNoWindow = true;
			process.Start();
			process.BeginErrorReadLine();//错误输出要读走, 否则写满管道后命令卡住
			// The command and "exit" are sent as two lines, so the shell runs the command, exits,
			// and its output stream ends, which ends the enumeration.
			process.StandardInput.WriteLine(cmd);
			//发送exit 让shell结束
			process.StandardInput.WriteLine(@"exit");
		}

		/// <summary>
		/// A single pass is possible, because the finally block below releases the process.
		/// </summary>
		public IEnumerator<string> GetEnumerator()
		{
			string str = null;
			// Output is read until the shell exits. Stopping the enumeration early ends the shell
			// and its command; either way the process is waited on and released, so a second pass
			// reads nothing.
			if (process == null) yield break;
			try
			{
				while ((str = process.StandardOutput.ReadLine()) != null)
				{
					// Lines not matching the pattern are dropped; the default ".+" drops empty
					// lines.
					if ((string.IsNullOrWhiteSpace(Regex) == false) && EvnovexPhp.preg_match(Regex, str) == false)
						continue;
					yield return str;
				}
			}
			finally
			{
				// A non-null last line means the loop was left before the output ended, so the
				// shell is killed together with its child processes.
				if (str != null) process.Kill(true);
				// Waiting for exit before closing the streams makes sure the shell has ended when
				// the enumeration finishes.
				process.WaitForExit();
				process.StandardOutput.Close();
				process.StandardInput.Close();
				process.Dispose();
				process = null;
			}
		}
	}

}
