/*
 * Typed list of Field objects that adds nothing to BaseList.
 */
using System.Drawing.Design;

namespace pelterel.Valviza.Design
{
  public class FieldList : BaseList<Field>
  {

  }
}
