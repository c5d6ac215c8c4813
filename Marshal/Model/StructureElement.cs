using System;
using System.Windows.Forms;
using System.Xml;

namespace Marshal.Model
{
	/// <summary>
	/// Base of every node in a model: its element name, namespace, export flag and creation kind,
	/// its parent, and the UpdateForm event that changes bubble up through to the editor.
	/// </summary>
	public abstract class StructureElement
	{
		protected StructureElement _parent;
		/// <summary>
		/// Stands in for the column name as the data key of an element that has none.
		/// </summary>
		protected string _id = Guid.NewGuid().ToString();
		protected Namespace _namespace;
		private string _xmlElement;
		private bool _xmlExport = true;
		private eCreation _creation = eCreation.Auto;
		private string _description;

		public event UpdateFormHandler UpdateForm;

		public virtual void OnUpdateForm(string action, object sender)
		{
			if (UpdateForm != null)
				UpdateForm(action, sender);
		}

		#region Properties

		/// <summary>
		/// A rename is passed to XmlElementChange before the form update, so the elements that
		/// refer to the old name can follow.
		/// </summary>
		public string XmlElement
		{
			get { return _xmlElement; }
			set
			{
				string oldVal = _xmlElement;
				_xmlElement = value;
				if (string.Compare(oldVal, value) != 0)
					XmlElementChange(oldVal, value);
				OnUpdateForm("CStructureElement.XmlElement.Set", this);
			}
		}

		public bool XmlExport
		{
			get { return _xmlExport; }
			set
			{
				_xmlExport = value;
				OnUpdateForm("CStructureElement.XmlExport.Set", this);
			}
		}

		public eCreation Creation
		{
			get { return _creation; }
			set
			{
				_creation = value;
				OnUpdateForm("CStructureElement.Creation.Set", this);
			}
		}

		public string Description
		{
			get { return _description; }
			set
			{
				_description = value;
				OnUpdateForm("CStructureElement.Description.Set", this);
			}
		}

		[System.ComponentModel.Browsable(false)]
		public Namespace Namespace
		{
			get { return _namespace; }
			set
			{
				_namespace = value;
				OnUpdateForm("CStructureElement.Namespace.Set", this);
			}
		}

		public string Prefix
		{
			get { return _namespace == null ? null : _namespace.Prefix; }
		}

		public string NamespaceUri
		{
			get { return _namespace == null ? null : _namespace.Uri; }
		}

		[System.ComponentModel.Browsable(false)]
		public StructureElement Parent
		{
			get { return _parent; }
			set { _parent = value; }
		}

		#endregion

		#region Navigation

		/// <summary>
		/// The Structure at the top of the tree, or null when the top element is not a Structure.
		/// </summary>
		public Structure FindRoot()
		{
			StructureElement el = this;
			while (el.Parent != null)
				el = el.Parent;
			return el as Structure;
		}

		/// <summary>
		/// The nearest ancestor, not this element itself, that is of the given type or derives
		/// from it; null when there is none.
		/// </summary>
		public StructureElement FindFirstParent(Type type)
		{
			for (StructureElement el = Parent; el != null; el = el.Parent)
				if (type.IsInstanceOfType(el))
					return el;
			return null;
		}

		public QueryElement FindParentQueryElement()
		{
			return FindFirstParent(typeof(QueryElement)) as QueryElement;
		}

		/// <summary>
		/// The element names from the root down to this element, joined by separator, e.g.
		/// "Tops/Order/Line".
		/// </summary>
		public string ModelPath(string separator)
		{
			return (Parent != null ? Parent.ModelPath(separator) + separator : "") + XmlElement;
		}

		/// <summary>
		/// The namespaces declared on this element and on every container above it, nearest first,
		/// so a prefix lookup finds the innermost declaration.
		/// </summary>
		public NamespaceManager AggregateNamespaces()
		{
			NamespaceManager aggregated = new NamespaceManager();
			for (StructureElement el = this; el != null; el = el.Parent)
				if (el is ContainerElement)
					foreach (Namespace ns in (el as ContainerElement).NamespaceManager.Namespaces)
						aggregated.Namespaces.Add(ns.Clone());
			return aggregated;
		}

		#endregion

		#region Overridables

		public virtual void WriteXml(XmlTextWriter writer)
		{
		}

		public virtual string NodeStatusToolTip()
		{
			if (!Globals.IsValidXmlElementName(XmlElement))
				return "The element name is not valid";
			return "";
		}

		public virtual eNodeStatus NodeStatus()
		{
			if (!XmlExport)
				return eNodeStatus.Red;
			else if (!string.IsNullOrEmpty(NodeStatusToolTip()))
				return eNodeStatus.Yellow;
			else if (Creation != eCreation.Auto)
				return eNodeStatus.Blue;
			return eNodeStatus.Green;
		}

		public virtual string NodeImage()
		{
			return "";
		}

		public virtual StructureElement FindErrors()
		{
			return string.IsNullOrEmpty(NodeStatusToolTip()) ? null : this;
		}

		public virtual void UpdateRelations(string oldVal, string newVal)
		{
		}

		public virtual void UpdateConditions(string oldVal, string newVal)
		{
		}

		public virtual void UpdateColumnBindings(string oldVal, string newVal)
		{
		}

		public abstract void UpdateImportStatements(string oldVal, string newVal);

		public virtual void XmlElementChange(string oldVal, string newVal)
		{
		}

		public virtual void RemoveRelations(Leaf lf)
		{
		}

		public abstract void LoadTree(TreeNodeCollection parentCollection);

		#endregion
	}
}
