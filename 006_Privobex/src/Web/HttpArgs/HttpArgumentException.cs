namespace Privobex.Web.HttpArgs;

/// <summary>
/// A request argument is missing or invalid: the request is answered with 400.
/// </summary>
public sealed class HttpArgumentException : HttpException
{
    public HttpArgumentException(string argumentName, string message)
        : base(400, message)
    {
        this.ArgumentName = argumentName;
    }

    public string ArgumentName { get; }
}
