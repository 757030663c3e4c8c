/*
 * What the export dialog hands back: the folder and base name the files go to, the model scale
 * kept in the project, and which of PNG, SVG and DXF to write.
 */
namespace BuildingSketcher2.Dialogs;

public sealed record ExportOptions(string OutputFolder, string BaseFilename, int ModelScale,
                                   bool ExportPng, bool ExportSvg, bool ExportDxf);
