/*
 * Icon attribute that keeps a resource key and type and fetches the image bytes through
 * ResourceHelper on every GetIconBinary call.
 */
using System;

namespace Prisavel.Extensibility
{
    public class LocalPluginIconAttribute : PluginIconAttribute
    {
        private string _key;
        private Type _resource;

        public LocalPluginIconAttribute(string Key, Type Resource)
        {
            this._key = Key;
            this._resource = Resource;
        }

        public override byte[] GetIconBinary()
        {
            return ResourceHelper.GetImageBinary(_key, _resource);
        }
    }
}
