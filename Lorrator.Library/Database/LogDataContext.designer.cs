#pragma warning disable 1591
using System.Data.Linq;
using System.Data.Linq.Mapping;
namespace Lorrator.Library.Database
{
	/// <summary>
	/// Typed data context for Lorrator database.
	/// Use the Linq to SQL classes designer like any other windows form to add the tables you want to regerenate 
	/// the data context.
	/// </summary>
	[global::System.Data.Linq.Mapping.DatabaseAttribute(Name="Lorrator")]
	public class LogDataContext : System.Data.Linq.DataContext {
		
		private static MappingSource mappingSource = new AttributeMappingSource();
		
		/// <summary>
		/// Initialize a new Data Context for use with the Lorrator.Library.Database classes.
		/// Uses the default connection string stored in the lorrator settings.
		/// </summary>
    public LogDataContext() : 
				base(global::Lorrator.Library.Properties.Settings.Default.LorratorConnectionString, mappingSource) {
    }

    /// <summary>
    /// Initialize a new Data Context for use with the Lorrator.Library.Database classes.
    /// You can use any SQL connection string you wish.
    /// </summary>
    /// <param name="connection">Any sql connection string</param>
    public LogDataContext(string connection) : 
            base(connection, mappingSource) {
    }
		
		/// <summary>
		/// Initialize a new Data Context for use with the Lorrator.Library.Database classes
		/// </summary>
    public LogDataContext(System.Data.IDbConnection connection) : 
				base(connection, mappingSource) {
    }
		
    /// <summary>
    /// Initialize a new Data Context for use with the Lorrator.Library.Database classes.
    /// Uses the given connection string.
    /// </summary>
    /// <param name="connection">Any sql connection string</param>
    /// <param name="mappingSource">Alernative mapping source.</param>
    public LogDataContext(string connection, MappingSource mappingSource) : 
            base(connection, mappingSource) {
    }
		
    /// <summary>
    /// Initialize a new Data Context for use with the Lorrator.Library.Database classes.
    /// Allows user to provide their own connection and to substitute their own alternative mapping source.
    /// </summary>
    /// <param name="connection">The SQL Connection</param>
    /// <param name="mappingSource">Alternative mapping source</param>
    public LogDataContext(System.Data.IDbConnection connection, MappingSource mappingSource) : 
				base(connection, mappingSource) {
    }

		public System.Data.Linq.Table<Lorrator.Library.Database.Log> Logs {
			get {
				return this.GetTable<Lorrator.Library.Database.Log>();
			}
		}
	}
}
#pragma warning restore 1591
