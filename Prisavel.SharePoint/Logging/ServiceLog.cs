/*
 * Logs an exception under a product name. It points the log directory at a Logs folder under the
 * app domain's base directory and ignores any failure in doing so, then writes the inner
 * exception, if present, before the exception itself, both as Error entries.
 */
using System;
using System.IO;
using Prisavel.Logging;


namespace Prisavel.SharePoint.Logging
{
    public class ServiceLog
    {
        public static void LogException(string productName, Exception ex)
        {
            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory;
                if (path != null)
                    path = path.TrimEnd('\\', '/');
                ProductLog.DirectoryPath = Path.Combine(path, @"Logs");
            }
            catch
            { }

            if (ex.InnerException != null)
                ProductLog.WriteEntry(productName, ProductLogCategory.Error, ex.InnerException);

            ProductLog.WriteEntry(productName, ProductLogCategory.Error, ex);
        }
    }
}
