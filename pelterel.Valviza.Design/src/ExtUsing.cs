namespace pelterel.Valviza.Design
{
	/// <summary>
	/// Using.
	/// </summary>
	public class ExtUsing: BaseItem
	{
		/// <summary>
		/// Имя подключаемого пространства имён.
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
		/// Инициализует экземпляр класса расширения.
		/// </summary>
		public ExtUsing()
		{
		}

		internal string GenerateAttributeCode(string prefix)
		{
			string result = string.Empty;

			// A null, empty or whitespace name produces an empty string, so no using line is
			// emitted.
			if (!string.IsNullOrWhiteSpace(Name))
			{
				// Example: prefix "\t" and Name "System.Linq" give "\tusing System.Linq;".
				result = XString.Values("{0}using {1};", prefix, Name);
			}

			return result;
		}
	}
}
