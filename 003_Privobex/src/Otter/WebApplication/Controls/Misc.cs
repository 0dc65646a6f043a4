/*
 * Renders a div that holds exactly two elements, Left and Right, either given at construction or
 * created as empty divs. Adding any other control to it throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.UI;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls
{
    internal class TwoColumnContainer : Div
    {
        public TwoColumnContainer()
            : this(new Div(), new Div())
        {
        }
        public TwoColumnContainer(Element left, Element right)
        {
            if (left == null) throw new ArgumentNullException("left");
            if (right == null) throw new ArgumentNullException("right");

            // Left and Right must be set before the controls are added, because AddedControl
            // rejects anything that is not one of them and would throw here otherwise.
            this.Left = left;
            this.Right = right;

            this.Controls.Add(this.Left);
            this.Controls.Add(this.Right);
        }

        protected override void AddedControl(Control control, int index)
        {
            if (!Object.ReferenceEquals(control, this.Left) && !Object.ReferenceEquals(control, this.Right))
                throw new InvalidOperationException("only Left and Right controls may be added.");

            base.AddedControl(control, index);
        }

        public Element Left { get; private set; }
        public Element Right { get; private set; }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            this.AddClass("two-column-container");
            base.AddAttributesToRender(writer);
        }
    }
}
