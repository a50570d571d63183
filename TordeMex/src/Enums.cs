/*
 * Defines the byte-sized enums naming connection kinds, object types, protocols and
 * translated-message status.
 */
using System;

namespace TordeMex
{
    /// <summary>
    /// Flags: the values 1 to 128 fill all eight byte bits; Configurator is 0, so
    /// HasFlag(Configurator) is true for any value.
    /// </summary>
    [Flags]
    public enum ConnectionTypes : byte
    {
        Configurator = 0,
        TCPClient = 1,
        TCPServer = 2,
        UDPClient = 4,
        UDPServer = 8,
        COMClient = 16,
        COMServer = 32,
        CSDReceiver = 64,
        WebClient = 128
    }

    public enum ObjectsTypes : byte
    {
        MITANO852 = 0,
        MITANO432 = 1,
        Kalancha = 2
    }

    public enum ProtocolTypes : byte
    {
        System = 0,
        IGuard = 1,
        Surgard = 18,
        ServerConfigurator = 19,
        Macroscop = 20
    }

    public enum TranslatedMsgStatus : byte
    {
        NotConnected = 0, // Не подключен
        Success = 1 // Успешная передача
    }
}
