/*
 * Keeps WebError objects in the current HTTP context's cache under a random key and returns that
 * key so later code can fetch the error. Get adds the same prefix to the key. When the entry is
 * missing or has expired, Get returns the shared Expired error.
 */
using System;
using System.Net;
using System.Runtime.Caching;
using Privobex.Web;

namespace Privobex.Otter.WebApplication
{
    internal static class WebErrorCache
    {
        private const string Prefix = "CachedErrors_";

        public static string Add(WebError error)
        {
            // The "n" format gives 32 hex digits without hyphens, and callers receive only this
            // part, not the prefix.
            var guid = Guid.NewGuid().ToString("n").ToLowerInvariant();
            ((ObjectCache)AhHttpContext.Current.Cache).Add(
                Prefix + guid,
                error,
                new CacheItemPolicy
                {
                    SlidingExpiration = TimeSpan.FromMinutes(15)
                }
            );

            return guid;
        }
        /// <summary>
        /// The as cast yields null for a missing entry, which becomes Expired.
        /// </summary>
        public static WebError Get(string key) => ((ObjectCache)AhHttpContext.Current.Cache).Get(Prefix + key) as WebError ?? WebError.Expired;
    }
    internal sealed class WebError
    {
        /// <summary>
        /// Shared instance with status 410 Gone, returned instead of null.
        /// </summary>
        public static readonly WebError Expired = new WebError(HttpStatusCode.Gone, "Cached Error Expired", new Exception("The cached error information has expired."));

        public WebError(HttpStatusCode statusCode, string title, Exception ex)
        {
            this.StatusCode = statusCode;
            this.Title = title;
            this.Exception = ex;
        }

        public HttpStatusCode StatusCode { get; }
        public string Title { get; }
        public Exception Exception { get; }
    }
}
