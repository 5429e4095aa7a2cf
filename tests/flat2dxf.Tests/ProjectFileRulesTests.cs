/*
 * Checks ProjectFileManager's file naming, folder mapping and conflict handling, then
 * SheetMetalReleaseStatusResolver and DxfClosedContourJoiner. Every test shares the single Manager
 * instance. Context builds the same ProjectFileContext each time and varies only the customer, so
 * each expected name traces back to those fixed values. The joiner test edits the DXF text to
 * append an arc, then checks that the joined copy goes to a separate path while the source stays
 * identical.
 */
using System;
using System.IO;
using System.Linq;
using SheetMetalDxfExporter;
using SheetMetalDxfExporter.Models;
using SheetMetalDxfExporter.Services;
using Xunit;

namespace Flat2Dxf.Tests
{
    public class ProjectFileRulesTests
    {
        /// <summary>
        /// Shared by every test in the class.
        /// </summary>
        private static readonly ProjectFileManager Manager = new ProjectFileManager();

        private static ProjectFileContext Context(string customer) => new ProjectFileContext
        {
            SourceBaseName = "Kapak Sacı", PartName = "P1", Thickness = "2mm", CustomerName = customer, ProjectName = "Hat 2", Revision = "B"
        };

        [Fact]
        public void FileNamesFollowTheNamingSettings()
        {
            // Default settings turn "Kapak Sacı" into "Kapak_Saci" (the space becomes an
            // underscore and ı becomes i) and add no revision to the name.
            Assert.Equal("Kapak_Saci.dxf", Manager.BuildFileName(Context("A"), OutputFileType.Dxf, "dxf", new ProjectFileSettings()));

            // "Kapak Sacı_B.dxf" is 16 characters, and the result "Kapak Sa.dxf" is 12, so the
            // four extension characters count inside the limit and the base keeps 8.
            var plain = new ProjectFileSettings
            {
                SanitizeTurkishCharacters = false, ReplaceSpacesWithUnderscore = false,
                RevisionFolderMode = RevisionFolderMode.RevisionInFilename, MaxFileNameLength = 12
            };
            // "Kapak Sacı_B.dxf" is cut to 12 characters, the extension kept.
            Assert.Equal("Kapak Sa.dxf", Manager.BuildFileName(Context("A"), OutputFileType.Dxf, "dxf", plain));

            // The pattern's tokens take PartName "P1" and Thickness "2mm" from the context; the
            // extension comes from the "pdf" argument.
            var pattern = new ProjectFileSettings { FileNameMode = FileNameMode.CustomNamingPattern, NamingPatternId = "{PartName}_{Thickness}" };
            Assert.Equal("P1_2mm.pdf", Manager.BuildFileName(Context("A"), OutputFileType.Pdf, "pdf", pattern));
        }

        [Fact]
        public void FolderMapLeavesOutBlankAndDisabledLevels()
        {
            // The levels come out as root, then customer "Acme_Ltd", project "Hat_2", the source
            // base name and the revision "B", with spaces replaced at each level.
            ProjectFolderMap map = Manager.BuildFolderMap(Context("Acme Ltd"), new ProjectFileSettings { RootFolderPath = "root" });
            Assert.Equal(Path.Combine("root", "Acme_Ltd", "Hat_2", "Kapak_Saci", "B"), map.RevisionFolder);
            // The DXF folder sits directly inside the revision folder.
            Assert.Equal(Path.Combine(map.RevisionFolder, "01_DXF"), map.Dxf);

            // A blank customer leaves CustomerFolder null, UseProjectFolder false leaves
            // ProjectFolder null, and RevisionInFilename drops the revision level, leaving
            // root/Kapak_Saci.
            ProjectFolderMap flat = Manager.BuildFolderMap(Context(" "), new ProjectFileSettings
            {
                RootFolderPath = "root", UseProjectFolder = false, RevisionFolderMode = RevisionFolderMode.RevisionInFilename
            });
            Assert.Null(flat.CustomerFolder);
            Assert.Null(flat.ProjectFolder);
            Assert.Equal(Path.Combine("root", "Kapak_Saci"), flat.RevisionFolder);
        }

        [Fact]
        public void ConflictsNeverLoseTheExistingFile()
        {
            string folder = DxfRulesTests.TempFolder();
            // Only the archive folder is set on the map; the strategies below use nothing else.
            var map = new ProjectFolderMap { Archive = Path.Combine(folder, "Archive") };
            string path = Path.Combine(folder, "p.dxf");
            File.WriteAllText(path, "old");

            // Ask is answered without a window: the new file gets a free name.
            FileConflictResult ask = Manager.ResolveConflict(path, FileConflictStrategy.Ask, map);
            // The free name appends "_001" before the extension, and the existing file stays where
            // it is.
            Assert.Equal(Path.Combine(folder, "p_001.dxf"), ask.FinalPath);
            Assert.True(Manager.ResolveConflict(path, FileConflictStrategy.Cancel, map).Cancelled);

            // ArchiveExisting moves the old file away, so the original path is free for the new
            // file while the archived copy still reads "old".
            FileConflictResult archived = Manager.ResolveConflict(path, FileConflictStrategy.ArchiveExisting, map);
            Assert.Equal(path, archived.FinalPath);
            Assert.False(File.Exists(path));
            Assert.Equal("old", File.ReadAllText(archived.ArchivedPath));
        }

        [Fact]
        public void ReleaseStatusNamesMissingDataAndPlaceholders()
        {
            // A placeholder word, an angle-bracket placeholder and a space-padded dash all count
            // as missing; a real grade does not.
            Assert.True(SheetMetalReleaseStatusResolver.IsMissingProductionValue("Belirsiz"));
            Assert.True(SheetMetalReleaseStatusResolver.IsMissingProductionValue("<not specified>"));
            Assert.True(SheetMetalReleaseStatusResolver.IsMissingProductionValue(" - "));
            Assert.False(SheetMetalReleaseStatusResolver.IsMissingProductionValue("S235JR"));

            // Material "Unknown" and thickness 0 are both reported missing, in the order Material
            // then Thickness, and they give the full not-released status.
            SheetMetalReleaseStatusResolver.Result missing = SheetMetalReleaseStatusResolver.Resolve("Unknown", 0, "R1", "P1", true);
            Assert.Equal("FOR REVIEW - NOT RELEASED FOR MANUFACTURING", missing.Status);
            Assert.Equal(new[] { "Material", "Thickness" }, missing.MissingFields);
            Assert.Equal("FOR REVIEW", SheetMetalReleaseStatusResolver.Resolve("S235JR", 2, "R1", "P1", false).Status);
            Assert.False(SheetMetalReleaseStatusResolver.Resolve("S235JR", 2, "R1", "P1", true).HasMissingProductionData);
        }

        [Fact]
        public void JoinerClosesALineAndArcLoopInACopyOnly()
        {
            string folder = DxfRulesTests.TempFolder();
            // Outline with a rounded corner, one edge drawn backwards; a bend line and a stray line stay.
            string source = DxfRulesTests.WriteDxf(folder, "p.dxf",
                ("CUT", 0, 0, 90, 0), ("CUT", 100, 10, 100, 50), ("CUT", 0, 50, 100, 50), ("CUT", 0, 50, 0, 0),
                ("BEND_UP", 30, 0, 30, 50), ("CUT", 200, 0, 210, 0));
            // The ARC is inserted just before ENDSEC using DXF group codes: centre (90,10) at code
            // 10/20, radius 10 at code 40, and angles 270° to 360° at codes 50/51. It therefore
            // runs from (90,0) to (100,10) and fills the gap between the two outline lines.
            File.WriteAllText(source, File.ReadAllText(source).Replace("0\nENDSEC\n0\nEOF",
                "0\nARC\n8\nCUT\n10\n90.0\n20\n10.0\n30\n0.0\n40\n10.0\n50\n270.0\n51\n360.0\n0\nENDSEC\n0\nEOF"));
            // Snapshot of the source text, used to prove the source file is left untouched.
            string before = File.ReadAllText(source);
            string joined = Path.Combine(folder, "_preview", "p_joined.dxf");

            Assert.True(DxfClosedContourJoiner.TryWriteJoinedCopy(source, joined, out var result, out _));

            Assert.Equal(before, File.ReadAllText(source));
            // Seven source entities (six lines and the arc); four outline lines plus the arc make
            // one closed contour of five entities. The bend line and the stray line stay separate.
            Assert.Equal((7, 1, 5), (result.SourceEntities, result.ClosedContours, result.JoinedEntities));
            var entities = DxfPreviewEntity.Read(joined, out _, out _);
            Assert.Equal(new[] { "LINE", "LINE", "LWPOLYLINE" }, entities.Select(e => e.Type));
            // The quarter arc, run counter-clockwise, is one vertex with bulge tan(90°/4).
            Assert.Equal(Math.Tan(Math.PI / 8), entities[2].Points.Single(p => p[2] != 0)[2], 6);
            // The joined copy must also render to a 300 by 200 image.
            Assert.True(DxfPreviewRenderer.TryRender(joined, Path.Combine(folder, "p.png"), 300, 200));
            // A single open line has no closed contour, so no copy is written and the call returns
            // false.
            Assert.False(DxfClosedContourJoiner.TryWriteJoinedCopy(DxfRulesTests.WriteDxf(folder, "open.dxf", ("CUT", 0, 0, 9, 0)), joined + "2", out _, out _));
        }
    }
}
