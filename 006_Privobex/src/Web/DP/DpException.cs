/*
 * HttpException raised for DP post failures, carrying the inner exception's message;
 * innerException must be non-null because its Message is read.
 */
using System;
using System.Runtime.Serialization;
using System.Web;

namespace Privobex.Web.DP
{
    [Serializable]
    public class DpException : HttpException
    {
        public DpException(Exception innerException)
            : base(innerException.Message, innerException)
        {
        }
        protected DpException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
