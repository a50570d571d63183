-- Sample connections for a first start (one of each kind the server builds); ports and addresses on this machine only.
-- Load after schema.sql:  mariadb -uroot elderix < sample_connections.sql
SET NAMES utf8mb4;
INSERT INTO `connections` (`id`, `type`, `protocol`, `protocol_version`, `enabled`) VALUES
  (1, 2, 1, 1, 1),     -- i-Guard TCP server (ConnectionTypes.TCPServer, ProtocolTypes.IGuard)
  (2, 1, 18, 1, 1),    -- Sur-Gard TCP client (TCPClient, Surgard)
  (3, 16, 18, 1, 1),   -- Sur-Gard COM port client (COMClient, Surgard)
  (4, 64, 1, 1, 1),    -- i-Guard CSD receiver on a modem (CSDReceiver, IGuard)
  (5, 128, 20, 1, 1);  -- Macroscop (WebClient, Macroscop)
INSERT INTO `connections_params` (`connection_id`, `params`) VALUES
  (1, '{"$type":"EldeRix.Protocols.IGuard.IGuardSettings, EldeRix","ReconnectTimeout":10,"SendLostConnectionTimeout":60,"SendConnectedAtStarted":true,"ConnectionSetting":{"$type":"EldeRix.TCP.Server.TCPServerConnectionSetting, EldeRix","IsUsed":true,"Description":"i-Guard TCP","Port":7001}}'),
  (2, '{"$type":"EldeRix.Protocols.Surgard.SurgardSettings, EldeRix","KeepAliveTimeout":30,"ConnectionSetting":{"$type":"EldeRix.TCP.Client.TCPClientConnectionSetting, EldeRix","IsUsed":true,"Description":"Sur-Gard TCP","IP":"127.0.0.1","Port":10001}}'),
  (3, '{"$type":"EldeRix.Protocols.Surgard.SurgardSettings, EldeRix","KeepAliveTimeout":30,"ConnectionSetting":{"$type":"EldeRix.Serial.SerialPortConnectionSetting, EldeRix","IsUsed":true,"Description":"Sur-Gard COM","ComPortName":"/tmp/ttySurgard0","ComPortSpeed":9600,"DataBits":8,"StopBits":1}}'),
  (4, '{"$type":"EldeRix.Protocols.IGuard.IGuardSettings, EldeRix","ReconnectTimeout":10,"SendLostConnectionTimeout":60,"SendConnectedAtStarted":true,"ConnectionSetting":{"$type":"EldeRix.Serial.CSD.CSDServerConnectionSetting, EldeRix","IsUsed":true,"Description":"i-Guard CSD","Port":"/tmp/ttyModem0"}}'),
  (5, '{"$type":"EldeRix.Protocols.Macroscop.MacroscopSettings, EldeRix","Servers":[],"Workplaces":[],"ConnectionSetting":{"$type":"EldeRix.Domain.DefaultConnectionSetting, EldeRix","IsUsed":true,"Description":"Macroscop"}}');
