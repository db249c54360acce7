/*
 * Converts between the designer's FieldTypes kinds and three other forms: .NET type names for
 * generated code, ADO.NET DbType values and server column type names, plus a reverse lookup from a
 * runtime System.Type. All methods are static and keep no state, so they can be called in any
 * order. Each lookup is a fixed table of cases, and input it does not cover throws CoreException
 * with the offending value in the message. The DbType mapping is the exception: it relies on
 * FieldTypes and DbType sharing member names.
 */
namespace pelterel.Valviza.Design
{
	using System;
	using System.Data;
	using System.Drawing;


	public static class XFieldTypes
	{
		#region HELPERS

		#region PRIVATE

		#endregion


		#region PROTECTED

		#endregion


		#region PUBLIC

		/// <summary>
		/// String, Xml and the binary kinds never take the "?" suffix because their targets are
		/// reference types.
		/// </summary>
		public static string GetSysFullName(FieldTypes sender, Boolean nullable, BinaryTypes binaryType)
		{
			String s = String.Empty;

			// Each value-type branch appends "?" when nullable is true, so Int32 gives
			// "System.Int32?" with nullable and "System.Int32" without; binaryType is read only by
			// the Binary and Image branches.
			switch (sender)
			{
				case FieldTypes.Boolean :
					s = "System.Boolean" + (nullable ? "?" : "");
					break;
				case FieldTypes.String :
					s = "System.String";
					break;
				case FieldTypes.DateTime :
					s = "System.DateTime" + (nullable ? "?" : "");
					break;
				case FieldTypes.Int64 :
					s = "System.Int64" + (nullable ? "?" : "");
					break;
				case FieldTypes.Int32 :
					s = "System.Int32" + (nullable ? "?" : "");
					break;
				case FieldTypes.Int16 :
					s = "System.Int16" + (nullable ? "?" : "");
					break;
				case FieldTypes.Guid :
					s = "System.Guid" + (nullable ? "?" : "");
					break;
				case FieldTypes.Byte :
					s = "System.Byte" + (nullable ? "?" : "");
					break;
				// Binary and Image differ only in their source kind; both give
				// System.Drawing.Image only when binaryType is Image, else System.Byte[].
				case FieldTypes.Binary :
					switch (binaryType)
					{
						case BinaryTypes.Image :
							s = "System.Drawing.Image";
							break;
						default :
							s = "System.Byte[]";
							break;
					}
					break;
				case FieldTypes.Decimal :
					s = "System.Decimal" + (nullable ? "?" : "");
					break;
				case FieldTypes.Single :
					s = "System.Single" + (nullable ? "?" : "");
					break;
				case FieldTypes.Image :
					switch (binaryType)
					{
						case BinaryTypes.Image :
							s = "System.Drawing.Image";
							break;
						default :
							s = "System.Byte[]";
							break;
					}
					break;
				case FieldTypes.Xml :
					s = "System.String";
					break;
				case FieldTypes.Double :
					s = "System.Double" + (nullable ? "?" : "");
					break;
				default :
					// Any FieldTypes value without a case here, such as an integer cast to the
					// enum, ends in CoreException rather than an empty name.
					throw new CoreException(XString.Values("Неопределенный тип '{0}'.", sender));
			}

			return s;
		}

		public static DbType GetDbType(FieldTypes sender)
		{
			// Every other member goes through its name: Int32 becomes "Int32" and parses to
			// DbType.Int32, while a name with no DbType member makes Enum.Parse throw
			// ArgumentException.
			DbType dbType;

			// Image has no DbType member of the same name, so it maps to DbType.Object before the
			// name-based parse.
			if (sender == FieldTypes.Image) dbType = DbType.Object;
			else dbType = (DbType)Enum.Parse(typeof(DbType), sender.ToString());

			return dbType;
		}

		public static string GetDbFullName(FieldTypes sender)
		{
			// The name comes from GetDbType, so Image yields "DbType.Object" and Guid yields
			// "DbType.Guid".
			return "DbType." + GetDbType(sender);
		}

		public static FieldTypes GetTypeByDbType(string type)
		{
			FieldTypes result = FieldTypes.Boolean;
			// Trimmed and lowercased, so " NVarChar " still matches; a null type throws before any
			// comparison.
			type = type.Trim().ToLower();

			// Several server names collapse onto one kind, so the original name cannot be
			// recovered from the result: char, nchar, nvarchar, varchar and text all give String,
			// and decimal and money both give Decimal. Any name not listed, such as "numeric",
			// throws CoreException.
			if (type == "bit") result = FieldTypes.Boolean;
			else if (type == "char") result = FieldTypes.String;
			else if (type == "nchar") result = FieldTypes.String;
			else if (type == "nvarchar") result = FieldTypes.String;
			else if (type == "varchar") result = FieldTypes.String;
			else if (type == "text") result = FieldTypes.String;
			else if (type == "datetime") result = FieldTypes.DateTime;
			else if (type == "smalldatetime") result = FieldTypes.DateTime;
			else if (type == "date") result = FieldTypes.DateTime;
			else if (type == "int") result = FieldTypes.Int32;
			else if (type == "smallint") result = FieldTypes.Int16;
			else if (type == "uniqueidentifier") result = FieldTypes.Guid;
			else if (type == "varbinary") result = FieldTypes.Binary;
			else if (type == "image") result = FieldTypes.Image;
			else if (type == "tinyint") result = FieldTypes.Byte;
			else if (type == "decimal") result = FieldTypes.Decimal;
			else if (type == "money") result = FieldTypes.Decimal;
			else if (type == "float") result = FieldTypes.Double;
			else if (type == "real") result = FieldTypes.Single;
			else if (type == "xml") result = FieldTypes.Xml;
			else if (type == "bigint") result = FieldTypes.Int64;
			else throw new CoreException(XString.Values("Обнаружен неподдерживаемый серверный тип '{0}' полей сущности.", type));

			return result;
		}

		/// <summary>
		/// Only exact type matches count, so nullable forms like Int32? and subclasses of Image
		/// throw.
		/// </summary>
		public static FieldTypes GetTypeBySysType(Type type)
		{
			FieldTypes result = FieldTypes.Boolean;

			// Byte[] maps to Binary and Image maps to Image, so a Binary field that GetSysFullName
			// rendered as System.Drawing.Image comes back here as Image, not Binary.
			if (type == typeof(Boolean)) result = FieldTypes.Boolean;
			else if (type == typeof(String)) result = FieldTypes.String;
			else if (type == typeof(DateTime)) result = FieldTypes.DateTime;
			else if (type == typeof(Int64)) result = FieldTypes.Int64;
			else if (type == typeof(Int32)) result = FieldTypes.Int32;
			else if (type == typeof(Int16)) result = FieldTypes.Int16;
			else if (type == typeof(Guid)) result = FieldTypes.Guid;
			else if (type == typeof(Byte)) result = FieldTypes.Byte;
			else if (type == typeof(Decimal)) result = FieldTypes.Decimal;
			else if (type == typeof(Single)) result = FieldTypes.Single;
			else if (type == typeof(Double)) result = FieldTypes.Double;
			else if (type == typeof(Image)) result = FieldTypes.Image;
			else if (type == typeof(Byte[])) result = FieldTypes.Binary;
			else throw new CoreException(XString.Values("Неопределенный тип '{0}'.", type.FullName));

			return result;
		}

		#endregion

		#endregion
	}
}
