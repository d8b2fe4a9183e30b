/*
 * Declares the delegate signatures that managers use for callbacks about sign-in, uploads,
 * downloads, trash and security checks, along with small enums for checkout direction, message
 * options, process filtering, threat kinds and statistics scope.
 */
using Galsatec.Database;
using Galsatec.Logging;
using Galsatec.Settings;
using Galsatec.Utils;


namespace Galsatec.Managers;

public delegate void AntivirusBackOnlineListener( bool canceled );
public delegate void CheckCompletedListener();
public delegate void DownloadStatsUpdatedListener( DownloadStatsItem item, long bytes );
internal delegate void LoginManagerSignedOut();
internal delegate void LoginToGalsatecCallback( bool success, Net.GalsatecError error );
public delegate void OnUploadBatchProgress( List<Models.DBUploadItem> uploadsInProgress, List<Models.DBUploadItem> uploadBatch, int totalUploads );
public delegate void OnUploadComplete( bool updateProgress, DateTime deleteDate );
public delegate void OnUploadItemProgress( Models.DBUploadItem item );
internal delegate void PendingUploadsHandler( bool shouldContinue );
internal delegate void RefreshUserProfileCallback( bool success, Net.GalsatecError error );
public delegate void ThreatDetectedListener( SecurityThreat securityThreat );
internal delegate void TrashClearedListener();
internal delegate void TrashItemAddedListener( TrashItem trashItem );

internal enum CheckoutAction
{
	CheckOut,
	CheckIn,
}

/// <summary>
/// Each value other than None is a separate bit, so options can be combined with bitwise OR, for
/// example 1 | 4 adds both the are-you-sure and please-wait text; the listed order does not follow
/// the numeric order.
/// </summary>
public enum LocaliseOptions
{
	None,
	AppendAreYouSure					= 1,
	AppendPleaseWait					= 4,
	AppendPleaseContactYourSystemAdministrator = 2,
	AppendReconnectingDrive				= 8,
	WrapAfterFirstSentence				= 16
}

internal enum ProcessFilterType
{
	None,
	BlackList,
	WhiteList,
}

public enum SecurityThreat
{
	None,
	MaxRenamesExceeded,
	AntivirusQueryError,
	NoAntivirusProtection,
	AntivirusProtectionOutOfDate,
	RansomExtension
}

public enum StatsType
{
	PeriodStatsOnly,
	TotalStatsOnly,
	AllStats
}
