/*
 * Diagnoses SAML sign-in responses by echoing one as plain text instead of logging anyone in. It
 * runs the same configuration gates as the real callback, but each gate writes a message and stops
 * instead of throwing. It then prints the decoded XML, the configured claim names, the parsed
 * fields, the signature result and the attribute dictionary. The signature check uses the same
 * rules as the real callback, so a failure shown here means a real sign-in would fail on that
 * check too.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using Privobex.Diagnostics;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Saml;

[CanonicalUrl("/saml-acs-callback-debug")]
internal sealed class SamlAcsCallbackDebugHandler : SimpleAsyncHandler
{
    protected override Task ProcessRequestAsync(AhHttpContext context)
    {
        context.Response.ContentType = "text/plain";

        // Each gate ends the response normally with its message, so the caller sees the reason as
        // text rather than an error status.
        if(!OtterConfig.Web.SAMLAuthenticationEnabled)
        {
            WL("SAML-based authentication is disabled");
            return Task.CompletedTask;
        }

        if(OtterConfig.Saml.X509Certificates.Length == 0)
        {
            WL("SAML X509 certificates not configured, cannot validate the SAML signature");
            return Task.CompletedTask;
        }

        if(!WebSecurity.BuiltInActive)
        {
            WL("Built-In User Directory is not enabled, SAML authentication is not permitted");
            return Task.CompletedTask;
        }

        string? samlResponse = context.Request.Form["SAMLResponse"];
        if(string.IsNullOrEmpty(samlResponse))
        {
            WL("SAMLResponse was empty");
            return Task.CompletedTask;
        }

        WL("SAML Response:");
        WL("---------------------------------------------------------------------------------------------------------");

        // Decoding is outside any try, so a value that is not valid base-64 makes this method
        // throw instead of printing.
        string decodedAuthnResponse = PrivobexLib.UTF8Encoding.GetString(Convert.FromBase64String(samlResponse));

        // The XML is pretty-printed when it parses. Otherwise the raw decoded text is echoed as it
        // is.
        try
        {
            var xDocument = XDocument.Parse(decodedAuthnResponse);
            WL(xDocument.ToString());
        }
        catch
        {
            WL(decodedAuthnResponse);
        }

        WL();
        WL();
        WL("SAML Claim Attributes Configuration:");
        WL("---------------------------------------------------------------------------------------------------------");
        WL("Email Claim: " + SamlAttributeConfig.Current.Email);
        WL("Display Name Claim: " + SamlAttributeConfig.Current.DisplayName);
        WL("Groups Claim: " + SamlAttributeConfig.Current.Groups);
        WL();
        WL();
        WL("Parsed Response:");
        WL("---------------------------------------------------------------------------------------------------------");

        try
        {
            var response = SAML.ParseEncodedAuthnResponse(samlResponse, SamlAttributeConfig.Current);
            WL($"Issuer: {response.Issuer}");
            WL($"Request ID: {response.RequestID}");
            WL($"Subject Name ID: {response.SubjectNameID}");
            WL($"Display Name: {response.DisplayName}");
            WL($"Email: {response.Email}");
            // The header line is blank when groups exist and is followed by one "- name" line
            // each. Null or empty Groups compares false and prints "No Groups Found".
            WL($"Groups: {(response.Groups?.Length > 0 ? string.Empty : "No Groups Found")}");
            if(response.Groups != null)
            {
                foreach(var group in response.Groups)
                    WL($"- {group}");
            }

            // A signature failure is printed rather than thrown, so the later fields still appear.
            try
            {
                ValidateSignature(response.DecodedResponse);
                WL("Signature: Verified");
            }
            catch(Exception ex)
            {
                WL("Signature: Verification failed: - " + ex.Message);
                WL(ex.ToString());
            }

            // This only reports the missing name; the real callback substitutes the subject name
            // id.
            if(string.IsNullOrWhiteSpace(response.DisplayName))
            {
                WL($"The DisplayName is null for user {response.SubjectNameID}. DisplayName is a required value, please ensure that the claim configured on your SAML provider is using a claim that ALWAYS has a value.  Falling back to SubjectNameID for DisplayName.");
            }

            WL();
            WL();
            WL("Attribute Dictionary:");
            WL(JsonConvert.SerializeObject(response.Attributes, Newtonsoft.Json.Formatting.Indented));
        }
        catch(Exception ex)
        {
            WL("Parsing failed: " + ex.Message);
            WL(ex.ToString());
        }

        return Task.CompletedTask;

        // Writes one CRLF-terminated line. A null or omitted argument writes an empty line.
        void WL(string? line = null) => context.Response.Write((line ?? string.Empty) + "\r\n");
    }

    /// <summary>
    /// Errors are logged at Debug level under the "SAML" category before the base error handling
    /// runs.
    /// </summary>
    protected override async Task ProcessErrorAsync(AhHttpContext context, Exception ex)
    {
        Logger.Log(MessageLevel.Debug, ex.Message, "SAML", ex.StackTrace);
        await base.ProcessErrorAsync(context, ex);
    }

    /// <summary>
    /// Reloads the XML with whitespace preserved, because the signed bytes must match exactly.
    /// Every ds:Signature is tried in document order. A signature that does not cover the response
    /// or its sole assertion is skipped. The method returns at the first certificate that verifies.
    /// Otherwise it throws 403, and cryptographic errors are also turned into 403.
    /// </summary>
    private static void ValidateSignature(string samlResponse)
    {
        try
        {
            var doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(samlResponse);

            var nsMgr = new XmlNamespaceManager(doc.NameTable);
            nsMgr.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);

            var signatures = doc.DocumentElement?.SelectNodes("//ds:Signature", nsMgr);
            if(signatures is not null)
            {
                foreach(XmlElement element in signatures)
                {
                    var signedXml = new SignedXml(doc);
                    signedXml.LoadXml(element);

                    if(!SignsResponseContent(doc, signedXml, element))
                        continue;

                    foreach(var encodedCert in OtterConfig.Saml.X509Certificates)
                    {
                        var samlCertificate = Convert.FromBase64String(encodedCert);

                        var certificate = X509CertificateLoader.LoadCertificate(samlCertificate);
                        // Passing true checks only the signature against the certificate's key,
                        // without validating the certificate chain.
                        if(signedXml.CheckSignature(certificate, true))
                            return;
                    }
                }
            }

            throw new HttpException((int)HttpStatusCode.Forbidden, "SAML signature check failed, no certificates could verify the signature. Ensure the Saml.X509Certificates configuration value is a valid base-64-encoded certificate (or comma-separated list of certificates).");
        }
        catch(CryptographicException ex)
        {
            throw new HttpException((int)HttpStatusCode.Forbidden, "SAML signature check failed. Ensure the Saml.X509Certificates configuration value is a valid base-64-encoded certificate (or comma-separated list of certificates). Underlying error was: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Accepts a signature only if it has exactly one reference and that reference points at an
    /// element that is the signature's direct parent. An empty URI means the document root, and
    /// "#_abc" means the element whose id is "_abc". Any other URI form is rejected. A non-root
    /// target must also be the document's only SAML 2.0 Assertion, so a second assertion makes
    /// every non-root signature fail.
    /// </summary>
    private static bool SignsResponseContent(XmlDocument doc, SignedXml signedXml, XmlElement signature)
    {
        var references = signedXml.SignedInfo?.References;
        if(references is null || references.Count != 1 || references[0] is not Reference reference)
            return false;

        XmlElement? signedElement;
        if(string.IsNullOrEmpty(reference.Uri))
            signedElement = doc.DocumentElement;
        else if(reference.Uri.StartsWith('#'))
            signedElement = signedXml.GetIdElement(doc, reference.Uri[1..]);
        else
            return false;

        if(signedElement is null || signature.ParentNode != signedElement)
            return false;

        if(signedElement == doc.DocumentElement)
            return true;

        var assertions = doc.GetElementsByTagName("Assertion", "urn:oasis:names:tc:SAML:2.0:assertion");
        return assertions.Count == 1 && assertions[0] == signedElement;
    }
}
