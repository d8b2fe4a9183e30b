/*
 * Turns file-stream open and close events into debug-level "FSDiagnostics" log messages, gated by
 * a private flag, while delete and move messages are always queued.
 */
using DokanNet;
using Galsatec.Managers.Process;
using Galsatec.Utils;
using System.IO;

namespace Galsatec.FileSystem
{
    class FileSystemDebugManager
    {
        static FileSystemDebugManager()
        {
            
        }

        /// <summary>
        /// Defaults to false, so open and close calls produce no output until it is set true.
        /// </summary>
        private static bool LogFilestreamOperations { get; set; }

        public static void OpenedFilestream( string fileName, System.IO.FileAccess fileAccess, long identifier, IDokanFileInfo dokanInfo )
        {
            if ( LogFilestreamOperations )
            {
                // A null dokanInfo passes a null process id on rather than throwing here.
                string processName = ProcessInfoManager.ProcessNameForPid( dokanInfo?.ProcessId );
                // The identifier appears in both the open and the close line so the two messages
                // can be paired.
                Logger.d1( $"FSDiagnostics: [id={identifier}] Open('{fileName}', '{fileAccess}') - {processName}" );
            }
        }

        public static void ClosedFilestream( string fileName, long identifier )
        {
            if ( LogFilestreamOperations )
            {
                Logger.d1( $"FSDiagnostics: [id={identifier}] Close('{fileName}')" );
            }
        }

        #region Legacy

        public static void Delete( string fileName )
        {
            Logger.d1( "FSDiagnostics: Delete('" + fileName + "')");
        }

        public static void Move( string from, string to )
        {
            Logger.d1( "FSDiagnostics: Move('" + from + "', '" + to + "')" );
        }

        #endregion
    }
}
