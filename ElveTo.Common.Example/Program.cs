/*
 * Runs the ElveTo.Common helpers once each on command-line arguments. It parses a batch size and
 * comma-separated items for the sequence and value helpers, then an error class for its HTTP
 * status. Only when a fourth argument is given does it open a directory entry and print its mail
 * attributes.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Threading.Tasks;
using ElveTo.Common;

namespace ElveTo.Common.Example
{
    /// <summary>
    /// Calls each public member of ElveTo.Common on the command line's input:
    /// &lt;batch size&gt; &lt;comma-separated items&gt; &lt;error class&gt; [&lt;ADsPath&gt; &lt;username&gt; &lt;password&gt;]
    /// </summary>
    static class Program
    {
        static async Task Main(string[] args)
        {
            // The first three arguments are required; a missing or non-numeric size makes this
            // throw.
            var size = int.Parse(args[0]);
            var items = args[1].Split(',');
            Console.WriteLine($"Partition({size}): " + string.Join(" | ", items.Partition(size).Select(batch => string.Join(",", batch))));
            Console.WriteLine("JoinAnd: " + items.JoinAnd());
            Console.WriteLine("ToHashSet: " + string.Join(",", items.ToHashSet()));
            // Each item becomes a completed task of its length, so "ab,c" prints "2,1".
            Console.WriteLine("ToArrayAsync: " + string.Join(",", await items.Select(item => Task.FromResult(item.Length)).ToArrayAsync()));
            Console.WriteLine($"In({size}, 1, 10, 100): " + size.In(1, 10, 100));

            var errorClass = Enum.Parse<ErrorClass>(args[2]);
            Console.WriteLine($"GetHttpStatusCode({errorClass}): " + errorClass.GetHttpStatusCode());

            if (args.Length > 3)
            {
                // A missing username or password is passed as null.
                using (var entry = new DirectoryEntry(args[3], args.ElementAtOrDefault(4), args.ElementAtOrDefault(5)))
                {
                    Console.WriteLine("GetEmailAddress: " + entry.GetEmailAddress());
                    Console.WriteLine("GetProperty(displayName): " + entry.GetProperty("displayName"));
                    // A result that is not an object[] becomes null here, so the single
                    // GetProperty value is printed instead.
                    Console.WriteLine("GetRawProperty(proxyAddresses): " + string.Join(",", entry.GetRawProperty("proxyAddresses") as object[] ?? new[] { entry.GetProperty("proxyAddresses") }));
                    Console.WriteLine("HasRemoteMailbox: " + entry.HasRemoteMailbox());
                }
            }
        }
    }
}
