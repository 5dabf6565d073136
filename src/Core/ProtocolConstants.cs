/*
 * Holds the literal values that both sides of the protocol must agree on: the chunk size, the
 * sequence number that ends a chunked reply, the command names, and the fixed texts for errors,
 * successes and stream endings. These are const fields, so C# copies each value into every
 * assembly that uses it, and callers must be rebuilt after a change or they keep the old value. At
 * 8192 bytes per chunk, a 20,000-byte payload fills two full chunks plus one of 3,616 bytes.
 */
namespace SecureConnect.Core;

/// <summary>
/// Centralized protocol constants shared by client and server implementations.
/// </summary>
public static class ProtocolConstants
{
    /// <summary>
    /// Default chunk size used by the file service (8KB).
    /// </summary>
    public const int DefaultChunkSize = 8192;

    /// <summary>
    /// Termination sequence number indicating end of a chunked response.
    /// </summary>
    public const int TerminationSequence = 0;

    /// <summary>
    /// Supported command names for the file service.
    /// </summary>
    public static class Commands
    {
        /// <summary>
        /// Command names are short upper-case verbs. PING and SQL sit beside the file commands, so
        /// this set is not limited to file operations.
        /// </summary>
        public const string Ping = "PING";
        public const string Sql = "SQL";
        public const string List = "LIST";
        public const string Retrieve = "RETR";
        public const string Store = "STOR";
        public const string Delete = "DELE";
        public const string MakeDirectory = "MKD";
        public const string RemoveDirectory = "RMD";
        public const string Hash = "HASH";
        public const string Abort = "ABOR";
    }

    /// <summary>
    /// Common error messages.
    /// </summary>
    public static class ErrorMessages
    {
        /// <summary>
        /// Error texts are plain strings, so any code that matches on them depends on the exact
        /// wording, including case and spacing.
        /// </summary>
        public const string DbQueryError = "DB Query error";
        public const string EmptyResult = "Empty result from query";
        public const string UnsupportedStatement = "Unsupported statement type";
        public const string FolderNotFound = "Folder not found";
        public const string FileNotFound = "File not found";
        public const string FileReadError = "File read error";
        public const string FileWriteError = "File write error";
        public const string FileExists = "File already exists";
        public const string DirectoryExists = "Directory already exists";
        public const string DirectoryNotEmpty = "Directory not empty";
        public const string AccessDenied = "Access denied";
        public const string InvalidPath = "Invalid path";
        public const string PathTraversalDetected = "Path traversal detected";
        public const string TransferNotFound = "Transfer not found";
        public const string TransferAbortedByClient = "Transfer aborted by client";
    }

    /// <summary>
    /// Common success messages.
    /// </summary>
    public static class SuccessMessages
    {
        public const string FileUploaded = "File uploaded successfully";
        public const string FileDeleted = "File deleted successfully";
        public const string DirectoryCreated = "Directory created successfully";
        public const string DirectoryDeleted = "Directory deleted successfully";
        public const string TransferAborted = "Transfer aborted successfully";
    }

    /// <summary>
    /// Termination message markers.
    /// </summary>
    public static class TerminationMessages
    {
        /// <summary>
        /// Each marker names the kind of stream it ends. The TransferAborted text here differs from
        /// the abort texts in the success and error groups, so the three stay separate values.
        /// </summary>
        public const string EndOfPing = "End of ping";
        public const string EndOfQuery = "End of query";
        public const string EndOfList = "End of list";
        public const string EndOfFile = "End of file";
        public const string EndOfUpload = "End of upload";
        public const string EndOfHash = "End of hash";
        public const string TransferAborted = "Transfer aborted";
    }
}
