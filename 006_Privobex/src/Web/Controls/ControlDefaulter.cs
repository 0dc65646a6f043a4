/*
 * Registry of per-type callbacks that set default properties on controls, applied when a control
 * calls InitializeControl. Registration replaces the whole dictionary under a lock, so readers
 * take a snapshot without locking and never see a half-updated map.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    [UndisclosedAttribute]
    public static class ControlDefaulter
    {
        private static Dictionary<Type, Delegate> initDelegates = new Dictionary<Type, Delegate>();
        private static readonly object UpdateLock = new object();

        public static void InitializeControl(Control control)
        {
            if (control == null)
                throw new ArgumentNullException("control");

            // Callbacks are gathered from the control's type up through its base classes and
            // pushed on a stack, so the most basic type's defaults run first and derived ones can
            // override them. For a subclass of Element with both registered, the Element callback
            // runs, then the subclass's. Interfaces are not matched.
            var defaulters = initDelegates;
            Type t = control.GetType();
            Stack<Delegate> delegates = null;
            while (t != typeof(object) && t != null)
            {
                Delegate dlgt;
                if (defaulters.TryGetValue(t, out dlgt))
                {
                    if (delegates == null)
                        delegates = new Stack<Delegate>();
                    delegates.Push(dlgt);
                }
                t = t.BaseType;
            }
            if (delegates != null)
            {
                var args = new object[] { control };
                do
                {
                    delegates.Pop().DynamicInvoke(args);
                } while (delegates.Count > 0);
            }
        }

        /// <summary>
        /// Registering the same TControl again replaces its previous callback.
        /// </summary>
        public static void SetDefaultProperties<TControl>(Action<TControl> setProperties) where TControl : Control
        {
            if (setProperties == null)
                throw new ArgumentNullException("setProperties");
            lock (UpdateLock)
            {
                initDelegates =
                    new Dictionary<Type, Delegate>(initDelegates)
                {
                    [typeof(TControl)] = setProperties
                };
            }
        }
    }
}
