// Stand-in for the host's PluginUtilities.Exceptions: the errors a plug-in reports to the host.
using System;

namespace PluginUtilities.Exceptions
{
    public class HostingInfrastructureCommunicationsFailureException : Exception
    {
        public HostingInfrastructureCommunicationsFailureException(string message) : base(message) { }
    }

    public class HostingInfrastructureAddressNotFoundException : Exception
    {
        public HostingInfrastructureAddressNotFoundException(string message) : base(message) { }
    }

    public class InvalidCredentialsException : Exception
    {
        public InvalidCredentialsException(string message) : base(message) { }
    }
}
