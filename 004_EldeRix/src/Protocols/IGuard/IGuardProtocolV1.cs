using System;
using EldeRix.Domain;

namespace EldeRix.Protocols.IGuard
{
    // Compile-only placeholder: issue 5 completes it.
    public class IGuardProtocolV1
    {
        public static IProtocol Auth(byte[] authMsg, IStreamResource stream, IServer server) => throw new NotImplementedException();
    }
}
