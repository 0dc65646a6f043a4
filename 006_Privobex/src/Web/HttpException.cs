using System;
using System.Runtime.Serialization;

namespace Privobex.Web;

/// <summary>
/// An error that answers the request with the given HTTP status code.
/// </summary>
public class HttpException : Exception
{
    /// <summary>
    /// Without a code, the status is 500.
    /// </summary>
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

    /// <summary>
    /// Reads HttpCode under the same name GetObjectData writes it; the two must stay in step.
    /// </summary>
    protected HttpException(SerializationInfo info, StreamingContext context)
        : base(info, context)
    {
        this.HttpCode = info.GetInt32(nameof(this.HttpCode));
    }

    public int HttpCode { get; }

    /// <summary>
    /// The same value as HttpCode, in method form.
    /// </summary>
    public int GetHttpCode() => this.HttpCode;

    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        base.GetObjectData(info, context);
        info.AddValue(nameof(this.HttpCode), this.HttpCode);
    }
}
