/*
 * Holds one data model's configuration and turns it into C# source. Scalar settings and child
 * lists are stored by key through the base class accessors. Load reads a file, runs CheckDesign so
 * a designer section exists, and records the file's directory. GenerateCode walks TargetModes,
 * Parameters, Procedures, ArchiveTypes and Items to emit attribute lines, a BaseModel-derived
 * model class with nested accessor classes, and one partial BaseItem class per item.
 * GenerateExtCode and UpdateExtCode create or patch a companion file of empty partial classes,
 * applying pending renames recorded in each item's OldName and then clearing it. The Add and
 * Remove methods keep Owner links and the lists' HasChanges flags current.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.ComponentModel;

using pelterel;
using pelterel.Valviza;

namespace pelterel.Valviza.Design
{
	/// <summary>класс для описания конфигурации данных
	/// </summary>
	public class Model : BaseModel, IInternalDesignedType, IDesignedType
	{
		#region fields & properties

		/// <summary>свойство доступа к пространству имен модели
		/// </summary>
		[FieldAttribute]
		[Category("Main")]
		public string Namespace
		{
			// Stored under the key "Namespace". GenerateCode and GenerateExtCode write it into the
			// namespace line, and UpdateExtCode rewrites the companion file's namespace
			// declaration to this value.
			get { return GetStringNotNull("Namespace"); }
			set { SetStringNotNull("Namespace", value); }
		}

		/// <summary>свойство доступа к имени модели
		/// </summary>
		[FieldAttribute]
		[Category("Main")]
		public string Name
		{
			// Used as the generated model class name and as its constructor name. EditorName also
			// shows it in brackets.
			get { return GetStringNotNull("Name"); }
			set { SetStringNotNull("Name", value); }
		}

		/// <summary>свойство доступа к описанию модели
		/// </summary>
		[FieldAttribute]
		[Category("Main")]
		public string Description
		{
			// Emitted as a summary comment above the generated model class, but only when it
			// differs from String.Empty.
			get { return GetStringNotNull("Description"); }
			set { SetStringNotNull("Description", value); }
		}

		/// <summary>список режимов доступа
		/// </summary>
		[Category("Main")]
		[FieldAttribute]
		public TargetModeList TargetModes
		{
			// Each entry yields one attribute line at namespace level, indented by one tab, ahead
			// of the model class.
			get { return GetItem<TargetModeList>("TargetModes"); }
			set { SetItem("TargetModes", value); }
		}

		/// <summary>свойство доступа к списку процедур
		/// </summary>
		[Category("Main")]
		[FieldAttribute]
		public ProcedureList Procedures
		{
			// Each procedure yields attribute lines for itself and its parameters, plus a public
			// int method on the generated model class.
			get { return GetItem<ProcedureList>("Procedures"); }
			set { SetItem("Procedures", value); }
		}

		/// <summary>свойство доступа к списку параметров модели
		/// </summary>
		[Category("Main")]
		[FieldAttribute]
		public ModelParameterList Parameters
		{
			// A non-zero count switches on the generated _parameters field, the Parameters
			// property, the nested ModelParameters class and a constructor body that creates it.
			get { return GetItem<ModelParameterList>("Parameters"); }
			set { SetItem("Parameters", value); }
		}

		/// <summary>свойство доступа к типам архива
		/// </summary>
		[Category("Main")]
		[FieldAttribute]
		public ArchiveTypeList ArchiveTypes
		{
			// Only attribute lines are generated from these; no members are produced for them.
			get { return GetItem<ArchiveTypeList>("ArchiveTypes"); }
			set { SetItem("ArchiveTypes", value); }
		}

		/// <summary>свойство доступа к списку типов данных
		/// </summary>
		[FieldAttribute]
		public ItemList Items
		{
			// Each item drives an accessor property on the model class, an optional nested source
			// class and a full partial class. It has no Category and is left out of the dynamic
			// property list.
			get { return GetItem<ItemList>("Items"); }
			set { SetItem("Items", value); }
		}

		/// <summary>свойство доступа к видимости типа
		/// </summary>
		[FieldAttribute]
		[Category("Main")]
		public DeclaringTypes DeclaringType
		{
			// Only the value Public produces the "public" keyword; see D_DeclaringType.
			get { return GetEnum<DeclaringTypes>("DeclaringType"); }
			set { SetEnum("DeclaringType", value); }
		}

		private string D_DeclaringType
		{
			// Any value other than Public maps to "internal". The same keyword is used for the
			// model class, every item class and the companion partial classes, so both halves of
			// each partial class agree.
			get { return (DeclaringType == DeclaringTypes.Public) ? "public" : "internal"; }
		}

		/// <summary>свойство доступа к конфигурации дизайнера
		/// </summary>
		[FieldAttribute]
		public ModelDesign Design
		{
			// May be null after reading a file; CheckDesign creates it with this model as Owner.
			get { return GetItem<ModelDesign>("Design"); }
			set { SetItem("Design", value); }
		}

		/// <summary>свойство доступа к режиму регистрации в системе кэширования
		/// </summary>
		[FieldAttribute]
		[Category("Main")]
		public CacheRegisterModes CacheRegisterMode
		{
			// The enum member's name is pasted into the generated constructor as
			// CacheRegisterModes.{name}. For example, a value named None becomes
			// "CacheRegisterModes.None".
			get { return GetEnum<CacheRegisterModes>("CacheRegisterMode"); }
			set { SetEnum("CacheRegisterMode", value); }
		}

		/// <summary>свойство доступа к строкам подключаемых пространств имен
		/// </summary>
		[FieldAttribute]
		public ExtUsingList ExtUsing
		{
			// Each entry renders as an extra using line at the top of the generated file; blank
			// renderings are skipped.
			get { return GetItem<ExtUsingList>("ExtUsing"); }
			set { SetItem("ExtUsing", value); }
		}

		#endregion

		#region methods

		/// <summary>конструктор по умолчанию
		/// </summary>
		public Model()
		{
		}

		/// <summary>метод для получения версии реализации
		/// при чтении файла
		/// </summary>
		protected override Version GetActualVersion()
		{
			// Returns ReleaseInfo.ActualVersion, which the base class uses as the current
			// implementation version when reading a file.
			return ReleaseInfo.ActualVersion;
		}

		/// <summary>метод для получения экземпляра объекта 
		/// по названию
		/// </summary>
		protected override IXmlItem GetInstance(string name)
		{
			// The name is resolved only inside the pelterel.Valviza.Design namespace. A type that
			// is not found gives null, and a created object that is not an IXmlItem also gives
			// null through the "as" cast.
			Type type = Type.GetType("pelterel.Valviza.Design." + name);
			return (type != null) ? (Activator.CreateInstance(type) as IXmlItem) : null;
		}

		/// <summary>метод для проверки дизайна
		/// </summary>
		public void CheckDesign()
		{
			// Ensures a designer section exists before items are checked, so callers such as Load
			// can use Design right after this call.
			if (Design == null)
				Design = new ModelDesign { Owner = this };

			// Each item then checks and completes its own designer data.
			foreach (var item in Items)
				item.CheckDesign();
		}

		/// <summary>метод, вызываемый перед сохранением модели в файле
		/// </summary>
		protected override void OnBeforeSave()
		{
			// Z-indexes are compacted first, then unused designer properties are cleared on the
			// model and, through ClearUnusedProperties, on every item before the file is written.
			Items.DefragZIndexes();

			((IInternalDesignedType)this).ClearUnusedProperties();
			((IInternalDesignedType)this).GetDynamicProperties();
		}

		/// <summary>метод для загрузки модели из указанного файла
		/// </summary>
		public static Model Load(string filename)
		{
			// The generic base Load builds the model from the file. CheckDesign must run before
			// Design.Path is set, because Design can be null until then.
			Model model = Load<Model>(filename);
			// CheckDesign adds the designer section an older or missing file lacks. Storing the
			// model's directory lets later paths be resolved relative to the model file.
			model.CheckDesign();
			// GetDirectoryName strips the file name, so "C:\models\a.xml" stores "C:\models".
			model.Design.Path = System.IO.Path.GetDirectoryName(filename);
			return model;
		}

		/// <summary>метод для генерации текста модели
		/// </summary>
		public string GenerateCode()
		{
			// Output order is: fixed usings, extra usings, namespace, namespace-level attributes,
			// the model class, then one attributed partial class per item.
			StringBuilder code = new StringBuilder();

			// These three usings are always written, whatever ExtUsing holds.
			code.AppendLine("using pelterel;");
			code.AppendLine("using pelterel.Valviza;");
			code.AppendLine("using System.Data;");
			code.AppendLine();

			// hasExtUsing tracks whether any non-blank extra using line was written. The blank separator
			// line is added only in that case.
			bool hasExtUsing = false;
			foreach (var line in ExtUsing)
			{
				// An empty indent is passed because using lines sit at column zero.
				string s = line.GenerateAttributeCode("");
				if (!String.IsNullOrWhiteSpace(s))
				{ 
					hasExtUsing = true;
					code.AppendLine(s);
				}
			}
			if (hasExtUsing)
				code.AppendLine();

			// Everything that follows, up to the closing brace at the end, sits inside this
			// namespace block.
			code.AppendLine(XString.Values("namespace {0}", Namespace));
			code.AppendLine("{");

			// атрибуты режимов доступа
			foreach (var tm in TargetModes)
				code.AppendLine(tm.GenerateAttributeCode("\t"));

			// атрибуты параметров модели
			foreach (var cp in Parameters)
				code.AppendLine(cp.GenerateAttributeCode("\t"));

			// атрибуты процедур и их параметров
			foreach (var p in Procedures)
			{
				code.AppendLine(p.GenerateAttributeCode("\t"));
				foreach (var pp in p.Parameters)
					code.AppendLine(pp.GenerateAttributeCode("\t"));
			}

			// атрибуты типов архива
			foreach (var at in ArchiveTypes)
				code.AppendLine(at.GenerateAttributeCode("\t"));

			// формирование kомментариев к определению класса
			if (Description != String.Empty)
			{
				// Descriptions are pasted unescaped into XML doc comments; string literals get their backslashes
				// and quotes escaped. A newline in a description ends up directly in the generated source.
				code.AppendLine(XString.Values("\t/// <summary>{0}", Description));
				// Closes the summary opened just above; both lines are written only when a
				// description exists.
				code.AppendLine("\t/// </summary>");
			}

			// начало определения класса
			code.AppendLine(XString.Values("\t{1} class {0} : BaseModel", Name, D_DeclaringType));
			// The model class body opens here; regions group properties, nested types and methods.
			code.AppendLine("\t{");
			code.AppendLine("\t\t#region fields & properties");
			code.AppendLine();

			// поле и свойство доступа к параметрам модели
			if (Parameters.Count > 0)
			{
				// The field and read-only property are emitted together with the nested
				// ModelParameters class below, and with the constructor line that assigns
				// _parameters.
				code.AppendLine("\t\t/// <summary>accessor to model parameters");
				code.AppendLine("\t\t/// </summary>");
				code.AppendLine("\t\tprivate ModelParameters _parameters = null;");
				code.AppendLine();
				code.AppendLine("\t\t/// <summary>get accessor to model parameters");
				code.AppendLine("\t\t/// </summary>");
				code.AppendLine("\t\tpublic ModelParameters Parameters");
				code.AppendLine("\t\t{");
				code.AppendLine("\t\t\tget { return _parameters; }");
				code.AppendLine("\t\t}");
				code.AppendLine();
			}

			// свойства доступа к таблицам
			foreach (var td in Items)
			{
				// The description is placed into the comment text unescaped.
				if (td.Description != String.Empty)
				{
					code.AppendLine(XString.Values("\t\t/// <summary>get accessor for '{0}'", td.Description));
					code.AppendLine("\t\t/// </summary>");
				}
				// The property type is the item's source type name, and the property is named
				// after the item.
				code.AppendLine(XString.Values("\t\tpublic {0} {1}", td.D_ItemSourceName, td.Name));
				code.AppendLine("\t\t{");
				// The getter casts base.GetSource, looked up by the item's name, to the source
				// type, so the name in quotes must match the registered source.
				code.AppendLine(XString.Values("\t\t\tget { return ({0})base.GetSource(\"{1}\"); }", td.D_ItemSourceName, td.Name));
				code.AppendLine("\t\t}");
				code.AppendLine();
			}

			code.AppendLine("\t\t#endregion");
			code.AppendLine();
			code.AppendLine("\t\t#region nested types");
			code.AppendLine();

			// объявления класса описания параметров модели
			if (Parameters.Count > 0)
			{
				// The nested class routes each typed property to the owning model's
				// GetParameterValue and SetParameterValue by parameter name.
				code.AppendLine("\t\t/// <summary>class of accessor to model parameters");
				code.AppendLine("\t\t/// </summary>");
				code.AppendLine("\t\tpublic class ModelParameters");
				code.AppendLine("\t\t{");

				code.AppendLine("\t\t\t#region fields & properties");
				code.AppendLine();

				// Filled by the generated constructor below; every accessor dereferences it.
				code.AppendLine("\t\t\tprivate BaseModel _model = null;");
				code.AppendLine();

				// поля и свойства доступа к параметрам модели
				foreach (var cp in Parameters)
				{
					if (cp.Description != String.Empty)
					{
						code.AppendLine(XString.Values("\t\t\t/// <summary>get or set model parameter '{0}'", cp.Description));
						code.AppendLine("\t\t\t/// </summary>");
					}
					// The property takes the parameter's system type name, so the cast in the
					// getter matches the declared type.
					code.AppendLine(XString.Values("\t\t\tpublic {0} {1}", cp.D_SystemTypeName, cp.Name));
					code.AppendLine("\t\t\t{");
					// The getter casts the untyped stored value to the declared type, so a stored
					// value of another type fails at run time in the generated code.
					code.AppendLine(XString.Values("\t\t\t\tget { return ({0})_model.GetParameterValue(\"{1}\"); }", cp.D_SystemTypeName, cp.Name));
					// The setter passes value through untyped under the parameter's name.
					code.AppendLine(XString.Values("\t\t\t\tset { _model.SetParameterValue(\"{0}\", value); }", cp.Name));
					code.AppendLine("\t\t\t}");
					code.AppendLine();
				}

				code.AppendLine("\t\t\t#endregion");
				code.AppendLine();
				code.AppendLine("\t\t\t#region methods");
				code.AppendLine();

				// конструктор класса
				code.AppendLine("\t\t\tpublic ModelParameters(BaseModel model)");
				// The constructor takes the model whose parameter store the accessors use.
				code.AppendLine("\t\t\t{");
				code.AppendLine("\t\t\t\t_model = model;");
				code.AppendLine("\t\t\t}");
				code.AppendLine();

				code.AppendLine("\t\t\t#endregion");
				code.AppendLine("\t\t}");
				code.AppendLine();
			}

			// объявления классов описания источников данных
			foreach (var td in Items)
			{
				// A nested ItemSource subclass is emitted only for items that ask for an override;
				// otherwise no class named by D_ItemSourceName is produced here.
				if (td.NeedOverrideItemSource)
				{
					if (td.Description != String.Empty)
					{
						code.AppendLine(XString.Values("\t\t/// <summary>class of accessor for '{0}'", td.Description));
						code.AppendLine("\t\t/// </summary>");
					}

					// The class derives from ItemSource of the item type, so base.Select in its
					// methods returns data for that item.
					code.AppendLine(XString.Values("\t\tpublic class {0} : ItemSource<{1}>", td.D_ItemSourceName, td.Name));
					code.AppendLine("\t\t{");

					// конструктор класса
					code.AppendLine(XString.Values("\t\t\tpublic {0}(BaseModel model)", td.D_ItemSourceName));
					// The model reference is forwarded to the ItemSource base constructor.
					code.AppendLine("\t\t\t\t: base(model)");
					code.AppendLine("\t\t\t{ }");

					// Only sources flagged for override get a typed query method; the others add
					// nothing to this class.
					foreach (var ts in td.Sources)
					{
						// Each flagged source becomes one method whose parameters mirror the
						// source parameters in order.
						if (ts.NeedOverrideItemSource)
						{
							code.AppendLine();
							// The signature is built piecewise with Append so parameters can be
							// added one by one on the same line.
							code.Append(XString.Values("\t\t\tpublic {0} {1}(", ts.D_FunctionReturnType, ts.D_OverrideItemSourceName));
							// The separator starts empty and becomes ", " after the first
							// parameter. Two parameters give "int a, string b".
							string comma = "";
							// A source may have no parameter list at all; then the method takes no
							// arguments.
							if (ts.Parameters != null)
							{
								foreach (var tsp in ts.Parameters)
								{
									// Each parameter contributes its system type and its function
									// parameter name.
									code.Append(XString.Values("{0}{1} {2}", comma, tsp.D_SystemTypeName, tsp.D_FunctionParameterName));
									comma = ", ";
								}
							}
							// Closes the parameter list and ends the signature line.
							code.AppendLine(")");
							code.AppendLine("\t\t\t{");

							// The list is fully qualified because the generated file does not
							// import System.Collections.Generic.
							code.AppendLine("\t\t\t\tSystem.Collections.Generic.List<NValue> values = new System.Collections.Generic.List<NValue>();");

							// The same null check as above keeps the signature and the value list
							// in step.
							if (ts.Parameters != null)
							{
								foreach (var tsp in ts.Parameters)
								{
									// Each NValue carries the database parameter name, the C#
									// argument, the DbType name and the size, in that order.
									code.AppendLine(XString.Values("\t\t\t\tvalues.Add(new NValue(\"{0}\", {1}, {2}, {3}));",
										tsp.Name, tsp.D_FunctionParameterName, tsp.D_DbTypeName, tsp.Size));
								}
							}

							// The source is selected by its name with the collected values; null
							// is passed as the third argument.
							code.AppendLine(XString.Values("\t\t\t\treturn base.Select(\"{0}\", values, null);", ts.Name));

							code.AppendLine("\t\t\t}");
						}
					}

					// Ends the nested source class.
					code.AppendLine("\t\t}");
					code.AppendLine();
				}
			}

			code.AppendLine("\t\t#endregion");
			code.AppendLine();
			code.AppendLine("\t\t#region methods");
			code.AppendLine();

			// конструктор модели
			code.AppendLine(XString.Values("\t\tpublic {0}(BaseProvider connection, bool syncTracking = false)", Name));
			// The cache mode chosen in the designer is fixed in the generated base call;
			// syncTracking defaults to false.
			code.AppendLine(XString.Values("\t\t\t: base(connection, CacheRegisterModes.{0}, syncTracking)", CacheRegisterMode));

			// With parameters, the constructor body creates the ModelParameters accessor bound to
			// this model; otherwise it is empty.
			if (Parameters.Count > 0)
			{
				code.AppendLine("\t\t{");

				// Without this line the generated Parameters property would always return null.
				code.AppendLine("\t\t_parameters = new ModelParameters(this);");

				code.AppendLine("\t\t}");
			}
			else
			{
				// An empty body keeps the constructor valid when there are no parameters.
				code.AppendLine("\t\t{ }");
			}
			code.AppendLine();

			// объявления процедур
			foreach (var p in Procedures)
			{
				// A blank line separates consecutive procedure methods.
				code.AppendLine();
				if (p.Description != String.Empty)
				{
					code.AppendLine(XString.Values("\t\t/// <summary>{0}", p.Description));
					code.AppendLine("\t\t/// </summary>");
				}
				// Every procedure method returns the int result of ExecuteProcedure.
				code.Append(XString.Values("\t\tpublic int {0}(", p.Name));
				// The separator logic matches the source methods: empty before the first
				// parameter, ", " after it.
				string lineParam = "";
				foreach (var pp in p.Parameters)
				{
					// Output parameters get " ref " before their type, so the caller's variable
					// receives the value read back after execution.
					code.Append(XString.Values("{0}{3}{1} {2}", lineParam, pp.D_SystemTypeName, pp.D_MethodParameterName, pp.IsOutput ? " ref " : ""));
					lineParam = ", ";
				}
				code.AppendLine(")");
				code.AppendLine("\t\t{");

				// Holds ExecuteProcedure's return value until the parameters have been copied
				// back.
				code.AppendLine("\t\t\tint result;");
				// The list is fully qualified for the same reason as in the source methods.
				code.AppendLine("\t\t\tSystem.Collections.Generic.List<NValue> values = new System.Collections.Generic.List<NValue>();");
				foreach (var pp in p.Parameters)
				{
					code.AppendLine(XString.Values("\t\t\tvalues.Add(new NValue(\"{0}\", {1}, {2}, {3}));",
						pp.Name, pp.D_MethodParameterName, pp.D_DbTypeName, pp.Size));
				}
				// The procedure runs by its name with all collected values.
				code.AppendLine(XString.Values("\t\t\tresult = base.ExecuteProcedure(\"{0}\", values);", p.Name));
				foreach (var pp in p.Parameters)
				{
					// Every parameter, output or not, is reassigned from the NValue of the same
					// name, cast to the full system type name that GetSysFullName gives for its
					// field type.
					code.AppendLine(XString.Values("\t\t\t{0} = ({1})values.Find(it => it.Name == \"{2}\").Value;",
						pp.D_MethodParameterName, XFieldTypes.GetSysFullName(pp.Type, true, BinaryTypes.None), pp.Name));
				}

				// The value returned by ExecuteProcedure is passed straight through.
				code.AppendLine("\t\t\treturn result;");
				code.AppendLine("\t\t}");
			}

			// Ends the methods region and, just after, the model class.
			code.AppendLine();
			code.AppendLine("\t\t#endregion");
			code.AppendLine("\t}");

			// атрибуты и определения классов типов данных
			foreach (var td in Items)
			{
				// Each item's block starts with a blank line, then its attributes, comment and
				// partial class.
				code.AppendLine();

				// дата и время изменения датафайлов
				code.AppendLine(td.GenerateExtInfoAttributeCode("\t"));

				// атрибуты описания классов источников данных
				foreach (var ts in td.Sources)
				{
					// Source attributes come first, each followed by its own parameter attributes;
					// sources without a parameter list emit only their own line.
					code.AppendLine(ts.GenerateAttributeCode("\t"));
					// The null check mirrors the one in the nested source classes.
					if (ts.Parameters != null)
						foreach (var tsp in ts.Parameters)
							code.AppendLine(tsp.GenerateAttributeCode("\t"));
				}

				// атрибуты описания класса для операций Insert, Update, Delete
				if (td.Target != null)
					code.AppendLine(td.Target.GenerateAttributeCode("\t"));

				// атрибуты процедур и их параметров
				foreach (var p in td.Procedures)
				{
					// Item-level procedures emit their attributes here and their methods later
					// inside the class.
					code.AppendLine(p.GenerateAttributeCode("\t"));
					foreach (var pp in p.Parameters)
						code.AppendLine(pp.GenerateAttributeCode("\t"));
				}

				// атрибут описания класса данных для операций архивирования
				if (td.Archive != null)
					code.AppendLine(td.Archive.GenerateAttributeCode("\t"));

				// формирование kомментариев к определению класса
				if (td.Description != String.Empty)
				{
					// Same unescaped summary pattern as for the model class.
					code.AppendLine(XString.Values("\t/// <summary>{0}", td.Description));
					code.AppendLine("\t/// </summary>");
				}

				// начало определения класса
				code.AppendLine(XString.Values("\t{1} partial class {0} : BaseItem", td.Name, D_DeclaringType));
				// Opens the item's partial class; regions mirror those in the model class.
				code.AppendLine("\t{");

				// Fields, properties and link properties follow inside this region.
				code.AppendLine("\t\t#region fields & properties");

				// GenerateItemFieldsInfo supplies extra field declarations at two-tab indentation.
				code.AppendLine(td.GenerateItemFieldsInfo("\t\t"));
				code.AppendLine();

				// поля и свойства класса данных
				foreach (var tf in td.Fields)
				{
					// The description is used twice: once above the backing field and once above
					// the property.
					if (tf.Description != String.Empty)
					{
						code.AppendLine(XString.Values("\t\t/// <summary>{0}", tf.Description));
						code.AppendLine("\t\t/// </summary>");
					}

					// Non-nullable string fields start as String.Empty; every other field starts
					// at default of its type.
					if (tf.Type == FieldTypes.String && !tf.IsNullable)
						code.AppendLine(XString.Values("\t\tprivate {0} {1} = System.String.Empty;", tf.D_SystemTypeName, tf.D_FieldName));
					else
						code.AppendLine(XString.Values("\t\tprivate {0} {1} = default({0});", tf.D_SystemTypeName, tf.D_FieldName));
					// A blank line separates the backing field from its property.
					code.AppendLine();

					// Repeats the description as "get or set" text above the property.
					if (tf.Description != String.Empty)
					{
						code.AppendLine(XString.Values("\t\t/// <summary>get or set '{0}'", tf.Description));
						code.AppendLine("\t\t/// </summary>");
					}
					// Field attributes are placed directly above the property they describe.
					code.AppendLine(tf.GenerateAttributeCode("\t\t"));
					// With the flag on, the description becomes an escaped string literal.
					// Backslashes are doubled before quotes are escaped, so a"b\c becomes a\"b\\c
					// and the escape backslashes added for quotes are not doubled again.
					if (td.GenerateFieldDescription)
						code.AppendLine(XString.Values("\t\t[System.ComponentModel.Description(\"{0}\")]", tf.Description.Replace("\\", "\\\\").Replace("\"", "\\\"")));
					// The property uses the same system type as its backing field.
					code.AppendLine(XString.Values("\t\tpublic {0} {1}", tf.D_SystemTypeName, tf.D_PropertyName));
					code.AppendLine("\t\t{");
					// The getter reads the backing field directly.
					code.AppendLine(XString.Values("\t\t\tget { return {0}; }", tf.D_FieldName));
					// The setter goes through base.Set with the property name and the backing
					// field by ref, so the base class handles the store.
					code.AppendLine(XString.Values("\t\t\tset { base.Set(\"{0}\", ref {1}, value); }", tf.D_PropertyName, tf.D_FieldName));
					code.AppendLine("\t\t}");
					code.AppendLine();
				}

				// объявления свойств для поиска связи
				foreach (var lr in td.Links)
				{
					// Link properties follow the fields, each with optional comment, link
					// attribute, key attributes and parameter attributes.
					if (lr.Description != String.Empty)
					{
						code.AppendLine(XString.Values("\t\t/// <summary>get or set '{0}'", lr.Description));
						code.AppendLine("\t\t/// </summary>");
					}
					// The link attribute comes first, then its key and parameter attributes, all
					// stacked above the property.
					code.AppendLine(lr.GenerateAttributeCode("\t\t"));
					// Each key contributes its own attribute line.
					foreach (var lk in lr.Keys)
						code.AppendLine(lk.GenerateAttributeCode("\t\t"));
					// Each link parameter contributes its own attribute line.
					foreach (var lp in lr.Parameters)
						code.AppendLine(lp.GenerateAttributeCode("\t\t"));
					// The declared type (D_PropertyType) and the getter cast type
					// (D_GetPropertyType) come from two separate link properties.
					code.AppendLine(XString.Values("\t\tpublic {0} {1}", lr.D_PropertyType, lr.Name));
					code.AppendLine("\t\t{");
					// The getter looks the link up by its name through base.GetLink.
					code.AppendLine(XString.Values("\t\t\tget { return ({0})base.GetLink(\"{1}\"); }", lr.D_GetPropertyType, lr.Name));
					// The setter hands the value to base.SetLink under the same name.
					code.AppendLine(XString.Values("\t\t\tset { base.SetLink(\"{0}\", value); }", lr.Name));
					code.AppendLine("\t\t}");
					code.AppendLine();
				}

				// Ends the fields region of the item class.
				code.AppendLine("\t\t#endregion");
				code.AppendLine();
				code.AppendLine("\t\t#region methods");
				code.AppendLine();

				// конструктор класса
				code.AppendLine(XString.Values("\t\tpublic {0}()", td.Name));
				// The item class gets an empty parameterless constructor.
				code.AppendLine("\t\t{ }");
				code.AppendLine();

				// метод ReadItem
				code.AppendLine("\t\t/// <summary>метод для чтения записи данных");
				// The generated ReadItem reads each loaded field from the record through the map.
				code.AppendLine("\t\t/// </summary>");
				code.AppendLine("\t\t/// <param name=\"map\">карта записи данных</param>");
				code.AppendLine("\t\t/// <param name=\"record\">запись данных</param>");
				code.AppendLine("\t\tprotected override void ReadItem(byte[] map, object[] record)");
				// Opens the ReadItem body; one assignment per loaded field follows.
				code.AppendLine("\t\t{");
				// The map index of a field is its position among ForLoad fields only. With fields
				// A (loaded), B (not loaded) and C (loaded), A reads record[map[0]] and C reads
				// record[map[1]].
				var loadFields = td.Fields.ToList().FindAll(it => it.ForLoad);
				// Fields are visited in declaration order, matching the order used to build
				// loadFields.
				foreach (var tf in td.Fields)
				{
					// Fields without ForLoad get no assignment and keep their current value.
					if (tf.ForLoad)
					{
						// Nullable fields turn DBNull into null before the cast; non-nullable
						// fields cast the raw value.
						if (tf.IsNullable)
						{
							// Image binary fields are converted from bytes through XByte.ToImage,
							// not cast.
							if (tf.BinaryType == BinaryTypes.Image)
								code.AppendLine(XString.Values("\t\t\t{0} = XByte.ToImage((byte[])(record[map[{1}]] != System.DBNull.Value ? record[map[{1}]] : null));",
									tf.D_FieldName, loadFields.IndexOf(tf)));
							else
								code.AppendLine(XString.Values("\t\t\t{0} = ({1})(record[map[{2}]] != System.DBNull.Value ? record[map[{2}]] : null);",
									tf.D_FieldName, tf.D_SystemTypeName, loadFields.IndexOf(tf)));
						}
						else
						{
							// The same image conversion applies without the DBNull guard.
							if (tf.BinaryType == BinaryTypes.Image)
								code.AppendLine(XString.Values("\t\t\t{0} = XByte.ToImage((byte[])record[map[{1}]]);", 
									tf.D_FieldName, loadFields.IndexOf(tf)));
							else
								code.AppendLine(XString.Values("\t\t\t{0} = ({1})record[map[{2}]];", 
									tf.D_FieldName, tf.D_SystemTypeName, loadFields.IndexOf(tf)));
						}
					}
				}
				// Ends ReadItem.
				code.AppendLine("\t\t}");
				code.AppendLine();

				// метод Compare
				code.AppendLine("\t\t/// <summary>функция для сравнения с полями другого объекта данных");
				// The generated Compare reports whether every field of another item of this type
				// matches.
				code.AppendLine("\t\t/// </summary>");
				code.AppendLine("\t\t/// <param name=\"item\">объект данных</param>");
				code.AppendLine("\t\t/// <returns>признак соответствия полей объекта</returns>");
				// The generated override takes a BaseItem and casts it to the item type inside the
				// body.
				code.AppendLine("\t\tprotected override bool Compare(BaseItem item)");
				code.AppendLine("\t\t{");
				// The result starts as true, so an item with no fields always compares equal.
				code.AppendLine("\t\t\tbool result = true;");

				// The cast and the condition are emitted only when the item has fields.
				if (td.Fields.Count > 0)
				{
					code.AppendLine();
					// The generated cast throws at run time if Compare is called with an item of a
					// different type.
					code.AppendLine(XString.Values("\t\t\t{0} titem = ({0})item;", td.Name));

					// All field tests form one if condition joined by ||.
					code.Append("\t\t\tif (");
					// The separator is empty for the first test and then becomes a new line of "||
					// ".
					string comma = String.Empty;
					// With fields X and Y, the output is "if ((X != titem.X)" then "|| (Y !=
					// titem.Y))".
					foreach (var tf in td.Fields)
					{
						// Image binary fields use XImage.Compare, Binary and Image field types use
						// XByte.Compare, and everything else uses !=.
						if (tf.BinaryType == BinaryTypes.Image)
							code.AppendLine(XString.Values("{0}!XImage.Compare({1}, titem.{1}){3}",
								comma, tf.D_FieldName, td.Name, (td.Fields.IndexOf(tf) == td.Fields.Count - 1) ? ")" : ""));
						else if (tf.Type == FieldTypes.Binary || tf.Type == FieldTypes.Image)
							code.AppendLine(XString.Values("{0}!XByte.Compare({1}, titem.{1}){3}",
								comma, tf.D_FieldName, td.Name, (td.Fields.IndexOf(tf) == td.Fields.Count - 1) ? ")" : ""));
						else
							code.AppendLine(XString.Values("{0}({1} != titem.{1}){3}",
								comma, tf.D_FieldName, td.Name, (td.Fields.IndexOf(tf) == td.Fields.Count - 1) ? ")" : ""));
						// The closing parenthesis goes only on the last field, found by comparing
						// its index with Count - 1.
						comma = "\t\t\t\t|| ";
					}
					// Any differing field sets result to false.
					code.AppendLine("\t\t\t{");
					code.AppendLine("\t\t\t\tresult = false;");
					code.AppendLine("\t\t\t}");
				}

				// Both cases end with the same return.
				code.AppendLine();
				code.AppendLine("\t\t\treturn result;");
				code.AppendLine("\t\t}");

				// Key fields are gathered first only to decide whether to emit the override at
				// all.
				var keyFields = td.Fields.ToList().FindAll(it => it.IsKey);
				// Items without key fields inherit the base GetHashKeyCode unchanged.
				if (keyFields.Count > 0)
				{
					code.AppendLine();
					code.AppendLine("\t\t/// <summary>функция для получения хэша ключа объекта данных");
					code.AppendLine("\t\t/// </summary>");
					code.AppendLine("\t\t/// <returns>хэш ключа объекта данных</returns>");
					// The override forwards key field values to the base overload.
					code.AppendLine("\t\tprotected override string GetHashKeyCode()");
					code.AppendLine("\t\t{");

					// The call line is built with Append so the key arguments stay on one line.
					code.Append("\t\t\treturn GetHashKeyCode(");
					// The separator is empty before the first key and ", " after it.
					string comma = String.Empty;
					// Keys are passed in declaration order; keys Id then Code give
					// "GetHashKeyCode(Id-field, Code-field)".
					foreach (var tf in td.Fields)
					{
						// Only key fields are passed as arguments.
						if (tf.IsKey)
						{
							// Each key contributes its backing field name.
							code.Append(comma + tf.D_FieldName);
							comma = ", ";
						}
					}
					// Closes the call and ends the statement.
					code.AppendLine(");");

					code.AppendLine("\t\t}");
				}

				// объявления процедур класса данных
				foreach (var p in td.Procedures)
				{
					// Item procedures are generated exactly as the model-level procedures, but
					// inside the item class.
					code.AppendLine();
					if (p.Description != String.Empty)
					{
						code.AppendLine(XString.Values("\t\t/// <summary>{0}", p.Description));
						code.AppendLine("\t\t/// </summary>");
					}
					// Each item procedure method returns the int from ExecuteProcedure.
					code.Append(XString.Values("\t\tpublic int {0}(", p.Name));
					string lineParam = "";
					foreach (var pp in p.Parameters)
					{
						code.Append(XString.Values("{0}{3}{1} {2}", lineParam, pp.D_SystemTypeName, pp.D_MethodParameterName, pp.IsOutput ? " ref " : ""));
						lineParam = ", ";
					}
					code.AppendLine(")");
					code.AppendLine("\t\t{");

					code.AppendLine("\t\t\tint result;");
					code.AppendLine("\t\t\tSystem.Collections.Generic.List<NValue> values = new System.Collections.Generic.List<NValue>();");
					foreach (var pp in p.Parameters)
					{
						code.AppendLine(XString.Values("\t\t\tvalues.Add(new NValue(\"{0}\", {1}, {2}, {3}));",
							pp.Name, pp.D_MethodParameterName, pp.D_DbTypeName, pp.Size));
					}
					// The procedure runs by name through the item's base class.
					code.AppendLine(XString.Values("\t\t\tresult = base.ExecuteProcedure(\"{0}\", values);", p.Name));
					foreach (var pp in p.Parameters)
					{
						// As at model level, each parameter is read back by name and cast to its
						// full system type.
						code.AppendLine(XString.Values("\t\t\t{0} = ({1})values.Find(it => it.Name == \"{2}\").Value;",
							pp.D_MethodParameterName, XFieldTypes.GetSysFullName(pp.Type, true, BinaryTypes.None), pp.Name));
					}

					// The stored result is returned after the parameters are copied back.
					code.AppendLine("\t\t\treturn result;");
					code.AppendLine("\t\t}");
				}

				// метод ToString
				code.AppendLine(td.GenerateItemToString("\t\t"));
				// A blank line follows the generated ToString.
				code.AppendLine();

				code.AppendLine("\t\t#endregion");

				code.AppendLine("\t}");
			}

			// Closes the namespace opened near the top.
			code.AppendLine("}");

			// The whole file is returned as one string; nothing is written to disk here.
			return code.ToString();
		}

		/// <summary>метод для генерации создания расширения файла модели
		/// </summary>
		public string GenerateExtCode()
		{
			// Builds the initial companion file: a namespace holding one empty partial class per
			// item.
			StringBuilder code = new StringBuilder();

			// Only the Valviza using is written; the partial classes need just BaseItem.
			code.AppendLine("using pelterel.Valviza;");
			code.AppendLine();
			// The namespace must match the main generated file so the partial classes merge.
			code.AppendLine(XString.Values("namespace {0}", Namespace));
			// Append, not AppendLine, is used so that with no items the output is "{}" on one
			// line.
			code.Append("{");

			// Each item starts on a new line after the opening brace.
			foreach (Item ti in Items)
			{
				// The new line comes before each class, not after it.
				code.AppendLine();
				// Each class body comes from GenerateExtItemCode using only the item's name.
				code.Append(GenerateExtItemCode(ti.Name));
			}

			// The closing brace ends the namespace.
			code.AppendLine("}");

			// The text is returned without being written to disk.
			return code.ToString();
		}

		/// <summary>метод для генерации создания расширения таблицы
		/// </summary>
		private string GenerateExtItemCode(string name)
		{
			// Builds one empty partial class with empty fields and methods regions, using the same
			// access keyword as the main file.
			StringBuilder code = new StringBuilder();

			// The ": BaseItem" spelling matters: UpdateExtCode recognises existing classes by the
			// tokens ":" and "BaseItem".
			code.AppendLine(XString.Values("\t{1} partial class {0} : BaseItem", name, D_DeclaringType));
			code.AppendLine("\t{");
			code.AppendLine("\t\t#region fields & properties");
			code.AppendLine();
			code.AppendLine("\t\t#endregion");
			code.AppendLine();
			code.AppendLine("\t\t#region methods");
			code.AppendLine();
			code.AppendLine("\t\t#endregion");
			code.AppendLine("\t}");

			return code.ToString();
		}

		/// <summary>метод для обновления нестандартного файла модели
		/// </summary>
		public void UpdateExtCode(string filename)
		{
			// A missing file is left alone, and OldName values are then not cleared either.
			if (System.IO.File.Exists(filename))
			{
				// The file is rewritten only if something was changed.
				bool changed = false;
				// The whole file is read into memory.
				string code = System.IO.File.ReadAllText(filename);

				// An empty file is replaced with freshly generated content.
				if (code.Length == 0)
				{
					// Marks the file for writing.
					changed = true;
					// The generated text replaces the empty contents entirely.
					code = GenerateExtCode();
				}
				else
				{
					// lastBrace marks the closing brace of the namespace block; new partial classes are
					// inserted just before it, so it must be refreshed after any edit that shifts
					// text.
					int lastBrace = code.LastIndexOf('}');
					// Stops the scans once the first namespace declaration has been rewritten.
					bool headChanged = false;
					// Character scan for the first "namespace" followed by whitespace.
					for (int i = 0; i < code.Length; i++)
					{
						// Each lookahead is bounds-checked, so a file ending in the middle of the
						// keyword cannot index past its end.
						if (code[i] == 'n' && (i + 1) < code.Length && code[i + 1] == 'a' && (i + 2) < code.Length && code[i + 2] == 'm'
							&& (i + 3) < code.Length && code[i + 3] == 'e' && (i + 4) < code.Length && code[i + 4] == 's' 
							&& (i + 5) < code.Length && code[i + 5] == 'p' && (i + 6) < code.Length && code[i + 6] == 'a' 
							&& (i + 7) < code.Length && code[i + 7] == 'c' && (i + 8) < code.Length && code[i + 8] == 'e' && (i + 9) < code.Length)
						{
							// The keyword must be followed by a space, tab, CR or LF to count as a
							// declaration.
							if (code[i + 9] == ' ' || code[i + 9] == '\t' || code[i + 9] == '\r' || code[i + 9] == '\n')
							{
								// The declaration text is rebuilt exactly as written, whitespace
								// included, so Replace can find it.
								string declaration = "namespace" + code[i + 9];
								// The run of whitespace after the keyword is collected first.
								for (int j = i + 10; j < code.Length; j++)
								{
									// Whitespace is added to the declaration text.
									if (code[j] == ' ' || code[j] == '\t' || code[j] == '\r' || code[j] == '\n')
									{
										// Keeps the original spacing.
										declaration += code[j];
									}
									else
									{
										// At the first non-whitespace character, the name token is
										// collected until whitespace follows it.
										for (int k = j; k < code.Length; k++)
										{
											// Characters of the namespace name are added.
											if (code[k] != ' ' && code[k] != '\t' && code[k] != '\r' && code[k] != '\n')
											{
												// Builds, for example, "namespace  Old.Ns".
												declaration += code[k];
											}
											else
											{
												// Every occurrence of the collected text becomes
												// "namespace " plus the current Namespace, so
												// "namespace  Old.Ns" becomes "namespace New.Ns".
												code = code.Replace(declaration, "namespace " + Namespace);
												headChanged = true;
												changed = true;
												break;
											}
										}
									}
									// Leaves the whitespace loop after the rewrite.
									if (headChanged)
										break;
								}
							}
						}
						// Leaves the outer scan after the rewrite.
						if (headChanged)
							break;
					}
					// The replacement can change the text length, so the insertion point is looked
					// up again.
					if (headChanged)
						lastBrace = code.LastIndexOf('}');

					// The file is split into whitespace-separated tokens, with empty entries
					// dropped, for matching class headers.
					string[] symbols = code.Split(new char[] { ' ', '\n', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
					// Each item is looked up among the existing partial classes.
					foreach (Item ti in Items)
					{
						// Stays false until a matching class header is found.
						bool contained = false;
						// Each window of six tokens is "modifier partial class Name : BaseItem". A
						// file with five or fewer tokens gives a bound of zero or less, so no
						// class is found and every item is inserted.
						for (uint i = 0; i < symbols.Length - 5; i++)
						{
							// A header needs "partial" and "class" in the second and third slots.
							if (symbols[i + 1] == "partial" && symbols[i + 2] == "class")
							{
								// The class name must equal the item's current name.
								if (symbols[i + 3] == ti.Name)
								{
									// The name match counts only when no rename is pending, or
									// when OldName equals the current name.
									if (ti.OldName == null || symbols[i + 3] == ti.OldName)
									{
										// The base list must be written exactly as ": BaseItem",
										// with spaces, for the header to match.
										if (symbols[i + 4] == ":" && symbols[i + 5] == "BaseItem")
										{
											contained = true;
											break;
										}
									}
								}
								// A pending rename is applied when the old name appears in the
								// name slot.
								if (ti.OldName != null && symbols[i + 3] == ti.OldName)
								{
									// The same ": BaseItem" check guards the rename.
									if (symbols[i + 4] == ":" && symbols[i + 5] == "BaseItem")
									{
										// The old name is replaced only where it stands before a
										// space, a colon or an opening parenthesis, so both the
										// class header and the constructor are renamed.
										code = code.Replace(" " + ti.OldName + " ", " " + ti.Name + " ");
										// Covers a colon written directly after the name.
										code = code.Replace(" " + ti.OldName + ":", " " + ti.Name + ":");
										// Covers the constructor and any call with the old name.
										code = code.Replace(" " + ti.OldName + "(", " " + ti.Name + "(");
										// The renames shift text, so the insertion point is
										// refreshed.
										lastBrace = code.LastIndexOf('}');
										// The renamed class now stands for this item.
										contained = true;
										// Marks the file for writing.
										changed = true;
										// Stops searching after the rename.
										break;
									}
								}
							}
						}
						// Tables without a matching partial class get an empty one inserted just
						// before the final brace. If the file holds no '}' at all, lastBrace is -1 and
						// Insert throws.
						if (!contained)
						{
							// Marks the file for writing.
							changed = true;
							// Builds the new class with a leading line break.
							StringBuilder sb = new StringBuilder();
							sb.AppendLine();
							// Uses the same empty template as GenerateExtCode.
							sb.Append(GenerateExtItemCode(ti.Name));
							// The class is placed just before the final closing brace, inside the
							// namespace.
							code = code.Insert(lastBrace, sb.ToString());
						}
					}
				}
				// The file is written back only when one of the steps above changed the text.
				if (changed)
					System.IO.File.WriteAllText(filename, code);

				// Clearing OldName makes each rename apply only once.
				foreach (Item ti in Items)
					ti.OldName = null;
			}
		}

		/// <summary>метод для добавления режима доступа в список 
		/// режимов доступа
		/// </summary>
		public void AddTargetMode(TargetMode targetMode)
		{
			// Owner is set before the entry is added, so list handlers see a parented entry.
			targetMode.Owner = this;
			TargetModes.Add(targetMode);
			((IXmlItem)TargetModes).HasChanges = true;
		}

		/// <summary>метод для удаления режима доступа из коллекции
		/// режимов доступа
		/// </summary>
		public void RemoveTargetMode(TargetMode targetMode)
		{
			// HasChanges is set even if the entry was not in the list.
			TargetModes.Remove(targetMode);
			((IXmlItem)TargetModes).HasChanges = true;
		}

		/// <summary>метод для добавления процедуры в модель
		/// </summary>
		public void AddProcedure(Procedure procedure)
		{
			// Owner is set before the procedure is added to the list.
			procedure.Owner = this;
			Procedures.Add(procedure);
			((IXmlItem)Procedures).HasChanges = true;
		}

		/// <summary>метод для добавления процедур в модель
		/// </summary>
		public void AddProcedures(List<Procedure> procedures)
		{
			// Adds each procedure in list order through AddProcedure, so each one gets its Owner
			// and sets the change flag.
			foreach (Procedure p in procedures)
				AddProcedure(p);
		}

		/// <summary>метод для удаления процедуры из модели
		/// </summary>
		public void RemoveProcedure(Procedure procedure)
		{
			// HasChanges is set even if the procedure was not in the list.
			Procedures.Remove(procedure);
			((IXmlItem)Procedures).HasChanges = true;
		}

		/// <summary>метод для добавления параметра в модель
		/// </summary>
		public void AddParameter(ModelParameter parameter)
		{
			// Owner is set before the parameter is added to the list.
			parameter.Owner = this;
			Parameters.Add(parameter);
			((IXmlItem)Parameters).HasChanges = true;
		}

		/// <summary>метод для удаления параметра из модели
		/// </summary>
		public void RemoveParameter(ModelParameter parameter)
		{
			// HasChanges is set even if the parameter was not in the list.
			Parameters.Remove(parameter);
			((IXmlItem)Parameters).HasChanges = true;
		}

		/// <summary>метод для добавления таблицы в модель
		/// </summary>
		public void AddItem(Item item)
		{
			// Besides the Owner link, change notifications are chained: item changes go to the
			// Items list handler, and changes to the item's Fields go to the item's own handler.
			item.Owner = this;
			Items.Add(item);
			((INotifyPropertyChanged)item).PropertyChanged += ((IXmlItem)Items).PropertyChangedHandler;
			((INotifyPropertyChanged)item.Fields).PropertyChanged += ((IXmlItem)item).PropertyChangedHandler;
			((IXmlItem)Items).HasChanges = true;
		}

		/// <summary>метод для добавления таблиц в модель
		/// </summary>
		public void AddItems(List<Item> items)
		{
			// Each item passes through AddItem, so each one gets the event wiring.
			foreach (Item t in items)
				AddItem(t);
		}

		/// <summary>метод для удаления таблицы из модели
		/// </summary>
		public void RemoveItem(Item item)
		{
			// Removes the item and sets the list's change flag.
			Items.Remove(item);
			((IXmlItem)Items).HasChanges = true;
		}

		/// <summary>метод для добавления типа архива в модель
		/// </summary>
		public void AddArchiveType(ArchiveType type)
		{
			// Owner is set before the archive type is added to the list.
			type.Owner = this;
			ArchiveTypes.Add(type);
			((IXmlItem)ArchiveTypes).HasChanges = true;
		}

		/// <summary>метод для добавления типов архива в модель
		/// </summary>
		public void AddArchiveTypes(List<ArchiveType> types)
		{
			// Adds each archive type in list order through AddArchiveType.
			foreach (ArchiveType t in types)
				AddArchiveType(t);
		}

		/// <summary>метод для удаления типа архива из модели
		/// </summary>
		public void RemoveArchiveType(ArchiveType type)
		{
			// HasChanges is set even if the archive type was not in the list.
			ArchiveTypes.Remove(type);
			((IXmlItem)ArchiveTypes).HasChanges = true;
		}
		#endregion

		#region IDesignedType

		/// <summary>
		/// Text shown for this object in the designer editor.
		/// </summary>
		string IInternalDesignedType.EditorName
		{
			// Uses the runtime type name, so a model named Sales shows as "Model [Sales]".
			get { return XString.Values("{0} [{1}]", GetType().Name, Name); }
		}

		/// <summary>
		/// Only these properties are shown in the property grid. Items and Design are absent from
		/// the list.
		/// </summary>
		Dictionary<string, DesignerTypeDescriptor.Browsables> IInternalDesignedType.GetDynamicProperties()
		{
			// The keys must match property names exactly for the designer descriptor to show them.
			return new Dictionary<string, DesignerTypeDescriptor.Browsables>
			{
				{ "Namespace", DesignerTypeDescriptor.Browsables.Yes },
				{ "Name", DesignerTypeDescriptor.Browsables.Yes },
				{ "Description", DesignerTypeDescriptor.Browsables.Yes },
				{ "ExtUsing", DesignerTypeDescriptor.Browsables.Yes },
				{ "TargetModes", DesignerTypeDescriptor.Browsables.Yes },
				{ "Procedures", DesignerTypeDescriptor.Browsables.Yes },
				{ "Parameters", DesignerTypeDescriptor.Browsables.Yes },
				{ "ArchiveTypes", DesignerTypeDescriptor.Browsables.Yes },
				{ "DeclaringType", DesignerTypeDescriptor.Browsables.Yes },
				{ "CacheRegisterMode", DesignerTypeDescriptor.Browsables.Yes },
			};
		}

		/// <summary>
		/// Each access builds a new descriptor around this model.
		/// </summary>
		ICustomTypeDescriptor IDesignedType.CurrentDescriptor
		{
			// No descriptor is cached; every call returns a new instance.
			get { return new DesignerTypeDescriptor(this); }
		}

		/// <summary>
		/// Clears unused properties on this model through a new descriptor, then on each item.
		/// </summary>
		void IInternalDesignedType.ClearUnusedProperties()
		{
			((DesignerTypeDescriptor)((IDesignedType)this).CurrentDescriptor).ClearUnusedProperties();
			// The null check lets the method run on a model whose Items list is not set.
			if (Items != null)
				foreach (var item in Items)
					((IInternalDesignedType)item).ClearUnusedProperties();
		}

		#endregion
	}
}
