/*
 * Base for configuration objects: each instance starts with a fresh GUID string key, which Key can
 * replace.
 */
using System;

namespace Prisavel.Extensibility.Configuration
{
    public abstract class ConfigObjectBase
    {
        protected string _key = Guid.NewGuid().ToString();

        public virtual string Key
        {
            get { return _key; }
            set { _key = value; }
        }
    }
}
