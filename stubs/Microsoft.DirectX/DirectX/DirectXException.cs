// Stand-in for Managed DirectX 9 (it is not the real library): Microsoft.DirectX.DirectXException,
// the base of the errors the stand-in throws (bad mesh or sound data, wrong lock types).
using System;
using System.Runtime.Serialization;

namespace Microsoft.DirectX
{
    [Serializable]
    public class DirectXException : Exception
    {
        public DirectXException()
        {
        }

        public DirectXException(string message)
            : base(message)
        {
        }

        public DirectXException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected DirectXException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
