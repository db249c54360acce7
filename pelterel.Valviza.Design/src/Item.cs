/*
 * Models one designer item and the generic list type that holds it and its children. The item's
 * settings are stored through BaseItem's keyed getters and setters, and it owns lists of fields,
 * links, sources and procedures, plus optional target, archive and design objects. The Add/Remove
 * methods attach or detach a child's PropertyChanged to the item's handler and flag the list as
 * changed. The Generate methods build C# source fragments from these settings.
 * GetDynamicProperties decides which properties the designer shows, creating an Archive on demand.
 * BaseList supplies ownership propagation, change tracking, bubbling of element changes and XML
 * read/write to every child list, and ItemList adds z-order renumbering.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.ComponentModel;


namespace pelterel.Valviza.Design
{
	public class Item: BaseItem, IInternalDesignedType
	{
		private string _oldName;

		[Field]
		public string Name
		{
			get
			{
				return this.GetStringNotNull("Name");
			}
			// Renaming also rewrites references held by links elsewhere in the owning Model, so
			// the comparison with the current name must happen before the new value is stored.
			set
			{
				// Captures the name seen before the first rename; later renames leave it unchanged
				// until OldName is assigned again.
				if(_oldName == null)
					_oldName = this.GetStringNotNull("Name");

				// Every link in every item of the owning Model, this item included, whose Foreign
				// equals the old name is repointed. For example, renaming "Customer" to "Client"
				// turns each Foreign of "Customer" into "Client".
				if(this.Owner != null && this.Name != value)
				{
					foreach(Item item in (this.Owner as Model).Items)
					{
						foreach(Link link in item.Links)
						{
							if(link.Foreign == this.Name)
								link.Foreign = value;
						}
					}
				}

				this.SetStringNotNull("Name", value);
			}
		}

		public string OldName
		{
			get
			{
				return _oldName;
			}
			set
			{
				_oldName = value;
			}
		}
		
		/// <summary>
		/// True when at least one source asks for an overridden item source; a null Sources list
		/// counts as false.
		/// </summary>
		internal bool NeedOverrideItemSource
		{
			get
			{
				if(this.Sources != null)
					return this.Sources.Exists(delegate(Source it)
						{
							return it.NeedOverrideItemSource;
						});
				else
					return false;
			}
		}

		/// <summary>
		/// For an item named "Order" this yields "Order_Source" when a source needs an override,
		/// otherwise "ItemSource&lt;Order&gt;".
		/// </summary>
		internal string D_ItemSourceName
		{
			get
			{
				string result;
				if(this.NeedOverrideItemSource)
					result = XString.Values("{0}_Source", this.Name);
				else
					result = XString.Values("ItemSource<{0}>", this.Name);

				return result;
			}
		}

		[Field, RefreshProperties(RefreshProperties.All)]
		public EditingTypes EditingType
		{
			get
			{
				return this.GetEnum<EditingTypes>("EditingType");
			}
			set
			{
				this.SetEnum<EditingTypes>("EditingType", value);
			}
		}

		[Field, RefreshProperties(RefreshProperties.All)]
		public EditableModes EditableMode
		{
			get
			{
				return this.GetEnum<EditableModes>("EditableMode");
			}
			set
			{
				this.SetEnum<EditableModes>("EditableMode", value);
			}
		}

		[Field, RefreshProperties(RefreshProperties.All)]
		public bool IsReadOnly
		{
			get
			{
				return this.GetBool("IsReadOnly", false);
			}
			set
			{
				this.SetBool("IsReadOnly", value);
			}
		}

		/// <summary>
		/// Lower-case literal form of IsReadOnly, as used in the emitted attribute code.
		/// </summary>
		internal string D_IsReadOnly
		{
			get
			{
				if(this.IsReadOnly)
					return "true";
				else
					return "false";
			}
		}

		[Field]
		public bool GenerateFieldDescription
		{
			get
			{
				return this.GetBool("GenerateFieldDescription", false);
			}
			set
			{
				this.SetBool("GenerateFieldDescription", value);
			}
		}

		[Field, Browsable(false)]
		public FieldList Fields
		{
			get
			{
				return this.GetItem<FieldList>("Fields");
			}
			set
			{
				this.SetItem("Fields", value);
			}
		}
		[Field]
		public LinkList Links
		{
			get
			{
				return this.GetItem<LinkList>("Links");
			}
			set
			{
				this.SetItem("Links", value);
			}
		}
		[Field, Browsable(false)]
		public SourceList Sources
		{
			get
			{
				return this.GetItem<SourceList>("Sources");
			}
			set
			{
				this.SetItem("Sources", value);
			}
		}
		[Field, Browsable(false)]
		public Target Target
		{
			get
			{
				return this.GetItem<Target>("Target");
			}
			set
			{
				this.SetItem("Target", value);
			}
		}
		[Field]
		public ProcedureList Procedures
		{
			get
			{
				return this.GetItem<ProcedureList>("Procedures");
			}
			set
			{
				this.SetItem("Procedures", value);
			}
		}

		[Field, RefreshProperties(RefreshProperties.All)]
		public bool IsArchived
		{
			get
			{
				return this.GetBool("IsArchived", false);
			}
			set
			{
				this.SetBool("IsArchived", value);
			}
		}
		[Field]
		public Archive Archive
		{
			get
			{
				return this.GetItem<Archive>("Archive");
			}
			set
			{
				this.SetItem("Archive", value);
			}
		}

		/// <summary>
		/// Supplies the designer's drop-down for ArchiveType, limited to the names of the owning
		/// Model's archive types.
		/// </summary>
		public class ArchiveTypeValueConverter: StringConverter
		{
			public ArchiveTypeValueConverter() { }

			public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
			{
				return true;
			}
			/// <summary>
			/// Exclusive, so the designer accepts only values from the list.
			/// </summary>
			public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
			{
				return true;
			}

			public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
			{
				StandardValuesCollection result = null;
				List<string> archiveTypes = new List<string>();
				// Applies only when the edited object is a designer descriptor wrapping an Item
				// owned by a Model; in every other case the list is empty.
				if(context.Instance is DesignerTypeDescriptor
					&& (context.Instance as DesignerTypeDescriptor).Item is Item
					&& ((context.Instance as DesignerTypeDescriptor).Item as Item).Owner is Model)
				{
					Model model = ((context.Instance as DesignerTypeDescriptor).Item as Item).Owner as Model;
					foreach(ArchiveType ar in model.ArchiveTypes)
					{
						// An archive type with an empty name is offered as the designer
						// default-value text rather than as an empty entry.
						archiveTypes.Add(ar.Name == string.Empty ? Constants.DesignerPropertyDefaultValue : ar.Name);
					}
				}

				archiveTypes.Sort(delegate(string x, string y){ return string.Compare(x, y); });
				result = new StandardValuesCollection(archiveTypes);

				return result;
			}
		}

		/// <summary>
		/// The getter reads Archive directly, while the setters below ignore writes when no Archive
		/// exists; GetDynamicProperties creates one whenever IsArchived is set.
		/// </summary>
		[TypeConverter(typeof(ArchiveTypeValueConverter))]
		public string ArchiveType
		{
			get
			{
				return this.Archive.Type;
			}
			set
			{
				if(this.Archive != null)
					this.Archive.Type = value;
			}
		}
		public string ArchiveDbObject
		{
			get
			{
				return this.Archive.DbObject;
			}
			set
			{
				if(this.Archive != null)
					this.Archive.DbObject = value;
			}
		}
		public ArchiveTargetTypes ArchiveDbObjectType
		{
			get
			{
				return this.Archive.DbObjectType;
			}
			set
			{
				if(this.Archive != null)
					this.Archive.DbObjectType = value;
			}
		}

		[Field]
		public bool ExtendedSaveSettings
		{
			get
			{
				return this.GetBool("ExtendedSaveSettings", false);
			}
			set
			{
				this.SetBool("ExtendedSaveSettings", value);
			}
		}

		[Field, Browsable(false)]
		public ItemDesign Design
		{
			get
			{
				return this.GetItem<ItemDesign>("Design");
			}
			set
			{
				this.SetItem("Design", value);
			}
		}

		[Field]
		public string FormatToString
		{
			get
			{
				return this.GetString("FormatToString");
			}
			set
			{
				this.SetString("FormatToString", value);
			}
		}

		[Field] public string Description
		{
			get
			{
				return this.GetStringNotNull("Description");
			}
			set
			{
				this.SetStringNotNull("Description", value);
			}
		}
		
		public Item() {}

		/// <summary>
		/// Creates the design object lazily, owned by this item; ItemList.DefragZIndexes needs it
		/// on every item.
		/// </summary>
		public void CheckDesign()
		{
			if(this.Design == null)
				this.Design = new ItemDesign() { Owner = this };
		}

		protected override void OnBeforeSave()
		{
			base.OnBeforeSave();

			// A non-archived item drops its Archive before saving; the GetDynamicProperties call
			// then recreates an empty Archive for an archived item that has none.
			if(!this.IsArchived)
				this.Archive = null;

			(this as IInternalDesignedType).GetDynamicProperties();
		}

		/// <summary>
		/// Ownership and the change subscription are set before the field enters the list, and the
		/// list is then flagged so it reports changes.
		/// </summary>
		public void AddField(Field field)
		{
			field.Owner = this;
			(field as INotifyPropertyChanged).PropertyChanged += (this as IXmlItem).PropertyChangedHandler;

			this.Fields.Add(field);

			(this.Fields as IXmlItem).HasChanges = true;
		}
		/// <summary>
		/// Mirror of AddField: removes, unsubscribes and flags the list as changed.
		/// </summary>
		public void RemoveField(Field field)
		{
			this.Fields.Remove(field);
			(field as INotifyPropertyChanged).PropertyChanged -= (this as IXmlItem).PropertyChangedHandler;
			(this.Fields as IXmlItem).HasChanges = true;
		}
		public void AddLink(Link link)
		{
			link.Owner = this;
			(link as INotifyPropertyChanged).PropertyChanged += (this as IXmlItem).PropertyChangedHandler;

			this.Links.Add(link);

			(this.Links as IXmlItem).HasChanges = true;
		}
		public void RemoveLink(Link link)
		{
			this.Links.Remove(link);
			(link as INotifyPropertyChanged).PropertyChanged -= (this as IXmlItem).PropertyChangedHandler;
			(this.Links as IXmlItem).HasChanges = true;
		}
		/// <summary>
		/// Renaming dependencies stay suspended while the source gets its owner and joins the list,
		/// and resume only after the list has been flagged.
		/// </summary>
		public void AddSource(Source source)
		{
			source.SuspendRenamingDependencies();

			source.Owner = this;
			(source as INotifyPropertyChanged).PropertyChanged += (this as IXmlItem).PropertyChangedHandler;

			this.Sources.Add(source);

			(this.Sources as IXmlItem).HasChanges = true;
			source.ResumeRenamingDependencies();
		}
		public void RemoveSource(Source source)
		{
			this.Sources.Remove(source);
			(source as INotifyPropertyChanged).PropertyChanged -= (this as IXmlItem).PropertyChangedHandler;
			(this.Sources as IXmlItem).HasChanges = true;
		}

		public void AddProcedure(Procedure procedure)
		{
			procedure.Owner = this;
			(procedure as INotifyPropertyChanged).PropertyChanged += (this as IXmlItem).PropertyChangedHandler;

			this.Procedures.Add(procedure);

			(this.Procedures as IXmlItem).HasChanges = true;
		}
		public void RemoveProcedure(Procedure procedure)
		{
			this.Procedures.Remove(procedure);
			(procedure as INotifyPropertyChanged).PropertyChanged -= (this as IXmlItem).PropertyChangedHandler;
			(this.Procedures as IXmlItem).HasChanges = true;
		}


		public override string ToString()
		{
			return this.Name;
		}

		/// <summary>
		/// Builds a prefixed ExtItemInfo attribute listing only non-default settings,
		/// comma-separated. With IsReadOnly true and the others at None/Auto the result is prefix +
		/// "[ExtItemInfo(IsReadOnly = true)]"; with all defaults it is prefix + "[ExtItemInfo]".
		/// </summary>
		public string GenerateExtInfoAttributeCode(string prefix)
		{
			string result = string.Empty;
			if(this.IsReadOnly)
				result +=  XString.Values("{0}IsReadOnly = {1}", result != string.Empty ? ", " : "", this.D_IsReadOnly);

			if(this.EditingType != EditingTypes.None)
				result +=  XString.Values("{0}EditingType = EditingTypes.{1}", result != string.Empty ? ", " : "", this.EditingType);

			if(this.EditableMode != EditableModes.Auto)
				result +=  XString.Values("{0}EditableMode = EditableModes.{1}", result != string.Empty ? ", " : "", this.EditableMode);

			// Parentheses are added only when at least one setting was written.
			result = XString.Values("{1}[ExtItemInfo{0}]", result != string.Empty ? XString.Values("({0})", result) : "", prefix);

			return result;
		}

		/// <summary>
		/// Returns an empty string when FormatToString is blank; otherwise it emits a ToString
		/// override whose body passes the format text and matching field values to XString.Values.
		/// </summary>
		public string GenerateItemToString(string prefix)
		{
			StringBuilder result = new StringBuilder();

			if(!string.IsNullOrWhiteSpace(this.FormatToString))
			{
				result.AppendLine();
				result.AppendLine(XString.Values("{0}public override string ToString()", prefix));
				result.AppendLine(XString.Values("{0}{", prefix));
				result.AppendLine(XString.Values("{0}	string result = string.Empty;", prefix));

				// Double quotes are escaped so the format text survives inside the generated
				// string literal.
				string formatToString = this.FormatToString.Replace("\"", "\\\"");
				formatToString = XString.Values("XString.Values(\"{0}\"", formatToString);
				List<Field> addedFields = new List<Field>();

				// Fields are numbered in the order of the Fields list, not their order in the
				// text. With fields A, B, C and a format that uses only C and A, A becomes index
				// 0, C becomes index 1, and the arguments appended are ", A, C".
				foreach(Field field in this.Fields)
				{
					string placeholder = XString.Values("{{0}}", field.Name);
					if(formatToString.Contains(placeholder))
					{
						formatToString = formatToString.Replace(placeholder, XString.Values("{{0}}", addedFields.Count));
						addedFields.Add(field);
					}
				}

				foreach(Field field in addedFields)
					formatToString += XString.Values(", {0}", field.Name);

				formatToString += ")";
				result.AppendLine(XString.Values("{0}	result = {1};", prefix, formatToString));
				result.AppendLine(XString.Values("{0}	return result;", prefix));

				result.AppendLine(XString.Values("{0}}", prefix));
			}
			return result.ToString();
		}

		/// <summary>
		/// Emits one static FieldInfo declaration per field, preceded by a blank line.
		/// </summary>
		public string GenerateItemFieldsInfo(string prefix)
		{
			StringBuilder result = new StringBuilder();
			result.AppendLine();
			// The load name is LoadAlias unless it is blank, then Name. Backslashes are doubled
			// before quotes are escaped, so the backslashes added for quotes are not doubled
			// again.
			foreach(Field f in this.Fields)
				result.AppendLine(XString.Values("{0}public static FieldInfo {1}_info = new FieldInfo(\"{1}\", \"{2}\", {3}, \"{4}\");", prefix, f.Name, string.IsNullOrWhiteSpace(f.LoadAlias) ? f.Name : f.LoadAlias, f.D_DbTypeName, f.Description.Replace("\\", "\\\\").Replace("\"", "\\\"")));

			return result.ToString();
		}

		#region IInternalDesignedType Members

		/// <summary>
		/// For example "Item [Order]".
		/// </summary>
		string IInternalDesignedType.EditorName
		{
			get
			{
				return XString.Values("{0} [{1}]", this.GetType().Name, this.Name);
			}
		}

		/// <summary>
		/// The listed general properties are always visible; the three archive properties are
		/// visible only while IsArchived is true.
		/// </summary>
		Dictionary<string, DesignerTypeDescriptor.Browsables> IInternalDesignedType.GetDynamicProperties()
		{
			Dictionary<string, DesignerTypeDescriptor.Browsables> result = new Dictionary<string, DesignerTypeDescriptor.Browsables>();
			result.Add("Name", DesignerTypeDescriptor.Browsables.Yes);
			result.Add("Description", DesignerTypeDescriptor.Browsables.Yes);
			result.Add("GenerateFieldDescription", DesignerTypeDescriptor.Browsables.Yes);
			result.Add("FormatToString", DesignerTypeDescriptor.Browsables.Yes);
			result.Add("Procedures", DesignerTypeDescriptor.Browsables.Yes);
			result.Add("IsArchived", DesignerTypeDescriptor.Browsables.Yes);
			result.Add("IsReadOnly", DesignerTypeDescriptor.Browsables.Yes);
			result.Add("EditingType", DesignerTypeDescriptor.Browsables.Yes);
			result.Add("EditableMode", DesignerTypeDescriptor.Browsables.Yes);
			result.Add("ExtendedSaveSettings", DesignerTypeDescriptor.Browsables.Yes);

			DesignerTypeDescriptor.Browsables archiveState = DesignerTypeDescriptor.Browsables.No;
			if(this.IsArchived)
			{
				archiveState = DesignerTypeDescriptor.Browsables.Yes;
				// Side effect: an archived item without an Archive gets a new one here, which the
				// ArchiveType, ArchiveDbObject and ArchiveDbObjectType getters rely on.
				if(this.Archive == null)
					this.Archive = new Archive();
			}
			result.Add("ArchiveType", archiveState);
			result.Add("ArchiveDbObject", archiveState);
			result.Add("ArchiveDbObjectType", archiveState);

			return result;
		}

		#endregion

		#region IDesignedType Members

		ICustomTypeDescriptor IDesignedType.CurrentDescriptor
		{
			get
			{
				return new DesignerTypeDescriptor(this);
			}
		}

		/// <summary>
		/// Clears the item's own descriptor and then recurses into fields, links, sources and the
		/// target, skipping any that are null.
		/// </summary>
		void IInternalDesignedType.ClearUnusedProperties()
		{
			(((IDesignedType)this).CurrentDescriptor as DesignerTypeDescriptor).ClearUnusedProperties();
			if(this.Fields != null)
				foreach(Field field in this.Fields)
					(field as IInternalDesignedType).ClearUnusedProperties();
			if(this.Links != null)
				foreach(Link link in this.Links)
					(link as IInternalDesignedType).ClearUnusedProperties();
			if(this.Sources != null)
				foreach(Source source in this.Sources)
					(source as IInternalDesignedType).ClearUnusedProperties();
			if(this.Target != null)
				(this.Target as IInternalDesignedType).ClearUnusedProperties();
		}

		#endregion
	}

	#region BaseList<TItem>

	/// <summary>
	/// Observable list that gives each added element the list's Owner, bubbles element property
	/// changes through one shared handler, tracks changes, and reads and writes itself as XML.
	/// </summary>
	[Serializable]
	public class BaseList<TItem>: System.Collections.ObjectModel.ObservableCollection<TItem>, IXmlItem, INotifyPropertyChanged, IBaseList where	TItem : class, IXmlItem
	{
		/// <summary>
		/// Set by adds and removes; it is only part of HasChanges, which also checks the elements.
		/// </summary>
		bool _hasChanges;
		private string _name = string.Empty;
		/// <summary>
		/// Backs both the INotifyPropertyChanged event and IXmlItem.PropertyChangedHandler, so
		/// subscribers through either see the same notifications.
		/// </summary>
		PropertyChangedEventHandler _propertyChanged;

		/// <summary>
		/// Set only through IXmlItem.SetOwner, and passed on to every element added afterwards.
		/// </summary>
		[Browsable(false)]
		public object Owner
		{
			get;
			private set;
		}

		/// <summary>
		/// Only Add and Remove actions are handled there; Replace, Move and Reset (raised by Sort's
		/// index assignments and by Clear) leave ownership, subscriptions and the change flag
		/// untouched.
		/// </summary>
		public BaseList()
		{
			this.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(this_CollectionChanged);
		}

		public List<TItem> ToList()
		{
			List<TItem> result = new List<TItem>();
			foreach(TItem item in this)
				result.Add(item);

			return result;
		}

		void RaisePropertyChanged(object sender, string property)
		{
			if(this._propertyChanged != null)
				this._propertyChanged(sender, new PropertyChangedEventArgs(property));
		}

		/// <summary>
		/// Linear scan that stops at the first match; an empty list gives false.
		/// </summary>
		public bool Exists(Predicate<TItem> match)
		{
			bool result = false;

			foreach(TItem item in this)
				if(match(item))
				{
					result = true;
					break;
				}

			return result;
		}

		/// <summary>
		/// Returns the first match in list order, or null when none matches.
		/// </summary>
		public TItem Find(Predicate<TItem> match)
		{
			TItem result = null;

			foreach(TItem item in this)
				if(match(item))
				{
					result = item;
					break;
				}

			return result;
		}

		/// <summary>
		/// In-place selection sort: each pass finds the smallest remaining element and swaps it
		/// into position i. For [3, 1, 2]: pass 0 gives [1, 3, 2] and pass 1 gives [1, 2, 3]. It is
		/// not stable, and the swaps go through the indexer.
		/// </summary>
		public void Sort(Comparison<TItem> comparison)
		{
			int minIndex;
			int counter = this.Count;
			for(int i = 0; i < counter - 1; i++)
			{
				TItem min = this[i];
				for(int j = i + 1; j < counter; j++)
				{
					if(comparison(min, this[j]) > 0)
						min = this[j];
				}
				// Compares references; IndexOf finds the first position of an equal element.
				if(min != this[i])
				{
					minIndex = this.IndexOf(min);

					TItem temp = this[i];

					this[i] = min;
					this[minIndex] = temp;
				}
			}
		}

		private void this_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			if(e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
			{
				if(e.NewItems != null)
					foreach(TItem item in e.NewItems)
					{
						item.SetOwner(this.Owner);
						// Removing before adding keeps an element that is added twice from getting
						// a duplicate subscription.
						item.PropertyChangedHandler -= element_PropertyChanged;
						item.PropertyChangedHandler += element_PropertyChanged;
					}

				_hasChanges = true;
				this.RaisePropertyChanged(this, "List");
			}
			else if(e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
			{
				if(e.OldItems != null)
					foreach(TItem item in e.OldItems)
					{
						item.SetOwner(null);
						item.PropertyChangedHandler -= element_PropertyChanged;
					}

				_hasChanges = true;
				this.RaisePropertyChanged(this, "List");
			}
		}

		void element_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			this.RaisePropertyChanged(sender, e.PropertyName);
		}

		#region implementation of IXmlItem

		#region properties

		/// <summary>
		/// Reports true if the list's own flag is set or any element reports changes.
		/// </summary>
		bool IXmlItem.HasChanges
		{
			get
			{
				bool result = _hasChanges;
				if(!result)
					foreach(IXmlItem item in this)
						if(item.HasChanges)
						{
							result = true;
							break;
						}
				return result;
			}
			// Notifies subscribers, under the list's XML name, only when the flag is set to true.
			set
			{
				_hasChanges = value;
				if(_hasChanges)
					this.RaisePropertyChanged(this, _name);
			}
		}
		string IXmlItem.Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}
		PropertyChangedEventHandler IXmlItem.PropertyChangedHandler
		{
			get
			{
				return this._propertyChanged;
			}
			set
			{
				this._propertyChanged = value;
			}
		}
		#endregion

		/// <summary>
		/// Takes the list name from an x:name attribute (matched case-insensitively) and builds one
		/// element per child node through the model's factory. A child that fails to read, or whose
		/// type is not TItem, is skipped without error.
		/// </summary>
		void IXmlItem.ReadXml(BaseModel model, XmlNode node)
		{
			foreach(XmlAttribute attr in node.Attributes)
				try
				{
					if(string.Compare(attr.Name, "x:name", true) == 0)
					{
						_name = attr.Value;
						break;
					}
				}
				catch {}
				
			TItem instance;
			foreach(XmlNode element in node.ChildNodes)
				try
				{
					instance = model.CreateInstance(element.Name) as TItem;
					if(instance != null)
					{
						instance.ReadXml(model, element);
						this.Add(instance);
					}
				}
				catch {}

			// The adds above set the change flag, so a freshly read list is reset to unchanged
			// here.
			_hasChanges = false;
		}
		/// <summary>
		/// An empty list writes nothing but is still marked unchanged. Otherwise the element is
		/// named after the runtime type, and the name is written as x:Name, which ReadXml matches
		/// case-insensitively.
		/// </summary>
		void IXmlItem.WriteXml(XmlWriter output)
		{
			if(this.Count > 0)
			{
				output.WriteStartElement(this.GetType().Name);
				if((_name ?? "").Trim() != string.Empty)
					output.WriteAttributeString("x", "Name", "pelterel.XIDB", _name);

				foreach(TItem item in this)
					item.WriteXml(output);

				output.WriteEndElement();
			}
			_hasChanges = false;
		}

		/// <summary>
		/// Sets the list's owner and passes the same owner down to every current element.
		/// </summary>
		void IXmlItem.SetOwner(object owner)
		{
			this.Owner = owner;
			foreach(IXmlItem item in this)
				item.SetOwner(owner);
		}

		#endregion

		#region IBaseList Members

		int IBaseList.Count
		{
			get
			{
				return this.Count;
			}
		}

		#endregion

		#region INotifyPropertyChanged Members

		event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
		{
			add { this._propertyChanged += value; }
			remove { this._propertyChanged -= value; }
		}

		#endregion
	}

	#endregion

	#region ItemList

	public class ItemList: BaseList<Item>
	{
		public ItemList() {}

		/// <summary>
		/// Selection-sorts a copy of the list by Design.ZIndex, so the list's own order is
		/// unchanged, and assigns a new index only to items that were swapped. For ZIndexes [5, 2,
		/// 9], pass 0 swaps and sets the item with 2 to 0, and the others keep 5 and 9. Every item
		/// needs a Design.
		/// </summary>
		internal void DefragZIndexes()
		{
			List<Item> items = new List<Item>(this);
			for(int i = 0; i < items.Count; i++)
			{
				int minIndex = i;
				for(int j = i + 1; j < items.Count; j++)
				{
					if(items[minIndex].Design.ZIndex > items[j].Design.ZIndex)
						minIndex = j;
				}

				if(minIndex != i)
				{
					Item tmp = items[i];
					items[i] = items[minIndex];
					items[minIndex] = tmp;

					items[i].Design.ZIndex = i;
				}
			}
		}
	}

	#endregion
}
