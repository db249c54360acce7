/*
 * IDesignedType exposes a custom type descriptor for designers. The internal IInternalDesignedType
 * adds an editor title, the per-property visibility map and cleanup of unused properties.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace pelterel.Valviza.Design
{
  public interface IDesignedType
  {
    ICustomTypeDescriptor CurrentDescriptor { get; }
  }
  internal interface IInternalDesignedType : IDesignedType
  {
    string EditorName { get; }
    Dictionary<string, DesignerTypeDescriptor.Browsables> GetDynamicProperties();
    void ClearUnusedProperties();
  }
}
