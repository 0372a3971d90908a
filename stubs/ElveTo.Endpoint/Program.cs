// Stand-in for the ElveTo service's receiving end: listens on the URL given on the command line
// (e.g. http://localhost:8080/), prints each request's path and body on one line and answers
// 204 No Content, which the forwarding service counts as accepted.
using System;
using System.IO;
using System.Net;

namespace ElveTo.Endpoint
{
    static class Program
    {
        static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://localhost:8080/");
            listener.Start();
            Console.WriteLine("Listening on " + string.Join(", ", listener.Prefixes));

            while (true)
            {
                var context = listener.GetContext();
                using (var reader = new StreamReader(context.Request.InputStream))
                    Console.WriteLine(context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                context.Response.StatusCode = (int) HttpStatusCode.NoContent;
                context.Response.Close();
            }
        }
    }
}
