/*
 * Implements a WPF editor control for one link between a primary item and a foreign item in a
 * model. Show attaches a new instance to a caller's panel and stores the links it edits. When the
 * control loads, it looks up its child controls by Uid, wires their handlers and calls ViewInfo to
 * fill them from the working link. Each later edit writes straight into that working link and
 * re-runs Validate, which enables the OK button only when the whole link is consistent. OK commits
 * the working link to the model and then raises Closed; a cancel only raises Closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace pelterel.Valviza.Design
{
    public partial class LinkWindow : UserControl
    {
        /// <summary>
        /// If InitializeComponent throws, the error is shown through Helper.ShowError and the
        /// constructor still returns, so a half-built control can reach Show.
        /// </summary>
        public LinkWindow()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.ctor", ex);
            }
        }

        /// <summary>
        /// True when OK must add _link to its owner item; false when OK must push _link into
        /// _originalLink through Apply.
        /// </summary>
        private bool _isNewLink;
        /// <summary>
        /// Target of Apply for an existing link; when Show passes null, this_Loaded fills it with a
        /// clone of _link.
        /// </summary>
        private Link _originalLink;
        /// <summary>
        /// Working link that every handler edits in place; the model only sees changes when OK runs
        /// RaiseClosed(true).
        /// </summary>
        private Link _link;

        /// <summary>
        /// WPF can raise Loaded more than once for the same control; this flag keeps the lookup,
        /// wiring and ViewInfo to the first Loaded.
        /// </summary>
        private bool _isloaded;

        /// <summary>
        /// Control references below are null until this_Loaded looks them up by Uid, so Validate,
        /// ViewInfo and the handlers must not run before that.
        /// </summary>
        private TextBox _primaryItemTextBox;
        private TextBox _foreignItemTextBox;
        private ScrollViewer _primaryScrollViewer;
        private StackPanel _primaryFieldsStackPanel;
        private ScrollViewer _foreignScrollViewer;
        private StackPanel _foreignFieldsStackPanel;
        /// <summary>
        /// Key rows are spread over three index-aligned panels: primary field combos, foreign field
        /// combos and one plain combo per row here; row i in each panel belongs to the same
        /// LinkKey.
        /// </summary>
        private ScrollViewer _fieldsScrollViewer;
        private StackPanel _fieldsStackPanel;
        private Button _okButton;
        private TextBox _nameTextBox;
        private ComboBox _typeComboBox;
        private ComboBox _modeComboBox;
        private ComboBox _deleteRuleComboBox;
        private ComboBox _foreignSourceComboBox;
        private TextBox _foreignSourceFunctionTextBox;
        /// <summary>
        /// Parameter rows use the same three-column, index-aligned layout: names, value combos and
        /// one plain combo per row.
        /// </summary>
        private ScrollViewer _fpnameScrollViewer;
        private StackPanel _fpnamesStackPanel;
        private ScrollViewer _fpvalueScrollViewer;
        private StackPanel _fpvaluesStackPanel;
        private ScrollViewer _fparametersScrollViewer;
        private StackPanel _fparametersStackPanel;

        /// <summary>
        /// Returns null without an error when there is no link or its owner is not an Item, because
        /// of the as cast.
        /// </summary>
        private Item PrimaryItem
        {
            get
            {
                Item res = null;
                try
                {
                    res = _link != null ? _link.Owner as Item : null;
                }
                catch (Exception ex)
                {
                    Helper.ShowError("LinkWindow.GetPrimaryItem", ex);
                }
                return res;
            }
        }

        /// <summary>
        /// Resolves the link's foreign name to the first model item with that exact name; returns
        /// null when no item matches or the model cannot be found.
        /// </summary>
        private Item ForeignItem
        {
            get
            {
                Item res = null;
                try
                {
                    res = Model != null && _link != null ? Model.Items.Find(it => it.Name == _link.Foreign) : null;
                }
                catch (Exception ex)
                {
                    Helper.ShowError("LinkWindow.GetForeignItem", ex);
                }
                return res;
            }
        }

        /// <summary>
        /// Returns the function text when the link has one, otherwise the Source object of the
        /// foreign item whose name matches _link.Source, otherwise null. A function therefore wins
        /// over a source name when both are set.
        /// </summary>
        private object ForeignSource
        {
            get
            {
                object res = null;
                try
                {
                    if (_link != null)
                    {
                        // Example: Function "calc" with Source "ByCode" gives the string "calc";
                        // Function empty with Source "ByCode" gives the ByCode source, or null if
                        // the foreign item has no such source.
                        if (_link.Function != string.Empty)
                        {
                            res = _link.Function;
                        }
                        else
                            if (_link.Source != null)
                            {
                                res = ForeignItem != null ? ForeignItem.Sources.Find(it => it.Name == _link.Source) : null;
                            }
                    }
                }
                catch (Exception ex)
                {
                    Helper.ShowError("LinkWindow.GetForeignSource", ex);
                }
                return res;
            }
        }

        /// <summary>
        /// Reached through the primary item's owner; the direct (Item) cast throws when the owner
        /// is not an Item, and the catch then shows the error and returns null.
        /// </summary>
        private Model Model
        {
            get
            {
                Model res = null;
                try
                {
                    res = _link != null ? ((Item)_link.Owner).Owner as Model : null;
                }
                catch (Exception ex)
                {
                    Helper.ShowError("LinkWindow.GetModel", ex);
                }
                return res;
            }
        }

        /// <summary>
        /// Opens the editor for a link that is not yet in the model; passing null as the original
        /// makes this_Loaded use a clone of the link instead.
        /// </summary>
        internal static void AddLinkShow(Link link, Panel owner, EventHandler callback)
        {
            try
            {
                LinkWindow.Show(true, null, link, owner, callback);
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.AddLinkShow", ex);
            }
        }

        /// <summary>
        /// The window is an overlay inside owner rather than a separate window: it is added as a
        /// child, and callback runs through Closed after RaiseClosed has removed it again.
        /// </summary>
        private static void Show(bool isNewLink, Link originalLink, Link link, Panel owner, EventHandler callback)
        {
            try
            {
                LinkWindow w = new LinkWindow();
                w.Closed += callback;
                // A very high ZIndex draws the editor above sibling elements of the owner panel
                // that have lower ZIndex values.
                w.SetValue(Panel.ZIndexProperty, 1000000);
                owner.Children.Add(w);
                // These fields are set after the control joins the panel, and this_Loaded reads
                // them, so they must be in place before Loaded runs for the control.
                w._originalLink = originalLink;
                w._link = link;
                w._isNewLink = isNewLink;
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.Show", ex);
            }
        }

        /// <summary>
        /// Null until closing; RaiseClosed stores true for OK and null for a cancel, so a Closed
        /// handler can read the outcome from the sender.
        /// </summary>
        private bool? _dialogResult = null;
        internal bool? DialogResult { get { return _dialogResult; } }

        /// <summary>
        /// Show subscribes the caller's callback here; RaiseClosed raises it only after the control
        /// has left its panel.
        /// </summary>
        internal event EventHandler Closed;

        /// <summary>
        /// Only a true result commits. Blank key rows are removed first so that no empty LinkKey is
        /// saved, then _link is added to its owner item for a new link or applied to the original
        /// for an existing one.
        /// </summary>
        private void RaiseClosed(bool? dialogresult)
        {
            try
            {
                _dialogResult = dialogresult;
                // Null (cancel from modalWindowControl_Closed) and false both skip the commit and
                // only close.
                if (dialogresult.HasValue && (bool)dialogresult)
                {
                    CheckEmptyLinkKeys();
                    if (_isNewLink)
                    {
                        ((Item)_link.Owner).AddLink(_link);
                    }
                    else
                    {
                        _originalLink.Apply(_link);
                    }
                }
                // удаляем окно
                (Parent as Panel).Children.Remove(this);
                // выполняем инит метод
                if (Closed != null)
                {
                    // Raised last, after the control has been removed, so the callback sees the
                    // committed model and a control that is no longer in its panel.
                    Closed(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.RaiseClosed", ex);
            }
        }

        /// <summary>
        /// Rules, in order: the name is not empty; there is at least one key with both sides set
        /// and no key with just one side set; an enabled function box needs a function; a foreign
        /// source exists and is not a procedure; every parameter has a value; a function needs Lazy
        /// mode. Example: keys (Id,ItemId) and ("","") pass, but a key (Id,"") fails.
        /// </summary>
        private bool Validate()
        {
            bool res = true;
            try
            {
                // имя
                if (res && _link.Name == string.Empty)
                {
                    // Each later check starts with res, so the first rule that fails decides the
                    // result and the rest are skipped.
                    res = false;
                }
                // ключи
                if (res)
                {
                    // должен быть хотя бы один ключ
                    if (!_link.Keys.Exists(it => it.Foreign != string.Empty && it.Primary != string.Empty) ||
                        _link.Keys.Exists(it =>
                            (it.Primary == string.Empty && it.Foreign != string.Empty) ||
                            (it.Foreign == string.Empty && it.Primary != string.Empty)))
                    {
                        // The trailing blank row from AddEmptyKey is neither complete nor half
                        // filled, so it never fails this check by itself.
                        res = false;
                    }
                }
                // функция внешней связи
                if (res && _link.Function == string.Empty && _foreignSourceFunctionTextBox.IsEnabled)
                {
                    // для не user-function
                    res = false;
                }
                // внешний источник или функция
                if (res)
                {
                    // источник должен быть
                    if (ForeignSource == null ||
                        (ForeignSource is Source && ((Source)ForeignSource).Type == SourceTypes.Procedure))
                    {
                        // Procedure sources are also filtered out of the source list in ViewInfo;
                        // this check still rejects one when it comes from the stored link.
                        res = false;
                    }
                }
                // параметры
                if (res)
                {
                    // все параметры должны быть заполнены
                    if (_link.Parameters.Exists(
                        it => it.Value == string.Empty
                    ))
                    {
                        // A parameter left on the placeholder has an empty Value (see
                        // fpvalueComboBox_SelectionChanged), so one unset parameter disables OK.
                        res = false;
                    }
                }
                // режим связи
                if (res && _link.Function != string.Empty && _link.Mode != LinkModes.Lazy)
                {
                    // Example: Function "calc" with any mode other than Lazy disables OK until
                    // Lazy is chosen.
                    res = false;
                }
                // Validate is the only place that sets the OK button's state, so every handler
                // that edits _link calls it afterwards.
                _okButton.IsEnabled = res;
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.Validate", ex);
            }
            return res;
        }

        /// <summary>
        /// Label of the blank first choice in field and parameter-value combos; handlers compare
        /// names against it, so a real field with exactly this name would be read as no field.
        /// </summary>
        private static string _emptyValue = "<пусто>";
        /// <summary>
        /// Entry after the foreign item's sources; choosing it, or any other non-Source entry,
        /// enables the function text box.
        /// </summary>
        private static string _userFunction = "(user function)";

        /// <summary>
        /// Fills every control from _link once the controls are known. Setting texts and selections
        /// here runs the same handlers a user edit would, so those handlers write the shown values
        /// back into _link and call Validate as the controls fill.
        /// </summary>
        private void ViewInfo()
        {
            try
            {
                // имя
                _nameTextBox.Text = _link.Name;
                // тип связи
                _typeComboBox.Items.Clear();
                // The combo holds description strings, not enum values; the selection handlers
                // turn the chosen description back into a value with XEnum.GetValueByDescription.
                foreach (var it in XEnum.GetDescriptions<LinkTypes>())
                {
                    _typeComboBox.Items.Add(it.Value);
                    if (it.Key == _link.Type)
                    {
                        _typeComboBox.SelectedItem = it.Value;
                    }
                }
                // режим связи
                _modeComboBox.Items.Clear();
                foreach (var it in XEnum.GetDescriptions<LinkModes>())
                {
                    _modeComboBox.Items.Add(it.Value);
                    if (it.Key == _link.Mode)
                    {
                        _modeComboBox.SelectedItem = it.Value;
                    }
                }
                // правило удаления
                _deleteRuleComboBox.Items.Clear();
                foreach (var it in XEnum.GetDescriptions<LinkRules>())
                {
                    _deleteRuleComboBox.Items.Add(it.Value);
                    if (it.Key == _link.DeleteRule)
                    {
                        _deleteRuleComboBox.SelectedItem = it.Value;
                    }
                }
                // заголовки таблиц
                _primaryItemTextBox.Text = PrimaryItem.Name;
                // The link's foreign name is shown, so a name that no item has still shows.
                _foreignItemTextBox.Text = _link.Foreign;
                // список полей
                _primaryFieldsStackPanel.Children.Clear();
                _foreignFieldsStackPanel.Children.Clear();
                _fieldsStackPanel.Children.Clear();
                // One row per existing key; each row's combos hide fields already used by other
                // keys.
                foreach (var it in _link.Keys)
                {
                    AddLinkField(it);
                }
                // Appends a blank row for a new key when every existing row is complete, or when
                // there are none.
                AddEmptyKey();
                // источники связи
                _foreignSourceComboBox.Items.Clear();
                // Without a resolved foreign item the list has only the user-function entry.
                if (ForeignItem != null)
                    foreach (Source src in ForeignItem.Sources)
                    {
                        if (src.Type != SourceTypes.Procedure)
                        {
                            _foreignSourceComboBox.Items.Add(src);
                        }
                    }
                // The user-function entry is always last. Selecting index 0 when no source is set
                // picks the first non-procedure source, or the user-function entry if the foreign
                // item has none.
                _foreignSourceComboBox.Items.Add(_userFunction);
                // текущий внешний источник связи
                if (ForeignSource == null)
                {
                    // This selection runs foreignSourceComboBox_SelectionChanged, which rebuilds
                    // the parameter rows for whatever entry is now selected.
                    _foreignSourceComboBox.SelectedIndex = 0;
                }
                else
                {
                    // A current source that is not in the list, such as a function string or a
                    // procedure source, is appended so that it can still be shown as selected.
                    if (!_foreignSourceComboBox.Items.Contains(ForeignSource))
                    {
                        // ForeignSource builds its value again on each read; for a Source it is
                        // the same object taken from ForeignItem.Sources, so the Contains check
                        // finds it in the list.
                        _foreignSourceComboBox.Items.Add(ForeignSource);
                    }
                    _foreignSourceComboBox.SelectedItem = ForeignSource;
                }
                // валидация
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.ViewInfo", ex);
            }
        }

        /// <summary>
        /// Adds a blank key row only when no row is half or wholly empty. Example: rows (Id,ItemId)
        /// and (Code,ItemCode) get a third blank row; rows (Id,ItemId) and (Code,"") get none until
        /// the second row is completed.
        /// </summary>
        private void AddEmptyKey()
        {
            try
            {
                // With no rows at all the loop is skipped and a first blank row is always added.
                bool allFilled = _primaryFieldsStackPanel.Children.Count == 0;
                if (!allFilled)
                {
                    for (int i = 0; i < _primaryFieldsStackPanel.Children.Count; i++)
                    {
                        ComboBox cb = (ComboBox)_primaryFieldsStackPanel.Children[i];
                        LinkKey key = (LinkKey)cb.Tag;
                        // The first incomplete row stops the loop with allFilled false; the flag
                        // is true only if every row passes.
                        if (key.Primary != string.Empty && key.Foreign != string.Empty)
                        {
                            allFilled = true;
                        }
                        else
                        {
                            allFilled = false;
                            break;
                        }
                    }
                }
                if (allFilled)
                {
                    // The new key goes into _link and the UI together, so the key list and the
                    // panel rows keep the same order and count.
                    LinkKey empty = new LinkKey();
                    _link.AddKey(empty);
                    AddLinkField(empty);
                    // Layout is updated first so the scroll viewer's extent includes the new row
                    // before scrolling to the bottom.
                    this.UpdateLayout();
                    _fieldsScrollViewer.ScrollToBottom();
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.AddEmptyKey", ex);
            }
        }

        /// <summary>
        /// Adds one key row to all three key panels at the same index; CheckEmptyLinkKeys relies on
        /// this alignment when it removes rows by index.
        /// </summary>
        private void AddLinkField(LinkKey key)
        {
            try
            {
                // One plain combo per row keeps this third column the same height and row count as
                // the two field columns.
                ComboBox dummy = new ComboBox();
                _fieldsStackPanel.Children.Add(dummy);
                ComboBox pfield = new ComboBox() { Tag = key };
                // Widths copy the panel's current ActualWidth, so they reflect the layout at the
                // moment the row is added.
                pfield.Width = _primaryFieldsStackPanel.ActualWidth;
                _primaryFieldsStackPanel.Children.Add(pfield);
                RefreshPrimaryFieldsList(pfield);
                ComboBox ffield = new ComboBox() { Tag = key };
                ffield.Width = _foreignFieldsStackPanel.ActualWidth;
                _foreignFieldsStackPanel.Children.Add(ffield);
                RefreshForeignFieldsList(ffield);
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.AddLinkField", ex);
            }
        }

        /// <summary>
        /// Rebuilds one primary-field combo. The selection handler is detached while items change,
        /// because the refill and the default selection would otherwise run
        /// pfieldComboBox_SelectionChanged, which refreshes every list again.
        /// </summary>
        private void RefreshPrimaryFieldsList(ComboBox combobox)
        {
            try
            {
                combobox.SelectionChanged -= new SelectionChangedEventHandler(pfieldComboBox_SelectionChanged);
                try
                {
                    LinkKey key = (LinkKey)combobox.Tag;
                    combobox.Items.Clear();
                    // Placeholder Field first, so index 0 always stands for no field.
                    combobox.Items.Add(new Field() { Owner = _link.Owner, Name = _emptyValue });
                    foreach (Field fld in PrimaryItem.Fields)
                    {
                        // A field already used as Primary by any other key is left out, so two
                        // keys cannot share a primary field. Example: with fields Id, Code and
                        // Name and another key on Id, this combo lists only the placeholder, Code
                        // and Name.
                        if (!_link.Keys.Exists(it => !it.Equals(key) && it.Primary == fld.Name))
                        {
                            combobox.Items.Add(fld);
                            if (key.Primary == fld.Name)
                            {
                                combobox.SelectedItem = fld;
                            }
                        }
                    }
                    // Falling back to the placeholder happens with the handler detached, so a key
                    // whose Primary names a field that is not listed keeps that name in _link
                    // while the combo shows the placeholder.
                    if (combobox.SelectedItem == null)
                    {
                        combobox.SelectedIndex = 0;
                    }
                }
                finally
                {
                    // Reattached in finally so that an exception during the refill does not leave
                    // the combo without its handler.
                    combobox.SelectionChanged += new SelectionChangedEventHandler(pfieldComboBox_SelectionChanged);
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.RefreshPrimaryFieldsList", ex);
            }
        }

        /// <summary>
        /// Same rebuild for the foreign side, driven by the foreign item's fields and the other
        /// keys' Foreign names.
        /// </summary>
        private void RefreshForeignFieldsList(ComboBox combobox)
        {
            try
            {
                combobox.SelectionChanged -= new SelectionChangedEventHandler(ffieldComboBox_SelectionChanged);
                try
                {
                    LinkKey key = (LinkKey)combobox.Tag;
                    combobox.Items.Clear();
                    combobox.Items.Add(new Field() { Owner = _link.Owner, Name = _emptyValue });
                    // With no resolved foreign item the combo holds only the placeholder, and the
                    // key's foreign side is cleared so Validate sees it as empty.
                    if (ForeignItem != null)
                    {
                        foreach (Field fld in ForeignItem.Fields)
                        {
                            if (!_link.Keys.Exists(it => !it.Equals(key) && it.Foreign == fld.Name))
                            {
                                combobox.Items.Add(fld);
                                if (key.Foreign == fld.Name)
                                {
                                    combobox.SelectedItem = fld;
                                }
                            }
                        }
                    }
                    else
                    {
                        key.Foreign = string.Empty;
                    }
                    if (combobox.SelectedItem == null)
                    {
                        combobox.SelectedIndex = 0;
                    }
                }
                finally
                {
                    combobox.SelectionChanged += new SelectionChangedEventHandler(ffieldComboBox_SelectionChanged);
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.RefreshForeignFieldsList", ex);
            }
        }

        /// <summary>
        /// Called after any primary choice changes, so every row's list drops the field just taken
        /// and shows again the one just released.
        /// </summary>
        private void RefreshPrimaryFieldsLists()
        {
            try
            {
                foreach (object it in _primaryFieldsStackPanel.Children)
                {
                    RefreshPrimaryFieldsList((ComboBox)it);
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.RefreshPrimaryFieldsLists", ex);
            }
        }

        /// <summary>
        /// Foreign counterpart of RefreshPrimaryFieldsLists, called after any foreign choice
        /// changes.
        /// </summary>
        private void RefreshForeignFieldsLists()
        {
            try
            {
                foreach (object it in _foreignFieldsStackPanel.Children)
                {
                    RefreshForeignFieldsList((ComboBox)it);
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.RefreshForeignFieldsLists", ex);
            }
        }

        /// <summary>
        /// Removes every key whose two sides are both empty, from _link and from all three panels
        /// at the same index.
        /// </summary>
        private void CheckEmptyLinkKeys()
        {
            try
            {
                // Children.Count is read on each pass, so the bound shrinks as rows are removed.
                for (int i = 0; i < _primaryFieldsStackPanel.Children.Count; i++)
                {
                    ComboBox pcb = (ComboBox)_primaryFieldsStackPanel.Children[i];
                    LinkKey key = (LinkKey)pcb.Tag;
                    if (key.Primary == string.Empty && key.Foreign == string.Empty)
                    {
                        _primaryFieldsStackPanel.Children.Remove(pcb);
                        _link.RemoveKey(key);
                        // The row at index i in the other two panels belongs to the same key,
                        // because AddLinkField always adds to all three together.
                        _foreignFieldsStackPanel.Children.Remove(
                            _foreignFieldsStackPanel.Children[i]
                        );
                        _fieldsStackPanel.Children.Remove(
                            _fieldsStackPanel.Children[i]
                        );
                        // Stepping back after a removal rechecks the row that moved into index i.
                        // Example: rows (Id,ItemId), blank, blank: index 1 is removed, then index
                        // 1 is checked again and removed, leaving one row.
                        i--;
                    }
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.CheckEmptyLinkKeys", ex);
            }
        }

        /// <summary>
        /// Adds one parameter row to the three parameter panels at the same index: a plain combo, a
        /// read-only name box and a value combo tagged with the parameter.
        /// </summary>
        private void AddLinkParameter(LinkParameter parameter)
        {
            try
            {
                // One plain combo per row, so the third column keeps the same row count as the
                // name and value columns.
                ComboBox dummyCombobox = new ComboBox();
                _fparametersStackPanel.Children.Add(dummyCombobox);
                TextBox parameterTextbox = new TextBox()
                {
                    Tag = parameter,
                    Text = parameter.Name,
                    IsReadOnly = true
                };
                parameterTextbox.Width = _fpnamesStackPanel.ActualWidth;
                _fpnamesStackPanel.Children.Add(parameterTextbox);
                ComboBox fpValueComboBox = new ComboBox() { Tag = parameter };
                fpValueComboBox.Width = _fpvaluesStackPanel.ActualWidth;
                _fpvaluesStackPanel.Children.Add(fpValueComboBox);
                RefreshFPValuesList(fpValueComboBox);
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.AddLinkParameter", ex);
            }
        }

        /// <summary>
        /// One choice in a parameter-value combo: a field name of the primary item, or a model
        /// parameter name with IsModelParameter set.
        /// </summary>
        private class FPValue
        {
            internal string Name { get; private set; }

            internal bool IsModelParameter { get; private set; }

            /// <summary>
            /// If the name check throws, the error is shown and the object keeps its defaults, a
            /// null Name and a false flag.
            /// </summary>
            internal FPValue(string name, bool isModelParameter)
            {
                try
                {
                    CoreException.CheckEmpty("name", name);
                    Name = name;
                    IsModelParameter = isModelParameter;
                }
                catch (Exception ex)
                {
                    Helper.ShowError("LinkWindow.FPValue", ex);
                }
            }

            /// <summary>
            /// Model parameters are shown in square brackets and fields without them. Example: a
            /// model parameter Year shows as "[Year]", a field Year as "Year".
            /// </summary>
            public override string ToString()
            {
                string res = string.Empty;
                try
                {
                    res = XString.Values(
                        "{0}{1}{2}",
                        IsModelParameter ? "[" : "",
                        Name,
                        IsModelParameter ? "]" : ""
                    );
                }
                catch (Exception ex)
                {
                    Helper.ShowError("LinkWindow.ToString", ex);
                }
                return res;
            }
        }

        /// <summary>
        /// Rebuilds one parameter-value combo with the selection handler detached, as in the
        /// field-list refreshes, so the refill does not write into the parameter.
        /// </summary>
        private void RefreshFPValuesList(ComboBox combobox)
        {
            try
            {
                combobox.SelectionChanged -= new SelectionChangedEventHandler(fpvalueComboBox_SelectionChanged);
                try
                {
                    LinkParameter parameter = (LinkParameter)combobox.Tag;
                    combobox.Items.Clear();
                    // The placeholder first, so index 0 stands for no value.
                    combobox.Items.Add(new FPValue(_emptyValue, false));
                    // Values are offered only when the foreign item resolves; the choices come
                    // from the primary item's fields and the model's parameters.
                    if (ForeignItem != null)
                    {
                        // поля таблицы
                        foreach (Field fld in PrimaryItem.Fields)
                        {
                            // A saved value is matched by name and by the IsModelParameter flag,
                            // so a field and a model parameter with the same name are told apart.
                            FPValue fpv = new FPValue(fld.Name, false);
                            combobox.Items.Add(fpv);
                            if (!parameter.IsModelParameter && parameter.Value == fpv.Name)
                            {
                                combobox.SelectedItem = fpv;
                            }
                        }
                        // параметры модели
                        foreach (ModelParameter mp in this.Model.Parameters)
                        {
                            // Model parameters follow all fields in the list.
                            FPValue fpv = new FPValue(mp.Name, true);
                            combobox.Items.Add(fpv);
                            if (parameter.IsModelParameter && parameter.Value == fpv.Name)
                            {
                                combobox.SelectedItem = fpv;
                            }
                        }
                    }
                    else
                    {
                        parameter.Value = string.Empty;
                    }
                    if (combobox.SelectedItem == null)
                    {
                        combobox.SelectedIndex = 0;
                    }
                }
                finally
                {
                    combobox.SelectionChanged += new SelectionChangedEventHandler(fpvalueComboBox_SelectionChanged);
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.RefreshFPValuesList", ex);
            }
        }

        /// <summary>
        /// Cancel path: closes with a null result, so RaiseClosed commits nothing.
        /// </summary>
        private void modalWindowControl_Closed(object sender, EventArgs e)
        {
            try
            {
                RaiseClosed(null);
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.Closed", ex);
            }
        }

        /// <summary>
        /// Setup runs once: fill _originalLink, look up the controls by Uid, wire their handlers,
        /// then call ViewInfo.
        /// </summary>
        private void this_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // When Show passed no original, a clone of the working link is used. A failed Uid
                // lookup or cast throws into the catch below and stops the setup there, leaving
                // _isloaded false.
                if (!_isloaded)
                {
                    // прочитаем объект, если исходная связь не передана
                    _originalLink = _originalLink ?? _link.Clone();

                    // заголовки таблиц
                    _primaryItemTextBox = (TextBox)Helper.GetByUid(this, "primaryItemTextBox");
                    _foreignItemTextBox = (TextBox)Helper.GetByUid(this, "foreignItemTextBox");

                    // ScrollViewer'ы
                    _primaryScrollViewer = (ScrollViewer)Helper.GetByUid(this, "primaryScrollViewer");
                    // The three key-column scroll viewers are wired to follow each other's
                    // vertical offset.
                    _primaryScrollViewer.ScrollChanged += new ScrollChangedEventHandler(primaryScrollViewer_ScrollChanged);
                    _primaryFieldsStackPanel = (StackPanel)Helper.GetByUid(this, "primaryFieldsStackPanel");
                    _foreignScrollViewer = (ScrollViewer)Helper.GetByUid(this, "foreignScrollViewer");
                    _foreignScrollViewer.ScrollChanged += new ScrollChangedEventHandler(foreignScrollViewer_ScrollChanged);
                    _foreignFieldsStackPanel = (StackPanel)Helper.GetByUid(this, "foreignFieldsStackPanel");
                    _fieldsScrollViewer = (ScrollViewer)Helper.GetByUid(this, "fieldsScrollViewer");
                    _fieldsScrollViewer.ScrollChanged += new ScrollChangedEventHandler(fieldsScrollViewer_ScrollChanged);
                    _fieldsStackPanel = (StackPanel)Helper.GetByUid(this, "fieldsStackPanel");

                    // свойства связи
                    _nameTextBox = (TextBox)Helper.GetByUid(this, "nameTextBox");
                    _nameTextBox.TextChanged += new TextChangedEventHandler(nameTextBox_TextChanged);
                    _typeComboBox = (ComboBox)Helper.GetByUid(this, "typeComboBox");
                    _typeComboBox.SelectionChanged += new SelectionChangedEventHandler(typeComboBox_SelectionChanged);
                    _modeComboBox = (ComboBox)Helper.GetByUid(this, "modeComboBox");
                    _modeComboBox.SelectionChanged += new SelectionChangedEventHandler(modeComboBox_SelectionChanged);
                    _deleteRuleComboBox = (ComboBox)Helper.GetByUid(this, "deleteRuleComboBox");
                    _deleteRuleComboBox.SelectionChanged += new SelectionChangedEventHandler(deleteRuleComboBox_SelectionChanged);

                    // внешний источник связи
                    _foreignSourceComboBox = (ComboBox)Helper.GetByUid(this, "foreignSourceComboBox");
                    _foreignSourceComboBox.SelectionChanged += new SelectionChangedEventHandler(foreignSourceComboBox_SelectionChanged);
                    _foreignSourceFunctionTextBox = (TextBox)Helper.GetByUid(this, "foreignSourceFunctionTextBox");
                    _foreignSourceFunctionTextBox.TextChanged += new TextChangedEventHandler(foreignSourceFunctionTextBox_TextChanged);

                    // ScrollViewer'ы параметров
                    _fpnameScrollViewer = (ScrollViewer)Helper.GetByUid(this, "fpnameScrollViewer");
                    _fpnameScrollViewer.ScrollChanged += new ScrollChangedEventHandler(fpnameScrollViewer_ScrollChanged);
                    _fpnamesStackPanel = (StackPanel)Helper.GetByUid(this, "fpnamesStackPanel");
                    _fpvalueScrollViewer = (ScrollViewer)Helper.GetByUid(this, "fpvalueScrollViewer");
                    _fpvalueScrollViewer.ScrollChanged += new ScrollChangedEventHandler(fpvalueScrollViewer_ScrollChanged);
                    _fpvaluesStackPanel = (StackPanel)Helper.GetByUid(this, "fpvaluesStackPanel");
                    _fparametersScrollViewer = (ScrollViewer)Helper.GetByUid(this, "fparametersScrollViewer");
                    _fparametersScrollViewer.ScrollChanged += new ScrollChangedEventHandler(fparametersScrollViewer_ScrollChanged);
                    _fparametersStackPanel = (StackPanel)Helper.GetByUid(this, "fparametersStackPanel");

                    // OK-кнопка
                    _okButton = (Button)Helper.GetByUid(this, "okButton");
                    _okButton.Click += new RoutedEventHandler(okButton_Click);

                    // инициализация
                    ViewInfo();
                    // установим признак начала работы
                    _isloaded = true;
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.Loaded", ex);
            }
        }

        /// <summary>
        /// The typed text becomes the link's function at once; when the box is cleared,
        /// ForeignSource falls back to the named source.
        /// </summary>
        private void foreignSourceFunctionTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                _link.Function = _foreignSourceFunctionTextBox.Text;
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.TextChangedForeignSourceFunctionTextBox", ex);
            }
        }

        /// <summary>
        /// Keeps the three key columns at the same vertical offset. The other two viewers' handlers
        /// are detached while they are moved, so those moves do not run the reverse sync; finally
        /// reattaches them even if a scroll call throws.
        /// </summary>
        private void primaryScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                _fieldsScrollViewer.ScrollChanged -= new ScrollChangedEventHandler(fieldsScrollViewer_ScrollChanged);
                _foreignScrollViewer.ScrollChanged -= new ScrollChangedEventHandler(foreignScrollViewer_ScrollChanged);
                try
                {
                    // The vertical offset is copied on every ScrollChanged, including changes that
                    // only affect extent or width.
                    _fieldsScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                    _foreignScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                }
                finally
                {
                    _fieldsScrollViewer.ScrollChanged += new ScrollChangedEventHandler(fieldsScrollViewer_ScrollChanged);
                    _foreignScrollViewer.ScrollChanged += new ScrollChangedEventHandler(foreignScrollViewer_ScrollChanged);
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.ScrollChangedPrimaryScrollViewer", ex);
            }
        }

        private void foreignScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                _primaryScrollViewer.ScrollChanged -= new ScrollChangedEventHandler(primaryScrollViewer_ScrollChanged);
                _fieldsScrollViewer.ScrollChanged -= new ScrollChangedEventHandler(fieldsScrollViewer_ScrollChanged);
                try
                {
                    _primaryScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                    _fieldsScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                }
                finally
                {
                    _primaryScrollViewer.ScrollChanged += new ScrollChangedEventHandler(primaryScrollViewer_ScrollChanged);
                    _fieldsScrollViewer.ScrollChanged += new ScrollChangedEventHandler(fieldsScrollViewer_ScrollChanged);
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.ScrollChangedForeignScrollViewer", ex);
            }
        }

        private void fieldsScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                _primaryScrollViewer.ScrollChanged -= new ScrollChangedEventHandler(primaryScrollViewer_ScrollChanged);
                _foreignScrollViewer.ScrollChanged -= new ScrollChangedEventHandler(foreignScrollViewer_ScrollChanged);
                try
                {
                    _primaryScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                    _foreignScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                }
                finally
                {
                    _primaryScrollViewer.ScrollChanged += new ScrollChangedEventHandler(primaryScrollViewer_ScrollChanged);
                    _foreignScrollViewer.ScrollChanged += new ScrollChangedEventHandler(foreignScrollViewer_ScrollChanged);
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.ScrollChangedFieldsScrollViewer", ex);
            }
        }

        /// <summary>
        /// The OK button is enabled only while Validate passes, so this path commits a link that
        /// met all of Validate's rules at its last run.
        /// </summary>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RaiseClosed(true);
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.ClickOkButton", ex);
            }
        }

        /// <summary>
        /// Writes the chosen primary field into the row's key, with the placeholder meaning an
        /// empty side, then tidies the rows and refreshes the lists.
        /// </summary>
        private void pfieldComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox pfield = (ComboBox)sender;
                LinkKey key = (LinkKey)pfield.Tag;
                Field fld = (Field)pfield.SelectedItem;
                // The placeholder is recognised by its label, not by its index.
                if (fld.Name == _emptyValue)
                {
                    key.Primary = string.Empty;
                }
                else
                {
                    key.Primary = fld.Name;
                }
                // Order matters: blank rows are removed first, then AddEmptyKey checks whether all
                // remaining rows are complete, then the lists are rebuilt against the final set of
                // keys.
                CheckEmptyLinkKeys();
                AddEmptyKey();
                // Only the primary lists need rebuilding because only a Primary value changed; a
                // row added by AddEmptyKey already got both lists filled when it was created.
                RefreshPrimaryFieldsLists();
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.SelectionChangedPfieldComboBox", ex);
            }
        }

        /// <summary>
        /// Foreign counterpart of pfieldComboBox_SelectionChanged with the same order of steps.
        /// </summary>
        private void ffieldComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox ffield = (ComboBox)sender;
                LinkKey key = (LinkKey)ffield.Tag;
                Field fld = (Field)ffield.SelectedItem;
                if (fld.Name == _emptyValue)
                {
                    key.Foreign = string.Empty;
                }
                else
                {
                    key.Foreign = fld.Name;
                }
                CheckEmptyLinkKeys();
                AddEmptyKey();
                // Rebuilds the foreign lists only, as only a Foreign value changed.
                RefreshForeignFieldsLists();
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.SelectionChangedFfieldComboBox", ex);
            }
        }

        /// <summary>
        /// The link name follows the text on every keystroke; an empty name disables OK.
        /// </summary>
        private void nameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                _link.Name = _nameTextBox.Text;
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.TextChangedNameTextBox", ex);
            }
        }

        /// <summary>
        /// Maps the chosen description back to a LinkModes value; choosing Lazy is what lets a
        /// function-based link pass Validate.
        /// </summary>
        private void modeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                _link.Mode = XEnum.GetValueByDescription<LinkModes>((string)_modeComboBox.SelectedItem);
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.SelectionChangedModeComboBox", ex);
            }
        }

        private void typeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                _link.Type = XEnum.GetValueByDescription<LinkTypes>((string)_typeComboBox.SelectedItem);
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.SelectionChangedTypeComboBox", ex);
            }
        }

        private void deleteRuleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                _link.DeleteRule = XEnum.GetValueByDescription<LinkRules>((string)_deleteRuleComboBox.SelectedItem);
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.SelectionChangedDeleteRuleComboBox", ex);
            }
        }

        /// <summary>
        /// Any change of foreign source drops all existing parameters, from _link and the UI,
        /// before building new ones, so values chosen for a previous source never carry over.
        /// </summary>
        private void foreignSourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // The three parameter panels and the link's parameters are cleared together to
                // keep rows and parameters aligned.
                _fpnamesStackPanel.Children.Clear();
                _fpvaluesStackPanel.Children.Clear();
                _fparametersStackPanel.Children.Clear();
                _link.ClearParameters();
                if (_foreignSourceComboBox.SelectedItem is Source)
                {
                    // A real source turns the function box off and clears it, which lets the
                    // function rule in Validate pass.
                    _foreignSourceFunctionTextBox.IsEnabled = false;
                    _foreignSourceFunctionTextBox.Text = string.Empty;
                    // Only the source name is stored; ForeignSource looks the object up again by
                    // this name.
                    _link.Source = ((Source)_foreignSourceComboBox.SelectedItem).Name;
                    if (ForeignSource is Source && ((Source)ForeignSource).Parameters.Count > 0)
                    {
                        foreach (SourceParameter item in ((Source)ForeignSource).Parameters)
                        {
                            // One new LinkParameter per source parameter, in the source's order,
                            // each starting without a value, so OK stays disabled until every
                            // value is chosen.
                            LinkParameter lp = new LinkParameter() { Name = item.Name };
                            _link.AddParameter(lp);
                            AddLinkParameter(lp);
                        }
                    }
                }
                else
                {
                    // The user-function entry, or any other non-Source entry, enables the function
                    // box and clears the source name; Validate then requires a function and Lazy
                    // mode.
                    _foreignSourceFunctionTextBox.IsEnabled = true;
                    _link.Source = null;
                }
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.SelectionChangedForeignSourceComboBox", ex);
            }
        }

        /// <summary>
        /// Same three-way vertical sync for the parameter columns, with the other two handlers
        /// detached around the programmatic scrolls.
        /// </summary>
        private void fpnameScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                _fpvalueScrollViewer.ScrollChanged -= new ScrollChangedEventHandler(fpvalueScrollViewer_ScrollChanged);
                _fparametersScrollViewer.ScrollChanged -= new ScrollChangedEventHandler(fparametersScrollViewer_ScrollChanged);
                try
                {
                    _fpvalueScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                    _fparametersScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                }
                finally
                {
                    _fpvalueScrollViewer.ScrollChanged += new ScrollChangedEventHandler(fpvalueScrollViewer_ScrollChanged);
                    _fparametersScrollViewer.ScrollChanged += new ScrollChangedEventHandler(fparametersScrollViewer_ScrollChanged);
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.ScrollChangedFpnameScrollViewer", ex);
            }
        }

        private void fpvalueScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                _fpnameScrollViewer.ScrollChanged -= new ScrollChangedEventHandler(fpnameScrollViewer_ScrollChanged);
                _fparametersScrollViewer.ScrollChanged -= new ScrollChangedEventHandler(fparametersScrollViewer_ScrollChanged);
                try
                {
                    _fpnameScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                    _fparametersScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                }
                finally
                {
                    _fpnameScrollViewer.ScrollChanged += new ScrollChangedEventHandler(fpnameScrollViewer_ScrollChanged);
                    _fparametersScrollViewer.ScrollChanged += new ScrollChangedEventHandler(fparametersScrollViewer_ScrollChanged);
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.ScrollChangedFpvalueScrollViewer", ex);
            }
        }

        private void fparametersScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                _fpnameScrollViewer.ScrollChanged -= new ScrollChangedEventHandler(fpnameScrollViewer_ScrollChanged);
                _fpvalueScrollViewer.ScrollChanged -= new ScrollChangedEventHandler(fpvalueScrollViewer_ScrollChanged);
                try
                {
                    _fpnameScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                    _fpvalueScrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
                }
                finally
                {
                    _fpnameScrollViewer.ScrollChanged += new ScrollChangedEventHandler(fpnameScrollViewer_ScrollChanged);
                    _fpvalueScrollViewer.ScrollChanged += new ScrollChangedEventHandler(fpvalueScrollViewer_ScrollChanged);
                }
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.ScrollChangedFparametersScrollViewer", ex);
            }
        }

        /// <summary>
        /// Stores the chosen value in the row's parameter; the placeholder clears both the value
        /// and the model-parameter flag, which makes Validate fail until a value is chosen.
        /// </summary>
        private void fpvalueComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ComboBox valueComboBox = (ComboBox)sender;
                LinkParameter parameter = (LinkParameter)valueComboBox.Tag;
                FPValue fpvalue = (FPValue)valueComboBox.SelectedItem;
                // Example: choosing "[Year]" stores Value "Year" with IsModelParameter true, since
                // FPValue keeps the bare name and adds brackets only in ToString.
                if (fpvalue.Name == _emptyValue)
                {
                    parameter.Value = string.Empty;
                    parameter.IsModelParameter = false;
                }
                else
                {
                    parameter.Value = fpvalue.Name;
                    parameter.IsModelParameter = fpvalue.IsModelParameter;
                }
                Validate();
            }
            catch (Exception ex)
            {
                Helper.ShowError("LinkWindow.SelectionChangedFpvalueComboBox", ex);
            }
        }
    }
}
