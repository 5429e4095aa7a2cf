namespace SheetMetalDxfExporter.Services
{
    public static class DxfPreviewRenderer
    {
        public static bool TryRender(string dxfPath, string pngPath, int widthPx, int heightPx)
        {
            return false;
        }
    }
}
