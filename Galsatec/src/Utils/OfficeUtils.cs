/*
 * Answers two kinds of question about Office: whether Word, Excel or PowerPoint is installed,
 * judged by whether the paths held by the office document manager point to existing files, and
 * whether a file path, name or MIME type belongs to an Office document, judged against patterns
 * and values from the system settings.
 */
using System.IO;
using Galsatec.Managers.Office;
using Galsatec.Logging;
using Galsatec.Settings;

namespace Galsatec.Utils
{
  public static class OfficeUtils
  {
    public static bool IsAnyOfficeAppInstalled { get => IsWordInstalled || IsExcelInstalled || IsPowerpointInstalled; }
    public static bool IsAllOfficeAppsInstalled { get => IsWordInstalled && IsExcelInstalled && IsPowerpointInstalled; }

    /// <summary>
    /// Each check hits the file system on every access, so a null path or a deleted executable
    /// reads as not installed.
    /// </summary>
    public static bool IsWordInstalled { get => ( null != OfficeCloudDocumentManager.LocalOfficeApp.WordPath ) && File.Exists( OfficeCloudDocumentManager.LocalOfficeApp.WordPath ); }
    public static bool IsExcelInstalled { get => ( null != OfficeCloudDocumentManager.LocalOfficeApp.ExcelPath ) && File.Exists( OfficeCloudDocumentManager.LocalOfficeApp.ExcelPath ); }
    public static bool IsPowerpointInstalled { get => ( null != OfficeCloudDocumentManager.LocalOfficeApp.PowerpointPath ) && File.Exists( OfficeCloudDocumentManager.LocalOfficeApp.PowerpointPath ); }

    public static bool IsWordDocument( string filePath )
    {
      // The path is lower-cased before matching, and a null path is never a document.
      return ( null == filePath ) ? false : SystemSettings.Documents.Office.Regexes.WordDocument.IsMatch( filePath.ToLower() );
    }

    public static bool IsOfficeDocument( string filePath )
    {
      return ( null == filePath ) ? false : SystemSettings.Documents.Office.Regexes.AllDocuments.IsMatch( filePath.ToLower() );
    }

    public static bool IsOwnerFile( string filePath )
    {
      if( null == filePath ) { return false; }
      try
      {
        // Only the file name is tested against the owner-file prefix; a path that Path.GetFileName
        // rejects counts as not an owner file.
        return Path.GetFileName( filePath ).StartsWith( SystemSettings.Documents.Office.OwnerFilePrefix );
      } catch( System.Exception )
      {
        return false;
      }
    }

    public static bool IsWordDocumentForMimeType( string mimeType )
    {
      // An exact, case-sensitive comparison with the configured MIME type.
      return string.Equals( mimeType, SystemSettings.Documents.Office.MimeTypes.Word );
    }

    public static bool IsExcelDocumentForMimeType( string mimeType )
    {
      return string.Equals( mimeType, SystemSettings.Documents.Office.MimeTypes.Excel );
    }

    public static bool IsPowerpointDocumentForMimeType( string mimeType )
    {
      return string.Equals( mimeType, SystemSettings.Documents.Office.MimeTypes.PowerPoint );
    }
    
  }
}
