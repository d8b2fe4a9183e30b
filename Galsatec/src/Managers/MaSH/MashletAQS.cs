using Galsatec.Managers.FileSystem;
using Galsatec.Managers.Startup;
using Galsatec.Utils;

namespace Galsatec.Managers.MaSH
{
    /// <summary>
    /// Builds the query that tells Explorer on which files to offer the Mashlets entry: a file
    /// that one of the user's scripts, or one of the scripts of the share it is in, can run on.
    /// </summary>
    internal static class MashletAQS
    {
        public static string ContextMenuAQS()
        {
            var queries = new List<string>();
            foreach (Mashlet mashlet in LoginManager.UserProfile?.Mashlets ?? new List<Mashlet>())
            {
                queries.Add(QueryForMashlet(mashlet));
            }

            foreach (var share in FileSystemManager.MountedShares)
            {
                foreach (Mashlet mashlet in share.Mashlets ?? new List<Mashlet>())
                {
                    queries.Add(AdvancedQuerySyntax.And(AdvancedQuerySyntax.IsRootedInShare(share), QueryForMashlet(mashlet)));
                }
            }

            return queries.Count == 0 ? AdvancedQuerySyntax.NoMatch() : AdvancedQuerySyntax.Or(queries);
        }

        private static string QueryForMashlet(Mashlet mashlet)
        {
            if (mashlet.FileTypeComponents.Count == 0)
            {
                return AdvancedQuerySyntax.IsFile(true);
            }

            return AdvancedQuerySyntax.HasExtensionInList(mashlet.FileTypeComponents.Select(type => "." + type).ToList());
        }
    }
}
