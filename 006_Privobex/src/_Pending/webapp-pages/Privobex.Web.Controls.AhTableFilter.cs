// Placeholder until the owner's type lands on main.
namespace Privobex.Web.Controls;

public sealed record AhTableFilter(int? Skip, int? Take, string OrderBy, bool Descending);
