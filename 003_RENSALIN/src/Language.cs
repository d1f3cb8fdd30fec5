/*
 * Loads key-to-text pairs from a .lng file into the dictionary, then translates WinForms texts by
 * using each control's current text as the key. It first looks in the entry assembly's embedded
 * resources, then in the executable's folder. The parameterless constructor takes the language
 * name from the Global/Language entry of an INI file and falls back to "de". Lines have the form
 * key=value; a missing key reads back as "#key#".
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace RENSALIN
{
	/// <summary>
	/// Language-INI-Reader
	/// </summary>
	public class Language : Dictionary<string, string>
	{
		/// <summary>
		/// Get text for control
		/// </summary>
		/// <param name="keyname">Controlname</param>
		/// <returns>Text if found</returns>
		public string this[string keyname]
		{
			// Only a getter is declared, so reads through a Language reference use this lookup
			// while entries are still added with Add; a missing key never throws.
			get
			{
				string value;
				if (TryGetValue(keyname, out value))
					return value;

				return "#" + keyname + "#";
			}
		}
		/// <summary>
		/// standard constructor
		/// language from ApplicationData
		/// </summary>
		public Language()
		{
			// The resulting path is the common application data folder plus
			// \RENSALIN\RENSALIN.ini.
			string configpath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
			configpath += "\\RENSALIN\\RENSALIN.ini";
			if (File.Exists(configpath))
				try
				{
					IniClass_Encoded ini = new IniClass_Encoded(configpath);
					string configlang = ini["Global", "Language"];
					if (configlang != null)
					{
						Common(configlang);
						// Count greater than zero is the only success test; if the configured
						// language loads nothing, control falls through to "de".
						if (Count > 0)
							return;
					}
				}
				catch
				{
				}
			// Reached when there is no INI file, no language entry, nothing loaded, or an
			// exception that the empty catch swallowed.
			Common("de");
		}
		/// <summary>
		/// Constructor
		/// local search
		/// </summary>
		/// <param name="language">Language</param>
		public Language(string language)
		{
			Common(language);
		}
		/// <summary>
		/// Constructor
		/// specific language from path
		/// </summary>
		/// <param name="path">Path of *.lng-Files</param>
		/// <param name="filename">Name of *.lng-File</param>
		public Language(string path, string filename)
		{
			Common(path, filename);
		}
		/// <summary>
		/// Searching language-files
		/// </summary>
		/// <param name="language">Lanugage</param>
		private void Common(string language)
		{
			// "en" becomes "en.lng", and a name that already ends in ".lng" is kept as it is.
			if (!language.EndsWith(".lng"))
				language += ".lng";
			System.Reflection.Assembly ass = System.Reflection.Assembly.GetEntryAssembly();
			// Matches resource names ending in "-en.lng" or ".en.lng"; only the first match is
			// read.
			foreach (string ress in ass.GetManifestResourceNames())
				if (ress.EndsWith("-" + language) || ress.EndsWith("." + language))
				{
					// Resources are decoded with Encoding.Default, while files on disk are read
					// with StreamReader's default encoding.
					Common(new StreamReader(ass.GetManifestResourceStream(ress), Encoding.Default));
					break;
				}

			// The disk is searched only when no resource supplied any entry.
			if (Count == 0)
				Common(Path.GetDirectoryName(Application.ExecutablePath), language);
		}
		/// <summary>
		/// Searching language-files
		/// </summary>
		/// <param name="path">Path</param>
		/// <param name="filename">File</param>
		private void Common(string path, string filename)
		{
			if (!filename.EndsWith(".lng"))
				filename += ".lng";
			string file = path.TrimEnd('\\') + "\\" + filename;
			Common(File.Exists(file) ? new StreamReader(file) : null);
		}
		/// <summary>
		/// read INI-File
		/// </summary>
		/// <param name="reader">StreamReader</param>
		private void Common(StreamReader reader)
		{
			// No file means a message box is shown and the dictionary is left unchanged.
			if (reader == null)
			{
				MessageBox.Show("Language-File not found", "Error");
				return;
			}
			while (!reader.EndOfStream)
			{
				try
				{
					string line = reader.ReadLine().Replace("\\r", "\r").Replace("\\n", "\n").Replace("\\t", "\t");
					if (line != null && line.Trim().Length > 0)
					{
						// Text from the first ';' or '#' onward is dropped, then the line is split
						// on its first '=' only. For example, "btnOk = OK ; x" gives key "btnOk"
						// and value " OK", which keeps its leading space.
						string[] line_p = line.Trim().Split(';', '#')[0].Split(new char[] { '=' }, 2);
						string key = line_p[0].Trim();
						// For a duplicate key the first value wins, and the later one is only
						// reported on the console.
						if (line_p.Length == 2 && key.Length > 0)
							if (ContainsKey(key))
								Console.WriteLine("Key '" + key + "' already exists");
							else
							{
								if (line_p[1].Trim().Length == 0)
									Add(key, "No Text");
								else
									Add(key, line_p[1].TrimEnd());
							}
					}
				}
				catch
				{
				}
			}
			reader.Close();
		}
		/// <summary>
		/// Change Control-Text
		/// </summary>
		/// <param name="controls">Contol-List</param>
		public void ChangeControlTexts(Control.ControlCollection controls)
		{
			if (controls == null || controls.Count == 0)
				return;
			// When the first control's parent has no parent of its own, as with a form, that
			// parent's caption is translated as well.
			if (controls[0].Parent != null && controls[0].Parent.Parent == null)
				controls[0].Parent.Text = ChangeText(controls[0].Parent.Text);

			ChangeTexts(controls);
		}
		/// <summary>
		/// Text aendern
		/// </summary>
		/// <param name="items">ToolStrip</param>
		private void ChangeTexts(ToolStripItemCollection items)
		{
			foreach (ToolStripItem item in items)
			{
				// Sub-menus are walked before the item's own text is replaced.
				if (item is ToolStripMenuItem)
					ChangeTexts((item as ToolStripMenuItem).DropDownItems);
				item.Text = ChangeText(item.Text);
			}
		}
		private void ChangeTexts(Control.ControlCollection controls)
		{
			foreach (Control c in controls)
			{
				// Matching is on the exact runtime type name, so subclasses of these controls have
				// a different name and are skipped.
				String typen = c.GetType().Name.ToLower();
				switch (typen)
				{
					case "tabpage":
					case "tabcontrol":
					case "button":
					case "checkbox":
					case "label":
					case "combobox":
					case "textbox":
					case "tablelayoutpanel":
					case "treeview":
					case "groupbox":
					case "radiobutton":
						ChangeTexts(c.Controls);
						c.Text = ChangeText(c.Text);
						break;
					case "menustrip":
						ChangeTexts((c as MenuStrip).Items);
						break;
					case "splitcontainer":
						ChangeTexts((c as SplitContainer).Panel1.Controls);
						ChangeTexts((c as SplitContainer).Panel2.Controls);
						break;
					case "datagridview":
						// Only the column headers are translated; cell contents are left alone.
						foreach (DataGridViewColumn column in (c as DataGridView).Columns)
							column.HeaderText = ChangeText(column.HeaderText);
						break;
				}
			}
		}
		/// <summary>
		/// Control-Text aendern
		/// </summary>
		/// <param name="text">Text</param>
		/// <returns>neuer Content-Text</returns>
		private string ChangeText(string text)
		{
			if (text == null)
				return null;

			// All spaces are removed, so "Save File" is looked up as "SaveFile".
			text = text.Replace(" ", "");
			if (text.Length == 0)
				return text;

			// When IsIn holds for the last character with ':' or '=', that character is left out
			// of the key and put back afterwards: "Name:" becomes this["Name"] + ":".
			if (text.Length > 1 && text[text.Length - 1].IsIn(':', '='))
				return this[text.Substring(0, text.Length - 1)] + text[text.Length - 1];

			return this[text];
		}
	}

}
