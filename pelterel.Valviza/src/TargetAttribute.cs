/*
 * Class attribute describing an item type's data target: its target type (BaseItem's Concurrent
 * editing requires Table), a mode string, the database object, optional objects for new, modified
 * and deleted items, and a provider type. String setters trim the value and store null as empty.
 */
using System;

namespace pelterel.Valviza
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=false)]
    public sealed class TargetAttribute : Attribute
    {
        string _mode = string.Empty;
        string _dbObject = string.Empty;
        string _dbObjectNew = string.Empty;
        string _dbObjectModified = string.Empty;
        string _dbObjectDeleted = string.Empty;

        public TargetTypes Type { get; set; }
        public string Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                _mode = (value ?? string.Empty).Trim();
            }
        }
        public string DbObject
        {
            get
            {
                return _dbObject;
            }
            set
            {
                _dbObject = (value ?? string.Empty).Trim();
            }
        }
        /// <summary>
        /// Falls back to DbObject when unset. Example: DbObject "items" with DbObjectNew set to " "
        /// (trimmed to empty) returns "items". The modified and deleted getters work the same way.
        /// </summary>
        public string DbObjectNew
        {
            get
            {
                return _dbObjectNew == string.Empty ? DbObject : _dbObjectNew;
            }
            set
            {
                _dbObjectNew = (value ?? string.Empty).Trim();
            }
        }
        public string DbObjectModified
        {
            get
            {
                return _dbObjectModified == string.Empty ? DbObject : _dbObjectModified;
            }
            set
            {
                _dbObjectModified = (value ?? string.Empty).Trim();
            }
        }
        public string DbObjectDeleted
        {
            get
            {
                return _dbObjectDeleted == string.Empty ? DbObject : _dbObjectDeleted;
            }
            set
            {
                _dbObjectDeleted = (value ?? string.Empty).Trim();
            }
        }
        public Type Provider { get; set; }
    }
}
