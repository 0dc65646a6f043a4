/*
 * Declares the validation types and the settings shared by controls that open a modal and controls
 * that post an action. Both interfaces carry the same three on-close members.
 */
using System;
using System.Web;

namespace Privobex.Web.Controls
{
    public enum ValidationType
    {
        None,
        Integer,
        Double,
        Date,
        PositiveInteger,
        NonNegativeInteger
    }

    internal interface IModalOpener
    {
        int ModalWidth { get; set; }
        int ModalHeight { get; set; }
        bool Resizable { get; set; }
        bool RefreshOnClose { get; set; }
        string RedirectToOnClose { get; set; }
        PartialRenderDirective UpdateOnClose { get; set; }
    }

    /// <summary>
    /// Adds an action handler and a confirmation message on top of the on-close settings, but has
    /// no modal size or resizing.
    /// </summary>
    internal interface IActionPoster
    {
        bool RefreshOnClose { get; set; }
        string RedirectToOnClose { get; set; }
        PartialRenderDirective UpdateOnClose { get; set; }
        ActionHandlerDirective ActionHandler { get; set; }
        string ConfirmationMessage { get; set; }
    }
}
