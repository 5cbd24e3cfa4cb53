/*
 * Stamps this assembly with MIN_AOS_VERSION through a small attribute that keeps the given string
 * and exposes it read-only through Version.
 */
using System;

[assembly: AcropolisProvisioningPlugin.Properties.AssemblyNOSVersion(AcropolisProvisioningPlugin.AcropolisConstants.MIN_AOS_VERSION)]

namespace AcropolisProvisioningPlugin.Properties
{
    class AssemblyNOSVersionAttribute : Attribute
    {
        string m_version;

        public AssemblyNOSVersionAttribute(string version)
        {
            m_version = version;
        }

        public string Version
        {
            get
            {
                return m_version;
            }
        }
    }
}
