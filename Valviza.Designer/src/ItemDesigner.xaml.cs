/*
 * Draws one entity on a WPF design surface. It shows a draggable header, a tree of the entity's
 * fields, links, sources and target, a collapse button, a right-edge resize handle and context
 * menus that add or remove those parts. Reload rebuilds the tree from the item and re-hooks
 * property-change handlers, while RefreshTree only retitles the nodes that already exist. Mouse
 * and thumb handlers turn gestures into events for subscribers: activation, drag steps, resize,
 * collapse, link-connector moves and deletion. DoDrag, DoDragComplete, DoCollapsing and the
 * link-frame methods let outside code apply those changes to the panel. Most raisers stay silent
 * while SuspendEvents is in effect, and a static counter shared by all panels keeps the last
 * activated one on top.
 */
using System;
using System.ComponentModel;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CoreException = pelterel.CoreException;

namespace pelterel.Valviza.Design
{
	/// <summary>
	///     Панель сущности.
	/// </summary>
	public partial class ItemDesigner : UserControl
	{
		#region Опции

		/// <summary>
		/// Tags stored on the two group nodes of the tree. SelectedElement, UpdateNode and the
		/// expand handler recognise a group node by comparing its tag with these strings.
		/// </summary>
		private static string FieldsTag = "Fields";
		private static string SourcesTag = "Sources";
		/// <summary>
		/// The target node always carries this string as its tag rather than the Target object,
		/// because the item may have no target. Code that needs the object reads _item.Target when
		/// it finds this tag.
		/// </summary>
		internal static string TargetTag = "Target";

		#endregion

		#region Верхний Z-индекс

		/// <summary>
		/// Shared by every ItemDesigner instance. Each activation raises it by one and gives the
		/// new value to the activated panel, so the most recently activated panel has the highest
		/// Z-index. Example: three panels activated in turn, starting from 1, get 2, 3 and 4.
		/// </summary>
		internal static int TopZIndex = 1;

		#endregion

		#region Секторы коннекторов связей

		// 0 - сектор не определен
		internal const byte SECTOR_TOP = 1;
		internal const byte SECTOR_RIGHT = 2;
		internal const byte SECTOR_BOTTOM = 3;
		internal const byte SECTOR_LEFT = 4;

		#endregion

		#region Поля

		/// <summary>
		/// Set after the first Reload in this_Loaded, so later Loaded events do not rebuild the
		/// tree again.
		/// </summary>
		private bool _isloaded;
		private Item _item;
		/// <summary>
		/// True between DragStarted and DragCompleted of the header thumb. DoDragPreview forwards
		/// drag steps only while it is set.
		/// </summary>
		private bool _dragstarted;
		/// <summary>
		/// Set by any DragDelta. If it is still false at DragCompleted, the thumb was pressed and
		/// released without moving.
		/// </summary>
		private bool _dragcompleted;
		/// <summary>
		/// While true, most Raise methods return without raising and most mouse handlers skip their
		/// work. Only SuspendEvents and ResumeEvents change it.
		/// </summary>
		private bool _suspendedEvents;

		#endregion

		#region Сущность

		/// <summary>
		///     Сущность.
		/// </summary>
		internal Item Item
		{
			get { return _item; }
		}

		#endregion

		#region Z-индекс

		/// <summary>
		///     Z-индекс.
		/// </summary>
		private int ZIndex
		{
			// Returns the shared counter, not this panel's own Z-index, so ZIndex += 1 in Activate
			// starts from the top value across all panels.
			get { return TopZIndex; }
			set
			{
				// Writes the value into the item's design as well as into the shared counter, so
				// the stacking order is kept with the model.
				if (_item != null)
					_item.Design.ZIndex = value;
				TopZIndex = value;
			}
		}

		#endregion

		#region Приостановленность событий

		/// <summary>
		///     Приостановленность событий.
		/// </summary>
		public bool SuspendedEvents
		{
			get { return _suspendedEvents; }
		}

		#endregion

		#region Состояние выделенности

		/// <summary>
		///     Состояние выделенности.
		/// </summary>
		internal bool IsSelected
		{
			// Selection has no flag of its own. The visibility of the active frame is the state,
			// and Select and ClearSelection change it.
			get { return activeRectangle.Visibility == Visibility.Visible; }
		}

		#endregion

		#region Возможность изменения размеров

		/// <summary>
		///     Состояние возможности изменения размеров.
		/// </summary>
		internal bool CanResize
		{
			// Resizing is switched on and off by enabling the right-edge handle itself. The tree's
			// mouse handlers disable it while a link connector is dragged and enable it again on
			// release.
			get { return rightResizeRectangle.IsEnabled; }
			set { rightResizeRectangle.IsEnabled = value; }
		}

		#endregion

		#region Состояние выделенности элемента "Поля"

		/// <summary>
		///     Состояние выделенности элемента "Поля".
		/// </summary>
		internal bool IsFieldsSelected
		{
			// SelectedElement returns the node's tag, so a group node is recognised by its string
			// tag.
			get { return SelectedElement is string && (string) SelectedElement == FieldsTag; }
		}

		#endregion

		#region Состояние выделенности поля

		/// <summary>
		///     Состояние выделенности поля.
		/// </summary>
		internal bool IsFieldSelected
		{
			get { return SelectedElement is Field; }
		}

		#endregion

		#region Состояние выделенности ссылки

		/// <summary>
		///     Состояние выделенности ссылки.
		/// </summary>
		internal bool IsLinkSelected
		{
			get { return SelectedElement is Link; }
		}

		#endregion

		#region Состояние выделенности элемента "Источники"

		/// <summary>
		///     Состояние выделенности элемента "Источники".
		/// </summary>
		internal bool IsSourcesSelected
		{
			get { return SelectedElement is string && (string) SelectedElement == SourcesTag; }
		}

		#endregion

		#region Состояние выделенности источника

		/// <summary>
		///     Состояние выделенности источника.
		/// </summary>
		internal bool IsSourceSelected
		{
			get { return SelectedElement is Source; }
		}

		#endregion

		#region Состояние выделенности приемника

		/// <summary>
		///     Состояние выделенности приемника.
		/// </summary>
		internal bool IsTargetSelected
		{
			get
			{
				// SelectedElement
				bool selected = SelectedElement is Target;
				// Хак для нового приемника
				if (!selected)
				{
					// When the target node is selected but the item has no target, SelectedElement
					// yields null. The node's tag is therefore checked directly so the target node
					// is still recognised.
					TreeViewItem treeViewItem = contentTreeView.SelectedItem as TreeViewItem;
					selected = treeViewItem != null &&
					       (treeViewItem.Tag is string && (string) treeViewItem.Tag == TargetTag);
				}
				return selected;
			}
		}

		#endregion

		#region Туннельный таймер

		/// <summary>
		/// Started by ShowStopLink and stopped by HideStartLink or HideStopLink. It is a
		/// System.Timers.Timer, so Elapsed runs on a pool thread rather than the UI thread.
		/// </summary>
		private Timer _autoLinkChangeViewTimer = new Timer(500);

		#endregion

		#region Выделенный элемент

		/// <summary>
		///     Выделенный элемент.
		/// </summary>
		internal object SelectedElement
		{
			get
			{
				object element;
				// Returns _item.Target for the target node (null when there is none), the tag
				// string for a group node, the model object for a field, link or source node, and
				// null when nothing is selected.
				TreeViewItem s = contentTreeView.SelectedItem as TreeViewItem;
				if (s != null)
				{
					if (s.Tag is string && (string) s.Tag == TargetTag)
						element = _item.Target;
					else
						element = s.Tag;
				}
				else
					element = null;
				return element;
			}
		}

		#endregion

		#region Состояние присутствия размера

		/// <summary>
		///     Состояние присутствия размера.
		/// </summary>
		public bool HaveSize
		{
			get { return RenderSize.Width != 0 && RenderSize.Width != Double.NaN && RenderSize.Height != 0 && RenderSize.Height != Double.NaN; }
		}

		#endregion

		#region Событие "DragDelta"

		/// <summary>
		/// Carries the horizontal and vertical offsets of one thumb drag step to ItemDragDelta
		/// subscribers.
		/// </summary>
		internal class DragDeltaEventArgs : EventArgs
		{
			#region Изменение местоположения по горизонтали

			internal double HChange { get; private set; }

			#endregion

			#region Изменение местоположения по вертикали

			internal double VChange { get; private set; }

			#endregion

			#region Конструктор

			internal DragDeltaEventArgs(double hchange, double vchange)
			{
				HChange = hchange;
				VChange = vchange;
			}

			#endregion
		}

		internal event EventHandler<MouseEventArgs> ItemMouseMove;
		internal event EventHandler ItemActivate;
		internal event EventHandler<DragDeltaEventArgs> ItemDragDelta;
		internal event EventHandler ItemDragComplete;
		internal event EventHandler ItemResizeComplete;

		#endregion

		#region Событие "ItemCollapsing"

		/// <summary>
		/// IsCollapsed holds the requested state. RaiseItemCollapsing fills it with the opposite of
		/// the current one.
		/// </summary>
		internal class CollapsingEventArgs : EventArgs
		{
			#region В свернутом состоянии

			internal bool IsCollapsed { get; private set; }

			#endregion

			#region Конструктор

			internal CollapsingEventArgs(bool isCollapsed)
			{
				IsCollapsed = isCollapsed;
			}

			#endregion
		}

		internal event EventHandler<CollapsingEventArgs> ItemCollapsing;

		#endregion

		#region Событие "ElementSelected"

		internal class ElementSelectedEventArgs : EventArgs
		{
			#region Выделенный элемент

			internal IDesignedType Element { get; private set; }

			#endregion

			#region Конструктор

			internal ElementSelectedEventArgs(IDesignedType element)
			{
				Element = element;
			}

			#endregion
		}

		internal event EventHandler<ElementSelectedEventArgs> ElementSelected;

		#endregion

		#region События "LinkConnector"

		internal event EventHandler<MouseEventArgs> LinkConnectorMove;
		internal event EventHandler<MouseEventArgs> LinkConnectorStop;

		#endregion

		#region Событие "ItemDelete"

		internal event EventHandler ItemDelete;

		#endregion

		#region Событие "LinkDelete"

		internal class DeleteLinkEventArgs : EventArgs
		{
			#region Ссылка

			internal Link Link { get; private set; }

			#endregion

			#region Конструктор

			internal DeleteLinkEventArgs(Link link)
			{
				Link = link;
			}

			#endregion
		}

		internal event EventHandler<DeleteLinkEventArgs> LinkDeleted;

		#endregion

		#region Событие "TreeItemSelected"

		internal class TreeItemSelectedEventArgs : EventArgs
		{
			#region Выделенный элемент

			internal TreeViewItem Item { get; private set; }

			#endregion

			#region Конструктор

			internal TreeItemSelectedEventArgs(TreeViewItem item)
			{
				Item = item;
			}

			#endregion
		}

		internal event EventHandler<TreeItemSelectedEventArgs> TreeItemSelected;

		#endregion

		#region Конструктор

		public ItemDesigner(Item item)
		{
			// The item must be non-empty. The panel keeps this reference for its whole life and
			// reads and changes the model through _item.
			CoreException.CheckEmpty("item", item);

			_item = item;
			InitializeComponent();

			// The Elapsed handler is attached once, here. Only the link-frame methods start and
			// stop the timer.
			_autoLinkChangeViewTimer.Elapsed += autoLinkChangeViewTimer_Elapsed;
		}

		#endregion

		#region Приостановить события

		/// <summary>
		/// Suspension is a single flag, not a counter: one ResumeEvents undoes any number of
		/// SuspendEvents calls.
		/// </summary>
		internal void SuspendEvents()
		{
			_suspendedEvents = true;
		}

		#endregion

		#region Возобновить события

		internal void ResumeEvents()
		{
			_suspendedEvents = false;
		}

		#endregion

		#region Вызвать событие "Выделен элемент"

		/// <summary>
		/// This raiser, like RaiseTreeItemSelected, RaiseItemDelete and RaiseLinkDeleted, fires
		/// even while events are suspended.
		/// </summary>
		private void RaiseElementSelected(IDesignedType element)
		{
			if (ElementSelected != null)
				ElementSelected(this, new ElementSelectedEventArgs(element));
		}

		#endregion

		#region Вызвать событие "Мышь перемещается сущностью"

		private void RaiseItemMouseMove(MouseEventArgs args)
		{
			if (!_suspendedEvents)
				if (ItemMouseMove != null)
					ItemMouseMove(this, args);
		}

		#endregion

		#region Вызвать событие "Сущность активизируется"

		private void RaiseItemActivate()
		{
			if (!_suspendedEvents)
				if (ItemActivate != null)
					ItemActivate(this, EventArgs.Empty);
		}

		#endregion

		#region Вызвать событие "Сущность перетаскивается"

		private void RaiseItemDragDelta(double hchange, double vchange)
		{
			if (!_suspendedEvents)
				if (ItemDragDelta != null)
					ItemDragDelta(this, new DragDeltaEventArgs(hchange, vchange));
		}

		#endregion

		#region Вызвать событие "Перетаскивание сущности завершено"

		private void RaiseItemDragComplete()
		{
			if (!_suspendedEvents)
				if (ItemDragComplete != null)
					ItemDragComplete(this, EventArgs.Empty);
		}

		#endregion

		#region Вызвать событие "Изменения размеров сущности завершены"

		private void RaiseItemResizeComplete()
		{
			if (!_suspendedEvents)
				if (ItemResizeComplete != null)
					ItemResizeComplete(this, EventArgs.Empty);
		}

		#endregion

		#region Вызвать событие "Выделен элемент дерева"

		private void RaiseTreeItemSelected(TreeViewItem item)
		{
			if (TreeItemSelected != null)
				TreeItemSelected(this, new TreeItemSelectedEventArgs(item));
		}

		#endregion

		#region Вызвать событие "Сущность сворачивается"

		private void RaiseItemCollapsing()
		{
			// Requests the opposite of the saved collapsed state. The panel itself changes only
			// when DoCollapsing is later called with a value.
			if (!_suspendedEvents)
				if (ItemCollapsing != null)
					ItemCollapsing(this, new CollapsingEventArgs(!_item.Design.IsCollapsed));
		}

		#endregion

		#region Вызвать событие "Перемещение по связям в дереве"

		private void RaiseLinkConnectorMove(MouseEventArgs args)
		{
			if (!_suspendedEvents)
				if (LinkConnectorMove != null)
					LinkConnectorMove(this, args);
		}

		#endregion

		#region Вызвать событие "Остановка перемещения по связям в дереве"

		private void RaiseLinkConnectorStop(MouseEventArgs args)
		{
			if (!_suspendedEvents)
				if (LinkConnectorStop != null)
					LinkConnectorStop(this, args);
		}

		#endregion

		#region Вызвать событие "Сущность удаляется"

		private void RaiseItemDelete()
		{
			if (ItemDelete != null)
				ItemDelete(this, EventArgs.Empty);
		}

		#endregion

		#region Вызвать событие "Ссылка удаляется"

		private void RaiseLinkDeleted(Link link)
		{
			if (LinkDeleted != null)
				LinkDeleted(this, new DeleteLinkEventArgs(link));
		}

		#endregion

		#region Показать стартовую связь

		internal void ShowStartLink()
		{
			linkstartRectangle.Visibility = Visibility.Visible;
		}

		#endregion

		#region Скрыть стартовую связь

		internal void HideStartLink()
		{
			linkstartRectangle.Visibility = Visibility.Hidden;

			// Stopping the timer together with hiding the start frame ends the blinking, so ticks
			// stop swapping the frames.
			_autoLinkChangeViewTimer.Stop();
		}

		#endregion

		#region Показать конечную связь

		internal void ShowStopLink()
		{
			// If the start frame is showing when the stop frame is requested, the timer takes over
			// and the two frames blink in turn instead of showing together.
			if (linkstartRectangle.Visibility == Visibility.Visible)
			{
				linkstartRectangle.Visibility = Visibility.Hidden;
				// Запустить таймер для отобраения связи
				if (!_autoLinkChangeViewTimer.Enabled)
					_autoLinkChangeViewTimer.Start();
			}
			linkstopRectangle.Visibility = Visibility.Visible;
		}

		#endregion

		#region Скрыть конечную связь

		internal void HideStopLink()
		{
			// A running timer means ShowStopLink started the blinking. The start frame is restored
			// and the timer stopped before the stop frame is hidden, so only the start frame stays
			// visible.
			if (_autoLinkChangeViewTimer.Enabled)
			{
				linkstartRectangle.Visibility = Visibility.Visible;
				// Остановить таймер для отобраения связи
				_autoLinkChangeViewTimer.Stop();
			}
			linkstopRectangle.Visibility = Visibility.Hidden;
		}

		#endregion

		#region Удалить ссылку

		public void DeleteLink(Link link)
		{
			try
			{
				// A null link, for example a menu tag that is not a Link, returns without asking.
				if (link == null)
					return;

				// The default button is No, so only an explicit Yes deletes.
				if (MessageBox.Show(XString.Values("Вы действительно хотите удалить ссылочное поле '{0}'?", link.Name),
				                    "Удаление ссылочного поля", MessageBoxButton.YesNo, MessageBoxImage.Question,
				                    MessageBoxResult.No) != MessageBoxResult.Yes)
					return;

				// Order: remove from the model, rebuild the tree so the link node disappears, then
				// tell subscribers which link was removed. Any exception is shown in a dialog
				// instead of propagating.
				_item.RemoveLink(link);

				Reload();

				RaiseLinkDeleted(link);
			}
			catch (Exception ex)
			{
				Helper.ShowError("Удаление связи из сущности", ex);
			}
		}

		#endregion

		#region Активировать

		public void Activate()
		{
			// ZIndex += 1 reads the shared counter, adds one and stores the result in the counter
			// and the design; the same value becomes this panel's Panel.ZIndex. Example: a counter
			// of 4 gives the panel Z-index 5.
			SetValue(Panel.ZIndexProperty, ZIndex += 1);
			Select();
			// ItemActivate is raised on every activation, subject to suspension, even if the panel
			// was already selected.
			RaiseItemActivate();
		}

		#endregion

		#region Выделить

		/// <summary>
		///     Выделить.
		/// </summary>
		internal void Select()
		{
			activeRectangle.Visibility = Visibility.Visible;
		}

		#endregion

		#region Снять выделение

		/// <summary>
		///     Снять выделение.
		/// </summary>
		internal void ClearSelection()
		{
			activeRectangle.Visibility = Visibility.Hidden;
		}

		#endregion

		#region Дезактивировать

		/// <summary>
		/// Only hides the selection frame; the Z-index stays as the last activation left it.
		/// </summary>
		internal void Deactivate()
		{
			ClearSelection();
		}

		#endregion

		#region Новый узел

		private TreeViewItem NewNode(object item, object tag)
		{
			TreeViewItem node;

			// Builds the target node when the item is a Target, or when no target exists and the
			// tag names the target. In the second case GetTargetTreeItemTitle receives null and
			// the title has no type part.
			if (item is Target || (item == null && tag is string && (string) tag == TargetTag))
				node = NewNode(GetTargetTreeItemTitle((Target) item), TargetTag, false, null, null);
			else
			{
				// Every other kind needs a non-empty item. Strings select one of the two group
				// nodes, model objects become leaf nodes without expand handlers, and any other
				// string or type throws a CoreException.
				CoreException.CheckEmpty("item", item);

				if (item is string)
				{
					// Group nodes take their starting expanded state from the item's design and
					// report later changes through treeitem_ExpandChanged.
					if (item.Equals(FieldsTag))
						node = NewNode(GetFieldsTreeItemTitle(), FieldsTag, _item.Design.IsFieldsExpanded,
						               treeitem_ExpandChanged, treeitem_ExpandChanged);
					else if (item.Equals(SourcesTag))
						node = NewNode(GetSourcesTreeItemTitle(), SourcesTag, _item.Design.IsSourcesExpanded,
						               treeitem_ExpandChanged, treeitem_ExpandChanged);
					else
						throw new CoreException(XString.Values("Неопределенное значение элемента дерева '{0}'.", item));
				}
				else if (item is Field)
					node = NewNode(GetFieldTreeItemTitle((Field) item), item, false, null, null);
				else if (item is Link)
					node = NewNode(GetLinkTreeItemTitle((Link) item), item, false, null, null);
				else if (item is Source)
					node = NewNode(GetSourceTreeItemTitle((Source) item), item, false, null, null);
				else
					throw new CoreException(XString.Values("Неопределенный тип элемента дерева '{0}'.", item.GetType().FullName));
			}
			return node;
		}

		#endregion

		#region Новый узел

		private TreeViewItem NewNode(object header, object tag, bool isExpanded, RoutedEventHandler onCollapsed, RoutedEventHandler onExpanded)
		{
			TreeViewItem element = new TreeViewItem();
			element.Header = header;
			element.Tag = tag;

			// The saved IsFieldsExpanded and IsSourcesExpanded flags are applied before the
			// handlers are attached, so setting them stores nothing.
			element.IsExpanded = isExpanded;
			if (onCollapsed != null)
				element.Collapsed += onCollapsed;
			if (onExpanded != null)
				element.Expanded += onExpanded;

			return element;
		}

		#endregion

		#region Обновить узел

		/// <summary>
		///     Обновить узел.
		/// </summary>
		/// <param name="node"> Узел дерева представления. </param>
		private void UpdateNode(TreeViewItem node)
		{
			// Retitles a node in place and leaves its expansion, selection and children as they
			// are. A null node is ignored; unknown tags throw, with the same cases as NewNode.
			if (node != null)
			{
				if (node.Tag is Field)
				{
					node.Header = GetFieldTreeItemTitle((Field) node.Tag);
				}
				else if (node.Tag is Link)
				{
					node.Header = GetLinkTreeItemTitle((Link) node.Tag);
				}
				else if (node.Tag is Source)
				{
					node.Header = GetSourceTreeItemTitle((Source) node.Tag);
				}
				else if (node.Tag is string && (string) node.Tag == TargetTag)
				{
					// The target node is retitled from the item's current target, so adding or
					// clearing the target shows up even though the tag stays the string.
					node.Header = GetTargetTreeItemTitle(_item.Target);
				}
				else if (node.Tag is string)
				{
					if (node.Tag.Equals(FieldsTag))
						node.Header = GetFieldsTreeItemTitle();
					else if (node.Tag.Equals(SourcesTag))
						node.Header = GetSourcesTreeItemTitle();
					else
						throw new CoreException(XString.Values("Неопределенный тип элемента дерева '{0}'.",
						                                       node.Tag.GetType().FullName));
				}
				else if (node.Tag == null)
					throw new CoreException(XString.Values("Неопределенный элемента дерева '{0}'.", node.Name));
				else
					throw new CoreException(XString.Values("Неопределенный тип элемента дерева '{0}'.",
					                                       node.Tag.GetType().FullName));
			}
		}

		#endregion

		#region Get...

		private object GetFieldsTreeItemTitle()
		{
			// The count covers only _item.Fields, although Reload also puts the links under this
			// node.
			return new TextBlock {Text = XString.Values("Fields ({0})", _item.Fields.Count), FontWeight = FontWeights.Bold};
		}

		private object GetSourcesTreeItemTitle()
		{
			return new TextBlock {Text = XString.Values("Sources ({0})", _item.Sources.Count), FontWeight = FontWeights.Bold};
		}

		private object GetFieldTreeItemTitle(Field element)
		{
			TextBlock textBlock = new TextBlock();
			textBlock.Text = XString.Values("{0} {{1}}", element.Name, element.Type);
			// Key fields are shown in bold.
			if (element.IsKey)
				textBlock.FontWeight = FontWeights.Bold;
			else
				textBlock.FontWeight = FontWeights.Normal;
			return textBlock;
		}

		private object GetLinkTreeItemTitle(Link element)
		{
			// Links are underlined, which sets them apart from the plain fields in the same group.
			return new TextBlock {Text = XString.Values("[{0}] {{1}}", element.Name, element.Foreign), FontWeight = FontWeights.Normal, TextDecorations = TextDecorations.Underline};
		}

		private string GetSourceTreeItemTitle(Source element)
		{
			return XString.Values("{0} {{1}}", element.V_Name, element.Type);
		}

		private object GetTargetTreeItemTitle(Target element)
		{
			// With no target the title is only the word, without a type part.
			return new TextBlock {Text = XString.Values("Target{0}", element != null ? XString.Values(" {{0}}", element.Type) : ""), FontWeight = FontWeights.Bold};
		}

		#endregion

		#region Перезагрузить

		internal void Reload()
		{
			try
			{
				ViewHeader();

				// Handlers are removed from the old nodes before clearing. The model objects
				// outlive the nodes, so without this step every Reload would add another
				// subscription and itemPropertyChanged would run once more per earlier reload.
				ChangePropertyChangedEventHandlers(contentTreeView.Items, true);
				// Очистить
				contentTreeView.Items.Clear();

				// Элемент "Поля"
				TreeViewItem fullNode = NewNode(FieldsTag, FieldsTag);
				// Fields come first and links after them, both under the Fields group. Sources go
				// under the second group, and the target node is last at the top level.
				foreach (Field field in _item.Fields)
				{
					fullNode.Items.Add(NewNode(field, field));
				}
				foreach (Link link in _item.Links)
				{
					fullNode.Items.Add(NewNode(link, link));
				}
				contentTreeView.Items.Add(fullNode);

				// Элемент "Источники"
				fullNode = NewNode(SourcesTag, SourcesTag);
				foreach (Source source in _item.Sources)
				{
					fullNode.Items.Add(NewNode(source, source));
				}
				contentTreeView.Items.Add(fullNode);

				// Элемент "Приемник"
				contentTreeView.Items.Add(NewNode(_item.Target, TargetTag));

				// Subscribes only after the whole tree is built, so each object in the new tree
				// gets the handler.
				ChangePropertyChangedEventHandlers(contentTreeView.Items, false);
				// Every rebuild reapplies the saved collapsed state, so the content area matches
				// the design.
				CheckCollapsed();
			}
			catch (Exception ex)
			{
				// Errors are shown here and not passed on, so callers such as DeleteLink carry on
				// after a failed reload.
				Helper.ShowError("Загрузка панели сущности", ex);
			}
		}

		private void ChangePropertyChangedEventHandlers(ItemCollection items, bool clear)
		{
			if (items != null)
			{
				// Walks the tree recursively. A node whose tag notifies is subscribed or
				// unsubscribed directly. The target node, whose tag is a string, is handled
				// through _item.Target when a target exists.
				foreach (TreeViewItem treeViewItem in items)
				{
					if (treeViewItem != null)
					{
						if (treeViewItem.Tag is INotifyPropertyChanged)
						{
							if (clear)
								(treeViewItem.Tag as INotifyPropertyChanged).PropertyChanged -= itemPropertyChanged;
							else
								(treeViewItem.Tag as INotifyPropertyChanged).PropertyChanged += itemPropertyChanged;
						}
						if (treeViewItem.Tag is string && (string) treeViewItem.Tag == TargetTag && _item.Target != null)
						{
							if (clear)
								(_item.Target as INotifyPropertyChanged).PropertyChanged -= itemPropertyChanged;
							else
								(_item.Target as INotifyPropertyChanged).PropertyChanged += itemPropertyChanged;
						}
						ChangePropertyChangedEventHandlers(treeViewItem.Items, clear);
					}
				}
			}
		}

		#endregion

		#region Проверить свернутость

		private void CheckCollapsed()
		{
			// The saved design flag decides the view, and both branches write it back.
			if (_item.Design.IsCollapsed)
				CollapseView();
			else
				ExpandView();
		}

		#endregion

		#region Развернуть

		private void ExpandView()
		{
			_item.Design.IsCollapsed = false;
			contentGrid.Visibility = Visibility.Visible;
			// Pack URIs point at images inside the designer assembly. The icon and tooltip show
			// the action a click will take, here collapsing.
			collapsedImage.Source = new BitmapImage(new Uri("/Valviza.Designer;component/Images/Collapse_16x16.png", UriKind.Relative));
			collapsedImage.ToolTip = "Свернуть";
		}

		#endregion

		#region Свернуть

		private void CollapseView()
		{
			_item.Design.IsCollapsed = true;
			// Collapsing hides only the content grid; the header and its button stay visible.
			contentGrid.Visibility = Visibility.Collapsed;
			collapsedImage.Source = new BitmapImage(new Uri("/Valviza.Designer;component/Images/Expand_16x16.png", UriKind.Relative));
			collapsedImage.ToolTip = "Развернуть";
		}

		#endregion

		#region Перетащить

		internal void DoDrag(double hchange, double vchange)
		{
			// Margin
			dragRectangle.Visibility = Visibility.Visible;
			// Left and top move by the step while right and bottom move by its negative, so the
			// thumb shifts without changing size. Example: margins 0,0,0,0 with a step of 10 right
			// and 5 up give 10,-5,-10,5.
			double l = itemThumb.Margin.Left + hchange;
			double t = itemThumb.Margin.Top + vchange;
			double r = itemThumb.Margin.Right - hchange;
			double b = itemThumb.Margin.Bottom - vchange;
			// The drag rectangle gets the same margins and is made visible to show where the panel
			// is being moved. The control's own Margin changes only in DoDragComplete.
			dragRectangle.Margin = new Thickness(l, t, r, b);
			itemThumb.Margin = new Thickness(l, t, r, b);
		}
		
		#endregion

		#region Перетащить предварительно

		internal void DoDragPreview(double hchange, double vchange)
		{
			// Steps are forwarded only between DragStarted and DragCompleted. The panel does not
			// move itself here; it only reports the step.
			if (_dragstarted)
				RaiseItemDragDelta(hchange, vchange);
		}

		#endregion

		#region Закончить перетаскивание

		internal void DoDragComplete()
		{
			// Margin
			double l = Margin.Left + dragRectangle.Margin.Left;
			// Adds the accumulated drag offset to the control's margin, then resets both offsets
			// to zero so the next drag starts fresh. Left is kept at least 5 and top at least 15.
			// Example: left margin 20 and a drag offset of -30 give -10, which is raised to 5.
			if (l < 5)
				l = 5;
			double r = Margin.Right + dragRectangle.Margin.Right;
			double t = Margin.Top + dragRectangle.Margin.Top;
			if (t < 15)
				t = 15;
			double b = Margin.Bottom + dragRectangle.Margin.Bottom;
			dragRectangle.Visibility = Visibility.Collapsed;
			Margin = new Thickness(l, t, r, b);
			// Design.Item
			_item.Design.Left = Margin.Left;
			_item.Design.Top = Margin.Top;
			_item.Design.Right = Margin.Right;
			_item.Design.Bottom = Margin.Bottom;
			itemThumb.Margin = new Thickness(0, 0, 0, 0);
			dragRectangle.Margin = new Thickness(0, 0, 0, 0);
		}

		#endregion

		#region Сворачивание

		internal void DoCollapsing(bool isCollapsed)
		{
			// Stores the requested state and reapplies it through CheckCollapsed, which updates
			// both the content area and the button image.
			_item.Design.IsCollapsed = isCollapsed;

			CheckCollapsed();
		}

		#endregion

		#region Новый пункт меню

		private MenuItem NewMenuItem(string header, object tag, RoutedEventHandler onClick)
		{
			MenuItem menu = new MenuItem();

			menu.Header = header;
			menu.Tag = tag;
			// A menu item without a click handler is shown disabled.
			if (onClick != null)
				menu.Click += onClick;
			else
				menu.IsEnabled = false;

			return menu;
		}

		#endregion

		#region Получить выделенный узел

		private TreeViewItem GetTreeViewItemClicked(FrameworkElement sender, TreeView treeView)
		{
			// Maps the sender's top-left corner into tree coordinates and hit-tests there, then
			// walks visual parents up to the nearest TreeViewItem, so a click on a node's text
			// resolves to the node. Returns null when the hit is outside every node.
			Point p = sender.TranslatePoint(new Point(0, 0), treeView);
			DependencyObject dpo = treeView.InputHitTest(p) as DependencyObject;

			while (dpo != null && !(dpo is TreeViewItem))
				dpo = VisualTreeHelper.GetParent(dpo);

			return dpo as TreeViewItem;
		}

		#endregion

		#region Показать заголовок

		internal void ViewHeader()
		{
			// The header text is the item's name and is refreshed at each Reload.
			headerTextBlock.Text = _item.Name;
		}

		#endregion

		#region Обновить схему данных

		internal void RefreshTree()
		{
			// Unlike Reload, this only refreshes titles. Nodes are not created for added objects
			// or dropped for removed ones.
			if (contentTreeView != null)
				RefreshTree(contentTreeView.Items);
		}

		private void RefreshTree(ItemCollection items)
		{
			if (items != null)
			{
				foreach (TreeViewItem item in items)
				{
					UpdateNode(item);
					RefreshTree(item.Items);
				}
			}
		}

		#endregion

		#region Очистить выделение элементы 'Поля'

		/// <summary>
		/// Resets the background of the direct children of the Fields group only.
		/// </summary>
		internal void ClearHighlightFields()
		{
			// Элемент "Поля"
			foreach (TreeViewItem fullNode in contentTreeView.Items)
				if (fullNode.Tag is string && (string) fullNode.Tag == FieldsTag)
					foreach (TreeViewItem node in fullNode.Items)
						node.Background = Brushes.Transparent;
		}

		#endregion

		#region Выделить поля связи

		internal void HighlightLinkFields(Link link)
		{
			// A link without keys highlights nothing.
			if (link.Keys.Count > 0)
			{
				// The key column to match depends on this item's side. When this item's name
				// equals the link's Primary, field names are compared with each key's Primary,
				// otherwise with its Foreign. Example: Primary "Order", key Primary "Id", Foreign
				// "OrderId": Id lights up in Order and OrderId in the other item.
				bool isThisPrimary = Item.Name == link.Primary;
				// Элемент "Поля"
				foreach (TreeViewItem fullNode in contentTreeView.Items)
					if (fullNode.Tag is string && (string) fullNode.Tag == FieldsTag)
						foreach (TreeViewItem node in fullNode.Items)
							if (node.Tag is Field)
								foreach (LinkKey key in link.Keys)
								{
									if (isThisPrimary && ((Field) node.Tag).Name == key.Primary ||
									    !isThisPrimary && ((Field) node.Tag).Name == key.Foreign)
									{
										// A matching node is deselected and coloured, and break
										// ends the key loop at the first matching key.
										node.IsSelected = false;
										node.Background = Brushes.YellowGreen;
										break;
									}
								}
			}
		}

		#endregion

		#region Перетаскивание — начало

		private void itemThumb_DragStarted(object sender, DragStartedEventArgs e)
		{
			try
			{
				if (!_suspendedEvents)
				{
					// Starting a drag activates an unselected panel, points the thumb's
					// DataContext at the drag rectangle, clears any tree selection and reports the
					// item itself as the selected element.
					if (!IsSelected)
						Activate();

					itemThumb.DataContext = dragRectangle;

					_dragstarted = true;
					// Снять выделение с дерева
					if (contentTreeView.SelectedItem != null)
						((TreeViewItem) contentTreeView.SelectedItem).IsSelected = false;
					// Событие
					RaiseElementSelected(_item);
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Начало перетаскивания панели сущности", ex);
			}
		}

		#endregion

		#region Перетаскивание

		private void itemThumb_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
		{
			try
			{
				if (!_suspendedEvents)
				{
					// Any step marks the gesture as a real drag, so DragCompleted does not treat
					// it as a click.
					_dragcompleted = true;
					DoDragPreview(e.HorizontalChange, e.VerticalChange);
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Перетаскивание панели сущности", ex);
			}
		}

		#endregion

		#region Перетаскивание — конец

		private void itemThumb_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			try
			{
				if (!_suspendedEvents)
				{
					// Событие
					_dragstarted = false;
					// A press and release with no step in between raises ItemActivate again, so a
					// plain click on the header is reported as activation. The flag is then reset
					// for the next gesture.
					RaiseItemDragComplete();
					// Событие
					if (!_dragcompleted)
						RaiseItemActivate();
					_dragcompleted = false;
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Завершение перетаскивания сущности", ex);
			}
		}

		#endregion

		#region Нажатие на элементе дерева

		private void contentTreeView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				if (!_suspendedEvents)
				{
					// The preview event runs before the tree handles the press, so the panel comes
					// to the front first. The node under the pointer is then selected explicitly,
					// right-clicks included, and reported through TreeItemSelected.
					Activate();

					// TreeView
					TreeViewItem sourceTreeViewItem = GetTreeViewItemClicked((FrameworkElement) e.OriginalSource, contentTreeView);
					if (sourceTreeViewItem != null)
					{
						sourceTreeViewItem.IsSelected = true;
						// Событие
						RaiseTreeItemSelected(sourceTreeViewItem);
					}
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Нажатие на дереве элементов", ex);
			}
		}

		#endregion

		#region Загрузкаа панели

		private void this_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				// Loaded can fire more than once for the same WPF control. The flag limits Reload
				// to the first time it fires while events are not suspended.
				if (!_isloaded && !_suspendedEvents)
				{
					Reload();

					_isloaded = true;
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Загрузка панели сущности", ex);
			}
		}

		#endregion

		#region Нажатие на кнопке схлопывания панели

		private void collapsedImage_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				if (!_suspendedEvents)
				{
					// A click on an unselected panel activates it and reports the item. Only a
					// left-button press then asks for a collapse toggle.
					if (!IsSelected)
					{
						Activate();
						// Событие
						RaiseElementSelected(_item);
					}

					// Зажата кнопка
					if (e.LeftButton == MouseButtonState.Pressed)
						RaiseItemCollapsing();
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Нажатие на кнопку схлопывания панели", ex);
			}
		}

		#endregion

		#region Начало изменения размеров панели (right)

		private void rightResizeRectangle_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				if (!_suspendedEvents)
				{
					Activate();
					// Событие
					RaiseElementSelected(_item);
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Начало изменения размеров панели (right)", ex);
			}
		}

		#endregion

		#region Изменение размеров панели (right)

		private void rightResizeRectangle_MouseMove(object sender, MouseEventArgs e)
		{
			try
			{
				if (!_suspendedEvents && e.LeftButton == MouseButtonState.Pressed)
				{
					// Инструмент
					Rectangle rectangle = (Rectangle) sender;
					// Capturing the mouse keeps MouseMove arriving after the pointer leaves the
					// thin handle. The pointer's X relative to this control becomes the new width;
					// values that are not positive are ignored. Example: a pointer at 240 sets
					// Width to 240.
					rectangle.CaptureMouse();
					// Позиция по горизонтали
					double x = e.GetPosition(this).X;
					// Ширина
					if (x > 0)
						Width = x;
					RaiseItemMouseMove(e);
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Изменение размеров панели (right)", ex);
			}
		}

		#endregion

		#region Завершение изменения размеров панели (right)

		private void rightResizeRectangle_MouseLeftButtonUp(object sender, MouseEventArgs e)
		{
			try
			{
				// The width is saved to the design only on release; then capture is released and
				// ItemResizeComplete is raised.
				if (!_suspendedEvents)
				{
					// Сохранить новые размеры
					_item.Design.Width = Width;
					// Инструмент
					Rectangle rectangle = (Rectangle) sender;
					rectangle.ReleaseMouseCapture();
					RaiseItemResizeComplete();
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Завершение изменения размеров панели (right)", ex);
			}
		}

		#endregion

		#region Изменение схлопнутости узла дерева панели

		private void treeitem_ExpandChanged(object sender, RoutedEventArgs e)
		{
			try
			{
				if (!_suspendedEvents)
				{
					// Узел дерева
					TreeViewItem node = sender as TreeViewItem;
					if (node != null)
						if (node.Tag != null)
						{
							// Only the two group nodes save their expanded state, because only
							// they have this handler attached.
							if (node.Tag.Equals(FieldsTag))
								_item.Design.IsFieldsExpanded = node.IsExpanded;
							else if (node.Tag.Equals(SourcesTag))
								_item.Design.IsSourcesExpanded = node.IsExpanded;
						}
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Изменение схлопнутости узла дерева панели", ex);
			}
		}

		#endregion

		#region Перемещение панели

		private void itemThumb_MouseMove(object sender, MouseEventArgs e)
		{
			try
			{
				if (!_suspendedEvents)
					RaiseItemMouseMove(e);
			}
			catch (Exception ex)
			{
				Helper.ShowError("Перемещение панели", ex);
			}
		}

		#endregion

		#region Выделение элемента дерева панели

		private void contentTreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
		{
			try
			{
				IDesignedType element = null;
				// Group nodes yield null, since their string tags are not IDesignedType. The
				// target node maps to _item.Target, which may also be null. The event is raised
				// even while events are suspended.
				if (e.NewValue != null)
					if (((TreeViewItem) e.NewValue).Tag is string && (string) ((TreeViewItem) e.NewValue).Tag == TargetTag)
					{
						element = _item.Target;
					}
					else
					{
						element = ((TreeViewItem) e.NewValue).Tag as IDesignedType;
					}
				// Событие
				RaiseElementSelected(element);
			}
			catch (Exception ex)
			{
				Helper.ShowError("Выделение элемента дерева панели", ex);
			}
		}

		#endregion

		#region Перемещение мыши в панели

		private void contentTreeView_MouseMove(object sender, MouseEventArgs e)
		{
			try
			{
				// Зажата кнопка
				if (e.LeftButton == MouseButtonState.Pressed)
				{
					// A left-button drag inside the tree is reported as a link-connector move, and
					// resizing is blocked until the button is released.
					RaiseLinkConnectorMove(e);
					// Блокировка
					CanResize = false;
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Перемещение мыши в панели", ex);
			}
		}

		#endregion

		#region Отпускание кнопки мыши в дереве панели

		private void contentTreeView_PreviewMouseUp(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// Every release enables resizing again, whether or not a connector move was
				// reported.
				RaiseLinkConnectorStop(e);

				// Разрешение
				CanResize = true;
			}
			catch (Exception ex)
			{
				Helper.ShowError("Отпускание кнопки мыши в дереве панели", ex);
			}
		}

		#endregion

		#region Таймер создания связей сущности

		private void autoLinkChangeViewTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				// Each 500 ms tick swaps the start and stop frames, so they blink in turn while a
				// link is dragged over this panel. The frame is read on the dispatcher too.
				if (this.Dispatcher.Invoke(() => linkstartRectangle.Visibility) == Visibility.Visible)
				{
					// UI elements are changed through BeginInvoke because this handler runs on a
					// timer thread, not the UI thread.
					this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
					                            (Action) delegate { linkstartRectangle.Visibility = Visibility.Hidden; });
					this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
					                            (Action) delegate { linkstopRectangle.Visibility = Visibility.Visible; });
				}
				else
				{
					this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
					                            (Action) delegate { linkstartRectangle.Visibility = Visibility.Visible; });
					this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
					                            (Action) delegate { linkstopRectangle.Visibility = Visibility.Hidden; });
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Таймер создания связей сущности", ex);
			}
		}

		#endregion

		#region Нажатие правой кнопки мыши на заголовке панели

		private void itemThumb_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// A right-click on the header brings an unselected panel to the front before its
				// context menu appears.
				if (!IsSelected)
					Activate();
			}
			catch (Exception ex)
			{
				Helper.ShowError("Нажатие правой кнопки мыши на заголовке панели", ex);
			}
		}

		#endregion

		#region Раскрытие контекстного меню панели сущности

		private void itemContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			try
			{
				// Each opening activates the panel and reports the item. The menu is then rebuilt
				// so the target entries match whether a target exists now. Entries without a
				// handler are disabled placeholders.
				if (!_suspendedEvents)
				{
					Activate();
					// Событие
					RaiseElementSelected(_item);
				}

				// Очистка
				itemContextMenu.Items.Clear();

				// ДОБАВЛЯЕМ ПУНКТЫ

				itemContextMenu.Items.Add(NewMenuItem("Добавить поле", this, this_AddField));

				itemContextMenu.Items.Add(new Separator());

				itemContextMenu.Items.Add(NewMenuItem("Добавить ссылочное поле вручную", this, this_AddLink));
				itemContextMenu.Items.Add(NewMenuItem("Добавить ссылочные поля из базы данных", this, null));

				itemContextMenu.Items.Add(new Separator());

				itemContextMenu.Items.Add(NewMenuItem("Добавить источник данных вручную", this, this_AddSource));
				itemContextMenu.Items.Add(NewMenuItem("Добавить источник данных из базы данных", this, null));

				itemContextMenu.Items.Add(new Separator());

				itemContextMenu.Items.Add(NewMenuItem("Выбрать приемник из базы данных", this, null));
				if (_item.Target != null)
					itemContextMenu.Items.Add(NewMenuItem("Очистить приемник", _item.Target, this_DeleteTarget));
				else
					itemContextMenu.Items.Add(NewMenuItem("Настроить приемник вручную", _item.Target, this_AddTarget));

				itemContextMenu.Items.Add(new Separator());

				itemContextMenu.Items.Add(NewMenuItem("Добавить логическую процедуру из базы данных", this, null));

				itemContextMenu.Items.Add(new Separator());

				itemContextMenu.Items.Add(NewMenuItem(XString.Values("Удалить сущность '{0}'", Item.Name), this, this_DeleteItem));
			}
			catch (Exception ex)
			{
				Helper.ShowError("Раскрытие контекстного меню панели", ex);
			}
		}

		#endregion

		#region Раскрытие контекстного меню дерева панели сущности

		private void contentContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			try
			{
				// The tree menu depends on the selected node. Group nodes offer additions, leaf
				// nodes offer deletion of that object, and each entry carries the object in its
				// Tag for the handler to read. With no recognised selection the menu stays empty
				// and the event is marked handled.
				if (!_suspendedEvents)
				{
					Activate();
					// Событие
					RaiseElementSelected(SelectedElement as IDesignedType);
				}

				// Очистка
				contentContextMenu.Items.Clear();

				// ДОБАВЛЯЕМ ПУНКТЫ

				if (IsFieldsSelected)
				{
					contentContextMenu.Items.Add(NewMenuItem("Добавить поле", SelectedElement, this_AddField));

					contentContextMenu.Items.Add(new Separator());

					contentContextMenu.Items.Add(NewMenuItem("Добавить ссылочное поле вручную", SelectedElement, this_AddLink));
					contentContextMenu.Items.Add(NewMenuItem("Добавить ссылочное поле из базы данных", SelectedElement, null));
				}
				else if (IsFieldSelected)
				{
					contentContextMenu.Items.Add(NewMenuItem(XString.Values("Удалить поле '{0}'", ((Field) SelectedElement).Name),
					                                         SelectedElement, this_DeleteField));
				}
				else if (IsLinkSelected)
				{
					contentContextMenu.Items.Add(NewMenuItem(XString.Values("Удалить ссылочное поле '{0}'", ((Link) SelectedElement).Name),
					                                         SelectedElement, this_DeleteLink));
				}
				else if (IsSourcesSelected)
				{
					contentContextMenu.Items.Add(NewMenuItem("Добавить источник данных вручную", SelectedElement, this_AddSource));
					contentContextMenu.Items.Add(NewMenuItem("Добавить источник данных из базы данных", SelectedElement, null));
				}
				else if (IsSourceSelected)
				{
					contentContextMenu.Items.Add(NewMenuItem(XString.Values("Удалить источник '{0}'", ((Source) SelectedElement).V_Name),
					                                         SelectedElement, this_DeleteSource));
				}
				else if (IsTargetSelected)
				{
					contentContextMenu.Items.Add(
						NewMenuItem("Выбрать приемник из базы данных", _item.Target, null));
					if (_item.Target != null)
						contentContextMenu.Items.Add(
							NewMenuItem("Очистить приемник", _item.Target, this_DeleteTarget));
					else
						contentContextMenu.Items.Add(
							NewMenuItem("Настроить приемник вручную", _item.Target, this_AddTarget));
				}
				else
					e.Handled = true;
			}
			catch (Exception ex)
			{
				Helper.ShowError("Раскрытие контекстного меню дерева панели", ex);
			}
		}

		#endregion

		/* Пункты контекстного меню панели **************************************/

		#region Удаление сущности

		private void this_DeleteItem(object sender, RoutedEventArgs e)
		{
			// Only raises ItemDelete; removing the item is left to subscribers.
			try
			{
				// Событие
				RaiseItemDelete();
			}
			catch (Exception ex)
			{
				Helper.ShowError("Удаление сущности", ex);
			}
		}

		#endregion

		#region Добавление поля в сущность

		private void this_AddField(object sender, RoutedEventArgs e)
		{
			try
			{
				// Объект
				Field field = new Field();
				// The new field is added to the item first and named afterwards. Reload then
				// rebuilds the tree so the field appears.
				_item.AddField(field);
				// Заполнение необязательных данных
				field.Name = "Field";
				// Перезагрузка
				Reload();
			}
			catch (Exception ex)
			{
				Helper.ShowError("Добавление поля в сущность", ex);
			}
		}

		#endregion

		#region Удаления поля из сущности

		private void this_DeleteField(object sender, RoutedEventArgs e)
		{
			try
			{
				// Поле
				Field field = (sender as MenuItem).Tag as Field;
				// The field comes from the menu item's Tag. Deletion needs an explicit Yes, since
				// the default answer is No.
				if (field != null)
					if (
						MessageBox.Show(XString.Values("Вы действительно хотите удалить поле '{0}'?", field.Name), "Удаление поля",
						                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
					{
						// Объект
						_item.RemoveField(field);
						// Перезагрузка
						Reload();
					}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Удаления поля из сущности", ex);
			}
		}

		#endregion

		#region Добавление источника данных в сущность

		private void this_AddSource(object sender, RoutedEventArgs e)
		{
			// Here the name is set before the source is added, and Reload makes it appear in the
			// Sources group.
			try
			{
				// Объект
				Source source = new Source();
				// Заполнение необязательных данных
				source.Name = "Source";
				// Добавление
				_item.AddSource(source);
				// Перезагрузка
				Reload();
			}
			catch (Exception ex)
			{
				Helper.ShowError("Добавление источника данных в сущность", ex);
			}
		}

		#endregion

		#region Удаление источника данных из сущности

		private void this_DeleteSource(object sender, RoutedEventArgs e)
		{
			try
			{
				// Источник
				Source source = (sender as MenuItem).Tag as Source;
				if (source != null)
					if (MessageBox.Show(XString.Values("Вы действительно хотите удалить источник '{0}'?", source.V_Name),
					                    "Удаление источника", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) ==
					    MessageBoxResult.Yes)
					{
						// Объект
						_item.RemoveSource(source);
						// Перезагрузка
						Reload();
					}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Удаление источника данных из сущности", ex);
			}
		}

		#endregion

		#region Удаление приемника данных из сущности

		private void this_DeleteTarget(object sender, RoutedEventArgs e)
		{
			try
			{
				// Приемник
				Target target = (sender as MenuItem).Tag as Target;
				// Before the target is dropped, both of its handlers are detached: the item's own,
				// added in this_AddTarget, and the panel's, added by Reload. The discarded target
				// then holds no subscription from either.
				if (target != null)
					if (MessageBox.Show("Вы действительно хотите удалить приемник?", "Удаление приемника",
					                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
					{
						// Объект
						(_item.Target as INotifyPropertyChanged).PropertyChanged -= ((IXmlItem) _item).PropertyChangedHandler;
						(_item.Target as INotifyPropertyChanged).PropertyChanged -= itemPropertyChanged;
						_item.Target = null;
						// Перезагрузка
						Reload();
					}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Удаление приемника данных сущности", ex);
			}
		}

		#endregion

		#region Добавление приемника данных к сущности

		private void this_AddTarget(object sender, RoutedEventArgs e)
		{
			// The tag of the menu entry is ignored; a fresh target always replaces the missing
			// one.
			try
			{
				// Объект
				_item.Target = new Target();
				// The new target gets the item as its owner and the item's own property-change
				// handler. The panel's handler is added by the Reload that follows.
				_item.Target.Owner = _item;
				(_item.Target as INotifyPropertyChanged).PropertyChanged += ((IXmlItem) _item).PropertyChangedHandler;
				// Перезагрузка
				Reload();
			}
			catch (Exception ex)
			{
				Helper.ShowError("Добавление приемника данных сущности", ex);
			}
		}

		#endregion

		#region Добавление ссылки в сущность

		private void this_AddLink(object sender, RoutedEventArgs e)
		{
			try
			{
				// Объект
				Link link = new Link();
				_item.AddLink(link);
				// Заполнение необязательных данных
				link.Name = "Link";
				// Перезагрузка
				Reload();
			}
			catch (Exception ex)
			{
				Helper.ShowError("Добавление связи в сущность", ex);
			}
		}

		#endregion

		#region Удаление ссылки из сущности

		private void this_DeleteLink(object sender, RoutedEventArgs e)
		{
			// Delegates to DeleteLink, which asks for confirmation, removes the link, reloads and
			// raises LinkDeleted.
			DeleteLink((sender as MenuItem).Tag as Link);
		}

		#endregion

		#region itemPropertyChanged

		private void itemPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// While this panel is selected, a property change of any shown object raises
			// ElementSelected again. It passes the selected tree object, or the item itself when
			// no node is selected.
			try
			{
				// Событие
				if (IsSelected)
					if (SelectedElement != null)
						RaiseElementSelected(SelectedElement as IDesignedType);
					else if (IsSelected)
						RaiseElementSelected(Item);
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка изменения свойств сущности", ex);
			}
		}

		#endregion

		#region SizeChanged

		private void this_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Every size change, including one made by layout rather than by the handle, is
			// reported as a completed resize.
			if (!_suspendedEvents)
				RaiseItemResizeComplete();
		}

		#endregion
	}
}
