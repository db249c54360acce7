/*
 * Base class for data items that track their own lifecycle state (New, Actual, Modified, Deleted),
 * detect unsaved changes across linked items, and save or reload themselves through the item
 * source that owns them. Derived classes route property writes through Set and link access through
 * GetLink/SetLink. Set moves an Actual item to Modified, records manual fields, and in concurrent
 * editing keeps old/new value pairs. Save hands the item to the owner's provider, applies the
 * returned output values, then marks every saved item Actual and registers it with Sync. Clone,
 * CancelEdit and Reload all go through Restore, which copies owner, state, fields and links with
 * change control suspended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization.Formatters.Binary;

namespace pelterel.Valviza
{
    /// <summary>
    /// Most members need an owner, set through IInternalBaseItem.Owner. Without one, IsReadOnly is
    /// false and the model lookups return null, while GetLink, SetLink and ExecuteProcedure throw a
    /// CoreException and InitFields refuses to copy.
    /// </summary>
    [DebuggerDisplay("State={State}, IsDeleted={IsDeleted}")]
    public abstract class BaseItem : IInternalBaseItem, ILinkable, ICloneable, IBaseItem, INotifyPropertyChanged, IEditableObject
    {
        private IInternalItemSource _owner = null;
        /// <summary>
        /// Items start New. ReadItem sets Actual directly, Set moves Actual to Modified, Delete
        /// sets Deleted, and Save returns saved items to Actual.
        /// </summary>
        private ItemStates _state = ItemStates.New;
        /// <summary>
        /// Set only by Save, once an item in Deleted state has been saved. Until then a deleted
        /// item has State Deleted but IsDeleted false.
        /// </summary>
        private bool _isDeleted = false;

        /// <summary>
        /// Nesting depth of SuspendChangeControl calls. The flag below stays true until every
        /// suspend has its matching resume.
        /// </summary>
        private byte _suspendedChangeControlCounter = 0;
        private bool _suspendedChangeControl = false;
        /// <summary>
        /// A plain on/off flag with no nesting, unlike change control. It is only stored and
        /// exposed here.
        /// </summary>
        private bool _suspendedLinkKeysUpdate = false;

        /// <summary>
        /// Semicolon-separated names of manual fields set since the last save, e.g.
        /// "Notes;Photo;". Save clears it.
        /// </summary>
        private string _manualFieldsState = string.Empty;
        
        private EditingTypes _editingType = EditingTypes.None;
        /// <summary>
        /// Snapshot taken by BeginEdit. Non-null means an edit is in progress, and CancelEdit
        /// restores from it.
        /// </summary>
        private BaseItem _copy = null;
        /// <summary>
        /// Created lazily by GetLink/SetLink and keyed by the property name as passed. Null means
        /// no link has been touched yet.
        /// </summary>
        private Dictionary<string, LinkItem> _links = null;
        /// <summary>
        /// Per-property old/new pairs recorded by Set in CheckConflicts or Concurrent mode. Set to
        /// null when editing ends.
        /// </summary>
        private List<ConcurentProperty> _editedProperties = null;

        /// <summary>
        /// When set, the Reload, LoadCopy and ManualLoad overloads without an explicit source reuse
        /// its Source and Parameters. Without it they use an empty source and null parameters.
        /// </summary>
        internal SelectSessions SelectSession { get; set; } = null;

        internal ItemStates State
        {
            get
            {
                return _state;
            }
        }
        /// <summary>
        /// Starts a fresh visited list each time, so the walk covers this item and every item
        /// reachable through loaded links.
        /// </summary>
        private bool HasChanges
        {
            get
            {
                bool Result = this.CheckChanges(new List<BaseItem>());
                return Result;
            }
        }
        internal bool IsDeleted
        {
            get
            {
                return _isDeleted;
            }
        }
        
        /// <summary>
        /// An item with no owner is treated as writable.
        /// </summary>
        internal bool IsReadOnly
        {
            get
            {
                if (this._owner == null)
                    return false;
                else
                    return this._owner.Info.IsReadOnly;
            }
        }
        internal bool SuspendedLinkKeysUpdate
        {
            get
            {
                return this._suspendedLinkKeysUpdate;
            }
        }
        
        internal EditingTypes EditingType
        {
            get
            {
                return _editingType;
            }
            set
            {
                _editingType = value;
            }
        }
        internal Dictionary<string, LinkItem> Links
        {
            get
            {
                return this._links;
            }
        }

        internal string ManualFieldsState
        {
            get
            {
                return _manualFieldsState;
            }
        }

        internal List<ConcurentProperty> EditedProperties
        {
            get
            {
                return this._editedProperties;
            }
            set
            {
                this._editedProperties = value;
            }
        }

        internal delegate void StateChangedEventHandler(BaseItem sender);
        
        internal event StateChangedEventHandler StateChanged;

        /// <summary>
        /// OnCreate is virtual and runs from the base constructor, so an override runs before the
        /// derived constructor's body.
        /// </summary>
        public BaseItem()
        {
            this.OnCreate();
        }

        /// <summary>
        /// Depth-first walk in which the list records visited items, so a cycle of links is checked
        /// once and then ends. The result is true when this item is not Actual, or when any loaded,
        /// non-null link value reports changes. The first hit stops the loop. Example: A (Actual)
        /// links to B (Modified), so A returns true. If A and B are both Actual and link to each
        /// other, B's call finds A already listed and the result is false.
        /// </summary>
        internal bool CheckChanges(List<BaseItem> items)
        {
            bool Result = false;
            if (!items.Contains(this))
            {
                items.Add(this);
                Result = this._state != ItemStates.Actual;
                if (!Result && this._links != null)
                {
                    foreach (LinkItem item in this._links.Values)
                    {
                        if (item.Value != null)
                        {
                            if (item.Value.CheckChanges(items))
                            {
                                Result = true;
                                break;
                            }
                        }
                    }
                }
            }

            return Result;
        }

        /// <summary>
        /// Value equality. SimpleEquals must hold first, then links are compared by name in both
        /// directions. A link present on both sides matches when both values are null or the values
        /// are Equal, which recurses into the linked items. A link loaded on one side only matches
        /// when its value is null or has no unsaved changes, so a link not yet loaded on the other
        /// item does not make the two unequal.
        /// </summary>
        public override bool Equals(object item)
        {
            bool Result = this.SimpleEquals(item);

            if (Result)
            {
                BaseItem c = (BaseItem)item;
                LinkItem l;

                if (this._links != null)
                {
                    foreach (KeyValuePair<string, LinkItem> entry in this._links)
                    {
                        if (c._links != null)
                        {
                            if (c._links.TryGetValue(entry.Key, out l))
                            {
                                Result = entry.Value.Value == null && l.Value == null ||
                                         entry.Value.Value != null && entry.Value.Value.Equals(l.Value);
                            }
                            else
                            {
                                // A link loaded only on this side still counts as equal if it
                                // holds no value or no unsaved changes.
                                Result = entry.Value.Value == null || !entry.Value.Value.HasChanges;
                            }
                        }
                        else
                        {
                            Result = entry.Value.Value == null || !entry.Value.Value.HasChanges;
                        }
                        if (!Result)
                        {
                            break;
                        }
                    }
                }

                // The second pass covers links loaded only on the other item. It runs only while
                // the first pass found no mismatch, so a mismatch found there stands.
                if (Result && c._links != null)
                {
                    foreach (KeyValuePair<string, LinkItem> entry in c._links)
                    {
                        if (this._links != null)
                        {
                            if (this._links.TryGetValue(entry.Key, out l))
                            {
                                Result = entry.Value.Value == null && l.Value == null || 
                                         entry.Value.Value != null && entry.Value.Value.Equals(l.Value);
                            }
                            else
                            {
                                Result = entry.Value.Value == null || !entry.Value.Value.HasChanges;
                            }
                        }
                        else
                        {
                            Result = entry.Value.Value == null || !entry.Value.Value.HasChanges;
                        }
                        if (!Result)
                        {
                            break;
                        }
                    }
                }
            }

            return Result;
        }
        /// <summary>
        /// True for the same reference. Otherwise it is true only for an item of exactly the same
        /// runtime type with the same state and deletion flag whose fields pass Compare. Links are
        /// ignored here.
        /// </summary>
        internal bool SimpleEquals(object item)
        {
            bool Result = base.Equals(item);
            if (!Result)
            {
                if (item != null && item.GetType().Equals(this.GetType()))
                {
                    BaseItem c = (BaseItem)item;
                    if (this._state == c._state && this._isDeleted == c._isDeleted)
                    {
                        Result = this.Compare(c);
                    }
                }
            }

            return Result;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// Compares every field listed in the item info, taken from the owner or looked up by type
        /// when there is no owner. Values use null-aware Equals, and the first difference returns
        /// false. An info with no fields gives true.
        /// </summary>
        protected virtual bool Compare(BaseItem item)
        {
            bool Result = true;

            ItemInfo i;

            if (this._owner != null)
            {
                i = this._owner.Info;
            }
            else
            {
                i = ItemInfo.GetInfo(this.GetType());
            }

            object value;
            object otherValue;
            foreach (FieldAttribute f in i.Fields)
            {
                value = f.GetValue(this);
                otherValue = f.GetValue(item);
                if (value == null && otherValue != null || value != null && !value.Equals(otherValue))
                {
                    Result = false;
                    break;
                }
            }

            return Result;
        }
        internal string GetHashKey()
        {
            return GetHashKeyCode();
        }

        /// <summary>
        /// Joins the key field values, each followed by ';'. Example: keys Id = 5 and Code = "AB"
        /// give "5;AB;". A null value adds just ";".
        /// </summary>
        protected virtual string GetHashKeyCode()
        {
            string Result = string.Empty;

            ItemInfo i;

            if (this._owner != null)
            {
                i = this._owner.Info;
            }
            else
            {
                i = ItemInfo.GetInfo(this.GetType());
            }

            foreach (FieldAttribute f in i.KeyFields)
            {
                Result += f.GetValue(this) + ";";
            }

            return Result;
        }
        /// <summary>
        /// Same format for explicit values, for overrides that build their own key. Null or no
        /// values give an empty string.
        /// </summary>
        protected string GetHashKeyCode(params object[] values)
        {
            string Result = string.Empty;

            if (values != null && values.Length > 0)
            {
                foreach (object value in values)
                {
                    Result += value + ";";
                }
            }

            return Result;
        }
        /// <summary>
        /// The same reference is true and null is false. Otherwise only items of the same runtime
        /// type whose GetHashKey strings are equal match.
        /// </summary>
        protected virtual bool CompareByKey(BaseItem item)
        {
            bool Result = false;

            if (item != null)
            {
                if ((object)item == (object)this)
                {
                    Result = true;
                }
                else if (item.GetType().Equals(this.GetType()))
                {
                    string k = this.GetHashKey();
                    string ck = item.GetHashKey();
                    Result = k.Equals(ck);
                }
            }

            return Result;
        }

        /// <summary>
        /// Setter helper for derived properties. It does nothing when the value is unchanged under
        /// a null-aware Equals.
        /// </summary>
        protected void Set<TProperty>(string name, ref TProperty oldvalue, TProperty newvalue)
        {
            if (oldvalue == null && newvalue != null || oldvalue != null && !oldvalue.Equals(newvalue))
            {
                // While change control is suspended (Restore, ManualLoad), writes neither mark the
                // item Modified nor record manual fields. Only Actual moves to Modified, so New
                // and Deleted items keep their state.
                if (!this._suspendedChangeControl)
                {
                    this.CheckManualFieldState(name);
                    if (this._state == ItemStates.Actual)
                        this.ChangeState(ItemStates.Modified);
                }

                // Edited properties are recorded even while change control is suspended. The first
                // write of a property keeps its original old value, and later writes only update
                // NewValue. Example: Name "A" → "B" → "C" leaves one entry with old "A" and new
                // "C".
                if (this._editingType == EditingTypes.CheckConflicts || this._editingType == EditingTypes.Concurrent)
                {
                    if (this._editedProperties == null)
                    {
                        this._editedProperties = new List<ConcurentProperty>();
                        this._editedProperties.Add(new ConcurentProperty(name, oldvalue, newvalue));
                    }
                    else
                    {
                        ConcurentProperty cp = this._editedProperties.Find(it => it.Name == name);
                        if (cp != null)
                        {
                            cp.NewValue = newvalue;
                        }
                        else
                        {
                            this._editedProperties.Add(new ConcurentProperty(name, oldvalue, newvalue));
                        }
                    }
                }

                // The ref assignment updates the caller's backing field before listeners are
                // notified, so handlers read the new value.
                oldvalue = newvalue;
                this.RaisePropertyChanged(name);
            }
        }

        protected virtual void OnCreate()
        {
        }

        /// <summary>
        /// Appends the name only for a writable, owned item whose info lists it as a manual field,
        /// and only once. Example: "Notes;" plus name "Photo" gives "Notes;Photo;". Setting Notes
        /// again changes nothing, because splitting gives "Notes", "Photo" and an empty last entry.
        /// </summary>
        private void CheckManualFieldState(string name)
        {
            if (!this.IsReadOnly && this._owner != null && this._owner.Info.HasManualFields)
            {
                FieldAttribute f = this._owner.Info.ManualFields.Find(it => it.Name == name);
                if (f != null)
                {
                    List<string> m = new List<string>(this._manualFieldsState.Split(';'));
                    if (!m.Contains(name))
                    {
                        this._manualFieldsState += name + ";";
                    }
                }
            }
        }

        /// <summary>
        /// Read-only items are held at Actual without raising StateChanged. For other items the
        /// event is raised only when the state actually changes.
        /// </summary>
        internal void ChangeState(ItemStates state)
        {
            if (this.IsReadOnly)
            {
                this._state = ItemStates.Actual;
                return;
            }

            if (this._state != state)
            {
                this._state = state;
                this.RaiseStateChanged();
            }
        }

        /// <summary>
        /// Only the first suspend sets the flag, and only the matching last resume clears it.
        /// </summary>
        private void SuspendChangeControl()
        {
            if (_suspendedChangeControlCounter == 0)
                _suspendedChangeControl = true;
            _suspendedChangeControlCounter++;
        }

        private void ResumeChangeControl()
        {
            _suspendedChangeControlCounter--;
            if (_suspendedChangeControlCounter == 0)
                _suspendedChangeControl = false;
        }

        internal void SuspendLinkKeysUpdate()
        {
            _suspendedLinkKeysUpdate = true;
        }

        internal void ResumeLinkKeysUpdate()
        {
            _suspendedLinkKeysUpdate = false;
        }

        private void RaiseStateChanged()
        {
            if (this.StateChanged != null)
            {
                this.StateChanged(this);
            }
        }
        private void RaisePropertyChanged(string name)
        {
            if (this._propertyChanged != null)
            {
                this._propertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Creates a new instance of the runtime type through its parameterless constructor, so
        /// OnCreate runs, and copies everything via Restore. The source must have an owner or
        /// InitFields throws.
        /// </summary>
        private BaseItem Clone()
        {
            BaseItem Result = (BaseItem)Activator.CreateInstance(this.GetType());
            Result.Restore(this);

            return Result;
        }
        /// <summary>
        /// Copies owner, state and deletion flag, then every field, then rebuilds links as copies
        /// bound to this item. A null link map on the source clears this one. Change control is
        /// suspended for the whole copy, so any Set calls it triggers don't mark the item Modified.
        /// The finally resumes it even when InitFields throws.
        /// </summary>
        private void Restore(BaseItem copy)
        {
            try
            {
                IInternalBaseItem i = this as IInternalBaseItem;
                i.SuspendChangeControl();

                // The owner is taken first because InitFields reads the field list from it.
                this._owner = copy._owner;
                this._state = copy._state;
                this._isDeleted = copy._isDeleted;

                this.InitFields(copy);

                if (copy._links != null)
                {
                    this._links = new Dictionary<string, LinkItem>(copy._links.Count);
                    foreach (KeyValuePair<string, LinkItem> entry in copy._links)
                    {
                        this._links.Add(entry.Key, entry.Value.Copy(this));
                    }
                }
                else
                {
                    this._links = null;
                }
            }
            finally
            {
                IInternalBaseItem i = this as IInternalBaseItem;
                i.ResumeChangeControl();
            }
        }
        /// <summary>
        /// Copies every field described by the owner's info from source into this item. The source
        /// must be non-empty and of exactly the same runtime type, and this item must already have
        /// an owner.
        /// </summary>
        private void InitFields(BaseItem source)
        {
            CoreException.CheckEmpty("source", source);

            if (source.GetType() != this.GetType())
            {
                throw new CoreException(XString.Values("Source object must be of type '{0}'.", source.GetType()));
            }

            if (_owner == null)
            {
                throw new CoreException("Item must be created from source from datamodel.");
            }

            foreach (FieldAttribute f in this._owner.Info.Fields)
            {
                f.SetValue(this, f.GetValue(source));
            }
        }

        /// <summary>
        /// Pushes this item's editing mode onto each loaded, non-null link value, so linked items
        /// record edited properties in the same mode.
        /// </summary>
        private void ApplyEditTypeForLinks()
        {
            if (this._links != null)
            {
                foreach (KeyValuePair<string, LinkItem> entry in this._links)
                {
                    if (entry.Value != null && entry.Value.Value != null)
                    {
                        entry.Value.Value.SetEditingType(this._editingType);
                    }
                }
            }
        }

        #region IEditableObject
        /// <summary>
        /// Uses the editing mode from the owner's info, or None when that info is null.
        /// </summary>
        private void BeginEdit()
        {
            this.BeginEdit(this._owner.Info != null ? this._owner.Info.EditingType : EditingTypes.None);
        }
        private void BeginEdit(EditingTypes type)
        {
            this.BeginEdit(type, true);
        }
        /// <summary>
        /// Only the first call takes a snapshot and sets the mode. A later call while editing is
        /// ignored for None and throws for any other mode. Concurrent needs a Target of type Table
        /// and spreads the mode to links. CheckConflicts, Exclusive and unknown modes throw.
        /// </summary>
        private void BeginEdit(EditingTypes type, bool withLinks)
        {
            if (this._copy == null)
            {
                this._copy = this.Clone();
                this._editingType = type;
                switch (type)
                {
                    case EditingTypes.None:
                        break;
                    case EditingTypes.Concurrent:
                        if (this._owner.Info.Target == null)
                        {
                            throw new CoreException("Для сущности не описан приемник данных");
                        }

                        if (this._owner.Info.Target.Type != TargetTypes.Table)
                        {
                            throw new CoreException(XString.Values("Режим редактирования '{0}' предназначен для сущностей с приемником данных типа '{1}'.", type, TargetTypes.Table));
                        }

                        this.ApplyEditTypeForLinks();
                        break;
                    case EditingTypes.CheckConflicts:
                    case EditingTypes.Exclusive:
                        throw new CoreException(XString.Values("Редактирование в режиме '{0}' не поддерживается.", type));
                    default:
                        throw new CoreException(XString.Values("Редактирование в режиме '{0}' не поддерживается.", type));
                }
            }
            else if (type != EditingTypes.None)
            {
                throw new CoreException(XString.Values("Редактирование уже начато в режиме '{0}'.", this._editingType));
            }
        }
        /// <summary>
        /// Rolls back to the snapshot and ends the edit, as EndEdit does.
        /// </summary>
        private void CancelEdit()
        {
            if (this._copy == null)
            {
                throw new CoreException("Редактирование объекта не начато.");
            }

            // Restore brings back state, fields and links from the snapshot with change control
            // suspended, so the rollback is not counted as a change.
            Restore(_copy);
            this._copy = null;
            this._editingType = EditingTypes.None;
            this._editedProperties = null;
            this.ApplyEditTypeForLinks();
        }
        /// <summary>
        /// Keeps the current values and discards the snapshot. With the mode reset to None,
        /// ApplyEditTypeForLinks sets None on linked items too, which drops their edited
        /// properties.
        /// </summary>
        private void EndEdit()
        {
            this._copy = null;
            this._editingType = EditingTypes.None;
            this._editedProperties = null;
            this.ApplyEditTypeForLinks();
        }
        #endregion IEditableObject

        /// <summary>
        /// Does nothing unless this item or a reachable linked item has changes. The provider
        /// returns output fields, the list of saved items and any conflicts. Conflicts throw
        /// SavingConflictException before anything is applied. Once SaveStarted has been raised,
        /// SaveFinished is always raised in the finally.
        /// </summary>
        public void Save()
        {
            if (HasChanges)
            {
                try
                {
                    this._owner.Model.RaiseSaveStarted(this.GetType());
                    List<OutputField> output;
                    List<BaseItem> items;
                    List<SaveConflict> conflicts;
                    this._owner.Provider.SaveItem(this, out output, out items, out conflicts);
                    if (conflicts.Count > 0)
                    {
                        throw new SavingConflictException(this, conflicts);
                    }

                    // Output fields carry values produced by the save back into the items, applied
                    // before any state is reset.
                    if (output.Count > 0)
                    {
                        foreach (OutputField o in output)
                        {
                            o.ApplyFieldValue();
                        }
                    }

                    if (this._links != null)
                    {
                        foreach (LinkItem l in this._links.Values)
                        {
                            // For one-to-many links the list is told to clear its deleted entries.
                            if (l.Type == LinkTypes.r12M && l.Value != null)
                            {
                                ((IInternalSList)l.Value).ClearDeleted();
                            }
                        }
                    }

                    // Each saved item ends editing and becomes IsDeleted if it was saved in
                    // Deleted state. It then loses its manual field list and returns to Actual.
                    foreach (BaseItem i in items)
                    {
                        i.EndEdit();

                        if (i._state == ItemStates.Deleted)
                        {
                            i._isDeleted = true;
                        }

                        i._manualFieldsState = string.Empty;

                        i.ChangeState(ItemStates.Actual);
                    }
                    // Registration with Sync runs in a separate loop, only after every saved item
                    // has been reset.
                    foreach (BaseItem i in items)
                    {
                        Sync.RegisterSaveItem(i);
                    }
                }
                finally
                {
                    this._owner.Model.RaiseSaveFinished(this.GetType());
                }
            }
        }
        
        /// <summary>
        /// Skips read-only items and items already deleted by a save. Marks this item Deleted and
        /// calls InitializeValue for each R121/R12M link attribute whose delete rule is not
        /// NoAction. It then applies the rules over loaded links: Cascade deletes the linked item
        /// without saving, SetNull clears its link key fields and SetDefault resets them. With
        /// immediately the change is saved at once.
        /// </summary>
        public void Delete(bool immediately = false)
        {
            if (!this._isDeleted && !this.IsReadOnly)
            {
                ChangeState(ItemStates.Deleted);

                foreach (LinkAttribute l in this._owner.Info.R121Fields)
                {
                    if (l.DeleteRule != LinkRules.NoAction)
                    {
                        l.InitializeValue(this);
                    }
                }
                foreach (LinkAttribute l in this._owner.Info.R12MFields)
                {
                    if (l.DeleteRule != LinkRules.NoAction)
                    {
                        l.InitializeValue(this);
                    }
                }

                if (this._links != null)
                {
                    foreach (LinkItem l in this._links.Values)
                    {
                        if (l.Type == LinkTypes.r121 || l.Type == LinkTypes.r12M)
                        {
                            if (l.Value != null)
                            {
                                if (l.DeleteRule == LinkRules.Cascade)
                                {
                                    l.Value.PrepareDelete();
                                }
                                else if (l.DeleteRule == LinkRules.SetNull)
                                {
                                    l.Value.SetNullKeys(l.Keys);
                                }
                                else if (l.DeleteRule == LinkRules.SetDefault)
                                {
                                    l.Value.SetDefaultKeys(l.Keys);
                                }
                            }
                        }
                    }
                }

                if (immediately)
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Creates the link map and the LinkItem on first access. The link property is found by
        /// case-insensitive name in the owner's info, but the map key is the name as passed. The
        /// new LinkItem's PropertyChanged is re-raised as this item's PropertyChanged under the
        /// link's name.
        /// </summary>
        protected object GetLink(string name)
        {
            if (this._links == null)
            {
                this._links = new Dictionary<string, LinkItem>();
            }

            LinkItem l;
            if (!this._links.TryGetValue(name, out l))
            {
                if (this._owner == null)
                    throw new CoreException("Не определен источник сущности данных.");

                LinkAttribute la = this._owner.Info.LinkFields.Find(it => String.Compare(it.Name, name, true) == 0);
                if (la == null)
                {
                    throw new CoreException(XString.Values("В сущности '{0}' не обнаружено ссылочное свойство '{1}'.", this.GetType().FullName, name));
                }

                l = new LinkItem(this, la);
                this._links.Add(name, l);
                l.PropertyChanged += link_PropertyChanged;
            }

            object Result = l.GetValue();
            return Result;
        }
        /// <summary>
        /// Same lazy setup as GetLink, then hands the value to the LinkItem.
        /// </summary>
        protected void SetLink(string name, object value)
        {
            if (this._links == null)
            {
                this._links = new Dictionary<string, LinkItem>();
            }

            LinkItem l;
            if (!this._links.TryGetValue(name, out l))
            {
                if (this._owner == null)
                    throw new CoreException("Не определен источник сущности данных.");

                LinkAttribute la = this._owner.Info.LinkFields.Find(it => String.Compare(it.Name, name, true) == 0);
                if (la == null)
                {
                    throw new CoreException(XString.Values("В сущности '{0}' не обнаружено ссылочное свойство '{1}'.", this.GetType().FullName, name));
                }

                l = new LinkItem(this, la);
                this._links.Add(name, l);
                l.PropertyChanged += link_PropertyChanged;
            }

            l.SetValue(value);
        }
        
        /// <summary>
        /// Both model lookups here return null for an item without an owner instead of throwing.
        /// </summary>
        protected IItemSource GetModelItemSource(string name)
        {
            IItemSource Result;
            if (this._owner != null)
            {
                Result = this._owner.Model.GetItemSource(name);
            }
            else
            {
                Result = null;
            }

            return Result;
        }
        protected object GetModelParameter(string name)
        {
            object Result;
            if (this._owner != null)
            {
                Result = this._owner.Model.GetParameterValue(name);
            }
            else
            {
                Result = null;
            }

            return Result;
        }

        /// <summary>
        /// The procedure must be described in the owner's info. The model runs it with this item's
        /// type and the owner's provider, and its integer result is returned.
        /// </summary>
        protected int ExecuteProcedure(string name, List<NValue> values)
        {
            if (this._owner == null)
                throw new CoreException("Не определен источник сущности данных.");

            ProcedureAttribute p = this._owner.Info.GetProcedure(name);
            if (p == null)
            {
                throw new CoreException(XString.Values("Логическая процедура '{0}' не описана для сущности данных '{1}'.", name, this.GetType().FullName));
            }

            int Result = BaseModel.ExecuteProcedure(this._owner.Model, this.GetType(), p, values, this._owner.Provider);
            return Result;
        }
        /// <summary>
        /// Keys default to the item's current key values. Without a SelectSession the load uses an
        /// empty source and null parameters.
        /// </summary>
        private void ManualLoad(params string[] names)
        {
            if (SelectSession != null) ManualLoad(SelectSession.Source, SelectSession.Parameters, names);
            else ManualLoad(string.Empty, null, names);
        }
        private void ManualLoad(string source, List<NValue> parameters, params string[] names)
        {
            ManualLoad(source, parameters, _owner.Info.GetKeyValues(this), names);
        }
        private void ManualLoad(List<NValue> keys, params string[] names)
        {
            if (SelectSession != null) ManualLoad(SelectSession.Source, SelectSession.Parameters, keys, names);
            else ManualLoad(string.Empty, null, keys, names);
        }
        /// <summary>
        /// Requires at least one key and one field name, and each name must match a field exactly,
        /// case-sensitive. Fetches a fresh copy and copies only the named fields into this item
        /// with change control suspended, so its state and manual field list stay as they were.
        /// </summary>
        private void ManualLoad(string source, List<NValue> parameters, List<NValue> keys, params string[] names)
        {
            if (keys == null || keys.Count == 0)
                throw new CoreException("Необходимо передать ключ для загрузки сущности");
            if (names == null || names.Length == 0)
                throw new CoreException("Необходимо передать наименования полей для перезагрузки");
            List<FieldAttribute> newFields = new List<FieldAttribute>(names.Length);
            FieldAttribute newField;
            foreach (String name in names)
            {
                newField = _owner.Info.Fields.Find(it => String.Compare(it.Name, name) == 0);
                if (newField == null)
                    throw new CoreException(XString.Values("В сущности {0} не обнаружено поле {1}.", this.GetType().FullName, name));
                newFields.Add(newField);
            }

            // Each key becomes a parameter named "#" plus a new GUID, and equality terms are
            // joined with " and ". Example: keys Id and Part give a condition like "Id = #g1 and
            // Part = #g2", with the key values carried by the new parameters.
            NValue[] newKeys = new NValue[keys.Count];
            string condition = string.Empty;
            string logic = "";
            foreach (NValue key in keys)
            {
                newKeys[keys.IndexOf(key)] = new NValue("#" + Guid.NewGuid().ToString(), key.Value, key.Type, key.Size);
                condition += XString.Values("{0}{1} = {2}", logic, key.Name, newKeys[keys.IndexOf(key)].Name);
                logic = " and ";
            }

            // The true argument is the same flag LoadCopy passes as withManualFields.
            BaseItem copy = _owner.SelectOne(source, parameters, new Condition(condition, newKeys), true);
            if (copy == null)
                throw new CoreException("Не удалось загрузить объект данных по заданному ключевому условию.");

            try
            {
                IInternalBaseItem i = this as IInternalBaseItem;
                i.SuspendChangeControl();
                foreach (var field in newFields)
                {
                    field.SetValue(this, field.GetValue(copy));
                }
            }
            finally
            {
                IInternalBaseItem i = this as IInternalBaseItem;
                i.ResumeChangeControl();
            }
        }
        /// <summary>
        /// Each Reload overload fills in what is missing: source and parameters from SelectSession
        /// (or empty/null), keys from the current key values, withManualFields false. It then
        /// reaches the full overload.
        /// </summary>
        private void Reload()
        {
            this.Reload(false);
        }
        private void Reload(bool withManualFields)
        {
            if (SelectSession != null) Reload(SelectSession.Source, SelectSession.Parameters, withManualFields);
            else Reload(string.Empty, null, withManualFields);
        }
        private void Reload(string source, bool withManualFields)
        {
            Reload(source, null, withManualFields);
        }
        private void Reload(string source, List<NValue> parameters)
        {
            Reload(source, parameters, false);
        }
        private void Reload(string source, List<NValue> parameters, bool withManualFields)
        {
            Reload(source, parameters, _owner.Info.GetKeyValues(this), withManualFields);
        }
        private void Reload(List<NValue> keys)
        {
            Reload(keys, false);
        }
        private void Reload(List<NValue> keys, bool withManualFields)
        {
            if (SelectSession != null) Reload(SelectSession.Source, SelectSession.Parameters, keys, withManualFields);
            else Reload(string.Empty, null, keys, withManualFields);
        }
        /// <summary>
        /// Replaces the whole item, including state, owner and links, with a freshly loaded copy.
        /// Finding no row throws.
        /// </summary>
        private void Reload(string source, List<NValue> parameters, List<NValue> keys, bool withManualFields)
        {
            BaseItem copy = LoadCopy(source, parameters, keys, withManualFields);
            if (copy == null)
                throw new CoreException("Не удалось загрузить объект данных по заданному ключевому условию.");

            this.Restore(copy);
        }
        /// <summary>
        /// Uses the current key values, plus the SelectSession source when there is one.
        /// </summary>
        private BaseItem LoadCopy(bool withManualFields)
        {
            BaseItem copy;
            if (SelectSession != null) copy = LoadCopy(SelectSession.Source, SelectSession.Parameters, _owner.Info.GetKeyValues(this), withManualFields);
            else copy = LoadCopy(string.Empty, null, _owner.Info.GetKeyValues(this), withManualFields);
            return copy;
        }
        /// <summary>
        /// Builds the same GUID-named parameter condition as ManualLoad and returns null when no
        /// item matches.
        /// </summary>
        private BaseItem LoadCopy(string source, List<NValue> parameters, List<NValue> keys, bool withManualFields)
        {
            if (keys == null || keys.Count == 0)
                throw new CoreException("Необходимо передать ключ для загрузки сущности");

            NValue[] newKeys = new NValue[keys.Count];
            string condition = string.Empty;
            string logic = "";
            foreach (NValue key in keys)
            {
                newKeys[keys.IndexOf(key)] = new NValue("#" + Guid.NewGuid().ToString(), key.Value, key.Type, key.Size);
                condition += XString.Values("{0}{1} = {2}", logic, key.Name, newKeys[keys.IndexOf(key)].Name);
                logic = " and ";
            }

            BaseItem copy = _owner.SelectOne(source, parameters, new Condition(condition, newKeys), withManualFields);
            return copy;
        }
        /// <summary>
        /// Detaches the handler from existing links before replacing the map with an empty one, so
        /// old LinkItems no longer raise this item's PropertyChanged.
        /// </summary>
        private void ClearLinks()
        {
            if (_links != null)
            {
                foreach (var link in _links)
                {
                    link.Value.PropertyChanged -= link_PropertyChanged;
                }
            }
            _links = new Dictionary<string, LinkItem>();
        }
        private event PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// A change from a LinkItem is raised under the link's name. Any other sender gives an
        /// empty name.
        /// </summary>
        private void link_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.RaisePropertyChanged(sender is LinkItem ? ((LinkItem)sender).Link.Name : string.Empty);
        }

        IInternalItemSource IInternalBaseItem.Owner
        {
            get
            {
                return this._owner;
            }
            set
            {
                this._owner = value;
            }
        }
        Dictionary<string, LinkItem> IInternalBaseItem.Links
        {
            get
            {
                return this._links;
            }
        }
        /// <summary>
        /// The derived ReadItem fills fields from the record using map. The state is then set to
        /// Actual directly, bypassing ChangeState, so no StateChanged is raised and the read-only
        /// rule is not consulted.
        /// </summary>
        void IInternalBaseItem.ReadItem(byte[] map, object[] record)
        {
            this.ReadItem(map, record);
            this._state = ItemStates.Actual;
        }
        void IInternalBaseItem.SuspendChangeControl()
        {
            this.SuspendChangeControl();
        }
        void IInternalBaseItem.ResumeChangeControl()
        {
            this.ResumeChangeControl();
        }
        /// <summary>
        /// Implemented by each item type to copy a loaded record into its fields.
        /// </summary>
        protected abstract void ReadItem(byte[] map, object[] record);

        ItemStates IBaseItem.State
        {
            get
            {
                return this._state;
            }
        }
        bool IBaseItem.IsDeleted
        {
            get
            {
                return this._isDeleted;
            }
        }
        bool IBaseItem.HasChanges
        {
            get
            {
                return this.HasChanges;
            }
        }

        void IBaseItem.ClearLinks()
        {
            ClearLinks();
        }

        void IBaseItem.InitFields(BaseItem source)
        {
            InitFields(source);
        }

        void IBaseItem.BeginEdit(EditingTypes type)
        {
            BeginEdit(type);
        }

        int IBaseItem.ExecuteProcedure(string name, List<NValue> values)
        {
            return ExecuteProcedure(name, values);
        }

        void IBaseItem.ManualLoad(params string[] names)
        {
            ManualLoad(names);
        }

        void IBaseItem.ManualLoad(string source, List<NValue> parameters, params string[] names)
        {
            ManualLoad(source, parameters, names);
        }

        void IBaseItem.ManualLoad(List<NValue> keys, params string[] names)
        {
            ManualLoad(keys, names);
        }

        void IBaseItem.ManualLoad(string source, List<NValue> parameters, List<NValue> keys, params string[] names)
        {
            ManualLoad(source, parameters, keys, names);
        }

        void IBaseItem.Reload()
        {
            Reload();
        }
        
        void IBaseItem.Reload(bool withManualFields)
        {
            Reload(withManualFields);
        }

        void IBaseItem.Reload(string source, bool withManualFields)
        {
            Reload(source, withManualFields);
        }

        void IBaseItem.Reload(string source, List<NValue> parameters)
        {
            Reload(source, parameters);
        }

        void IBaseItem.Reload(string source, List<NValue> parameters, bool withManualFields)
        {
            Reload(source, parameters, withManualFields);
        }

        void IBaseItem.Reload(List<NValue> keys)
        {
            Reload(keys);
        }

        void IBaseItem.Reload(List<NValue> keys, bool withManualFields)
        {
            Reload(keys, withManualFields);
        }

        void IBaseItem.Reload(string source, List<NValue> parameters, List<NValue> keys, bool withManualFields)
        {
            Reload(source, parameters, keys, withManualFields);
        }

        /// <summary>
        /// Public event backed by _propertyChanged, which Set and link changes raise.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                this._propertyChanged += value;
            }
            remove
            {
                this._propertyChanged -= value;
            }
        }

        /// <summary>
        /// Data-binding BeginEdit takes a snapshot, and CancelEdit rolls back to it, only in object
        /// editable mode.
        /// </summary>
        void IEditableObject.BeginEdit()
        {
            if (this._owner != null && this._owner.Info.EditableMode == EditableModes.Manual)
            {
                BeginEdit();
            }
        }

        void IEditableObject.CancelEdit()
        {
            if (this._owner != null && this._owner.Info.EditableMode == EditableModes.Manual)
            {
                CancelEdit();
            }
        }

        /// <summary>
        /// EndEdit runs in any editable mode, since it only discards a snapshot and resets the
        /// mode.
        /// </summary>
        void IEditableObject.EndEdit()
        {
            EndEdit();
        }

        object ICloneable.Clone()
        {
            BaseItem Result = this.Clone();
            return Result;
        }

        bool ILinkable.HasChanges
        {
            get
            {
                bool Result = this.HasChanges;
                return Result;
            }
        }
        bool ILinkable.CheckChanges(List<BaseItem> items)
        {
            bool Result = this.CheckChanges(items);
            return Result;
        }
        Type ILinkable.ItemType
        {
            get
            {
                return this.GetType();
            }
        }
        /// <summary>
        /// A cascade from a linked item deletes this one without saving it immediately.
        /// </summary>
        void ILinkable.PrepareDelete()
        {
            this.Delete(false);
        }
        /// <summary>
        /// Sets each foreign key field on this item to null.
        /// </summary>
        void ILinkable.SetNullKeys(List<LinkKeyAttribute> keys)
        {
            foreach (LinkKeyAttribute lk in keys)
            {
                lk.ForeignInfo.SetValue(this, null);
            }
        }
        void ILinkable.SetDefaultKeys(List<LinkKeyAttribute> keys)
        {
            foreach (LinkKeyAttribute lk in keys)
            {
                lk.ForeignInfo.SetDefaultValue(this);
            }
        }
        /// <summary>
        /// Switching to None also drops the recorded edited properties, as EndEdit does. Other
        /// modes keep them.
        /// </summary>
        void ILinkable.SetEditingType(EditingTypes type)
        {
            this._editingType = type;
            if (type == EditingTypes.None)
            {
                this._editedProperties = null;
            }
        }
    }
}
