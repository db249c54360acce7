/*
 * Holds one property's name with its old and new value; the name and old value are fixed at
 * construction, while the new value stays writable so a caller can replace it.
 */
namespace pelterel.Valviza
{
    public sealed class ConcurentProperty
    {
        public ConcurentProperty(string name, object oldvalue, object newvalue) {
            Name = name;
            OldValue = oldvalue;
            NewValue = newvalue;
        }

        public string Name { get; private set; }

        public object OldValue { get; private set; }

        public object NewValue { get; set; }

    }

}
