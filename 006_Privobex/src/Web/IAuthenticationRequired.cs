namespace Privobex.Web;

public interface IAuthenticationRequired
{
    /// <summary>
    /// Lets each handler instance state whether it needs authentication.
    /// </summary>
    bool AuthenticationRequired { get; }
}
