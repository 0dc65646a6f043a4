/*
 * Copies HTML from a stream into an HtmlTextWriter as an ISimpleControl, so prebuilt markup
 * renders like any other control. The stream factory is called again on every WriteHtml, and each
 * stream it returns is disposed after copying.
 */
using System;
using System.IO;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    [Undisclosed]
    public sealed class HtmlStreamWriter : ISimpleControl
    {
        private Func<Stream> getStream;

        public HtmlStreamWriter(Func<Stream> getStream)
        {
            if (getStream == null)
                throw new ArgumentNullException("getStream");

            this.getStream = getStream;
        }

        public void WriteHtml(HtmlTextWriter writer)
        {
            using (var stream = this.getStream())
            {
                // The using statement accepts a null stream, so null must be caught here before
                // any reading.
                if (stream == null)
                    throw new InvalidOperationException("The HtmlResource stream is null; this can happen if there is no matching \".cs.html\" file next to the Page or Control, the CreateMainContentControl() method was not overridden (for DpPages), or the WriteInnerHtml() method (for DpControls)");

                using (var reader = new StreamReader(stream, writer.Encoding))
                {
                    // Text is decoded with the writer's own encoding and copied in 32768-character
                    // chunks until Read returns 0.
                    var buffer = new char[32768];
                    int charsRead = reader.Read(buffer, 0, buffer.Length);
                    while (charsRead > 0)
                    {
                        writer.Write(buffer, 0, charsRead);
                        charsRead = reader.Read(buffer, 0, buffer.Length);
                    }
                }
            }
        }
    }
}
