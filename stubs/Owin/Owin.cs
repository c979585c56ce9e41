// Stand-in for the OWIN self-host packages (Owin, Microsoft.Owin, Microsoft.Owin.Hosting,
// Microsoft.Owin.Host.HttpListener, Microsoft.Owin.Cors, Microsoft.AspNet.WebApi.Owin), not served here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Owin;

namespace Microsoft.Owin
{
    public class OwinContext
    {
        public HttpListenerContext Context;

        /// <summary>The served URL's path that the request came under, such as /act.web.api.</summary>
        public string PathBase;
    }
}

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static CorsOptions AllowAll { get; } = new CorsOptions();
    }
}

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(Func<OwinContext, Func<Task>, Task> middleware);
    }

    public static class AppBuilderExtensions
    {
        /// <summary>Allows any origin, and answers a preflight with the requested method and headers.</summary>
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            return app.Use((context, next) =>
            {
                var request = context.Context.Request;
                if (request.Headers["Origin"] == null)
                {
                    return next();
                }

                context.Context.Response.AddHeader("Access-Control-Allow-Origin", request.Headers["Origin"]);
                if (request.HttpMethod != "OPTIONS" || request.Headers["Access-Control-Request-Method"] == null)
                {
                    return next();
                }

                context.Context.Response.AddHeader("Access-Control-Allow-Methods", request.Headers["Access-Control-Request-Method"]);
                context.Context.Response.AddHeader("Access-Control-Allow-Headers", request.Headers["Access-Control-Request-Headers"] ?? "");
                return Task.CompletedTask;
            });
        }

        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpServer server)
        {
            return app.Use(async (context, next) =>
            {
                var listenerRequest = context.Context.Request;
                var request = new HttpRequestMessage(new HttpMethod(listenerRequest.HttpMethod), listenerRequest.Url);
                request.Content = listenerRequest.HasEntityBody ? new StreamContent(listenerRequest.InputStream) : null;
                foreach (var name in listenerRequest.Headers.AllKeys)
                {
                    if (!request.Headers.TryAddWithoutValidation(name, listenerRequest.Headers.GetValues(name)))
                    {
                        request.Content?.Headers.TryAddWithoutValidation(name, listenerRequest.Headers.GetValues(name));
                    }
                }

                request.SetRequestContext(new HttpRequestContext { Configuration = server.Configuration, VirtualPathRoot = context.PathBase });

                using (var response = await new HttpMessageInvoker(server, false).SendAsync(request, CancellationToken.None))
                {
                    var body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();
                    var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                    context.Context.Response.StatusCode = (int)response.StatusCode;
                    foreach (var header in headers.Where(h => h.Key != "Content-Length" && h.Key != "Transfer-Encoding"))
                    {
                        context.Context.Response.AddHeader(header.Key, string.Join(", ", header.Value));
                    }

                    context.Context.Response.ContentLength64 = body.Length;
                    await context.Context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                }
            });
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public List<string> Urls { get; } = new List<string>();

        public int Port { get; set; }
    }

    public static class WebApp
    {
        /// <summary>Builds TStartup and serves the options' URLs on HttpListener until the result is disposed.</summary>
        public static IDisposable Start<TStartup>(StartOptions options)
        {
            var middleware = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance<TStartup>(), new object[] { middleware });

            var listener = new HttpListener();
            options.Urls.ForEach(url => listener.Prefixes.Add(url.TrimEnd('/') + "/"));
            listener.Start();

            var paths = options.Urls.Select(url => new Uri(url).AbsolutePath.TrimEnd('/')).ToList();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync().ContinueWith(task => task.IsFaulted ? null : task.Result);
                    var owinContext = new OwinContext { Context = context, PathBase = paths.First(p => context?.Request.Url.AbsolutePath.StartsWith(p, StringComparison.OrdinalIgnoreCase) != false) };

                    _ = context == null ? null : middleware.Invoke(owinContext, 0).ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                        {
                            context.Response.StatusCode = 500;
                        }

                        context.Response.Close();
                    });
                }
            });

            return listener;
        }

        private class AppBuilder : List<Func<OwinContext, Func<Task>, Task>>, IAppBuilder
        {
            public IAppBuilder Use(Func<OwinContext, Func<Task>, Task> handler)
            {
                Add(handler);
                return this;
            }

            public Task Invoke(OwinContext context, int index)
            {
                return index < Count ? this[index](context, () => Invoke(context, index + 1)) : Task.CompletedTask;
            }
        }
    }
}
