/*
 * Collects form fields in insertion order, allowing repeated keys, and turns them into a
 * URL-encoded request body. ToString produces a logging view with password values masked.
 */
using System.Net.Http;

namespace Galsatec.Net;

internal class PostData
{
    protected List<KeyValuePair<string, string>> data;

    public PostData()
    {
        this.data = new List<KeyValuePair<string, string>>();
    }

    public void Add(string key, string value)
    {
        this.data.Add(new KeyValuePair<string, string>(key, value));
    }

    public FormUrlEncodedContent GetEncodedContent()
    {
        return new FormUrlEncodedContent(data);
    }

    public override string ToString()
    {
        string s = "PostData{";


        foreach (var pair in this.data)
        {
            string k = pair.Key;
            string v = pair.Value;
            // Key matching ignores case, so values under "new_Password" or "PASSWORD" are masked
            // too.
            if (k.ToLower().Contains("password"))
            {
                v = "********************";
            }

            s += $"\n  {k}='{v}'";
        }

        s += "\n}";

        return s;
    }
}
