/*
 * Wraps any exception as an HttpException that keeps the inner exception's message.
 */
using System;
using System.Runtime.Serialization;
using System.Web;
using Privobex.Web;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    [Serializable]
    public class DpException : HttpException
    {
        public DpException( Exception innerException )
            : base( innerException.Message, innerException )
        {
        }

        /// <summary>
        /// Serialization constructor, needed so the [Serializable] exception can be deserialized.
        /// </summary>
        protected DpException( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
        }
    }
}
