// Stands in for the Windows Firewall COM interop (NetFwTypeLib, FirewallAPI.dll): declarations only.
// On Linux Type.GetTypeFromProgID("HNetCfg.FwPolicy2") gives null, so creating the COM object fails
// and the caller's own catch handles it; no firewall rule is ever added.
using System.Collections;

namespace NetFwTypeLib
{
    public enum NET_FW_IP_PROTOCOL_
    {
        NET_FW_IP_PROTOCOL_TCP = 6
    }

    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_ALLOW = 1
    }

    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1
    }

    public interface INetFwRule
    {
        string Name { get; set; }
        int Protocol { get; set; }
        string LocalPorts { get; set; }
        NET_FW_ACTION_ Action { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        bool Enabled { get; set; }
        int Profiles { get; set; }
    }

    public interface INetFwRule2 : INetFwRule
    {
    }

    public interface INetFwRules : IEnumerable
    {
        void Add(INetFwRule rule);
    }

    public interface INetFwPolicy2
    {
        int CurrentProfileTypes { get; }
        INetFwRules Rules { get; }
    }
}
