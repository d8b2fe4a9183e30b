/*
 * Carries a failed request's HTTP status, exception and raw reason text, and turns server error
 * codes and transport exceptions into the program's own exception types. The status-only
 * constructor runs MapToException on the new instance, which extracts an error code from the
 * reason JSON and picks an exception by status first and by the wrapped exception's type
 * otherwise. UpdateException lets a caller swap the result afterwards. Client-side failures use
 * HttpStatusCode.Unused so that they reach the exception-type checks.
 */
using System.Net;
using System.Security.Authentication;
using Galsatec.Exceptions;
using Galsatec.Utils;

namespace Galsatec.Net;


public class GalsatecError
{

    public HttpStatusCode StatusCode { get; }
    public Exception Exception { get; protected set; }
    public string Reason { get; }

    public GalsatecError(Exception exception, HttpStatusCode statusCode, string reason)
    {
        this.Exception = exception;
        this.Reason = reason;
        this.StatusCode = statusCode;
    }

    public GalsatecError(Exception exception, string reason)
    {
        this.Exception = exception;
        this.Reason = reason;
        // Unused (306) matches none of the status branches and is below 400, so MapToException
        // classifies this error only by its exception's type. For example, a SocketException maps
        // to GalsatecUnknownHostException.
        this.StatusCode = HttpStatusCode.Unused;
    }

    public GalsatecError(HttpStatusCode statusCode, string jsonReason)
    {
        this.StatusCode = statusCode;
        this.Reason = jsonReason;
        // Exception is still null when MapToException runs here, so its exception-type branches
        // cannot match. A 401 with an unlisted code therefore always ends as
        // GalsatecInvalidCredentialsException from this constructor.
        this.Exception = GalsatecError.MapToException(this);
    }

    public void UpdateException(Exception updatedException)
    {
        this.Exception = updatedException;
    }

    public override string ToString()
    {
        // Only the exception's type name is printed, not its message.
        return "GalsatecError{\n" +
                "  StatusCode: " + this.StatusCode + "\n" +
                "  Exception: " + this.Exception?.GetType() + "\n" +
                "  Reason: " + this.Reason + "\n" +
                "}";
    }

    public static GalsatecError CancelledError(string message)
    {
        // The caller's message becomes Reason while the exception text is fixed, and the
        // two-argument constructor sets the status to Unused.
        return new GalsatecError(new GalsatecCancelException("Cancelled"), message);
    }

    /// <summary>
    /// The status code is checked first. A client failure with no status then falls through to the
    /// exception-type checks, and any case without a match ends as GalsatecUnknownErrorException.
    /// </summary>
    public static Exception MapToException(GalsatecError error)
    {
        Exception exception = default;

        // Reason is expected to hold the response's JSON body. The extracted code string drives
        // the matching for statuses 400, 401, 402 and 403.
        string restError = JSONUtils.ExtractError(error.Reason);
        if (error.StatusCode == HttpStatusCode.BadRequest)
        {
            // A 400 with any other code leaves exception null here. The 400-and-above range test
            // sits later in this same else-if chain, so it is skipped and the result is
            // GalsatecUnknownErrorException, not GalsatecBadRequestException.
            if (restError == "PASSWORD_INCORRECT")
            {
                exception = new GalsatecPasswordIncorrectException();
            }
            else if (restError == "PASSWORD_POLICY" || restError == "ERROR_PASSWORD_COMPLEXITY")
            {
                exception = new GalsatecPasswordPolicyException();
            }
            else if (restError == "PASSWORD_PWNED")
            {
                exception = new GalsatecPasswordBreachException();
            }
        }
        else if (error.StatusCode == HttpStatusCode.Unauthorized)
        {
            if (restError == "PLATFORM_VERSION")
            {
                exception = new GalsatecPlatformVersionException();
            }
            else if (restError == "PASSWORD_CHANGE_DISABLED")
            {
                exception = new GalsatecPasswordChangeDisabledException();
            }
            else if (restError == "DEVICE_ACCESS_REVOKED")
            {
                exception = new GalsatecRevokedException();
            }
            else if (restError == "REFRESH_TOKEN_INVALID")
            {

                // A revoked device and an invalid refresh token both map to
                // GalsatecRevokedException, just as expired and blacklisted tokens below both map
                // to GalsatecRefreshTokenExpired.
                exception = new GalsatecRevokedException();
            }
            else if (restError == "INVALID_CREDENTIALS")
            {
                exception = new GalsatecInvalidCredentialsException();
            }
            else if (restError == "UPDATE_CREDENTIALS")
            {
                exception = new GalsatecUpdateCredentialsException();
            }
            else if (restError == "TOKEN_EXPIRED")
            {
                exception = new GalsatecRefreshTokenExpired();
            }
            else if (restError == "TOKEN_BLACKLISTED")
            {
                exception = new GalsatecRefreshTokenExpired();
            }
            else if (restError == "TWOFACTOR_REQUIRED")
            {
                exception = new Galsatec2FAChallengeException();
            }
            else if (restError == "TWOFACTOR_SETUP_REQUIRED")
            {
                exception = new Galsatec2FASetupException();
            }
            else if (restError == "PLATFORM_DISABLED")
            {
                exception = new GalsatecPlatformDeniedException();
            }
            else if (restError == "PASSWORD_CHANGE_DISABLED")
            {
                exception = new GalsatecPasswordChangeException();
            }
            else if (restError == "ACCOUNT_LOCKED")
            {
                exception = new GalsatecAccountLockedException();
            }
            else if (error.Exception is GalsatecRefreshTokenExpired)
            {
                exception = error.Exception;

            }
            else
            {
                exception = new GalsatecInvalidCredentialsException();
            }
        }
        else if (error.StatusCode == HttpStatusCode.PaymentRequired)
        {
            if (restError == "LICENSE_USER_COUNT_REACHED")
            {
                exception = new GalsatecMaxUsersException();
            }
            else if (restError == "LICENSE_EMPTY")
            {
                exception = new GalsatecInvalidLicenseException();
            }
            else if (restError == "LICENSE_EXPIRED")
            {
                exception = new GalsatecInvalidLicenseException();
            }
            else
            {
                // Any 402 code not listed above, including a missing one, is treated as a device
                // limit.
                exception = new GalsatecMaxDevicesException();
            }
        }
        else if (error.StatusCode == HttpStatusCode.Forbidden)
        {
            if (restError == "PASSWORD_CHANGE_REQUIRED")
            {
                exception = new GalsatecPasswordChangeException();
            }
            else if (restError == "INVALID_REQUEST_SIGNATURE")
            {
                exception = new GalsatecInvalidRequestSignatureException();
            }
            else if (restError == "DEVICE_NOT_APPROVED" || restError == "MISSING_REQUEST_SIGNATURE")
            {
                GalsatecDeviceNotApprovedException ex
              = new GalsatecDeviceNotApprovedException();

                // The "id_string" value from the reason's "extra" object is copied to
                // ApprovalCode; without "extra" it stays unset.
                var extra = JSONUtils.ExtractExtra(error.Reason);
                if (extra is not null)
                {
                    ex.ApprovalCode = DictUtils.GetString(extra, "id_string");
                }

                exception = ex;
            }
            else if (restError == "PERMISSION_DENIED")
            {
                string scope = null;
                var extra = JSONUtils.ExtractExtra(error.Reason);
                if (extra is not null)
                {
                    scope = DictUtils.GetString(extra, "scope");
                    // Only scope "app" yields GalsatecPlatformDeniedException. Any other or
                    // missing scope, like any unlisted 403 code, falls through to
                    // GalsatecUnknownErrorException.
                    if (scope is not null && scope == "app")
                    {
                        exception = new GalsatecPlatformDeniedException();
                    }
                }
            }
        }
        else if (error.StatusCode == HttpStatusCode.NotFound)
        {
            // Every 404 maps to not found, whatever the error code.
            exception = new GalsatecNotFoundException();
        }
        else if (error.Exception is System.Net.Sockets.SocketException)
        {
            exception = new GalsatecUnknownHostException();
        }
        else if (error.Exception is AuthenticationException)
        {
            exception = new GalsatecInvalidCertificateException();
        }
        else if (error.Exception is TaskCanceledException)
        {
            exception = new GalsatecTimeoutException();
        }
        else if (error.Exception is WebException exc)
        {
            // Other WebException statuses leave exception null and end as unknown errors.
            switch (exc.Status)
            {
                case WebExceptionStatus.TrustFailure:
                    exception
                      = new GalsatecInvalidCertificateException();
                    break;

                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    exception
                      = new GalsatecUnknownHostException();
                    break;
                case WebExceptionStatus.Timeout:
                    exception
                      = new GalsatecTimeoutException();
                    break;
            }
        }
        else if ((int)error.StatusCode >= 500)
        {
            exception = new GalsatecServerErrorException();
        }
        else if ((int)error.StatusCode >= 400)
        {
            exception = new GalsatecBadRequestException();
        }

        if (exception is null)
        {

            exception = new GalsatecUnknownErrorException();

        }

        return exception;
    }
}
