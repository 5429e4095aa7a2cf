/*
 * Carries one bend's data as plain settable properties: its label, direction, angle in degrees,
 * internal radius in millimetres, layer and source feature.
 */
namespace SheetMetalDxfExporter.Models
{
    public sealed class BendInfo
    {
        public string BendNo { get; set; }
        public string Direction { get; set; }
        public double AngleDeg { get; set; }
        public double InternalRadiusMm { get; set; }
        public string BendLayer { get; set; }
        public string SourceFeatureName { get; set; }
        /// <summary>
        /// Nullable, like BendAllowanceMm and Sequence, so null means not supplied rather than
        /// zero.
        /// </summary>
        public double? KFactor { get; set; }
        public double? BendAllowanceMm { get; set; }
        public int? Sequence { get; set; }
    }
}
