/*
 * Collects the errors and warnings of a compilation in the order they are added. Only errors make
 * HasErrors true, so warnings alone never fail a run.
 */
using System;
using System.Collections.Generic;

namespace CPDev.STComp05
{
    public enum LocationType { Error, Warning }

    /// <summary>A message with its place in a source file; Line 0 means no place</summary>
    public class LocationItem
    {
        public LocationType Typ;
        public String Tekst;
        public String FileName;
        public Int32 Pos;
        public Int32 Line;
        public Int32 Col;
    }

    /// <summary>Messages of a compilation</summary>
    public class LocationList
    {
        public List<LocationItem> Items = new List<LocationItem>();

        public Boolean HasErrors()
        {
            return Items.Exists(it => it.Typ == LocationType.Error);
        }

        public void AddError(String FileName, Int32 Pos, Int32 Line, Int32 Col, String Tekst)
        {
            Items.Add(new LocationItem { Typ = LocationType.Error, FileName = FileName, Pos = Pos, Line = Line, Col = Col, Tekst = Tekst });
        }

        public void AddWarning(String FileName, Int32 Pos, Int32 Line, Int32 Col, String Tekst)
        {
            // AddError builds and appends the item, and the item just appended is the last one, so
            // only its kind is switched to a warning.
            AddError(FileName, Pos, Line, Col, Tekst);
            Items[Items.Count - 1].Typ = LocationType.Warning;
        }
    }
}
