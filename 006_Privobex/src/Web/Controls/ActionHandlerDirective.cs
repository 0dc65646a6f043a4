using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Web.Handlers;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A server action run when a link or button is clicked: the client posts Data, the
    /// arguments by parameter name, to NavigateUrl, the URL of the [AjaxMethod] method.
    /// </summary>
    public sealed class ActionHandlerDirective
    {
        private ActionHandlerDirective(Delegate method, params object[] args)
        {
            this.NavigateUrl = Ajax.GetUrl(method);
            var parameters = method.Method.GetParameters();
            var data = new Dictionary<string, object>();
            // Arguments are matched to parameters by position: Create(Save, 5) for Save(int id)
            // gives Data { "id": 5 }.
            for (int i = 0; i < args.Length; i++)
                data[parameters[i].Name] = args[i];
            this.Data = data;
        }

        public string NavigateUrl { get; }
        public IReadOnlyDictionary<string, object> Data { get; }

        /// <summary>
        /// Each overload takes as many arguments as the method has parameters, so the loop above
        /// never indexes past them.
        /// </summary>
        public static ActionHandlerDirective Create(Action method) => new(method);
        public static ActionHandlerDirective Create<T>(Action<T> method, T arg) => new(method, arg);
        public static ActionHandlerDirective Create<T1, T2>(Action<T1, T2> method, T1 arg1, T2 arg2) => new(method, arg1, arg2);
        public static ActionHandlerDirective Create<T1, T2, T3>(Action<T1, T2, T3> method, T1 arg1, T2 arg2, T3 arg3) => new(method, arg1, arg2, arg3);

        public static ActionHandlerDirective CreateAsync(Func<Task> method) => new(method);
        public static ActionHandlerDirective CreateAsync<T>(Func<T, Task> method, T arg) => new(method, arg);
        public static ActionHandlerDirective CreateAsync<T1, T2>(Func<T1, T2, Task> method, T1 arg1, T2 arg2) => new(method, arg1, arg2);
        public static ActionHandlerDirective CreateAsync<T1, T2, T3>(Func<T1, T2, T3, Task> method, T1 arg1, T2 arg2, T3 arg3) => new(method, arg1, arg2, arg3);
        public static ActionHandlerDirective CreateAsync<T1, T2, T3, T4>(Func<T1, T2, T3, T4, Task> method, T1 arg1, T2 arg2, T3 arg3, T4 arg4) => new(method, arg1, arg2, arg3, arg4);
    }
}
