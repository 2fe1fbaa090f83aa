/*
 * Presents several root folders from a Profile as one merged drive by implementing Dokan's
 * callback interface. Each call maps a virtual path to a real path under one root and runs the
 * operation with System.IO, returning 0 or a negated Win32 error code. RootSelectHelper finds
 * which root already holds a file or directory, and RootSelectManager picks the root for new ones.
 * CreateFile puts open FileStreams in a dictionary keyed by a number stored in
 * DokanFileInfo.Context; the read, write, flush and length calls look them up there, and Cleanup
 * or CloseFile remove and close them. FindFiles fills a listing cache and a per-entry cache, and
 * both are cleared by any watcher event and by the calls that change the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using Dokan;
using RealtimeTrace;
using WinMergeFS.Common;

namespace WinMergeFS.API
{
    /// <summary>
    /// Shared state is reached both from Dokan callbacks and from FileSystemWatcher event threads,
    /// so the dictionaries below are only read or changed while holding the lock object paired with
    /// them.
    /// </summary>
    class FSOperations : DokanOperations
    {
        /// <summary>
        /// Last handle number given out. CreateFile pre-increments it, so the first opened file
        /// gets 1. It is read and changed only under _handles_lock.
        /// </summary>
        private ulong _count;
        /// <summary>
        /// Source of the Roots list. A root's index in that list is the root id that the helper,
        /// the manager and every method here use, and each root carries RootPath and ReadOnly.
        /// </summary>
        private Profile _profile;
        /// <summary>
        /// Consulted only when a new file or directory is made, to choose the root it goes into.
        /// </summary>
        private RootSelectManager _rootselectmanager;
        /// <summary>
        /// Answers which root holds an existing file or directory and what its real path is. It
        /// also supplies the disk space figures.
        /// </summary>
        private RootSelectHelper _rootselecthelper;
        /// <summary>
        /// Debug log delegate. It is called at the start of most operations and on many return
        /// paths.
        /// </summary>
        private LoggerEventHandler _logger;
        /// <summary>
        /// Watchers in the same order as Profile.Roots, so fsw[x] watches Roots[x].
        /// </summary>
        private List<FileSystemWatcher> fsw;
        /// <summary>
        /// Directory listings keyed by the exact path FindFiles was called with. An empty list is
        /// stored too, so a later cache hit on a folder that was empty or absent still returns
        /// ERROR_FILE_NOT_FOUND.
        /// </summary>
        private Dictionary<string, ArrayList> _cache;
        /// <summary>
        /// Per-entry cache keyed by the entry's virtual path, filled as a side effect of
        /// FindFiles. GetFileInformation reads it before touching the disk.
        /// </summary>
        private Dictionary<string, FileInformation> _cache_files;
        /// <summary>
        /// Guards _cache. ClearCache and FindFiles take it separately from _cache_files_lock and
        /// never hold both at once.
        /// </summary>
        private object _cache_lock;
        /// <summary>
        /// Guards _cache_files.
        /// </summary>
        private object _cache_files_lock;
        /// <summary>
        /// Open streams keyed by the number stored in DokanFileInfo.Context. The lock guards every
        /// lookup, Add and Remove, and the _count that numbers the handles.
        /// </summary>
        private Dictionary<ulong, FileStream> _handles;
        /// <summary>
        /// Guards _handles and _count together, so taking a handle number and registering the
        /// stream happen as one step.
        /// </summary>
        private object _handles_lock;

       
        /// <summary>
        /// Builds the helpers from the profile and starts one watcher per root, then creates the
        /// locks and the empty caches. Any failure is traced with the constructor arguments and
        /// rethrown, so no half-built instance is returned.
        /// </summary>
        public FSOperations(Profile Profile, LoggerEventHandler Logger)
        {
            try {

                _profile = Profile;
                _logger = Logger;
                _rootselectmanager = new RootSelectManager( _profile , _logger);
                _rootselecthelper = new RootSelectHelper(_profile);
                _logger("FSOp: Creating class",LogLevel.Debug);
                // init filewatchers
                fsw = new List<FileSystemWatcher>();
                // Roots[x] and fsw[x] line up because the watcher is added before it is indexed
                // with the same x.
                for (int x = 0; x < Profile.Roots.Count; x++)
                {
                    // One watcher per root, subfolders included. Any change in any root, including
                    // changes made through this drive, invalidates every cached listing. Watcher
                    // events come on thread-pool threads, which is why the caches are only touched
                    // under their locks.
                    fsw.Add(new FileSystemWatcher(Profile.Roots[x].RootPath));
                    fsw[x].Changed += new FileSystemEventHandler(FSOperations_Changed);
                    fsw[x].Created += new FileSystemEventHandler(FSOperations_Created);
                    fsw[x].Deleted += new FileSystemEventHandler(FSOperations_Deleted);
                    fsw[x].Renamed += new RenamedEventHandler(FSOperations_Renamed);
                    fsw[x].IncludeSubdirectories = true;
                    fsw[x].EnableRaisingEvents = true;
                }

                // init cache
                if (_cache_lock == null) { _cache_lock = new object(); }
                if (_cache_files_lock == null) { _cache_files_lock = new object(); }
                if (_handles_lock == null) { _handles_lock = new object(); }            
                if (_cache == null) {lock (_cache_lock) {_cache = new Dictionary<string, ArrayList>();}}
                if (_cache_files == null) {lock (_cache_files_lock) {_cache_files = new Dictionary<string, FileInformation>();} }
                if (_handles == null) { _handles = new Dictionary<ulong, FileStream>(); }

                _logger("FSOp: Cache initialised", LogLevel.Debug);

                // Starts numbering at zero, so the first handle CreateFile hands out is 1.
                _count = 0;
            }
            catch(Exception Ex)
            {
                TraceFactory.InsertTrace(this, Ex, new object[] { Profile, Logger });
                // bubble
                throw;
            }
        }

        /// <summary>
        /// Drops every cached listing and every cached entry. It is called from watcher threads and
        /// after each call here that changes the disk, so the next FindFiles or GetFileInformation
        /// reads the roots again.
        /// </summary>
        private void ClearCache()
        {
            _logger("FSOp: Filesystem change detected, clearing cache.",LogLevel.Debug);
            lock(_cache_lock)
            {
                _cache.Clear();
            }
            lock (_cache_files_lock)
            {
                _cache_files.Clear();
            }
        }

        /// <summary>
        /// The Renamed, Deleted, Created and Changed handlers ignore the event details. Any change
        /// anywhere in any root clears all cached data.
        /// </summary>
        private void FSOperations_Renamed(object sender, RenamedEventArgs e)
        {
            ClearCache();
        }

        private void FSOperations_Deleted(object sender, FileSystemEventArgs e)
        {
            ClearCache();
        }

        private void FSOperations_Created(object sender, FileSystemEventArgs e)
        {
            ClearCache();
        }

        private void FSOperations_Changed(object sender, FileSystemEventArgs e)
        {
            ClearCache();
        }

        /// <summary>
        /// Opens or creates a file and registers its stream. It first decides whether the name is
        /// the drive root, a directory or a file. From the FileMode and whether the file already
        /// exists, it then decides between creating it in a root chosen by RootSelectManager and
        /// opening it in the root that holds it. The real path is then opened with the caller's
        /// mode, access and share, and the stream is stored under a new handle number in
        /// info.Context.
        /// </summary>
        public int CreateFile(string filename, FileAccess access, FileShare share, FileMode mode, FileOptions options, DokanFileInfo info)
        {
            _logger("FSOp: CreateFile: FN: " + filename + ", Access: " + access + ", Share: " + share + ", Mode: " + mode +", IsDirectoy: "+info.IsDirectory, LogLevel.Debug);
            try
            {                
                int rootid;
                bool create = false;
                string realfilename;
                int slaveid;
                int i;
                FileStream f;

                // Cleared first, so a call that fails before a stream is registered leaves no
                // handle number for ReadFile or WriteFile to find.
                info.Context = null;

                // The empty name is the drive's root folder. Success is reported and no stream is
                // opened, so Context stays null.
                if (filename.Equals(""))
                {
                    return 0;
                }
                else if (_rootselecthelper.GetDirectoryRoot(filename) >= 0) // file is a directory
                {
                    info.IsDirectory = true;
                    _logger("                  <-- 0, IsDirectory", LogLevel.Debug);
                    return 0;
                }                
                else
                {
                    rootid = _rootselecthelper.GetFileRoot(filename);
                }
                // read/write
                if (mode == FileMode.CreateNew)
                {
                    // create a new file, dont create if already present
                    if (rootid >= 0)
                    {
                        _logger("                  <-- ERROR_ALREADY_EXISTS", LogLevel.Debug);
                       return -Win32FileError.ERROR_ALREADY_EXISTS;
                    }
                    create = true;                  
                }
                else if (mode == FileMode.Create)
                {
                    // create file, overwrite if present
                    if (rootid < 0)
                    {
                        create = true;
                    }                    
                }
                else if (mode == FileMode.OpenOrCreate)
                {
                    if (_rootselecthelper.GetFileRoot(filename) < 0)
                    {
                        create = true; // file not found, create new one.
                    }
                }
                if (create)
                {
                    // A negative id means no root was chosen for the new file, which is reported
                    // as access denied.
                    slaveid = _rootselectmanager.GetRootForCreateOP(filename);                


                    if (slaveid < 0)
                    {
                        return -Win32FileError.ERROR_ACCESS_DENIED;
                    }                  

                    // Parent folders must exist in the chosen root before File.Open can create the
                    // file there. For example, "\a\b\c.txt" going to root 2 first creates
                    // Roots[2].RootPath + "\a\b".
                    CreateNeededSubDirs(filename, slaveid);
                    // Plain concatenation: RootPath "D:\r1" and "\a\c.txt" give "D:\r1\a\c.txt".
                    realfilename = _profile.Roots[slaveid].RootPath + filename;                  
                    
                }
                else  // open existing file
                {
                    // The file is in no root. The parent path is checked to tell a missing file in
                    // an existing folder (ERROR_FILE_NOT_FOUND) from a missing folder
                    // (ERROR_PATH_NOT_FOUND).
                    if (rootid < 0)
                    {
                        // Cuts off the last path segment, so "\a\b\c.txt" becomes "\a\b".
                        realfilename = filename.Remove(filename.LastIndexOf("\\"));
                        for (i = 0; i < _profile.Roots.Count; i++)
                        {
                            if (_rootselecthelper.GetDirectoryRoot(realfilename) >= 0)
                            {
                                _logger("                  <-- ERROR_FILE_NOT_FOUND", LogLevel.Debug);
                                return -Win32FileError.ERROR_FILE_NOT_FOUND;
                            }
                        }
                        _logger("                  <-- ERROR_PATH_NOT_FOUND", LogLevel.Debug);
                        return -Win32FileError.ERROR_PATH_NOT_FOUND;
                    }
                    // Create and Truncate cut the existing file, which a read-only root refuses.
                    if (_profile.Roots[rootid].ReadOnly && (mode == FileMode.Create || mode == FileMode.Truncate))
                    {
                        return -Win32FileError.ERROR_ACCESS_DENIED;
                    }
                    // An existing file is opened in the root that holds it, and the helper builds
                    // its real path.
                    realfilename = _rootselecthelper.GetFilePath(filename, rootid);
                }
                // From here the real path is opened with File.Open. Its exceptions are turned into
                // Win32 codes by the catch clauses below.
                _logger("                  --> " + realfilename, LogLevel.Debug);
                // reaching at this point, a file is going to be opened/created
                f = File.Open(realfilename, mode, access, share);


                // Incrementing and adding under one lock keeps two concurrent opens from getting
                // the same number and so from colliding in _handles.
                lock (_handles_lock)
                {
                    info.Context = ++_count;
                    _handles.Add(_count, f);
                }
                // Only a new file makes the cached listings stale here. The watchers would also
                // clear them, but their events arrive later on another thread.
                if (create)
                {
                    ClearCache();
                }
                _logger("                  <-- 0, opened", LogLevel.Debug);
                return 0;
            }
            catch (DirectoryNotFoundException)
            {
                // DirectoryNotFoundException and FileNotFoundException derive from IOException.
                // They must stay above the IOException catch, or they would be reported as sharing
                // violations.
                _logger("                  <-- ERROR_PATH_NOT_FOUND", LogLevel.Debug);
                return -Win32FileError.ERROR_PATH_NOT_FOUND;
            }
            catch (FileNotFoundException)
            {
                _logger("                  <-- ERROR_FILE_NOT_FOUND", LogLevel.Debug);
                return -Win32FileError.ERROR_FILE_NOT_FOUND;
            }
            catch (UnauthorizedAccessException)
            {
                _logger("                  <-- ERROR_ACCESS_DENIED", LogLevel.Debug);
                return -Win32FileError.ERROR_ACCESS_DENIED;
            }
            catch (IOException)
            {
                // Every other IOException, such as a file locked by another process, is reported
                // as a sharing violation.
                _logger("                  <-- ERROR_SHARING_VIOLATION", LogLevel.Debug);
                return -Win32FileError.ERROR_SHARING_VIOLATION;
            }
            catch (Exception Ex)
            {
                TraceFactory.InsertTrace(this, Ex, new object[] { filename, access, share, mode, options, info });
                // Anything unexpected is traced with the call's arguments and reported as -1.
                return -1;
            }
        }

        /// <summary>
        /// Reports whether the folder exists in any root and gives the call a context number. No
        /// stream or other state is kept for a directory.
        /// </summary>
        public int OpenDirectory(string filename, DokanFileInfo info)
        {
            try
            {
                // OpenDirectory uses post-increment, so right after a CreateFile the context it
                // stores equals that file's number. Directory contexts are never added to
                // _handles; Cleanup and CloseFile tell them apart by IsDirectory.
                lock (_handles_lock) { info.Context = _count++; }
                // A null name is treated as the drive root.
                if (filename == null)
                    filename = "";
                // One root holding the folder is enough for success.
                if(_rootselecthelper.GetDirectoryRoot(filename) >= 0)
                    return 0;
                return -Win32FileError.ERROR_PATH_NOT_FOUND;
            }
            catch (Exception Ex)
            {
                TraceFactory.InsertTrace(this, Ex, new object[] { filename, info });
                return -1;
            }
        }

        /// <summary>
        /// Creates a directory in one root chosen by RootSelectManager, and only if no root already
        /// has a directory of that name.
        /// </summary>
        public int CreateDirectory(string filename, DokanFileInfo info)
        {
            try
            {
               if (_rootselecthelper.GetDirectoryRoot(filename) < 0)
               {
                   // The cache is cleared before the directory exists. The watcher on that root
                   // clears it again once the creation is seen.
                   ClearCache();
                   Directory.CreateDirectory(_profile.Roots[_rootselectmanager.GetRootForCreateOP(filename,true)].RootPath + filename);
                   return 0;
               }
                return -Win32FileError.ERROR_ALREADY_EXISTS;
            }
            catch (Exception Ex)
            {
                TraceFactory.InsertTrace(this, Ex, new object[] { filename, info });
                return -1;
            }
        }

        /// <summary>
        /// Final step of a handle's life before CloseFile. For a file it closes the stream and,
        /// when DeleteOnClose is set, deletes the file. For a directory marked DeleteOnClose it
        /// deletes every copy recursively.
        /// </summary>
        public int Cleanup(string filename, DokanFileInfo info)
        {
            _logger("FSOp: Cleanup: " + filename + ", Delete: " + info.DeleteOnClose + ", IsDirectory: "+info.IsDirectory, LogLevel.Debug);
            try
            {
                int i;
                FileStream f;

                if (info.IsDirectory)
                {
                    if (info.DeleteOnClose)
                    {                       
                        // Roots are handled in index order. If a later root holding the folder is
                        // read-only, the copies in earlier writable roots have already been
                        // deleted when ACCESS_DENIED is returned.
                        for (i=0; i < _profile.Roots.Count; i++)
                        {
                            if (Directory.Exists(_profile.Roots[i].RootPath + filename))
                            {
                                if (_profile.Roots[i].ReadOnly)
                                {
                                    return -Win32FileError.ERROR_ACCESS_DENIED;
                                }
                                // The recursive flag removes whatever the copy still contains.
                                Directory.Delete(_profile.Roots[i].RootPath + filename, true);
                                ClearCache();
                            }
                           
                        }
                    }                   
                }
                else 
                {
                    // close if still open
                    f = null;
                    // The stream is removed under the lock but closed after the lock is released,
                    // so a slow Close does not hold up other handle lookups.
                    lock (_handles_lock)
                    {
                        if (info.Context != null && _handles.TryGetValue((ulong)info.Context, out f))
                            _handles.Remove((ulong)info.Context);
                    }
                    // The stream is closed before any delete, so this drive's own open stream
                    // cannot block File.Delete.
                    if (f != null)
                        f.Close();

                    // DeleteFile only checks the root. The file is actually removed here, once the
                    // handle is closed.
                    if (info.DeleteOnClose)
                    {                       
                        if (_profile.Roots[_rootselecthelper.GetFileRoot(filename)].ReadOnly)
                        {
                            return -Win32FileError.ERROR_ACCESS_DENIED;

                        }
                        File.Delete(_rootselecthelper.GetFilePath(filename));
                        ClearCache();
                        
                    }
                }                              
               
                return 0;
            }
            catch(UnauthorizedAccessException )
            {                
                // Access errors from Directory.Delete or File.Delete come back as
                // ERROR_ACCESS_DENIED, and other IO errors as sharing violations.
                return -Win32FileError.ERROR_ACCESS_DENIED;
            }
            catch (IOException)
            {
                return -Win32FileError.ERROR_SHARING_VIOLATION;
            }
            catch (Exception Ex)
            {
                TraceFactory.InsertTrace(this, Ex, new object[] { filename, info });
                return -1;
            }
        }

        /// <summary>
        /// Removes and closes the file's stream if Cleanup has not already done so. After Cleanup
        /// the lookup finds nothing, so a second close changes nothing. It returns 0 in every case.
        /// </summary>
        public int CloseFile(string filename, DokanFileInfo info)
        {
            _logger("FSOp: CloseFile: " + filename + ", IsDirectory: " + info.IsDirectory, LogLevel.Debug);
            FileStream f;

            // Directory contexts are skipped because OpenDirectory never adds them to _handles.
            if (!info.IsDirectory)
            {
                // close open sessions
                f = null;
                lock (_handles_lock)
                {
                    if (info.Context != null && _handles.TryGetValue((ulong)info.Context, out f))
                        _handles.Remove((ulong)info.Context);
                }
                if (f != null)
                    f.Close();
            }
            return 0;
        }

        /// <summary>
        /// Reads from the handle's stream at the given offset. With a null Context it returns -1
        /// without reading.
        /// </summary>
        public int ReadFile(string filename, byte[] buffer, ref uint readBytes, long offset, DokanFileInfo info)
        {
           
            if (info.Context != null)
            {
                _logger("FSOp: ReadFile: "+filename, LogLevel.Debug);
                try
                {
                    FileStream fs;

                 // The lock covers only the lookup. Seek and Read then run on the stream outside
                 // it.
                 lock (_handles_lock) { _handles.TryGetValue((ulong)info.Context, out fs); }
                 // If no stream is registered under the number, 0 is returned and readBytes is
                 // left as it was.
                 if (fs != null)
                 {

                    // Read asks for a whole buffer and reports what it actually got. A 4096-byte
                    // buffer with 1000 bytes left gives readBytes 1000, and at end of file it
                    // gives 0.
                    fs.Seek(offset, SeekOrigin.Begin);
                    readBytes = (uint)fs.Read(buffer,0, buffer.Length);
                 }


                 return 0;
                }
                catch (IOException )
                {
                    return -Win32FileError.ERROR_SHARING_VIOLATION;
                }
                catch (Exception Ex)
                {
                    TraceFactory.InsertTrace(this, Ex, new object[] { filename, buffer, readBytes, offset, info });
                    return -1;
                }
            }
            else
                return -1;
        }

        /// <summary>
        /// Writes the whole buffer at the offset into the handle's stream and then clears the
        /// cache, because the file's size and times have changed. A null Context makes the unboxing
        /// cast throw, and the general catch turns that into -1.
        /// </summary>
        public int WriteFile(string filename, byte[] buffer, ref uint writtenBytes, long offset, DokanFileInfo info)
        {
            _logger("FSOp: WriteFile: " + filename +", Offset:"+offset+", Bufferlength: "+buffer.Length, LogLevel.Debug);

            try
            {
                FileStream fs;
                lock (_handles_lock) { _handles.TryGetValue((ulong)info.Context, out fs); }
                if (fs != null)
                {
                    // An offset of -1 means append, so the position goes to the current end of the
                    // stream.
                    if (offset == -1)
                        fs.Seek(0, SeekOrigin.End); // append
                     else
                        fs.Seek(offset, SeekOrigin.Begin);
                    // The read-only check comes after the seek but before the write, so nothing is
                    // written for a read-only root.
                    if (!_profile.Roots[_rootselecthelper.GetFileRoot(filename)].ReadOnly)
                    {
                        fs.Write(buffer, 0, buffer.Length);
                    }
                    else
                    {                        
                        return -Win32FileError.ERROR_ACCESS_DENIED;
                    }
                    // Reports the full buffer length, because FileStream.Write either writes
                    // everything or throws.
                    writtenBytes = (uint) buffer.Length;
                    ClearCache();
                }
                return 0;
            }
            catch (IOException)
            {
                return -Win32FileError.ERROR_SHARING_VIOLATION;
            }
            catch (Exception Ex)
            {
                TraceFactory.InsertTrace(this, Ex, new object[] { filename, buffer, writtenBytes, offset, info });
                return -1;
            }
        }

        /// <summary>
        /// Makes sure the parent folder of filename exists in one root, or in every root when
        /// targetslave is -1. For "\a\b\c.txt" under "D:\r", destFolder is "D:\r\a\b\c.txt" and
        /// destPath is "D:\r\a\b". Directory.CreateDirectory creates each missing level. Errors are
        /// traced and rethrown, so the caller's catch clauses map them to Win32 codes.
        /// </summary>
        private void CreateNeededSubDirs(string filename, int targetslave)
        {
            try {
                // mirror subdirs in targetslave root folder, or create on all slaves if needed.
                int start = targetslave;
                int end = targetslave;
                if (targetslave == -1)
                {
                    start = 0;
                    end = _profile.Roots.Count - 1;
                }
                for (int i = start; i <= end; i++)
                {
                    string destFolder = _profile.Roots[i].RootPath + filename;
                    string destPath = destFolder.Remove(destFolder.LastIndexOf('\\'));
                    if (!Directory.Exists(destPath))
                    { // create a directory if not exists
                        Directory.CreateDirectory(destPath);
                    }
                }
            }
            catch (Exception Ex)
            {
                TraceFactory.InsertTrace(this, Ex, new object[] { filename, targetslave });
                throw;
            }
        }

        /// <summary>
        /// Pushes the stream's buffered bytes to the operating system. With no stream under the
        /// number it reports success. A null Context throws in the cast and ends as -1.
        /// </summary>
        public int FlushFileBuffers(string filename, DokanFileInfo info)
        {
            _logger("FSOp: FlushFileBuffers: " + filename,LogLevel.Debug);
            try
            {
                FileStream f;
                lock (_handles_lock) { _handles.TryGetValue((ulong)info.Context, out f); }
                if (f != null)
                {
                    f.Flush();                 
                }
                return 0;
            }
            catch (IOException )
            {
                return -Win32FileError.ERROR_SHARING_VIOLATION;
            }
            catch (Exception Ex)
            {
                TraceFactory.InsertTrace(this, Ex, new object[] { filename, info });
                return -1;
            }
        }

        /// <summary>
        /// Fills fileinfo for a file or directory. It uses the entry cached by FindFiles when there
        /// is one, and otherwise reads a file and then a directory from the root that holds it. It
        /// returns -1 when neither exists.
        /// </summary>
        public int GetFileInformation(string filename, FileInformation fileinfo, DokanFileInfo info)
        {
            _logger("FSOp: GetFileInformation: " + filename, LogLevel.Debug);
            try
            {
                // Cached entries come only from FindFiles. The cache is read under _cache_files_lock.
                FileInformation cached;
                // The key matches how FindFiles builds it. FindFiles("\") caches "\x.txt", and
                // FindFiles("\a") caches "\a\x.txt".
                lock (_cache_files_lock) { _cache_files.TryGetValue(filename, out cached); }
                if (cached != null)
                {
                    fileinfo.Attributes = cached.Attributes;
                    fileinfo.CreationTime = cached.CreationTime;
                    fileinfo.LastAccessTime = cached.LastAccessTime;
                    fileinfo.LastWriteTime = cached.LastWriteTime;
                    fileinfo.Length = cached.Length;
                    // A cached entry is recognised as a directory only through its Directory
                    // attribute bit.
                    if ((cached.Attributes & FileAttributes.Directory) != 0)
                    {
                        info.IsDirectory = true;
                    }
                    _logger("FSOp: GetFileInformation: Cached: " + filename, LogLevel.Debug);
                    return 0;
                }
                else
                {                   
                    int rootnr;
                    
                    // The file lookup comes first, so a name that is a file in one root and a
                    // directory in another is reported as the file.
                    rootnr = _rootselecthelper.GetFileRoot(filename);
                    if (rootnr >=0)
                    {
                        string realname;
                        FileInfo f;
                        realname = _rootselecthelper.GetFilePath(filename,rootnr);
                        f = new FileInfo(realname);
                        fileinfo.Attributes = f.Attributes;
                        fileinfo.CreationTime = f.CreationTime;
                        fileinfo.LastAccessTime = f.LastAccessTime;
                        fileinfo.LastWriteTime = f.LastWriteTime;
                        fileinfo.Length = f.Length;
                        return 0;
                    }
                    rootnr = _rootselecthelper.GetDirectoryRoot(filename);
                    if (rootnr >= 0)
                    {
                        
                        string realname;
                        DirectoryInfo f;
                        realname = _rootselecthelper.GetDirectoryPath(filename,rootnr);
                        f = new DirectoryInfo(realname);
                        fileinfo.Attributes = f.Attributes;
                        fileinfo.CreationTime = f.CreationTime;
                        fileinfo.LastAccessTime = f.LastAccessTime;
                        fileinfo.LastWriteTime = f.LastWriteTime;
                        // Directories report length 0, the same as in FindFiles.
                        fileinfo.Length = 0;
                        return 0;
                    }
                    
                    return -1;
                }
            }
            catch (Exception Ex)
            {
                TraceFactory.InsertTrace(this, Ex, new object[] { filename, fileinfo, info });
                return -1;
            }
        }

        /// <summary>
        /// Merges the folder's listings from every root that has the folder into Dokan's list, in
        /// root index order, and caches the result. When a name appears in several roots, only the
        /// entry from the lowest-index root is listed and cached. So root 0's "x.txt" hides root
        /// 1's, including its size and times.
        /// </summary>
        public int FindFiles(string filename, ArrayList files, DokanFileInfo info)
        {
            _logger("FSOp: FindFiles: " + filename, LogLevel.Debug);
            
            try
            {
                int i;
                int found;
                string root;              
                FileSystemInfo[] dirs;

                // Set on every call, including cache hits.
                info.IsDirectory = true;

                // The cache is read under _cache_lock, so a ClearCache on a watcher thread cannot
                // take the entry away between the lookup and its use.
                ArrayList cached;
                lock (_cache_lock) { _cache.TryGetValue(filename, out cached); }
                if (cached != null)
                {
                    _logger("FSOp: FindFiles: Cache for " + filename + " available. Cache contains " + cached.Count + " entries.", LogLevel.Debug);
                    // A cached empty list gives the same ERROR_FILE_NOT_FOUND that the uncached
                    // scan returns for an empty or absent folder.
                    if (cached.Count == 0)
                    {
                        return -Win32FileError.ERROR_FILE_NOT_FOUND;
                    }
                    // The cached entries are copied into the list Dokan passed in.
                    files.AddRange(cached);
                    return 0;
                }

                // found starts at -1 and becomes 0 when any root has the folder. An empty result
                // overrides it with ERROR_FILE_NOT_FOUND further down, whether the folder was
                // absent or just empty.
                found = -1;
                for (i = 0; i < _profile.Roots.Count; i++)
                {
                     if (Directory.Exists(_profile.Roots[i].RootPath + filename))
                     {
                        found = 0;
                        root = _profile.Roots[i].RootPath + filename;
                        DirectoryInfo d = new DirectoryInfo(root);
                        try {
                            // A failure reading one root ends the whole call with an error before
                            // the cache is written. The next call therefore scans again, and
                            // entries already added to files stay in Dokan's list.
                            dirs = d.GetFileSystemInfos();

                            foreach (FileSystemInfo entry in dirs)
                            {
                                FileInformation fi = new FileInformation();
                                fi.Attributes = entry.Attributes;
                                fi.CreationTime = entry.CreationTime;
                                fi.LastAccessTime = entry.LastAccessTime;
                                fi.LastWriteTime = entry.LastWriteTime;
                                // GetFileSystemInfos returns only DirectoryInfo and FileInfo
                                // objects, so the cast for non-directories holds. Directories
                                // report length 0.
                                fi.Length = (entry is DirectoryInfo) ? 0 : ((FileInfo)entry).Length;
                                fi.FileName = entry.Name;
                                bool cont = false;
                                // This is a linear duplicate scan, so a listing with n entries
                                // does about n squared comparisons. Dokan's list may already hold
                                // entries, and they take part in the comparison. Names differing
                                // only in letter case are the same name on Windows.
                                foreach (FileInformation f in files)
                                {
                                    if (f.FileName.Equals(fi.FileName, StringComparison.OrdinalIgnoreCase))
                                    {
                                        cont = true;
                                        break;
                                    }
                                }
                                if (!cont)
                                {
                                    files.Add(fi);
                                   _logger("      >> "+filename+fi.FileName,LogLevel.Debug);
                                    lock (_cache_files_lock)
                                    {
                                        // Set, not added: another thread listing the same folder
                                        // at the same time may have cached this entry already.
                                        _cache_files[filename.TrimEnd('\\') + "\\" + fi.FileName] = fi;
                                    }
                                }
                            }
                        }
                        catch (IOException)
                        {
                            return -Win32FileError.ERROR_SHARING_VIOLATION;
                        }
                        catch (UnauthorizedAccessException )
                        {
                            return -Win32FileError.ERROR_ACCESS_DENIED;
                        }
                     }
                }

                // With files empty, found becomes ERROR_FILE_NOT_FOUND even when a root had the
                // folder.
                if (files.Count == 0)
                {
                    found = -Win32FileError.ERROR_FILE_NOT_FOUND;
                }
                lock (_cache_lock)
                {
                    // The caller's list object itself is cached, not a copy. Set, not added, for the
                    // same reason as the entries above.
                    _cache[filename] = files;
                }
                _logger("FSOp: FindFiles: Cache for " + filename + " created. Cache contains " + files.Count + " entries.", LogLevel.Debug);
                return found;
            
            }
            catch (Exception Ex)
            {
                TraceFactory.InsertTrace(this, Ex, new object[] { filename, files, info });
                return -1;
            }
        }

        

        /// <summary>
        /// Sets attributes on a file in the root that holds it, or on every copy of a directory.
        /// The cache is cleared after each change. File.SetAttributes also works on directory
        /// paths.
        /// </summary>
        public int SetFileAttributes(string filename, FileAttributes attr, DokanFileInfo info)
        {
            _logger("FSOp: SetFileAttributes: " + filename, LogLevel.Debug);
            try
            {
                if (_rootselecthelper.GetFileRoot(filename) >= 0)
                {
                    if (!_profile.Roots[_rootselecthelper.GetFileRoot(filename)].ReadOnly)
                    {
                        File.SetAttributes(_rootselecthelper.GetFilePath(filename), attr);                        
                    }
                    else
                    {                        
                        return -Win32FileError.ERROR_ACCESS_DENIED;
                    }
                    ClearCache();
                }
                else
                {                    
                    bool ok = false;
                    int i;
                    // Roots are updated in index order. A read-only root that holds the directory
                    // stops the loop with ACCESS_DENIED after earlier roots have already been
                    // changed.
                    for (i = 0; i < _profile.Roots.Count; i++)
                    {
                        if (Directory.Exists(_profile.Roots[i].RootPath + filename))
                        {
                            ok = true;
                            info.IsDirectory = true;
                            if (!_profile.Roots[i].ReadOnly)
                            {
                                File.SetAttributes(_profile.Roots[i].RootPath + filename, attr);
                            }
                            else
                            {                                
                                return -Win32FileError.ERROR_ACCESS_DENIED;
                            }
                            ClearCache();
                        }
                    }
                    // Neither a file nor a directory by that name exists in any root.
                    if (!ok)
                    {                        
                        return -Win32FileError.ERROR_FILE_NOT_FOUND;
                    }
                }
                return 0;
            }
            catch (IOException )
            {                
                return -Win32FileError.ERROR_SHARING_VIOLATION;
            }
            catch (Exception Ex)
            {
                TraceFactory.InsertTrace(this, Ex, new object[] { filename, attr, info });
                return -1;
            }
        }

        /// <summary>
        /// Sets the creation, access and write times on a file in its root, or on every copy of a
        /// directory. A DateTime in year 1, such as DateTime.MinValue, is skipped and leaves that
        /// time unchanged.
        /// </summary>
        public int SetFileTime(string filename, DateTime ctime, DateTime atime, DateTime mtime, DokanFileInfo info)
        {           
            _logger("FSOp: SetFileTime: " + filename, LogLevel.Debug);
            try
            {
                int i;                
                string realpath;
                if (_rootselecthelper.GetDirectoryRoot(filename) >= 0)
                {
                    info.IsDirectory = true;
                    // For each root, the three times are set one after another. A read-only root
                    // returns ACCESS_DENIED at the first time it would change, after earlier roots
                    // were already updated.
                    for (i = 0; i < _profile.Roots.Count; i++)
                    {
                        if (ctime.Year > 1 && Directory.Exists(_profile.Roots[i].RootPath + filename))
                        {
                            if (!_profile.Roots[i].ReadOnly)
                            {

                                Directory.SetCreationTime(_profile.Roots[i].RootPath + filename, ctime);
                            }
                            else
                            {                                
                                return -Win32FileError.ERROR_ACCESS_DENIED;
                            }
                            ClearCache();
                        }
                        if (atime.Year > 1 && Directory.Exists(_profile.Roots[i].RootPath + filename))
                        {
                            if (!_profile.Roots[i].ReadOnly)
                            {
                                Directory.SetLastAccessTime(_profile.Roots[i].RootPath + filename, atime);
                            }
                            else
                            {                                
                                return -Win32FileError.ERROR_ACCESS_DENIED;
                            }
                            ClearCache();
                        }
                        if (mtime.Year > 1 && Directory.Exists(_profile.Roots[i].RootPath + filename))
                        {
                            if (!_profile.Roots[i].ReadOnly)
                            {
                                Directory.SetLastWriteTime(_profile.Roots[i].RootPath + filename, mtime);
                            }
                            else
                            {                                
                                return -Win32FileError.ERROR_ACCESS_DENIED;
                            }
                            ClearCache();
                        }
                    }
                }
                else
                {
                    
                    // The file branch resolves the real path once and checks the read-only flag
                    // again before each time that is set.
                    realpath =_rootselecthelper.GetFilePath(filename);
                    
                    if (ctime.Year > 1)
                    {                        
                        if (_profile.Roots[_rootselecthelper.GetFileRoot(filename)].ReadOnly)
                        {
                            return -Win32FileError.ERROR_ACCESS_DENIED;
                        }
                        File.SetCreationTime(realpath, ctime);
                        ClearCache();
                    }
                    if (atime.Year > 1)
                    {
                        if (_profile.Roots[_rootselecthelper.GetFileRoot(filename)].ReadOnly)
                        {
                            return -Win32FileError.ERROR_ACCESS_DENIED;
                        }
                        File.SetLastAccessTime(realpath, atime);
                        ClearCache();
                    }
                    if (mtime.Year > 1)
                    {
                        if (_profile.Roots[_rootselecthelper.GetFileRoot(filename)].ReadOnly)
                        {
                            return -Win32FileError.ERROR_ACCESS_DENIED;
                        }
                        File.SetLastWriteTime(realpath, mtime);
                        ClearCache();
                    }
                }
                return 0;
            }
            catch (IOException )
            {
                return -Win32FileError.ERROR_SHARING_VIOLATION;
            }
            catch (Exception Ex)
            {
                TraceFactory.InsertTrace(this, Ex, new object[] { filename, ctime, atime, mtime, info });
                return -1;
            }
        }

        
      
        /// <summary>
        /// Only refuses files in read-only roots. The file itself is removed later by Cleanup when
        /// info.DeleteOnClose is set.
        /// </summary>
        public int DeleteFile(string filename, DokanFileInfo info)
        {
            _logger("FSOp: Delete File: " + filename, LogLevel.Debug);
            if (_profile.Roots[_rootselecthelper.GetFileRoot(filename)].ReadOnly)
            {                
                return -Win32FileError.ERROR_ACCESS_DENIED;

            }
            return 0;          
        }

        /// <summary>
        /// Only checks for entries in every copy of the directory. The recursive delete happens in
        /// Cleanup.
        /// </summary>
        public int DeleteDirectory(string filename, DokanFileInfo info)
        {
            _logger("FSOp: Delete Directory: " + filename, LogLevel.Debug);
            info.IsDirectory = true;
            // Every copy must be empty. An entry in any one root's copy gives ERROR_DIR_NOT_EMPTY,
            // even if the other copies are empty.
            for (int i = 0; i < _profile.Roots.Count; i++)
            {
                if (Directory.Exists(_profile.Roots[i].RootPath + filename))
                {                    
                    string[] files = Directory.GetFileSystemEntries(_profile.Roots[i].RootPath + filename);
                    if (files != null && files.Length > 0)
                    {
                        return -Win32FileError.ERROR_DIR_NOT_EMPTY;
                    }                                         
                    
                }
            }    
            return 0;
        }

        /// <summary>
        /// Renames within a single root; nothing is moved between roots. A file moves inside the
        /// root that holds it, and a directory moves inside every root that has it. For example,
        /// "\a\x.txt" in root 1 moved to "\b\y.txt" creates Roots[1].RootPath + "\b" and then moves
        /// the file there.
        /// </summary>
        public int MoveFile(string filename, string newname, bool replace, DokanFileInfo info)
        {
            _logger("FSOp: Move File: "+filename+" to "+newname+", replace: "+replace, LogLevel.Debug);         
            try
            {
                int i;
                int existingRootId;

                if ((existingRootId = _rootselecthelper.GetFileRoot(filename)) >= 0)
                {                  
                    // Renaming to the exact same name is a no-op success. A change in letter case
                    // alone still goes on to the move.
                    if (filename.Equals(newname))
                    {
                        return 0;
                    }
                    if (_profile.Roots[existingRootId].ReadOnly)
                    {                       
                        return -Win32FileError.ERROR_ACCESS_DENIED;
                    }
                    int r;
                    r = _rootselecthelper.GetFileRoot(newname);
                    // r is the root where the target name exists. It can differ from the source
                    // root, and it is the copy that gets deleted when replace is set.
                    if (r >= 0)
                    {
                        if (!replace)
                        {                           
                            return -Win32FileError.ERROR_ALREADY_EXISTS;
                        }
                        else
                        {
                            if (_profile.Roots[r].ReadOnly)
                            {                                
                                return -Win32FileError.ERROR_ACCESS_DENIED;
                            }
                            File.Delete(_profile.Roots[r].RootPath + newname);
                        }
                    }

                    // The target's parent folders are created in the source root, because
                    // File.Move cannot create them.
                    CreateNeededSubDirs(newname, existingRootId);

                    File.Move(_profile.Roots[existingRootId].RootPath + filename, _profile.Roots[existingRootId].RootPath +newname);
                    ClearCache();
                }
                else
                {                    
                    // Directories are moved root by root in index order. A read-only root stops
                    // the loop with ACCESS_DENIED after earlier copies have already moved. When no
                    // root has the directory, 0 is still returned.
                    for (i = 0; i < _profile.Roots.Count; i++)
                    {
                        if (Directory.Exists(_profile.Roots[i].RootPath + filename))
                        {
                            if (_profile.Roots[i].ReadOnly)
                            {                                
                                return -Win32FileError.ERROR_ACCESS_DENIED;
                            }
                            CreateNeededSubDirs(newname, i);
                            Directory.Move(_profile.Roots[i].RootPath + filename, _profile.Roots[i].RootPath + newname);
                            ClearCache();
                        }
                    }
                }
                return 0;
            }
            catch (UnauthorizedAccessException )
            {                
                // Access and IO errors from the deletes and moves are mapped as in the other
                // calls.
                return -Win32FileError.ERROR_ACCESS_DENIED;
            }
            catch (IOException )
            {
                return -Win32FileError.ERROR_SHARING_VIOLATION;
            }
            catch (Exception Ex)
            {
                TraceFactory.InsertTrace(this, Ex, new object[] { filename, newname, replace, info });
                return -1;
            }
        }       
      
        /// <summary>
        /// Sets the stream's length with SetLength, which truncates or extends the file. When no
        /// stream is registered, it returns 0 without changing anything.
        /// </summary>
        public int SetEndOfFile(string filename, long length, DokanFileInfo info)
        {
            _logger("FSOp: SetEndOfFile: Filename: " + filename + ", length: " + length, LogLevel.Debug);
            FileStream f = null;
            if (info.Context != null)
                lock (_handles_lock) { _handles.TryGetValue((ulong)info.Context, out f); }
            if (f != null)
            {
                    if (_profile.Roots[_rootselecthelper.GetFileRoot(filename)].ReadOnly)
                    {
                        return -Win32FileError.ERROR_ACCESS_DENIED;
                    }
                    try
                    {
                        f.SetLength(length);                      
                    }
                    catch (IOException )
                    {
                        return -Win32FileError.ERROR_SHARING_VIOLATION;
                    }
            }
            return 0;
        }

        /// <summary>
        /// Can only shrink the file. A 5000-byte stream asked for 4096 is cut to 4096, while a
        /// request for 8192 leaves the length unchanged.
        /// </summary>
        public int SetAllocationSize(string filename, long length, DokanFileInfo info)
        {
            // alloc is superset of EOF so need to query and set if they differ)
            _logger("FSOp: SetAllocationSize: Filename: " + filename + ", length: " + length, LogLevel.Debug);
            FileStream f = null;
            if (info.Context != null)
                lock (_handles_lock) { _handles.TryGetValue((ulong)info.Context, out f); }
            if (f != null)
            {
                    if (f.Length > length)
                    {
                        if (_profile.Roots[_rootselecthelper.GetFileRoot(filename)].ReadOnly)
                        {
                            return -Win32FileError.ERROR_ACCESS_DENIED;
                        }
                        try
                        {
                            f.SetLength(length);                          
                        }
                        catch (IOException )
                        {
                            return -Win32FileError.ERROR_SHARING_VIOLATION;
                        }
                    }
            }
            return 0;

        }

        /// <summary>
        /// Reports success without locking any byte range. LockFile and UnlockFile do nothing but
        /// log.
        /// </summary>
        public int LockFile(string filename, long offset, long length, DokanFileInfo info)
        {
            _logger("FSOp: LockFile", LogLevel.Debug);
            return 0;
        }

        public int UnlockFile(string filename, long offset, long length, DokanFileInfo info)
        {
            _logger("FSOp: UnlockFile", LogLevel.Debug);
            return 0;
        }

        /// <summary>
        /// Copies the three figures from the helper's DiskSpaceInfo into Dokan's ref parameters. A
        /// failure is traced and reported as -1.
        /// </summary>
        public int GetDiskFreeSpace(ref ulong freeBytesAvailable, ref ulong totalBytes, ref ulong totalFreeBytes, DokanFileInfo info)
        {
            try
            {
                DiskSpaceInfo dsi;
                dsi = _rootselecthelper.GetSpaceInfo();
                freeBytesAvailable = dsi.FreeSpaceAvailable;
                totalBytes = dsi.TotalSize;
                totalFreeBytes = dsi.TotalFreeSpace;
                return 0;
            }
            catch(Exception Ex)
            {
                TraceFactory.InsertTrace(this, Ex, new object[] { freeBytesAvailable, totalBytes, totalFreeBytes, info });
                return -1;
            }
        }

        /// <summary>
        /// Only logs and reports success.
        /// </summary>
        public int Unmount(DokanFileInfo info)
        {
            _logger("FSOp: Unmount", LogLevel.Debug);
            return 0;
        }
    }
}
