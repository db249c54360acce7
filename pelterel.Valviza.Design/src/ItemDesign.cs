namespace pelterel.Valviza.Design
{
	/// <summary>
	/// Дизайн Item.
	/// </summary>
	public class ItemDesign: BaseItem
	{
		/// <summary>
		/// This is both the initial width and the minimum that the Width setter allows.
		/// </summary>
		internal static double DefaultWidth = 150;

		/// <summary>
		/// Z-Index.
		/// </summary>
		[Field(IsAffectChanges = false)]
		public int ZIndex
		{
			get { return GetInt("ZIndex"); }
			set { SetInt("ZIndex", value); }
		}

		/// <summary>
		/// Координата X(слева).
		/// </summary>
		[Field]
		public double Left
		{
			get { return GetDouble("Left"); }
			set { SetDouble("Left", value); }
		}

		/// <summary>
		/// Координата Y(сверху).
		/// </summary>
		[Field]
		public double Top
		{
			get { return GetDouble("Top"); }
			set { SetDouble("Top", value); }
		}

		/// <summary>
		/// Координата X(справа).
		/// </summary>
		[Field]
		public double Right
		{
			get { return GetDouble("Right"); }
			set { SetDouble("Right", value); }
		}

		/// <summary>
		/// Координата Y(снизу).
		/// </summary>
		[Field]
		public double Bottom
		{
			get { return GetDouble("Bottom"); }
			set { SetDouble("Bottom", value); }
		}

		/// <summary>
		/// Ширина Item.
		/// </summary>
		[Field]
		public double Width
		{
			get { return GetDouble("Width"); }
			set
			{
				// Widths below the minimum are raised to it. For example, 120 is stored as 150.
				if (value < DefaultWidth) value = DefaultWidth;
				SetDouble("Width", value);
			}
		}

		/// <summary>
		/// Определет, свёрнута ли карточка.
		/// </summary>
		[Field]
		public bool IsCollapsed
		{
			// A card that has no stored value reads as expanded, not collapsed.
			get { return GetBool("IsCollapsed", false); }
			set { SetBool("IsCollapsed", value); }
		}

		/// <summary>
		/// Определет, развёрнута ли группа Fields.
		/// </summary>
		[Field]
		public bool IsFieldsExpanded
		{
			// Field and Sources groups with no stored value read as expanded.
			get { return GetBool("IsFieldsExpanded", true); }
			set { SetBool("IsFieldsExpanded", value); }
		}

		/// <summary>
		/// Определет, развёрнута ли группа Sources.
		/// </summary>
		[Field]
		public bool IsSourcesExpanded
		{
			get { return GetBool("IsSourcesExpanded", true); }
			set { SetBool("IsSourcesExpanded", value); }
		}

		/// <summary>
		/// Используемый провайдер по работе с источниками.
		/// </summary>
		[Field]
		public DbProviders DbProvider
		{
			get { return GetEnum<DbProviders>("DbProvider"); }
			set { SetEnum<DbProviders>("DbProvider", value); }
		}

		/// <summary>
		/// Инициализует экземпляр класса информацией о форме.
		/// </summary>
		public ItemDesign()
		{
			// The width is set through the setter, so it is stored as a field value rather than
			// left to a default.
			Width = DefaultWidth;
		}
	}
}
