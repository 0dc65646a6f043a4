/*
 * Completes a SAML sign-in by validating the posted response and creating or updating the matching
 * built-in user. It rejects the request with 400 when SAML is off, no certificates are configured,
 * the built-in directory is inactive or the response is empty. The response is parsed and then its
 * signature is checked; only after both succeed is the user ensured. With enterprise features, an
 * auth cookie is set and the browser is redirected. Otherwise a page says sign-in is not applied.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Privobex.Diagnostics;
using Privobex.Otter.Licensing;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.Security;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Saml;

[CanonicalUrl("/saml-acs-callback")]
internal sealed class SamlAcsCallbackHandler : SimpleAsyncHandler
{
    protected override Task ProcessRequestAsync(AhHttpContext context)
    {
        if(!OtterConfig.Web.SAMLAuthenticationEnabled)
        {
            throw new HttpException((int)HttpStatusCode.BadRequest, "SAML-based authentication is disabled");
        }

        if(!OtterConfig.Saml.X509Certificates.Any())
        {
            throw new HttpException((int)HttpStatusCode.BadRequest, "SAML X509 certificates not configured, cannot validate the SAML signature");
        }

        if(!WebSecurity.BuiltInActive)
        {
            throw new HttpException((int)HttpStatusCode.BadRequest, "Built-In User Directory is not enabled, SAML authentication is not permitted");
        }

        // The null-forgiving read is covered by the emptiness check below, which also rejects a
        // missing field.
        string samlResponse = context.Request.Form["SAMLResponse"]!;
        if(string.IsNullOrEmpty(samlResponse))
        {
            throw new HttpException((int)HttpStatusCode.BadRequest, "SAMLResponse was empty");
        }

        // Parsing comes first because the signature check works on the decoded XML the parser
        // returns. A signature failure throws before any user is touched.
        var response = SAML.ParseEncodedAuthnResponse(samlResponse, SamlAttributeConfig.Current);
        ValidateSignature(response.DecodedResponse);

        // An empty display name falls back to the subject name id, which also becomes the account
        // name used for the cookie.
        var info = new Otter.Security.ExternalUserInfo(response.SubjectNameID, response.DisplayName ?? response.SubjectNameID, response.Email, response.Groups);
        // The user is ensured even without enterprise features; only the cookie and redirect
        // depend on the license.
        WebSecurity.EnsureUser(info);

        if(LicensingInformation.HasEnterpriseFeatures)
        {
            AhAuthentication.SetAuthCookie(info.Name, false);

            // The cache entry stored under the SAML request id is used only if it is a string. It
            // is passed with the home page URL to pick the redirect target.
            string? requestId = context.Cache[response.RequestID] as string;

            context.Response.Redirect(AH.CoalesceString(requestId, Pages.HomePage.BuildUrl()));
        }
        else
        {
            RenderNonEnterprisePage(context.Response, info);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Errors are logged at Debug level under "SAML" before the base error handling produces the
    /// response.
    /// </summary>
    protected override async Task ProcessErrorAsync(AhHttpContext context, Exception ex)
    {
        Logger.Log(MessageLevel.Debug, ex.Message, "SAML", ex.StackTrace);
        await base.ProcessErrorAsync(context, ex);
    }

    /// <summary>
    /// Whitespace is preserved so the signed content matches. Each signature that covers the root
    /// or the sole assertion is tried against each configured base-64 certificate, and the first
    /// success returns. Any other outcome throws 403, which stops the sign-in.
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
    /// Rejects signatures with more than one reference, external URIs, or a target that is not the
    /// signature's direct parent. A non-root target must be the document's only SAML 2.0 Assertion,
    /// so a response with two assertions is accepted only through a root signature.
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

    /// <summary>
    /// The user's name is placed inside the body text of a fixed HTML page.
    /// </summary>
    private static void RenderNonEnterprisePage(AhHttpResponse response, Privobex.Otter.Security.ExternalUserInfo user)
    {
        response.ContentType = "text/html";

        var html = new Element(
            "html",
            new Element("head", new Element("title", "Authentication was Successful!")),
            new Element("body",
                $"Although external authentication as \"{user.Name}\" was successful, because SAML & Single Sign-on is an Otter Enterprise feature, you will ",
                "not be logged-in as this user. You can close this window."
            )
        );

        response.Output.Write(html.ToString());
    }
}
