namespace System.Web;

public enum HttpCacheability
{
    NoCache,
    Private,
    Public
}
