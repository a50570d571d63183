/*
 * Plain mutable record of one object: database ID, type, transmitter, number, description, handled
 * flag and route IDs. The full constructor sets all seven; the empty one leaves defaults, with
 * Routes and Description null.
 */
using TordeMex;

namespace EldeRix.Protocols.ServerConfigurator.Common
{
    public class ObjectInfo
    {
        public uint IDDB { get; set; }
        public ObjectsTypes Type { get; set; }
        public uint TransmitterID { get; set; }
        public uint ObjectNum { get; set; }
        public string Description { get; set; }
        public bool Handled { get; set; }
        public uint[] Routes { get; set; }
        public ObjectInfo()
        {

        }
        public ObjectInfo(uint idDB, uint trID, uint objNum, string desc, bool handled, ObjectsTypes type, uint[] routes )
        {
            TransmitterID = trID;
            IDDB = idDB;
            ObjectNum = objNum;
            Description = desc;
            Handled = handled;
            Type = type;
            Routes = routes;
        }
    }
}
