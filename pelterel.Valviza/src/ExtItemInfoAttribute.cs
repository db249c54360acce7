using System;

namespace pelterel.Valviza
{
    /// <summary>
    /// Marks a class, at most once, with read-only, editing-type and editable-mode settings for its
    /// items.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=false)]
    public sealed class ExtItemInfoAttribute
        : Attribute
    {
        public bool IsReadOnly { get; set; }
        public EditingTypes EditingType { get; set; }
        public EditableModes EditableMode {get; set;}
    }
}
