/*
 * Holds the settings for one client context: its root element, data, binder, post URL, validators,
 * computed properties and refresh interval. Write turns them into a script statement that builds
 * that context from this object serialized by Json.NET.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Privobex.Web.DP
{
    public sealed class DpContextInvocation
    {
        public string RootElementId { get; set; }
        public object Data { get; set; }
        public string Binder { get; set; }
        public string PostUrl { get; set; }
        public IEnumerable<DpValidatedProperty> Validators { get; set; }
        public IEnumerable<DpComputedProperty> Computeds { get; set; }
        public int? RefreshInterval { get; set; }

        public void Write(TextWriter writer)
        {
            // The guard skips construction when `DpContext` is falsy. The whole object, with every
            // public property, becomes the single constructor argument.
            writer.Write("if (DpContext) (new DpContext(");
            JsonSerializer.CreateDefault().Serialize(writer, this);
            writer.Write(")).Initialize();");
        }
    }
}
