using System;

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
