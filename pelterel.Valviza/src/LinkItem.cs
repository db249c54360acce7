/*
 * LinkItem holds the resolved value of one reference property of a data item, as described by a
 * LinkAttribute, and keeps the key fields on both sides of the link in step. GetValue and SetValue
 * first resolve the foreign item source from the owner's model, unless the link is computed by a
 * function. They then dispatch on the link type: r121 and rM21 resolve to a single row matched by
 * the keys, and r12M resolves to a list. _lostKey remembers a key that found nothing, so the same
 * lookup is not repeated. For r121 and r12M, changes to the owner's key fields are pushed into the
 * value. For rM21, changes to the value's key fields are pushed back into the owner. Copy and
 * Restore snapshot and bring back the link state.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace pelterel.Valviza
{
  /// <summary>
  /// Сводный класс для работы со ссылками.
  /// </summary>
  internal class LinkItem : INotifyPropertyChanged
  {
    /// <summary>
    /// Owner entity whose reference property this link represents; the key values for every lookup
    /// are read from its primary key fields.
    /// </summary>
    private BaseItem _item;
    private LinkAttribute _link;
    private ILinkable _value;
    /// <summary>
    /// Owner key for which the last lookup found no row (r121, rM21), or the key the current list
    /// was assigned for (r12M); while the owner's key equals it, the Get methods skip the query.
    /// </summary>
    private LinkKeyValue _lostKey;
    /// <summary>
    /// Resolved lazily on the first GetValue or SetValue of a link without a function, then reused;
    /// Copy leaves it null in the copy.
    /// </summary>
    private IInternalItemSource _foreignItemSource;

    /// <summary>
    /// Backing delegate for the explicitly implemented PropertyChanged event.
    /// </summary>
    private PropertyChangedEventHandler _propertyChanged;

    public LinkAttribute Link
    {
      get
      {
        return _link;
      }
    }

    public LinkTypes Type
    {
      get
      {
        return _link.Type;
      }
    }

    public LinkRules DeleteRule
    {
      get
      {
        return _link.DeleteRule;
      }
    }

    public List<LinkKeyAttribute> Keys
    {
      get
      {
        return _link.Keys;
      }
    }

    public ILinkable Value
    {
      get
      {
        return _value;
      }
    }

    /// <summary>
    /// Создает ссылку на сущность данных.
    /// </summary>
    public LinkItem(BaseItem item, LinkAttribute link)
    {
      _link = link;
      _item = item;
      // Only r121 and r12M push owner key changes into the value; rM21 works the other way and
      // listens on the value instead (valueM21_PropertyChanged).
      if (Type == LinkTypes.r121
        || Type == LinkTypes.r12M)
      {
        _item.PropertyChanged += item_PropertyChanged;
      }
    }

    /// <summary>
    /// Создает связанный элемент. Заглушка.
    /// </summary>
    LinkItem()
    {
    }

    /// <summary>
    /// Возвращает значение ссылочного свойства.
    /// </summary>
    public object GetValue()
    {
      // Removed before dispatch so the re-subscription at the end does not add a second handler;
      // removal by a new delegate works because delegates compare by target and method.
      if (_value != null)
      {
        _value.PropertyChanged -= new PropertyChangedEventHandler(value_PropertyChanged);
      }

      // Если для Link в коллекции указан источник данных отличный от коллекции по-умолчанию запрашиваем этот источник
      // Такое поведение необходимо использовать только для link к sql источникам
      if ((_foreignItemSource == null) && (_link.Function == string.Empty))
        if ((_foreignItemSource = (_item as IInternalBaseItem).Owner.Model.GetDSource(_link.Foreign)) == null)
          throw new CoreException(XString.Values("Не удалось создать динамический источник сущностей '{0}'."
            , _link.Foreign.FullName));
      
      // Each branch leaves its result in _value, which is what is subscribed to and returned
      // below.
      switch(_link.Type)
      {
      case LinkTypes.r121:
        GetValue121();
        break;
      case LinkTypes.rM21:
        GetValueM21();
        break;
      case LinkTypes.r12M:
        GetValue12M();
        break;
      // Any other link type is rejected, and the message names the type, the owner class and the
      // link name.
      default:
        throw new CoreException(XString.Values("Ссылочные поля типа '{0}' не поддерживаются ({1}.{2}).",
          _link.Type, _item.GetType().FullName, _link.Name));
      }

      if (_value != null)
      {
        _value.PropertyChanged += new PropertyChangedEventHandler(value_PropertyChanged);
      }
      return _value;
    }

    /// <summary>
    /// Возвращает связанное значение для link типа 1:1.
    /// </summary>
    object GetValue121()
    {
      // The function is invoked on the owner with no arguments, and its result still goes through
      // SetValue121, so a non-null result must match the owner's keys.
      if (_link.Function != string.Empty)
      {
        // Получение значения свойства, через указанную функцию
        SetValue121(_link.FunctionInfo.Invoke(_item, null));
      }
      else
      {
        var keyValue = LinkKeyValue.NewForPrimary(_item, _link);
        if (_value == null)
        {
          // No query runs for a null key or for the key that already found nothing, so repeated
          // reads of an unmatched key stay cheap until the key changes.
          if (!keyValue.IsNull && !keyValue.Equals(_lostKey))
          {
            // Model parameters are taken from the model by name, with the declared value passed
            // along; the others are read from the owner's field.
            var pars = new List<NValue>(_link.Parameters.Count);
            foreach (var p in _link.Parameters)
            {
              NValue par;
              if (p.IsModelParameter)
              {
                par = (_item as IInternalBaseItem).Owner.Model.GetParameterNValue(p.Name, p.Value);
              }
              else
              {
                par = new NValue(p.Name, p.ValueFieldInfo.GetValue(_item), p.ValueFieldInfo.Type);
              }
              pars.Add(par);
            }
            string whereSql = string.Empty;
            var whereParams = new List<NValue>();
            string andSql = "";
            NValue joinPar = null;
            // With two keys, the loop builds "A = #p0 and B = #p1", where A and B are the
            // LoadAlias values of the foreign fields; #p0 and #p1 carry the owner's primary field
            // values.
            for (int i = 0; i < _link.Keys.Count; i++)
            {
              LinkKeyAttribute key = _link.Keys[i];
              joinPar = new NValue(XString.Values("#p{0}", i), key.PrimaryInfo.GetValue(_item), key.PrimaryInfo.Type);
              whereParams.Add(joinPar);
              whereSql += XString.Values("{0}{1} = {2}", andSql, key.ForeignInfo.LoadAlias, joinPar.Name);
              andSql = " and ";
            }
            var where = new Condition(1, whereSql, string.Empty, whereParams);
            var rows = _foreignItemSource.Select(_link.Source, pars, where, false);
            // Only the first row is used; an empty result records the key in _lostKey.
            if (rows.Count > 0)
            {
              SetValue121(rows[0]);
            }
            else
            {
              _lostKey = keyValue;
            }
          }
        }
        else
        { 
          // The value is already loaded, so its foreign key is compared with the owner's current
          // key; if the owner's key has moved, the value is cleared and looked up again.
          var keyForeign = LinkKeyValue.NewForForeign(_value as BaseItem, _link);
          if (!keyForeign.Equals(keyValue))
          {
            SetValue121(null);
            // SetValue121(null) also clears _lostKey, so the inner call takes the lookup branch,
            // sets _value itself and returns it for a second key check.
            SetValue121(GetValue121());
          }
        }
      }
      return _value;
    }

    /// <summary>
    /// Получает связанное значение для link типа много:1.
    /// </summary>
    object GetValueM21()
    {
      if (_link.Function != string.Empty)
      {
        // Получение значения свойства, через указанную функцию
        SetValueM21(_link.FunctionInfo.Invoke(_item, null));
      }
      else
      {
        var keyValue = LinkKeyValue.NewForPrimary(_item, _link);
        if (_value == null)
        {
          if (!keyValue.IsNull && !keyValue.Equals(_lostKey))
          {
            
            var pars = new List<NValue>(_link.Parameters.Count);
            foreach (var p in _link.Parameters)
            {
              NValue par;
              if (p.IsModelParameter)
              {
                par = (_item as IInternalBaseItem).Owner.Model.GetParameterNValue(p.Name, p.Value);
              }
              else
              {
                par = new NValue(p.Name, p.ValueFieldInfo.GetValue(_item), p.ValueFieldInfo.Type);
              }
              pars.Add(par);
            }

            string whereSql = string.Empty;
            var whereParams = new List<NValue>();
            string andSql = "";
            NValue joinPar = null;
            for (int i = 0; i < _link.Keys.Count; i++)
            {
              LinkKeyAttribute key = _link.Keys[i];
              joinPar = new NValue(XString.Values("#p{0}", i), key.PrimaryInfo.GetValue(_item), key.PrimaryInfo.Type);
              whereParams.Add(joinPar);
              whereSql += XString.Values("{0}{1} = {2}", andSql, key.ForeignInfo.LoadAlias, joinPar.Name);
              andSql = " and ";
            }
            var where = new Condition(1, whereSql, string.Empty, whereParams);
            var rows = _foreignItemSource.Select(_link.Source, pars, where, false);
            if (rows.Count > 0)
            {
              SetValueM21(rows[0]);
            }
            else
            {
              _lostKey = keyValue;
            }
          }
        }
        else
        {
          var keyForeign = LinkKeyValue.NewForForeign(_value as BaseItem, _link);
          if (!keyForeign.Equals(keyValue))
          {
            // The missed key and the subscription are cleared by hand here because SetValueM21
            // with a new value would write its keys back into the owner; the lookup sets a found
            // value itself, and a miss leaves the owner's new key as it is.
            _lostKey = null;
            _value.PropertyChanged -= valueM21_PropertyChanged;
            _value = null;
            // With _value now null, this call takes the lookup branch and cannot recurse again.
            GetValueM21();
          }
        }
      }
      return _value;
    }

    /// <summary>
    /// Получает связанное значение для link типа 1:много.
    /// </summary>
    object GetValue12M()
    {
      if (_link.Function != string.Empty)
      {
        // Получение значения свойства, через указанную функцию
        SetValue12M(_link.FunctionInfo.Invoke(_item, null));
      }
      else
      {
        var keyValue = LinkKeyValue.NewForPrimary(_item, _link);
        // There is no _value check here; instead, SetValue12M stores the assigned key in _lostKey,
        // so repeated reads with the same owner key return the cached list, and a changed key
        // triggers a new query.
        if (!keyValue.IsNull && !keyValue.Equals(_lostKey))
        {
          var pars = new List<NValue>(_link.Parameters.Count);
          NValue par;
          foreach (var p in _link.Parameters)
          {
            if (p.IsModelParameter)
            {
              par = (_item as IInternalBaseItem).Owner.Model.GetParameterNValue(p.Name, p.Value);
            }
            else
            {
              par = new NValue(p.Name, p.ValueFieldInfo.GetValue(_item), p.ValueFieldInfo.Type);
            }
            pars.Add(par);
          }
          string whereSql = string.Empty;
          var whereParams = new List<NValue>();
          string andSql = "";
          NValue joinPar = null;
          for (int i = 0; i < _link.Keys.Count; i++)
          {
            LinkKeyAttribute key = _link.Keys[i];
            joinPar = new NValue(XString.Values("#p{0}", i), key.PrimaryInfo.GetValue(_item), key.PrimaryInfo.Type);
            whereParams.Add(joinPar);
            whereSql += XString.Values("{0}{1} = {2}", andSql, key.ForeignInfo.LoadAlias, joinPar.Name);
            andSql = " and ";
          }
          var where = new Condition(0, whereSql, string.Empty, whereParams);

          // SSelect yields the whole matching list, which SetValue12M then validates and binds to
          // the owner.
          SetValue12M(_foreignItemSource.SSelect(_link.Source, pars, where));
        }
      }
      return _value;
    }

    /// <summary>
    /// Depth-first search that returns true once checkvalue equals a link value reachable from
    /// currentvalue, following every link of an item and every member of a list; any other value,
    /// including null, yields false.
    /// </summary>
    bool CheckLinkCircle(ILinkable currentvalue, ILinkable checkvalue)
    {
      bool repeat = false;
      if (currentvalue is IInternalBaseItem)
      {
        if ((currentvalue as IInternalBaseItem).Links != null)
        {
          foreach (var kvp in (currentvalue as IInternalBaseItem).Links)
          {
            // Проверяем только по значению на текущем уровне
            if (kvp.Value._value != null && kvp.Value._value.Equals(checkvalue))
            {
              repeat = true;
            }
            // Если на текущем уровне нет совпадений, погружаемся вглубь.
            else
            {
              repeat = CheckLinkCircle(kvp.Value._value, checkvalue);
            }
            if (repeat)                                         // Для текущего элемента совпадение найдено
              break;
          }
        }
      }
      else
        if (currentvalue is IInternalSList)
        {
          foreach (BaseItem member in currentvalue as IInternalSList)   // Для каждого элемента в списке
          {
            repeat = CheckLinkCircle(member, checkvalue);
            if (repeat)                                         // Если совпадение найдено для текущего элемента списка
              break;                                            // То, перестаем искать в списке дальше
          }
        }
      return repeat;
    }

    /// <summary>
    /// Устанавливает связанное значение.
    /// </summary>
    public void SetValue(object value)
    {
      // Unsubscribed here for the same reason as in GetValue; the handler is re-added only after
      // the circle check.
      if (_value != null)
      {
        _value.PropertyChanged -= new PropertyChangedEventHandler(value_PropertyChanged);
      }

      // Если для Link в коллекции указан источник данных отличный от коллекции по-умолчанию запрашиваем этот источник
      // Такое поведение необходимо использовать только для link к sql источникам
      if ((_foreignItemSource == null) && (_link.Function == string.Empty))
        if ((_foreignItemSource = (_item as IInternalBaseItem).Owner.Model.GetDSource(_link.Foreign)) == null)
          throw new CoreException(XString.Values("Не удалось создать динамический источник сущностей '{0}'."
            , _link.Foreign.FullName));

      switch (_link.Type)
      {
      case LinkTypes.r121:
        SetValue121(value);
        break;
      case LinkTypes.rM21:
        SetValueM21(value);
        break;
      case LinkTypes.r12M:
        SetValue12M(value);
        break;
      default:
        throw new CoreException(XString.Values("Ссылочные поля типа '{0}' не поддерживаются ({1}.{2}).",
          _link.Type, _item.GetType().FullName, _link.Name));
      }

      // A value reachable through the owner's links is left unsubscribed, so its change
      // notifications are not relayed back into this link.
      if (_value != null)
      {
        // Проверяем на замкнутую связь
        if (!CheckLinkCircle(_item, _value))
        {
          _value.PropertyChanged += new PropertyChangedEventHandler(value_PropertyChanged);
        }
      }
    }

    /// <summary>
    /// Writes no keys: a non-null value must already carry foreign keys equal to the owner's
    /// primary keys, or it throws; null is always accepted and clears the link.
    /// </summary>
    void SetValue121(object value)
    {
      if (value != null)
      {
        var primaryKey = LinkKeyValue.NewForPrimary(_item, _link);
        var foreignKey = LinkKeyValue.NewForForeign(value as BaseItem, _link);
        if (!primaryKey.Equals(foreignKey))
        {
          throw new CoreException("Присваиваемое значение ссылочного свойства не подходит по значениям ключей для связи.");
        }
      }
      _lostKey = null;
      _value = value as ILinkable;
    }

    /// <summary>
    /// Copies the value's foreign key fields into the owner's primary fields, or nulls them for a
    /// null value, unless the owner suspends key updates; the rM21 handler moves from the old value
    /// to the new one.
    /// </summary>
    void SetValueM21(object value)
    {
      if (_value != null)
      {
        _value.PropertyChanged -= valueM21_PropertyChanged;
      }
      _lostKey = null;
      _value = value as ILinkable;
      // Распространяем связанные ключи в текущий элемент(внешний по отношению к value)
      if (!_item.SuspendedLinkKeysUpdate)
      {
        if (_value != null)
        {
          foreach (var key in _link.Keys)
          {
            key.PrimaryInfo.SetValue(_item, key.ForeignInfo.GetValue(value as BaseItem));
          }
        }
        else
        {
          foreach (var key in _link.Keys)
          {
            key.PrimaryInfo.SetValue(_item, null);
          }
        }
      }
      if (_value != null) { _value.PropertyChanged += valueM21_PropertyChanged; }
    }

    /// <summary>
    /// Binds the list to this owner and link, then for each member checks that it is non-null and
    /// that it comes from a source of the foreign source's type, writes the owner's keys into it,
    /// and verifies the match; a throw leaves _value unchanged, but earlier members keep the keys
    /// already written.
    /// </summary>
    void SetValue12M(object value)
    {
      if (value != null)
      {
        (value as IInternalSList).Owner = _item;
        (value as IInternalSList).Link = _link;
        var type = _foreignItemSource.Info.Type;
        var primaryKey = LinkKeyValue.NewForPrimary(_item, _link);
        foreach (BaseItem member in value as IInternalSList)
        {
          if (member == null)
          {
            throw new CoreException("Пустые значения недопустимы.");
          }
          if ((member as IInternalBaseItem).Owner == null)
          {
            throw new CoreException("Для одного из значений не определен источник сущности данных.");
          }
          if (type != (member as IInternalBaseItem).Owner.Type)
          {
            throw new CoreException(XString.Values("Все значения должны быть типа '{0}'.",
            type.FullName));
          }

          // Распространяем связанные ключи в дочерние элементы
          if (!_item.SuspendedLinkKeysUpdate)
          {
            foreach (var key in _link.Keys)
            {
              key.ForeignInfo.SetValue(member, key.PrimaryInfo.GetValue(_item));
            }
          }
          var foreignKey = LinkKeyValue.NewForForeign(member, _link);
          if (!primaryKey.Equals(foreignKey))
          {
            throw new CoreException("Присваиваемое значение ссылочного свойства не подходит по значениям ключей для связи.");
          }
        }
        // Recording the assigned key lets GetValue12M skip the reload while the owner's key stays
        // the same.
        _lostKey = primaryKey;
      }
      _value = value as ILinkable;
    }

    /// <summary>
    /// The copy is bound to another owner with a cloned value and a copied missed key; the
    /// parameterless constructor adds no owner subscription, and the foreign source is resolved
    /// again on first use.
    /// </summary>
    public LinkItem Copy(BaseItem item)
    {
      var copy = new LinkItem();
      copy._item = item;
      copy._link = _link;
      if (_value != null)
      {
        copy._value = _value.Clone() as ILinkable;
      }
      copy._lostKey = _lostKey != null ? _lostKey.Copy() : null;
      return copy;
    }

    /// <summary>
    /// Takes every field from the copy as is, including its owner, without cloning; subscriptions
    /// and the foreign source are left untouched.
    /// </summary>
    public void Restore(LinkItem copy)
    {
      _item = copy._item;
      _link = copy._link;
      _value = copy._value;
      _lostKey = copy._lostKey;
    }

    void RaisePropertyChanged(string name)
    {
      if (_propertyChanged != null)
      {
        _propertyChanged(this, new PropertyChangedEventArgs(name));
      }
    }

    /// <summary>
    /// When the owner reports a change to a property named like a key's Primary (case-insensitive),
    /// the new value is written into the linked item's foreign field for r121, or into every list
    /// member for r12M; nothing happens while no value is loaded.
    /// </summary>
    void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (_value != null)
      {
        if (Type == LinkTypes.r121)
        {
          foreach (var key in Keys)
          {
            if (string.Compare(key.Primary, e.PropertyName, true) == 0)
            {
              key.ForeignInfo.SetValue(_value as BaseItem
                , key.PrimaryInfo.GetValue(_item));
            }
          }
        }
        else
          if (Type == LinkTypes.r12M)
          {
            foreach (var key in Keys)
            {
              if (string.Compare(key.Primary, e.PropertyName, true) == 0)
              {
                object val = key.PrimaryInfo.GetValue(_item);
                foreach (BaseItem member in _value as IInternalSList)
                {
                  key.ForeignInfo.SetValue(member, val);
                }
              }
            }
          }
      }
    }

    /// <summary>
    /// The reverse of item_PropertyChanged for rM21: a change to a key's Foreign property on the
    /// linked item is copied into the owner's primary field.
    /// </summary>
    void valueM21_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      foreach (var key in Keys)
      {
        if (string.Compare(key.Foreign, e.PropertyName, true) == 0)
        {
          key.PrimaryInfo.SetValue(_item, key.ForeignInfo.GetValue(sender as BaseItem));
        }
      }
    }

    /// <summary>
    /// Any change inside the linked value is reported as a change of all properties of this link
    /// (empty property name).
    /// </summary>
    void value_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      RaisePropertyChanged(string.Empty);
    }

    public event PropertyChangedEventHandler PropertyChanged
    {
      add
      {
        _propertyChanged += value;
      }
      remove
      {
        _propertyChanged -= value;
      }
    }
  }
}
