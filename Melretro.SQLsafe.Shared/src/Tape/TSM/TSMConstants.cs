/*
 * Holds compile-time constants for the TSM tape code: the texts of error and misuse messages, and
 * fixed configuration values such as filespace and product names, a drive letter and block sizes.
 * The public constant is copied into any assembly that uses it when that assembly is built, so
 * changing it means rebuilding those callers.
 */
using System;
using System.Linq;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// Static constants for the TSM library.
    /// </summary>
    public static class TSMConstants
    {
        // Error strings.
        public const string DirectoryDelimiter = "\\";
        internal const string UnknownVendorMessage = "Unknown tape vendor.";
        internal const string LibraryNotFoundMessage = "TSM library tsmapi.dll not found.";
        internal const string LibraryIncompatibleMessage = "TSM library tsmapi.dll version is incompatible.";
        internal const string NotInitializedMessage = "The TSM environment and session have not been initialized.";
        /// <summary>
        /// The four TapeStream texts are format strings, and {0} takes the rejected offset or byte
        /// count; the other messages have no placeholder.
        /// </summary>
        internal const string InvalidWriteOffsetMessage = "TapeStream Error: Cannot write buffer to tape provider, offset of {0} is invalid.";
        internal const string InvalidWriteByteCountMessage = "TapeStream Error: Cannot write buffer to tape provider, byte count of {0} is invalid.";
        internal const string InvalidReadOffsetMessage = "TapeStream Error: Cannot read from tape provider buffer, offset of {0} is invalid.";
        internal const string InvalidReadByteCountMessage = "TapeStream Error: Cannot read from tape provider buffer, byte count of {0} is invalid.";
        internal const string NotOpenedForWritingMessage = "TSM has not been opened for writing.";
        internal const string NotOpenedForReadingMessage = "TSM has not been opened for reading.";
        internal const string BufferNotInitializedMessage = "Cannot perform read operation, data buffer is not initialized.";

        // TSM configuration values.
        internal const Int32 BaseErrorCode = 2062;
        /// <summary>
        /// Holds the same text as DefaultFilespaceName, so changing one alone makes the two differ.
        /// </summary>
        internal const string FilespaceName = "SQLsafeFilespace";
        /// <summary>
        /// Matches OwnerProductName; keep both in step.
        /// </summary>
        internal const string ProductName = "SQLsafe";
        internal const String DefaultFilespaceName = "SQLsafeFilespace";
        internal const Char DefaultDriveLetter = 'C';
        internal const String OwnerProductName = "SQLsafe";
        /// <summary>
        /// 1024*1024 is 1,048,576 bytes. This equals DefaultBlockSizeBytes and is a quarter of
        /// MaxBlockSizeBytes, which is 4,194,304.
        /// </summary>
        internal const Int32 BlockSizeBytes = 1024*1024;
        internal const Int32 MaxBlockSizeBytes = 4*1024*1024;
        internal const Int32 DefaultBlockSizeBytes = 1024*1024;
    }
}
