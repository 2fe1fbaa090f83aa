namespace WinMergeFS.API
{
    /// <summary>
    /// Win32 error codes that FSOperations returns negated.
    /// </summary>
    static class Win32FileError
    {
        public const int ERROR_FILE_NOT_FOUND = 2;
        public const int ERROR_PATH_NOT_FOUND = 3;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_SHARING_VIOLATION = 32;
        public const int ERROR_DIR_NOT_EMPTY = 145;
        public const int ERROR_ALREADY_EXISTS = 183;
    }
}
