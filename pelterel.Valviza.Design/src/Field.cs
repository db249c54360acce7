/*
 * Describes one field of a design-model item; every setting is read and written through BaseItem
 * accessors keyed by the property name, and the D_ members render those settings as code text.
 * Renaming a field rewrites matching link keys across the whole model and matching link parameters
 * of its own item, so Owner must be an Item inside a Model. GetDynamicProperties decides from the
 * owning item's target, sources and save mode which properties the designer shows, locks or hides,
 * and it forces some values while the _..._original fields remember the user's value for later
 * restoring. OnBeforeSave runs those rules before each save, and OnAfterSave forgets the
 * remembered values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace pelterel.Valviza.Design
{
  public class Field : BaseItem, IInternalDesignedType
  {
    [Field]
    public string Name
    {
      get { return GetStringNotNull("Name"); }
      set
      {
        // Name still returns the old name here, because the new one is stored only at the end. An
        // unowned field, or a rename to the same name, skips all propagation. The casts expect
        // Owner to be an Item whose Owner is the Model.
        if (Owner != null && Name != value)
        {
          var ownerItem = (Item)Owner;
          foreach (Item item in ((Model)ownerItem.Owner).Items)
          {
            // Обновление ключей линков
            foreach (Link link in item.Links)
            {
              // Link.Primary and Link.Foreign hold item names, so only keys on a side that
              // points at this field's item are renamed; a link to the item itself has both.
              if (link.Primary == ownerItem.Name)
              {
                foreach (LinkKey key in link.Keys)
                {
                  if (key.Primary == Name)
                  {
                    key.Primary = value;
                  }
                }
              }
              if (link.Foreign == ownerItem.Name)
              {
                foreach (LinkKey key in link.Keys)
                {
                  if (key.Foreign == Name)
                  {
                    key.Foreign = value;
                  }
                }
              }
            }
          }
          // Обновление дин. условий загрузки линков
          foreach (Link link in ownerItem.Links)
          {
            // Parameters are searched only in links declared on this field's own item, while the
            // link keys above were searched in every item of the model.
            foreach (LinkParameter param in link.Parameters)
            {
              // Only non-model parameters of this field's item's links with a non-empty value
              // equal to the old name are treated as references to this field.
              if (!param.IsModelParameter && param.Value != string.Empty && param.Value == Name) param.Value = value;
            }
          }
        }
        // Stored last so that every comparison above sees the old name.
        SetStringNotNull("Name", value);
      }
    }
    /// <summary>
    /// An underscore plus Name after FirstToLower. Like D_PropertyName, it is recomputed from Name
    /// on each read.
    /// </summary>
    internal string D_FieldName { get { return string.Concat("_", Name.FirstToLower()); } }
    internal string D_PropertyName { get { return Name.FirstToUpper(); } }
    [Field]
    public string Description { get { return GetStringNotNull("Description"); } set { SetStringNotNull("Description", value); } }
    [Field]
    public BinaryTypes BinaryType { get { return GetEnum<BinaryTypes>("BinaryType"); } set { SetEnum<BinaryTypes>("BinaryType", value); } }
    [Field, RefreshProperties(RefreshProperties.All)]
    public FieldTypes Type { get { return GetEnum<FieldTypes>("Type"); } set { SetEnum<FieldTypes>("Type", value); } }
    /// <summary>
    /// Combines Type, IsNullable and BinaryType through XFieldTypes, while D_DbTypeName uses Type
    /// alone.
    /// </summary>
    internal string D_SystemTypeName { get { return XFieldTypes.GetSysFullName(Type, IsNullable, BinaryType); } }
    internal string D_DbTypeName { get { return XFieldTypes.GetDbFullName(Type); } }
    [Field, RefreshProperties(RefreshProperties.All)]
    public bool IsNullable { get { return GetBool("IsNullable", false); } set { SetBool("IsNullable", value); } }
    /// <summary>
    /// The D_ flags are the literal code words true or false, and the three nullable ones give null
    /// when unset.
    /// </summary>
    internal string D_IsNullable { get { return IsNullable ? "true" : "false"; } }
    [Field, RefreshProperties(RefreshProperties.All)]
    public bool IsKey { get { return GetBool("IsKey", false); } set { SetBool("IsKey", value); } }
    internal string D_IsKey { get { return IsKey ? "true" : "false"; } }
    [Field, RefreshProperties(RefreshProperties.All)]
    public bool IsOutput { get { return GetBool("IsOutput", false); } set { SetBool("IsOutput", value); } }
    internal string D_IsOutput { get { return IsOutput ? "true" : "false"; } }
    [Field, RefreshProperties(RefreshProperties.All)]
    public bool IsIdentity { get { return GetBool("IsIdentity", false); } set { SetBool("IsIdentity", value); } }
    internal string D_IsIdentity { get { return IsIdentity ? "true" : "false"; } }
    [Field]
    public int Size { get { return GetInt("Size"); } set { SetInt("Size", value); } }
    [Field]
    public bool ForLoad { get { return GetBool("ForLoad", true); } set { SetBool("ForLoad", value); } }
    internal string D_ForLoad { get { return ForLoad ? "true" : "false"; } }
    [Field]
    public string LoadAlias { get { return GetStringNotNull("LoadAlias"); } set { SetStringNotNull("LoadAlias", value); } }
    [Field]
    public bool ForSave { get { return GetBool("ForSave", true); } set { SetBool("ForSave", value); } }
    internal string D_ForSave { get { return ForSave ? "true" : "false"; } }
    [Field]
    public string SaveAlias { get { return GetStringNotNull("SaveAlias"); } set { SetStringNotNull("SaveAlias", value); } }
    [Field]
    public bool? ForSaveNew { get { return GetBoolNullable("ForSaveNew", null); } set { SetBoolNullable("ForSaveNew", value); } }
    internal string D_ForSaveNew { get { return ForSaveNew.HasValue ? (ForSaveNew.Value ? "true" : "false") : "null"; } }
    [Field]
    public string SaveAliasNew { get { return GetStringNotNull("SaveAliasNew"); } set { SetStringNotNull("SaveAliasNew", value); } }
    [Field]
    public bool? ForSaveModified { get { return GetBoolNullable("ForSaveModified", null); } set { SetBoolNullable("ForSaveModified", value); } }
    internal string D_ForSaveModified { get { return ForSaveModified.HasValue ? (ForSaveModified.Value ? "true" : "false") : "null"; } }
    [Field]
    public string SaveAliasModified { get { return GetStringNotNull("SaveAliasModified"); } set { SetStringNotNull("SaveAliasModified", value); } }
    [Field]
    public bool? ForSaveDeleted { get { return GetBoolNullable("ForSaveDeleted", null); } set { SetBoolNullable("ForSaveDeleted", value); } }
    internal string D_ForSaveDeleted { get { return ForSaveDeleted.HasValue ? (ForSaveDeleted.Value ? "true" : "false") : "null"; } }
    [Field]
    public string SaveAliasDeleted { get { return GetStringNotNull("SaveAliasDeleted"); } set { SetStringNotNull("SaveAliasDeleted", value); } }
    [Field, RefreshProperties(RefreshProperties.All)]
    public bool ForArchive { get { return GetBool("ForArchive", true); } set { SetBool("ForArchive", value); } }
    internal string D_ForArchive { get { return ForArchive ? "true" : "false"; } }
    [Field, RefreshProperties(RefreshProperties.All)]
    public bool AutoId { get { return GetBool("AutoId", false); } set { SetBool("AutoId", value); } }
    internal string D_AutoId { get { return AutoId ? "true" : "false"; } }
    [Field, RefreshProperties(RefreshProperties.All)]
    public bool IsManualLoad { get { return GetBool("IsManualLoad", false); } set { SetBool("IsManualLoad", value); } }
    internal string D_IsManualLoad { get { return IsManualLoad ? "true" : "false"; } }
    [Field]
    public ExtAttributeList ExtAttributes { get { return GetItem<ExtAttributeList>("ExtAttributes"); } set { SetItem("ExtAttributes", value); } }

    /// <summary>
    /// Size starts at -1, which GenerateAttributeCode treats as unset and leaves out.
    /// </summary>
    public Field()
    {
      Size = -1;
    }
    /// <summary>
    /// Runs the designer rules before saving so that forced values, such as IsNullable = false on a
    /// key, are applied. The returned map is discarded.
    /// </summary>
    protected override void OnBeforeSave()
    {
      base.OnBeforeSave();
      ((IInternalDesignedType)this).GetDynamicProperties();
    }
    /// <summary>
    /// Builds the attribute text for the generated property: prefix followed by [Field(...)]
    /// listing only settings that differ from their defaults, with any extension attribute lines
    /// above it.
    /// </summary>
    internal string GenerateAttributeCode(string prefix)
    {
      string result = string.Empty;

      // Type is always written first, so result is non-empty from here on and each later setting
      // gets a comma-space separator.
      result += XString.Values("{0}Type = {1}", result != string.Empty ? ", " : "", D_DbTypeName);
      // Flags appear only when they differ from their defaults: IsKey, AutoId, IsOutput,
      // IsIdentity and IsManualLoad when true, and ForLoad, ForSave and ForArchive when false.
      if (IsKey) result += XString.Values("{0}IsKey = {1}", result != string.Empty ? ", " : "", D_IsKey);
      if (AutoId) result += XString.Values("{0}AutoId = {1}", result != string.Empty ? ", " : "", D_AutoId);
      if (IsOutput) result += XString.Values("{0}IsOutput = {1}", result != string.Empty ? ", " : "", D_IsOutput);
      if (IsIdentity) result += XString.Values("{0}IsIdentity = {1}", result != string.Empty ? ", " : "", D_IsIdentity);
      if (Size != -1) result += XString.Values("{0}Size = {1}", result != string.Empty ? ", " : "", Size);

      if (!ForLoad) result += XString.Values("{0}ForLoad = {1}", result != string.Empty ? ", " : "", D_ForLoad);
      // Aliases are quoted and written only when non-empty, and the three nullable save flags only
      // when they hold a value.
      if (LoadAlias != string.Empty) result += XString.Values("{0}LoadAlias = \"{1}\"", result != string.Empty ? ", " : "", LoadAlias);

      if (!ForSave) result += XString.Values("{0}ForSave = {1}", result != string.Empty ? ", " : "", D_ForSave);
      if (SaveAlias != string.Empty) result += XString.Values("{0}SaveAlias = \"{1}\"", result != string.Empty ? ", " : "", SaveAlias);
      if (ForSaveNew != null) result += XString.Values("{0}ForSaveNew = {1}", result != string.Empty ? ", " : "", D_ForSaveNew);
      if (SaveAliasNew != string.Empty) result += XString.Values("{0}SaveAliasNew = \"{1}\"", result != string.Empty ? ", " : "", SaveAliasNew);
      if (ForSaveModified != null) result += XString.Values("{0}ForSaveModified = {1}", result != string.Empty ? ", " : "", D_ForSaveModified);
      if (SaveAliasModified != string.Empty) result += XString.Values("{0}SaveAliasModified = \"{1}\"", result != string.Empty ? ", " : "", SaveAliasModified);
      if (ForSaveDeleted != null) result += XString.Values("{0}ForSaveDeleted = {1}", result != string.Empty ? ", " : "", D_ForSaveDeleted);
      if (SaveAliasDeleted != string.Empty) result += XString.Values("{0}SaveAliasDeleted = \"{1}\"", result != string.Empty ? ", " : "", SaveAliasDeleted);
      if (BinaryType != BinaryTypes.None) result += XString.Values("{0}BinaryType = BinaryTypes.{1}", result != string.Empty ? ", " : "", BinaryType);

      if (!ForArchive) result += XString.Values("{0}ForArchive = {1}", result != string.Empty ? ", " : "", D_ForArchive);

      if (IsManualLoad) result += XString.Values("{0}IsManualLoad = {1}", result != string.Empty ? ", " : "", D_IsManualLoad);

      // Example: an Int32 key with Size 4 and defaults elsewhere gives prefix + [Field(Type = T,
      // IsKey = true, Size = 4)], where T is the GetDbFullName text for Int32.
      result = XString.Values("{1}[Field{0}]", result != string.Empty ? XString.Values("({0})", result) : "", prefix);

      string s;
      // Each non-blank extension attribute is put in front with a newline, so with attributes A
      // then B the text reads B, then A, then the [Field] line.
      foreach (var extAttr in ExtAttributes)
      {
        s = extAttr.GenerateAttributeCode(prefix);
        if (!string.IsNullOrWhiteSpace(s)) result = s + Environment.NewLine + result;
      }

      return result;
    }
    public override string ToString()
    {
      return Name;
    }


    /// <summary>
    /// Each holds the value a designer rule overwrote, so it can be put back when the rule stops
    /// applying. Null means nothing is being held.
    /// </summary>
    private bool? _isNullable_original = null;
    private bool? _isOutput_original = null;
    private bool? _forSave_original = null;
    private bool? _isManualLoad_original = null;

    /// <summary>
    /// Clears the held values after a save, so a value forced before saving is no longer restored
    /// later.
    /// </summary>
    protected override void OnAfterSave()
    {
      _isOutput_original = null;
      _isNullable_original = null;
      _forSave_original = null;
      _isManualLoad_original = null;
    }

    /// <summary>
    /// Reads as Field [ItemName.FieldName], with ? in place of the item name when Owner is not an
    /// Item.
    /// </summary>
    string IInternalDesignedType.EditorName { get { return XString.Values("{0} [{1}.{2}]", GetType().Name, Owner is Item ? ((Item)Owner).Name : "?", Name); } }
    /// <summary>
    /// Returns, per property name, whether the designer shows it editable, read-only or not at all,
    /// and it may change IsOutput, IsManualLoad, IsNullable, ForSave and the extended save flags
    /// along the way. Each name is added once, since a duplicate Add would throw.
    /// </summary>
    Dictionary<string, DesignerTypeDescriptor.Browsables> IInternalDesignedType.GetDynamicProperties()
    {
      var result = new Dictionary<string, DesignerTypeDescriptor.Browsables>();

      // Expects Owner to be an Item. The rules below read its Target, Sources, IsArchived and
      // ExtendedSaveSettings.
      var item = (Item)Owner;

      #region Основные свойства
      result.Add("Name", DesignerTypeDescriptor.Browsables.Yes);
      result.Add("Description", DesignerTypeDescriptor.Browsables.Yes);
      result.Add("ExtAttributes", DesignerTypeDescriptor.Browsables.Yes);
      result.Add("Type", DesignerTypeDescriptor.Browsables.Yes);
      var BinaryTypeState = DesignerTypeDescriptor.Browsables.No;
      // BinaryType is shown only for Binary and Image, and IsIdentity only for Int16, Int32 and
      // Int64.
      if (Type == FieldTypes.Binary || Type == FieldTypes.Image) BinaryTypeState = DesignerTypeDescriptor.Browsables.Yes;
      result.Add("BinaryType", BinaryTypeState);
      result.Add("IsKey", DesignerTypeDescriptor.Browsables.Yes);
      var IsIdentityState = DesignerTypeDescriptor.Browsables.No;
      if (Type == FieldTypes.Int16 || Type == FieldTypes.Int32 || Type == FieldTypes.Int64) IsIdentityState = DesignerTypeDescriptor.Browsables.Yes;
      result.Add("IsIdentity", IsIdentityState);
      var isOutputState = DesignerTypeDescriptor.Browsables.No;
      // IsOutput stays hidden with no target or with a Table target. A Procedure target forces
      // identity fields to output and locks the setting, while Procedures leaves it editable.
      if (item.Target != null && item.Target.Type != TargetTypes.Table)
      {
        if (IsIdentity)
        {
          if (item.Target.Type == TargetTypes.Procedure)
          {
            isOutputState = DesignerTypeDescriptor.Browsables.ReadOnly;
            if (!IsOutput)
            {
              // The original is saved only once, so a second forced pass does not overwrite the
              // user's value with the forced true.
              if (_isOutput_original == null) _isOutput_original = IsOutput;
              IsOutput = true;
            }
          }
          else if (item.Target.Type == TargetTypes.Procedures)
          {
            isOutputState = DesignerTypeDescriptor.Browsables.Yes;
            // Switching from Procedure to Procedures puts back the value held from before it was
            // forced.
            if (_isOutput_original != null)
            {
              IsOutput = _isOutput_original.Value;
              _isOutput_original = null;
            }
          }
        }
        else
        {
          isOutputState = DesignerTypeDescriptor.Browsables.Yes;
          // Without IsIdentity nothing forces IsOutput, so a value forced under Procedure is restored.
          if (_isOutput_original != null)
          {
            IsOutput = _isOutput_original.Value;
            _isOutput_original = null;
          }
        }
      }
      result.Add("IsOutput", isOutputState);
      var SizeState = DesignerTypeDescriptor.Browsables.No;
      // Size is visible whenever the item has any target.
      if (item.Target != null) SizeState = DesignerTypeDescriptor.Browsables.Yes;
      result.Add("Size", SizeState);
      #endregion

      #region Источник данных
      var fieldSourceState = DesignerTypeDescriptor.Browsables.No;
      // Load settings matter only when the item has at least one source.
      if (item.Sources.Count > 0) fieldSourceState = DesignerTypeDescriptor.Browsables.Yes;
      result.Add("ForLoad", fieldSourceState);
      result.Add("LoadAlias", fieldSourceState);
      var IsManualLoadState = DesignerTypeDescriptor.Browsables.No;
      // With sources, key fields cannot be loaded manually: IsManualLoad is forced false and
      // locked, then restored once the field stops being a key. Without sources the value is left
      // as it is and hidden.
      if (item.Sources.Count > 0)
      {
        if (!IsKey)
        {
          IsManualLoadState = DesignerTypeDescriptor.Browsables.Yes;
          if (_isManualLoad_original != null)
          {
            IsManualLoad = _isManualLoad_original.Value;
            _isManualLoad_original = null;
          }
        }
        else
        {
          IsManualLoadState = DesignerTypeDescriptor.Browsables.ReadOnly;
          if (IsManualLoad)
          {
            if (_isManualLoad_original == null) _isManualLoad_original = IsManualLoad;
            IsManualLoad = false;
          }
        }
      }
      result.Add("IsManualLoad", IsManualLoadState);
      #endregion

      #region NULL
      var IsNullableState = DesignerTypeDescriptor.Browsables.No;
      // This runs after the manual-load rule, so a key with sources has already lost IsManualLoad
      // and falls into the key branch. Manual load takes precedence and forces the field nullable,
      // keys are forced non-nullable, and other fields get their held value back.
      if (IsManualLoad)
      {
        IsNullableState = DesignerTypeDescriptor.Browsables.ReadOnly;
        if (!IsNullable)
        {
          if (_isNullable_original == null) _isNullable_original = IsNullable;
          IsNullable = true;
        }
      }
      else if (IsKey)
      {
        IsNullableState = DesignerTypeDescriptor.Browsables.ReadOnly;
        if (IsNullable)
        {
          if (_isNullable_original == null) _isNullable_original = IsNullable;
          IsNullable = false;
        }
      }
      else
      {
        IsNullableState = DesignerTypeDescriptor.Browsables.Yes;
        if (_isNullable_original != null)
        {
          IsNullable = _isNullable_original.Value;
          _isNullable_original = null;
        }
      }
      result.Add("IsNullable", IsNullableState);
      #endregion

      #region Архивно
      var ForArchiveState = DesignerTypeDescriptor.Browsables.No;
      // ForArchive is shown only when the item has a target and is archived.
      if (item.Target != null && item.IsArchived) ForArchiveState = DesignerTypeDescriptor.Browsables.Yes;
      result.Add("ForArchive", ForArchiveState);
      #endregion

      #region Сохранение
      // Простые вставка-обновление
      var SaveAliasState = DesignerTypeDescriptor.Browsables.No;
      // The single SaveAlias applies to Table and Procedure targets, while Procedures uses the
      // three separate aliases further down.
      if (item.Target != null && (item.Target.Type == TargetTypes.Procedure || item.Target.Type == TargetTypes.Table)) SaveAliasState = DesignerTypeDescriptor.Browsables.Yes;
      result.Add("SaveAlias", SaveAliasState);

      var ForSaveState = DesignerTypeDescriptor.Browsables.No;
      // In simple save mode a key is always saved, so ForSave is forced true and locked. Non-key
      // fields get any held value back.
      if (item.Target != null && !item.ExtendedSaveSettings)
      {
        if (!IsKey)
        {
          ForSaveState = DesignerTypeDescriptor.Browsables.Yes;
          if (_forSave_original != null)
          {
            ForSave = _forSave_original.Value;
            _forSave_original = null;
          }
        }
        else
        {
          ForSaveState = DesignerTypeDescriptor.Browsables.ReadOnly;
          if (!ForSave)
          {
            if (_forSave_original == null) _forSave_original = ForSave;
            ForSave = true;
          }
        }
      }
      result.Add("ForSave", ForSaveState);

      var AutoIdState = DesignerTypeDescriptor.Browsables.No;
      // AutoId is offered only for Guid key fields.
      if (IsKey && Type == FieldTypes.Guid) AutoIdState = DesignerTypeDescriptor.Browsables.Yes;
      result.Add("AutoId", AutoIdState);

      // Расширенные параметры
      var ForSaveNewState = DesignerTypeDescriptor.Browsables.No;
      // In extended mode, ForSaveNew and ForSaveModified take ForSave as their starting value when
      // unset, and values already set are kept. Both share one state, which is read-only for keys.
      if (item.Target != null && item.ExtendedSaveSettings)
      {
        if (!IsKey)
        {
          ForSaveNewState = DesignerTypeDescriptor.Browsables.Yes;
        }
        else
        {
          ForSaveNewState = DesignerTypeDescriptor.Browsables.ReadOnly;
        }
        ForSaveNew = ForSaveNew ?? ForSave;
        ForSaveModified = ForSaveModified ?? ForSave;
      }
      result.Add("ForSaveNew", ForSaveNewState);
      result.Add("ForSaveModified", ForSaveNewState);

      var ForSaveDeletedState = DesignerTypeDescriptor.Browsables.No;
      // For a Table target, ForSaveDeleted is fixed: true for keys and false for other fields. For
      // procedure targets, keys are forced true and other fields start from ForSave.
      if (item.Target != null && item.ExtendedSaveSettings)
      {
        if (item.Target.Type != TargetTypes.Table)
        {
          if (!IsKey)
          {
            ForSaveDeletedState = DesignerTypeDescriptor.Browsables.Yes;
            ForSaveDeleted = ForSaveDeleted ?? ForSave;
          }
          else
          {
            ForSaveDeletedState = DesignerTypeDescriptor.Browsables.ReadOnly;
            ForSaveDeleted = true;
          }
        }
        else
        {
          ForSaveDeletedState = DesignerTypeDescriptor.Browsables.ReadOnly;
          if (IsKey) ForSaveDeleted = true;
          else ForSaveDeleted = false;
        }
      }
      result.Add("ForSaveDeleted", ForSaveDeletedState);

      var SaveAliasNewState = DesignerTypeDescriptor.Browsables.No;
      // The per-operation aliases are shown only for a Procedures target.
      if (item.Target != null && item.Target.Type == TargetTypes.Procedures) SaveAliasNewState = DesignerTypeDescriptor.Browsables.Yes;
      result.Add("SaveAliasNew", SaveAliasNewState);
      result.Add("SaveAliasModified", SaveAliasNewState);
      result.Add("SaveAliasDeleted", SaveAliasNewState);

      #endregion

      return result;
    }
    /// <summary>
    /// Each read builds a new DesignerTypeDescriptor over this field.
    /// </summary>
    ICustomTypeDescriptor IDesignedType.CurrentDescriptor { get { return new DesignerTypeDescriptor(this); } }
    /// <summary>
    /// Delegates to a freshly built descriptor rather than a stored one.
    /// </summary>
    void IInternalDesignedType.ClearUnusedProperties() { ((DesignerTypeDescriptor)((IDesignedType)this).CurrentDescriptor).ClearUnusedProperties(); }
  }
}
