/*
 * Fills a drawing's custom properties with title-block values so that fields in a template's
 * border can resolve them. ApplyMetadata first works out each value from the export options, the
 * model's file name, data read from the source part and fixed defaults. It then writes each value
 * under several alternative key spellings through SetPropertyVariants. Every failure is turned
 * into a warning on the result instead of being thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using SheetMetalDxfExporter.Models;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SheetMetalDxfExporter.Services
{
    public sealed partial class TechnicalDrawingService
    {
        /// <summary>
        /// Reads from sourceModel only for the material and the weight properties. Every write goes
        /// to drawingModel, so the source part's own properties are left unchanged.
        /// </summary>
        private static void ApplyMetadata(
            ModelDoc2 drawingModel,
            ModelDoc2 sourceModel,
            DrawingExportOptions options,
            string modelPath,
            DrawingResult result)
        {
            // A failure partway through leaves the properties written so far in place. The later
            // ones are then skipped.
            try
            {
                var fileName = Path.GetFileNameWithoutExtension(modelPath);
                ModelDocExtension extension = drawingModel.Extension;
                // The empty configuration name selects the document-level custom property manager
                // rather than a configuration-specific one. It is held as dynamic, so the member
                // calls inside the Set helpers bind at runtime.
                dynamic manager = extension.get_CustomPropertyManager("");

                // Part number, drawing number and description all pass the model's file name
                // without extension as the later candidate after the option value.
                var partNumber = FirstNonEmpty(options.PartNumber, fileName);
                var drawingNumber = FirstNonEmpty(options.DrawingNumber, fileName);
                var description = FirstNonEmpty(options.Description, fileName);
                // The material read from the source part is only a later candidate after
                // options.Material.
                var material = FirstNonEmpty(options.Material, ReadMaterial(sourceModel));
                // A thickness of 1.5 gives "1.5 mm", 2.0 gives "2 mm" and 0.12345 gives "0.123
                // mm". Zero or a negative value gives "not specified".
                var thickness = options.ThicknessMm > 0
                    ? string.Concat(options.ThicknessMm.ToString("0.###", CultureInfo.InvariantCulture), " mm")
                    : "not specified";
                // Finish tries Finish, then SurfaceTreatment, then the fixed text.
                var finish = FirstNonEmpty(options.Finish, options.SurfaceTreatment, "Raw material, deburr only");
                var revision = FirstNonEmpty(options.Revision, "R0");
                var company = FirstNonEmpty(options.CompanyName, "RENTATO GALRODEX");
                // An explicit TitleBlockScale text comes first. Otherwise a positive numeric Scale
                // such as 0.5 is formatted as "0.5", and anything else becomes "AS SHOWN".
                var scale = FirstNonEmpty(
                    options.TitleBlockScale,
                    options.Scale > 0 ? options.Scale.ToString("0.###", CultureInfo.InvariantCulture) : "AS SHOWN");
                var status = ResolveReleaseStatus(options);
                // The fallback date uses the local clock but invariant formatting, so it always
                // reads as year-month-day whatever the machine's culture is.
                var drawingDate = FirstNonEmpty(options.DrawingDate, DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                var drawnBy = FirstNonEmpty(options.DrawnBy, Environment.UserName);
                // When the resolver reports the material as missing, or the thickness is not
                // positive, the weight is "not calculated" without looking at the source part.
                // Otherwise options.Weight comes first, then the source part's WEIGHT, Weight and
                // Mass properties, then "not calculated".
                var weight = SheetMetalReleaseStatusResolver.IsMissingProductionValue(material) || options.ThicknessMm <= 0
                    ? "not calculated"
                    : FirstNonEmpty(
                        options.Weight,
                        ReadCustomProperty(sourceModel, "WEIGHT"),
                        ReadCustomProperty(sourceModel, "Weight"),
                        ReadCustomProperty(sourceModel, "Mass"),
                        "not calculated");

                // Current + legacy/common manager key variants help Customized Border
                // fields resolve whichever naming convention a template uses.
                SetPropertyVariants(
                    manager,
                    partNumber,
                    "PartNo",
                    "PartNumber",
                    "PART NO",
                    "PART_NO",
                    "PARTNUMBER");
                SetPropertyVariants(
                    manager,
                    drawingNumber,
                    "DrawingNumber",
                    "DWG NO",
                    "DWG_NO",
                    "DRAWING_NUMBER");
                SetPropertyVariants(
                    manager,
                    description,
                    "Description",
                    "DESCRIPTION",
                    "Title",
                    "TITLE");
                SetPropertyVariants(manager, material, "Material", "MATERIAL");
                SetPropertyVariants(manager, thickness, "Thickness", "THICKNESS", "SheetThickness", "SHEET_THICKNESS");
                SetPropertyVariants(manager, finish, "Finish", "FINISH");
                SetPropertyVariants(
                    manager,
                    FirstNonEmpty(options.BendRadiusNote, "Internal unless otherwise specified"),
                    "BendRadius",
                    "BEND_RADIUS");
                SetPropertyVariants(manager, revision, "Revision", "REVISION", "REV", "Rev");
                SetPropertyVariants(manager, company, "CompanyName", "COMPANY", "Company");
                SetPropertyVariants(manager, scale, "Scale", "SCALE");
                SetPropertyVariants(manager, weight, "Weight", "WEIGHT");
                // SurfaceTreatment falls back to the resolved finish. If only Finish is set, both
                // field groups therefore show the same text.
                SetPropertyVariants(
                    manager,
                    FirstNonEmpty(options.SurfaceTreatment, finish),
                    "SurfaceTreatment", "SURFACE_TREATMENT", "SURFACE FINISH");
                SetPropertyVariants(
                    manager,
                    FirstNonEmpty(options.SurfaceRoughness, "6.4 um"),
                    "SurfaceRoughness", "SURFACE_ROUGHNESS");
                SetPropertyVariants(
                    manager,
                    FirstNonEmpty(options.ManufacturingToleranceLinear, "+/-0.2 mm"),
                    "LinearTolerance", "LINEAR_TOLERANCE");
                SetPropertyVariants(
                    manager,
                    FirstNonEmpty(options.ManufacturingToleranceAngular, "+/-1 DEG"),
                    "AngularTolerance", "ANGULAR_TOLERANCE");
                SetPropertyVariants(
                    manager,
                    FirstNonEmpty(options.DeburrNote, "DEBURR AND BREAK SHARP EDGES"),
                    "DeburrNote", "DEBURR_NOTE");
                SetPropertyVariants(
                    manager,
                    FirstNonEmpty(options.UnitNote, "DIMENSIONS ARE IN MILLIMETRES - DO NOT SCALE DRAWING"),
                    "UnitNote", "UNIT_NOTE");
                SetPropertyVariants(
                    manager,
                    FirstNonEmpty(options.CopyrightNote, string.Empty),
                    "CopyrightNote", "COPYRIGHT_NOTE");
                // The projection label comes from ResolveProjectionLabel and is written under both
                // key spellings like every other field.
                SetPropertyVariants(manager, ResolveProjectionLabel(options), "ProjectionType", "PROJECTION");
                SetPropertyVariants(
                    manager,
                    status,
                    "ReleaseStatus",
                    "DocumentStatus",
                    "STATUS",
                    "DOCUMENT_STATUS");
                SetPropertyVariants(
                    manager,
                    drawingDate,
                    "Date",
                    "DATE",
                    "DrawnDate",
                    "DRAWN_DATE");
                SetPropertyVariants(
                    manager,
                    drawnBy,
                    "DrawnBy", "Drawnby", "DRAWNBY", "DRAWN BY");
                SetPropertyVariants(
                    manager,
                    FirstNonEmpty(options.CheckedBy, string.Empty),
                    "CheckedBy", "CHKD_BY", "CHECKED_BY");
                SetPropertyVariants(
                    manager,
                    FirstNonEmpty(options.ApprovedBy, string.Empty),
                    "ApprovedBy", "APPROVED_BY", "APPV_BY");
                SetPropertyVariants(
                    manager,
                    FirstNonEmpty(options.TitleBlockFontFamily, "Segoe UI"),
                    "TitleBlockFont", "TITLE_BLOCK_FONT");

                // Customized Border may use SOLIDWORKS' standard custom document
                // property too; keep it in sync for that native dialog field.
                SetProperty(manager, "SW-File Name", fileName);
            }
            catch (Exception ex)
            {
                // With a null result the null-conditional call drops the warning, so the exception
                // is swallowed silently.
                result?.AddWarning("Title block metadata warning: " + ex.Message);
            }
        }
    }
}
