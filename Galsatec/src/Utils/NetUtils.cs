/*
 * Gathers the client's network helpers in one static partial class: resolving and logging host
 * addresses, building the device headers and query string sent with requests, normalising the
 * configured server address, reading shortcut files for URLs, copying streams with throttled
 * progress, cleaning two-factor codes and checking TLS certificates. Most address work goes
 * through ValidateServerAddress, which turns loose user input into an https URI, and
 * ResolveAddress, which turns a hostname into an IPHostEntry or null. The logging and
 * support-bundle writers are loops over these two. The only shared state is a per-session flag
 * that limits the clock-drift check to one dated response.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Net.Http.Headers;
using System.Collections.Generic;
using Galsatec.Net;
using Galsatec.Exceptions;
using Galsatec.Logging;
using Galsatec.Settings;
using Galsatec.Managers.Startup;
using Galsatec.Properties;

namespace Galsatec.Utils
{
  partial class NetUtils
  {
    /// <summary>
    /// Process-wide flag set by CheckSystemTimeWithServerHeaders the first time a response carries
    /// a Date header; once set, later responses are not compared at all, whether or not a warning
    /// was shown.
    /// </summary>
    private static bool WarnedUserAboutApplianceTimeDifference { get; set; } = false;

    // Public
    static public WebProxy SystemDefaultProxy => WebRequest.DefaultWebProxy as WebProxy;


    // Validation

    static public void LogResolvedAddresses()
    {
      // Local addresses are logged first, then the appliance's; a lookup failure in either is
      // logged but does not stop the other.
      LogResolvedAddressesForLocalHost();

      // Null here covers both an unset and an unparseable server address, so both are reported as
      // not configured.
      var host = SanitisedHostnameWithoutPortNumber( LoginManager.ServerAddress );
      if( null == host )
      {
        Logger.i( "NetUtils[Resolve]: No appliance address is configured at this time" );
      } else
      {
        LogResolvedAddressesForHost( "appliance", host );
      }
      
    }

    /// <summary>
    /// Returns false only when ResolveAddress gives null; an IP literal is logged as-is without a
    /// DNS query, and purpose is only a label in the log line.
    /// </summary>
    static public bool LogResolvedAddressesForHost( string purpose, string host )
    {
      // Get DNS host information

      var ipHostEntry = ResolveAddress( host );
      if( null == ipHostEntry )
      {
        Logger.w( $"NetUtils[Resolve] Failed to lookup {host} address!" );
        return false;
      }

      // Log each IP address

      foreach( var ipAddress in ipHostEntry.AddressList )
      {
        Logger.i( $"NetUtils[Resolve] {purpose} - \"{host}\" = {ipAddress}" );
      }

      return true;
    }

    // Network

    static public Dictionary<string,string> StandardHeaders()
    {
      // A new dictionary is built on each call, so every value is read from Configuration at that
      // moment; the signing header is always the literal "1".
      return new Dictionary<string,string>()
      {
        { "GALSATEC-DEVICE-UUID", Configuration.DeviceID() },
        { "GALSATEC-DEVICE-PLATFORM", Configuration.GetPlatform() },
        { "GALSATEC-DEVICE-KIND", Configuration.GetDeviceKind() },
        { "GALSATEC-DEVICE-OS-VERSION", Configuration.GetOSVersion() },
        { "GALSATEC-DEVICE-APP-VERSION", Configuration.GetAppVersion() },
        { "GALSATEC-DEVICE-SIGNING", "1" },
        { "User-Agent", Configuration.GetUserAgent() }
      };
    }

    static public bool ApplianceSupportsFeature( string feature, string requiredVersion )
    {
      // Null when no user profile is loaded; it is passed to the version comparison unchanged and
      // prints as empty in the warning.
      var apiVersion = LoginManager.UserProfile?.ApiVersion;

      var supported = StringUtils.VersionIsGreaterOrEqualToRequiredVersion(
        apiVersion,
        requiredVersion
      );

      if( ! supported )
      {
        Logger.w( $"Feature '{feature}' not supported (Appliance v{apiVersion}, Required v{requiredVersion})" );
      }

      return supported;
    }

    // OS File Types

    static public string ExtractUrlFromWebLocation( string path )
    {
      // Any failure opening or reading the file is logged and mapped to null, the same result as a
      // file with no URL.
      try
      {
        using( var file = new System.IO.StreamReader( path ) )
        {
          string line;
          int index;
          while( true )
          {
            line = file.ReadLine();
            if( null == line ) { return null; } // EOF

            index = line.IndexOf( "<string>" );
            if( -1 != index )
            {
              line = line.Substring( index + "<string>".Length );
              index = line.IndexOf( "</string>" );
              if( - 1 != index ) { break; }
            }

          }
          return line.Substring( 0, index );
        }
      } catch( Exception e )
      {
        Logger.e( $"ExtractUrlFromWebLocation:: Failed to parse: {path}, error={e.Message}" );
        return null;
      }
    }

    static public string ExtractUrlFromLocalGoogleSuiteFile( string path )
    {
      try
      {
        // Shortcut file contents format:
        //
        // {"doc_id":"1i5ZXJ9LtlwaXXXXXXOiNPr74q7s3fxXXXXXXLVoYY"}
        // [InternetShortcut]
        // URL=https://docs.google.com/document/d/1i5ZXJ9LtlwaXXXXXXOiNPr74q7s3fxXXXXXXLVoYY/edit?usp=drivesdk

        using( var file = new StreamReader( path ) )
        {
          string? line;
          while( true )
          {
            line = file.ReadLine();
            if( null == line ) { return null; } // EOF

            if( string.IsNullOrWhiteSpace( line ) ) { continue; }
            if( line.StartsWith( "URL=", StringComparison.OrdinalIgnoreCase ) ) { line = line.Substring( "URL=".Length ); }

            try
            {
              Uri? uri = new( line );
              if( null != uri && uri.IsAbsoluteUri ) { return uri.AbsoluteUri; }
            } catch( Exception )
            {
              // A parse failure is fatal only for a line that starts like an http or https URL:
              // the exception thrown is caught by the outer handler, logged and turned into null.
              if( ! line.StartsWith( $"{Uri.UriSchemeHttp}://", StringComparison.OrdinalIgnoreCase ) && ! line.StartsWith( $"{Uri.UriSchemeHttps}://", StringComparison.OrdinalIgnoreCase ) ) { continue; }
              throw( line.StartsWith( $"{Uri.UriSchemeHttp}://", StringComparison.OrdinalIgnoreCase ) || line.StartsWith( $"{Uri.UriSchemeHttps}://", StringComparison.OrdinalIgnoreCase )
                ? new Exception( "Failed to parse the Google Documents url from: " + line )
                : new Exception( "The file does not appear to contain a valid URL." ) );
            }
          }
        }
      } catch( Exception e )
      {
        Logger.w( $"Google[URL] Failed to parse {path}. Reason:\n{e}" );
        return null;
      }
    }
    
    /// <summary>
    /// Appends the device's identity as query parameters to the given URL, with appearance fixed to
    /// light; values are read from Configuration on each call.
    /// </summary>
    static public UriBuilder StandardURIForWebRequestWithPath( string path )
    {
      return new UriBuilder( path )
        .QueryParam( "appearance",         "light" )
        .QueryParam( "device_name",        Configuration.GetDeviceName() )
        .QueryParam( "device_id",          Configuration.DeviceID() )
        .QueryParam( "device_kind",        Configuration.GetDeviceKind() )
        .QueryParam( "device_platform",    Configuration.GetPlatform() )
        .QueryParam( "device_app_version", Configuration.GetAppVersion() )
        .QueryParam( "device_os_version",  Configuration.GetOSVersion() );
    }

    static public void CheckSystemTimeWithServerHeaders( HttpResponseHeaders headers )
    {
      // Only print this once per client session!!!

      if( WarnedUserAboutApplianceTimeDifference ) { return; }

      // Appliance Time

      var applianceTime = headers?.Date;
      // A response without a Date header leaves the flag unset, so the check runs again on the
      // next response.
      if( ! applianceTime.HasValue ) { return; }

      // The flag is set before comparing, so even a small drift on the first dated response ends
      // all later checks.
      WarnedUserAboutApplianceTimeDifference = true;

      // System Time

      var timeDifference = DateTimeOffset.UtcNow.Subtract( applianceTime.Value );
      // Duration() takes the absolute value, so a server clock ahead of or behind the client is
      // treated alike; a drift exactly equal to the allowed span is accepted.
      if( timeDifference.Duration() <= SystemSettings.Client.Appliance.MaxTimeDriftTimespan )
      {
        // Sufficiently small time difference .. can be ignored
      } else
      {
        Logger.w( @$"Server time ({applianceTime}) differs by {timeDifference.HumanizePeriod( "0 seconds" )}." );
        // The alert is only scheduled here, so the response handling that called this is not held
        // up.
        WarnUserApplianceTimeIsAdrift();
      }
    }

    static public string SanitisedHostnameWithPortNumber( string hostname )
    {
      return ValidateServerAddress( hostname, out string serverAddress ) ? NiceHostname( serverAddress ) : null;
    }
    static public string SanitisedHostnameWithoutPortNumber( string hostname )
    {
      try
      {
        // Uri.Host drops the port, so "host.example:8443" yields "host.example"; an exception from
        // the Uri constructor is mapped to null like a failed validation.
        return ValidateServerAddress( hostname, out string serverAddress ) ? ( new Uri( serverAddress ) ).Host : null;
      } catch( Exception )
      {
        return null;
      }
    }
    
    static public string NiceHostname( string hostname )
    {
      if( string.IsNullOrWhiteSpace( hostname ) ) { return ""; }
      return hostname.Trim().Replace( "https://", "" );
    }
    
    static public bool ValidateServerAddress( string serverAddress, out string validatedServerAddress )
    {
      // Null or empty input fails without logging and sets the out value to an empty string.
      if( string.IsNullOrEmpty( serverAddress ) )
      {
        validatedServerAddress = string.Empty;
        return false;
      }

      serverAddress = serverAddress.Trim();
      var origServerAddress = serverAddress;
      if( ! Uri.TryCreate( serverAddress, UriKind.Absolute, out Uri uri ) || uri.Authority.Length == 0 )
      {
        serverAddress = Uri.UriSchemeHttps + "://" + origServerAddress;
        if( ! Uri.TryCreate( serverAddress, UriKind.Absolute, out uri ) )
        {
          Logger.w( "Invalid server address '" + origServerAddress + "'" );
          // On failure the out value holds the trimmed input, not an empty string.
          validatedServerAddress = origServerAddress;
          return false;
        }
      }

      validatedServerAddress = Uri.UriSchemeHttps + "://" + uri.Authority;
      return true;
    }

    static public void CopyStream( Stream source, Stream destination, long length, bool isGoogleDoc, TimeSpan callbackFrequency, OnCopyProgressHandler progressHandler )
    {
      // A zero length ends the copy before the streams are checked, except for Google documents,
      // whose length is not used as the total.
      if( ! isGoogleDoc && 0 == length ) { Logger.w( "CopyStream:: No bytes to transfer" ); return; }
      if( null == source ) { throw new ArgumentException( "No source stream" ); }
      if( null == destination ) { throw new ArgumentException( "No destination stream" ); }

      try
      {
        // Copies in 4096-byte chunks until Read returns 0; the running byte count is the progress
        // reported.
        var buffer = new byte[4096];
        int read;
        long progress = 0;
        var lastProgress = DateTime.Now;

        while( ( read = source.Read( buffer, 0, buffer.Length ) ) != 0 )
        {
          if( read <= 0 || read > buffer.Length ) { throw new Exception( "Bytes transferred is out-of-bounds: " + read ); }
          
          destination.Write( buffer, 0, read );
          progress += read;
          
          var now = DateTime.Now;
          var durationSinceLastCallback = now.Subtract( lastProgress );
          // Progress is throttled: the handler runs at most once per callbackFrequency, checked
          // after each chunk, so a TimeSpan.Zero frequency reports after every chunk.
          if( durationSinceLastCallback >= callbackFrequency )
          {
            lastProgress = now;
            // For Google documents the total passed is the bytes copied so far; a handler
            // returning false cancels by throwing GalsatecCancelException, and a missing handler
            // never cancels.
            if( progressHandler?.Invoke( progress, isGoogleDoc ? progress : length ) == false )
            {
              throw new GalsatecCancelException( "Cancelled" );
            }
          }
        }

        // Final progress update

        progressHandler?.Invoke( progress, length );

      } catch( GalsatecCancelException ) { throw;
      } catch( Exception e )
      {
        // Cancellation is rethrown without logging, while any other failure, including the
        // out-of-bounds check, is logged and rethrown.
        Logger.e( "Failed to copy file to stream. Error=" + e.Message );
        throw;
      }
    }

    // Two Factor Authentication

    static public string PreparedTwofactorOneTimePassword( string password )
    {
      if( null == password ) { return null; }
      // All whitespace is removed, so "123 456" becomes "123456"; the result is returned only if
      // its length equals the configured one-time password length, otherwise null.
      var otp = StripRegex().Replace( password, "" );
      return ( otp.Length != SystemSettings.Client.TwoFactor.OneTimePasswordLength ) ? null : otp;
    }

    static public string PreparedTwoFactorBackupCode( string code )
    {
      if( null == code ) { return null; }
      // Only whitespace is removed, so dashes or other separators still count toward the backup
      // code length.
      var c = Regex.Replace( code, @"\s", "" );
      return ( c.Length != SystemSettings.Client.TwoFactor.BackupCodeLength ) ? null : c;
    }

    // Network

    static public string ReadWebResponseContent( WebResponse response, bool quiet = false )
    {
      // Null for both a null response and any read failure; quiet only suppresses the error log.
      if( null == response ) { return null; }
      
      try
      {
        using( var dataStream = response.GetResponseStream() )
        {
          var reader = new StreamReader( dataStream );
          return reader.ReadToEnd();
        }
      } catch( Exception e )
      {
        if( ! quiet ) 
        {
          Logger.e( "Failed to read Web Response: " + e.Message );
        }
        return null;
      }
    }

    static public bool ValidateCertificate(
      object sender,
      X509Certificate certificate,
      X509Chain chain,
      SslPolicyErrors sslPolicyErrors
    )
    {
      // Used as a certificate validation callback: no policy errors accepts at once, a name
      // mismatch rejects whatever else is set, and chain errors are judged element by element
      // below.
      if( sslPolicyErrors == SslPolicyErrors.None )
        return true;

      if( ( sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch ) != 0 )
      {
        Logger.w( "NetUtils:: Invalid Certificate" );
        return false;
      }

      if( ( sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors ) != 0 )
      {
        if( null != chain && null != chain.ChainStatus )
        {
          // The first status that is not NoError rejects the certificate, so acceptance needs
          // every listed status to be NoError.
          foreach( var status in chain.ChainStatus )
          {
            if( ( certificate.Subject == certificate.Issuer ) && ( status.Status == X509ChainStatusFlags.UntrustedRoot ) )
            {
              // A self-signed certificate with an untrusted root is not trusted: the user is asked
              // (or the admin's setting answers) before an insecure sign-in.
              return false;
            }
            if( status.Status != X509ChainStatusFlags.NoError )
            {
              // If there are any other errors in the certificate chain, the certificate is invalid,
              // so the method returns false.
              return false;
            }
          }
        }

        // When processing reaches this line, no chain element reported an error, so return true.
        return true;
      } else
      {
        // With None, name mismatch and chain errors ruled out, the remaining flag is
        // RemoteCertificateNotAvailable, which is rejected.
        Logger.w( "NetUtils:: Invalid Certificate" );
        return false;
      }
    }    

    static public void LogDetailsForTokens( GalsatecTokens tokens )
    {
      // The null-conditional lets a null tokens object pass null to SensitiveString instead of
      // throwing.
      Logger.net( "RefreshToken=" + StringUtils.SensitiveString( tokens?.RefreshToken ) );
      Logger.net( "AuthToken=" + StringUtils.SensitiveString( tokens?.AuthToken ) );
      if( ! string.IsNullOrEmpty( tokens?.AuthToken ) )
      {
        // Decoded details are listed only when an auth token is present, one indented log line
        // each.
        foreach( var detail in CryptUtils.DetailsForAuthToken( tokens?.AuthToken ) )
        {
          Logger.net( "  - "+ detail );
        }
      }
    }

    static public async Task WriteInfoToSupportBundleStream( StreamWriter writer )
    {
      // Writes four sections in a fixed order, each followed by a blank line; the empty address
      // with the localhost flag selects the local machine.
      await WriteResolvedAddressToSupportBundle( writer, "Local Address", string.Empty, true );
      await writer.WriteLineAsync();

      await WriteResolvedAddressToSupportBundle( writer, "Appliance", LoginManager.ServerAddress );
      await writer.WriteLineAsync();

      await WriteResolvedAddressToSupportBundle( writer, "System Default Proxy", SystemDefaultProxy?.Address?.AbsoluteUri );
      await writer.WriteLineAsync();

      await WriteResolvedAddressToSupportBundle( writer, "User Defined Proxy", Configuration.Proxy );
      await writer.WriteLineAsync();
    }

    #region Private
    
    static private async Task WriteResolvedAddressToSupportBundle( StreamWriter writer, string title, string address, bool localhost = false )
    {
      await writer.WriteLineAsync( $"{title}:");
      // A null address is always reported as not configured; an empty one is too unless localhost
      // is set, because the empty string is how the local machine is requested.
      if( null == address || ( ! localhost && string.IsNullOrEmpty( address ) ) )
      {
        await writer.WriteLineAsync( "  • Not configured at this time" );
        return;
      }

      // Resolve Network Details

      var friendlyAddress = localhost ? "Address" : address;
      // The localhost path passes the empty string straight through, labelled "Address"; other
      // addresses are reduced to a bare host, and null means validation failed.
      var hostname = localhost ? address : SanitisedHostnameWithoutPortNumber( address );
      if( null == hostname )
      {
        await writer.WriteLineAsync( "  • Invalid address '" + friendlyAddress + "'" );
        return;
      }

      var ipHostEntry = ResolveAddress( hostname );
      if( null == ipHostEntry )
      {
        await writer.WriteLineAsync( "  • Failed to lookup '" + friendlyAddress + "'" );
        return;
      }

      // Print resolved addresses

      foreach( var ipAddress in ipHostEntry.AddressList )
      {
        await writer.WriteLineAsync( $"  • {friendlyAddress} = {ipAddress}" );
      }
    }

    static private void WarnUserApplianceTimeIsAdrift()
    {
      // Waits the configured delay on a background thread, then marshals the alert to the UI
      // thread.
      ThreadUtils.RunActionInBackground(
        async () =>
        {
          await Task.Delay( SystemSettings.Client.Appliance.TimeDriftWaitTimespan );
          ThreadUtils.RunActionOnUIThread(
            () =>
            {
              UIUtils.Alert(
                message: Strings.APPLIANCE_DRIFT_TIME_WARNING,
                icon: MessageBoxImage.Warning
              );
            }
          );
        }
      );
    }

    // Network

    static private IPHostEntry ResolveAddress( string hostname ) // may be null
    {
      try
      {
        // A null hostname is refused, while an empty string falls through to Dns.GetHostEntry,
        // which returns the local host's entry.
        if( null == hostname )
        {
          Logger.e( "NetUtils[Resolve]: Refusing to lookup null hostname" );
          return null;
        }

        // No need to resolve IP addresses

        if( IPAddress.TryParse( hostname, out IPAddress ipAddress ) )
        {
          // An IP literal is wrapped in a one-address entry without a DNS query.
          return new IPHostEntry
          {
            HostName = hostname,
            AddressList = [ipAddress]
          };
        }

        // Resolve hostnames

        return Dns.GetHostEntry( hostname );

      } catch( Exception e )
      {
        // The empty-string local lookup is labelled <localhost> in the error; every failure is
        // logged and returns null.
        hostname = ( string.IsNullOrEmpty( hostname ) ) ? "<localhost>" : hostname;
        Logger.e( $"NetUtils[Resolve]: Failed to lookup '{hostname}'. Reason: {e.Message}" );
        return null;
      }
    }

    static private bool LogResolvedAddressesForLocalHost()
    {
      // Get DNS host information

      var ipHostEntry = ResolveAddress( string.Empty );
      if( null == ipHostEntry )
      {
        Logger.e( "NetUtils[Resolve] Failed to lookup localhost adrress!" );
        return false;
      }

      // Log each IP address

      foreach( var ipAddress in ipHostEntry.AddressList )
      {
        Logger.i( $"NetUtils[Resolve] localhost = {ipAddress}" );
      }

      return true;
    }

    /// <summary>
    /// Matches any single whitespace character; the one-time password preparation replaces each
    /// match with nothing.
    /// </summary>
    [GeneratedRegex(@"\s")]
    private static partial Regex StripRegex();
    #endregion
  }
}
