/*
 * PlaceHolder is a container that groups queries and nested placeholders under one XML element
 * without a query of its own. It loads its children recursively from a definition node, writes
 * them back in the same vocabulary, and searches them depth-first for errors. Column-rename
 * updates arriving from a leaf are pushed down through its child queries' relations, conditions,
 * parent-harvested leaves and ParentParser bindings, then recursively into nested placeholders.
 */
namespace Marshal.Model
{
	using System;
	using System.Xml;
	
	public class PlaceHolder : ContainerElement
	{
		public PlaceHolder() 
		{
			RegisterListEventHandlers();
		}
		
		/// <summary>
		/// Handlers are registered before LoadXml, so each Add during loading raises OnUpdateForm.
		/// </summary>
		public PlaceHolder(ContainerElement parent, XmlNode xmlNode)
		{
			_parent = parent;
			RegisterListEventHandlers();
			LoadXml(xmlNode);
		}
		
		private void RegisterListEventHandlers()
		{
			// Adding or removing any child raises the same refresh as a property change.
			Children.ItemAdded += this.OnUpdateForm;
			Children.ItemRemoved += this.OnUpdateForm;
		}

		/// <summary>
		/// Child Query and PlaceHolder elements are built with this as their parent and added in
		/// document order, which recurses through nested placeholders. Unknown elements are
		/// ignored.
		/// </summary>
		private void LoadXml(XmlNode xmlNode)
		{
			foreach (XmlNode node in xmlNode.ChildNodes)
			{
				if (string.Compare("XmlElement", node.LocalName, true) == 0)
					XmlElement = node.InnerText;
				
				else if (string.Compare("Description", node.LocalName, true) == 0)
					Description = node.InnerText;
				
				else if (string.Compare("XmlExport", node.LocalName, true) == 0)
					XmlExport = Boolean.Parse(node.InnerText);
				
				else if (string.Compare("Prefix", node.LocalName, true) == 0)
				{
					// As in Leaf, an existing Namespace wins, an empty prefix falls back to the
					// root's prefix, and an unknown prefix gives an empty Namespace.
					if (this.Namespace == null)
					{
						Namespace namespc = AggregateNamespaces().GetNamespaceByPrefix(string.IsNullOrEmpty(node.InnerText) ? FindRoot().Prefix : node.InnerText);
						this.Namespace = namespc == null ? new Namespace() : namespc;
					}
				}
				
				else if (string.Compare("Creation", node.LocalName, true) == 0)
					Creation = (eCreation)Enum.Parse(typeof(eCreation), node.InnerText);
				
				else if (string.Compare("Query", node.LocalName, true) == 0)
					Add(new Query(this, node));

				else if (string.Compare("PlaceHolder", node.LocalName, true) == 0)
					Add(new PlaceHolder(this, node));
				
				else if (string.Compare("Namespace", node.LocalName, true) == 0)
					Namespace = new Namespace(node);
				
				else if (string.Compare("Namespaces", node.LocalName, true) == 0)
					NamespaceManager = new NamespaceManager(node);
				
				else if (string.Compare("Condition", node.LocalName, true) == 0)
					Condition = new Condition(this, node);
			}
		}
		
		/// <summary>
		/// Writes the namespace manager, namespace and condition before the children, in Children
		/// order; LoadXml accepts these elements in any order.
		/// </summary>
		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal", "PlaceHolder", "http://www.sylebex.com/Marshal");
			
			writer.WriteElementString("Marshal", "XmlElement", "http://www.sylebex.com/Marshal", XmlElement);
			writer.WriteElementString("Marshal", "XmlExport", "http://www.sylebex.com/Marshal", XmlExport.ToString().ToLower());
			writer.WriteElementString("Marshal", "Creation", "http://www.sylebex.com/Marshal", Creation.ToString());
			writer.WriteElementString("Marshal", "Description", "http://www.sylebex.com/Marshal", Description);
			
			NamespaceManager.WriteXml(writer);
			Namespace.WriteXml(writer);
			Condition.WriteXml(writer);
			
			foreach (StructureElement elem in Children)
				elem.WriteXml(writer);
			
			writer.WriteEndElement();
		}
		
		public override string NodeStatusToolTip()
		{
			if (!Globals.IsValidXmlElementName(XmlElement))
				return "The element name is not valid";
			
			return "";
		}
		
		public override eNodeStatus NodeStatus()
		{
			if (!XmlExport)
				return eNodeStatus.Red;
			else if (!string.IsNullOrEmpty(NodeStatusToolTip()))
				return eNodeStatus.Yellow;
			else if (Creation != eCreation.Auto)
				return eNodeStatus.Blue;
			else
				return eNodeStatus.Green;
		}
		
		public override string NodeImage()
		{
			if (!string.IsNullOrEmpty(NodeStatusToolTip()))
				return XmlExport ? "placeholder_yellow.png" : "placeholder_yellow_error.png";
			else if (Creation != eCreation.Auto)
				return XmlExport ? "placeholder_blue.png" : "placeholder_blue_error.png";
			else
				return XmlExport ? "placeholder_green.png" : "placeholder_green_error.png";
		}
		
		/// <summary>
		/// Depth-first search: this element first, then each query, then each nested placeholder.
		/// The first element with a problem is returned.
		/// </summary>
		public override StructureElement FindErrors()
		{
			if (!string.IsNullOrEmpty(NodeStatusToolTip()))
				return this;
			
			foreach (Query subquery in Queries)
			{
				StructureElement found = subquery.FindErrors();
				if (found != null) 
					return found;
			}
			
			foreach (PlaceHolder placeholder in PlaceHolders)
			{
				StructureElement found = placeholder.FindErrors();
				if (found != null) 
					return found;
			}
			
			return null;
		}
		
		/// <summary>
		/// Only child queries harvested by ParentHarvester rename their leaves' own column names,
		/// and ChangeColumnName touches only leaves whose name equals oldVal. ParentParser bindings
		/// in every child query are updated, complementing Leaf.UpdateColumnBindings, which skips
		/// them.
		/// </summary>
		public override void UpdateColumnBindings(string oldVal, string newVal)
		{
			foreach (Query child in Queries)
			{
				// For Parent Harvesting we need to update the binding as well as the harvesting
				// column on the descendent leaves, since those leaves could be in any query
				// not just the immediate one.
				if (child.Harvester != null && child.Harvester is Marshal.Exporting.Harvesting.Parent.ParentHarvester)
					foreach (Leaf leaf in child.Leaves)
						leaf.ChangeColumnName(oldVal, newVal);
				
				foreach (Leaf leaf in child.Leaves)
					if (leaf.Parser != null && leaf.Parser is Marshal.Parsing.ParentParser)
						leaf.Parser.UpdateSourceColumn(oldVal, newVal);
			}
			
			// Iterate over all of the placeholders and update the 
			// relationship and condition values as needed.
			foreach (PlaceHolder child in PlaceHolders)
				child.UpdateColumnBindings(oldVal, newVal);
		}
		
		/// <summary>
		/// Matching ignores case, unlike Leaf.ChangeColumnName, so "OrderId" here matches oldVal
		/// "orderid".
		/// </summary>
		public override void UpdateRelations(string oldVal, string newVal)
		{
			// Iterate over all of the queries and update the 
			// relationship and condition values as needed.
			foreach (Query query in Queries)
			{
				foreach (RelationNode relationNode in query.Relation.Nodes)
				{
					if (string.Compare(relationNode.ParentColumnName, oldVal, true) == 0)
						relationNode.ParentColumnName = newVal;
				}
			}

			// Iterate over all of the placeholders and update the 
			// relationship and condition values as needed.
			foreach (PlaceHolder child in PlaceHolders)
				child.UpdateRelations(oldVal, newVal);
		}
		
		/// <summary>
		/// Rewrites condition column names in child queries with the same case-insensitive match,
		/// then recurses into nested placeholders.
		/// </summary>
		public override void UpdateConditions(string oldVal, string newVal)
		{
			// Iterate over all of the queries and update the 
			// relationship and condition values as needed.
			foreach (Query query in Queries)
			{
				foreach (ConditionNode condnode in query.Condition.Nodes)
				{
					if (string.Compare(condnode.ColumnName, oldVal, true) == 0)
						condnode.ColumnName = newVal;
				}
			}
			
			// Iterate over all of the placeholders and update the 
			// relationship and condition values as needed.
			foreach (PlaceHolder child in PlaceHolders)
				child.UpdateConditions(oldVal, newVal);
		}
	}
}
