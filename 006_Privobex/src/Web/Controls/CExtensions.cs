/*
 * Extension helpers for building Web Forms control trees from mixed values and for emitting inline
 * jQuery-based client script. GetControls turns loose arguments into child controls; Element's
 * constructors send their content through it. The arguments can be attributes, controls, simple
 * controls, strings, help text or nested sequences. The ControlCollection helpers add, build and
 * search children with argument checks. The two Build* methods produce onclick script for action
 * links and modal dialogs. BindVisibility ties an element's visibility to a checkbox through a
 * private script control, and IncludeClientResourceInPage passes a resource to whichever page host
 * owns the control.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using static Privobex.PrivobexLib.Util;

namespace Privobex.Web.Controls
{
    public static class CExtensions
    {
        /// <summary>
        /// Factory that the matching Add overload invokes once, immediately; a null result makes
        /// that overload throw.
        /// </summary>
        public delegate Control CreateControl();

        /// <summary>
        /// Flattens one argument into zero or more controls, testing types in a fixed order.
        /// Because this is an iterator, nothing runs until the result is enumerated, including the
        /// null check. An ElementAttribute yields nothing: it is written onto attributeSource as a
        /// side effect, or dropped when attributeSource is null.
        /// </summary>
        internal static IEnumerable<Control> GetControls(object arg, IAttributeAccessor attributeSource)
        {
            if (arg == null)
                throw new ArgumentNullException();

            var attr = arg as ElementAttribute;
            if (attr != null)
            {
                if (attributeSource != null)
                    attr.SetOnAccessor(attributeSource);
            }
            else
            {
                // Control is tested before ISimpleControl, so a Control that also implements
                // ISimpleControl is yielded as is rather than wrapped in a SimpleControlHost.
                var control = arg as Control;
                if (control != null)
                {
                    yield return control;
                }
                else
                {
                    var simpleControl = arg as ISimpleControl;
                    if (simpleControl != null)
                    {
                        yield return new SimpleControlHost(simpleControl);
                    }
                    else
                    {
                        // String must be tested before IEnumerable below, because a string is a
                        // sequence of chars and falling through would emit one literal per
                        // character.
                        var s = arg as string;
                        if (s != null)
                        {
                            yield return new LiteralHtml(s, true);
                        }
                        else
                        {
                            var helpText = arg as HelpText;
                            if (helpText != null)
                            {
                                // Yielding a HelpText goes through its implicit conversion to
                                // Control, which gives an empty LiteralHtml for null or empty
                                // text.
                                yield return helpText;
                            }
                            else
                            {
                                var enumerable = arg as System.Collections.IEnumerable;
                                if (enumerable != null)
                                {
                                    // Each item is flattened recursively with the same attribute
                                    // source, so nested arrays and lists of mixed values work; a
                                    // null item inside throws from the recursive call.
                                    foreach (var o in enumerable)
                                    {
                                        foreach (var c in GetControls(o, attributeSource))
                                        {
                                            yield return c;
                                        }
                                    }
                                }
                                else
                                {
                                    // Any other value is emitted as its encoded ToString text; for
                                    // example, the integer 42 becomes the literal 42.
                                    yield return new LiteralHtml(arg.ToString(), true);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Produces the onclick script for an action link: it calls $.inedojq_actionhyperlink with
        /// the link's href and a JSON options object, then returns false so the browser does not
        /// follow the link. Returns null when there is no ActionHandler, so callers can skip the
        /// attribute.
        /// </summary>
        internal static string BuildActionPostAttribute(this IActionPoster link)
        {
            if (link.ActionHandler == null)
                return null;

            string actionUrl = link.ActionHandler.NavigateUrl;

            var writer = new StringWriter();
            writer.Write("$.inedojq_actionhyperlink(this.href,");
            // The update entry is an object only when UpdateOnClose is set; otherwise it is null
            // in the JSON.
            JavaScript.WriteJson(writer, new
            {
                data = link.ActionHandler.Data,
                refresh = link.RefreshOnClose,
                redirect = link.RedirectToOnClose,
                confirmation = link.ConfirmationMessage,
                update = link.UpdateOnClose != null
                    ? new
                    {
                        selector = link.UpdateOnClose.GetSelector(),
                        args = link.UpdateOnClose.Data
                    }
                    : null
            });
            writer.Write(");return false;");

            return writer.ToString();
        }

        /// <summary>
        /// Builds the onclick script that opens the link's href in a framed dialog, writing the
        /// options object literal by hand. Example: Resizable true, RefreshOnClose false and
        /// ModalWidth 600, with nothing else set, give {resizable: true,refreshOnClose:
        /// false,width:600}.
        /// </summary>
        internal static string BuildOnClickAttribute(this IModalOpener link)
        {
            StringBuilder options = new StringBuilder();
            options.Append("{");
            // bool.ToString yields True or False, so the value is lowercased to the JavaScript
            // literals true and false.
            options.AppendFormat("resizable: {0}", link.Resizable.ToString().ToLower());
            options.AppendFormat(",refreshOnClose: {0}", link.RefreshOnClose.ToString().ToLower());
            if (!string.IsNullOrEmpty(link.RedirectToOnClose))
            {
                // The redirect target sits inside a single-quoted JavaScript string, hence the
                // JavaScript string encoding.
                options.AppendFormat(",redirectToOnClose: '{0}'", HttpUtility.JavaScriptStringEncode(link.RedirectToOnClose));
            }
            if (link.UpdateOnClose != null)
            {
                // Selector and data are JavaScript-string encoded and then HTML encoded, as both
                // land inside single quotes; the doubled braces are format escapes for a literal {
                // and }.
                options.AppendFormat(",partialrender:{{selector:'{0}',headerArgs:'{1}'}}",
                    HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(link.UpdateOnClose.GetSelector())),
                    HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(link.UpdateOnClose.Data)));
            }
            // Width and height are emitted only when positive; zero or a negative value leaves the
            // option out.
            if (link.ModalWidth > 0)
            {
                options.AppendFormat(",width:{0}", link.ModalWidth);
            }
            if (link.ModalHeight > 0)
            {
                options.AppendFormat(",height:{0}", link.ModalHeight);
            }
            options.Append("}");

            return string.Format("$.inedojq_frameddialog(this.href,{0});return false;", options.ToString());
        }

        /// <summary>
        /// Adds each control in order, rejecting a null item or a control whose own child
        /// collection is the target. The checks run per item, so controls before a failing item
        /// have already been added.
        /// </summary>
        public static void Add(this ControlCollection toControl, params Control[] controls)
        {
            if (toControl == null)
                throw new ArgumentNullException("toControl");
            if (controls == null)
                throw new ArgumentNullException("controls");

            foreach (var control in controls)
            {
                if (control == null)
                    throw new ArgumentException("Cannot add null to a control collection.");

                if (control.Controls == toControl)
                    throw new InvalidOperationException("Cannot add a control to itself.");

                toControl.Add(control);
            }
        }

        /// <summary>
        /// The literal text is added unencoded, so it must already be valid HTML.
        /// </summary>
        public static void AddLiteral(this ControlCollection toControl, string literal)
        {
            if (toControl == null)
                throw new ArgumentNullException("toControl");

            toControl.Add(new LiteralControl(literal));
        }
        /// <summary>
        /// string.Format runs first, so a malformed format string throws FormatException before
        /// anything is added; the formatted text is not encoded.
        /// </summary>
        public static void AddLiteral(this ControlCollection toControl, string literalFormatString, params object[] formatArgs)
        {
            if (toControl == null)
                throw new ArgumentNullException("toControl");

            toControl.Add(new LiteralControl(string.Format(literalFormatString, formatArgs)));
        }
        /// <summary>
        /// innerHtml is emitted as given; AddHtmlEncoded is the plain-text counterpart.
        /// </summary>
        public static void AddHtml(this ControlCollection toControl, string tagName, string innerHtml)
        {
            if (toControl == null)
                throw new ArgumentNullException("toControl");

            toControl.Add(new System.Web.UI.HtmlControls.HtmlGenericControl()
            {
                TagName = tagName,
                InnerHtml = innerHtml
            });
        }
        /// <summary>
        /// HtmlGenericControl's InnerText setter HTML-encodes the text, so characters such as &lt;
        /// show literally.
        /// </summary>
        public static void AddHtmlEncoded(this ControlCollection toControl, string tagName, string innerText)
        {
            if (toControl == null)
                throw new ArgumentNullException("toControl");

            toControl.Add(new System.Web.UI.HtmlControls.HtmlGenericControl()
            {
                TagName = tagName,
                InnerText = innerText
            });
        }
        public static void Add(this ControlCollection toControl, CreateControl createControlDelegate)
        {
            if (toControl == null)
                throw new ArgumentNullException("toControl");
            if (createControlDelegate == null)
                throw new ArgumentNullException("createControlDelegate");

            // The delegate runs right away, not at render time.
            Control ctl = createControlDelegate();
            if (ctl == null)
                throw new InvalidOperationException("Cannot add null to a control collection.");

            toControl.Add(ctl);
        }

        /// <summary>
        /// Consumes the sequence once and adds in its order; unlike the params Add overload, items
        /// are not checked here.
        /// </summary>
        public static void AddRange(this ControlCollection toControl, IEnumerable<Control> controls)
        {
            if (toControl == null)
                throw new ArgumentNullException("toControl");
            if (controls == null)
                throw new ArgumentNullException("controls");

            foreach (var control in controls)
            {
                toControl.Add(control);
            }
        }
        public static void AddRange(this ListItemCollection collection, IEnumerable<ListItem> listItems)
        {
            if (collection == null)
                throw new ArgumentNullException("collection");
            if (listItems == null)
                throw new ArgumentNullException("listItems");

            foreach (var item in listItems)
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// Lazily yields the controls with a separator between each pair and none at either end: a,
        /// b, c becomes a, s, b, s, c, and an empty sequence stays empty. The separator comes from
        /// a factory so each gap gets its own instance, since one Control instance has only one
        /// Parent. The argument checks are deferred until enumeration starts.
        /// </summary>
        public static IEnumerable<Control> Interleave(this IEnumerable<Control> controls, Func<Control> getSeparator)
        {
            if (controls == null)
                throw new ArgumentNullException("controls");
            if (getSeparator == null)
                throw new ArgumentNullException("getSeparator");

            bool first = true;
            foreach (var control in controls)
            {
                if (!first)
                    yield return getSeparator();
                else
                    first = false;

                yield return control;
            }
        }

        /// <summary>
        /// Recursively finds controls of type TControl. Each level's direct matches are yielded
        /// before descending into child subtrees one at a time. For children A (a match, with a
        /// matching child C) and B (a match), the order is A, B, C.
        /// </summary>
        public static IEnumerable<TControl> Find<TControl>(this ControlCollection controls) where TControl : Control
        {
            if (controls == null)
                throw new ArgumentNullException("controls");

            foreach (var item in controls)
            {
                var control = item as TControl;
                if (control != null)
                    yield return control;
            }

            foreach (Control control in controls)
            {
                if (control.Controls.Count > 0)
                {
                    foreach (var item in Find<TControl>(control.Controls))
                    {
                        yield return item;
                    }
                }
            }
        }

        /// <summary>
        /// Appends a script control that shows boundControl while checkBox is checked and hides it
        /// otherwise; both client IDs are read when the script renders, not here.
        /// </summary>
        public static void BindVisibility(this ControlCollection toControl, CheckBox checkBox, Control boundControl)
        {
            if (toControl == null)
                throw new ArgumentNullException("toControl");
            if (checkBox == null)
                throw new ArgumentNullException("checkBox");
            if (boundControl == null)
                throw new ArgumentNullException("boundControl");

            toControl.Add(new VisibilityControl(checkBox, boundControl));
        }

        private sealed class VisibilityControl : Control
        {
            private CheckBox checkBox;
            private Control boundControl;

            public VisibilityControl(CheckBox checkBox, Control boundControl)
            {
                this.checkBox = checkBox;
                this.boundControl = boundControl;
            }

            /// <summary>
            /// Emits a ready handler that binds the checkbox's change event and then fires it once,
            /// so the bound control starts in the state matching the checkbox.
            /// </summary>
            protected override void Render(HtmlTextWriter writer)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Type, "text/javascript");
                writer.RenderBeginTag(HtmlTextWriterTag.Script);
                writer.Write("$(function(){");
                writer.Write("$('#" + this.checkBox.ClientID + "').change(function(){");
                writer.Write("if($(this).attr('checked')) $('#{0}').show(); else $('#{0}').hide();", this.boundControl.ClientID);
                writer.Write("});");
                writer.Write("$('#" + this.checkBox.ClientID + "').change();");
                writer.Write("});");
                writer.RenderEndTag();
            }
        }

        /// <summary>
        /// Requires the control to already be on a page, or under a simple control of a simple page,
        /// that implements IClientResourceHost; otherwise it throws instead of silently skipping the
        /// resource.
        /// </summary>
        public static void IncludeClientResourceInPage(this Control control, ClientResources.IClientResource clientResource)
        {
            if (control == null)
                throw new ArgumentNullException("control");
            if (clientResource == null)
                throw new ArgumentNullException("clientResource");

            // The control's own Page is used first; failing that, ancestors are walked, and the
            // loop stops at the first SimplePageControl that reports a Page.
            object page = control.Page;
            for (var parent = control.Parent; page == null && parent != null; parent = parent.Parent)
                page = (parent as SimplePageControl)?.Page;
            if (page == null)
                throw new InvalidOperationException("This control has not been added to a page yet.");

            if (page is ClientResources.IClientResourceHost)
            {
                var host = (ClientResources.IClientResourceHost)page;
                host.IncludeClientResource(clientResource);
            }
            else
            {
                throw new InvalidOperationException("The page hosting this control does not implement IClientResourceManagerHost or IClientResourceHost.");
            }
        }
    }
}
