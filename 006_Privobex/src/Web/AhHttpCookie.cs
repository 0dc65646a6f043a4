using System;

namespace Privobex.Web;

public sealed class AhHttpCookie
{
    public AhHttpCookie(string name, string value)
    {
        this.Name = name;
        this.Value = value;
    }

    public string Name { get; }
    public string Value { get; set; }
    public DateTime? Expires { get; set; }
    /// <summary>
    /// By default a cookie covers the whole site and is hidden from scripts.
    /// </summary>
    public bool HttpOnly { get; set; } = true;
    public string Path { get; set; } = "/";
}
