/*
 * Implements the service-provider side of SAML 2.0 sign-in: it builds a deflated, Base64
 * AuthnRequest, turns it into a redirect URL for the configured sign-on endpoint, and parses the
 * identity provider's Base64 response into a SamlAuthnResponse. It also reads identity provider
 * metadata, from a string or over HTTP, to get the HTTP-Redirect endpoint and certificates as
 * SamlMetadata. Attribute names for email, display name and groups come from SamlAttributeConfig,
 * and groups are read only when group mapping is enabled in settings. Required XML parts are
 * reached with null-forgiving operators, so a missing element surfaces as a
 * NullReferenceException.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.Diagnostics;
using static Privobex.PrivobexLib;

namespace Privobex.Otter.WebApplication.Security;

internal static class SAML
{
    /// <summary>
    /// Namespaces for the protocol, assertion, metadata and XML signature vocabularies; element
    /// lookups must include them or they find nothing.
    /// </summary>
    private static readonly XNamespace Samlp = XNamespace.Get("urn:oasis:names:tc:SAML:2.0:protocol");
    private static readonly XNamespace Saml = XNamespace.Get("urn:oasis:names:tc:SAML:2.0:assertion");
    private static readonly XNamespace Md = XNamespace.Get("urn:oasis:names:tc:SAML:2.0:metadata");
    private static readonly XNamespace Ds = XNamespace.Get("http://www.w3.org/2000/09/xmldsig#");

    /// <summary>
    /// The ID is used as given, and IssueInstant is the current UTC time to the second. The XML is
    /// raw-deflated, as DeflateStream writes it with no zlib header, and then Base64-encoded, as
    /// the HTTP-Redirect binding expects; it is not URL-escaped here.
    /// </summary>
    public static string CreateBase64AuthnRequest(string requestId)
    {
        var requestXml = new XDocument(
            new XElement(Samlp + "AuthnRequest",
                new XAttribute(XNamespace.Xmlns + "urn", Samlp),
                new XAttribute("ID", requestId),
                new XAttribute("Version", "2.0"),
                new XAttribute("IssueInstant", DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                new XElement(Saml + "Issuer",
                    new XAttribute(XNamespace.Xmlns + "urn1", Saml),
                    new XText(OtterConfig.Saml.Issuer)
                )
            )
        );

        var xmlString = requestXml.ToString();

        using (var outputStream = new MemoryStream())
        {
            // leaveOpen is true and the writer is disposed before ToArray, so every compressed
            // byte is flushed into the memory stream before it is read.
            using (var writer = new DeflateStream(outputStream, CompressionMode.Compress, true))
            {
                var bytes = UTF8Encoding.GetBytes(xmlString);
                writer.Write(bytes, 0, bytes.Length);
            }

            return Convert.ToBase64String(outputStream.ToArray());
        }
    }

    /// <summary>
    /// Escapes both query values, so the output of CreateBase64AuthnRequest can be passed straight
    /// in. A null or empty request throws, and a null return URL falls back to token, while an
    /// empty one is sent as is.
    /// </summary>
    public static string CreateAuthnRequestUrl(string base64SamlRequest, string returnUrl = "token")
    {
        if (string.IsNullOrEmpty(base64SamlRequest))
            throw new ArgumentNullException(nameof(base64SamlRequest));
        if (string.IsNullOrEmpty(OtterConfig.Saml.SSOEndpoint))
            throw new InvalidOperationException("SSOEndpoint is not configured.");

        return OtterConfig.Saml.SSOEndpoint + "?SAMLRequest=" + Uri.EscapeDataString(base64SamlRequest) + "&RelayState=" + Uri.EscapeDataString(returnUrl ?? "token");
    }

    /// <summary>
    /// Expects plain Base64 XML, with no inflate step. A status other than Success, compared
    /// without case, throws with the received code. On success the issuer, the response's own ID
    /// attribute (stored as RequestID) and the subject NameID are read from fixed positions.
    /// </summary>
    public static SamlAuthnResponse ParseEncodedAuthnResponse(string samlResponseBase64, SamlAttributeConfig config)
    {
        var decoded = UTF8Encoding.GetString(Convert.FromBase64String(samlResponseBase64));

        var xml = XDocument.Parse(decoded);

        var statusCode = xml.Root!.Element(Samlp + "Status")!.Element(Samlp + "StatusCode")!.Attribute("Value")!.Value;
        if (!string.Equals(statusCode, "urn:oasis:names:tc:SAML:2.0:status:Success", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("SAML response status code did not indicate success, was: " + statusCode);
        }

        var assertion = xml.Root!.Element(Saml + "Assertion")!;
        var nameIdEl = assertion.Element(Saml + "Subject")!.Element(Saml + "NameID")!;
        var attributeStatement = assertion.Element(Saml + "AttributeStatement")!;

        // Attributes with the same Name are merged into one entry holding all their values in
        // document order, and lookups on the dictionary ignore case.
        var attributeDictionary = attributeStatement.Elements(Saml + "Attribute")
            .GroupBy(a => a.Attribute("Name")!.Value)
            .ToDictionary(
                a => a.Key,
                a => a.Elements(Saml + "AttributeValue").Select(v => v.Value).ToArray(),
                StringComparer.OrdinalIgnoreCase
            );

        return new SamlAuthnResponse(decoded, xml.Root!.Element(Saml+"Issuer")!.Value, xml.Root!.Attribute("ID")!.Value, nameIdEl.Value, config, attributeDictionary);
    }

    /// <summary>
    /// Picks the first SingleSignOnService anywhere in the document whose Binding is HTTP-Redirect,
    /// compared without case. Certificates are read only under an IDPSSODescriptor that is a direct
    /// child of the root.
    /// </summary>
    public static SamlMetadata ParseXmlMetadata(string metadataXml)
    {
        var xml = XDocument.Parse(metadataXml);
        var ssoEndpoint = xml.Descendants(Md + "SingleSignOnService").FirstOrDefault(e => string.Equals(e.Attribute("Binding")!.Value, "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase))?.Attribute("Location")!.Value;
        if (string.IsNullOrEmpty(ssoEndpoint))
            throw new InvalidOperationException("IdP metadata missing SingleSignOnService attribute with HTTP-Redirect binding.");

        // Takes every X509Certificate below the descriptor, whatever key use it is listed under,
        // and loads each from its Base64 body.
        var certs = xml.Root!.Element(Md + "IDPSSODescriptor")!.Descendants(Ds + "X509Certificate").Select(c => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(c.Value))).ToArray();
        if (!certs.Any()) throw new InvalidOperationException("No certificates found in IdP metadata.");

        return new SamlMetadata(certs, ssoEndpoint);
    }
    /// <summary>
    /// Fetches the metadata with an XML Accept header and applies the same extraction as
    /// ParseXmlMetadata. On a non-success status it logs the code as an error and the body at debug
    /// level, then throws.
    /// </summary>
    public static async Task<SamlMetadata> ParseXmlMetadataFromUrlAsync(string federationMetadataUrl)
    {
        var httpClient = Privobex.SDK.CreateHttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Get, federationMetadataUrl);
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/xml"));
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/xml"));
        using HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            Logger.Log(MessageLevel.Error, "Federation metadata URL returned failure error code: " + ((int)response.StatusCode), "SAML");
            var responseBody = await response.Content.ReadAsStringAsync();
            Logger.Log(MessageLevel.Debug, "Federation Metadata Content of response: " + responseBody, "SAML");
            throw new InvalidOperationException("Federation metadata URL returned failure error code: " + ((int)response.StatusCode));
        }

        // The body is decoded with the shared UTF8Encoding instance rather than by any charset the
        // response declares.
        Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var reader = new StreamReader(stream, UTF8Encoding);
        var xml = XDocument.Load(reader);
        var ssoEndpoint = xml.Descendants(Md + "SingleSignOnService").FirstOrDefault(e => string.Equals(e.Attribute("Binding")!.Value, "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase))?.Attribute("Location")!.Value;
        if (string.IsNullOrEmpty(ssoEndpoint))
            throw new InvalidOperationException("IdP metadata missing SingleSignOnService attribute with HTTP-Redirect binding.");

        var certs = xml.Root!.Element(Md + "IDPSSODescriptor")!.Descendants(Ds + "X509Certificate").Select(c => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(c.Value))).ToArray();
        if (!certs.Any())
            throw new InvalidOperationException("No certificates found in IdP metadata.");

        return new SamlMetadata(certs, ssoEndpoint);
    }
}
/// <summary>
/// Names the SAML attributes read for email, display name and groups, with Email, DisplayName and
/// Groups given to CoalesceString as fallbacks. Current reads the settings anew on each access.
/// </summary>
internal sealed class SamlAttributeConfig
{
    public static SamlAttributeConfig Current => new(OtterConfig.Saml.EmailAttribute, OtterConfig.Saml.DisplayNameAttribute, OtterConfig.Saml.GroupsAttribute);
    public SamlAttributeConfig(string email, string displayName, string groups)
    {
        this.Email = email.CoalesceString("Email");
        this.DisplayName = displayName.CoalesceString("DisplayName");
        this.Groups = groups.CoalesceString("Groups");
    }

    public string Email { get; }
    public string DisplayName { get; }
    public string Groups { get; }
}
/// <summary>
/// Holds the result of ParseEncodedAuthnResponse. The convenience properties look up the names from
/// AttributeConfig in the attribute dictionary, which ignores case when built by that method.
/// </summary>
internal sealed class SamlAuthnResponse
{
    internal SamlAuthnResponse(string decodedResponse, string issuer, string requestId, string nameId, SamlAttributeConfig attributeConfig, System.Collections.Generic.IReadOnlyDictionary<string, string[]> attributes)
    {
        this.DecodedResponse = decodedResponse;
        this.Issuer = issuer;
        this.RequestID = requestId;
        this.SubjectNameID = nameId;
        this.AttributeConfig = attributeConfig;
        this.Attributes = attributes;
    }

    public string DecodedResponse { get;}
    public string Issuer { get; }
    public string RequestID { get; }
    public string SubjectNameID { get; }
    public SamlAttributeConfig AttributeConfig { get; }
    public System.Collections.Generic.IReadOnlyDictionary<string, string[]> Attributes { get; }
    /// <summary>
    /// First value of the configured display name attribute, or null when the attribute is missing
    /// or has no values.
    /// </summary>
    public string? DisplayName
    {
        get
        {
            return Attributes.GetValueOrDefault(this.AttributeConfig.DisplayName)?.FirstOrDefault();
        }
    }
    public string? Email
    {
        get
        {
            return Attributes.GetValueOrDefault(this.AttributeConfig.Email)?.FirstOrDefault();
        }
    }
    /// <summary>
    /// Empty whenever group mapping is off, even if the response carries groups; otherwise all
    /// values of the configured attribute, or empty if it is absent.
    /// </summary>
    public string[] Groups
    {
        get
        {
            if (!OtterConfig.Saml.MapGroups)
                return Array.Empty<string>();

            return Attributes.GetValueOrDefault(this.AttributeConfig.Groups) ?? Array.Empty<string>();
        }
    }
}
/// <summary>
/// Certificates and the HTTP-Redirect sign-on endpoint read from metadata; the array is kept as
/// passed.
/// </summary>
internal sealed class SamlMetadata
{
    public SamlMetadata(X509Certificate2[] certs, string ssoEndpoint)
    {
        this.PublicKeys = certs;
        this.SsoEndpoint = ssoEndpoint;
    }

    public X509Certificate2[] PublicKeys { get; }
    public string SsoEndpoint { get; }
}
