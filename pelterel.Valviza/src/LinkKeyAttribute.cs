namespace pelterel.Valviza
{
	using System;

	/// <summary>
	/// The attribute may repeat on one property, so a link can combine several key pairs.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
	public class LinkKeyAttribute : Attribute
	{
		private string _primary = String.Empty;
		private string _foreign = String.Empty;

		/// <summary>
		/// Имя свойства этого класса, которое является частью связи и должно
		/// соответствовать описанию атрибута FieldAttribute.
		/// </summary>
		public string Primary
		{
			get { return _primary; }
			// Null becomes an empty string and surrounding spaces are dropped, so name comparisons
			// never see null.
			set { _primary = (value ?? String.Empty).Trim(); }
		}

		internal FieldAttribute PrimaryInfo { get; set; }

		/// <summary>
		/// Имя свойства для класса в другом элементе, которое является партнером
		/// для этого элемента в связи и должно соответствовать описанию атрибута
		/// FieldAttribute.
		/// </summary>
		public string Foreign
		{
			get { return _foreign; }
			set { _foreign = (value ?? String.Empty).Trim(); }
		}

		internal FieldAttribute ForeignInfo { get; set; }

		/// <summary>
		/// Устанавливает поставщика данных по умолчанию для связи.
		/// </summary>
		public Type Provider { get; set; }

		/// <summary>
		/// Позволяет установить имя свойства класса, которое соответствует ключу
		/// связи для этого и другого объектных типов.
		/// </summary>
		/// <param name="key">
		/// Имя ключа элемента данных, которое соответствует имени свойства
		/// помеченного атрибутом <c>FieldAttribute</c>
		/// </param>
		public LinkKeyAttribute(string key)
		{
			CoreException.CheckEmpty("key", key);

			// With a single key both sides of the link use the same property name; blank or null
			// keys are rejected first.
			this.Primary = this.Foreign = key.Trim();
		}

		public LinkKeyAttribute()
		{
		}
	}
}
