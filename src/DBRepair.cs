/*
 * Shows the metadata attributes whose relation rows name the UNMODELEDDATA table, arranged under
 * their component hierarchy in a tree, and deletes a selected branch from the database. The
 * constructor opens the database, reads the core server and display language from the registry,
 * builds the tree and loads a preserve list from a text file beside the executable. Cleaning walks
 * the branch depth-first and builds dotted paths from node text; it skips any path found in the
 * preserve list or starting with a wildcard prefix, then purges orphans and updates the
 * metadata-modified stamp. Main either shows the form, or with a command-line switch removes
 * everything or only duplicates without showing it.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.IO;
using Microsoft.Win32;
using CyviVia.ManagementSuite.Database;
using System.Reflection;
using System.Diagnostics;

namespace CyviVia.ManagementSuite.DBRepair
{
	/// <summary>
	/// Form whose handlers share the database handle, the language column name and the preserve
	/// lists held in its fields.
	/// </summary>
	public class DBRepair : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label _coreServerLabel;
		private System.Windows.Forms.Label _coreServer;
		private System.Windows.Forms.Button _cleanButton;
		private System.Windows.Forms.Button _closeButton;
		private System.Windows.Forms.TreeView componentAttributeTree;
        private System.Windows.Forms.Button _preserveButton;
        private System.Windows.Forms.LinkLabel lblFilePath;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private CyviViaDatabase _database = null;
		/// <summary>
		/// Registry value that is inserted verbatim as a column name into the display-name queries
		/// through string.Format.
		/// </summary>
		private string language = "";
		/// <summary>
		/// Upper-cased dotted paths that Remove skips on an exact match; filled from the file at
		/// startup and rebuilt by a snapshot.
		/// </summary>
		private ArrayList _preservedPaths = new ArrayList();
        /// <summary>
        /// Upper-cased path prefixes taken from file lines that start with "!"; only
        /// LoadPreserveList fills this list, and a snapshot never clears it.
        /// </summary>
        private ArrayList _wildcards = new ArrayList();
        private string SnapShotFilePath = string.Empty;
		
		public DBRepair()
		{
			// Required designer code
			InitializeComponent();

			// Find the database based on the info stored in the registry.
			_database = CyviViaDatabase.Get();
			if(_database == null)
			{
				MessageBox.Show("Error reading the connection information from the core server.");
			}

			// Core server
			_coreServer.Text = GetCoreServer();
			// Must be read before ReloadTree, because GetComponentName and AddAttribute format it
			// into their SQL.
			language = GetLanguage();
			
			// Load the tree
			ReloadTree();

            LoadPreserveList();
		}

		/// <summary>
		/// Runs the Clean handler once for each root node. A root whose subtree holds a preserved
		/// path stays in the tree.
		/// </summary>
		public void RemoveAll() 
		{
			if(componentAttributeTree.Nodes.Count > 0) 
			{
				int nodeCount = componentAttributeTree.Nodes.Count;

				// Iterate from the bottom up, so when we remove a child it won't
				//  impact the parent's child collection.
				for(int x = nodeCount -1; x >= 0; x--)
				{
					// Going from the last index down means that node.Remove inside the handler
					// never shifts an index still to be visited.
					componentAttributeTree.SelectedNode = componentAttributeTree.Nodes[x];
					_cleanButton_Click(null, null);
				} 
			}
		}

		/// <summary>
		/// The tree must be cleared first: AddComponents reuses existing nodes through FindNode by
		/// ID, so stale nodes would otherwise absorb the new rows.
		/// </summary>
		public void ReloadTree()
		{
			// Clear the tree first
			componentAttributeTree.Nodes.Clear();

			// Load the tree.
			componentAttributeTree.BeginUpdate();
			LoadTree();
			if(componentAttributeTree.Nodes.Count > 0)
				componentAttributeTree.Nodes[0].Expand();
			componentAttributeTree.EndUpdate();
		}

		#region Tree methods
		/// <summary>
		/// Each row is one attribute. Its component chain is found or created, then the attribute
		/// is appended as a leaf, so attributes of the same component share one node.
		/// </summary>
		protected void LoadTree()
		{
			TreeNode node = null;
			DataSet objectSet = _database.ExecuteDataSet("SELECT METAOBJATTRRELATIONS_IDN, METAATTRIBUTES_IDN, METAOBJRELATIONS_IDN FROM METAOBJATTRRELATIONS WHERE TABLENAME = 'UNMODELEDDATA'");
			foreach(DataRow objectRow in objectSet.Tables[0].Rows)
			{
				int metaObjAttrRelationsID = Convert.ToInt32(objectRow["METAOBJATTRRELATIONS_IDN"]);
				int metaObjRelationsID = Convert.ToInt32(objectRow["METAOBJRELATIONS_IDN"]);
				int metaAttributesID = Convert.ToInt32(objectRow["METAATTRIBUTES_IDN"]);

				// Add the components
				node = AddComponents(null, metaObjRelationsID);

				// Add the attribute
				AddAttribute(node, metaObjAttrRelationsID, metaAttributesID);
			}
		}

		/// <summary>
		/// Follows PARENTREL_IDN upward until a parent ID of 0 or less, then finds or creates the
		/// nodes on the way back down. Example: relation 7 has parent 3, and 3 has parent 0; the
		/// call for 7 recurses to 3, which becomes or matches a root, and 7 is then found or added
		/// under that root.
		/// </summary>
		private TreeNode AddComponents(TreeNode node, int metaObjRelationsID)
		{
			string sql = "SELECT PARENTREL_IDN FROM METAOBJRELATIONS WHERE METAOBJRELATIONS_IDN = ?";
			int parentRelationsID = _database.ExecuteScalarP(sql, metaObjRelationsID);

			TreeNode childNode = null;
			TreeNode parentNode = null;

			if(parentRelationsID > 0)
			{
				//recursively get the parents
				parentNode = AddComponents(node, parentRelationsID);
			}

			// A null parentNode makes FindNode search the root level.
			node = FindNode(parentNode, metaObjRelationsID);
			
			if(node == null)
			{
				// Add a new component
				if(parentNode == null)
				{
					childNode = AddRootNode(metaObjRelationsID);
				}
				else if(metaObjRelationsID != ((TreeNodeInfo)parentNode.Tag).MetaObjRelationsID)
				{
					childNode = AddChildNode(parentNode, metaObjRelationsID);
				}
			}
			else
			{
				childNode = node;
			}

			return childNode;
		}

		/// <summary>
		/// Looks only at the direct children of parentNode, or at the roots when it is null, and
		/// returns the first node whose tag has the same MetaObjRelationsID, or null. Attribute
		/// tags keep MetaObjRelationsID at 0.
		/// </summary>
		private TreeNode FindNode(TreeNode parentNode, int metaObjRelationsID)
		{
			TreeNode foundNode = null;
			if(parentNode == null)
			{
				if(componentAttributeTree.Nodes.Count > 0)
				{
					foreach(TreeNode subNode in componentAttributeTree.Nodes)
					{
						if(subNode != null && metaObjRelationsID == ((TreeNodeInfo)subNode.Tag).MetaObjRelationsID)
						{
							// Found it!
							foundNode = subNode;
							break;
						}
					}
				}
			}
			else
			{
				foreach(TreeNode subNode in parentNode.Nodes)
				{
					if(metaObjRelationsID == ((TreeNodeInfo)subNode.Tag).MetaObjRelationsID)
					{
						// Found it!
						foundNode = subNode;
						break;
					}
				}
			}

			return foundNode;
		}

		/// <summary>
		/// Roots are appended in the order they are met and are not sorted, unlike children.
		/// </summary>
		private TreeNode AddRootNode(int metaObjRelationsID)
		{
			TreeNode rootNode = componentAttributeTree.Nodes.Add(GetComponentName(metaObjRelationsID));
			TreeNodeInfo tag = new TreeNodeInfo();
			tag.MetaObjRelationsID = metaObjRelationsID;
			rootNode.Tag = tag;

			return rootNode;
		}

		/// <summary>
		/// Inserts before the first sibling whose text sorts after the new name. Example: with
		/// siblings "Apple" and "Disk", "BIOS" goes to index 1. When no sibling sorts after it, the
		/// loop ends with x equal to Count and the node is appended.
		/// </summary>
		private TreeNode AddChildNode(TreeNode parentNode, int metaObjRelationsID)
		{
			string componentName = GetComponentName(metaObjRelationsID);
			TreeNode node = new TreeNode(componentName);

			if(parentNode.Nodes.Count > 0)
			{
				int x = 0;

				// Loop through the nodes and find where to insert our node
				for(x = 0; x < parentNode.Nodes.Count; x++)
				{
					// String.CompareTo compares with the current culture, so the order depends on
					// culture rules rather than raw character codes.
					if(componentName.CompareTo(parentNode.Nodes[x].Text) < 0)
					{
						// Insert it before node  
						parentNode.Nodes.Insert(x, node);
						break;
					}
				}

				// Insert it at the end
				if(x == parentNode.Nodes.Count)
					parentNode.Nodes.Insert(x, node);
			}
			else
			{
				parentNode.Nodes.Insert(0,node);
			}

			TreeNodeInfo tag = new TreeNodeInfo();
			tag.MetaObjRelationsID = metaObjRelationsID;
			node.Tag = tag;

			return node;
		}

		/// <summary>
		/// Joins the relation to its object to fetch the name in the current language column. It
		/// returns an empty string when no row matches, which gives a node with no text.
		/// </summary>
		private string GetComponentName(int metaObjRelationsID)
		{
			string sql = string.Format(	"SELECT {0} AS DISPLAYNAME FROM METAOBJRELATIONS a, METAOBJECTS b " + 
										"WHERE a.METAOBJECTS_IDN = b.METAOBJECTS_IDN AND a.METAOBJRELATIONS_IDN = ?", language);
			DataRow row = _database.ExecuteRowP(sql, metaObjRelationsID);
			return row == null ? "" : row["DISPLAYNAME"].ToString();
		}

		private void AddAttribute(TreeNode parentNode, int metaObjAttrRelationsID, int metaAttributesID)
		{
			// The leaf's tag records the attribute and relation-attribute IDs but leaves
			// MetaObjRelationsID at 0; Remove relies on MetaAttributesID above zero to recognise
			// leaves.
			string sql = string.Format("SELECT {0} AS DISPLAYNAME FROM METAATTRIBUTES WHERE METAATTRIBUTES_IDN = ?", language);
			DataRow row = _database.ExecuteRowP(sql, metaAttributesID);
			string displayName = row["DISPLAYNAME"].ToString();

			TreeNode attributeNode = parentNode.Nodes.Add(displayName);

			TreeNodeInfo tag = new TreeNodeInfo();
			tag.MetaAttributesID = metaAttributesID;
			tag.MetaObjAttrRelationsID = metaObjAttrRelationsID;
			attributeNode.Tag = tag;
		}
		#endregion

		
		#region Registry methods
		/// <summary>
		/// Reads from HKEY_LOCAL_MACHINE; the value is only shown in the label.
		/// </summary>
		protected string GetCoreServer()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ManagementSuite");

			return key.GetValue("CoreServer").ToString();
		}

		protected string GetLanguage()
		{
			RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\CyviVia\ManagementSuite");

			return key.GetValue("CurrentLanguage").ToString();
		}
		#endregion

		
		#region Windows generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DBRepair));
            this._coreServerLabel = new System.Windows.Forms.Label();
            this._coreServer = new System.Windows.Forms.Label();
            this._cleanButton = new System.Windows.Forms.Button();
            this._closeButton = new System.Windows.Forms.Button();
            this.componentAttributeTree = new System.Windows.Forms.TreeView();
            this._preserveButton = new System.Windows.Forms.Button();
            this.lblFilePath = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // _coreServerLabel
            // 
            this._coreServerLabel.Location = new System.Drawing.Point(16, 8);
            this._coreServerLabel.Name = "_coreServerLabel";
            this._coreServerLabel.Size = new System.Drawing.Size(240, 16);
            this._coreServerLabel.TabIndex = 0;
            this._coreServerLabel.Text = "Core Server:";
            // 
            // _coreServer
            // 
            this._coreServer.Location = new System.Drawing.Point(16, 24);
            this._coreServer.Name = "_coreServer";
            this._coreServer.Size = new System.Drawing.Size(240, 16);
            this._coreServer.TabIndex = 1;
            // 
            // _cleanButton
            // 
            this._cleanButton.Location = new System.Drawing.Point(252, 488);
            this._cleanButton.Name = "_cleanButton";
            this._cleanButton.Size = new System.Drawing.Size(75, 23);
            this._cleanButton.TabIndex = 6;
            this._cleanButton.Text = "Clean";
            this._cleanButton.Click += new System.EventHandler(this._cleanButton_Click);
            // 
            // _closeButton
            // 
            this._closeButton.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
            this._closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._closeButton.Location = new System.Drawing.Point(408, 488);
            this._closeButton.Name = "_closeButton";
            this._closeButton.Size = new System.Drawing.Size(75, 23);
            this._closeButton.TabIndex = 7;
            this._closeButton.Text = "Close";
            this._closeButton.Click += new System.EventHandler(this._closeButton_Click);
            // 
            // componentAttributeTree
            // 
            this.componentAttributeTree.HideSelection = false;
            this.componentAttributeTree.Location = new System.Drawing.Point(8, 48);
            this.componentAttributeTree.Name = "componentAttributeTree";
            this.componentAttributeTree.Size = new System.Drawing.Size(472, 432);
            this.componentAttributeTree.TabIndex = 8;
            // 
            // _preserveButton
            // 
            this._preserveButton.Location = new System.Drawing.Point(330, 488);
            this._preserveButton.Name = "_preserveButton";
            this._preserveButton.Size = new System.Drawing.Size(75, 23);
            this._preserveButton.TabIndex = 7;
            this._preserveButton.Text = "&Snapshot";
            this._preserveButton.UseVisualStyleBackColor = true;
            this._preserveButton.Click += new System.EventHandler(this._preserveButton_Click);
            // 
            // lblFilePath
            // 
            this.lblFilePath.AutoSize = true;
            this.lblFilePath.Location = new System.Drawing.Point(5, 493);
            this.lblFilePath.Name = "lblFilePath";
            this.lblFilePath.Size = new System.Drawing.Size(101, 13);
            this.lblFilePath.TabIndex = 10;
            this.lblFilePath.TabStop = true;
            this.lblFilePath.Text = "Preserved snapshot";
            this.lblFilePath.Visible = false;
            this.lblFilePath.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.lblFilePath_LinkClicked);
            // 
            // DBRepair
            // 
            this.AcceptButton = this._cleanButton;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this._closeButton;
            this.ClientSize = new System.Drawing.Size(488, 518);
            this.Controls.Add(this.lblFilePath);
            this.Controls.Add(this._preserveButton);
            this.Controls.Add(this.componentAttributeTree);
            this.Controls.Add(this._closeButton);
            this.Controls.Add(this._cleanButton);
            this.Controls.Add(this._coreServer);
            this.Controls.Add(this._coreServerLabel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "DBRepair";
            this.Text = "Clean Metadata";
            this.ResumeLayout(false);
            this.PerformLayout();
		}
		#endregion

		#region Startup methods
		/// <summary>
		/// The dialog is built in every mode, because its constructor opens the database and loads
		/// the tree and the preserve list. The switches work without showing the form; the default
		/// mode removes duplicates and then rebuilds the tree so that it reflects them.
		/// </summary>
		[STAThread]
		static void Main(string[] args) 
		{
			try
			{
				// Create the dialog
				DBRepair dlg = new DBRepair();
				// /removeall is checked first and wins when both switches are given.
				if(ParseArg("/removeall", args))
				{
					dlg.RemoveAll();
				}
				else if (ParseArg("/cleanduplicates", args))
				{
					dlg.DeleteDuplicates();
				}
				else
				{
					dlg.DeleteDuplicates();
					dlg.ReloadTree();
					// Start it!
					Application.Run(dlg);
				}
			}
			catch(Exception ex) 
			{
				Cursor.Current = Cursors.Default;
				MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Case-insensitive prefix test against every argument, so "/RemoveAllNow" also matches
		/// "/removeall".
		/// </summary>
		private static bool ParseArg(string argPrefix, string[] args) 
		{
			foreach(string arg in args) 
			{
				if(arg.ToLower().StartsWith(argPrefix.ToLower()))
					return true;
			}
			return false;
		}
		#endregion

		#region Event handlers

		private void _closeButton_Click(object sender, System.EventArgs e)
		{
			// Close
			Close();
		}

		/// <summary>
		/// Builds the ancestry of the selected node from its parents' text with the root first,
		/// then hands the node to Remove. Example: for "Version" under Computer &gt; BIOS, ancestry
		/// becomes "BIOS" and then "Computer.BIOS".
		/// </summary>
		private void _cleanButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				if(componentAttributeTree.SelectedNode != null)
				{
					Cursor.Current = Cursors.WaitCursor;
					TreeNode node = componentAttributeTree.SelectedNode;
					TreeNode parent = node;
					string ancestry = "";
					if(parent.Parent != null)
					{
						do
						{
							parent = parent.Parent;
							// Each parent's text is put in front of what has been gathered so far,
							// with a dot only once something is already there.
							ancestry = string.Format("{0}{1}{2}", parent.Text, (string.IsNullOrEmpty(ancestry) ? "" : "."), ancestry);
						} while (parent.Parent != null);
					}

					// RemoveOrphans and StampMetadataChanged run after this even when every path
					// was preserved and nothing was deleted.
					bool readyForRemove = Remove(node, ancestry);
				
					// Remove orphaned and invalid metadata
					RemoveOrphans();

					// Marked metadata as modified.
					StampMetadataChanged();

					// The tree node is removed only when its whole subtree was deleted.
					// Descendants that were deleted inside a partly preserved branch keep their
					// nodes until the tree is reloaded.
					if(node != null && readyForRemove)
					{ 
						node.Remove();
					}
					Cursor.Current = Cursors.Default;
				}
				else
				{
					MessageBox.Show("Please select an attribute to clean", "Database cleanup:",
						MessageBoxButtons.OK, 
						MessageBoxIcon.Warning);
				}
			}
			catch(Exception ex) 
			{
				Cursor.Current = Cursors.Default;
				MessageBox.Show(ex.Message);
			}
		}


		/// <summary>
		/// Uses SYSDATE on Oracle and getdate() otherwise, stamping the METASYSTEMS row whose
		/// SYSTEM_IDN is 0.
		/// </summary>
		private void StampMetadataChanged()
		{
			if(_database.IsOracle)
			{
				_database.ExecuteNonQueryP("UPDATE METASYSTEMS SET MDMODIFIED = SYSDATE WHERE SYSTEM_IDN = ?", 0);
			}
			else
			{
				_database.ExecuteNonQueryP("UPDATE METASYSTEMS SET MDMODIFIED = getdate() WHERE SYSTEM_IDN = ?", 0);
			}
		}

		/// <summary>
		/// Post-order: the children are handled first, and a node is cleaned only if every child
		/// was cleaned and its own path is not protected. Example: if "COMPUTER.BIOS.VERSION" is
		/// preserved, the sibling attributes of Version are still cleaned, but BIOS and Computer
		/// are kept.
		/// </summary>
		private bool Remove(TreeNode node, string path)
		{
			bool readyForRemove = true;
			if(node != null)
			{
				if (path.Length > 0)
				{
					path += ".";
				}
				// Paths are built as "Root.Child.Attribute" from node text, the same format
				// PreserveAttributePaths writes, so a renamed display name or a language
				// change stops a snapshot entry from matching.
				path += node.Text;
				
				foreach(TreeNode childNode in node.Nodes)
				{
					if(!Remove(childNode, path))
						readyForRemove = false;
				}
				// Both checks use the upper-cased path, matching how the lists were stored. A
				// wildcard matches by prefix, so "!COMPUTER.BIOS" protects every path that begins
				// with that text.
				if (readyForRemove && !_preservedPaths.Contains(path.ToUpper()) && !Wildcard(path.ToUpper()))
				{
					Component component = new Component();
					component.Database = _database;
					TreeNodeInfo tag = (TreeNodeInfo)node.Tag;
					// Only attribute leaves carry a MetaAttributesID above zero; for them the
					// tag's MetaObjRelationsID passed here is 0.
					if(tag.MetaAttributesID > 0)
					{
						component.CleanMetaObjAttrRelations(tag.MetaObjAttrRelationsID, tag.MetaObjRelationsID, tag.MetaAttributesID);
					}
					else
					{
						component.CleanComponentsByObjRel(tag.MetaObjRelationsID);
					}
				}
				else
				{
					readyForRemove = false;	
				}
			}
			return readyForRemove;
		}

		/// <summary>
		/// Runs after every clean with a fresh Component and Attribute, both pointed at the shared
		/// database.
		/// </summary>
		private void RemoveOrphans()
		{
			// Remove orphaned and invalid metadata
			Component component = new Component();
			Attribute attribute = new Attribute();
			// Find the db and delete
			component.Database = _database;
			component.RemoveInvalidRelationships();
			component.RemoveOrphanedObjects();
			component.RemoveWidowedObjects();

			attribute.Database = _database;
			attribute.RemoveOrphanedAttributes();
		}

		private void DeleteDuplicates()
		{
			Duplicates dups = new Duplicates();
			dups.Database = _database;
			dups.RemoveDuplicates();
		}


		#region Snapshot methods
		
		/// <summary>
		/// File.CreateText overwrites the file with every attribute path now in the tree, so
		/// wildcard lines added by hand are dropped from it. Those wildcards stay active in this
		/// session because _wildcards is not cleared.
		/// </summary>
		private void _preserveButton_Click(object sender, System.EventArgs e)
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // The snapshot is written to the assembly's directory, where LoadPreserveList reads it.
                string assemblyLocation = Path.GetDirectoryName(Assembly.GetAssembly(this.GetType()).Location);
                SnapShotFilePath = Path.Combine(assemblyLocation, "DBRepairPreserve.txt");
                StreamWriter sw = File.CreateText(SnapShotFilePath);
          
                _preservedPaths.Clear();
                if(sw != null && componentAttributeTree.Nodes.Count > 0)
                {
                    // Load the _preservedPaths array with the attribute paths
                    foreach(TreeNode rootNode in componentAttributeTree.Nodes)
                    {
                        PreserveAttributePaths(rootNode, "");
                    }
                }
                foreach (string path in _preservedPaths)
                {
                    sw.WriteLine(path);
                }
                sw.Close();
                MessageBox.Show("Snapshot complete", "Database cleanup:",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                lblFilePath.Visible = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Database cleanup:",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Error);
            }
            // Placed after the try block so that the cursor is reset on both success and error.
            Cursor.Current = Cursors.Default;
		}

		private void PreserveAttributePaths(TreeNode node, string path)
		{
			if(node != null)
			{
				if(path.Length > 0)
				{
					path += ".";
				}
				path += node.Text;
				
				// Recursive call
				foreach(TreeNode childNode in node.Nodes)
				{
					PreserveAttributePaths(childNode, path);
				}
				
				TreeNodeInfo tag = (TreeNodeInfo)node.Tag;
				// Only attribute nodes carry a MetaAttributesID above zero, so only attribute
				// paths are recorded, upper-cased as Remove compares them; component nodes are never written.
				if(tag.MetaAttributesID > 0)
				{
					_preservedPaths.Add(path.ToUpper());
				}
			}
		}

		/// <summary>
		/// Reading stops at the first empty line or at the end of the file, so any lines after a
		/// blank line are ignored.
		/// </summary>
		private void LoadPreserveList()
		{
			string directory = System.IO.Path.GetDirectoryName(Assembly.GetAssembly(this.GetType()).Location);
            string path = Path.Combine(directory, "DBRepairPreserve.txt");

            if (File.Exists(path))
            {
                lblFilePath.Visible = true;
                SnapShotFilePath = path;
                StreamReader reader = File.OpenText(path);
                _preservedPaths.Clear(); 
                string line = reader.ReadLine();
                while (!String.IsNullOrEmpty(line))
                {
                    // A leading "!" marks a prefix wildcard. A line holding only "!" adds an empty
                    // prefix, which matches every path.
                    if (line.StartsWith("!"))
                    {
                        _wildcards.Add(line.Substring(1).ToUpper());
                    }
                    else
                    {
                        _preservedPaths.Add(line.ToUpper());
                    }
                    line = reader.ReadLine();
                }
                reader.Close();
            }
		}

		/// <summary>
		/// Returns true if any wildcard is a prefix of the path. The loop checks every entry even
		/// after a match.
		/// </summary>
		private bool Wildcard(string path)
		{
			bool found = false;

			foreach(string wildcard in _wildcards)
			{
				if(path.StartsWith(wildcard))
					found = true;
			}

			return found;
		}

        #endregion Snapshot methods

        /// <summary>
        /// Opens the snapshot in Notepad. The link is shown only once SnapShotFilePath has been set
        /// by loading or by a snapshot.
        /// </summary>
        private void lblFilePath_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("notepad.exe", SnapShotFilePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Database cleanup:",
                                            MessageBoxButtons.OK,
                                            MessageBoxIcon.Error);
            }
        }
		#endregion
	}
	/// <summary>
	/// Tag attached to every tree node. Component nodes set only MetaObjRelationsID, attribute
	/// nodes set only the other two IDs, and any field not set stays 0.
	/// </summary>
	public class TreeNodeInfo
	{
		private int metaObjAttrRelationsID;
		private int metaObjRelationsID;
		private int metaAttributesID;
	
		public TreeNodeInfo()
		{
			
		}

		public int MetaObjAttrRelationsID
		{
			get
			{
				return metaObjAttrRelationsID;
			}
			set
			{
				metaObjAttrRelationsID = value;
			}
		}

		public int MetaObjRelationsID
		{
			get
			{
				return metaObjRelationsID;
			}
			set
			{
				metaObjRelationsID = value;
			}
		}

		public int MetaAttributesID
		{
			get
			{
				return metaAttributesID;
			}
			set
			{
				metaAttributesID = value;
			}
		}
	}
}
