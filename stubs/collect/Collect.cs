// Stand-in for Google's collect endpoint, reached through the HTTP proxy setting: prints each hit and answers 200.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;

public class Collect
{
    private HttpListener listener = new HttpListener();

    public Collect(int port)
    {
        listener.Prefixes.Add("http://*:" + port + "/");
        listener.Start();
    }

    public static void Main(string[] args)
    {
        var collect = new Collect(args.Length > 0 ? int.Parse(args[0]) : 8099);
        while (true)
        {
            var hit = collect.Receive(Timeout.Infinite);
            Console.WriteLine(string.Join(", ", hit.AllKeys.Select(key => key + "=" + hit[key])));
        }
    }

    public NameValueCollection Receive(int milliseconds)
    {
        var next = listener.GetContextAsync();
        if (!next.Wait(milliseconds))
        {
            throw new TimeoutException("No hit arrived");
        }
        var request = next.Result.Request;
        // Parses the hit only from the request body, while Google's endpoint also accepts hits as
        // a GET query string.
        var hit = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
        hit["User-Agent"] = request.UserAgent;
        next.Result.Response.Close();
        return hit;
    }
}
