using System.Collections.Generic;
using TalviMex.Manager;

namespace TalviMex.Control
{
    /// <summary>
    /// A helper class that splits terms into text parts for editing and concatenates text parts back into a term.
    /// </summary>
    class TermTextManager
    {
        SessionProfile profile;

        /// <summary>
        /// Initializes a new instance of the <see cref="TermTextManager"/> class.
        /// </summary>
        /// <param name="sessionProfile">The session profile.</param>
        public TermTextManager(SessionProfile sessionProfile)
        {
            this.profile = sessionProfile;
        }

        /// <summary>
        /// Gets TermTextState for the specified term.
        /// </summary>
        /// <param name="term">The term.</param>
        /// <param name="cursorPos">The cursor position.</param>
        /// <returns></returns>
        public TermTextState GetFor(Term term, int cursorPos = -1)
        {
            return new TermTextState(profile, term.Text, cursorPos);
        }

        /// <summary>
        /// A helper class for performing basic manipulation with text within term editor.
        /// </summary>
        public class TermTextState
        {
            List<string> textParts;

            /// <summary>
            /// Gets or sets whether the cursor is inside '"' delimiters.
            /// </summary>
            /// <value><c>true</c> if cursor is inside '"' delimiters; otherwise, <c>false</c>.</value>
            public bool IsText { get; set; }

            /// <summary>
            /// Gets the number of text parts.
            /// </summary>
            public int Count { get { return this.textParts.Count; } }

            /// <summary>
            /// Determines whether the specified text and cursor position correspond to text region.
            /// </summary>
            /// <param name="text">The text.</param>
            /// <param name="watch1">The cursor position.</param>
            static bool IsTextName(List<string> text, int watch1)
            {
                // Empty split result: nothing can be quoted text.
                if (text.Count == 0) return false; // string was empty
                if (watch1 == -1) return false; // no focus
                // A cursor on the last part counts as outside the quotes.
                if (watch1 == text.Count - 1) return false;
                // True only when the first and last parts are both a lone quote character; a
                // single "\"" part passes as both.
                return text[0] == "\"" && text[text.Count - 1] == "\"";
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="TermTextState"/> class.
            /// </summary>
            /// <param name="sessionProfile">The session profile.</param>
            /// <param name="text">The text.</param>
            /// <param name="cursorPos">The cursor position.</param>
            public TermTextState(SessionProfile sessionProfile, string text, int cursorPos)
            {
                int watch1;
                int realWatch1;
                // The split is done per profile, and realWatch1 is not used afterwards.
                textParts = GlobalProfile.SplitUnicodeText(sessionProfile, text, out realWatch1);
                watch1 = cursorPos;
                // With no cursor (-1), IsText is left at its default false.
                if (watch1 > -1)
                    IsText = IsTextName(textParts, watch1);
            }


            /// <summary>
            /// Removes the specified text parts and returns the remaining text.
            /// </summary>
            /// <param name="pos">The first text part to remove.</param>
            /// <param name="length">The number of parts to remove.</param>
            /// <returns></returns>
            public string Remove(int pos, int length)
            {
                // Positions count text parts, not characters; the range must lie inside Count, or
                // RemoveRange throws.
                textParts.RemoveRange(pos, length);
                // Changes this state's parts too, so later Remove and Insert calls work on the
                // edited text.
                return string.Join(string.Empty, textParts.ToArray());
            }

            /// <summary>
            /// Inserts text into a position of the text region.
            /// </summary>
            /// <param name="pos">The index at which to insert the text part.</param>
            /// <param name="text">The text to be inserted.</param>
            /// <returns></returns>
            public string Insert(int pos, string text)
            {
                // Accepts pos from 0 up to Count; a value of Count appends the part at the end.
                textParts.Insert(pos, text);
                return string.Join(string.Empty, textParts.ToArray());
            }
        }
    }
}
