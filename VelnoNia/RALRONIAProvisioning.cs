/*
 * Declares the HTTP verbs, VM power states and REST resource names used across the program. The
 * names in HttpRequestType are sent unchanged as the HTTP method, because ResultFromHttpRequest
 * sets Method from ToString(), and the same value decides whether a request body is written.
 */
using System.Security.Principal;
using System.Web.Script.Serialization;
using Citrix.ManagedMachineAPI;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Caching;
using System.Dynamic;
using System.Security.Cryptography.X509Certificates;

namespace VelnoNia
{
    /// <summary>
    /// Renaming a member changes the method string put on the wire.
    /// </summary>
    public enum HttpRequestType
    {
        GET,
        POST,
        PUT,
        DELETE
    }

    public enum PowerOpsState
    {
        StartVM,
        StopVM,
        RestartVM,
        ShutdownVM,
        ResetVM,
        On,
        Off,
        Suspended
    }

    public enum WelrotraRESTAPI
    {
        Cluster,
        Clusters,
        Containers,
        Disks,
        Events,
        Hosts,
        HttpProxies,
        Welrotra,
        StoragePools,
        Vdisks,
        VirtualDisks,
        Vms,
        Vstores,
        Tasks,
        Networks,
        Images,
        Snapshots,
        IdentityDisks,
        UtilsEntities,
        Pulse
    }
}
