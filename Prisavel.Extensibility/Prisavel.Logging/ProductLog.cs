using System;
using System.IO;

namespace Prisavel.Logging
{
    /// <summary>
    /// The kind of a product log entry.
    /// </summary>
    public enum ProductLogCategory
    {
        Error,
        Configuration
    }

    /// <summary>
    /// Writes a product's entries to a log file of its own.
    /// </summary>
    public static class ProductLog
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Defaults to a Logs folder under the application base. It is read on every write, so
        /// changing DirectoryPath redirects later entries.
        /// </summary>
        private static string _directoryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

        /// <summary>
        /// Gets or sets the folder the log files are written to.
        /// </summary>
        public static string DirectoryPath
        {
            get { return _directoryPath; }
            set { _directoryPath = value; }
        }

        /// <summary>
        /// Writes an exception to the product's log file, {product}.log in <see cref="DirectoryPath"/>.
        /// </summary>
        /// <param name="product">The product name.</param>
        /// <param name="category">The category of the entry.</param>
        /// <param name="exception">The exception to write.</param>
        public static void WriteEntry(string product, ProductLogCategory category, Exception exception)
        {
            string fileName = product;
            // Characters invalid in file names become '_': product "a/b" writes to a_b.log.
            foreach (char c in Path.GetInvalidFileNameChars())
                fileName = fileName.Replace(c, '_');

            // The lock keeps entries from this process from interleaving. CreateDirectory does
            // nothing when the folder already exists.
            lock (_lock)
            {
                Directory.CreateDirectory(_directoryPath);
                // The exception text may span several lines after the timestamp and category.
                File.AppendAllText(Path.Combine(_directoryPath, fileName + ".log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, category, exception, Environment.NewLine));
            }
        }
    }
}
