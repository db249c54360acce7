/*
 * Class attribute carrying archive settings for a data object type: a type string, a database
 * object name, a target kind and a provider type. Both string setters turn null into empty and
 * trim whitespace, so their getters never return null.
 */
namespace pelterel.Valviza
{
	using System;

	/// <summary>
	/// Устанавливает параметры и типы архивируемых объектов данных.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class ArchiveAttribute : Attribute
	{
        public string Type
        {
            get { return this._type; }
            set { this._type = (value ?? String.Empty).Trim(); }
        }
        private string _type = String.Empty;


        public string DbObject
        {
            get { return this._dbObject; }
            set { this._dbObject = (value ?? String.Empty).Trim(); }
        }

        private string _dbObject = String.Empty;

		public ArchiveTargetTypes DbObjectType { get; set; }

		public Type Provider { get; set; }
	}
}
