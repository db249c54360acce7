/*
 * Presents an IInternalDesignedType to property-grid style consumers through
 * ICustomTypeDescriptor, exposing only the properties the item lists in GetDynamicProperties. The
 * constructor takes the item's reflected properties once, and every later name lookup goes against
 * that set through GetPropertyDescriptor. GetProperties pairs each listed name with an attribute
 * chosen from its Browsables mark and wraps it in DesignerPropertyDescriptor, which forwards value
 * access to the original descriptor. ClearUnusedProperties walks the same listing to reset
 * properties marked No.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

using pelterel;


namespace pelterel.Valviza.Design
{
    internal sealed class DesignerTypeDescriptor: ICustomTypeDescriptor
    {
        private readonly PropertyDescriptorCollection _properties;

        private readonly IInternalDesignedType _item;
        #region ICustomTypeDescriptor


        #region Constructors

        public DesignerTypeDescriptor(IInternalDesignedType item)
        {
            CoreException.CheckEmpty("item", item);

            this._item = item;

            // Passing true reads the item's declared properties without going through any custom
            // type descriptor; the set is fixed from here on, so every name GetDynamicProperties
            // returns must already be a property of the item's type.
            this._properties = TypeDescriptor.GetProperties(item, true);
        }
        #endregion		


        #region Properties

        internal IInternalDesignedType Item
        {
            get { return this._item; }
        }
        #endregion


        #region Methods
        /// <summary>
        /// Mark returned per property name by GetDynamicProperties; it picks the attribute added in
        /// GetProperties and decides whether ClearUnusedProperties resets the value.
        /// </summary>
        internal enum Browsables
        {
            ReadOnly,
            Yes,
            No,
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        private Attribute ConvertBrowsableToAttribute(Browsables value)
        {
            Attribute result;
            switch (value)
            {
                case Browsables.Yes:
                    result = BrowsableAttribute.Yes;
                    break;

                case Browsables.No:
                    result = BrowsableAttribute.No;
                    break;

                // ReadOnly, and any value outside the three, lands here and gets
                // ReadOnlyAttribute.Yes, which DesignerPropertyDescriptor.IsReadOnly then honours
                // while the property stays browsable.
                default:
                    result = ReadOnlyAttribute.Yes;
                    break;
            }

            return result;
        }

        public void ClearUnusedProperties()
        {
            var properties = _item.GetDynamicProperties();
            PropertyDescriptor pd;
            foreach (KeyValuePair<string, Browsables> item in properties)
            {
                // A listed name absent from the property set throws here and ends the loop,
                // leaving properties handled earlier already reset.
                pd = GetPropertyDescriptor(item.Key);
                // Only No-marked properties are reset; Yes and ReadOnly keep their values. Value
                // types get their default instance (0 for an int, false for a bool), other types
                // get null.
                if (item.Value == Browsables.No)
                {
                    if (pd.PropertyType.IsValueType)
                        pd.SetValue(_item, Activator.CreateInstance(pd.PropertyType));
                    else
                        pd.SetValue(_item, null);
                }
            }
        }

        private PropertyDescriptor GetPropertyDescriptor(string name)
        {
            PropertyDescriptor result;
            try
            {
                result = _properties[name];
                // The collection's indexer gives null for an unknown name; throwing here lets the
                // catch below wrap this case and any lookup error in one message carrying the name
                // and the item's type.
                if (result == null)
                    throw new CoreException("Свойство не найдено");
            }
            catch (Exception ex)
            {
                throw new CoreException(
                            XString.Values("Неуспешная попытка получить описание свойства {0}.{1}: {2}",
                                            name,
                                            _item.GetType().FullName,
                                            ex.Message),
                            ex);
            }
            return result;
        }
        #endregion
        #endregion


        #region Events

        AttributeCollection ICustomTypeDescriptor.GetAttributes()
        {
            return new AttributeCollection();
        }

        string ICustomTypeDescriptor.GetClassName()
        {
            return this._item.EditorName;
        }

        string ICustomTypeDescriptor.GetComponentName()
        {
            return null;
        }

        TypeConverter ICustomTypeDescriptor.GetConverter()
        {
            return null;
        }

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
        {
            return null;
        }

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
        {
            return null;
        }

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
        {
            return null;
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
        {
            return new EventDescriptorCollection(null);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
        {
            return new EventDescriptorCollection(null);
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] filter)
        {
            PropertyDescriptorCollection result;
            var values = this._item.GetDynamicProperties();
            var dpdList = new List<PropertyDescriptor>(values.Count);

            PropertyDescriptor pd;
            AttributeCollection ac;
            Attribute[] attributes;
            foreach (KeyValuePair<string, Browsables> val in values)
            {
                pd = GetPropertyDescriptor(val.Key);
                // FromExisting replaces an attribute of the same type, so a No mark overrides the
                // property's own Browsable attribute before the filter is tested. A null filter,
                // as from the parameterless overload, passes every property; a filter of
                // Browsable(true) drops a No-marked one.
                ac = AttributeCollection.FromExisting(pd.Attributes, new Attribute[] { ConvertBrowsableToAttribute(val.Value) });
                if (ac.Contains(filter))
                {
                    attributes = new Attribute[ac.Count];
                    ac.CopyTo(attributes, 0);
                    dpdList.Add(new DesignerPropertyDescriptor(pd, attributes));
                }
            }

            // The result is read-only and keeps the order in which GetDynamicProperties enumerates
            // its entries.
            result = new PropertyDescriptorCollection(dpdList.ToArray(), true);
            return result;
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            return ((ICustomTypeDescriptor)this).GetProperties(null);
        }

        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
        {
            // Every wrapped descriptor gets the item itself as its component, so edits made
            // through them land on the item.
            return this._item;
        }


        #region DesignerPropertyDescriptor
        private class DesignerPropertyDescriptor : PropertyDescriptor
        {
            private readonly PropertyDescriptor _descriptor;

            #region Properties

            public override Type ComponentType
            {
                get { return this._descriptor.ComponentType; }
            }

            public override bool IsReadOnly
            {
                // A ReadOnly mark makes an otherwise writable property read-only without touching
                // the underlying descriptor.
                get { return this._descriptor.IsReadOnly || Attributes.Contains(ReadOnlyAttribute.Yes); }
            }

            public override Type PropertyType
            {
                get { return this._descriptor.PropertyType; }
            }
            #endregion



            #region Constructors

            /// <summary>
            /// The base constructor takes name and metadata from the original descriptor but uses
            /// the merged attribute array; values are still read and written through _descriptor.
            /// </summary>
            public DesignerPropertyDescriptor(PropertyDescriptor descriptor, Attribute[] attributes)
                : base(descriptor, attributes)
            {
                this._descriptor = descriptor;
            }

            #endregion		
    	

            #region Methods

            public override object GetValue(object item)
            {
                return this._descriptor.GetValue(item);
            }

            public override void SetValue(object item, object value)
            {
                this._descriptor.SetValue(item, value);
            }

            public override bool CanResetValue(object item)
            {
                return this._descriptor.CanResetValue(item);
            }

            public override void ResetValue(object item)
            {
                this._descriptor.ResetValue(item);
            }

            public override bool ShouldSerializeValue(object item)
            {
                return this._descriptor.ShouldSerializeValue(item);
            }
            #endregion
        }
        #endregion
        #endregion
    }
}
