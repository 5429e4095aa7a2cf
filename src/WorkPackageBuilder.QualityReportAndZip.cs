/*
 * Writes a plain-text quality report for the exported parts and packs the package's files into a
 * zip archive. It also holds helpers that write hyperlinks and pictures into a late-bound
 * spreadsheet object and fold Turkish letters to ASCII. CreateZip opens a new archive at a free
 * file name and passes every candidate file through AddFile. AddFile shares one set of entry names
 * across calls, so a file reached twice is stored once. Entry names come from MakeRelative, which
 * keeps subfolders under the target folder and flattens anything outside it to the bare file name.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using SheetMetalDxfExporter.Localization;
using SheetMetalDxfExporter.Models;
namespace SheetMetalDxfExporter
{
 internal static partial class WorkPackageBuilder
 {
 private static string WriteQualityReport(string targetFolder, IList<SheetMetalPartInfo> parts)
 {
 string path = Path.Combine(targetFolder, LocalizationManager.T("QualityReportFileName"));
 StringBuilder sb = new StringBuilder();
 sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "flat2dxf DXF {0}", LocalizationManager.T("QualityReport")));
 sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1}", LocalizationManager.T("Date"), DateTime.Now.ToString("yyyy-MM-dd HH:mm")));
 sb.AppendLine();
 // Sorting by material, then thickness, then name keeps parts of the same material and thickness
 // together; an empty list yields only the header lines.
 foreach (SheetMetalPartInfo p in parts.OrderBy(x => x.Material).ThenBy(x => x.ThicknessMm).ThenBy(x => x.PartName))
 {
 // The thickness shows up to three decimals with no trailing zeros, so 1.5 prints as 1.5 and 2 as
 // 2. This call uses the current culture, so the decimal separator can vary.
 sb.AppendLine(string.Format("{0} | Rev: {1} | {2} | {3:0.###} mm | x{4}", p.PartName, p.Revision, p.Material, p.ThicknessMm, p.Quantity));
 sb.AppendLine("  DXF: " + p.DxfPath);
 sb.AppendLine("  Isometric: " + p.ImagePath);
 sb.AppendLine("  2D Onizleme: " + p.DxfPreviewPath);
 sb.AppendLine("  Durum: " + p.QualityStatus);
 sb.AppendLine("  Not: " + p.QualityNotes);
 sb.AppendLine();
 }
 // The report is written with a UTF-8 byte order mark and replaces any earlier report of the same
 // name.
 File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
 return path;
 }
 private static string CreateZip(string targetFolder, IList<SheetMetalPartInfo> parts, ReportOptions options, IEnumerable<string> reportPaths, IEnumerable<string> materialPdfPaths, string qualityReportPath, string errorReportPath)
 {
 string zipPath = Path.Combine(targetFolder, LocalizationManager.T("WorkPackageFileName"));
 // An existing package is never overwritten; a numbered name is chosen instead.
 zipPath = GetAvailableFilePath(zipPath);
 var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
 {
 // AddFile keeps the first file that claims an entry name. Outside files are flattened to bare
 // names, so this order decides which of two same-named files is kept.
 foreach (string path in parts.Select(x => x.DxfPath).Where(File.Exists)) AddFile(zip, added, targetFolder, path);
 foreach (string path in parts.SelectMany(x => new[] { x.ImagePath, x.DxfPreviewPath }).Where(File.Exists)) AddFile(zip, added, targetFolder, path);
 foreach (string path in parts.SelectMany(x => new[] { x.DrawingPath, x.DrawingPdfPath }).Where(File.Exists)) AddFile(zip, added, targetFolder, path);
 // A null options object or a blank image path is skipped inside AddFile.
 AddFile(zip, added, targetFolder, options?.AssemblyImagePath);
 foreach (string path in (reportPaths ?? Enumerable.Empty<string>())) AddFile(zip, added, targetFolder, path);
 foreach (string path in (materialPdfPaths ?? Enumerable.Empty<string>())) AddFile(zip, added, targetFolder, path);
 AddFile(zip, added, targetFolder, qualityReportPath);
 AddFile(zip, added, targetFolder, errorReportPath);
 }
 return zipPath;
 }
 private static string GetAvailableFilePath(string path)
 {
 // A blank path, or one that does not exist yet, is returned unchanged.
 if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return path;
 string dir = Path.GetDirectoryName(path);
 string name = Path.GetFileNameWithoutExtension(path);
 string ext = Path.GetExtension(path);
 // For example, package.zip becomes package_001.zip, then package_002.zip, up to package_999.zip.
 // Only after all of these are taken is a timestamp suffix used.
 for (int i = 1; i < 1000; i++)
 {
 string candidate = Path.Combine(dir, name + "_" + i.ToString("000", CultureInfo.InvariantCulture) + ext);
 if (!File.Exists(candidate)) return candidate;
 }
 return Path.Combine(dir, name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ext);
 }
 private static void AddFile(ZipArchive zip, HashSet<string> added, string root, string path)
 {
 if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
 // Zip entry names always use forward slashes, whatever the platform separator.
 string rel = MakeRelative(root, path).Replace('\\', '/');
 // Names are compared ignoring case, so a second file with the same entry name is skipped
 // silently.
 if (!added.Add(rel)) return;
 zip.CreateEntryFromFile(path, rel, CompressionLevel.Optimal);
 }
 private static string MakeRelative(string root, string path)
 {
 try
 {
 // The trailing separator makes the root count as a directory. Without it, MakeRelativeUri treats
 // the last folder as a file: C:\out\dxf\a.dxf would become out/dxf/a.dxf instead of dxf/a.dxf.
 Uri rootUri = new Uri(AppendSlash(Path.GetFullPath(root)));
 Uri pathUri = new Uri(Path.GetFullPath(path));
 Uri relativeUri = rootUri.MakeRelativeUri(pathUri);
 // The relative URI escapes characters such as spaces, so unescaping turns %20 back into a space.
 string relative = Uri.UnescapeDataString(relativeUri.ToString());
 // A file outside the root, on another drive or in a folder beside it, is stored under its bare name.
 if (relativeUri.IsAbsoluteUri || relative.StartsWith("../", StringComparison.Ordinal)) return Path.GetFileName(path);
 return relative.Replace('/', Path.DirectorySeparatorChar);
 }
 catch
 {
 // If the path cannot be made relative, the file is stored flat under its bare name.
 return Path.GetFileName(path);
 }
 }
 private static string AppendSlash(string path)
 {
 return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
 }
 internal static string Ascii(string s, int max)
 {
 // A null input becomes an empty string. Only these twelve letters are folded; other non-ASCII
 // characters pass through unchanged.
 s = (s ?? "").Replace('ı','i').Replace('İ','I').Replace('ş','s').Replace('Ş','S').Replace('ğ','g').Replace('Ğ','G').Replace('ü','u').Replace('Ü','U').Replace('ö','o').Replace('Ö','O').Replace('ç','c').Replace('Ç','C');
 // The result is cut to max characters, so "ABCDEF" with max 4 gives "ABCD".
 return s.Length <= max ? s : s.Substring(0, max);
 }
 private static void AddLink(dynamic sheet, string col, int row, string path, string label)
 {
 string cellAddress = col + row.ToString(CultureInfo.InvariantCulture);
 // The label appears whenever a path is given, but the link is added only if the file exists. A
 // missing file therefore shows as plain text.
 sheet.Range[cellAddress].Value2 = string.IsNullOrWhiteSpace(path) ? "" : label;
 if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
 {
 sheet.Hyperlinks.Add(sheet.Range[cellAddress], path, Missing.Value, Missing.Value, label);
 }
 }
 private static void AddPicture(dynamic sheet, string path, int row, int col, double width, double height)
 {
 if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
 try
 {
 dynamic cell = sheet.Cells[row, col];
 double left = cell.Left + 4;
 double top = cell.Top + 4;
 // The picture sits 4 points inside the cell's top-left corner and is embedded rather than linked.
 sheet.Shapes.AddPicture(path, false, true, left, top, width, height);
 }
 catch (Exception ex)
 {
 // Errors are logged and swallowed, so one bad image does not stop the sheet from being built.
 Logger.WriteLine("Kesim listesi görsel ekleme uyarısı: " + ex.Message);
 }
 }
 }
}
