// Host fix for Mono's xsp4: Mono's ScriptModule takes every application/json POST to a page for a
// page method and fails when the URL names no method (IIS lets such a request reach the page).
// For a JSON POST with no method name, this module hides the content type from ScriptModule, so a
// webhook page gets the request as it would on IIS; its body is read unchanged.
using System;
using System.Web;

public class JsonPostModule : IHttpModule
{
    public void Init(HttpApplication context)
    {
        context.BeginRequest += (sender, e) =>
        {
            HttpRequest request = ((HttpApplication)sender).Request;
            if (request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(request.PathInfo))
                request.ContentType = "text/plain";
        };
    }

    public void Dispose() { }
}
