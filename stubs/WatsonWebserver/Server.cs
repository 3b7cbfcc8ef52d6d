// Stand-in for the WatsonWebserver package, which the registry does not serve: a small web
// server over System.Net.HttpListener with the members the app's FileServer uses. Routes are the
// static methods marked [StaticRoute] or [ParameterRoute] in the assembly that creates the server;
// then come content routes (files below Routes.Content.BaseDirectory); what no route takes goes to
// the default route.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace WatsonWebserver
{
    public enum HttpMethod
    {
        GET,
        HEAD,
        PUT,
        POST,
        DELETE,
        PATCH,
        CONNECT,
        OPTIONS,
        TRACE,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class StaticRouteAttribute : Attribute
    {
        public StaticRouteAttribute(HttpMethod method, string path)
        {
            Method = method;
            Path = path;
        }

        public HttpMethod Method { get; }
        public string Path { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ParameterRouteAttribute : Attribute
    {
        public ParameterRouteAttribute(HttpMethod method, string path)
        {
            Method = method;
            Path = path;
        }

        public HttpMethod Method { get; }
        public string Path { get; }
    }

    public class ContentRouteManager
    {
        readonly List<(string Path, bool IsDirectory)> routes = new List<(string, bool)>();

        public string BaseDirectory { get; set; }

        public void Add(string path, bool isDirectory)
        {
            routes.Add((path, isDirectory));
        }

        internal bool Match(string path) =>
            routes.Any(r => r.IsDirectory ? path.StartsWith(r.Path, StringComparison.OrdinalIgnoreCase) : string.Equals(path, r.Path, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Only content routes are offered here. Watson's RouteManager also has static, parameter and
    /// dynamic route collections for adding handlers in code, so in this stub routes come only from
    /// the attributes and the content list.
    /// </summary>
    public class RouteManager
    {
        public ContentRouteManager Content { get; } = new ContentRouteManager();
    }

    public class UrlDetails
    {
        public string RawWithQuery { get; internal set; }
        public string RawWithoutQuery { get; internal set; }
        public string[] Elements { get; internal set; }
        public Dictionary<string, string> Parameters { get; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Only the method, URL and body are filled in here, whereas Watson's request also carries the
    /// headers, the query's key-value pairs and the client's address.
    /// </summary>
    public class HttpRequest
    {
        public HttpMethod Method { get; internal set; }
        public UrlDetails Url { get; } = new UrlDetails();
        public Stream Data { get; internal set; }

        public string DataAsString()
        {
            using (var reader = new StreamReader(Data, Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }

    public class HttpResponse
    {
        readonly HttpListenerResponse response;

        internal HttpResponse(HttpListenerResponse response)
        {
            this.response = response;
        }

        public int StatusCode { get; set; } = 200;
        public long ContentLength { get; set; }
        public string ContentType { get; set; }
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        internal bool Sent { get; private set; }

        public Task<bool> Send() => Send(0, Stream.Null);

        public Task<bool> Send(string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data ?? "");
            return Send(bytes.Length, new MemoryStream(bytes));
        }

        public async Task<bool> Send(long contentLength, Stream stream)
        {
            if (Sent)
                return false;
            Sent = true;
            try
            {
                response.StatusCode = StatusCode;
                if (ContentType != null)
                    response.ContentType = ContentType;
                foreach (var header in Headers)
                    response.Headers[header.Key] = header.Value;
                response.ContentLength64 = contentLength;
                await stream.CopyToAsync(response.OutputStream);
                response.Close();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                stream.Dispose();
            }
        }
    }

    public class HttpContext
    {
        internal HttpContext(HttpListenerContext context)
        {
            var request = context.Request;
            Enum.TryParse(request.HttpMethod, true, out HttpMethod method);
            Request.Method = method;
            Request.Url.RawWithQuery = request.RawUrl;
            Request.Url.RawWithoutQuery = request.RawUrl.Split('?')[0];
            Request.Url.Elements = Request.Url.RawWithoutQuery.Split('/', StringSplitOptions.RemoveEmptyEntries);
            Request.Data = request.InputStream;
            Response = new HttpResponse(context.Response);
        }

        public HttpRequest Request { get; } = new HttpRequest();
        public HttpResponse Response { get; }
    }

    public static class MimeTypes
    {
        /// <summary>
        /// Only these fourteen extensions are known here, and every other extension gives
        /// application/octet-stream, whereas Watson's MimeTypes table covers many more file types.
        /// </summary>
        static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".css", "text/css" }, { ".js", "application/javascript" },
            { ".json", "application/json" }, { ".txt", "text/plain" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" }, { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" },
            { ".pdf", "application/pdf" }, { ".zip", "application/zip" },
        };

        public static string GetFromExtension(string extension) =>
            types.TryGetValue(extension, out var type) ? type : "application/octet-stream";
    }

    public class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly Func<HttpContext, Task> defaultRoute;
        readonly List<(HttpMethod Method, string[] Segments, bool HasParameters, Func<HttpContext, Task> Handler)> routes;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Server(string hostname, int port, bool ssl, Func<HttpContext, Task> defaultRoute)
        {
            this.defaultRoute = defaultRoute;
            listener.Prefixes.Add((ssl ? "https://" : "http://") + hostname + ":" + port + "/");
            routes = new List<(HttpMethod, string[], bool, Func<HttpContext, Task>)>();
            var methods = Assembly.GetCallingAssembly().GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static));
            foreach (var method in methods)
            {
                Func<HttpContext, Task> Handler() => (Func<HttpContext, Task>)method.CreateDelegate(typeof(Func<HttpContext, Task>));
                foreach (var attr in method.GetCustomAttributes<StaticRouteAttribute>())
                    routes.Add((attr.Method, Split(attr.Path), false, Handler()));
                foreach (var attr in method.GetCustomAttributes<ParameterRouteAttribute>())
                    routes.Add((attr.Method, Split(attr.Path), true, Handler()));
            }
            // Static routes are tried before parameter routes.
            routes = routes.OrderBy(r => r.HasParameters).ToList();
        }

        public RouteManager Routes { get; } = new RouteManager();

        public void Start()
        {
            listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            if (listener.IsListening)
                listener.Stop();
        }

        public void Dispose()
        {
            listener.Close();
        }

        static string[] Split(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

        async Task AcceptLoop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Handle(context));
            }
        }

        async Task Handle(HttpListenerContext listenerContext)
        {
            var ctx = new HttpContext(listenerContext);
            try
            {
                await Route(ctx)(ctx);
                if (!ctx.Response.Sent)
                    await ctx.Response.Send();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                ctx.Response.StatusCode = 500;
                await ctx.Response.Send();
            }
        }

        Func<HttpContext, Task> Route(HttpContext ctx)
        {
            string[] elements = ctx.Request.Url.Elements;
            foreach (var route in routes)
            {
                if (route.Method != ctx.Request.Method || route.Segments.Length != elements.Length)
                    continue;
                var parameters = new Dictionary<string, string>();
                bool match = true;
                for (int i = 0; i < elements.Length && match; i++)
                {
                    string segment = route.Segments[i];
                    if (route.HasParameters && segment.StartsWith("{") && segment.EndsWith("}"))
                        parameters[segment.Substring(1, segment.Length - 2)] = elements[i];
                    else
                        match = string.Equals(segment, elements[i], StringComparison.OrdinalIgnoreCase);
                }
                if (!match)
                    continue;
                foreach (var parameter in parameters)
                    ctx.Request.Url.Parameters[parameter.Key] = parameter.Value;
                return route.Handler;
            }
            if ((ctx.Request.Method == HttpMethod.GET || ctx.Request.Method == HttpMethod.HEAD) && Routes.Content.Match(ctx.Request.Url.RawWithoutQuery))
                return ServeContent;
            return defaultRoute;
        }

        async Task ServeContent(HttpContext ctx)
        {
            string baseDirectory = Path.GetFullPath(Routes.Content.BaseDirectory ?? ".");
            string filePath = Path.GetFullPath(Path.Combine(baseDirectory, WebUtility.UrlDecode(ctx.Request.Url.RawWithoutQuery).TrimStart('/')));
            if (!filePath.StartsWith(baseDirectory + Path.DirectorySeparatorChar) || !File.Exists(filePath))
            {
                ctx.Response.StatusCode = 404;
                await ctx.Response.Send("Not found");
                return;
            }
            ctx.Response.ContentType = MimeTypes.GetFromExtension(Path.GetExtension(filePath));
            var stream = File.OpenRead(filePath);
            await ctx.Response.Send(stream.Length, stream);
        }
    }
}
