/*
 * Holds one math expression on a worksheet. The user's input terms, the computed answer and
 * optional unit terms are kept apart, and a painter merges them into the single postfix term array
 * that Terms exposes for display and editing. Keystrokes pass from OnCommandSend through the
 * editor back into Terms, and Prepare lays out the painter and sets Size before any drawing
 * happens. Mouse handlers either drag the size of a matrix function or an output matrix, or extend
 * a selection. Evaluation runs a numeric, symbolic or simple path against a store and writes the
 * outcome into the answer, while format settings round-trip through XML attributes and history
 * steps.
 */
using TalviMex.Manager;
using System;
using System.Collections.Generic;
using TalviMex.Math;

using TalviMex.Math.Symbolic;
using TalviMex.Math.Numeric;
using System.Xml;
using AndroidBitmap = Android.Graphics.Bitmap;
using Expression = TalviMex.Manager.Expression;

namespace TalviMex.Control
{
	public class MathRegion : RegionEvaluable, IRegionWithEditableText, IRegionWithTooltip, IRegionWithInputData, IRegionForViewer
	{
		/// <summary>
		/// Serialises the layout part of Prepare so that two callers cannot run PrepareForPaint at
		/// the same time.
		/// </summary>
		private object lockObj = new object();
		
		/// <summary>
		/// Copy of the terms of the function whose size handle was grabbed, captured on mouse down;
		/// ChangeFunctionDimentions reads rows, cols and the function term from its last three
		/// entries.
		/// </summary>
		private Term[] changeDimentionSource;
		private int mouseDownX;
		private int mouseDownY;
		/// <summary>
		/// Passed by reference to Painter.Paint on every paint and reset to 0 by Init.
		/// </summary>
		private int LC;
		/// <summary>
		/// Index of the function term whose size handle is being dragged, or -1 when no resize drag
		/// is active; OnMouseUp resets it.
		/// </summary>
		private int changeDimention;

		/// <summary>
		/// Store from the latest evaluation; every paint context gets it, and the copy constructor
		/// shares the same reference.
		/// </summary>
		internal Store lastStore;

		/// <summary>
		/// This and the formatting properties below only forward to Answer, so the settings live on
		/// the answer object rather than on the region.
		/// </summary>
		internal int DecimalPlaces
		{
			get
			{
				return Answer.DecimalPlaces;
			}
			set
			{
				Answer.DecimalPlaces = value;
			}
		}

		internal bool SignificantDigitsMode
		{
			get
			{
				return Answer.SignificantDigitsMode;
			}
			set
			{
				Answer.SignificantDigitsMode = value;
			}
		}

		internal MidpointRounding Rounding
		{
			get
			{
				return Answer.Rounding;
			}
			set
			{
				Answer.Rounding = value;
			}
		}

		internal int ExponentialThreshold
		{
			get
			{
				return Answer.ExponentialThreshold;
			}
			set
			{
				Answer.ExponentialThreshold = value;
			}
		}

		internal bool TrailingZeros
		{
			get
			{
				return Answer.TrailingZeros;
			}
			set
			{
				// Only this setting records a history step, and only when the value actually
				// changes.
				if (Answer.TrailingZeros != value)
				{
					Answer.TrailingZeros = value;
					CreateHistoryStep("trailingZeros");
				}
			}
		}
		
		/// <summary>
		/// Cursor as [term index, character position inside that term's text]; the painter and
		/// editor read and update it in place.
		/// </summary>
		private int[] watch;
		/// <summary>
		/// Selection as [first, last] inclusive term indexes, or [-1, -1] when nothing is selected.
		/// </summary>
		private int[] sel;

		private MathPainter Painter { get; set; }
		private MathEditor Editor { get; set; }

		public MathAnswer Answer { get; set; }

		/// <summary>
		/// The constructor starts this out as the base class's terms array; the Terms setter and
		/// the resize drag replace it.
		/// </summary>
		private Term[] Input { get; set; }
		/// <summary>
		/// A single "#" placeholder means no units were requested; CalculationMath checks the last
		/// unit term for "#" before applying units.
		/// </summary>
		public Term[] Units { get; set; }

		public override string ErrorText
		{
			get
			{
				return base.ErrorText;
			}
			set
			{
				// Clearing the message also drops the error term index, so the painter stops
				// marking a term.
				if (string.IsNullOrEmpty(value))
					base.ErrorTerm = -1;

				base.ErrorText = value;
			}
		}

		public override bool Focused
		{
			get
			{
				return base.Focused;
			}
			set
			{
				// Order matters here: the active term, rename and special-character mode are
				// dropped first, then on blur ActualizeInput commits the pending edit while the
				// region still counts as focused, and only then does the focus flag change and
				// layout rerun.
				if (base.Focused == value)
					return;

				if (Painter.ActiveTerm != Term.Empty)
					Painter.ActiveTerm = Term.Empty;

				if (rename)
					StopRename();

				if (IsSpecCharsMode)
					IsSpecCharsMode = false;

				if (!value)
					ActualizeInput();

				base.Focused = value;
				// The new focus state decides whether the painter gets the cursor term (Focused ?
				// watch[0] : -1) when it merges the equation.
				PrePainter();
			}
		}

		private int middleLine;
		public override int Middle
		{
			get
			{
				return middleLine;
			}
		}
		private bool isClicked;
		private System.Drawing.Point lastCheck;
		private bool isInPaint;

		internal bool IsSpecCharsMode
		{
			get
			{
				return Painter.IsSpecCharsMode;
			}
			set
			{
				if (Painter.IsSpecCharsMode == value)
					return;

				Painter.IsSpecCharsMode = value;
				Invalidate();
			}
		}

		/// <summary>
		/// Edge of an output matrix from which a resize drag started; None means the drag resizes
		/// the input function instead.
		/// </summary>
		private MatrixSide outputOrigin = MatrixSide.None;

		public bool IgnoreUnits { get; set; }

		public bool bracket;
		public bool rename;
		/// <summary>
		/// Prefixes for unit names (') and absolute names (~); IsUnitOrAbsolute accepts them only
		/// as the first character.
		/// </summary>
		private static readonly char[] invisibleChars = new[] { '\'', '~' };

		public override int[] CurrentTermIndexes
		{
			get
			{
				return watch;
			}
			set
			{
				watch = value;
			}
		}

		public override int[] SelectedTermsIndexes
		{
			get
			{
				return sel;
			}
			set
			{
				sel = value;
			}
		}

		private bool inputDataVisibility = true;
		
		/// <summary>
		/// Starts from an empty answer and "#" units, with Input sharing the base terms; Init must
		/// run last because it builds the editor around the painter.
		/// </summary>
		public MathRegion(SessionProfile sessionProfile) : base(sessionProfile)
		{
			Answer = new MathAnswer(SessionProfile);
			Painter = new MathPainter();
			Input = this.terms;
			Units = new Term[] { new Term("#", TermType.Unidentified, 0) };

			this.inputDataVisibility = true;
			
			this.lastStore = null;
			
			Init();
		}

		/// <summary>
		/// Deep-copies input, unit terms and break indexes term by term, while lastStore stays a
		/// shared reference.
		/// </summary>
		public MathRegion(MathRegion value) : base(value)
		{
			Answer = new MathAnswer(value.Answer);
			Painter = new MathPainter();
			foreach (int i in value.Painter.BreakIndex)
			{
				Painter.BreakIndex.Add(i);
			}

			Input = new Term[value.Input.Length];
			for (int i = Input.Length - 1; i >= 0; i--)
				Input[i] = new Term(value.Input[i]);

			Units = new Term[value.Units.Length];
			for (int i = Units.Length - 1; i >= 0; i--)
				Units[i] = new Term(value.Units[i]);
			
			this.inputDataVisibility = value.inputDataVisibility;
			
			this.lastStore = value.lastStore;
			
			Init();
		}

		/// <summary>
		/// Rebuilds the grabbed function at a new size. The old rows and cols come from the
		/// third-last and second-last source terms, and non-integer text returns null. Cells are
		/// read row-major at i * cols + j using the old column count. Cells that stay inside the
		/// old bounds are copied, and new cells become "#". Example: resizing 2x2 to 3x2 copies
		/// cells 0..3, fills row 2 with two "#", then appends "3", "2" and the function term with
		/// 3*2+2 = 8 arguments.
		/// </summary>
		private Term[] ChangeFunctionDimentions(int rowsResult, int colsResult)
		{
			int rows = -1;
			int cols = -1;
			try
			{
				rows = Convert.ToInt32(changeDimentionSource[changeDimentionSource.Length - 3].Text);
				cols = Convert.ToInt32(changeDimentionSource[changeDimentionSource.Length - 2].Text);
			}
			catch
			{
				return null;
			}
			if (rows > -1 && cols > -1)
			{
				List<Term> listTerms = new List<Term>();
				// Splits at the function term so that each argument becomes its own term array.
				Term[][] terms = Expression.Split(changeDimentionSource, changeDimentionSource.Length - 1);
				for (int i = 0; i < rowsResult; i++)
				{
					for (int j = 0; j < colsResult; j++)
					{
						if (i < rows && j < cols)
						{
							for (int k = 0, toK = terms[i * cols + j].Length; k < toK; k++)
							{
								listTerms.Add(new Term(terms[i * cols + j][k]));
							}
						}
						else
						{
							listTerms.Add(new Term("#", TermType.Unidentified, 0));
						}
					}
				}
				listTerms.Add(new Term(rowsResult.ToString(), TermType.Unidentified, 0));
				listTerms.Add(new Term(colsResult.ToString(), TermType.Unidentified, 0));
				listTerms.Add(new Term(changeDimentionSource[changeDimentionSource.Length - 1].Text, TermType.Function, rowsResult * colsResult + 2));

				return listTerms.ToArray();
			}
			return null;
		}

		internal void StartRename()
		{
			Editor.StartRename(watch[0]);
			rename = true;
		}

		internal void StopRename()
		{
			Editor.StopRename();
			rename = false;
		}

		/// <summary>
		/// Copies Terms[start..end] inclusive into new Term objects; -1 at either end yields null,
		/// which is how "no selection" reaches GetSelectedItems.
		/// </summary>
		private Term[] GetItemsRange(int start, int end)
		{
			if (start == -1 || end == -1)
				return null;

			Term[] returnValue = new Term[end - start + 1];
			int j = start; int i = 0;
			while (j <= end)
			{
				returnValue[i] = new Term(Terms[j]);
				j++;
				i++;
			}
			return returnValue;
		}

		/// <summary>
		/// Ends rename and special-character mode and clears the selection. recheck remembers
		/// whether a selection existed so the region is still invalidated even if the cursor does
		/// not move.
		/// </summary>
		public override void OnMouseDown(MouseEventArgs e)
		{
			StopRename();
			IsSpecCharsMode = false;
			bool recheck = false;
			if (sel[0] != -1 | sel[1] != -1)
				recheck = true;

			isClicked = true;
			sel[0] = -1;
			sel[1] = -1;

			mouseDownX = e.X;
			mouseDownY = e.Y;
			
			int[] w;
			bool isArg;

			// The painter hit-tests the click. It fills changeDimention with a grabbed size handle
			// index or -1, and reports whether it is a function argument, which matrix edge was
			// grabbed, and the new cursor in w.
			Painter.MouseDownHandler(GetPaintContext(System.Drawing.Rectangle.Empty), e, ref lastCheck, out changeDimention, out isArg, ref outputOrigin, out w);
            if (isArg)
                changeDimentionSource = GetItemsRange(Painter.FirstElement(changeDimention), changeDimention);
            else
                changeDimentionSource = null;
			
			// A second click while the double-click timer runs, on the same cursor position and
			// not on a size handle, selects that single term; the timer is disabled so a third
			// click starts over.
			if (dblclick.Enabled && watch[0] >= 0 && w[0] == watch[0] && w[1] == watch[1] && changeDimention == -1)
			{
				recheck = true;
				dblclick.Enabled = false;
				sel = new[]{w[0],w[0]};
				Painter.Selector(sel);
			}
			else
			{
				dblclick.Enabled = true;
			}
			
			// The non-short-circuit | still evaluates recheck; the region repaints only when the
			// cursor moved or a selection changed.
			if ((watch[0] != w[0] || watch[1] != w[1]) | recheck)
			{
				watch = w;
				Invalidate();
			}
			
			base.OnMouseDown(e);
		}

		public override void OnMouseUp(MouseEventArgs e)
		{
			isClicked = false;
			// A finished resize drag records one history step for the whole drag rather than one
			// for each mouse move.
			if (changeDimention != -1)
			{
				CreateHistoryStep("changedimention");
				changeDimention = -1;
				changeDimentionSource = null;
				outputOrigin = MatrixSide.None;
			}
			base.OnMouseUp(e);
		}

		public override CursorType GetCursorType(MouseEventArgs e)
		{
			// Hit-testing needs painter geometry, so an empty painter is laid out first.
			if (Painter.IsEmpty)
				PrePainter();

			CursorType result;
			if (Painter.GetCursorType(SessionProfile, e, watch[0], out result))
				return result;
			return base.GetCursorType(e);
		}

		public override void OnMouseMove(MouseEventArgs e)
		{
			if (isClicked)
			{
				// A grabbed size handle turns the drag into a resize; otherwise the drag becomes a
				// selection once the pointer has moved.
				if (changeDimention > -1)
				{
					//change output dimension
					if (outputOrigin != MatrixSide.None)
					{
						int firstElement = Painter.FirstElement(changeDimention);
						int rowsResult = Answer.MatrixSizeOriginal.Height;
						int colsResult = Answer.MatrixSizeOriginal.Width;

						Term[] inpTerms = GetItemsRange(firstElement, changeDimention);

						int rows = 0;
						int cols = 0;
						int w;
						int h;
						// The step grid is one glyph of the function's first element plus 1 px,
						// measured on a 1x1 bitmap.
						using (Graphics g = Graphics.FromImage(BitmapUtility.CreateBitmap(1, 1)))
						{
							System.Drawing.SizeF size = g.MeasureString(Terms[firstElement].Text, Font);
							w = (int)size.Width;
							h = (int)size.Height;
						}
						// Moves within one step of lastCheck are ignored. Example: with w = 8,
						// moving 20 px right from a Right or RightBottom origin gives cols = 20 /
						// 9 = 2.
						if (e.X > lastCheck.X + w + 1 || e.X < lastCheck.X - w - 1 || e.Y > lastCheck.Y + h + 1 || e.Y < lastCheck.Y - h - 1)
						{
							if (outputOrigin == MatrixSide.Right || outputOrigin == MatrixSide.RightBottom)
								cols = (e.X - lastCheck.X) / (w + 1);
							if (outputOrigin == MatrixSide.Bottom || outputOrigin == MatrixSide.RightBottom)
								rows = (e.Y - lastCheck.Y) / (h + 1);
						}
						else
						{
							return;
						}

						// Visible size now: an explicit clip is capped at the original size;
						// without one the auto size is used, and if that is zero the full size.
						int colsCurrent = Answer.ClipMatrix.Width == 0 ? Answer.MatrixSizeAuto.Width == 0 ? colsResult : Answer.MatrixSizeAuto.Width
							: System.Math.Min(Answer.ClipMatrix.Width, Answer.MatrixSizeOriginal.Width);
						int rowsCurrent = Answer.ClipMatrix.Height == 0 ? Answer.MatrixSizeAuto.Height == 0 ? rowsResult : Answer.MatrixSizeAuto.Height
							: System.Math.Min(Answer.ClipMatrix.Height, Answer.MatrixSizeOriginal.Height);

						int colsNew = colsCurrent + cols;
						int rowsNew = rowsCurrent + rows;

						// The new visible size is clamped to 1..original in each direction, and an
						// unchanged size ends the handler.
						if (colsNew > colsResult)
							colsNew = colsResult;
						else if (colsNew < 1)
							colsNew = 1;
						if (rowsNew > rowsResult)
							rowsNew = rowsResult;
						else if (rowsNew < 1)
							rowsNew = 1;

						if (colsNew == colsCurrent && rowsNew == rowsCurrent)
							return;

						// Relayout can change how many terms come before the handle, so the handle
						// is tracked by its distance from the end. Example: length 20 and handle
						// 15 give 5; after a relayout to length 18 the handle becomes 13.
						int indexLength = Terms.Length - changeDimention;
						// Only width and height change; the clip's X and Y offsets are kept.
						Answer.ClipMatrix = new System.Drawing.Rectangle(Answer.ClipMatrix.X, Answer.ClipMatrix.Y, colsNew, rowsNew);
						Painter.Clear();
						PrePainter();
						changeDimention = Terms.Length - indexLength;
						watch[0] = changeDimention;
						// Later steps are measured from the pointer position at which this resize
						// was applied.
						lastCheck = new System.Drawing.Point(e.X, e.Y);
						Invalidate();
					}
						//change input dimension
					else
					{
						int rows = 0;
						int cols = 0;
						int w;
						int h;
						using (Graphics g = Graphics.FromImage(BitmapUtility.CreateBitmap(1, 1)))
						{
							// Input resizing measures the "#" placeholder as the step size for one
							// new cell.
							System.Drawing.SizeF size = g.MeasureString("#", Font);
							w = (int)size.Width;
							h = (int)size.Height;
						}
						if (e.X > lastCheck.X + w + 1 || e.X < lastCheck.X - w - 1 || e.Y > lastCheck.Y + h + 1 || e.Y < lastCheck.Y - h - 1)
						{
							rows = (e.Y - lastCheck.Y) / (h + 1);
							cols = (e.X - lastCheck.X) / (w + 1);
						}
						else
						{
							return;
						}

						int first = Painter.FirstElement(changeDimention);

						// These stay -1 when the rows or cols terms are not integers, and the
						// guard below then skips the resize.
						int rowsInput = -1;
						int colsInput = -1;
						int rowsResult = -1;
						int colsResult = -1;
						Term[] inpTerms = GetItemsRange(first, changeDimention);
						try
						{
							rowsInput = Convert.ToInt32(inpTerms[inpTerms.Length - 3].Text);
							colsInput = Convert.ToInt32(inpTerms[inpTerms.Length - 2].Text);
						}
						catch
						{
						}

						rowsResult = rowsInput + rows;
						colsResult = colsInput + cols;

						// Functions other than Mat are forced to a single column, so dragging only
						// changes their row count.
						if (inpTerms[inpTerms.Length - 1].Text != Functions.Mat)
							colsResult = 1;
                        // Proceeds only when at least one target dimension is positive; the other
                        // is then raised to 1.
                        if (rowsInput > -1 && colsInput > -1 && (rowsResult > 0 || colsResult > 0))
						{
							if (rowsResult <= 0)
								rowsResult = 1;
                            if (colsResult <= 0)
								colsResult = 1;

							if (rowsInput == rowsResult && colsInput == colsResult)
	                            return;

							Term[] inpTermsChanged = ChangeFunctionDimentions(rowsResult, colsResult);

							// Splices Input: the terms before the function's first element, then
							// the rebuilt function, then everything after the old function term.
							// Here first and changeDimention are used as Input indexes.
							Term[] terms = new Term[Input.Length - inpTerms.Length + inpTermsChanged.Length];

							int i = 0, j = 0;
							for (; i < first; i++)
							{
								terms[i] = Input[i];
							}
							for (; j < inpTermsChanged.Length; j++)
							{
								terms[i] = inpTermsChanged[j];
								i++;
							}
							j = changeDimention + 1;
							for (; j < Input.Length; j++)
							{
								terms[i] = Input[j];
								i++;
							}

							Input = terms;
							// The input changed, so any shown answer is replaced by a placeholder.
							ResetResult();
							PrePainter();
							// The handle now points at the rebuilt function term, which is the
							// last term of the replacement.
							changeDimention = first + inpTermsChanged.Length - 1;

							watch = new[] { changeDimention, watch[1] };
							// Only an axis that actually changed moves its lastCheck coordinate,
							// so movement on the other axis keeps adding up.
							lastCheck = new System.Drawing.Point(colsInput != colsResult ? e.X : lastCheck.X, rowsInput != rowsResult ? e.Y : lastCheck.Y);
							
							ActiveStateChanger();
							Invalidate();
						}
					}
				}
				//selection
				else if (e.X < mouseDownX - 2 || e.X > mouseDownX + 2 || e.Y < mouseDownY - 2 || e.Y > mouseDownY + 2)
				{
					if (Painter.MouseMoveHandler(e, sel, watch, GetPaintContext(System.Drawing.Rectangle.Empty)))
						Invalidate();
				}
			}
			base.OnMouseMove(e);
		}

		/// <summary>
		/// Without a Graphics the context measures against a throwaway 1x1 bitmap, which is enough
		/// for layout and hit-testing.
		/// </summary>
		private PaintContext GetPaintContext(System.Drawing.Rectangle r, Graphics g = null)
		{
			if (g == null)
				g = Graphics.FromImage(BitmapUtility.CreateBitmap(1, 1));

			return new PaintContext(SessionProfile, brush, pen, lastStore)
			{
				Graphics = g,
				ClipRectangle = r,
				NormalFont = Font,
				TextColor = TextColor
			};
		}

		private void OnPaintEx(PaintEventArgs e)
		{
			base.OnPaint(e);

			Painter.Paint(this, GetPaintContext(e.ClipRectangle, e.Graphics),
				watch, sel, ref LC, ErrorTerm, Focused);
		}

		/// <summary>
		/// Resets all interaction state; both constructors call it after Painter exists because the
		/// editor wraps the painter.
		/// </summary>
		private void Init()
		{
			LC = 0;
			isClicked = false;
			changeDimention = -1;
			changeDimentionSource = null;
			bracket = false;
			watch = new int[] { 0, 0 };
			sel = new int[] { -1, -1 };
			TagName = "math";
			Editor = new MathEditor(Painter);
			StopRename();
			IsSpecCharsMode = false;
		}

		/// <summary>
		/// Writes only the settings that differ from the session defaults. The fraction type is
		/// written only when it is neither Decimals nor the global numeric default, mapping Off,
		/// Simple and None to "auto", "fraction" and "none".
		/// </summary>
		public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
		{
			if (Answer.FractionType != FractionsType.Decimals && Answer.FractionType != GlobalProfile.FractionsTypeNumeric)
			{
				switch (Answer.FractionType)
				{
					case FractionsType.Off:
						writer.WriteAttributeString("fractionType", "auto");
						break;
					case FractionsType.Simple:
						writer.WriteAttributeString("fractionType", "fraction");
						break;
					case FractionsType.None:
						writer.WriteAttributeString("fractionType", "none");
						break;
				}
			}
			if (DecimalPlaces != SessionProfile.DecimalPlaces)
				writer.WriteAttributeString("decimalPlaces", DecimalPlaces.ToString());
			if (SignificantDigitsMode != SessionProfile.SignificantDigits)
				writer.WriteAttributeString("significantDigitsMode", SignificantDigitsMode.ToString().ToLower());
			if (Rounding != SessionProfile.RoundingMode)
				writer.WriteAttributeString("roundingMode", ((short)Rounding).ToString());
			if (ExponentialThreshold != SessionProfile.ExponentialThreshold)
				writer.WriteAttributeString("exponentialThreshold", ExponentialThreshold.ToString());
			if (TrailingZeros != SessionProfile.TrailingZeros)
				writer.WriteAttributeString("trailingZeros", TrailingZeros.ToString().ToLower());
			if (IgnoreUnits)
				writer.WriteAttributeString("ignoreUnits", IgnoreUnits.ToString().ToLower());

			// Stored as "left,top,width,height", which FromXml splits back by position.
			if (!Answer.ClipMatrix.IsEmpty)
				writer.WriteAttributeString("matrixOptions",
					string.Format("{0},{1},{2},{3}", Answer.ClipMatrix.Left, Answer.ClipMatrix.Top, Answer.ClipMatrix.Width, Answer.ClipMatrix.Height));
			
			// Break indexes become a comma list; for example [3, 7] is written as "3,7".
			if (Painter.BreakIndex.Count > 0)
			{
				string s = string.Empty;
				for (int i = 0; i < Painter.BreakIndex.Count; i++)
				{
					s += Painter.BreakIndex[i] + ",";
				}
				writer.WriteAttributeString("breaking", s.TrimEnd(','));
			}
			
			base.ToXml(writer, parsingContext);
		}

		/// <summary>
		/// Each missing attribute falls back to the value in the parsing context; malformed numbers
		/// throw from Convert or int.Parse.
		/// </summary>
		public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
		{
			if (!string.IsNullOrEmpty(reader.GetAttribute("decimalPlaces")))
				DecimalPlaces = Convert.ToInt32(reader.GetAttribute("decimalPlaces"));
			else
				DecimalPlaces = parsingContext.DecimalPlaces;
			if (!string.IsNullOrEmpty(reader.GetAttribute("significantDigitsMode")))
				SignificantDigitsMode = Convert.ToBoolean(reader.GetAttribute("significantDigitsMode"));
			else
				SignificantDigitsMode = parsingContext.SignificantDigitsMode;
			if (!string.IsNullOrEmpty(reader.GetAttribute("roundingMode")))
				Rounding = (MidpointRounding)Convert.ToInt16(reader.GetAttribute("roundingMode"));
			else
				Rounding = parsingContext.Rounding;
			if (!string.IsNullOrEmpty(reader.GetAttribute("exponentialThreshold")))
				ExponentialThreshold = Convert.ToInt32(reader.GetAttribute("exponentialThreshold"));
			else
				ExponentialThreshold = parsingContext.ExponentialThreshold;
			// Files with significant digits on from a known format version older than the one
			// compared here always get trailing zeros; an unset (default) version skips this rule.
			if (SignificantDigitsMode && parsingContext.Version != new Version() && parsingContext.Version < new Version("0.99.6623"))
				TrailingZeros = true;
			else if (!string.IsNullOrEmpty(reader.GetAttribute("trailingZeros")))
				TrailingZeros = Convert.ToBoolean(reader.GetAttribute("trailingZeros"));
			else
				TrailingZeros = parsingContext.TrailingZeros;
			if (!string.IsNullOrEmpty(reader.GetAttribute("ignoreUnits")))
				IgnoreUnits = Convert.ToBoolean(reader.GetAttribute("ignoreUnits"));

			if (!string.IsNullOrEmpty(reader.GetAttribute("matrixOptions")))
			{
				string[] mtOpts = reader.GetAttribute("matrixOptions").Split(',');
				Answer.ClipMatrix = new System.Drawing.Rectangle(int.Parse(mtOpts[0]), int.Parse(mtOpts[1]), int.Parse(mtOpts[2]), int.Parse(mtOpts[3]));
			}

			if (!string.IsNullOrEmpty(reader.GetAttribute("breaking")))
			{
				// Parsed break indexes are appended to the painter's existing list.
				foreach (string s in reader.GetAttribute("breaking").Split(','))
				{
					Painter.BreakIndex.Add(int.Parse(s));
				}
			}

			FractionsType fractype = FractionsType.Decimals;
			string attr = reader.GetAttribute("fractionType");
			// The "fraction-type" spelling wins when both are present; a missing or unknown value
			// takes the context's fraction type.
			if (!string.IsNullOrEmpty(reader.GetAttribute("fraction-type")))
				attr = reader.GetAttribute("fraction-type");
			switch (attr)
			{
				case "auto":
					fractype = FractionsType.Off;
					break;
				case "fraction":
					fractype = FractionsType.Simple;
					break;
				case "none":
					fractype = FractionsType.None;
					break;
				default:
					fractype = parsingContext.FractionType;
					break;
			}
			Answer.FractionType = fractype;

			base.FromXml(reader, parsingContext);
		}

		internal Term[] GetSelectedItems()
		{
			return GetItemsRange(sel[0], sel[1]);
		}

		/// <summary>
		/// A single numeric term gives Constant, a single other term gives Variable, several terms
		/// give MathExpression, and no selection gives None; each else binds to the nearest
		/// unmatched if.
		/// </summary>
		public override RegionSelectionStatus GetSelectionStatus()
		{
			Term[] items = GetSelectedItems();
			if (items != null)
				if (items.Length == 1)
					if (!MathMethods.IsNumber(items[0].Text))
						return RegionSelectionStatus.Variable;
					else
						return RegionSelectionStatus.Constant;
			
				else
					return RegionSelectionStatus.MathExpression;

			return RegionSelectionStatus.None;
		}

		/// <summary>
		/// Besides a null array or a lone "#", two placeholder-only shapes count as empty: three
		/// "#" joined by "@" and "=", and two "#" joined by "@".
		/// </summary>
		public override bool IsEmpty()
		{
			if (Terms == null)
				return true;
			if (Terms.Length == 1 && Terms[0].Text == "#" && Terms[0].Type == TermType.Unidentified)
				return true;
			if (Terms.Length == 5
			    && Terms[0].Text == "#" && Terms[0].Type == TermType.Unidentified &&
			    Terms[1].Text == "#" && Terms[1].Type == TermType.Unidentified &&
			    Terms[2].Text == "#" && Terms[2].Type == TermType.Unidentified &&
			    Terms[3].Text == "@" && Terms[3].Type == TermType.MathOperator &&
			    Terms[4].Text == "=" && Terms[4].Type == TermType.MathOperator)
				return true;
			if (Terms.Length == 3
			    && Terms[0].Text == "#" && Terms[0].Type == TermType.Unidentified &&
			    Terms[1].Text == "#" && Terms[1].Type == TermType.Unidentified &&
			    Terms[2].Text == "@" && Terms[2].Type == TermType.MathOperator)
				return true;
			
			return base.IsEmpty();
		}
		
		/// <summary>
		/// Terms are postfix, so the last term is the root operator. With a single term selected
		/// under a two-argument ":" or "=" root, the side containing that term is returned; in all
		/// other cases the whole array is returned.
		/// </summary>
		internal Term[] GetSideElements()
		{
			int lastOperator = Terms.Length - 1;
			int first = sel[0];
			
			if (first != -1 && Terms[lastOperator].Type == TermType.MathOperator)
			{
				if (sel[0] == sel[1])
				{
					if ((Terms[lastOperator].Text == ":" || Terms[lastOperator].Text == "=") && Terms[lastOperator].ArgsCount == 2)
					{
						Term[][] terms = Expression.Split(Terms, lastOperator);
						if (first < terms[0].Length)
							return terms[0];
						else
							return terms[1];
					}
				}
			}
			
			return Terms;
		}
		
		internal static bool IsAbsoluteName(string text)
		{
			if (string.IsNullOrEmpty(text))
				return false;

			return text.StartsWith("~");
		}

		internal static bool IsUnitName(string text)
		{
			if (string.IsNullOrEmpty(text))
				return false;

			return text.StartsWith("'");
		}

		internal static bool IsUnitOrAbsolute(string text)
		{
			if (string.IsNullOrEmpty(text))
				return false;

			return text.IndexOfAny(invisibleChars) == 0;
		}

		/// <summary>
		/// True only for text in double quotes, and false when watch1 is -1 or points at the last
		/// character; for example "ab" in quotes with watch1 = 3 gives false.
		/// </summary>
		internal static bool IsTextName(string text, int watch1)
		{
			if (string.IsNullOrEmpty(text) || watch1 == -1 || watch1 == text.Length - 1)
				return false;

			return text.StartsWith("\"") && text.EndsWith("\"");
		}

		/// <summary>
		/// A region can become text only if it is one term that is not already quoted text, has no
		/// description and is not in special-character mode.
		/// </summary>
		public bool IsConvertableToText()
		{
			return Terms.Length == 1
				&& !IsTextName(Terms[0].Text, 1)
				&& Description == null
				&& !IsSpecCharsMode;
		}

		/// <summary>
		/// Inserts value into the expression string just after the cursor character, shifting the
		/// cursor past a ' or ~ prefix first. It then asks the worksheet for a "text" region and
		/// copies this region's font height, colours and border to it; it returns false when no
		/// such region comes back.
		/// </summary>
		public bool TryConvertToText(ref string value, out RegionBase newRegion)
		{
			if (!IsConvertableToText())
			{
				newRegion = null;
				return false;
			}

			int fontHeight = FontHeight;
			System.Drawing.Color textColor = TextColor;
			System.Drawing.Color backColor = BackColor;
			bool border = Border;
			if (Terms[0].Text != "#")
			{
				if (IsUnitOrAbsolute(Terms[0].Text))
					CurrentTermIndexes[1]++;

				int index = CurrentTermIndexes[1] + 1;

				value = ToString().Insert(index, value);
			}

			Worksheet.TryGetRegionByTagName(SessionProfile, "text", out newRegion);
			if (newRegion != null)
			{
				newRegion.FontHeight = fontHeight;
				newRegion.TextColor = textColor;
				newRegion.BackColor = backColor;
				newRegion.Border = border;
				newRegion.Focused = true;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Merges input, answer and units on first access when the painter is not ready, so reads
		/// can trigger layout work.
		/// </summary>
		public override Term[] Terms
		{
			get
			{
				if (!Painter.IsReady)
					Painter.MergeEquation(SessionProfile, Input, Answer, Units, Focused ? watch[0] : -1);

				return Painter.GetTerms();
			}

			// Splits the postfix value at its root. A root "@" puts units on the right, and an "="
			// under it splits input from answer. A root "=" splits input from answer, with units
			// when the answer ends in "@"; an activated region then clears the answer instead of
			// taking the right side. Anything else is input alone, with cleared answer and "#"
			// units.
			set
			{
				if (value[value.Length - 1].Text == "@")
				{
					Term[][] parts = Expression.Split(value, value.Length - 1);
					if (parts[0][parts[0].Length - 1].Text == "=")
					{
						Units = parts[1];
						Term[][] innerParts = Expression.Split(parts[0], parts[0].Length - 1);
						Input = innerParts[0];
						Answer.Update(innerParts[1]);
					}
					else
					{
						Answer.Clear();
						Units = parts[1];
						Input = parts[0];
					}
				}
				else if (value[value.Length - 1].Text == "=")
				{
					Term[][] parts = Expression.Split(value, value.Length - 1);
					Input = parts[0];
					if (parts[1][parts[1].Length - 1].Text == "@")
					{
						Term[][] innerParts = Expression.Split(parts[1], parts[1].Length - 1);
						Answer.Update(innerParts[0]);
						Units = innerParts[1];
					}
					else if (IsActivated)
					{
						Answer.Clear();
					}
					else
					{
						Answer.Update(parts[1]);
						Units = new Term[] { new Term("#", TermType.Unidentified, 0) };
					}
				}
				else
				{
					Answer.Clear();
					Units = new Term[] { new Term("#", TermType.Unidentified, 0) };
					Input = value;
				}
				
				Painter.MergeEquation(SessionProfile, Input, Answer, Units, Focused ? watch[0] : -1);
			}
		}
		
		/// <summary>
		/// Replaces the answer with a "#" placeholder; with check set, this happens only when an
		/// answer exists.
		/// </summary>
		private void ResetResult(bool check = true)
		{
			if (check && !ContainsCalculation())
				return;

			UpdateResult(new Term[] { new Term("#", TermType.Unidentified, 0) });
		}

		/// <summary>
		/// Set by TryToHandleError after an undefined name; the next UpdateResult(Term[]) turns the
		/// expression into a definition instead of showing an answer.
		/// </summary>
		private bool userWillDefine = false;
		public void UpdateResult(Term[] right)
		{
			TermTextManager ttm = new TermTextManager(SessionProfile);
			// Rebuilds the input as a postfix definition (input, right, ":") and puts the cursor
			// at the end of the term just before the ":".
			if (userWillDefine)
			{
				ErrorText = string.Empty;
				Answer.Clear();
				List<Term> terms = new List<Term>(Input);
				terms.AddRange(right);
				terms.Add(new Term(":", TermType.MathOperator, 2));
				Input = terms.ToArray();
				watch[0] = Input.Length - 2;
				watch[1] = ttm.GetFor(Input[Input.Length - 2]).Count - 1;
				userWillDefine = false;
			}
			else
			{
				// When the cursor sits past the input, a position beyond the old answer shifts by
				// the change in answer length, and any other position snaps to the end of the last
				// input term. Example: input 4 terms, answer 3 terms, right 1 term, watch 8
				// becomes 8 - 2 = 6.
				if (watch[0] >= Input.Length)
				{
					if (Answer.Terms != null && watch[0] >= Input.Length + Answer.Terms.Length)
					{
						watch[0] -= Answer.Terms.Length - right.Length;
					}
					else
					{
						watch[0] = Input.Length - 1;
						watch[1] = ttm.GetFor(Input[Input.Length - 1]).Count - 1;
					}
				}
				Answer.Update(right);
			}
			UpdateResult();
		}

		public void UpdateResult()
		{
			PrePainter();
			Invalidate();
		}

		/// <summary>
		/// The equation receives commands unless a description exists and has focus.
		/// </summary>
		private bool IsEquationActive
		{
			get
			{
				return Description == null || !Description.Focused;
			}
		}

		public override void OnCommandSend(string value)
		{
			if (!IsEquationActive)
			{
				base.OnCommandSend(value);
				return;
			}

			int lastwatch = watch[0];

			if (value != "")
			{
				// Ctrl or Shift with Enter inserts a line break instead of ending the edit.
				if (GlobalProfile.IsCtrlKeyPressed || GlobalProfile.IsShiftKeyPressed)
				{
					if (value == "\r" || value == "ENTER")
					{
						value = "\n";
					}
				}

				// Enter ends editing by dropping focus, while "=" and "==" request numeric or
				// symbolic evaluation. A placeholder answer is created first if none exists, so
				// the result has a place to go.
				if (value == "\r" || value == "ENTER" || value == "=" || value == "==")
				{
					StopRename();
					IsSpecCharsMode = false;
					
					if (value == "\r" || value == "ENTER")
					{
						referer = "CalculateType.Ending";
						base.Focused = false;
					}
					else
					{
						if (value == "=")
						{
							referer = "CalculateType.Numeric";
							optimization = OptimizationType.Numeric;
						}
						else if (value == "==")
						{
							referer = "CalculateType.Symbolic";
							optimization = OptimizationType.Symbolic;
						}

						if (!ContainsCalculation())
						{
							ResetResult(false);
							CreateHistoryStep(string.Empty);
						}
						
						RequestEvaluation(true);

						CreateHistoryStep(referer);
					}
				}
				else
				{
					string s;
					// In special-character mode a printable character that is not a letter or
					// digit becomes a hex escape; for example '+' (0x2B) becomes "\002B\".
					if (IsSpecCharsMode && value != null && value.Length == 1 && value[0] >= ' ' && !char.IsLetterOrDigit(value[0]))
					{
						s = string.Format("\\{0}\\", ((int)value[0]).ToString("X").PadLeft(4, '0'));
					}
					else
					{
						s = value;
					}

					MathEditor.ChangeType changeType = MathEditor.ChangeType.NoChanges;
					var firstElement = -1;
					var w = new[] { watch[0], watch[1] };
					// The editor updates watch and sel in place, and changeType and firstElement
					// report what it did.
					var terms = Editor.Insert(SessionProfile, s, watch, sel, ref changeType, ref firstElement);

					if (w[0] != watch[0])
						StopRename();

					// A visual change only reruns layout, while a semantic change also goes
					// through ActiveStateChanger, which may reevaluate.
					if (changeType == MathEditor.ChangeType.VisualChange)
					{
						Terms = terms;
						PrePainter();
						
					}
					else if (changeType == MathEditor.ChangeType.SemanticChange)
					{
						Terms = terms;
						ActiveStateChanger();
					}

					// Suggestions appear only for name-like terms: not "#", not starting with a
					// digit and not quoted text.
					if (GlobalProfile.IsDynamicAssistance && firstElement > -1)
					{
						PrePainter();

						Term term = terms[firstElement];
						if (term.Type == TermType.Unidentified || term.Type == TermType.Function)
						{
							if (term.Text != "#" && !char.IsDigit(term.Text[0]) && !IsTextName(term.Text, watch[1]))
								ShowAvailableTermsList();
						}
					}
				}

				// When InDate is false, unbalanced structure is repaired and the keystroke is
				// recorded as a history step.
				if (!InDate)
				{
					Term[] terms = Input;
					if (CheckForMissingParenthesis(ref terms))
					{
						Input = terms;
						PrePainter();
						Invalidate();
					}
					
					CreateHistoryStep(string.Empty);
				}
			}

			// clear state
			if (rename && lastwatch != watch[0])
				StopRename();

			if (IsSpecCharsMode && lastwatch != watch[0])
				IsSpecCharsMode = false;

			PrePainter();
			Invalidate();
			base.OnCommandSend(value);
		}

		public override void OnPaint(PaintEventArgs e)
		{
			Prepare(null, e);
		}

		public override void PrePainter()
		{
			Prepare();
		}

		public override void PrePainter(Graphics g)
		{
			Prepare(g);
		}

		/// <summary>
		/// Runs in two phases. A layout phase runs when there are no paint args or the painter is
		/// empty: under the lock it sets Size and middleLine, places the cursor and returns without
		/// drawing. A paint phase draws only when no paint is in progress and layout has finished;
		/// otherwise it schedules another Invalidate.
		/// </summary>
		private void Prepare(Graphics g = null, PaintEventArgs e = null)
		{
			if (!isInPaint && (e == null || Painter.IsEmpty))
			{
				lock (lockObj)
				{
					// Rechecked inside the lock because another paint may have started while this
					// call waited.
					if (isInPaint)
						return;

					try
					{
						this.ReadyToInvalidate = false;
						// The cursor term goes to the painter while focused or mid-edit so that
						// term keeps its editable form.
						Size = Painter.PrepareForPaint(this, GetPaintContext(System.Drawing.Rectangle.Empty, g), Input, Answer, Units, this.inputDataVisibility, (Focused || Painter.IsEdited) ? watch[0] : -1, Font, out middleLine);
						if (IsEquationActive)
							Painter.RevisitCursorLocation(watch, sel);
						base.PrePainter();
						return;
					}
					finally
					{
						// Restored in finally so a failing layout does not block painting forever.
						this.ReadyToInvalidate = true;
					}
				}
			}
			
			if (!isInPaint && this.ReadyToInvalidate)
			{
				try
				{
					isInPaint = true;
					OnPaintEx(e);
				}
				finally
				{
					isInPaint = false;
				}
			}
			else
			{
				Invalidate();
			}
		}
		
		/// <summary>
		/// Replaces terms with a repaired structure only when Entry.TryFixStructure reports a fix,
		/// and returns whether it did.
		/// </summary>
		internal static bool CheckForMissingParenthesis(ref Term[] terms)
		{
			Entry entry;
			if (Entry.TryFixStructure(terms, out entry))
			{
				terms = entry.ToTermsList().ToArray();
				return true;
			}
			return false;
		}

		public override HistoryStepBase GetHistoryStep()
		{
			return new MathRegion.HistoryStepMathRegion(this);
		}
		
		/// <summary>
		/// Reevaluates only when InDate is true, first replacing any shown answer with a
		/// placeholder.
		/// </summary>
		private void ActiveStateChanger()
		{
			if (InDate)
			{
				PrePainter();

				if (ContainsCalculation())
				{
					ResetResult();
				}

				RequestEvaluation(false);
			}
		}

		public override RegionBase Clone()
		{
			return new MathRegion(this);
		}

		public override string ToString()
		{
			if (Terms != null && Terms.Length > 0)
				return TermsConverter.ToString(Terms);
			else
				return base.ToString();
		}

		/// <summary>
		/// No tooltip is shown while focused. With values or an error it returns true, but a bitmap
		/// is drawn only when there is no error and the values are small. Size is estimated as
		/// result items + variable count + 3 per value, so one value with 10 items and 2 variables
		/// counts 15, and a total over 400 counts as big.
		/// </summary>
		public bool TryGetTooltip(out AndroidBitmap bmp)
		{
			bmp = null;
			if (Focused)
				return false;

			if (Values.Count > 0 || !string.IsNullOrEmpty(ErrorText))
			{
				bool big = false;
				if (Values.Count > 0)
				{
					int length = 0;
					List<Definition> values = Values;
					for (int i = 0; i < values.Count; i++)
					{
						length += values[i].Result.RecurseItemsCount + values[i].Variables.Length + 3;
					}
					if (length > 400)
					{
						big = true;
					}
				}

				if (string.IsNullOrEmpty(ErrorText) && !big)
				{
					var terms = new List<Term>();
					for (int i = 0, toI = Values.Count; i < toI; i++)
					{
						terms.AddRange(Expression.GeneratesDefinitionExpression(Values[i].Name, Values[i].Variables, Values[i].Result));
					}
					// Line gets one argument for each definition, followed by the count and "1",
					// which makes Values.Count + 2 arguments.
					terms.Add(new Term(Values.Count.ToString(), TermType.Unidentified, 0));
					terms.Add(new Term("1", TermType.Unidentified, 0));
					terms.Add(new Term(Functions.Line, TermType.Function, Values.Count + 2));

					var tooltipRegion = new MathRegion(SessionProfile);
					var termsArray = terms.ToArray();
					CheckForMissingParenthesis(ref termsArray);
					tooltipRegion.Terms = termsArray;
					tooltipRegion.BackColor = System.Drawing.SystemColors.Info;
					tooltipRegion.TextColor = System.Drawing.SystemColors.InfoText;
					tooltipRegion.FontHeight = 9;

					// The parent is needed so the temporary region can lay itself out before being
					// drawn to a bitmap.
					tooltipRegion.Parent = Parent;
					
					tooltipRegion.PrePainter();
					bmp = tooltipRegion.DrawToBitmap();

					return true;
				}
				else
					return true;
			}
			return false;
		}

		public override System.Drawing.Rectangle CurrentCursorLocation
		{
			get
			{
				System.Drawing.Rectangle result;
				if (Painter.TryGetCurrentCursorLocation(CurrentTermIndexes, out result))
					return result;
				return base.CurrentCursorLocation;
			}
		}

		public override bool CheckEvaluability()
		{
			if (IsEmpty())
				return false;

			return true;
		}

		private bool ContainsCalculation()
		{
			return !Answer.IsEmpty;
		}

		/// <summary>
		/// Returns the index of a two-argument ":" in the merged terms, or a negative value when
		/// there is none.
		/// </summary>
		private int ContainsDefinition()
		{
			return (Expression.IndexOf(Terms, new[] {new Term(":", TermType.MathOperator, 2)}));
		}

		/// <summary>
		/// Appends the unit conversion to the postfix expression. A single nonlinear built-in unit
		/// with a backward relation appends that relation as it is. Otherwise the preprocessed unit
		/// terms are appended followed by "/", so the expression is divided by its units; the
		/// result length is ei + units + 1.
		/// </summary>
		private Term[] CheckForUnits(Store store, Term[] ei)
		{
			IList<Term> props = null;

			UnitInfo unitInfo;
			if (Units.Length == 1 &&
			    UnitsManager.BuiltInUnitsNonLinear.TryGetValue(Units[0].Text, out unitInfo))
			{
				if (unitInfo.BackwardRelation != null)
				{
					props = unitInfo.BackwardRelation;
				}
			}
				
			bool eqDemanded = props == null;
			if (eqDemanded)
			{
				var terms = new Term[Units.Length];
				for (int i = 0; i < Units.Length; i++)
				{
					terms[i] = new Term(Units[i]);
				}
				props = Decision.Preprocessing(Entry.Create(terms), store).ToTermsList();
			}
			
			Term[] result = new Term[ei.Length + (eqDemanded ? 1 : 0) + props.Count];
			int j = 0;
			for (; j < ei.Length; j++)
				result[j] = ei[j];

			for (int i = 0; i < props.Count; i++)
				result[j++] = props[i];

			if (eqDemanded)
				result[j] = new Term("/", TermType.MathOperator, 2);
			
			return result;
		}

		private bool CalculationMath(Store store)
		{
			Term[] t = Input;
			Term[] ei = t;
			// Units count only when the last unit term is not the "#" placeholder.
			bool useUnits = Units.Length != 0 && Units[Units.Length - 1].Text != "#";
			store.Action = "display";

			if (Optimization == OptimizationType.Numeric)
			{
				try
				{
					if (Answer.FractionType != FractionsType.Decimals)
						store.FractionsTypeNumeric = Answer.FractionType;
					if (useUnits)
						ei = CheckForUnits(store, ei);
					
					var result = Decision.NumericCalculation(Entry.CreateMeta(ei), store);
					// Tries to express leftover result units as one built-in unit. For each
					// dimension it takes the best unit of the output system, skipping offset
					// units, units without a relation and units the user already named. A
					// candidate wins if it is shorter than the current best by more than a weight,
					// which is 2 until the first pick, or if it reduces to 1, which stops the
					// search. Example: current units take 5 terms and the candidate quotient takes
					// 2, so 2 + 2 < 5 and it is picked.
					if (result.obj.Units != Constants.One)
					{
						var l = new List<MItem>();
						if (useUnits)
						{
							TalviMex.Math.Symbolic.Expression.SimplifyEx(Units, store).GetVariablesList(ref l);
						}
						
						string unitName = string.Empty;
						MItem units = result.obj.Units;

						foreach (var item in UnitsManager.BuiltInDimensions)
						{
							UnitInfo unit = item.Value.FindBestUnitBySystem(store.Scope.OutputUnitsSystem);
							if (unit.Offset != null)
								continue;

							Entry entry = unit.GetRelationByUnitSystem(store.Scope.OutputUnitsSystem);
							if (entry == null)
								continue;

							MItem newU = result.obj.Units / Converter.ToMItem(entry);
							if (useUnits)
							{
								if (newU.ContainsVariable(l))
									continue;
							}

							var tnew = newU.ToTermsList();
							var unitsTerms = units.ToTermsList();
							int weight = string.IsNullOrEmpty(unitName) ? 2 : 0;
							bool isShorter = (tnew.Count + weight < unitsTerms.Count);
							bool reducesToOne = (tnew.Count == 1 && tnew[0].Type == TermType.Unidentified && tnew[0].Text == "1");
							if (isShorter || reducesToOne)
							{
								unitName = unit.Text;
								units = newU;
								
								if (reducesToOne)
									break;
							}
						}

						if (!string.IsNullOrEmpty(unitName))
						{
							// The picked quotient times the unit name is evaluated to a scale
							// factor; the result's units become one and its value is multiplied by
							// that factor.
							var unitsScaling = TalviMex.Math.Numeric.Expression.Calculate((units * new MItem(unitName)).ToTerms(), store);
							result.obj.Units = Constants.OneCopy;
							result *= unitsScaling;
						}
					}

					if (Answer.Update(result))
						UpdateResult();
					return true;
				}
				catch (NotDefinedException ex)
				{
					// An undefined name either sets up a definition (TryToHandleError) with a
					// placeholder answer, or shows the error; in both cases the store's action is
					// marked aborted.
					if (!TryToHandleError(store))
						ShowError(ex, ex.Element);
					else
						ResetResult(false);

					store.ActionAborted = true;
				}
				catch (Exception ex)
				{
					// Any other failure retries on the raw input with Entry.Create and no unit
					// terms; a text result is accepted as the answer, and any other result or a
					// second failure falls through to the error handling below.
					try
					{
						var result = Decision.NumericCalculation(Entry.Create(t), store);
						if (result.obj is TDouble && ((TDouble)result.obj).isText)
						{
							if (!TryToHandleError(store))
							{
								if (Answer.Update(result))
									UpdateResult();
							}
							else
							{
								ResetResult(false);
							}
							return true;
						}
					}
					catch
					{
					}

					if (!TryToHandleError(store))
						ShowError(ex, Term.Empty);
					else
						ResetResult(false);
				}
			}
			else if (Optimization == OptimizationType.Symbolic)
			{
				if (useUnits)
					ei = CheckForUnits(store, ei);
				
				var result = Decision.SymbolicCalculation(Entry.CreateMeta(ei), store);

				if (Answer.Update(result))
					UpdateResult();
				return true;
			}
			else if (Optimization == OptimizationType.Simple)
			{
				if (useUnits)
					ei = CheckForUnits(store, ei);

				var result = Decision.Preprocessing(Entry.Create(ei), store).ToTermsList().ToArray();
				UpdateResult(result);
				return true;
			}
			return false;
		}

		public override void ShowError(Exception e, Term value)
		{
			ResetResult();
			base.ShowError(e, value);
		}

		/// <summary>
		/// If the fifth term from the end of the merged terms is a function or unidentified name
		/// that the store does not define, the region switches to the definition optimisation and
		/// flags the next UpdateResult to build a definition.
		/// </summary>
		private bool TryToHandleError(Store store)
		{
			if (Focused && Terms.Length >= 5)
				if (Terms[Terms.Length - 5].Type == TermType.Function || Terms[Terms.Length - 5].Type == TermType.Unidentified)
					if (!store.IsDefined(Terms[Terms.Length - 5]))
					{
						optimization = GlobalProfile.DefinitionOptimization;
						userWillDefine = true;
						return true;
					}
			return false;
		}

		/// <summary>
		/// Definitions evaluate with the region's optimisation and fraction type and only register
		/// names in the store.
		/// </summary>
		private void Definitions(Store store)
		{
			store.Optimization = Optimization;
			if (Answer.FractionType != FractionsType.Decimals)
				store.FractionsTypeNumeric = Answer.FractionType;
			Decision.Preprocessing(Entry.CreateMeta(Input), store);
		}

		/// <summary>
		/// Commits the editor's pending text into Terms; it does nothing unless the painter reports
		/// an edit.
		/// </summary>
		private void ActualizeInput()
		{
			if (!Painter.IsEdited)
				return;

			Terms = Editor.Update(SessionProfile);
			PrePainter();
			Invalidate();
		}

		/// <summary>
		/// Records the store, commits pending edits and passes IgnoreUnits on. A region with an
		/// answer computes it and stops there. Otherwise definitions are registered, and the region
		/// is relaid out when the store's graph changed since the previous store.
		/// </summary>
		public override void OnEvaluation(Store store)
		{
			Store previousStore = this.lastStore;
			this.lastStore = store;
			ActualizeInput();

			store.IgnoreUnits = this.IgnoreUnits;
			
			if (ContainsCalculation())
			{
				CalculationMath(store);
				return;
			}

			if (ContainsDefinition() > -1)
			{
				Definitions(store);
			}

			if (store.IsGraphChanged(previousStore))
			{
				PrePainter();
				Invalidate();
			}
		}

		bool IRegionWithEditableText.TryGetPreviousChar(out char letter)
		{
			TermTextManager ttm = new TermTextManager(SessionProfile);

			// Bounds are checked against the managed text length; a ' or ~ prefix shifts the index
			// by one so the returned character is the one at the cursor in the visible name.
			if (watch[0] >= 0 && watch[0] < Terms.Length && watch[1] > -1 && watch[1] < ttm.GetFor(Terms[watch[0]]).Count)
			{
				int w0 = watch[0];
				int w1 = watch[1];

				if (IsUnitOrAbsolute(Terms[w0].Text))
					w1++;

				if (ttm.GetFor(Terms[w0]).Count > w1)
				{
					letter = Terms[w0].Text[w1];
					return true;
				}
			}

			letter = default(char);
			return false;
		}

		bool IRegionWithEditableText.SetPreviousChar(char letter)
		{
			TermTextManager ttm = new TermTextManager(SessionProfile);
						
			if (watch[0] >= 0 && watch[0] < Terms.Length && watch[1] > -1 && watch[1] < ttm.GetFor(Terms[watch[0]]).Count)
			{
				int w0 = watch[0];
				int w1 = watch[1];

				if (IsUnitOrAbsolute(Terms[w0].Text))
					w1++;

				if (ttm.GetFor(Terms[w0]).Count > w1)
				{
					// Replaces one character by inserting the new one and removing the old one
					// after it. Example: "abc" at index 1 with 'X' becomes "aXbc" and then "aXc".
					Editor.SetTermText(Terms, w0, Terms[w0].Text.Insert(w1, letter.ToString()).Remove(w1 + 1, 1));
					RequestEvaluation(false);
					return true;
				}
			}

			return false;
		}

		bool IRegionWithInputData.InputDataVisibility
		{
			get
			{
				return this.inputDataVisibility;
			}
			set
			{
				// Changing visibility redoes layout and resizes only while the region is
				// activated.
				if (this.inputDataVisibility != value)
				{
					this.inputDataVisibility = value;
					if (IsActivated)
					{
						PrePainter();
						 Resize();
					}
				}
			}
		}
		
		#region HistoryStepMathRegion Class

		/// <summary>
		/// Snapshot of the formatting settings, the output matrix clip and a private copy of the
		/// break indexes, kept on top of what the base step saves.
		/// </summary>
		private class HistoryStepMathRegion : HistoryStepEvaluable
		{
			public bool TrailingZeros;
			public bool SignificantDigitsMode;
			public MidpointRounding Rounding;
			public int DecimalPlaces;
			public int ExponentialThreshold;
			public System.Drawing.Rectangle OutputMatrixOptions;
			public List<int> BreakIndex;

			public HistoryStepMathRegion(MathRegion region)
				: base(region)
			{
				TrailingZeros = region.TrailingZeros;
				SignificantDigitsMode = region.SignificantDigitsMode;
				Rounding = region.Rounding;
				DecimalPlaces = region.DecimalPlaces;
				ExponentialThreshold = region.ExponentialThreshold;
				OutputMatrixOptions = region.Answer.ClipMatrix;
				BreakIndex = new List<int>(region.Painter.BreakIndex.Count);
				foreach (var item in region.Painter.BreakIndex)
				{
					BreakIndex.Add(item);
				}
			}

			public override void Apply(RegionBase region)
			{
				MathRegion fRegion = region as MathRegion;
				fRegion.TrailingZeros = TrailingZeros;
				fRegion.SignificantDigitsMode = SignificantDigitsMode;
				fRegion.Rounding = Rounding;
				fRegion.DecimalPlaces = DecimalPlaces;
				fRegion.ExponentialThreshold = ExponentialThreshold;
				fRegion.Answer.ClipMatrix = OutputMatrixOptions;
				// Apply gives the painter a fresh list, so later edits to the region do not change
				// this snapshot.
				fRegion.Painter.BreakIndex = new List<int>(BreakIndex.Count);
				foreach (var item in BreakIndex)
				{
					fRegion.Painter.BreakIndex.Add(item);
				}
				base.Apply(region);
			}

			/// <summary>
			/// Break indexes are compared by count only, so two steps whose indexes differ but
			/// whose counts match are equal here unless the base comparison differs.
			/// </summary>
			public override bool Equals(object obj)
			{
				MathRegion.HistoryStepMathRegion other = obj as MathRegion.HistoryStepMathRegion;
				if (other.TrailingZeros != TrailingZeros ||
					other.SignificantDigitsMode != SignificantDigitsMode ||
					other.Rounding != Rounding ||
					other.DecimalPlaces != DecimalPlaces ||
					other.ExponentialThreshold != ExponentialThreshold ||
					other.OutputMatrixOptions != OutputMatrixOptions ||
					other.BreakIndex.Count != BreakIndex.Count)
					return false;
				return base.Equals(obj);
			}

			/// <summary>
			/// The hash comes from the base alone, which stays consistent with Equals because equal
			/// steps also pass base.Equals.
			/// </summary>
			public override int GetHashCode()
			{
				return base.GetHashCode();
			}
		}

		#endregion
	}
}
