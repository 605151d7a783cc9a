namespace Prisavel.Extensibility
{
    using System;
    using System.Text;
    using System.Resources;
    using System.Globalization;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;

    /// <summary>
    /// Helper class for obtaining resources for Plugins. Expects the use of  resx files.
    /// </summary>
    public static class ResourceHelper
    {
        /// <summary>
        /// Captured once when the class is initialized and shared by all threads. Later changes to
        /// the thread culture are ignored unless CurrentCulture is set.
        /// </summary>
        private static CultureInfo _currentCulture = CultureInfo.CurrentCulture;

        /// <summary>
        /// Gets or sets the current culture.
        /// </summary>
        /// <value>The current culture.</value>
        public static CultureInfo CurrentCulture
        {
            get
            {
                return _currentCulture;
            }
            set
            {
                _currentCulture = value;
            }
        }

        /// <summary>
        /// Gets the string for the specified key.
        /// </summary>
        /// <param name="Key">The key to get the string from.</param>
        /// <param name="Resource">The embedded resource.</param>
        /// <returns>The retrieved string.</returns>
        public static string GetString(string Key, Type Resource)
        {
            try
            {
                // A new ResourceManager is created on every call, so lookups share no
                // manager-level cache.
                ResourceManager resManager = new ResourceManager(Resource);

                // A missing key returns null here. Only exceptions, such as a missing resource
                // set, fall back to returning the key.
                return resManager.GetString(Key, _currentCulture);
            }
            catch
            {
                return Key;
            }
        }

        /// <summary>
        /// Gets an Image object from a resource image.
        /// </summary>
        /// <param name="Key">The key to retrieve from.</param>
        /// <param name="Resource">The embedded resource.</param>
        /// <returns>An <see cref="Image"/> object.</returns>
        public static Image GetImage(string Key, Type Resource)
        {
            try
            {
                ResourceManager resManager = new ResourceManager(Resource);
                // A resource that is not an Image makes the cast throw, which yields null.
                return (Image)resManager.GetObject(Key, _currentCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets binary data from an image.
        /// </summary>
        /// <param name="Key">The key to retrieve from.</param>
        /// <param name="Resource">The embedded resource.</param>
        /// <returns>An binary array of bytes.</returns>
        public static byte[] GetImageBinary(string Key, Type Resource)
        {
            try
            {
                // The image obtained here is disposed in the finally block below, including on the
                // null and failure paths.
                Image img = GetImage(Key, Resource);
                try
                {
                    if (img == null)
                        return null;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The output is always PNG, whatever format the resource was stored in.
                        img.Save(ms, ImageFormat.Png);
                        ms.Flush();
                        return ms.ToArray();
                    }
                }
                finally
                {
                    if (img != null)
                        img.Dispose();
                }
            }
            catch
            {
                // Any failure, including a failed save, yields null rather than an exception.
                return null;
            }
        }
    }
}
