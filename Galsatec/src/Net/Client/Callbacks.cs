/*
 * Declares the completion callback types for client requests, one per request kind, each receiving
 * the models or raw strings that its request yields.
 */
using Galsatec.Models;
using System.Collections.Generic;
using System.Net.Http.Headers;

namespace Galsatec.Net.Client
{
    /// <summary>
    /// Success callbacks carry the parsed result of a request. Errors use separate delegates,
    /// cbOnError and cbOnServerError, both taking a GalsatecError.
    /// </summary>
    public delegate void cbOnChangePassword();
    public delegate void cbOnCheckout();
    public delegate void cbOnCopyFile(GalsatecFile file);
    public delegate void cbOnCreateBookmark(GalsatecBookmark newBookmark);
    public delegate void cbOnCreateFolder(GalsatecFile newDirectory);
    public delegate void cbOnDelegation();
    public delegate void cbOnDelete();
    public delegate void cbOnUpdatedBookmarkStatus();
    /// <summary>
    /// It has the same signature as cbOnServerError, but the two are distinct delegate types, so an
    /// instance of one cannot be assigned to the other without wrapping it.
    /// </summary>
    public delegate void cbOnError(GalsatecError error);
    public delegate void cbOnGetFileMetadata(string metadata);
    public delegate void cbOnGetGoogleSuitePath(GoogleSuiteLink googleSuiteLink);
    public delegate void cbOnGetWebAuthToken(string endpoint, string webToken);
    public delegate void cbOnGetWebRedirect(string webRedirectUri);
    /// <summary>
    /// Paging is shown by a bool here, while cbOnParsedBookmarkResponse passes a long page number
    /// instead.
    /// </summary>
    public delegate void cbOnListBookmarks(List<GalsatecBookmark> bookmarks, bool more);
    public delegate void cbOnListDirectory(List<GalsatecFile> files);
    /// <summary>
    /// Receives raw metadata text together with a server hash, a match flag and a cache state
    /// string, rather than parsed files.
    /// </summary>
    public delegate void cbOnListDirectoryContents(string metadata, string serverHash, bool metadataMatch, string serverCacheState);
    public delegate void cbOnListFile(GalsatecFile file);
    public delegate void cbOnListOfflineFiles(string metadata);
    public delegate void cbOnListShares(List<GalsatecShare> shares);
    public delegate void cbOnListSignInMechanisms(List<string> mechanisms);
    public delegate void cbOnLogin(GalsatecLogin updatedLogin);
    public delegate void cbOnMoveFile(GalsatecFile file);
    public delegate void cbOnOffline(string message);
    public delegate void cbOnPingSuccess();
    public delegate void cbOnServerError(GalsatecError error);
    /// <summary>
    /// Receives the response headers and the unparsed body string.
    /// </summary>
    public delegate void cbOnSuccess(HttpResponseHeaders headers, string result);
    public delegate void cbOnTwoFactorAuthenticationSuccess(Galsatec2FARequired setupRequiredResponse);
    public delegate void cbOnTwoFactorSetupSuccess();
    public delegate void cbOnUploadFile(GalsatecFile file);
    public delegate void cbOnUserData(GalsatecUserProfile userProfile);
    public delegate void cbCheckEndpointIsSupportedByAppliance(bool isSupported);

    /// <summary>
    /// Unlike the other callbacks it returns a bool, so whatever reports upload progress gets an
    /// answer back from each report.
    /// </summary>
    public delegate bool cbUploadProgress(long bytesUploaded, long bytesTotal);
}
