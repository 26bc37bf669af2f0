using System;
using System.Data;
using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.DBRepair
{
	/// <summary>
	/// Merges duplicate metadata: component relations of one object under one parent, then
	/// attribute relations of one attribute on one component, each into the lowest IDN.
	/// </summary>
	public class Duplicates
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

		public void RemoveDuplicates()
		{
			// A root's parent relation is NULL or 0, so both count as the same parent.
			Merge("SELECT k.METAOBJRELATIONS_IDN AS KEEP_IDN, d.METAOBJRELATIONS_IDN AS DUPLICATE_IDN " +
				"FROM METAOBJRELATIONS k, METAOBJRELATIONS d WHERE k.METAOBJECTS_IDN = d.METAOBJECTS_IDN " +
				"AND COALESCE(k.PARENTREL_IDN, ?) = COALESCE(d.PARENTREL_IDN, ?) AND k.METAOBJRELATIONS_IDN < d.METAOBJRELATIONS_IDN",
				new object[] { 0, 0 },
				"DELETE FROM METAOBJRELATIONS WHERE METAOBJRELATIONS_IDN = ?",
				"UPDATE METAOBJRELATIONS SET PARENTREL_IDN = ? WHERE PARENTREL_IDN = ?",
				"UPDATE METAOBJATTRRELATIONS SET METAOBJRELATIONS_IDN = ? WHERE METAOBJRELATIONS_IDN = ?");
			Merge("SELECT k.METAOBJATTRRELATIONS_IDN AS KEEP_IDN, d.METAOBJATTRRELATIONS_IDN AS DUPLICATE_IDN " +
				"FROM METAOBJATTRRELATIONS k, METAOBJATTRRELATIONS d WHERE k.METAOBJRELATIONS_IDN = d.METAOBJRELATIONS_IDN " +
				"AND k.METAATTRIBUTES_IDN = d.METAATTRIBUTES_IDN AND k.METAOBJATTRRELATIONS_IDN < d.METAOBJATTRRELATIONS_IDN",
				new object[0],
				"DELETE FROM METAOBJATTRRELATIONS WHERE METAOBJATTRRELATIONS_IDN = ?",
				"UPDATE UNMODELEDDATA SET METAOBJATTRRELATIONS_IDN = ? WHERE METAOBJATTRRELATIONS_IDN = ?");
		}

		/// <summary>
		/// Takes one duplicate at a time, so that duplicates that a merge brings together under
		/// one parent are found too: moves what refers to it onto the lower IDN, then deletes it.
		/// </summary>
		private void Merge(string findSql, object[] findValues, string deleteSql, params string[] moveSqls)
		{
			DataRow row = _database.ExecuteRowP(findSql, findValues);
			while(row != null)
			{
				int keepID = Convert.ToInt32(row["KEEP_IDN"]);
				int duplicateID = Convert.ToInt32(row["DUPLICATE_IDN"]);
				foreach(string moveSql in moveSqls)
				{
					_database.ExecuteNonQueryP(moveSql, keepID, duplicateID);
				}
				_database.ExecuteNonQueryP(deleteSql, duplicateID);
				row = _database.ExecuteRowP(findSql, findValues);
			}
		}
	}
}
