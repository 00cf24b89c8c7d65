// Stand-in for SignalR's System.Web host (Microsoft.AspNet.SignalR.SystemWeb and Owin are not served):
// an IHttpAsyncHandler for signalr/*, registered in web.config, that wraps HttpContext as SignalR's
// IRequest and IResponse and hands the request to the real HubDispatcher.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hosting;
using Microsoft.AspNet.SignalR.Hubs;
using Microsoft.AspNet.SignalR.Infrastructure;

public class SignalRHttpHandler : IHttpAsyncHandler
{
    static bool Initialized;
    static readonly object InitLock = new object();

    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        EndProcessRequest(BeginProcessRequest(context, null, null));
    }

    public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
    {
        IDependencyResolver resolver = GlobalHost.DependencyResolver;
        lock (InitLock)
        {
            if (!Initialized)
            {
                resolver.Register(typeof(IProtectedData), () => new DefaultProtectedData());
                // The host is initialized with CancellationToken.None, so SignalR gets no signal
                // when the application shuts down, unlike the System.Web host, which passes the
                // application's shutdown token.
                resolver.InitializeHost("Backend", CancellationToken.None);
                Initialized = true;
            }
        }
        context.Response.BufferOutput = false;
        HubDispatcher dispatcher = new HubDispatcher(new HubConfiguration());
        dispatcher.Initialize(resolver);
        SignalRRequest request = new SignalRRequest(context);
        Task task;
        if (!dispatcher.Authorize(request))
        {
            context.Response.StatusCode = context.User != null && context.User.Identity.IsAuthenticated ? 403 : 401;
            task = Task.FromResult(0);
        }
        else
        {
            task = dispatcher.ProcessRequest(new HostContext(request, new SignalRResponse(context)));
        }
        TaskCompletionSource<object> done = new TaskCompletionSource<object>(extraData);
        task.ContinueWith(t =>
        {
            if (t.IsFaulted) done.TrySetException(t.Exception.InnerExceptions);
            else done.TrySetResult(null);
            if (cb != null) cb(done.Task);
        });
        return done.Task;
    }

    public void EndProcessRequest(IAsyncResult result)
    {
        ((Task)result).Wait();
    }

    class NameValues : INameValueCollection
    {
        NameValueCollection Values;
        public NameValues(NameValueCollection values) { Values = values; }
        public string this[string key] { get { return Values[key]; } }
        public string Get(string key) { return Values.Get(key); }
        public IEnumerable<string> GetValues(string key) { return Values.GetValues(key); }
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return Values.AllKeys.Where(k => k != null).Select(k => new KeyValuePair<string, string>(k, Values[k])).GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    class SignalRRequest : IRequest
    {
        HttpContext Context;
        INameValueCollection Form;
        public SignalRRequest(HttpContext context)
        {
            Context = context;
            Environment = new Dictionary<string, object>();
            Environment["System.Web.HttpContext"] = context;
            Cookies = context.Request.Cookies.AllKeys.Distinct().ToDictionary(k => k, k => new Cookie(k, context.Request.Cookies[k].Value), StringComparer.OrdinalIgnoreCase);
        }
        public Uri Url { get { return Context.Request.Url; } }
        public string LocalPath { get { return Context.Request.Path; } }
        public INameValueCollection QueryString { get { return new NameValues(Context.Request.QueryString); } }
        public INameValueCollection Headers { get { return new NameValues(Context.Request.Headers); } }
        public IDictionary<string, Cookie> Cookies { get; private set; }
        public IPrincipal User { get { return Context.User; } }
        public IDictionary<string, object> Environment { get; private set; }
        public Task<INameValueCollection> ReadForm()
        {
            if (Form == null)
            {
                using (StreamReader reader = new StreamReader(Context.Request.InputStream))
                {
                    Form = new NameValues(HttpUtility.ParseQueryString(reader.ReadToEnd()));
                }
            }
            return Task.FromResult(Form);
        }
    }

    class SignalRResponse : IResponse
    {
        HttpContext Context;
        public SignalRResponse(HttpContext context) { Context = context; }
        /// <summary>
        /// This token is never cancelled, so SignalR is not told when a client disconnects; the
        /// System.Web host cancels it when the request is aborted.
        /// </summary>
        public CancellationToken CancellationToken { get { return CancellationToken.None; } }
        public int StatusCode { get { return Context.Response.StatusCode; } set { Context.Response.StatusCode = value; } }
        public string ContentType { get { return Context.Response.ContentType; } set { Context.Response.ContentType = value; } }
        public void Write(ArraySegment<byte> data)
        {
            Context.Response.OutputStream.Write(data.Array, data.Offset, data.Count);
        }
        public Task Flush()
        {
            Context.Response.Flush();
            return Task.FromResult(0);
        }
    }
}
