namespace AcObjectExtensions
{
    using System;
    using Teigha.DatabaseServices;

    // TODO(issue 3): each class goes to its own file with its real behaviour.
    internal static class _Curve
    {
        internal static DBObjectCollection dtSplitAt(Curve _Curve, Transaction _tr, Polyline2d _Splitter) { throw new NotImplementedException(); }
    }
    internal static class _Polyline2d
    {
        internal static Region dtConvertToRegion(this Polyline2d _Polyline) { throw new NotImplementedException(); }
    }
    internal static class _Region
    {
        internal static DBObjectCollection dtConvertToPolylines(this Region _Region) { throw new NotImplementedException(); }
    }
    internal static class _DBObjectCollection
    {
        internal static DBObjectCollection dtJoinToPolyLine(this DBObjectCollection _Curves) { throw new NotImplementedException(); }
    }
}
