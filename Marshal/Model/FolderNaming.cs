/*
 * Describes one level of an output folder hierarchy, and links levels into a single chain through
 * Child and Parent. Each level names its folder from a column of the current data row.
 * CreateFolder walks the chain from the top: each enabled level creates its directory under the
 * path it receives and passes that directory to its child, so the returned path is the deepest
 * folder. The chain is loaded from and written to nested FolderNaming elements and copied level by
 * level. It is edited in a tree view whose context menu adds or deletes the single child.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

namespace Marshal.Model
{
    public class FolderNaming : NamingBase
    {

        private FolderNaming _parent;
        private FolderNaming _child;

        public FolderNaming(Structure structure) : base(structure)
        {
        }

        /// <summary>
        /// Copies the base settings and MapFolders, then rebuilds the child chain recursively with
        /// new instances, so the copy shares no levels with the source.
        /// </summary>
        public FolderNaming(FolderNaming folderNaming) : base(folderNaming)
        {
            MapFolders = folderNaming.MapFolders;
            if (folderNaming.Child != null)
            {
                Add(new FolderNaming(folderNaming.Child));
            }
        }

        public FolderNaming(Structure structure, XmlNode xmlNode) : base(structure)
        {
            LoadXml(xmlNode);
        }

        /// <summary>
        /// Base settings load first. Each nested FolderNaming element becomes the child through
        /// Add, so if several appear only the last stays attached. bool.Parse accepts true or false
        /// in any letter case and throws on anything else.
        /// </summary>
        protected override void LoadXml(XmlNode xmlNode)
        {
            base.LoadXml(xmlNode);
            foreach (XmlNode childNode in xmlNode.ChildNodes)
            {
                if (string.Compare("FolderNaming", childNode.LocalName, true) == 0)
                {
                    Add(new FolderNaming(this.Structure, childNode));
                }
                else if (string.Compare("MapFolders", childNode.LocalName, true) == 0)
                {
                    MapFolders = bool.Parse(childNode.InnerText);
                }
            }
        }

        /// <summary>
        /// Writes MapFolders in lowercase and nests the child's element inside this one, which is
        /// the shape LoadXml reads back recursively.
        /// </summary>
        public override void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "FolderNaming", "http://www.sylebex.com/Marshal");
            base.WriteXml(writer);
            writer.WriteElementString("Marshal", "MapFolders", "http://www.sylebex.com/Marshal", MapFolders.ToString().ToLower());
            if (Child != null)
            {
                Child.WriteXml(writer);
            }
            writer.WriteEndElement();
        }


        [Browsable(false)]
        public FolderNaming Child { get { return _child; } set { _child = value; } }
        [Browsable(false)]
        public FolderNaming Parent { get { return _parent; } set { _parent = value; } }

        [DisplayName("Map folders")]
        [Category("A - Basic configuration")]
        [Description("Splits the column value on / and \\ and created a folder structure based on the result.")]
        [RefreshProperties(RefreshProperties.All)]
        public bool MapFolders { get; set; }




        /// <summary>
        /// A disabled level returns path unchanged, and the child chain is then not visited either.
        /// Otherwise the folder value is read from data under the lowercased ColumnName and
        /// HTML-decoded; it is empty when the column is missing.
        /// </summary>
        public string CreateFolder(string path, Dictionary<string, QryData> data)
        {
            // Create folders and return absolute path of last sub folder
            string res = path;

            if (Enabled)
            {
                string val = !String.IsNullOrEmpty(ColumnName.ToLower()) && data.ContainsKey(ColumnName.ToLower()) ? NamingBase.HtmlDecode(data[ColumnName.ToLower()].ValueAsString(true)) : "";

                List<string> subPath = new List<string>();

                // A MaxNameLength of zero or less falls back to 32. With that fallback, a
                // 40-character formatted name is cut to its first 32 characters, trimmed and made
                // safe again.
                int maxLen = MaxNameLength > 0 ? MaxNameLength : 32;

                // If we should map subfolders from the input
                foreach (string curElement in MapFolders ? val.Split('\\', '/') : new string[] { CustomSafeName(val, !String.IsNullOrEmpty(DefaultColumnValue) ? DefaultColumnValue : "0_Unspecified", NamingMode.Directory) })
                {
                    // With MapFolders, the value is split on both kinds of slash and each piece
                    // becomes a nested folder, so North/Sales gives two levels. Otherwise the
                    // whole value is made safe as one folder name. In both cases
                    // DefaultColumnValue, or 0_Unspecified, is the fallback. Each piece fills {0}
                    // of NameFormat. {1} is a counter for the path built so far, {2} the current
                    // time and {3} a new GUID. GetCounter is told whether {1} appears in the
                    // format at all.
                    string name = CustomSafeName(
                        string.Format(NameFormat, curElement, GetCounter(Path.Combine(path, Path.Combine(subPath.ToArray())), Regex.Match(NameFormat, @"\{1\}").Success), DateTime.Now, Guid.NewGuid().ToString()),
                        !String.IsNullOrEmpty(DefaultColumnValue) ? DefaultColumnValue : "0_Unspecified",
                        NamingMode.Directory);

                    if (name.Length > maxLen)
                    {
                        name = SafeName(name.Substring(0, maxLen).Trim(), !String.IsNullOrEmpty(DefaultColumnValue) ? DefaultColumnValue : "0_Unspecified", NamingMode.Directory, true);
                    }

                    subPath.Add(name);
                }
                string absPath = Path.Combine(path, Path.Combine(subPath.ToArray()));
                // An existing folder is reused when an enabled child follows, because the child
                // level still separates the output.
                if (!Directory.Exists(absPath))
                {
                    Directory.CreateDirectory(absPath);
                }
                else if (Child == null || !Child.Enabled)
                {
                    // There's no child folder to guarantee uniqueness. Make sure that the absolute path is unique
                    absPath = string.Format("{0}_{1:000000}", absPath, GetFallbackCounter(absPath, true));
                    // The fallback counter is padded to six digits, so Report becomes
                    // Report_000007 for a counter of 7. If that name is taken too, the last
                    // segment is replaced by a GUID and the folder is created there.
                    if (!Directory.Exists(absPath))
                    {
                        Directory.CreateDirectory(absPath);
                    }
                    else
                    {
                        // Try to fallback on guid style names if collission
                        subPath[subPath.Count - 1] = Guid.NewGuid().ToString();
                        absPath = Path.Combine(path, Path.Combine(subPath.ToArray()));
                        Directory.CreateDirectory(absPath);
                    }
                }

                // The child nests inside the folder just made, and the deepest folder its chain
                // creates is returned.
                res = Child != null ? Child.CreateFolder(absPath, data) : absPath;
            }
            return res;
        }

        public void Add(FolderNaming fn)
        {
            // Makes fn the only child and sets its back link; any previous child is replaced.
            Child = fn;
            fn.Parent = this;
        }

        public void RemoveChild()
        {
            // Detaching the child also drops every level below it, since they hang off the child.
            if (Child != null)
            {
                Child.Parent = null;
                Child = null;
            }
        }

        public string ImageKey()
        {
            if (!Enabled) { return "folder_red.png"; }
            return "folder.png";
        }

        /// <summary>
        /// Previews this level's name with ColumnName in place of the value and 123 as the counter.
        /// Any exception from string.Format, such as a malformed NameFormat, gives an empty string
        /// instead.
        /// </summary>
        public string FolderName()
        {
            try
            {
                return string.Format(NameFormat, ColumnName, 123, DateTime.Now, Guid.NewGuid().ToString());
            }
            catch (Exception)
            {
            }
            return "";
        }

        /// <summary>
        /// Joins the previews of this level and the enabled levels below it with backslashes. A
        /// disabled child ends the path and hides any levels under it.
        /// </summary>
        public string FolderPath()
        {
            if (Structure == null)
            {
                return "Not Initialized";
            }
            return FolderName() + ((Child != null && Child.Enabled) ? "\\" + Child.FolderPath() : "");
        }

        public override String DisplayName()
        {
            return FolderPath();
        }

        public override string ToString()
        {
            if (Structure == null)
            {
                return "Not Initialized";
            }

            return ColumnName;
        }

        /// <summary>
        /// Offers New Folder only on a node without subnodes, since a level holds at most one
        /// child. Offers Delete only on a node with a parent, so the top level stays. The separator
        /// appears only when both items are present.
        /// </summary>
        public ContextMenu GetContextMenu(TreeNode tn)
        {
            ContextMenu cm = new ContextMenu();

            int index = 0;

            if (tn.Nodes.Count == 0)
            {
                MenuItem miNewChild = new MenuItem();
                miNewChild.Index = index++;
                miNewChild.Text = "New Folder";
                miNewChild.Tag = tn;
                miNewChild.Click += new EventHandler(ContextMenuItem_Click);
                cm.MenuItems.Add(miNewChild);
            }

            if (tn.Parent != null)
            {
                if (tn.Nodes.Count == 0)
                {
                    cm.MenuItems.Add("-");
                }
                MenuItem miDelete = new MenuItem();
                miDelete.Index = index++;
                miDelete.Text = "Delete";
                miDelete.Tag = tn;
                miDelete.Click += new EventHandler(ContextMenuItem_Click);
                cm.MenuItems.Add(miDelete);
            }


            return cm;
        }

        /// <summary>
        /// Handles both items by their lowercased text. The tree node travels in the menu item's
        /// Tag, and that node's own Tag must hold a FolderNaming.
        /// </summary>
        protected void ContextMenuItem_Click(object sender, EventArgs e)
        {
            MenuItem mi = sender as MenuItem;
            if (mi != null && mi.Tag != null && mi.Tag.GetType() == typeof(TreeNode))
            {
                TreeNode tn = mi.Tag as TreeNode;
                if (tn.Tag != null && tn.Tag is FolderNaming)
                {
                    switch (mi.Text.ToLower())
                    {
                        #region NEW FOLDER
                        case "new folder":
                            {
                                // The new level is attached to this instance and shown as a
                                // subnode, which becomes the selected node.
                                FolderNaming fn = new FolderNaming(this.Structure);
                                Add(fn);
                                TreeNode tnNew = new TreeNode(fn.ToString());
                                tnNew.Tag = fn;
                                tn.Nodes.Add(tnNew);
                                tn.TreeView.SelectedNode = tnNew;
                            }
                            break;
                        #endregion
                        #region DELETE
                        case "delete":
                            {
                                TreeNode tnParent = tn.Parent;
                                // After confirmation, the node's level is detached from its
                                // parent's level, which also drops any levels below it, and then
                                // the node leaves the tree.
                                if (tnParent != null &&
                                    tnParent.Tag != null &&
                                    tnParent.Tag is FolderNaming &&
                                    MessageBox.Show("Do you want to delete \"" + tn.Text + "\"", "Confirm Delete", MessageBoxButtons.YesNo) == DialogResult.Yes
                                    )
                                {

                                    (tnParent.Tag as FolderNaming).RemoveChild();
                                    tnParent.Nodes.Remove(tn);
                                }
                            }
                            break;
                        #endregion
                        default:
                            break;
                    }
                }
            }
        }
    }
}
