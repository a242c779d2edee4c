using System.Collections.Generic;
using System.Linq;
using Vallalin.Common.Enums;

namespace Vallalin.Common.Types
{
    /// <summary>
    /// Connection details of one host for the collectors (filled by the inventory's HostInfoFactory).
    /// </summary>
    public class HostInfo
    {
        public int HostId;
        public string Hostname;
        public string Hostname2;
        public string IpAddress;
        public string Username;
        public string Password;
        public string Model;
        public string HostType;
        public string SnmpCommunity;
        public string SnmpProtocolVersion;
        public string NetappSystemId;
        public string TrayRef;
        public string Protocol;
        public string IpmiToolInterface;
        public bool ErrorCompensation;
        public DataSource DataSource;
        public NetAppApi? NetAppApi;
        public NetAppApi? NetAppOption;
        public ChassisType? ChassisType;
        public List<AttributeInfo> Attributes = new List<AttributeInfo>();
        public Dictionary<string, object> CustomData;

        /// <summary>
        /// The copy has its own attribute list and custom data, so changing it leaves this one as is.
        /// </summary>
        public HostInfo Clone()
        {
            var clone = (HostInfo)MemberwiseClone();
            clone.Attributes = Attributes.ToList();
            clone.CustomData = CustomData == null ? null : new Dictionary<string, object>(CustomData);
            return clone;
        }
    }
}
