namespace pelterel.Valviza.Design
{
	#region using

	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing.Design;
	using System.Linq;

	#endregion

	/// <summary>
	/// Ссылочное поле.
	/// </summary>
	public class Link: BaseItem, IInternalDesignedType
	{
		/// <summary>
		/// Название поля, объекта(таблица или процедура).
		/// </summary>
		[Field]
		public string Name
		{
			get { return GetStringNotNull("Name"); }
			set { SetStringNotNull("Name", value); }
		}

		/// <summary>
		/// Описание.
		/// </summary>
		[Field]
		public string Description
		{
			get { return GetStringNotNull("Description"); }
			set { SetStringNotNull("Description", value); }
		}

		/// <summary>
		/// Тип связанного объекта, связан со свойствами Owner, Foreign и Keys.
		/// </summary>
		[Field]
		[RefreshProperties(RefreshProperties.All)]
		public LinkTypes Type
		{
			get { return GetEnum<LinkTypes>("Type"); }
			set { SetEnum<LinkTypes>("Type", value); }
		}

		/// <summary>
		/// Short code written into the generated attribute in place of the enum name. Any LinkTypes
		/// value missing from this switch throws CoreException during generation.
		/// </summary>
		internal string D_Type
		{
			get
			{
				string result;
				switch (Type)
				{
					case LinkTypes.OneToOne:
						result = "r121";
						break;
					case LinkTypes.ManyToOne:
						result = "rM21";
						break;
					case LinkTypes.OneToMany:
						result = "r12M";
						break;
					default:
						throw new CoreException(XString.Values("Неопознанный тип ссылочного поля '{0}'.", Type));
				}
				return result;
			}
		}

		/// <summary>
		/// Режим доступа к обновлению.
		/// </summary>
		[Field]
		[RefreshProperties(RefreshProperties.All)]
		public LinkModes Mode
		{
			get { return GetEnum<LinkModes>("Mode"); }
			set { SetEnum<LinkModes>("Mode", value); }
		}

		#region Foreign

		/// <summary>
		/// Типизация поля Foreign ссылочного поля.
		/// </summary>
		public class ForeignValueConverter: StringConverter
		{
			/// <summary>
			/// Returns whether this object supports a standard set of values that can be picked from a list.
			/// </summary>
			/// <returns>
			/// true if <see cref="M:System.ComponentModel.TypeConverter.GetStandardValues"/> should be called to find a common set of values the object supports; otherwise, false.
			/// </returns>
			/// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext"/> that provides a format context.</param>
			public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
			{
				return true;
			}

			/// <summary>
			/// Returns whether the collection of standard values returned from <see cref="M:System.ComponentModel.TypeConverter.GetStandardValues"/> is an exclusive list of possible values, using the specified context.
			/// </summary>
			/// <returns>
			/// true if the <see cref="T:System.ComponentModel.TypeConverter.StandardValuesCollection"/> returned from <see cref="M:System.ComponentModel.TypeConverter.GetStandardValues"/> is an exhaustive list of possible values; false if other values are possible.
			/// </returns>
			/// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext"/> that provides a format context.</param>
			public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
			{
				return true;
			}

			/// <summary>
			/// Returns a collection of standard values for the data type this type converter is designed for when provided with a format context.
			/// </summary>
			/// <returns>
			/// A <see cref="T:System.ComponentModel.TypeConverter.StandardValuesCollection"/> that holds a standard set of valid values, or null if the data type does not support a standard set of values.
			/// </returns>
			/// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext"/> that provides a format context.</param>
			public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
			{
				TypeConverter.StandardValuesCollection result = null;

				List<string> list = new List<string>();
				// Every step of the chain descriptor → Link → Item → Model is type-checked. If any
				// step fails, the list is empty.
				if (context.Instance is DesignerTypeDescriptor && ((DesignerTypeDescriptor)context.Instance).Item is Link && ((Link)((DesignerTypeDescriptor)context.Instance).Item).Owner is Item && ((Item)((Link)((DesignerTypeDescriptor)context.Instance).Item).Owner).Owner is Model)
				{
					var model = (Model)((Item)((Link)((DesignerTypeDescriptor)context.Instance).Item).Owner).Owner;
					foreach (var t in model.Items)
					{
						list.Add(t.Name);
					}
				}
				list.Sort((x, y) => string.Compare(x, y));
				result = new TypeConverter.StandardValuesCollection(list);

				return result;
			}
		}

		/// <summary>
		/// Имя свойства(объекта) связанного объекта.
		/// </summary>
		[Field]
		[TypeConverter(typeof(ForeignValueConverter))]
		[RefreshProperties(RefreshProperties.All)]
		public string Foreign
		{
			get { return GetStringNotNull("Foreign"); }
			set { SetStringNotNull("Foreign", value); }
		}

		#endregion

		/// <summary>
		/// Имя свойства(объекта) ссылающегося объекта.
		/// </summary>
		public string Primary
		{
			get
			{
				// When the owner is not an Item, "unknow" is returned as the name.
				return Owner is Item ? ((Item)Owner).Name : "unknow";
			}
		}

		internal string D_PropertyType
		{
			get
			{
				// Example: Foreign "Order" with OneToMany gives "SList<Order>". Any other type
				// gives "Order".
				return (Type == LinkTypes.OneToMany) ? XString.Values("SList<{0}>", Foreign) : Foreign;
			}
		}

		internal string D_GetPropertyType
		{
			get
			{
				return (Type == LinkTypes.OneToMany) ? XString.Values("SList<{0}>", Foreign) : Foreign;
			}
		}

		#region Source

		/// <summary>
		/// Типизация поля Source ссылочного поля.
		/// </summary>
		public class SourceValueConverter: StringConverter
		{
			/// <summary>
			/// Returns whether this object supports a standard set of values that can be picked from a list.
			/// </summary>
			/// <returns>
			/// true if <see cref="M:System.ComponentModel.TypeConverter.GetStandardValues"/> should be called to find a common set of values the object supports; otherwise, false.
			/// </returns>
			/// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext"/> that provides a format context.</param>
			public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
			{
				return true;
			}

			/// <summary>
			/// Returns whether the collection of standard values returned from <see cref="M:System.ComponentModel.TypeConverter.GetStandardValues"/> is an exclusive list of possible values, using the specified context.
			/// </summary>
			/// <returns>
			/// true if the <see cref="T:System.ComponentModel.TypeConverter.StandardValuesCollection"/> returned from <see cref="M:System.ComponentModel.TypeConverter.GetStandardValues"/> is an exhaustive list of possible values; false if other values are possible.
			/// </returns>
			/// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext"/> that provides a format context.</param>
			public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
			{
				return true;
			}

			/// <summary>
			/// Returns a collection of standard values for the data type this type converter is designed for when provided with a format context.
			/// </summary>
			/// <returns>
			/// A <see cref="T:System.ComponentModel.TypeConverter.StandardValuesCollection"/> that holds a standard set of valid values, or null if the data type does not support a standard set of values.
			/// </returns>
			/// <param name="context">An <see cref="T:System.ComponentModel.ITypeDescriptorContext"/> that provides a format context.</param>
			public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
			{
				TypeConverter.StandardValuesCollection result = null;

				List<string> list = new List<string>();
				if (context.Instance is DesignerTypeDescriptor && ((DesignerTypeDescriptor)context.Instance).Item is Link && ((Link)((DesignerTypeDescriptor)context.Instance).Item).Owner is Item && ((Item)((Link)((DesignerTypeDescriptor)context.Instance).Item).Owner).Owner is Model)
				{
					var link = (Link)((DesignerTypeDescriptor)context.Instance).Item;
					var model = (Model)((Item)link.Owner).Owner;
                    // Sources come from the first model item whose name equals Foreign. If none
                    // matches, the list is empty. Foreign refreshes all properties, so this list
                    // follows it.
                    var item = model.Items.Find(it => it.Name == link.Foreign);
                    if (item != null)
                    {
                        foreach (var s in item.Sources)
                        {
                            list.Add((s.Name == string.Empty) ? Constants.DesignerPropertyDefaultValue : s.Name);
                        }
                    }
				}
				list.Sort((x, y) => string.Compare(x, y));
				result = new TypeConverter.StandardValuesCollection(list);

				return result;
			}
		}

		/// <summary>
		/// Источник связанного объекта.
		/// </summary>
		[Field]
		[TypeConverter(typeof(SourceValueConverter))]
		[RefreshProperties(RefreshProperties.All)]
		public string Source
		{
			// Unlike the other strings, Source can be null, which is why generation checks for
			// null explicitly.
			get { return GetString("Source"); }
			set { SetString("Source", value); }
		}

		#endregion

		/// <summary>
		/// Ключи, используемые для реализации внешнего ключа по ссылочным полям.
		/// </summary>
		[Field]
		public LinkKeyList Keys
		{
			get { return GetItem<LinkKeyList>("Keys"); }
			set { SetItem("Keys", value); }
		}

		/// <summary>
		/// Параметры, которые будут передаваться в процедуру.
		/// </summary>
		[Field]
		public LinkParameterList Parameters
		{
			get { return GetItem<LinkParameterList>("Parameters"); }
			set { SetItem("Parameters", value); }
		}

		/// <summary>
		/// Наименование функции для чтения потомков(*MANY) или предка(*ONE) данного объекта.
		/// </summary>
		[Field]
		[RefreshProperties(RefreshProperties.All)]
		public string Function
		{
			get { return GetStringNotNull("Function"); }
			set { SetStringNotNull("Function", value); }
		}

		/// <summary>
		/// Правило удаления связанных объектов при удалении устанавливается свойством DeleteRule. Возможны следующие варианты: NoAction, Cascade, SetNull.
		/// </summary>
		[Field]
		public LinkRules DeleteRule
		{
			get { return GetEnum<LinkRules>("DeleteRule"); }
			set { SetEnum<LinkRules>("DeleteRule", value); }
		}

		// Для отслеживания изменения свойств в зависимости от Function.
		private LinkModes? _mode_original = null;

		/// <summary>
		/// Инициализует экземпляр класса, описывающего ссылочное поле.
		/// </summary>
		public Link()
		{
		}
		
		/// <summary>
		/// Вызывается перед сохранением XML.
		/// </summary>
		protected override void OnBeforeSave()
		{
			base.OnBeforeSave();
			((IInternalDesignedType) this).GetDynamicProperties();
		}

		/// <summary>
		/// Вызывается после успешного сохранения.
		/// </summary>
		protected override void OnAfterSave()
		{
			// After a successful save, the remembered mode is dropped. A Lazy mode forced by
			// Function then stays as saved, and clearing Function no longer restores the earlier
			// mode.
			_mode_original = null;
		}

		internal string GenerateAttributeCode(string prefix)
		{
			string result = string.Empty;

			#region Type

			// Writes the short code from D_Type rather than the enum name, so an unmapped Type
			// fails here.
			result += XString.Values("{0}Type = LinkTypes.{1}", (result != string.Empty) ? ", " : "", D_Type);

			#endregion

			#region Mode

			result += XString.Values("{0}Mode = LinkModes.{1}", (result != string.Empty) ? ", " : "", Mode);

			#endregion

			#region DeleteRule

			result += XString.Values("{0}DeleteRule = LinkRules.{1}", (result != string.Empty) ? ", " : "", DeleteRule);

			#endregion

			#region Foreign

			if (Foreign != string.Empty)
			{
				result += XString.Values("{0}Foreign = typeof({1})", (result != string.Empty) ? ", " : "", Foreign);
			}

			#endregion

			#region Source

			// Null, empty and "(default)" all mean no source, and Source is then omitted.
			if (Source != null && Source != string.Empty && Source != Constants.DesignerPropertyDefaultValue)
			{
				result += XString.Values("{0}Source = \"{1}\"", (result != string.Empty) ? ", " : "", Source);
			}

			#endregion

			#region Function

			if (Function != string.Empty)
			{
				result += XString.Values("{0}Function = \"{1}\"", (result != string.Empty) ? ", " : "", Function);
			}

			#endregion

			// Example: OneToMany, Lazy, NoAction, Foreign "Order" gives "[Link(Type =
			// LinkTypes.r12M, Mode = LinkModes.Lazy, DeleteRule = LinkRules.NoAction, Foreign =
			// typeof(Order))]".
			result = XString.Values("{1}[Link{0}]", (result != string.Empty) ? XString.Values("({0})", result) : "", prefix);

			return result;
		}

		/// <summary>
		/// Добавляем ключ к ссылке.
		/// </summary>
		/// <param name="key">Ключ.</param>
		public void AddKey(LinkKey key)
		{
			// The owner is set before the key joins the list. The list is flagged as changed so
			// the addition is saved.
			key.Owner = this;
			Keys.Add(key);
			((IXmlItem)Keys).HasChanges = true;
		}

		/// <summary>
		/// Удаляет ключ из ссылки.
		/// </summary>
		/// <param name="key">Ключ.</param>
		public void RemoveKey(LinkKey key)
		{
			// Removal flags the list as changed. The removed key's Owner is not reset.
			Keys.Remove(key);
			((IXmlItem)Keys).HasChanges = true;
		}

		/// <summary>
		/// Добавляем параметр к ссылке.
		/// </summary>
		/// <param name="parameter">Параметр.</param>
		public void AddParameter(LinkParameter parameter)
		{
			parameter.Owner = this;
			Parameters.Add(parameter);
			((IXmlItem)Parameters).HasChanges = true;
		}

		/// <summary>
		/// Удаляет параметр из ссылки.
		/// </summary>
		/// <param name="parameter">Параметр.</param>
		public void RemoveParameter(LinkParameter parameter)
		{
			Parameters.Remove(parameter);
			((IXmlItem)Parameters).HasChanges = true;
		}

		/// <summary>
		/// Удаляет все параметры из ссылки.
		/// </summary>
		public void ClearParameters()
		{
			// Clearing flags the list as changed so that the now-empty list is saved.
			Parameters.Clear();
			((IXmlItem)Parameters).HasChanges = true;
		}

		/// <summary>
		/// Клонирует.
		/// </summary>
		/// <returns>Копия.</returns>
		public Link Clone()
		{
			// The copy is filled through Apply, so it gets new key and parameter lists with cloned
			// entries.
			Link result = new Link();
			result.Apply(this);
			return result;
		}

		/// <summary>
		/// Применяет.
		/// </summary>
		/// <param name="source">Источник.</param>
		public void Apply(Link source)
		{
			Name = source.Name;
			Description = source.Description;
			Type = source.Type;
			Mode = source.Mode;
			Foreign = source.Foreign;
			Source = source.Source;
			DeleteRule = source.DeleteRule;

			// The key and parameter lists are replaced with new ones holding clones, so later
			// edits do not reach the source link's lists.
			Keys = new LinkKeyList();
			foreach (var key in source.Keys)
            {
                Keys.Add(key.Clone());
            }

			Parameters = new LinkParameterList();
			foreach (var parameter in source.Parameters)
			{
                Parameters.Add(parameter.Clone());
			}

			Function = source.Function;
		}

        #region IInternalDesignedType members

        string IInternalDesignedType.EditorName
        {
            get { return XString.Values("{0} [{1}.{2}]", GetType().Name, Owner is Item ? ((Item)Owner).Name : "?", Name); }
        }

        Dictionary<string, DesignerTypeDescriptor.Browsables> IInternalDesignedType.GetDynamicProperties()
        {
            Dictionary<string, DesignerTypeDescriptor.Browsables> result = new Dictionary<string, DesignerTypeDescriptor.Browsables>();
            // Name.
            result.Add("Name", DesignerTypeDescriptor.Browsables.Yes);

            // Description.
            result.Add("Description", DesignerTypeDescriptor.Browsables.Yes);

            // Type.
            result.Add("Type", DesignerTypeDescriptor.Browsables.Yes);

            // Foreign.
            result.Add("Foreign", DesignerTypeDescriptor.Browsables.Yes);

            // Primary.
            result.Add("Primary", DesignerTypeDescriptor.Browsables.Yes);

            // Keys.
            result.Add("Keys", DesignerTypeDescriptor.Browsables.Yes);

            // Mode.
            var value = DesignerTypeDescriptor.Browsables.ReadOnly;
            // This has side effects. While Function is set, Mode is forced to Lazy and made
            // read-only, and the previous mode is remembered once. When Function is cleared, the
            // remembered mode is restored.
            if (Function == string.Empty)
            {
                value = DesignerTypeDescriptor.Browsables.Yes;
                if (_mode_original != null)
                {
                    Mode = _mode_original.Value;
                    _mode_original = null;
                }
            }
            else if (Mode != LinkModes.Lazy)
            {
                // The mode is remembered only the first time, so repeated calls keep the value
                // from before it was forced.
                if (_mode_original == null)
                {
                    _mode_original = Mode;
                }
                Mode = LinkModes.Lazy;

            }
            result.Add("Mode", value);

            // Source, Parameters.
            value = DesignerTypeDescriptor.Browsables.No;
            // Source and Parameters are hidden while Function is set.
            if (Function == string.Empty)
            {
                value = DesignerTypeDescriptor.Browsables.Yes;
            }
            result.Add("Source", value);
            result.Add("Parameters", value);

            // Function.
            value = DesignerTypeDescriptor.Browsables.No;
            // Function shows only in Lazy mode. A link with Function set is forced to Lazy, so
            // Function stays visible.
            if (Mode == LinkModes.Lazy)
            {
                value = DesignerTypeDescriptor.Browsables.Yes;
            }
            result.Add("Function", value);

            // DeleteRule.
            result.Add("DeleteRule", DesignerTypeDescriptor.Browsables.Yes);

            return result;
        }

        ICustomTypeDescriptor IDesignedType.CurrentDescriptor
        {
            get { return new DesignerTypeDescriptor(this); }
        }

        void IInternalDesignedType.ClearUnusedProperties()
        {
            ((DesignerTypeDescriptor)((IDesignedType)this).CurrentDescriptor).ClearUnusedProperties();
        }

        #endregion
	}
}
