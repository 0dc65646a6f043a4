/*
 * Shared POST handling for any IDpContext, used by the typed DP control. The x-inedodp-ptype
 * header picks the action. "default" passes the deserialized TDataIn to ProcessData and writes the
 * result as JSON, after setting a redirect or close-modal header. "validate" creates the server
 * validator named by the DpValidateAttribute on the TDataOut property given in x-inedodp-vprop,
 * and writes its result as JSON.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web;
using static Privobex.PrivobexLib.Util;
using Newtonsoft.Json;

namespace Privobex.Web.DP
{
    internal static class IDpContextExtensions
    {
        public static void ProcessPostRequest<TDataIn, TDataOut>(this IDpContext<TDataIn, TDataOut> dp)
            where TDataIn : class, new()
            where TDataOut : class, new()
        {
            var context = dp.Context;

            var requestType = context.Request.Headers["x-inedodp-ptype"];
            // A missing header throws before the body is read.
            if (requestType == null)
                throw new InvalidOperationException("x-inedodp-ptype is missing");

            var serializer = JsonSerializer.CreateDefault();

            var valueIn = default(TDataIn);
            // valueIn may be null, for example from a JSON null body; the validate branch guards
            // against that when reading the property value.
            valueIn = (TDataIn)serializer.Deserialize(new StreamReader(context.Request.InputStream), typeof(TDataIn));

            if (requestType == "default")
            {
                var valueOut = dp.ProcessData(valueIn);
                // Redirect wins over close-modal, so at most one of the two headers is added.
                if (!string.IsNullOrEmpty(dp.RedirectUrl))
                {
                    context.Response.AddHeader("x-inedodp-redirect", dp.RedirectUrl);
                }
                else if (dp.CloseModalOptions != null)
                {
                    context.Response.AddHeader("x-inedodp-closemodal", JavaScript.ToJson(dp.CloseModalOptions));
                }
                context.Response.ContentType = "application/json";
                serializer.Serialize(context.Response.Output, valueOut);
            }
            else if (requestType == "validate")
            {
                var propValidate = context.Request.Headers["x-inedodp-vprop"];
                if (string.IsNullOrEmpty(propValidate))
                    throw new InvalidOperationException("x-inedodp-vprop is missing.");

                // The property is looked up on TDataOut; its value is read from the property of the
                // same name on TDataIn, or is null when that property or the input data is missing.
                var propInfo = typeof(TDataOut).GetProperty(propValidate);
                if (propInfo == null)
                    throw new InvalidOperationException("Unknown x-inedodp-vprop for type: " + propValidate);

                // The attribute must exist and name a ServerValidatorType; otherwise the request
                // is refused with a distinct message.
                var attrValidate = propInfo.GetCustomAttribute<DpValidateAttribute>();
                if (attrValidate == null)
                    throw new InvalidOperationException("Invalid x-inedodp-vprop for type: " + propValidate);

                if (attrValidate.ServerValidatorType == null)
                    throw new InvalidOperationException("Bad attribute on x-inedodp-vprop for type: " + propValidate);

                // Needs a public parameterless constructor and IDpServerValidator, or creation or
                // the cast throws.
                var serverValidator = (IDpServerValidator)Activator.CreateInstance(attrValidate.ServerValidatorType);
                var inPropInfo = typeof(TDataIn).GetProperty(propValidate);
                // The validator gets the property name, that property's value from the input, and
                // the whole input object, for example ("Name", "abc", valueIn).
                var serverValidatorResults = serverValidator.Validate(propValidate, valueIn != null && inPropInfo != null ? inPropInfo.GetValue(valueIn, null) : null, valueIn);

                context.Response.ContentType = "application/json";
                serializer.Serialize(context.Response.Output, serverValidatorResults);
            }
            else
            {
                throw new InvalidOperationException("Unknown x-inedodp-ptype header: " + requestType);
            }
        }
    }
}
