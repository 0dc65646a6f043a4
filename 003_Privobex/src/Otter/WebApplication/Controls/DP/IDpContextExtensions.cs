/*
 * Handles a DP page's POST. The x-inedodp-ptype header picks the mode, and in both modes the body
 * is deserialized as TDataIn. A default post runs ProcessData, signals a redirect or modal close
 * through response headers, and returns the result as JSON. A validate post runs the server
 * validator named by the property's DpValidateAttribute and returns its results as JSON.
 */
using System;
using System.IO;
using System.Reflection;
using static Privobex.PrivobexLib.Util;
using Newtonsoft.Json;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    internal static class IDpContextExtensions
    {
        public static void ProcessPostRequest<TDataIn, TDataOut>(this IDpContextHost<TDataIn, TDataOut> dp)
            where TDataIn : class, new()
            where TDataOut : class, new()
        {
            var context = dp.Context;

            // A missing header throws at once; an unknown value throws only after the body has
            // been read.
            string postType = context.Request.Headers["x-inedodp-ptype"];
            if (postType == null)
                throw new InvalidOperationException("x-inedodp-ptype is missing");

            var serializer = JsonSerializer.CreateDefault();
            var data = default(TDataIn);

            // An empty body yields null data, which ProcessData receives as is.
            data = (TDataIn)serializer.Deserialize(new StreamReader(context.Request.InputStream), typeof(TDataIn));

            if (postType == "default")
            {
                var returnData = dp.ProcessData(data);

                // RedirectUrl takes precedence; the close-modal header is sent only when no
                // redirect is set.
                if (!string.IsNullOrEmpty(dp.RedirectUrl))
                    context.Response.AddHeader("x-inedodp-redirect", dp.RedirectUrl);
                else if (dp.CloseModalOptions != null)
                    context.Response.AddHeader("x-inedodp-closemodal", JavaScript.ToJson(dp.CloseModalOptions));

                context.Response.ContentType = "application/json";

                serializer.Serialize(context.Response.Output, returnData);
            }
            else if (postType == "validate")
            {
                // Names the property to validate. It must exist on TDataOut and carry a
                // DpValidateAttribute with a server validator type.
                var fieldName = context.Request.Headers["x-inedodp-vprop"];
                if (string.IsNullOrEmpty(fieldName))
                    throw new InvalidOperationException("x-inedodp-vprop is missing.");

                // The field is looked up on TDataOut; its value is read by name from the posted
                // TDataIn, or is null when the body is empty or TDataIn lacks the property.
                var prop = typeof(TDataOut).GetProperty(fieldName);
                if (prop == null)
                    throw new InvalidOperationException("Unknown x-inedodp-vprop for type: " + fieldName);

                var attrib = prop.GetCustomAttribute<DpValidateAttribute>();
                if (attrib == null)
                    throw new InvalidOperationException("Invalid x-inedodp-vprop for type: " + fieldName);
                else if (attrib.ServerValidatorType == null)
                    throw new InvalidOperationException("Bad attribute on x-inedodp-vprop for type: " + fieldName);

                // The validator type needs a public parameterless constructor and must implement
                // IDpServerValidator, or this line throws.
                var serverValidator = (IDpServerValidator)Activator.CreateInstance(attrib.ServerValidatorType);
                var inProp = typeof(TDataIn).GetProperty(fieldName);
                var value = data != null && inProp != null ? inProp.GetValue(data, null) : null;
                var results = serverValidator.Validate(fieldName, value, data);

                context.Response.ContentType = "application/json";
                serializer.Serialize(context.Response.Output, results);
            }
            else
            {
                throw new InvalidOperationException("Unknown x-inedodp-ptype header: " + postType);
            }
        }
    }
}
