/*
 * Exception for database schema version problems; OpenOrCreateDatabase raises it with NotUpdatable
 * when the updated version differs from the latest.
 */
using System;

namespace Lorrator.Library.Database
{
    public class LPADatabaseVersionException : Exception
    {
        public enum VersionInfo : int
        {
            Unknown,
            UpToDate,
            Updatable,
            NotUpdatable,
        }

        public LPADatabaseVersionException(VersionInfo versionInfo)
        {
        }
    }
}
