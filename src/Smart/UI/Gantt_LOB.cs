/*
 * Draws one activity of a line-of-balance chart as a WPF Shape on a Canvas. UpdateLine rebuilds a
 * list of LOBLineGeometry segments from the activity's dates, duration, levels and gaps, and
 * DefiningGeometry merges them into one PathGeometry, adding ellipse markers where a segment is
 * flagged. GenerateLine splits a span around gap indices, and AddLeariningSegment bends each
 * working span into a power curve when the learning alpha is below 1. UpdateLine resets MaxY and
 * MinY, and UpdateMaxMinY widens them as segments are produced. Every point is shifted right by 2
 * × AnchoLOB, which the Left property undoes, and the two marker ellipses and the legend are
 * positioned separately in canvas coordinates.
 */
using Lanravio.Properties;
using Smart.Objetos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Brushes = System.Windows.Media.Brushes;

namespace Smart.UI
{
	public class LOBLine : Shape
	{
		/// <summary>
		/// Supplies the brush, id, dates, levels, gaps and durations that UpdateLine turns into
		/// geometry.
		/// </summary>
		public Activity Activity;

		/// <summary>
		/// Highest Y among segment endpoints from the last UpdateLine; it starts at double.MinValue
		/// so the first point replaces it.
		/// </summary>
		public double MaxY;

		public double MinY;

		/// <summary>
		/// Segments in drawing order; UpdateLine clears and refills it, DefiningGeometry renders
		/// it, and StartPoint and EndPoint are copied from its first and last entries.
		/// </summary>
		private readonly List<LOBLineGeometry> Lines;

		/// <summary>
		/// Marker circle of diameter DiametroRotulaLOB, kept centred on a point by subtracting half
		/// its size in Left, SetRotulaTop and SetRotulaLeft.
		/// </summary>
		public Ellipse Rotula;

		/// <summary>
		/// Dashed circle three times the diameter of Rotula, centred on the same point.
		/// </summary>
		public Ellipse RotulaE;

		public TextBlock Leyenda;

		public Point StartPoint;

		public Point EndPoint;

		/// <summary>
		/// Index of the sub-activity whose start carries the marker in process activities;
		/// MoveRotulaDelta changes it and UpdateLine applies it.
		/// </summary>
		public int PosicionRotula;

		public double Top
		{
			get
			{
				return Canvas.GetTop(this);
			}
			set
			{
				Canvas.SetTop(this, value);
			}
		}

		/// <summary>
		/// Works in geometry coordinates: the canvas left sits 2 × AnchoLOB further left because
		/// GenerateLine shifts every point right by that amount. With AnchoLOB 3, setting Left to
		/// 100 puts the shape at 94 and centres both markers on X 100.
		/// </summary>
		public double Left
		{
			get
			{
				return Canvas.GetLeft(this) + 2.0 * Variables.AnchoLOB;
			}
			set
			{
				Canvas.SetLeft(this, value - 2.0 * Variables.AnchoLOB);
				Canvas.SetLeft(Rotula, value - Variables.DiametroRotulaLOB / 2.0);
				Canvas.SetLeft(RotulaE, value - 3.0 * Variables.DiametroRotulaLOB / 2.0);
			}
		}

		/// <summary>
		/// Uses the Nonzero fill rule. End ellipses have radii AnchoLOB·√Scale by AnchoLOB/√Scale,
		/// so with Scale 4 and AnchoLOB 3 they are 6 wide by 1.5 tall; start ellipses are twice
		/// that size.
		/// </summary>
		protected override Geometry DefiningGeometry
		{
			get
			{
				PathGeometry pathGeometry = new PathGeometry
				{
					FillRule = FillRule.Nonzero
				};
				int count = Lines.Count;
				for (int i = 0; i < count; i++)
				{
					pathGeometry.AddGeometry(Lines[i].LineGeometry);
					if (Lines[i].WithCircleEnd)
					{
						EllipseGeometry value = new EllipseGeometry(Lines[i].LineGeometry.EndPoint, Variables.AnchoLOB * Math.Sqrt(Scale), Variables.AnchoLOB / Math.Sqrt(Scale));
						pathGeometry.AddGeometry(value);
					}
					if (Lines[i].WithCircleStart)
					{
						EllipseGeometry value = new EllipseGeometry(Lines[i].LineGeometry.StartPoint, Variables.AnchoLOB * 2.0 * Math.Sqrt(Scale), Variables.AnchoLOB * 2.0 / Math.Sqrt(Scale));
						pathGeometry.AddGeometry(value);
					}
				}
				return pathGeometry;
			}
		}

		/// <summary>
		/// In the code shown, Scale only sets the marker radii in DefiningGeometry; with 1 the
		/// markers are circles.
		/// </summary>
		public double Scale = 1;

		/// <summary>
		/// A null activity gives a yellow stroke and an empty legend. Both markers start hidden,
		/// and their ScaleTransforms are centred horizontally.
		/// </summary>
		public LOBLine(Activity Activity)
		{
			this.Activity = Activity;
			Stroke = (Activity != null) ? Activity.Brush : Brushes.Yellow;
			base.StrokeThickness = Variables.AnchoLOB;
			Lines = new List<LOBLineGeometry>();
			Rotula = new Ellipse();
			RotulaE = new Ellipse();
			StartPoint = default(Point);
			EndPoint = default(Point);
			Rotula.Width = Rotula.Height = Variables.DiametroRotulaLOB;
			Rotula.RenderTransform = new ScaleTransform();
			((ScaleTransform)Rotula.RenderTransform).CenterX = Rotula.Width / 2.0;
			RotulaE.Width = RotulaE.Height = 3.0 * Variables.DiametroRotulaLOB;
			RotulaE.RenderTransform = new ScaleTransform();
			((ScaleTransform)RotulaE.RenderTransform).CenterX = RotulaE.Width / 2.0;
			Rotula.Stroke = Brushes.Red;
			RotulaE.Stroke = Brushes.Black;
			RotulaE.StrokeDashArray = new DoubleCollection
			{
				1.0
			};
			Rotula.Visibility = Visibility.Hidden;
			RotulaE.Visibility = Visibility.Hidden;
			Rotula.StrokeThickness = 1.0;
			RotulaE.StrokeThickness = 1.0;
			PosicionRotula = 0;
			Leyenda = new TextBlock
			{
				Text = ((Activity != null) ? Activity.Id : ""),
				FontSize = 10.0,
				HorizontalAlignment = HorizontalAlignment.Left,
				TextAlignment = TextAlignment.Left
			};
		}

		/// <summary>
		/// dbase is the full height. A level position maps to Y as dbase + (Position − LevelMin) ×
		/// LevelConstant − MargenInfLOB; for example, dbase 300, margin 20, LevelMin 1,
		/// LevelConstant −50 and Position 3 give 180. Infinite inputs return early and leave the
		/// previous geometry in place.
		/// </summary>
		public void UpdateLine(double dbase, double LevelConstant, double LevelMin)
		{
			if (double.IsInfinity(dbase) || double.IsInfinity(LevelConstant))
			{
				return;
			}
			// A hidden activity keeps its old segments but gets no stroke and no legend.
			if (!Activity.Visible)
			{
				Stroke = null;
				Leyenda.Visibility = Visibility.Hidden;
				return;
			}
			MaxY = double.MinValue;
			MinY = double.MaxValue;
			// Progress of 99.9999 or more counts as complete and is drawn as a thin black line;
			// partial progress is drawn dashed.
			if (Variables.Gantt_Show_ActivityProgres && Activity.Tpcexecuted >= 99.9999)
			{
				Stroke = Brushes.Black;
				base.StrokeThickness = 0.5;
			}
			else if (Variables.Gantt_Show_ActivityProgres && Activity.Tpcexecuted > 0.0)
			{
				Stroke = Activity.Brush;
				base.StrokeThickness = Variables.AnchoLOB;
				StrokeDashArray = new DoubleCollection
				{
					3.0,
					1.0
				};
			}
			else
			{
				Stroke = Activity.Brush;
				base.StrokeThickness = Variables.AnchoLOB;
			}
			string text = "";
			if (Activity != null && Activity.Id != null && Activity.Name != null)
			{
				text = "Activity:    " + Activity.Id + "\n";
				// Only the first 75 characters of the name are shown in the tooltip.
				text = text + "Name:      " + Activity.Name.Substring(0, Math.Min(75, Activity.Name.Length)) + "\n";
				text += "Executed: " + (Activity.Tpcexecuted / 100.0).ToString("P2");
			}
			base.ToolTip = new ToolTip
			{
				Content = text
			};
			Lines.Clear();
			Height = dbase;
			// Places the marker at the bottom margin by default; the branches below may move it.
			SetRotulaTop(dbase - Variables.MargenInfLOB);
			if (Activity.IsProcess)
			{
				DateTime startDate = Activity.StartDate;
				double endX = 0.0;
				double endY = 0.0;
				// Without levels, each sub-activity gets an equal band: dbase 300, margins 20 and
				// 20, and 4 sub-activities give 65 each.
				double rowHeight = (dbase - Variables.MargenInfLOB - Variables.MargenSupLOB) / (double)Activity.SubActivities.Count;
				int index = 0;
				for (LinkedListNode<Activity> node = Activity.SubActivities.First; node != null; node = node.Next)
				{
					Activity subActivity = node.Value;
					// X comes from the day offset to the process start at 22 units per day.
					double startX = (subActivity.StartDate - startDate).TotalDays * 22.0;
					// In a continuous process, a gap wider than 10 units between the previous end
					// and the next start is bridged by a flat connector at the previous end
					// height.
					if (Activity.Continuous && Math.Abs(startX - endX) > 10.0)
					{
						GenerateLine(startX, ref endX, endY, endY, null);
					}
					endX = startX + (double)(subActivity.Duration * 22);
					double startY;
					// Bands stack upward from the bottom margin in list order.
					if (subActivity.Fromlevel == null)
					{
						startY = dbase - (double)index * rowHeight - Variables.MargenInfLOB;
						endY = startY - rowHeight;
					}
					else
					{
						startY = dbase + ((double)subActivity.Fromlevel.Position - LevelMin) * LevelConstant - Variables.MargenInfLOB;
						double levelY;
						// Ascending ends at the next level's Y, or at the top margin for the last
						// level; descending ends at the previous level, or at the bottom margin.
						// Any other type gives a flat segment.
						if (Activity.LevelIncreaseType == Lanravio.Properties.Resources.Ascending)
						{
							levelY = ((subActivity.Fromlevel.Next != null) ? (dbase + ((double)subActivity.Fromlevel.Next.Position - LevelMin) * LevelConstant - Variables.MargenInfLOB) : Variables.MargenSupLOB);
						}
						else if (Activity.LevelIncreaseType == Lanravio.Properties.Resources.Descending)
						{
							levelY = ((subActivity.Fromlevel.Previuos != null) ? (dbase + ((double)subActivity.Fromlevel.Previuos.Position - LevelMin) * LevelConstant - Variables.MargenInfLOB) : (dbase - Variables.MargenInfLOB));
						}
						else
						{
							levelY = startY;
						}
						endY = levelY;
					}
					if (index == PosicionRotula)
					{
						SetRotulaTop(startY);
						SetRotulaLeft(startX);
					}
					// endX is passed by ref because GenerateLine returns it unshifted, ready for
					// the next comparison.
					GenerateLine(startX, ref endX, startY, endY, subActivity);
					index++;
				}
			}
			else if (Activity.ContinuousGap > 0)
			{
				double startX = 0.0;
				double startY = 0.0;
				double endX;
				double endY = 0.0;
				double available = dbase - Variables.MargenInfLOB - Variables.MargenSupLOB;
				startX = 0.0;
				double firstLevelY;
				double lastLevelY = 0.0;
				// Counts working steps before the pause. With a starting index of 6 and
				// CountGapsBetween returning 2, gapStart is 4, which makes the first part 88 wide.
				int gapStart = Activity.ContinuousGapStartingIndex - Activity.CountGapsBetween(0, Activity.ContinuousGapStartingIndex);
				endX = startX + (double)(gapStart * 22);
				if (Activity.Fromlevel == null)
				{
					// Divides the available height evenly over Duration, so the first part rises
					// by gapStart steps of that size.
					double step = available / (double)Activity.Duration;
					if (Activity.LevelIncreaseType == Lanravio.Properties.Resources.Ascending)
					{
						startY = dbase - Variables.MargenInfLOB;
						endY = startY - (double)gapStart * step;
					}
					else if (Activity.LevelIncreaseType == Lanravio.Properties.Resources.Descending)
					{
						startY = Variables.MargenSupLOB;
						endY = startY + (double)gapStart * step;
					}
				}
				else
				{
					startY = dbase + ((double)Activity.Fromlevel.Position - LevelMin) * LevelConstant - Variables.MargenInfLOB;
					if (Activity.Fromlevel.Next != null && Activity.LevelIncreaseType == Lanravio.Properties.Resources.Ascending)
					{
						double step = (dbase + ((double)Activity.Fromlevel.Next.Position - LevelMin) * LevelConstant - Variables.MargenInfLOB - startY) / (double)Activity.Duration;
						endY = startY + (double)gapStart * step;
					}
					else if (Activity.Fromlevel.Previuos != null && Activity.LevelIncreaseType == Lanravio.Properties.Resources.Descending)
					{
						double step = (startY - (dbase + ((double)Activity.Fromlevel.Previuos.Position - LevelMin) * LevelConstant - Variables.MargenInfLOB)) / (double)Activity.Duration;
						endY = startY - (double)gapStart * step;
					}
					else
					{
						endY = ((Activity.LevelIncreaseType == Lanravio.Properties.Resources.Ascending) ? Variables.MargenSupLOB : ((Activity.LevelIncreaseType != Lanravio.Properties.Resources.Descending) ? startY : (dbase - Variables.MargenInfLOB)));
					}
				}
				// The full rise from firstLevelY to lastLevelY is passed to both halves, so their
				// learning curves are computed against the whole span and not per half.
				firstLevelY = startY;
				if (Activity.Fromlevel == null)
				{
					if (Activity.LevelIncreaseType == Lanravio.Properties.Resources.Ascending)
					{
						lastLevelY = Variables.MargenSupLOB;
					}
					else if (Activity.LevelIncreaseType == Lanravio.Properties.Resources.Descending)
					{
						lastLevelY = dbase - Variables.MargenInfLOB;
					}
				}
				else if (Activity.Fromlevel.Next != null && Activity.LevelIncreaseType == Lanravio.Properties.Resources.Ascending)
				{
					lastLevelY = dbase + ((double)Activity.Fromlevel.Next.Position - LevelMin) * LevelConstant - Variables.MargenInfLOB;
				}
				else if (Activity.Fromlevel.Previuos != null && Activity.LevelIncreaseType == Lanravio.Properties.Resources.Descending)
				{
					lastLevelY = dbase + ((double)Activity.Fromlevel.Previuos.Position - LevelMin) * LevelConstant - Variables.MargenInfLOB;
				}
				else
				{
					lastLevelY = ((Activity.LevelIncreaseType == Lanravio.Properties.Resources.Ascending) ? Variables.MargenSupLOB : ((Activity.LevelIncreaseType != Lanravio.Properties.Resources.Descending) ? startY : (dbase - Variables.MargenInfLOB)));
				}
				// Uses the Y where the drawn first half actually ended, which can differ from the
				// linear endY when a curve is applied.
				endY = GenerateLine(startX, ref endX, startY, endY, Activity, SegmentType.FirstHalf, firstLevelY, lastLevelY).LineGeometry.EndPoint.Y;
				SetRotulaTop(startY);
				startX = endX;
				startY = endY;
				endX = startX + (double)(Activity.ContinuousGap * 22);
				endY = startY;
				// The pause adds no segment; only the Y bounds grow, so the second half starts
				// ContinuousGap × 22 further right.
				UpdateMaxMinY(startY, endY);
				startX = endX;
				endX = startX + (double)(Activity.Beta * 22);
				if (Activity.Fromlevel == null)
				{
					startY = endY;
				}
				endY = lastLevelY;
				GenerateLine(startX, ref endX, startY, endY, Activity, SegmentType.SecondHalf, firstLevelY, lastLevelY);
				UpdateMaxMinY(startY, endY);
			}
			else
			{
				// A single straight or curved span covers the whole Duration.
				double startX = 0.0;
				double endX = 0.0;
				double startY = 0.0;
				double endY = 0.0;
				startX = 0.0;
				endX = startX + (double)(Activity.Duration * 22);
				if (Activity.Fromlevel == null)
				{
					if (Activity.LevelIncreaseType == Lanravio.Properties.Resources.Ascending)
					{
						startY = dbase - Variables.MargenInfLOB;
						endY = Variables.MargenSupLOB;
					}
					else if (Activity.LevelIncreaseType == Lanravio.Properties.Resources.Descending)
					{
						endY = dbase - Variables.MargenInfLOB;
						startY = Variables.MargenSupLOB;
					}
				}
				else
				{
					startY = dbase + ((double)Activity.Fromlevel.Position - LevelMin) * LevelConstant - Variables.MargenInfLOB;
					if (Activity.Fromlevel.Next != null && Activity.LevelIncreaseType == Lanravio.Properties.Resources.Ascending)
					{
						endY = dbase + ((double)Activity.Fromlevel.Next.Position - LevelMin) * LevelConstant - Variables.MargenInfLOB;
					}
					else if (Activity.Fromlevel.Previuos != null && Activity.LevelIncreaseType == Lanravio.Properties.Resources.Descending)
					{
						endY = dbase + ((double)Activity.Fromlevel.Previuos.Position - LevelMin) * LevelConstant - Variables.MargenInfLOB;
					}
					else
					{
						endY = ((Activity.LevelIncreaseType == Lanravio.Properties.Resources.Ascending) ? Variables.MargenSupLOB : ((Activity.LevelIncreaseType != Lanravio.Properties.Resources.Descending) ? startY : (dbase - Variables.MargenInfLOB)));
					}
				}
				GenerateLine(startX, ref endX, startY, endY, Activity);
				SetRotulaTop(startY);
			}
			StartPoint = Lines[0].LineGeometry.StartPoint;
			EndPoint = Lines[Lines.Count - 1].LineGeometry.EndPoint;
			// Width reaches the last point plus 5 × AnchoLOB, covering the 2 × AnchoLOB shift; a
			// negative end X gives 0.
			Width = ((EndPoint.X < 0.0) ? 0.0 : (EndPoint.X + Variables.AnchoLOB + 4.0 * Variables.AnchoLOB));
			Leyenda.Visibility = Visibility.Visible;
			// The legend sits at the line's start in canvas coordinates and is rotated to the
			// first segment's slope. A first segment from (6,280) to (94,192) gives atan(−1),
			// which is −45°.
			double legendLeft = Left + StartPoint.X;
			double legendTop = StartPoint.Y;
			Canvas.SetLeft(Leyenda, legendLeft);
			Canvas.SetTop(Leyenda, legendTop);
			ColorConverter.ConvertFromString(Activity.Color.ToString());
			Leyenda.Foreground = Brushes.Black;
			Point startPoint = Lines.First().LineGeometry.StartPoint;
			Point endPoint = Lines.First().LineGeometry.EndPoint;
			double angle = Math.Atan((endPoint.Y - startPoint.Y) / (endPoint.X - startPoint.X)) * 180.0 / Math.PI;
			Leyenda.RenderTransform = new RotateTransform(angle);
		}

		/// <summary>
		/// Selection fills Rotula black and outlines both markers; deselection makes them
		/// transparent.
		/// </summary>
		public void SelectLine(bool Selected)
		{
			if (Selected)
			{
				Rotula.Stroke = (RotulaE.Stroke = Brushes.Black);
				Rotula.Fill = Brushes.Black;
			}
			else
			{
				Rotula.Stroke = (RotulaE.Stroke = Brushes.Transparent);
				Rotula.Fill = Brushes.Transparent;
			}
		}

		/// <summary>
		/// Centres both markers vertically on pos by subtracting half of each diameter.
		/// </summary>
		public void SetRotulaTop(double pos)
		{
			Canvas.SetTop(Rotula, pos - Variables.DiametroRotulaLOB / 2.0);
			Canvas.SetTop(RotulaE, pos - 3.0 * Variables.DiametroRotulaLOB / 2.0);
		}

		/// <summary>
		/// pos is in geometry coordinates, so Left is added to turn it into a canvas position.
		/// </summary>
		public void SetRotulaLeft(double pos)
		{
			Canvas.SetLeft(Rotula, Left + pos - Variables.DiametroRotulaLOB / 2.0);
			Canvas.SetLeft(RotulaE, Left + pos - 3.0 * Variables.DiametroRotulaLOB / 2.0);
		}

		/// <summary>
		/// Clamps to the range 0 to Count − 1; with no sub-activities the upper clamp runs last and
		/// leaves −1. The new position is used on the next UpdateLine.
		/// </summary>
		public void MoveRotulaDelta(int Delta)
		{
			if (Activity.IsProcess)
			{
				PosicionRotula += Delta;
				if (PosicionRotula < 0)
				{
					PosicionRotula = 0;
				}
				if (PosicionRotula >= Activity.SubActivities.Count)
				{
					PosicionRotula = Activity.SubActivities.Count - 1;
				}
			}
		}

		private void UpdateMaxMinY(double y0, double y1)
		{
			if (y0 > MaxY)
			{
				MaxY = y0;
			}
			if (y1 > MaxY)
			{
				MaxY = y1;
			}
			if (y0 < MinY)
			{
				MinY = y0;
			}
			if (y1 < MinY)
			{
				MinY = y1;
			}
		}

		/// <summary>
		/// Shifts X by 2 × AnchoLOB, appends segments and returns the last one. It writes back to
		/// x1 the unshifted end, so callers can chain spans. A null activity gets a plain line, an
		/// activity without gaps gets one learning span, and otherwise the span is split around
		/// gaps.
		/// </summary>
		private LOBLineGeometry GenerateLine(double x0, ref double x1, double y0, double y1, Activity Activity, SegmentType Type = SegmentType.Regular, double? yi1 = null, double? yi2 = null)
		{
			x0 += 2.0 * Variables.AnchoLOB;
			x1 += 2.0 * Variables.AnchoLOB;
			LOBLineGeometry segment;
			if (Activity == null)
			{
				segment = new LOBLineGeometry(new Point(x0, y0), new Point(x1, y1));
				Lines.Add(segment);
				x1 -= 2.0 * Variables.AnchoLOB;
			}
			else if (Activity.Gaps.Count == 0)
			{
				double alphaLearning = Activity.GetAlphaLearinig();
				int duration = Activity.Duration;
				int from = 0;
				if (Type == SegmentType.FirstHalf)
				{
					// (int) applies to the difference before the integer division by 22, so a
					// width of 66.5 gives 3 steps.
					duration = (int)(x1 - x0) / 22;
				}
				else if (Type == SegmentType.SecondHalf)
				{
					// The second half takes the last steps of the curve: Duration 10 and a width
					// of 66 start it at index 7.
					from = Activity.Duration - (int)(x1 - x0) / 22;
				}
				segment = AddLeariningSegment(new Point(x0, y0), new Point(x1, y1), alphaLearning, from, duration, y0, y1, yi1, yi2);
				if (Activity.IsSubActivity)
				{
					// Sub-activities are marked with circles at both ends.
					segment.WithCircleEnd = (segment.WithCircleStart = true);
				}
				UpdateMaxMinY(y0, y1);
				x1 -= 2.0 * Variables.AnchoLOB;
			}
			else
			{
				// The denominator is reversed, so `y1 -= slope × dx` moves Y toward the target.
				double slope = (y1 - y0) / (x0 - x1);
				// Each gap becomes a flat segment 22 wide. The working step before a run of
				// consecutive gaps is drawn first, and targetX grows by 22 for each gap so the
				// work keeps its full width.
				int lastGap = -1;
				int gap;
				int offset = ((Type == SegmentType.SecondHalf) ? Activity.ContinuousGap : 0);
				double targetY = y1;
				double targetX = x1;
				double originX = x0;
				double originY = y0;
				y1 = y0;
				double learningAlpha = Activity.GetAlphaLearinig();
				int durationLimit = Activity.Duration;
				if (Type == SegmentType.FirstHalf)
				{
					durationLimit = (int)(x1 - x0) / 22;
				}
				int i = 0;
				for (; i < Activity.Gaps.Count; i++)
				{
					gap = Activity.Gaps[i];
					// The first half stops at gaps past the pause start, and the second half skips
					// gaps before the pause end.
					if (Type == SegmentType.FirstHalf && gap > Activity.ContinuousGapStartingIndex)
					{
						break;
					}
					if (Type == SegmentType.SecondHalf && gap < Activity.ContinuousGapStartingIndex + Activity.ContinuousGap)
					{
						continue;
					}
					if (Type == SegmentType.SecondHalf && lastGap == -1)
					{
						// The second half treats the last pause step as the previous gap, so the
						// work resumes right after the pause.
						lastGap = Activity.ContinuousGapStartingIndex + Activity.ContinuousGap - 1;
					}
					if (gap != lastGap + 1)
					{
						if (Type == SegmentType.SecondHalf)
						{
							// The second half uses absolute X from the gap index; other spans are
							// measured from originX.
							x1 = (double)gap * 22.0 + 2.0 * Variables.AnchoLOB;
						}
						else
						{
							x1 = originX + (double)gap * 22.0;
						}
						y1 -= slope * (x1 - x0);
						// Subtracting i (the gaps already passed) and offset makes the curve
						// indices count working steps only. With gaps [3,4], this draws steps 0 to
						// 3, then two flat segments, and the final span starts from 4 + 1 − 2 = 3.
						segment = AddLeariningSegment(new Point(x0, y0), new Point(x1, y1), learningAlpha, lastGap + 1 - i - offset, gap - i - offset, originY, targetY, yi1, yi2);
						y1 = segment.LineGeometry.EndPoint.Y;
						if (i == 0)
						{
							Lines[0].WithCircleStart = true;
						}
					}
					UpdateMaxMinY(y0, y1);
					x0 = x1;
					y0 = y1;
					x1 += 22.0;
					segment = new LOBLineGeometry(new Point(x0, y0), new Point(x1, y1));
					Lines.Add(segment);
					lastGap = gap;
					x0 = x1;
					y0 = y1;
					targetX += 22.0;
				}
				if (Type == SegmentType.SecondHalf && lastGap == -1)
				{
					lastGap = Activity.ContinuousGapStartingIndex + Activity.ContinuousGap - 1;
				}
				Point startPoint = new Point(x0, y0);
				Point endPoint = new Point(targetX, targetY);
				double alpha = learningAlpha;
				int from = lastGap + 1 - offset - i;
				// Draws the work remaining after the last gap, up to the original target Y.
				segment = AddLeariningSegment(startPoint, endPoint, alpha, from, durationLimit, originY, targetY, yi1, yi2);
				// It is null when from equals to, since no step was added.
				if (segment != null)
				{
					segment.WithCircleEnd = true;
				}
				UpdateMaxMinY(y0, targetY);
				x1 = targetX - 2.0 * Variables.AnchoLOB;
			}
			return segment;
		}

		/// <summary>
		/// Y at step i is yorig − f·i^e·span, where f = alpha/Duration and e =
		/// −log10(f)/log10(Duration), so f·Duration^e = 1 and the curve reaches ydest at i =
		/// Duration. With alpha 0.5 and Duration 10, step 5 covers about 40.6% of the span. Each
		/// step is 22 wide from p0, whatever X p1 had.
		/// </summary>
		private LOBLineGeometry AddLeariningSegment(Point p0, Point p1, double alpha, int from, int to, double yorig, double ydest, double? yi1 = null, double? yi2 = null)
		{
			LOBLineGeometry segment = null;
			if (alpha >= 1.0 || Activity.Duration == 1)
			{
				segment = new LOBLineGeometry(p0, p1);
				Lines.Add(segment);
				return segment;
			}
			// Indices are clamped so that 0 ≤ from ≤ to; a reversed range adds nothing.
			if (from < 0)
			{
				from = 0;
			}
			if (to < 0)
			{
				to = 0;
			}
			if (from > to)
			{
				from = to;
			}
			double factor = alpha / (double)Activity.Duration;
			double exponent = (0.0 - Math.Log10(factor)) / Math.Log10(Activity.Duration);
			// The overrides make the curve follow the whole activity's span when it is drawn in
			// halves.
			if (yi1.HasValue && yi2.HasValue)
			{
				yorig = yi1.Value;
				ydest = yi2.Value;
			}
			double span = yorig - ydest;
			p1 = p0;
			for (int i = from; i <= to; i++)
			{
				if (i == from)
				{
					p0.Y = yorig - factor * Math.Pow(i, exponent) * span;
					continue;
				}
				p1.Y = yorig - factor * Math.Pow(i, exponent) * span;
				p1.X += 22.0;
				segment = new LOBLineGeometry(p0, p1);
				Lines.Add(segment);
				p0 = p1;
			}
			return segment;
		}

		/// <summary>
		/// Regular draws a whole span, FirstHalf the work before the pause, and SecondHalf the work
		/// after it.
		/// </summary>
		private enum SegmentType
		{
			Regular,
			FirstHalf,
			SecondHalf
		}
	}
	/// <summary>
	/// Pairs a line with the flags that make DefiningGeometry add ellipses at its start or end.
	/// </summary>
	public class LOBLineGeometry
	{
		public LineGeometry LineGeometry;

		public bool WithCircleStart;

		public bool WithCircleEnd;

		public LOBLineGeometry(Point p0, Point p1)
		{
			LineGeometry = new LineGeometry(p0, p1);
			WithCircleStart = false;
			WithCircleEnd = false;
		}
	}
}
