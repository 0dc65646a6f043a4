using System;
using System.Collections.Generic;
using System.Web.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.Web.Controls
{
    public static class AhControls
    {
        /// <summary>
        /// Adds content to a collection the way element constructors take it: strings are encoded
        /// text, simple controls are written in place, enumerables are flattened and nulls skipped.
        /// </summary>
        public static void Add(this ControlCollection controls, params object[] content)
        {
            ArgumentNullException.ThrowIfNull(controls);
            if (content == null)
                return;

            foreach (var item in content)
            {
                if (item == null)
                    continue;

                foreach (var control in CExtensions.GetControls(item, null))
                    controls.Add(control);
            }
        }

        /// <summary>
        /// Adds content to a typed list of controls the way element constructors take it.
        /// </summary>
        public static void Add<T>(this IList<T> controls, params object[] content) where T : class
        {
            foreach (var item in content ?? [])
            {
                if (item == null)
                    continue;

                foreach (var control in CExtensions.GetControls(item, null))
                    controls.Add(control as T ?? (T)(object)(control as SimpleControlHost)?.Content ?? (T)(object)control);
            }
        }

        public static ControlCollection WrapCollection<T>(SimpleControlCollection<T> controls) where T : Control => controls;
        public static IList<T> UnwrapCollection<T>(ControlCollection controls) where T : Control => new ControlList<T>(controls);

        public static TElement ApplySettings<TElement>(this TElement element, Action<TElement> settings) where TElement : Control
        {
            settings(element);
            return element;
        }
        public static TElement Set<TElement>(this TElement element, Action<TElement> settings) where TElement : Control => element.ApplySettings(settings);
        /// <summary>
        /// Sets an attribute for each property of the object, with underscores in the names written
        /// as hyphens: new { data_bind = "text: Name" } sets data-bind.
        /// </summary>
        public static Element AddAttributes(this Element element, object attributes)
        {
            foreach (var property in attributes.GetType().GetProperties())
                element.Attributes[property.Name.Replace('_', '-')] = property.GetValue(attributes)?.ToString();
            return element;
        }
        public static TElement WithClass<TElement>(this TElement element, string className) where TElement : Element
        {
            element.Classes.Add(className);
            return element;
        }
        public static TElement SetClass<TElement>(this TElement element, string className) where TElement : Element
        {
            element.Class = className;
            return element;
        }

        /// <summary>
        /// Writes a control where its own WriteHtml for this writer is not accessible.
        /// </summary>
        public static void WriteHtml(this ISimpleControl control, SlimHtmlTextWriter writer) => control.WriteHtml(writer);

        /// <summary>
        /// Makes a link open its destination in a modal dialog, optionally reloading the page when
        /// the dialog closes.
        /// </summary>
        public static TElement ToModalLink<TElement>(this TElement element, bool reload = false) where TElement : Element
        {
            element.Attributes["onclick"] = BuildOpenModalScript(reload, null, null, null, null);
            return element;
        }
        /// <summary>
        /// Makes a link open its destination in a modal dialog, going to the URL when the dialog
        /// closes.
        /// </summary>
        public static TElement ToModalLink<TElement>(this TElement element, string redirectToOnClose) where TElement : Element
        {
            element.Attributes["onclick"] = BuildOpenModalScript(false, redirectToOnClose, null, null, null);
            return element;
        }
        /// <summary>
        /// Makes a link open its destination in a modal dialog, rendering the targets again when
        /// the dialog closes.
        /// </summary>
        public static TElement ToModalLink<TElement>(this TElement element, PartialRenderDirective updateOnClose) where TElement : Element
        {
            element.Attributes["onclick"] = BuildOpenModalScript(false, null, updateOnClose, null, null);
            return element;
        }

        /// <summary>
        /// The onclick script that opens the link's href in a modal dialog; one close behaviour is
        /// sent: refresh wins over redirect, and redirect over partial update.
        /// </summary>
        internal static string BuildOpenModalScript(bool refreshOnClose, string redirectToOnClose, PartialRenderDirective updateOnClose, int? width, int? height)
        {
            var onClose = new JObject();
            if (refreshOnClose)
                onClose.Add("refreshOnClose", true);
            else if (!string.IsNullOrEmpty(redirectToOnClose))
                onClose.Add("redirectToOnClose", redirectToOnClose);
            else if (updateOnClose?.HasTargets == true)
                onClose.Add("updateOnClose", new JArray(updateOnClose.GetTargetIds()));

            var modalArgs = new JObject();
            if (height != null)
                modalArgs.Add("height", height);
            if (width != null)
                modalArgs.Add("width", width);

            return $"return AhModal.Create(this.href, {onClose.ToString(Formatting.None)}, {modalArgs.ToString(Formatting.None)});";
        }
    }
}
