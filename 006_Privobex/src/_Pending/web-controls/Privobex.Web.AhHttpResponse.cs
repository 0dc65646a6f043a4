// Placeholder until the owner's type lands on main.
namespace Privobex.Web;

public class AhHttpResponse
{
    public string ContentType { get; set; }
    public void Write(string s) => throw new System.NotImplementedException();
}
