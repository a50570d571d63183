/*
 * Holds server state: a database-connected flag, a version and COM port strings, all assigned once
 * in the constructor.
 */
using System;

namespace IxriRo.Model
{
    public class ServerInfo
    {
        public Boolean DBConnected { get; }
        public Version Version { get; }
        public string[] COMPorts { get; }

        public ServerInfo(Boolean dbconn, Version ver,string[] com)
        {
            DBConnected = dbconn;
            Version = ver;
            COMPorts = com;
        }
    }
}
