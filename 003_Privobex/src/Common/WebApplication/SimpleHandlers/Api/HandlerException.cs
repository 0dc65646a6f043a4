/*
 * Lets API handlers fail with a chosen HTTP status and message; StatusCode reads the code back so
 * ApiKeySecuredHandler can log it.
 */
using System.Net;
using System.Web;
using Privobex.Web;

namespace Privobex.Common.WebApplication.SimpleHandlers.Api
{
    internal class HandlerException : HttpException
    {
        public HandlerException(HttpStatusCode statusCode, string message)
            : this((int)statusCode, message)
        {
        }
        public HandlerException(int statusCode, string message)
            : base(statusCode, message)
        {
        }

        public int StatusCode => this.GetHttpCode();
    }
}
