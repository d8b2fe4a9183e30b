using Galsatec.Logging;
using Galsatec.Models;
using Galsatec.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Galsatec.Managers.MaSH
{
    /// <summary>
    /// A server script the user can run against a file, as listed under "scripts" in a share or
    /// the user profile: {"id", "script", "description", "file_types": ["pdf", ...], "inputs": [...]}.
    /// </summary>
    public class Mashlet
    {
        public string Id { get; private set; }
        public long Script { get; private set; }
        public string ScriptDescription { get; private set; }
        /// <summary>
        /// Lower-case extensions without the dot; empty means any file.
        /// </summary>
        public List<string> FileTypeComponents { get; private set; }
        public List<MashletInput> Inputs { get; private set; }
        public bool IsValid => !string.IsNullOrEmpty(Id);

        public Mashlet(Dictionary<string, object> dict)
        {
            Id = DictUtils.GetString(dict, "id");
            Script = DictUtils.GetLong(dict, "script");
            ScriptDescription = DictUtils.GetString(dict, "description");
            FileTypeComponents = DictUtils.GetList<string>(dict, "file_types")
                                          .Select(type => type.Trim().TrimStart('.').ToLowerInvariant())
                                          .Where(type => type.Length > 0)
                                          .ToList();
            Inputs = DictUtils.GetList<Dictionary<string, object>>(dict, "inputs")
                              .Select(MashletInput.InputForDictionary)
                              .ToList();
        }

        /// <summary>
        /// Scripts run against files only, and only those of the listed types.
        /// </summary>
        public bool IsExecutableForFile(GalsatecFile file)
        {
            if (file == null || file.IsDirectory)
            {
                return false;
            }

            if (FileTypeComponents.Count == 0)
            {
                return true;
            }

            var extension = Path.GetExtension(file.Name ?? string.Empty).TrimStart('.').ToLowerInvariant();
            return FileTypeComponents.Contains(extension);
        }

        /// <summary>
        /// Invalid entries are logged with their source and left out.
        /// </summary>
        public static List<Mashlet> MashletsForDictionaries(List<Dictionary<string, object>> dictionaries, string source)
        {
            var mashlets = new List<Mashlet>();
            foreach (var dict in dictionaries ?? new List<Dictionary<string, object>>())
            {
                var mashlet = new Mashlet(dict);
                if (!mashlet.IsValid)
                {
                    Logger.w($"Mashlet[{source}]: Skipping script without an id");
                    continue;
                }
                mashlets.Add(mashlet);
            }
            return mashlets;
        }

        public override string ToString()
        {
            return $"Mashlet{{Id={Id}, Script={Script}, Description={ScriptDescription}}}";
        }
    }
}
