using System;
using System.Collections.Generic;
using System.Drawing;

namespace TalviMex.Manager
{

    // ---------------------------------------------------------------- units
    public static class UnitsManager
    {
        public static string DefaultUnitsSystemName { get { throw null; } }
        public static Dictionary<string, UnitInfo> BuiltInUnitsNonLinear { get { throw null; } }
        public static Dictionary<string, DimensionInfo> BuiltInDimensions { get { throw null; } }
    }

    public class UnitInfo
    {
        public string Text { get { throw null; } }
        public Term[] BackwardRelation { get { throw null; } }
        public object Offset { get { throw null; } }
        public Entry GetRelationByUnitSystem(string unitsSystem) { throw null; }
    }

    public class DimensionInfo
    {
        public UnitInfo FindBestUnitBySystem(string unitsSystem) { throw null; }
    }

    // ---------------------------------------------------------------- drawing
}
