// Stand-in for the hosted rate-limit service: counts each caller's calls a minute against a limit.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace RateLimit
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(args[0], int.Parse(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string url, int limit)
        {
            var listener = new HttpListener();
            var calls = new Dictionary<string, int>();
            listener.Prefixes.Add(url);
            listener.Start();

            Task.Run(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    var caller = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm ") + context.Request.QueryString["caller"];
                    calls[caller] = calls.TryGetValue(caller, out var count) ? count + 1 : 1;
                    context.Response.StatusCode = calls[caller] > limit ? 429 : 200;
                    context.Response.Close();
                }
            });

            return listener;
        }
    }
}
