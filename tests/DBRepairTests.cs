/*
 * Runs the repair form and its command-line entry against the live database that the registry
 * names. The constructor empties the metadata tables and loads a small known tree before each
 * test. Each test then builds a form with OpenTree and drives its private controls by reflection,
 * or calls the static Main with one switch. Results are checked by flattening the tree view with
 * Text and by reading tables back through Ids and Rows. The preserve file and
 * METASYSTEMS.MDMODIFIED are reset first, so no test sees another's snapshot or modified mark.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CyviVia.ManagementSuite.Database;
using Xunit;

namespace CyviVia.ManagementSuite.DBRepair.Tests
{
	/// <summary>
	/// Runs DBRepair's jobs on the database that the registry names. Each test starts from the
	/// tree Computer(Hardware(Color),Software(Version)),Printer(Size).
	/// </summary>
	public class DBRepairTests : IDisposable
	{
		/// <summary>
		/// Get returns null when the registry key or its value is missing, and the constructor then
		/// fails on its first query.
		/// </summary>
		private CyviViaDatabase _database = CyviViaDatabase.Get();
		/// <summary>
		/// Kept beside the assembly that holds DBRepair, so the path does not depend on the current
		/// directory, which the snapshot test changes.
		/// </summary>
		private string _preservePath = Path.Combine(Path.GetDirectoryName(typeof(DBRepair).Assembly.Location), "DBRepairPreserve.txt");
		private DBRepair _form;

		public DBRepairTests()
		{
			File.Delete(_preservePath);
			// Emptying every metadata table lets each test rely on the fixed IDs inserted below.
			_database.ExecuteNonQueryP("TRUNCATE UNMODELEDDATA, METAOBJATTRRELATIONS, METAOBJRELATIONS, METAATTRIBUTES, METAOBJECTS");
			_database.ExecuteNonQueryP("UPDATE METASYSTEMS SET MDMODIFIED = NULL");
			Insert("METAOBJECTS", 2, 1, "Computer", 2, "Software", 3, "Hardware", 4, "Printer");
			Insert("METAATTRIBUTES", 2, 10, "Color", 11, "Version", 12, "Size");
			// Columns are IDN, object, parent relation: Computer 100 is a root with a NULL parent,
			// Printer 103 a root with 0, and Software 101 and Hardware 102 sit under 100.
			Insert("METAOBJRELATIONS", 3, 100, 1, DBNull.Value, 101, 2, 100, 102, 3, 100, 103, 4, 0);
			// Each row gives IDN, component relation, attribute and type: 1000 puts Version on
			// Software, 1001 Color on Hardware, 1002 Size on Printer.
			Insert("METAOBJATTRRELATIONS", 4, 1000, 101, 11, "UNMODELEDDATA", 1001, 102, 10, "UNMODELEDDATA", 1002, 103, 12, "UNMODELEDDATA");
			Insert("UNMODELEDDATA", 2, 1000, "1.0", 1001, "red", 1002, "A4");
		}

		public void Dispose()
		{
			if(_form != null)
			{
				_form.Dispose();
			}
		}

		[Fact]
		public void StartShowsCoreServerAndTree()
		{
			Assert.Equal("Computer(Hardware(Color),Software(Version)),Printer(Size)", OpenTree());
			Assert.Equal("localhost", Field<Label>("_coreServer").Text);
			Assert.True(Tree().Nodes[0].IsExpanded);
			Assert.False(Tree().Nodes[1].IsExpanded);
		}

		[Fact]
		public void CleanRemovesTheSelectedAttribute()
		{
			OpenTree();
			// The tree lists Hardware before Software, so this path reaches Color.
			Clean(Tree().Nodes[0].Nodes[0].Nodes[0]);
			Assert.Equal("Computer(Hardware,Software(Version)),Printer(Size)", Text(Tree().Nodes));
			Assert.Equal("1000,1002", Ids("METAOBJATTRRELATIONS"));
			Assert.Equal("1000:1.0,1002:A4", Rows("SELECT * FROM UNMODELEDDATA ORDER BY DATASTRING"));
			// MDMODIFIED was cleared in the constructor, so a count of 1 shows the clean marked
			// system 0 as modified.
			Assert.Equal(1, _database.ExecuteScalarP("SELECT COUNT(MDMODIFIED) FROM METASYSTEMS WHERE SYSTEM_IDN = ?", 0));
		}

		[Fact]
		public void CleanRemovesInvalidOrphanedAndWidowedMetadata()
		{
			Insert("METAOBJECTS", 2, 5, "Unused");
			Insert("METAATTRIBUTES", 2, 13, "Unused");
			// 104 is left empty, 105 names a missing object, 106 a missing parent.
			Insert("METAOBJRELATIONS", 3, 104, 2, 100, 105, 99, 0, 106, 1, 999);
			// 1003 is a modeled attribute that keeps Software; 1004 is on a missing component, 1005 names a missing attribute.
			Insert("METAOBJATTRRELATIONS", 4, 1003, 101, 12, "MODELED", 1004, 999, 11, "MODELED", 1005, 102, 99, "MODELED");
			OpenTree();
			Clean(Tree().Nodes[0].Nodes[1]);
			Assert.Equal("Computer(Hardware(Color)),Printer(Size)", Text(Tree().Nodes));
			// 104 had nothing on it, 105 and 106 pointed nowhere; 101 stays because modeled
			// relation 1003 still uses it, though the expected tree no longer lists Software.
			Assert.Equal("100,101,102,103", Ids("METAOBJRELATIONS"));
			Assert.Equal("1001,1002,1003", Ids("METAOBJATTRRELATIONS"));
			Assert.Equal("1,2,3,4", Ids("METAOBJECTS"));
			// Version lost its only relation 1000 in the clean, and 13 never had one.
			Assert.Equal("10,12", Ids("METAATTRIBUTES"));
		}

		[Fact]
		public void RemoveAllKeepsWhatThePreserveListProtects()
		{
			Insert("METAOBJECTS", 2, 5, "Scanner");
			Insert("METAOBJRELATIONS", 3, 104, 5, DBNull.Value);
			Insert("METAOBJATTRRELATIONS", 4, 1004, 104, 12, "UNMODELEDDATA");
			File.WriteAllText(_preservePath, "computer.software.version\n!Printer\n");
			RunMain("/removeall");
			// The expected result keeps only Software's Version and Printer's Size; Hardware 102
			// and Scanner 104 are gone.
			Assert.Equal("Computer(Software(Version)),Printer(Size)", OpenTree());
			Assert.Equal("100,101,103", Ids("METAOBJRELATIONS"));
		}

		[Fact]
		public void CleanDuplicatesMergesComponentsAndAttributes()
		{
			// A second Software under Computer, and a second Computer root (parent 0 where the
			// first has NULL) with a Software of its own, each Software with a Version.
			Insert("METAOBJRELATIONS", 3, 104, 2, 100, 105, 1, 0, 106, 2, 105);
			Insert("METAOBJATTRRELATIONS", 4, 1004, 104, 11, "UNMODELEDDATA", 1006, 106, 11, "UNMODELEDDATA");
			Insert("UNMODELEDDATA", 2, 1004, "2.0", 1006, "3.0");
			RunMain("/cleanduplicates");
			Assert.Equal("Computer(Hardware(Color),Software(Version)),Printer(Size)", OpenTree());
			// 105 matches 100 through COALESCE, which moves 106 under 100 and makes it a copy of
			// 101 as 104 already is; 1004 and 1006 then duplicate 1000, so their values end on
			// 1000, sorted by value text.
			Assert.Equal("1000:1.0,1000:2.0,1000:3.0,1002:A4,1001:red", Rows("SELECT * FROM UNMODELEDDATA ORDER BY DATASTRING"));
		}

		[Fact]
		public void SnapshotWritesEveryRootsAttributePathsAndProtectsThem()
		{
			string directory = Directory.GetCurrentDirectory();
			OpenTree();
			_form.Show();
			// Each tick closes one open form other than the test's own, so the modal window the
			// click opens cannot block PerformClick.
			Timer timer = new Timer();
			timer.Tick += new EventHandler(CloseMessageBox);
			timer.Start();
			// Started from another folder, the snapshot still goes where the next start reads it.
			Directory.SetCurrentDirectory(Path.GetTempPath());
			try
			{
				Field<Button>("_preserveButton").PerformClick();
			}
			finally
			{
				Directory.SetCurrentDirectory(directory);
			}
			timer.Stop();
			Assert.Equal(new string[] { "COMPUTER.HARDWARE.COLOR", "COMPUTER.SOFTWARE.VERSION", "PRINTER.SIZE" }, File.ReadAllLines(_preservePath));
			Assert.True(Field<LinkLabel>("lblFilePath").Visible);
			_form.RemoveAll();
			// Every attribute path was written to the snapshot, so RemoveAll keeps all three
			// relations.
			Assert.Equal("1000,1001,1002", Ids("METAOBJATTRRELATIONS"));
		}

		[Fact]
		public void PreservedSnapshotLinkHandsTheSnapshotToNotepad()
		{
			string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			string opened = Path.Combine(folder, "opened.txt");
			string notepad = Path.Combine(folder, "notepad.exe");
			string path = Environment.GetEnvironmentVariable("PATH");
			Directory.CreateDirectory(folder);
			// A shell script named notepad.exe placed first on PATH copies its argument to
			// opened.txt; the ':' separator and chmod mean this needs a Unix-like host.
			File.WriteAllText(notepad, "#!/bin/sh\ncp \"$1\" " + opened + "\n");
			Process.Start("chmod", "+x " + notepad).WaitForExit();
			File.WriteAllText(_preservePath, "Computer.Size\n");
			Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
			try
			{
				OpenTree();
				LinkLabel link = Field<LinkLabel>("lblFilePath");
				// OnLinkClicked is protected, so it is called by reflection to raise LinkClicked
				// as a click would.
				typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
				// The process runs on its own, so this polls up to 100 times 100 ms, ten seconds
				// in all.
				for(int x = 0; x < 100 && !File.Exists(opened); x++)
				{
					System.Threading.Thread.Sleep(100);
				}
				Assert.Equal("Computer.Size\n", File.ReadAllText(opened));
			}
			finally
			{
				Environment.SetEnvironmentVariable("PATH", path);
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void EscapeClosesTheWindow()
		{
			OpenTree();
			_form.Show();
			// ProcessDialogKey is protected; the test expects Escape to close and dispose the
			// form.
			typeof(Form).GetMethod("ProcessDialogKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, new object[] { Keys.Escape });
			Assert.True(_form.IsDisposed);
		}

		private void CloseMessageBox(object sender, EventArgs e)
		{
			foreach(Form form in Application.OpenForms)
			{
				if(form != _form)
				{
					form.Close();
					return;
				}
			}
		}

		private string OpenTree()
		{
			_form = new DBRepair();
			return Text(Tree().Nodes);
		}

		private TreeView Tree()
		{
			return Field<TreeView>("componentAttributeTree");
		}

		private void Clean(TreeNode node)
		{
			_form.Show();
			Tree().SelectedNode = node;
			Field<Button>("_cleanButton").PerformClick();
		}

		private T Field<T>(string name)
		{
			// A name that is not a non-public instance field of DBRepair makes GetField return
			// null, and GetValue then throws.
			return (T)typeof(DBRepair).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
		}

		private static void RunMain(string argument)
		{
			typeof(DBRepair).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[] { argument } });
		}

		/// <summary>
		/// The nodes as "Node(Child,Child),Node".
		/// </summary>
		private static string Text(TreeNodeCollection nodes)
		{
			string text = "";
			foreach(TreeNode node in nodes)
			{
				// Recurses into children: Hardware with child Color gives "Hardware(Color)", and
				// siblings are joined by commas.
				text += (text.Length > 0 ? "," : "") + node.Text + (node.Nodes.Count > 0 ? "(" + Text(node.Nodes) + ")" : "");
			}
			return text;
		}

		/// <summary>
		/// Inserts rows of the given number of columns, taking the values in order.
		/// </summary>
		private void Insert(string table, int columns, params object[] values)
		{
			// For 3 columns, ",," becomes ", ?, ?", giving "VALUES (?, ?, ?)".
			string sql = "INSERT INTO " + table + " VALUES (?" + new string(',', columns - 1).Replace(",", ", ?") + ")";
			// A value count that is not a multiple of columns leaves a short last row, and
			// Array.Copy throws.
			for(int x = 0; x < values.Length; x += columns)
			{
				object[] row = new object[columns];
				Array.Copy(values, x, row, 0, columns);
				_database.ExecuteNonQueryP(sql, row);
			}
		}

		/// <summary>
		/// The rows that a query returns, their columns joined by ":" and the rows by ",".
		/// </summary>
		private string Rows(string sql)
		{
			string text = "";
			foreach(DataRow row in _database.ExecuteDataSet(sql).Tables[0].Rows)
			{
				text += (text.Length > 0 ? "," : "") + string.Join(":", row.ItemArray);
			}
			return text;
		}

		private string Ids(string table)
		{
			// The table name also forms the ID column, so this serves only tables whose key is
			// named TABLE_IDN.
			return Rows(string.Format("SELECT {0}_IDN FROM {0} ORDER BY {0}_IDN", table));
		}
	}
}
