/*
 * Stores custom header pairs in the registry. The constructor keeps the raw text and passes the
 * CustomHeaders action kind to the base class. Execute parses that text into a dictionary with
 * Parse and returns early when parsing failed. Otherwise it makes sure the key chain
 * Software\Galsatec\Default\CustomHeaders exists under HKLM and writes each pair there as a string
 * value. Execute returns 0 whenever it finishes, including when parsing fails.
 */
using Condition.Models;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Condition.Models
{
    /// <summary>
    /// Writes each parsed header as a string value under
    /// HKLM\Software\Galsatec\Default\CustomHeaders. Headers already stored but not listed are left
    /// unchanged.
    /// </summary>
    class GalsatecCustomHeaders : GalsatecBaseAction
    {
        /// <summary>
        /// Raw pair text as given; Execute parses it again on every call.
        /// </summary>
        public String Headers { get; private set; }

        public GalsatecCustomHeaders(String headers)
            : base(GalsatecAction.CustomHeaders)
        {
            Headers = headers;
        }

        public override int Execute()
        {
            Dictionary<string, string> headers = this.Parse(this.Headers);
            // Null only comes from a Parse failure. An empty dictionary, as from blank input,
            // still gets the keys created but sets no values.
            if (headers == null)
            {
                return 0;
            }

            // Each call creates one level under the key made sure of by the call before it, so
            // these three calls must stay in this order.
            WindowsRegistry.HKLM.AddSubkey("Software", "Galsatec");
            WindowsRegistry.HKLM.AddSubkey("Software\\Galsatec", "Default");
            WindowsRegistry.HKLM.AddSubkey("Software\\Galsatec\\Default", "CustomHeaders");

            foreach (String header in headers.Keys)
            {
                String value = headers[header];
                Logger.LogDebug(String.Format("CustomHeaders: SET HKLM: {0}={1}.", header, value));
                WindowsRegistry.HKLM.SetValue("Software\\Galsatec\\Default\\CustomHeaders", header, value);
            }

            return 0;
        }

        private Dictionary<string, string> Parse(string input)
        {
            Dictionary<string, string> results = new Dictionary<string, string>();

            try
            {
                // Matches key/value pairs from left to right. Each side is either a double-quoted
                // run without inner quotes or a run of non-space characters. For Foo bar "X Name"
                // "a b" tail this gives Foo=bar and X Name=a b; the unpaired tail has no partner,
                // matches nothing and is dropped.
                Regex regex = new Regex(@"(?<key>""[^""]+""|\S+)\s+(?<value>""[^""]+""|\S+)");

                foreach (Match match in regex.Matches(input))
                {
                    // Trim strips every leading and trailing double quote, so the quotes around a
                    // quoted token never reach the registry.
                    var key = match.Groups["key"].Value.Trim('"');
                    var value = match.Groups["value"].Value.Trim('"');

                    // Indexer assignment rather than Add, so a repeated key keeps its last value
                    // instead of throwing.
                    results[key] = value;
                }

                return results;
            }
            catch (Exception e)
            {
                // Reached for example when input is null, which Regex.Matches rejects; Execute
                // then skips all registry work.
                Logger.LogError(String.Format("GalsatecCustomHeaders[PARSE] Failed to extract key/values from '{0}'. Reason:\n{1}", input, e));
                return null;
            }
        }

        public override String ToString()
        {
            return "GalsatecCustomHeaders{Headers=" + Headers + "}";
        }
    }
}
