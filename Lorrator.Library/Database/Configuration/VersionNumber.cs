/*
 * Reads the schema version number stored in Version_Table. Read returns the first column of the
 * first row, or null when the reader is null or the table has no rows.
 */
#region Using

using TP.Library.Database;

#endregion

namespace Lorrator.Library.Database.Configuration
{
    internal class VersionNumber
    {
        private IDatabaseInterface databaseInterface;

        public VersionNumber(IDatabaseInterface databaseInterface)
        {
            this.databaseInterface = databaseInterface;
        }

        public int? Read()
        {
            int? result = null;
            var reader = databaseInterface.ExecuteReader("SELECT [VersionNumber] FROM [dbo].[Version_Table]");
            if (reader != null)
            {
                if (reader.Read())
                {
                    // GetInt32 needs the column to hold a non-null int.
                    result = reader.GetInt32(0);
                }
                reader.Close();
                reader.Dispose();
            }
            return result;
        }
    }
}
