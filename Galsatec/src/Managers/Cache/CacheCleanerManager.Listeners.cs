/*
 * Declares the cache cleaner callbacks for deleted trash paths and cache sizes.
 */
namespace Galsatec.Managers.Cache
{
    public delegate void CacheCleanerDeletedTrashFileListener(string path);
    public delegate void CacheCleanerListener(long cacheSize);
}
