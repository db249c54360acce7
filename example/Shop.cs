/*
 * Declares the Shop model: ShopModel gives typed access to one item source per entity, to the User
 * and Since model parameters and to the CountCustomers procedure, while each entity class maps its
 * properties to database columns through attributes. Loading goes through each class's ReadItem,
 * which takes values out of a record by a slot map, and Compare and GetHashKeyCode give field
 * equality and a key hash. Setters call base.Set and links call GetLink and SetLink with the
 * property name as a string, so those strings must match the property names. Customer and Order
 * are linked both ways on Customer.Id and Order.CustomerId.
 */
using pelterel;
using pelterel.Valviza;
using System.Data;

namespace Shop
{
	[TargetMode(Name = "Save", Parameter = "@mode", New = "I", Modified = "U", Deleted = "D")]
	[ModelParameter(Name = "User", Type = DbType.String, Size = 50)]
	[ModelParameter(Name = "Since", Type = DbType.DateTime)]
	[Procedure(Name = "CountCustomers", DbObject = "CustomerCount")]
	[ProcedureParameter(Procedure = "CountCustomers", Name = "@city", Type = DbType.String, Size = 50)]
	[ProcedureParameter(Procedure = "CountCustomers", Name = "@count", Type = DbType.Int32, Order = 1, IsOutput = true)]
	[ArchiveType(Name = "Standard", InsertAction = "I", UpdateAction = "U", DeleteAction = "D", ActionField = "Action", TimeField = "Time", UserField = "UserName", UserModelParameter = "User")]
	/// <summary>Sample shop model
	/// </summary>
	public class ShopModel : BaseModel
	{
		#region fields & properties

		/// <summary>accessor to model parameters
		/// </summary>
		private ModelParameters _parameters = null;

		/// <summary>get accessor to model parameters
		/// </summary>
		public ModelParameters Parameters
		{
			// Created once in the constructor after the base constructor has run, so it is null
			// while BaseModel's constructor is still running.
			get { return _parameters; }
		}

		/// <summary>get accessor for 'Customer'
		/// </summary>
		public Customer_Source Customer
		{
			// The cast requires the source registered under Customer to be a Customer_Source; any
			// other type throws InvalidCastException. Order and CustomerName likewise cast to
			// their own subclasses, and Product and Supplier to a plain ItemSource of their type.
			get { return (Customer_Source)base.GetSource("Customer"); }
		}

		/// <summary>get accessor for 'Order of a customer'
		/// </summary>
		public Order_Source Order
		{
			get { return (Order_Source)base.GetSource("Order"); }
		}

		/// <summary>get accessor for 'Product, saved through one procedure'
		/// </summary>
		public ItemSource<Product> Product
		{
			get { return (ItemSource<Product>)base.GetSource("Product"); }
		}

		/// <summary>get accessor for 'Supplier, saved through insert, update and delete procedures'
		/// </summary>
		public ItemSource<Supplier> Supplier
		{
			get { return (ItemSource<Supplier>)base.GetSource("Supplier"); }
		}

		/// <summary>get accessor for 'Customer name, read only'
		/// </summary>
		public CustomerName_Source CustomerName
		{
			get { return (CustomerName_Source)base.GetSource("CustomerName"); }
		}

		#endregion

		#region nested types

		/// <summary>class of accessor to model parameters
		/// </summary>
		public class ModelParameters
		{
			#region fields & properties

			private BaseModel _model = null;

			public System.String User
			{
				// The stored value is cast straight to string; User is declared among the model
				// parameters as a string of size 50.
				get { return (System.String)_model.GetParameterValue("User"); }
				set { _model.SetParameterValue("User", value); }
			}

			public System.DateTime? Since
			{
				// The cast to DateTime? succeeds only when the stored value is null or a boxed
				// DateTime.
				get { return (System.DateTime?)_model.GetParameterValue("Since"); }
				set { _model.SetParameterValue("Since", value); }
			}

			#endregion

			#region methods

			public ModelParameters(BaseModel model)
			{
				_model = model;
			}

			#endregion
		}

		/// <summary>class of accessor for 'Customer'
		/// </summary>
		public class Customer_Source : ItemSource<Customer>
		{
			public Customer_Source(BaseModel model)
				: base(model)
			{ }

			/// <summary>
			/// Selects through the source named Active, which Customer's attributes map to the
			/// ActiveCustomers view; it takes no parameters, hence the empty list.
			/// </summary>
			public System.Collections.Generic.List<Customer> Active()
			{
				System.Collections.Generic.List<NValue> values = new System.Collections.Generic.List<NValue>();
				return base.Select("Active", values, null);
			}
		}

		/// <summary>class of accessor for 'Order of a customer'
		/// </summary>
		public class Order_Source : ItemSource<Order>
		{
			public Order_Source(BaseModel model)
				: base(model)
			{ }

			public System.Collections.Generic.List<Order> Since(System.Int32? @customerId, System.DateTime? @since)
			{
				System.Collections.Generic.List<NValue> values = new System.Collections.Generic.List<NValue>();
				values.Add(new NValue("@customerId", @customerId, DbType.Int32, -1));
				values.Add(new NValue("@since", @since, DbType.DateTime, -1));
				return base.Select("Since", values, null);
			}

			public System.Collections.Generic.List<Order> Big(System.Decimal? @min)
			{
				System.Collections.Generic.List<NValue> values = new System.Collections.Generic.List<NValue>();
				values.Add(new NValue("@min", @min, DbType.Decimal, -1));
				return base.Select("Big", values, null);
			}
		}

		/// <summary>class of accessor for 'Customer name, read only'
		/// </summary>
		public class CustomerName_Source : ItemSource<CustomerName>
		{
			public CustomerName_Source(BaseModel model)
				: base(model)
			{ }

			/// <summary>
			/// Reads CustomerName rows through the Codes source, the CustomerCodes object, with no
			/// parameters.
			/// </summary>
			public System.Collections.Generic.List<CustomerName> Codes()
			{
				System.Collections.Generic.List<NValue> values = new System.Collections.Generic.List<NValue>();
				return base.Select("Codes", values, null);
			}
		}

		#endregion

		#region methods

		/// <summary>
		/// The model is built with manual cache registration and, unless the caller asks, without
		/// sync tracking; Program passes only the provider.
		/// </summary>
		public ShopModel(BaseProvider connection, bool syncTracking = false)
			: base(connection, CacheRegisterModes.Manual, syncTracking)
		{
		_parameters = new ModelParameters(this);
		}


		/// <summary>Counts the customers of a city
		/// </summary>
		public int CountCustomers(System.String @city,  ref System.Int32? @count)
		{
			int result;
			// Parameters go into the list in procedure order: @city sized 50 as declared, and
			// @count with -1. @count carries the caller's value in, since it is a ref parameter.
			System.Collections.Generic.List<NValue> values = new System.Collections.Generic.List<NValue>();
			values.Add(new NValue("@city", @city, DbType.String, 50));
			values.Add(new NValue("@count", @count, DbType.Int32, -1));
			// Afterwards the values are read back out of the same NValue objects, so whatever
			// ExecuteProcedure left there reaches the caller through @count. Assigning @city
			// changes only this method's copy, because it is not ref.
			result = base.ExecuteProcedure("CountCustomers", values);
			@city = (System.String)values.Find(it => it.Name == "@city").Value;
			// The cast to int? succeeds for null or a boxed int; a DBNull left in Value would
			// throw InvalidCastException.
			@count = (System.Int32?)values.Find(it => it.Name == "@count").Value;
			// The method's own result is what ExecuteProcedure returns, separate from @count.
			return result;
		}

		#endregion
	}

	[ExtItemInfo(EditableMode = EditableModes.Manual)]
	[Source(DbObject = "Customer")]
	[Source(Type = SourceTypes.View, Name = "Active", DbObject = "ActiveCustomers")]
	[Target(Type = TargetTypes.Table, DbObject = "Customer")]
	[Procedure(Name = "CountOrders", DbObject = "CustomerOrderCount")]
	[ProcedureParameter(Procedure = "CountOrders", Name = "@id", Type = DbType.Int32)]
	[ProcedureParameter(Procedure = "CountOrders", Name = "@count", Type = DbType.Int32, Order = 1, IsOutput = true)]
	[Archive(Type = "Standard", DbObject = "CustomerArchive", DbObjectType = ArchiveTargetTypes.Table)]
	/// <summary>Customer
	/// </summary>
	public partial class Customer : BaseItem
	{
		#region fields & properties

		/// <summary>
		/// One FieldInfo per stored field, each named the same as its property and its column;
		/// Secret has one too, although ReadItem never reads it.
		/// </summary>
		public static FieldInfo Id_info = new FieldInfo("Id", "Id", DbType.Int32, "");
		public static FieldInfo Code_info = new FieldInfo("Code", "Code", DbType.String, "");
		public static FieldInfo Name_info = new FieldInfo("Name", "Name", DbType.String, "");
		public static FieldInfo Secret_info = new FieldInfo("Secret", "Secret", DbType.String, "");
		public static FieldInfo City_info = new FieldInfo("City", "City", DbType.String, "");
		public static FieldInfo Notes_info = new FieldInfo("Notes", "Notes", DbType.String, "");
		public static FieldInfo Photo_info = new FieldInfo("Photo", "Photo", DbType.Object, "");
		public static FieldInfo Profile_info = new FieldInfo("Profile", "Profile", DbType.Xml, "");


		private System.Int32 _id = default(System.Int32);

		[Field(Type = DbType.Int32, IsKey = true, IsIdentity = true, Size = 0)]
		public System.Int32 Id
		{
			get { return _id; }
			// Every setter passes its property name as a string to base.Set, so renaming a
			// property means keeping this string, its Field attribute and its FieldInfo in step.
			set { base.Set("Id", ref _id, value); }
		}

		private System.String _code = System.String.Empty;

		[Field(Type = DbType.String, Size = 20)]
		public System.String Code
		{
			get { return _code; }
			set { base.Set("Code", ref _code, value); }
		}

		private System.String _name = System.String.Empty;

		[Field(Type = DbType.String, Size = 100)]
		public System.String Name
		{
			get { return _name; }
			set { base.Set("Name", ref _name, value); }
		}

		private System.String _secret = default(System.String);

		/// <summary>
		/// ForLoad = false keeps Secret out of the read map, so a Customer filled by ReadItem keeps
		/// _secret at null.
		/// </summary>
		[Field(Type = DbType.String, Size = 50, ForLoad = false)]
		public System.String Secret
		{
			get { return _secret; }
			set { base.Set("Secret", ref _secret, value); }
		}

		private System.String _city = default(System.String);

		[Field(Type = DbType.String, Size = 50)]
		public System.String City
		{
			get { return _city; }
			set { base.Set("City", ref _city, value); }
		}

		private System.String _notes = default(System.String);

		[Field(Type = DbType.String, Size = 0, IsManualLoad = true)]
		public System.String Notes
		{
			get { return _notes; }
			set { base.Set("Notes", ref _notes, value); }
		}

		private System.Drawing.Image _photo = default(System.Drawing.Image);

		/// <summary>
		/// In memory the photo is a System.Drawing.Image; ReadItem builds it from the column's
		/// bytes through XByte.ToImage.
		/// </summary>
		[Field(Type = DbType.Object, Size = 0, BinaryType = BinaryTypes.Image)]
		public System.Drawing.Image Photo
		{
			get { return _photo; }
			set { base.Set("Photo", ref _photo, value); }
		}

		private System.String _profile = default(System.String);

		[Field(Type = DbType.Xml, Size = 0)]
		public System.String Profile
		{
			get { return _profile; }
			set { base.Set("Profile", ref _profile, value); }
		}

		/// <summary>
		/// Orders pairs Customer.Id with Order.CustomerId, loads lazily and has a cascade delete
		/// rule.
		/// </summary>
		[Link(Type = LinkTypes.r12M, Mode = LinkModes.Lazy, DeleteRule = LinkRules.Cascade, Foreign = typeof(Order))]
		[LinkKey(Primary = "Id", Foreign = "CustomerId")]
		public SList<Order> Orders
		{
			get { return (SList<Order>)base.GetLink("Orders"); }
			set { base.SetLink("Orders", value); }
		}

		[Link(Type = LinkTypes.r12M, Mode = LinkModes.Lazy, DeleteRule = LinkRules.NoAction, Foreign = typeof(Order), Source = "Since")]
		[LinkKey(Primary = "Id", Foreign = "CustomerId")]
		[LinkParameter(Name = "@customerId", Value = "Id")]
		[LinkParameter(Name = "@since", Value = "Since", IsModelParameter = true)]
		public SList<Order> RecentOrders
		{
			get { return (SList<Order>)base.GetLink("RecentOrders"); }
			set { base.SetLink("RecentOrders", value); }
		}

		#endregion

		#region methods

		public Customer()
		{ }

		/// <summary>метод для чтения записи данных
		/// </summary>
		/// <param name="map">карта записи данных</param>
		/// <param name="record">запись данных</param>
		protected override void ReadItem(byte[] map, object[] record)
		{
			// For each loaded field, in declaration order, the map gives its index in record:
			// slots 0 to 6 are Id, Code, Name, City, Notes, Photo and Profile, and Secret has no
			// slot. Id, Code and Name are cast without a DBNull check, so those columns must not
			// be null.
			_id = (System.Int32)record[map[0]];
			_code = (System.String)record[map[1]];
			_name = (System.String)record[map[2]];
			// Nullable columns turn DBNull into null before the cast, because a direct cast of
			// DBNull to string would throw.
			_city = (System.String)(record[map[3]] != System.DBNull.Value ? record[map[3]] : null);
			_notes = (System.String)(record[map[4]] != System.DBNull.Value ? record[map[4]] : null);
			// A DBNull photo column reaches XByte.ToImage as a null byte array.
			_photo = XByte.ToImage((byte[])(record[map[5]] != System.DBNull.Value ? record[map[5]] : null));
			_profile = (System.String)(record[map[6]] != System.DBNull.Value ? record[map[6]] : null);
		}

		/// <summary>функция для сравнения с полями другого объекта данных
		/// </summary>
		/// <param name="item">объект данных</param>
		/// <returns>признак соответствия полей объекта</returns>
		protected override bool Compare(BaseItem item)
		{
			bool result = true;

			// The cast throws InvalidCastException if item is not a Customer.
			Customer titem = (Customer)item;
			// Strings compare by value, so two nulls count as equal. Photo goes through
			// XImage.Compare, because != on Image would compare references only. Secret is
			// compared even though it is never loaded.
			if ((_id != titem._id)
				|| (_code != titem._code)
				|| (_name != titem._name)
				|| (_secret != titem._secret)
				|| (_city != titem._city)
				|| (_notes != titem._notes)
				|| !XImage.Compare(_photo, titem._photo)
				|| (_profile != titem._profile))
			{
				result = false;
			}

			return result;
		}

		/// <summary>функция для получения хэша ключа объекта данных
		/// </summary>
		/// <returns>хэш ключа объекта данных</returns>
		protected override string GetHashKeyCode()
		{
			// The key hash uses Id alone; _id starts at 0, so Customers whose Id has not yet been
			// set give the same key value.
			return GetHashKeyCode(_id);
		}

		/// <summary>Counts the orders of a customer
		/// </summary>
		public int CountOrders(System.Int32? @id,  ref System.Int32? @count)
		{
			int result;
			// Works like ShopModel.CountCustomers but runs through the item. @id comes from the
			// argument, not from this customer's Id, and its read-back value reaches no caller,
			// because @id is not ref.
			System.Collections.Generic.List<NValue> values = new System.Collections.Generic.List<NValue>();
			values.Add(new NValue("@id", @id, DbType.Int32, -1));
			values.Add(new NValue("@count", @count, DbType.Int32, -1));
			result = base.ExecuteProcedure("CountOrders", values);
			@id = (System.Int32?)values.Find(it => it.Name == "@id").Value;
			@count = (System.Int32?)values.Find(it => it.Name == "@count").Value;
			return result;
		}

		public override string ToString()
		{
			string result = string.Empty;
			// A Customer shows as Code and Name joined by the pattern {0} - {1}; Program's Print
			// lists customers this way.
			result = XString.Values("{0} - {1}", Code, Name);
			return result;
		}


		#endregion
	}

	[ExtItemInfo]
	[Source(DbObject = "Orders")]
	[Source(Type = SourceTypes.Function, Name = "Since", DbObject = "OrdersSince")]
	[SourceParameter(Source = "Since", Name = "@customerId", Type = DbType.Int32)]
	[SourceParameter(Source = "Since", Name = "@since", Type = DbType.DateTime, Order = 1)]
	[Source(Type = SourceTypes.Procedure, Name = "Big", DbObject = "BigOrders")]
	[SourceParameter(Source = "Big", Name = "@min", Type = DbType.Decimal)]
	[Target(Type = TargetTypes.Table, DbObject = "Orders")]
	/// <summary>Order of a customer
	/// </summary>
	public partial class Order : BaseItem
	{
		#region fields & properties

		public static FieldInfo Id_info = new FieldInfo("Id", "Id", DbType.Guid, "");
		public static FieldInfo CustomerId_info = new FieldInfo("CustomerId", "CustomerId", DbType.Int32, "");
		public static FieldInfo Number_info = new FieldInfo("Number", "Number", DbType.String, "");
		public static FieldInfo Total_info = new FieldInfo("Total", "Total", DbType.Decimal, "");
		public static FieldInfo Date_info = new FieldInfo("Date", "Date", DbType.DateTime, "");


		private System.Guid _id = default(System.Guid);

		/// <summary>
		/// Order's key is a Guid marked AutoId rather than an identity column; every Order field is
		/// marked ForArchive = false, and Order declares no archive.
		/// </summary>
		[Field(Type = DbType.Guid, IsKey = true, AutoId = true, ForArchive = false)]
		public System.Guid Id
		{
			get { return _id; }
			set { base.Set("Id", ref _id, value); }
		}

		private System.Int32 _customerId = default(System.Int32);

		[Field(Type = DbType.Int32, Size = 0, ForArchive = false)]
		public System.Int32 CustomerId
		{
			get { return _customerId; }
			set { base.Set("CustomerId", ref _customerId, value); }
		}

		private System.String _number = System.String.Empty;

		[Field(Type = DbType.String, Size = 20, ForArchive = false)]
		public System.String Number
		{
			get { return _number; }
			set { base.Set("Number", ref _number, value); }
		}

		private System.Decimal _total = default(System.Decimal);

		[Field(Type = DbType.Decimal, Size = 0, ForArchive = false)]
		public System.Decimal Total
		{
			get { return _total; }
			set { base.Set("Total", ref _total, value); }
		}

		private System.DateTime _date = default(System.DateTime);

		[Field(Type = DbType.DateTime, Size = 0, ForArchive = false)]
		public System.DateTime Date
		{
			get { return _date; }
			set { base.Set("Date", ref _date, value); }
		}

		/// <summary>
		/// Customer is loaded immediately with the order and pairs Order.CustomerId with
		/// Customer.Id, the reverse of Customer.Orders; Print reads it for every order.
		/// </summary>
		[Link(Type = LinkTypes.rM21, Mode = LinkModes.Immediately, DeleteRule = LinkRules.NoAction, Foreign = typeof(Customer))]
		[LinkKey(Primary = "CustomerId", Foreign = "Id")]
		public Customer Customer
		{
			get { return (Customer)base.GetLink("Customer"); }
			set { base.SetLink("Customer", value); }
		}

		#endregion

		#region methods

		public Order()
		{ }

		/// <summary>метод для чтения записи данных
		/// </summary>
		/// <param name="map">карта записи данных</param>
		/// <param name="record">запись данных</param>
		protected override void ReadItem(byte[] map, object[] record)
		{
			// No column here is checked for DBNull, so every Orders column read into an Order must
			// be non-null; slots 0 to 4 follow the field order.
			_id = (System.Guid)record[map[0]];
			_customerId = (System.Int32)record[map[1]];
			_number = (System.String)record[map[2]];
			_total = (System.Decimal)record[map[3]];
			_date = (System.DateTime)record[map[4]];
		}

		/// <summary>функция для сравнения с полями другого объекта данных
		/// </summary>
		/// <param name="item">объект данных</param>
		/// <returns>признак соответствия полей объекта</returns>
		protected override bool Compare(BaseItem item)
		{
			bool result = true;

			Order titem = (Order)item;
			// decimal and DateTime compare by value with !=; a Total of 10 equals 10.00, because
			// decimal equality ignores scale.
			if ((_id != titem._id)
				|| (_customerId != titem._customerId)
				|| (_number != titem._number)
				|| (_total != titem._total)
				|| (_date != titem._date))
			{
				result = false;
			}

			return result;
		}

		/// <summary>функция для получения хэша ключа объекта данных
		/// </summary>
		/// <returns>хэш ключа объекта данных</returns>
		protected override string GetHashKeyCode()
		{
			return GetHashKeyCode(_id);
		}

		public override string ToString()
		{
			string result = string.Empty;
			// An Order shows as its Number alone.
			result = XString.Values("{0}", Number);
			return result;
		}


		#endregion
	}

	[ExtItemInfo]
	[Source(DbObject = "Product")]
	[Target(Type = TargetTypes.Procedure, Mode = "Save", DbObject = "SaveProduct")]
	[Archive(Type = "Standard", DbObject = "ArchiveProduct", DbObjectType = ArchiveTargetTypes.Procedure)]
	/// <summary>Product, saved through one procedure
	/// </summary>
	public partial class Product : BaseItem
	{
		#region fields & properties

		public static FieldInfo Id_info = new FieldInfo("Id", "Id", DbType.Int32, "");
		public static FieldInfo Name_info = new FieldInfo("Name", "Name", DbType.String, "");
		public static FieldInfo Price_info = new FieldInfo("Price", "Price", DbType.Decimal, "");


		private System.Int32 _id = default(System.Int32);

		[Field(Type = DbType.Int32, IsKey = true, IsOutput = true, IsIdentity = true, Size = 0)]
		public System.Int32 Id
		{
			get { return _id; }
			set { base.Set("Id", ref _id, value); }
		}

		private System.String _name = System.String.Empty;

		[Field(Type = DbType.String, Size = 100)]
		public System.String Name
		{
			get { return _name; }
			set { base.Set("Name", ref _name, value); }
		}

		private System.Decimal _price = default(System.Decimal);

		[Field(Type = DbType.Decimal, Size = 0)]
		public System.Decimal Price
		{
			get { return _price; }
			set { base.Set("Price", ref _price, value); }
		}

		#endregion

		#region methods

		public Product()
		{ }

		/// <summary>метод для чтения записи данных
		/// </summary>
		/// <param name="map">карта записи данных</param>
		/// <param name="record">запись данных</param>
		protected override void ReadItem(byte[] map, object[] record)
		{
			// All three columns are cast directly, so none may be null.
			_id = (System.Int32)record[map[0]];
			_name = (System.String)record[map[1]];
			_price = (System.Decimal)record[map[2]];
		}

		/// <summary>функция для сравнения с полями другого объекта данных
		/// </summary>
		/// <param name="item">объект данных</param>
		/// <returns>признак соответствия полей объекта</returns>
		protected override bool Compare(BaseItem item)
		{
			bool result = true;

			Product titem = (Product)item;
			if ((_id != titem._id)
				|| (_name != titem._name)
				|| (_price != titem._price))
			{
				result = false;
			}

			return result;
		}

		/// <summary>функция для получения хэша ключа объекта данных
		/// </summary>
		/// <returns>хэш ключа объекта данных</returns>
		protected override string GetHashKeyCode()
		{
			return GetHashKeyCode(_id);
		}


		#endregion
	}

	[ExtItemInfo]
	[Source(DbObject = "Supplier")]
	[Target(Type = TargetTypes.Procedures, DbObjectNew = "InsertSupplier", DbObjectModified = "UpdateSupplier", DbObjectDeleted = "DeleteSupplier")]
	/// <summary>Supplier, saved through insert, update and delete procedures
	/// </summary>
	public partial class Supplier : BaseItem
	{
		#region fields & properties

		public static FieldInfo Id_info = new FieldInfo("Id", "Id", DbType.Int32, "");
		public static FieldInfo Name_info = new FieldInfo("Name", "Name", DbType.String, "");


		private System.Int32 _id = default(System.Int32);

		/// <summary>
		/// Supplier is saved through three procedures chosen by state: InsertSupplier for new
		/// items, UpdateSupplier for modified items and DeleteSupplier for deleted items. Its
		/// fields are kept out of archives.
		/// </summary>
		[Field(Type = DbType.Int32, IsKey = true, IsIdentity = true, Size = 0, ForArchive = false)]
		public System.Int32 Id
		{
			get { return _id; }
			set { base.Set("Id", ref _id, value); }
		}

		private System.String _name = System.String.Empty;

		[Field(Type = DbType.String, Size = 100, ForArchive = false)]
		public System.String Name
		{
			get { return _name; }
			set { base.Set("Name", ref _name, value); }
		}

		#endregion

		#region methods

		public Supplier()
		{ }

		/// <summary>метод для чтения записи данных
		/// </summary>
		/// <param name="map">карта записи данных</param>
		/// <param name="record">запись данных</param>
		protected override void ReadItem(byte[] map, object[] record)
		{
			// Two slots, Id then Name, neither checked for DBNull.
			_id = (System.Int32)record[map[0]];
			_name = (System.String)record[map[1]];
		}

		/// <summary>функция для сравнения с полями другого объекта данных
		/// </summary>
		/// <param name="item">объект данных</param>
		/// <returns>признак соответствия полей объекта</returns>
		protected override bool Compare(BaseItem item)
		{
			bool result = true;

			Supplier titem = (Supplier)item;
			if ((_id != titem._id)
				|| (_name != titem._name))
			{
				result = false;
			}

			return result;
		}

		/// <summary>функция для получения хэша ключа объекта данных
		/// </summary>
		/// <returns>хэш ключа объекта данных</returns>
		protected override string GetHashKeyCode()
		{
			return GetHashKeyCode(_id);
		}


		#endregion
	}

	[ExtItemInfo(IsReadOnly = true)]
	[Source(DbObject = "Customer")]
	[Source(Name = "Codes", DbObject = "CustomerCodes", IsLoyalty = true)]
	/// <summary>Customer name, read only
	/// </summary>
	public partial class CustomerName : BaseItem
	{
		#region fields & properties

		public static FieldInfo Id_info = new FieldInfo("Id", "Id", DbType.Int32, "");
		public static FieldInfo Code_info = new FieldInfo("Code", "Code", DbType.String, "");
		public static FieldInfo Name_info = new FieldInfo("Name", "Name", DbType.String, "");


		private System.Int32 _id = default(System.Int32);

		/// <summary>
		/// CustomerName reads the Customer table's Id, Code and Name as a read-only item. Each of
		/// its fields is ForSave = false and ForArchive = false, and it declares no Target.
		/// </summary>
		[Field(Type = DbType.Int32, IsKey = true, Size = 0, ForSave = false, ForArchive = false)]
		public System.Int32 Id
		{
			get { return _id; }
			set { base.Set("Id", ref _id, value); }
		}

		private System.String _code = System.String.Empty;

		[Field(Type = DbType.String, Size = 0, ForSave = false, ForArchive = false)]
		public System.String Code
		{
			get { return _code; }
			set { base.Set("Code", ref _code, value); }
		}

		private System.String _name = System.String.Empty;

		[Field(Type = DbType.String, Size = 0, ForSave = false, ForArchive = false)]
		public System.String Name
		{
			get { return _name; }
			set { base.Set("Name", ref _name, value); }
		}

		#endregion

		#region methods

		public CustomerName()
		{ }

		/// <summary>метод для чтения записи данных
		/// </summary>
		/// <param name="map">карта записи данных</param>
		/// <param name="record">запись данных</param>
		protected override void ReadItem(byte[] map, object[] record)
		{
			// Three slots in field order, cast without DBNull checks.
			_id = (System.Int32)record[map[0]];
			_code = (System.String)record[map[1]];
			_name = (System.String)record[map[2]];
		}

		/// <summary>функция для сравнения с полями другого объекта данных
		/// </summary>
		/// <param name="item">объект данных</param>
		/// <returns>признак соответствия полей объекта</returns>
		protected override bool Compare(BaseItem item)
		{
			bool result = true;

			CustomerName titem = (CustomerName)item;
			if ((_id != titem._id)
				|| (_code != titem._code)
				|| (_name != titem._name))
			{
				result = false;
			}

			return result;
		}

		/// <summary>функция для получения хэша ключа объекта данных
		/// </summary>
		/// <returns>хэш ключа объекта данных</returns>
		protected override string GetHashKeyCode()
		{
			// Like every entity here, the key hash comes from Id alone.
			return GetHashKeyCode(_id);
		}


		#endregion
	}
}
