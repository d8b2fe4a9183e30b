/*
 * Fluent extensions that append a URL-encoded key/value pair to a UriBuilder's query, changing and
 * returning the same builder so calls can chain.
 */
using System.Web;

public static class UriBuilderExtensions {
    public static UriBuilder QueryParam(this UriBuilder uriBuilder, string key, string value) {
        // A length above one means parameters already follow the "?", so the new pair is joined
        // with "&".
        string paramPrefix = uriBuilder.Query.Length > 1 ? "&" : "?";

        uriBuilder.Query = $"{uriBuilder.Query}{paramPrefix}{HttpUtility.UrlEncode(key)}={HttpUtility.UrlEncode(value)}";
        return uriBuilder;
    }

    public static UriBuilder QueryParam(this UriBuilder uriBuilder, string key, UriBuilder value) {
        string paramPrefix = uriBuilder.Query.Length > 1 ? "&" : "?";

        uriBuilder.Query = $"{uriBuilder.Query}{paramPrefix}{HttpUtility.UrlEncode(key)}={HttpUtility.UrlEncode(value.ToString())}";
        return uriBuilder;
    }
}
