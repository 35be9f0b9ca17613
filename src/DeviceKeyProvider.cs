/*
 * Supplies device identity strings. The base class returns the host name as both device key and
 * display name, plus fixed platform and origin labels. The subclass overrides only those two
 * labels.
 */
using System.Net;

namespace Core
{
    public class DeviceKeyProvider : IDeviceKeyProvider
    {
        public virtual string GetDeviceKey()
        {
            return Dns.GetHostName();
        }

        public virtual string GetDisplayName()
        {
            return Dns.GetHostName();
        }

        public virtual string GetPlatform()
        {
            return "win_generic";
        }

        public virtual string GetOriginTypeName()
        {
            return "roaming";
        }
    }

    public class AnyConnectDeviceKeyProvider : DeviceKeyProvider
    {
        public override string GetPlatform()
        {
            return "win_anyconnect";
        }

        public override string GetOriginTypeName()
        {
            return "anyconnect";
        }
    }
}
