using System.IO;
using System.Threading.Tasks;

namespace Galsatec.Managers
{
    // Contains code for managing and tracking stats associated with our meatadata
    class MetadataStatsManager
    {
        /// <summary>
        ///  Represents the number of times our local metadata matched the server metadata
        /// </summary>
        static public ulong MetadataMatches { get; private set; }

        /// <summary>
        ///  Represents the number of times our local metadata did not matched the server metadata
        /// </summary>
        static public ulong MetadataMisses { get; private set; }

        /// <summary>
        /// Represents the number of hits we have for metadata entries that were in the server metadata cache
        /// </summary>
        static public ulong ServerCacheHits { get; private set; }

        /// <summary>
        /// Represents the number of times we obtained metadata for a resource from the server's database, rather than the cache
        /// </summary>
        static public ulong ServerCacheMisses { get; private set; }

        /// <summary>
        /// Represents the number of hits we have for metadata entries that were in our local metadata cache
        /// </summary>
        static public ulong LocalCacheHits { get; private set; }

        /// <summary>
        /// Represents the number of misses we have for metadata entries that were not in our local metadata cache
        /// </summary>
        static public ulong LocalCacheMisses { get; private set; }


        // API

        /// <summary>
        /// Called when we look up a metadata entry in our local metadata cache
        /// </summary>
        /// <param name="hitCache"></param>
        static public void LocalRequestCacheHitResult(bool hitCache)
        {
            // The counters use plain increments that are not atomic, so concurrent callers can
            // lose counts.
            if (hitCache)            
                LocalCacheHits++;            
            else
                LocalCacheMisses++;
        }

        /// <summary>
        /// Called when we get a response back from the server for a metadata request
        /// </summary>
        /// <param name="metadataMatch"></param>
        /// <param name="hitCache"></param>
        static public void ServerRequestCacheHitResult(bool metadataMatch, string hitCache)
        {
            // Metadata matches
            if (metadataMatch)
                MetadataMatches++;
            else
                MetadataMisses++;

            // Cache hit states
            if (string.Equals("hit", hitCache))
                ServerCacheHits++;
            else
                ServerCacheMisses++;
        }

        // Support bundle

        static public async Task WriteInfoToSupportBundleStream(StreamWriter streamWriter)
        {
            ulong hits = MetadataMatches;
            ulong misses = MetadataMisses;
            // Every request adds exactly one to either hits or misses, so total is the number of
            // requests and the two percentages add up to about 100.
            ulong total = hits + misses;

            // Metadata request result
            await streamWriter.WriteLineAsync("Server Metadata Requests:");
            await streamWriter.WriteLineAsync("  - Metadata Matches: " + StringForCacheValue(hits, total));
            await streamWriter.WriteLineAsync("  - Metadata Misses:  " + StringForCacheValue(misses, total));

            // Server cache
            hits = ServerCacheHits;
            misses = ServerCacheMisses;
            total = hits + misses;
            await streamWriter.WriteLineAsync("  - Cache Hits: " + StringForCacheValue(hits, total));
            await streamWriter.WriteLineAsync("  - Cache Misses:  " + StringForCacheValue(misses, total));
            await streamWriter.WriteLineAsync();

            // Local cache
            hits = LocalCacheHits;
            misses = LocalCacheMisses;
            total = hits + misses;
            await streamWriter.WriteLineAsync("Local Metadata Requests:");
            await streamWriter.WriteLineAsync("  - Cache Hits:   " + StringForCacheValue(hits, total));
            await streamWriter.WriteLineAsync("  - Cache Misses: " + StringForCacheValue(misses, total));
            await streamWriter.WriteLineAsync();
        }

        /// <summary>
        /// For example, a value of 3 out of 4 gives "3 / 4 (75.0%)". When the total is zero the
        /// percentage is left out to avoid dividing by zero.
        /// </summary>
        private static string StringForCacheValue(ulong cacheValue, ulong total)
        {
            if (total > 0)
            {
                double percentage = (double)cacheValue / total * 100.0;
                return $"{cacheValue} / {total} ({percentage:F1}%)";
            }
            else
            {
                return $"{cacheValue} / {total}";
            }
        }
    }
}
