using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

using ExporterModelo;

namespace BRINOFEN
{
  /// <summary>
  /// Writes the M3D package into the folder of outputFilepath:
  ///   meshes.bin  every mesh in the order writeMeshes() received it: its vertices (numVertices
  ///               times the format's stride bytes, little-endian floats: position, then normal,
  ///               uv and colour as the format has them), then its indices (numIndices uint32).
  ///   scene.json  the scene description (below), written by close().
  ///   textures    with scene.needExportTextures, each texture as mxImage.ProcessImage writes it.
  ///   main.xml, bim.json  the auxiliary files ExportContext hands over, when it writes them.
  /// With zipResults close() packs these files (and the Revit files when includeRevitFiles), by
  /// file name, into the archive at outputFilepath and removes its own files from the folder.
  /// scene.json, indices below being positions in these arrays:
  ///   { "version": GlobalVars.M3DVERSION, "source": model file name, "defaultView": view name,
  ///     "views": [{ "name", "perspective", "fov", "height", "eye": [3], "direction": [3], "distance" }],
  ///     "layers": [{ "name", "visible" }]  (the layers holding nodes),
  ///     "materials": [{ "name", "diffuse": [3], "transparent", "texture": index or -1 }]  (used ones),
  ///     "textures": [{ "name": file name, "format": "RGB"/"RGBA", "repeatU", "repeatV", "mipmap" }],
  ///     "vertexFormats": [{ "primitive" (1 lines, 3 triangles), "normal", "texCoord", "color", "stride" }],
  ///     "meshes": [{ "vertexFormat", "numVertices", "numIndices", "byteOffset" in meshes.bin }],
  ///     "nodes": [{ "name", "mesh", "material", "layer", "transform": [16] column-major,
  ///                 "bbox": [minX, minY, minZ, maxX, maxY, maxZ], "function", "elementId" }] }
  /// </summary>
  class mxM3DExporter : mxIExporter
  {
    mxScene scene;
    String outputFilepath;
    String outputFolder;
    String modelFilepath;
    List<String> externalFiles;
    List<String> auxFiles;
    bool includeRevitFiles;
    bool zipResults;

    List<String> outputFiles;
    List<mxMesh> meshes; // in meshes.bin order, with their byte offsets
    List<long> offsets;
    BinaryWriter meshWriter;

    public mxM3DExporter( mxScene scene, String outputFilepath, String modelFilepath, bool includeRevitFiles, bool zipResults )
    {
      this.scene = scene;
      this.outputFilepath = outputFilepath;
      this.outputFolder = Path.GetDirectoryName(outputFilepath);
      this.modelFilepath = modelFilepath;
      externalFiles = new List<String>();
      auxFiles = new List<String>();
      this.includeRevitFiles = includeRevitFiles;
      this.zipResults = zipResults;
      outputFiles = new List<String>();
      meshes = new List<mxMesh>();
      offsets = new List<long>();
    }

    public void open()
    {
      String filepath = Path.Combine(this.outputFolder, "meshes.bin");
      this.outputFiles.Add(filepath);
      meshWriter = new BinaryWriter(new FileStream(filepath, FileMode.Create));
    }

    public void writeMeshes( IList<mxMesh> meshes )
    {
      foreach ( mxMesh m in meshes )
      {
        m.pos = this.meshes.Count;
        this.meshes.Add(m);
        offsets.Add(meshWriter.BaseStream.Position);

        uint length = m.numVertices * ( m.vertexFormat.stride / 4 );
        for ( uint i = 0; i < length; ++i )
        {
          meshWriter.Write(m.vertices[i]);
        }
        for ( uint i = 0; i < m.numIndices; ++i )
        {
          meshWriter.Write(m.indices[i]);
        }
      }
    }

    public IList<String> getOutputFiles()
    {
      return this.outputFiles;
    }

    public void addExternalFiles( string filepath )
    {
      this.externalFiles.Add(filepath);
    }

    public void addAuxFiles( string filepath )
    {
      this.auxFiles.Add(filepath);
    }

    public void addExternalFiles( IList<string> filepaths )
    {
      this.externalFiles.AddRange(filepaths);
    }

    public void close()
    {
      meshWriter.Close();
      // Aliases equal materials and points their nodes at the one kept.
      this.scene.optimize();

      if ( this.scene.needExportTextures )
      {
        foreach ( mxTexture t in this.scene.textures )
        {
          String textureFilepath;
          int channels;
          // Textures that fail processing keep their format and path and are not packed.
          if ( mxImage.ProcessImage(t.filepath, this.outputFolder, out textureFilepath, out channels) )
          {
            t.format = channels > 3 ? mxTexture.TextureFormatEnum.RGBA : mxTexture.TextureFormatEnum.RGB;
            t.filepath = textureFilepath;
            this.outputFiles.Add(textureFilepath);
          }
        }
      }

      this.writeSceneJson();

      List<String> written = new List<String>(this.outputFiles);
      this.outputFiles.AddRange(this.auxFiles);
      if ( includeRevitFiles )
      {
        this.outputFiles.AddRange(this.externalFiles);
        this.outputFiles.Add(this.modelFilepath);
      }

      if ( zipResults )
      {
        mxZipHelper.zipFiles(this.outputFiles, this.outputFilepath);
        written.ForEach(File.Delete);
        this.outputFiles = new List<String> { this.outputFilepath };
      }
    }

    public void cleanup()
    {
      meshWriter.Close();
      this.outputFiles.ForEach(File.Delete);
      this.outputFiles.Clear();
    }

    private void writeSceneJson()
    {
      String filepath = Path.Combine(this.outputFolder, "scene.json");
      this.outputFiles.Add(filepath);

      List<mxLayer> layers = scene.layers.Where(l => l.nodes.Count > 0).ToList();
      for ( int i = 0; i < layers.Count; ++i )
      {
        foreach ( mxNode n in layers[i].nodes )
        {
          n.Layer = i;
        }
      }
      List<mxMaterial> materials = scene.materials.Where(m => m.isUsed && m.aliasOf == null).ToList();
      List<mxTexture> textures = scene.textures.Where(t => t.filepath != string.Empty).ToList();
      List<mxVertexFormat> vertexFormats = scene.vertexFormats.Where(v => v.isUsed).ToList();

      var description = new
      {
        version = GlobalVars.M3DVERSION,
        source = Path.GetFileName(this.modelFilepath),
        defaultView = scene.defaultView,
        views = scene.views.Select(v => new { name = v.name, perspective = v.isPerspective, fov = v.fov, height = v.height, eye = v.eye, direction = v.viewDirection, distance = v.distance }),
        layers = layers.Select(l => new { name = l.name, visible = l.visible }),
        materials = materials.Select(m => new { name = m.name, diffuse = m.diffuse, transparent = m.transparent, texture = textures.IndexOf(m.texture) }),
        textures = textures.Select(t => new { name = Path.GetFileName(t.filepath), format = t.format.ToString(), repeatU = t.wrapU == mxTexture.TextureWrapEnum.REPEAT, repeatV = t.wrapV == mxTexture.TextureWrapEnum.REPEAT, mipmap = t.mipmap }),
        vertexFormats = vertexFormats.Select(v => new { primitive = v.primitive, normal = v.hasNormal, texCoord = v.hasTexCoord, color = v.hasColor, stride = v.stride }),
        meshes = meshes.Select(m => new { vertexFormat = vertexFormats.IndexOf(m.vertexFormat), numVertices = m.numVertices, numIndices = m.numIndices, byteOffset = offsets[m.pos] }),
        nodes = scene.nodes.Select(n =>
        {
          n.computeBBox();
          return new { name = n.Name, mesh = n.Mesh.pos, material = materials.IndexOf(n.Material), layer = n.Layer, transform = n.Transform, bbox = n.BBox, function = n.Function, elementId = n.elementId };
        })
      };

      using ( StreamWriter w = new StreamWriter(new FileStream(filepath, FileMode.Create)) )
      {
        new JsonSerializer().Serialize(w, description);
      }
    }
  }
}
