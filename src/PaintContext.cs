/*
 * Measures and draws formula terms, operators, brackets and simple shapes on the Graphics
 * property, using fonts and brushes from the SessionProfile. NormalFont must be assigned before
 * any measuring or drawing, because its setter builds every per-category font and the operator
 * font and size. MeasureTerm with reviewStore set can resolve a DrawMemory's Origin against the
 * Store, and GetFont and DrawTerm then choose font and brush from that Origin, so measuring should
 * come before drawing. Most drawing calls add ClipRectangle's corner to the memory's Location, and
 * several repeat the drawing at AltLoc when Duplicate is set.
 */
using System;
using TalviMex.Manager;
using TalviMex.Math;
using TalviMex.Math.Matrix;

namespace TalviMex.Control
{
	public class PaintContext	{
		/// <summary>
		/// Per-category fonts, all rebuilt together by the NormalFont setter; until then they are
		/// unset. GetIndexFont pairs each main font with its index font by reference.
		/// </summary>
		private TalviMex.Manager.Font DefaultFont,
			DefaultIndexFont,
			NumberFont,StringFont,AbsoluteFont,UnitFont,UnitIndexFont,
			BuiltInFunctionFont,BuiltInFunctionIndexFont,
			UserDefinedFunctionFont,UserDefinedFunctionIndexFont,
			BuiltInVariableFont,BuiltInVariableIndexFont,
			UserDefinedVariableFont,UserDefinedVariableIndexFont;
		public TalviMex.Manager.Font OperatorFont;
		public float OperatorSize;
		/// <summary>
		/// Indexed by the brushNo and penNo arguments of the drawing methods; duplicates drawn at
		/// AltLoc use slot 0.
		/// </summary>
		TalviMex.Manager.Brush[] brush;
		TalviMex.Manager.Pen[] pen;
		TalviMex.Math.Store store;
		/// <summary>
		/// Static, so it is built once by the first constructed context, at 3/2 of the profile font
		/// size, and shared by all later instances.
		/// </summary>
		static TalviMex.Manager.Font EllipsisFontStandard = null;
		TalviMex.Manager.Font ellipsisFont;

		public TalviMex.Manager.Graphics Graphics { get; set; }
		public System.Drawing.Rectangle ClipRectangle { get; set; }
		public int CurFontClr { get; set; }
		public int CurLineClr { get; set; }
		public bool Parenthesis { get; set; }
		public bool SquareBrackets { get; set; }
		public System.Drawing.Point BracketPnt1 { get; set; }
		public System.Drawing.Point BracketPnt2 { get; set; }
		public System.Drawing.Color TextColor { get; set; }
		public TalviMex.Manager.Font EllipsisFont { set { ellipsisFont = value; } }
        public TalviMex.Manager.SessionProfile SessionProfile { get; set; }

		/// <summary>
		/// The getter returns the built-in function font, not the value last assigned.
		/// </summary>
		public TalviMex.Manager.Font NormalFont {
			get { return BuiltInFunctionFont; }
			set { 
					// Calculate fonts
					TalviMex.Manager.Font st = value;
			    // At the profile's own font size the shared static ellipsis font is reused; any
			    // other size gets a new bold italic font at 3/2 of that size, for example 12
			    // becomes 18.
			    if (st.Size == SessionProfile.Drawing.FontSize) 
			        {
			            EllipsisFont = EllipsisFontStandard;
			        }
			    else 
			        {
						EllipsisFont = new Manager.Font(st.FontFamily, st.Size * 3 / 2, FontStyle.Italic|FontStyle.Bold, GraphicsUnit.Pixel);
			        }
					// Each category's PrepareFont receives the requested size, so all fonts scale
					// with the assigned font.
					DefaultFont         = SessionProfile.Drawing.DefaultTerm.PrepareFont(SessionProfile, st.Size);
					DefaultIndexFont    = SessionProfile.Drawing.DefaultTermIndex.PrepareFont(SessionProfile, st.Size);
					NumberFont          = SessionProfile.Drawing.Number.PrepareFont(SessionProfile, st.Size); 
					StringFont          = SessionProfile.Drawing.String.PrepareFont(SessionProfile, st.Size);
					AbsoluteFont        = SessionProfile.Drawing.Absolute.PrepareFont(SessionProfile, st.Size);
					UnitFont            = SessionProfile.Drawing.Unit.PrepareFont(SessionProfile, st.Size);
					UnitIndexFont       = SessionProfile.Drawing.UnitIndex.PrepareFont(SessionProfile, st.Size);
					BuiltInFunctionFont = SessionProfile.Drawing.BuiltInFunction.PrepareFont(SessionProfile, st.Size);
					BuiltInFunctionIndexFont = SessionProfile.Drawing.BuiltInFunctionIndex.PrepareFont(SessionProfile, st.Size);
					UserDefinedFunctionFont  = SessionProfile.Drawing.UserDefinedFunction.PrepareFont(SessionProfile, st.Size);
					UserDefinedFunctionIndexFont = SessionProfile.Drawing.UserDefinedFunctionIndex.PrepareFont(SessionProfile, st.Size);
					BuiltInVariableFont = SessionProfile.Drawing.BuiltInVariable.PrepareFont(SessionProfile, st.Size);
					BuiltInVariableIndexFont     = SessionProfile.Drawing.BuiltInVariableIndex.PrepareFont(SessionProfile, st.Size);
					UserDefinedVariableFont      = SessionProfile.Drawing.UserDefinedVariable.PrepareFont(SessionProfile, st.Size);
					UserDefinedVariableIndexFont = SessionProfile.Drawing.UserDefinedVariableIndex.PrepareFont(SessionProfile, st.Size);
					
					// OperatorSize feeds GetSymbolByOperator and DrawOperator, and OperatorFont's
					// family is reused by MeasureEquationString and CustomEquationDrawing.
					OperatorFont                 = SessionProfile.Drawing.Operator.PrepareFont(SessionProfile, st.Size);
					OperatorSize                 = SessionProfile.Drawing.Operator.PrepareSize(SessionProfile, st.Size);
			}
		 }

		/// <summary>
		/// SessionProfile is set here before the static ellipsis font is built from it.
		/// </summary>
		public PaintContext(TalviMex.Manager.SessionProfile sessionProfile, Brush[] brush, Pen[] pen, Store store) {
			this.brush = brush;
			this.pen   = pen;
		    SessionProfile = sessionProfile;
			this.store = store;
			if (EllipsisFontStandard == null) 
				{
					EllipsisFontStandard = SessionProfile.Drawing.Operator.PrepareFont(SessionProfile, SessionProfile.Drawing.FontSize * 3 / 2);
				}
		}
		
		/// <summary>
		/// Returns true and fills text and size only for operators in the list below; any other
		/// string returns false with empty text and zero size.
		/// </summary>
		public bool GetSymbolByOperator(string oper, out string text, out System.Drawing.SizeF size)
		{    
		    if (oper=="+" || oper=="-" || oper == "∓" || oper == "±" || oper=="$" || oper=="=" || oper==":" || oper == "≡" || oper == "≠" || oper == "¤" || oper == "&" || oper == "|" 
				|| oper == "<" || oper == ">" || oper == "≤" || oper == "≥" || oper == "¬" || oper == "†" || oper == "*" || oper == "@" || oper == "!" || oper == "\x008D" || oper == "\x008C" || oper == "\x008F" || oper == "\x008E") 
				{
					// Each operator maps to a character code of the operator font; ":" is the only
					// case that yields two characters.
					switch (oper) 
						{
							case "+": text = ((char)43).ToString(); break;
							case "-": text = ((char)45).ToString(); break;
							case "*": text = ((char)42).ToString(); break;
							case "±": text = ((char)177).ToString(); break;
							case "∓": text = ((char)178).ToString(); break;
							case "=": text = ((char)61).ToString(); break;
							case ":": text = ((char)185).ToString() + ((char)186).ToString(); break;
							case "≠": text = ((char)134).ToString(); break;
							case "<": text = ((char)60).ToString(); break;
							case ">": text = ((char)62).ToString(); break;
							case "≤": text = ((char)135).ToString(); break;
							case "≥": text = ((char)136).ToString(); break;
							case "†": text = ((char)39).ToString(); break;
							case "&": text = ((char)179).ToString(); break;
							case "|": text = ((char)180).ToString(); break;
							case "¤": text = ((char)181).ToString(); break;
							case "≡": text = ((char)63).ToString(); break;
							case "$": text = ((char)161).ToString(); break;
							case "¬": text = ((char)172).ToString(); break;
							case "!": text = "!"; break;
							case "\x008D": text = "\x008D"; break;
							case "\x008C": text = "\x008C"; break;
							case "\x008F": text = "\x008F"; break;
							case "\x008E": text = "\x008E"; break;
							// Reached only by "@", which is in the list but has no case: it
							// returns empty text and a square of OperatorSize / 5, for example 4
							// by 4 at size 20, without measuring.
							default: text = String.Empty; size = new System.Drawing.SizeF(OperatorSize / 5, OperatorSize / 5); return true;
						}
				    // Measured in a fresh regular font of OperatorFont's family at OperatorSize.
				    size = MeasureEquationString(text, OperatorSize, TermType.Operator);
				    return true;
				}
		    else 
				{
					text = String.Empty;
					size = System.Drawing.Size.Empty;
					return false;
				}
		}
		
		/// <summary>
		/// Checks run in a fixed order: text names, absolutes, units, functions, numbers, then
		/// variables. A function or variable whose Origin is still Undefined gets DefaultFont.
		/// </summary>
		TalviMex.Manager.Font GetFont(DrawMemory mem)
		{   
			TalviMex.Manager.Font f;
		    if (MathRegion.IsTextName(mem.Text)) f = StringFont;
		    else if (mem.IsAbsolute) f = AbsoluteFont;
		    else if (mem.IsUnit) f = UnitFont;
		    else if (mem.Type == TermType.Function) 
		        {   f = (mem.Origin == TermOrigin.BuiltIn) ? BuiltInFunctionFont : (mem.Origin == TermOrigin.Custom) ? UserDefinedFunctionFont : DefaultFont;
		        }
		    else if (MathMethods.IsNumber(SessionProfile, mem.Text)) f = NumberFont;
		    else f = mem.Origin == TermOrigin.BuiltIn ? BuiltInVariableFont : (mem.Origin == TermOrigin.Custom) ? UserDefinedVariableFont : DefaultFont;
		    return f;
		}
		
		/// <summary>
		/// Compares by reference, so it only works with fonts produced by the NormalFont setter;
		/// number, string and absolute fonts have no index font and map to themselves.
		/// </summary>
		TalviMex.Manager.Font GetIndexFont(TalviMex.Manager.Font font)
		{    
			TalviMex.Manager.Font f;
		    if (font == DefaultFont) 		 f = DefaultIndexFont;
		    else if (font == BuiltInVariableFont) f = BuiltInVariableIndexFont;
		    else if (font == UserDefinedVariableFont) f = UserDefinedVariableIndexFont;
		    else if (font == UnitFont) 		 f = UnitIndexFont;
		    else if (font == BuiltInFunctionFont) f = BuiltInFunctionIndexFont;
		    else if (font == UserDefinedFunctionFont) f = UserDefinedFunctionIndexFont;
		    else f = font;
		    return f;
		}
		
		public System.Drawing.SizeF MeasureString(string text, TalviMex.Manager.Font font)
		{    return Graphics.MeasureString(text, font);
		}

		/// <summary>
		/// Coordinates are truncated to whole pixels, so 10.9 draws at 10.
		/// </summary>
		public void DrawString(string text, TalviMex.Manager.Font font, TalviMex.Manager.Brush brush, float x, float y)
		{    Graphics.DrawString(text, font, brush, (int)x, (int)y);
		}

		public System.Drawing.SizeF MeasureEquationString(string text, float size, TermType type)
		{    return MeasureEquationString(text, size, FontStyle.Regular, type);
		}

		/// <summary>
		/// Builds a new font on every call; only the family comes from OperatorFont.
		/// </summary>
		public System.Drawing.SizeF MeasureEquationString(string text, float size, FontStyle style, TermType type)
		{    return MeasureString(text, new TalviMex.Manager.Font(OperatorFont.FontFamily, size, style, GraphicsUnit.Pixel));
		}

		/// <summary>
		/// Same as the overload below but discards the last-character width and center.
		/// </summary>
		public System.Drawing.SizeF MeasureTerm(DrawMemory mem, string text, bool reviewStore, int txtsDelimiter)
		{     
			int center;
			float lastChar;
			return MeasureTerm(mem, text, reviewStore, out lastChar, out center, txtsDelimiter);
		}

		/// <summary>
		/// With reviewStore set, resolves mem.Origin before measuring; placeholders "#", text
		/// names, absolutes, units and a missing store skip resolution.
		/// </summary>
		public System.Drawing.SizeF MeasureTerm(DrawMemory mem, string text, bool reviewStore, out float lastChar, out int center, int txtsDelimiter)
		{
		    if (reviewStore && mem.Text != "#" && !TalviMex.Control.MathRegion.IsTextName(mem.Text) 
                && !mem.IsAbsolute && !mem.IsUnit && store != null) {
		        if (mem.Type == TermType.Function) {
		            Term term = mem.ToTerm();
		            // Functions are always overwritten: built-in only when the store defines the
		            // term with these flags and does not contain it itself, otherwise custom.
		            if (store.IsDefined(term, false, true, false)&&!store.Contains(term)) mem.Origin = TermOrigin.BuiltIn;
		            else mem.Origin = TermOrigin.Custom;
		        }
		        else if (!MathMethods.IsNumber(SessionProfile, text)) {
		            Term term = mem.ToTerm();
		            // Numbers skip this block and keep their Origin.
		            if (store.IsDefined(term, false, true, false)&&!store.Contains(term)) mem.Origin = TermOrigin.BuiltIn;
		            else {
		                // A name listed among the profile's special variables also counts as
		                // built-in.
		                foreach (TalviMex.Manager.SessionProfile.BuiltInVarInfo builtInVar in SessionProfile.BuiltInSpecialVariables)
		                    if (builtInVar.Name==term.Text) {
		                        mem.Origin = TermOrigin.BuiltIn;
		                        break;
		                    }
		                // Only an Undefined Origin becomes Custom here, so a Custom or BuiltIn
		                // value from an earlier pass is kept.
		                if (mem.Origin == TermOrigin.Undefined) mem.Origin = TermOrigin.Custom;
		            }
		        }
		    }
		    
		    TalviMex.Manager.Font font = GetFont(mem);
		    return MeasureTerm(font, text, txtsDelimiter, out lastChar, out center);
		}

		/// <summary>
		/// Splits the text at txtsDelimiter, dropping that character, into a main part and an
		/// index: "a_1" with delimiter 1 becomes "a" and "1". A delimiter of -1 or past the end
		/// means no index.
		/// </summary>
		System.Drawing.SizeF MeasureTerm(TalviMex.Manager.Font font, string text, int txtsDelimiter, out float lastChar, out int center)
		{
		    // The delimiter index applies to the replaced text, in which a special character
		    // code is one character.
		    text = TalviMex.Manager.GlobalProfile.ReplaceUnicodeChars(text);
		    string[] subtexts;
		    if (txtsDelimiter != -1 && txtsDelimiter < text.Length)  
				{
		            subtexts = new string[] { 
		            	text.Substring(0, txtsDelimiter), 
		            	text.Substring(txtsDelimiter + 1)  
		        	};	    		
		    	}
		    else subtexts = new string[] { text };
		    // Padding is a fifth of the font size in width and a tenth in height, for example 4
		    // and 2 at size 20, before ScreenFactorAccept adjusts them.
		    float em1 = font.Size / 5, em2 = font.Size / 10;
		    string normal = subtexts[0];
		    System.Drawing.SizeF normalsize = MeasureString(normal, font);
		    normalsize.Width += TalviMex.Manager.GlobalProfile.ScreenFactorAccept(em1);
		    normalsize.Height += TalviMex.Manager.GlobalProfile.ScreenFactorAccept(em2);
		    // Italic fonts get two extra pixels so the slanted last glyph is not clipped.
		    if ((font.Style & FontStyle.Italic) == FontStyle.Italic)  normalsize.Width += 2.0f;
		    float maxHeight = normalsize.Height;
		    // Center comes from the main text only, before any index raises maxHeight.
		    center = (int)maxHeight/2;
		    if (subtexts.Length == 2) 
				{
		        	// The index height is its measured height, or the font height when empty, plus
		        	// the index font size and 2; with size 12 and height 14 that is 28, which wins
		        	// over a shorter main part.
		        	TalviMex.Manager.Font hsFont = GetIndexFont(font);      
		        	string index = subtexts[1];
		        	System.Drawing.SizeF indexSize = MeasureString(index, hsFont);
		        	maxHeight = System.Math.Max(maxHeight, (string.IsNullOrEmpty(index) ? hsFont.Height : indexSize.Height) + hsFont.Size + 2.0f);
		        	// lastChar is the width of the main text's last character, measured in the
		        	// index font when an index exists and in the main font otherwise; empty main
		        	// text gives 0.
		        	if (normal.Length > 0)   lastChar = MeasureString(normal[normal.Length-1].ToString(), hsFont).Width;
		        	else lastChar = 0;
		       		// Width adds the unpadded index width to the padded main width.
		       		return new System.Drawing.SizeF(normalsize.Width + indexSize.Width, maxHeight);
		    		}
		    else {
		        if (normal.Length > 0) lastChar = MeasureString(normal[normal.Length-1].ToString(), font).Width;
		        else lastChar = 0;
		        return new System.Drawing.SizeF(normalsize.Width, maxHeight);
		    	}
		}

		/// <summary>
		/// The brush is chosen by the same category order as GetFont.
		/// </summary>
		public void DrawTerm(DrawMemory mem, string text, int x1, int y1, int brushNo, bool useCustomBrush)
		{    
		    TalviMex.Manager.Font font = GetFont(mem);
		    TalviMex.Manager.Brush appropriate_brush;
		    if (MathRegion.IsTextName(mem.Text)) appropriate_brush = SessionProfile.Drawing.String.Brush;
		    else if (mem.IsAbsolute) appropriate_brush = SessionProfile.Drawing.Absolute.Brush;
		    else if (mem.IsUnit) appropriate_brush = SessionProfile.Drawing.Unit.Brush;
		    else if (mem.Type == TermType.Function) appropriate_brush = mem.Origin == TermOrigin.BuiltIn ? SessionProfile.Drawing.BuiltInFunction.Brush : SessionProfile.Drawing.UserDefinedFunction.Brush;
		    else if (MathMethods.IsNumber(SessionProfile, text)) appropriate_brush = SessionProfile.Drawing.Number.Brush;
		    else appropriate_brush = mem.Origin == TermOrigin.BuiltIn ? SessionProfile.Drawing.BuiltInVariable.Brush : SessionProfile.Drawing.UserDefinedVariable.Brush;
		    // Any TextColor other than the regular text color forces the custom brush even when
		    // the caller did not ask for it.
		    if (!useCustomBrush) if (TextColor.ToArgb() != TalviMexColors.RegularText.ToArgb()) useCustomBrush = true;
		    TalviMex.Manager.Brush brush = this.brush[brushNo];
		    // A missing entry in the brush array falls back to the category brush.
		    if (brush == null || !useCustomBrush) brush = appropriate_brush;
		    DrawTerm(text, mem.IndexStart, font, brush, mem.Location, mem.Size.Height, x1, y1);
		    // The duplicate at AltLoc always uses the category brush, never the custom one.
		    if (mem.Duplicate) DrawTerm(text, mem.IndexStart, font, appropriate_brush, mem.AltLoc, mem.Size.Height, x1, y1);
		}

		/// <summary>
		/// Splits text at txtsDelimiter as the measuring overload does, so measured and drawn sizes
		/// match.
		/// </summary>
		void DrawTerm(string text, int txtsDelimiter, TalviMex.Manager.Font font, TalviMex.Manager.Brush brush, System.Drawing.Point location, int height, int x1, int y1)
		{
		    text = TalviMex.Manager.GlobalProfile.ReplaceUnicodeChars(text);
		    string[] subtexts;
		    // As in the measuring overload, an index at or past the end of the text means none.
		    if (txtsDelimiter != -1 && txtsDelimiter < text.Length) {
		            subtexts = new string[] { 
		            	text.Substring(0, txtsDelimiter), 
		            	text.Substring(txtsDelimiter + 1)  
		        	};	    		
		    	}

		    else subtexts = new string[] { text };
		    float posX = ClipRectangle.X + location.X + x1, posY = ClipRectangle.Y + location.Y + y1;
		    string normal = subtexts[0];
		    // Drawn as a variable, so DrawString shifts it right by a tenth of the font size.
		    DrawString(normal, font, font.Size, font.Style, brush, posX, posY, TermType.Variable);
		    if (subtexts.Length == 2) {
		        System.Drawing.SizeF size = MeasureString(normal, font);
		        TalviMex.Manager.Font isFont = GetIndexFont(font);
		        // The index starts right after the main text's unpadded width and is lowered by
		        // the index font's size.
		        float isPosX = posX + size.Width, isPosY = posY + isFont.Size;
		        string index = subtexts[1];
		        DrawString(index, isFont, isFont.Size, isFont.Style, brush, isPosX, isPosY, TermType.Variable);
		    }
		}

		/// <summary>
		/// Uses the operator font at OperatorSize, with the same custom-brush rules as DrawTerm; it
		/// does not repeat at AltLoc.
		/// </summary>
		public void DrawOperator(string text, float x1, float y1, System.Drawing.Point memLocation, int height, int brushNo, bool useCustomBrush)
		{    
		    TalviMex.Manager.Brush appropriateBrush = SessionProfile.Drawing.Operator.Brush;
		    TalviMex.Manager.Brush brush = this.brush[brushNo];
		    if (!useCustomBrush) if (TextColor.ToArgb() != TalviMexColors.RegularText.ToArgb()) useCustomBrush = true;
		    // Combined with the fifth-of-size shift in DrawString, at size 20 the net shift is +2
		    // pixels.
		    x1 -= 2; // to sharp drawing
		    if (brush == null || !useCustomBrush) brush = appropriateBrush;
		    DrawString(text, OperatorFont, OperatorSize, FontStyle.Regular, brush, ClipRectangle.X + memLocation.X + x1, ClipRectangle.Y + memLocation.Y + y1, TermType.Operator);
		}

		void DrawString(string text, TalviMex.Manager.Font font, float size, FontStyle style, TalviMex.Manager.Brush br, float x, float y, TermType type)
		{    
			// Operators shift by a fifth of the size, everything else by a tenth.
			if (type == TermType.Operator) x += size / 5;
		    else x += size / 10;
		    DrawString(text, font, br, x, y);
		}

		/// <summary>
		/// x2 and y2 are width and height, not a second corner; the duplicate at AltLoc is filled
		/// with brush slot 0.
		/// </summary>
		public void CustomFillRectangle(int brushNo, int x1, int y1, int x2, int y2, DrawMemory mem)
		{    
			Graphics.FillRectangle(brush[brushNo], ClipRectangle.X + mem.Location.X + x1, ClipRectangle.Y + mem.Location.Y + y1, x2, y2);
		    if (mem.Duplicate) Graphics.FillRectangle(brush[0], ClipRectangle.X + mem.AltLoc.X + x1, ClipRectangle.Y + mem.AltLoc.Y + y1, x2, y2);
		}

		public void CustomFillEllipse(int brushNo, int x1, int y1, int x2, int y2, DrawMemory mem)
		{    
			Graphics.FillEllipse(brush[brushNo], ClipRectangle.X + mem.Location.X + x1, ClipRectangle.Y + mem.Location.Y + y1, x2, y2);
		    if (mem.Duplicate) Graphics.FillEllipse(brush[0], ClipRectangle.X + mem.AltLoc.X + x1, ClipRectangle.Y + mem.AltLoc.Y + y1, x2, y2);
		}

		public void CustomDrawRectangle(int penNo, int x1, int y1, int x2, int y2, DrawMemory mem)
		{    
			Graphics.DrawRectangle(pen[penNo], ClipRectangle.X + mem.Location.X + x1, ClipRectangle.Y + mem.Location.Y + y1, x2, y2);
		    if (mem.Duplicate) Graphics.DrawRectangle(pen[0], ClipRectangle.X + mem.AltLoc.X + x1, ClipRectangle.Y + mem.AltLoc.Y + y1, x2, y2);
		}

		/// <summary>
		/// Draws in the built-in function font returned by NormalFont; unlike the shape helpers it
		/// ignores Duplicate.
		/// </summary>
		public void CustomStringDrawing(string text, int brushNo, int x1, int y1, DrawMemory mem)
		{    
			CustomStringDrawing(NormalFont, text, brushNo, x1, y1, mem);
		}

		/// <summary>
		/// Draws a bracket as five short lines: the opening shape bows out at x+2 and the closing
		/// one at x+5.
		/// </summary>
		public void CustomParenthesisDrawing(float fontSize, FontStyle style, int brushNo, float x1, float y1, DrawMemory mem, int height, string type)
		{    
		    System.Drawing.Point newLocation = new System.Drawing.Point(ClipRectangle.X + mem.Location.X + (int)x1, ClipRectangle.Y + mem.Location.Y + (int)y1 + 1);
		    // Starts one pixel lower and shrinks by 2, so a height of 20 gives a straight stroke
		    // from y+5 to y+12.
		    height -= 2;
		    // Every type other than ")" and "]" gets the opening shape.
		    if (type == "(" || type == "[" || type != ")" && type != "]")
		    {
			    Graphics.DrawLine(pen[brushNo], newLocation.X + 4, newLocation.Y + 1, newLocation.X + 3, newLocation.Y + 2);
			    Graphics.DrawLine(pen[brushNo], newLocation.X + 3, newLocation.Y + 2, newLocation.X + 2, newLocation.Y + 5);
			    Graphics.DrawLine(pen[brushNo], newLocation.X + 2, newLocation.Y + 5, newLocation.X + 2, newLocation.Y + height - 6);
			    Graphics.DrawLine(pen[brushNo], newLocation.X + 2, newLocation.Y + height - 6, newLocation.X + 3, newLocation.Y + height - 3);
			    Graphics.DrawLine(pen[brushNo], newLocation.X + 3, newLocation.Y + height - 3, newLocation.X + 4, newLocation.Y + height - 2);
		    }
		    else
		    {
			    Graphics.DrawLine(pen[brushNo], newLocation.X + 3, newLocation.Y + 1, newLocation.X + 4, newLocation.Y + 2);
			    Graphics.DrawLine(pen[brushNo], newLocation.X + 4, newLocation.Y + 2, newLocation.X + 5, newLocation.Y + 5);
			    Graphics.DrawLine(pen[brushNo], newLocation.X + 5, newLocation.Y + 5, newLocation.X + 5, newLocation.Y + height - 6);
			    Graphics.DrawLine(pen[brushNo], newLocation.X + 5, newLocation.Y + height - 6, newLocation.X + 4, newLocation.Y + height - 3);
			    Graphics.DrawLine(pen[brushNo], newLocation.X + 4, newLocation.Y + height - 3, newLocation.X + 3, newLocation.Y + height - 2);
		    }
		}

		/// <summary>
		/// Creates a new font of OperatorFont's family at the given size and style for each call.
		/// </summary>
		public void CustomEquationDrawing(string text, float fontSize, FontStyle style, int brushNo, float x1, float y1, DrawMemory mem)
		{    
			CustomStringDrawing(new TalviMex.Manager.Font(OperatorFont.FontFamily, fontSize, style, GraphicsUnit.Pixel), 
				                text, brushNo, (int)x1, (int)y1, mem);
		}

		public void CustomStringDrawing(TalviMex.Manager.Font font, string text, int brushNo, int x1, int y1, DrawMemory mem)
		{    
			DrawString(text, font, brush[brushNo], ClipRectangle.X + mem.Location.X + x1, ClipRectangle.Y + mem.Location.Y + y1);
		}

		/// <summary>
		/// Passes coordinates relative to mem.Location; the overload below adds ClipRectangle's
		/// corner.
		/// </summary>
		public void CustomLineDrawing(int penNo, int x1, int y1, int x2, int y2, DrawMemory mem)
		{    
			CustomLineDrawing(pen[penNo], mem.Location.X + x1, mem.Location.Y + y1, mem.Location.X + x2, mem.Location.Y + y2);
		    if (mem.Duplicate) CustomLineDrawing(pen[0], mem.AltLoc.X + x1, mem.AltLoc.Y + y1, mem.AltLoc.X + x2, mem.AltLoc.Y + y2);
		}

		public void CustomLineDrawing(TalviMex.Manager.Pen pen, int x1, int y1, int x2, int y2)
		{    	
			// Only ClipRectangle's corner is added here, so callers pass coordinates already
			// relative to the region.
			Graphics.DrawLine(pen, ClipRectangle.X + x1, ClipRectangle.Y + y1, ClipRectangle.X + x2, ClipRectangle.Y + y2);
		}
	}

}
