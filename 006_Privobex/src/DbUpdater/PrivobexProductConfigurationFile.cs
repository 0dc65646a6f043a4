using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Privobex.Configuration;

#nullable enable

namespace Privobex.DbUpdater;

/// <summary>
/// The product's shared XML configuration file. Each setting is a child element of the root named
/// after the property (PostgresEnabled is the Enabled attribute of PostgresConnectionString); a
/// null value removes the element, and elements this class does not know are kept on save.
/// </summary>
public sealed class PrivobexProductConfigurationFile
{
    private readonly XDocument document;

    /// <summary>
    /// An empty file, for writing a new configuration.
    /// </summary>
    public PrivobexProductConfigurationFile() : this(new XDocument(new XElement("PrivobexProductConfiguration")))
    {
    }
    private PrivobexProductConfigurationFile(XDocument document) => this.document = document;

    /// <summary>
    /// Returns null when the file does not exist.
    /// </summary>
    public static PrivobexProductConfigurationFile? Load(string path)
    {
        if (!File.Exists(path))
            return null;

        return new PrivobexProductConfigurationFile(XDocument.Load(path));
    }

    public void Save(string path) => this.document.Save(path);

    public string? ConnectionString
    {
        get => this.Get();
        set => this.Set(value);
    }
    public string? PostgresConnectionString
    {
        get => this.Get();
        set => this.Set(value);
    }
    /// <summary>
    /// Null when the file does not say whether PostgreSQL is used.
    /// </summary>
    public bool? PostgresEnabled => (bool?)this.Root.Element(nameof(this.PostgresConnectionString))?.Attribute("Enabled");
    /// <summary>
    /// The key of the data encrypter, as 32 hex digits (written by the installer).
    /// </summary>
    public string? EncryptionKey
    {
        get => this.Get();
        set => this.Set(value);
    }
    /// <summary>
    /// Stored as one semicolon-separated list.
    /// </summary>
    public IReadOnlyList<string>? WebServerUrls
    {
        get => this.Get()?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        set => this.Set(value is null ? null : string.Join(';', value));
    }
    public bool? IntegratedAuthenticationEnabled
    {
        get => ParseBool(this.Get());
        set => this.Set(FormatBool(value));
    }
    public bool? UseHttpsRedirection
    {
        get => ParseBool(this.Get());
        set => this.Set(FormatBool(value));
    }
    public bool? EnableRequestLogging
    {
        get => ParseBool(this.Get());
        set => this.Set(FormatBool(value));
    }
    public string? RequestLoggingDirectory
    {
        get => this.Get();
        set => this.Set(value);
    }
    /// <summary>
    /// Stored as the attributes of one element.
    /// </summary>
    public PrivobexProductCertificateConfiguration? WebServerCertificate
    {
        get
        {
            var element = this.Root.Element(nameof(this.WebServerCertificate));
            if (element is null)
                return null;

            var config = new PrivobexProductCertificateConfiguration
            {
                CertFile = (string?)element.Attribute(nameof(PrivobexProductCertificateConfiguration.CertFile)),
                KeyFile = (string?)element.Attribute(nameof(PrivobexProductCertificateConfiguration.KeyFile)),
                Password = (string?)element.Attribute(nameof(PrivobexProductCertificateConfiguration.Password)),
                Thumbprint = (string?)element.Attribute(nameof(PrivobexProductCertificateConfiguration.Thumbprint)),
                Subject = (string?)element.Attribute(nameof(PrivobexProductCertificateConfiguration.Subject)),
                AllowInvalid = ParseBool((string?)element.Attribute(nameof(PrivobexProductCertificateConfiguration.AllowInvalid))) ?? false
            };
            if ((string?)element.Attribute(nameof(PrivobexProductCertificateConfiguration.Store)) is { } store)
                config.Store = store;
            if (Enum.TryParse<StoreLocation>((string?)element.Attribute(nameof(PrivobexProductCertificateConfiguration.Location)), true, out var location))
                config.Location = location;
            return config;
        }
        set
        {
            this.Root.Element(nameof(this.WebServerCertificate))?.Remove();
            if (value is null)
                return;

            this.Root.Add(new XElement(
                nameof(this.WebServerCertificate),
                Attribute(nameof(value.CertFile), value.CertFile),
                Attribute(nameof(value.KeyFile), value.KeyFile),
                Attribute(nameof(value.Password), value.Password),
                Attribute(nameof(value.Thumbprint), value.Thumbprint),
                Attribute(nameof(value.Subject), value.Subject),
                Attribute(nameof(value.Store), value.Store),
                Attribute(nameof(value.Location), value.Location.ToString()),
                Attribute(nameof(value.AllowInvalid), FormatBool(value.AllowInvalid))
            ));
        }
    }

    private XElement Root => this.document.Root!;

    private string? Get([System.Runtime.CompilerServices.CallerMemberName] string name = "") => this.Root.Element(name)?.Value;

    private void Set(string? value, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        var element = this.Root.Element(name);
        if (value is null)
            element?.Remove();
        else if (element is null)
            this.Root.Add(new XElement(name, value));
        else
            element.Value = value;
    }

    private static XAttribute? Attribute(string name, string? value) => value is null ? null : new XAttribute(name, value);
    private static bool? ParseBool(string? value) => bool.TryParse(value, out var b) ? b : null;
    private static string? FormatBool(bool? value) => value?.ToString().ToLowerInvariant();
}
