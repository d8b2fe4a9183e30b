/*
 * Turns the JSON metadata returned by a finished mashlet into one result object that says what the
 * client should do next: nothing, show an alert, navigate, reveal or open a file, or report an
 * error. The constructor stores the raw payload, parses it into a dictionary and walks response,
 * then return, then data, then type, setting Action and whichever matching members apply
 * (NavigationAddress, ActionShare/ActionFile or AlertMessageHtml). Every step appends to
 * Diagnostics, and warnings are also sent to the logger. Because Action starts as Error, any
 * failed or missing step leaves it there. Static factories build cancelled and error results that
 * have no server payload.
 */
using System;
using System.Collections.Generic;
using Galsatec.Logging;
using Galsatec.Managers.FileSystem;
using Galsatec.Models;
using Galsatec.Properties;
using Galsatec.Utils;
using Markdig;

namespace Galsatec.Managers.MaSH
{
    #region MashletResult

    public class MashletResult
    {
        public Mashlet Mashlet { get; private set; }
        /// <summary>
        /// Defaults to Error, so a result that never reaches a successful branch of ParseDictionary
        /// still reports failure.
        /// </summary>
        public MashletAction Action { get; private set; } = MashletAction.Error;
        /// <summary>
        /// Human-readable trace of the parse, one line per entry; warning lines are wrapped in
        /// asterisks.
        /// </summary>
        public string Diagnostics { get; private set; } = string.Empty;
        public string NavigationAddress { get; private set; }
        public GalsatecShare ActionShare { get; private set; }
        public GalsatecFile ActionFile { get; private set; }
        public string AlertMessageHtml { get; private set; }
        /// <summary>
        /// Set only for navigate results; it tells the caller whether to open the address directly
        /// or to go through the authenticated redirect.
        /// </summary>
        public bool IsExternalUrl { get; private set; }

        /// <summary>
        /// Never throws: any exception from JSON parsing or dictionary walking is caught here and
        /// recorded in Diagnostics, and Action stays at Error.
        /// </summary>
        public MashletResult(Mashlet mashlet, string result)
        {
            Mashlet = mashlet;
            Action = MashletAction.Error;

            try
            {
                // The raw payload is recorded before parsing, so it still appears in Diagnostics
                // when parsing fails.
                AddToDiagnostics("\nResult Metadata:\n" + result + "\n\n", false);
                var dict = JSONUtils.DictionaryForJSON(result);
                ParseDictionary(dict);
            }
            catch (Exception e)
            {
                AddToDiagnostics("Could not parse the response metadata. Reason:\n" + e.Message, true);
            }
        }

        #region Private functions

        /// <summary>
        /// Null lines are silently skipped, so callers can pass optional values such as a missing
        /// alert text. Mashlet?.Script keeps the warning path usable even when no mashlet was
        /// supplied.
        /// </summary>
        private void AddToDiagnostics(string line, bool logWarning = false)
        {
            if (line != null)
            {
                if (logWarning)
                {
                    Logger.w($"Mash[RESULT] Script ID #{Mashlet?.Script} - {line}");
                    Diagnostics += "*** " + line + " ***\n";
                }
                else
                {
                    Diagnostics += line + "\n";
                }
            }
        }

        private void ParseDictionary(Dictionary<string, object> dictionary)
        {
            // If the parser yields null, the exception thrown here is caught by the constructor
            // and recorded as a parse failure.
            ArgumentNullException.ThrowIfNull(dictionary, "dictionary");

            //
            // Extract all the return components that we are after. Add messages to
            // the diagnostics log in case the user wants to know what happened.
            //
            var response = DictUtils.GetDictionary(dictionary, "response");
            if (response == null)
            {
                AddToDiagnostics("result has an empty 'response'", true);
                Action = MashletAction.Error;
                return;
            }

            // Plain output is only copied into the diagnostics; its return value is ignored. It is
            // read before error output so both texts appear in order.
            ExtractOutputFromResponse(response, "output");
            // Any non-empty "error" string ends parsing as an Error, even if a return value is
            // also present.
            if (ExtractOutputFromResponse(response, "error"))
            {
                AddToDiagnostics("response contains 'error' output", true);
                Action = MashletAction.Error;
                return;
            }

            // A missing "return" object is treated as success with nothing to do; for example,
            // {"response":{"output":"done"}} yields Action None and the success alert.
            var returnValue = DictUtils.GetDictionary(response, "return");
            if (returnValue == null)
            {
                //
                // It's a 'No Action' response so just report back that if was successful
                // and return
                //
                Action = MashletAction.None;
                AlertMessageHtml = Strings.SUCCESS;
                AddToDiagnostics("This is a 'No Action' mashlet because it has no 'return' value");
                return;
            }

            var data = DictUtils.GetDictionary(returnValue, "data");
            if (data == null)
            {
                AddToDiagnostics("result has empty 'data'", true);
                Action = MashletAction.Error;
                return;
            }

            var type = DictUtils.GetString(data, "type");
            if (string.IsNullOrEmpty(type))
            {
                AddToDiagnostics("result has an empty action 'type'", true);
                Action = MashletAction.Error;
                return;
            }

            AddToDiagnostics("Action Type=" + type);
            switch (type)
            {
                case "alert":
                    Action = MashletAction.Alert;
                    string value = DictUtils.GetString(data, "value");
                    AddToDiagnostics(value);
                    // The alert text is treated as Markdown and rendered to HTML; a missing value
                    // shows the localised "none" text instead.
                    AlertMessageHtml = Markdig.Markdown.ToHtml(value ?? Strings.NONE);
                    break;

                case "navigate":
                    Action = MashletAction.Navigate;
                    string navigateValue = DictUtils.GetString(data, "value");
                    if (string.IsNullOrWhiteSpace(navigateValue))
                    {
                        AddToDiagnostics($"Cannot find any navigation location in the results");
                        Action = MashletAction.Error;
                        break;
                    }

                    AddToDiagnostics($"Navigation Location=" + navigateValue);
                    NavigationAddress = navigateValue;
                    // A prefix test only: values beginning with http or https count as external,
                    // while a relative path is routed through the authenticated redirect.
                    IsExternalUrl = navigateValue.StartsWith("http");
                    AlertMessageHtml = Strings.SUCCESS; // Alert is not actually shown but here for consistency
                    break;

                case "download":
                    Action = MashletAction.Download;
                    var downloadDict = DictUtils.GetDictionary(data, "value");
                    // Download and file results share the same value layout, a share reference
                    // plus file metadata; any extraction failure demotes the result to Error.
                    if (!ExtractFileFromActionDictionary(downloadDict))
                    {
                        Action = MashletAction.Error;
                    }
                    else
                        AlertMessageHtml = Strings.SUCCESS; // Alert is not actually shown but here for consistency

                    break;

                case "file":
                    Action = MashletAction.File;
                    var fileDict = DictUtils.GetDictionary(data, "value");
                    if (!ExtractFileFromActionDictionary(fileDict))
                    {
                        Action = MashletAction.Error;
                    }
                    else
                        AlertMessageHtml = Strings.SUCCESS; // Alert is not actually shown but here for consistency

                    break;

                // Action is not touched here, so it keeps the Error value that the constructor
                // set.
                default:
                    AddToDiagnostics("result has an unrecognised action type (" + type + ")", true);
                    break;
            }
        }

        /// <summary>
        /// Returns true only when the property holds a non-empty string, which is how the caller
        /// detects error output.
        /// </summary>
        private bool ExtractOutputFromResponse(Dictionary<string, object> response, string property)
        {
            var output = DictUtils.GetString(response, property);
            if (!string.IsNullOrEmpty(output))
            {
                Logger.d1($"Mash[RESULT] Script #{Mashlet.Script} - {output}");
                AddToDiagnostics(output);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resolves the share by its id before building the file, because the file object is
        /// constructed against that share. Returns false and logs a warning at each missing piece.
        /// </summary>
        private bool ExtractFileFromActionDictionary(Dictionary<string, object> actionDictionary)
        {
            if (actionDictionary == null)
            {
                AddToDiagnostics("Could not extract file from empty dictionary", true);
                return false;
            }

            var shareDict = DictUtils.GetDictionary(actionDictionary, "share");
            if (shareDict != null)
            {
                string shareId = DictUtils.GetString(shareDict, "id");
                ActionShare = FileSystemManager.ShareForId(shareId);
            }

            // This also covers a missing "share" object, since ActionShare then keeps its initial
            // null.
            if (ActionShare == null)
            {
                AddToDiagnostics("Could not extract a known share from metadata", true);
                return false;
            }

            // The whole action dictionary, not just a sub-key, is handed to the file constructor
            // as its metadata.
            ActionFile = new GalsatecFile(ActionShare, null, null, actionDictionary);
            if (ActionFile == null)
            {
                AddToDiagnostics("Could not extract file from metadata", true);
                return false;
            }

            AddToDiagnostics("Share=" + ActionShare.ShareId + ": " + ActionShare.Name);
            AddToDiagnostics("File=" + ActionFile.FullPath);
            return true;
        }
        #endregion

        #region Static functions

        public static MashletResult ParseResultForMashlet(Mashlet mashlet, string result)
        {
            return new MashletResult(mashlet, result);
        }
        public static MashletResult CancelledOperation(Mashlet mashlet)
        {
            // Parsing "{}" inside the constructor records a missing-response warning and sets
            // Error. The object initializer runs after the constructor and overrides Action and
            // the alert.
            MashletResult result = new MashletResult(mashlet, "{}")
            {
                Action = MashletAction.Cancelled,
                AlertMessageHtml = Strings.CANCELLED
            };

            result.AddToDiagnostics(Strings.CANCELLED, true);
            return result;
        }
        public static MashletResult ErrorResult(Mashlet mashlet, string reason)
        {
            // As with the cancelled case, the constructor's parse of "{}" adds a warning first,
            // and the caller's reason is then appended as a further warning line.
            MashletResult result = new MashletResult(mashlet, "{}")
            {
                Action = MashletAction.Error,
                AlertMessageHtml = Strings.ERROR_GENERIC
            };

            result.AddToDiagnostics(reason, true);
            return result;
        }
        #endregion
    }
    #endregion
}
