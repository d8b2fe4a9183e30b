/*
 * Declares the parsed bookmark callback, which receives the bookmarks and the next page number.
 */
using System.Collections.Generic;

#nullable enable
namespace Galsatec.Models
{
    public delegate void cbOnParsedBookmarkResponse(List<GalsatecBookmark> bookmarks, long nextPage);
}
