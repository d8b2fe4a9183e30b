/*
 * Builds an anti-virus status record either from a WMI ManagementObject or, when the diagnostics
 * file exists, from that file's key=value lines instead. Both paths fill the display name and raw
 * product state, and set the enabled and up-to-date flags. IsFullyProtected is derived as both
 * flags true. An exception on either path leaves all three flags false. The static helpers decode
 * the product state integer using masks taken from settings.
 */
using Galsatec.Logging;
using Galsatec.Settings;
using System;
using System.IO;
using System.Management;

namespace Galsatec.Models
{
    /// <summary>
    /// Object representation of anti-virus status on device.  Allows for
    /// easy storage and manipulation of A/V data on computer.
    /// </summary>
    class AntiVirusProduct
    {
        public string DisplayName { get; private set; }
        public int ProductState { get; private set; }
        public bool IsEnabled { get; private set; }
        public bool IsUpToDate { get; private set; }
        public bool IsFullyProtected { get; private set; }

        /// <summary>
        /// Construct a new AntiVirusProduct instance
        /// </summary>
        /// <param name="antivirusInfo"></param>
        public AntiVirusProduct(ManagementObject antivirusInfo)
        {
            // The file check runs on every construction, and when the file is present the
            // ManagementObject argument is not read at all.
            if (File.Exists(SystemSettings.Diagnostics.AntivirusFilename))
            {
                parseDIAGNOSTICAVInfo();
            }
            else
            {
                parseAntivirusInfo(antivirusInfo);
            }
        }

        /// <summary>
        /// ToString
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return String.Format(
                "AntiVirusProduct{{\r\n" +
                "  DisplayName: {0}\r\n" +
                "  ProductState: {1} (0x{2})\r\n" +
                "  IsEnabled: {3}\r\n" +
                "  IsUpToDate: {4}\r\n" +
                "  IsFullyProtected: {5}\r\n" +
                "}}",
                DisplayName,
                ProductState, ProductState.ToString("X"),
                IsEnabled,
                IsUpToDate,
                IsFullyProtected);
        }

        /// <summary>
        /// Parse the AV Info from the Windows Management object.
        /// </summary>
        /// <param name="antivirusInfo"></param>
        private void parseAntivirusInfo(ManagementObject antivirusInfo)
        {
            // The things we're interested in determing are as follows:
            // displayname
            //  - the visible name of the A/V product
            // IsEnabled = ProductState & 0x00001000
            //  - this means that the A/V product is running
            // IsUpToDate = !(ProductState & 0x00000010)
            //  - this means that the A/V product is up to date

            try
            {
                this.DisplayName = $"{antivirusInfo["displayname"]}";

                // The property is formatted to a string before parsing, so a null value becomes an
                // empty string, which int.Parse rejects, sending control to the catch block.
                string productState = $"{antivirusInfo["productState"]}";
                this.ProductState = int.Parse(productState);

                this.IsEnabled = ProductStateIsEnabled(this.ProductState);
                // ProductStateIsOutOfDate's result is stored here as IsUpToDate, so this flag is
                // true exactly when not all OutOfDateMask bits are set.
                this.IsUpToDate = ProductStateIsOutOfDate(this.ProductState);

                this.IsFullyProtected = (this.IsEnabled && this.IsUpToDate);
            }
            catch (Exception ex)
            {
                // DisplayName and ProductState keep whatever was assigned before the failure; only
                // the three flags are reset.
                Logger
                    .e("Failed to parse antivirus info: " + antivirusInfo + ", error=" + ex.Message);

                this.IsEnabled = false;
                this.IsUpToDate = false;
                this.IsFullyProtected = false;
            }
        }

        /// <summary>
        /// Check if A/V is Enabled
        /// </summary>
        /// <param name="productState"></param>
        /// <returns></returns>
        public static bool ProductStateIsEnabled(int productState)
        {
            // Every bit of EnabledMask must be set in the state; a state holding only some of the
            // mask's bits gives false.
            return ((productState & SystemSettings.Security.AntiVirus.EnabledMask) == SystemSettings.Security.AntiVirus.EnabledMask);
        }

        /// <summary>
        /// Check if A/V is updated.
        /// </summary>
        /// <param name="productState"></param>
        /// <returns></returns>
        public static bool ProductStateIsOutOfDate(int productState)
        {
            // Returns true when at least one OutOfDateMask bit is clear, and false only when all
            // of them are set.
            return !((productState & SystemSettings.Security.AntiVirus.OutOfDateMask) == SystemSettings.Security.AntiVirus.OutOfDateMask);
        }

        /// <summary>
        /// Parse a dummy anti-virus information file.
        /// </summary>
        private void parseDIAGNOSTICAVInfo()
        {
            try
            {
                string[] lines = File.ReadAllLines(SystemSettings.Diagnostics.AntivirusFilename);

                // These two values are fixed placeholders; the file can change only the enabled
                // and updated flags.
                this.DisplayName = "Dummy A/V";
                this.ProductState = 999;

                this.IsEnabled = false;
                this.IsUpToDate = false;
                this.IsFullyProtected = (this.IsEnabled && this.IsUpToDate);

                // Lines are applied in order, so a later line for the same key overrides an
                // earlier one, and unknown keys are silently passed over.
                foreach (string rawln in lines)
                {
                    string ln = rawln.Trim();
                    if (String.IsNullOrWhiteSpace(ln))
                        continue;
                    if (ln.StartsWith("#"))
                        continue;

                    // A line such as "enabled=yes" splits into two tokens; a value that itself
                    // contains '=' produces more tokens and the line is skipped.
                    string[] toks = ln.Split('=');
                    if (toks.Length != 2)
                    {
                        Logger.d1("SecurityManager: Dummy A/V, ignoring: '" + ln + "'");
                        continue;
                    }

                    // Both key and value are lowercased, so "Enabled=YES" matches the same as
                    // "enabled=yes".
                    string setting = toks[0].Trim().ToLower();
                    string value = toks[1].Trim().ToLower();

                    if (setting.Equals("updated"))
                    {
                        // Only 1, true, yes or t count as true; any other value, such as "0", "no"
                        // or "on", sets the flag false.
                        this.IsUpToDate =
                            (
                                value.Equals("1") ||
                                value.Equals("true") ||
                                value.Equals("yes") ||
                                value.Equals("t")
                            );
                        Logger.i($"SecurityManager: Dummy A/V - Updated = '{IsUpToDate}'");
                    }

                    if (setting.Equals("enabled"))
                    {
                        this.IsEnabled =
                            (
                                value.Equals("1") ||
                                value.Equals("true") ||
                                value.Equals("yes") ||
                                value.Equals("t")
                            );
                        Logger.i($"SecurityManager: Dummy A/V - Enabled = '{IsEnabled}'");
                    }
                }

                // Recomputed here because the earlier assignment ran before the file's flags were
                // read.
                this.IsFullyProtected = (this.IsEnabled && this.IsUpToDate);
            }
            catch (Exception ex)
            {
                // If reading the file fails, this runs before DisplayName and ProductState were
                // assigned, so they keep their defaults of null and 0.
                Logger
                    .e("SecurityManager: Failed to read dummy A/V file. Error=" + ex.Message);

                this.IsEnabled = false;
                this.IsUpToDate = false;
                this.IsFullyProtected = false;
            }
        }
    }
}
