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
	/// Таргет генерации кода.
	/// </summary>
	public class Target: BaseItem, IInternalDesignedType
	{
		/// <summary>
		/// Тип текущей записи.
		/// </summary>
		[Field]
		[RefreshProperties(RefreshProperties.All)]
		public TargetTypes Type
		{
			get { return GetEnum<TargetTypes>("Type"); }
			set { SetEnum<TargetTypes>("Type", value); }
		}

		#region Mode

		/// <summary>
		/// Pick list for Mode, built from the owning model's TargetModes. Because the list is
		/// exclusive, the editor accepts only the listed names. A mode with an empty name is shown
		/// as "(default)".
		/// </summary>
		public class ModeValueConverter : StringConverter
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
				// Here context.Instance is the DesignerTypeDescriptor that wraps the Target, not
				// the Target itself. For any other instance the list stays empty.
				if (context.Instance is DesignerTypeDescriptor && ((DesignerTypeDescriptor)context.Instance).Item is Target)
				{
					// The Target's owner is taken to be an Item, and that Item's owner to be the
					// Model. Neither step is type-checked, unlike the Link converters.
					var model = (Model)((Item)((Target)((DesignerTypeDescriptor)context.Instance).Item).Owner).Owner;
					foreach (var t in model.TargetModes)
					{
						list.Add((t.Name == string.Empty) ? Constants.DesignerPropertyDefaultValue : t.Name);
					}
				}
				// The names are sorted with culture-aware comparison, so the list order does not
				// follow the order of TargetModes in the model.
				list.Sort((x, y) => string.Compare(x, y));
				result = new TypeConverter.StandardValuesCollection(list);

				return result;
			}
		}

		/// <summary>
		/// Режим таргета генерации кода(в основном для таргетов процедур).
		/// </summary>
		[Field]
		[TypeConverter(typeof(ModeValueConverter))]
		public string Mode
		{
			get { return GetStringNotNull("Mode"); }
			set { SetStringNotNull("Mode", value); }
		}

		#endregion

		/// <summary>
		/// Объект БД, с которым связана таблица(для таргета таблиц) или процедура(для таргета процедур).
		/// </summary>
		[Field]
		public string DbObject
		{
			get { return GetStringNotNull("DbObject"); }
			set { SetStringNotNull("DbObject", value); }
		}

		/// <summary>
		/// Название объекта, созданного SQL командой Insert.
		/// </summary>
		[Field]
		public string DbObjectNew
		{
			get { return GetStringNotNull("DbObjectNew"); }
			set { SetStringNotNull("DbObjectNew", value); }
		}

		/// <summary>
		/// Название объекта, созданного SQL командой Insert(Update).
		/// </summary>
		[Field]
		public string DbObjectModified
		{
			get { return GetStringNotNull("DbObjectModified"); }
			set { SetStringNotNull("DbObjectModified", value); }
		}

		/// <summary>
		/// Название объекта, созданного SQL командой Insert(Delete).
		/// </summary>
		[Field]
		public string DbObjectDeleted
		{
			get { return GetStringNotNull("DbObjectDeleted"); }
			set { SetStringNotNull("DbObjectDeleted", value); }
		}

		/// <summary>
		/// Инициализует экземпляр класса, описывающего таргет генерации кода.
		/// </summary>
		public Target()
		{
		}

		/// <summary>
		/// Вызывается перед сохранением XML.
		/// </summary>
		protected override void OnBeforeSave()
		{
			// The visibility map is recomputed before saving and the map itself is discarded. Only
			// side effects of computing it matter here.
			base.OnBeforeSave();
			((IInternalDesignedType) this).GetDynamicProperties();
		}

		/// <summary>
		/// Builds the [Target(...)] attribute line. Type is always written. Mode and the DbObject
		/// names are written only when set. Values go into quotes as they are.
		/// </summary>
		internal string GenerateAttributeCode(string prefix)
		{
			string result = string.Empty;

			#region Type

			// result is still empty at this point, so no separator is written. Type therefore
			// always comes first.
			result += XString.Values("{0}Type = TargetTypes.{1}", (result != string.Empty) ? ", " : "", Type);

			#endregion

			#region Mode

			// "(default)" is the pick-list marker for an empty mode, so it counts as no mode and
			// is left out.
			if (Mode != string.Empty && Mode != Constants.DesignerPropertyDefaultValue)
			{
				result += XString.Values("{0}Mode = \"{1}\"", (result != string.Empty) ? ", " : "", Mode);
			}

			#endregion

			#region DbObject

			if (DbObject != string.Empty)
			{
				result += XString.Values("{0}DbObject = \"{1}\"", (result != string.Empty) ? ", " : "", DbObject);
			}

			#endregion

			#region DbObjectNew

			if (DbObjectNew != string.Empty)
			{
				result += XString.Values("{0}DbObjectNew = \"{1}\"", (result != string.Empty) ? ", " : "", DbObjectNew);
			}

			#endregion

			#region DbObjectModified

			if (DbObjectModified != string.Empty)
			{
				result += XString.Values("{0}DbObjectModified = \"{1}\"", (result != string.Empty) ? ", " : "", DbObjectModified);
			}

			#endregion

			#region DbObjectDeleted

			if (DbObjectDeleted != string.Empty)
			{
				result += XString.Values("{0}DbObjectDeleted = \"{1}\"", (result != string.Empty) ? ", " : "", DbObjectDeleted);
			}

			#endregion

			// Type is always present, so the parentheses are never dropped. Example: prefix "\t",
			// Table, DbObject "T1" gives "\t[Target(Type = TargetTypes.Table, DbObject =
			// "T1")]".
			result = XString.Values("{1}[Target{0}]", (result != string.Empty) ? XString.Values("({0})", result) : "", prefix);

			return result;
		}

		#region IInternalDesignedType members

		string IInternalDesignedType.EditorName
		{
			// Example: "Target [Orders.Procedure]". The name part is "?" when the owner is not an
			// Item.
			get { return XString.Values("{0} [{1}.{2}]", GetType().Name, Owner is Item ? ((Item)Owner).Name : "?", Type); }
		}

		/// <summary>
		/// Decides which properties the editor shows for the current Type. Mode shows only for
		/// Procedure. DbObject shows for Procedure and Table. The New/Modified/Deleted names show
		/// only for Procedures.
		/// </summary>
		Dictionary<string, DesignerTypeDescriptor.Browsables> IInternalDesignedType.GetDynamicProperties()
		{
			Dictionary<string, DesignerTypeDescriptor.Browsables> result = new Dictionary<string, DesignerTypeDescriptor.Browsables>();
			// Type.
			result.Add("Type", DesignerTypeDescriptor.Browsables.Yes);

			// Mode.
			var value = DesignerTypeDescriptor.Browsables.No;
			if (Type == TargetTypes.Procedure)
			{
				value = DesignerTypeDescriptor.Browsables.Yes;
			}
			result.Add("Mode", value);

			// Db Object.
			value = DesignerTypeDescriptor.Browsables.No;
			if (Type == TargetTypes.Procedure || Type == TargetTypes.Table)
			{
				value = DesignerTypeDescriptor.Browsables.Yes;
			}
			result.Add("DbObject", value);

			// Db Object New, Db Object Modified, Db Object Deleted.
			value = DesignerTypeDescriptor.Browsables.No;
			if (Type == TargetTypes.Procedures)
			{
				value = DesignerTypeDescriptor.Browsables.Yes;
			}
			result.Add("DbObjectNew", value);
			result.Add("DbObjectModified", value);
			result.Add("DbObjectDeleted", value);

			return result;
		}

		ICustomTypeDescriptor IDesignedType.CurrentDescriptor
		{
			// A new descriptor is created on every access, so it holds no state between calls.
			get { return new DesignerTypeDescriptor(this); }
		}

		void IInternalDesignedType.ClearUnusedProperties()
		{
			((DesignerTypeDescriptor)((IDesignedType)this).CurrentDescriptor).ClearUnusedProperties();
		}

		#endregion
	}
}
