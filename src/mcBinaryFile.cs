/*
 * Stores a file's bytes in the mcbinaryfile table and writes a stored row's bytes back out to
 * disk. Callers set the connection string through cSQLPath before either call, and ViewFile also
 * needs cSaveAs. AddFile reads the whole file into memory, then inserts a new row or overwrites
 * the bytes of an existing one, and returns that row's idkey. On a caught failure each method
 * writes to the event log, puts the exception text in cErrorMsg and returns an empty string or
 * false.
 */
using System;

namespace mcDataObject
{
	/// <summary>
	/// Summary description for mcbinaryfile.
	/// </summary>
	public class mcbinaryfile
	{
		// Private variables
		private string cSQL = "";

		// Public variables
		public string cErrorMsg = "";
		/// <summary>
		/// Output path that ViewFile creates or truncates; it must be non-empty before ViewFile is
		/// called.
		/// </summary>
		public string cSaveAs = "";

		// Constructors
		public mcbinaryfile()
		{
		}

		// Methods
		public void AddLog(string str, System.Diagnostics.EventLogEntryType type) 
		{
			using (System.Diagnostics.EventLog Log = new System.Diagnostics.EventLog())
			{
				Log.Source = "mcBinaryFile";
				Log.WriteEntry(str, type);
			}
		}

		/// <summary>
		/// An empty idkey inserts a new row under a fresh Guid; any other idkey updates only the
		/// bytes of that row, so the bound linkkey and filename are ignored. Returns the idkey as a
		/// string, or "" on failure.
		/// </summary>
		public string AddFile(string filename, string linkkey, string idkey) 
		{
			if (cSQL.Length == 0) 
			{
				cErrorMsg = "No SQL path has been set.";
				return "";
			}

			int success = 1;

			// Read the file stream
			System.Data.SqlTypes.SqlBinary binaryvalue = null;
			System.Guid linkkeyval = System.Guid.Empty;
			System.Guid idkeyval = System.Guid.Empty;
			System.IO.Stream s = null;

			try 
			{
				linkkeyval = new Guid(linkkey);
				// The same empty test is repeated when choosing INSERT or UPDATE, so a generated
				// Guid always goes with an insert. A malformed linkkey or idkey throws here and is
				// caught below.
				idkeyval = (idkey.CompareTo("") == 0) ? System.Guid.NewGuid() : new Guid(idkey);
				s = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				byte[] downloaddata = new byte[(int)s.Length];
				int fileLength = (int)s.Length;
				int offset = 0;
				// Read may return fewer bytes than asked, so the loop advances offset until the
				// file is consumed. For a 10-byte file whose first read returns 6, offset becomes
				// 6 and 4 bytes remain for the next read.
				while (fileLength > 0) 
				{
					int bytesRead = s.Read(downloaddata, offset, fileLength);
					if (bytesRead == 0)
						break;
					offset   += bytesRead;
					fileLength -= bytesRead;
				}
				binaryvalue = new System.Data.SqlTypes.SqlBinary(downloaddata);
			} 
			catch (Exception ex) 
			{
				AddLog("Error in trying to read file: " + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
				cErrorMsg = "Unable to read file: " + ex.ToString();
				success = 0;
			}
			finally
			{
				if (s != null)
					s.Close();
			}

			// Store the data into the database
			if (success == 1) 
			{
				System.Data.SqlClient.SqlConnection con = null;

				try 
				{
					con = new System.Data.SqlClient.SqlConnection(cSQL);

					// Command to store in DB (creates a new row)
					System.Data.SqlClient.SqlCommand storefile = new System.Data.SqlClient.SqlCommand();
					storefile.Connection = con;
					storefile.Parameters.Add(new System.Data.SqlClient.SqlParameter("@file", System.Data.SqlDbType.Image, binaryvalue.Length));
					storefile.Parameters["@file"].Value = binaryvalue;
					storefile.Parameters.Add(new System.Data.SqlClient.SqlParameter("@linkkey", System.Data.SqlDbType.UniqueIdentifier, 36));
					storefile.Parameters["@linkkey"].Value = linkkeyval;
					storefile.Parameters.Add(new System.Data.SqlClient.SqlParameter("@filename", System.Data.SqlDbType.Char, 60));
					// Keeps the lowercased text after the last backslash and left-pads it with
					// spaces to 60. For example, "C:\Docs\A.PDF" becomes 55 spaces followed by
					// "a.pdf". A name with no backslash is kept whole.
					storefile.Parameters["@filename"].Value = filename.ToLower().Substring(filename.LastIndexOf("\\")+1).PadLeft(60);
					storefile.Parameters.Add(new System.Data.SqlClient.SqlParameter("@idkey", System.Data.SqlDbType.UniqueIdentifier, 36));
					storefile.Parameters["@idkey"].Value = idkeyval;
					if (idkey.CompareTo("") == 0)
						storefile.CommandText = "INSERT INTO mcbinaryfile ([file], [linkkey], [filename], [idkey]) VALUES (@file, @linkkey, @filename, @idkey)";
					else
						storefile.CommandText = "UPDATE mcbinaryfile SET [file]=@file WHERE [idkey]=@idkey";
					con.Open();
					// Zero rows affected means an UPDATE found no matching idkey; throwing sends
					// it to the catch so the method returns "".
					if (storefile.ExecuteNonQuery() == 0)
						throw new Exception("No row has idkey " + idkey + ".");
					success = 1;
				}
				catch (Exception ex)
				{
					AddLog("Error in trying to store: " + ex.ToString() , System.Diagnostics.EventLogEntryType.Error);
					cErrorMsg = "Unable to execute SQL request: " + ex.ToString();
					success = 0;
				}
				finally
				{
					if (con != null)
						con.Close();
				}
			}

			if (success != 1)
				return "";

			return idkeyval.ToString();
		}

		/// <summary>
		/// Looks up the row by idkey and writes its bytes to cSaveAs; it returns true only when
		/// both steps succeed.
		/// </summary>
		public bool ViewFile(string guidstr) 
		{
			if (cSQL.Length == 0) 
			{
				cErrorMsg = "No SQL path has been set.";
				return false;
			}

			if (cSaveAs.Length == 0) 
			{
				cErrorMsg = "No filepath has been set.";
				return false;
			}

			bool success = true;
			System.Data.SqlClient.SqlConnection con = null;

			try 
			{
				con = new System.Data.SqlClient.SqlConnection(cSQL);
				System.Data.SqlClient.SqlCommand getfile = new System.Data.SqlClient.SqlCommand();
				getfile.Connection = con;
				getfile.CommandText = "SELECT [file] FROM mcbinaryfile WHERE idkey = @idkey";
				// The idkey is sent as text, so SQL Server converts it for the comparison. A
				// string it cannot convert raises an error that the outer catch reports.
				getfile.Parameters.Add(new System.Data.SqlClient.SqlParameter("@idkey", System.Data.SqlDbType.NVarChar));
				getfile.Parameters["@idkey"].Value = guidstr;

				con.Open();
				// ExecuteScalar returns null when no row matches; the outer catch reports it as a
				// SQL failure before cSaveAs is touched.
				byte[] fileContent = (byte[]) getfile.ExecuteScalar();
				if (fileContent == null)
					throw new Exception("No row has idkey " + guidstr + ".");
				
				System.IO.FileStream saveFile = null;

				try
				{
					// FileMode.Create replaces any existing file at cSaveAs. A write failure is
					// handled here, and the outer finally still closes the connection.
					saveFile  = new System.IO.FileStream(cSaveAs, System.IO.FileMode.Create, System.IO.FileAccess.Write);
					saveFile.Write(fileContent, 0, fileContent.Length);
				}
				catch (Exception ex) 
				{
					AddLog("Error in trying to create file: " + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
					cErrorMsg = "Unable to create file: " + ex.ToString();
					success = false;
				} 
				finally
				{
					if (saveFile != null)
						saveFile.Close();
				}
			}
			catch (Exception ex) 
			{
				AddLog("Error in trying to execute SQL: " + ex.ToString(), System.Diagnostics.EventLogEntryType.Error);
				cErrorMsg = "Unable to execute SQL request: " + ex.ToString();
				success = false;
			}
			finally
			{
				if (con != null)
					con.Close();
			}

			return success;
		}

		// Properties
		public string cSQLPath { set { cSQL = value; } }
	}
}
