/*
 * Describes, as a class attribute that may be applied several times, how changes to a data item
 * are recorded: the action text written for inserts, updates and deletes, and the fields that hold
 * the action, time and user. Every string setter trims its value and turns null into an empty
 * string, so empty means unset. GetActionValue picks the action text from the item's state. When a
 * model parameter is named, GetUserModelValue reads the user from it; when none is named,
 * IsDbUserGet reports true.
 */
using System;

namespace pelterel.Valviza
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=true)]
    public class ArchiveTypeAttribute
        : Attribute
    {
        string _name = string.Empty;
        string _insertAction = string.Empty;
        string _updateAction = string.Empty;
        string _deleteAction = string.Empty;
        string _actionField = string.Empty;
        string _timeField = string.Empty;
        string _userField = string.Empty;
        string _userModelParameter = string.Empty;


        public ArchiveTypeAttribute(){
        }


        public string Name {
            get { return _name; }
            set { _name = (value ?? string.Empty).Trim(); }
        }

        internal string DisplayName {
            // An empty Name is shown as a fixed default label in messages, so several attributes
            // on one class can still be told apart.
            get { return (_name == string.Empty) ? "по умолчанию" : _name; }
        }
        
        public string InsertAction {
            get { return _insertAction; }
            set { _insertAction = (value ?? string.Empty).Trim(); }
        }

        public string UpdateAction {
            get { return _updateAction; }
            set { _updateAction = (value ?? string.Empty).Trim(); }
        }

        public string DeleteAction {
            get{ return _deleteAction; } 
            set { _deleteAction = (value ?? string.Empty).Trim(); }
        }

        public string ActionField {
            get{ return _actionField; } 
            set { _actionField = (value ?? string.Empty).Trim(); }
        }

        public string TimeField {
            get { return _timeField; }
            set { _timeField = (value ?? string.Empty).Trim(); }
        }

        public string UserField {
            get { return _userField; }
            set { _userField = (value ?? string.Empty).Trim(); }
        }

        public string UserModelParameter {
            get { return _userModelParameter; }
            set { _userModelParameter = (value ?? string.Empty).Trim(); }
        }

        internal bool IsDbUserGet {
            // True only when no model parameter name was set; since the setter trims, a
            // whitespace-only name also counts as unset.
            get { return (UserModelParameter == string.Empty); }
        }


        internal string GetActionValue(IBaseItem item) {
            string result;
            switch (item.State) {
                case ItemStates.New:
                    result = InsertAction;
                    break;

                case ItemStates.Modified:
                    result = UpdateAction;
                    break;

                case ItemStates.Deleted:
                    result = DeleteAction;
                    break;

                default:
                    // Any state other than New, Modified or Deleted has no action text, so a
                    // CoreException naming that state is thrown.
                    throw new CoreException(XString.Values("Для состояния объекта данных '{0}' не поддерживается значение поля 'Операция'.", item.State));
            }

            return result;
        }

        internal string GetUserModelValue(BaseItem item) {
            // Reads the named parameter from the model of the item's owner. A null parameter value
            // is returned as null, while a non-string value makes the cast throw.
            string result = (string)((IInternalBaseItem)item).Owner.Model.GetParameterValue(UserModelParameter);
            return result;
        }

    }
}
