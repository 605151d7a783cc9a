/*
 * Splits a GAC assembly's display name into its parts. The constructor fetches the full display
 * name through the Fusion name object and splits it on ", ". The second segment gives the version,
 * the fourth the public key token and the first the simple name. The numeric version properties
 * then read dot-separated components on demand.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
namespace Prisavel.Extensibility
{
    /// <summary>
    /// Parsed details of an assembly from the global assembly cache.
    /// </summary>
    internal class GacAssemblyDetail
    {
        private string _rawname;
        private string[] _nameSplit;
        private string[] _version;
        private string _majorName;
        private string _fullName;
        private string _versionString;
        private string _pkey;

        public GacAssemblyDetail(IGacAssemblyName currentAssembly)
        {
            ExtractParsedDetail(currentAssembly);
        }

        public string FullName { get { return _fullName; } }

        public string Version { get { return _versionString; } }

        public int Major { get { return VersionComponent(0); } }

        public int Minor { get { return VersionComponent(1); } }

        public int Revision { get { return VersionComponent(2); } }

        public int Build { get { return VersionComponent(3); } }

        public string PublicKey { get { return _pkey; } }

        public string MajorName { get { return _majorName; } }

        public string Name { get { return _rawname; } }

        private int VersionComponent(int position)
        {
            if (_version.Length > position)
            {
                return Convert.ToInt32(_version[position]);
            }
            else
            {
                return 0;
            }
        }

        private void ExtractParsedDetail(IGacAssemblyName Current)
        {
            _fullName = GetDisplayName(Current);
            string[] parsedDetails;
            parsedDetails = _fullName.Split(new string[] { ", " },
                StringSplitOptions.RemoveEmptyEntries);
            ExtractVersionInfo(1, parsedDetails);
            ExtractAddition(3, parsedDetails);
        }

        private void ExtractAddition(int strongKeyPosition, string[] parsedDetails)
        {
            // Keeps the whole fourth segment with its label, for example "PublicKeyToken=abc".
            _pkey = parsedDetails[strongKeyPosition];
            _rawname = parsedDetails[0].Trim();
            _nameSplit = _rawname.Split('.');
            // MajorName is the text before the first dot, "Foo" for "Foo.Bar", or the whole name
            // when it has no dot.
            _majorName = _nameSplit[0].Trim();
        }

        private static string GetDisplayName(IGacAssemblyName aName)
        {
            GacAssemblyNameDisplayFlags flg = GacAssemblyNameDisplayFlags.ALL;
            string name = null;
            uint bufsize = 0;
            // get bufffer size
            aName.GetDisplayName(IntPtr.Zero, ref bufsize, (uint)flg);

            // A zero length after the sizing call leaves the result null.
            if (bufsize != 0)
            {
                byte[] buffer = new byte[(bufsize + 1) * 2];// for NUL in unicode
                unsafe
                {
                    // fixed pins the array so the native call can write into it without the
                    // garbage collector moving it; the pointer is valid only inside this block,
                    // which is why the string is read here. A length of 60 characters gives a
                    // 122-byte buffer.
                    fixed (byte* pStruct = buffer)
                    {
                        IntPtr buffPtr = new IntPtr(pStruct);
                        // get name into allocated buffer
                        aName.GetDisplayName(buffPtr, ref bufsize, (uint)flg);
                        // Reads UTF-16 characters up to the first NUL.
                        name = Marshal.PtrToStringUni(buffPtr);
                    }
                }
            }
            return name;
        }

        /// <summary>
        /// The version is split into components only when a version string was found.
        /// </summary>
        private void ExtractVersionInfo(int versionPosition, string[] parsedDetails)
        {
            string versionLiteral = parsedDetails[versionPosition];
            _versionString = ToCoreVersion(versionPosition, versionLiteral);
            if (_versionString != string.Empty)
            {
                _version = _versionString.Split('.');
            }
        }

        private static string ToCoreVersion(int versionPosition, string versionLiteral)
        {
            string version = string.Empty;
            int pos;
            if (!string.IsNullOrEmpty(versionLiteral))
            {
                pos = versionLiteral.IndexOf("=");
                if (pos != -1)
                    version = versionLiteral.Substring(pos + versionPosition);
            }

            return version;
        }
    }
}
