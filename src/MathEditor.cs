/*
 * Turns key presses and typed strings into edits of an equation held as a flat array of Term
 * objects, in which each operator or function comes after its operands. Insert loads the painter's
 * user-view terms into the terms field. InsertManager then sends the input either to
 * HandleCommandKey for navigation and deletion keys, or to CreateInsertTerm and then
 * PlaceInsertTerm for new content, and the edited array is returned through
 * TermsConverter.ToStandard. The caret moves in a two-slot watch array (term index, character
 * offset, with -1 meaning before the first character) and the selection in a two-slot sel array
 * whose -1 entries mean no selection; both are changed in place, so the caller sees the new
 * position. Several placement paths call InsertManager again, for instance to add an implicit '*'
 * before retrying the original value, and each such call builds a fresh state object.
 */
using System;
using System.Collections.Generic;

using TalviMex.Manager;

namespace TalviMex.Control
{

    /// <summary>
    /// Keeps the equation only for the span of one Insert, Update or StartRename call; each of
    /// those reloads terms from the painter before doing anything else.
    /// </summary>
    internal class MathEditor
    {
        /// <summary>
        /// Reported to the caller through Insert's ref parameter. Navigation keys leave it
        /// untouched (normally NoChanges), a line break reports VisualChange, and content edits
        /// report SemanticChange. Any value other than NoChanges marks the painter as edited and
        /// passes the caret index on to the converter.
        /// </summary>
        public enum ChangeType
        {
            NoChanges,
            VisualChange,
            SemanticChange
        }

        /// <summary>
        /// Supplies the user-view terms and answers the tree queries (FindParent, FirstElement,
        /// GetMemChild) that navigation and placement use to find operand subtrees; it also
        /// receives the selection through Selector and the rename index list through CurrentTerms.
        /// </summary>
        MathPainter painter;
        /// <summary>
        /// Working copy of the equation in operand-before-operator order. Most edits build a new
        /// array of a different length and assign it here, so an index computed before an edit can
        /// point at a different term afterwards.
        /// </summary>
        Term[] terms;
        /// <summary>
        /// Rebuilt at the start of every InsertManager call from the session profile. Character
        /// counts and the inside-text test come from it rather than from Text.Length, and the code
        /// adds or removes offsets based on those counts.
        /// </summary>
        TermTextManager state;

        /// <summary>
        /// Only the painter is stored; terms and state stay unset until Insert, Update or
        /// StartRename loads them.
        /// </summary>
        public MathEditor(MathPainter painter)
        {
            this.painter = painter;
        }

        /// <summary>
        /// Passes through to the painter and returns the index of operand number child of the term
        /// at parent. In the operand-before-operator layout, an operator's last operand ends just
        /// before the operator, which is why several splices below skip from that operand to the
        /// operator.
        /// </summary>
        int GetMemChild(int parent, int child)
        {
            return painter.GetMemChild(parent, child);
        }
        
        /// <summary>
        /// Looks a function up by exact text. The session's built-in list is searched first and its
        /// first match wins; after that the dataFast table and then the dataLegacy table of
        /// TalviMex.Math.Decision are asked, with the standard flag passed through. When nothing
        /// matches, false is returned and functionInfo is null.
        /// </summary>
        bool TryGetFunctionInfo(SessionProfile sessionProfile, Term function, out TermInfo functionInfo, bool standard)
        {
            foreach (TermInfo info in sessionProfile.BuiltInFunctions)
            {
                if (function.Text == info.Text)
                {
                    functionInfo = info;
                    return true;
                }
            }

            PluginInfo pi = null;
            if (TalviMex.Math.Decision.dataFast.Contains(sessionProfile, function, out pi, out functionInfo, standard))
                return true;
            if (TalviMex.Math.Decision.dataLegacy.Contains(sessionProfile, function, out pi, out functionInfo, standard))
                return true;

            // An out parameter must be assigned on every return path, so it is set to null before
            // no match is reported.
            functionInfo = null;
            return false;
        }

        /// <summary>
        /// Returns the default argument terms of a known function, or null when the lookup fails.
        /// Every caller in this class replaces a null or empty result with '#' placeholder terms.
        /// </summary>
        Term[] GetDefaultArgs(SessionProfile sessionProfile, Term function, bool standard)
        {
            TermInfo functionInfo;
            if (TryGetFunctionInfo(sessionProfile, function, out functionInfo, standard))
                return functionInfo.DefaultArguments;
            return null;
        }
        
        /// <summary>
        /// When both ends of a selection are set, collapses it and moves the caret to its right
        /// end: to the last character if that term is text, otherwise to offset 0. Example: sel =
        /// {2, 5} with terms[5] a two-character text gives watch = {5, 1} and sel = {-1, -1}. An
        /// end index past the array sends the caret to term 0. Without a full selection nothing
        /// changes.
        /// </summary>
        void IMEndPoint(int[] watch, int[] sel)
        {
            if (sel[0] != -1 && sel[1] != -1)
            {
                watch[0] = sel[1];
                if (watch[0] >= terms.Length)
                    watch[0] = 0;
                watch[1] = terms[watch[0]].Type == TermType.Text ? state.GetFor(terms[watch[0]]).Count - 1 : 0;
                sel[0] = sel[1] = -1;
            }
        }

        /// <summary>
        /// When a caret index is given and the last term is a two-operand '=', returns the side of
        /// that '=' the caret falls in, using Expression.Split at the '=' index; in every other
        /// case it returns the whole array. The caret is compared with the left side's length, so
        /// an index below that length selects the left side and any other index selects the right.
        /// </summary>
        Term[] GetSideElementsLight(int cursorPosition)
        {
            int index = terms.Length - 1;
            if (cursorPosition != -1 && terms[index].Type == TermType.OperatorOrArgSep && terms[index].Text == "=" && terms[index].ArgsCount == 2)
            {
                Term[][] sides = Expression.Split(this.terms, index);
                if (cursorPosition < sides[0].Length) return sides[0];
                return sides[1];
            }
            return this.terms;
        }

        /// <summary>
        /// Keeps the term's current type and only replaces its text; the overload below decides
        /// whether one term or every renamed term changes.
        /// </summary>
        internal void SetTermText(Term[] equ, int watch, string text)
        {
            SetTermText(equ, watch, text, equ[watch].Type);
        }

        /// <summary>
        /// In rename mode (painter.CurrentTerms not null), the text and type are written to each
        /// index listed there, and the watch index is only used to copy the old term. Otherwise
        /// only equ[watch] changes. Every text edit in this class goes through here, so typing into
        /// one occurrence during a rename updates all of them.
        /// </summary>
        private void SetTermText(Term[] equ, int watch, string text, TermType type)
        {
            if (painter.CurrentTerms != null)
            {
                Term oldterm = new Term(equ[watch]);

                foreach (int i in painter.CurrentTerms)
                {
                    equ[i].Text = text;
                    equ[i].Type = type;
                }
            }
            else
            {
                equ[watch].Text = text;
                equ[watch].Type = type;
            }
        }

        /// <summary>
        /// Collects into painter.CurrentTerms the indexes of terms that compare equal with == to
        /// the caret term. The search is limited to the caret's side of a top-level '=' and stops
        /// at the first '@' term in that range. A caret of -1 or past the end returns before
        /// CurrentTerms is touched, so an earlier rename list stays in place.
        /// </summary>
        internal void StartRename(int cursorPosition)
        {
            terms = painter.GetTermsUser();
            if (cursorPosition == -1 || cursorPosition >= terms.Length)
                return;
            painter.CurrentTerms = new List<int>();
            // The right side of a split starts right after the left side's terms.
            int left = GetSideElementsLight(0).Length, first = cursorPosition < left ? 0 : left;
            // Example: if the left side has 3 terms and the right side 3, a caret at 4 gets first
            // = 3 and scans indexes 3 to 5, while a caret at 1 scans 0 to 2. The caret term is
            // always inside its own range, so it is listed whenever it equals itself.
            for (int i = first, ends = first + GetSideElementsLight(cursorPosition).Length; i < ends; i++)
            {
                if (terms[i].Text == "@")
                    break;
                if (terms[cursorPosition] == terms[i])
                    painter.CurrentTerms.Add(i);
            }
        }

        /// <summary>
        /// With CurrentTerms null, SetTermText falls back to editing the caret term alone.
        /// CreateInsertTerm calls this before adding a bracket, an operator, a power or a function
        /// call, which ends a rename.
        /// </summary>
        public void StopRename()
        {
            painter.CurrentTerms = null;
        }

        /// <summary>
        /// Entry point for one key or typed string. Terms are reloaded from the painter's user
        /// view, edited by InsertManager, and returned in standard form. The caret index goes to
        /// ToStandard only when something changed; otherwise -1 is passed. IsEdited becomes true
        /// only when there was a change and the caret still points at a term.
        /// </summary>
        public Term[] Insert(SessionProfile sessionProfile, string value, int[] watch, int[] sel, ref ChangeType stateChanged, ref int showSuggestions)
        {
            terms = painter.GetTermsUser(); //gets elements user view

            InsertManager(sessionProfile, value, watch, sel, ref stateChanged, ref showSuggestions); //modifies terms

            painter.IsEdited = stateChanged != ChangeType.NoChanges && watch[0] > -1;

            return TermsConverter.ToStandard(sessionProfile, terms, stateChanged != ChangeType.NoChanges ? watch[0] : -1); //return stored term[], send term[] standard view convert cache value
        }

        /// <summary>
        /// Returns the painter's current terms in standard form without editing them, and clears
        /// IsEdited.
        /// </summary>
        public Term[] Update(SessionProfile sessionProfile)
        {
            terms = painter.GetTermsUser();

            painter.IsEdited = false;
            return TermsConverter.ToStandard(sessionProfile, terms);
        }

        /// <summary>
        /// Handles one input against the caret term, and the order of the checks matters. A line
        /// break is handled before any filtering. Characters that carry structure are refused
        /// outside text. Navigation and deletion keys are tried next, and only input they do not
        /// consume is turned into a new term and placed. PlaceInsertTerm calls back into this
        /// method for implicit '*' and for Backspace over a selection.
        /// </summary>
        private void InsertManager(SessionProfile sessionProfile, string value, int[] watch, int[] sel, ref ChangeType stateChanged, ref int showSuggestions)
        {
            // A caret outside the array drops the input before the try block starts, so the
            // finally block's caret repair does not run either.
            if (watch[0] == -1 || watch[0] >= terms.Length)
                return;

            state = new TermTextManager(sessionProfile);
            // Set once the +1 step for unit or absolute-value terms below is reached.
            bool entered = false;

            try
            {
                // A newline splits the equation at the painter's BreakIndex positions.
                // EquationBreaking receives watch and the current terms and returns the new array,
                // and the change counts only as visual.
                if (value == "\n")
                {
                    terms = EquationBreaking.BreakEquation(painter.BreakIndex, terms, watch);
                    stateChanged = ChangeType.VisualChange;
                    return;
                }

                // Outside text, any input containing '@' or '?' is dropped, and so is ';' when the
                // session separator is a different character. Example: with ',' as separator,
                // typing 'f(a;b' on a non-text caret returns with no change. This return comes
                // before entered is set, so the finally block leaves the offset alone.
                if (!state.GetFor(terms[watch[0]], watch[1]).IsText && (value.IndexOf("@") != -1 || value.IndexOf("?") != -1 || sessionProfile.ArgumentsSeparator != ';' && value.IndexOf(";") != -1))
                {
                    return;
                }

                // abs or '
                // normally it should add terms[watch[0]].Text.Length, but for some reasons, that text isn't the real short text
                // real short text will be different
                if (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text) && state.GetFor(terms[watch[0]], watch[1]).Count > 1)
                    watch[1]++;
                entered = true;

                // This is the first return after entered is set, so leaving here still lets the
                // finally block take back the +1 above. Empty input is refused, and outside text a
                // typed ')', '{' or '}' is refused as well.
                if (watch[0] < 0 || watch[0] >= terms.Length || value == "" || (!state.GetFor(terms[watch[0]], watch[1]).IsText && (value == ")" || value == "{" || value == "}")))
                    return;

                // A double quote is only accepted on a '#' placeholder, where PlaceInsertTerm
                // writes it as a pair of quotes.
                if (value == "\"" && terms[watch[0]].Text != "#")
                    return;

                // Template for an empty slot: a text term '#' with no operands. Copies are made
                // with new Term(placeholder) wherever a slot is added, and the matrix code later
                // gives some of those copies their own text.
                Term placeholder = new Term("#", TermType.Text, 0);

                // Navigation, selection and deletion keys end here. HandleCommandKey can also
                // rewrite value (for example '\\' into a square-root call) and return false, so
                // the rewritten text continues below.
                if (HandleCommandKey(sessionProfile, ref value, placeholder, watch, sel, ref stateChanged, ref showSuggestions))
                    return;

                Term ins = CreateInsertTerm(sessionProfile, value, placeholder, watch, sel);
                // stateChanged is set before the Empty check, so input that CreateInsertTerm
                // placed itself reports a semantic change. Input it declined reports one as well,
                // because both cases return Empty.
                stateChanged = ChangeType.SemanticChange;

                // An Empty result means CreateInsertTerm either placed the terms itself (powers, the
                // separator, some matrices) or refused the input. In that case PlaceInsertTerm must not run.
                if ((ins.Text == Term.Empty.Text && ins.ArgsCount == Term.Empty.ArgsCount) || watch[0] < 0 || watch[0] >= terms.Length)
                    return;

                painter.BreakIndex.Clear();

                // The offset is passed to state.GetFor in the IsText test that PlaceInsertTerm
                // begins with, so setting it to -1 here changes which branch handles a non-text
                // term typed over a selection that began inside text.
                if (state.GetFor(terms[watch[0]], watch[1]).IsText && sel[0] != -1 && sel[1] != -1 && ins.Type != TermType.Text)
                    watch[1] = -1;

                PlaceInsertTerm(sessionProfile, value, placeholder, ins, watch, sel, ref stateChanged, ref showSuggestions);
            }
            finally
            {
                // Runs on every exit from the try block, including exits from recursive calls. If
                // the array has shrunk below the caret, the caret moves to the last term at its
                // last character before the unit or absolute-value offset is restored.
                if (watch[0] > -1)
                {
                    if (watch[0] >= terms.Length)
                    {
                        watch[0] = terms.Length - 1;
                        watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count - 1;
                    }

                    // This undoes the +1 applied at entry for unit or absolute-value terms, so
                    // callers see the caret offset they passed in. The finally block runs on every
                    // return path, including recursive calls; the returns before that step skip it.
                    if (entered && MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text) && state.GetFor(terms[watch[0]], watch[1]).Count > 1 && watch[1] != -1)
                        watch[1]--;
                }
            }
        }

        /// <summary>
        /// Handles keys named by words (LEFT, RIGHT, HOME, END, SELECTALL, DELETE, BACK and the
        /// like) plus a few shortcut characters. It returns true when the key was consumed, after
        /// moving watch and sel or replacing terms. It returns false for '\\', '[' and ']' outside
        /// text and for '≡' inside text, each after rewriting value, and for any other input, so
        /// that InsertManager goes on to build a term.
        /// </summary>
        private bool HandleCommandKey(SessionProfile sessionProfile, ref string value, Term placeholder, int[] watch, int[] sel, ref ChangeType stateChanged, ref int showSuggestions)
        {
            if (!state.GetFor(terms[watch[0]], watch[1]).IsText && value == "\\")
            {
                // Outside text, '\\' becomes the Sqrt name followed by '('. CreateInsertTerm reads
                // this as a call with one operand, because nothing follows the '('.
                value = Functions.Sqrt + "(";

            }
            else if (!state.GetFor(terms[watch[0]], watch[1]).IsText && value == "[")
            {
                // The El name, '(' and one separator character give two operands: CreateInsertTerm
                // counts the one character after '(' and adds one.
                value = Functions.El + "(" + sessionProfile.ArgumentsSeparator;

            }
            else if (!state.GetFor(terms[watch[0]], watch[1]).IsText && value == "]")
            {
                // Like '\\', this produces a one-operand call, here of the Line function.
                value = Functions.Line + "(";

            }
            else if (value == "LEFT" || value == "CLEFT" || value == "SLEFT" || value == "UP")//LEFT ARROW
            {
                // On a unit or absolute-value term at offset 0, the offset drops to -1 before any
                // movement, so the checks below treat the caret as sitting before the term's first
                // character.
                if (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text) && state.GetFor(terms[watch[0]], watch[1]).Count > 1 && watch[1] == 0)
                    watch[1] -= 1;

                // Shift+Left with no selection starts one on the caret term alone. When a
                // selection already exists it is kept, and the move below extends sel[0].
                if (value == "SLEFT")
                {
                    if (sel[0] == -1 || sel[1] == -1)
                    {
                        sel[0] = watch[0];
                        sel[1] = watch[0];
                        painter.Selector(sel);
                    }
                }
                else if (sel[0] != -1)
                {
                    if (watch[0] < sel[0])
                        watch[0] = sel[0];
                    watch[1] = -1;

                    sel[0] = sel[1] = -1;
                    return true;
                }

                // With the caret inside a term (offset 0 or more), the move is settled in this
                // block, which returns true on every path.
                if (watch[1] > -1)
                {
                    // Text terms, and common functions whose offset is not at the position just
                    // past the name, step one character left; Ctrl+Left jumps straight to offset
                    // -1. Any other term is left by entering its last operand.
                    if (terms[watch[0]].Type == TermType.Text || (painter.IsCommonFunction(watch[0]) && watch[1] != state.GetFor(terms[watch[0]]).Count))
                    {
                        if (value == "CLEFT")
                            watch[1] = -1;
                        else
                            watch[1] -= 1;
                    }
                    else
                    {
                        // Walks backward from the last operand for the first term that is not one
                        // of the two terms directly before a resizable function, which hold its
                        // dimensions in the matrix code below. The caret lands at the end of a
                        // text term, just past the name of a common function (offset Count), or at
                        // 0 on anything else.
                        for (int index = GetMemChild(watch[0], terms[watch[0]].ArgsCount - 1); index >= 0; index--)
                        {
                            int parent = painter.FindParent(index);
                            if ((parent - index > 2) || !GlobalProfile.IsResizableFunction(terms[parent].Text))
                            {
                                watch[0] = index;
                                if (terms[watch[0]].Type == TermType.Text)
                                {
                                    watch[1] = state.GetFor(terms[watch[0]]).Count - 1;
                                    break;
                                }
                                else if (terms[watch[0]].Type == TermType.CommonFunction)
                                {
                                    watch[1] = state.GetFor(terms[watch[0]]).Count;
                                    break;
                                }
                                else
                                {
                                    watch[1] = 0;
                                    break;
                                }
                            }
                        }
                    }
                    // painter.Selector may adjust sel, so after sel[0] is set to the new caret
                    // term the caret is moved right to sel[0] if it lies before it, and the offset
                    // becomes -1.
                    if (value == "SLEFT")
                    {
                        sel[0] = watch[0];
                        painter.Selector(sel);
                        if (sel[0] > watch[0])
                            watch[0] = sel[0];
                        watch[1] = -1;
                    }
                    return true;
                }

                // From here the offset is -1, so the caret is before its term, and moving left
                // depends on where the term's subtree starts compared with its parent's subtree.
                int old = watch[0];
                if (terms[watch[0]].Type != TermType.Text)
                {
                    // A non-text term whose subtree starts where its parent's does is the parent's
                    // first operand, so the caret climbs to the parent. If the climb reached a
                    // common function, the caret goes to the last character of its name.
                    if (painter.FirstElement(painter.FindParent(watch[0])) == painter.FirstElement(watch[0]))
                    {
                        int oldIndex = watch[0];
                        watch[0] = painter.FindParent(watch[0]);
                        if (value == "SLEFT")
                        {
                            sel[0] = watch[0];
                            painter.Selector(sel);
                            if (sel[0] > watch[0])
                                watch[0] = sel[0];
                            watch[1] = -1;
                        }
                        else if (oldIndex != watch[0] && painter.IsCommonFunction(watch[0]))
                        {
                            watch[1] = state.GetFor(terms[watch[0]]).Count - 1;
                        }
                        return true;
                    }
                    else
                        old = painter.FirstElement(watch[0]);
                }
                else
                {
                    // A text term that is the first leaf of its parent's subtree climbs to the
                    // parent, landing on the last character of a common function's name or at
                    // offset -1.
                    if (painter.FirstElement(painter.FindParent(watch[0])) == watch[0])
                    {
                        watch[0] = painter.FindParent(watch[0]);
                        if (painter.IsCommonFunction(watch[0]))
                            watch[1] = state.GetFor(terms[watch[0]]).Count - 1;
                        else
                            watch[1] = -1;
                        if (value == "SLEFT")
                        {
                            sel[0] = watch[0];
                            painter.Selector(sel);
                            if (sel[0] > watch[0])
                                watch[0] = sel[0];
                            watch[1] = -1;
                        }
                        return true;
                    }
                }

                // Otherwise the caret moves to the term just before the current subtree, at that
                // term's end position. Example: terms a, b, + with the caret before a
                // one-character b at index 1: b is not the first leaf of '+', old is 1, and the
                // caret goes to a at index 0, offset 0.
                if (old > -1)
                {
                    watch[0] = old - 1;
                    if (terms[watch[0]].Type == TermType.Text)
                        watch[1] = state.GetFor(terms[watch[0]]).Count - 1;
                    else if (terms[watch[0]].Type == TermType.CommonFunction)
                        watch[1] = state.GetFor(terms[watch[0]]).Count;
                    else
                        watch[1] = 0;
                }
                if (value == "SLEFT")
                {
                    sel[0] = watch[0];
                    painter.Selector(sel);
                    if (sel[0] > watch[0])
                        watch[0] = sel[0];
                    watch[1] = -1;
                }
                return true;
            }
            else if (value == "RIGHT" || value == "CRIGHT" || value == "SRIGHT" || value == "DOWN")//RIGHT ARROW
            {
                // Shift+Right with no selection starts one on the caret term. A plain Right over a
                // selection collapses it onto its end term, at that term's end position, and stops
                // there.
                if (value == "SRIGHT")
                {
                    if (sel[0] == -1 || sel[1] == -1)
                    {
                        sel[0] = watch[0];
                        sel[1] = watch[0];
                        painter.Selector(sel);
                    }
                }
                else if (sel[1] != -1)
                {
                    watch[0] = sel[1];
                    if (terms[watch[0]].Type == TermType.Text)
                        watch[1] = state.GetFor(terms[watch[0]]).Count - 1;
                    else if (terms[watch[0]].Type == TermType.CommonFunction)
                        watch[1] = state.GetFor(terms[watch[0]]).Count;
                    else
                        watch[1] = 0;
                    sel[0] = sel[1] = -1;
                    return true;
                }

                int oldIndex = watch[0];
                // Before the last character, text terms and common-function names move one
                // character right, or to their last character with Ctrl+Right.
                if (watch[1] < state.GetFor(terms[watch[0]]).Count - 1)
                {
                    if (terms[watch[0]].Type == TermType.Text || painter.IsCommonFunction(watch[0]))
                    {
                        if (value == "CRIGHT")
                            watch[1] = state.GetFor(terms[watch[0]]).Count - 1;
                        else
                            watch[1]++;
                        return true;
                    }
                    else if (watch[1] != 0)
                    {
                        oldIndex = painter.FirstElement(watch[0]);
                        for (int i = watch[0] - 1; i >= 0; i--)
                        {
                            if (oldIndex == painter.FirstElement(i))
                            {
                                watch[0] = i;
                                return true;
                            }
                        }
                    }
                }

                // At the last character of a common function's name, the caret moves to the
                // nearest earlier term whose subtree starts where the function's does. That is the
                // root of the first operand, and the caret goes to offset -1 there.
                if (terms[watch[0]].Type == TermType.CommonFunction && watch[1] == state.GetFor(terms[watch[0]]).Count - 1)
                {
                    oldIndex = painter.FirstElement(watch[0]);
                    for (int i = watch[0] - 1; i >= 0; i--)
                    {
                        if (oldIndex == painter.FirstElement(i))
                        {
                            watch[0] = i;
                            watch[1] = -1;
                            return true;
                        }
                    }
                }
                else if (oldIndex + 1 < terms.Length)
                {
                    int parent = painter.FindParent(oldIndex);
                    // Under a two-operand '=' whose right operand is an '@' with two operands, the
                    // caret jumps to that '@' term's second operand at offset -1. If the right
                    // operand is anything else, the caret does not move.
                    if (terms[parent].Text == "=" && terms[parent].ArgsCount == 2 &&
                        watch[0] + 1 < parent)
                    {
                        int at = painter.GetMemChild(parent, 1);

                        if (at > -1 && terms[at].Text == "@" && terms[at].ArgsCount == 2)
                        {
                            watch[0] = painter.GetMemChild(at, 1);
                            watch[1] = -1;
                        }
                    }
                    else if ((parent - (oldIndex + 1)) == 0|| ((parent - (oldIndex + 1)) <= 2 && GlobalProfile.IsResizableFunction(terms[parent].Text)))
                    {
                        watch[0] = parent;
                        if (terms[watch[0]].Type == TermType.CommonFunction)
                            watch[1] = state.GetFor(terms[watch[0]]).Count;
                        else
                            watch[1] = 0;
                    }
                    else
                    {
                        // Otherwise the caret goes to the ancestor whose subtree starts at the
                        // next term, scanning down from the parent. Example: a, b, c, *, + with
                        // the caret at the end of a one-character a: the scan reaches index 2,
                        // whose parent '*' starts at index 1, so the caret moves to '*' at offset
                        // -1.
                        watch[1] = -1;
                        for (int i = parent; i >= (oldIndex + 1); i--)
                        {
                            int parentb = painter.FindParent(i);
                            if ((oldIndex + 1) == painter.FirstElement(parentb))
                            {
                                watch[0] = parentb;
                                if (value == "SRIGHT")
                                {
                                    sel[1] = watch[0];
                                    painter.Selector(sel);
                                    if (sel[1] < watch[0])
                                        watch[0] = sel[1];
                                    if (terms[watch[0]].Type == TermType.Text)
                                        watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count - 1;
                                    else
                                        watch[1] = 0;
                                }
                                return true;
                            }
                        }
                        // When no ancestor starts at the next term, the caret simply moves to that
                        // term with offset -1.
                        watch[0] = oldIndex + 1;
                    }
                }
                // Shift+Right moves sel[1] to the new caret term. Because Selector may adjust sel,
                // the caret is then pulled back to sel[1] if it lies beyond it, and it ends at the
                // last character of text or at offset 0.
                if (value == "SRIGHT")
                {
                    sel[1] = watch[0];
                    painter.Selector(sel);
                    if (sel[1] < watch[0])
                        watch[0] = sel[1];
                    if (terms[watch[0]].Type == TermType.Text)
                        watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count - 1;
                    else
                        watch[1] = 0;
                }
                return true;
            }
            else if (value == "HOME")//HOME KEY
            {
                // Home goes to the first term with offset -1, before its first character, without
                // touching any selection.
                watch[0] = 0;
                watch[1] = -1;
                return true;
            }
            else if (value == "END")//END KEY
            {
                // End goes to the last term: to its last character if it is text, otherwise to
                // offset 0.
                watch[0] = terms.Length - 1;
                watch[1] = terms[terms.Length - 1].Type == TermType.Text ? state.GetFor(terms[terms.Length - 1]).Count - 1 : 0;
                return true;
            }
            else if (value == "SELECTALL")
            {
                // Selects every index without moving the caret; a following Delete or Backspace
                // then replaces the whole array with one placeholder.
                sel[0] = 0;
                sel[1] = terms.Length - 1;
                return true;
            }
            else if (!state.GetFor(terms[watch[0]], watch[1]).IsText && value == " ")
            {
                // Outside text, a space clears the selection and jumps forward to the next common
                // function, operator, separator or left bracket. Inside a common function's name
                // it first moves just past the name. If the jump starts at offset -1 it keeps -1;
                // otherwise the new term gets the position past its name, or 0.
                sel[0] = sel[1] = -1;
                if (watch[1] != -1 && watch[1] != state.GetFor(terms[watch[0]], watch[1]).Count &&
                    terms[watch[0]].Type == TermType.CommonFunction)
                    watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count;
                else
                {
                    if (watch[1] > 0)
                        watch[1] = 0;
                    // From the last term the search restarts with index 1, so repeated spaces
                    // cycle through the structural terms.
                    if (watch[0] + 1 >= terms.Length)
                        watch[0] = 0;
                }
                for (int i = watch[0] + 1; i < terms.Length; i++)
                {
                    if (terms[i].Type == TermType.CommonFunction ||
                        terms[i].Type == TermType.OperatorOrArgSep ||
                        terms[i].Type == TermType.LeftBracket)
                    {
                        watch[0] = i;
                        if (watch[1] == -1)
                            break;
                        if (terms[watch[0]].Type == TermType.CommonFunction)
                            watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count;
                        else
                            watch[1] = 0;
                        break;
                    }
                }
                return true;
            }
            else if (state.GetFor(terms[watch[0]], watch[1]).IsText && value == "≡")
            {
                // Inside text, '≡' becomes '=' and false is returned, so it is placed like any
                // other typed character.
                value = "=";
            }
            else if (value == "DELETE")//DELETE KEY
            {
                // With a full selection, a single selected term is cleared to '#' and a range is
                // replaced by one placeholder; in both cases the selection is dropped afterwards.
                if (sel[0] != -1 && sel[1] != -1)
                {
                    if (sel[0] == sel[1]) // if it was a selection of 1 element
                    {
                        terms[sel[0]].Text = "#";
                        watch[1] = 0;
                    }
                    else if (sel[0] != sel[1]) // multi-selection
                    {
                        // The new array is sel[1] - sel[0] terms shorter, because the sel[1] -
                        // sel[0] + 1 selected terms become one placeholder at sel[0], where the
                        // caret goes. Example: 6 terms with sel = {1, 3} give 4 terms: old index
                        // 0, the placeholder, then old indexes 4 and 5.
                        Term[] listtrm = new Term[terms.Length - (sel[1] - sel[0])];
                        int lsti = 0;
                        for (; lsti < sel[0]; lsti++)
                            listtrm[lsti] = terms[lsti];
                        watch[0] = lsti;
                        watch[1] = 0;
                        listtrm[lsti++] = new Term(placeholder);
                        int lsti2 = sel[1] + 1;
                        while (lsti < listtrm.Length)
                        {
                            listtrm[lsti] = terms[lsti2];
                            lsti++;
                            lsti2++;
                        }
                        terms = listtrm;
                    }
                    sel[0] = sel[1] = -1;

                    stateChanged = ChangeType.SemanticChange;
                }
                else
                {
                    // Without a selection, Delete removes the character at watch[1] + 1, the one
                    // right of the caret, and does nothing at a term's last character. A
                    // one-character term becomes '#', and a double quote to the right of the caret
                    // selects the whole term instead of being removed.
                    if (terms[watch[0]].Type == TermType.Text)
                    {
                        if (watch[1] < state.GetFor(terms[watch[0]], watch[1]).Count - 1)
                        {
                            if (state.GetFor(terms[watch[0]], watch[1]).Count == 1)
                                SetTermText(terms, watch[0], "#");
                            else if (terms[watch[0]].Text[watch[1] + 1] == '\"')
                            {
                                sel[0] = sel[1] = watch[0];
                                watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count;
                            }
                            else
                                SetTermText(terms, watch[0], state.GetFor(terms[watch[0]]).Remove(watch[1] + 1, 1));
                        }
                        stateChanged = ChangeType.SemanticChange;
                        showSuggestions = watch[0];
                    }
                    else if (terms[watch[0]].Type == TermType.CommonFunction && watch[1] < state.GetFor(terms[watch[0]], watch[1]).Count - 1 && painter.IsCommonFunction(watch[0])) // fix abs
                    {
                        if (state.GetFor(terms[watch[0]], watch[1]).Count == 1)
                        {
                            // fix exception in table (MAT function)
                            if (terms[watch[0]].ArgsCount == 1)
                                SetTermText(terms, watch[0], "(", TermType.LeftBracket);
                            else
                                SetTermText(terms, watch[0], "#");
                        }
                        else
                            SetTermText(terms, watch[0], state.GetFor(terms[watch[0]]).Remove(watch[1] + 1, 1));
                        stateChanged = ChangeType.SemanticChange;
                        showSuggestions = watch[0];
                    }
                }
                return true;
            }
            else if (value == "\b" || value == "BACK")//BACKSPACE KEY
            {
                // Same range replacement as Delete, except that a single selected term is cleared
                // only when it is text; a single non-text selection is just dropped.
                if (sel[0] != -1 && sel[1] != -1)
                {
                    if (sel[0] == sel[1] && terms[sel[0]].Type == TermType.Text) // if it was a selection of 1 element and isTextElements
                    {
                        terms[sel[0]].Text = "#";
                        watch[1] = 0;
                    }
                    else if (sel[0] != sel[1]) // multi-selection
                    {
                        Term[] listtrm = new Term[terms.Length - (sel[1] - sel[0])];
                        int lsti = 0;
                        for (; lsti < sel[0]; lsti++)
                            listtrm[lsti] = terms[lsti];
                        watch[0] = lsti;
                        watch[1] = 0;
                        listtrm[lsti++] = new Term(placeholder);
                        int lsti2 = sel[1] + 1;
                        while (lsti < listtrm.Length)
                        {
                            listtrm[lsti] = terms[lsti2];
                            lsti++;
                            lsti2++;
                        }
                        terms = listtrm;
                    }
                    sel[0] = sel[1] = -1;

                    stateChanged = ChangeType.SemanticChange;
                }
                else if (watch[1] == -1)
                {
                    for (int i = watch[0] + 1; i < terms.Length; i++)
                    {
                        if (terms[i].Type == TermType.OperatorOrArgSep && terms[i].ArgsCount == 2 &&
                            watch[0] <= i && watch[0] >= painter.FirstElement(GetMemChild(i, 1)))
                        {
                            // The first Backspace before a right operand turns the operator into
                            // '$' and changes nothing else. A later operator typed while the
                            // parent is '$' replaces it (see PlaceInsertTerm). A '#' caret, or an
                            // operator that is already '$', skips this and goes on to the removal
                            // cases below.
                            if (terms[i].Text != "$" && terms[watch[0]].Text != "#")
                            {
                                //fix for abs(a+b)
                                if (painter.FirstElement(GetMemChild(i, 0)) == GetMemChild(i, 0) &&
                                    terms[GetMemChild(i, 0)].Text == "#")
                                {
                                    Term[] list = new Term[terms.Length - 2];
                                    //fix for </>
                                    if (terms[GetMemChild(i, 0)].Text == "#")
                                    {
                                        int j = 0;
                                        for (; j < GetMemChild(i, 0); j++)
                                            list[j] = terms[j];
                                        for (; j < GetMemChild(i, 1); j++)
                                            list[j] = terms[j + 1];
                                        for (; j < list.Length; j++)
                                            list[j] = terms[j + 2];
                                        terms = list;
                                        watch[0]--;
                                        watch[1] = -1;
                                    }
                                    break;
                                }
                                terms[i].Text = "$";
                                break;
                            }
                            // When both operands are single terms (the left one starts two places
                            // before the operator), the operator and both operands become one text
                            // term that joins their texts, with '#' parts left out. Example: a, b,
                            // $ with the caret before b gives 'ab', with the caret at its last
                            // character.
                            if (painter.FirstElement(GetMemChild(i, 0)) == i - 2)//fix for: paranthesis
                            {
                                Term[] list = new Term[terms.Length - 2];
                                int j = 0;
                                for (; j < GetMemChild(i, 0); j++)
                                    list[j] = terms[j];
                                watch[0] = j;
                                string add = (terms[watch[0]].Text != "#" ? terms[watch[0]].Text : "") +
                                    (terms[watch[0] + 1].Text != "#" ? terms[watch[0] + 1].Text : "");
                                list[j++] = add != "" ?
                                    new Term(add, TermType.Text, 0) : new Term(placeholder);
                                watch[1] = state.GetFor(list[j - 1]).Count - 1;
                                for (; j < list.Length; j++)
                                    list[j] = terms[j + 2];
                                terms = list;
                                break;
                            }

                            else if (terms[watch[0]].Text == "#")
                            {
                                Term[] list = new Term[terms.Length - 2];
                                int j = 0;
                                for (; j < watch[0]; j++)
                                    list[j] = terms[j];
                                watch[0] = j - 1;
                                if (list[watch[0]].Type == TermType.Text)
                                    watch[1] = state.GetFor(list[watch[0]]).Count - 1;
                                else if (list[watch[0]].Type == TermType.CommonFunction)
                                    watch[1] = state.GetFor(list[watch[0]]).Count;
                                else
                                    watch[1] = 0;
                                for (; j < list.Length; j++)
                                    list[j] = terms[j + 2];
                                terms = list;
                                break;
                            }
                            break;
                        }
                        else if (painter.IsCommonFunction(i) && terms[i].Type == TermType.CommonFunction && painter.FirstElement(i) <= watch[0]
                            && terms[watch[0]].Type == TermType.Text && terms[watch[0]].Text == "#")
                        {
                            Term[] list = new Term[terms.Length - 1];
                            if (GetMemChild(i, 0) == watch[0])
                            {
                                if (terms[i].ArgsCount == 1)
                                {
                                    // fix for abs()
                                    int j = 0;
                                    for (; j < watch[0]; j++)
                                        list[j] = terms[j];
                                    watch[1] = state.GetFor(terms[watch[0] + 1]).Count - 1;
                                    for (; j < list.Length; j++)
                                        list[j] = terms[j + 1];
                                    list[i - 1] = new Term(terms[i].Text, TermType.Text, 0);
                                }
                                else
                                {
                                    //fix exception in table (MAT function)
                                    int j = 0;
                                    for (; j < watch[0]; j++)
                                        list[j] = terms[j];
                                    watch[0] = GetMemChild(i, 1) - 1;
                                    if (terms[watch[0] + 1].Type == TermType.Text)
                                        watch[1] = state.GetFor(terms[watch[0] + 1]).Count - 1;
                                    else if (terms[watch[0] + 1].Type == TermType.CommonFunction)
                                        watch[1] = state.GetFor(terms[watch[0] + 1]).Count;
                                    else
                                        watch[1] = 0;
                                    for (; j < list.Length; j++)
                                        list[j] = terms[j + 1];
                                    list[i - 1] = new Term(terms[i].Text,
                                        terms[i].Type, terms[i].ArgsCount - 1);
                                }
                            }
                            else
                            {
                                int j = 0;
                                for (; j < watch[0]; j++)
                                    list[j] = terms[j];
                                watch[0] = j - 1;
                                if (list[watch[0]].Type == TermType.Text)
                                    watch[1] = state.GetFor(list[watch[0]]).Count - 1;
                                else if (list[watch[0]].Type == TermType.CommonFunction)
                                    watch[1] = state.GetFor(list[watch[0]]).Count;
                                else
                                    watch[1] = 0;
                                for (; j < list.Length; j++)
                                    list[j] = terms[j + 1];
                                list[i - 1] = new Term(terms[i].Text,
                                    terms[i].Type, terms[i].ArgsCount - 1);
                            }
                            terms = list;
                            break;
                        }
                        else if (GlobalProfile.IsResizableFunction(terms[i].Text) && GetMemChild(i, 0) <= watch[0] && terms[i].Type == TermType.CommonFunction && terms[i].ArgsCount > 3
                            && terms[i - 1].Type == TermType.Text && terms[i - 2].Type == TermType.Text)
                        {
                            // Example: with '3' then '1' just before the function, step is 2 and
                            // the '3' becomes '2' at list[i - 3], the slot it moved to after the
                            // one-term removal.
                            if (terms[i - 1].Text == "1" || terms[i - 2].Text == "1")
                            {
                                if ((terms[watch[0]].Type == TermType.Text && terms[watch[0]].Text == "#"))
                                {
                                    Term[] list = new Term[terms.Length - 1];
                                    int j = 0;
                                    for (; j < watch[0]; j++)
                                        list[j] = terms[j];
                                    if (GetMemChild(i, 0) < watch[0])
                                    {
                                        watch[0] = j - 1;
                                        if (list[watch[0]].Type == TermType.Text)
                                            watch[1] = state.GetFor(list[watch[0]]).Count - 1;
                                        else if (list[watch[0]].Type == TermType.CommonFunction)
                                            watch[1] = state.GetFor(list[watch[0]]).Count;
                                        else
                                            watch[1] = 0;
                                        for (; j < list.Length; j++)
                                        {
                                            list[j] = terms[j + 1];
                                        }
                                    }
                                    else if (GetMemChild(i, 0) == watch[0])
                                    {
                                        for (; j < list.Length; j++)
                                        {
                                            list[j] = terms[j + 1];
                                        }
                                        watch[0] = GetMemChild(i, 1) - 1;
                                        if (list[watch[0]].Type == TermType.Text)
                                            watch[1] = state.GetFor(list[watch[0]]).Count - 1;
                                        else if (list[watch[0]].Type == TermType.CommonFunction)
                                            watch[1] = state.GetFor(list[watch[0]]).Count;
                                        else
                                            watch[1] = 0;
                                    }
                                    int step = terms[i - 1].Text != "1" ? 1 : 2;
                                    // The dimension count for the removed cell is lowered by one.
                                    // step chooses the "1"-paired slot the same way the separator
                                    // insert does.
                                    list[i - step - 1].Text = (Convert.ToInt32(terms[i - step].Text) - 1).ToString();
                                    list[i - 1] = new Term(terms[i].Text,
                                        terms[i].Type, terms[i].ArgsCount - 1);
                                    terms = list;
                                    break;
                                }
                            }
                        }
                        // If no owner case edited the array, the first structural term whose
                        // subtree holds the caret is selected. Its range covers more than one
                        // index, so the next Backspace replaces it through the selection path
                        // above.
                        if (terms[i].Type != TermType.Text && painter.FirstElement(i) <= watch[0])
                        {
                            sel[0] = painter.FirstElement(i);
                            sel[1] = i;
                            break;
                        }
                    }
                    stateChanged = ChangeType.SemanticChange;
                }
                else if (terms[watch[0]].Type == TermType.Text)
                {
                    if (watch[1] > -1)
                    {
                        if (state.GetFor(terms[watch[0]], watch[1]).Count == 1)
                            SetTermText(terms, watch[0], "#");
                        else if (terms[watch[0]].Text[watch[1]] == '\"')
                        {
                            sel[0] = sel[1] = watch[0];
                            watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count;
                        }
                        else
                            SetTermText(terms, watch[0], state.GetFor(terms[watch[0]]).Remove(watch[1], 1));
                        watch[1] -= 1;
                    }
                    showSuggestions = watch[0];
                    stateChanged = ChangeType.SemanticChange;
                }
                else if (terms[watch[0]].Type == TermType.CommonFunction && watch[1] != state.GetFor(terms[watch[0]], watch[1]).Count)
                {
                    if (watch[1] > -1)
                    {
                        if (state.GetFor(terms[watch[0]], watch[1]).Count == 1)
                        {
                            // fix exception in table (MAT function)
                            if (terms[watch[0]].ArgsCount == 1)
                                SetTermText(terms, watch[0], "(", TermType.LeftBracket);
                            else
                                SetTermText(terms, watch[0], "#");
                        }
                        else
                            SetTermText(terms, watch[0], state.GetFor(terms[watch[0]]).Remove(watch[1], 1));
                        watch[1] -= 1;
                    }
                    showSuggestions = watch[0];
                    stateChanged = ChangeType.SemanticChange;
                }
                else if (watch[1] == 0 || (terms[watch[0]].Type == TermType.CommonFunction && watch[1] == state.GetFor(terms[watch[0]], watch[1]).Count))
                {
                    sel[0] = painter.FirstElement(watch[0]);
                    sel[1] = watch[0];
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Places the term built by CreateInsertTerm. The first branch handles text content (the
        /// caret is inside text, or ins is text) by merging it into the caret term or adding an
        /// implicit multiplication. The second branch splices brackets, functions and operators
        /// into the array at positions found through the painter. Some paths call InsertManager
        /// again, which can replace terms and state before this method continues.
        /// </summary>
        private void PlaceInsertTerm(SessionProfile sessionProfile, string value, Term placeholder, Term ins, int[] watch, int[] sel, ref ChangeType stateChanged, ref int showSuggestions)
        {
            if (state.GetFor(terms[watch[0]], watch[1]).IsText || ins.Type == TermType.Text)
            {
                // A selection is first removed by a recursive Backspace. On unit or absolute-value
                // terms the offset is lowered around that call, so the nested call's own +1 on
                // entry and -1 on exit bring it back to the same value.
                if (sel[0] != -1 && sel[1] != -1)
                {
                    if (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text) && state.GetFor(terms[watch[0]], watch[1]).Count > 1)
                    {
                        watch[1]--;
                        InsertManager(sessionProfile, "\b", watch, sel, ref stateChanged, ref showSuggestions);
                        watch[1]++;
                    }
                    else
                        InsertManager(sessionProfile, "\b", watch, sel, ref stateChanged, ref showSuggestions);
                }

                // decimal symbol
                if (!state.GetFor(terms[watch[0]], watch[1]).IsText && ins.Text == GlobalProfile.DecimalSymbolStandard.ToString())
                    ins.Text = sessionProfile.DecimalSymbol.ToString();

                if (terms[watch[0]].Type == TermType.Text)
                {
                    // A placeholder is replaced outright. A quote is written as two quotes, and
                    // the offset comes from ins's own count, 0 for a single character.
                    if (terms[watch[0]].Text == "#")
                    {
                        watch[1] = state.GetFor(ins).Count - 1;
                        if (ins.Text == "\"")
                            SetTermText(terms, watch[0], ins.Text + ins.Text);
                        else
                            SetTermText(terms, watch[0], ins.Text);
                    }
                    else
                    {
                        if (watch[1] != -1)
                        {
                            // Typing a non-number, or 'i', into a term that starts with a digit or
                            // the decimal symbol first inserts '*' and then the same value again.
                            // This gives a multiplication rather than text such as '2x', and the
                            // nested calls have already set the caret.
                            if ((char.IsDigit(terms[watch[0]].Text[0]) || terms[watch[0]].Text[0] == sessionProfile.DecimalSymbol)
                                && (!MathMethods.IsNumber(sessionProfile, ins.Text[0].ToString()) || ins.Text[0] == 'i')
                                && ins.Text != sessionProfile.DecimalSymbol.ToString())
                            {
                                InsertManager(sessionProfile, "*", watch, sel, ref stateChanged, ref showSuggestions);

                                InsertManager(sessionProfile, value, watch, sel, ref stateChanged, ref showSuggestions);

                                showSuggestions = watch[0];
                                return;
                            }
                        }

                        // The edit goes ahead unless it would add a second decimal symbol to a
                        // number outside text. Example: with '.' as the session symbol, typing '.'
                        // into '1.5' is ignored.
                        if (state.GetFor(terms[watch[0]], watch[1]).IsText || (ins.Text != sessionProfile.DecimalSymbol.ToString() || !MathMethods.IsNumber(sessionProfile, terms[watch[0]].Text) || terms[watch[0]].Text.IndexOf(sessionProfile.DecimalSymbol.ToString()) == -1))
                        {
                            bool multiplied = false;
                            //equation edit
                            if (watch[1] == (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text) ? 0 : -1))
                            {
                                if (MathMethods.IsNumber(sessionProfile, ins.Text[0].ToString()) && !MathMethods.IsNumber(sessionProfile, terms[watch[0]].Text[0].ToString()) && terms[watch[0]].Text != "'")
                                {
                                    Term[] list = new Term[terms.Length + 2];
                                    int j = 0;
                                    for (; j < watch[0]; j++)
                                        list[j] = terms[j];
                                    list[j++] = ins;
                                    list[j++] = terms[watch[0]];
                                    list[j++] = new Term("*", TermType.OperatorOrArgSep, 2);
                                    for (; j < list.Length; j++)
                                        list[j] = terms[j - 2];
                                    terms = list;
                                    multiplied = true;
                                }
                            }
                            if (!multiplied)
                            {
                                // fix abs
                                if (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text) && watch[1] == -1)
                                    watch[1] += 1;

                                // Text1""
                                if (state.GetFor(terms[watch[0]], watch[1]).IsText && MathRegion.IsTextName(ins.Text, 0))
                                {
                                    ins.Text = ins.Text.Replace("\"", "");
                                }

                                // The insert position is watch[1] + 1 because the offset names the
                                // character the caret follows. Example: text 'ab' at offset 0 with
                                // ins 'c' becomes 'acb', and the line below moves the offset to 1.
                                SetTermText(terms, watch[0], state.GetFor(terms[watch[0]]).Insert(watch[1] + 1, ins.Text));
                            }
                            // The offset moves by ins's character count as state measures it, on
                            // the multiplied path as well.
                            watch[1] += state.GetFor(ins, -1).Count;
                        }
                    }
                    showSuggestions = watch[0];
                }
                else if (terms[watch[0]].Type == TermType.CommonFunction)
                {
                    // At the start of a common function's name, a number (other than one starting
                    // with 'i') is put in front as number * function by InsertNumberBefore.
                    if (watch[1] == (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text) ? 0 : -1))
                    {
                        if (MathMethods.IsNumber(sessionProfile, ins.Text[0].ToString()) && !MathMethods.IsNumber(sessionProfile, terms[watch[0]].Text[0].ToString()) && !ins.Text.StartsWith("i"))
                        {
                            InsertNumberBefore(painter, ins, watch);
                            showSuggestions = watch[0];
                            return;
                        }
                    }
                    // Text typed just past a function's name multiplies: the array becomes
                    // function, ins, '*' with the tail shifted by two, and the caret moves to ins
                    // at its last character.
                    if (terms[watch[0]].Text != "#" && watch[1] == state.GetFor(terms[watch[0]], watch[1]).Count)
                    {
                        Term[] li = new Term[terms.Length + 2];
                        int j = 0, i;

                        for (i = 0; j <= watch[0]; i++, j++)
                            li[j] = terms[i];
                        li[j++] = ins;
                        li[j++] = new Term("*", TermType.OperatorOrArgSep, 2);
                        for (; j < li.Length; j++)
                            li[j] = terms[j - 2];
                        terms = li;
                        watch[0]++;

                        watch[1] = state.GetFor(ins).Count - 1;
                    }
                    else if (terms[watch[0]].Text == "#")
                    {
                        // A '#' function name is replaced outright. Otherwise the offset moves one
                        // step and the text goes into the name at that position.
                        SetTermText(terms, watch[0], ins.Text);
                        watch[1] = state.GetFor(terms[watch[0]], watch[1]).Count - 1;
                    }
                    else if (painter.IsCommonFunction(watch[0]))
                    {
                        watch[1]++;
                        SetTermText(terms, watch[0], state.GetFor(terms[watch[0]]).Insert(watch[1], ins.Text));
                    }
                    showSuggestions = watch[0];
                }
                else if (terms[watch[0]].Type == TermType.LeftBracket)
                {
                    // Before a left bracket, a number goes in front as a multiplication. Any other
                    // text turns the bracket term itself into a common function named by that
                    // text, keeping its one operand, so typing f before a bracketed x gives f(x).
                    if (watch[1] == -1)
                    {
                        if (MathMethods.IsNumber(sessionProfile, ins.Text[0].ToString()) && !ins.Text.StartsWith("i"))
                        {
                            InsertNumberBefore(painter, ins, watch);
                        }
                        else
                        {
                            SetTermText(terms, watch[0], ins.Text, TermType.CommonFunction);
                            showSuggestions = watch[0];
                            watch[1] = state.GetFor(terms[watch[0]]).Count - 1;
                        }
                    }
                }
                else if (terms[watch[0]].Type == TermType.OperatorOrArgSep)
                {
                    // Text typed on '/' or '^' is placed by inserting '*' first and then the value
                    // again; the nested calls set the caret.
                    if (terms[watch[0]].Text == "/" || terms[watch[0]].Text == "^")
                    {
                        //fix attached functions {if ins not a X, then pass to attached, for X it will force to insert ins like everything else which i didnt like and it's false from math point of view}
                        InsertManager(sessionProfile, "*", watch, sel, ref stateChanged, ref showSuggestions);
                        InsertManager(sessionProfile, value, watch, sel, ref stateChanged, ref showSuggestions);
                        return;
                    }
                    else if (terms[watch[0]].ArgsCount == 1 && watch[1] == -1)
                    {
                        // add multiple from digit.
                        int additional = 0;

                        //for sign special case
                        if ((watch[0] + 1) < terms.Length && terms[watch[0]].Type == TermType.OperatorOrArgSep && MathMethods.Priority(terms[watch[0] + 1].Text,  sessionProfile.ArgumentsSeparator) < 9 &&  terms[watch[0] + 1].Type != TermType.LeftBracket)
                            additional = 1;

                        Term[] list = new Term[terms.Length + 1 + additional];
                        int j = 0;
                        int k = 0;
                        int source = painter.FirstElement(GetMemChild(watch[0], 0));
                        int operandStart = source;
                        for (k = 0; k < source; k++)
                            list[j++] = terms[k];
                        list[j++] = ins;
                        while (j < watch[0] + 2)
                            list[j++] = terms[source++];
                        list[watch[0] + 1] = new Term(terms[watch[0]].Text, TermType.OperatorOrArgSep, 2);
                        // add multiple from digit.
                        if (additional != 0)
                            list[j++] = new Term("(", TermType.LeftBracket, 1);
                        for (; j < list.Length; j++)
                            list[j] = terms[source++];
                        terms = list;
                        watch[0] = operandStart;
                        watch[1] = state.GetFor(ins).Count - 1;
                    }
                }
            }
            else
            {
                // A '(' first collapses any selection onto its end term. Right after a number it
                // becomes number, '#', '(', '*', with the caret on the '#'. Right after a name, it
                // calls that name as a function with its default arguments. In any other case a
                // bracket term is added after the caret term.
                if (ins.Type == TermType.LeftBracket)
                {
                    bool wasSelectedBefore = false;
                    if (sel[0] != -1 && sel[1] != -1)
                        wasSelectedBefore = true;
                    IMEndPoint(watch, sel);
                    if (!wasSelectedBefore && terms[watch[0]].Type == (TermType.Text)
                        && terms[watch[0]].Text != "#" && watch[1] == state.GetFor(terms[watch[0]], watch[1]).Count - 1)
                    {
                        if (MathMethods.IsNumber(terms[watch[0]].Text))
                        {
                            Term[] list = new Term[terms.Length + 3];
                            int j = 0;
                            for (; j <= watch[0]; j++)
                                list[j] = terms[j];
                            watch[0] = j;
                            list[j++] = new Term(placeholder);
                            list[j++] = new Term("(", TermType.LeftBracket, 1);
                            list[j++] = new Term("*", TermType.OperatorOrArgSep, 2);
                            for (; j < list.Length; j++)
                                list[j] = terms[j - 3];
                            watch[1] = 0;
                            terms = list;
                            return;
                        }
                        string insString = terms[watch[0]].Text;
                        Term[] dargs;
                        // dargs maybe null
                        dargs = GetDefaultArgs(sessionProfile, new Term(terms[watch[0]].Text, TermType.CommonFunction, -1), false);
                        if (dargs == null || dargs.Length == 0)
                            dargs = new Term[]
                            {
                                new Term("#", TermType.Text, 0)
                            };

                        // The default arguments take the name's place and the name follows them as
                        // a function. Example: f without defaults becomes '#', f with one operand,
                        // and the caret sits at offset 0 of the '#'.
                        Term[] li = new Term[terms.Length + dargs.Length];
                        int j2 = 0;
                        for (; j2 < watch[0]; j2++)
                            li[j2] = terms[j2];
                        for (int i = 0; i < dargs.Length; i++)
                            li[j2++] = new Term(dargs[i]);
                        // A nested default argument uses up the terms of its own arguments, so the
                        // function may take fewer arguments than dargs has terms.
                        int argsCount = 0;
                        foreach (Term darg in dargs)
                            argsCount += darg.Type != TermType.Text ? 1 - darg.ArgsCount : 1;
                        // Example for the count above: dargs x, y, + give 1 + 1 + (1 - 2) = 1,
                        // that is one operand, x + y.
                        li[j2++] = new Term(insString, TermType.CommonFunction, argsCount);
                        for (; j2 < li.Length; j2++)
                            li[j2] = terms[j2 - dargs.Length];
                        terms = li;
                        watch[1] = 0;
                    }
                    else
                    {
                        // In any other case a bracket term goes right after the caret term, with
                        // one operand and the caret left where it was.
                        Term[] li = new Term[terms.Length + 1];
                        int j = 0;
                        for (; j <= watch[0]; j++)
                            li[j] = terms[j];
                        li[j++] = ins;
                        for (; j < li.Length; j++)
                            li[j] = terms[j - 1];
                        terms = li;
                    }
                }
                else if (ins.Type == TermType.CommonFunction)
                {
                    // Before a one-operand operator at offset -1, a function becomes the
                    // operator's left operand, just as text does in the first branch. Its default
                    // arguments, or '#' slots, go in front of it.
                    IMEndPoint(watch, sel);
                    if (watch[1] == -1 && terms[watch[0]].Type == TermType.OperatorOrArgSep && terms[watch[0]].ArgsCount == 1) // compability for only 1 arg and no key used except left arrow
                    {
                        Term[] dargs;
                        // dargs maybe null
                        dargs = GetDefaultArgs(sessionProfile, ins, false);
                        if (dargs == null || dargs.Length == 0)
                        {
                            dargs = new Term[ins.ArgsCount];
                            for (int i = 0; i < ins.ArgsCount; i++)
                                dargs[i] = new Term(placeholder);
                        }
                        // add multiple from digit.
                        int additional = 0;

                        //for sign special case
                        if ((watch[0] + 1) < terms.Length && terms[watch[0]].Type == TermType.OperatorOrArgSep && MathMethods.Priority(terms[watch[0] + 1].Text,  sessionProfile.ArgumentsSeparator) < 9 &&  terms[watch[0] + 1].Type != TermType.LeftBracket)
                            additional = 1;

                        Term[] list = new Term[terms.Length + ins.ArgsCount + 1 + additional];
                        int j = 0;
                        int k = 0;
                        int source = painter.FirstElement(GetMemChild(watch[0], 0));
                        int operandStart = source;
                        for (k = 0; k < source; k++)
                            list[j++] = terms[k];
                        for (k = 0; k < ins.ArgsCount; k++)
                            list[j++] = new Term(dargs[k]);
                        list[j++] = ins;
                        // This loop copies the operator's old operand and the operator itself; the
                        // operator's slot is then overwritten with a two-operand copy.
                        while (j <= watch[0] + 1 + ins.ArgsCount)
                            list[j++] = terms[source++];
                        list[watch[0] + 1 + ins.ArgsCount] = new Term(terms[watch[0]].Text, TermType.OperatorOrArgSep, 2);

                        // add multiple from digit.
                        if (additional != 0)
                            list[j++] = new Term("(", TermType.LeftBracket, 1);
                        for (; j < list.Length; j++)
                            list[j] = terms[source++];
                        terms = list;
                        watch[0] = operandStart;
                        watch[1] = 0;
                    }
                    else
                    {
                        // Otherwise the function follows the caret term, which becomes its first
                        // argument, so only args[1] onward are inserted. When defaults exist, the
                        // operand count is recomputed from them.
                        Term[] args;
                        // dargs maybe null
                        args = GetDefaultArgs(sessionProfile, ins, false);
                        if (args == null || args.Length == 0)
                        {
                            args = new Term[ins.ArgsCount];
                            for (int i = 0; i < ins.ArgsCount; i++)
                                args[i] = new Term(placeholder);
                        }
                        else
                        {
                            int insargs = 0;
                            // Counts operands from right to left: each term adds one, and a
                            // non-text term first takes away its own operand count. Example: args
                            // '#', '#' give 2; args a, b, + give 1.
                            for (int i = args.Length - 1; i >= 0; i--)
                            {
                                if (args[i].Type != TermType.Text)
                                    insargs -= args[i].ArgsCount;
                                insargs++;
                            }
                            ins = new Term(ins.Text, ins.Type, insargs);
                        }

                        Term[] list = new Term[terms.Length + args.Length];
                        int j = 0;
                        for (; j <= watch[0]; j++)
                            list[j] = terms[j];
                        for (int i = 1; i < args.Length; i++)
                            list[j++] = new Term(args[i]);
                        list[j++] = ins;
                        // The tail shifts by args.Length, the number of terms inserted, which
                        // differs from the new ins.ArgsCount when a default argument is nested.
                        for (; j < list.Length; j++)
                            list[j] = terms[j - args.Length];
                        // When the caret term holds content and more than one argument exists, the
                        // caret moves to the first inserted default argument. Otherwise it stays
                        // on the caret term, which is now the first argument.
                        if (terms[watch[0]].Text != "#" && args.Length > 1)
                        {
                            watch[0] += 1;
                            watch[1] = 0;
                        }
                        terms = list;
                    }
                }
                else if (ins.Type == TermType.OperatorOrArgSep)
                {
                    // The parent that the new operator attaches under comes from FindParent, or
                    // from FindParent2 when the caret is inside a term and the operator is binary.
                    IMEndPoint(watch, sel);
                    int parent;
                    if (watch[1] == -1 || (ins.Type == TermType.OperatorOrArgSep && ins.ArgsCount == 1))
                        parent = painter.FindParent(watch[0]);
                    else
                        parent = painter.FindParent2(sessionProfile, watch[0], ins, watch);
                    // A '$' parent is the operator slot that Backspace left, so its text is
                    // replaced by ins instead of a new term being added. An extra '(' term is
                    // added when ins has higher priority (at most 8) than the '$' term's first
                    // operand, or when '$' is the last operand of a parent operator other than '/'
                    // and '^'.
                    if (terms[parent].Text == "$")
                    {
                        int child = GetMemChild(parent, 0);
                        int added = 0;
                        if (MathMethods.Priority(terms[child].Text, sessionProfile.ArgumentsSeparator) < MathMethods.Priority(ins.Text, sessionProfile.ArgumentsSeparator)
                            && MathMethods.Priority(ins.Text, sessionProfile.ArgumentsSeparator) <= 8)
                        {
                            added = 1;
                            watch[0]++;
                        }
                        else if (MathMethods.Priority(terms[parent].Text, sessionProfile.ArgumentsSeparator) < 8)
                        {
                            int parent2 = painter.FindParent(parent);
                            if (terms[parent2].Type == TermType.OperatorOrArgSep &&
                                terms[parent2].Text != "/" && terms[parent2].Text != "^" &&
                                parent2 != parent && parent == GetMemChild(parent2, terms[parent2].ArgsCount - 1))
                            {
                                added = 1;
                                child = parent;
                                parent--;
                            }
                        }

                        Term[] li = new Term[terms.Length + added];
                        int j = 0;
                        for (; j <= child; j++)
                            li[j] = terms[j];
                        if (added == 1)
                        {
                            li[j++] = new Term("(", TermType.LeftBracket, 1);
                        }
                        for (; j < li.Length; j++)
                            li[j] = terms[j - added];
                        // parent + added points at the '$' term in both cases. In the first the
                        // bracket sits before it; in the second parent was lowered by one and the
                        // bracket follows it.
                        li[parent + added].Text = ins.Text;
                        terms = li;
                    }
                    else
                    {
                        // A one-operand operator after text goes right after that text. After
                        // content, a factorial moves the caret onto the '!' at offset 0, and any
                        // other such operator typed at offset -1 moves the caret onto the new
                        // term.
                        if (ins.ArgsCount == 1)
                        {
                            if (terms[watch[0]].Type == TermType.Text)
                            {
                                Term[] li = new Term[terms.Length + 1];
                                int j = 0;
                                for (; j <= watch[0]; j++)
                                    li[j] = terms[j];
                                li[j++] = ins;
                                for (; j < li.Length; j++)
                                    li[j] = terms[j - 1];
                                terms = li;
                                if (terms[watch[0]].Text != "#" && ins.Text == "!") //factorial
                                {
                                    watch[0]++;
                                    watch[1] = 0;
                                    return;
                                }
                                else if (terms[watch[0]].Text != "#" && watch[1] == -1)
                                {
                                    watch[0]++;
                                    return;
                                }
                            }
                            else
                            {
                                // On a non-text term at offset 0, the one-operand operator simply
                                // follows it, and the caret does not move.
                                if (watch[1] == 0)
                                {
                                    Term[] li = new Term[terms.Length + 1];
                                    int j = 0;
                                    for (; j <= watch[0]; j++)
                                        li[j] = terms[j];
                                    li[j++] = ins;
                                    for (; j < li.Length; j++)
                                        li[j] = terms[j - 1];
                                    terms = li;
                                    return;
                                }
                                else if (watch[1] == -1)
                                {
                                    // At offset -1 on a two-operand operator other than '/', a
                                    // one-operand operator other than '+' goes after that
                                    // operator's subtree with a '(' term in between. The caret
                                    // moves onto the new operator.
                                    if (ins.Text != "+" && terms[watch[0]].Type == TermType.OperatorOrArgSep
                                        && terms[watch[0]].Text != "/" && terms[watch[0]].ArgsCount == 2)
                                    {
                                        //FIX X * Y BEFORE + i/|XY| +|
                                        Term[] list = new Term[terms.Length + 2];
                                        int j = 0;
                                        int st = painter.FirstElement(watch[0]);
                                        for (; j < st; j++)
                                            list[j] = terms[j];
                                        int k = st;
                                        while (k <= watch[0])
                                            list[j++] = terms[k++];
                                        list[j++] = new Term("(", TermType.LeftBracket, 1);
                                        int j2 = j;
                                        list[j++] = ins;
                                        int l = watch[0] + 1;
                                        while (l < terms.Length)
                                            list[j++] = terms[l++];
                                        watch[0] = j2;
                                        watch[1] = -1;
                                        terms = list;
                                    }
                                    else
                                    {
                                        // Otherwise the one-operand operator goes right after the
                                        // caret term's subtree and takes it as its operand; the
                                        // caret moves onto the operator with offset -1.
                                        Term[] li = new Term[terms.Length + 1];
                                        int j = 0;
                                        int st = painter.FirstElement(watch[0]);
                                        for (; j < st; j++)
                                            li[j] = terms[j];
                                        int mrkc;
                                        int k = st;
                                        while (k <= watch[0])
                                            li[j++] = terms[k++];
                                        mrkc = j;
                                        li[j++] = ins;
                                        int l = watch[0] + 1;
                                        while (l < terms.Length)
                                            li[j++] = terms[l++];
                                        watch[0] = mrkc;
                                        watch[1] = -1;
                                        terms = li;
                                    }
                                }
                            }
                        }
                        else if (ins.ArgsCount == 2)
                        {
                            //abs or '
                            if (terms[watch[0]].Type == TermType.CommonFunction
                                || (terms[watch[0]].Type == TermType.Text && watch[1] == 0))
                            {
                                // On unit or absolute-value terms, the +1 offset from entry is
                                // taken back before the split point is chosen.
                                if (MathRegion.IsUnitOrAbsolute(terms[watch[0]].Text))
                                    watch[1]--;
                            }
                            if (terms[watch[0]].Type == TermType.Text)
                            {
                                // Inside a text term, the text is split at the caret and ins joins
                                // the two halves. Example: 'abc' at offset 0 with '+' gives a, bc,
                                // +, and the caret goes to 'bc' at offset -1.
                                if (watch[1] != -1 && watch[1] < state.GetFor(terms[watch[0]], watch[1]).Count - 1)
                                {
                                    Term[] li = new Term[terms.Length + 2];
                                    int j;
                                    for (j = 0; j < watch[0]; j++)
                                        li[j] = terms[j];
                                    li[j++] = new Term(terms[watch[0]].Text.Substring(0, watch[1] + 1), TermType.Text, 0);
                                    li[j++] = new Term(terms[watch[0]].Text.Substring(watch[1] + 1, state.GetFor(terms[watch[0]], watch[1]).Count - (watch[1] + 1)), TermType.Text, 0);
                                    li[j++] = ins;
                                    for (; j < li.Length; j++)
                                        li[j] = terms[j - 2];
                                    watch[0]++;
                                    watch[1] = -1;
                                    terms = li;
                                }
                                else if (watch[1] == state.GetFor(terms[watch[0]], watch[1]).Count - 1)
                                {
                                    Term[] li = new Term[terms.Length + 2];
                                    int j;
                                    for (j = 0; j < watch[0]; j++)
                                        li[j] = terms[j];
                                    li[j++] = terms[watch[0]];
                                    li[j++] = new Term(placeholder);
                                    li[j++] = ins;
                                    for (; j < li.Length; j++)
                                        li[j] = terms[j - 2];
                                    if (terms[watch[0]].Text != "#")
                                    {
                                        watch[0] += 1;
                                        watch[1] = 0;
                                    }
                                    terms = li;
                                }
                                else if (watch[1] == -1)
                                {
                                    Term[] li = new Term[terms.Length + 2];
                                    int j;
                                    for (j = 0; j < watch[0]; j++)
                                        li[j] = terms[j];
                                    li[j++] = new Term(placeholder);
                                    li[j++] = terms[watch[0]];
                                    li[j++] = ins;
                                    for (; j < li.Length; j++)
                                        li[j] = terms[j - 2];
                                    terms = li;
                                }
                            }
                            else if (terms[watch[0]].Type == TermType.CommonFunction && painter.IsCommonFunction(watch[0])
                                && terms[watch[0]].ArgsCount == 1 && watch[1] < state.GetFor(terms[watch[0]], watch[1]).Count && watch[1] > -1)
                            {
                                // At the last character of a one-operand function's name, the name
                                // becomes plain text before the operand, followed by a '(' over
                                // the operand and then ins. Example: x, f (f of x) with '+' gives
                                // f, x, (, +, that is f + (x), with the caret on the bracket.
                                if (watch[1] == state.GetFor(terms[watch[0]], watch[1]).Count - 1)
                                {
                                    int mrk = painter.FirstElement(GetMemChild(watch[0], 0));

                                    Term[] list = new Term[terms.Length + 2];
                                    int j;
                                    for (j = 0; j < mrk; j++)
                                        list[j] = terms[j];
                                    list[j++] = new Term(terms[watch[0]].Text, TermType.Text, 0);
                                    for (int st = mrk; st < watch[0]; )
                                        list[j++] = terms[st++];

                                    int mrk2 = j;
                                    list[j++] = new Term("(", TermType.LeftBracket, 1);
                                    list[j++] = ins;
                                    for (int st = watch[0] + 1; st < terms.Length; )
                                        list[j++] = terms[st++];

                                    terms = list;
                                    watch[0] = mrk2;
                                    watch[1] = 0;
                                }
                            }
                            else
                            {
                                if ((watch[1] == state.GetFor(terms[watch[0]], watch[1]).Count && terms[watch[0]].Type == TermType.CommonFunction) || watch[1] == 0)
                                {
                                    // '^', or '*' or '†' after an operator other than '/', '*',
                                    // '†', '^' or a unary '-', wraps the caret term's subtree in a
                                    // '(' term before adding '#' and ins. The new operator then
                                    // applies to the whole bracketed expression, and the caret
                                    // goes to the '#'.
                                    if (terms[watch[0]].Type == TermType.OperatorOrArgSep && watch[1] == 0)
                                    {
                                        if (ins.Text == "^" || (ins.Text == "*" || ins.Text == "†") &&
                                            (terms[watch[0]].Text != "/" && terms[watch[0]].Text != "*" &&
                                            terms[watch[0]].Text != "†" && terms[watch[0]].Text != "^") && 
                                            !(terms[watch[0]].ArgsCount == 1 && terms[watch[0]].Text == "-"))
                                        {
                                            Term[] li = new Term[terms.Length + 3];
                                            int j;
                                            for (j = 0; j <= watch[0]; j++)
                                                li[j] = terms[j];
                                            li[j++] = new Term("(", TermType.LeftBracket, 1);
                                            watch[0] = j;
                                            li[j++] = new Term(placeholder);
                                            li[j++] = ins;
                                            for (; j < li.Length; j++)
                                                li[j] = terms[j - 3];
                                            watch[1] = 0;
                                            terms = li;
                                            return;
                                        }
                                    }
                                    // At offset 0 of a non-text term, or just past a function
                                    // name, a '#' right operand is added after the caret term,
                                    // followed by ins, and the caret moves onto the '#'.
                                    Term[] li2 = new Term[terms.Length + 2];
                                    int j2;
                                    for (j2 = 0; j2 <= watch[0]; j2++)
                                        li2[j2] = terms[j2];
                                    watch[0] = j2;
                                    li2[j2++] = new Term(placeholder);
                                    li2[j2++] = ins;
                                    for (; j2 < li2.Length; j2++)
                                        li2[j2] = terms[j2 - 2];
                                    watch[1] = 0;
                                    terms = li2;
                                }
                                else if (watch[1] == -1)
                                {
                                    // At offset -1, a '#' left operand goes before the caret
                                    // term's subtree. For a two-operand caret operator other than
                                    // '/', and an ins other than '+', '/' or '^', the subtree is
                                    // also wrapped in '(' so that ins applies to all of it. The
                                    // caret goes to the '#'.
                                    if (ins.Text != "+" && ins.Text != "/" && ins.Text != "^"
                                        && terms[watch[0]].Text != "/" && terms[watch[0]].ArgsCount == 2)
                                    {
                                        Term[] list = new Term[terms.Length + 3];
                                        int j = 0;
                                        int st = painter.FirstElement(watch[0]);
                                        for (j = 0; j < st; j++)
                                            list[j] = terms[j];
                                        list[j++] = new Term(placeholder);
                                        int k = st;
                                        while (k <= watch[0])
                                            list[j++] = terms[k++];
                                        list[j++] = new Term("(", TermType.LeftBracket, 1);
                                        list[j++] = ins;
                                        int l = watch[0] + 1;
                                        while (l < terms.Length)
                                            list[j++] = terms[l++];
                                        watch[0] = st;
                                        watch[1] = 0;
                                        terms = list;
                                    }
                                    else
                                    {
                                        Term[] li = new Term[terms.Length + 2];
                                        int j;
                                        int st = painter.FirstElement(watch[0]);

                                        for (j = 0; j < st; j++)
                                            li[j] = terms[j];
                                        li[j++] = new Term(placeholder);
                                        for (int k = st; k <= watch[0];)
                                            li[j++] = terms[k++];
                                        li[j++] = ins;
                                        for (int k = watch[0] + 1; k < terms.Length;)
                                            li[j++] = terms[k++];

                                        watch[0] = st;
                                        watch[1] = 0;
                                        terms = li;
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Puts ins before the caret term's subtree and a '*' after it, so the number multiplies
        /// the whole subtree, and the caret goes to the number at offset 0. Example: caret on f in
        /// x, f with ins 2 gives 2, x, f, *.
        /// </summary>
        private void InsertNumberBefore(MathPainter painter, Term ins, int[] watch)
        {
            Term[] list = new Term[terms.Length + 2];

            int j = 0;
            int st = painter.FirstElement(watch[0]);
            for (; j < st; j++)
                list[j] = terms[j];
            list[j++] = ins;
            for (int k = st; k <= watch[0]; k++)
                list[j++] = terms[k];
            list[j++] = new Term("*", TermType.OperatorOrArgSep, 2);
            for (int k = watch[0] + 1; k < terms.Length; k++)
                list[j++] = terms[k];

            watch[0] = st;
            watch[1] = 0;
            terms = list;
        }

        /// <summary>
        /// Builds the term for an input string, or edits terms itself and returns Term.Empty. It
        /// does the latter for powers written as '^' plus an exponent, for the argument separator
        /// and for Mat calls. The input is classified in this order: '(', operators of priority up
        /// to 11 other than the separator, '^'-prefixed exponents, the separator, names ending in
        /// '(', Mat calls, and finally other calls or plain text.
        /// </summary>
        private Term CreateInsertTerm(SessionProfile sessionProfile, string value, Term placeholder, int[] watch, int[] sel)
        {
            Term ins = Term.Empty;
            if (value == "(")
            {
                StopRename();
                ins = new Term("(", TermType.LeftBracket, 1);
            }
            else if (MathMethods.Priority(value, sessionProfile.ArgumentsSeparator) <= 11 && value != sessionProfile.ArgumentsSeparator.ToString())
            {
                StopRename();
                // fix for +  -  ±  ∓
                // use standard arguments count for unary operator
                // without this, such operators became binary operator
                int count = 2;
                switch(value)
                {
                case "!": // fix: factorial
                case "¬": // fix: unary function negation symbol           
                    count = 1;
                    break;
                case "+":  // Moved here due to accessing watch when value == ")", which happened for any case 
                case "-":
                case "∓":
                case "±":
                    // A sign is unary when there is no selection and the caret is before a term or
                    // on a placeholder; for example, '-' typed on '#' gives a one-operand minus.
                    if (sel[0] == -1 && sel[1] == -1
                        && (watch[1] == -1 || (terms[watch[0]].Type == TermType.Text && terms[watch[0]].Text == "#")))
                        count = 1;
                    break;
                }
                ins = new Term(value, TermType.OperatorOrArgSep, count);
            }
            else if (value.StartsWith("^") && value != "^")
            {
                // '^' followed by an exponent, such as '^2' or '^-1', writes the exponent and a
                // '^' after the caret term directly, with a unary '-' term for a negative
                // exponent. When the caret term is an operator, its subtree is first wrapped in
                // '('. Example: caret on text x with '^-2' gives x, 2, -, ^, and the caret moves
                // onto the '^'.
                StopRename();
                IMEndPoint(watch, sel);
                string valuetemp = value.TrimStart('^');
                if (valuetemp.StartsWith("-"))
                {
                    valuetemp = valuetemp.TrimStart('-');
                    //fix exception of degre
                    if (terms[watch[0]].Type == TermType.OperatorOrArgSep)
                    {
                        Term[] list = new Term[terms.Length + 4];
                        int j = 0;
                        for (; j <= watch[0]; j++)
                            list[j] = terms[j];
                        list[j++] = new Term("(", TermType.LeftBracket, 1);
                        list[j++] = new Term(valuetemp, TermType.Text, 0);
                        list[j++] = new Term("-", TermType.OperatorOrArgSep, 1);
                        list[j++] = new Term("^", TermType.OperatorOrArgSep, 2);
                        for (; j < list.Length; j++)
                            list[j] = terms[j - 4];
                        watch[0] += 4;
                        watch[1] = 0;
                        terms = list;
                    }
                    else
                    {
                        Term[] list = new Term[terms.Length + 3];
                        int j = 0;
                        for (; j <= watch[0]; j++)
                            list[j] = terms[j];
                        list[j++] = new Term(valuetemp, TermType.Text, 0);
                        list[j++] = new Term("-", TermType.OperatorOrArgSep, 1);
                        list[j++] = new Term("^", TermType.OperatorOrArgSep, 2);
                        for (; j < list.Length; j++)
                            list[j] = terms[j - 3];
                        watch[0] += 3;
                        watch[1] = 0;
                        terms = list;
                    }
                }
                //fix exception of degre
                else if (terms[watch[0]].Type == TermType.OperatorOrArgSep)
                {
                    Term[] list = new Term[terms.Length + 3];
                    int j;
                    for (j = 0; j <= watch[0]; j++)
                        list[j] = terms[j];
                    list[j++] = new Term("(", TermType.LeftBracket, 1);
                    list[j++] = new Term(valuetemp, TermType.Text, 0);
                    list[j++] = new Term("^", TermType.OperatorOrArgSep, 2);
                    for (; j < list.Length; j++)
                        list[j] = terms[j - 3];
                    watch[0] += 3;
                    watch[1] = 0;
                    terms = list;
                }
                else
                {
                    Term[] list = new Term[terms.Length + 2];
                    int j;
                    for (j = 0; j <= watch[0]; j++)
                        list[j] = terms[j];
                    list[j++] = new Term(valuetemp, TermType.Text, 0);
                    list[j++] = new Term("^", TermType.OperatorOrArgSep, 2);
                    for (; j < list.Length; j++)
                        list[j] = terms[j - 2];
                    watch[0] += 2;
                    watch[1] = 0;
                    terms = list;
                }
            }
            else
            {
                // Outside text, the separator adds an operand slot to the nearest common function
                // above the caret, found by following FindParent until it returns the index it was
                // given. The '#' goes after the current operand subtree (before it at offset -1),
                // the function's count grows by one, and the caret moves to the new slot.
                if (!state.GetFor(terms[watch[0]], watch[1]).IsText && value == sessionProfile.ArgumentsSeparator.ToString())
                {
                    int parent = painter.FindParent(watch[0]);
                    int item = watch[0];
                    while (parent != item)
                    {
                        if (terms[parent].Type == TermType.CommonFunction)
                        {
                            Term[] list = new Term[terms.Length + 1];
                            if (watch[1] == -1)
                                item = painter.FirstElement(item) - 1;
                            int j = 0;
                            for (; j <= item; j++)
                                list[j] = terms[j];

                            // Resizable functions only take a new slot when they have more than
                            // two operands and one of the two dimension terms before them is '1'
                            // while the other starts with a digit; otherwise Empty is returned
                            // with no change. Example: '2' then '1' give step 2, so the '2'
                            // becomes '3'.
                            if (GlobalProfile.IsResizableFunction(terms[parent].Text))
                            {
                                if (terms[parent].ArgsCount <= 2
                                    || !(terms[parent - 1].Text == "1" && char.IsDigit(terms[parent - 2].Text[0])
                                        || terms[parent - 2].Text == "1" && char.IsDigit(terms[parent - 1].Text[0])))
                                    return ins;
                                int step = terms[parent - 1].Text == "1" ? 2 : 1;
                                terms[parent - step].Text = (Convert.ToInt32(terms[parent - step].Text) + 1).ToString();
                            }
                            watch[0] = j;
                            watch[1] = 0;
                            list[j++] = new Term(placeholder);
                            for (; j < list.Length; j++)
                                list[j] = terms[j - 1];
                            list[parent + 1] = new Term(
                                terms[parent].Text,
                                terms[parent].Type,
                                terms[parent].ArgsCount + 1);

                            terms = list;
                            break;
                        }
                        else
                        {
                            item = parent;
                            parent = painter.FindParent(parent);
                        }
                    }
                    return ins;
                }
                // A name ending in '(', with trailing separators ignored, becomes a function with
                // one more operand than there are characters after the first '('. Example: 'f(;;'
                // with ';' as separator gives f with 3 operands.
                if (!state.GetFor(terms[watch[0]], watch[1]).IsText && value != "(" && value.TrimEnd(sessionProfile.ArgumentsSeparator).EndsWith("("))
                {
                    StopRename();

                    // add fix for sign operator
                    // trim ( may remove sign
                    // need trim ; first
                    string name = value.TrimEnd(sessionProfile.ArgumentsSeparator).TrimEnd('(');
                    int argnum = value.Split('(')[1].Length + 1;

                    ins = new Term(name, TermType.CommonFunction,
                        argnum);
                }
                else if (!state.GetFor(terms[watch[0]], watch[1]).IsText && value.StartsWith(Functions.Mat + "(") && value.EndsWith(")"))
                {
                    #region table
                    // Rows and columns are read as the text between '(' and the first ';' or ',',
                    // and the text between that separator and ')'. Example: Functions.Mat +
                    // '(2;3)' gives 2 and 3, so the matrix term takes 2 * 3 cells plus the two
                    // dimension terms, 8 operands.
                    int rows = Convert.ToInt32(value.Split('(', ';', ',')[1]);
                    int cols = Convert.ToInt32(value.Split(';', ',', ')')[1]);
                    // Before a one-operand operator at offset -1, the matrix becomes the
                    // operator's left operand: '#' cells, the two dimension terms, the matrix
                    // term, then the old operand and a two-operand copy of the operator.
                    if (watch[1] == -1 && terms[watch[0]].Type == TermType.OperatorOrArgSep && terms[watch[0]].ArgsCount == 1) // compability for only 1 arg and no key used except left arrow
                    {
                        // add multiple from digit.
                        int additional = 0;
                        //for sign special case
                        if ((watch[0] + 1) < terms.Length && terms[watch[0]].Type == TermType.OperatorOrArgSep && MathMethods.Priority(terms[watch[0] + 1].Text,  sessionProfile.ArgumentsSeparator) < 9 &&  terms[watch[0] + 1].Type != TermType.LeftBracket)
                            additional = 1;
                        Term[] list = new Term[terms.Length + rows * cols + 3 + additional];
                        int j = 0;
                        int k = 0;
                        int source = painter.FirstElement(GetMemChild(watch[0], 0));
                        int operandStart = source;
                        for (k = 0; k < source; k++)
                            list[j++] = terms[k];
                        for (int i = 0; i < rows * cols + 2; i++)
                            list[j++] = new Term(placeholder);
                        list[j - 2].Text = rows.ToString();
                        list[j - 1].Text = cols.ToString();
                        list[j++] = new Term(Functions.Mat, TermType.CommonFunction, rows * cols + 2);
                        while (j <= watch[0] + 1 + rows * cols + 2)
                            list[j++] = terms[source++];
                        list[watch[0] + 1 + rows * cols + 2] = new Term(terms[watch[0]].Text, TermType.OperatorOrArgSep, 2);
                        // add multiple from digit.
                        if (additional != 0)
                            list[j++] = new Term("(", TermType.LeftBracket, 1);
                        for (; j < list.Length; j++)
                            list[j] = terms[source++];
                        terms = list;
                        watch[0] = operandStart;
                        watch[1] = 0;
                    }
                    else
                    {
                        #region inner fixes
                        // Otherwise the matrix follows the caret term, or the end of a multi-term
                        // selection, which becomes its first cell. rows * cols - 1 '#' cells are
                        // added, then the rows and cols terms and the matrix term.
                        bool hasSelection = sel[0] != -1 && sel[1] != -1 && sel[0] != sel[1];
                        int lentoins = hasSelection ? sel[1] : watch[0];
                        #endregion
                        Term[] list = new Term[terms.Length + rows * cols + 2];
                        int j = 0;
                        for (; j <= lentoins; j++)
                            list[j] = terms[j];
                        for (int i = 1; i < rows * cols; i++)
                            list[j++] = new Term(placeholder);
                        list[j++] = new Term(rows.ToString(), TermType.Text, 0);
                        list[j++] = new Term(cols.ToString(), TermType.Text, 0);

                        list[j++] = new Term(Functions.Mat, TermType.CommonFunction, rows * cols + 2);
                        for (; j < list.Length; j++)
                            list[j] = terms[j - (rows * cols + 2)];
                        terms = list;
                        if (hasSelection)
                            watch[1] = 0;
                    }
                    #endregion
                }
                else
                {
                    // Any other input ending in the separator, '(' or ')' becomes a function named
                    // by the text before '(', with one more operand than it has separators;
                    // everything else becomes a text term. Example: with ';' as separator,
                    // 'g(a;b)' gives g with 2 operands.
                    if (value != sessionProfile.ArgumentsSeparator.ToString() &&
                        value != "(" && value != ")" && (
                        value.EndsWith(sessionProfile.ArgumentsSeparator.ToString()) ||
                        value.EndsWith("(") || value.EndsWith(")")))
                        ins = new Term(value.Split('(')[0], TermType.CommonFunction,
                            value.Split(sessionProfile.ArgumentsSeparator).Length);
                    else
                        ins = new Term(value, TermType.Text, 0);
                }
            }
            return ins;
        }
    }
}
