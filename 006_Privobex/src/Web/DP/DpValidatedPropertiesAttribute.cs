namespace Privobex.Web.DP
{
}
