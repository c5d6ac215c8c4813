/*
 * Holds one base table or view plus an ordered list of joins, and renders them as the text of a
 * single row source. It is built either from an XML node, whose Name, From, UserDefined and Join
 * children are matched by name ignoring case, or from one table name used as both Name and From.
 * Statement() writes the base name followed by each join's text in list order. WriteXml writes the
 * same elements back, and Clone copies the joins onto the new statement. RetrieveColumns is copied
 * only by Clone, not read or written as XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Marshal.Exporting.Harvesting
{
	/// <summary>
	/// Contains the definition of a table/view and the joins to compose them into one row set
	/// </summary>
	public class ComposedStmt
	{
		private string _name;
		private string _fromTableOrView;
		private bool _userDefined;
		/// <summary>
		/// Created at construction, so Joins is never null. Joins are added in document order,
		/// which is the order Statement() emits them.
		/// </summary>
		private List<Join> _joins = new List<Join>();
		private bool _retrieveColumns;

		public ComposedStmt(XmlNode xmlNode)
		{
			LoadXml(xmlNode);
		}
		public ComposedStmt(string tableOrView)
		{
			_name = tableOrView;
			_fromTableOrView = tableOrView;
		}
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
		public string FromTableOrView
		{
			get { return _fromTableOrView; }
			set { _fromTableOrView = value; }
		}
		public bool UserDefined
		{
			get { return _userDefined; }
			set { _userDefined = value;}
		}
		public List<Join> Joins
		{
			get{ return _joins;}
		}
		/// <summary>
		/// Flag that indicates whether columns in this composed statement should be retrieved and included in model
		/// </summary>
		public bool RetrieveColumns
		{
			get {return _retrieveColumns;}
			set {_retrieveColumns = value;}
		}
		public bool HasJoin(string tableOrView)
		{
			foreach (Join j in Joins)
			{
				// The third argument makes the match ignore case, so "Orders" matches a join on
				// "ORDERS".
				if (string.Compare(j.TableOrView, tableOrView,true)==0)
				{
					return true;
				}
			}
			return false;
		}
		public bool MustMakeAlias(string tableOrView)
		{
			// True when the name is the From table (ignoring case) or any joined table, meaning
			// the name already occurs in this statement.
			return string.Compare(FromTableOrView,tableOrView,true)==0 || HasJoin(tableOrView);
		}
		public string Statement()
		{
			string stmt = "";
			// With a null or empty From the result is "" even when joins exist. Example: From
			// "Orders" with an Inner join to "Customers" on "Orders.CustId = Customers.Id" gives
			// "Orders INNER JOIN Customers ON Orders.CustId = Customers.Id".
			if (!string.IsNullOrEmpty(FromTableOrView))
			{
				stmt = FromTableOrView;
				foreach (Join j in Joins)
				{
					stmt = stmt + " "+ j.ToString();
				}
			}
			return stmt;
		}
		public override string ToString()
		{
			return Name;
		}
		private void LoadXml(XmlNode xmlNode)
		{
			// Unknown children are skipped, and a repeated Name or From overwrites the earlier
			// one. bool.Parse accepts "true" or "false" in any case and throws FormatException
			// otherwise.
			foreach (XmlNode node in xmlNode.ChildNodes)
			{
				if (string.Compare("Name",node.LocalName,true)==0)
				{
					_name = node.InnerText;
				}
				else if (string.Compare("From",node.LocalName,true)==0)
				{
					_fromTableOrView = node.InnerText;
				}
				else if (string.Compare("UserDefined", node.LocalName, true)==0)
				{
					this.UserDefined = bool.Parse(node.InnerText);
				}
				else if (string.Compare("Join",node.LocalName,true)==0)
				{
					Joins.Add(new Join(this,node));
				}
			}
		}
        public List<string> ComposedTables()
        {
            List<string> result = new List<string>();
            // From is added even when null. Duplicate joined tables are dropped with a
            // case-sensitive Contains, unlike HasJoin, so "Orders" and "orders" both appear.
            result.Add(this.FromTableOrView);
            foreach (Join join in this.Joins)
            {
                if (!result.Contains(join.TableOrView))
                {
                    result.Add(join.TableOrView);
                }
            }
            return result;
        }
        public ComposedStmt Clone()
        {
            // Each join is rebuilt with the clone as its owner, so Join.ComposedStmt on the copy
            // points at the copy, not the source.
            ComposedStmt clone = new ComposedStmt(this.FromTableOrView);
            clone.Name = this.Name;
            clone.FromTableOrView = this.FromTableOrView;
            clone.UserDefined = this.UserDefined;
            clone.RetrieveColumns = this.RetrieveColumns;
            foreach (Join join in this.Joins)
            {
                clone.Joins.Add(new Join(clone,join.TableOrView, join.On, join.JoinType));
            }
            return clone;
        }
        public void WriteXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Marshal", "ComposedStatement","http://www.sylebex.com/Marshal");
            // Lowercasing writes "true" or "false", which LoadXml reads back with bool.Parse.
            writer.WriteElementString("Marshal", "UserDefined", "http://www.sylebex.com/Marshal",this.UserDefined.ToString().ToLower());
            writer.WriteElementString("Marshal", "Name", "http://www.sylebex.com/Marshal", this.Name);
            writer.WriteElementString("Marshal", "From","http://www.sylebex.com/Marshal", this.FromTableOrView);
            foreach (Join join in this.Joins)
            {
                join.WriteXml(writer);
            }
            writer.WriteEndElement();
        }
		/// <summary>
		/// Joins one table to the rest of the join statement
		/// </summary>
		public class Join
		{
			private ComposedStmt _stmt;
			private string _tableOrView;
			private string _on;
			private EJoinType _type;
			public Join(ComposedStmt stmt, XmlNode xmlNode)
			{
				this._stmt = stmt;
				LoadXml(xmlNode);
			}
			public Join(ComposedStmt stmt, string tableOrView, string joinOn, EJoinType type)
			{
				this._stmt = stmt;
				this._tableOrView = tableOrView;
				this._on = joinOn;
				this._type = type;
			}
			public ComposedStmt ComposedStmt
			{
				get{return _stmt;}
			}
						
			public string TableOrView
			{
				get {return _tableOrView; }
			}
			public string On
			{
				get {return _on;}
			}
			public EJoinType JoinType
			{
				get{return _type;}
			}
			public string JoinTypeAsString
			{
				// Every JoinType other than Inner renders as a left outer join.
				get { return (_type == EJoinType.Inner) ? "INNER JOIN" : "LEFT OUTER JOIN"; }
			}
			public override string ToString()
			{
				string stmt = "";
				// A null table gives "". An empty table with On "a = b" still gives " ON a = b",
				// and a null On adds nothing.
				if (_tableOrView != null)
				{
					stmt = stmt + (!string.IsNullOrEmpty(TableOrView) ? JoinTypeAsString + " " + TableOrView : "") + 
						(!string.IsNullOrEmpty(On) ? " ON " : "") + On;
				}
				return stmt;
			}
			private void LoadXml(XmlNode xmlNode)
			{
				foreach (XmlNode node in xmlNode.ChildNodes)
				{
					if (string.Compare("TableOrView",node.LocalName,true)==0)
					{
						this._tableOrView = node.InnerText;
					}
					else if (string.Compare("On",node.LocalName,true)==0)
					{
						this._on = node.InnerText;
					}
					else if (string.Compare("Type",node.LocalName,true)==0)
					{
						// Enum.Parse here matches case and throws ArgumentException on an unknown
						// name. A missing Type element leaves the enum's default value.
						this._type = (EJoinType) Enum.Parse(typeof(EJoinType),node.InnerText);
					}
				}
			}
            public void WriteXml(XmlTextWriter writer)
            {
                writer.WriteStartElement("Marshal", "Join","http://www.sylebex.com/Marshal");
				writer.WriteElementString("Marshal", "TableOrView", "http://www.sylebex.com/Marshal", this.TableOrView);
				writer.WriteElementString("Marshal", "On", "http://www.sylebex.com/Marshal", this.On);
				// The enum's name is written so that Enum.Parse in LoadXml can read it back.
				writer.WriteElementString("Marshal", "Type", "http://www.sylebex.com/Marshal", this.JoinType.ToString());
                writer.WriteEndElement();
            }
		}
	}
}
