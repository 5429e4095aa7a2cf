/*
 * Holds the text for a drawing title block as a data contract, with drafting defaults such as
 * revision R0, tolerances, notes, A3 landscape and page 1 of 1. CreateDefault builds an instance
 * that repeats most of those defaults and also fills a fixed company name, a dash for surface
 * treatment, the current user as drafter and today's date.
 */
using System;
using System.Runtime.Serialization;

namespace SheetMetalDxfExporter.Models
{
    /// <summary>
    /// DataMember has no Name here, so each property is serialized under its own C# name and
    /// renaming a property changes the stored key.
    /// </summary>
    [DataContract]
    public sealed class TitleBlockFields
    {
        /// <summary>
        /// CompanyName, SurfaceTreatment, DrawnBy and DrawingDate have no initializer, so plain
        /// construction leaves them null; only CreateDefault fills them.
        /// </summary>
        [DataMember]
        public string CompanyName { get; set; }

        [DataMember]
        public string CompanyLogoUrl { get; set; }

        [DataMember]
        public string CustomerName { get; set; }

        [DataMember]
        public string ProjectName { get; set; }

        [DataMember]
        public string DrawingTitle { get; set; }

        [DataMember]
        public string DrawingNumber { get; set; }

        [DataMember]
        public string Revision { get; set; } = "R0";

        [DataMember]
        public string Material { get; set; }

        [DataMember]
        public string Weight { get; set; }

        [DataMember]
        public string SurfaceTreatment { get; set; }

        [DataMember]
        public string SurfaceRoughness { get; set; } = "6.4 um";

        [DataMember]
        public string ManufacturingToleranceLinear { get; set; } = "+/-0.2 mm";

        [DataMember]
        public string ManufacturingToleranceAngular { get; set; } = "+/-1 DEG";

        [DataMember]
        public string DefaultNotes { get; set; }

        /// <summary>
        /// The CRLF pairs store the note as three lines of text.
        /// </summary>
        [DataMember]
        public string DeburrNote { get; set; } = "DEBURR AND\r\nBREAK SHARP\r\nEDGES";

        [DataMember]
        public string UnitNote { get; set; } = "DIMENSIONS ARE IN MILLIMETRES - DO NOT SCALE DRAWING";

        /// <summary>
        /// CreateDefault does not set this, so both ways of creating an instance keep this
        /// initializer's text.
        /// </summary>
        [DataMember]
        public string CopyrightNote { get; set; } = "THIS CONFIDENTIAL DRAWING IS THE PROPERTY OF EXAMPLE FABRICATION CO AND SHOULD NOT BE USED IN ANY WAY DETRIMENTAL OR COPIED WITHOUT WRITTEN PERMISSION.";

        [DataMember]
        public string DrawnBy { get; set; }

        [DataMember]
        public string CheckedBy { get; set; }

        [DataMember]
        public string ApprovedBy { get; set; }

        [DataMember]
        public string DrawingDate { get; set; }

        [DataMember]
        public string Scale { get; set; } = "AS SHOWN";

        [DataMember]
        public string FontFamily { get; set; } = "Segoe UI";

        [DataMember]
        public string PaperSize { get; set; } = "A3";

        [DataMember]
        public string Orientation { get; set; } = "Landscape";

        /// <summary>
        /// Page fields default to 1 of 1; nothing here checks that PageNumber is at most
        /// TotalPages.
        /// </summary>
        [DataMember]
        public int PageNumber { get; set; } = 1;

        [DataMember]
        public int TotalPages { get; set; } = 1;

        /// <summary>
        /// Returns a new instance on each call; values set here override the property initializers,
        /// so changing a default in one place does not change the other.
        /// </summary>
        public static TitleBlockFields CreateDefault()
        {
            // DrawnBy comes from Environment.UserName and DrawingDate from the local DateTime.Now
            // formatted as yyyy-MM-dd, a four-digit year, month and day joined by hyphens.
            return new TitleBlockFields
            {
                CompanyName = "flat2dxf",
                Revision = "R0",
                SurfaceTreatment = "-",
                SurfaceRoughness = "6.4 um",
                ManufacturingToleranceLinear = "+/-0.2 mm",
                ManufacturingToleranceAngular = "+/-1 DEG",
                DeburrNote = "DEBURR AND\r\nBREAK SHARP\r\nEDGES",
                UnitNote = "DIMENSIONS ARE IN MILLIMETRES - DO NOT SCALE DRAWING",
                DrawnBy = Environment.UserName,
                DrawingDate = DateTime.Now.ToString("yyyy-MM-dd"),
                Scale = "AS SHOWN",
                FontFamily = "Segoe UI",
                PaperSize = "A3",
                Orientation = "Landscape",
                PageNumber = 1,
                TotalPages = 1
            };
        }
    }
}
