/*
 * Holds the root node of an export model, either built with defaults or rebuilt from a saved XML
 * node, and writes it back as XML. It also reports the node's validation state for display.
 * Loading walks the node's child elements by case-insensitive local name: it sets properties, adds
 * Query, PlaceHolder and Leaf children, and keeps legacy database settings in locals. After that
 * loop, version checks may turn automatic blob leaves into generated file sections and may replace
 * the harvester with an ODBC one built from those locals. Most setters call OnUpdateForm, and list
 * add and remove events go there too, so listeners see each change. NodeStatus, NodeImage and
 * FindErrors all rest on the messages from NodeStatusToolTip.
 */
using System;
using System.Xml;
using System.Reflection;
using Marshal.Exporting;
using Marshal.Exporting.Harvesting;

namespace Marshal.Model
{
	/// <summary>
	/// The top element of the model tree, extending QueryElement with document-level settings such
	/// as the root element, embedding flags, naming rules, namespaces and custom code.
	/// </summary>
	public class Structure : QueryElement
	{
		/// <summary>
		/// Registered with the empty DefaultModelPrefix in the namespace manager by the default
		/// constructor, and used again for the model's own Namespace.
		/// </summary>
		public const string DefaultModelNamespace = "http://software.example/Marshal/Custom/Export";
		public const string DefaultModelPrefix = "";
		/// <summary>
		/// Starting value of _xmlRootElement; LoadXml overwrites it only when the saved model has
		/// an XmlRootElement element.
		/// </summary>
		public const string DefaultRootElement = "Tops";
		private bool _embedBinaries = false;
		private bool _embedStructure = false;
		private StructureInfo _structureInfo = null;
		private FolderNaming _folderNaming = null;
		private FileNaming _fileNaming = null;

		private string _xmlRootElement = DefaultRootElement;
		/// <summary>
		/// Starts false, but the default constructor sets it true; a model loaded from XML stays
		/// false unless it contains a UseXMLSchemaInstance element.
		/// </summary>
		private bool _useXMLSchemaInstance = false;
		/// <summary>
		/// Like _useXMLSchemaInstance, the default constructor turns this on, while the XML
		/// constructor leaves it false unless an Ordered element says otherwise. It has no public
		/// setter.
		/// </summary>
		private bool _ordered = false;

		/// <summary>
		/// Owned by this structure; both constructors make sure it is not null, because WriteXml
		/// calls it without a check.
		/// </summary>
		public XmlDocType XmlDocType {
			get {
				return _xmlDocType;
			}
			set {
				_xmlDocType = value;
				OnUpdateForm("Structure.XmlDocType.Set",this);
			}
		}

		/// <summary>
		/// Starts as the running assembly's version and is replaced by a MarshalLibrary element
		/// when loading. A saved model without that element is therefore treated as current by the
		/// version checks at the end of LoadXml.
		/// </summary>
		private string _loadedModelVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
		XmlDocType _xmlDocType = null;
		private bool _exportEmbedHeader = false;
		/// <summary>
		/// Created here so that WriteXml has an object to write even when the loaded XML lacks the
		/// matching element; LoadXml replaces it if the element is present.
		/// </summary>
		private ExportHeader _exportHeader = new ExportHeader();
		private CustomParserCode _customParserCode = new CustomParserCode();
		private CustomHarvesterCode _customHarvesterCode = new CustomHarvesterCode();
		private string _xslt = "";
		private ModelParameters _modelParameters = new ModelParameters();
	
		/// <summary>
		/// Builds a new, empty model with default naming rules, namespaces and doc type.
		/// </summary>
		public Structure() : base()
		{
			// Both constructors call this first, before any model state is built.
			Engine.VerifyLicense();
			_structureInfo = new StructureInfo();
			_folderNaming = new FolderNaming(this);
			_fileNaming = new FileNaming(this);
			_useXMLSchemaInstance = true;
			_ordered = true;
			// _namespaceManager is inherited; it receives the default model namespace and the
			// xlink namespace here, while a loaded model gets them only from its XML.
			_namespaceManager.Add(DefaultModelNamespace,DefaultModelPrefix);
			_namespaceManager.AddXlinkNamespace();
            _namespace = new Namespace(DefaultModelNamespace, DefaultModelPrefix);
			_xmlDocType = new XmlDocType(this);
			// Attached last here, after the defaults exist, so list changes from then on are
			// forwarded to OnUpdateForm.
			RegisterListEventHandlers();
		}

		/// <summary>
		/// Rebuilds a model from a saved node and then fills in any part the XML did not supply.
		/// </summary>
		public Structure(XmlNode xmlNode) : base()
		{
			Engine.VerifyLicense();
			// Attached before LoadXml, so ItemAdded events raised while loading reach OnUpdateForm
			// as well.
			RegisterListEventHandlers();
			LoadXml(xmlNode);
			// These fallbacks go through the notifying setters, except XmlDocType, which is set on
			// the field. The fallback Namespace is built without the default URI or prefix.
			if (this.FolderNaming == null)
				this.FolderNaming = new FolderNaming(this);
			if (this.FileNaming == null)
				this.FileNaming = new FileNaming(this);
			if (this.StructureInfo == null)
				this.StructureInfo = new StructureInfo();
			if (this.Namespace == null)
				this.Namespace = new Namespace();
			if (this.XmlDocType == null)
				_xmlDocType = new XmlDocType(this);
		}


		private void RegisterListEventHandlers()
		{
			Children.ItemAdded+= new UpdateFormHandler(OnUpdateForm);
			Children.ItemRemoved += new UpdateFormHandler(OnUpdateForm);
		}

		/// <summary>
		/// Reads one saved structure node. Unknown child elements are ignored, and when an element
		/// name repeats, the later one wins.
		/// </summary>
		private void LoadXml(XmlNode xmlNode)
		{
			// Legacy database settings are only collected here; they are used after the loop, and
			// only when the version check asks for a harvester upgrade.
			string where = null;
			string group = null;
			Marshal.Exporting.Harvesting.ComposedStmt composed = null;
			string connectionString = null;
			string orderBy = null;
			// Default query timeout in seconds for the legacy harvester; also the fallback when
			// QueryTimeout cannot be parsed.
			int timeout = 30;
            foreach (XmlNode node in xmlNode.ChildNodes)
			{
				// Matching uses LocalName with ignoreCase true, so the element's prefix and letter
				// case do not matter.
				if (string.Compare("MarshalLibrary", node.LocalName, true) == 0)
				{
					_loadedModelVersion = node.InnerText;
				}
				else if (string.Compare("XmlElement", node.LocalName, true) == 0)
				{
					XmlElement = node.InnerText;
				}
				else if (string.Compare("Description", node.LocalName, true) == 0)
				{
					Description = node.InnerText;
				}
				else if (string.Compare("SleepTimeMs", node.LocalName, true) == 0)
				{
					// Convert.ToInt32 throws for non-numeric text, which ends the whole load with
					// an exception.
					SleepTimeMs = Convert.ToInt32(node.InnerText);
				}
				else if (string.Compare("Creation", node.LocalName, true) == 0)
				{
					// This Enum.Parse overload matches names case-sensitively and throws for a
					// name the enum lacks.
					Creation = (eCreation) Enum.Parse(typeof(eCreation), node.InnerText);
				}
				else if (string.Compare("ExecutionMode", node.LocalName, true) == 0)
				{
					ExecutionMode = (EExecutionMode) Enum.Parse(typeof(EExecutionMode), node.InnerText);
				}
				else if (string.Compare("MinOccurrences", node.LocalName, true) == 0)
				{
					MinOccurrences = (EMinOccurrences) Enum.Parse(typeof(EMinOccurrences), node.InnerText);
				}
				else if (string.Compare("MaxOccurrences", node.LocalName, true) == 0)
				{
					MaxOccurrences = (EMaxOccurrences) Enum.Parse(typeof(EMaxOccurrences), node.InnerText);
				}
				else if (string.Compare("HarvestErrorHandling", node.LocalName, true) == 0)
				{
					HarvestErrorHandling = (EHarvestErrorHandling) Enum.Parse(typeof(EHarvestErrorHandling), node.InnerText);
				}
				else if (string.Compare("XmlRootElement", node.LocalName, true) == 0)
				{
					XmlRootElement = node.InnerText;
				}
				else if (string.Compare("XmlNamespace", node.LocalName, true) == 0)
				{
					// With no Namespace yet, only the URI is stored and nothing is registered.
					// With an existing Namespace, the current URI and prefix pair is added to the
					// manager, so XmlNamespace followed by XmlPrefix registers the final pair on
					// the second element.
					if (this.Namespace == null)
					{
						this.Namespace = new Namespace();
						this.Namespace.Uri = node.InnerText;
					}
					else
					{
						this.Namespace.Uri = node.InnerText;
						NamespaceManager.Add(Namespace.Uri,Namespace.Prefix);
					}
				}
				else if (string.Compare("XmlPrefix", node.LocalName, true) == 0)
				{
					if (this.Namespace == null)
					{
						this.Namespace = new Namespace();
						this.Namespace.Prefix = node.InnerText;
					}
					else
					{
						this.Namespace.Prefix = node.InnerText;
                        NamespaceManager.Add(Namespace.Uri, Namespace.Prefix);
					}
				}
				else if (string.Compare("ExportEmbedBinaries", node.LocalName, true) == 0)
				{
					// Boolean.Parse accepts true or false in any letter case and throws on other
					// text.
					ExportEmbedBinaries = Boolean.Parse(node.InnerText);
				}
				else if (string.Compare("ExportEmbedStructure", node.LocalName, true) == 0)
				{
					ExportEmbedStructure = Boolean.Parse(node.InnerText);
				}
				else if (string.Compare("ExportEmbedHeader", node.LocalName, true) == 0)
				{
					ExportEmbedHeader = Boolean.Parse(node.InnerText);
				}
				else if (string.Compare("UseXMLSchemaInstance", node.LocalName, true) == 0)
				{
					UseXMLSchemaInstance = Boolean.Parse(node.InnerText);
				}
				else if (string.Compare("UseXLink", node.LocalName, true) == 0)
				{
					// A false value adds nothing and removes nothing.
					if (Boolean.Parse(node.InnerText))
						NamespaceManager.AddXlinkNamespace();
				}
				else if (string.Compare("Ordered", node.LocalName, true) == 0)
				{
					// Set on the field because Ordered has no setter.
					_ordered = Boolean.Parse(node.InnerText);
				}
				else if (string.Compare("XmlExport", node.LocalName, true) == 0)
				{
					XmlExport = Boolean.Parse(node.InnerText);
				}
				else if (string.Compare("ExportAsCData", node.LocalName, true) == 0)
				{
					ExportAsCData = Boolean.Parse(node.InnerText);
				}
					// To support backward compatibility, keep these here
				else if (string.Compare("DbConnectionString", node.LocalName, true) == 0)
				{
					connectionString = node.InnerText;
				}
				else if (string.Compare("DbOrderBy", node.LocalName, true) == 0)
				{
					orderBy = node.InnerText;
				}
				else if (string.Compare("DbGroupBy", node.LocalName, true) == 0)
				{
					group = node.InnerText;
				}
				else if (string.Compare("DbTableName", node.LocalName, true) == 0)
				{
					// DbTableName and ComposedStatement both fill the same local, so whichever
					// comes later in the node decides the legacy statement.
					composed = new Marshal.Exporting.Harvesting.ComposedStmt(node.InnerText);
				}
				else if (string.Compare("ComposedStatement",node.LocalName,true)==0)
				{
					composed = new Marshal.Exporting.Harvesting.ComposedStmt(node);
				}
				else if (string.Compare("DbWhere", node.LocalName, true) == 0)
				{
					where = node.InnerText;
				}
				else if (string.Compare("Xslt", node.LocalName, true) == 0)
				{
					Xslt = node.InnerText;
				}
					// End of special cases
				else if (string.Compare("Query", node.LocalName, true) == 0)
				{
					// Children are added in document order, which is also the order WriteXml later
					// writes them.
					Add(new Query(this, node));
				}
				else if (string.Compare("PlaceHolder", node.LocalName, true) == 0)
				{
					Add(new PlaceHolder(this, node));
				}
				else if (string.Compare("Leaf", node.LocalName, true) == 0)
				{
					Add(new Leaf(this, node));
				}
				else if (string.Compare("StructureInfo", node.LocalName, true) == 0)
				{
					this.StructureInfo = new StructureInfo(node);
				}
                else if (string.Compare("ImportRules", node.LocalName, true) == 0)
                {
                    this.ImportRules = new ImportRules(node);
                }
				else if (string.Compare("ExportHeader", node.LocalName, true) == 0)
				{
					this.ExportHeader = new ExportHeader(node);
				}
				else if (string.Compare("Namespace", node.LocalName, true) == 0)
				{
					this.Namespace = new Namespace(node);
				}
				else if (string.Compare("Namespaces",node.LocalName,true)==0)
				{
					this.NamespaceManager = new NamespaceManager(node);
				}
				else if (string.Compare("CustomNamespaces",node.LocalName,true)==0)
				{
					// Each child element becomes one namespace, with its local name as the prefix
					// and its text as the URI; for example, an element named abc containing urn:x
					// gives Add("urn:x","abc").
					foreach(XmlNode nsnode in node.ChildNodes)
					{
						this.NamespaceManager.Add(nsnode.InnerText,nsnode.LocalName);
					}
				}
				else if (string.Compare("FolderNaming", node.LocalName, true) == 0)
				{
					this.FolderNaming = new FolderNaming(this, node);
				}
				else if (string.Compare("FileNaming", node.LocalName, true) == 0)
				{
					this.FileNaming = new FileNaming(this, node);
				}
				else if (string.Compare("Condition", node.LocalName, true) == 0)
				{
					this.Condition = new Condition(this, node);
				}
				else if (string.Compare("QueryTimeout",node.LocalName,true)==0)
				{
					// A value that does not parse falls back to 30 instead of failing the load.
					try 
					{
						timeout = int.Parse(node.InnerText);
					}catch (Exception)
					{
						timeout = 30;
					}
				}
				else if (string.Compare("HttpFileHarvester",node.LocalName,true)==0)
				{
					// Each harvester element replaces Harvester, so only the last one in the node
					// stays; the legacy upgrade below can still replace it.
					Harvester = new Marshal.Exporting.Harvesting.HttpFile.HttpFileHarvester(this,node);
				}
				else if (string.Compare("JSONHarvester",node.LocalName,true)==0)
				{
					Harvester = new Marshal.Exporting.Harvesting.JsonWS.JSONHarvester(this,node);
				}
				else if (string.Compare("LanFileHarvester",node.LocalName,true)==0)
				{
					Harvester = new Marshal.Exporting.Harvesting.LanFile.LanFileHarvester(this,node);
				}
				else if (string.Compare("OdbcDbHarvester",node.LocalName,true)==0)
				{
					Harvester = new Marshal.Exporting.Harvesting.OdbcDb.OdbcDbHarvester(this,node);
				}
				else if (string.Compare("ParentHarvester",node.LocalName,true)==0)
				{
					Harvester = new Marshal.Exporting.Harvesting.Parent.ParentHarvester(this,node);
				}
				else if (string.Compare("TextReSTHarvester",node.LocalName,true)==0)
				{
					Harvester = new Marshal.Exporting.Harvesting.Text.TextRestHarvester(this,node);
				}
				else if (string.Compare("MarshalHarvester",node.LocalName,true)==0)
				{
					Harvester = new Marshal.Exporting.Harvesting.MarshalModel.MarshalHarvester(this,node);
				}
				else if (string.Compare("XmlHarvester",node.LocalName,true)==0)
				{
					Harvester = new Marshal.Exporting.Harvesting.XmlWS.XmlHarvester(this,node);
				}
				else if (string.Compare("JsonTcpHarvester",node.LocalName,true)==0)
				{
					Harvester = new Marshal.Exporting.Harvesting.JsonTcp.JsonTcpHarvester(this,node);
				}
				else if (string.Compare("VoidHarvester",node.LocalName,true)==0)
				{
					Harvester = new Marshal.Exporting.Harvesting.Void.VoidHarvester(this,node);
				}
				else if (string.Compare("ContainerHarvester",node.LocalName,true)==0)
				{
					Harvester = new Marshal.Exporting.Harvesting.Container.ContainerHarvester(this,node);
				}
				else if (string.Compare("DirectoryHarvester",node.LocalName,true)==0)
				{
					Harvester = new Marshal.Exporting.Harvesting.Directory.DirectoryHarvester(this,node);
				}
				else if (string.Compare("RegExHarvester",node.LocalName,true)==0)
				{
					Harvester = new Marshal.Exporting.Harvesting.RegEx.RegExHarvester(this,node);
				}
				else if (string.Compare("EvtLogHarvester",node.LocalName,true)==0)
				{
					Harvester = new Marshal.Exporting.Harvesting.EvtLog.EvtLogHarvester(this,node);
				}
				else if (string.Compare("ArchiveHarvester",node.LocalName,true)==0)
				{
					Harvester = new Marshal.Exporting.Harvesting.Archive.ArchiveHarvester(this,node);
				}
				else if (string.Compare("XmlDocType",node.LocalName,true)==0)
				{
					// Set on the field, so no OnUpdateForm notice is sent during loading.
					_xmlDocType = new XmlDocType(this,node);
				}
				else if (string.Compare("CustomParserCode",node.LocalName,true)==0)
				{
					_customParserCode = new CustomParserCode(node);
				}
				else if (string.Compare("CustomHarvesterCode",node.LocalName,true)==0)
				{
					_customHarvesterCode = new CustomHarvesterCode(node);
				}
				else if (string.Compare("ModelParameters",node.LocalName,true)==0)
				{
					_modelParameters = new ModelParameters(node);
				}
			}
			// Runs after the whole loop, so the blob rewrite sees every loaded child and the final
			// ExportEmbedBinaries value.
			if (Globals.ShouldUpdateBlobs(LoadedModelVersion))
			{
				UpdateBlobHandling(this,this);
			}
			// For models that ShouldUpdateHarvesters flags, an ODBC harvester is built from the
			// legacy Db* elements. Settings missing from the XML stay null, and the timeout stays
			// 30 unless QueryTimeout gave another value.
			if (Globals.ShouldUpdateHarvesters(LoadedModelVersion))
			{
				Marshal.Exporting.Harvesting.OdbcDb.OdbcDbHarvester h = new Marshal.Exporting.Harvesting.OdbcDb.OdbcDbHarvester(this);
				// From ODBCDBHarvester
				h.Where = where;
				h.GroupBy = group;
				h.ComposedStatement = composed;
				h.ConnectionString = connectionString;
				h.OrderBy = orderBy;
				h.QueryTimeout = timeout;
				// Replaces any harvester loaded from a harvester element above.
				this.Harvester = h;
			}
		}

		/// <summary>
		/// Walks the tree depth-first, first through child queries and placeholders and then
		/// through the current element's own leaves. Only QueryElement instances have leaves to
		/// convert. Because the children are handled first, the file sections added here are not
		/// visited again.
		/// </summary>
		private void UpdateBlobHandling(Structure root,ContainerElement ce)
		{
			foreach(Query q in ce.Queries)
			{
				UpdateBlobHandling(root,q);
			}
			foreach(PlaceHolder ph in ce.PlaceHolders)
			{
				UpdateBlobHandling(root,ph);
			}
			if (ce is QueryElement)
			{
				QueryElement qe = ce as QueryElement;
				foreach(Leaf l in qe.Leaves)
				{
					// Only automatically created Blob leaves are converted; manual ones and other
					// types are left as they are.
					if (l.DataType == LeafDataType.Blob && l.Creation == eCreation.Auto)
					{
						// The root's setting picks the shape: the binary embedded as Base64 text,
						// or saved to a separate file and referenced by attributes.
						if (root.ExportEmbedBinaries)
						{
							// Build up a file section
							Query f = new Query();
							// The section's element name comes from the blob leaf's own name,
							// checked through SuggestQueryElementName on the parent.
							f.XmlElement = qe.SuggestQueryElementName(l.XmlElement);
							f.Harvester = new Marshal.Exporting.Harvesting.Parent.ParentHarvester(f);
							// The section takes its row from the parent through ParentHarvester,
							// and it is set to occur exactly once per parent row.
							f.MaxOccurrences = EMaxOccurrences.One;
							f.MinOccurrences = EMinOccurrences.One;
							// The section inherits the blob leaf's export flag before that leaf is
							// hidden further down.
							f.XmlExport = l.XmlExport;
							Leaf embeddedBinaryLeaf = new Leaf();
							embeddedBinaryLeaf.XmlElement = l.XmlElement;
							embeddedBinaryLeaf.ColumnName = l.ColumnName;
							embeddedBinaryLeaf.DataType = l.DataType;
							// The blob column becomes the section's inner text, encoded by
							// EmbedBase64Parser.
							embeddedBinaryLeaf.XmlType = LeafXmlType.ParentInnerText;
							embeddedBinaryLeaf.Parser = new Marshal.Parsing.EmbedBase64Parser(embeddedBinaryLeaf);
							f.Add(embeddedBinaryLeaf);

							// If the leaf named by BlobNameNode exists, its column is copied into
							// the section as an exported attribute; if not, no file name is
							// written.
							Leaf fileNameLeaf = qe.FindLeafByName(l.BlobNameNode);
							if (fileNameLeaf!= null)
							{
								Leaf originalFilenameLeaf = new Leaf();
								originalFilenameLeaf.XmlElement = f.SuggestLeafName(fileNameLeaf.XmlElement);
								originalFilenameLeaf.XmlType = LeafXmlType.Attribute;
								originalFilenameLeaf.DataType = fileNameLeaf.DataType;
								originalFilenameLeaf.ColumnSize = fileNameLeaf.ColumnSize;
								originalFilenameLeaf.ColumnName = fileNameLeaf.ColumnName;
								originalFilenameLeaf.XmlExport = true;
								f.Add(originalFilenameLeaf);
							}

							// A constant attribute saying Base64, marked Manual like the size and
							// hash attributes below.
							Leaf encodingLeaf = new Leaf();
							encodingLeaf.XmlElement = "Encoding";
							encodingLeaf.DataType = LeafDataType.String;
							encodingLeaf.ColumnSize = "50";
							encodingLeaf.Parser = new Marshal.Parsing.ConstantParser(encodingLeaf,"Base64");
							encodingLeaf.XmlType = LeafXmlType.Attribute;
							encodingLeaf.Creation = eCreation.Manual;
							f.Add(encodingLeaf);

							Leaf sizeLeaf = new Leaf();
							sizeLeaf.XmlElement = "OriginalSize";
							sizeLeaf.DataType = LeafDataType.Int;
							// Size and hash are both computed from the blob column, not from the
							// encoded text.
							sizeLeaf.Parser = new Marshal.Parsing.SizeParser(sizeLeaf,l.ColumnName);
							sizeLeaf.XmlType = LeafXmlType.Attribute;
							sizeLeaf.Creation = eCreation.Manual;
							f.Add(sizeLeaf);

							Leaf originalHashLeaf = new Leaf();
							originalHashLeaf.XmlElement = "OriginalMD5Hash";
							originalHashLeaf.DataType = LeafDataType.String;
							originalHashLeaf.ColumnSize = "50";
							originalHashLeaf.Parser = new Marshal.Parsing.MD5SumParser(originalHashLeaf,l.ColumnName);
							originalHashLeaf.XmlType = LeafXmlType.Attribute;
							originalHashLeaf.Creation = eCreation.Manual;
							f.Add(originalHashLeaf);

							// The original leaf stays in the model but is no longer exported; the
							// new section carries its data.
							l.XmlExport = false;
							qe.Add(f);
						}
						else
						{
							// Build up a file section
							Query f = new Query();
							f.XmlElement = qe.SuggestQueryElementName(l.XmlElement);
							f.Harvester = new Marshal.Exporting.Harvesting.Parent.ParentHarvester(f);
							f.MaxOccurrences = EMaxOccurrences.One;
							f.MinOccurrences = EMinOccurrences.One;
							f.XmlExport = l.XmlExport;
							Leaf fileLeaf = new Leaf();
							fileLeaf.XmlElement = "File";
							fileLeaf.XmlType = LeafXmlType.Attribute;
							fileLeaf.ColumnName = l.ColumnName;
							fileLeaf.DataType = l.DataType;
							fileLeaf.Parser = new Marshal.Parsing.SaveAsFileParser(fileLeaf);
							((fileLeaf.Parser as Marshal.Parsing.SaveAsFileParser)).IncludeNullvalueBlobs=true;
							f.Add(fileLeaf);

							Leaf fileNameLeaf = qe.FindLeafByName(l.BlobNameNode);
							if (fileNameLeaf!= null)
							{
								Leaf originalFilenameLeaf = new Leaf();
								originalFilenameLeaf.XmlElement = f.SuggestLeafName(fileNameLeaf.XmlElement);
								originalFilenameLeaf.XmlType = LeafXmlType.Attribute;
								originalFilenameLeaf.DataType = fileNameLeaf.DataType;
								originalFilenameLeaf.ColumnSize = fileNameLeaf.ColumnSize;
								originalFilenameLeaf.ColumnName = fileNameLeaf.ColumnName;
								// Here the file name column is not exported; it is passed to the
								// file parser as SourceColumn instead.
								originalFilenameLeaf.XmlExport = false;
								(fileLeaf.Parser as Marshal.Parsing.SaveAsFileParser).SourceColumn = originalFilenameLeaf.ColumnName;
								f.Add(originalFilenameLeaf);
							}

							Leaf sizeLeaf = new Leaf();
							// The attribute names differ from the embedded variant (Size and
							// MD5Hash rather than OriginalSize and OriginalMD5Hash).
							sizeLeaf.XmlElement = "Size";
							sizeLeaf.XmlType = LeafXmlType.Attribute;
							sizeLeaf.Parser = new Marshal.Parsing.SizeParser(sizeLeaf,l.ColumnName);
							sizeLeaf.DataType = LeafDataType.Int;
							sizeLeaf.Creation = eCreation.Manual;
							f.Add(sizeLeaf);

							Leaf hashLeaf = new Leaf();
							hashLeaf.XmlElement = "MD5Hash";
							hashLeaf.XmlType = LeafXmlType.Attribute;
							hashLeaf.Parser = new Marshal.Parsing.MD5SumParser(hashLeaf,l.ColumnName);
							hashLeaf.DataType = LeafDataType.String;
							hashLeaf.ColumnSize = "50";
							hashLeaf.Creation = eCreation.Manual;
							f.Add(hashLeaf);

							l.XmlExport = false;
							qe.Add(f);
						}
					}
				}
			}
		}

		/// <summary>
		/// The version read from the saved model, or the running assembly's version for a new model
		/// or one without MarshalLibrary.
		/// </summary>
		public string LoadedModelVersion
		{
			get
			{
				return _loadedModelVersion;
			}
		}

		/// <summary>
		/// Hidden from property grids by the Browsable attribute.
		/// </summary>
		[System.ComponentModel.Browsable(false)]
		public bool Ordered
		{
			get
			{
				return _ordered;
			}
		}

		/// <summary>
		/// NodeStatusToolTip checks this against FolderNaming: with Auto creation it must be set
		/// exactly when folder naming is off.
		/// </summary>
		public virtual string XmlRootElement
		{
			get
			{
				return _xmlRootElement;
			}
			set
			{
				_xmlRootElement = value;
				OnUpdateForm("CStructure.XmRootElement.Set",this);
			}
		}

		/// <summary>
		/// Also read during loading by UpdateBlobHandling to choose between embedded and file-based
		/// blob sections.
		/// </summary>
		public bool ExportEmbedBinaries
		{
			get
			{
				return _embedBinaries;
			}
			set
			{
				_embedBinaries = value;
				OnUpdateForm("CStructure.ExportEmbedBinaries.Set",this);
			}
		}

		public bool ExportEmbedStructure
		{
			get
			{
				return _embedStructure;
			}
			set
			{
				_embedStructure = value;
				OnUpdateForm("CStructure.ExportEmbedStructure.Set",this);			
			}
		}

		public bool ExportEmbedHeader
		{
			get
			{
				return _exportEmbedHeader;
			}
			set
			{
				_exportEmbedHeader = value;
				OnUpdateForm("CStructure.ExportEmbedHeader.Set",this);	
			}
		}
		 
		public bool UseXMLSchemaInstance
		{
			get
			{
				return _useXMLSchemaInstance;
			}
			set
			{
				_useXMLSchemaInstance = value;
				OnUpdateForm("CStructure.UseXMLSchemaInstance.Set",this);
			}
		}

		public FolderNaming FolderNaming
		{
			get
			{
				return _folderNaming;
			}
			set
			{
				_folderNaming = value;
				OnUpdateForm("CStructure.FolderNaming.Set",this);
			}
		}

		public FileNaming FileNaming
		{
			get
			{
				return _fileNaming;
			}
			set
			{
				_fileNaming = value;
				OnUpdateForm("CStructure.FileNaming.Set",this);
			}
		}


		/// <summary>
		/// Unlike most setters here, this one sends no OnUpdateForm notice; the value may be null,
		/// and WriteXml checks for that.
		/// </summary>
		public StructureInfo StructureInfo
		{
			get
			{
				return _structureInfo;
			}
			set
			{
				_structureInfo = value;
			}
		}

		public ExportHeader ExportHeader
		{
			get
			{
				return _exportHeader;
			}
			set
			{
				_exportHeader = value;
				OnUpdateForm("CStructure.ExportHeader.Set",this);
			}
		}

		public CustomParserCode CustomParserCode
		{
			get
			{
				return _customParserCode;
			}
			set
			{
				_customParserCode = value;
				OnUpdateForm("CStructure.CustomParserCode.Set",this);
			}
		}
		public CustomHarvesterCode CustomHarvesterCode
		{
			get
			{
				return _customHarvesterCode;
			}
			set
			{
				_customHarvesterCode = value;
				OnUpdateForm("CStructure.CustomHarvesterCode.Set",this);
			}
		}
		public string Xslt
		{
			get
			{
				return _xslt;
			}
			set
			{
				_xslt = value;
				OnUpdateForm("CStructure.Xslt.Set",this);
			}
		}

		public ModelParameters ModelParameters
		{
			get
			{
				return _modelParameters;
			}
			set
			{
				_modelParameters = value;
				OnUpdateForm("CStructure.ModelParameters.Set",this);
			}
		}
		/// <summary>
		/// Writes the model under a fixed namespace with the Marshal prefix: scalar settings first,
		/// then sub-objects, then the children. Every sub-object except StructureInfo is
		/// dereferenced without a null check.
		/// </summary>
		public override void WriteXml(XmlTextWriter writer)
		{
			writer.WriteStartElement("Marshal","Structure","http://schemas.example/Marshal");
			// Writes the running assembly's version rather than LoadedModelVersion, so saving an
			// older model marks it as current.
			writer.WriteElementString("Marshal","MarshalLibrary","http://schemas.example/Marshal",Assembly.GetExecutingAssembly().GetName().Version.ToString());
			writer.WriteElementString("Marshal","XmlElement","http://schemas.example/Marshal",XmlElement);
			// Booleans are written in lower case, which Boolean.Parse in LoadXml reads back.
			writer.WriteElementString("Marshal","ExportAsCData","http://schemas.example/Marshal",ExportAsCData.ToString().ToLower());
			writer.WriteElementString("Marshal","Creation","http://schemas.example/Marshal",Creation.ToString());
			writer.WriteElementString("Marshal","MinOccurrences","http://schemas.example/Marshal",MinOccurrences.ToString());
			writer.WriteElementString("Marshal","MaxOccurrences","http://schemas.example/Marshal",MaxOccurrences.ToString());
			writer.WriteElementString("Marshal","HarvestErrorHandling","http://schemas.example/Marshal",HarvestErrorHandling.ToString());
			writer.WriteElementString("Marshal","XmlRootElement","http://schemas.example/Marshal",XmlRootElement);
			writer.WriteElementString("Marshal","XmlExport","http://schemas.example/Marshal",XmlExport.ToString().ToLower());
			writer.WriteElementString("Marshal","ExportEmbedStructure","http://schemas.example/Marshal",ExportEmbedStructure.ToString().ToLower());
			writer.WriteElementString("Marshal","ExportEmbedHeader","http://schemas.example/Marshal",ExportEmbedHeader.ToString().ToLower());
			writer.WriteElementString("Marshal","ExportEmbedBinaries","http://schemas.example/Marshal",ExportEmbedBinaries.ToString().ToLower());
			writer.WriteElementString("Marshal","UseXMLSchemaInstance","http://schemas.example/Marshal",UseXMLSchemaInstance.ToString().ToLower());
			writer.WriteElementString("Marshal","Ordered","http://schemas.example/Marshal",Ordered.ToString().ToLower());
			writer.WriteElementString("Marshal","Description","http://schemas.example/Marshal",Description);
			writer.WriteElementString("Marshal","SleepTimeMs","http://schemas.example/Marshal",SleepTimeMs.ToString());
			writer.WriteElementString("Marshal","ExecutionMode","http://schemas.example/Marshal",ExecutionMode.ToString());
			// A null Xslt is written as an empty element.
			writer.WriteElementString("Marshal","Xslt","http://schemas.example/Marshal",Xslt==null ? "" : Xslt);
			this.ExportHeader.WriteXml(writer);
            this.ImportRules.WriteXml(writer);
			this.FolderNaming.WriteXml(writer);
			this.FileNaming.WriteXml(writer);
			Harvester.WriteXml(writer);
			this.Condition.WriteXml(writer);
			this.NamespaceManager.WriteXml(writer);
			this.Namespace.WriteXml(writer);
			this.XmlDocType.WriteXml(writer);
			this.CustomParserCode.WriteXml(writer);
			this.CustomHarvesterCode.WriteXml(writer);
			this.ModelParameters.WriteXml(writer);
			if (_structureInfo != null)
				_structureInfo.WriteXml(writer);
			foreach(StructureElement child in Children)
			{
				child.WriteXml(writer);
			}
			writer.WriteEndElement();
		}
		/// <summary>
		/// Returns the first problem found, in this order, or an empty string when there is none.
		/// For example, with Auto creation, folder naming enabled and the default root element
		/// Tops, the result is the only-one-file message, and the harvester status is never
		/// checked.
		/// </summary>
		public override string NodeStatusToolTip()
		{
			if (!Globals.IsValidXmlElementName(XmlElement))
				return "The element name is not valid";
			if (Creation==eCreation.Auto)
			{
				// An empty root element passes this name check; the folder naming rules below
				// decide whether an empty value is allowed.
				if (!string.IsNullOrEmpty(XmlRootElement) && !Globals.IsValidXmlElementName(XmlRootElement))
					return "The root element name is not valid";
				if (!FolderNaming.Enabled && string.IsNullOrEmpty(XmlRootElement))
					return "You must specify a root element when the export is to one file";
				else if (FolderNaming.Enabled && !string.IsNullOrEmpty(XmlRootElement))
					return "You must only specify a root element when the export is to one file";
				else if (!string.IsNullOrEmpty(Harvester.Status()))
					return Harvester.Status();
			}
			else if (Creation == eCreation.Manual && string.IsNullOrEmpty(XmlRootElement))
				return "You must specify a root element when the top node is created manually";
			// Custom code states are checked only after every earlier rule has passed.
			if (!string.IsNullOrWhiteSpace(CustomParserCode.GetState()))
				return CustomParserCode.GetState();
			if (!string.IsNullOrWhiteSpace(CustomHarvesterCode.GetState()))
				return CustomHarvesterCode.GetState();
			return "";
		}
		/// <summary>
		/// Maps the state to a colour: a node that is not exported is Red whatever else holds, then
		/// any message gives Yellow, a creation mode other than Auto gives Blue, and the rest are
		/// Green.
		/// </summary>
		public override eNodeStatus NodeStatus()
		{
			if (!XmlExport)
					return eNodeStatus.Red;
			if (!string.IsNullOrEmpty(NodeStatusToolTip()))
					return eNodeStatus.Yellow;
			else if (Creation != eCreation.Auto)
					return eNodeStatus.Blue;
			return eNodeStatus.Green;
		}
		/// <summary>
		/// Unlike NodeStatus, this looks at messages and creation mode before XmlExport, and
		/// XmlExport only picks the error variant of that colour. For example, a valid Manual node
		/// that is not exported shows top_blue_error.png, while NodeStatus returns Red.
		/// </summary>
		public override string NodeImage()
		{
			if (!string.IsNullOrEmpty(NodeStatusToolTip()))
			{
				if (!XmlExport)
					return "top_yellow_error.png";
				return "top_yellow.png";
			}
			if (Creation != eCreation.Auto)
			{
				if (!XmlExport)
					return "top_blue_error.png";
				return "top_blue.png";
			}
			if (!XmlExport)
				return "top_green_error.png";
			return "top_green.png";
		}

		/// <summary>
		/// Returns the first element with a problem, checking this node, then leaves, queries and
		/// placeholders in turn, each of which searches its own subtree; returns null when nothing
		/// is wrong.
		/// </summary>
		public override StructureElement FindErrors()
		{
			if (!string.IsNullOrEmpty(NodeStatusToolTip()))
				return this;
			foreach(Leaf child in Leaves)
			{
				StructureElement e = child.FindErrors();
				if (e != null)
					return e;
			}
			foreach(Query query in Queries)
			{
				StructureElement e = query.FindErrors();
				if (e != null)
					return e;
			}
			foreach(PlaceHolder placeHolder in PlaceHolders)
			{
				StructureElement e = placeHolder.FindErrors();
				if (e != null)
					return e;
			}
			return null;
		}

	}
}
