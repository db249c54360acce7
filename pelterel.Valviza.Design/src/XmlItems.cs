/*
 * Declares the contract for model items that read themselves from an XML node together with their
 * BaseModel, write to an XmlWriter, track changes and accept an owner. IBaseList is a countable
 * non-generic enumerable.
 */
using System.ComponentModel;
using System.Drawing.Design;

namespace pelterel.Valviza.Design
{
  public interface IXmlItem : INotifyPropertyChanged
  {
    bool HasChanges { get; set; }
    string Name { get; set; }
    PropertyChangedEventHandler PropertyChangedHandler { get; set; }
    void ReadXml(BaseModel model, System.Xml.XmlNode node);
    void WriteXml(System.Xml.XmlWriter output);
    void SetOwner(object owner);
  }
  internal interface IBaseList : System.Collections.IEnumerable
  {
    int Count { get; }
  }
}
