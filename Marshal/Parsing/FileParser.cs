using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Marshal.Parsing
{
	/// <summary>
	/// The base of data processors whose leaf value is exported as a file beside the xml. The
	/// processor leaves the value (bytes or text) in the leaf's own data slot; the xml then holds
	/// the name of the file, relative to the folder of the xml file, which SaveFile writes.
	/// </summary>
	public abstract class FileParser : Parser
	{
		public FileParser(Model.Leaf leaf) : base(leaf)
		{
		}

		/// <summary>
		/// The name to give the file of this row. The default is a new guid.
		/// </summary>
		public virtual string FileName(Dictionary<string, QryData> data)
		{
			return Guid.NewGuid().ToString();
		}

		/// <summary>
		/// Writes the leaf's value of this row into the directory and returns the file name
		/// relative to it. A null value writes no file and returns null. Byte arrays are written
		/// as they are, any other value as UTF-8 text.
		/// </summary>
		public virtual string SaveFile(Dictionary<string, QryData> data, string directory)
		{
			object value = data.ContainsKey(_leaf.DataID()) ? data[_leaf.DataID()].Value : null;
			if (value == null || value == DBNull.Value)
				return null;
			return WriteFile(directory, FileName(data), value is byte[] ? (byte[])value : Encoding.UTF8.GetBytes(data[_leaf.DataID()].ValueAsString(false)));
		}

		/// <summary>
		/// Writes the bytes under the name, made safe for the file system. A name already taken in
		/// the directory gets a number appended, e.g. "a.pdf" becomes "a_1.pdf".
		/// </summary>
		protected string WriteFile(string directory, string name, byte[] content)
		{
			foreach (char c in Path.GetInvalidFileNameChars())
				name = name.Replace(c, '_');
			if (string.IsNullOrWhiteSpace(name))
				name = Guid.NewGuid().ToString();

			string fileName = name;
			for (int i = 1; File.Exists(Path.Combine(directory, fileName)); i++)
				fileName = Path.GetFileNameWithoutExtension(name) + "_" + i.ToString() + Path.GetExtension(name);

			Directory.CreateDirectory(directory);
			File.WriteAllBytes(Path.Combine(directory, fileName), content);
			return fileName;
		}
	}
}
