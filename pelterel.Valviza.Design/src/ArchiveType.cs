namespace pelterel.Valviza.Design
{
	#region using

	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing.Design;

	#endregion

	/// <summary>
	/// Тип архива.
	/// </summary>
	public class ArchiveType: BaseItem
	{
		/// <summary>
		/// Название типа архива.
		/// </summary>
		[Field]
		public string Name
		{
			get { return GetStringNotNull("Name"); }
			set 
			{
				// A rename is pushed to every item whose Archive.Type names this type. This must
				// run before SetStringNotNull, because Name still returns the old value here.
				if (Owner != null && Name != value)
				{
					foreach (Item item in ((Model)Owner).Items)
					{
						if (item.Archive != null)
						{
							// In items, an archive type with an empty name is referred to as
							// "(default)". Matching and the new value both apply that mapping.
							if (Name != string.Empty && item.Archive.Type == Name
							    || Name == string.Empty && item.Archive.Type == Constants.DesignerPropertyDefaultValue)
							{
								item.Archive.Type = value == string.Empty ? Constants.DesignerPropertyDefaultValue : value;
							}
						}
					}
				}
				SetStringNotNull("Name", value);
			}
		}

		/// <summary>
		/// Команда для объекта - вставка.
		/// </summary>
		[Field]
		public string InsertAction
		{
			get { return GetStringNotNull("InsertAction"); }
			set { SetStringNotNull("InsertAction", value); }
		}

		/// <summary>
		/// Команда для объекта - изменение.
		/// </summary>
		[Field]
		public string UpdateAction
		{
			get { return GetStringNotNull("UpdateAction"); }
			set { SetStringNotNull("UpdateAction", value); }
		}

		/// <summary>
		/// Команда для объекта - удаление.
		/// </summary>
		[Field]
		public string DeleteAction
		{
			get { return GetStringNotNull("DeleteAction"); }
			set { SetStringNotNull("DeleteAction", value); }
		}

		/// <summary>
		/// Поле для команды объекта.
		/// </summary>
		[Field]
		public string ActionField
		{
			get { return GetStringNotNull("ActionField"); }
			set { SetStringNotNull("ActionField", value); }
		}

		/// <summary>
		/// Поле для даты модификации объекта.
		/// </summary>
		[Field]
		public string TimeField
		{
			get { return GetStringNotNull("TimeField"); }
			set { SetStringNotNull("TimeField", value); }
		}

		/// <summary>
		/// Поле для пользователя, вызвавшего модификацию объекта.
		/// </summary>
		[Field]
		public string UserField
		{
			get { return GetStringNotNull("UserField"); }
			set { SetStringNotNull("UserField", value); }
		}

		#region UserModelParameter

		/// <summary>
		/// Типизация поля UserModelParameter типа архива.
		/// </summary>
		public class UserModelParameterValueConverter: StringConverter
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
				// Unlike the other converters, context.Instance here is the ArchiveType itself,
				// and its owner must be the Model.
				if (context.Instance is ArchiveType && ((ArchiveType)context.Instance).Owner is Model)
				{
					var model = (Model)((ArchiveType)context.Instance).Owner;
					foreach (var t in model.Parameters)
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
		/// Параметр модели, который отвечает за хранение имени пользователя, вызвавшего модификацию объекта.
		/// </summary>
		[Field]
		[TypeConverter(typeof(UserModelParameterValueConverter))]
		public string UserModelParameter
		{
			get { return GetStringNotNull("UserModelParameter"); }
			set { SetStringNotNull("UserModelParameter", value); }
		}

		#endregion

		/// <summary>
		/// Инициализует экземпляр класса, описывающего тип архива.
		/// </summary>
		public ArchiveType()
		{
		}

		/// <summary>
		/// Builds the [ArchiveType(...)] line. Name and UserModelParameter are written only when
		/// set. The action and field names are always written, even when empty.
		/// </summary>
		internal string GenerateAttributeCode(string prefix)
		{
			string result = string.Empty;

			#region Name

			if (Name != string.Empty)
			{
				result += XString.Values("{0}Name = \"{1}\"", (result != string.Empty) ? ", " : "", Name);
			}

			#endregion

			#region InsertAction

			result += XString.Values("{0}InsertAction = \"{1}\"", (result != string.Empty) ? ", " : "", InsertAction);

			#endregion

			#region UpdateAction

			result += XString.Values("{0}UpdateAction = \"{1}\"", (result != string.Empty) ? ", " : "", UpdateAction);

			#endregion

			#region DeleteAction

			result += XString.Values("{0}DeleteAction = \"{1}\"", (result != string.Empty) ? ", " : "", DeleteAction);

			#endregion

			#region ActionField

			result += XString.Values("{0}ActionField = \"{1}\"", (result != string.Empty) ? ", " : "", ActionField);

			#endregion

			#region TimeField

			result += XString.Values("{0}TimeField = \"{1}\"", (result != string.Empty) ? ", " : "", TimeField);

			#endregion

			#region UserField

			result += XString.Values("{0}UserField = \"{1}\"", (result != string.Empty) ? ", " : "", UserField);

			#endregion

			#region UserModelParameter

			if (UserModelParameter != string.Empty)
			{
				result += XString.Values("{0}UserModelParameter = \"{1}\"", (result != string.Empty) ? ", " : "", UserModelParameter);
			}

			#endregion

			// Example: Name "H" with everything else empty gives "[ArchiveType(Name = "H",
			// InsertAction = "", ..., UserField = "")]".
			result = XString.Values("{1}[ArchiveType{0}]", (result != string.Empty) ? XString.Values("({0})", result) : "", prefix);

			return result;
		}
	}
}
