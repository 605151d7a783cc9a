/*
 * Serializable pair that names an assembly and a class inside it; ProxyPluginManager.Initialize
 * loads that assembly and creates the class as its assembly provider.
 */
using System;
namespace Prisavel.Extensibility.Proxy
{
    [Serializable]
    public class ProxyAssemblyProviderInfo
    {
        private string _classFullName;
        public string ClassFullName
        {
            get { return _classFullName; }
            set { _classFullName = value; }
        }

        private string _assemblyFullName;
        public string AssemblyFullName
        {
            get { return _assemblyFullName; }
            set { _assemblyFullName = value; }
        }
    }
}
