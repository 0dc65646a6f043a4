/*
 * Builds a message-style info box for onboarding pages from a heading, a body and an optional
 * image. The string overloads wrap text in H2 and P controls and chain down to the H2 constructor,
 * which does all the setup.
 */
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.Configurations;
using Privobex.Otter.Data;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Onboarding;

internal class CuteInfoBox : InfoBox
{
    /// <summary>
    /// Sets nothing; box type, controls and classes are only set up by the public constructors
    /// below.
    /// </summary>
    protected CuteInfoBox()
    {
    }
    public CuteInfoBox(H2 heading, SimplePageControl bodyContent, string imageName = null)
        : base()
    {
        this.BoxType = InfoBoxType.Message;

        AhControls.Add(this.Controls, heading, bodyContent);

        // The leading space keeps any class already set by the base in place.
        this.Class += " onboarding";

        if (!string.IsNullOrEmpty(imageName))
        {
            // The name is appended to a fixed images path as is, so it should be a bare file name;
            // the image follows the heading and body, and its presence adds a second CSS class.
            this.Controls.Add(new Img("/resources/images/otters/" + imageName));
            this.Class += " with-otters";
        }
    }
    public CuteInfoBox(string headingText, SimplePageControl bodyContent, string imageName = null)
        : this(new H2(headingText), bodyContent, imageName)
    {
    }
    public CuteInfoBox(string headingText, string bodyText, string imageName = null, params object[] additionalContent) : this(headingText, mungeBodyContent(bodyText, additionalContent), imageName)
    {
    }

    /// <summary>
    /// Puts the text in a paragraph first and any extra content after it; an empty params array
    /// leaves just the paragraph.
    /// </summary>
    private static SimplePageControl mungeBodyContent(string bodyText, object[] additionalContent)
    {
        var bodyContent = new SimplePageControl(new P(bodyText));
        if (additionalContent.Length > 0)
            AhControls.Add(bodyContent.Controls, additionalContent);

        return bodyContent;
    }
}
