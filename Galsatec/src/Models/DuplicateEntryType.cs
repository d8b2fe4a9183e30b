/*
 * Enumerates the two duplicate entry kinds, Duplicate and DuplicateIn.
 */
namespace Galsatec.Models
{
    enum DuplicateEntryType
    {
        Duplicate,
        DuplicateIn
    }
}
