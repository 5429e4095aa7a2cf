// Stand-in for SolidWorks (not part of the add-in): the ModelDoc2 members that only drawings
// use. A part or an assembly has nothing to select, save this way, sketch or annotate here, so
// these do nothing or fail; StandInDrawing (DrawingDocument.cs) overrides them.
using SolidWorks.Interop.sldworks;

namespace SolidWorksStandIn
{
    public partial class StandInModel
    {
        public virtual void ClearSelection2(bool All)
        {
        }

        public virtual object SelectionManager => null;

        public virtual bool Save3(int Options, ref int Errors, ref int Warnings) => false;

        public virtual bool SaveAs4(string Name, int Version, int Options, ref int Errors, ref int Warnings) => false;

        public virtual void EditDelete()
        {
        }

        public virtual FeatureManager FeatureManager => null;

        public virtual void InsertSketch2(bool UpdateEditRebuild)
        {
        }

        public virtual SketchManager SketchManager => null;

        public virtual object InsertNote(string Text) => null;

        public virtual object InsertSketchPicture(string FileName) => null;

        /// <summary>ModelDocExtension.SelectByID2 lands here.</summary>
        public virtual bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark, object Callout, int SelectOption) => false;
    }
}
