/*
 * Loads a model file chosen from the open projects and shows its items as item designer controls
 * on a scrollable, zoomable grid. Each link is drawn as a LinkPoint marker on both items, joined
 * by a LinkLine. After an item moves or resizes, RecalcLinkPoints recomputes which side of each
 * item faces the other end and renumbers the points per side, and ReloadLinkConnectors then
 * redraws the points that changed. Mouse handlers drive item dragging with timer auto-scroll,
 * rubber-band selection and drag-to-link creation. _itemControls, _linkPoints and _linkLines must
 * change together, and a static cache keeps database passwords for the process lifetime.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using EnvDTE;

namespace pelterel.Valviza.Design
{
	public partial class ModelDesigner : UserControl
	{
		#region Link point class
		
		/// <summary>
		/// One end of a drawn link on one item designer. It decides which of the four sides of Item
		/// faces ForeignItem and holds its slot number on that side. It also owns two square
		/// markers in the shared grid: a plain one, and a blurred one shown while the link is
		/// active. Calc updates the geometry, PreviewDraw turns it into the start and connect
		/// points, and Draw rebuilds the markers.
		/// </summary>
		internal class LinkPoint
		{
			#region Fields

			/// <summary>
			/// Grid that receives the marker shapes; Clear removes them from it again.
			/// </summary>
			private Grid _container = default(Grid);

			//	Visualize items
			private byte _sectorPosition = default(byte);
			/// <summary>
			/// How many points share this point's side of the item; RecalcSectorPositions sets it,
			/// and it is used to space the points evenly.
			/// </summary>
			private byte _sectorPointNumbers = default(byte);
			/// <summary>
			/// Both markers sit at the same spot; Activate and Deactivate swap which one is visible
			/// instead of restyling a single shape.
			/// </summary>
			private Shape _deactivatedStartShape = default(Shape);
			private Shape _activatedStartShape = default(Shape);

			#endregion

			#region Properties

			public Link Link { get; private set; }
			public ItemDesigner Item { get; private set; }
			public byte Sector { get; private set; }
			/// <summary>
			/// The setter flags the point only when the value actually differs, so renumbering with
			/// the same values does not force a redraw.
			/// </summary>
			public byte SectorPosition
			{
				get { return _sectorPosition; }
				set
				{
					if (_sectorPosition != value)
						HasChanged = true;

					_sectorPosition = value;
				}
			}
			public byte SectorNumbers
			{
				get { return _sectorPointNumbers; }
				set
				{
					if (_sectorPointNumbers != value)
						HasChanged = true;

					_sectorPointNumbers = value;
				}
			}
			/// <summary>
			/// Designer at the other end of the link. It is null when no designer carries the
			/// linked item's name, and then Calc does nothing.
			/// </summary>
			public ItemDesigner ForeignItem { get; private set; }

			/// <summary>
			/// Set by Calc and by the position setters, cleared at the end of Draw;
			/// ReloadLinkConnectors redraws only points that carry this flag.
			/// </summary>
			public bool HasChanged { get; private set; }

			/// <summary>
			/// Outer end of the marker, where the link line attaches; it holds a valid value only
			/// after PreviewDraw or Draw.
			/// </summary>
			public Point ConnectPoint { get; private set; }

			/// <summary>
			/// True when this point sits on the item named as the link's primary; this decides the
			/// marker size, the marker colour and which designer handles deletion.
			/// </summary>
			private bool IsPrimaryPoint
			{
				get
				{
					return Link.Primary == Item.Item.Name;
				}
			}
			
			/// <summary>
			/// Half the side of the square marker and also the outward offset of ConnectPoint: 6 on
			/// the primary end, 3 on the other.
			/// </summary>
			private double ShapeLength
			{
				get
				{
					return IsPrimaryPoint ? 6 : 3;
				}
			}

			#endregion

			#region Events
			public event MouseButtonEventHandler MouseDown = default(MouseButtonEventHandler);
			#endregion

			#region Constructors

			/// <summary>
			/// Only stores references; Sector keeps its default value until Calc runs, so Calc must
			/// run before any drawing.
			/// </summary>
			public LinkPoint(Link link, ItemDesigner item, ItemDesigner foreignItem, Grid container)
			{
				Link = link;
				Item = item;
				ForeignItem = foreignItem;
				_container = container;
			}

			#endregion

			#region Methods

			/// <summary>
			/// Returns the line y = kx + b through two points, with k in X and b in Y. For (0,0)
			/// and (100,50) this gives k = 0.5 and b = 0. Equal x values divide by zero, which for
			/// doubles yields infinity or NaN rather than an exception.
			/// </summary>
			private Point CalcLineCoefficients(double x0, double y0, double x1, double y1)
			{
				return new Point((y1 - y0) / (x1 - x0), (x1 * y0 - x0 * y1) / (x1 - x0));
			}

			/// <summary>
			/// For a line stored as k in X and b in Y, returns in X the x at which the line reaches
			/// height y, and in Y the line's height at x; CalcLinkSector reads only the X part.
			/// </summary>
			private Point CalcLineProjection(double x, double y, Point kb)
			{
				return new Point((y - kb.Y) / kb.X, kb.X * x + kb.Y);
			}

			/// <summary>
			/// Midpoint of the rectangle spanned by two corners.
			/// </summary>
			private Point CalcCenterPoint(double x0, double y0, double x1, double y1)
			{
				return new Point(x0 + (x1 - x0) / 2, y0 + (y1 - y0) / 2);
			}

			/// <summary>
			/// Classifies point c against the item's two diagonals: kbl runs top-left to
			/// bottom-right, kbr top-right to bottom-left. lp and rp are where each diagonal sits
			/// at c's height. Between lp and rp is top, left of both is left, right of both is
			/// right, and between rp and lp is bottom. Example, an item at (0,0) sized 100 by 50: c
			/// = (50,-20) gives lp.X = -40 and rp.X = 140, so top; c = (50,80) gives 160 and -60,
			/// so bottom. Zero is returned when no case matches.
			/// </summary>
			private byte CalcLinkSector(Point c, Point kbl, Point kbr)
			{
				byte result;

				var lp = CalcLineProjection(c.X, c.Y, kbl);
				var rp = CalcLineProjection(c.X, c.Y, kbr);

				// Points on a diagonal fall to the top sector because this test runs first; at the
				// item centre both crossings coincide, so the centre also counts as top.
				if (c.X >= lp.X && c.X <= rp.X)
					result = ItemDesigner.SECTOR_TOP;
				else if (c.X < lp.X && c.X < rp.X)
					result = ItemDesigner.SECTOR_LEFT;
				else if (c.X > lp.X && c.X > rp.X)
					result = ItemDesigner.SECTOR_RIGHT;
				else if (c.X >= rp.X && c.X <= lp.X)
					result = ItemDesigner.SECTOR_BOTTOM;
				else
					result = 0;

				return result;
			}

			/// <summary>
			/// Recomputes the sector from the current position and size of both items and reports
			/// whether anything differs from the values saved by the last change. parent is the
			/// point whose recalculation led here through RecalcLinkPoints, or null. It returns
			/// false and changes nothing when ForeignItem is null or nothing moved; this is what
			/// ends the recursion in RecalcLinkPoints.
			/// </summary>
			public bool Calc(LinkPoint parent)
			{
				var result = default(bool);

				if (ForeignItem != null)
				{
					//	Parameters for this control
					var itemSize = Item.RenderSize;	//	{W, H}
					// Designers are placed by their top-left margin inside the grid, so
					// Margin.Left and Margin.Top serve as grid coordinates.
					var itemLeftTop = new Point(Item.Margin.Left, Item.Margin.Top);

					var foreignItemSize = ForeignItem.RenderSize;
					var foreignItemLeftTop = new Point(ForeignItem.Margin.Left, ForeignItem.Margin.Top);

					//	Calculating		non-parent control sector
					var sector = default(byte);
					// When the recursion arrives from a point on the foreign item itself, the
					// sector is set to top without any geometry; otherwise the foreign item's
					// position decides it.
					if (parent == null || !ForeignItem.Equals(parent.Item))
					{
						//	Calculate rectangle line knees for this control: L, T - R, B and L, B - R, T
						var stl = new Point(itemLeftTop.X, itemLeftTop.Y);
						var sbr = new Point(stl.X + itemSize.Width, stl.Y + itemSize.Height);
						var sL = CalcLineCoefficients(stl.X, stl.Y, sbr.X, sbr.Y);
						// Second diagonal, from the top-right corner to the bottom-left corner.
						var sR = CalcLineCoefficients(sbr.X, stl.Y, stl.X, sbr.Y);

						//	Calculate rectangle line knees for foreign control: L, T - R, B and L, B - R, T
						var dtl = new Point(foreignItemLeftTop.X, foreignItemLeftTop.Y);
						var dbr = new Point(dtl.X + foreignItemSize.Width, dtl.Y + foreignItemSize.Height);

						//	Calculate position between two controls
						Point c;
						// The other end is represented by the centre of the foreign item's
						// rectangle.
						if (parent == null)
							c = CalcCenterPoint(dtl.X, dtl.Y, dbr.X, dbr.Y);
						else if (parent.Item != ForeignItem)
							c = CalcCenterPoint(dtl.X, dtl.Y, dbr.X, dbr.Y);
						else
							c = parent.CalcItemSectorPointPosition();

						sector = CalcLinkSector(c, sL, sR);
					}
					else
						sector = ItemDesigner.SECTOR_TOP;

					//	Determine the change
					if (sector != this.Sector || itemSize != _itemSize || itemLeftTop != _itemLeftTop || foreignItemSize != _foreignItemSize || foreignItemLeftTop != _foreignItemLeftTop)
					{
						HasChanged = true;
						result = true;

						if (sector != this.Sector)
						{
							Sector = sector;
							// A new sector makes the old slot meaningless. 0xFF is the largest
							// byte, so RecalcSectorPositions, which sorts by position, places this
							// point after those already on that side and numbers it last.
							SectorPosition = 0xFF;
						}

						//	Save current parameters
						_itemSize = itemSize;
						// The saved values are the baseline that the next call compares against.
						_itemLeftTop = itemLeftTop;
						_foreignItemSize = foreignItemSize;
						_foreignItemLeftTop = foreignItemLeftTop;
					}
					else
						result = false;
				}

				return result;
			}
			
			private void RaiseMouseDown(MouseButtonEventArgs e)
			{
				if (MouseDown != null)
					MouseDown(this, e);
			}

			/// <summary>
			/// Geometry recorded at the last Calc that found a change; it starts at default values,
			/// so the first call on a rendered item reports a change.
			/// </summary>
			private System.Windows.Size _itemSize = default(System.Windows.Size);
			private Point _itemLeftTop = default(Point);
			private System.Windows.Size _foreignItemSize = default(System.Windows.Size);
			private Point _foreignItemLeftTop = default(Point);
			/// <summary>
			/// Marker centre on the item's edge, computed by PreviewDraw.
			/// </summary>
			private Point _startPoint = default(Point);

			/// <summary>
			/// Places the marker on the edge named by Sector, spacing SectorNumbers points evenly
			/// without using the corners: the offset along the edge is length / (SectorNumbers + 1)
			/// * SectorPosition. With a width of 120 and two points on top, positions 1 and 2 land
			/// 40 and 80 from the left. Throws for any sector other than the four.
			/// </summary>
			private Point CalcItemSectorPointPosition()
			{
				var result = default(Point);

				//	Calculate position base on sector and next to connect point...
				if (Sector == ItemDesigner.SECTOR_TOP)
					result = new Point(Item.Margin.Left + Item.RenderSize.Width / (SectorNumbers + 1) * SectorPosition, Item.Margin.Top);
				else if (Sector == ItemDesigner.SECTOR_RIGHT)
					result = new Point(Item.Margin.Left + Item.RenderSize.Width, Item.Margin.Top + Item.RenderSize.Height / (SectorNumbers + 1) * SectorPosition);
				else if (Sector == ItemDesigner.SECTOR_BOTTOM)
					result = new Point(Item.Margin.Left + Item.RenderSize.Width / (SectorNumbers + 1) * SectorPosition, Item.Margin.Top + Item.RenderSize.Height);
				else if (Sector == ItemDesigner.SECTOR_LEFT)
					result = new Point(Item.Margin.Left, Item.Margin.Top + Item.RenderSize.Height / (SectorNumbers + 1) * SectorPosition);
				else
					throw new CoreException(XString.Values("Не удается обработать сектор визуализации коннектора с номером {0}.", Sector));

				return result;
			}
			
			/// <summary>
			/// Moves the start point outward from the item by ShapeLength, so the line meets the
			/// outer edge of the marker rather than its centre.
			/// </summary>
			private void CalcConnectPointPosition()
			{
				//	Calculate position base on sector and next to connect point...
				if (Sector == ItemDesigner.SECTOR_TOP)
					ConnectPoint = new Point(_startPoint.X, _startPoint.Y - ShapeLength);
				else if (Sector == ItemDesigner.SECTOR_RIGHT)
					ConnectPoint = new Point(_startPoint.X + ShapeLength, _startPoint.Y);
				else if (Sector == ItemDesigner.SECTOR_BOTTOM)
					ConnectPoint = new Point(_startPoint.X, _startPoint.Y + ShapeLength);
				else if (Sector == ItemDesigner.SECTOR_LEFT)
					ConnectPoint = new Point(_startPoint.X - ShapeLength, _startPoint.Y);
				else
					throw new CoreException(XString.Values("Не удается обработать сектор визуализации коннектора с номером {0}.", SectorPosition));
			}

			/// <summary>
			/// Removes both markers from the grid and drops the references; a marker that was never
			/// drawn is skipped. Draw calls this first, so redrawing never stacks duplicate shapes.
			/// </summary>
			public void Clear()
			{
				if (_deactivatedStartShape != null)
				{
					_container.Children.Remove(_deactivatedStartShape);
					_deactivatedStartShape.MouseDown -= this_MouseDown;
					_deactivatedStartShape = null;
				}

				if (_activatedStartShape != null)
				{
					_container.Children.Remove(_activatedStartShape);
					_activatedStartShape = null;
				}
			}

			/// <summary>
			/// Builds a filled square of side 2 × ShapeLength centred on point, listed with an
			/// extra vertex at the middle of the top edge, and adds it to the grid. The caller
			/// keeps the reference so that Clear can remove it.
			/// </summary>
			private Shape DrawLinkerShape(Point point, Color color)
			{
				var result = new Polygon();
				result.Points.Add(new Point(point.X, point.Y - ShapeLength));
				result.Points.Add(new Point(point.X + ShapeLength, point.Y - ShapeLength));
				result.Points.Add(new Point(point.X + ShapeLength, point.Y + ShapeLength));
				result.Points.Add(new Point(point.X - ShapeLength, point.Y + ShapeLength));
				result.Points.Add(new Point(point.X - ShapeLength, point.Y - ShapeLength));
				result.Fill = new SolidColorBrush(color);
				result.Stroke = new SolidColorBrush(color);

				_container.Children.Add(result);
				return result;
			}

			/// <summary>
			/// Computes the start and connect points without touching any shapes.
			/// ReloadLinkConnectors runs it on both ends before drawing the line, because the line
			/// needs both connect points.
			/// </summary>
			public void PreviewDraw()
			{
				//	Visualization start point
				_startPoint = CalcItemSectorPointPosition();

				//	Visualization connect point
				CalcConnectPointPosition();
			}

			/// <summary>
			/// Recreates both markers at the current position, colours them by link type and end,
			/// sets their cursor, tag and delete menu, and clears HasChanged.
			/// </summary>
			public void Draw()
			{
				Clear();
				PreviewDraw();

				//	Visualization start point
				switch (Link.Type)
				{
					// Colour rules: many-to-one marks both ends red; one-to-one marks the primary
					// end red and the other green; one-to-many does the reverse. Any other type
					// throws before the new markers exist.
					case LinkTypes.ManyToOne:
						_deactivatedStartShape = DrawLinkerShape(_startPoint, Colors.Red);
						_activatedStartShape = DrawLinkerShape(_startPoint, Colors.Red);
						break;

					case LinkTypes.OneToOne:
						_deactivatedStartShape = DrawLinkerShape(_startPoint, IsPrimaryPoint ? Colors.Red : Colors.Green);
						_activatedStartShape = DrawLinkerShape(_startPoint, IsPrimaryPoint ? Colors.Red : Colors.Green);
						break;

					case LinkTypes.OneToMany:
						_deactivatedStartShape = DrawLinkerShape(_startPoint, IsPrimaryPoint ? Colors.Green : Colors.Red);
						_activatedStartShape = DrawLinkerShape(_startPoint, IsPrimaryPoint ? Colors.Green : Colors.Red);
						break;

					default:
						throw new CoreException(XString.Values("Необрабатываемый тип связи '{0}'", Link.Type));
				}
				// Tag carries this point, so code holding only the shape can reach its owner.
				_activatedStartShape.Cursor = Cursors.Hand;
				_activatedStartShape.Tag = this;
				// Z-index 0 keeps markers below the link lines, which use 1.
				Panel.SetZIndex(_activatedStartShape, 0);

				_deactivatedStartShape.Cursor = Cursors.Hand;
				_deactivatedStartShape.Tag = this;
				Panel.SetZIndex(_deactivatedStartShape, 0);

				// The blurred marker starts hidden; Activate reveals it.
				_activatedStartShape.Visibility = Visibility.Hidden;
				_activatedStartShape.Effect = new BlurEffect { KernelType = KernelType.Box, Radius = 3.0 };

				// Only the plain marker forwards clicks; the blurred one is visible only while the
				// link is already active.
				_deactivatedStartShape.MouseDown += this_MouseDown;

				//	Context menu
				var contextMenu = new ContextMenu();
				// One menu instance is shared by both markers, so deletion is offered in either
				// state.
				var contextDelete = new MenuItem();
				contextDelete.Header = XString.Values("Удалить сылочное поле '{0}' сущности '{1}'", Link.Name, Link.Primary);
				contextDelete.Click += deleteLink_Click;
				contextMenu.Items.Add(contextDelete);
				_deactivatedStartShape.ContextMenu = contextMenu;
				_activatedStartShape.ContextMenu = contextMenu;

				// Cleared last, after the new markers exist, so a draw that throws leaves the
				// point flagged for the next attempt.
				HasChanged = false;
			}

			/// <summary>
			/// Assumes Draw has run: unlike Deactivate, it does not check the markers for null.
			/// </summary>
			public void Activate()
			{
				_deactivatedStartShape.Visibility = Visibility.Hidden;
				_activatedStartShape.Visibility = Visibility.Visible;
			}

			/// <summary>
			/// Accepts markers that were never drawn or have been cleared.
			/// </summary>
			public void Deactivate()
			{
				if (_deactivatedStartShape != null)
					_deactivatedStartShape.Visibility = Visibility.Visible;

				if (_activatedStartShape != null)
					_activatedStartShape.Visibility = Visibility.Hidden;
			}

			#endregion

			#region Event handlers

			private void this_MouseDown(object sender, MouseButtonEventArgs e)
			{
				RaiseMouseDown(e);
			}

			/// <summary>
			/// Deletion goes through an item designer: this point's own item when it is the primary
			/// end, otherwise the item at the other end.
			/// </summary>
			private void deleteLink_Click(object sender, RoutedEventArgs e)
			{
				(IsPrimaryPoint ? Item : ForeignItem).DeleteLink(Link);
			}

			#endregion
		}

		#endregion

		#region Link line class

		/// <summary>
		/// Straight line between the connect points of two LinkPoints, drawn twice like the
		/// markers: an orange line for normal display and a blurred chocolate one while active. It
		/// holds no geometry of its own, so both points must have computed ConnectPoint before Draw
		/// runs.
		/// </summary>
		internal class LinkLine
		{
			#region Fields

			private Grid _container = default(Grid);

			//	Visualize
			private Line _deactivatedLine = default(Line);
			private Line _activatedLine = default(Line);

			#endregion

			#region Properties

			/// <summary>
			/// Holds whichever changed point ReloadLinkConnectors took first, which need not be the
			/// end on the link's primary item; its Link supplies the tooltip, the menu text and the
			/// highlight.
			/// </summary>
			public LinkPoint PrimaryPoint { get; private set; }
			public LinkPoint ForeignPoint { get; private set; }

			#endregion

			#region Events
			public event MouseButtonEventHandler MouseDown = default(MouseButtonEventHandler);
			#endregion

			#region Constructors

			/// <summary>
			/// Only stores the points; nothing is drawn until Draw.
			/// </summary>
			public LinkLine(LinkPoint primary, LinkPoint foreign, Grid container)
			{
				PrimaryPoint = primary;
				ForeignPoint = foreign;
				_container = container;
			}

			#endregion

			#region Methods

			/// <summary>
			/// Unhooks and removes both lines; lines not yet drawn are skipped.
			/// </summary>
			public void Clear()
			{
				if (_deactivatedLine != null)
				{
					_container.Children.Remove(_deactivatedLine);
					_deactivatedLine.MouseDown -= this_MouseDown;
					_deactivatedLine = null;
				}

				if (_activatedLine != null)
				{
					_container.Children.Remove(_activatedLine);
					_activatedLine.MouseDown -= this_MouseDown;
					_activatedLine = null;
				}
			}

			/// <summary>
			/// Rebuilds both lines from the points' current ConnectPoint values, so it must follow
			/// PreviewDraw or Draw on both points.
			/// </summary>
			public void Draw()
			{
				Clear();

				//	Create deactivated line
				_deactivatedLine = new Line();
				_deactivatedLine.X1 = PrimaryPoint.ConnectPoint.X;
				_deactivatedLine.Y1 = PrimaryPoint.ConnectPoint.Y;
				_deactivatedLine.X2 = ForeignPoint.ConnectPoint.X;
				_deactivatedLine.Y2 = ForeignPoint.ConnectPoint.Y;
				_deactivatedLine.ToolTip = XString.Values("Ссылочное поле '{0}' сущности '{1}' со связью типа {2} с {3}.", PrimaryPoint.Link.Name, PrimaryPoint.Link.Primary, PrimaryPoint.Link.Type, PrimaryPoint.Link.Foreign);
				_deactivatedLine.MouseDown += this_MouseDown;
				_deactivatedLine.Tag = this;
				_deactivatedLine.StrokeThickness = 3.0;
				_deactivatedLine.Stroke = new SolidColorBrush(Colors.Orange);
				// Z-index 1 puts lines above the markers, which sit at 0.
				Panel.SetZIndex(_deactivatedLine, 1);
				_deactivatedLine.Visibility = Visibility.Visible;
				_deactivatedLine.Cursor = Cursors.Hand;

				_container.Children.Add(_deactivatedLine);

				//	Create activated line
				_activatedLine = new Line();
				// The activated copy reuses the plain line's coordinates and tooltip so the two
				// stay aligned.
				_activatedLine.X1 = _deactivatedLine.X1;
				_activatedLine.Y1 = _deactivatedLine.Y1;
				_activatedLine.X2 = _deactivatedLine.X2;
				_activatedLine.Y2 = _deactivatedLine.Y2;
				_activatedLine.ToolTip = _deactivatedLine.ToolTip;
				_activatedLine.MouseDown += this_MouseDown;
				_activatedLine.Tag = this;
				_activatedLine.StrokeThickness = 3.0;
				_activatedLine.Stroke = new SolidColorBrush(Colors.Chocolate);
				_activatedLine.Effect = new BlurEffect { KernelType = KernelType.Box, Radius = 3.0 };
				Panel.SetZIndex(_activatedLine, 1);
				_activatedLine.Visibility = Visibility.Hidden;
				_activatedLine.Cursor = Cursors.Hand;

				_container.Children.Add(_activatedLine);

				//	Context menu
				var contextMenu = new ContextMenu();
				// One menu is shared by both lines, as with the markers.
				var contextDelete = new MenuItem();
				contextDelete.Header = XString.Values("Удалить сылочное поле '{0}' сущности '{1}'", PrimaryPoint.Link.Name, PrimaryPoint.Link.Primary);
				contextDelete.Click += deleteLink_Click;
				contextMenu.Items.Add(contextDelete);
				_deactivatedLine.ContextMenu = contextMenu;
				_activatedLine.ContextMenu = contextMenu;
			}

			private void RaiseMouseDown(MouseButtonEventArgs e)
			{
				if (MouseDown != null)
					MouseDown(this, e);
			}

			/// <summary>
			/// Shows the highlighted line and markers and asks both item designers to highlight the
			/// fields of this link. Draw must have run on the line and on both points.
			/// </summary>
			public void Activate()
			{
				_deactivatedLine.Visibility = Visibility.Hidden;
				_activatedLine.Visibility = Visibility.Visible;

				PrimaryPoint.Activate();
				ForeignPoint.Activate();

				PrimaryPoint.Item.HighlightLinkFields(PrimaryPoint.Link);
				ForeignPoint.Item.HighlightLinkFields(PrimaryPoint.Link);
			}

			/// <summary>
			/// Checks for undrawn lines and missing items, so it can be called on any entry of
			/// _linkLines.
			/// </summary>
			public void Deactivate()
			{
				if (_deactivatedLine != null)
					_deactivatedLine.Visibility = Visibility.Visible;

				if (_activatedLine != null)
					_activatedLine.Visibility = Visibility.Hidden;

				PrimaryPoint.Deactivate();
				ForeignPoint.Deactivate();

				if (PrimaryPoint.Item != null)
					PrimaryPoint.Item.ClearHighlightFields();

				if (ForeignPoint.Item != null)
					ForeignPoint.Item.ClearHighlightFields();
			}

			#endregion

			#region Event handlers

			private void this_MouseDown(object sender, MouseButtonEventArgs e)
			{
				RaiseMouseDown(e);
			}

			/// <summary>
			/// Asks the first point's item designer to delete the link.
			/// </summary>
			private void deleteLink_Click(object sender, RoutedEventArgs e)
			{
				PrimaryPoint.Item.DeleteLink(PrimaryPoint.Link);
			}

			#endregion
		}

		#endregion

		#region Fields

		/// <summary>
		/// Static host panel for overlay windows such as the link, new-model and import windows.
		/// Each instance sets it to its mainGrid on its first load, so the most recently loaded
		/// designer's grid is used.
		/// </summary>
		internal static Panel PresentPanel = null;

		#region Private
		private bool _isloaded = default(bool);
		/// <summary>
		/// All item designers on the grid in creation order; hit tests and searches take the first
		/// match in this order.
		/// </summary>
		private List<ItemDesigner> _itemControls = new List<ItemDesigner>();
		/// <summary>
		/// Designer that last raised ItemActivate; auto-scroll drags it, and model property changes
		/// refresh it.
		/// </summary>
		private ItemDesigner _activeControl = default(ItemDesigner);
		/// <summary>
		/// Link line currently shown as active, or null.
		/// </summary>
		private LinkLine _activeLinkConnector = null;

		//	Designer &  model
		private VSModel _model = null;
		/// <summary>
		/// Password cache shared by all designer instances for the life of the process, keyed by
		/// provider, server, database and user.
		/// </summary>
		private static List<Connection> _connections = new List<Connection>();

		/// <summary>
		/// System.Timers.Timer fires on a thread-pool thread, so the Elapsed handlers reach the UI
		/// only through Dispatcher. The _Item pair scrolls and drags an item; the _Select pair
		/// scrolls during rubber-band selection.
		/// </summary>
		private Timer _autoScrollHTimer_Item = new Timer(AutoScrollDelay);
		private Timer _autoScrollVTimer_Item = new Timer(AutoScrollDelay);
		private Timer _autoScrollHTimer_Select = new Timer(AutoScrollDelay);
		private Timer _autoScrollVTimer_Select = new Timer(AutoScrollDelay);
		/// <summary>
		/// Pointer offset inside the dragged item at the start of a drag; (0,0) means not yet
		/// recorded, and item_ItemDragComplete resets it to that value.
		/// </summary>
		private Point _autoScrollStartPoint = default(Point);
		/// <summary>
		/// Width of the edge band that triggers auto-scroll; each timer tick scrolls half of it, 30
		/// units.
		/// </summary>
		private double _autoScrollBorderWidth = 60;
		private HorizontalAlignment _autoScrollHorizontalMode = HorizontalAlignment.Center;
		private VerticalAlignment _autoScrollVerticalMode = VerticalAlignment.Center;
		/// <summary>
		/// Room left to the right of the dragged item (and, for the height field, below it) before
		/// the grid edge; right and down auto-scroll stop when it reaches zero.
		/// </summary>
		private double _autoScrollLeftWidth = 0;
		private double _autoScrollLeftHeight = 0;
		/// <summary>
		/// Rubber-band rectangle while a background selection drag is in progress, otherwise null;
		/// its Tag holds the anchor point.
		/// </summary>
		private Rectangle _selectRectangle = null;

		/// <summary>
		/// Every LinkPoint created so far; RecalcLinkPoints creates one on a link's owner item and
		/// one on its foreign item.
		/// </summary>
		private List<LinkPoint> _linkPoints = new List<LinkPoint>();
		private List<LinkLine> _linkLines = new List<LinkLine>();

		//	Links
		private Line _linkConnector = default(Line);
		/// <summary>
		/// Becomes true once the pointer leaves the start item during a link drag; until then no
		/// start marker or connector is shown.
		/// </summary>
		private bool _isBeginLinking = default(bool);
		/// <summary>
		/// Start and finish items of a link drag. They stay set after the drag while the link
		/// window is open and are cleared in linkWindow_Closed.
		/// </summary>
		private ItemDesigner _linkStartControl = default(ItemDesigner);
		private ItemDesigner _linkFinishControl = default(ItemDesigner);
		#endregion

		#region Public
		/// <summary>
		/// Static, so it is initialised before any instance exists, even though the instance timer
		/// fields above read it.
		/// </summary>
		private static int AutoScrollDelay = 200;
		#endregion

		#endregion

		#region Constructors

		/// <summary>
		/// The timers are hooked once here; their handlers stay attached, and Start and Stop only
		/// switch them on and off.
		/// </summary>
		public ModelDesigner()
		{
			InitializeComponent();

			_autoScrollHTimer_Item.Elapsed += _autoScrollHTimer_Item_Elapsed;
			_autoScrollVTimer_Item.Elapsed += _autoScrollVTimer_Item_Elapsed;
			_autoScrollHTimer_Select.Elapsed += _autoScrollHTimer_Select_Elapsed;
			_autoScrollVTimer_Select.Elapsed += _autoScrollVTimer_Select_Elapsed;
		}

		#endregion	

		#region Methods

		/// <summary>
		/// Grows the scrollable grid so that the farthest right and bottom item edges have half the
		/// designer's width of free space beyond them; it never shrinks the grid. Example: a
		/// right-most edge at 900 with a designer width of 800 asks for 1300, applied only if the
		/// grid is narrower.
		/// </summary>
		private void ResizeWorkArea()
		{
			double factualxsize = 0;
			double factualysize = 0;
			foreach (ItemDesigner ctl in _itemControls)
			{
				if ((ctl.Margin.Top + ctl.ActualHeight) > factualysize)
					factualysize = ctl.Margin.Top + ctl.ActualHeight;

				if ((ctl.Margin.Left + ctl.ActualWidth) > factualxsize)
					factualxsize = ctl.Margin.Left + ctl.ActualWidth;
			}

			// Half the width is used as the margin in both directions, height included.
			double h = this.ActualWidth / 2;

			double x = factualxsize + h;
			if (this.contentGrid.ActualWidth < x)
				this.contentGrid.Width = x;

			double y = factualysize + h;
			if (this.contentGrid.ActualHeight < y)
				this.contentGrid.Height = y;
		}

		/// <summary>
		/// Collects model files from every open project; in the XAML designer it returns an empty
		/// list, so no IDE calls run there.
		/// </summary>
		private List<VSModel> GetModels()
		{
			var result = new List<VSModel>();

			if (!DesignerProperties.GetIsInDesignMode(this))
				foreach (var p in Helper.CurrentProjects)
					if (p.Project != null)
						result.AddRange(GetModels(p.Project.ProjectItems));

			return result;
		}

		/// <summary>
		/// Recursively scans project items for files with the model extension. It descends into
		/// items of kind PhysicalFolder through ProjectItems and into those of kind VirtualFolder
		/// through SubProject. A null collection yields an empty list.
		/// </summary>
		private List<VSModel> GetModels(EnvDTE.ProjectItems items)
		{
			List<VSModel> result = new List<VSModel>();

			// These identifiers are compared with ProjectItem.Kind by exact string equality.
			string PhysicalFile = "{6BB5F8EE-4483-11D3-8BCF-00C04F8EC28C}";
			string PhysicalFolder = "{6BB5F8EF-4483-11D3-8BCF-00C04F8EC28C}";
			string VirtualFolder = "{66A26722-8FB5-11D2-AA7E-00C04F688DDE}";

			if (items != null)
			{
				foreach (ProjectItem item in items)
				{
					// Failures on a single item are swallowed, so one failing item does not stop
					// the scan.
					try
					{
						if (item.Kind == PhysicalFile)
						{
							// Compares the extension of the item's first file name, ignoring case,
							// with '.' plus ModelDesign.ModelFileType.
							if (string.Compare(System.IO.Path.GetExtension(item.FileNames[0]), '.' + ModelDesign.ModelFileType, true) == 0)
								result.Add(new VSModel(item));
						}
						else if (item.Kind == PhysicalFolder)
							result.AddRange(GetModels(item.ProjectItems));
						else if (item.Kind == VirtualFolder)
							result.AddRange(GetModels(item.SubProject.ProjectItems));
					}
					catch
					{}
				}
			}

			return result;
		}

		/// <summary>
		/// Refills the model combo box from the projects and restores the previous selection by
		/// Equals; if that model is no longer found, nothing is selected.
		/// </summary>
		private void ReloadModelsList()
		{
			try
			{
				// Detached while refilling, because clearing and reselecting would otherwise call
				// Reload; the finally block reattaches it even after a failure.
				modelsComboBox.SelectionChanged -= modelsComboBox_SelectionChanged;

				var selectedModel = (VSModel)modelsComboBox.SelectedItem;

				modelsComboBox.Items.Clear();
				foreach (var item in GetModels())
				{
					modelsComboBox.Items.Add(item);
					if (item.Equals(selectedModel))
						modelsComboBox.SelectedItem = item;
				}
			}
			finally
			{
				modelsComboBox.SelectionChanged += modelsComboBox_SelectionChanged;
			}
		}

		/// <summary>
		/// Saves the model, writes freshly generated code to the code file, updates the extension
		/// code file and refreshes the pane caption. Write failures and other failures are shown
		/// with different captions, and neither is rethrown.
		/// </summary>
		internal void SaveModel()
		{
			try
			{
				if (_model != null)
				{
					try
					{
						_model.Save();

						File.WriteAllText(_model.Model.Design.FullFilename_Code, _model.Model.GenerateCode());
						_model.Model.UpdateExtCode(_model.Model.Design.FullFilename_ExtCode);

						Helper.RefreshDesignerPaneCaption(_model.Model);
					}
					catch (Exception ex)
					{
						Helper.ShowError("Запись модели данных", ex);
					}
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Сохранение модели данных", ex);
			}
		}

		/// <summary>
		/// Returns false only when the user cancels. Yes saves the model first, and No continues
		/// and drops the unsaved changes. With no model or no changes it returns true without
		/// asking.
		/// </summary>
		private bool CheckChangesForContinue(string header)
		{
			bool result = true;

			if (_model != null && _model.Model != null)
			{
				if (((IXmlItem)_model.Model).HasChanges)
				{
					var response = MessageBox.Show("В случае продолжения вы потеряете все сделанные изменения в модели данных. Вы хотите сохранить модель данных?", header, MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation, MessageBoxResult.Yes);
					if (response == MessageBoxResult.Cancel)
						result = false;
					else if (response == MessageBoxResult.Yes)
						_model.Model.Save();
				}
			}

			return result;
		}

		/// <summary>
		/// Subscribes this designer to every item event; RemoveItemEventHandler must unsubscribe
		/// the same set, so that removed designers keep no handlers.
		/// </summary>
		private void AddItemEventHandler(ItemDesigner control)
		{
			control.ItemMouseMove += item_ItemMouseMove;
			control.ItemActivate += item_ItemActivate;
			control.ElementSelected += item_ElementSelected;
			control.ItemDragComplete += item_ItemDragComplete;
			control.ItemResizeComplete += item_ItemResizeComplete;
			control.ItemDragDelta += item_ItemDragDelta;
			control.ItemCollapsing += item_ItemCollapsing;
			control.LinkConnectorMove += control_LinkConnectorMove;
			control.LinkConnectorStop += control_LinkConnectorStop;
			control.ItemDelete += item_ItemDelete;
			control.LinkDeleted += item_ItemDeleteLink;
			control.TreeItemSelected += item_TreeItemSelected;
		}

		/// <summary>
		/// Mirror of AddItemEventHandler; keep both lists identical.
		/// </summary>
		private void RemoveItemEventHandler(ItemDesigner control)
		{
			control.ItemMouseMove -= item_ItemMouseMove;
			control.ItemActivate -= item_ItemActivate;
			control.ElementSelected -= item_ElementSelected;
			control.ItemDragComplete -= item_ItemDragComplete;
			control.ItemResizeComplete -= item_ItemResizeComplete;
			control.ItemDragDelta -= item_ItemDragDelta;
			control.ItemCollapsing -= item_ItemCollapsing;
			control.LinkConnectorMove -= control_LinkConnectorMove;
			control.LinkConnectorStop -= control_LinkConnectorStop;
			control.ItemDelete -= item_ItemDelete;
			control.LinkDeleted -= item_ItemDeleteLink;
			control.TreeItemSelected -= item_TreeItemSelected;
		}

		/// <summary>
		/// Removes every line touching the item. FindAll takes a snapshot first, because
		/// DeleteLinkLine(LinkLine) removes entries from _linkLines, and enumerating a list while
		/// it changes would throw.
		/// </summary>
		private void DeleteLinkLine(ItemDesigner item)
		{
			var connectors = _linkLines.FindAll(it => it.PrimaryPoint.Item == item || it.ForeignPoint.Item == item);
			foreach (var connector in connectors)
				DeleteLinkLine(connector);
		}

		/// <summary>
		/// Deletes the first entry on each pass, since each call removes it; the loop ends when the
		/// list is empty.
		/// </summary>
		private void ClearAllLinkConnectors()
		{
			while (_linkLines.Count > 0)
			{
				DeleteLinkLine(_linkLines[0]);
			}
		}

		/// <summary>
		/// Tears down a line and both its points: shapes, list entries and MouseDown handlers. The
		/// next RecalcLinkPoints call recreates the points.
		/// </summary>
		private void DeleteLinkLine(LinkLine line)
		{
			line.Clear();
			_linkLines.Remove(line);
			line.MouseDown -= linkConnector_MouseDown;

			line.PrimaryPoint.Clear();
			_linkPoints.Remove(line.PrimaryPoint);
			line.PrimaryPoint.MouseDown -= linkPoint_MouseDown;

			line.ForeignPoint.Clear();
			_linkPoints.Remove(line.ForeignPoint);
			line.ForeignPoint.MouseDown -= linkPoint_MouseDown;
		}

		/// <summary>
		/// Recalculates link points starting from control, then redraws each changed point together
		/// with its partner and the line between them. A designer whose render size is zero has not
		/// been laid out yet and is skipped.
		/// </summary>
		private void ReloadLinkConnectors(ItemDesigner control, bool withExternal)
		{
			//	Control first calculations
			if ((control.RenderSize.Width != 0) && (control.RenderSize.Width != double.NaN) && (control.RenderSize.Height != 0) && (control.RenderSize.Height != double.NaN))
			{
				RecalcLinkPoints(control, null);

				// Work list of the points flagged by Calc or by renumbering.
				var linked = _linkPoints.FindAll(it => it.HasChanged);
				while (linked.Count > 0)
				{
					var primaryPoint = linked[0];
					// The partner is the point for the same Link whose other end is this point's
					// item.
					var foreign = _linkPoints.Find(it => it.Link == primaryPoint.Link && it.ForeignItem == primaryPoint.Item);
					if (primaryPoint != null && foreign != null)
					{
						//	Recheck line
						var linkLine = _linkLines.Find(it => (it.PrimaryPoint == primaryPoint && it.ForeignPoint == foreign) || (it.PrimaryPoint == foreign && it.ForeignPoint == primaryPoint));

						//	Create new line
						if (linkLine == null)
						{
							// A line is created once per pair and reused afterwards; the search
							// above matches it with its points in either order.
							linkLine = new LinkLine(primaryPoint, foreign, contentGrid);
							linkLine.MouseDown += linkConnector_MouseDown;
							_linkLines.Add(linkLine);
						}

						//	Reload line
						primaryPoint.PreviewDraw();
						foreign.PreviewDraw();
						linkLine.Draw();
						primaryPoint.Draw();
						foreign.Draw();

						// Both ends are now drawn, so the partner leaves the work list too and the
						// pair is not drawn twice.
						linked.Remove(primaryPoint);
						linked.Remove(foreign);
					}
					else
					{
						// A point without a partner is dropped from the work list, which keeps the
						// loop finite.
						linked.Remove(linked[0]);
					}
				}
			}
		}

		/// <summary>
		/// Runs the per-item reload for every designer; each call redraws only what its own
		/// recalculation flagged.
		/// </summary>
		private void ReloadAllLinkConnectors()
		{
			foreach (var item in _itemControls)
				ReloadLinkConnectors(item, false);
		}

		/// <summary>
		/// Unhooks the designer, removes it from the grid and the list, and refreshes the go-to
		/// list. Its link lines must be removed separately beforehand.
		/// </summary>
		private void DeleteItemControl(ItemDesigner control)
		{
			RemoveItemEventHandler(control);
			contentGrid.Children.Remove(control);
			_itemControls.Remove(control);

			ReloadItemsList();
		}

		/// <summary>
		/// Replaces the designer's content with the model selected in the combo box, after offering
		/// to save pending changes. Old link lines are removed before the item designers, and the
		/// old model's change handler is detached before the new one is attached. Errors are shown
		/// to the user, and the grid is made visible again in every case.
		/// </summary>
		private void Reload()
		{
			try
			{
				// Hidden during the rebuild so intermediate states are not drawn.
				contentGrid.Visibility = Visibility.Hidden;

				ReloadModelsList();

				// If the user cancels, the current model and its designers stay as they are.
				if (CheckChangesForContinue("Загрузка модели данных"))
				{
					//	Clear link connectors (or lines)
					ClearAllLinkConnectors();

					//	Close and remove existing item designers
					while (_itemControls.Count != 0)
						DeleteItemControl(_itemControls[0]);

					//	Remove all model events handlers
					if (_model != null && _model.Model != null)
						(_model.Model as IXmlItem).PropertyChangedHandler -= model_PropertyChanged;

					// Restarts z-order numbering for the new set of designers.
					ItemDesigner.TopZIndex = 0;

					//	Current model
					_model = modelsComboBox.SelectedItem as VSModel;
					if (_model != null)
					{
						_model.Load();

						// Takes the cached password for this connection, or an empty string when
						// none is cached or integrated security is used.
						_model.Model.Design.Password = (
							GetConnectionPassword(_model.Model.Design.DbProvider, _model.Model.Design.Server, _model.Model.Design.Database, _model.Model.Design.IntegratedSecurity, _model.Model.Design.User) ?? 
							string.Empty
						);

						//	Add properties events handler
						Helper.RefreshDesignerPaneCaption(_model.Model);
						((IXmlItem)_model.Model).PropertyChangedHandler += new PropertyChangedEventHandler(model_PropertyChanged);

						//	Create item controls on designer
						foreach (Item item in _model.Model.Items)
							AddItemControl(item);

						//	Reload work area size
						ResizeWorkArea();
						// Lines are drawn only for designers that are already laid out; the size
						// check in ReloadLinkConnectors skips the others.
						ReloadAllLinkConnectors();

						//	Update project browser
						Helper.RefreshDesignerPaneCaption(_model.Model);
						_activeControl = null;
						_activeLinkConnector = null;
						Helper.DesignerSelectionChanged(_model.Model);

						// Applies the model's stored zoom to the new content.
						SetModelScale();
					}
					else
					{
						Helper.RefreshDesignerPaneCaption(null);
						Helper.DesignerSelectionChanged(null);
					}

					// Also runs when no model is selected, which empties the go-to list.
					ReloadItemsList();
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Загрузка модели", ex);
			}
			finally
			{
				contentGrid.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// Rebuilds the go-to combo box with the item names in sorted order and keeps the typed
		/// text. Its selection handler is detached meanwhile so that refilling does not trigger a
		/// search.
		/// </summary>
		private void ReloadItemsList()
		{
			try
			{
				// Store!
				gotoItemComboBox.SelectionChanged -= gotoItemComboBox_SelectionChanged;
				var text = gotoItemComboBox.Text;

				gotoItemComboBox.Items.Clear();
				if (_model != null)
				{
					//	Sort list
					var sList = new List<string>();
					foreach (var item in _model.Model.Items)
						sList.Add(item.Name);
					// string.Compare here is culture-sensitive.
					sList.Sort((string a, string b) => { return string.Compare(a, b); });

					//	Fill gotoItem
					foreach (var item in sList)
						gotoItemComboBox.Items.Add(item);
				}

				// Restore!
				gotoItemComboBox.Text = text;
			}
			finally
			{
				gotoItemComboBox.SelectionChanged += gotoItemComboBox_SelectionChanged;
			}
		}

		/// <summary>
		/// Creates a designer for item above all the others (TopZIndex is incremented before use),
		/// positions it from the item's stored design margins and width, adds it to the grid and
		/// hooks its events.
		/// </summary>
		private ItemDesigner AddItemControl(Item item)
		{
			//	Create and add item control
			var result = new ItemDesigner(item);
			_itemControls.Add(result);

			ReloadItemsList();

			//	Set z'index
			Panel.SetZIndex(result, ItemDesigner.TopZIndex = ItemDesigner.TopZIndex + 1);

			//	Set item control properties
			result.Margin = new Thickness(item.Design.Left, item.Design.Top, item.Design.Right, item.Design.Bottom);
			result.Width = item.Design.Width;
			contentGrid.Children.Add(result);

			AddItemEventHandler(result);

			return result;
		}

		/// <summary>
		/// Marks the designers inside the rubber-band rectangle as selected and clears the rest. It
		/// returns the selected ones, or an empty list when there is no rectangle.
		/// </summary>
		private List<ItemDesigner> GetSelectedItems()
		{
			//	Create list of items which are in selection's square
			var result = new List<ItemDesigner>();
			if (_selectRectangle != null)
			{
				var sleft = _selectRectangle.Margin.Left;
				var sright = _selectRectangle.Margin.Left + _selectRectangle.ActualWidth;
				var stop = _selectRectangle.Margin.Top;
				var sbottom = _selectRectangle.Margin.Top + _selectRectangle.ActualHeight;
				foreach (ItemDesigner item in _itemControls)
				{
					// An item counts only if it lies entirely inside the rectangle; the others
					// lose their selection, so the selection follows the rectangle as it changes.
					if ((item.Margin.Left >= sleft) && ((item.Margin.Left + item.ActualWidth) <= sright) && (item.Margin.Top >= stop) && ((item.Margin.Top + item.ActualHeight) <= sbottom))
					{
						result.Add(item);
						item.Select();
					}
					else
						item.ClearSelection();
				}
			}
			return result;
		}

		/// <summary>
		/// Looks up a cached password for the connection, comparing server, database and user
		/// without case; returns null for integrated security or when nothing matches.
		/// </summary>
		internal static string GetConnectionPassword(DbProviders provider, string server, string database, bool integrated, string user)
		{
			var result = default(string);

			if (!integrated)
			{
				var connection = _connections.Find(it => it.DbProvider == provider && string.Compare(it.Server, server, true) == 0 && string.Compare(it.Database, database, true) == 0 && string.Compare(it.User, user, true) == 0);
				if (connection != null)
					result = connection.Password;
			}

			return result;
		}

		/// <summary>
		/// Stores or replaces a password in the cache. It ignores integrated security and blank
		/// passwords, so a blank value never overwrites a stored one.
		/// </summary>
		internal static void SetConnectionPassword(DbProviders provider, string server, string database, bool integrated, string user, string password)
		{
			if (!integrated && !string.IsNullOrWhiteSpace(password))
			{
				var current = _connections.Find(it => it.DbProvider == provider && string.Compare(it.Server, server, true) == 0 && string.Compare(it.Database, database, true) == 0 && string.Compare(it.User, user, true) == 0);
				if (current != null)
				{
					current.Password = password;

					return;
				}

				current = new Connection();
				current.DbProvider = provider;
				current.Server = server;
				current.Database = database;
				current.IntegratedSecurity = integrated;
				current.User = user;
				current.Password = password;

				_connections.Add(current);
			}
		}

		/// <summary>
		/// Connector from the top-centre of one item to the top-centre of another.
		/// </summary>
		private void SetConnectorPosition(Line connector, ItemDesigner startControl, ItemDesigner finishControl)
		{
			SetConnectorPosition(connector, startControl, new Point(finishControl.Margin.Left + finishControl.ActualWidth / 2, finishControl.Margin.Top));
		}

		private void SetConnectorPosition(Line connector, ItemDesigner startControl, Point finishPoint)
		{
			SetConnectorPosition(connector, new Point(startControl.Margin.Left + startControl.ActualWidth / 2, startControl.Margin.Top), finishPoint);
		}

		/// <summary>
		/// Makes the connector visible and sets both of its ends.
		/// </summary>
		private void SetConnectorPosition(Line connector, Point startPoint, Point finishPoint)
		{
			if (connector.Visibility != Visibility.Visible)
				connector.Visibility = Visibility.Visible;

			// dh is half the vertical distance and is added twice, so the end lands on
			// finishPoint: from (100,50) to (300,250), dw = 200 and dh = 100 give (300,250).
			var dh = (finishPoint.Y - startPoint.Y) / 2;
			var dw = finishPoint.X - startPoint.X;

			connector.X1 = startPoint.X;
			connector.Y1 = startPoint.Y;
			connector.X2 = startPoint.X + dw;
			connector.Y2 = startPoint.Y + dh + dh;
		}

		/// <summary>
		/// Removes the temporary dashed connector; the next ShowLinkConnector call creates a fresh
		/// one.
		/// </summary>
		private void HideLinkConnector()
		{
			if (_linkConnector != null)
			{
				contentGrid.Children.Remove(_linkConnector);
				_linkConnector = null;
			}
		}

		/// <summary>
		/// Creates the dashed red connector once; further calls reuse it.
		/// </summary>
		private void ShowLinkConnector()
		{
			if (_linkConnector == null)
			{
				_linkConnector = new Line();
				_linkConnector.Stroke = new SolidColorBrush(Colors.Red);
				_linkConnector.StrokeDashArray = new DoubleCollection() { 2 };
				_linkConnector.StrokeThickness = 2;
				Panel.SetZIndex(_linkConnector, 0);
				contentGrid.Children.Add(_linkConnector);
			}
		}

		/// <summary>
		/// Ends a link drag. With both a start and a finish item, it drafts a new Link owned by the
		/// start item, pointing at the finish item and named after it, then opens the link window.
		/// The start and finish fields stay set for linkWindow_Closed; in every other case both are
		/// cleared here.
		/// </summary>
		private void LinkConnectorStop()
		{
			HideLinkConnector();

			if (_linkStartControl != null)
			{
				// Resizing of the start item is switched back on, and its link markers are hidden.
				_linkStartControl.CanResize = true;
				_linkStartControl.HideStartLink();
				_linkStartControl.HideStopLink();

				if (_linkFinishControl != null)
				{
					_linkFinishControl.HideStartLink();
					_linkFinishControl.HideStopLink();

					var link = new Link();
					link.Owner = _linkStartControl.Item;
					link.Foreign = _linkFinishControl.Item.Name;
					link.Name = link.Foreign;

					LinkWindow.AddLinkShow(link, PresentPanel, linkWindow_Closed);
				}
				else
				{
					_linkStartControl = default(ItemDesigner);
					_linkFinishControl = default(ItemDesigner);
				}
			}
			else
			{
				_linkStartControl = default(ItemDesigner);
				_linkFinishControl = default(ItemDesigner);
			}
		}

		/// <summary>
		/// Menu item factory; without a click handler the item is shown disabled.
		/// </summary>
		private MenuItem NewMenuItem(string header, object tag, RoutedEventHandler onClick)
		{
			var result = new MenuItem();
			result.Header = header;
			result.Tag = tag;
			if (onClick != null)
				result.Click += onClick;
			else
				result.IsEnabled = false;

			return result;
		}

		
		/// <summary>
		/// Stops the item-drag auto-scroll timers if they are running.
		/// </summary>
		private void StopItemTimers()
		{
			if (_autoScrollHTimer_Item.Enabled)
				_autoScrollHTimer_Item.Stop();
			if (_autoScrollVTimer_Item.Enabled)
				_autoScrollVTimer_Item.Stop();
		}

		
		/// <summary>
		/// Clears the selection on every designer except exclude and deactivates the active link
		/// line.
		/// </summary>
		private void ClearSelectedItems(ItemDesigner exclude)
		{
			if (_activeLinkConnector != null)
			{
				_activeLinkConnector.Deactivate();
				_activeLinkConnector = null;
			}

			foreach (ItemDesigner item in _itemControls)
				if (item != exclude)
					item.ClearSelection();
		}

		
		/// <summary>
		/// Stops the selection auto-scroll timers and removes the rubber-band rectangle.
		/// </summary>
		private void StopModelTimers()
		{
			if (_autoScrollHTimer_Select.Enabled)
				_autoScrollHTimer_Select.Stop();
			if (_autoScrollVTimer_Select.Enabled)
				_autoScrollVTimer_Select.Stop();
			if (_selectRectangle != null)
			{
				contentGrid.Children.Remove(_selectRectangle);
				_selectRectangle = null;
			}
		}

		
		/// <summary>
		/// Replaces the grid's render transform with one scaled by the model's Scale and shows that
		/// scale as a percentage in the zoom tooltips. It requires a loaded model.
		/// </summary>
		private void SetModelScale()
		{
			// A new ScaleTransform starts at 1, so multiplying sets exactly the stored scale
			// rather than compounding it.
			var transform = new ScaleTransform();
			contentGrid.RenderTransform = transform;

			transform.ScaleX *= (double)_model.Model.Design.Scale;
			transform.ScaleY *= (double)_model.Model.Design.Scale;

			zoomOutImage.ToolTip = "Уменьшить масштаб (" + (_model.Model.Design.Scale * 100).ToString() + "%)";
			zoomInImage.ToolTip = "Увеличить масштаб (" + (_model.Model.Design.Scale * 100).ToString() + "%)";
			zoomActualImage.ToolTip = "Нормальный масштаб (" + (_model.Model.Design.Scale * 100).ToString() + "%)";
		}

		
		/// <summary>
		/// Opens the product web site through the shell's default handler.
		/// </summary>
		private void OpenSite()
		{
			System.Diagnostics.Process.Start("http://product-site.example/");
		}

		
		/// <summary>
		/// Next slot on the point's side: one more than the highest position among points on that
		/// side that belong to or face the same item. With positions 1 and 3 taken it returns 4;
		/// with none taken it returns 1. The point itself is not yet in _linkPoints when this runs.
		/// </summary>
		private byte GetFreeSectorPosition(LinkPoint point)
		{
			var result = default(byte);
			var points = _linkPoints.FindAll(it => (it.Item == point.Item || it.ForeignItem == point.Item) && it.Sector == point.Sector);
			foreach (var it in points)
				if (it.SectorPosition >= result)
					result = it.SectorPosition;
			// In the default unchecked context, a highest position of 0xFF wraps to 0 here.
			result++;

			return result;
		}

		
		/// <summary>
		/// Renumbers the points on each side of each designer as 1..n in their current order and
		/// stores n in each, for sectors SECTOR_TOP through SECTOR_LEFT. The setters flag the
		/// points whose number or count changes, so the neighbours of a new point are redrawn too.
		/// </summary>
		private void RecalcSectorPositions()
		{
			foreach (var item in _itemControls)
				for (var sector = ItemDesigner.SECTOR_TOP; sector <= ItemDesigner.SECTOR_LEFT; sector++)
				{
					var points = _linkPoints.FindAll(it => it.Item == item && it.Sector == sector);
					// Sorting by the old position keeps the existing order; a point that just
					// moved to this side carries 0xFF and sorts last.
					points.Sort((a, b) => { if (a.SectorPosition < b.SectorPosition) return -1; else if (a.SectorPosition > b.SectorPosition) return 1; else return 0; });
					for (byte i = 0; i < points.Count; i++)
					{
						// Example: positions 2, 5 and 0xFF become 1, 2 and 3, each with a count of
						// 3.
						points[i].SectorPosition = (byte)(i + 1);
						points[i].SectorNumbers = (byte)points.Count;
					}
				}
		}

		
		/// <summary>
		/// Ensures link points exist for every link leaving or entering control and recalculates
		/// them. For each outgoing link, the foreign designer is processed recursively with the new
		/// or changed point as parent. The recursion stops where Calc reports no change or the
		/// designer is null. Incoming links get points on both ends but no recursion. The method
		/// ends by renumbering every side.
		/// </summary>
		private void RecalcLinkPoints(ItemDesigner control, LinkPoint parent)
		{
			if (control != null)
			{
				//	Calc external control points
				foreach (Link link in control.Item.Links)
				{
					// Null when no designer carries the foreign name; the point is still created,
					// and Calc then does nothing for it.
					var renderItem = _itemControls.Find(it => it.Item.Name == link.Foreign);
					var linkPoint = _linkPoints.Find(it => it.Item == control && it.Link == link);
					if (linkPoint == null)
					{
						linkPoint = new LinkPoint(link, control, renderItem, contentGrid);
						linkPoint.Calc(parent);
						// Placed after the existing points on its side; RecalcSectorPositions
						// later compacts the numbers.
						linkPoint.SectorPosition = GetFreeSectorPosition(linkPoint);
						linkPoint.MouseDown += linkPoint_MouseDown;
						_linkPoints.Add(linkPoint);
						// A newly created point always recurses, so the far item gets its matching
						// point in the same pass.
						RecalcLinkPoints(renderItem, linkPoint);
					}
					else if (linkPoint.Calc(parent))
						RecalcLinkPoints(renderItem, linkPoint);
				}

				//	Calc internal control points
				foreach (ItemDesigner fcontrol in _itemControls)
					foreach (Link link in fcontrol.Item.Links)
						if (link.Foreign == control.Item.Name)
						{
							// Point on this control for a link that fcontrol owns.
							var linkPoint = _linkPoints.Find(it => it.Item == control && it.Link == link);
							if (linkPoint == null)
							{
								linkPoint = new LinkPoint(link, control, fcontrol, contentGrid);
								linkPoint.Calc(parent);
								linkPoint.SectorPosition = GetFreeSectorPosition(linkPoint);
								linkPoint.MouseDown += linkPoint_MouseDown;
								_linkPoints.Add(linkPoint);
							}
							else
								linkPoint.Calc(parent);

							// Matching point on the owning control, so that both ends exist for
							// ReloadLinkConnectors to pair.
							linkPoint = _linkPoints.Find(it => it.Item == fcontrol && it.Link == link);
							if (linkPoint == null)
							{
								linkPoint = new LinkPoint(link, fcontrol, control, contentGrid);
								linkPoint.Calc(parent);
								linkPoint.SectorPosition = GetFreeSectorPosition(linkPoint);
								linkPoint.MouseDown += linkPoint_MouseDown;
								_linkPoints.Add(linkPoint);
							}
							else
								linkPoint.Calc(parent);
						}

				RecalcSectorPositions();
			}
		}

		/// <summary>
		/// Returns every link line to its plain look and clears the items' field highlights;
		/// _activeLinkConnector is left unchanged.
		/// </summary>
		public void DeactivateAllLinks()
		{
			foreach (var it in _linkLines)
				it.Deactivate();
		}
		#endregion

		#region Event handlers

		/// <summary>
		/// Scrolls to the designer whose item name matches text without regard to case, then
		/// activates and expands it. Blank text, or a name with no match, deactivates the active
		/// designer; a missing match also shows a message.
		/// </summary>
		private void FindItem(string text)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(text))
				{
					if (_activeControl != null)
						_activeControl.Deactivate();
				}
				else
				{
					var item = _itemControls.Find(it => string.Compare(it.Item.Name, text, true) == 0);
					if (item == null)
					{
						if (_activeControl != null)
							_activeControl.Deactivate();

						MessageBox.Show(XString.Values("Сущность с именем '{0}' не найдена.", text), "Поиск", MessageBoxButton.OK, MessageBoxImage.Information);
					}
					else
					{
						// Centres the item in the view when it is smaller than the view; otherwise
						// aligns its left and top with the view. Example: left 1000, width 200 and
						// a view width of 800 give an offset of 1000 - 400 + 100 = 700.
						var dw = item.Margin.Left;
						if (item.RenderSize.Width < this.ActualWidth)
							dw = dw - this.ActualWidth / 2 + item.RenderSize.Width / 2;

						var dh = item.Margin.Top;
						if (item.RenderSize.Height < this.ActualHeight)
							dh = dh - this.ActualHeight / 2 + item.RenderSize.Height / 2;

						contentScrollViewer.ScrollToHorizontalOffset(dw);
						contentScrollViewer.ScrollToVerticalOffset(dh);

						item.Activate();
						item.DoCollapsing(false);
					}
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Поиск сущностей", ex);
			}
		}

		#region Unsafety methods

		/// <summary>
		/// Relative-scroll and drag wrappers for the auto-scroll timers. They run later from the
		/// dispatcher queue, when state may have changed, and swallow any exception so it does not
		/// surface from the queue.
		/// </summary>
		private void safety_contentScrollViewer_ScrollToHorizontalOffset(double dw)
		{
			try
			{
				contentScrollViewer.ScrollToHorizontalOffset(contentScrollViewer.HorizontalOffset + dw);
			}
			catch
			{
				;
			}
		}

		/// <summary>
		/// _activeControl can become null between queueing and running; the resulting exception is
		/// swallowed like any other.
		/// </summary>
		private void safety_activeControl_DoDragPreview(double dw, double dh)
		{
			try
			{
				_activeControl.DoDragPreview(dw, dh);
			}
			catch
			{
				;
			}
		}

		private void safety_contentScrollViewer_ScrollToVerticalOffset(double dh)
		{
			try
			{
				contentScrollViewer.ScrollToVerticalOffset(contentScrollViewer.VerticalOffset + dh);
			}
			catch
			{
				;
			}
		}

		#endregion

		#region Links event handling

		/// <summary>
		/// A click on a marker selects its link: it finds the line that uses the point, clears the
		/// item selection and the other lines, activates that line and passes its Link to
		/// Helper.DesignerSelectionChanged.
		/// </summary>
		private void linkPoint_MouseDown(object sender, MouseButtonEventArgs e)
		{
			var point = sender as LinkPoint;
			if (point != null)
			{
				var connector = _linkLines.Find(it => it.PrimaryPoint == point || it.ForeignPoint == point);
				if (connector != null)
				{
					//	Deactivate items and links
					ClearSelectedItems(null);
					DeactivateAllLinks();

					//	Activate exact link
					connector.Activate();
					_activeLinkConnector = connector;
					Helper.DesignerSelectionChanged(connector.PrimaryPoint.Link);
				}
			}
		}

		/// <summary>
		/// Same selection behaviour for a click on the line itself.
		/// </summary>
		private void linkConnector_MouseDown(object sender, MouseButtonEventArgs e)
		{
			LinkLine connector = sender as LinkLine;
			if (connector != null)
			{
				//	Deactivate items and links
				ClearSelectedItems(null);
				DeactivateAllLinks();

				//	Activate exact link
				connector.Activate();
				_activeLinkConnector = connector;
				Helper.DesignerSelectionChanged(connector.PrimaryPoint.Link);
			}
		}

		#endregion

		#region Scroll event handling

		/// <summary>
		/// Runs on each tick while an item is dragged near a horizontal edge. It queues a half-band
		/// scroll and moves the dragged item by the same amount so the item stays under the
		/// pointer. Leftward steps are clipped to the remaining scroll offset, and rightward steps
		/// are limited by _autoScrollLeftWidth. The timer stops when there is no room left or no
		/// active item.
		/// </summary>
		private void _autoScrollHTimer_Item_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				// -1, 1 or 0 for left, right or centre, times 30 with the default band.
				double dw = (_autoScrollHorizontalMode == HorizontalAlignment.Left ? -1 : (_autoScrollHorizontalMode == HorizontalAlignment.Right ? 1 : 0)) * _autoScrollBorderWidth / 2;
				// The queued lambda captures the variable dw rather than its value, so clipping
				// below also applies to this scroll if it has not yet run.
				Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => safety_contentScrollViewer_ScrollToHorizontalOffset(dw)));
				if (dw < 0)
				{
					// The offset is read on the dispatcher thread, which owns the scroll viewer.
					var offset = Dispatcher.Invoke(() => contentScrollViewer.HorizontalOffset);
					if (offset > 0)
					{
                        // The step is cut to the offset left, so the panel moves as far as the view.
                        if (-dw > offset)
                            dw = -offset;

                        if (_activeControl != null)
							Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => safety_activeControl_DoDragPreview(dw, 0.0)));
						else
							_autoScrollHTimer_Item.Stop();
					}
				}
				else if (dw > 0)
				{
					// Rightward budget: each step is taken from _autoScrollLeftWidth and clipped
					// to what remains. With 50 left, the first tick moves 30 and leaves 20, the
					// second moves 20, and the third stops the timer.
					if (_autoScrollLeftWidth > 0)
					{
						if (dw > _autoScrollLeftWidth)
							dw = _autoScrollLeftWidth;
						_autoScrollLeftWidth -= dw;

						if (_activeControl != null)
							Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => safety_activeControl_DoDragPreview(dw, 0.0)));
						else
							_autoScrollHTimer_Item.Stop();
					}
					else
						_autoScrollHTimer_Item.Stop();
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Таймер горизонтальной прокрутки", ex);
			}
		}

		/// <summary>
		/// Vertical counterpart of the horizontal handler, using _autoScrollLeftHeight as the
		/// downward budget.
		/// </summary>
		private void _autoScrollVTimer_Item_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				// -1, 1 or 0 for top, bottom or centre, times half the band.
				double dh = (_autoScrollVerticalMode == VerticalAlignment.Top ? -1 : (_autoScrollVerticalMode == VerticalAlignment.Bottom ? 1 : 0)) * _autoScrollBorderWidth / 2;
				Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => safety_contentScrollViewer_ScrollToVerticalOffset(dh)));
				if (dh < 0)
				{
					var offset = Dispatcher.Invoke(() => contentScrollViewer.VerticalOffset);
					if (offset > 0)
					{
                        if (-dh > offset)
                            dh = -offset;

                        if (_activeControl != null)
                            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => safety_activeControl_DoDragPreview(0.0, dh)));
                        else
                            _autoScrollVTimer_Item.Stop();
                    }
				}
				else if (dh > 0)
				{
					if (_autoScrollLeftHeight > 0)
					{
						if (dh > _autoScrollLeftHeight)
							dh = _autoScrollLeftHeight;
						_autoScrollLeftHeight -= dh;

						if (_activeControl != null)
							Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => safety_activeControl_DoDragPreview(0.0, dh)));
						else
							_autoScrollVTimer_Item.Stop();
					}
					else
						_autoScrollVTimer_Item.Stop();
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Таймер вертикальной прокрутки", ex);
			}
		}

		/// <summary>
		/// During rubber-band selection each tick only scrolls the view by half the band; nothing
		/// is dragged and no budget applies.
		/// </summary>
		private void _autoScrollHTimer_Select_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				var dw = (_autoScrollHorizontalMode == HorizontalAlignment.Left ? -1 : (_autoScrollHorizontalMode == HorizontalAlignment.Right ? 1 : 0)) * _autoScrollBorderWidth / 2;
				Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => safety_contentScrollViewer_ScrollToHorizontalOffset(dw)));
			}
			catch (Exception ex)
			{
				Helper.ShowError("Таймер горизонтальной прокрутки (select)", ex);
			}
		}

		/// <summary>
		/// Vertical counterpart of the selection scroll.
		/// </summary>
		private void _autoScrollVTimer_Select_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				var dh = (_autoScrollVerticalMode == VerticalAlignment.Top ? -1 : (_autoScrollVerticalMode == VerticalAlignment.Bottom ? 1 : 0)) * _autoScrollBorderWidth / 2;
				Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => safety_contentScrollViewer_ScrollToVerticalOffset(dh)));
			}
			catch (Exception ex)
			{
				Helper.ShowError("Таймер горизонтальной прокрутки (select)", ex);
			}
		}

		#endregion

		#region ItemDesigner event handling

		/// <summary>
		/// While the left button is held, starts or stops item-drag auto-scroll from the pointer
		/// position in the designer; once the button is released it stops both timers. A timer is
		/// started only when it is not already running, so its mode and budget are set once per
		/// approach to an edge.
		/// </summary>
		private void item_ItemMouseMove(object sender, MouseEventArgs e)
		{
			try
			{
				var control = (ItemDesigner)sender;
				if (e.LeftButton == MouseButtonState.Pressed)
				{
					var p = e.GetPosition(this);

					// The first move of a drag records where inside the item the pointer grabbed
					// it.
					if (_autoScrollStartPoint == default(Point))
						_autoScrollStartPoint = e.GetPosition(control);

					// p.X - start.X is the item's left edge in view coordinates, so this fires
					// once that edge comes within three band widths (180) of the right side.
					// Example: view width 1000, pointer at 900, grab offset 50: 900 + 120 - 50 =
					// 970 > 940, so scrolling starts.
					if (p.X + _autoScrollBorderWidth * 2 - _autoScrollStartPoint.X > this.ActualWidth - _autoScrollBorderWidth)
					{
						if (!_autoScrollHTimer_Item.Enabled)
						{
							_autoScrollHorizontalMode = HorizontalAlignment.Right;
							// Free space to the right of the item in the grid, minus one band.
							// Grid width 2000, item left 1500 and width 200 give 2000 - 1700 - 60
							// = 240, which is eight ticks of 30.
							_autoScrollLeftWidth = contentGrid.ActualWidth - e.GetPosition(contentGrid).X - control.ActualWidth + _autoScrollStartPoint.X - _autoScrollBorderWidth;
							_autoScrollHTimer_Item.Start();
						}
					}
					else if (p.X < _autoScrollBorderWidth)
					{
						if (!_autoScrollHTimer_Item.Enabled)
						{
							// Leftward scrolling needs no budget here; the timer handler clips it
							// to the scroll offset.
							_autoScrollHorizontalMode = HorizontalAlignment.Left;
							_autoScrollHTimer_Item.Start();
						}
					}
					else
					{
						if (_autoScrollHTimer_Item.Enabled)
							_autoScrollHTimer_Item.Stop();
					}

					// Same test for the bottom edge, using heights.
					if (p.Y + _autoScrollBorderWidth * 2 - _autoScrollStartPoint.Y > this.ActualHeight - _autoScrollBorderWidth)
					{
						if (!_autoScrollVTimer_Item.Enabled)
						{
							_autoScrollVerticalMode = VerticalAlignment.Bottom;
							_autoScrollLeftHeight = contentGrid.ActualHeight - e.GetPosition(contentGrid).Y - control.ActualHeight + _autoScrollStartPoint.Y - _autoScrollBorderWidth;
							_autoScrollVTimer_Item.Start();
						}
					}
					else if (p.Y < _autoScrollBorderWidth)
					{
						if (!_autoScrollVTimer_Item.Enabled)
						{
							_autoScrollVerticalMode = VerticalAlignment.Top;
							_autoScrollVTimer_Item.Start();
						}
					}
					else
					{
						if (_autoScrollVTimer_Item.Enabled)
							_autoScrollVTimer_Item.Stop();
					}
				}
				else
				{
					StopItemTimers();
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка движения мыши (item)", ex);
			}
		}

		/// <summary>
		/// After a resize, the grid may need to grow and the item's link points may move.
		/// </summary>
		private void item_ItemResizeComplete(object sender, EventArgs e)
		{
			try
			{
				ResizeWorkArea();
				var itemDesigner = (ItemDesigner)sender;
				ReloadLinkConnectors(itemDesigner, true);
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка завершения изменения размера (item)", ex);
			}
		}

		/// <summary>
		/// Applies one drag delta to every selected designer, so a multi-selection moves together.
		/// </summary>
		private void item_ItemDragDelta(object sender, ItemDesigner.DragDeltaEventArgs e)
		{
			try
			{
				foreach (var it in _itemControls)
					if (it.IsSelected)
						it.DoDrag(e.HChange, e.VChange);
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка перетаскивания (item)", ex);
			}
		}

		/// <summary>
		/// Finishes the drag on all selected designers, then grows the grid and redraws links
		/// starting from the sender.
		/// </summary>
		private void item_ItemDragComplete(object sender, EventArgs e)
		{
			try
			{
				var control = (ItemDesigner)sender;

				foreach (var it in _itemControls)
					if (it.IsSelected)
						it.DoDragComplete();

				// Back to the (0,0) marker, so the next drag records a new grab offset.
				_autoScrollStartPoint = default(Point);
				ResizeWorkArea();
				ReloadLinkConnectors(control, true);
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка завершения перетаскивания (item)", ex);
			}
		}

		/// <summary>
		/// Makes the sender the active designer and passes its selected element, or else its item,
		/// to Helper.DesignerSelectionChanged. It then clears the other selections and the active
		/// lines.
		/// </summary>
		private void item_ItemActivate(object sender, EventArgs e)
		{
			try
			{
				_activeControl = (ItemDesigner)sender;
				if (_activeControl.SelectedElement != null)
					Helper.DesignerSelectionChanged(_activeControl.SelectedElement);
				else
					Helper.DesignerSelectionChanged(_activeControl.Item);

				ClearSelectedItems(_activeControl);
				DeactivateAllLinks();
			}
			catch (Exception ex)
			{
				Helper.ShowError("Активация панели сущности", ex);
			}
		}

		/// <summary>
		/// Asks for confirmation (default No), then removes the item from the model, its link lines
		/// and its designer, in that order.
		/// </summary>
		private void item_ItemDelete(object sender, EventArgs e)
		{
			try
			{
				var item = (ItemDesigner)sender;
				if (MessageBox.Show(XString.Values("Вы действительно хотите удалить сущность '{0}'?", item.Item.Name), "Удаление сущности", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
				{
					_model.Model.RemoveItem(item.Item);
					DeleteLinkLine(item);
					DeleteItemControl(item);
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Удаление сущности", ex);
			}
		}

		/// <summary>
		/// A tree entry tagged with a Link activates that link's line; any other entry only
		/// deactivates all lines. _activeLinkConnector is not changed here.
		/// </summary>
		private void item_TreeItemSelected(object sender, ItemDesigner.TreeItemSelectedEventArgs e)
		{
			try
			{
				if (e.Item.Tag is Link)
				{
					var link = (Link)e.Item.Tag;
					DeactivateAllLinks();
					var connector = _linkLines.Find(it => it.PrimaryPoint.Link == link);
					if (connector != null)
						connector.Activate();
				}
				else
					DeactivateAllLinks();
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обновление ссылочных полей сущности", ex);
			}
		}

		/// <summary>
		/// Removes the line of the deleted link, if one is drawn, and clears all highlights.
		/// </summary>
		private void item_ItemDeleteLink(object sender, ItemDesigner.DeleteLinkEventArgs e)
		{
			try
			{
				var connector = _linkLines.Find(it => it.PrimaryPoint.Link == e.Link);
				if (connector != null)
					DeleteLinkLine(connector);

				DeactivateAllLinks();
			}
			catch (Exception ex)
			{
				Helper.ShowError("Удаление ссылочного поля сущности", ex);
			}
		}

		/// <summary>
		/// Forwards the element chosen inside a designer to Helper.DesignerSelectionChanged.
		/// </summary>
		private void item_ElementSelected(object sender, ItemDesigner.ElementSelectedEventArgs e)
		{
			try
			{
				Helper.DesignerSelectionChanged(e.Element);
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка выбора элемента (item)", ex);
			}
		}

		/// <summary>
		/// Collapses or expands every selected designer together, and deactivates the lines.
		/// </summary>
		private void item_ItemCollapsing(object sender, ItemDesigner.CollapsingEventArgs e)
		{
			try
			{
				foreach (ItemDesigner item in _itemControls)
					if (item.IsSelected)
						item.DoCollapsing(e.IsCollapsed);

				DeactivateAllLinks();
			}
			catch (Exception ex)
			{
				Helper.ShowError("Схлопывание панели сущности", ex);
			}
		}

		#endregion

		#region Model event handling

		/// <summary>
		/// Handles model property changes according to the current selection. A renamed item
		/// refreshes the active designer's header, and a changed link type or target rebuilds the
		/// affected lines. A renamed, re-keyed or retyped element refreshes the active tree. The
		/// pane caption is refreshed after every change.
		/// </summary>
		private void model_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			try
			{
				// Name changing while no element is selected in the active designer means the item
				// itself was renamed.
				if (e.PropertyName == "Name" && _activeControl != null && _activeControl.SelectedElement == null)
					_activeControl.ViewHeader();
				else if ((e.PropertyName == "Type" || e.PropertyName == "Foreign") && _activeControl != null && _activeControl.IsLinkSelected)
				{
					// Link edited inside the active designer: its lines are dropped and rebuilt
					// from that designer.
					DeleteLinkLine(_activeControl);
					ReloadLinkConnectors(_activeControl, true);
				}
				else if ((e.PropertyName == "Type" || e.PropertyName == "Foreign") && _activeLinkConnector != null && _activeLinkConnector.PrimaryPoint != null && _activeLinkConnector.PrimaryPoint.Item != null)
				{
					// Link edited through the active line: the Link is remembered because
					// rebuilding replaces the LinkLine objects, and the new line for it is then
					// reactivated.
					var link = _activeLinkConnector.PrimaryPoint.Link;
					DeleteLinkLine(_activeLinkConnector.PrimaryPoint.Item);
					ReloadLinkConnectors(_activeLinkConnector.PrimaryPoint.Item, true);

					var connector = _linkLines.Find(it => it.PrimaryPoint.Link == link);
					if (connector != null)
					{
						connector.Activate();
						_activeLinkConnector = connector;
					}
				}
				else if ((e.PropertyName == "Name" || e.PropertyName == "IsKey" || e.PropertyName == "Type") && _activeControl != null && _activeControl.SelectedElement != null)
				{
					_activeControl.RefreshTree();
				}

				Helper.RefreshDesignerPaneCaption(_model == null ? null : _model.Model);
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка изменения свойств (model)", ex);
			}
		}

		#endregion

		#region Control event handling

		/// <summary>
		/// Loads the chosen model, then warns when CheckModelVersion returns 1 and offers to open
		/// the product site.
		/// </summary>
		private void modelsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			try
			{
				Reload();

				//	Очень старая модель?
				if (_model != null && _model.Model != null && _model.Model.CheckModelVersion() == 1)
				{
					var result = MessageBox.Show("Версия вашего дизайнера модели данных устарела. Необходимо скачать обновленный пакет на сайте Сообщества Valviza.Net.\r\nПерейти на сайт Сообщества?", "Устаревшая версия дизайнера модели", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
					if (result == MessageBoxResult.Yes)
						OpenSite();
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Выбор модели данных", ex);
			}
		}

		/// <summary>
		/// Loaded can fire more than once, so the first-time setup is guarded by _isloaded.
		/// </summary>
		private void this_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				if (!_isloaded)
				{
					PresentPanel = mainGrid;

					ReloadModelsList();

					_isloaded = true;
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Загрузка дизайнера модели данных", ex);
			}
		}

		/// <summary>
		/// When CheckModelVersion returns 1, Yes opens the site without saving, No saves anyway and
		/// Cancel does nothing; for any other result the model is saved directly.
		/// </summary>
		private void saveModelImage_MouseDown(object sender, MouseButtonEventArgs e)
		{
			//	Очень старая модель?
			if (_model != null && _model.Model.CheckModelVersion() == 1)
			{
				var result = MessageBox.Show("Версия вашего дизайнера модели данных устарела. Необходимо скачать обновленный пакет на сайте Сообщества Valviza.Net. Сохранение модели, созданной в более новой версии может привести к ошибкам в существующем коде приложений.\r\nПерейти на сайт Сообщества?", "Устаревшая версия дизайнера модели", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
				if (result == MessageBoxResult.Yes)
					OpenSite();
				else if (result == MessageBoxResult.No)
					SaveModel();
			}
			else
				SaveModel();
		}

		/// <summary>
		/// Goes through Reload, so unsaved changes are offered for saving first.
		/// </summary>
		private void reloadModelImage_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Reload();
			}
			catch (Exception ex)
			{
				Helper.ShowError("Перезагрузка модели данных", ex);
			}
		}

		private void this_Unloaded(object sender, RoutedEventArgs e)
		{
		}
		#endregion

		#region Mouse event handling
		/// <summary>
		/// A press on the empty background clears the item selection, the active designer and the
		/// active line.
		/// </summary>
		private void backgroundCanvas_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				ClearSelectedItems(null);
				_activeControl = null;
				DeactivateAllLinks();
				_activeLinkConnector = null;
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка нажатия мыши (background)", ex);
			}
		}

		/// <summary>
		/// Starts a rubber-band selection. It passes the model to Helper.DesignerSelectionChanged
		/// and routes the designers' move and button-up events to the background handlers, so the
		/// band keeps tracking when the pointer crosses an item. It then adds a zero-size rectangle
		/// anchored at the press point.
		/// </summary>
		private void backgroundCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				Helper.DesignerSelectionChanged(_model != null && _model.Model != null ? _model.Model : null);

				//	In case of lost (mouse capture) events starts with background
				foreach (var it in _itemControls)
				{
					// Suspended designer events are resumed in backgroundCanvas_MouseLeftButtonUp;
					// the two must stay paired.
					it.SuspendEvents();
					it.MouseMove += backgroundCanvas_MouseMove;
					it.MouseLeftButtonUp += backgroundCanvas_MouseLeftButtonUp;
				}

				_selectRectangle = new Rectangle();
				// Takes the current top z-index and then advances it, so the rectangle draws above
				// every designer.
				_selectRectangle.SetValue(Panel.ZIndexProperty, ItemDesigner.TopZIndex++);
				// The anchor point is kept in Tag; MouseMove measures the band from it.
				_selectRectangle.Tag = e.GetPosition(contentGrid);
				_selectRectangle.HorizontalAlignment = HorizontalAlignment.Left;
				_selectRectangle.VerticalAlignment = VerticalAlignment.Top;
				_selectRectangle.Stroke = new SolidColorBrush(Colors.Red);
				_selectRectangle.StrokeThickness = 1;
				_selectRectangle.StrokeDashArray = new DoubleCollection() { 2 };
				_selectRectangle.Fill = new SolidColorBrush(Colors.Moccasin);
				_selectRectangle.Margin = new Thickness(((Point)_selectRectangle.Tag).X, ((Point)_selectRectangle.Tag).Y, 0, 0);
				_selectRectangle.Width = 0;
				_selectRectangle.Height = 0;
				_selectRectangle.Opacity = 0.5;
				_selectRectangle.MouseMove += backgroundCanvas_MouseMove;
				_selectRectangle.MouseLeftButtonUp += backgroundCanvas_MouseLeftButtonUp;
				// A press on the rectangle itself is routed back into this handler.
				_selectRectangle.MouseLeftButtonDown += backgroundCanvas_MouseLeftButtonDown;
				contentGrid.Children.Add(_selectRectangle);
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка нажатия левой кнопки мыши (background)", ex);
			}
		}

	    /// <summary>
	    /// Resizes the band to the pointer, reselects the designers it covers, and starts or stops
	    /// selection auto-scroll when the pointer is within one band width of a view edge. Once the
	    /// button is released it stops all auto-scroll timers and removes the band.
	    /// </summary>
	    private void backgroundCanvas_MouseMove(object sender, MouseEventArgs e)
		{
			try
			{
				if (e.LeftButton == MouseButtonState.Pressed && _selectRectangle != null)
				{
					var p = e.GetPosition(contentGrid);
					// Drawing leftward or upward moves the origin and keeps the size positive.
					var dw = p.X - ((Point)_selectRectangle.Tag).X;
					var dh = p.Y - ((Point)_selectRectangle.Tag).Y;
					// Example: anchor (100,100) and pointer (60,150) give left 60, width 40, top
					// 100 and height 50.
					var left = ((Point)_selectRectangle.Tag).X + (dw < 0 ? dw : 0);
					var top = ((Point)_selectRectangle.Tag).Y + (dh < 0 ? dh : 0);
					if (dh < 0)
						dh *= -1;
					if (dw < 0)
						dw *= -1;

					//	Resize select rectangle
					_selectRectangle.Margin = new Thickness(left, top, 0, 0);
					_selectRectangle.Width = dw;
					_selectRectangle.Height = dh;

					//	Search items in square
					GetSelectedItems();

					var tp = e.GetPosition(this);
					// Unlike item dragging, these edge tests use the pointer position alone.
					if (tp.X > this.ActualWidth - _autoScrollBorderWidth)
					{
						if (!_autoScrollHTimer_Select.Enabled)
						{
							_autoScrollHorizontalMode = HorizontalAlignment.Right;
							_autoScrollHTimer_Select.Start();
						}
					}
					else if (tp.X < _autoScrollBorderWidth)
					{
						if (!_autoScrollHTimer_Select.Enabled)
						{
							_autoScrollHorizontalMode = HorizontalAlignment.Left;
							_autoScrollHTimer_Select.Start();
						}
					}
					else
					{
						if (_autoScrollHTimer_Select.Enabled)
							_autoScrollHTimer_Select.Stop();
					}

					if (tp.Y > this.ActualHeight - _autoScrollBorderWidth)
					{
						if (!_autoScrollVTimer_Select.Enabled)
						{
							_autoScrollVerticalMode = VerticalAlignment.Bottom;
							_autoScrollVTimer_Select.Start();
						}
					}
					else if (tp.Y < _autoScrollBorderWidth)
					{
						if (!_autoScrollVTimer_Select.Enabled)
						{
							_autoScrollVerticalMode = VerticalAlignment.Top;
							_autoScrollVTimer_Select.Start();
						}
					}
					else
					{
						if (_autoScrollVTimer_Select.Enabled)
							_autoScrollVTimer_Select.Stop();
					}
				}
				else
				{
					StopModelTimers();
					StopItemTimers();
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка перемещения мыши (background)", ex);
			}
		}

		/// <summary>
		/// Ends a rubber-band selection: resumes the designers' events, unhooks the temporary
		/// handlers and removes the band. The selection timers are stopped by the next move made
		/// without the button held.
		/// </summary>
		private void backgroundCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			try
			{
				foreach (var it in _itemControls)
				{
					it.ResumeEvents();
					it.MouseMove -= backgroundCanvas_MouseMove;
					it.MouseLeftButtonUp -= backgroundCanvas_MouseLeftButtonUp;
				}

				if (_selectRectangle != null)
				{
					contentGrid.Children.Remove(_selectRectangle);
					_selectRectangle = null;
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка отпускания левой кнопки мыши (background)", ex);
			}
		}
		#endregion

		#region Event handling for control panel
		/// <summary>
		/// Needs an open solution, and no cancel at the unsaved-changes prompt, before the
		/// new-model window opens.
		/// </summary>
		private void newModelImage_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				if (Helper.CurrentSolution != null && CheckChangesForContinue("Создание модели данных"))
					NewModelWindow.Show(new Model(), PresentPanel, NewModelWindow_Closed);
			}
			catch (Exception ex)
			{
				Helper.ShowError("Создание модели данных", ex);
			}
		}

		/// <summary>
		/// On any non-null dialog result it caches the password, saves the model file and writes
		/// the generated model and extension code. It then adds the model to the project with both
		/// code files nested under it, saves the project, and selects and loads the new model.
		/// </summary>
		private void NewModelWindow_Closed(object sender, EventArgs e)
		{
			try
			{
				var window = (NewModelWindow)sender;
				if (window.DialogResult != null)
				{
					SetConnectionPassword(window.Data.Model.Design.DbProvider, window.Data.Model.Design.Server, window.Data.Model.Design.Database, window.Data.Model.Design.IntegratedSecurity, window.Data.Model.Design.User, window.Data.Model.Design.Password);

					window.Data.Model.SaveAs(window.Data.Model.Design.FullFilename_Model);

					var smodel = window.Data.Model.GenerateCode();
					var sext = window.Data.Model.GenerateExtCode();

					File.WriteAllText(window.Data.Model.Design.FullFilename_Code, smodel);
					File.WriteAllText(window.Data.Model.Design.FullFilename_ExtCode, sext);

					ProjectItem modelItem = window.Data.Project.ProjectItems.AddFromFile(window.Data.Model.Design.FullFilename_Model);
					// The code files are added under the model's project item so they appear
					// beneath it.
					modelItem.ProjectItems.AddFromFile(window.Data.Model.Design.FullFilename_Code);
					modelItem.ProjectItems.AddFromFile(window.Data.Model.Design.FullFilename_ExtCode);
					window.Data.Project.Project.Save("");

					var vsmodel = new VSModel(modelItem);
					modelsComboBox.Items.Add(vsmodel);

					modelsComboBox.SelectedItem = vsmodel;
					Reload();
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка создания модели данных", ex);
			}
		}
		#endregion

		#region Event handling for links
		/// <summary>
		/// The designer reports that a link drag has started from it; linking itself begins only
		/// once the pointer leaves that designer.
		/// </summary>
		private void control_LinkConnectorMove(object sender, MouseEventArgs e)
		{
			try
			{
				_isBeginLinking = false;
				_linkStartControl = (ItemDesigner)sender;
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка перемещения коннектора связи", ex);
			}
		}

		/// <summary>
		/// Ends the drag and clears the started flag.
		/// </summary>
		private void control_LinkConnectorStop(object sender, MouseEventArgs e)
		{
			try
			{
				LinkConnectorStop();

				_isBeginLinking = false;
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка завершения перемещения коннектора связи", ex);
			}
		}

		/// <summary>
		/// Tracks a link drag across the grid. It calls ShowStartLink once the pointer leaves the
		/// start item and marks the item under the pointer as the target. It draws the dashed
		/// connector either to that item's top-centre or to the pointer.
		/// </summary>
		private void contentGrid_MouseMove(object sender, MouseEventArgs e)
		{
			try
			{
				if (_linkStartControl != null)
				{
					var currentposition = e.GetPosition(contentGrid);
					// Hit test by margin and actual size; where designers overlap, the first one
					// in _itemControls wins, not the topmost.
					var currentControl = _itemControls.Find(it => ((currentposition.X >= it.Margin.Left) && (currentposition.X <= it.Margin.Left + it.ActualWidth) && (currentposition.Y >= it.Margin.Top) && (currentposition.Y <= it.Margin.Top + it.ActualHeight)));
					if (!_isBeginLinking && !_linkStartControl.Equals(currentControl))
					{
						_isBeginLinking = true;
						_linkStartControl.ShowStartLink();
					}

					if (_isBeginLinking)
					{
						//	Mouse over item
						if (currentControl == null)
						{
							if (_linkFinishControl != null)
								_linkFinishControl.HideStopLink();
						}
						else
						{
							if (_linkFinishControl != null && !_linkFinishControl.Equals(currentControl))
								_linkFinishControl.HideStopLink();

							currentControl.ShowStopLink();
						}

						// Refresh connector
						_linkFinishControl = currentControl;
						// Over an item, the connector ends at its top-centre; over empty space it
						// follows the pointer, unless the pointer is still inside the start item.
						if (_linkFinishControl != null)
						{
							ShowLinkConnector();
							SetConnectorPosition(_linkConnector, _linkStartControl, _linkFinishControl);
						}
						else
						{
							if ((currentposition.X > _linkStartControl.Margin.Left) && (currentposition.X < _linkStartControl.Margin.Left + _linkStartControl.ActualWidth) && (currentposition.Y > _linkStartControl.Margin.Top) && (currentposition.Y < _linkStartControl.Margin.Top + _linkStartControl.ActualHeight))
								HideLinkConnector();
							else
							{
								ShowLinkConnector();
								SetConnectorPosition(_linkConnector, _linkStartControl, currentposition);
							}
						}
					}

					// Captures the mouse to the connector so that moves and the release keep
					// arriving; when no connector is shown, Capture(null) releases the capture.
					Mouse.Capture(_linkConnector);
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка перемещения мыши (contentGrid)", ex);
			}
		}

		private void contentGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			try
			{
				LinkConnectorStop();
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка отпускания левой кнопки мыши (contentGrid)", ex);
			}
		}

		/// <summary>
		/// Runs after the link window closes. On any non-null result it redraws links from the
		/// start item and reloads both item designers; the start and finish fields are cleared
		/// either way.
		/// </summary>
		private void linkWindow_Closed(object sender, EventArgs e)
		{
			try
			{
				HideLinkConnector();
				LinkWindow window = (LinkWindow)sender;

				//	Если создана связь, в любом случае необходимо перерисовать все поля и линки, которые могли образоваться при создании обратной сслыочной сущности
				if (window.DialogResult != null)
				{
					ReloadLinkConnectors(_linkStartControl, true);

					_linkStartControl.Reload();
					if (_linkFinishControl != null)
						_linkFinishControl.Reload();
				}

				_linkStartControl = default(ItemDesigner);
				_linkFinishControl = default(ItemDesigner);
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка окна связей", ex);
			}
		}
		#endregion

		#region Context menu event handling
		/// <summary>
		/// Rebuilds the menu each time it opens: add a new item, import items from the database,
		/// import procedures. Without a model the menu stays empty and the event is marked handled.
		/// </summary>
		private void modelContextMenu_Opened(object sender, RoutedEventArgs e)
		{
			try
			{
				modelContextMenu.Items.Clear();
				if (_model != null)
				{
					modelContextMenu.Items.Add(NewMenuItem("Добавить сущность вручную", _model, new RoutedEventHandler(addNewItemMenuItem_Click)));
					modelContextMenu.Items.Add(NewMenuItem("Добавить сущность из базы данных", _model, new RoutedEventHandler(addExistingItemMenuItem_Click)));
					modelContextMenu.Items.Add(new Separator());
					modelContextMenu.Items.Add(NewMenuItem("Добавить логическую процедуру из базы данных", _model, new RoutedEventHandler(addExistingProcedureMenuItem_Click)));
				}
				else
					e.Handled = true;
			}
			catch (Exception ex)
			{
				Helper.ShowError("Открытие контектстного меню модели", ex);
			}
		}

		private void addNewItemMenuItem_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (_model != null)
				{
					var item = new Item() { Name = "NewItem" };
					// CheckDesign runs before AddItemControl, which reads item.Design for the
					// margins and width.
					item.CheckDesign();
					_model.Model.AddItem(item);

					//	Создать и добавить визуализацию сущности					
					AddItemControl(item);
					ResizeWorkArea();
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Добавление новой сущности", ex);
			}
		}

		private void addExistingItemMenuItem_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (_model != null)
					AddExistingItemsWindow.Show(_model, PresentPanel, AddExistingItemsWindow_Closed);
			}
			catch (Exception ex)
			{
				Helper.ShowError("Добавление существующей сущности", ex);
			}
		}

		/// <summary>
		/// Adds every imported item to the model and the grid, then redraws all links, since new
		/// items may link to existing ones.
		/// </summary>
		private void AddExistingItemsWindow_Closed(object sender, EventArgs e)
		{
			try
			{
				var window = (AddExistingItemsWindow)sender;
				if (window.DialogResult != null)
				{
					SetConnectionPassword(window.Data.Model.Design.DbProvider, window.Data.Model.Design.Server, window.Data.Model.Design.Database, window.Data.Model.Design.IntegratedSecurity, window.Data.Model.Design.User, window.Data.Model.Design.Password);

					foreach (var item in window.Data.AddedItems)
					{
						item.CheckDesign();
						_model.Model.AddItem(item);
						AddItemControl(item);
					}

					ResizeWorkArea();
					ReloadAllLinkConnectors();
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка добавления существующей сущности", ex);
			}
		}

		private void addExistingProcedureMenuItem_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (_model != null)
					AddExistingProceduresWindow.Show(_model, PresentPanel, AddExistingProceduresWindow_Closed);
			}
			catch (Exception ex)
			{
				Helper.ShowError("Добавление существующей процедуры", ex);
			}
		}

		/// <summary>
		/// Procedures are added to the model only; they get no designer on the grid.
		/// </summary>
		private void AddExistingProceduresWindow_Closed(object sender, EventArgs e)
		{
			try
			{
				var window = (AddExistingProceduresWindow)sender;
				if (window.DialogResult != null)
				{
					SetConnectionPassword(window.Data.Model.Design.DbProvider, window.Data.Model.Design.Server, window.Data.Model.Design.Database, window.Data.Model.Design.IntegratedSecurity, window.Data.Model.Design.User, window.Data.Model.Design.Password);
					_model.Model.AddProcedures(window.Data.AddedProcedures);
				}
			}
			catch (Exception ex)
			{
				Helper.ShowError("Обработка добавления существующей процедуры", ex);
			}
		}

		#endregion

		#region Event handling for control panel

		/// <summary>
		/// Failures here are reported with ShowCriticalError rather than ShowError.
		/// </summary>
		private void feedbackImage_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				FeedbackWindow.FutureShow(mainGrid, Helper.FeedbackWindow_Closed);
			}
			catch (Exception ex)
			{
				Helper.ShowCriticalError("Обратная связь с разработчиками", ex);
			}
		}

		private void helpImage_MouseDown(object sender, MouseButtonEventArgs e)
		{
			try
			{
				AboutWindow.Show(mainGrid, null);
			}
			catch (Exception ex)
			{
				Helper.ShowError("О программе", ex);
			}
		}

		private void siteImage_MouseDown(object sender, MouseButtonEventArgs e)
		{
			OpenSite();
		}

		/// <summary>
		/// Decimal steps of 0.05 stay exact, so repeated zooming comes back to exactly 1.00.
		/// </summary>
		private void zoomOutImage_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (_model != null && _model.Model != null && _model.Model.Design != null && _model.Model.Design.Scale > 0.05M)
			{
				// The scale stops at its last step above zero, 5%, so the canvas never collapses
				// or flips.
				_model.Model.Design.Scale -= 0.05M;
				SetModelScale();
			}
		}

		/// <summary>
		/// Zooming in has no upper bound.
		/// </summary>
		private void zoomInImage_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (_model != null && _model.Model != null && _model.Model.Design != null)
			{
				_model.Model.Design.Scale += 0.05M;
				SetModelScale();
			}
		}

		/// <summary>
		/// Resets the zoom to 100%.
		/// </summary>
		private void zoomActualImage_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (_model != null && _model.Model != null && _model.Model.Design != null)
			{
				_model.Model.Design.Scale = 1;
				SetModelScale();
			}
		}

		/// <summary>
		/// Selecting a name in the go-to list searches for it; a null selection takes the
		/// blank-text path in FindItem.
		/// </summary>
		private void gotoItemComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			FindItem((string)gotoItemComboBox.SelectedValue);
		}

		/// <summary>
		/// Repeats the search for the current selection.
		/// </summary>
		private void gotoItemImage_MouseDown(object sender, MouseButtonEventArgs e)
		{
			FindItem((string)gotoItemComboBox.SelectedValue);
		}
		#endregion

		#endregion
	}
}
