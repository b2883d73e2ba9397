using System;
using System.Collections.Generic;

namespace BRINOFEN
{
  /// <summary>
  /// What ExportContext drives: open() at the start, writeMeshes() for each batch of merged meshes,
  /// the external and auxiliary files, then close(), or cleanup() when nothing was exported.
  /// </summary>
  public interface mxIExporter
  {
    void open();
    void writeMeshes( IList<mxMesh> meshes );
    IList<String> getOutputFiles();
    void addExternalFiles( string filepath );
    void addExternalFiles( IList<string> filepaths );
    void addAuxFiles( string filepath );
    void close();
    void cleanup();
  }
}
