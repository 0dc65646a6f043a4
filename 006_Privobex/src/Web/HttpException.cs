using System;

namespace Privobex.Web;

/// <summary>
/// An error that answers the request with the given HTTP status code.
/// </summary>
public class HttpException : Exception
{
    public HttpException(string message, Exception innerException)
        : this(500, message, innerException)
    {
    }
    public HttpException(int httpCode, string message)
        : this(httpCode, message, null)
    {
    }
    public HttpException(int httpCode, string message, Exception innerException)
        : base(message, innerException)
    {
        this.HttpCode = httpCode;
    }

    public int HttpCode { get; }

    public int GetHttpCode() => this.HttpCode;
}
