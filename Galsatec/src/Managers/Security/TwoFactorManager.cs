/*
 * Handles two-factor events from the client, which are either a setup request or a challenge.
 * Processing2FAEvent admits one event at a time, and events that arrive while it is set are logged
 * and dropped. Each event first fetches the server's sign-in mechanisms in the background, then
 * shows either a web sign-in window or the legacy setup or challenge dialog modally on the UI
 * thread, and clears the flag after the dialog closes. A successful legacy dialog either starts a
 * further setup or runs login phase II.
 */
using Galsatec.Managers.Startup;
using Galsatec.Models;
using Galsatec.Net;
using Galsatec.Net.Client;
using Galsatec.UI;
using Galsatec.Utils;

namespace Galsatec.Managers.Security
{
    internal class TwoFactorManager
    {
        /// <summary>
        /// Set by the two public entry points before any work starts; cleared on the UI thread
        /// after a dialog closes or a provider is rejected.
        /// </summary>
        public static bool Processing2FAEvent { get; private set; }

        public static void ProcessTwoFactorSetupRequired(Galsatec2FARequired required)
        {
            Logging.Logger.i("TwoFactor: Setup Required received.");

            if (Processing2FAEvent)
            {
                return;
            }

            Processing2FAEvent = true;
            ProcessTwoFactorEvent(required, null);
        }

        public static void ProcessTwoFactorChallenge(Galsatec2FAChallenge challenge)
        {
            Logging.Logger.i("TwoFactor: Challenge received");

            if (Processing2FAEvent)
            {
                return;
            }

            Processing2FAEvent = true;
            ProcessTwoFactorEvent(null, challenge);
        }

        /// <summary>
        /// When fetching mechanisms fails, whether from a certificate error or any other error, the
        /// legacy dialog is used. Each callback moves back to a background thread before the UI
        /// work is posted.
        /// </summary>
        private static void ProcessTwoFactorEvent(Galsatec2FARequired required, Galsatec2FAChallenge challenge)
        {
            StartupManager.UpdateState(StartupState.ProcessingTwoFactorEvent, true);

            // This must return in background because we're being called by the Galsatec Client update thread
            ThreadUtils.RunActionInBackground(() =>
            {
                GalsatecClient.RetrieveSignInMechanisms((List<string> mechanisms) =>
                {
                    ThreadUtils.RunActionInBackground(() =>
                    {
                        if (!GalsatecSignInMechanism.IsWebSignInSupported(mechanisms))
                        {
                            ProcessTwoFactorLegacyEvent(required, challenge);
                        }
                        else
                        {
                            ProcessTwoFactorWebSignInEvent(required, challenge);
                        }
                    });
                },
                (invalidCertificateError) =>
                {
                    ThreadUtils.RunActionInBackground(() =>
                    {
                        ProcessTwoFactorLegacyEvent(required, challenge);
                    });
                },
                (errorCallback) =>
                {
                    ThreadUtils.RunActionInBackground(() =>
                    {
                        ProcessTwoFactorLegacyEvent(required, challenge);
                    });
                });
            });
        }

        /// <summary>
        /// Callers pass exactly one non-null event, and required is checked first. An unsupported
        /// provider sets TwoFactorProviderNotSupported and clears the flag without showing a
        /// dialog. ShowDialog blocks until the dialog closes, so the flag is cleared only
        /// afterwards.
        /// </summary>
        private static void ProcessTwoFactorLegacyEvent(Galsatec2FARequired required, Galsatec2FAChallenge challenge)
        {
            ThreadUtils.RunActionOnUIThread(() =>
            {
                if (required != null)
                {
                    if (!IsProviderIsSupported(required.Provider))
                    {
                        StartupManager.UpdateState(StartupState.TwoFactorProviderNotSupported, true);

                        Processing2FAEvent = false;
                        return;
                    }

                    Logging.Logger.d1("TwoFactor: Processing 2FA Setup (legacy)");

                    TwoFactorSetupScreen twoFactorScreen = new TwoFactorSetupScreen(required, (h) => TwoFactorChallengeSuccess(h));
                    twoFactorScreen.ShowDialog();
                }
                else if (challenge != null)
                {
                    if (!IsProviderIsSupported(challenge.Provider))
                    {
                        StartupManager.UpdateState(StartupState.TwoFactorProviderNotSupported, true);

                        Processing2FAEvent = false;
                        return;
                    }

                    Logging.Logger.d1("TwoFactor: Processing 2FA Challenge (legacy)");

                    TwoFactorChallengeScreen twoFactorScreen = new TwoFactorChallengeScreen(challenge, (h) => TwoFactorChallengeSuccess(h));
                    twoFactorScreen.ShowDialog();
                }

                Processing2FAEvent = false;
            });
        }

        private static void ProcessTwoFactorWebSignInEvent(Galsatec2FARequired required, Galsatec2FAChallenge challenge)
        {
            Logging.Logger.d1("TwoFactor: Processing 2FA Event (websignin)");

            ThreadUtils.RunActionOnUIThread(() =>
            {
                // The web flow builds its window from LoginManager.LoginDetails, and required and
                // challenge are not read here.
                WebSignInWindow webSignInWindow = new WebSignInWindow(LoginManager.LoginDetails);
                webSignInWindow.ShowDialog();

                Processing2FAEvent = false;
            });
        }

        /// <summary>
        /// A non-null required means a further setup step. The flag is cleared first so the entry
        /// point's guard does not drop that step. A null required ends the flow, and phase II login
        /// runs only if the user is not already logged in.
        /// </summary>
        private static void TwoFactorChallengeSuccess(Galsatec2FARequired required)
        {
            if (required != null)
            {
                // another setup required - possibly Galsatec 2FA setup after a remote 2FA provider challenge has completed successfully
                Processing2FAEvent = false;
                ProcessTwoFactorSetupRequired(required);
            }
            else
            {
                Logging.Logger.d1("Twofactor: Processed 2FA event successfully");

                if (!LoginManager.LoggedIn)
                {
                    LoginManager.LoginToGalsatecPhaseII();
                }
            }
        }

        /// <summary>
        /// A null provider counts as supported, as does any letter case of GALSATEC; every other
        /// provider is rejected.
        /// </summary>
        private static bool IsProviderIsSupported(string provider)
        {
            if (provider == null || provider.ToUpper().Equals("GALSATEC"))
            {
                return true;
            }
                                            
            return false;
        }
    }
}
