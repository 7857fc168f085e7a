using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{
    public class Entry
    {
        public Entry() { throw null; }
        public Entry(string text, TermType type, params Entry[] items) { throw null; }
        public string Text { get { throw null; } }
        public TermType Type { get { throw null; } }
        public int ArgsCount { get { throw null; } }
        public Entry[] Items { get { throw null; } }
        public object Tag { get; set; }
        public int RecurseItemsCount { get { throw null; } }
        public static Entry Create(Term[] terms) { throw null; }
        public static Entry CreateMeta(Term[] terms) { throw null; }
        public static bool TryFixStructure(Term[] terms, out Entry entry) { throw null; }
        public List<Term> ToTermsList() { throw null; }
        public List<Term> ToTagsList() { throw null; }
    }

    // ---------------------------------------------------------------- profiles
}
