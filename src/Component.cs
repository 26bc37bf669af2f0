using CyviVia.ManagementSuite.Database;

namespace CyviVia.ManagementSuite.DBRepair
{
	/// <summary>
	/// Cleans components, the relations that place them in the tree and the attribute relations
	/// on them out of the metadata.
	/// </summary>
	public class Component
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
		/// Deletes an attribute relation and its unmodeled values.
		/// </summary>
		public void CleanMetaObjAttrRelations(int metaObjAttrRelationsID, int metaObjRelationsID, int metaAttributesID)
		{
			_database.ExecuteNonQueryP("DELETE FROM UNMODELEDDATA WHERE METAOBJATTRRELATIONS_IDN = ?", metaObjAttrRelationsID);
			_database.ExecuteNonQueryP("DELETE FROM METAOBJATTRRELATIONS WHERE METAOBJATTRRELATIONS_IDN = ?", metaObjAttrRelationsID);
		}

		/// <summary>
		/// Deletes a component relation once no child relation and no attribute relation is left on it.
		/// </summary>
		public void CleanComponentsByObjRel(int metaObjRelationsID)
		{
			_database.ExecuteNonQueryP("DELETE FROM METAOBJRELATIONS WHERE METAOBJRELATIONS_IDN = ? " +
				"AND NOT EXISTS (SELECT * FROM METAOBJRELATIONS c WHERE c.PARENTREL_IDN = ?) " +
				"AND NOT EXISTS (SELECT * FROM METAOBJATTRRELATIONS r WHERE r.METAOBJRELATIONS_IDN = ?)",
				metaObjRelationsID, metaObjRelationsID, metaObjRelationsID);
		}

		/// <summary>
		/// Deletes the component relations whose object or parent relation is gone, then the
		/// attribute relations whose component relation or attribute is gone.
		/// </summary>
		public void RemoveInvalidRelationships()
		{
			_database.ExecuteNonQueryP("DELETE FROM METAOBJRELATIONS " +
				"WHERE NOT EXISTS (SELECT * FROM METAOBJECTS o WHERE o.METAOBJECTS_IDN = METAOBJRELATIONS.METAOBJECTS_IDN) " +
				"OR (PARENTREL_IDN > ? AND NOT EXISTS (SELECT * FROM METAOBJRELATIONS p WHERE p.METAOBJRELATIONS_IDN = METAOBJRELATIONS.PARENTREL_IDN))", 0);
			_database.ExecuteNonQueryP("DELETE FROM METAOBJATTRRELATIONS " +
				"WHERE NOT EXISTS (SELECT * FROM METAOBJRELATIONS c WHERE c.METAOBJRELATIONS_IDN = METAOBJATTRRELATIONS.METAOBJRELATIONS_IDN) " +
				"OR NOT EXISTS (SELECT * FROM METAATTRIBUTES a WHERE a.METAATTRIBUTES_IDN = METAOBJATTRRELATIONS.METAATTRIBUTES_IDN)");
		}

		/// <summary>
		/// Deletes the objects that no component relation uses.
		/// </summary>
		public void RemoveOrphanedObjects()
		{
			_database.ExecuteNonQueryP("DELETE FROM METAOBJECTS WHERE NOT EXISTS (SELECT * FROM METAOBJRELATIONS c " +
				"WHERE c.METAOBJECTS_IDN = METAOBJECTS.METAOBJECTS_IDN)");
		}

		/// <summary>
		/// Deletes the component relations left with neither a child relation nor an attribute relation.
		/// </summary>
		public void RemoveWidowedObjects()
		{
			_database.ExecuteNonQueryP("DELETE FROM METAOBJRELATIONS " +
				"WHERE NOT EXISTS (SELECT * FROM METAOBJRELATIONS c WHERE c.PARENTREL_IDN = METAOBJRELATIONS.METAOBJRELATIONS_IDN) " +
				"AND NOT EXISTS (SELECT * FROM METAOBJATTRRELATIONS r WHERE r.METAOBJRELATIONS_IDN = METAOBJRELATIONS.METAOBJRELATIONS_IDN)");
		}
	}
}
