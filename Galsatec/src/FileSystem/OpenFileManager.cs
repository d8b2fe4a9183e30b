/*
 * Tracks which local files are open and whether they were written since they were last queued for
 * upload. Opened and Closed keep a per-file open count in a dictionary shared by every method and
 * guarded by LockObject, and MarkFileAsDirty stamps the write time and length. A dirty file is
 * queued for upload either by UploadFileIfRequiredOnClose or by the background loop that Start
 * launches. That loop checks every second for files whose last write is older than a configured
 * delay. Both paths move the write time into ModifiedTime and reset LastWritten to MinValue, so
 * the same write is not queued twice.
 */
using Galsatec.Database;
using Galsatec.Logging;
using Galsatec.Models;
using Galsatec.Settings;
using Galsatec.Managers.Cache;
using Galsatec.Utils;

namespace Galsatec.FileSystem;

internal class OpenFileManager
{
	/// <summary>
	/// Returns a copy taken under the lock, so callers such as the monitor loop can iterate while
	/// other threads add or remove entries.
	/// </summary>
	public static List<OpenFileDetails> ListOfOpenFiles
	{
		get
		{
			lock(LockObject)
			{
				return new List<OpenFileDetails>( OpenFiles.Values );
			}
		}
	}

	/// <summary>
	/// Only the first call starts monitoring, because later calls find Started set and return; the
	/// loop begins after the configured startup delay.
	/// </summary>
	public static void Start()
	{
		ThreadUtils.RunActionInBackground( async () =>
		{
			lock( StartLock )
			{
				if ( Started )
					return;

				Started = true;
			}

			await Task.Delay( SystemSettings.OpenFileManager.StartupDelay );
			await MonitorWrites();
		});
	}

	public static bool IsFileOpen( string fileName, string cachePath )
	{
		if ( FileSystemUtils.ShouldIgnoreFile( fileName, cachePath ) )
			return false;

		return OpenFiles.TryGetValue( fileName, out OpenFileDetails? details );
	}

	/// <summary>
	/// Opens are counted, so two Opened calls for one name give Tally 2 and the entry survives
	/// until the second Closed call.
	/// </summary>
	public static void Opened( string fileName, string cachePath )
	{
		if ( FileSystemUtils.ShouldIgnoreFile( fileName, cachePath ) )
			return;

		lock( LockObject )
		{
			if ( !OpenFiles.TryGetValue( fileName, out OpenFileDetails? details ) )
			{
				details			= new OpenFileDetails( fileName, cachePath );
				OpenFiles.Add( 	fileName, details );
			}

			details.Tally++;
		}
	}

	/// <summary>
	/// Unknown names are ignored, and an entry is removed once its count reaches zero or below.
	/// </summary>
	public static void Closed( string fileName )
	{
		lock( LockObject )
		{
			if ( OpenFiles.TryGetValue( fileName, out OpenFileDetails? details ) )
			{
				details.Tally--;
				if ( details.Tally <= 0 )
				{
					OpenFiles.Remove( fileName );
				}
			}
		}
	}

	/// <summary>
	/// The file is marked clean under the lock before the upload is added outside it, so the
	/// monitor loop cannot queue the same write again; returns false for untracked or clean files.
	/// </summary>
	public static bool UploadFileIfRequiredOnClose( string fileName, GalsatecShare share, string serverPath )
	{
		OpenFileDetails? details;
		bool uploaded;
		lock( LockObject )
		{
			if ( !OpenFiles.TryGetValue( fileName, out details ) )
				return false;

			uploaded = details.LastWritten > DateTime.MinValue;
			if ( uploaded )
			{
				details.ModifiedTime = details.LastWritten;

				details.LastWritten = DateTime.MinValue;

				OpenFiles[ details.FilePath ] = details;
			}
		}

		if ( uploaded )
			GalsatecDatabase.Uploads.Add( details.FilePath, details.CachePath, share, serverPath );

		return uploaded;
	}

	/// <summary>
	/// Writes to untracked names are dropped, and the LastWritten setter also copies the time into
	/// ModifiedTime.
	/// </summary>
	public static void MarkFileAsDirty( string fileName, long length )
	{
		lock( LockObject )
		{
			if ( OpenFiles.TryGetValue( fileName, out OpenFileDetails? details ) )
			{
				details.LastWritten			= DateTime.UtcNow;
				details.Length				= length;
			}
		}
	}

	public static bool IsFileDirty( string fileName )
	{
		OpenFileDetails? details;
		lock( LockObject )
		{
			if ( !OpenFiles.TryGetValue( fileName, out details ) )
				return false;
		}

		return details.LastWritten > DateTime.MinValue;
	}

	/// <summary>
	/// A never-written file has LastWritten at MinValue, so the difference is huge and the result
	/// is false.
	/// </summary>
	public static bool WasDataWrittenRecently( string fileName )
	{
		OpenFileDetails? details;
		lock( LockObject )
		{
			if ( !OpenFiles.TryGetValue( fileName, out details ) )
				return false;
		}		

		TimeSpan delta = DateTime.UtcNow.Subtract( details.LastWritten );
		return delta.TotalSeconds < SystemSettings.Upload.Times.RecentlyWrittenPeriod.TotalSeconds;
	}

	/// <summary>
	/// Returns false with MinValue and 0 when the file is untracked or has no recorded write;
	/// otherwise it reports the last write even after the file was marked clean.
	/// </summary>
	public static bool GetModifiedAttributes( string fileName, out DateTime modifiedTime, out long length )
	{
		if ( OpenFiles.Count == 0 )
		{
			modifiedTime	= DateTime.MinValue;
			length			= 0;
			return false;
		}

		OpenFileDetails? details;
		lock( LockObject )
		{
			if ( !OpenFiles.TryGetValue( fileName, out details ) )
			{
				modifiedTime	= DateTime.MinValue;
				length			= 0;
				return false;
			}
		}

		length			= details.Length;
		modifiedTime	= details.ModifiedTime;

		return ( modifiedTime.Equals( DateTime.MinValue ) == false );
	}

	private static async Task MonitorWrites()
	{
		Logger.i( "OpenFile[Monitor] Starting" );

		while( true )
		{
			if ( Configuration.IsUploadOnChange && OpenFiles.Count > 0 )
			{
				foreach( OpenFileDetails details in ListOfOpenFiles )
				{
					UploadMonitoredFileIfRequired( details );
				}
			}

			await Task.Delay( TimeSpan.FromSeconds( 1f ));
		}
	}

	/// <summary>
	/// With a 5-second UploadDelay, a write at 10:00:00 is queued on the first pass at or after
	/// 10:00:05, and each newer write pushes that time back.
	/// </summary>
	private static void UploadMonitoredFileIfRequired( OpenFileDetails details )
	{
		if ( details.LastWritten == DateTime.MinValue )
			return;

		TimeSpan timeSinceLastWrite = DateTime.UtcNow.Subtract( details.LastWritten );
		if ( timeSinceLastWrite < SystemSettings.OpenFileManager.UploadDelay )
			return;

		// When the file itself has no known server path, one is built from its parent directory's
		// server path, the remote separator and the file name.
		if (!FileSystemCache.GetServerPath( details.FilePath, out GalsatecShare? share, out string? serverPath ) )
		{
			if ( !FileSystemCache.GetServerDirectory( details.FilePath, out share, out string? serverDirectory ) )
			{
				Logger.w( $"OpenFile[Upload] Cannot find server path for '{details.FilePath}'" );
				return;
			}

			serverPath	= $"{serverDirectory}{SystemSettings.FileSystem.RemotePathSeparatorString}{details.DisplayName}";
		}

		OpenFileDetails? updatedDetails = null;
		if ( share == null || serverPath == null )
			return;

		// The entry is fetched again because the file may have been closed since the snapshot; if
		// it is gone, nothing is queued.
		lock( LockObject )
		{
			if ( !OpenFiles.TryGetValue( details.FilePath, out updatedDetails ) )
				return;

			updatedDetails.ModifiedTime		= details.LastWritten;

			updatedDetails.LastWritten		= DateTime.MinValue;

			OpenFiles[ updatedDetails.FilePath ] = updatedDetails;
		}

		Logger.i( $"OpenFile[Upload] Upload-on-change '{updatedDetails.FilePath}'" );

		GalsatecDatabase.Uploads.Add( updatedDetails.FilePath, details.CachePath, share, serverPath );
	}

	private static object StartLock { get; set; } = new object();
	private static bool Started { get; set; } = false;

	private static object LockObject { get; } = new object();

	private static Dictionary<string,OpenFileDetails> OpenFiles { get; set; } = new Dictionary<string,OpenFileDetails>();
}

internal class OpenFileDetails
{
	public int Tally { get; set; }
	/// <summary>
	/// A non-MinValue time also updates ModifiedTime, so the last write time stays available after
	/// LastWritten is reset to mark the file clean.
	/// </summary>
	public DateTime LastWritten {
		get => _LastWriteTime;
		set
		{
			_LastWriteTime = value;

			if ( value != DateTime.MinValue )
				ModifiedTime = value;
		}
	}
	public long Length { get; set; }
	public DateTime ModifiedTime { get; set; }

	public string CachePath { get; private set; }

	public string FilePath { get; private set; }
	public string DisplayName { get; private set; }

	/// <summary>
	/// MinValue means no write is waiting to be uploaded.
	/// </summary>
	private DateTime _LastWriteTime = DateTime.MinValue;

	public OpenFileDetails( 	string filePath,
								string cachePath )
	{
		Tally			= 0;
		Length			= 0;
		LastWritten		= DateTime.MinValue;
		ModifiedTime	= DateTime.MinValue;

		CachePath		= cachePath;

		FilePath		= filePath;
		DisplayName		= Path.GetFileName( filePath );
	}

}
