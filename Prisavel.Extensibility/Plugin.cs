/*
 * Serializable description of one discovered plugin type: its identity (GUID, class name,
 * assembly), flags computed from its attributes, and display data such as name, description and
 * icon bytes. ProxyPluginManager fills these fields while scanning an assembly and later uses
 * Class and Assembly to load the type again, so those two must match the assembly they came from.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Drawing;
using Prisavel.Extensibility.Configuration;

namespace Prisavel.Extensibility
{
    [Serializable]
    public class Plugin
    {
        public Plugin()
        {
        }

        private Guid _guid = Guid.Empty;
        public Guid Guid
        {
            get { return _guid; }
            set { _guid = value; }
        }

        private string _name = string.Empty;
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        private string _class = string.Empty;
        public string Class
        {
            get { return _class; }
            set { _class = value; }
        }

        /// <summary>
        /// The scan sets this to the name of the plugin type the query asked for.
        /// </summary>
        private string _baseType = null;
        public string BaseType
        {
            get { return _baseType; }
            set { _baseType = value; }
        }

        private bool _isVerified = false;
        public bool IsVerified
        {
            get { return _isVerified; }
            set { _isVerified = value; }
        }

        private bool _isActivated = false;
        public bool IsActivated
        {
            get { return _isActivated; }
            set { _isActivated = value; }
        }

        /// <summary>
        /// The getter goes through ToString instead of returning this field, so reading DisplayName
        /// and writing it back stores the class name when no display name was set.
        /// </summary>
        private string _displayName = string.Empty;
        public string DisplayName
        {
            get { return this.ToString(); }
            set { _displayName = value; }
        }

        private bool _isSTAApartment = false;
        public bool IsSTAApartment
        {
            get { return _isSTAApartment; }
            set { _isSTAApartment = value; }
        }

        private string _description = string.Empty;
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        /// <summary>
        /// Filled only when verification fails and stays null otherwise.
        /// </summary>
        private string _unVerifiedReason = null;
        public string UnVerifiedReason
        {
            get { return _unVerifiedReason; }
            set { _unVerifiedReason = value; }
        }

        private AssemblyDescription _asmDescription;
        public AssemblyDescription Assembly
        {
            get { return _asmDescription; }
            set { _asmDescription = value; }
        }

        bool _isPublic = true;
        public bool IsPublic
        {
            get { return _isPublic; }
            set { _isPublic = value; }
        }

        bool _isConfigurable = false;
        public bool IsConfigurable
        {
            get { return _isConfigurable; }
            set { _isConfigurable = value; }
        }

        private byte[] _icon = null;
        public byte[] IconBinary
        {
            get { return _icon; }
            set { _icon = value; }
        }

        /// <summary>
        /// Falls back to the class name, so a plugin without a display name still shows something;
        /// on a fresh instance both are empty.
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(_displayName))
                return _class;
            else
                return _displayName;
        }

        public System.Drawing.Image GetIcon()
        {
            // Returns null when no icon bytes are stored. Bytes that are not a readable image make
            // the Bitmap constructor throw, and the caller owns the returned image.
            if (IconBinary != null)
            {
                // the bitmap reads its stream for as long as it lives: the stream is not closed here
                return new Bitmap(new MemoryStream(IconBinary));
            }

            return null;
        }

        /// <summary>
        /// Creates a clone of this instance.
        /// </summary>
        /// <returns>A clone of this instance.</returns>
        public object Clone()
        {
            // Makes a deep copy by writing this object to memory with DataContractSerializer and
            // reading it back; the stream has to be rewound first, or ReadObject would start at
            // its end.
            using (MemoryStream stream = new MemoryStream())
            {
                DataContractSerializer serializer =
                    new DataContractSerializer(typeof(Plugin));
                serializer.WriteObject(stream, this);
                stream.Seek(0, SeekOrigin.Begin);
                return serializer.ReadObject(stream);
            }
        }

    }
}
