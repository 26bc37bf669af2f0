using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.DBRepair
{
	/// <summary>
	/// Cleans attributes that nothing uses any longer out of the metadata.
	/// </summary>
	public class Attribute
	{
		private CyviViaDatabase _database;

		public CyviViaDatabase Database
		{
			get
			{
				return _database;
			}
			set
			{
				_database = value;
			}
		}

		/// <summary>
		/// Deletes the attributes that no attribute relation uses.
		/// </summary>
		public void RemoveOrphanedAttributes()
		{
			_database.ExecuteNonQueryP("DELETE FROM METAATTRIBUTES WHERE NOT EXISTS (SELECT * FROM METAOBJATTRRELATIONS r " +
				"WHERE r.METAATTRIBUTES_IDN = METAATTRIBUTES.METAATTRIBUTES_IDN)");
		}
	}
}
